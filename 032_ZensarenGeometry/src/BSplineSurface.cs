using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>A (possibly rational) B-spline surface: a tensor-product net of control points.</summary>
public sealed class BSplineSurface
{
    /// <summary>
    /// Points and weights are cloned and the knots copied, so later changes to the caller's arrays
    /// never reach the surface.
    /// </summary>
    public BSplineSurface(int degreeU, int degreeV, IReadOnlyList<double> knotsU,
                          IReadOnlyList<double> knotsV, Vec3[,] points, double[,]? weights = null)
    {
        int nu = points.GetLength(0), nv = points.GetLength(1);
        if (degreeU < 1 || degreeV < 1) throw new ArgumentException("A B-spline surface has degrees of 1 or more.");
        // A degree-p direction needs at least p + 1 control points; the knot count must then be
        // points + degree + 1, e.g. 4 points at degree 3 need 8 knots.
        if (nu < degreeU + 1 || nv < degreeV + 1) throw new ArgumentException("Too few control points for the degrees.");
        if (knotsU.Count != nu + degreeU + 1 || knotsV.Count != nv + degreeV + 1)
            throw new ArgumentException("The knots do not fit the control points and degrees.");
        if (weights != null && (weights.GetLength(0) != nu || weights.GetLength(1) != nv))
            throw new ArgumentException("The weights do not fit the control points.");

        DegreeU = degreeU; DegreeV = degreeV;
        KnotsU = knotsU.ToArray(); KnotsV = knotsV.ToArray();
        Points = (Vec3[,])points.Clone();
        bool rational = false;
        if (weights != null)
            foreach (double w in weights)
            {
                // Written as !(w > 0) so a NaN weight is refused as well as zero and negative
                // ones.
                if (!(w > 0)) throw new ArgumentException("Each control point needs a weight above 0.");
                // A net whose weights all lie within 1e-15 of 1 is stored as non-rational, with
                // Weights null.
                if (Math.Abs(w - 1) > 1e-15) rational = true;
            }
        Weights = rational ? (double[,])weights!.Clone() : null;
    }

    public int DegreeU { get; }
    public int DegreeV { get; }
    public double[] KnotsU { get; }
    public double[] KnotsV { get; }
    public Vec3[,] Points { get; }
    public double[,]? Weights { get; }
    public bool Rational => Weights != null;
    public int CountU => Points.GetLength(0);
    public int CountV => Points.GetLength(1);
    public double Weight(int i, int j) => Weights?[i, j] ?? 1.0;

    /// <summary>
    /// The valid parameter range runs from knot p to knot n, e.g. 0..1 for knots 0,0,0,0,1,1,1,1
    /// with 4 points at degree 3.
    /// </summary>
    public (double, double) DomainU => (KnotsU[DegreeU], KnotsU[CountU]);
    public (double, double) DomainV => (KnotsV[DegreeV], KnotsV[CountV]);

    /// <summary>
    /// Each control point is lifted to (w·P, w), so sums of these divided by the summed weight give
    /// the rational point.
    /// </summary>
    private Vec4 Pw(int i, int j) => Vec4.Of(Points[i, j], Weight(i, j));

    /// <summary>The point of the surface at (u, v) (Piegl & Tiller A3.5, in projective (wX, w) space).</summary>
    public Vec3 At(double u, double v)
    {
        int p = DegreeU, q = DegreeV;
        int spanU = BSpline.FindSpan(CountU - 1, p, u, KnotsU);
        int spanV = BSpline.FindSpan(CountV - 1, q, v, KnotsV);
        double[] nu = BSpline.BasisFuns(spanU, u, p, KnotsU);
        double[] nv = BSpline.BasisFuns(spanV, v, q, KnotsV);
        Vec4 sw = Vec4.Zero;
        // Only the (p + 1) × (q + 1) block of control points starting at (spanU − p, spanV − q) is
        // nonzero at (u, v).
        for (int l = 0; l <= q; l++)
        {
            Vec4 row = Vec4.Zero;
            for (int k = 0; k <= p; k++)
                row += Pw(spanU - p + k, spanV - q + l) * nu[k];
            sw += row * nv[l];
        }
        return sw.Point;   // a non-rational net has weight 1 by then, so this is exact too
    }

