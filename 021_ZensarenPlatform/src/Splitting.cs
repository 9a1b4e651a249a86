using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The split, trim/extend and offset gestures for the element kinds that carry a line.
/// Each kind supplies an <see cref="IPolylinePieces"/> hook; this engine does the geometry
/// and the deltas.
/// </summary>
public static class PolylineEdits
{
    /// <summary>The hook the element is kept by, or null.</summary>
    public static IPolylinePieces? Hook(ICommandContext ctx, Entity e) =>
        ctx.Services.All<IPolylinePieces>().FirstOrDefault(h => h.Handles(e));

    /// <summary>
    /// Pins are checked before the kind's own refusal, so a pinned element is refused whatever its
    /// kind says.
    /// </summary>
    static Entity Check(ICommandContext ctx, Entity e, IPolylinePieces h)
    {
        Pins.RefuseEdit(e);
        var why = h.Refuse(ctx.Model, e);
        if (why != null) throw new CommandException(why);
        return e;
    }

    /// <summary>The element's line as one curve per span.</summary>
    static Line LineOf(IPolylinePieces h, Entity e)
    {
        var (pts, rises) = h.Line(e);
        return new Line(pts, rises);
    }

    /// <summary>The curve a gesture cuts at.</summary>
    static PathEdits.Curve Crossing(ICommandContext ctx, JsonObject a, Entity e, string key, Vec2 keep)
        => PathEdits.BoundaryOf(ctx, a, e, key, keep);

    /// <summary>
    /// Cut the element at a point into two: the original keeps the part before the
    /// cut, a new element takes the rest. The cut is at the position of <c>at</c>;
    /// where <c>with</c> names a curve instead the cut falls where it crosses, at
    /// the crossing nearest <c>at</c> (or nearest the middle when no point is given).
    /// </summary>
    public static JsonObject Split(ICommandContext ctx, JsonObject a, Entity e, IPolylinePieces h)
    {
        Check(ctx, e, h);
        var line = LineOf(h, e);
        double length = line.Length;
        var at = Args.TryPoint(a["at"]);
        double s;
        if (a["with"] != null || a["line"] != null || a["arc"] != null)
        {
            // Without a point the crossing is sought near the middle of the line.
            var pick = at ?? line.At(length / 2);
            var cuts = line.Crossings(Crossing(ctx, a, e, "with", pick))
                .Where(x => x > 1e-6 && x < length - 1e-6).ToList();
            if (cuts.Count == 0) throw new CommandException("That does not cross „" + e.Name + "”.");
            s = at != null ? cuts.MinBy(x => Math.Abs(line.Along(pick) - x)) : cuts.MinBy(x => Math.Abs(x - length / 2));
        }
        else
        {
            if (at == null) throw new CommandException("Where? A point on the element.");
            s = line.Along(at.Value);
        }
        // Line units are metres here: 0.05 is the 50 mm the message gives, so each part keeps at
        // least that length.
        if (s < 0.05 || s > length - 0.05)
            throw new CommandException($"Split „{e.Name}” at least {50.0:0} mm from its ends: each part needs a length.");
        var firstAttrs = e.CloneAttrs();
        // The first piece gets a new end and the second a new start, telling the kind which end of
        // each is the cut.
        h.Piece(ctx.Model, e, firstAttrs, line.Slice(0, s), false, true);
        var secondAttrs = e.CloneAttrs();
        h.Piece(ctx.Model, e, secondAttrs, line.Slice(s, length), true, false);
        // The original keeps its id and the first part; the second part is added as a new element
        // copied from it.
        ctx.Replace(e.With(attrs: firstAttrs));
        var second = PathEdits.AddLike(ctx, e, secondAttrs);
        var parts = new[] { new PathPiece(e.Id, 0, s), new PathPiece(second.Id, s, length) };
        h.Rehost(ctx, e, parts, a);
        // Hosts are moved before followers, and both get positions on the old line so they can
        // tell which part each falls on.
        PathEdits.Follow(ctx, e, parts);
        var pt = line.At(s);
        return new JsonObject { ["ids"] = new JsonArray(e.Id, second.Id),
                                ["at"]  = new JsonArray(Math.Round(pt.X, 9), Math.Round(pt.Y, 9)) };
    }

