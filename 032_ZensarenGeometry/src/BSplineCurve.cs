using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Zensaren.Geometry;

/// <summary>
/// A B-spline curve: degree, knots and control points. With weights, a control
/// point carries a weight above 0 and the curve is rational.
/// </summary>
public sealed class BSplineCurve
{
    public int Degree { get; }
    public double[] Knots { get; }
    public Vec3[] Points { get; }
    public double[]? Weights { get; }
    public bool Rational => Weights != null;
    public double Weight(int i) => Weights?[i] ?? 1.0;
    private int N => Points.Length - 1;

    /// <param name="knots">
    /// The knots, in order and as they are - `Degree + Points.Count + 1` of
    /// them. A knot may repeat, which lowers the continuity of the curve there.
    /// </param>
    public BSplineCurve(int degree, IReadOnlyList<double> knots, IReadOnlyList<Vec3> points, IReadOnlyList<double>? weights = null)
    {
        if (degree < 1) throw new ArgumentException("A B-spline curve has a degree of 1 or more.");
        if (points.Count < degree + 1) throw new ArgumentException($"A curve of degree {degree} needs {degree + 1} control points at least.");
        if (knots.Count != points.Count + degree + 1)
            throw new ArgumentException($"{points.Count} control points of degree {degree} need {points.Count + degree + 1} knots, not {knots.Count}.");
        for (int i = 1; i < knots.Count; i++)
            if (knots[i] < knots[i - 1]) throw new ArgumentException("The knots must not decrease.");
        if (weights != null && (weights.Count != points.Count || weights.Any(w => !(w > 0))))
            throw new ArgumentException("Each control point needs a weight above 0.");
        Degree = degree;
        Knots = knots.ToArray();
        Points = points.ToArray();
        // A curve of unit weights is non-rational - some don't bother to tell.
        Weights = weights == null || !weights.Any(w => Math.Abs(w - 1) > 1e-15)
            ? null
            : weights.ToArray();
    }

    /// <summary>The parameter of the first control point.</summary>
    public double Start => Knots[Degree];
    /// <summary>The parameter of the last control point.</summary>
    public double End => Knots[N + 1];

    private Vec4[] Homogeneous() => Points.Select((p, i) => Vec4.Of(p, Weight(i))).ToArray();

    /// <summary>The curve built back from its weighted control points.</summary>
    private static BSplineCurve FromHomogeneous(int p, IReadOnlyList<double> U, IReadOnlyList<Vec4> pw)
        => new BSplineCurve(p, U, new Vec3[0].Concat(pw.Select(q => q.Point)).ToList(), new double[0].Concat(pw.Select(q => q.W)).ToList());

    /// <summary>The point at a parameter.</summary>
    public Vec3 At(double u)
    {
        int p = Degree;
        int span = BSpline.FindSpan(N, p, u, Knots);
        double[] N_ = BSpline.BasisFuns(span, u, p, Knots);
        Vec4 s = Vec4.Zero;
        for (int i = 0; i <= p; i++) s += Vec4.Of(Points[span - p + i], Weight(span - p + i)) * N_[i];
        return s.Point;
    }

    /// <summary>The derivatives up to the order <paramref name="d"/>, 0 included.</summary>
    public Vec3[] Derivatives(double u, int d)
    {
        int p = Degree;
        int span = BSpline.FindSpan(N, p, u, Knots);
        double[,] ders = BSpline.DersBasisFuns(span, u, p, d, Knots);
        // The derivatives are the point of this call, not the weighted ones.
        var a = new Vec4[d + 1];
        // Derivatives above the degree vanish. Those entries keep Vec4.Zero, so asking for d > p
        // yields zero vectors for the higher orders of a non-rational curve.
        for (int k = 0; k <= Math.Min(d, p); k++)
        {
            Vec4 v = Vec4.Zero;
            for (int j = 0; j <= p; j++) v += Vec4.Of(Points[span - p + j], Weight(span - p + j)) * ders[k, j];
            a[k] = v;
        }
        double[,] binom = BSpline.Binomials(d);
        var c = new Vec3[d + 1];
        for (int k = 0; k <= d; k++)
        {
            Vec3 v = a[k].Xyz;
            // This is the quotient rule for C = A / w, where A is the weighted point: C(k) = (A(k)
            // - sum over i of binom(k, i) * w(i) * C(k - i)) / w. The terms for i = 0 are left
            // out, so the lower orders must already be in c.
            for (int i = 1; i <= k; i++) v -= c[k - i] * (binom[k, i] * a[i].W);
            c[k] = v * (1d / a[0].W);
        }
        return c;
    }