    /// <summary>The position and all the partials whose orders sum to at most <paramref name="d"/>
    /// at (u, v): result[k, l] is the k-u/l-v partial (Piegl & Tiller A3.6). <c>result[0, 0]</c> is
    /// the point itself.</summary>
    public Vec3[,] Derivatives(double u, double v, int d)
    {
        int p = DegreeU, q = DegreeV;
        int spanU = BSpline.FindSpan(CountU - 1, p, u, KnotsU);
        int spanV = BSpline.FindSpan(CountV - 1, q, v, KnotsV);
        double[,] nu = BSpline.DersBasisFuns(spanU, u, p, d, KnotsU);
        double[,] nv = BSpline.DersBasisFuns(spanV, v, q, d, KnotsV);

        // Weighted partials of S·w, then the quotient rule in weight space (A3.6).
        var Aw = new Vec4[d + 1, d + 1];
        // Partials in u above degree p vanish, so k stops at min(d, p); Aw entries left unset stay
        // zero, which is what the quotient rule below expects.
        for (int k = 0; k <= Math.Min(d, p); k++)
        {
            var temp = new Vec4[q + 1];
            for (int l = 0; l <= q; l++)
            {
                temp[l] = Vec4.Zero;
                for (int i = 0; i <= p; i++)
                    temp[l] += Pw(spanU - p + i, spanV - q + l) * nu[k, i];
            }
            for (int l = 0; l <= Math.Min(d - k, q); l++)
            {
                Vec4 acc = Vec4.Zero;
                for (int j = 0; j <= q; j++)
                    acc += temp[j] * nv[l, j];
                Aw[k, l] = acc;
            }
        }
        double[,] binom = BSpline.Binomials(d);
        var S = new Vec3[d + 1, d + 1];
        // S[k, l] depends only on entries of lower total order, so k and l must rise in this
        // order.
        for (int k = 0; k <= d; k++)
            for (int l = 0; l <= d - k; l++)
            {
                Vec3 v3 = Aw[k, l].Xyz;
                for (int j = 1; j <= l; j++) v3 -= S[k, l - j] * (binom[l, j] * Aw[0, j].W);
                for (int i = 1; i <= k; i++)
                {
                    v3 -= S[k - i, l] * (binom[k, i] * Aw[i, 0].W);
                    Vec3 inner = Vec3.Zero;
                    for (int j = 1; j <= l; j++)
                        inner += S[k - i, l - j] * (binom[l, j] * Aw[i, j].W);
                    v3 -= inner * binom[k, i];
                }
                // Dividing by the summed weight at the point; it is positive because every weight
                // is.
                S[k, l] = v3 * (1.0 / Aw[0, 0].W);
            }
        return S;
    }

    /// <summary>The unit normal at (u, v) — the cross product of the two tangents (A3.6). Where
    /// that product is (near) zero, as at a degenerate point, the normal is taken at a point
    /// nudged a small parameter step towards the middle of the domain instead.</summary>
    public Vec3 Normal(double u, double v)
    {
        Vec3[,] d = Derivatives(u, v, 2);
        Vec3 n = Vec3.Cross(d[1, 0], d[0, 1]);
        // The threshold is relative to the tangent lengths, so a scaled surface gets the same
        // verdict; the 1e-12 floor keeps a zero-length tangent from making the test pass on zero.
        if (n.Length > 1e-12 * Math.Max(1e-12, d[1, 0].Length * d[0, 1].Length))
            return n.Normalized();
        var (u0, u1) = DomainU; var (v0, v1) = DomainV;
        // The step goes inwards so the nudged point stays inside the domain, e.g. u = 0 on [0, 1]
        // moves to 1e-6.
        double u2 = u + (u < (u0 + u1) / 2 ? 1 : -1) * (u1 - u0) * 1e-6;
        double v2 = v + (v < (v0 + v1) / 2 ? 1 : -1) * (v1 - v0) * 1e-6;
        d = Derivatives(u2, v2, 1);
        return Vec3.Cross(d[1, 0], d[0, 1]).Normalized();
    }

