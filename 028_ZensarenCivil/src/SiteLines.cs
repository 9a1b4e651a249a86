using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Civil;

/// <summary>The plan-and-height line an element runs along: a feature line,
/// a hardscape's top or edge, a kerb, a channel, a platform's footprint, a
/// corridor's axis or a path's edge, or a site feature's points.</summary>
public static class SiteLines
{
    /// <summary>A plan line with a height per vertex (null where it has none).</summary>
    public sealed record Line(List<Vec2> Plan, List<double?> Z, bool Closed, string Name)
    {
        /// <summary>True when every vertex carries a height.</summary>
        public bool HasHeights => Z.Count > 0 && Z.All(z => z.HasValue);
    }

    /// <summary>Whether <c>Of</c> can resolve a line for the element.</summary>
    public static bool Followable(Entity x) =>
        FeatureLines.Is(x) || Hardscapes.Is(x) || Kerbs.Is(x) || Channels.Is(x)
        || Corridors.Is(x) || (x.Class == "IfcEarthworksCut" && !Ditches.Is(x))
        || (x.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(x) is "line" or "parcel" or "area");

    /// <summary>The element's plan line, Z per vertex (null where it has
    /// none). A hardscape or a kerb laid on one gives the edge named by
    /// <paramref name="edge"/>, or its whole top ring; a path gives one edge
    /// when <paramref name="side"/> names it, else its axis.</summary>
    public static Line? Of(IModelView m, Entity x, int? edge = null, string? side = null)
    {
        if (FeatureLines.Is(x))
        {
            var (pts, zs, _) = FeatureLines.Resolve(m, x);
            if (pts.Count < 2)
                return null;
            var planar = pts.ToList();
            // Drop the loop's doubled last vertex, but only if it truly
            // duplicates the first.
            bool closed = FeatureLines.SpecOf(x).Closed;
            // A loop that does not repeat its first vertex keeps every point; the tolerance is on
            // plan distance only, so a differing Z alone does not keep the duplicate.
            if (closed && planar.Count > 1 && (planar[0] - planar[^1]).Xy.Length < 1e-9)
                planar.RemoveAt(planar.Count - 1);
            return new Line(planar.Select(p => p.Xy).ToList(),
                planar.Select(p => double.IsFinite(p.Z) ? (double?)p.Z : null).ToList(),
                closed, x.Name);
        }

        if (Hardscapes.Is(x))
        {                                                 // its edge, or its whole top
            if (Hardscapes.Corners(x).Count < 3)
                return null;
            return Ring(Hardscapes.Top(x), edge, x.Name);
        }
        if (Kerbs.Is(x))
        {
            string? hs = x.Str("hardscape");              // its designed edge, or where it was laid
            if (hs is not null)
            {
                var h = m.Get(hs);
                if (h is null || !Hardscapes.Is(h) || Hardscapes.Corners(h).Count < 3)
                    return null;
                return Ring(Hardscapes.Top(h), edge, x.Name);
            }
            var k = KerbLines.Laid(m, x);
            if (k.Plan.Count < 2)
                return null;
            return new Line(k.Plan, k.Z.Select(z => (double?)z).ToList(), k.Closed, x.Name);
        }
        if (Channels.Is(x))
        {
            var l = Channels.LaidOf(m, x);
            if (l.Stations.Count < 2)
                return null;
            return new Line(l.Stations.Select(s => l.Chain.PointAt(s)).ToList(),
                l.Top.Select(z => (double?)z).ToList(), false, x.Name);
        }

        if (x.Class == "IfcEarthworksCut" && !Ditches.Is(x))
        {                                                 // a platform: its footprint, one height
            var outline = ArcOutline.BuiltOf(x, "contour", "arcs");
            if (outline.Count < 3)
                return null;
            double z = x.Num("elevation");
            var ring = Polygon2.EnsureCcw(outline);
            // A platform has no numbered edges: asking for one gives no line, and the outline is
            // only read to be discarded.
            if (edge is not null)
                return null;
            // One height for every vertex, so the footprint runs level at the platform's
            // elevation.
            return new Line(ring.ToList(), ring.Select(_ => (double?)z).ToList(), true, x.Name);
        }

        if (Corridors.Is(x))
        {
            var c = Corridors.ChainOf(x);
            if (c.Segments == 0)
                return null;
            var red = Corridors.RedLine(m, x, c);
            // Sides are only honoured on a pavement; any other corridor, or an unknown side, falls
            // through to the axis.
            if (side is "left" or "right" && x.Class == "IfcPavement")
            {                                             // one edge of a path, set off the axis
                var t = Paths.TemplateOf(x, m);
                // Left is a positive offset along Across, right a negative one; the same signed
                // offset feeds TopAt so the edge height follows the template's cross slope.
                double off = side == "left" ? t.Half : -t.Half;
                var samples = c.PlanStations();
                return new Line(samples.Select(s => c.PointAt(s.Station) + c.Across(s.Station, s.Segment) * off).ToList(),
                    samples.Select(s => (double?)Paths.TopAt(t, red(s.Station), off)).ToList(), false, x.Name);
            }
            var s0 = c.PlanStations();
            return new Line(s0.Select(s => c.PointAt(s.Station)).ToList(),
                s0.Select(s => (double?)red(s.Station)).ToList(), false, x.Name);
        }

        if (x.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(x) is "line" or "parcel" or "area")
        {
            var pts = SiteFeatures.Points(x);
            if (pts.Count < 2)
                return null;
            return new Line(pts.Select(p => p.Xy).ToList(), pts.Select(p => double.IsFinite(p.Z) ? (double?)p.Z : null).ToList(),
                SiteFeatures.Kind(x) is "parcel" or "area", x.Name);
        }
        return null;
    }