    /// <summary>The unit tangent at a parameter.</summary>
    public Vec3 Tangent(double u) => Derivatives(u, 1)[1].Normalized();

    // Insert a knot
    // -------------
    // The same curve with more control points and a knot more: it does not change
    // where the curve lies.
    //
    // It is how curves are brought to a common degree and number of control points,
    // and knots to the knots of other curves. The boundary knots are never added -
    // they define the domain.
    /// <returns>The curve with the knot <paramref name="u"/> inserted.</returns>
    public BSplineCurve InsertKnot(double u, int times = 1)
    {
        int p = Degree, n = N;
        var U = Knots;
        int s = BSpline.Multiplicity(U, u, 1e-12);
        // A knot can be inserted only until it reaches multiplicity p. If the knot is already
        // there p times, r is 0 and the curve comes back unchanged.
        int r = Math.Min(times, p - s);
        if (r <= 0 || u < Start - 1e-15 || u > End + 1e-15) return this;          // nothing to insert, or past the curve

        int k = BSpline.FindSpan(n, p, u, U);
        int m = n + p + 1;
        var Ubar = new double[m + r + 1];
        for (int i = 0; i <= k; i++) Ubar[i] = U[i];
        for (int i = 1; i <= r; i++) Ubar[k + i] = u;
        for (int i = k + 1; i <= m; i++) Ubar[i + r] = U[i];

        // The control points involved, weighted so the arithmetic below is
        // rational or plain as the curve is.
        var Pw = Homogeneous();
        var Qw = new Vec4[n + r + 1];
        // The control points outside the affected range, below k - p and from k - s on, are copied
        // unchanged and shifted by r past the insertion.
        for (int i = 0; i <= k - p; i++) Qw[i] = Pw[i];
        for (int i = k - s; i <= n; i++) Qw[i + r] = Pw[i];

        var R = new Vec4[p - s + 1];
        for (int i = 0; i <= p - s; i++) R[i] = Pw[k - p + i];

        int l = 0;
        for (int j = 1; j <= r; j++)
        {
            l = k - p + j;
            for (int i = 0; i <= p - j - s; i++)
            {
                // The denominator is zero only for an empty span. FindSpan places u in a span of
                // positive length, so for a valid insertion the knot run here has positive width.
                double alpha = (u - U[l + i]) / (U[i + k + 1] - U[l + i]);
                R[i] = R[i + 1] * alpha + R[i] * (1 - alpha);
            }
            Qw[l] = R[0];
            Qw[k + r - j - s] = R[p - j - s];
        }
        // These are the points between the two ends of the triangle, still held in R after the
        // last pass.
        for (int i = l + 1; i < k - s; i++) Qw[i] = R[i - l];

        return FromHomogeneous(p, Ubar, Qw);
    }

    /// <summary>
    /// The curve with these knots inserted, one at a time.
    /// </summary>
    public BSplineCurve Refine(IEnumerable<double> knots)
    {
        var c = this;
        foreach (double k in knots) c = c.InsertKnot(k);
        return c;
    }

    // Split
    // -----
    // The curve at a parameter, as the two curves either side of it. The knot
    // is inserted up to `Degree` times, so the control point there is on the
    // curve and each side keeps its own control points.

    /// <returns>The two curves, in order.</returns>
    public (BSplineCurve Start, BSplineCurve End) Split(double u)
    {
        int p = Degree;
        var c = InsertKnot(u, p);
        var U = c.Knots;
        // The run of `p` knots at `u`, end to end: a knot exactly there is
        // `u` itself up to floating rounding.
        int end = Array.FindIndex(U, k => Math.Abs(k - u) <= 1e-12) + p - 1;
        while (end + 1 < U.Length && Math.Abs(U[end + 1] - u) <= 1e-12) end++;
        // The control point at `keep` ends both halves and lies on the curve at u, so it appears
        // in each half.
        int keep = end - p;

        return (
            new BSplineCurve(p,
                U.Take(keep + 1).Concat(Enumerable.Repeat(u, p + 1)).ToArray(),
                c.Points.Take(keep + 1).ToArray(),
                Enumerable.Range(0, keep + 1).Select(c.Weight).ToArray()),
            new BSplineCurve(p,
                Enumerable.Repeat(u, p + 1).Concat(U.Skip(end + 1)).ToArray(),
                c.Points.Skip(keep).ToArray(),
                Enumerable.Range(keep, c.Points.Length - keep).Select(c.Weight).ToArray()));
    }

