/*
 * Wraps an Alignment with prepared horizontal and optional vertical layers, cached per Alignment
 * object, and answers three kinds of query: the point at a distance along or at a station, the
 * nearest distance along and signed offset for a plan point, and lists of sample distances. The
 * nearest-point search scans each segment's coarse polyline, narrows the best interval by
 * golden-section search and finishes with Newton steps. Sampling splits the range at every layer's
 * breakpoints and spaces samples so the chord sagitta stays within the plan and profile
 * tolerances. The extension methods all go through the cached instance from Of.
 */
using System.Runtime.CompilerServices;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

public readonly record struct StationResult(
    double S,
    double Station,
    double Offset,
    double Distance,
    Vec2 Foot,
    int Segment
);

/// <summary>Sampling knobs: plan and profile sagitta tolerances, step limits and the range of distance along.</summary>
public sealed record SampleOptions(
    double ChordTol = 0.005,
    double MaxStep = 20.0,
    double MinStep = 0.01,
    double? AlongFrom = null,
    double? AlongTo = null,
    double Vertical = 0.005
);

public sealed class PreparedAlignment
{
    private const double Phi = 0.6180339887498949;

    /// <summary>
    /// Keyed by object reference without keeping the Alignment alive, so Of returns the same
    /// prepared instance for the same object while it lives.
    /// </summary>
    private static readonly ConditionalWeakTable<Alignment, PreparedAlignment> Cache = new();

    public Alignment Alignment { get; }
    public PreparedHorizontal Horizontal { get; }
    public PreparedVertical? Vertical { get; }

    public double StartStation => Alignment.StartStation;
    public double Length => Horizontal.Length;

    public static PreparedAlignment Of(Alignment a) => Cache.GetValue(a, x => new PreparedAlignment(x));

    public PreparedAlignment(Alignment alignment)
    {
        Alignment = alignment;
        // For segment index i the callback sums the lengths of the earlier segments to get its
        // start distance, then asks the cant layer for the angle change there.
        Horizontal = new PreparedHorizontal(alignment.Horizontal, i =>
        {
            double s0 = 0;
            for (int k = 0; k < i; k++) s0 += alignment.Horizontal[k].Length;
            return Cant.AngleChangeAt(alignment.Cant, s0);
        });
        var v = alignment.Vertical;
        // A null or empty vertical list leaves Vertical null, so At gives no profile.
        Vertical = v is { Count: > 0 } ? new PreparedVertical(v) : null;
    }

    public CantPoint? CantAt(double s) =>
        Alignment.Cant is null ? null : Cant.Evaluate(Alignment.Cant, s);

    public AlignmentPoint At(double s) => new(s, StartStation + s, Horizontal.At(s), Vertical?.At(s), CantAt(s));

    /// <summary>
    /// E.g. start station 1000 and station 1250 evaluate at 250 along.
    /// </summary>
    public AlignmentPoint AtStation(double station) => At(station - StartStation);

    /// <summary>
    /// Samples the segment at n+1 even points, at least 8 intervals and roughly one per 2 units
    /// (length 50 gives 25). The box is padded by one interval plus 1e-6 so that parts of the curve
    /// between samples stay inside it. The result is stored on the segment and reused.
    /// </summary>
    private static PreparedHorizontalSegment.Scan ScanOf(PreparedHorizontalSegment seg)
    {
        if (seg.ScanCache is { } c) return c;

        double len = seg.Length;
        int n = Math.Max(8, (int)Math.Ceiling(len / 2.0));
        var xy = new double[(n + 1) * 2];
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i <= n; i++)
        {
            var p = seg.At(len * i / n);
            xy[i * 2] = p.X;
            xy[i * 2 + 1] = p.Y;
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        double tol = len / n + 1e-6;
        return seg.ScanCache = new PreparedHorizontalSegment.Scan(n, xy, minX - tol, minY - tol, maxX + tol, maxY + tol);
    }