    /// <summary>A platform edge (corner i to corner i+1) or, with no edge, the
    /// whole closed top ring.</summary>
    private static Line? Ring(TopSurface.Solved top, int? edge, string name)
    {
        if (edge is null)
            return new Line(top.Points.ToList(), top.Z.Select(z => (double?)z).ToList(), true, name);
        // Edge is bounded by the corner count, not the point count, since one edge may span
        // several top points between two corners.
        if (edge < 0 || edge >= top.CornerIndex.Count)
            return null;
        var edgePts = Hardscapes.EdgePoints(top, (int)edge);
        return new Line(edgePts.Select(i => top.Points[i]).ToList(),
            edgePts.Select(i => (double?)top.Z[i]).ToList(), false, name);
    }

    /// <summary>An option's <c>along</c> spec — id, optional edge / side /
    /// offset — turned into the offset line it names: nil when the id is wrong
    /// or no line of it resolves, with the reason in <paramref name="problems"/>.</summary>
    public static Line? Along(IModelView m, JsonObject along, List<string> problems)
    {
        string? id = (string?)along["id"];                // a dangling id resolves to no line,
        // A missing id and a dangling id give the same message, so the caller cannot tell them
        // apart.
        if (string.IsNullOrEmpty(id) || m.Get(id) is not { } x)
        {                                                 // and the same message as no line at all
            problems.Add("What it runs along is gone: it keeps no line.");
            return null;
        }
        // Only a whole, non-negative number counts as an edge; 1.5, -1 or a string is dropped and
        // the whole ring or axis is used.
        int? edge = Json.Number(along["edge"]) is double d && d >= 0 && d == Math.Floor(d) ? (int)d : null;
        var line = Of(m, x, edge, (string?)along["side"]);
        if (line is null)
        {
            problems.Add($"„{x.Name}” gives no line to run along.");
            return null;
        }
        double off = Json.Number(along["offset"]) ?? 0;
        // An offset within 1e-12 of zero returns the line unchanged, skipping the offset routine.
        // Otherwise only Plan moves; Z is kept per vertex, so the offset routine's output is
        // assumed to match the input vertex count.
        return Math.Abs(off) < 1e-12 ? line
            : line with { Plan = Polyline2.Offset(line.Plan, off, line.Closed) };
    }

