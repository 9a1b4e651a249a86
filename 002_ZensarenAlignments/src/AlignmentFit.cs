using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

public static class AlignmentFit
{
    /// <summary>
    /// A horizontal alignment that fits a measured centre line, laid on circular curves where the line bends and on
    /// straights where it runs near-straight. The curves are read from the line's own curvature rather than threaded
    /// through the points; their PIs are then placed where the tangents beside them meet. Sections too short to pass
    /// for a curve or a straight are folded into their neighbours. Throws if the line does not read as an alignment
    /// in the schema's terms.
    /// </summary>
    public sealed record Result(IReadOnlyList<AlignmentPi> Pis, int Curves, double MaxDeviation);

    public static Result FromMeasured(IReadOnlyList<Vec2> measured, double straightRadius = 5000, double window = 15)
    {
        // Near-duplicate points would give zero-length steps, and zero-length chords in the fits.
        var pts = Clean(measured);
        if (pts.Count < 2) throw new ArgumentException("A centre line needs two measured points at least.");
        double[] s = new double[pts.Count];
        // Cumulative chord length along the cleaned points, from 0 at the first.
        for (int i = 1; i < pts.Count; i++) s[i] = s[i - 1] + (pts[i] - pts[i - 1]).Length;
        double length = s[^1];

        // A straight, or a line no longer than a couple of windows, is just the tangent between its ends.
        if (pts.Count < 8 || length < 2 * window)
        {
            var pis = new List<AlignmentPi> { new(pts[0].X, pts[0].Y) };
            pis.Add(new AlignmentPi(pts[^1].X, pts[^1].Y));
            return new Result(pis, 0, Deviation(pis, pts));
        }

        // Curvature of a curve fitted to the points within `window` either side of each station.
        double[] k = new double[pts.Count];
        for (int i = 0, lo = 0, hi = 0; i < pts.Count; i++)
        {
            while (s[i] - s[lo] > window) lo++;
            while (hi < pts.Count - 1 && s[hi + 1] - s[i] <= window) hi++;
            // Fewer than eight points in the window leave the parabola fit too loose to read, so
            // the station counts as straight.
            k[i] = hi - lo + 1 >= 8 ? Curvature(pts, lo, hi) : 0;
        }

        // Runs of straight and runs of curve; a run shorter than the window is noise and is flipped into its neighbours.
        bool[] curved = k.Select(x => Math.Abs(x) >= 1 / straightRadius).ToArray();
        var runs = Runs(curved);
        // Flipping can merge runs into new short ones, so a few passes are made; four bounds the
        // work if it keeps oscillating.
        for (int pass = 0; pass < 4; pass++)
        {
            bool changed = false;
            for (int r = 0; r < runs.Count; r++)
            {
                var (lo, hi, isCurve) = runs[r];
                // A single run is kept whatever its length, since flipping it would only turn the
                // whole line over.
                if (s[hi] - s[lo] >= window || runs.Count == 1) continue;
                for (int i = lo; i <= hi; i++) curved[i] = !curved[i];
                changed = true;
            }
            if (!changed) break;
            runs = Runs(curved);
        }
        var line = new List<AlignmentPi>();
        int curves = 0;

        // A least-squares straight through each straight run.
        var arcs = new Dictionary<int, (Vec2 C, Vec2 U)>();
        for (int r = 0; r < runs.Count; r++)
            if (!runs[r].Curved) arcs[r] = LineOf(pts, runs[r].Lo, runs[r].Hi);

        Vec2 firstPi;
        // A line that starts on a straight starts where the fitted straight passes the first
        // point, so the straight's first PI lies on it.
        if (!runs[0].Curved)
        {
            firstPi = Project(arcs[0], pts[0]);
            line.Add(new AlignmentPi(firstPi.X, firstPi.Y));
        }
        else line.Add(new AlignmentPi(pts[0].X, pts[0].Y));

        for (int r = 0; r < runs.Count; r++)
        {
            if (!runs[r].Curved) continue;
            var (lo, hi, _) = runs[r];
            var before = r > 0 ? arcs[r - 1] : TangentAt(pts, k, lo, window, s, true);
            var after = r < runs.Count - 1 ? arcs[r + 1] : TangentAt(pts, k, hi, window, s, false);
            // Two tangents running the same way never meet in a PI.
            if (Math.Abs(before.U.X * after.U.Y - before.U.Y * after.U.X) < 1e-4) continue;
            var pi = Polyline2.LineIntersection(before.C, before.U, after.C, after.U);
            if (pi is null) continue;
            var ks = Enumerable.Range(lo, hi - lo + 1).Select(i => Math.Abs(k[i])).ToList();
            // The middle half of the run's curvatures, sorted, gives a median that the eased ends
            // and the run's edges cannot drag down; with fewer than four stations it still takes
            // at least one.
            var middle = ks.Skip(ks.Count / 4).Take(Math.Max(1, ks.Count / 2)).OrderBy(v => v).ToList();
            double radius = middle[middle.Count / 2];
            if (radius < 1 / straightRadius) continue;     // a rounding wiggle, not a curve
            // Radius in whole metres, from the median curvature; e.g. a median of 0.002 m^-1 gives
            // 500.
            double r2 = Math.Round(1 / radius);
            // Easing at each end of the run: the stretch where the curvature is still building up to the arc's.
            int tangentIn = lo;
            while (tangentIn < hi && Math.Abs(k[tangentIn]) < 0.85 * radius) tangentIn++;
            int tangentOut = hi;
            while (tangentOut > lo && Math.Abs(k[tangentOut]) < 0.85 * radius) tangentOut--;
            // An end with no straight beside it has no easing, since its tangent came from the
            // curve itself; easing under 5 m is dropped as noise.
            double si = r > 0 ? Math.Round(s[tangentIn] - s[lo]) : 0;
            double so = r < runs.Count - 1 ? Math.Round(s[hi] - s[tangentOut]) : 0;
            if (si < 5) si = 0;
            if (so < 5) so = 0;
            line.Add(new AlignmentPi(pi.Value.X, pi.Value.Y, r2, si, so));
            curves++;
        }

        // As at the start, an end on a straight is its fitted line's projection of the last point.
        if (runs[^1].Curved is false)
        {
            var end = Project(arcs[runs.Count - 1], pts[^1]);
            line.Add(new AlignmentPi(end.X, end.Y));
        }
        else line.Add(new AlignmentPi(pts[^1].X, pts[^1].Y));

        // Spirals come out when the alignment they give does not hold together.
        if (PiAlignment.Problem(line) is not null)
            line = line.Select(p => p with { SpiralIn = 0, SpiralOut = 0 }).ToList();

        // While the alignment still has a problem, each curve's radius in turn is refitted to its PI and its neighbours.
        for (int i = 1; i < line.Count - 1 && PiAlignment.Problem(line) is not null; i++)
            line[i] = line[i] with { Radius = Math.Round(PiAlignment.FitRadius(line[i - 1].P, line[i].P, line[i + 1].P,
                line[i].Radius > 0 ? line[i].Radius : straightRadius)) };

        string? problem = PiAlignment.Problem(line);
        if (problem is not null) throw new ArgumentException("The measured line does not read as a design alignment: " + problem);
        return new Result(line, curves, Deviation(line, pts));
    }

