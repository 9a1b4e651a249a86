using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

public static class Linework
{
    const double Tol = 1e-4;
    /// <summary>
    /// Fraction of p's projection along a→b. With a=(0,0), b=(10,0) and p=(4,3) this gives 0.4. The
    /// floor avoids dividing by zero when a equals b.
    /// </summary>
    static double T(Vec2 a, Vec2 b, Vec2 p) { var d = b - a; return Vec2.Dot(p - a, d) / Math.Max(Vec2.Dot(d, d), 1e-18); }
    /// <summary>
    /// Perpendicular distance to the infinite line through a and b, not to the segment.
    /// </summary>
    static double Dist(Vec2 p, Vec2 a, Vec2 b) { var d = b - a; return Math.Abs(Vec2.Cross(p - a, d)) / Math.Max(d.Length, 1e-18); }
    /// <summary>
    /// Zero-length lines never match, so they never pass to Overlap or Piece.
    /// </summary>
    static bool Along(DLine l, Vec2 a, Vec2 b) => (l.B - l.A).Length > Tol && Dist(l.A, a, b) < Tol && Dist(l.B, a, b) < Tol;

    /// Overlap of `l` lying on segment a→b; returns (t0,t1) in l's parameter, or null.
    static (double, double)? Overlap(DLine l, Vec2 a, Vec2 b)
    {
        // Edit ends are clamped to [0,1], so the overlap never extends past l's own ends.
        double t0 = Math.Max(0, Math.Min(T(l.A, l.B, a), T(l.A, l.B, b)));
        double t1 = Math.Min(1, Math.Max(T(l.A, l.B, a), T(l.A, l.B, b)));
        double len = (l.B - l.A).Length;
        // Overlaps no longer than Tol in drawing units count as no overlap.
        return (t1 - t0) * len > Tol ? (t0, t1) : null;
    }

    static DLine Piece(DLine l, double t0, double t1)
        => l with { A = l.A + (l.B - l.A) * t0, B = l.A + (l.B - l.A) * t1 };

    public static (ViewDrawing Drawing, List<string> Broken) Apply(
        ViewDrawing d, IReadOnlyList<LineEdit> edits)
    {
        if (edits.Count == 0) return (d, []);
        var lines = d.Lines.ToList();
        var broken = new List<string>();
        foreach (var e in edits)
        {
            if (e.Action == "add")
            {
                // Inherit the class of what's already drawn for the element
                // (one of its lines, else an enclosing cut).
                var like = lines.FirstOrDefault(l => l.Element == e.Element)?.Class
                    ?? d.Cuts.FirstOrDefault(c => c.Element == e.Element)?.Class;
                // With nothing drawn for the element, the add has no class to copy and is reported
                // broken.
                if (like == null) { broken.Add(e.Id); continue; }
                lines.Add(new DLine(e.A, e.B, "projection", e.Element, like, e.Style, null));
                continue;
            }
            var touched = false;
            var next = new List<DLine>(lines.Count);
            foreach (var l in lines)
            {
                // Lines are rebuilt into a new list, so each edit sees the result of the ones
                // before it.
                if (l.Element != e.Element || !Along(l, e.A, e.B)) { next.Add(l); continue; }
                var o = Overlap(l, e.A, e.B);
                if (o is not var (p, q)) { next.Add(l); continue; }
                touched = true;
                if (p > Tol) next.Add(Piece(l, 0, p));
                var mid = Piece(l, p, q);
                // A "hide" edit has no case here, so the covered middle is dropped and only the
                // pieces outside the edit's range survive.
                switch (e.Action)
                {
                    case "show": next.Add(mid.Role == "hidden" ? mid with { Role = "projection" } : mid); break;
                    case "style": next.Add(mid with { Style = LineStyles.Merge(e.Style ?? new(null, null, null), mid.Style) }); break;
                }
                if (q < 0.9999) next.Add(Piece(l, q, 1));
            }
            lines = next;
            // An edit that changed no line is reported by Id, and the other edits still apply.
            if (!touched) broken.Add(e.Id);
        }
        return (d with { Lines = lines }, broken);
    }

