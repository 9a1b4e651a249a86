/*
 * Converts an Alignment's horizontal, vertical and cant segments into lists of IfcCurveSegmentSpec
 * records, each placing part of a parent curve (line, circle, clothoid, polynomial, polynomial
 * spiral, cosine or sine) chosen by a start parameter and a length. Of builds the pieces of every
 * segment and samples each segment's start and end states. Finish then gives every piece a
 * transition code against the next segment and appends a zero-length closing line.
 * ParentCurvature, ParentAngle, ParentPoint and the Evaluate methods read specs back, and Check
 * samples them against the alignment's prepared geometry to report the largest deviation per
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Alignments;

public static class IfcCurves
{
    /// <summary>
    /// Layer names stored in every spec and in every CurveCheck row.
    /// </summary>
    private const string Horizontal = "horizontal";
    private const string Vertical = "vertical";
    private const string CantLayerName = "cant";
    /// <summary>
    /// Transition codes returned by Code, ordered from most to least continuous in reverse:
    /// discontinuous, position only, same tangent, same tangent and curvature.
    /// </summary>
    private const string Continuous = "CONTINUOUS";
    private const string SameGradient = "CONTSAMEGRADIENT";
    private const string SameCurvature = "CONTSAMEGRADIENTSAMECURVATURE";
    private const string Discontinuous = "DISCONTINUOUS";

    /// <summary>
    /// Zero counts as positive, so multiplying by Sign(0) keeps the magnitude instead of zeroing
    /// it.
    /// </summary>
    private static double Sign(double v) => v < 0 ? -1 : 1;

    /// <summary>Real C^h coefficient: L·|a|^(-1/(h+1))·sign(a), undefined for h == -1 and a == 0.</summary>
    private static double? TermH(double a, double L, int i) =>
        a == 0 ? null : L * Math.Pow(Math.Abs(a), -1d / (i + 1)) * Sign(a);

    /// <summary>Real Cant coefficient: L^((h+2)/(h+1))·|a|^(-1/(h+1))·sign(a), undefined for h == -1 and a == 0.</summary>
    private static double? TermC(double a, double L, int i) =>
        a == 0 ? null : Math.Pow(L, (i + 2d) / (i + 1)) * Math.Pow(Math.Abs(a), -1d / (i + 1)) * Sign(a);

    /// <summary>
    /// The parent uses the reciprocal, so 1/(scale/a) gives a/scale. Zero maps to null, which the
    /// parent evaluators treat as a missing term.
    /// </summary>
    private static double? TermOne(double a, double scale) => a == 0 ? null : scale / a;

    /// <summary>
    /// Unit vector at angle a, used as a placement reference direction.
    /// </summary>
    private static double[] Dir2(double a) => [Math.Cos(a), Math.Sin(a)];

    /// <summary>
    /// The centre is given in the parent's own frame; the default centre is the origin.
    /// </summary>
    private static IfcParentCurve Circle(double radius, Vec2 centre) =>
        new("circle", radius, centre, 0, null, null, null, null, null, 0);

    private static IfcParentCurve Clothoid(double a) => new("clothoid", 0, default, a, null, null, null, null, null, 0);

    /// <summary>
    /// Null terms are skipped when curvature or angle is summed.
    /// </summary>
    private static IfcParentCurve Spiral(params double?[] terms) =>
        new("spiral", 0, default, 0, null, null, terms, null, null, 0);

    /// <summary>
    /// With a spiral term from Hh(a, i), curvature gains a·(t/L)^i/L, because |TermH|^(i+1) is
    /// L^(i+1)/|a|. For example, L=100 and k0=0.002 give e=0.2 and Hh(e,0)=500, so curvature is
    /// 1/500=0.002. Every type except Line places its pieces at the segment start with its start
    /// tangent; the Helmert type adds a second piece.
    /// </summary>
    private static List<Piece> HorizontalPieces(HorizontalSegment seg, double dPsi)
    {
        var L = seg.Length;
        var k0 = Alignment.CurvatureOf(seg.StartRadius);
        var k1 = Alignment.CurvatureOf(seg.EndRadiusOf);
        // d is L times the curvature change. When it is zero the curvature is constant, and most
        // types fall back to Arc.
        var d = L * (k1 - k0);
        var loc = new[] { seg.Start.X, seg.Start.Y };
        var dir = Dir2(seg.StartDirection);

        List<Piece> Line() => [new(0, loc, dir, null, 0, L, IfcParentCurve.Line)];
        // A negative length for negative curvature makes EvaluateCurveSegment walk the circle
        // backwards, turning it clockwise.
        List<Piece> Arc(double k) => k != 0
            ? [new(0, loc, dir, null, 0, L * Sign(k), Circle(Math.Abs(1 / k), default))]
            : Line();
        // The start offset picks the point on the parent where its curvature already equals k0.
        List<Piece> One(IfcParentCurve parent, double start = 0) => [new(0, loc, dir, null, start, L, parent)];
        double? Hh(double v, int i) => TermH(v, L, i);

        // With Δ=k1−k0 and s=t/L, the term sets below give these curvatures. Bloss gives
        // k0+Δ(3s²−2s³). Cosine gives k0+Δ/2−(Δ/2)cos(πs). Sine gives k0+Δs−Δ/(2π)·sin(2πs). Each
        // one is k0 at s=0 and k1 at s=1.
        var e = L * k0;

        // For the clothoid, A·|A| is L²/d, so parent curvature is t·(k1−k0)/L, and the start
        // k0·A·|A| is where it equals k0. Example: L=100, k0=0.005 and k1=0.01 give d=0.5,
        // A≈141.42 and start 100. Curvature is 0.005 there and 0.01 at parameter 200.
        return seg.Type switch
        {
            HorizontalType.Line => Line(),
            HorizontalType.CircularArc => Arc(k0 != 0 ? k0 : k1),
            HorizontalType.Clothoid => d != 0
                ? One(Clothoid(L / Math.Sqrt(Math.Abs(d)) * Sign(d)), k0 * (L / Math.Sqrt(Math.Abs(d)) * Sign(d)) * Math.Abs(L / Math.Sqrt(Math.Abs(d))))
                : Arc(k0),
            HorizontalType.Cubic => k0 == k1 ? Arc(k0) : ((Func<List<Piece>>)(() =>
            {
                // The second derivative 6·c3·t equals k0 at the start offset k0·L/(k1−k0) and
                // equals k1 L further on.
                var c3 = (k1 - k0) / (6 * L);
                return One(new("polynomial", 0, default, 0, [0, 1], [0, 0, 0, c3], null, null, null, 0),
                    k0 * L / (k1 - k0));
            }))(),
            HorizontalType.HelmertCurve => d == 0 ? Arc(k0) : ((Func<List<Piece>>)(() =>
            {
                // The second half is a different parent, so it is placed at the true midpoint.
                // Both halves start at parameter L/2 in their own frame, which keeps parent
                // parameter equal to distance along the segment. Curvature is k0+2Δs² on the first
                // half and k0−Δ+4Δs−2Δs² on the second; both give k0+Δ/2 at s=½, and the second
                // gives k1 at s=1.
                var c = PreparedHorizontal.Prepare(seg, dPsi).At(L / 2);
                return
                [
                    new(0, loc, dir, null, 0, L / 2, Spiral(Hh(e, 0), null, Hh(2 * d, 2))),
                    new(1, [c.X, c.Y], Dir2(c.Direction), null, L / 2, L / 2,
                        Spiral(Hh(e - d, 0), Hh(4 * d, 1), Hh(-2 * d, 2))),
                ];
            }))(),
            HorizontalType.BlossCurve => d != 0
                ? One(Spiral(Hh(e, 0), null, Hh(3 * d, 2), Hh(-2 * d, 3)))
                : Arc(k0),
            HorizontalType.CosineCurve => d != 0
                ? One(new("cosine", 0, default, 0, null, null, null, TermOne(.5 * d + e, L), null, TermOne(-.5 * d, L)!.Value))
                : Arc(k0),
            HorizontalType.SineCurve => d != 0
                ? One(new("sine", 0, default, 0, null, null, null, TermOne(e, L), Hh(d, 1), TermOne(-d / (2 * Math.PI), L)!.Value))
                : Arc(k0),
            HorizontalType.VienneseBend => ((Func<List<Piece>>)(() =>
            {
                const double k = -420;
                // A missing gravity-centre height counts as zero, and dPsi is zero unless Of
                // looked it up, so t is often zero.
                double t = k * (seg.GravityCenterLineHeight.GetValueOrDefault() / L) * dPsi;

                // The Δ coefficients 35,−84,70,−20 on s⁴…s⁷ sum to 1, so curvature reaches k1. The
                // t part is t·s²(1−4s+5s²−2s³), which is zero at both ends. Zero entries become
                // null through Hh.
                return d == 0 && t == 0
                    ? Arc(k0)
                    : One(Spiral(new[] { e, 0, t, -4 * t, 5 * t + 35 * d, -2 * t - 84 * d, 70 * d, -20 * d }
                        .Select((v, i) => Hh(v, i)).ToArray()));
            }))(),
            _ => Line()
        };
    }

    /// <summary>
    /// Arc length of y = B·x + C·x² for x from 0 to L.
    /// </summary>
    private static double ParabolaLength(double B, double C, double L)
    {
        // Antiderivative of √(1+y′²): ∫√(1+b²)db is (b√(1+b²)+asinh b)/2, and b=B+2Cu divides by a
        // further 2C.
        static double F(double B, double C, double u)
        {
            var b = B + 2 * C * u;
            var s = Math.Sqrt(1 + b * b);

            return (b * s + Math.Asinh(b)) / (4 * C);
        }

        // C must be tested first, since F divides by 4C; a straight grade has length L·√(1+B²).
        return C == 0
            ? L * Math.Sqrt(1 + B * B)
            : F(B, C, L) - F(B, C, 0);
    }

    /// <summary>
    /// Vertical geometry is laid out in the (distance along, height) plane, with the placement at
    /// the segment's start point and start tangent.
    /// </summary>
    private static List<Piece> VerticalPieces(VerticalSegment seg)
    {
        var L = seg.HorizontalLength;
        var x0 = seg.StartDistAlong;
        var z0 = seg.StartHeight;
        var g0 = seg.StartGradient;
        var g1 = seg.EndGradient;
        var t1 = Math.Atan(g0);
        var t2 = Math.Atan(g1);
        var loc = new[] { x0, z0 };
        var dir = new[] { Math.Cos(t1), Math.Sin(t1) };

        // The horizontal extent L is converted to slope length along the line.
        List<Piece> Line() => [new(0, loc, dir, null, 0, L / Math.Cos(t1), IfcParentCurve.Line)];

        // For the parabola the gradient g0+2Cx reaches g1 at x=L, and the constant z0 cancels
        // because EvaluateCurveSegment subtracts the parent's start point. A circle turning from
        // t1 to t2 covers R·|sin t2−sin t1| horizontally, which gives R. The start parameter puts
        // the parent point at the origin with tangent t1. For example, t1=0 gives centre (0,R) and
        // start angle 3π/2. A falling arc (t1>t2) gets a negative length and runs clockwise.
        return seg.Type switch
        {
            VerticalType.ConstantGradient => Line(),
            VerticalType.ParabolicArc =>
            [
                new Piece(0, loc, dir, null, 0, ParabolaLength(g0, (g1 - g0) / (2 * L), L),
                    new("polynomial", 0, default, 0, [0, 1], [z0, g0, (g1 - g0) / (2 * L)], null, null, null, 0))
            ],
            VerticalType.CircularArc when t1 == t2 => Line(),
            VerticalType.CircularArc when t1 < t2 =>
                [new Piece(0, loc, dir, null, L / (Math.Sin(t2) - Math.Sin(t1)) * (t1 + 3 * Math.PI / 2), L / (Math.Sin(t2) - Math.Sin(t1)) * (t2 - t1), Circle(L / (Math.Sin(t2) - Math.Sin(t1)), new(-(L / (Math.Sin(t2) - Math.Sin(t1))) * Math.Sin(t1), L / (Math.Sin(t2) - Math.Sin(t1)) * Math.Cos(t1))))],
            VerticalType.CircularArc =>
                [new Piece(0, loc, dir, null, L / (Math.Sin(t1) - Math.Sin(t2)) * (t1 + Math.PI / 2), L / (Math.Sin(t1) - Math.Sin(t2)) * (t2 - t1), Circle(L / (Math.Sin(t1) - Math.Sin(t2)), new(L / (Math.Sin(t1) - Math.Sin(t2)) * Math.Sin(t1), -(L / (Math.Sin(t1) - Math.Sin(t2))) * Math.Cos(t1))))],
            VerticalType.Clothoid when PreparedVertical.ClothoidArc(seg) is (var c, var k0, var k1) =>
                k1 == k0
                    ? [new Piece(0, loc, dir, null, 0, c * Sign(k1), Circle(Math.Abs(1 / k1), default))]
                    : ((Func<List<Piece>>)(() =>
                    {
                        // Here a·|a| is c/(k1−k0), so parent curvature runs from k0 at start
                        // k0·a·|a| to k1 after length c. If ClothoidArc does not match the
                        // deconstruction pattern, the case falls through to Line.
                        var a = Math.Sqrt(c / Math.Abs(k1 - k0)) * Sign(k1 - k0);
                        return
                            [new Piece(0, loc, dir, null, k0 * a * Math.Abs(a), c, Clothoid(a))];
                    }))(),
            _ => Line()
        };
    }

    /// <summary>
    /// The axis is normalised (0, superelevation, b). Example: 0.15 and 1.5 give m≈1.5075. When
    /// both are zero, m is forced to 1, so the axis is all zeros rather than NaN.
    /// </summary>
    private static double[] CantAxis(double superelevation, double b)
    {
        var m = Math.Sqrt(superelevation * superelevation + b * b);
        if (m == 0) m = 1;

        return [0, superelevation / m, b / m];
    }

    /// <summary>
    /// The cant function is encoded as L²·(κ(start+u)−κ(start)), so a TermC term a adds a·(u/L)^i.
    /// Ds is the mean cant at the start and DD is its change over the segment.
    /// </summary>
    private static List<Piece> CantPieces(CantSegment seg, double b)
    {
        var L = seg.HorizontalLength;
        var d0 = seg.StartDistAlong;
        var sl = seg.StartCantLeft;
        var sr = seg.StartCantRight;
        var el = seg.EndLeft;
        var er = seg.EndRight;
        var Ds = (sl + sr) / 2;
        var DD = (el + er) / 2 - Ds;

        // Location x defaults to the segment start. The axis tilts by the right-minus-left cant at
        // that point.
        Piece At(double y, double slope, double superelevation, double start, double length, IfcParentCurve parent,
            int index = 0, double? x = null) =>
            new(index, [x ?? d0, y, 0], [Math.Cos(Math.Atan(slope)), Math.Sin(Math.Atan(slope)), 0],
                CantAxis(superelevation, b), start, length, parent);

        List<Piece> Flat() => [At(Ds, 0, sr - sl, 0, L, IfcParentCurve.Line)];

        List<Piece> One(IfcParentCurve parent, double slope = 0) => [At(Ds, slope, sr - sl, 0, L, parent)];

        // A segment whose left and right cant both stay fixed is flat even if its type says
        // otherwise. If only the mean is unchanged, it continues to the switch.
        if (seg.Type == CantType.ConstantCant || (DD == 0 && el - sl == 0 && er - sr == 0))
            return Flat();

        double? TC(double v, int i) => TermC(v, L, i);

        // For the linear transition, A·|A| is L³/DD, so the mean rises DD·u/L. Bloss gives
        // DD(3s²−2s³), cosine DD/2·(1−cos πs), sine DD·s−DD/(2π)·sin 2πs, and Viennese
        // DD(35s⁴−84s⁵+70s⁶−20s⁷); each equals DD at s=1.
        return seg.Type switch
        {
            CantType.LinearTransition =>
                TC(DD, 1) is { } s ? One(Clothoid(s), DD / L) : Flat(),
            CantType.HelmertCurve => ((Func<List<Piece>>)(() =>
            {
                var s1 = 2 * Ds;
                var s2 = 2 * (DD);
                // The second half is placed at d0+L/2 at mean height Ds+DD/2 with slope 2DD/L, and
                // its axis uses the evaluated midpoint superelevation.
                var c = Cant.EvaluateSegment(seg, L / 2, b);
                return
                [
                    At(Ds, 0, sr - sl, 0, L / 2, Spiral(TC(2 * s1, 0), null, TC(4 * s2, 2))),
                    At(Ds + (DD) / 2, 2 * (DD) / L, c.Superelevation, L / 2, L / 2,
                        Spiral(TC(-2 * s2 + 2 * s1, 0), TC(8 * s2, 1), TC(-4 * s2, 2)), 1, d0 + L / 2),
                ];
            }))(),
            CantType.BlossCurve => One(Spiral(TC(Ds, 0), null, TC(3 * DD, 2), TC(-2 * DD, 3))),
            CantType.CosineCurve => DD != 0
                ? One(new("cosine", 0, default, 0, null, null, null, TermOne(Ds + .5 * DD, L * L), null, TermOne(-.5 * DD, L * L)!.Value))
                : Flat(),
            CantType.SineCurve => DD != 0
                ? One(new("sine", 0, default, 0, null, null, null, TermOne(Ds, L * L), TC(DD, 1), TermOne(-DD / (2 * Math.PI), L * L)!.Value))
                : Flat(),
            CantType.VienneseBend =>
                One(Spiral(new[] { Ds, 0, 0, 0, 35 * DD, -84 * DD, 70 * DD, -20 * DD }
                    .Select((v, i) => TC(v, i)).ToArray())),
            _ => Flat()
        };
    }

    /// <summary>
    /// Compares the end state of one segment with the start state of the next. The two P arrays
    /// must have the same length.
    /// </summary>
    private static string Code(EndState a, EndState b)
    {
        var position = Math.Sqrt(a.P.Select((v, i) => (v - b.P[i]) * (v - b.P[i])).Sum());
        // A gap of more than 1e-5 in position ends the test immediately.
        if (position > 1e-5) return Discontinuous;

        // atan2 of sin and cos wraps the angle difference into [−π, π], so 2π apart counts as
        // equal.
        var direction = Math.Abs(Math.Atan2(Math.Sin(a.Dir - b.Dir), Math.Cos(a.Dir - b.Dir)));
        if (direction > 1e-7) return Continuous;

        // The curvature tolerance is relative once |K| exceeds 1. Example: 0.001 versus
        // 0.0010000001 differ by 1e-10, which is same curvature.
        return Math.Abs(a.K - b.K) <= 1e-7 * Math.Max(1, Math.Abs(a.K)) ? SameCurvature : SameGradient;
    }

    /// <summary>
    /// Forward holds the state at the segment start and Backward the state at its end.
    /// </summary>
    private static (EndState Forward, EndState Backward) HorizontalEnds(HorizontalSegment seg, double dPsi)
    {
        var prepared = PreparedHorizontal.Prepare(seg, dPsi);
        var start = prepared.At(0);
        var end = prepared.At(seg.Length);

        return (new EndState([start.X, start.Y], start.Direction, start.Curvature),
            new EndState([end.X, end.Y], end.Direction, end.Curvature));
    }

    private static (EndState Forward, EndState Backward) VerticalEnds(VerticalSegment seg)
    {
        var prepared = PreparedVertical.Prepare(seg);
        var start = prepared.At(0);
        var end = prepared.At(seg.HorizontalLength);

        // Direction is the slope angle atan(gradient), matching the tangent used by
        // VerticalPieces.
        return (new EndState([seg.StartDistAlong, start.Z], Math.Atan(start.Gradient), start.Curvature),
            new EndState([seg.EndDistAlong, end.Z], Math.Atan(end.Gradient), end.Curvature));
    }

    /// <summary>
    /// Cant ends carry zero curvature, so the codes between cant segments compare only mean-cant
    /// position and slope.
    /// </summary>
    private static (EndState Forward, EndState Backward) CantEnds(CantSegment seg, double b)
    {
        var L = seg.HorizontalLength;
        // The difference step is at most 1 mm and at most a tenth of the segment.
        var h = Math.Min(.001, L / 10);

        double Mean(double distance)
        {
            var p = Cant.EvaluateSegment(seg, Math.Clamp(distance, 0, L), b);
            return (p.CantLeft + p.CantRight) / 2;
        }

        double Slope(double distance)
        {
            var slope = (Mean(distance + h / 2) - Mean(distance - h / 2)) / h;

            return slope;
        }

        // The local functions read h when called, so this reset still reaches them. A zero-length
        // segment would otherwise divide by zero.
        if (h == 0) h = .001;

        // Slopes are sampled half a step inside each end so the difference window stays within [0,
        // L].
        return (new EndState([seg.StartDistAlong, Mean(0)], Math.Atan(Slope(h / 2)), 0),
            new EndState([seg.EndDistAlong, Mean(L)], Math.Atan(Slope(L - h / 2)), 0));
    }

    /// <summary>
    /// Source segments and pieces are walked in order. Only the last piece of a segment is coded
    /// against the next segment's start; inner pieces are joined with the same-curvature code.
    /// </summary>
    private static List<IfcCurveSegmentSpec> Finish(string layer, List<List<Piece>> pieces,
        List<(EndState Forward, EndState Backward)> ends, Piece zero)
    {
        var curves = new List<IfcCurveSegmentSpec>();
        for (var s = 0; s < pieces.Count; s++)
        for (var i = 0; i < pieces[s].Count; i++)
        {
            var p = pieces[s][i];
            EndState? next = i + 1 < pieces[s].Count
                ? null
                : s + 1 < ends.Count ? ends[s + 1].Forward : new(zero.Location.Take(ends[s].Backward.P.Length).ToArray(), ends[s].Backward.Dir, 0);
            var code = next.HasValue ? Code(ends[s].Backward, next.Value) : SameCurvature;
            curves.Add(new(layer, s, p.Index, code, p.Location, p.RefDirection, p.Axis, p.Start, p.Length, p.Parent));
        }

        // The closing zero-length line uses source −1, which Check recognises.
        curves.Add(new(layer, -1, 0, Discontinuous, zero.Location, zero.RefDirection, zero.Axis, 0, 0, IfcParentCurve.Line));

        return curves;
    }

    /// <summary>
    /// The horizontal layer is always produced, even with no segments.
    /// </summary>
    public static IfcAlignmentCurves Of(Alignment a)
    {
        var horizontal = new List<List<Piece>>();
        var ends = new List<(EndState Forward, EndState Backward)>();
        double offset = 0;
        foreach (var seg in a.Horizontal)
        {
            // Only Viennese bends need the cant angle change, looked up at the segment's start
            // distance along the horizontal.
            var dPsi = seg.Type == HorizontalType.VienneseBend ? Cant.AngleChangeAt(a.Cant, offset) : 0;
            horizontal.Add(HorizontalPieces(seg, dPsi));
            ends.Add(HorizontalEnds(seg, dPsi));
            offset += seg.Length;
        }

        // With no horizontal segments, the closing line sits at the origin with direction 0.
        var endPoint = ends.Count > 0 ? ends[^1].Backward : new EndState(new double[2], 0, 0);
        var h = Finish(Horizontal, horizontal, ends,
            new(0, endPoint.P, Dir2(endPoint.Dir), null, 0, 0, IfcParentCurve.Line));

        List<IfcCurveSegmentSpec>? v = null;
        if (a.Vertical is { Count: > 0 } vertical)
        {
            var vEnds = vertical.Select(VerticalEnds).ToList();
            var vEnd = vEnds[^1].Backward;
            v = Finish(Vertical, vertical.Select(VerticalPieces).ToList(), vEnds,
                new(0, vEnd.P, Dir2(vEnd.Dir), null, 0, 0, IfcParentCurve.Line));
        }

        List<IfcCurveSegmentSpec>? c = null;
        // Cant is exported only when there is also a vertical layer.
        if (a.Cant is { Segments.Count: > 0 } cant && v != null)
        {
            var b = cant.RailHeadDistance;
            var cEnds = cant.Segments.Select(segment => CantEnds(segment, b)).ToList();
            var end = cEnds[^1].Backward;
            // The closing cant line is level and tilted by the last segment's end cant difference.
            c = Finish(CantLayerName, cant.Segments.Select(segment => CantPieces(segment, b)).ToList(), cEnds,
                new(0, [end.P[0], end.P[1], 0], [1, 0, 0],
                    CantAxis(cant.Segments[^1].EndRight - cant.Segments[^1].EndLeft, b),
                    0, 0, IfcParentCurve.Line));
        }

        return new(h, v, c);
    }

    /// <summary>
    /// Index is the piece's position within its source segment. Axis is null except for cant.
    /// </summary>
    private sealed record Piece(int Index, double[] Location, double[] RefDirection, double[] Axis,
        double Start, double Length, IfcParentCurve Parent);

    /// <summary>
    /// P is the 2D point; Dir is the tangent or slope angle; K is the curvature.
    /// </summary>
    private readonly record struct EndState(double[] P, double Dir, double K);

    public readonly record struct CurvePoint(double X, double Y, double Direction);

    /// <summary>
    /// Evaluates curvature κ for a parent curve at arc-length t.
    /// </summary>
    public static double ParentCurvature(IfcParentCurve c, double t, double period)
    {
        // Null spiral, constant or linear terms add nothing. Period is the segment length passed
        // by the callers.
        return c.Kind switch
        {
            "circle" => 1 / c.Radius,
            "clothoid" => t / (c.A * Math.Abs(c.A)),
            "spiral" => c.Terms!.Select((A, i) => A is double v
                ? Sign(v) * Math.Pow(t, i) / Math.Pow(Math.Abs(v), i + 1)
                : 0).Sum(),
            "cosine" => (c.Constant is double b ? 1 / b : 0) + Math.Cos(Math.PI * t / period) / c.Trig,
            "sine" => (c.Constant is double d ? 1 / d : 0) + (c.Linear is double e ? t / (e * Math.Abs(e)) : 0)
                + Math.Sin(2 * Math.PI * t / period) / c.Trig,
            _ => 0
        };
    }

    /// <summary>Tangent angle of a parent curve at arc-length t (integrated from t = 0).</summary>
    private static double ParentAngle(IfcParentCurve c, double t, double period)
    {
        // Each form integrates its curvature from t=0. The circle adds π/2 because its points are
        // taken about the centre, so the tangent is perpendicular to the radius. The polynomial
        // takes the angle of its derivative.
        return c.Kind switch
        {
            "line" => 0,
            "circle" => t / c.Radius + Math.PI / 2,
            "polynomial" => Math.Atan2(
                c.Y.Select((v, i) => i == 0 ? 0 : i * v * Math.Pow(t, i - 1)).Sum(),
                c.X.Select((v, i) => i == 0 ? 0 : i * v * Math.Pow(t, i - 1)).Sum()),
            "clothoid" => t * t / (2 * c.A * Math.Abs(c.A)),
            "spiral" => c.Terms!.Select((A, i) => A is double v
                ? Sign(v) * Math.Pow(t, i + 1) / ((i + 1) * Math.Pow(Math.Abs(v), i + 1))
                : 0).Sum(),
            "cosine" => (c.Constant is double b ? t / b : 0)
                + period / (Math.PI * c.Trig) * Math.Sin(Math.PI * t / period),
            "sine" => (c.Constant is double d ? t / d : 0)
                + (c.Linear is double e ? t * t / (2 * e * Math.Abs(e)) : 0)
                + period / (2 * Math.PI * c.Trig) * (1 - Math.Cos(2 * Math.PI * t / period)),
            _ => 0
        };
    }

    /// <summary>
    /// Location of a parent curve at arc-length t measured from the curve's own reference point.
    /// Line, circle and polynomial forms are closed-form; the others are integrated numerically
    /// from the tangent angle.
    /// </summary>
    private static Vec2 ParentPoint(IfcParentCurve c, double t, double period)
    {
        // Only the numerically integrated kinds use F.
        double F(double u) => ParentAngle(c, u, period);

        switch (c.Kind)
        {
            case "line": return new(t, 0);
            case "circle": return new(c.Centre.X + c.Radius * Math.Cos(t / c.Radius), c.Centre.Y + c.Radius * Math.Sin(t / c.Radius));
            case "polynomial":
                return new(c.X.Select((v, i) => v * Math.Pow(t, i)).Sum(),
                    c.Y.Select((v, i) => v * Math.Pow(t, i)).Sum());
        }

        // A negative parameter, used by backward segments, integrates from t up to 0 and negates
        // the result.
        return t >= 0
            ? Quadrature.IntegrateHeading(F, 0, t)
            : -Quadrature.IntegrateHeading(F, t, 0);
    }

    /// <summary>Evaluates a placed curve segment at arc parameter u.</summary>
    public static CurvePoint EvaluateCurveSegment(IfcCurveSegmentSpec spec, double u)
    {
        // A negative Length means the parent is traversed backwards from Start, with the tangent
        // turned by π.
        var length = Math.Abs(spec.Length);
        var sign = spec.Length < 0 ? -1 : 1;
        var start = spec.Start;
        var parentU = start + sign * u;

        var localRef = ParentPoint(spec.Parent, start, length);
        var localU = ParentPoint(spec.Parent, parentU, length);
        // The parent's tangent at Start, including the reversal, is what must align with
        // RefDirection.
        var parentRef = ParentAngle(spec.Parent, start, length) + (sign < 0 ? Math.PI : 0);
        // The rotation that turns the parent's start tangent onto the spec's reference direction.
        var placementAngle = Math.Atan2(spec.RefDirection[1], spec.RefDirection[0]) - parentRef;
        var dx = localU.X - localRef.X;
        var dy = localU.Y - localRef.Y;
        var cos = Math.Cos(placementAngle);
        var sin = Math.Sin(placementAngle);

        // The point is the rotated offset from the parent's start point, added to Location; the
        // direction is rotated the same way.
        return new(spec.Location[0] + dx * cos - dy * sin,
            spec.Location[1] + dx * sin + dy * cos,
            ParentAngle(spec.Parent, parentU, length) + (sign < 0 ? Math.PI : 0) + placementAngle);
    }

    public static double EvaluateCantFunction(IfcCurveSegmentSpec spec, double u)
    {
        var length = Math.Abs(spec.Length);
        // A line stores the cant slope as its reference direction, so the cant grows linearly with
        // u.
        if (spec.Parent.Kind == "line")
            return spec.Location[1] + u * Math.Tan(Math.Atan2(spec.RefDirection[1], spec.RefDirection[0]));
        // Other parents encode cant as the scaled curvature difference, which matches the TermC
        // and TermOne scaling in CantPieces.
        return spec.Location[1] + length * length *
            (ParentCurvature(spec.Parent, spec.Start + u, length)
             - ParentCurvature(spec.Parent, spec.Start, length));
    }

    public static (double Z, double Gradient) EvaluateGradientAt(IfcCurveSegmentSpec spec, double distanceAlong)
    {
        // Bisection on the parameter assumes the evaluated X rises with u. A distance outside the
        // segment converges to the nearer end.
        var low = 0d;
        var high = Math.Abs(spec.Length);
        for (var i = 0; i < 200; i++)
        {
            var middle = (low + high) / 2;
            if (EvaluateCurveSegment(spec, middle).X < distanceAlong) low = middle; else high = middle;
            if (high - low < 1e-13) break;
        }

        var p = EvaluateCurveSegment(spec, (low + high) / 2);
        // Y of the vertical layer is height, and the tangent of the direction is the gradient.
        return (p.Y, Math.Tan(p.Direction));
    }

    /// <summary>Deviation statistics of serialized parent curves from our own sampled geometry.</summary>
    public static List<CurveCheck> Check(Alignment a, IfcAlignmentCurves curves, int perSegment = 100)
    {
        // Result rows are added in order: horizontal, then vertical and cant only when those
        // branches run.
        var prepared = a.Prepared();
        var result = new List<CurveCheck>();
        var record = Stats(Horizontal);
        var offsets = new Dictionary<int, double>();

        foreach (var curve in curves.Horizontal)
        {
            // The closing line is checked once, against the end of the prepared horizontal.
            if (curve.Source < 0)
            {
                var end = prepared.Horizontal.At(prepared.Length);
                record(Math.Sqrt(Math.Pow(curve.Location[0] - end.X, 2) + Math.Pow(curve.Location[1] - end.Y, 2)), -1, prepared.Length);
                continue;
            }

            // Pieces sharing a source accumulate offsets, so a second Helmert half is compared
            // from L/2 onward.
            var offset = offsets.GetValueOrDefault(curve.Source);
            offsets[curve.Source] = offset + Math.Abs(curve.Length);
            // A zero-length piece is sampled once at its start.
            var n = Math.Abs(curve.Length) > 0 ? perSegment : 1;
            for (var i = 0; i <= n; i++)
            {
                var t = Math.Abs(curve.Length) * i / n;
                var p = EvaluateCurveSegment(curve, t);
                var q = prepared.Horizontal.Segments[curve.Source].At(offset + t);
                record(Math.Sqrt(Math.Pow(p.X - q.X, 2) + Math.Pow(p.Y - q.Y, 2)),
                    curve.Source, prepared.Horizontal.Starts[curve.Source] + offset + t);
            }
        }

        if (curves.Vertical is not null
            && a.Vertical is { Count: > 0 } vertical
            && prepared.Vertical is not null)
        {
            var recordVertical = Stats(Vertical);
            foreach (var curve in curves.Vertical)
            {
                if (curve.Source < 0) continue;
                var segment = vertical[curve.Source];
                // Each vertical piece is sampled over its whole source segment, because
                // VerticalPieces emits one piece per segment.
                for (var i = 0; i <= perSegment; i++)
                {
                    var distance = segment.StartDistAlong + segment.HorizontalLength * i / perSegment;
                    var expected = prepared.Vertical.Segments[curve.Source].At(distance - segment.StartDistAlong);
                    recordVertical(Math.Abs(EvaluateGradientAt(curve, distance).Z - expected.Z),
                        curve.Source, distance);
                }
            }
        }

        if (curves.Cant is not null
            && a.Cant is { Segments.Count: > 0 } cant)
        {
            var recordCant = Stats(CantLayerName);
            foreach (var curve in curves.Cant)
            {
                if (curve.Source < 0) continue;
                var length = Math.Abs(curve.Length);
                for (var i = 0; i <= perSegment; i++)
                {
                    var u = length * i / perSegment;
                    var distance = curve.Location[0] + u;
                    // Distances where the cant model returns nothing are skipped.
                    if (Cant.Evaluate(cant, distance) is not { } expected) continue;
                    // The encoded function is compared with the mean of left and right cant.
                    recordCant(Math.Abs(EvaluateCantFunction(curve, u) - (expected.CantLeft + expected.CantRight) / 2),
                        curve.Source, distance);
                }
            }
        }

        return result;

        // Each call adds a zero row for the layer and returns a recorder that rewrites that row,
        // so the row exists even if nothing is sampled.
        Action<double, int, double> Stats(string layer)
        {
            var count = 0;
            var segment = -1;
            var max = 0d;
            var atDistance = 0d;
            result.Add(new(layer, 0, 0, -1, 0));
            var index = result.Count - 1;

            return (dev, seg, d) =>
            {
                count++;
                // A non-finite deviation always replaces the maximum with +∞, and no finite value
                // can then exceed it.
                if (dev > max || !double.IsFinite(dev))
                {
                    max = double.IsFinite(dev) ? dev : double.PositiveInfinity;
                    segment = seg;
                    atDistance = d;
                }

                result[index] = new(layer, count, max, segment, atDistance);
            };
        }
    }

    /// <summary>
    /// Segment is −1 until a deviation is recorded, and for the closing horizontal line.
    /// </summary>
    public sealed record CurveCheck(
        string Layer, int Points, double Max, int Segment, double DistanceAlong);
}
