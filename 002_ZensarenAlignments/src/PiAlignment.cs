/*
 * Builds a plan alignment from a chain of points of intersection (PIs), and converts vertical
 * profiles between PVI lists and grade-and-parabola segments. For each interior PI, Build fits a
 * circular arc of the PI's radius, with optional entry and exit clothoids on either side, and
 * joins the curves with straight lines. It walks the PIs in order, keeping a running position and
 * distance that each added segment advances, and throws PiAlignmentException when a PI cannot be
 * fitted. Eval and At then give position, direction and curvature along the segments.
 * PvisFromVertical checks its result by rebuilding the profile and comparing sampled elevations.
 */
using Zensaren.Geometry;

namespace Zensaren.Alignments;

/// <summary>The alignment as it is shown: segments by distance along.</summary>
public sealed class PiAlignment
{
    /// <summary>The segments, in order.</summary>
    public IReadOnlyList<PiSegment> Segments { get; }

    /// <summary>Total length (m).</summary>
    public double Length { get; }

    private PiAlignment(List<PiSegment> segments, double length)
    {
        this.Segments = segments;
        this.Length = length;
    }

    /// <summary>
    /// Maps an angle into [-π, π). The second remainder, taken after adding 2π, makes negative
    /// inputs positive. For example, 3π/2 becomes 5π/2, then π/2, then π/2 again, and finally -π/2.
    /// </summary>
    private static double Wrap(double a) => (((a + Math.PI) % (Math.PI * 2)) + (Math.PI * 2)) % (Math.PI * 2) - Math.PI;
    /// <summary>
    /// Rotates p counter-clockwise about the origin by a radians.
    /// </summary>
    private static Vec2 Rot(Vec2 p, double a) => new(p.X * Math.Cos(a) - p.Y * Math.Sin(a), (p.X * Math.Sin(a)) + (p.Y * Math.Cos(a)));

    /// <summary>Position at l metres from the start of a clothoid.</summary>
    public static Vec2 ClothoidPoint(double l, double r, double len)
    {
        // With infinite radius or no length the curvature never grows, so the point stays on the
        // local x-axis.
        if (double.IsInfinity(r) || len <= 0)
        {
            return new Vec2(l, 0);
        }

        // In the local frame the clothoid starts at the origin heading along +x and turns left,
        // with its angle at l equal to l²/a. The loop sums the Fresnel series; f carries (2n)!
        // into smf, (2n+1)! into mf, and then (2n+2)! for the next term.
        double a = 2 * r * len;
        double fx = 0;
        double fy = 0;
        double f = 1;
        // The series is cut off after seven terms.
        for (int n = 0; n < 7; n++)
        {
            int s = n % 2 == 0 ? 1 : -1;
            double smf = f;
            fx += s * Math.Pow(l, (4 * n) + 1) / ((((4 * n) + 1) * smf) * Math.Pow(a, 2 * n));
            double mf = smf * ((2 * n) + 1);
            fy += s * Math.Pow(l, (4 * n) + 3) / ((((4 * n) + 3) * mf) * Math.Pow(a, (2 * n) + 1));
            f = mf * ((2 * n) + 2);
        }

        return new Vec2(fx, fy);
    }

    // Offset of the circle from the tangent, shift along the tangent and angle turned by a clothoid of length len
    private static (double Off, double Shift, double Theta) SpiralShift(double r, double len)
    {
        if (len <= 0)
        {
            return (0, 0, 0);
        }

        // th is the angle turned over the whole clothoid, len²/(2·r·len). The circle's centre sits
        // at (q.X - r·sin th, q.Y + r·cos th), so Off is that centre's distance from the tangent
        // minus r, and Shift is its position along the tangent.
        double th = len / (2 * r);
        Vec2 q = ClothoidPoint(len, r, len);
        return (q.Y - (r * (1 - Math.Cos(th))), q.X - (r * Math.Sin(th)), th);
    }

    /// <summary>Position and direction at <c>l</c> metres from the start.</summary>
    public static PlanPoint Eval(PiSegment seg, double l)
    {
        // The line arm has zero curvature. The discard arm handles SpiralOut and any other kind.
        Vec2 p = seg.Start;
        double th0 = seg.Direction;
        double r = seg.Radius;
        int d = seg.Turn;
        return seg.Kind switch
        {
            PiSegmentKind.Line => new PlanPoint(p.X + Math.Cos(th0) * l, p.Y + Math.Sin(th0) * l, th0, 0),
            PiSegmentKind.Arc => EvalArc(p, th0, r, d, l),
            PiSegmentKind.SpiralIn => EvalSpiral(p, th0, r, d, seg.Length, l),
            _ => EvalSpiralOut(p, th0, r, d, seg.Length, l),
        };
    }