    /// <summary>Greatest distance from a measured point to the alignment, sampled every half metre. Each point is
    /// first looked for near the station nearest the previous point, and only when that lands on the edge of the
    /// search is the whole line searched.</summary>
    public static double Deviation(IReadOnlyList<AlignmentPi> pis, IReadOnlyList<Vec2> measured)
    {
        var build = PiAlignment.Build(pis);
        // At least two stations; e.g. a 10 m alignment gives 21 stations, the last clamped to the
        // end.
        int n = Math.Max(2, (int)Math.Ceiling(build.Length / 0.5) + 1);
        var station = new Vec2[n];
        for (int i = 0; i < n; i++) { var p = build.At(Math.Min(build.Length, i * 0.5)); station[i] = new Vec2(p.X, p.Y); }
        double worst = 0;
        int hint = 0;
        foreach (var o in measured)
        {
            double best = double.MaxValue;
            int bi = hint;
            // Search 40 stations, about 20 m, either side of the last match, since measured points
            // follow the line in order.
            for (int i = Math.Max(0, hint - 40); i < Math.Min(n, hint + 40); i++)
                if ((station[i] - o).Length is var d && d < best) { best = d; bi = i; }
            // A best match on the edge of the window may lie beyond it, so the whole line is
            // searched.
            if (bi == Math.Max(0, hint - 40) || bi == Math.Min(n, hint + 40) - 1)
                for (int i = 0; i < n; i++) if ((station[i] - o).Length is var d && d < best) { best = d; bi = i; }
            hint = bi;
            // The distance is refined to the segments either side of the best station, not only to
            // the station itself.
            for (int i = Math.Max(0, bi - 1); i < Math.Min(n - 1, bi + 1); i++)
                best = Math.Min(best, ToSegment(o, station[i], station[i + 1]));
            worst = Math.Max(worst, best);
        }
        return worst;
    }

    private static List<Vec2> Clean(IReadOnlyList<Vec2> pts)
    {
        var list = new List<Vec2>(pts.Count);
        foreach (var p in pts) if (list.Count == 0 || (list[^1] - p).Length > 1e-3) list.Add(p);
        return list;
    }