    /// <summary>The iso-curve at row <paramref name="j"/> of the net — a curve in u.</summary>
    private BSplineCurve RowU(int j)
        => new BSplineCurve(DegreeU, KnotsU,
                            [.. Enumerable.Range(0, CountU).Select(i => Points[i, j])],
                            [.. Enumerable.Range(0, CountU).Select(i => Weight(i, j))]);

    private BSplineCurve RowV(int i)
        => new BSplineCurve(DegreeV, KnotsV,
                            [.. Enumerable.Range(0, CountV).Select(j => Points[i, j])],
                            [.. Enumerable.Range(0, CountV).Select(j => Weight(i, j))]);

    /// <summary>Rebuilds a surface from curves swept along u: one new row of control points per
    /// curve.</summary>
    private static BSplineSurface FromRowsU(int degreeV, IReadOnlyList<double> knotsV,
                                            IReadOnlyList<BSplineCurve> rows)
    {
        BSplineCurve first = rows[0];
        // Rows share a knot vector after the same insertion or split, so the first row's point
        // count and knots stand for all.
        var points = new Vec3[first.Points.Length, rows.Count];
        var weights = new double[first.Points.Length, rows.Count];
        for (int j = 0; j < rows.Count; j++)
            for (int i = 0; i < first.Points.Length; i++)
            {
                points[i, j] = rows[j].Points[i];
                weights[i, j] = rows[j].Weight(i);
            }
        return new BSplineSurface(first.Degree, degreeV, first.Knots, knotsV, points, weights);
    }

    private static BSplineSurface FromRowsV(int degreeU, IReadOnlyList<double> knotsU,
                                            IReadOnlyList<BSplineCurve> rows)
    {
        BSplineCurve first = rows[0];
        var points = new Vec3[rows.Count, first.Points.Length];
        var weights = new double[rows.Count, first.Points.Length];
        for (int i = 0; i < rows.Count; i++)
            for (int j = 0; j < first.Points.Length; j++)
            {
                points[i, j] = rows[i].Points[j];
                weights[i, j] = rows[i].Weight(j);
            }
        return new BSplineSurface(degreeU, first.Degree, knotsU, first.Knots, points, weights);
    }

    /// <summary>The surface with a knot added along u at <paramref name="u"/> — every row through
    /// the curve rule (A5.1), so the shape is exact.</summary>
    public BSplineSurface InsertKnotU(double u, int times = 1)
    {
        // Each row of constant j is a u-curve with the same knots, so inserting the same knot in
        // each keeps them compatible for FromRowsU.
        var rows = Enumerable.Range(0, CountV).Select(j => RowU(j).InsertKnot(u, times)).ToList();
        return FromRowsU(DegreeV, KnotsV, rows);
    }

    /// <summary>The surface with a knot added along v at <paramref name="v"/>.</summary>
    public BSplineSurface InsertKnotV(double v, int times = 1)
    {
        var rows = Enumerable.Range(0, CountU).Select(i => RowV(i).InsertKnot(v, times)).ToList();
        return FromRowsV(DegreeU, KnotsU, rows);
    }

    /// <summary>Splits along u at <paramref name="u"/> into two surfaces.</summary>
    public (BSplineSurface, BSplineSurface) SplitU(double u)
    {
        // Splitting every row at the same u gives left halves, and likewise right halves, that
        // share knots, as FromRowsU requires.
        List<(BSplineCurve, BSplineCurve)> halves =
            Enumerable.Range(0, CountV).Select(j => RowU(j).Split(u)).ToList();
        BSplineSurface left = FromRowsU(DegreeV, KnotsV, halves.Select(x => x.Item1).ToList());
        BSplineSurface right = FromRowsU(DegreeV, KnotsV, halves.Select(x => x.Item2).ToList());
        return (left, right);
    }

    public (BSplineSurface, BSplineSurface) SplitV(double v)
    {
        List<(BSplineCurve, BSplineCurve)> halves =
            Enumerable.Range(0, CountU).Select(i => RowV(i).Split(v)).ToList();
        BSplineSurface below = FromRowsV(DegreeU, KnotsU, halves.Select(x => x.Item1).ToList());
        BSplineSurface above = FromRowsV(DegreeU, KnotsU, halves.Select(x => x.Item2).ToList());
        return (below, above);
    }