    /// <summary>The same curve travelled backwards, from the last point to the first.</summary>
    public BSplineCurve Reversed()
    {
        double a = Start, b = End;
        return new BSplineCurve(Degree,
            Knots.Reverse().Select(k => a + b - k).ToArray(),
            new List<Vec3>(Points.Reverse()),
            Weights?.Reverse().ToArray());
    }

    /// <summary>The same curve over another interval. The weights are untouched.</summary>
    public BSplineCurve Reparametrised(double start, double end)
    {
        // An End equal to Start makes s infinite or NaN. The caller must pass a curve with a
        // domain of positive width.
        double s = (end - start) / (End - Start);
        return new BSplineCurve(Degree,
            Knots.Select(k => start + (k - Start) * s).ToList(),
            Points, Weights);
    }

    /// <summary>The curve with every control point taken through a map - a transform moves them and leaves the parameter alone.</summary>
    public BSplineCurve Transformed(Func<Vec3, Vec3> map)
        => new BSplineCurve(Degree, Knots,
            Points.Select(map).ToList(), Weights);

    // Degree elevation
    // ----------------
    // The same curve with every piece raised `t` degrees: each knot gains `t`
    // in multiplicity, and the shape does not change. Curves are brought to
    // one degree by this before they are joined. The control points are found
    // by interpolating the curve at the averaged knots of the new knot vector,
    // a square system `Lu` solves.

    /// <returns>The curve of degree <c>Degree + t</c>.</returns>
    public BSplineCurve ElevateDegree(int t = 1)
    {
        if (t <= 0) return this;
        int p = Degree, h = p + t;
        var U = Knots;
        var (ub, mult) = BSpline.Distinct(U, 1e-12);
        var newU = BSpline.FromDistinct(ub, mult.Select(m => m + t).ToList());
        int n = newU.Length - h - 1;                 // the control points of the result

        var abscissas = new double[n];
        // The Greville abscissas, each the mean of h consecutive interior knots, serve as the
        // collocation points. With these, the square collocation system is solvable in the usual
        // case.
        for (int i = 0; i < n; i++) { double a = 0; for (int k = 1; k <= h; k++) a += newU[i + k]; abscissas[i] = a / h; }

        var lu = new BSpline.Lu(BSpline.Collocation(abscissas, h, newU, n));
        if (lu.Singular) throw new InvalidOperationException("The degree could not be raised: the collocation is singular.");
        // The interpolation is done on homogeneous values, so a rational curve keeps its weights
        // through elevation.
        var values = abscissas.Select(HomogeneousAt).ToArray();
        return FromHomogeneous(h, newU, lu.Solve(values));
    }

    /// <summary>The point and the weight at a parameter, as they stand.</summary>
    internal Vec4 HomogeneousAt(double u)
    {
        int p = Degree;
        int span = BSpline.FindSpan(N, p, u, Knots);
        double[] N_ = BSpline.BasisFuns(span, u, p, Knots);
        Vec4 s = Vec4.Zero;
        for (int i = 0; i <= p; i++) s += Vec4.Of(Points[span - p + i], Weight(span - p + i)) * N_[i];
        return s;
    }

    // Sampling
    // --------
    // Parametric steps are not lengths, so each knot span is cut into as many
    // equal steps as its bending asks for, from the second derivative and the
    // curvature found over the span.
    /// <returns>The parameters, in increasing order, from Start to End.</returns>
    public List<double> Samples()
    {
        var current = BSpline.Distinct(Knots, 1e-12).Item1.Where(k => k >= Start - 1e-15 && k <= End + 1e-15).ToList();
        var parameters = new List<double> { current[0] };
        for (int i = 0; i + 1 < current.Count; i++)
        {
            double a = current[i], b = current[i + 1];
            if (b - a <= 1e-15) continue;
            // The extremes of |d2 C| and of |d2 C x d C| / |d C|^2 over the
            // piece, at seven parameters nudged in from the knots so a
            // degenerate end cannot blow up.
            const int nPoints = 6;
            double maxK = 0, maxKt = 0;
            for (int s = 0; s <= nPoints; s++)
            {
                // The seven samples run over [2%, 98%] of the span, so none falls on a knot where
                // a derivative may jump.
                double u = a + (b - a) * (0.02 + 0.96 * s / (double)nPoints);
                var dr = Derivatives(u, 2);
                maxK = Math.Max(maxK, dr[2].Length);
                double d2 = Vec3.Dot(dr[1], dr[1]);
                // The term is skipped where the first derivative is nearly zero, because the
                // quotient there would blow up.
                if (d2 > 1e-24) maxKt = Math.Max(maxKt, Vec3.Cross(dr[1], dr[2]).Length / d2);
            }
            int n = BSpline.Pieces(b - a, maxK, maxKt);
            for (int j = 1; j <= n; j++) parameters.Add(a + (b - a) * j / n);
        }
        return parameters;
    }