    private static PlanPoint EvalArc(Vec2 start, double a0, double r, int d, double l)
    {
        // k is the signed curvature d/r, and the position is the integral of the heading. For
        // example, with r = 100, d = 1, a0 = 0 and l = 50π, a is π/2 and the point is (100, 100):
        // a left quarter circle.
        double k = d / r;
        double a = a0 + (k * l);
        return new PlanPoint(
            start.X + ((Math.Sin(a) - Math.Sin(a0)) / k),
            start.Y - ((Math.Cos(a) - Math.Cos(a0)) / k),
            a,
            k);
    }

    private static PlanPoint EvalSpiral(Vec2 start, double a0, double r, int d, double len, double l)
    {
        // The local clothoid is mirrored for right turns (d = -1), rotated to the start direction
        // and moved to start. Curvature grows linearly and reaches d/r at l = len.
        Vec2 rel = ClothoidPoint(l, r, len);
        Vec2 p = start + Rot(new Vec2(rel.X, rel.Y * d), a0);
        return new PlanPoint(p.X, p.Y, a0 + (d * l * l / (2 * r * len)), d * l / (r * len));
    }

    private static PlanPoint EvalSpiralOut(Vec2 start, double a0, double r, int d, double len, double l)
    {
        // An exit spiral is a SpiralIn run backwards from its far end. a1 is the heading at that
        // end, and st is the vector the reversed spiral covers, so start - st is the far end.
        // Evaluating at len - l, then turning the direction back by π and negating the curvature,
        // gives the forward values.
        double a1 = a0 + (d * len / (2 * r));
        Vec2 rel = ClothoidPoint(len, r, len);
        Vec2 st = Rot(new Vec2(rel.X, -rel.Y * d), a1 + Math.PI);
        PlanPoint q = Eval(
            seg: new PiSegment(PiSegmentKind.SpiralIn, 0, len, start - st, a1 + Math.PI, r, -d, 0),
            l: len - l);
        return new PlanPoint(q.X, q.Y, Wrap(q.Direction + Math.PI), -q.Curvature);
    }

    /// <summary>Position and direction at distance <c>s</c> along.</summary>
    public PlanPoint At(double s)
    {
        // Picks the first segment whose end reaches cs, allowing 1e-9 so a point exactly on a join
        // is not lost to rounding; the last segment is the fallback.
        double cs = Math.Clamp(s, 0, this.Length);
        PiSegment seg = this.Segments.Last();
        foreach (PiSegment q in this.Segments)
        {
            if (cs <= q.S + q.Length + 1e-9)
            {
                seg = q;
                break;
            }
        }

        // Clamping keeps the tolerance from evaluating beyond the chosen segment's end.
        return Eval(seg, Math.Clamp(cs - seg.S, 0, seg.Length));
    }

    /// <summary>Every distance at which the profile bends: ends and segment joins.</summary>
    public IEnumerable<double> CriticalStations() => this.Segments.Select(s => s.S).Append(0).Append(this.Length).Distinct().Order();

    /// <summary>The segments as a horizontal alignment (<see cref="HorizontalSegment"/>).</summary>
    public List<HorizontalSegment> ToSegments() => this.Segments.Select(g =>
    {
        // k holds the signed radius Turn × Radius, not a curvature. Each clothoid uses 0 at its
        // straight end.
        double k = g.Turn * g.Radius;
        return g.Kind switch
        {
            PiSegmentKind.Line => new HorizontalSegment(HorizontalType.Line, g.Start, g.Direction, 0, 0, g.Length),
            PiSegmentKind.Arc => new HorizontalSegment(HorizontalType.CircularArc, g.Start, g.Direction, k, k, g.Length),
            PiSegmentKind.SpiralIn => new HorizontalSegment(HorizontalType.Clothoid, g.Start, g.Direction, 0, k, g.Length),
            _ => new HorizontalSegment(HorizontalType.Clothoid, g.Start, g.Direction, k, 0, g.Length),
        };
    }).ToList();