    /// <summary>The curve on the surface along the constant v — rational iff the surface is (A3.7).</summary>
    public BSplineCurve IsoV(double v)
    {
        int q = DegreeV;
        int span = BSpline.FindSpan(CountV - 1, q, v, KnotsV);
        double[] nv = BSpline.BasisFuns(span, v, q, KnotsV);
        // Rows are blended in (wP, w) form so the resulting curve keeps the surface's rational
        // shape; x.Point then undoes the weighting.
        var row = new Vec4[CountU];               // in weighted space
        for (int i = 0; i < CountU; i++)
        {
            Vec4 acc = Vec4.Zero;
            for (int l = 0; l <= q; l++) acc += Pw(i, span - q + l) * nv[l];
            row[i] = acc;
        }
        return new BSplineCurve(DegreeU, KnotsU, [.. row.Select(x => x.Point)], [.. row.Select(x => x.W)]);
    }

    /// <summary>The curve on the surface along the constant u (A3.7).</summary>
    public BSplineCurve IsoU(double u)
    {
        int p = DegreeU;
        int span = BSpline.FindSpan(CountU - 1, p, u, KnotsU);
        double[] nu = BSpline.BasisFuns(span, u, p, KnotsU);
        var col = new Vec4[CountV];
        for (int j = 0; j < CountV; j++)
        {
            Vec4 acc = Vec4.Zero;
            for (int k = 0; k <= p; k++) acc += Pw(span - p + k, j) * nu[k];
            col[j] = acc;
        }
        return new BSplineCurve(DegreeV, KnotsV, [.. col.Select(x => x.Point)], [.. col.Select(x => x.W)]);
    }

    /// <summary>The same surface carried by a mapping of its control points (the knots and weights
    /// unchanged).</summary>
    public BSplineSurface Transformed(Func<Vec3, Vec3> map)
    {
        var pts = new Vec3[CountU, CountV];
        for (int i = 0; i < CountU; i++)
            for (int j = 0; j < CountV; j++)
                pts[i, j] = map(Points[i, j]);
        // Weights is passed unchanged; a mapping that is not affine would not carry the rational
        // surface exactly.
        return new BSplineSurface(DegreeU, DegreeV, KnotsU, KnotsV, pts, Weights);
    }

    /// <summary>The same surface with its two parameters interchanged.</summary>
    public BSplineSurface Transposed()
    {
        var pts = new Vec3[CountV, CountU];
        var ws = new double[CountV, CountU];
        for (int i = 0; i < CountU; i++)
            for (int j = 0; j < CountV; j++)
            {
                pts[j, i] = Points[i, j];
                ws[j, i] = Weight(i, j);
            }
        return new BSplineSurface(DegreeV, DegreeU, KnotsV, KnotsU, pts, ws);
    }

