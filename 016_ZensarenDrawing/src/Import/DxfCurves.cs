using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>DXF curve tessellation: bulge polylines, spline NURBS.</summary>
public static class DxfCurves
{
    /// <summary>
    /// Vertices paired with the bulge of the segment leaving them; a closed polyline adds a segment
    /// from the last vertex back to the first, taking the last vertex's bulge.
    /// </summary>
    public static List<Vec2> Polyline(
        IReadOnlyList<(Vec2 Point, double Bulge)> verts, bool closed, double f = 1)
    {
        List<Vec2> pts = [];
        int n = verts.Count;
        if (n == 0) return pts;
        // An open polyline of n vertices has n - 1 segments, so a single vertex yields just that
        // point.
        int segs = closed ? n : n - 1;
        pts.Add(verts[0].Point);
        for (int i = 0; i < segs; i++)
        {
            (var a, double bulge) = verts[i];
            (Vec2 b, _) = verts[(i + 1) % n];
            // A zero bulge or a zero-length chord is drawn as a straight piece, since the arc
            // radius would divide by a zero sine or be meaningless.
            if (Math.Abs(bulge) < 1e-12 || (b - a).Length < 1e-12)
            {
                pts.Add(b);
                continue;
            }

            (Vec2 c, double radius, double sa, double sb) = BulgeArc(a, b, bulge);
            List<Vec2> arc = Arc(c, radius, sa, sb, f);
            // BulgeArc swaps the angles for a negative bulge so the arc runs counter-clockwise
            // from b to a; reversing puts it back in travel order, starting at a.
            if (bulge < 0) arc.Reverse();
            // The first sample equals the segment start already added, so it is skipped to avoid
            // duplicate points.
            for (int k = 1; k < arc.Count; k++) pts.Add(arc[k]);
        }

        return pts;
    }

    /// <summary>Arc of a polyline bulge. Bulge = tan(θ/4).</summary>
    public static (Vec2 Center, double Radius, double Start, double End)
        BulgeArc(Vec2 a, Vec2 b, double bulge)
    {
        // Bulge is tan(θ/4), so a bulge of 1 gives θ = π, a half circle whose radius is half the
        // chord.
        double theta = 4 * Math.Atan(Math.Abs(bulge));
        Vec2 ab = b - a;
        double chord = ab.Length;
        double radius = chord / (2 * Math.Sin(theta / 2));
        Vec2 mid = (a + b) * 0.5;
        // The centre's distance from the chord midpoint; for sweeps over π the centre lies on the
        // other side of the chord, hence the sign flip.
        double sag = Math.Sqrt(Math.Max(0, radius * radius - (chord * chord / 4))) *
                     (theta > Math.PI ? -1 : 1);
        ab = b - a;
        ab = ab.Normalized();
        Vec2 perp = ab.Perp;
        // A positive bulge turns counter-clockwise, so the centre sits to the left of a→b; a
        // negative one puts it to the right.
        Vec2 c = mid + perp * (bulge > 0 ? sag : -sag);
        double start = Math.Atan2(a.Y - c.Y, a.X - c.X) * 180 / Math.PI;
        double end = Math.Atan2(b.Y - c.Y, b.X - c.X) * 180 / Math.PI;
        return bulge > 0 ? (c, radius, start, end) : (c, radius, end, start);
    }

    /// <summary>An arc between two angles in degrees, sampled into chords by
    /// its radius times the fineness, at most 0.2618 rad of rotation per
    /// chord.</summary>
    public static List<Vec2> Arc(
        Vec2 c, double r, double startDeg, double endDeg, double f = 1)
    {
        double a0 = startDeg * Math.PI / 180, a1 = endDeg * Math.PI / 180;
        double sweep = Sweep(a1 - a0);
        // Each chord turns at most 0.2618 rad, so a full circle takes at least 24 chords however
        // small the radius.
        int n = Chords.Count(Math.Abs(r) * f, sweep, 2, 0.2617993877991494);
        return Enumerable.Range(0, n + 1)
            .Select(i => c + new Vec2(
                Math.Cos(a0 + sweep * i / n),
                Math.Sin(a0 + sweep * i / n)) * r)
            .ToList();
    }

    /// <summary>An arc sweep brought into (0, 2π]; a non-finite or zero one
    /// (a closed ellipse read as start == end) counts as a full sweep.</summary>
    public static double Sweep(double sweep)
    {
        if (!double.IsFinite(sweep)) return 2 * Math.PI;
        // Sweeps already in (0, 2π] pass through unchanged, so a full 2π circle stays full rather
        // than wrapping to zero.
        if (sweep > 1e-12 && sweep <= 2 * Math.PI + 1e-9) return sweep;
        double r = sweep % (2 * Math.PI);
        // A negative sweep such as -π/2 becomes 3π/2, keeping arcs counter-clockwise; an exact
        // multiple of 2π becomes a full turn.
        return r <= 1e-12 ? r + 2 * Math.PI : r;
    }