    /// <summary>The element answering <paramref name="node"/> as an
    /// <c>along</c> spec — or its id alone — checked and reduced to what
    /// <see cref="Along"/> reads: the id, a whole non-negative <c>edge</c>,
    /// a <c>side</c> of left or right, and the offset only when it moves the
    /// line. Throws when the element is missing or gives no line.</summary>
    public static JsonObject AlongArg(IModelView m, JsonNode? node)
    {
        // A bare string is taken as the id alone; any other value, including null, throws.
        var a = (node as JsonObject) ??
            ((node is JsonValue v && v.TryGetValue(out string? s))
                ? new JsonObject { ["id"] = s } : null)
            ?? throw new CommandException("Run along what? {id, edge?, side?, offset?}.");

        string? aid = (string?)a["id"];
        if (string.IsNullOrEmpty(aid) || m.Get(aid) is not { } ax)
            throw new CommandException("It runs along an element that is not in the project.");
        // This only screens the kind of element; whether a line actually resolves for the given
        // edge and side is checked further down.
        if (!Followable(ax))
            throw new CommandException($"„{ax.Name}” gives no line to run along: pick a feature line, a hardscape's edge, a kerb, a channel, a platform, a path's edge or axis, a wall or a ditch.");

        var keep = new JsonObject { ["id"] = aid };
        if (Json.Number(a["edge"]) is double e && e >= 0 && e == Math.Floor(e))
            keep["edge"] = (int)e;
        if ((string?)a["side"] is "left" or "right")
            keep["side"] = (string?)a["side"];
        // Offsets within 1e-12 of zero are left out, matching the shortcut in Along so a stored
        // spec never carries a no-op offset.
        if (Json.Number(a["offset"]) is double o && Math.Abs(o) > 1e-12)
            keep["offset"] = o;
        // Resolving with exactly the reduced spec guarantees that what is stored is what Along
        // will later succeed with, apart from the offset.
        if (SiteLines.Of(m, ax, Json.Number(keep["edge"]) is double ke ? (int)ke : null, (string?)keep["side"]) is null)
            throw new CommandException($"„{ax.Name}” gives no line there to run along.");
        return keep;
    }