    /// <summary>Grid parameters for tessellating the surface: the distinct knots inside the
    /// domain, each span cut into the equal pieces <see cref="BSpline.Pieces"/> asks for, judged
    /// by the largest second derivative and curvature sampled across the span and the whole
    /// other parameter.</summary>
    public (List<double> U, List<double> V) Grid()
    {
        List<double> Along(double[] knots, int degree, int count, bool alongU)
        {
            // Repeated knots collapse to one value within 1e-12, so each span is visited once.
            double[] spans = BSpline.Distinct(knots, 1e-12).Item1;
            double lo = knots[degree], hi = knots[count];
            var row = spans.Where(k => k >= lo - 1e-15 && k <= hi + 1e-15).ToList();
            var (v0, v1) = alongU ? DomainV : DomainU;
            // Starting at the domain's low end; each span then adds its interior cuts and its own
            // end, so knots are not repeated.
            var cuts = new List<double> { row[0] };
            for (int i = 0; i + 1 < row.Count; i++)
            {
                double lo2 = row[i], hi2 = row[i + 1];
                if (hi2 - lo2 <= 1e-15) continue;
                // The largest second derivative and curvature anywhere in this span.
                double worstAccel = 0, worstTan = 0;
                for (int a = 0; a <= 4; a++)
                    for (int o = 0; o <= 6; o++)
                    {
                        // Samples sit between 2% and 98% of the span, keeping off its ends where a
                        // knot may break continuity.
                        double s = lo2 + (hi2 - lo2) * (0.02 + 0.96 * a / 4.0);
                        double t = v0 + (v1 - v0) * o / 6.0;
                        Vec3[,] d = alongU ? Derivatives(s, t, 2) : Derivatives(t, s, 2);
                        Vec3 tan = alongU ? d[1, 0] : d[0, 1];
                        Vec3 acc = alongU ? d[2, 0] : d[0, 2];
                        worstAccel = Math.Max(worstAccel, acc.Length);
                        double speed2 = Vec3.Dot(tan, tan);
                        // Skips curvature where the tangent vanishes, so a degenerate point does
                        // not divide by zero.
                        if (speed2 > 1e-24)
                            worstTan = Math.Max(worstTan, Vec3.Cross(tan, acc).Length / speed2);
                    }
                int n = BSpline.Pieces(hi2 - lo2, worstAccel, worstTan);
                for (int a = 1; a <= n; a++) cuts.Add(lo2 + (hi2 - lo2) * a / n);
            }
            return cuts;
        }
        return (Along(KnotsU, DegreeU, CountU, true), Along(KnotsV, DegreeV, CountV, false));
    }

    /// <summary>A surface of revolution: <paramref name="profile"/> revolved about the axis line
    /// (<paramref name="axisPoint"/>, <paramref name="axisDir"/>) through <paramref name="angle"/>.
    /// A rational quadratic arc in u, the profile in v (NURBS Book §8.2.3). Each profile control
    /// point is carried round the axis on the arc's control polygon scaled to its distance from the
    /// axis, with weight arc weight × profile weight; the knots are the arc's in u and the
    /// profile's in v. A control point on the axis stays on it.</summary>
    public static BSplineSurface Revolve(BSplineCurve profile, Vec3 axisPoint, Vec3 axisDir,
                                         double angle)
    {
        Vec3 axis = axisDir.Normalized();
        // A unit arc in the xy-plane; its control polygon is then placed per profile point in that
        // point's own frame.
        BSplineCurve arc = BSplineCurve.Arc(Vec3.Zero, new Vec3(1, 0, 0), new Vec3(0, 1, 0), 1, 0, angle);
        int nu = arc.Points.Length, nv = profile.Points.Length;
        var pts = new Vec3[nu, nv];
        var ws = new double[nu, nv];
        for (int j = 0; j < nv; j++)
        {
            Vec3 p = profile.Points[j];
            // c is the foot of the perpendicular from p to the axis, and r its distance.
            Vec3 c = axisPoint + axis * Vec3.Dot(p - axisPoint, axis);
            Vec3 dv = p - c;
            double r = dv.Length;
            // A point on the axis has no radial direction, so any perpendicular serves: with r = 0
            // all its copies land on c.
            Vec3 x = r > 1e-15 ? dv * (1 / r) : PerpendicularTo(axis);
            Vec3 y = Vec3.Cross(axis, x);
            for (int i = 0; i < nu; i++)
            {
                Vec3 q = arc.Points[i];
                pts[i, j] = c + x * (q.X * r) + y * (q.Y * r);
                ws[i, j] = arc.Weight(i) * profile.Weight(j);
            }
        }
        return new BSplineSurface(2, profile.Degree, arc.Knots, profile.Knots, pts, ws);
    }

    private static Vec3 PerpendicularTo(Vec3 z)
        => (Math.Abs(z.X) < 0.9 ? Vec3.Cross(z, new Vec3(1, 0, 0)) : Vec3.Cross(z, new Vec3(0, 1, 0))).Normalized();

