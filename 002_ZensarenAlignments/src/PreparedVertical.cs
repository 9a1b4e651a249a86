/*
 * Turns a list of vertical segments into evaluators by pairing each segment, once, with a closure
 * that maps an offset from the segment's start to height, gradient and curvature. At picks the
 * last segment starting at or before the query distance, so the segments must be ordered by
 * StartDistAlong. It then calls that segment's closure with the offset clamped to the segment.
 * Constant grades, parabolas and circles use closed forms. Clothoid arcs first solve for their arc
 * length with a secant search, and each query then turns horizontal distance into arc length by
 * Newton steps.
 */
using Zensaren.Geometry;
namespace Zensaren.Alignments;

/// <summary>A stack of vertical segments, laid out for evaluation.</summary>
public sealed class PreparedVertical
{
    /// <summary>
    /// Lets a distance just past Start or End still evaluate; At clamps it back onto the profile.
    /// </summary>
    private const double Eps = 1e-9;

    public PreparedVertical(IReadOnlyList<VerticalSegment> segments)
    {
        Segments = segments.Select(Prepare).ToList();
        // Start and End come from the first and last segments, so an empty list gives 0 and 0, and
        // At then returns null.
        Start = segments.Count > 0 ? segments[0].StartDistAlong : 0;
        End = segments.Count > 0 ? segments[^1].EndDistAlong : 0;
    }

    public IReadOnlyList<PreparedVerticalSegment> Segments { get; }

    public double Start { get; }

    public double End { get; }

    /// <summary>Evaluate at distance along the alignment; null when outside the profile.</summary>
    public ProfilePoint? At(double d)
    {
        if (Segments.Count == 0 || d < Start - Eps || d > End + Eps)
        {
            return null;
        }

        int k = 0;
        // With segment starts 0, 100 and 250, d = 120 stops at k = 1. A d exactly on a boundary
        // picks the later segment.
        while (k + 1 < Segments.Count && Segments[k + 1].Segment.StartDistAlong <= d)
        {
            k++;
        }

        VerticalSegment v = Segments[k].Segment;
        // The clamp keeps the offset inside the segment, so a d up to Eps before Start evaluates
        // at offset 0.
        return Segments[k].At(Math.Clamp(d - v.StartDistAlong, 0, v.HorizontalLength));
    }

    /// <summary>Prepare one segment from its defining quantities.</summary>
    public static PreparedVerticalSegment Prepare(VerticalSegment seg) => seg.Type switch
    {
        VerticalType.ConstantGradient => new PreparedVerticalSegment(seg, Constant(seg)),
        VerticalType.ParabolicArc => new PreparedVerticalSegment(seg, Parabola(seg)),
        VerticalType.CircularArc => new PreparedVerticalSegment(seg, Circle(seg)),
        _ => new PreparedVerticalSegment(seg, Clothoid(seg)),
    };

    /// <summary>Evaluate a stack of segments at a distance along the alignment.</summary>
    public static ProfilePoint? Evaluate(IReadOnlyList<VerticalSegment> segments, double d) =>
        new PreparedVertical(segments).At(d);

    /// <summary>
    /// A straight grade has zero curvature and the same gradient everywhere.
    /// </summary>
    private static Func<double, ProfilePoint> Constant(VerticalSegment seg) =>
        d => new ProfilePoint(seg.StartHeight + (seg.StartGradient * d), seg.StartGradient, 0);

    private static Func<double, ProfilePoint> Parabola(VerticalSegment seg)
    {
        double l = seg.HorizontalLength;
        // Rate is the change in gradient per horizontal unit, so HorizontalLength must be nonzero.
        // For example, 0.02 to -0.03 over 100 gives -0.0005, which makes the gradient -0.005 at d
        // = 50.
        double rate = (seg.EndGradient - seg.StartGradient) / l;
        return d =>
        {
            double g = seg.StartGradient + (rate * d);
            return new ProfilePoint(
                seg.StartHeight + (seg.StartGradient * d) + (0.5 * rate * d * d),
                g,
                rate / Math.Pow(1 + (g * g), 1.5));
        };
    }