    private static List<(int Lo, int Hi, bool Curved)> Runs(bool[] curved)
    {
        var runs = new List<(int, int, bool)>();
        for (int i = 1, start = 0; i <= curved.Length; i++)
            if (i == curved.Length || curved[i] != curved[start]) { runs.Add((start, i - 1, curved[start])); start = i; }
        return runs;
    }

    /// <summary>Curvature (m^-1) at the run's first point of the least-squares parabola through `pts[lo..hi]`.</summary>
    private static double Curvature(IReadOnlyList<Vec2> pts, int lo, int hi)
    {
        // Rotated so the run's chord lies along X; the fit is on what comes out measured from its first point.
        var axis = pts[hi] - pts[lo];
        if (axis.Length < 1e-9) return 0;
        var u = axis.Normalized();
        var v = new Vec2(-u.Y, u.X);
        double n = 0, sp = 0, sp2 = 0, sp3 = 0, sp4 = 0, sq = 0, spq = 0, sp2q = 0;
        for (int i = lo; i <= hi; i++)
        {
            var o = pts[i] - pts[lo];
            double x = Vec2.Dot(o, u), y = Vec2.Dot(o, v);
            double x2 = x * x;
            n++; sp += x; sp2 += x2; sp3 += x2 * x; sp4 += x2 * x2; sq += y; spq += x * y; sp2q += x2 * y;
        }
        // Cramer's rule on the 3x3 normal equations for y = a x^2 + b x + c; here c holds the
        // slope b.
        double det = sp4 * (sp2 * n - sp * sp) - sp3 * (sp3 * n - sp * sp2) + sp2 * (sp3 * sp - sp2 * sp2);
        if (Math.Abs(det) < 1e-18) return 0;
        double a = (sp2q * (sp2 * n - sp * sp) - sp3 * (spq * n - sp * sq) + sp2 * (spq * sp - sp2 * sq)) / det;
        double c = (sp4 * (spq * n - sp * sq) - sp2q * (sp3 * n - sp * sp2) + sp2 * (sp3 * sq - spq * sp2)) / det;
        // Curvature of the parabola at x = 0, signed: positive when the points bend to the left of
        // the chord.
        return 2 * a / Math.Pow(1 + c * c, 1.5);
    }

    /// <summary>Centre and direction of a straight fitted to `pts[from..to]`: the least-squares line, directed from
    /// `from` to `to`. Its centre is the mean of the points.</summary>
    private static (Vec2 C, Vec2 U) LineOf(IReadOnlyList<Vec2> pts, int from, int to)
    {
        int n = to - from + 1;
        double cx = 0, cy = 0;
        for (int i = from; i <= to; i++) { cx += pts[i].X; cy += pts[i].Y; }
        cx /= n; cy /= n;
        double sxx = 0, syy = 0, sxy = 0;
        for (int i = from; i <= to; i++)
        {
            double x = pts[i].X - cx, y = pts[i].Y - cy;
            sxx += x * x; syy += y * y; sxy += x * y;
        }
        // Principal axis of the points' scatter: the angle that minimises the perpendicular
        // spread.
        double ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        var u = new Vec2(Math.Cos(ang), Math.Sin(ang));
        // The axis is only defined up to sign, so it is turned to run from `from` towards `to`.
        if (Vec2.Dot(u, pts[to] - pts[from]) < 0) u = new Vec2(-u.X, -u.Y);
        return (new Vec2(cx, cy), u);
    }

    /// <summary>Tangent at `at`, the end of a curving run with no straight beside it: the chord over the window
    /// reaching into the run (ahead at the start, behind at the end), turned back by half the angle the curve turns
    /// along that chord.</summary>
    private static (Vec2 C, Vec2 U) TangentAt(IReadOnlyList<Vec2> pts, double[] k, int at, double window, double[] s, bool start)
    {
        int lo = at, hi = at;
        if (start)
            while (hi < pts.Count - 1 && s[hi + 1] - s[at] <= window) hi++;
        else
            while (lo > 0 && s[at] - s[lo - 1] <= window) lo--;
        var u = (pts[hi] - pts[lo]) is var d && d.Length > 1e-9 ? d.Normalized() : new Vec2(1, 0);
        double turned = Curvature(pts, lo, hi) * (s[hi] - s[lo]) / 2;
        // A chord's direction lies halfway through the turn it spans; turning it back by that half
        // gives the tangent at its end.
        double to = start ? -turned : turned;
        double sn = Math.Sin(to), cs = Math.Cos(to);
        return (pts[at], new Vec2(u.X * cs - u.Y * sn, u.X * sn + u.Y * cs));
    }

    private static Vec2 Project((Vec2 C, Vec2 U) line, Vec2 p) => line.C + line.U * Vec2.Dot(p - line.C, line.U);

    private static double ToSegment(Vec2 p, Vec2 a, Vec2 b) => Polyline2.SegmentDistance(p, a, b);
}