    /// <summary>Lofts a surface through compatible curves (NURBS Book §10.3).</summary>
    /// <param name="sections">Two or more compatible curves — one degree, one knot vector, one
    /// point count — in the order the surface runs through them.</param>
    /// <param name="degreeV">the surface's degree across the sections (clamped to one fewer than
    /// their count).</param>
    /// <param name="vParameters">the section's own parameters there; null draws them from the
    /// points, averaged over the rows (the chord-length rule).</param>
    public static BSplineSurface Skin(IReadOnlyList<BSplineCurve> sections, int degreeV,
                                      IReadOnlyList<double>? vParameters = null)
    {
        int count = sections.Count;
        if (count < 2) throw new ArgumentException("Skinning needs two sections at least.");
        BSplineCurve first = sections[0];
        int rows = first.Points.Length;
        if (sections.Any(s => s.Points.Length != rows || s.Degree != first.Degree
                           || !s.Knots.SequenceEqual(first.Knots)))
            throw new ArgumentException("The sections are not compatible.");

        // A degree cannot exceed count − 1, e.g. three sections allow at most degree 2.
        int q = Math.Min(degreeV, count - 1);
        double[] v = vParameters != null ? vParameters.ToArray() : new double[count];
        if (vParameters == null)
        {
            for (int i = 0; i < rows; i++)                    // the mean over the rows
            {
                double[] chords = BSpline.ChordLength([.. sections.Select(s => s.Points[i])]);
                // Each row's chord parameters add 1/rows of themselves, so v becomes the mean over
                // rows.
                for (int k = 0; k < count; k++) v[k] += chords[k] / rows;
            }
            // Pinning the ends guards against rounding in the sum leaving them slightly off 0 and
            // 1.
            v[0] = 0; v[count - 1] = 1;
        }
        double[] knots = BSpline.Averaged(v, q);
        // One factorisation serves every row, since all rows share v and the knots.
        var solver = new BSpline.Lu(BSpline.Collocation(v, q, knots, count));
        if (solver.Singular) throw new InvalidOperationException("The sections could not be skinned.");

        var net = new Vec3[rows, count];
        var w = new double[rows, count];
        for (int i = 0; i < rows; i++)                        // project weights, then points, per row
        {
            // Interpolation runs on (wP, w), so rational sections blend in projective space.
            Vec4[] control = solver.Solve([.. sections.Select(s => Vec4.Of(s.Points[i], s.Weight(i)))]);
            for (int j = 0; j < count; j++)
            {
                // A solved weight can come out zero or negative between sections; such a net
                // cannot be built, and NaN fails this test too.
                if (!(control[j].W > 1e-9))
                    throw new InvalidOperationException(
                        "The sections' weights could not be blended (a weight fell to 0).");
                net[i, j] = control[j].Point;
                w[i, j] = control[j].W;
            }
        }
        return new BSplineSurface(first.Degree, q, first.Knots, knots, net, w);
    }

    /// <summary>A non-rational bicubic Bézier patch (knots 0,0,0,0,1,1,1,1) equal to the uniform
    /// bicubic B-spline patch of a 4×4 net: the net's rows, then its columns, are each mapped
    /// through (P₀ + 4P₁ + P₂)/6, (4P₁ + 2P₂)/6, (2P₁ + 4P₂)/6 and (P₁ + 4P₂ + P₃)/6.</summary>
    public static BSplineSurface UniformBicubic(Vec3[,] net)
    {
        // These four formulas map one row of a uniform cubic B-spline segment to Bézier points.
        Vec3[] Row(Vec3 j, Vec3 k, Vec3 l, Vec3 m) =>
            new[]
            {
                (j + k * 4 + l) * (1.0 / 6),
                (k * 4 + l * 2) * (1.0 / 6),
                (k * 2 + l * 4) * (1.0 / 6),
                (k + l * 4 + m) * (1.0 / 6),
            };
        var rows = new Vec3[4, 4];
        for (int j = 0; j < 4; j++)
        {
            Vec3[] r = Row(net[0, j], net[1, j], net[2, j], net[3, j]);
            for (int i = 0; i < 4; i++) rows[i, j] = r[i];
        }
        var pts = new Vec3[4, 4];
        for (int i = 0; i < 4; i++)
        {
            Vec3[] c = Row(rows[i, 0], rows[i, 1], rows[i, 2], rows[i, 3]);
            for (int j = 0; j < 4; j++) pts[i, j] = c[j];
        }
        double[] cknots = { 0, 0, 0, 0, 1, 1, 1, 1 };
        return new BSplineSurface(3, 3, cknots, cknots, pts);
    }
}