    private static Func<double, ProfilePoint> Circle(VerticalSegment seg)
    {
        double t1 = Math.Atan(seg.StartGradient);
        double t2 = Math.Atan(seg.EndGradient);
        double s1 = Math.Sin(t1);
        double c1 = Math.Cos(t1);
        // Equal angles mean there is no bend; falling back to a straight grade avoids an infinite
        // radius.
        if (t1 == t2)
        {
            return Constant(seg);
        }

        // Along a circle, sin θ changes by dx/R, so R = L / (sin θ2 − sin θ1). R is negative when
        // the gradient falls, as on a crest.
        double radius = seg.HorizontalLength / (Math.Sin(t2) - s1);
        return d =>
        {
            // The clamp keeps the square root real when rounding pushes s past ±1.
            double s = Math.Clamp(s1 + (d / radius), -1, 1);
            double cs = Math.Sqrt(1 - (s * s));
            // This equals R(cos θ1 − cos θ). Writing it as a difference of squares over a sum
            // avoids cancellation when the two cosines are close.
            double hz = radius * ((s * s) - (s1 * s1)) / (c1 + cs);
            return new ProfilePoint(seg.StartHeight + hz, s / cs, 1 / radius);
        };
    }

    /// <summary>Geometry of a vertical clothoid arc: arc length and the curvatures at its start and end.</summary>
    public static (double Length, double K1, double Rate)? ClothoidArc(VerticalSegment seg)
    {
        double l = seg.HorizontalLength;
        double t1 = Math.Atan(seg.StartGradient);
        double t2 = Math.Atan(seg.EndGradient);
        // A null radius passes 0 to CurvatureOf.
        double k1 = Alignment.CurvatureOf(seg.RadiusOfCurvature ?? 0);
        // With no bend and no start curvature there is nothing to fit, and Clothoid falls back to
        // a constant grade.
        if (t1 == t2 && k1 == 0)
        {
            return null;
        }

        // Parameterise on arc length s: θ(s) = θ1 + κ1 s + (κ2-κ1) s²/(2L).
        Func<double, double> Theta(double ls)
        {
            // k2 is chosen so that curvature, linear in s, turns the heading by exactly t2 − t1
            // over length ls: (k1 + k2)·ls/2 = t2 − t1.
            double k2 = ((2 * (t2 - t1)) / ls) - k1;
            return sg => t1 + (k1 * sg) + ((k2 - k1) * sg * sg / (2 * ls));
        }

        // Solve ∫cos θ ds = L for L by a secant search.
        double Td(double ls)
        {
            Func<double, double> th = Theta(ls);
            return Quadrature.Integrate(sg => Math.Cos(th(sg)), 0, ls, 1e-12) - l;
        }

        // The first guess is the chord over the cosine of the mean angle. The second guess is 0.1%
        // longer, to start the secant.
        double a = l / Math.Cos((t1 + t2) / 2);
        double fa = Td(a);
        double b = a * 1.001;
        double fb = Td(b);
        // This runs up to 60 secant steps and keeps the last estimate whether or not the residual
        // fell under 1e-13.
        for (int i = 0; i < 60 && Math.Abs(fb) > 1e-13; i++)
        {
            double c = b - (fb * (b - a) / (fb - fa));
            a = b;
            fa = fb;
            b = c;
            fb = Td(b);
        }

        double ls2 = b;
        double k2 = (2 * (t2 - t1) / ls2) - k1;
        // The third item holds the end curvature k2.
        return (ls2, k1, k2);
    }

    /// <summary>Walk a clothoid arc segment by arc length.</summary>
    private static Func<double, ProfilePoint> Clothoid(VerticalSegment seg)
    {
        double l = seg.HorizontalLength;
        double t1 = Math.Atan(seg.StartGradient);
        double t2 = Math.Atan(seg.EndGradient);
        // A null arc falls back to a constant grade.
        if (ClothoidArc(seg) is not ({ } ls, { } k1, { } k2))
        {
            return Constant(seg);
        }

        // Same heading law as Theta in ClothoidArc, now using the solved length.
        double Ti(double sg) => t1 + (k1 * sg) + ((k2 - k1) * sg * sg / (2 * ls));

        return d =>
        {
            // Arc length whose chord reaches d: d = ∫₀ˢ cos θ, Newton-refined from a chord estimate.
            double s = d / Math.Cos(t1 + ((t2 - t1) * d / l));
            Vec2 q;
            for (int i = 0; i < 30; i++)
            {
                q = Quadrature.IntegrateHeading(Ti, 0, s, 1e-13, 50, 0);
                // Newton step: dx/ds is cos θ(s), so the horizontal error divided by it corrects
                // s.
                double step = (q.X - d) / Math.Cos(Ti(s));
                s -= step;
                if (Math.Abs(step) < 1e-13)
                {
                    break;
                }
            }

            // Integrates once more at the refined s; Y is the height gained from the segment
            // start.
            q = Quadrature.IntegrateHeading(Ti, 0, s, 1e-13, 50, 0);
            // Curvature runs linearly in arc length from k1 to k2.
            return new ProfilePoint(seg.StartHeight + q.Y, Math.Tan(Ti(s)), k1 + ((k2 - k1) * s / ls));
        };
    }
}