    /// <summary>Why a chain of points cannot be built, or null when it can.</summary>
    public static string? Problem(IReadOnlyList<AlignmentPi> pis)
    {
        // Runs a full Build and throws the result away. Any ArgumentException, including
        // PiAlignmentException, becomes the returned message.
        try
        {
            Build(pis);
            return null;
        }
        catch (ArgumentException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>Builds the alignment from its chain of points.</summary>
    public static PiAlignment Build(IReadOnlyList<AlignmentPi> pis)
    {
        if (pis.Count < 2)
        {
            throw new PiAlignmentException(PiProblem.TooFewPoints, 0, 0, "An alignment needs two points (PIs) at least.");
        }

        for (int i = 1; i < pis.Count; i++)
        {
            // Uses a Manhattan distance, checked before any geometry, so no side handed to Atan2
            // below has zero length.
            if (Math.Abs(pis[i].X - pis[i - 1].X) + Math.Abs(pis[i].Y - pis[i - 1].Y) < 1e-6)
            {
                throw new PiAlignmentException(PiProblem.Coincident, i, 0, $"PI {i + 1} coincides with PI {i}.");
            }
        }

        var segments = new List<PiSegment>();
        // cursor is where the next segment starts, and s is the distance reached so far.
        Vec2 cursor = pis[0].P;
        double s = 0;

        // Captures s and cursor. Each call appends a segment, adds its length to s and moves
        // cursor to the segment's evaluated end.
        void Push(PiSegmentKind kind, Vec2 start, double dir, double length, double radius, int turn, int pi)
        {
            var seg = new PiSegment(kind, s, length, start, dir, radius, turn, pi);
            segments.Add(seg);
            s += length;
            cursor = Eval(seg, length).P;
        }

        // Only interior PIs get curves; the first and last PIs are the ends.
        for (int i = 1; i < pis.Count - 1; i++)
        {
            Vec2 a = pis[i - 1].P;
            Vec2 p = pis[i].P;
            Vec2 b = pis[i + 1].P;
            double thIn = Math.Atan2(p.Y - a.Y, p.X - a.X);
            double thOut = Math.Atan2(b.Y - p.Y, b.X - p.X);
            // turn is the signed deflection, positive to the left. A PI whose sides run straight
            // through adds no segment, and its distance falls into the following line.
            double turn = Wrap(thOut - thIn);
            if (Math.Abs(turn) < 1e-9)
            {
                continue;
            }

            double deg = Math.Abs(turn) * 180 / Math.PI;
            double r = pis[i].Radius;
            // Written as !(r > 0) so that a NaN radius is rejected too.
            if (!(r > 0))
            {
                throw new PiAlignmentException(PiProblem.NoRadius, i, deg, FormattableString.Invariant($"PI {i + 1} turns by {deg:0.0}° but has no radius."));
            }

            int d = turn > 0 ? 1 : -1;
            double lin = Math.Max(0, pis[i].SpiralIn);
            double lout = Math.Max(0, pis[i].SpiralOut);
            (double offIn, double shIn, double thIn2) = SpiralShift(r, lin);
            (double offOut, double shOut, double thOut2) = SpiralShift(r, lout);
            // The arc's angle is whatever the clothoids leave of the deflection. For example, with
            // 30° (0.5236 rad), r = 100 and 50 m spirals, each spiral turns 0.25 rad, leaving
            // 0.0236 rad, an arc of about 2.36 m.
            double arcTheta = Math.Abs(turn) - thIn2 - thOut2;
            if (arcTheta < -1e-9)
            {
                throw new PiAlignmentException(PiProblem.SpiralsTooLong, i, deg, FormattableString.Invariant($"PI {i + 1}: the clothoids turn more than the {deg:0.0}° angle."));
            }

            var uIn = new Vec2(Math.Cos(thIn), Math.Sin(thIn));
            var uOut = new Vec2(Math.Cos(thOut), Math.Sin(thOut));
            // The normals point toward the inside of the curve.
            var nIn = new Vec2(-uIn.Y * d, uIn.X * d);
            var nOut = new Vec2(-uOut.Y * d, uOut.X * d);
            double cross = (nIn.X * nOut.Y) - (nIn.Y * nOut.X);
            double rin = r + offIn;
            double rout = r + offOut;
            // Solves nIn·(c-p) = rin and nOut·(c-p) = rout by Cramer's rule, with cross as the
            // determinant. This places the centre at the shifted radius from both tangent lines.
            var c = new Vec2(p.X + ((rin * nOut.Y) - (rout * nIn.Y)) / cross, p.Y + ((rout * nIn.X) - (rin * nOut.X)) / cross);
            // The curve's start and end on the two tangents, backed off from the centre's foot by
            // each clothoid's shift.
            Vec2 tanIn = c - (uIn * shIn) - (nIn * rin);
            Vec2 tanOut = c + (uOut * shOut) - (nOut * rout);
            // The distance along the incoming side from the previous curve's end to this curve's
            // start. A negative value means the two curves overlap.
            double stationIn = Vec2.Dot(tanIn - cursor, uIn);
            if (stationIn < -1e-6)
            {
                throw new PiAlignmentException(PiProblem.OverlapsPrevious, i, deg, $"PI {i + 1}: its curve overlaps the one before; shorten the radius or the clothoids.");
            }

            if (stationIn > 1e-9)
            {
                Push(PiSegmentKind.Line, cursor, thIn, stationIn, double.PositiveInfinity, 1, i);
            }

            if (lin > 0)
            {
                Push(PiSegmentKind.SpiralIn, tanIn, thIn, lin, r, d, i);
            }

            // The arc starts at the incoming heading plus the entry clothoid's turn.
            double radDir = thIn + (d * thIn2);
            if (arcTheta > 1e-9)
            {
                // The arc and the exit spiral start at cursor, the evaluated end of the previous
                // piece.
                Push(PiSegmentKind.Arc, cursor, radDir, r * arcTheta, r, d, i);
            }

            if (lout > 0)
            {
                Push(PiSegmentKind.SpiralOut, cursor, radDir + (d * arcTheta), lout, r, d, i);
            }

            // Resets cursor to the computed tangent point, so the next line starts on the outgoing
            // side. The check after it requires the next PI not to lie behind that point.
            cursor = tanOut;
            if (Vec2.Dot(b - tanOut, uOut) < -1e-6)
            {
                throw new PiAlignmentException(PiProblem.RunsPastNext, i, deg, $"PI {i + 1}: its curve runs past PI {i + 2}; shorten the radius or the clothoids.");
            }
        }

        Vec2 last = pis[^1].P;
        double tail = (last - cursor).Length;
        if (tail > 1e-9)
        {
            // The tail line heads straight at the last PI, taking its direction from the remaining
            // gap.
            Push(PiSegmentKind.Line, cursor, Math.Atan2(last.Y - cursor.Y, last.X - cursor.X), tail, double.PositiveInfinity, 1, pis.Count - 1);
        }

        return new PiAlignment(segments, s);
    }

    /// <summary>Radius of the curve at a vertex, bounded by the adjacent sides.</summary>
    public static double FitRadius(Vec2 prev, Vec2 at, Vec2 next, double wanted)
    {
        // a is the unsigned deflection at the vertex.
        double a = Math.Abs(Wrap(Math.Atan2(next.Y - at.Y, next.X - at.X) - Math.Atan2(at.Y - prev.Y, at.X - prev.X)));
        if (a < 1e-9)
        {
            return 0;
        }

        // A plain circular curve needs a tangent of R·tan(a/2) on each side, so R is capped to
        // keep it within 95% of half the shorter side. For example, sides of 100 and 60 with a 90°
        // turn give a limit of 28.5 and R ≤ 28.5.
        double limit = (Math.Min((at - prev).Length, (next - at).Length) / 2) * 0.95;
        return Math.Min(wanted, limit / Math.Tan(a / 2));
    }

    /// <summary>The points of a polyline, with their curves (a corner where none is given).</summary>
    public static List<AlignmentPi> Of(IReadOnlyList<Vec2> path, IReadOnlyList<PiCurve> curves)
        => path.Select((p, i) =>
        {
            // A null or short curves list gives the remaining points PiCurve.None, a corner.
            PiCurve c = curves != null && i < curves.Count ? curves[i] : PiCurve.None;
            return new AlignmentPi(p.X, p.Y, c.Radius, c.SpiralIn, c.SpiralOut);
        }).ToList();

    /// <summary>
    /// The polygon of grades seen in a profile: one segment per reach, with its parabola.
    /// <paramref name="startStation"/> is the station of the left end of <paramref name="pvis"/>; the heights are absolute.
    /// </summary>
    public static List<VerticalSegment> VerticalFromPvis(IReadOnlyList<Pvi> pvis, double startStation = 0)
    {
        var p = pvis.OrderBy(v => v.Station).ToList();
        if (p.Count < 2)
        {
            return [];
        }

        // g[i] is the grade from p[i] to p[i+1].
        var g = p.Skip(1).Select((v, i) => (v.Elevation - p[i].Elevation) / (v.Station - p[i].Station)).ToList();
        // Half the parabola length at an interior PVI; the end PVIs carry none.
        double T(int i) => i <= 0 || i >= p.Count - 1 ? 0 : p[i].Length / 2;
        var path = new List<VerticalSegment>();
        for (int i = 0; i < p.Count - 1; i++)
        {
            // A straight grade runs from the end of one half-parabola to the start of the next,
            // and is only added when that gap is positive.
            double t0 = p[i].Station + T(i);
            double t1 = p[i + 1].Station - T(i + 1);
            if (t1 - t0 > 1e-9)
            {
                path.Add(new VerticalSegment(VerticalType.ConstantGradient, t0 - startStation, t1 - t0, p[i].Elevation + (g[i] * T(i)), g[i], g[i]));
            }

            double l = T(i + 1) * 2;
            if (l > 0)
            {
                Pvi q = p[i + 1];
                // Each parabola is centred on its PVI and starts on the incoming grade. Stations
                // are made relative by subtracting startStation.
                path.Add(new VerticalSegment(VerticalType.ParabolicArc, q.Station - (l / 2) - startStation, l, q.Elevation - (g[i] * l / 2), g[i], g[i + 1]));
            }
        }

        return path;
    }

    /// <summary>
    /// The PVIs that rebuild a polygon made of straight grades joined by parabolas, or null when the
    /// polygon cannot be that: a vertical arc, or grades whose parabolas would overlap.
    /// <paramref name="startStation"/> places the polygon on an alignment that does not start at zero.
    /// </summary>
    public static List<Pvi>? PvisFromVertical(IReadOnlyList<VerticalSegment> segments, double startStation = 0)
    {
        if (segments.Count == 0 || segments.Any(v => v.Type is not (VerticalType.ConstantGradient or VerticalType.ParabolicArc)))
        {
            return null;
        }

        VerticalSegment first = segments[0];
        VerticalSegment last = segments[^1];
        // The rebuild needs straight grades at both ends to place the end PVIs.
        if (first.Type != VerticalType.ConstantGradient || last.Type != VerticalType.ConstantGradient)
        {
            return null;
        }

        var pvis = new List<Pvi> { new(startStation + first.StartDistAlong, first.StartHeight, 0) };
        for (int i = 0; i < segments.Count; i++)
        {
            VerticalSegment s = segments[i];
            if (s.Type == VerticalType.ParabolicArc)
            {
                double l = s.HorizontalLength;
                // A parabola's PVI sits at its middle, where the incoming grade line would be
                // after l/2.
                pvis.Add(new Pvi(startStation + s.StartDistAlong + (l / 2), s.StartHeight + (s.StartGradient * l / 2), l));
            }
            else if (i > 0 && segments[i - 1].Type == VerticalType.ConstantGradient)
            {
                pvis.Add(new Pvi(startStation + s.StartDistAlong, s.StartHeight, 0));
            }
        }

        // The last PVI is the end of the last grade, extrapolated along its grade.
        pvis.Add(new Pvi(startStation + last.EndDistAlong, last.StartHeight + (last.StartGradient * last.HorizontalLength), 0));
        if (VerticalProfile.Problem(pvis) is not null)
        {
            return null;
        }

        // Check it rebuilds the same polygon
        VerticalProfile profile = VerticalProfile.Build(pvis);
        // Samples the start, middle and end of each segment. A missing sample, or an elevation off
        // by more than 1e-4, rejects the PVIs.
        var check = new PreparedVertical(segments);
        foreach (VerticalSegment s in segments)
        {
            foreach (double u in new[] { 0.0, 0.5, 1.0 })
            {
                double d = s.StartDistAlong + (u * s.HorizontalLength);
                if (check.At(d) is not { } want || Math.Abs(profile.ElevationAt(startStation + d) - want.Z) > 1e-4)
                {
                    return null;
                }
            }
        }

        return pvis;
    }
}
