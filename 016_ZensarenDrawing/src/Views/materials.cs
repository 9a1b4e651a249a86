using System.Text.Json;
using System.Text.RegularExpressions;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing.Views;

/// The hatching one drawing needs, after its material table is resolved. Immutable:
/// the drawing may project it any number of times.
///
/// `Origin` pins the anchor (detail views hang their hatching off the box corner);
/// when absent it falls back to the projection's bounding-box corner. `Look` is the
/// look the resolved material carries; `scale` and `angle` are multipliers on top of
/// the pattern and attribute defaults. `Background` puts the loop behind everything.
///
/// `Axis` and `Join` are the along-section carriage: `Axis`
/// splits a solid band into periods along its own long direction (the section views),
/// and `Join` is a `(group, end, inverted)` tag — same group meets end-to-end can
/// share a phase so the two courses read as one run, while a group that re-opens against
/// the run turns the whole angle about the meeting point.
public sealed record MaterialHatch(
    IReadOnlyList<Vec2[]> Loops,
    string Pattern, double Scale, int? Pen, string Class,
    double Angle = 0, Vec2? Origin = null,
    string Fill = null, ResolvedMaterial Look = null, bool Background = false,
    HatchUnits? Units = null)
{
    public BandAxis Axis { get; init; }
    /// <summary>
    /// When this is null, Joins is always false for this hatch in either direction.
    /// </summary>
    public (string Group, string End, bool Invert)? Join { get; init; }

    /// Both hatchings opted into the same join group and either this one is inverted or
    /// they meet at ends of different kinds.
    public bool Joins(MaterialHatch other) => Join is { } a && other.Join is { } b && a.Group == b.Group
        && (a.Invert || a.End != b.End);

    /// A material look aligns its lines to one of the hatching's own loops
    /// (`align: layer`): with a loop, the angle that line is already
    /// set at lands square on it instead — an extra *base angle* turning the generator's
    /// pattern as a whole; `angle` stays the grip the builder poses at and the winder's
    /// own sign carries the direction. The line itself is the loop's longest — "the pen
    /// goes around the cut"; either holds on the cut planes.
    public static MaterialHatch Aligned(
        IReadOnlyList<Vec2[]> loops, string pattern, double scale,
        int? pen, string cls, double angle, string align)
    {
        // Without layer alignment, or without a first loop that has at least one edge, the hatch
        // keeps the caller's angle and falls back to the projection's default origin.
        if (align != "layer" || loops.Count == 0 || loops[0].Length < 2)
            return new MaterialHatch(loops, pattern, scale, pen, cls, angle);
        // Only the first loop is considered; holes and further loops never steer the angle.
        var pl = loops[0];
        var best = 0; var bestLength = -1.0;
        for (var i = 0; i < pl.Length; i++)
        {
            // The modulo closes the loop, so the last vertex is measured against the first and the
            // closing edge can win.
            var length = (pl[(i + 1) % pl.Length] - pl[i]).Length;
            // Strict comparison keeps the first of several equally long edges, so ties resolve to
            // the lowest index and the chosen angle stays stable for a given vertex order.
            if (length <= bestLength) continue;
            bestLength = length;
            best = i;
        }
        var e = pl[(best + 1) % pl.Length] - pl[best];
        var quarter = Math.Atan2(e.Y, e.X) * 180 / Math.PI;
        // normalised to (-90, 90], against the `(-90, 90]` grip band it joins + the
        // `±90 mod 180` collinearity tolerance — see `textures::hatch`'s stound details.
        if (quarter > 90.000000001 || quarter <= -89.999999999) quarter += quarter > 0 ? -180 : 180;
        // The edge's start vertex becomes the origin, so the pattern is anchored on the aligned
        // edge rather than on the bounding-box corner.
        return new MaterialHatch(loops, pattern, scale, pen, cls,
            quarter + angle, pl[best]);
    }
}

/// What one drawing resolves off its own materials table.
/// `Hatches` are ready to project. The per-member sets are this drawing's
/// answers for members it cuts *through* — their wet cross-section is hatched, but
/// their own view runs still go or stay by their own rules (divider values):
/// `DropLines` — of the ownerless lines — the ones on a member's body (their hide faces
/// erase theirs); `Fills` — the ownerless polygons — member id → attribute to flood that
/// member's body with this drawing's material; `HidePolygons` — the ownerless polygons —
/// on a member's body, skipped outright.
///
/// `Graphics` carries the per-member `LookOverride`s of this drawing's `graphics[]`
/// — fully carried on the WetLine, never emitted
/// for a dry one. `Membranes` are this drawing's instrument-layer airy lines
/// (the drawing's, cutter findings and all); `Seams` are the
/// wet members' sides a drawing's own `lines[].orientation` pins
/// ("drawing-side orientations, only if the drawing wants"), global side ids, and
/// therefore whole-model facts like the instrument layer.
public sealed class MaterialDrawingResult
{
    public List<MaterialHatch> Hatches { get; } = [];
    public HashSet<int> DropLines { get; } = [];
    public Dictionary<int, string> Fills { get; } = [];
    public HashSet<int> HidePolygons { get; } = [];
    public List<(Vec2 A, Vec2 B)> Membranes { get; } = [];
    public Dictionary<int, HashSet<int>> Seams { get; } = [];
    public Dictionary<int, ResolvedMaterial> Graphics { get; } = [];
}