    /// <summary>
    /// Cut the element back, or carry it on, to where it meets the boundary, the
    /// kept part the one on the side of <c>at</c>.
    /// </summary>
    public static JsonObject TrimExtend(ICommandContext ctx, JsonObject a, Entity e, IPolylinePieces h)
    {
        Check(ctx, e, h);
        var line = LineOf(h, e);
        double length = line.Length;
        var at = Args.TryPoint(a["at"]) ?? line.At(length / 2);
        double kept = line.Along(at);

        var cut = PathEdits.BoundaryOf(ctx, a, e, "boundary", at);
        var hits = line.Crossings(cut);
        if (hits.Count == 0) throw new CommandException("„" + e.Name + "” never meets the boundary, carried on as it runs.");
        // Crossings on the line come first, then the nearest past an end; among those the one
        // nearest the picked point wins.
        double target = hits
            .OrderBy(x => x < 0 ? -x : x > length ? x - length : 0.0)
            .ThenBy(x => Math.Abs(x - kept))
            .First();
        double from, to;
        // A target at or before the start extends the start; at or past the end extends the end;
        // otherwise the pick decides which side is kept.
        if (target <= 1e-9) { from = target; to = length; }
        else if (target >= length - 1e-9) { to = target; from = 0; }
        else if (kept <= target) { to = target; from = 0; }
        else { from = target; to = length; }
        // Bounds equal to the full line leave nothing to change, so the element is refused as
        // already there.
        if (Math.Abs(from) < 1e-9 && Math.Abs(to - length) < 1e-9)
            throw new CommandException("„" + e.Name + "” already ends at the boundary.");
        if (to - from < 0.05)
            throw new CommandException($"„{e.Name}” would be left shorter than {50.0:0} mm: pick it on the part to keep.");

        var attrs = e.CloneAttrs();
        h.Piece(ctx.Model, e, attrs, line.Slice(from, to), false, false);
        ctx.Replace(e.With(attrs: attrs));
        h.Rehost(ctx, e, new[] { new PathPiece(e.Id, from, to) }, a);
        PathEdits.Follow(ctx, e, new[] { new PathPiece(e.Id, from, to) });
        return new JsonObject { ["id"] = e.Id };
    }

    /// <summary>
    /// A copy of the line on the side of <c>side</c>, at <c>distance</c> or, with
    /// <c>through</c>, through that point; the original untouched.
    /// </summary>
    public static JsonObject Offset(ICommandContext ctx, JsonObject a, Entity e, IPolylinePieces h)
    {
        // Only reference elements are refused here; other pins allow an offset copy since the
        // original stays untouched.
        if (Pins.IsReference(e)) Pins.RefuseEdit(e);
        var line = LineOf(h, e);
        var side = Args.TryPoint(a["side"]) ?? throw new CommandException("Which side? A point on it.");
        double here = line.Along(side);
        // The position is kept just inside the end so a side point beyond the end still finds the
        // last span.
        int span = line.SegmentAt(Math.Min(here, line.Length - 1e-9));
        var c = line.Segs[span];
        double frac = here - line.Starts[span];
        // The cross product of the tangent with the pick's offset is positive on the left, which
        // gives the side's sign.
        double offset = Vec2.Cross(c.TangentAt(frac), side - c.PointAt(frac));
        if (Math.Abs(offset) < 1e-9) throw new CommandException("Pick a point off the line: the side the copy goes.");
        // With through, the copy passes the picked point; otherwise a finite distance above 1e-9
        // must be given.
        double distance = a["through"] is JsonValue t && t.TryGetValue(out bool through) && through
            ? Math.Abs(offset)
            : Json.Number(a["distance"]) is not { } d ? throw new CommandException("Offset by how much?")
            : double.IsFinite(d) && d > 1e-9 ? d : throw new CommandException("The offset distance must be positive.");
        var shifted = line.Offset(Math.Sign(offset) * distance);
        // A copy moved by zero, so the new element takes all the original's data before its line
        // is rewritten.
        var id = Placement.Copy(ctx, e, Placement2D.Move(new Vec2(0, 0), 0));
        var fresh = ctx.Model.Get(id);
        var attrs = fresh.CloneAttrs();
        // The original is passed as the source so the kind reads its parameters, while the copy's
        // attrs take the new line.
        h.Piece(ctx.Model, e, attrs, shifted, false, false);
        ctx.Replace(fresh.With(attrs: attrs));
        return new JsonObject { ["id"] = id };
    }

    /// <summary>A kind's line: one curve per span.</summary>
    public sealed class Line
    {
        public readonly List<Vec2> Points;
        public readonly double[] Rises;
        public readonly PathCurve[] Segs;
        public readonly double[] Starts;

        public double Length => Starts[Starts.Length - 1];