    /// <summary>The curve at its <see cref="Samples"/>.</summary>
    public List<Vec3> Polyline() => Samples().Select(At).ToList();

    /// <summary>A line from one point to another, as a B-spline of degree 1.</summary>
    public static BSplineCurve Line(Vec3 a, Vec3 b)
        => new BSplineCurve(1, new double[] { 0, 0, 1, 1 }, new[] { a, b });

    // A circular arc is a rational quadratic B-spline: each piece sweeps no
    // more than 90 degrees.
    /// <summary>An arc's centre, its X and Y axes, its radius, where it starts and how far it sweeps.</summary>
    public static BSplineCurve Arc(Vec3 centre, Vec3 x, Vec3 y, double radius, double start, double sweep)
    {
        Vec3 P(double a, double r) => centre + x * (r * Math.Cos(a)) + y * (r * Math.Sin(a));
        // The 1e-9 keeps a sweep of exactly 90 or 180 degrees from gaining an extra piece through
        // rounding. The Math.Max keeps a zero sweep at one piece.
        int arcs = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
        // A middle control point has weight cos(step/2) and sits at radius / w. For a 90-degree
        // piece, w = cos 45° ≈ 0.7071.
        double step = sweep / arcs, w = Math.Cos(step / 2);
        var points = new List<Vec3> { P(start, radius) };
        var weights = new List<double> { 1 };
        for (int i = 0; i < arcs; i++)
        {
            double a0 = start + step * i;
            points.Add(P(a0 + step / 2, radius / w)); weights.Add(w);
            points.Add(P(a0 + step, radius)); weights.Add(1);
        }
        // A knot repeated, count = degree, joins two arcs into one curve,
        // C0 in the parameter.
        var knots = new List<double>();
        for (int i = 1; i < arcs; i++)
        {
            knots.Add((double)i / arcs);
            knots.Add((double)i / arcs);
        }
        return new BSplineCurve(2, BSpline.Clamped(2, knots, 0, 1), points, weights);
    }

    // Interpolation
    // -------------
    // One curve through the points, at the given parameters or, without
    // them, at parameters from the chords.

    /// <summary>A curve of the given degree through the points.</summary>
    public static BSplineCurve Interpolate(IReadOnlyList<Vec3> points, int degree, IReadOnlyList<double>? parameters = null)
    {
        if (points.Count < 2) throw new ArgumentException("An interpolation needs two points at least.");
        // The degree is at most one less than the number of points.
        int p = Math.Min(degree, points.Count - 1);
        var u = parameters ?? BSpline.ChordLength(points);
        var knots = BSpline.Averaged(u, p);
        var lu = new BSpline.Lu(BSpline.Collocation(u, p, knots, points.Count));
        if (lu.Singular) throw new InvalidOperationException("The points could not be interpolated.");
        var values = points.Select(q => Vec4.Of(q, 1)).ToList();
        var control = lu.Solve(values);   // interpolating unit weights gives unit control weights
        return new BSplineCurve(p, knots, control.Select(c => c.Xyz).ToList());   // and the curve comes back non-rational
    }

    // Join
    // ----
    // Curves laid end to end over one knot vector: each is brought to the
    // highest degree by elevating and given a parameter interval proportional
    // to its length; the first control point of each but the first is dropped.
    // The join is a knot repeated the degree count: C⁰ between the pieces.

