using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Args;
using static Zensaren.Platform.Spatial;

namespace Zensaren.Architecture;

/// <summary>
/// Where a wall's line runs, measured across it: from the core's centre, or from one of its
/// faces. <c>referenceLine</c> is a wall's own attribute (<i>never</i> its material's), so two
/// walls over the same core can keep different alignments - a partition's core is its unfinished
/// faces, a finished party wall's is the core itself - without the core model forcing the choice.
/// A wall with no layer list is one slab: its exterior is its only face and its core.
/// </summary>
public static class WallReference
{
    public const string Key = "referenceLine";

    /// <summary>
    /// Which line: <c>coreCentre</c>, <c>coreExterior</c>, <c>coreInterior</c>, <c>exteriorFace</c>,
    /// <c>interiorFace</c>, a <c>layer</c> face counted from the exterior, or an <c>offset</c> from
    /// the core's centre. <see cref="Lines"/> holds the schema's short names.
    /// </summary>
    public readonly record struct Line(string Kind, double Offset = 0, int Layer = 0)
    {
        /// <summary>
        /// An offset below 1e-12 m is the core's centre, so it is never stored.
        /// </summary>
        public bool IsCoreCentre => Kind == "coreCentre" || (Kind == "offset" && Math.Abs(Offset) < 1e-12);

        public JsonObject ToJson()
        {
            var o = new JsonObject { ["kind"] = Kind };
            // Rounded to 9 places, the same as the coordinates written elsewhere.
            if (Kind == "offset") o["offset"] = Math.Round(Offset, 9);
            if (Kind == "layer") o["layer"] = Layer;
            return o;
        }
    }

    public static readonly string[] Kinds = { "coreCentre", "coreExterior", "coreInterior", "exteriorFace", "interiorFace", "layer", "offset" };

    public static readonly string[] Lines = { "core", "coreExterior", "coreInterior", "exterior", "interior" };

    private static readonly Line CoreCentre = new("coreCentre");

    /// <summary>The schema's named cases, to the object form.</summary>
    public static Line Parse(JsonNode n)
    {
        if (n is JsonObject o)
        {
            var kind = Canonical((string?)o["kind"]);
            if (kind == "offset")
            {
                var offset = Zensaren.Model.Json.Number(o["offset"]) ?? throw new CommandException("Give the reference line's offset from the core's centre.");
                // NaN, infinities and offsets past 100 m are refused before they reach geometry.
                if (!double.IsFinite(offset) || Math.Abs(offset) > 100) throw new CommandException("A reference line's offset is a distance under 100 m.");
                return new Line(kind, offset);
            }
            if (kind == "layer")
            {
                var face = Zensaren.Model.Json.Number(o["layer"]) ?? throw new CommandException("Give the layer face the reference line is on.");
                // Layer faces are whole numbers from 0. A value like 1.5 is refused rather than
                // truncated.
                if (face < 0 || face != Math.Floor(face)) throw new CommandException("A layer face is counted 0, 1, 2… from the exterior.");
                return new Line(kind, Layer: (int)face);
            }
            return new Line(kind);
        }
        return new Line(Canonical((string?)n));
    }

    /// <summary>The schema's names to the attribute's: <c>coreCentre</c>, <c>exteriorFace</c>,
    /// <c>interiorFace</c>. An offset is written as the object form.</summary>
    private static string Canonical(string? name) => name switch
    {
        null or "" or "core" or "coreCentre" => "coreCentre",
        "exterior" or "exteriorFace" => "exteriorFace",
        "interior" or "interiorFace" => "interiorFace",
        "coreExterior" or "coreInterior" or "layer" or "offset" => name,
        _ => throw new CommandException("A wall's reference line is its core's centre or faces, its exterior or interior face, a layer's face, or an offset."),
    };

    /// <summary>The reference line a wall stores, or <see langword="null"/> when it stores none,
    /// stores the core's centre, or stores one that does not parse.</summary>
    public static Line? Stored(Entity wall)
    {
        // Only the object form counts when read back; Set and Apply always write that form.
        if (wall.Attrs[Key] is not JsonObject o) return null;
        return TryParse(o);
    }

    private static Line? TryParse(JsonObject o)
    {
        try
        {
            var line = Parse(o);
            // The core's centre, including a zero offset, reads as nothing stored. Callers then
            // treat it the same as a wall without the attribute.
            return line.IsCoreCentre ? null : line;
        }
        catch (CommandException)
        {
            return null;
        }
    }

    private static Vec2 P(JsonNode n) => PointOf(n);

