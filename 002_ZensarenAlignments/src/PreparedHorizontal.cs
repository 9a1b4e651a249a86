using System.Runtime.CompilerServices;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>
/// The horizontal layer compiled for fast lookup: every segment is prepared once, so evaluating a
/// point needs no re-fitting.
/// </summary>
public sealed class PreparedHorizontal
{
    // Knot spacing for the transitions.
    private const double Knot = 10.0;

    public IReadOnlyList<PreparedHorizontalSegment> Segments { get; }
    public IReadOnlyList<double> Starts { get; }
    public double Length { get; }

    public PreparedHorizontal(IReadOnlyList<HorizontalSegment> segments,
        Func<int, double>? cantAngleChange = null)
    {
        var prepared = new List<PreparedHorizontalSegment>(segments.Count);
        var starts = new List<double>(segments.Count);
        var at = 0.0;
        for (var i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            // Only a Viennese bend takes a cant angle change, and a missing delegate counts as
            // zero.
            var dPsi = seg.Type == HorizontalType.VienneseBend ? cantAngleChange?.Invoke(i) ?? 0.0 : 0.0;
            prepared.Add(Prepare(seg, dPsi));
            // Each start is recorded before its own length is added, so Starts[0] is 0 and Length
            // is the sum of all lengths.
            starts.Add(at);
            at += seg.Length;
        }
        Segments = prepared;
        Starts = starts;
        Length = at;
    }