    /// <summary>The curves at one degree, one after another - the result starts where the first did.</summary>
    public static BSplineCurve Join(IReadOnlyList<BSplineCurve> pieces)
    {
        if (pieces.Count == 0) throw new ArgumentException("Nothing to join.");
        int p = pieces.Max(c => c.Degree);
        var cs = pieces.Select(c => c.ElevateDegree(p - c.Degree)).ToList();

        // The length of the polyline stands for the arc length.
        var len = cs.Select(c => { var s = c.Polyline(); double n = 0; for (int i = 0; i + 1 < s.Count; i++) n += (s[i + 1] - s[i]).Length; return Math.Max(n, 1e-12); }).ToList();
        double total = len.Sum();
        var knots = new List<double>(Enumerable.Repeat(0.0, p + 1));
        var points = new List<Vec3>();
        var weights = new List<double>();
        double b = 0;
        for (int i = 0; i < cs.Count; i++)
        {
            // Each piece's interval is its share of the total length. Two pieces of lengths 3 and
            // 1 get [0, 0.75] and [0.75, 1].
            double e = i == cs.Count - 1 ? 1 : b + len[i] / total;
            var c = cs[i].Reparametrised(b, e);
            // Each piece's weights are scaled into the scale of the one before
            // it, so the joined curve's weights form one profile - scaling all
            // weights of a curve does not move its shape.
            double shift = weights.Count > 0 ? weights[weights.Count - 1] / c.Weight(0) : 1;
            // The first control point of each later piece is dropped because it repeats the last
            // point of the one before. This relies on the pieces meeting end to end; the join does
            // not check it.
            for (int k = weights.Count > 0 ? 1 : 0; k < c.Points.Length; k++)
            {
                points.Add(c.Points[k]);
                weights.Add(c.Weight(k) * shift);
            }
            // Only the interior knots of each piece are kept. Its p + 1 knots at each end are
            // replaced by the join knots added next.
            knots.AddRange(c.Knots.Skip(p + 1).Take(c.Knots.Length - 2 * (p + 1)));
            knots.AddRange(Enumerable.Repeat(e, i == cs.Count - 1 ? p + 1 : p));   // the end of the join is a knot p + 1 times over
            // A final knot of multiplicity p + 1 clamps the end, and the inner joins stay at p.
            // Here the last piece's end is set to exactly 1, not the running sum, so rounding in
            // the ratios cannot leave the domain short of 1.
            b = e;
        }
        return new BSplineCurve(p, knots, points, weights);
    }

    // Common representation
    // ---------------------
    // Two B-splines differ in degree and in knots, and their combination needs
    // them otherwise: same degree, same domain, every knot the same number of
    // times. They are taken over [0, 1] and elevated to the highest of the
    // degrees, then each is given each interior knot up to the highest
    // multiplicity any of them has there. The weights go along, since inserting
    // a knot does not change the curve and elevating does not either.

    /// <returns>The curves made compatible, in order.</returns>
    public static List<BSplineCurve> Compatible(IReadOnlyList<BSplineCurve> curves)
    {
        int p = curves.Max(c => c.Degree);
        // Each curve is first mapped to [0, 1], so the knots of all curves are compared on one
        // domain.
        var cs = curves.Select(c => c.Reparametrised(0, 1).ElevateDegree(p - c.Degree)).ToList();

        // The knots, each at its highest multiplicity anywhere - `1e-10`
        // joins two that a degree elevation has left a rounding apart.
        var need = new SortedDictionary<double, int>();
        foreach (var c in cs)
        {
            var (values, ms) = BSpline.Distinct(c.Knots, 1e-12);
            for (int i = 1; i + 1 < values.Length; i++)     // the boundary knots are full already
            {
                // Keys within 1e-10 of each other are merged onto the first one found, so knots
                // that elevation left a rounding apart count as one.
                double key = need.Keys.FirstOrDefault(k => Math.Abs(k - values[i]) <= 1e-10, double.NaN);
                if (double.IsNaN(key)) need[values[i]] = ms[i];
                else need[key] = Math.Max(need[key], ms[i]);
            }
        }
        return cs.Select(c =>
        {
            foreach (var (u, m) in need)
            {
                int have = c.Knots.Count(k => Math.Abs(k - u) <= 1e-10);
                // The knot is inserted at the curve's own value near u, if it has one. That way
                // the inserted copies match its existing knot exactly, and the multiplicity check
                // inside InsertKnot finds them.
                if (have < m) c = c.InsertKnot(c.Knots.FirstOrDefault(k => Math.Abs(k - u) <= 1e-10, u), m - have);
            }
            return c;
        }).ToList();
    }
}