    /// <summary>The height a line gives at a plan point: interpolated on the
    /// segment nearest to it. Nil when the line carries no heights.</summary>
    public static double? HeightNear(Line l, Vec2 p)
    {
        if (!l.HasHeights)
            return null;
        int n = l.Plan.Count, segs = l.Closed ? n : n - 1;
        double best = double.MaxValue;
        double? z = null;
        for (int i = 0; i < segs; i++)
        {
            // Wraps to vertex 0 on the closing segment of a closed line; for an open line segs is
            // n - 1, so i + 1 never wraps.
            var (a, b) = (l.Plan[i], l.Plan[(i + 1) % n]);
            var e = b - a;
            // A zero-length segment takes t = 0, so its first vertex stands in and the division by
            // a near-zero length is skipped.
            double t = e.LengthSquared < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a, e) / e.LengthSquared, 0, 1);
            double d = (a + e * t - p).Length;
            if (d < best)
                (best, z) = (d, l.Z[i]!.Value + (l.Z[(i + 1) % n]!.Value - l.Z[i]!.Value) * t);
        }
        return z;
    }

    /// <summary>The height of the ground at a plan point: the highest
    /// hardscape top containing it, else the terrain's surface.</summary>
    public static double? Surface(IModelView m, Vec2 p)
    {
        double? z = null;
        // Overlapping hardscapes resolve to the highest top; the terrain is only read when no
        // hardscape contains the point.
        foreach (var host in m.OfClass("ZensarenHardscape"))
        {
            // Hardscapes with fewer than three corners have no top to test and are skipped,
            // matching the guard in Of.
            if (Hardscapes.Corners(host).Count < 3)
                continue;
            var top = Hardscapes.Top(host);
            if (Polygon2.Contains(top.Points, p))
            {
                double zz = top.At(p);
                if (z is null || zz > z)
                    z = zz;
            }
        }
        if (z is not null)
            return z;
        if (Terrains.Under(m, p) is not { } onTerrain)
            return null;
        return Terrains.Of(onTerrain).ElevationAt(p.X, p.Y);
    }

    /// <summary>The line's polyline cut to at most <paramref name="step"/>,
    /// heights interpolated where both ends carry one.</summary>
    public static (List<Vec2> Plan, List<double?> Z) Densify(
        IReadOnlyList<Vec2> plan, IReadOnlyList<double?> z, bool closed, double step)
    {
        var p = new List<Vec2>();
        var zz = new List<double?>();
        int n = plan.Count, segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
            int j = (i + 1) % n;
            var a = plan[i];
            var d = plan[j];
            p.Add(a);
            zz.Add(z[i]);
            // The 1e-9 keeps a length that is a whole multiple of step from gaining a piece: 10 m
            // at step 2.5 gives 4 pieces, three added points. A segment shorter than step gives
            // steps 1 and adds nothing between.
            int steps = (int)Math.Ceiling((d - a).Length / step - 1e-9);
            for (int k = 1; k < steps; k++)
            {
                double t = (double)k / steps;
                p.Add(a + (d - a) * t);
                // A height is only interpolated when both ends carry one; otherwise the new point
                // gets null, not the nearer end's height.
                zz.Add(z[i] is { } az && z[j] is { } dz ? az + (dz - az) * t : null);
            }
        }
        // Each segment adds only its start, so an open line needs its last vertex added here; a
        // closed one already closed back onto vertex 0.
        if (!closed && n > 0)
        {
            p.Add(plan[^1]);
            zz.Add(z[^1]);
        }
        return (p, zz);
    }

    /// <summary>The line's chainage: each vertex's arc length from its first —
    /// one past for the wrap when <paramref name="closed"/>.</summary>
    public static double[] Stations(IReadOnlyList<Vec2> plan, bool closed)
    {
        int n = plan.Count;
        var s = new double[closed ? n + 1 : n];
        for (int i = 1; i < s.Length; i++)
            s[i] = s[i - 1] + (plan[i % n] - plan[i - 1]).Length;
        return s;
    }

    /// <summary>The terrain under any of the line's points, if one.</summary>
    public static Entity? TerrainUnder(IModelView m, IEnumerable<Vec2> pts) =>
        pts.Select(p => Terrains.Under(m, p)).FirstOrDefault(t => t is not null);
}

/// <summary>A platform's contour as outline pieces.</summary>
internal sealed class PlatformPieces : IOutlinePieces
{
    public bool Handles(Entity e) =>
        e.Class == "IfcEarthworksCut" && !Ditches.Is(e) && e.Attrs["contour"] is JsonArray;

    public string What(Entity e) => "A platform";

    /// <summary>When split, the second piece voids the same terrain as the
    /// first.</summary>
    public void Rehost(ICommandContext ctx, Entity e, Entity? second, Func<Vec2, bool> onFirst)
    {
        // Only the second piece gets a new void relation; the first keeps the relation it already
        // has.
        if (second is not null && Terrains.TerrainOf(ctx.Model, e.Id) is { } t)
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", t.Id, new[] { second.Id }));
    }
}

/// <summary>A parcel's outline as outline pieces; it cannot be split.</summary>
internal sealed class ParcelPieces : IOutlinePieces
{
    public bool Handles(Entity e) =>
        e.Class == "IfcGeographicElement" && e.Attrs["parcel"] is JsonArray;

    public string Key => "parcel";
    public string ArcsKey => "parcelArcs";

    public string What(Entity e) => "A parcel";

    public string? Refuse(IModelView m, Entity e, bool split) =>
        !split ? null
        : $"„{e.Name}” keeps one parcel: trim it by the line instead, or draw "
        + "the other part's parcel on another terrain.";
}