    /// <summary>An elliptical arc from its centre, major axis and axis ratio,
    /// sampled by its axes times the fineness.</summary>
    public static List<Vec2> Ellipse(
        Vec2 c, Vec2 major, double ratio, double start, double end, double f = 1)
    {
        // The minor axis is the major axis turned a quarter turn and scaled by the ratio, so a
        // ratio of 0.5 on a major of length 10 gives a minor of length 5.
        Vec2 minor = major.Perp * ratio;
        double sweep = Sweep(end - start);
        int n = Chords.Ellipse(major.Length * f, minor.Length * f, sweep, 4);
        return Enumerable.Range(0, n + 1)
            .Select(i =>
            {
                double a = start + sweep * i / n;
                return c + major * Math.Cos(a) + minor * Math.Sin(a);
            }).ToList();
    }

    /// <summary>NURBS evaluation by de Boor's algorithm over the curve's
    /// own knot vector, falling back on the fit points when the control
    /// data says nothing.</summary>
    public static List<Vec2> Spline(
        int degree, IReadOnlyList<double> knots, IReadOnlyList<Vec2> controls,
        IReadOnlyList<double> weights, IReadOnlyList<Vec2> fits)
    {
        // With fewer than two control points there is nothing to evaluate, so the fit points are
        // returned as given.
        if (controls.Count < 2) return fits.ToList();
        // Degree is kept between 1 and controls - 1, so 3 control points allow at most a
        // quadratic.
        int p = Math.Clamp(degree, 1, Math.Max(1, controls.Count - 1));
        int n = controls.Count;
        // A knot vector of the wrong length is replaced by a clamped uniform one; for n = 4 and p
        // = 2 that is 0,0,0,1,2,2,2.
        double[] k = knots.Count == n + p + 1 ? knots.ToArray()
            : Enumerable.Range(0, n + p + 1)
                .Select(i => (double)Math.Clamp(i - p, 0, n - p)).ToArray();
        double[] w = weights.Count == n ? weights.ToArray()
            : Enumerable.Repeat(1.0, n).ToArray();
        // The valid parameter range runs from knot p to knot n, which skips the clamped end knots.
        double t0 = k[p], t1 = k[n];
        // Sample in proportion to segment count.
        int count = Math.Max(1, (n - p)) * 8;
        var pts = new List<Vec2>(count + 1);
        for (int s = 0; s <= count; s++)
        {
            double t = t0 + (t1 - t0) * s / count;
            pts.Add(DeBoor(t, p, k, controls, w));
        }

        return pts;
    }

    private static Vec2 DeBoor(
        double t, int p, double[] k, IReadOnlyList<Vec2> c, double[] w)
    {
        int n = c.Count;
        int span = p;
        // Finds the knot span holding t, capped at n - 1 so that t = t1 still lands in the last
        // span.
        while (span < n - 1 && t >= k[span + 1])
        {
            span++;
        }

        var dx = new double[p + 1];
        var dy = new double[p + 1];
        var dw = new double[p + 1];
        for (int j = 0; j <= p; j++)
        {
            int idx = span - p + j;
            // Controls are lifted to homogeneous form by weight, and the final divide by the
            // blended weight makes the curve rational.
            dx[j] = c[idx].X * w[idx];
            dy[j] = c[idx].Y * w[idx];
            dw[j] = w[idx];
        }

        for (int r = 1; r <= p; r++)
        {
            for (int j = p; j >= r; j--)
            {
                int idx = span - p + j;
                double denom = k[idx + p - r + 1] - k[idx];
                // Repeated knots give a zero denominator; taking 0 keeps the earlier point instead
                // of dividing by zero.
                double a = denom <= 0 ? 0 : (t - k[idx]) / denom;
                dx[j] = ((1 - a) * dx[j - 1]) + (a * dx[j]);
                dy[j] = ((1 - a) * dy[j - 1]) + (a * dy[j]);
                dw[j] = ((1 - a) * dw[j - 1]) + (a * dw[j]);
            }
        }

        return dw[p] != 0 ? new Vec2(dx[p] / dw[p], dy[p] / dw[p]) : new Vec2(dx[p], dy[p]);
    }

    /// <summary>A DXF linetype's name and pattern elements to a drawing
    /// line-type id. Unnamed, continuous, ByLayer and ByBlock types and
    /// patterns of fewer than two elements stay continuous; otherwise dots
    /// (zero elements) against dashes tell dash-dot-dot, dash-dot and dotted
    /// apart, and a pattern of neither falls back on guessing from the
    /// name.</summary>
    public static string LineType(string name, double[]? elements)
    {
        string upper = (name ?? "").ToUpperInvariant();
        if (upper is "" or "CONTINUOUS" or "BYLAYER" or "BYBLOCK" ||
            elements is not { Length: > 1 })
        {
            return "continuous";
        }

        // Positive elements are dashes and zero elements are dots; negative gaps fall in neither
        // count.
        int marks = elements.Count(e => e > 1e-12), gaps = elements.Count(e => Math.Abs(e) <= 1e-12);
        // At least two dots per dash reads as dash-dot-dot, for example 0.5, -0.2, 0, -0.2, 0,
        // -0.2.
        return marks > 0 && gaps >= 2 * marks ? "dashdotdot"
            : marks > 0 && gaps > 0 ? "dashdot"
            : marks == 0 && gaps > 0 ? "dotted"
            // Neither dashes nor dots: guess from the name.
            : upper.Contains("DIVIDE") || upper.Contains("PHANTOM") ||
              upper.Contains("DOTDOT") ? "dashdotdot"
            : upper.Contains("DOT") && upper.Contains("DASH") ? "dashdot"
            : upper.Contains("DOT") ? "dotted"
            : "dashed";
    }
}