        public Line(IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises)
        {
            // A line needs one span, so two points at the least; every array below is sized from
            // the span count and Length reads the last running start.
            if (pts.Count < 2) throw new CommandException("The element has no line: two points at least.");
            Points = pts.ToList();
            // Missing or short rises count as straight spans, so a kind may return null or fewer
            // bulges than spans.
            Rises = Enumerable.Range(0, pts.Count - 1).Select(i => rises != null && i < rises.Count ? rises[i] : 0.0).ToArray();
            Segs = Enumerable.Range(0, pts.Count - 1).Select(i => new PathCurve(pts[i], pts[i + 1], Rises[i])).ToArray();
            Starts = new double[Segs.Length + 1];
            // Starts holds the running length: with spans of 3 and 4, Starts is [0, 3, 7] and
            // Length is 7.
            for (int i = 0; i < Segs.Length; i++) Starts[i + 1] = Starts[i] + Segs[i].Length;
        }

        /// <summary>The span a position falls in (the last at the end).</summary>
        public int SegmentAt(double s)
        {
            // A position on a shared vertex belongs to the later span; one at or past the end
            // falls to the last span.
            for (int i = 0; i < Segs.Length; i++) if (s < Starts[i + 1]) return i;
            return Segs.Length - 1;
        }

        public Vec2 At(double s)
        {
            int i = SegmentAt(s);
            return PathEdits.OnAxis(Segs[i], s - Starts[i]);
        }

        /// <summary>
        /// The line position that is nearest a point; on a tie the earlier span wins.
        /// </summary>
        public double Along(Vec2 p)
        {
            var best = (d: double.MaxValue, s: 0.0);
            for (int i = 0; i < Segs.Length; i++)
            {
                var c = Segs[i];
                // The foot is clamped to the span, so a point beyond the ends maps to an end, not
                // past it.
                double f = Math.Clamp(c.IsArc ? PathEdits.Along(c, p) : c.Project(p), 0, c.Length);
                double d = (c.PointAt(f) - p).Length;
                // A span must be nearer by more than 1e-12 to win, which keeps the earlier span on
                // a tie.
                if (d < best.d - 1e-12) best = (d, Starts[i] + f);
            }
            return best.s;
        }

        /// <summary>
        /// The crossings with a boundary curve as line positions, the first and last
        /// spans carried on past the line's ends; crossings that coincide count once.
        /// Ascending.
        /// </summary>
        public List<double> Crossings(PathEdits.Curve b)
        {
            var best = new List<double>();
            for (int i = 0; i < Segs.Length; i++)
            {
                var span = Segs[i];
                foreach (var p in PathEdits.Cross(PathEdits.Curve.Of(span), b))
                {
                    double f = span.IsArc ? PathEdits.Along(span, p) : span.Project(p);
                    // Only the first span may cross before the start and only the last after the
                    // end, so a boundary beyond the ends still gives a position that trim/extend
                    // can extend to; negative or past-Length values mean extension.
                    double lo = i == 0 ? double.NegativeInfinity : -1e-9;
                    double hi = i == Segs.Length - 1 ? double.PositiveInfinity : span.Length + 1e-9;
                    if (f < lo || f > hi) continue;
                    double s = Starts[i] + f;
                    // Crossings within 1e-7 of one already found are one point, as when a boundary
                    // passes through a shared vertex of two spans.
                    if (!best.Any(x => Math.Abs(x - s) < 1e-7)) best.Add(s);
                }
            }
            best.Sort();
            return best;
        }

        /// <summary>
        /// The line between two positions: the points at both ends, the vertices
        /// between, and for each arc span the rise through its middle.
        /// </summary>
        public PolySlice Slice(double s0, double s1)
        {
            int? Vertex(double s)
            {
                for (int k = 0; k < Points.Count; k++)
                    if (Math.Abs(Starts[k] - s) < 1e-7) return k;
                return null;
            }
            var pts = new List<Vec2>(); var from = new List<int?>();
            pts.Add(At(s0)); from.Add(Vertex(s0));
            for (int i = 1; i < Points.Count - 1; i++)
                if (Starts[i] > s0 + 1e-7 && Starts[i] < s1 - 1e-7) { pts.Add(Points[i]); from.Add(i); }
            pts.Add(At(s1)); from.Add(Vertex(s1));
            var rises = new double[pts.Count - 1];
            var bent = new List<double> { s0 };
            for (int k = 1; k < pts.Count - 1; k++) bent.Add(Starts[from[k]!.Value]);
            bent.Add(s1);
            for (int k = 0; k < rises.Length; k++)
            {
                // The middle of each new span picks the old span it came from, so every piece is
                // tested for being an arc on its own.
                double m = (bent[k] + bent[k + 1]) / 2; int f = SegmentAt(m);
                if (!Segs[f].IsArc) continue;
                // A piece as long as the full circle or longer cannot be one bulge, since its two
                // end points would meet.
                if (bent[k + 1] - bent[k] >= 2 * Math.PI * Segs[f].Radius - 1e-3)
                    throw new CommandException("The arc would close round on itself.");
                // The rise is rebuilt through the old arc's midpoint so the piece bows the same
                // way the original did.
                rises[k] = Math.Round(PathCurve.RiseThrough(pts[k], pts[k + 1], At(m)), 9);
            }
            return new PolySlice(pts, rises, from.ToArray(), s0, s1);
        }