    /// The wall edge at a point: the nearest line within `tol`, widened to the
    /// run of collinear lines of the same element around the point.
    public static Edge? EdgeAt(ViewDrawing d, Vec2 p, double tol)
    {
        DLine? best = null; double bd = tol;
        foreach (var l in d.Lines)
        {
            var v = l.B - l.A; if (v.Length < Tol) continue;
            var t = Math.Clamp(T(l.A, l.B, p), 0, 1);
            var c = p - (l.A + v * t); double dd = c.Length;
            // Ties within 1e-12 keep the line met first, so the pick does not depend on float
            // noise between equally near lines.
            if (dd <= tol && (best == null || dd < bd - 1e-12)) { bd = dd; best = l; }
        }
        if (best == null) return null;
        var (a, b) = (best.A, best.B); var u = (b - a).Normalized();
        var runs = d.Lines.Where(l => l.Element == best.Element && Along(l, a, b))
            .Select(l => { var s = Vec2.Dot(l.A - a, u); var t = Vec2.Dot(l.B - a, u); return (Math.Min(s, t), Math.Max(s, t)); })
            .OrderBy(s => s.Item1).ToList();
        var s0 = Vec2.Dot(p - a, u);
        double run0 = double.NaN, run1 = double.NaN;
        foreach (var (x, y) in runs)
        {
            // Spans sorted by start merge while gaps stay within Tol. Once a closed run holds the
            // pick (widened by tol), stop; otherwise the last run seen is used.
            if (double.IsNaN(run0) || x > run1 + Tol)
            { if (!double.IsNaN(run0) && s0 >= run0 - tol && s0 <= run1 + tol) break; run0 = x; run1 = y; }
            else run1 = Math.Max(run1, y);
        }
        return new Edge(best.Element, best.Class, a + u * run0, a + u * run1, p);
    }

    /// Where two wall lines cross, or null (parallel or collinear).
    public static Vec2? Crossing(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2)
        => Polyline2.LineIntersection(a1, a2 - a1, b1, b2 - b1);

    /// The edits that take an edge to a corner at x: past either end the edge is
    /// extended to x, otherwise the part on one side of x is hidden.
    /// side="other" flips which part is hidden.
    public static List<(string, Vec2, Vec2)> ToCorner(Edge e, Vec2 x, string side)
    {
        var u = (e.B - e.A).Normalized();
        double len = (e.B - e.A).Length, s = Vec2.Dot(x - e.A, u);
        // Past the far end, extend from B to x; before the start, extend from x to A.
        if (s > len + Tol) return [("add", e.B, x)];     // ride past either end
        if (s < -Tol) return [("add", x, e.A)];
        var near = Vec2.Dot(e.Pick - e.A, u) < s;        // pick lies before x
        // A zero-length part would be hidden, so an empty list is returned instead.
        if (side == "other" ? near : !near)
            return s > Tol ? [("hide", e.A, x)] : [];
        return s < len - Tol ? [("hide", x, e.B)] : [];
    }

    /// A new edit replaces earlier ones of the same element and action family
    /// that lie within its range; "add" edits are always kept.
    static string Fam(string a) => a is "hide" or "show" ? "visibility" : a;
    public static List<LineEdit> Add(IReadOnlyList<LineEdit> edits, LineEdit next)
    {
        var kept = new List<LineEdit>();
        foreach (var o in edits)
        {
            // Add edits never replace or get replaced, and other families are left alone.
            if (o.Element != next.Element || Fam(o.Action) != Fam(next.Action) || o.Action == "add") { kept.Add(o); continue; }
            bool same = Dist(o.A, next.A, next.B) <= Tol && Dist(o.B, next.A, next.B) <= Tol;
            if (!same) { kept.Add(o); continue; }
            var t0 = T(next.A, next.B, o.A); var t1 = T(next.A, next.B, o.B);
            // An older edit survives only if it reaches past the new range. For example, with next
            // on 0→10, an old edit on 2→12 gives t1 = 1.2 and is kept.
            if (Math.Min(t0, t1) < -Tol || Math.Max(t0, t1) > 1 + Tol) kept.Add(o);
        }
        kept.Add(next);
        return kept;
    }
}
