using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>One feature of a part in its own frame — a hole, a notch, an end detail… — as the exchange carries it.</summary>
public sealed record ElementFeature(
    string Key,            // stable among one part's features
    string Kind,           // "hole" | "notch" | …
    Vec3 At,               // the feature's place in the part's frame
    Vec3 Axis,             // where it opens (local)
    double Diameter = 0,   // a hole's bore (0 where it has no extent)
    Vec3 Size = default,   // a notch's footprint
    string End = null,     // "start" | "end" | null
    double PlanAngle = 0,  // the cut's lean, in plan
    double ElevAngle = 0); // … its lean, in elevation

/// <summary>A run of holes along one direction, at an even spacing — one boring order for a row.</summary>
public sealed record HoleGroup(string Key, System.Collections.Generic.List<ElementFeature> Holes, double Pitch)
{
    public ElementFeature First => Holes[0];
    public ElementFeature Last => Holes[^1];
    public int Spaces => Holes.Count - 1;
}

/// <summary>One element's features. A part that knows its own features answers through
/// <see cref="IElementFeatures"/>; else the round holes are read off its body.</summary>
public static class ElementFeatures
{
    /// <summary>
    /// The first engine giving a non-null list wins, even an empty one; only when every engine
    /// gives null, or there are no services, is the body read.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ElementFeature> Of(IModelView m, IServices services, Entity e, ElementFrame f,
        System.Collections.Generic.IReadOnlyList<Solid> body)
    {
        if (services != null)
            foreach (var engine in services.All<IElementFeatures>())
            {
                var made = engine.FeaturesOf(m, e, f);
                if (made != null) return made;
            }
        return FromBody(f, body);
    }

    /// <summary>One element's features straight off the model — its frame, its body.</summary>
    public static System.Collections.Generic.IReadOnlyList<ElementFeature> Of(IQueryContext q, Entity e)
    {
        var f = ElementFrames.Of(q, e);
        // Without a frame the element has no features; without geometry the body is empty and so
        // is the result.
        return f == null ? System.Array.Empty<ElementFeature>()
            : Of(q.Model, q.Services, e, f, q.Geometry(e.Id)?.Parts.Select(p => p.Solid).ToList() ?? new System.Collections.Generic.List<Solid>());
    }

    /// <summary>The round holes off a body, in the element's frame. A hole is a hole ring of a face with at least eight
    /// points, all within 2% of their mean distance from the centre; rings on the same axis with the same bore and
    /// centres on one line are one hole, placed at the average of their centres.</summary>
    public static System.Collections.Generic.List<ElementFeature> FromBody(ElementFrame f, System.Collections.Generic.IReadOnlyList<Solid> body)
    {
        var features = new System.Collections.Generic.List<ElementFeature>();
        foreach (var s in body)
            foreach (var face in s.Faces)
                foreach (var hole in face.Holes)
                {
                    if (hole.Length < 8) continue;
                    var pts = hole.Select(i => f.Local(s.Vertices[i])).ToList();
                    var c = pts.Aggregate(Vec3.Zero, (a, p) => a + p) * (1.0 / pts.Count);   // a circular ring samples the circle evenly
                    var r = pts.Select(p => (p - c).Length).ToList();
                    var ravg = r.Average();
                    // A ring of near-zero radius is dropped before the 2% test, whose tolerance
                    // would otherwise shrink to nothing.
                    if (ravg < 1e-4 || r.Any(x => System.Math.Abs(x - ravg) > ravg * 0.02)) continue;
                    // Mapping Origin+Normal through Local turns the world normal into a local
                    // direction; Snap then cleans near-axis rounding so later equality tests on
                    // the axis hold.
                    var axis = Snap(f.Local(f.Origin + face.Normal).Normalized());
                    // Faces on either side of a bore have opposite normals, so the axis test takes
                    // |dot| near 1 and two rings of one bore still merge.
                    var dup = features.FindIndex(h => System.Math.Abs(System.Math.Abs(Vec3.Dot(h.Axis, axis)) - 1) < 1e-6
                        && System.Math.Abs(h.Diameter - 2 * ravg) < 1e-4 && Across(h.At - c, axis) < 1e-4);
                    // Halving from the stored centre weights the rings unevenly beyond two: rings
                    // at 0, 10 and 20 along the axis end at 15, not 10.
                    if (dup >= 0) features[dup] = features[dup] with { At = (features[dup].At + c) * 0.5 };
                    else features.Add(new ElementFeature("", "hole", c, axis, 2 * ravg));
                }
        // Rounding to 4 places before sorting keeps centres that differ only by float noise in a
        // stable order, X then Z then Y.
        return features.OrderBy(h => System.Math.Round(h.At.X, 4)).ThenBy(h => System.Math.Round(h.At.Z, 4))
            .ThenBy(h => System.Math.Round(h.At.Y, 4))
            .Select(h => h with { Key = $"hole:{System.Math.Round(h.At.X * 1000)}:{System.Math.Round(h.At.Y * 1000)}:{System.Math.Round(h.At.Z * 1000)}" })
            .ToList();
    }

    /// <summary>The distance across d, out of the axis — how far apart two holes' centres sit across the line they share.</summary>
    private static double Across(Vec3 d, Vec3 axis) => (d - axis * Vec3.Dot(d, axis)).Length;

    private static Vec3 Snap(Vec3 v)
    {
        // Components within 1e-9 of 0 or ±1 are forced to exactly 0 or ±1; any other value is kept
        // as it is.
        double C(double x) => System.Math.Abs(x) < 1e-9 ? 0 : (System.Math.Abs(System.Math.Abs(x) - 1) < 1e-9 ? System.Math.Sign(x) : x);
        return new Vec3(C(v.X), C(v.Y), C(v.Z));
    }

    /// <summary>Runs of evenly spaced holes along <paramref name="along"/> (both unit, in an element's frame): on lines across
    /// <paramref name="axis"/>, lying the same direction, same size.</summary>
    public static List<HoleGroup> Groups(IEnumerable<ElementFeature> features, Vec3 axis, Vec3 along)
    {
        var across = Vec3.Cross(axis, along);
        var holes = features.Where(h => h.Kind == "hole"
            && System.Math.Abs(System.Math.Abs(Vec3.Dot(h.Axis, axis)) - 1) < 1e-3).ToList();
        var groups = new List<HoleGroup>();
        // Lines are binned at 1/2000 across the row, so centres within about 0.0005 across fall on
        // one line, though a line may split at a bin edge.
        foreach (var line in holes.GroupBy(h => System.Math.Round(Vec3.Dot(h.At, across) * 2000)).OrderBy(g => g.Key))
        {
            var ordered = line.OrderBy(h => Vec3.Dot(h.At, along)).ToList();
            var run = new List<ElementFeature> { ordered[0] };
            double? pitch = null;
            for (int i = 1; i < ordered.Count; i++)
            {
                var gap = Vec3.Dot(ordered[i].At - ordered[i - 1].At, along);       // centre to centre, signed
                // The first gap of a run sets its pitch; a gap differing by more than 0.0005, or a
                // change of bore, closes the run and starts a new one at this hole.
                if (pitch is double p && System.Math.Abs(gap - p) > 0.0005
                    || System.Math.Abs(ordered[i].Diameter - ordered[i - 1].Diameter) > 1e-4)
                { close(); run.Add(ordered[i]); continue; }
                pitch ??= gap;
                run.Add(ordered[i]);
            }
            close();
            void close()
            {
                // A run of one hole is still a group, with pitch 0 and no spaces.
                groups.Add(new HoleGroup(run[0].Key, run.ToList(), pitch ?? 0));
                run = new List<ElementFeature>();
                pitch = null;
            }
        }
        return groups;
    }

    /// <summary>A feature as JSON — key, kind, place and axis always; diameter, size, end and angles where set.</summary>
    public static System.Text.Json.Nodes.JsonObject ToJson(ElementFeature h)
    {
        System.Text.Json.Nodes.JsonArray V(Vec3 v) => new() { System.Math.Round(v.X, 6), System.Math.Round(v.Y, 6), System.Math.Round(v.Z, 6) };
        var j = new System.Text.Json.Nodes.JsonObject
        {
            ["key"] = h.Key, ["kind"] = h.Kind,
            ["at"] = V(h.At), ["axis"] = V(h.Axis)
        };
        // Zero and negative diameters are left out, as are zero angles, so a reader must treat a
        // missing field as zero.
        if (h.Diameter > 0) j["diameter"] = h.Diameter;
        if (h.Kind == "notch") j["size"] = V(h.Size);
        if (h.End != null) j["end"] = h.End;
        if (h.PlanAngle != 0) j["planAngle"] = h.PlanAngle;
        if (h.ElevAngle != 0) j["elevAngle"] = h.ElevAngle;
        return j;
    }
}