    /// <summary>The segment containing `s`: the greatest one starting no later.</summary>
    public int IndexAt(double s)
    {
        // With no segments the loop is skipped and 0 comes back; At throws before that can be
        // used.
        int lo = 0, hi = Segments.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up makes every pass shrink the range, even when lo = mid; with
            // zero-length segments the last of the tied starts wins.
            int mid = (lo + hi + 1) >> 1;
            if (Starts[mid] <= s) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>The point at `s`, clamped at both ends of the layer.</summary>
    public PlanPoint At(double s)
    {
        if (Segments.Count == 0) throw new InvalidOperationException("The horizontal layer has no segments.");
        var range = Math.Clamp(s, 0.0, Length);
        var i = IndexAt(range);
        // The Min guards a clamped s that lands at the end against a sum of lengths that rounds
        // above the last segment's own length.
        return Segments[i].At(Math.Min(range - Starts[i], Segments[i].Length));
    }

    /// <summary>
    /// Compiles a segment once, so that evaluating it needs no re-fitting. The cant angle change
    /// `cantAngleChange` (radians) enters only on a Viennese bend.
    /// </summary>
    public static PreparedHorizontalSegment Prepare(HorizontalSegment seg, double cantAngleChange = 0.0)
    {
        double k1 = Alignment.CurvatureOf(seg.StartRadius);
        double k2 = Alignment.CurvatureOf(seg.EndRadius);
        Func<double, PlanPoint> f = seg.Type switch
        {
            HorizontalType.Line => Line(seg),
            HorizontalType.CircularArc => Arc(seg, k1 != 0 ? k1 : k2),
            HorizontalType.Cubic => Cubic(seg, k1, k2),
            HorizontalType.Clothoid =>
                Clothoid(seg, k1, k2) ??
                (k1 == k2 ? Arc(seg, k1) : Transition(seg, TransitionShape.Linear, k1, k2, 0.0)),
            _ => k1 == k2 && (seg.Type != HorizontalType.VienneseBend || cantAngleChange == 0)
                ? Arc(seg, k1)
                : Transition(seg, Transitions.Of(seg.Type)!.Value, k1, k2,
                    seg.Type == HorizontalType.VienneseBend ? cantAngleChange : 0.0)
        };
        return new PreparedHorizontalSegment(seg, f);
    }

    /// <summary>The plan point at `s` along one segment alone, without preparing its neighbours.</summary>
    public static PlanPoint Evaluate(HorizontalSegment seg, double s, double cantAngleChange = 0.0)
        => Prepare(seg, cantAngleChange).At(s);

    static Vec2 Rotate(double x, double y, double a)
    {
        double c = Math.Cos(a), sn = Math.Sin(a);
        return new(x * c - y * sn, x * sn + y * c);
    }

    /// <summary>x + iy = ∫₀ˢ e^{i(θ₀ + k1·u + dk·L·Q(u/L) − bank/L·Ψ(u/L))} du, integrated between
    /// knots laid every <see cref="Knot"/> metres.</summary>
    static Func<double, PlanPoint> Transition(
        HorizontalSegment seg, TransitionShape kind, double k1, double k2, double dPsi)
    {
        var L = seg.Length;
        var dk = k2 - k1;
        var t0 = seg.StartDirection;
        var bank = (kind == TransitionShape.Viennese ? seg.GravityCenterLineHeight ?? 0.0 : 0.0)
            * dPsi * 420.0;
        double dir(double s)
        {
            double u = s / L;
            return t0 + k1 * s + dk * L * Transitions.Integral(kind, u)
                - (bank != 0 ? bank / L * Transitions.ViennesePsiTermIntegral(u) : 0);
        }
        double kappa(double s)
        {
            double u = s / L;
            return k1 + dk * Transitions.Shape(kind, u)
                - (bank != 0 ? bank / (L * L) * Transitions.ViennesePsiTerm(u) : 0);
        }
        // This bounds the heading's rate of change over the segment, for the quadrature to use.
        double turnRate = Math.Max(Math.Abs(k1), Math.Abs(k2)) + Math.Abs(bank) / (L * L);
        // Knots are spaced at most Knot metres apart, with at least one interval. For example, L =
        // 25 gives n = 3 and step ≈ 8.33.
        var n = Math.Max(1, (int)Math.Ceiling(L / Knot));
        var step = L / n;
        var knots = new Vec2[n + 1];
        knots[0] = seg.Start;
        for (var i = 0; i < n; i++)
            knots[i + 1] = knots[i] + Quadrature.IntegrateHeading(dir, i * step, (i + 1) * step,
                turnRate: turnRate);
        return s =>
        {
            // The clamp keeps s = L, and any s a rounding step past it, inside the last interval
            // instead of indexing past the last knot.
            int i = Math.Min(n - 1, Math.Max(0, (int)Math.Floor(s / step)));
            double a = i * step;
            // Integrate from the nearer knot.
            int from = s - a > step / 2 ? i + 1 : i;
            var d = Quadrature.IntegrateHeading(dir, from * step, s, turnRate: turnRate);
            var knot = knots[from];
            return new PlanPoint(knot.X + d.X, knot.Y + d.Y, dir(s), kappa(s));
        };
    }

    static Func<double, PlanPoint> Line(HorizontalSegment seg)
    {
        var x0 = seg.Start.X; var y0 = seg.Start.Y; var t0 = seg.StartDirection;
        var c = Math.Cos(t0); var sn = Math.Sin(t0);
        return s => new(x0 + c * s, y0 + sn * s, t0, 0);
    }

    /// <summary>x + iy = ∫₀ˢ e^{i(θ₀ + ks)} ds.</summary>
    static Func<double, PlanPoint> Arc(HorizontalSegment seg, double k)
    {
        var x0 = seg.Start.X; var y0 = seg.Start.Y; var t0 = seg.StartDirection;
        return k == 0 ? Line(seg) : s =>
        {
            // The chord from the start points along t0 + half, halfway between the start and end
            // headings.
            double half = k * s / 2, mod;
            // For a tiny half-angle, the series form of the chord length 2·sin(half)/k.
            mod = Math.Abs(half) < 1e-8 ? s * (1 - half * half / 6) : 2 * Math.Sin(half) / k;
            return new PlanPoint(x0 + mod * Math.Cos(t0 + half), y0 + mod * Math.Sin(t0 + half),
                t0 + k * s, k);
        };
    }

    /// <summary>Comes back null for a constant curvature, or where the scaled Fresnel arguments
    /// square past 8.</summary>
    static Func<double, PlanPoint>? Clothoid(HorizontalSegment seg, double k1, double k2)
    {
        var L = seg.Length;
        var c = (k2 - k1) / L;
        if (c == 0) return null;
        var shift = k1 / c;
        var scale = Math.Sqrt(Math.Abs(c) / 2);
        var a = shift * scale;
        var b = (shift + L) * scale;
        // The check uses both end arguments. For example, k1 = 0, k2 = 0.01, L = 100 gives c =
        // 1e-4, scale ≈ 0.00707, a = 0 and b ≈ 0.707, so b² = 0.5 passes.
        if (Math.Max(a * a, b * b) > 8) return null;
        int sign = c > 0 ? 1 : -1;
        // phi is the heading where curvature would be zero, at distance -shift before the start.
        // It is what the Fresnel frame is rotated onto.
        var phi = seg.StartDirection - k1 * k1 / (2 * c);
        var (e0r, e0i) = Transitions.FresnelE(a);
        var step = Math.Sqrt(2 / Math.Abs(c));
        var x0 = seg.Start.X; var y0 = seg.Start.Y; var t0 = seg.StartDirection;
        return s =>
        {
            var (er, ei) = Transitions.FresnelE((shift + s) * scale);
            // Subtracting the value at the start places s = 0 exactly on seg.Start; sign mirrors
            // the curve for decreasing curvature.
            var rotated = Rotate((er - e0r) * step, sign * (ei - e0i) * step, phi);
            return new(x0 + rotated.X, y0 + rotated.Y, t0 + k1 * s + c * s * s / 2, k1 + c * s);
        };
    }

    /// <summary>Cubic parabola y = a·u³ with 6·a·L = k2 − k1, shifted to start at curvature k1 and
    /// rotated onto the start direction.</summary>
    static Func<double, PlanPoint> Cubic(HorizontalSegment seg, double k1, double k2)
    {
        var L = seg.Length;
        if (k1 == k2) return Arc(seg, k1);
        // The curve expressed from the start, so that it vanishes there:
        // y = a·u³ − y₀; rotate, then translate to the start.
        var a = (k2 - k1) / (6 * L);
        // u0 is the abscissa whose 6·a·u equals k1. For example, k1 = 0 gives u0 = 0, y0 = 0 and
        // tilt 0, so rot is the start direction.
        var u0 = k1 / (6 * a);
        var y0 = a * u0 * u0 * u0;
        var tilt = Math.Atan(3 * a * u0 * u0);
        // Rotating by the start direction less the local slope angle makes the curve leave the
        // start along seg.StartDirection.
        var rot = seg.StartDirection - tilt;
        return s =>
        {
            double u = u0 + s;
            var rotated = Rotate(s, a * u * u * u - y0, rot);
            double t = 3 * a * u * u;
            return new PlanPoint(seg.Start.X + rotated.X, seg.Start.Y + rotated.Y,
                rot + Math.Atan(t), 6 * a * u / Math.Pow(1 + t * t, 1.5));
        };
    }
}
