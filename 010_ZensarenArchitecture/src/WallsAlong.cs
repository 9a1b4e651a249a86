/*
 * Lays one wall per straight or arc chord of a shape given as JSON, then adds optional slabs. Add
 * measures the wall type's layer extent with a throwaway probe wall. Path turns that extent and
 * the justify choice into an offset, and reads the shape into offset chords. Arcs and circles
 * become chords, each carrying a rise. Every chord becomes a wall, joined as soon as it is laid,
 * and a closed shape's outline can become a bottom and a top slab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Lay walls along a shape: a line, a polyline (open or closed), a circle or an
/// arc (centre, radius and <c>start</c>/<c>end</c> angles in radians). The walls
/// follow the shape; <c>justify</c> puts them left or right of it, centred on it,
/// or, on a closed shape, inside or outside. Every wall is laid unjoined and then
/// joined in the <c>joinStyle</c> asked for; a closed shape can also get a bottom
/// and a top slab.
/// </summary>
public static class WallsAlong
{
    /// <summary>
    /// One wall's chord from A to B; Rise is zero except on chords made by Arcs.
    /// </summary>
    private readonly record struct Seg(Vec2 A, Vec2 B, double Rise);

    /// <summary>
    /// A point must be a JSON array whose first two items are numbers; anything else stops the
    /// command.
    /// </summary>
    private static Vec2 P(JsonNode n)
        => n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            ? new Vec2(x, y)
            : throw new CommandException("A shape's point is [x, y].");

    /// <summary>The shape's centre lines in plan; for a closed shape, its outline too.</summary>
    private static (List<Seg>, List<Vec2>) Path(JsonObject shape, Func<bool, bool, double> leftOf)
    {
        switch ((string?)shape["type"])
        {
            case "line":
                var ln = Offsets.Open(new Vec2[] { P(shape["a"]!), P(shape["b"]!) }, leftOf(false, false));
                return ([new Seg(ln[0], ln[1], 0)], null);
            case "polyline":
                // The polyline is closed only when "closed" is the JSON boolean true.
                bool closed = shape["closed"] is JsonValue jc && jc.TryGetValue<bool>(out var c) && c;
                var verts = Offsets.Clean(((shape["pts"] as JsonArray) ?? []).Select(P).ToList(), closed);
                if (verts.Count < 2 || closed && verts.Count < 3) throw new CommandException("The polyline needs more points.");
                if (!closed)
                {
                    var pts = Offsets.Open(verts, leftOf(false, false));
                    return (pts.Zip(pts.Skip(1), (a, b) => new Seg(a, b, 0)).ToList(), null);
                }
                // A clockwise outline, with negative signed area, is reversed so the loop always
                // runs counterclockwise. leftOf is told so, and swaps left and right to keep the
                // side the caller meant.
                bool cw = Polygon2.SignedArea(verts) < 0;
                var drawn = cw ? verts.AsEnumerable().Reverse().ToList() : verts;
                var loop = Offsets.Loop(drawn, -leftOf(true, cw));
                // The modulo makes the last chord run from the last offset point back to the
                // first. The returned outline is the unoffset, counterclockwise vertices.
                return ([.. loop.Select((p, i) => new Seg(p, loop[(i + 1) % loop.Count], 0))], drawn);
            case "circle":
            {
                var cc = P(shape["c"]!);
                double r = Json.Number(shape["r"]) ?? 0;
                // The wall centre sits at this radius, so it must stay clear of the centre. No
                // point is reversed here, so leftOf gets cw false.
                double rr0 = r - leftOf(true, false);
                if (rr0 <= 1e-3) throw new CommandException("The walls would meet at the circle's centre: the circle is too small for them.");
                // The slab outline is a 64-gon on the shape's own radius r, not on the offset
                // radius.
                List<Vec2> disc = [.. Enumerable.Range(0, 64).Select(i => cc + new Vec2(Math.Cos(Math.PI * i / 32), Math.Sin(Math.PI * i / 32)) * r)];
                return (Arcs(cc, rr0, 0, 2 * Math.PI), disc);
            }
            case "arc":
            {
                var cc = P(shape["c"]!);
                double r = Json.Number(shape["r"]) ?? 0;
                // Sweep is the counterclockwise turn from start to end, folded into 0..2π. For
                // example, start 0 and end -π/2 give (-π/2 + 2π) % 2π = 3π/2.
                double a0 = Json.Number(shape["start"]) ?? 0, a1 = Json.Number(shape["end"]) ?? 0, sweep = ((a1 - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                // Equal start and end angles, modulo a full turn, mean a whole circle.
                if (sweep < 1e-9) sweep = 2 * Math.PI;
                double rr1 = r - leftOf(false, false);
                if (rr1 <= 1e-3) throw new CommandException("The wall would reach past the arc's centre.");
                return (Arcs(cc, rr1, a0, sweep), null);
            }
            default:
                throw new CommandException("Walls are laid along a line, a polyline, an arc or a circle.");
        }
    }

    /// <summary>The arc as chords, each spanning at most a quarter turn.</summary>
    private static List<Seg> Arcs(Vec2 c, double r, double start, double sweep)
    {
        // The small tolerance keeps an exact quarter-turn multiple from gaining a step. For
        // example, a sweep of 3π/2 gives 3 chords of π/2, and a full circle gives 4.
        int steps = Math.Max(1, (int)Math.Ceiling(sweep / (Math.PI / 2) - 1e-9));
        // The rise is the negated sagitta of each chord: r(1 − cos(step/2)), about 0.293r for a
        // quarter turn.
        double step = sweep / steps, rise = -r * (1 - Math.Cos(step / 2));
        Vec2 At(double a) => c + new Vec2(Math.Cos(a), Math.Sin(a)) * r;
        return Enumerable.Range(0, steps).Select(i => new Seg(At(start + step * i), At(start + step * (i + 1)), rise)).ToList();
    }

    public static JsonObject Add(ICommandContext ctx, JsonObject a, IPathElements paths)
    {
        var shape = a["shape"] as JsonObject ?? throw new CommandException("Which shape do the walls follow?");
        string storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
             ?? throw new CommandException("The project has no storey.");
        Entity type = (string?)a["typeId"] is { } t ? Spatial.Require(ctx.Model, t, "IfcWallType") : WallTypes.EnsureDefault(ctx);
        double height = Json.Number(a["height"]) ?? 3.0, baseOffset = Json.Number(a["baseOffset"]) ?? 0;
        string justify = (string?)a["justify"] ?? "centre";
        if (justify is not ("left" or "right" or "centre" or "inside" or "outside"))
            throw new CommandException("Walls lie left, right or centred on the line, or inside or outside a closed shape.");
        var join = Args.JoinStyle(a["joinStyle"]) ?? JoinStyle.Mitre;

        // A probe wall of the type gives its band of layers.
        var probe = Walls.AddUnjoined(ctx, storeyId, new Vec2(0, 0), new Vec2(1, 0), height, baseOffset, type);
        var band = Walls.Section(ctx.Model, ctx.Model.Get(probe.Id));
        double hi = band.Min(b => b.From), ho = band.Max(b => b.To); // the type's extent off the line
        // The probe only measures the type's layers and is removed before any real wall is laid.
        ctx.Remove(probe.Id);

        var (segs, hull) = Path(shape, (closed, cw) =>
        {
            string side = justify switch
            {
                "inside" => "left",
                "outside" => "right",
                "left" when closed && cw => "right",
                "right" when closed && cw => "left",
                _ => justify,
            };
            // hi is the most negative layer edge and ho the largest. Left gives −hi, right gives
            // −ho, and centre gives their negated mean, so a symmetric type gives 0.
            return side == "left" ? -hi
                : side == "right" ? -ho
                : -(hi + ho) / 2;
        });
        var ids = new JsonArray();
        foreach (var (A, B, Rise) in segs)
            if ((B - A).Length >= 1e-3)
            {
                var w = Walls.AddUnjoined(ctx, storeyId, A, B, height, baseOffset, type);
                // Only arc and circle chords carry a rise, stored on the wall as its "arc"
                // attribute after the check.
                if (Rise != 0)
                {
                    var attrs = w.CloneAttrs();
                    attrs["arc"] = PathCurve.CheckRise(Rise, (B - A).Length);
                    ctx.Replace(w.With(attrs: attrs));
                }
                // Each wall is joined right after it is laid, before the next one exists.
                Joins.Auto(ctx, paths, w.Id, join);
                ids.Add(w.Id);
            }
        // This fails only if every chord was too short to get a wall.
        if (ids.Count == 0) throw new CommandException("The shape is too short for a wall.");
        JsonArray slabs = [];
        // Only the JSON boolean true counts; any other value reads as false.
        bool atZ(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var t) && t;
        if (atZ(a["bottom"]) || atZ(a["top"]))
        {
            // Only a closed polyline or a circle returns an outline, so a line or an arc cannot
            // have slabs.
            if (hull == null) throw new CommandException("A bottom or a top needs a closed shape.");
        }
        if (atZ(a["bottom"])) slabs.Add(Slabs.Add(ctx, storeyId, hull, baseOffset, null).Id);
        // The top slab sits at the walls' top, baseOffset + height; the bottom one sits at their
        // base.
        if (atZ(a["top"])) slabs.Add(Slabs.Add(ctx, storeyId, hull, baseOffset + height, null).Id);
        return new JsonObject { ["ids"] = ids, ["slabs"] = slabs };
    }
}