    private static JsonArray J(Vec2 p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    /// <summary>Whether a stored end is free - not attached to another wall.</summary>
    private static bool FreeEnd(IModelView m, string id, string key) =>
        !Joins.Of(m, id).Any(r => (string?)r.Attrs?[r.Relating == id ? "relatingConnection" : "relatedConnection"] ==
                                  (key == "start" ? "ATSTART" : "ATEND"));

    /// <summary>The line's place across the section, in metres, with the core's centre at 0,
    /// from its schema name.</summary>
    public static double LeftOf(IReadOnlyList<Walls.Band> bands, string reference) => LeftOf(bands, Parse(reference));

    /// <summary>The line's place across the section, in metres, with the core's centre at 0.
    /// A wall without bands has its line at 0; a layer face past the last is an error.</summary>
    public static double LeftOf(IReadOnlyList<Walls.Band> bands, Line reference)
    {
        if (reference.Kind == "offset") return reference.Offset;
        if (bands.Count == 0 || reference.Kind == "coreCentre") return 0;
        // Without a band marked as core, the thickest band stands in for it.
        var core = bands.Any(b => b.Core) ? bands.First(b => b.Core) : bands.MaxBy(b => b.To - b.From);
        // Bands may be listed from either face. If the first band starts past the last, the list
        // runs interior to exterior, and every face below is mirrored.
        var ascending = bands[0].From <= bands[^1].From;
        var front = bands.Min(b => b.From);
        var back = bands.Max(b => b.To);
        return reference.Kind switch
        {
            "coreExterior" => ascending ? core.From : core.To,
            "coreInterior" => ascending ? core.To : core.From,
            "exteriorFace" => ascending ? front : back,
            "interiorFace" => ascending ? back : front,
            // A named layer is a face of its neighbours - `layer 0` the exterior face, the last
            // the interior, and the n-th line between them the n-th face. A station beyond the
            // end is it too, so `interior` and `layer N` say the same line.
            "layer" when reference.Layer < bands.Count => ascending ? bands[reference.Layer].From : bands[reference.Layer].To,
            "layer" when reference.Layer == bands.Count => ascending ? bands[^1].To : bands[^1].From,
            "layer" => throw new CommandException($"The wall has {bands.Count + 1} layer faces (0 to {bands.Count}, from the exterior)."),
            _ => throw new CommandException("A wall's reference line is its core's centre or faces, its exterior or interior face, a layer's face, or an offset."),
        };
    }

    /// <summary>The curve set off sideways by <paramref name="y"/> along its normal. A straight
    /// line moves parallel; an arc is rebuilt through its ends and mid-point set off the same
    /// way.</summary>
    public static PathCurve Offset(PathCurve c, double y)
    {
        // A negligible offset returns the curve itself, with no rounding drift.
        if (Math.Abs(y) < 1e-12) return c;
        if (!c.IsArc)
        {
            // A straight line is offset by its own normal.
            var n = (c.End - c.Start).Normalized().Perp * y;
            return new PathCurve(c.Start + n, c.End + n, 0);
        }
        // An arc whose circle would narrow to nothing is an error.
        if (c.Radius + Math.Sign(c.Rise) * y < 0.001)
            throw new CommandException("The line is past the arc's centre: the wall would turn inside out.");
        var a = c.At(0, y);
        var b = c.At(c.Length, y);
        var mid = c.At(c.Length / 2, y);
        return new PathCurve(a, b, PathCurve.RiseThrough(a, b, mid));
    }

    /// <summary>A wall's own line: its extent offset to its stored reference line.
    /// <see langword="null"/> without a stored line.</summary>
    public static PathCurve? LineOf(IModelView m, Entity wall)
    {
        if (Stored(wall) is not { } r) return null;
        return Offset(PathCurve.Of(wall), SafeLeft(Walls.Section(m, wall), r));
    }

    /// <summary>A layer station beyond the section's last face reads that last face, not an error.</summary>
    private static double SafeLeft(IReadOnlyList<Walls.Band> bands, Line r) =>
        r.Kind == "layer" && r.Layer > bands.Count ? LeftOf(bands, r with { Layer = bands.Count }) : LeftOf(bands, r);

    /// <summary>Where a line's edge runs with the wall as it stands now, so a resize keeps it.</summary>
    public static double? Before(IModelView m, Entity wall) =>
        Stored(wall) is { } r ? SafeLeft(Walls.Section(m, wall), r) : null;

    /// <summary>Set the line back at <paramref name="before"/> after <paramref name="wallId"/>'s
    /// section has changed: the wall is reoffset against the new section, and with the path
    /// elements at hand its ends are moved together with the walls joined there.</summary>
    public static void Keep(IEdit edit, string wallId, double? before)
    {
        if (before is not { } b || edit.Model.Get(wallId) is not { } wall ||
            Stored(wall) is not { } r) return;
        // Shift that brings the line back where it was. If the line sat at 0.15 m and the new
        // section puts it at 0.2 m, delta is -0.05 and the wall moves that way.
        var delta = b - SafeLeft(Walls.Section(edit.Model, wall), r);
        if (Math.Abs(delta) < 1e-9) return;
        var next = Offset(PathCurve.Of(wall), delta);
        var attrs = wall.CloneAttrs();
        // An arc's rise changes when it is set off, so the rise is rewritten along with the ends.
        if (next.IsArc) attrs["arc"] = Math.Round(next.Rise, 9);
        // With the path elements service the ends are moved along with their joins; a plain edit
        // has no such service, so its callers (and tests) move the attributes themselves.
        if (edit is ICommandContext ctx && ctx.Services.Get<IPathElements>() is { } elements)
        {
            edit.Replace(wall.With(attrs: attrs));
            // Read the wall back after the replace, so the ends are moved on the stored version
            // that carries the new attributes.
            Joins.MoveEnds(edit, elements, edit.Model.Get(wallId)!, Round(next.Start), Round(next.End));
        }
        else
        {
            attrs["start"] = J(next.Start);
            attrs["end"] = J(next.End);
            edit.Replace(wall.With(attrs: attrs));
        }
    }

    private static Vec2 Round(Vec2 p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    /// <summary>Store <paramref name="line"/> as each wall's reference line; the core's centre
    /// clears the attribute. The line is checked against each wall's section first.</summary>
    public static void Set(IEdit edit, IEnumerable<string> ids, Line line)
    {
        var any = false;
        // Duplicate ids are handled once. An empty list throws below, after the loop.
        foreach (var id in ids.Distinct())
        {
            any = true;
            var wall = Spatial.Require(edit.Model, id, "IfcWall");
            // The result is discarded. The call runs only so that a layer face the section does
            // not have throws before any wall is written.
            LeftOf(Walls.Section(edit.Model, wall), line);
            var attrs = wall.CloneAttrs();
            if (line.IsCoreCentre)
            {
                // Storing the core's centre is the same as storing nothing, so the attribute is
                // removed and unchanged walls are not replaced.
                if (attrs.Remove(Key)) edit.Replace(wall.With(attrs: attrs));
            }
            else
            {
                attrs[Key] = line.ToJson();
                edit.Replace(wall.With(attrs: attrs));
            }
        }
        if (!any) throw new CommandException("Which wall?");
    }

    /// <summary>Move a wall drawn along <paramref name="reference"/> so its extent runs at the
    /// section's centre.</summary>
    public static Entity Apply(ICommandContext ctx, Entity wall, string reference) =>
        Apply(ctx, wall, Parse(reference), false);

    /// <summary>Move a wall drawn along <paramref name="reference"/> so its extent runs at the
    /// section's centre, optionally storing the line on it. A straight wall's ends snap to where
    /// the moved line crosses a free end of a straight wall nearby on the same storey, and that
    /// end moves to the crossing too.</summary>
    public static Entity Apply(ICommandContext ctx, Entity wall, Line reference, bool remember)
    {
        var edit = (IEdit)ctx;
        // The line is stored before the wall is moved, so the stored wall is the one that gets
        // offset and returned.
        if (remember && !reference.IsCoreCentre)
        {
            var stored = wall.CloneAttrs();
            stored[Key] = reference.ToJson();
            wall = wall.With(attrs: stored);
            edit.Replace(wall);
        }
        var left = LeftOf(Walls.Section(edit.Model, wall), reference);
        // A line already at the centre needs no move, and the neighbours are left alone.
        if (Math.Abs(left) < 1e-9) return wall;
        var curve = PathCurve.Of(wall);
        if (curve.IsArc)
        {
            // An arc is set off the same way as a straight wall but never snaps to neighbours.
            var moved = Offset(curve, -left);
            var arcAttrs = wall.CloneAttrs();
            arcAttrs["start"] = J(moved.Start);
            arcAttrs["end"] = J(moved.End);
            arcAttrs["arc"] = Math.Round(moved.Rise, 9);
            var arcWall = wall.With(attrs: arcAttrs);
            edit.Replace(arcWall);
            return arcWall;
        }
        var start = P(wall.Attrs["start"]);
        var end = P(wall.Attrs["end"]);
        var dir = (end - start).Normalized();
        // This is the left normal of the drawn direction, scaled by -left. The drawn line was at
        // `left` across the section, so moving by -left puts the section's centre where the line
        // was drawn.
        var shift = new Vec2(-dir.Y, dir.X) * -left;
        var from = start + shift;
        var to = end + shift;
        // How far to look for a neighbour's end. It scales with the shift: a 0.1 m shift gives 2.5
        // × 0.1 + 0.01 = 0.26 m. The 0.01 keeps the reach above zero for tiny shifts.
        var reach = 2.5 * Math.Abs(left) + 0.01;
        var storey = Spatial.StoreyOf(edit.Model, wall.Id)?.Id;
        var lineStart = from;
        var lineEnd = to;
        var self = wall.Id;
        // Arc walls are left out of snapping; the crossing test treats every neighbour as a
        // straight line.
        var others = edit.Model.OfClass("IfcWall")
            .Where(w => w.Id != self && Spatial.StoreyOf(edit.Model, w.Id)?.Id == storey && w.Attrs["arc"] == null)
            .ToList();
        // Each neighbour end can be claimed by only one of this wall's two ends, so both ends
        // cannot pull the same end to different points.
        var taken = new HashSet<(string, string)>();
        foreach (var (at, isStart) in new[] { (lineStart, true), (lineEnd, false) })
        {
            (Entity Wall, string End, Vec2 Point, double Distance)? best = null;
            foreach (var other in others)
            {
                var otherStart = P(other.Attrs["start"]);
                var otherEnd = P(other.Attrs["end"]);
                var along = otherEnd - otherStart;
                // Skip zero-length walls and walls within a few degrees of parallel. The cross of
                // two unit vectors is the sine of the angle between them, so 0.05 is roughly 3°.
                // Near-parallel walls would put the crossing far off or make it undefined.
                if (along.Length < 1e-9 || Math.Abs(Vec2.Cross(dir, along.Normalized())) < 0.05) continue;
                // Where the moved line crosses the other wall's infinite line. t is a fraction
                // along this wall, so it can be below 0 or above 1 when the crossing lies beyond
                // an end. The check above keeps the denominator away from zero.
                var t = Vec2.Cross(otherStart - lineStart, along) / Vec2.Cross(lineEnd - lineStart, along);
                var meet = lineStart + (lineEnd - lineStart) * t;
                foreach (var (point, key) in new[] { (otherStart, "start"), (otherEnd, "end") })
                {
                    // Only ends not attached to another wall are moved; attached ends stay where
                    // their joins put them.
                    if (taken.Contains((other.Id, key)) || !FreeEnd(edit.Model, other.Id, key)) continue;
                    // The neighbour's end qualifies only if this end and that end are both near
                    // the crossing and near each other. Among those, the closest end to this one
                    // wins.
                    if ((at - meet).Length < reach && (point - meet).Length < reach && (at - point).Length < 2 * reach)
                    {
                        var distance = (at - point).Length;
                        if (best is null || distance < best.Value.Distance) best = (other, key, meet, distance);
                    }
                }
            }
            if (best is { } found)
            {
                taken.Add((found.Wall.Id, found.End));
                if (isStart) from = found.Point;
                else to = found.Point;
                var neighbour = edit.Model.Get(found.Wall.Id)!;
                var neighbourAttrs = neighbour.CloneAttrs();
                neighbourAttrs[found.End] = J(found.Point);
                edit.Replace(neighbour.With(attrs: neighbourAttrs));
            }
        }
        // Checked after snapping, since both ends can be pulled close together.
        if ((to - from).Length < 0.001) throw new CommandException("The wall is too short once set off from its line.");
        var attrs = wall.CloneAttrs();
        attrs["start"] = J(from);
        attrs["end"] = J(to);
        var placed = wall.With(attrs: attrs);
        edit.Replace(placed);
        return placed;
    }

    /// <summary>A wall's reference axis among its properties: the line's ends, its place across
    /// the section in metres and, on an arc, its rise.</summary>
    public sealed class Props : INodeProps
    {
        public void Add(Entity e, IModelView m, JsonObject props)
        {
            // Only walls with a stored line other than the core's centre get a reference axis.
            if (e.Class != "IfcWall" || WallReference.Stored(e) is not { } r) return;
            // The edge the line runs along, in metres from the wall's centre, and the curve as it
            // stands
            var left = WallReference.SafeLeft(Walls.Section(m, e), r);
            var curve = WallReference.Offset(PathCurve.Of(e), left);
            var axis = new JsonObject
            {
                ["start"] = new JsonArray(Math.Round(curve.Start.X, 9), Math.Round(curve.Start.Y, 9)),
                ["end"] = new JsonArray(Math.Round(curve.End.X, 9), Math.Round(curve.End.Y, 9)),
                ["left"] = Math.Round(left, 9),
            };
            if (curve.IsArc) axis["arc"] = Math.Round(curve.Rise, 9);
            props["referenceAxis"] = axis;
        }
    }
}
