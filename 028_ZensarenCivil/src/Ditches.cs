using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The drainage ditch - a corridor along an open polyline axis with a trapezoid section: depth below the red line, a flat bottom, side slopes of <c>slope</c> H : 1 V (so <c>slope = 0</c> is a vertical-sided slot). Spec: <c>path</c> (polyline), <c>depth</c>, <c>bottomWidth</c>, <c>slope</c>.</summary>
public static class Ditches
{
    public const string Predefined = "TRENCH";

    /// <summary>How far the cutters reach above the ground, so the cut leaves no lip.</summary>
    const double Margin = 0.3;

    /// <summary>
    /// A ditch is an earthworks cut with predefined type TRENCH; other cuts are not corridors by
    /// this test.
    /// </summary>
    public static bool Is(Entity e) => e.Class == "IfcEarthworksCut" && e.PredefinedType == Predefined;

    /// <summary>The ditch's axis polyline.</summary>
    public static IReadOnlyList<Vec2> Path(Entity e) => Terrains.Contour(e, "path");

    /// <summary>
    /// Depth and bottom width are floored at 0.05 and slope at 0, so the trapezoid never collapses.
    /// </summary>
    public static (double Depth, double BottomWidth, double Slope) Section(Entity e) => (
        Math.Max(0.05, e.Num("depth", 0.5)),
        Math.Max(0.05, e.Num("bottomWidth", 0.4)),
        Math.Max(0, e.Num("slope", 1.0)));

    public static double TopWidth(Entity e)
    {
        var (d, b, s) = Section(e);
        // For example depth 0.5, bottom 0.4, slope 1 gives a top width of 1.4.
        return b + 2 * d * s;
    }

    /// <summary>The trapezoid section in across-coordinates: its bottom at <paramref name="zDesign"/>, else depth below <paramref name="zGround"/>, its sides rising to <paramref name="margin"/> above the higher of the ground and the bottom.</summary>
    static List<SectionPart> Trapezoid(Entity e, double zGround, double? zDesign, double margin)
    {
        var (depth, bottom, slope) = Section(e);
        var zRed = zDesign ?? zGround - depth;
        // The sides run from the bottom up to the margin above the ground; when a design bottom
        // lies above the ground they stop at the bottom's own height plus the margin.
        var half = bottom / 2 + Math.Max(0, zGround + margin - zRed) * slope;
        var zStep = Math.Max(zGround, zRed) + margin;
        return new List<SectionPart>
        {
            new("ditch", new[] { new Vec2(-bottom / 2, zRed), new Vec2(bottom / 2, zRed), new Vec2(half, zStep), new Vec2(-half, zStep) }),
        };
    }

    /// <summary>The design profile the cut rides to: the <c>RedLine</c> when the spec is in design mode and a model is at hand, otherwise null - the ground.</summary>
    public static Func<double, double>? DesignOf(IModelView? m, Entity e, Chain c) =>
        CorridorSpec.Of(e).Mode == "design" && m != null ? Corridors.RedLine(m, e, c) : null;

    /// <summary>The ditch's cut level under a plan point <paramref name="p"/> whose ground is <paramref name="g"/>: the bottom at the design level (or depth below the ground at the axis), rising along the side slopes. Null where the point projects off the axis or the cut is not below <paramref name="g"/>.</summary>
    public static double? DesignedAt(Entity e, Chain c, Func<double, double>? design, Terrain t, Vec2 p, double g)
    {
        if (c.Segments == 0) return null;
        var (s, offset) = c.Project(p);
        var foot = c.PointAt(s);
        // A projection clamped to a chain end lands farther from the point than the offset, which
        // means the point lies beyond the axis.
        if ((p - foot).Length > Math.Abs(offset) + 1e-6) return null;
        var (depth, bottom, slope) = Section(e);
        var zRed = design?.Invoke(s) ?? (t.ElevationAt(foot.X, foot.Y) ?? g) - depth;
        var half = Math.Abs(offset) - bottom / 2;
        // A vertical-sided ditch has no cut outside its bottom, shown as infinity so the test
        // below yields null.
        var bottomZ = half <= 0 ? zRed : slope > 0 ? zRed + half / slope : double.PositiveInfinity;
        return bottomZ < g ? bottomZ : null;
    }

    /// <summary>The cross-section over the ditch at a station: the trapezoid on the terrain's ground there, or on the ditch's storey height when there is no terrain. In design mode the bottom follows the profile (<c>DesignOf</c>).</summary>
    public static List<SectionPart> SectionAt(IModelView m, Entity e, Chain c, double station)
    {
        var t = Corridors.TerrainEntity(m, e) is { } te ? Terrains.Of(te) : null;
        var p = c.PointAt(station);
        var ground = t?.ElevationAt(p.X, p.Y) ?? Corridors.Fallback(m, e);
        // The section has no margin, so the sides stop exactly at the ground or bottom.
        return Trapezoid(e, ground, DesignOf(m, e, c)?.Invoke(station), 0);
    }

    /// <summary>Trapezoid cutters swept along the whole ditch for the earthworks site, following the terrain; where the terrain has no level the last one is held, else the terrain's upper bound. With a design model the bottom follows the profile.</summary>
    public static List<Solid> Cutters(Entity e, Terrain t, IModelView? m = null)
    {
        var c = Corridors.ChainOf(e);
        if (c.Segments == 0) return new List<Solid>();
        var design = DesignOf(m, e, c);
        double? last = null;
        return Corridors.Sweep(c, new[] { (c.Start, c.End) }, (s, _) =>
        {
            var p = c.PointAt(s);
            // last is captured across calls, so this relies on Sweep asking for stations in
            // increasing order within one piece.
            var ground = t.ElevationAt(p.X, p.Y) ?? last ?? t.Bounds.Item2.Z;
            last = ground;
            return Trapezoid(e, ground, design?.Invoke(s), Margin);
        }, 1).GetValueOrDefault("ditch") ?? new List<Solid>();
    }

    // ---------- the corridor interface, for the generic reader ----------

    public static IEnumerable<PlanItem> Plan(Entity e)
    {
        var c = Corridors.ChainOf(e);
        if (c.Segments == 0) yield break;          // no finite axis: no drawing
        yield return new PlanItem("symbol", false, c.Axis(0.01));
        // The plan draws the edges at the top width, which assumes the ground at the axis level;
        // actual cut edges on sloping ground may differ.
        var half = TopWidth(e) / 2;
        foreach (var d in new[] { half, -half })
            yield return new PlanItem("heavy", false, c.Offset(d, 0.01));
    }

    /// <summary>The ditch's attributes: its <c>path</c>, <c>depth</c>, <c>bottomWidth</c> and <c>slope</c>.</summary>
    public static JsonObject Attrs(IReadOnlyList<Vec2> path, double depth, double bottom, double slope) => new() { ["path"] = Terrains.ContourJson(path), ["depth"] = depth, ["bottomWidth"] = bottom, ["slope"] = slope };
}
