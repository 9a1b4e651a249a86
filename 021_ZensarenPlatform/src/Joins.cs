/*
 * Keeps join relations between path elements of one class, stored as relations whose attributes
 * name each side's connection (ATSTART, ATEND or ATPATH), the kind, the style and an optional stop
 * flag. Compute rebuilds a WallJoin from a stored relation, using arc tangents where an element is
 * curved. EndsOf turns those joins into an end point and cut per end, and Fan takes over wherever
 * several joins meet at one end. Join is the single writer: it moves both axes and adds or
 * rewrites the relation. Auto, Stop, MoveEnds, Refresh and Restyle all work through it, and they
 * re-read entities from the model after each edit because Join replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// Join relations between path elements of the same class: how their ends meet, and the
/// cuts that follow from it.
public static class Joins
{
    /// <summary>
    /// Relation class passed to RelationsOf, so Of only ever sees join relations.
    /// </summary>
    public const string Class = "IfcRelConnectsPathElements";
    /// <summary>
    /// Attribute key that marks the relating element as the one running through, with the other
    /// stopping on it. Stops reads it and Join writes it.
    /// </summary>
    public const string StopsOn = "stopsOn";

    /// <summary>
    /// Attribute holding an object with boolean "start" and "end" keys, one per end.
    /// </summary>
    public const string AutoKey = "autoJoin";
    /// <summary>
    /// Attribute names for an element's own end angles, in degrees; OwnEnd converts them to
    /// radians.
    /// </summary>
    public const string StartAngle = "startAngle";
    public const string EndAngle = "endAngle";
    /// <summary>
    /// Limit in degrees for own end angles; tan(80°) ≈ 5.67 caps how far a cut can slant.
    /// </summary>
    public const double MaxEndAngle = 80;
    /// <summary>
    /// Distance within which two ends, or a joint point and an end, count as one node point in
    /// Auto.
    /// </summary>
    public const double NodeTolerance = 0.01;

    /// Whether an end joins by itself; an imported element does not unless told so.
    public static bool AutoAt(Entity e, int end)
    {
        // Only a JSON boolean under autoJoin.start or autoJoin.end is read; a missing or
        // non-boolean value falls through to the default.
        if (e.Attrs[AutoKey] is JsonObject w && w[end == 0 ? "start" : "end"] is JsonValue v
            && v.TryGetValue<bool>(out var on))
        {
            return on;
        }

        return e.Attrs["imported"] is null;
    }

    public static bool AutoAny(Entity e) => AutoAt(e, 0) || AutoAt(e, 1);

    /// Sets whether each end joins by itself; an end not given keeps what it has.
    public static void SetAuto(JsonObject attrs, Entity e, bool? start, bool? end)
    {
        // Writes into the given attrs rather than into e, and always writes both keys. For
        // example, SetAuto(attrs, e, false, null) on an element with no autoJoin and no "imported"
        // writes {start: false, end: true}.
        attrs[AutoKey] = new JsonObject { ["start"] = start ?? AutoAt(e, 0), ["end"] = end ?? AutoAt(e, 1) };
    }

    /// <summary>
    /// Throwing variant of FrameOf, used by Join, where a missing frame must abort the edit.
    /// </summary>
    private static JoinWall Frame(IPathElements paths, IModelView m, Entity e)
        => paths.FrameOf(e, m) ?? throw new CommandException($"„{e.Name}” cannot be joined as it is.");

    /// The joint of a join relation between two elements. Null if they cannot be joined,
    /// with the reason in problem.
    public static WallJoin? Compute(IModelView m, Relation r, IPathElements paths,
        out string? problem, Func<Entity, JoinWall?>? frameFor = null)
    {
        problem = null;
        var ea = m.Get(r.Relating);
        // Only the first related id is used; a relation with no related ids is treated as
        // incomplete.
        var eb = r.Related.Count >= 1 ? m.Get(r.Related[0]) : null;
        if (ea is null || eb is null || !paths.IsPath(ea.Class) || ea.Class != eb.Class)
        {
            problem = "A join between elements that are not both there.";
            return null;
        }

        // A frameFor that returns null falls back to the model's own frame.
        var fa = frameFor?.Invoke(ea) ?? paths.FrameOf(ea, m);
        var fb = frameFor?.Invoke(eb) ?? paths.FrameOf(eb, m);
        if (fa is null || fb is null)
        {
            problem = "A joined element has no body to join.";
            return null;
        }

        (fa, fb) = Tangents(ea, eb, r, fa, fb);
        try
        {
            // The relating element always goes in as 'a' with priority, so j.A belongs to
            // r.Relating. When the relation stops, 'a' is the one running through.
            return WallJoins.Compute(fa, fb, new(Priority: 'a', Style: StyleOf(r), Through: Stops(r) ? 'a' : null));
        }
        catch (CommandException e)
        {
            // Only a CommandException from the geometry becomes a problem message; any other
            // exception propagates.
            problem = e.Message;
            return null;
        }
    }

    /// The point and cut at each end of an element as its joins leave them; null where an
    /// end is not joined.
    public static (Vec2, EndCut)?[] EndsOf(IModelView m, Entity e, IPathElements paths, List<string> problems,
        Func<Entity, JoinWall?>? frameFor = null)
    {
        // Index 0 is the start and index 1 the end; an end stays null when no join reaches it.
        var ends = new (Vec2, EndCut)?[2];
        foreach (var r in Of(m, e.Id))
        {
            var j = Compute(m, r, paths, out var problem, frameFor);
            if (j is null)
            {
                // Compute sets problem whenever it returns null, so the null-forgiving operator
                // holds here.
                problems.Add(problem!);
                continue;
            }

            var side = r.Relating == e.Id ? j.A : j.B;
            var end = side.Connection switch
            {
                Connection.AtStart => 0,
                Connection.AtEnd => 1,
                _ => -1,
            };
            // The first relation reaching an end decides it, and later ones are ignored. An AtPath
            // side maps to -1 and fills no end.
            if (end >= 0 && ends[end] is null)
            {
                ends[end] = end == 0
                    ? (side.Wall.Start, side.Wall.StartCut ?? EndCut.Square)
                    : (side.Wall.End, side.Wall.EndCut ?? EndCut.Square);
            }
        }

        for (var end = 0; end < 2; end++)
        {
            // A node at an end replaces the pairwise cut found above with the fan cut.
            if (NodeAt(m, e, end, paths, frameFor) is { } node) ends[end] = node;
        }

        return ends;
    }

    /// Whether more than one join meets at this end.
    public static bool IsNode(IModelView m, Entity e, int end)
    {
        var mine = end == 0 ? "ATSTART" : "ATEND";
        // Counts only this element's own connection name; NodeOf checks the other sides and the
        // geometry more strictly.
        return Of(m, e.Id).Count(r => (string?)r.Attrs?[r.Relating == e.Id ? "relatingConnection" : "relatedConnection"] == mine) >= 2;
    }

    private static (Vec2, EndCut)? NodeAt(IModelView m, Entity e, int end, IPathElements paths, Func<Entity, JoinWall?>? frameFor)
    {
        var node = NodeOf(m, e, end);
        if (node is null) return null;
        var mine = frameFor?.Invoke(e) ?? paths.FrameOf(e, m);
        if (mine is null) return null;
        var at = end == 0 ? mine.Start : mine.End;
        var others = new List<(JoinWall, int)>();
        foreach (var (o, oEnd) in node)
        {
            var f = frameFor?.Invoke(o) ?? paths.FrameOf(o, m);
            // If any arm has no frame, the node is dropped and the pairwise cut from EndsOf stays.
            if (f is null) return null;
            // An element passing through the node counts as two arms, each ending at it.
            if (node.Count(x => x.Item1.Id == o.Id) > 1)
                f = oEnd == 0 ? f with { Start = at } : f with { End = at };
            // Each arm of a through element keeps only the half between the node and its own end,
            // so Fan sees two arms leaving in opposite directions.
            others.Add((f, oEnd));
        }

        return Fan(mine, end, others);
    }

    /// The other ends meeting at this end of an element, or null if they do not make a node.
    public static IReadOnlyList<(Entity, int)>? NodeOf(IModelView m, Entity e, int end)
    {
        var mine = end == 0 ? "ATSTART" : "ATEND";
        var ends = new List<(Entity, int)>();
        Entity? through = null;
        foreach (var r in Of(m, e.Id))
        {
            // Only relations that attach this element by this very end take part.
            if ((string?)r.Attrs?[r.Relating == e.Id ? "relatingConnection" : "relatedConnection"] != mine) continue;
            var theirs = (string?)r.Attrs?[r.Relating == e.Id ? "relatedConnection" : "relatingConnection"];
            var o = m.Get(Other(r, e.Id));
            // A related entity missing from the model means no node.
            if (o is null) return null;
            if (theirs == "ATPATH")
            {
                // A second element running through the same end point cannot form a fan.
                if (through is not null) return null;
                through = o;
            }
            else if (theirs is "ATSTART" or "ATEND")
            {
                ends.Add((o, theirs == "ATSTART" ? 0 : 1));
            }
            else
            {
                // A connection other than the three known names rules out a node.
                return null;
            }
        }

        // Fans are built only from straight arms.
        if (PathCurve.Of(e).IsArc || ends.Any(x => PathCurve.Of(x.Item1).IsArc)) return null;
        if (through is null) return ends.Count >= 2 ? ends : null;
        // Besides needing at least one other end, a through element must be straight, and every
        // far end, this element's included, must lie on one side of it.
        if (ends.Count == 0 || PathCurve.Of(through).IsArc || !OneSide(through, ends.Prepend((e, end)))) return null;
        // The through element is added as two arms, one for each of its ends.
        ends.Add((through, 0));
        ends.Add((through, 1));
        return ends;
    }

    /// Whether the far ends all lie strictly on the same side of the element run through.
    private static bool OneSide(Entity through, IEnumerable<(Entity, int)> ends)
    {
        var s = Start(through);
        // Direction of the through element. Each far end is the end opposite the joined one, and
        // its side is the sign of the cross product relative to the through element's start.
        var d = (End(through) - Start(through)).Normalized();
        var sides = ends
            .Select(x => Math.Sign(Vec2.Cross(d, (x.Item2 == 0 ? End(x.Item1) : Start(x.Item1)) - s)))
            .Distinct()
            .ToList();
        // A far end exactly on the line gives sign 0 and fails. For example, with the run from
        // (0,0) to (10,0), a far end at (5,3) gives +1 and one at (5,-2) gives -1, so those two
        // fail together.
        return sides.Count == 1 && sides[0] != 0;
    }

    private static List<(Entity, int)> EndsJoinedAt(IModelView m, Entity e, int end, out bool onRun)
    {
        var mine = end == 0 ? "ATSTART" : "ATEND";
        var ends = new List<(Entity, int)>();
        onRun = false;
        foreach (var r in Of(m, e.Id))
        {
            if ((string?)r.Attrs?[r.Relating == e.Id ? "relatingConnection" : "relatedConnection"] != mine) continue;
            var theirs = (string?)r.Attrs?[r.Relating == e.Id ? "relatedConnection" : "relatingConnection"];
            if (theirs is "ATSTART" or "ATEND" && m.Get(Other(r, e.Id)) is { } o)
            {
                ends.Add((o, theirs == "ATSTART" ? 0 : 1));
                continue;
            }

            // Any relation at this end whose other side is not an end, or whose other entity is
            // missing, means something runs through here.
            onRun = true;
        }

        return ends;
    }

    /// The cut of one arm of a node, met on each side by its neighbours in angular order.
    public static (Vec2, EndCut) Fan(JoinWall me, int myEnd, IReadOnlyList<(JoinWall, int)> others)
    {
        // The arm under consideration is prepended so that arms[0] is always self.
        var arms = others.Prepend((me, myEnd)).Select(x =>
        {
            var along = (x.Item1.End - x.Item1.Start).Normalized();
            // Outward points away from the node: along the axis for an arm leaving by its start,
            // and against it for one leaving by its end.
            var outward = x.Item2 == 0 ? along : -along;
            return (Wall: x.Item1, Side: x.Item2, At: x.Item2 == 0 ? x.Item1.Start : x.Item1.End,
                Along: along, Out: outward, Angle: Math.Atan2(outward.Y, outward.X));
        }).ToList();
        var self = arms[0];
        // Arms are sorted by the angle of their outward direction, so neighbours in the list are
        // neighbours around the node.
        var sorted = arms.OrderBy(x => x.Angle).ToList();

        // Reversing an arm's outward direction swaps which of its faces, YMin or YMax, lies
        // counter-clockwise. That is why the face picked depends on the end.
        double CcwSide(JoinWall w, int end) => end != 0 ? w.YMin : w.YMax;
        double CwSide(JoinWall w, int end) => end != 0 ? w.YMax : w.YMin;

        double Cut(double y, (JoinWall Wall, int Side, Vec2 At, Vec2 Along, Vec2 Out, double Angle) other, double theirY)
        {
            // Nearly parallel arms (|cross| < 1e-4) meet without a cut, which also guards the
            // division below.
            if (Math.Abs(Vec2.Cross(self.Out, other.Out)) < 1e-4) return 0;
            var p = self.At + self.Along.Perp * y;
            var q = other.At + other.Along.Perp * theirY;
            var d = Vec2.Cross(self.Along, other.Along);
            // Intersects this arm's face line with the neighbour's face line, and measures how far
            // back toward the node the crossing lies along -Out. The result is capped at twice
            // this arm's thickness.
            return Math.Min(Vec2.Dot(p + self.Along * (Vec2.Cross(q - p, other.Along) / d) - p, -self.Out), 2 * me.Thickness);
        }

        var i = sorted.IndexOf(self);
        var n = sorted.Count;
        // The list wraps around: with three arms and self at index 0, next is index 1 and prev is
        // index 2. With two arms, next and prev are the same arm.
        var next = sorted[(i + 1) % n];
        var prev = sorted[(i - 1 + n) % n];
        var ccw = Cut(CcwSide(me, myEnd), next, CwSide(next.Wall, next.Side));
        var cw = Cut(CwSide(me, myEnd), prev, CcwSide(prev.Wall, prev.Side));
        // Whether a face is clockwise or counter-clockwise depends on the end, so the two cut
        // values are swapped at the end to keep the same EndCut order as at the start.
        return (self.At, myEnd == 0 ? new EndCut(ccw, cw) : new EndCut(cw, ccw));
    }

    /// The cut an element's own end angle gives an end, if it has one.
    public static (Vec2, EndCut)? OwnEnd(Entity e, JoinWall f, int end)
    {
        var angle = e.NumOrNull(end == 0 ? StartAngle : EndAngle) ?? 0;
        // A zero angle (below 1e-6) or a curved element gives no own cut.
        if (Math.Abs(angle) < 1e-6 || PathCurve.Of(e).IsArc) return null;
        var t = Math.Tan(Math.Clamp(angle, -MaxEndAngle, MaxEndAngle) * Math.PI / 180);
        // Each face is offset by its lateral position times the tangent. For example, at 45° t =
        // 1, so YMax 0.1 and YMin -0.1 give a cut of (0.1, -0.1).
        return (end == 0 ? f.Start : f.End, new EndCut(f.YMax * t, f.YMin * t));
    }

    public static (Vec2, EndCut)?[] WithOwnEnds((Vec2, EndCut)?[] ends, Entity e, JoinWall? f)
    {
        if (f is null) return ends;
        // Works on a copy so the caller's array is left as it is. Only ends no join has cut take
        // their own angle.
        var own = ends.ToArray();
        for (var end = 0; end < 2; end++)
        {
            own[end] ??= OwnEnd(e, f, end);
        }

        return own;
    }

    /// <summary>
    /// Any value other than "mitre", a missing one included, counts as butt.
    /// </summary>
    public static JoinStyle StyleOf(Relation r) => (string?)r.Attrs?["style"] == "mitre" ? JoinStyle.Mitre : JoinStyle.Butt;

    /// <summary>
    /// True only for a JSON boolean true.
    /// </summary>
    public static bool Stops(Relation r) => r.Attrs?[StopsOn] is JsonValue v && v.TryGetValue<bool>(out var on) && on;

    public static Vec2 Start(Entity e) => Args.PointOf(e.Attrs["start"]);
    public static Vec2 End(Entity e) => Args.PointOf(e.Attrs["end"]);

    public static IEnumerable<Relation> Of(IModelView m, string id)
        => m.RelationsOf(id, Class);

    public static Relation? Between(IModelView m, string a, string b)
        => Of(m, a).FirstOrDefault(r => r.Touches(b));

    public static string Other(Relation r, string id)
        => r.Relating == id ? r.Related[0] : r.Relating;

    /// Joins an element automatically at its free ends, where others run through it, and
    /// where others cross it.
    public static void Auto(IEdit edit, IPathElements paths, string id,
        JoinStyle style = JoinStyle.Mitre,
        IReadOnlySet<string>? skip = null,
        Dictionary<string, double>? thickness = null)
    {
        var m = edit.Model;
        var e = m.Get(id);
        // Nothing happens for a missing element, a non-path class, an element with both ends off,
        // or a material that does not join.
        if (e == null || !paths.IsPath(e.Class) || !AutoAny(e) || !Materials.Joins(m, e)) return;
        var storey = Spatial.StoreyOf(m, id);
        thickness ??= new();
        // Thickness is cached in a dictionary the caller may share between calls. An element
        // without a frame gets infinity, so Near never filters it out.
        double T(Entity x) => thickness.TryGetValue(x.Id, out var t) ? t : thickness[x.Id] = paths.FrameOf(x, m)?.Thickness ?? double.PositiveInfinity;
        var straight = !PathCurve.Of(e).IsArc;
        var (s0, s1) = (Start(e), End(e));
        // Only straight–straight pairs are filtered by distance: within 6 × the larger thickness +
        // 0.05. Any curved element is always near.
        bool Near(Entity o) => !straight || PathCurve.Of(o).IsArc ||
            SegmentsDistance(s0, s1, Start(o), End(o)) <= 6 * Math.Max(T(e), T(o)) + 0.05;
        // Candidates come from the storey's contents, or from every element of the class when
        // there is no storey.
        IEnumerable<Entity> pool = storey != null
            ? m.RelatedOf(storey.Id, "IfcRelContainedInSpatialStructure")
            : m.OfClass(e.Class);
        // The candidates are gathered once before any edit. That is why each loop below re-checks
        // Between and re-reads entities.
        var candidates = pool
            .Where(o => o.Class == e.Class && o.Id != id && skip?.Contains(o.Id) != true
                && o.Attrs["start"] is JsonArray && o.Attrs["end"] is JsonArray && Near(o) && Between(m, id, o.Id) is null
                && Materials.Joins(m, o))
            .ToList();
        // First pass: join each free, auto-joining end to the nearest elements that reach it.
        for (var end = 0; end < 2; end++)
        {
            // Re-read, because a Join in an earlier pass may have moved this element's axis.
            e = m.Get(id);
            if (JoinedEnds(m, e)[end] || !AutoAt(e, end)) continue;
            var at = end == 0 ? Start(e) : End(e);
            var seen = false;
            var seat = new List<(Entity, int)>();
            Entity? stops = null;
            foreach (var o in candidates.OrderBy(o => DistanceTo(o, at)))
            {
                if (Between(m, id, o.Id) is not null) continue;
                var b = m.Get(o.Id);
                // Frames come from the current model, with arc tangents where an element is
                // curved.
                if (Pair(paths, m, e, b) is not (var fa, var fb)) continue;
                WallJoin p;
                try { p = WallJoins.Compute(fa, fb, new(Style: style)); } catch (CommandException) { continue; }
                // The joint must land on the end being filled, not elsewhere on this element.
                if (p.A.Connection != (end == 0 ? Connection.AtStart : Connection.AtEnd)) continue;
                // AtEnd and AtPath both give 1; bEnd is only used when b joins by an end.
                var bEnd = p.B.Connection != Connection.AtStart ? 1 : 0;
                // atEnd: b's end sits on this end, forming a node. atPath: b runs through and the
                // joint point is this end.
                var atEnd = p.B.Connection != Connection.AtPath && ((bEnd == 0 ? Start(b) : End(b)) - at).Length <= NodeTolerance;
                var atPath = p.B.Connection == Connection.AtPath && (p.Point - at).Length <= NodeTolerance;
                if (p.B.Connection != Connection.AtPath && !AutoAt(b, bEnd)) continue;
                // An end of b that is already joined is only accepted when it coincides, so that
                // it adds to a node.
                if (p.B.Connection != Connection.AtPath && JoinedEnds(m, b)[bEnd] && !atEnd) continue;
                // After the first join, only further node-forming joins are taken: coincident
                // ends, or one element running through.
                if (seen && !atEnd && !(atPath && stops is null)) continue;
                // With a through element already present, every end at the node must stay on one
                // side of it.
                if (atEnd && stops is not null && !OneSide(stops, seat.Append((b, bEnd)).Prepend((m.Get(id), end)))) continue;
                if (seen && atPath && !OneSide(b, seat.Prepend((m.Get(id), end)))) continue;
                // Only corner (L) joins take the requested style; other kinds are butt.
                Join(edit, paths, e, b, p.Kind == JoinKind.L ? style : JoinStyle.Butt);
                seen = true;
                if (atEnd) seat.Add((b, bEnd));
                if (atPath) stops = b;
                // A plain corner or trim join that forms no node finishes this end.
                if (!atEnd && !atPath) break;
            }
        }

        // Second pass: T joins where another element's end meets this element's run.
        foreach (var o in candidates)
        {
            if (Between(m, id, o.Id) is not null) continue;
            var b = m.Get(o.Id);
            e = m.Get(id);
            if (Pair(paths, m, e, b) is not (var fa, var fb)) continue;
            WallJoin p;
            try { p = WallJoins.Compute(fa, fb, null); } catch (CommandException) { continue; }
            // Only T joins with this element passing through (A at AtPath) are taken here.
            if (p.Kind != JoinKind.T || p.A.Connection != Connection.AtPath) continue;
            var bEnd = p.B.Connection != Connection.AtStart ? 1 : 0;
            if (!AutoAt(b, bEnd)) continue;
            if (JoinedEnds(m, b)[bEnd])
            {
                var at = bEnd == 0 ? Start(b) : End(b);
                var ends = EndsJoinedAt(m, b, bEnd, out var onRun);
                // b's end may already be in a node only if nothing runs through it there.
                if (onRun || ends.Count == 0) continue;
                // All joined ends must coincide with the joint point and lie on one side of this
                // element.
                if ((p.Point - at).Length > NodeTolerance
                    || ends.Any(x => ((x.Item2 == 0 ? Start(x.Item1) : End(x.Item1)) - at).Length > NodeTolerance)
                    || !OneSide(e, ends.Prepend((b, bEnd)))) continue;
            }

            Join(edit, paths, e, b);
        }

        // Third pass: crossings between straight elements, with the other element passed first so
        // that it relates.
        foreach (var o in candidates)
        {
            if (Between(m, id, o.Id) is not null) continue;
            var b = m.Get(o.Id);
            e = m.Get(id);
            if (PathCurve.Of(e).IsArc || PathCurve.Of(b).IsArc || !AutoAny(b)
                || Pair(paths, m, b, e) is not (var fb, var fa)) continue;
            WallJoin x;
            try { x = WallJoins.Compute(fb, fa, null); } catch (CommandException) { continue; }
            if (x.Kind == JoinKind.X)
            {
                Join(edit, paths, b, e);
            }
        }
    }

    private static double SegmentsDistance(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        double Side(Vec2 p, Vec2 q, Vec2 r) => Vec2.Cross(q - p, r - p);
        var (k0, k1, k2, k3) = (Side(c, d, a), Side(c, d, b), Side(a, b, c), Side(a, b, d));
        // A proper crossing, with every orientation strictly nonzero, gives 0. Otherwise the
        // nearest endpoint-to-segment distance is used, which is also 0 when an endpoint touches
        // the other segment.
        if (k0 > 0 != k1 > 0 && k2 > 0 != k3 > 0 && k0 != 0 && k1 != 0 && k2 != 0 && k3 != 0) return 0;
        return Math.Min(Math.Min(Polyline2.SegmentDistance(a, c, d), Polyline2.SegmentDistance(b, c, d)),
                        Math.Min(Polyline2.SegmentDistance(c, a, b), Polyline2.SegmentDistance(d, a, b)));
    }

    private static double DistanceTo(Entity e, Vec2 p)
    {
        if (PathCurve.Of(e) is { IsArc: true } arc) return arc.Distance(p);
        var p0 = Start(e);
        // The projection is clamped to the segment, and the 1e-12 floor avoids dividing by zero
        // for a zero-length element.
        var d = End(e) - p0; var l = Math.Clamp(Vec2.Dot(p - p0, d) / Math.Max(Vec2.Dot(d, d), 1e-12), 0, 1);
        return (p0 + d * l - p).Length;
    }

    /// Joins two elements, moving their axes to the joint, and writes or rewrites the relation.
    public static WallJoin? Join(IEdit edit, IPathElements paths, Entity a, Entity b,
        JoinStyle? style = null, char? priority = null, bool stop = false, bool extend = false)
    {
        if (a.Id == b.Id) throw new CommandException("An element cannot be joined to itself.");
        if (a.Class != b.Class) throw new CommandException($"A {a.Class} joins only a {a.Class}.");
        var old = Between(edit.Model, a.Id, b.Id);
        // A new stop makes a the through element. Otherwise an existing stop stays with whichever
        // element was relating in the old relation.
        char? stopOn = stop ? 'a'
            : old is not null && Stops(old) ? old.Relating == a.Id ? 'a' : 'b'
            : null;
        // An existing join keeps its leader unless a priority is given.
        priority ??= old is not null ? old.Relating == a.Id ? 'a' : 'b' : null;
        // Between a curved and a straight element, the curved one leads.
        priority ??= PathCurve.Of(a).IsArc == PathCurve.Of(b).IsArc ? null
                   : PathCurve.Of(a).IsArc ? 'a' : 'b';
        var (fa, fb) = Tangents(a, b, old, Frame(paths, edit.Model, a), Frame(paths, edit.Model, b));
        // Style falls back to the old relation's, then to mitre. Extending is only allowed between
        // two straight elements.
        var j = WallJoins.Compute(fa, fb, new(Priority: priority, Style: style ?? (old is not null ? StyleOf(old) : JoinStyle.Mitre), Through: stopOn, Extend: extend && !PathCurve.Of(a).IsArc && !PathCurve.Of(b).IsArc));
        // This check comes before any edit, so a refused curved crossing leaves the model
        // unchanged.
        if (j.Kind == JoinKind.X && (PathCurve.Of(a).IsArc || PathCurve.Of(b).IsArc))
            throw new CommandException("A curved element is not joined where it crosses another: split it there.");
        MoveAxis(edit, a, j.A);
        MoveAxis(edit, b, j.B);
        // The element WallJoins picked as relating becomes the relation's relating side, with its
        // connection written first.
        var (rel, other, mine, theirs) = j.Relating == 'a' ? (a, b, j.A, j.B) : (b, a, j.B, j.A);
        var attrs = new JsonObject
        {
            ["relatingConnection"] = Name(mine.Connection),
            ["relatedConnection"] = Name(theirs.Connection),
            ["kind"] = j.Kind.ToString(),
            ["style"] = j.Style == JoinStyle.Mitre ? "mitre" : "butt",
        };
        if (stopOn is not null) attrs[StopsOn] = true;
        if (old is not null)
            edit.ReplaceRelation(old with { Relating = rel.Id, Related = new[] { other.Id }, Attrs = attrs });
        else
            edit.AddRelation(new Relation(edit.NewId(), Class, rel.Id, new[] { other.Id }, attrs));
        return j;
    }

    /// Moves the element's axis to the one computed for its side of the joint. No-op if it
    /// does not move.
    private static void MoveAxis(IEdit edit, Entity e, JoinSide side)
    {
        var cur = edit.Model.Get(e.Id);
        var (s, end) = (side.Wall.Start, side.Wall.End);
        // A curved element moves only the end that is joined.
        if (PathCurve.Of(cur).IsArc) (s, end) = side.Connection switch
        {
            Connection.AtStart => (s, End(cur)),
            Connection.AtEnd => (Start(cur), end),
            _ => (Start(cur), End(cur)),
        };
        // Skips the replace when neither end moves by 1e-12 or more.
        if ((Start(cur) - s).Length < 1e-12 && (End(cur) - end).Length < 1e-12) return;
        var attrs = cur.CloneAttrs();
        attrs["start"] = new JsonArray(s.X, s.Y);
        attrs["end"] = new JsonArray(end.X, end.Y);
        edit.Replace(cur.With(attrs: attrs));
    }

    /// <summary>
    /// Any connection other than AtStart or AtEnd is written as ATPATH.
    /// </summary>
    private static string Name(Connection c) => c == Connection.AtStart ? "ATSTART" : c == Connection.AtEnd ? "ATEND" : "ATPATH";

    /// The frame of a curved element replaced by its tangent at the point nearest to near.
    public static JoinWall Tangent(JoinWall f, Entity e, Vec2 near)
    {
        var arc = PathCurve.Of(e);
        if (!arc.IsArc) return f;
        var len = arc.Length;
        var t = Math.Clamp(arc.Project(near), 0, len);
        var pc = arc.PointAt(t);
        var dir = arc.TangentAt(t);
        // Straight frame along the tangent at the projected point, with the arc length split
        // around it. For example, length 10 and t = 4 put Start 4 back and End 6 ahead.
        return f with { Start = pc - dir * t, End = pc + dir * (len - t) };
    }

    private static (JoinWall, JoinWall) Tangents(Entity a, Entity b, Relation? r, JoinWall fa, JoinWall fb)
    {
        var saPath = PathCurve.Of(a);
        var sbPath = PathCurve.Of(b);
        // Straight pairs pass through unchanged.
        if (!saPath.IsArc && !sbPath.IsArc) return (fa, fb);
        // The ends joined: those the relation names, else the end nearest to the other element.
        Vec2? p = null, q = null;
        // The relation is used only if it links exactly these two elements; ATPATH names no end
        // and leaves that point null.
        if (r is not null && r.Touches(a.Id) && r.Touches(b.Id))
        {
            var ca = (string?)r.Attrs?[r.Relating == a.Id ? "relatingConnection" : "relatedConnection"];
            var cb = (string?)r.Attrs?[r.Relating == a.Id ? "relatedConnection" : "relatingConnection"];
            p = ca switch { "ATSTART" => Start(a), "ATEND" => End(a), _ => null };
            q = cb switch { "ATSTART" => Start(b), "ATEND" => End(b), _ => null };
        }

        if (p is null && q is null)
        {
            double best = double.MaxValue;
            foreach (var s in new[] { Start(a), End(a) })
            {
                double d = sbPath.Distance(s);
                if (d < best) { best = d; p = s; q = s; }
            }
            foreach (var s in new[] { Start(b), End(b) })
            {
                double d = saPath.Distance(s);
                // An endpoint of b must beat the best by 1e-9, so on a tie a's endpoint wins. Both
                // p and q are set to the same point.
                if (d < best - 1e-9) { best = d; p = s; q = s; }
            }
        }

        // When only one side is known, the other side takes its tangent at the same point.
        p ??= q;
        q ??= p;
        return (Tangent(fa, a, p.Value), Tangent(fb, b, q.Value));
    }

    private static (JoinWall, JoinWall)? Pair(IPathElements paths, IModelView m, Entity a, Entity b)
    {
        // Either element lacking a frame means the pair cannot be joined.
        if (paths.FrameOf(a, m) is not { } fa || paths.FrameOf(b, m) is not { } fb) return null;
        return Tangents(a, b, Between(m, a.Id, b.Id), fa, fb);
    }

    /// Makes an end of an element stop on the nearest straight element of its class that it
    /// meets there; returns that element, or null if there is none.
    public static Entity? Stop(IEdit edit, IPathElements paths, Entity e, int end, IEnumerable<Entity> walls)
    {
        var m = edit.Model;
        // Only a straight element with a frame can be stopped.
        if (PathCurve.Of(e).IsArc || paths.FrameOf(e, m) is not { } f) return null;
        var at = end == 0 ? Start(e) : End(e);
        // Straight candidates of the same class that are not yet joined to e, nearest to the end
        // first.
        var order = walls
            .Where(w => w.Id != e.Id && w.Class == e.Class && !PathCurve.Of(w).IsArc && Between(m, w.Id, e.Id) is null)
            .OrderBy(w => DistanceTo(w, at));
        foreach (var x in order)
        {
            if (paths.FrameOf(x, m) is not { } u) continue;
            WallJoin j;
            // The candidate goes first as the through element and e goes second, so j.B is e's
            // side.
            try { j = WallJoins.Compute(u, f, new(Style: JoinStyle.Butt, Through: 'a')); } catch (CommandException) { continue; }
            if (j.B.Connection == (end == 0 ? Connection.AtStart : Connection.AtEnd))
            {
                // The candidate stays relating, so stop: true marks it as the one running through.
                Join(edit, paths, x, e, JoinStyle.Butt, stop: true);
                return x;
            }
        }

        return null;
    }

    /// Which ends of an element are joined.
    public static bool[] JoinedEnds(IModelView m, Entity e)
    {
        var joined = new bool[2];
        foreach (var r in Of(m, e.Id))
        {
            var mine = (string?)r.Attrs?[r.Relating == e.Id ? "relatingConnection" : "relatedConnection"];
            // Only connection names are read; the geometry is not checked.
            if (mine == "ATSTART") joined[0] = true;
            if (mine == "ATEND") joined[1] = true;
        }

        return joined;
    }

    /// Moves an element's ends; the ends joined to them move along, unless detached, then
    /// the joins are recomputed.
    public static void MoveEnds(IEdit edit, IPathElements paths, Entity e, Vec2 start, Vec2 end,
        bool moveJoinedEnds = true, bool detach = false)
    {
        // Ends closer than 0.001 would make an element without length.
        if ((end - start).Length < 0.001)
            throw new CommandException("An element needs two different points: it would have no length.");
        var m = edit.Model;
        var (s0, s1) = (Start(e), End(e));
        var touched = new HashSet<string> { e.Id };
        // Relations are copied to a list first, because edits below replace entities.
        foreach (var r in Of(m, e.Id).ToList())
        {
            var mine = (string?)r.Attrs?[r.Relating == e.Id ? "relatingConnection" : "relatedConnection"];
            var theirs = (string?)r.Attrs?[r.Relating == e.Id ? "relatedConnection" : "relatingConnection"];
            // Only end-to-end joins drag a neighbour. T and X joins are recomputed by Refresh
            // below.
            if (theirs is not ("ATSTART" or "ATEND")) continue;
            (Vec2? was, Vec2 to) = mine switch
            {
                "ATSTART" => ((Vec2?)s0, start),
                "ATEND" => (s1, end),
                _ => (null, default),
            };
            if (was is null || (to - was.Value).Length < 1e-12) continue;
            var o = m.Get(Other(r, e.Id));
            // A detached neighbour is left in place; Refresh later rewrites or removes the join.
            if (o is null || detach) continue;
            if (moveJoinedEnds)
            {
                var far = theirs == "ATSTART" ? End(o) : Start(o);
                // Refuses to drag the neighbour's end onto its other end.
                if ((to - far).Length < 0.001)
                    throw new CommandException("The joined element would have no length: its end would land on its other end.");
                var attrs = o.CloneAttrs();
                attrs[theirs == "ATSTART" ? "start" : "end"] = new JsonArray(to.X, to.Y);
                edit.Replace(o.With(attrs: attrs));
                touched.Add(o.Id);
            }
            else if (mine == "ATSTART")
            {
                // When neighbours may not move, this end stays at the joint.
                start = was.Value;
            }
            else
            {
                end = was.Value;
            }
        }

        var cur = m.Get(e.Id);
        var own = cur.CloneAttrs();
        own["start"] = new JsonArray(start.X, start.Y);
        own["end"] = new JsonArray(end.X, end.Y);
        edit.Replace(cur.With(attrs: own));
        // Joins are recomputed only after this element and the dragged neighbours are written, and
        // Auto then runs for each of them.
        Refresh(edit, paths, touched);
        foreach (var id in touched)
        {
            Auto(edit, paths, id);
        }
    }

    /// Recomputes the joins of the given elements; a join that no longer holds is removed.
    public static void Refresh(IEdit edit, IPathElements paths, IEnumerable<string> ids, Func<Relation, bool>? only = null)
    {
        var m = edit.Model;
        // Each relation is handled once even when both its elements are listed; the optional
        // filter narrows them.
        foreach (var r in ids.SelectMany(id => Of(m, id)).DistinctBy(r => r.Id).Where(r => only?.Invoke(r) ?? true).ToList())
        {
            // Re-read by id, since an earlier Join may already have rewritten this relation.
            var cur = m.GetRelation(r.Id);
            if (cur is null) continue;
            if (Compute(m, cur, paths, out _) is null)
                edit.RemoveRelation(cur.Id);
            else
                Join(edit, paths, m.Get(cur.Relating), m.Get(cur.Related[0]), StyleOf(cur), 'a');
        }
    }

    /// Restyles the corner joins of the given elements, and swaps which one leads if asked;
    /// crossings only when swapping. Returns how many were rewritten.
    public static int Restyle(IEdit edit, IPathElements paths, IEnumerable<string> ids, JoinStyle? style, bool swap)
    {
        var m = edit.Model;
        var count = 0;
        foreach (var r in ids.SelectMany(id => Of(m, id)).DistinctBy(r => r.Id).ToList())
        {
            var kind = (string?)r.Attrs?["kind"];
            // T joins are never restyled, and crossings only when swapping.
            if (kind == "T" || (kind == "X" && !swap)) continue;
            var cur = m.GetRelation(r.Id);
            if (cur is null || Compute(m, cur, paths, out _) is null) continue;
            // Priority 'b' hands the lead to the currently related element, which swaps the
            // leader.
            Join(edit, paths, m.Get(cur.Relating), m.Get(cur.Related[0]), style ?? StyleOf(cur), swap ? 'b' : 'a');
            count++;
        }

        return count;
    }
}
