/*
 * Builds wall-finish geometry on a curved face and reports its quantities and split lines.
 * CurvedRegion cuts the finish ground into X runs between arc stations and removes openings from
 * each run. It then maps every layer's runs through the arc, adding a part per layer and that
 * layer's volume to the caller's array. Monotone decides how each run is cut, and OneBody merges
 * one layer's run shells. Quantities turns computed measures into quantity sets, and SplitGeometry
 * traces a level or polyline split onto the host face.
 */
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class FinishZones
{
    /// <summary>A wall finish whose plan ground is not monotone in X, cut on a face arc at a run's
    /// middle: a point on an arc's ground line is interior to at most two perpendicular runs, so the
    /// runs tile the plan-trustworthy ground even for a reflex one.</summary>
    static double CurvedRegion(IModelView m, Frame f, ArcSide arc, Region r,
                               List<Region> inner, List<SurfaceLayer> layers,
                               ISolidBooleans booleans, List<string> problems,
                               List<GeometryPart> parts, double[] volumes)
    {
        var flat = f.Flat;
        // The loop's bounding box pads the boolean column and limits which openings can touch a
        // run.
        var (lo, hi) = (new Vec2(r.Loop.Min(p => p.X), r.Loop.Min(p => p.Y)),
                        new Vec2(r.Loop.Max(p => p.X), r.Loop.Max(p => p.Y)));
        // Each consecutive pair of stations bounds one run.
        var stations = arc.Stations(lo.X, hi.X);
        var openings = f.Holes.Concat(inner.Select(q => q.Loop)).ToList();
        // Only a monotone ground gives correct runs from a plain 2D box clip, which needs no
        // boolean library.
        bool mono = Monotone(r.Loop);
        // One body per run actually present: an empty run is one that genuinely holds no area.
        var bodies = new List<(Solid body, double a, double b)>();
        double gross = 0;
        for (int i = 0; i + 1 < stations.Count; i++)
        {
            var (a, b) = (stations[i], stations[i + 1]);
            if (b - a < 1e-9) continue;
            Solid? side;
            if (mono || booleans is null)
            {
                var clip = Polygon2.ClipBox(r.Loop, a, double.NegativeInfinity, b, double.PositiveInfinity);
                // A clip with fewer than three points or no area holds nothing and yields no run.
                // Sweeping over Z 0..1 makes the body's volume equal to its ground area.
                side = clip.Count >= 3 && Math.Abs(Polygon2.SignedArea(clip)) > 1e-12 ? Sweep(flat, clip, 0, 1) : null;
            }
            else
            {
                // The column is padded by 1 in Y and swept over -0.5..2, past the ground's 0..1,
                // so the intersection's faces never coincide.
                var col = Sweep(flat, [new(a, lo.Y - 1), new(b, lo.Y - 1), new(b, hi.Y + 1), new(a, hi.Y + 1)], -0.5, 2);
                var gr = Sweep(flat, r.Loop, 0, 1);
                side = null;
                if (col is not null && gr is not null)
                    try { side = booleans.Intersection(gr, col, "finish"); }
                    catch (InvalidOperationException x) { problems.Add($"A part of the finish could not be built ({x.Message})."); }
            }
            if (side is null) continue;
            // The opening columns of this run: intersect the axis loop with the run's SLAB, not the
            // side's X extent, which a highest-X chamber's far corner overhangs.
            var cols = openings.Where(h => h.Max(p => p.X) > a + Tol && h.Min(p => p.X) < b - Tol
                                        && h.Max(p => p.Y) > lo.Y + Tol && h.Min(p => p.Y) < hi.Y - Tol
                                   ).Select(l => Sweep(flat, l, -0.5, 2)).OfType<Solid>().ToList();
            if (cols.Count > 0)
            {
                if (booleans is null)
                {
                    // The check keeps this message from being added again on every later run.
                    if (!problems.Contains("Openings need the boolean library (manifold), missing here: the finish is drawn uncut."))
                        problems.Add("Openings need the boolean library (manifold), missing here: the finish is drawn uncut.");
                }
                else try { side = booleans.Difference(side, cols, "finish"); }
                catch (InvalidOperationException x) { problems.Add($"An opening could not be cut ({x.Message})."); }
            }
            if (side is null) continue;
            // With unit depth, gross sums the ground area left after openings are cut.
            gross += Measure.Volume(side);
            bodies.Add((side, a, b));
        }
        // With no runs, no part is added and volumes is left unchanged.
        if (bodies.Count == 0) return gross;

        double above = 0;
        for (int k = 0; k < layers.Count; k++)
        {
            var ly = layers[k];
            // A layer with no positive thickness gets no part, but its thickness still shifts the
            // base of the layers after it.
            if (ly.Thickness <= 0) { above += ly.Thickness; continue; }
            var (a0, t) = (above, ly.Thickness);
            var shells = bodies.Select(x => SolidBuilder.Transform(x.body, p =>
                {
                    // The unit body's Z maps to depths a0..a0+t: with layers 0.01 and 0.02 thick,
                    // the second spans 0.01 to 0.03.
                    var d = a0 + p.Z * t;
                    // The positive miter belongs at a run's HIGH-X ground end, the negative at low X,
                    // nowhere else.
                    var mitre = f.MitreHigh && p.X > f.U1 - Tol ? d : f.MitreLow && p.X < f.U0 + Tol ? -d : 0;
                    return arc.Chorded(x.a, x.b, p.X + mitre, p.Y, d);
                })).ToList();
            // volumes is indexed like layers, so it must hold at least layers.Count entries.
            volumes[k] += shells.Sum(Measure.Volume);
            var finishClass = Materials.Find(m, ly.Material)?.Id;
            parts.Add(new GeometryPart(ly.Material, Materials.ColorOf(m, finishClass),
                OneBody(shells, booleans), finishClass, $"finish:{k}"));
            above += ly.Thickness;
        }
        return gross;
    }

    /// <summary>Whether the ground's X coordinate changes direction at most twice around the loop.</summary>
    static bool Monotone(List<Vec2> loop)
    {
        int turns = 0, last = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            double d = loop[(i + 1) % loop.Count].X - loop[i].X;
            // Edges with almost no X change are skipped, so vertical edges never count as turns.
            int s = d > 1e-9 ? 1 : d < -1e-9 ? -1 : 0;
            if (s == 0) continue;
            if (last != 0 && s != last) turns++;
            last = s;
        }
        var first = loop.Select((p, i) => loop[(i + 1) % loop.Count].X - p.X).FirstOrDefault(dx => Math.Abs(dx) > 1e-9);
        // This counts the turn across the wrap from the last direction back to the first. For a
        // rectangle the loop counts one turn (+ to -) and the wrap adds one (- to +), giving 2, so
        // it is monotone.
        if (last != 0 && first != 0 && Math.Sign(first) != last) turns++;
        return turns <= 2;
    }

    /// <summary>The bodies of one layer joined into one body, by their union or else by concatenation.</summary>
    static Solid OneBody(List<Solid> bodies, ISolidBooleans? booleans)
    {
        if (bodies.Count == 1) return bodies[0];
        // If the union throws or returns null, the bodies are concatenated instead.
        if (booleans is not null)
            try { if (booleans.Union(bodies, "finish") is { } u) return u; } catch (InvalidOperationException) { }
        // No usable union: the body is concatenated as is.
        var verts = new List<Vec3>(); var faces = new List<Face>();
        foreach (var b in bodies)
        {
            // The offset o rebases each body's face indices onto its place in the combined vertex
            // list.
            int o = verts.Count; verts.AddRange(b.Vertices);
            faces.AddRange(b.Faces.Select(x => x with
            {
                Outer = [.. x.Outer.Select(i => i + o)],
                Holes = [.. x.Holes.Select(h => h.Select(i => i + o).ToArray())],
            }));
        }
        return new(verts.ToArray(), faces.ToArray(), "finish");
    }

    /// <summary>
    /// The first set covers the whole finish, with the summed thickness of all layers and the areas
    /// of the first measure. Each layer then gets its own set, tagged with its part id and
    /// material. If there are no measures, nothing is yielded.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var measures = Measures(g);
        if (measures.Count == 0) yield break;
        yield return new QuantitySet("Qto_CoveringBaseQuantities", new[]
        {
            new Quantity("Width", measures.Sum(x => x.Thickness), "LENGTH", null),
            new Quantity("GrossArea", measures[0].Gross, "AREA", "Gross area"),
            new Quantity("NetArea", measures[0].Net, "AREA", "Net area"),
        });
        foreach (var z in measures)
            yield return new QuantitySet("Zensaren_FinishLayerQuantities", new[]
            {
                new Quantity("Width", z.Thickness, "LENGTH", null),
                new Quantity("GrossArea", z.Gross, "AREA", "Gross area"),
                new Quantity("NetArea", z.Net, "AREA", "Net area"),
                new Quantity("NetVolume", z.Volume, "VOLUME", "Net volume"),
            }, $"finish:{z.Layer}", z.Material, Materials.Find(m, z.Material)?.Id);
    }

    static ElementGeometry SplitGeometry(Entity e, IModelView m, IServices services)
    {
        var host = m.Get(e.Str("hostId") ?? "");
        // Without a host or a frame on the named face, the result is empty geometry.
        if (host is null || FrameOf(m, services, host, e.Str("face")) is not { } f)
            return new([], null, null);
        // Points are traced onto the face at an offset of 0.003.
        List<Vec3> Line(IEnumerable<Vec2> pts)
            => f.Trace(pts.ToList(), 0.003, false);

        var split = new List<IReadOnlyList<Vec3>>();
        // A height gives one level line across the face from U0 to U1. Otherwise stored points are
        // used, and a closed polyline repeats its first point.
        if (e.NumOrNull("height") is double y)
            split.Add(Line([new(f.U0, f.V0 + y), new(f.U1, f.V0 + y)]));
        else
        {
            var pts = Args.StoredPoints(e.Attrs["points"]);
            if (pts.Count >= 2)
                split.Add(Line(e.Bool("closed") ? [.. pts, pts[0]] : pts));
        }
        // The result carries only the split lines and no solids.
        return new([], null, null, Lines: split, LineColor: "#d0502a");
    }
}