    public StationResult StationOf(double x, double y)
    {
        var h = Horizontal;
        if (h.Segments.Count == 0) throw new InvalidOperationException("The horizontal layer has no segments.");

        (double s, double d2, int seg)? best = null;
        for (int i = 0; i < h.Segments.Count; i++)
        {
            var seg = h.Segments[i];
            double D2(double sg) { var q = seg.At(sg); return (q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y); }
            double len = seg.Length;
            var sc = ScanOf(seg);

            // Skips a segment whose padded box is already farther, squared, than the best match;
            // the first segment is never skipped.
            if (best is { } b)
            {
                double dx = Math.Max(Math.Max(sc.MinX - x, 0), x - sc.MaxX);
                double dy = Math.Max(Math.Max(sc.MinY - y, 0), y - sc.MaxY);
                if (dx * dx + dy * dy > b.d2) continue;
            }

            int n = sc.N;
            int k0 = 0; double bestD = double.PositiveInfinity;
            for (int k = 0; k <= n; k++)
            {
                double dd = (sc.Xy[k * 2] - x) * (sc.Xy[k * 2] - x) + (sc.Xy[k * 2 + 1] - y) * (sc.Xy[k * 2 + 1] - y);
                if (dd < bestD) { bestD = dd; k0 = k; }
            }

            // Brackets the two intervals beside the nearest sample, clamped to the segment ends.
            double lo = len * Math.Max(0, k0 - 1) / n;
            double hi = len * Math.Min(n, k0 + 1) / n;
            double m1 = hi - Phi * (hi - lo), m2 = lo + Phi * (hi - lo);
            double f1 = D2(m1), f2 = D2(m2);
            // Golden-section search keeps one interior point and its value each round, so each
            // round costs one evaluation; it stops after 60 rounds or once the bracket is under
            // 1e-9.
            for (int iter = 0; iter < 60 && hi - lo > 1e-9; iter++)
            {
                if (f1 < f2) { hi = m2; m2 = m1; f2 = f1; m1 = hi - Phi * (hi - lo); f1 = D2(m1); }
                else { lo = m1; m1 = m2; f1 = f2; m2 = lo + Phi * (hi - lo); f2 = D2(m2); }
            }

            double sLoc = (lo + hi) / 2;
            // Newton on g, the projection of foot-minus-point onto the tangent, with derivative gp
            // from the curvature. It stops when gp is near zero, when a step moves under 1e-12, or
            // after 8 steps, and each step is clamped to the segment.
            for (int k = 0; k < 8; k++)
            {
                var p = seg.At(sLoc);
                double c = Math.Cos(p.Direction), sn = Math.Sin(p.Direction);
                double rx = p.X - x, ry = p.Y - y;
                double g = rx * c + ry * sn;
                double gp = 1 + p.Curvature * (-rx * sn + ry * c);
                if (Math.Abs(gp) < 1e-9) break;
                double next = Math.Clamp(sLoc - g / gp, 0, len);
                if (Math.Abs(next - sLoc) < 1e-12) { sLoc = next; break; }
                sLoc = next;
            }

            double d2 = D2(sLoc);
            // Only a strictly smaller distance replaces the best, so at a shared joint the lower
            // segment index wins.
            if (best is null || d2 < best.Value.d2 - 1e-18)
                best = (h.Starts[i] + sLoc, d2, i);
        }

        var best2 = best!.Value;
        double sLocal = best2.s - h.Starts[best2.seg];
        var footPoint = h.Segments[best2.seg].At(sLocal);
        // Cross product of the unit tangent with the vector from foot to point, so the sign gives
        // the side.
        double offset = Math.Cos(footPoint.Direction) * (y - footPoint.Y) - Math.Sin(footPoint.Direction) * (x - footPoint.X);
        return new StationResult(best2.s, StartStation + best2.s, offset, Math.Sqrt(best2.d2), footPoint.P, best2.seg);
    }

    public StationResult StationOf(Vec2 p) => StationOf(p.X, p.Y);

    /// <summary>
    /// The SortedSet orders the values and merges exact duplicates; the filter keeps values within
    /// 1e-9 of [from, end].
    /// </summary>
    public List<double> Breakpoints(double from = 0, double to = double.PositiveInfinity)
    {
        double end = Math.Min(to, Length);
        var set = new SortedSet<double>() { from, end };
        foreach (var start in Horizontal.Starts) set.Add(start);
        foreach (var seg in Alignment.Vertical ?? Array.Empty<VerticalSegment>())
        {
            set.Add(seg.StartDistAlong); set.Add(seg.EndDistAlong);
        }
        foreach (var seg in Alignment.Cant?.Segments ?? Array.Empty<CantSegment>())
        {
            set.Add(seg.StartDistAlong); set.Add(seg.EndDistAlong);
        }
        return set.Where(s => s >= from - 1e-9 && s <= end + 1e-9).ToList();
    }

    /// <summary>
    /// Sample positions are spaced so the sagitta h = k·L²/8 stays within ChordTol in plan and
    /// within Vertical on the profile; e.g. curvature 0.001 and ChordTol 0.005 give sqrt(40) ≈
    /// 6.3 m, clamped to [MinStep, MaxStep].
    /// </summary>
    public List<double> SampleStations(SampleOptions? opts = null)
    {
        opts ??= new SampleOptions();
        double b = Math.Max(0.0, opts.AlongFrom ?? 0.0);
        // The requested range is clamped to [0, Length].
        double e = Math.Min(Length, opts.AlongTo ?? Length);
        var bps = Breakpoints(b, e);

        // Zero curvature has no sagitta limit and gets MaxStep.
        double Step(double k, double tol) => k > 0 ? Math.Min(opts.MaxStep, Math.Max(opts.MinStep, Math.Sqrt(8 * tol / k))) : opts.MaxStep;
        double StepAt(double t)
        {
            var p = At(t);
            return Math.Min(Step(Math.Abs(p.Curvature), opts.ChordTol), Step(Math.Abs(p.Profile?.Curvature ?? 0.0), opts.Vertical));
        }

        // Each breakpoint interval adds samples up to and including its end, so every breakpoint
        // appears once.
        var list = new List<double> { bps[0] };
        for (int i = 1; i < bps.Count; i++)
        {
            double a = bps[i - 1], z = bps[i];
            // Near-duplicate breakpoints left by the set are skipped here.
            if (z - a < 1e-9) continue;
            double t = a;
            while (t < z)
            {
                double step = StepAt(t);
                // Also checks the tentative next point, so entering a sharper curve shortens the
                // step.
                step = Math.Min(step, StepAt(Math.Min(z, t + step)));
                double len = z - t;
                // Splits what remains into k equal pieces and advances one; e.g. 25 left with step
                // 10 gives k = 3 and a move of 8.33. The -1e-9 stops exact multiples rounding up.
                int k = (int)Math.Ceiling(len / step - 1e-9);
                t = k <= 1 ? z : t + len / k;
                list.Add(t);
            }
        }
        return list;
    }

    public List<AlignmentPoint> Sample(SampleOptions? opts = null) => SampleStations(opts).Select(At).ToList();
}

public static class AlignmentExtensions
{
    public static PreparedAlignment Prepared(this Alignment a) => PreparedAlignment.Of(a);
    public static AlignmentPoint Evaluate(this Alignment a, double s) => a.Prepared().At(s);
    public static AlignmentPoint EvaluateAtStation(this Alignment a, double station) => a.Prepared().AtStation(station);
    public static StationResult StationOf(this Alignment a, double x, double y) => a.Prepared().StationOf(x, y);
}