        /// <summary>A copy of the line a signed distance off to the left: each span on its
        /// own offset curve, the corners the curves' meeting points.</summary>
        public PolySlice Offset(double y)
        {
            int n = Points.Count;
            // Each span is shifted on its own first; the corners come from where neighbouring
            // shifted curves meet.
            var curves = Segs.Select(c => PathEdits.Curve.Of(c, y)).ToList();
            var pts = new List<Vec2> { Segs[0].At(0, y) };
            for (int i = 1; i < n - 1; i++)
            {
                var guess = Segs[i].At(0, y);
                var hit = PathEdits.Cross(curves[i - 1], curves[i]);
                // With no meeting point the shifted vertex is used; of several, the one nearest
                // it, so an arc and a line meeting twice keep the corner near the old one.
                pts.Add(hit.Count == 0 ? guess : hit.MinBy(h => (h - guess).Length)!);
            }
            pts.Add(Segs[^1].At(Segs[^1].Length, y));
            var rises = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                var p0 = pts[i]; var p1 = pts[i + 1];
                if ((p1 - p0).Length < 1e-6) throw new CommandException("The offset is too large: a segment of the copy would vanish.");
                var c = Segs[i];
                // A straight span whose copy runs against its original direction has been turned
                // inside out by too large an offset.
                if (!c.IsArc) { if (Vec2.Dot(p1 - p0, c.End - c.Start) <= 0) throw new CommandException("The offset is too large: a segment of the copy would turn back."); continue; }
                var centre = c.Centre;
                int dir = c.Rise > 0 ? -1 : 1; // angle of rotation at the centre as the line runs
                var a0 = Math.Atan2(p0.Y - centre.Y, p0.X - centre.X);
                var a1 = Math.Atan2(p1.Y - centre.Y, p1.X - centre.X);
                double span = dir * (a1 - a0);
                // The angle is brought into [0, 2π) in the direction of travel, so the midpoint
                // lies on the arc that is kept and not its complement.
                span -= 2 * Math.PI * Math.Floor(span / (2 * Math.PI)); // [0, 2π)
                double mid = a0 + dir * span / 2;
                var r = (p0 - centre).Length;
                rises[i] = Math.Round(PathCurve.RiseThrough(p0, p1, centre + new Vec2(Math.Cos(mid), Math.Sin(mid)) * r), 9);
            }
            // Every point is kept from the vertex of the same index, since an offset neither adds
            // nor drops vertices.
            return new PolySlice(pts, rises, Enumerable.Range(0, n).Select(i => (int?)i).ToArray(), 0, Length);
        }
    }
}

/// <summary>A piece of a kind's line: the points and bulges, the old vertex each
/// point was kept from (if any), and the line positions it spans.</summary>
public sealed record PolySlice(List<Vec2> Points, double[] Rises, int?[] From, double S0, double S1)
{
    public bool Curved { get => Rises.Any(r => Math.Abs(r) > 1e-9); }
}

/// <summary>A kind the polyline gestures run for.</summary>
public interface IPolylinePieces
{
    bool Handles(Entity e);

    /// <summary>The element's line: its points, and a bulge per span (none means straight).</summary>
    (List<Vec2> points, double[]? rises) Line(Entity e);

    /// <summary>Write a piece's own parameters into its attrs.</summary>
    void Piece(IModelView m, Entity e, JsonObject attrs, PolySlice slice, bool newStart, bool newEnd);

    /// <summary>Why the element may not be edited, or null.</summary>
    public string? Refuse(IModelView m, Entity e) => null;

    /// <summary>The host side of the pieces' lives: nothing by default.</summary>
    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces, JsonObject args) { }
}

public readonly record struct ProfileVertex(double U, double V, double Bulge = 0);
