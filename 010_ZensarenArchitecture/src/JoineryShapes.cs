using System.Runtime.InteropServices;
using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>
/// Everything a windows family needs to draw a pane as something other than a rectangle: the
/// shape vocabulary, the 2-D outline built from it, the head and its inset edges, the bars that
/// divide an arched head or a round window, and the shape -> solid conversions.
///
/// Every outline runs counter-clockwise with x across the opening from -half to half and z up from
/// the sill line, so the consumers downstream need no case for a new kind.
///
/// **Where the height is measured.** <see cref="Rise"/> is the height of the arch alone: the spring
/// line sits at <c>height - rise</c> and the crown at the pane's full height, so a pane keeps the
/// same outer height whatever head it is given.
///
/// **Why the profile is authored in normalised coordinates.** An <c>outline</c> kind's profile is
/// stored on the unit square — <c>x</c> across the opening, <c>y</c> up as a fraction of the
/// height — and <see cref="Outline(JoinerySpec, double, double?)"/> scales it by
/// <see cref="JoinerySpec.Width"/> and <see cref="JoinerySpec.Height"/>, so one shared shape
/// re-fits whatever hole it is given.
/// </summary>
public static class JoineryShapes
{
    /// <summary>
    /// The corner radius a radiused head uses when its shape gives no rise of its own, and the least
    /// straight height every arched pane keeps below its spring line.
    /// </summary>
    public const double DefaultCornerRadius = 0.15;

    /// <summary>The floor on chords per curve.</summary>
    public const int MinPieces = 32;

    /// <summary>
    /// The shape a spec draws as, normalising the inconsistent cases: a <c>null</c> shape, an
    /// unrecognised kind, and an <c>outline</c> whose profile is missing or too short all mean
    /// <c>rect</c>.
    /// </summary>
    public static string KindOf(JoinerySpec s)
    {
        var k = s.Shape?.Kind;
        // An outline needs at least three profile points to enclose an area. Anything shorter
        // falls back to rect.
        if (k == "outline" && (s.Shape?.Profile?.Count ?? 0) >= 3) return "outline";
        return k is not null && Array.Exists(Kinds, x => x == k) ? k : "rect";
    }

    /// <summary>True when the opening has an arched head over straight jambs.</summary>
    public static bool Headed(JoinerySpec s)
    {
        string k = KindOf(s);
        return k is "round" or "segmental" or "elliptical" or "radiused" or "pointed" or "gable";
    }

    /// <summary>True for a full circular window.</summary>
    public static bool Round(JoinerySpec s) => KindOf(s) == "circle";

    /// <summary>True when the pane is a closed ring rather than a headed rectangle: a circle or a custom outline.</summary>
    public static bool Ringed(JoinerySpec s) => Round(s) || KindOf(s) == "outline";

    /// <summary>True when the pane is not a rectangle of the spec's own width and height.</summary>
    public static bool Shaped(JoinerySpec s) => KindOf(s) != "rect";

    /// <summary>True for a headed window whose shape explicitly has no transom, so its panes run up into the arch.</summary>
    public static bool ArchedPanes(JoinerySpec s) => Headed(s) && s.Shape?.Transom == false;

    /// <summary>
    /// The outline of one pane's glass, inset <paramref name="inset"/> from its cell, with its top
    /// following the arch's daylight edge, running counter-clockwise — or null when the window has no
    /// arched panes or the cell does not reach the top of the inner opening.
    /// </summary>
    public static List<Vec2>? PaneOutline(JoinerySpec s, CellRect r, double inset)
    {
        // Only cells whose top reaches the inner opening's top meet the arch. Lower cells keep
        // their own rectangle.
        if (!ArchedPanes(s) || r.Z1 < Joinery.InnerRect(s).Z1 - 1e-6) return null;
        double l = r.X0 + inset, rr = r.X1 - inset, bottom = r.Z0 + inset;
        double inner = s.Frame.Width + inset;
        // Only head points strictly between the pane's jambs are kept, and the jamb tops are added
        // explicitly on either side.
        var arch = Head(s, inner).Where(p => p.X < rr - 1e-9 && p.X > l + 1e-9);
        var loop = new List<Vec2> { new(rr, bottom), new(rr, Top(s, rr, inner)) }; loop.AddRange(arch);
        loop.Add(new(l, Top(s, l, inner))); loop.Add(new(l, bottom)); return Clean(loop);
    }

    /// <summary>
    /// The arched top of a pane cell as a function of x, clamped to the cell's head, or null when the
    /// cell has no arched pane.
    /// </summary>
    public static Func<double, double>? PaneTop(JoinerySpec s, CellRect r) =>
        PaneOutline(s, r, 0d) is null ? null : x => Math.Min(r.Z1, Top(s, x, s.Frame.Width));

    /// <summary>
    /// The part of the segment <paramref name="a"/>–<paramref name="b"/> inside a convex
    /// counter-clockwise loop, or null when the two miss, clipped parametrically against each edge.
    /// </summary>
    public static (Vec2 A, Vec2 B)? ClipConvex(Vec2 a, Vec2 b, IReadOnlyList<Vec2> loop)
    {
        double t0 = 0, t1 = 1;
        var d = b - a;
        for (int i = 0; i < loop.Count; i++)
        {
            var c = loop[i];
            var e = loop[(i + 1) % loop.Count] - c;
            // For a counter-clockwise loop, a point is inside an edge when Cross(e, p - c) >= 0.
            // dd is the rate at which the segment moves toward the inside of that edge.
            double n = Vec2.Cross(e, a - c), dd = Vec2.Cross(e, d);
            // A segment parallel to an edge is either wholly inside it or wholly outside, so an
            // outside one misses the loop.
            if (Math.Abs(dd) < 1e-12) { if (n < 0) return null; continue; }
            double t = -n / dd;
            // Moving inward, the segment enters at t and that raises the start. Moving outward, it
            // leaves at t and that lowers the end.
            if (dd > 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            if (t1 - t0 < 1e-9) return null;
        }

        return (a + d * t0, a + d * t1);
    }

    /// <summary>
    /// The height of the arch above the spring line: 0 for a rectangle, a circle or an outline. It
    /// never leaves less than <see cref="DefaultCornerRadius"/> of straight jamb below it.
    /// </summary>
    public static double Rise(JoinerySpec s)
    {
        double w = s.Width;
        double raw = KindOf(s) switch
        {
            "round" => w / 2,                            // a semicircle
            "segmental" => Math.Clamp(s.Shape?.Rise ?? w / 6, 0.02, w / 2),
            "elliptical" => Math.Clamp(s.Shape?.Rise ?? w / 4, 0.02, w),
            "radiused" => Math.Clamp(s.Shape?.Rise ?? DefaultCornerRadius, 0.01, w / 2),
            "pointed" => Math.Max(0.05, s.Shape?.Rise ?? w * Math.Sqrt(3) / 2),   // equilateral
            "gable" => Math.Max(0.02, s.Shape?.Rise ?? w / 4),
            _ => 0,
        };
        // The arch is capped so at least DefaultCornerRadius of straight jamb stays below it. For
        // example a round head 1.2 wide on a pane 0.5 tall wants a rise of 0.6 but gets 0.35, and
        // a pane no taller than 0.15 gets a rise of 0.
        return Math.Min(raw, Math.Max(0, s.Height - DefaultCornerRadius));
    }

    /// <summary>The height of the pane's straight part: the spring line a headed renderer curves up from.</summary>
    public static double Spring(JoinerySpec s) => s.Height - Rise(s);

    /// <summary>
    /// The head's edge at horizontal position <paramref name="x"/>, as a height above the sill line,
    /// inset <paramref name="inset"/> from the outside edge of the head (0 is the outside edge,
    /// <see cref="JoineryFrame.Width"/> the daylight edge).
    /// </summary>
    public static double Top(JoinerySpec s, double x, double inset)
    {
        // Every kind measures from the spring line h, so the crown lands at h + rise, which is the
        // spec's full height when the inset is 0.
        double w = s.Width, rise = Rise(s), h = Spring(s), ax = Math.Abs(x);
        static double Root(double v) => Math.Sqrt(Math.Max(0, v));

        switch (KindOf(s))
        {
            case "round":
                return h + Root(Math.Pow(w / 2 - inset, 2) - x * x);

            case "segmental":
            {
                // The circle through both springings and the crown, shrunk by the inset.
                double radius = (w * w / 4 + rise * rise) / (2 * rise);
                // The circle through both springings and the crown. For example w = 1.2 and rise =
                // 0.2 give radius (0.36 + 0.04) / 0.4 = 1.0, with its centre 0.8 below the spring
                // line.
                return h + rise - radius + Root(Math.Pow(radius - inset, 2) - x * x);
            }

            case "elliptical":
            {
                // Both semi-axes shrink by the inset; a degenerate ellipse stops at the spring line.
                double a = w / 2 - inset, b = rise - inset;
                if (a > 0 && b > 0) return h + b * Root(1 - x * x / (a * a));
                return h;
            }

            case "radiused":
                // Quarter circles in the corners, flat between them.
                double a0 = w / 2 - rise, r = rise - inset;
                if (ax > a0 && r > 0) return h + Root(r * r - Math.Pow(ax - a0, 2));
                return h + rise - inset;

            case "pointed":
            {
                // Two arcs, each centred on the springing line at the far side of the centre, meeting
                // at the crown.
                double d = (rise * rise + w * w / 4) / w;
                // Two arcs of radius d, each centred at x = ±(w/2 - d) on the spring line. For the
                // default equilateral rise w·√3/2, d works out to w, so each centre sits on the
                // opposite springing.
                return h + Root(Math.Pow(d - inset, 2) - Math.Pow(ax - (w / 2 - d), 2));
            }

            case "gable":
                // Two straight slopes, moved down by the inset measured normal to the slope.
                return h + rise - rise * ax / (w / 2) - inset * Math.Sqrt(1 + Math.Pow(rise / (w / 2), 2));
        }

        return s.Height - inset;
    }

    /// <summary>
    /// The head's edge, inset <paramref name="inset"/> from its outside edge, as points from
    /// <c>+half</c> to <c>-half</c>: x sampled to suit each kind, z from <see cref="Top"/>.
    /// </summary>
    public static List<Vec2> Head(JoinerySpec s, double inset)
    {
        double half = s.Width / 2 - inset, w = s.Width, rise = Rise(s);
        List<double> xs;

        switch (KindOf(s))
        {
            case "gable":
                xs = [half, 0, -half];
                break;

            case "segmental":
            {
                double rho = (w * w / 4 + rise * rise) / (2 * rise) - inset;
                // When the shrunk radius no longer spans the half width, the arc cannot start on
                // the jambs, so sampling falls back to a half circle in x.
                if (rho <= half + 1e-12) { xs = HalfCircle(); break; }
                double a = SafeAcos(half / rho);
                // The arc's first and last samples are replaced by exactly ±half so the head meets
                // the jambs without a gap.
                xs = [half, .. Arc(0, rho, a, Math.PI - a, MinPieces).Skip(1).SkipLast(1), -half];
                break;
            }

            case "elliptical":
            {
                double a = half, b = rise - inset;
                // The sharper end of the ellipse sets the chord count, using radius of curvature
                // a²/b at the ends or b²/a at the crown.
                double reach = a > 0 && b > 0 ? Math.Max(a * a / b, b * b / a) : half;
                int n = Pieces(reach, Math.PI, MinPieces);
                xs = Enumerable.Range(0, n + 1).Select(i => half * Math.Cos(Math.PI * i / n)).ToList();
                break;
            }

            case "radiused":
            {
                double a0 = w / 2 - rise, r = rise - inset;
                // With the inset eating the whole corner radius there is no curve left, only the
                // flat top between the two sides.
                if (r <= 1e-9) return [new(half, Top(s, half, inset)), new(-half, Top(s, -half, inset))];
                var quarter = Arc(a0, r, 0, Math.PI / 2, 16).ToList();
                // The quarter arc runs from x = a0 + r to x = a0 and is mirrored for the left
                // corner. When a0 is 0, both arcs meet at x = 0, and SkipWhile drops the mirrored
                // copy of that point so the middle of the head is not repeated.
                xs = [.. quarter, .. Enumerable.Reverse(quarter).SkipWhile(x => x < 1e-9).Select(x => -x)];
                break;
            }

            case "pointed":
            {
                double d = (rise * rise + w * w / 4) / w, c = w / 2 - d, r = d - inset;
                IEnumerable<double> arc = r > 0 ? Arc(c, r, SafeAcos((half - c) / r), SafeAcos(-c / r), 16) : [half, 0];
                var side = arc.ToList();
                // The endpoints are pinned because acos of a clamped ratio can land a hair off the
                // springing and the crown.
                side[0] = half;
                side[^1] = 0;
                // Skip(1) keeps the crown at x = 0 from appearing twice when the right side is
                // mirrored.
                xs = [.. side, .. Enumerable.Reverse(side).Skip(1).Select(x => -x)];
                break;
            }

            default:
                xs = HalfCircle();
                break;
        }

        return xs.Select(x => new Vec2(x, Top(s, x, inset))).ToList();

        IEnumerable<double> Arc(double centre, double radius, double from, double to, int min)
        {
            int pieces = Pieces(radius, to - from, min);
            return Enumerable.Range(0, pieces + 1).Select(i => centre + radius * Math.Cos(from + (to - from) * i / pieces));
        }

        List<double> HalfCircle()
        {
            // The radius is kept above zero so the chord count stays finite for a zero-width head.
            var d = Arc(0, Math.Max(half, 1e-9), 0, Math.PI, MinPieces).ToList();
            d[0] = half;
            d[^1] = -half;
            return d;
        }
    }

    private static int Pieces(double radius, double sweep, int min) => Chords.Count(radius, sweep, min, Math.PI / 12);

    /// <summary>The circular window's outline, inset <paramref name="inset"/> from its outside edge.</summary>
    public static List<Vec2> Ellipse(JoinerySpec s, double inset)
    {
        double rx = Math.Max(s.Width / 2, 1e-6), rz = Math.Max(s.Height / 2, 1e-6);
        // The chord count uses the tighter of the two ellipse curvatures, with at least 48 pieces
        // round the full turn.
        int n = Pieces(Math.Max(rx * rx / rz, rz * rz / rx), 2 * Math.PI, 48);
        double a = s.Width / 2 - inset, b = s.Height / 2 - inset;
        return Enumerable.Range(0, n)
            .Select(i => new Vec2(a * Math.Cos(2 * Math.PI * i / n), s.Height / 2 + b * Math.Sin(2 * Math.PI * i / n)))
            .ToList();
    }

    /// <summary>
    /// The pane's outline in CCW, x across the opening and z up from the sill, in metres, inset
    /// <paramref name="inset"/> from the outside edge: the circle from <see cref="Ellipse"/>, the
    /// scaled custom profile, or the rectangle with the kind's head from <see cref="Head"/>. The
    /// bottom edge sits at <paramref name="bottom"/>, or at <paramref name="inset"/> when none is given.
    /// </summary>
    public static List<Vec2> Outline(JoinerySpec s, double inset = 0, double? bottom = null)
    {
        if (Round(s)) return Ellipse(s, inset);

        if (KindOf(s) == "outline")
        {
            var profile = s.Shape!.Profile.Select(p => new Vec2(p.X * s.Width, p.Y * s.Height)).ToList();
            // A profile drawn clockwise is reversed so every outline leaves here
            // counter-clockwise. The negative offset then shrinks it inward.
            if (Polygon2.SignedArea(profile) < 0) profile.Reverse();
            if (Math.Abs(inset) < 1e-12) return profile;
            return Polygon2.Offset(profile, Enumerable.Repeat(-inset, profile.Count).ToList()).ToList();
        }

        double half = s.Width / 2 - inset, z0 = bottom ?? inset;
        if (!Headed(s))
            return [new(half, z0), new(half, s.Height - inset), new(-half, s.Height - inset), new(-half, z0)];

        return [new(half, z0), .. Head(s, inset), new(-half, z0)];
    }

    /// <summary>A solid extruded from <paramref name="raw"/> between <paramref name="y0"/> and <paramref name="y1"/>.</summary>
    public static JoineryBox Prism(string role, IReadOnlyList<Vec2> raw, double y0, double y1)
    {
        var p = Clean(raw);
        return new JoineryBox(role,
            new Vec3(p.Min(v => v.X), Math.Min(y0, y1), p.Min(v => v.Y)),
            new Vec3(p.Max(v => v.X), Math.Max(y0, y1), p.Max(v => v.Y)),
            p, null);
    }

    /// <summary>The loop without repeated points, and without a closing point that repeats the first.</summary>
    public static List<Vec2> Clean(IReadOnlyList<Vec2> raw)
    {
        var clean = new List<Vec2>();
        foreach (var p in raw)
        {
            // A point within 1e-7 of the last kept point is dropped. The negated comparison also
            // drops a point whose distance is NaN.
            if (clean.Count != 0 && !((p - clean[^1]).Length > 1e-7)) continue;
            clean.Add(p);
        }

        while (clean.Count > 1 && (clean[0] - clean[^1]).Length <= 1e-7) clean.RemoveAt(clean.Count - 1);
        return clean;
    }

    /// <summary>A bar of <paramref name="width"/> along <paramref name="a"/>–<paramref name="b"/>, or null for a zero-length bar.</summary>
    public static JoineryBox? Bar(string role, Vec2 a, Vec2 b, double width, double y0, double y1)
    {
        var d = b - a;
        // A bar under 1 mm long has no direction to build its sides from.
        if (d.Length < 1e-6) return null;
        var side = new Vec2(-d.Y, d.X).Normalized() * (width / 2);
        return Prism(role, [a + side, b + side, b - side, a - side], y0, y1);
    }

    /// <summary>
    /// The runs a box covers along the line at <paramref name="at"/>: a horizontal line at height
    /// <paramref name="at"/>, or a vertical one at x = <paramref name="at"/> when
    /// <paramref name="vertical"/>. Holes in the profile split the runs.
    /// </summary>
    public static List<(double, double)> Spans(JoineryBox b, double at, bool vertical = false)
    {
        var profile = b.Profile;
        if (profile is null)
        {
            var (lo, hi, from, to) = vertical
                ? (b.Min.X, b.Max.X, b.Min.Z, b.Max.Z)
                : (b.Min.Z, b.Max.Z, b.Min.X, b.Max.X);
            if (!(at >= lo && at <= hi)) return [];
            return [(from, to)];
        }

        var cuts = new List<double>();
        foreach (var ring in (b.Holes ?? Array.Empty<IReadOnlyList<Vec2>>()).Prepend(profile))
        {
            for (int i = 0; i < ring.Count; i++)
            {
                Vec2 p = ring[i], q = ring[(i + 1) % ring.Count];
                var (t, u, v, w) = vertical ? (p.X, q.X, p.Y, q.Y) : (p.Y, q.Y, p.X, q.X);
                // The half-open test, one end at or below the line and the other above, counts a
                // vertex lying exactly on the line once rather than twice, so the cuts stay even.
                if (t <= at && u > at || u <= at && t > at) cuts.Add(v + (w - v) * (at - t) / (u - t));
            }
        }

        cuts.Sort();
        var spans = new List<(double, double)>();
        // Cuts are paired in sorted order under the even-odd rule, so a hole's crossings split the
        // outer run. An odd count leaves its last cut unpaired.
        for (int i = 0; i + 1 < cuts.Count; i += 2) spans.Add((cuts[i], cuts[i + 1]));
        return spans;
    }

    /// <summary>The part of the segment inside the cell, or null when it misses (Liang–Barsky).</summary>
    public static (Vec2 A, Vec2 B)? Clip(Vec2 a, Vec2 b, CellRect r)
    {
        double t0 = 0, t1 = 1;
        var d = b - a;
        foreach (var (p, q) in new[] { (-d.X, a.X - r.X0), (d.X, r.X1 - a.X), (-d.Y, a.Y - r.Z0), (d.Y, r.Z1 - a.Y) })
        {
            // A segment parallel to this side misses the cell when its start lies outside the side
            // (q < 0).
            if (Math.Abs(p) < 1e-12) { if (q < 0) return null; continue; }
            double t = q / p;
            if (p < 0)
            {
                // Entering after the segment has already left means no overlap.
                if (t > t1) return null;
                t0 = Math.Max(t0, t);
            }
            else
            {
                if (t < t0) return null;
                t1 = Math.Min(t1, t);
            }
        }

        return t1 - t0 < 1e-9 ? null : (a + d * t0, a + d * t1);
    }

    /// <summary>The centre lines of a cell's glazing bars for the muntin pattern; none for a cell under 50 mm.</summary>
    public static List<(Vec2 A, Vec2 B)> MuntinLines(JoineryMuntins m, CellRect r)
    {
        var lines = new List<(Vec2 A, Vec2 B)>();
        double w = r.X1 - r.X0, h = r.Z1 - r.Z0;
        // Any cell narrower or shorter than 50 mm gets no bars at all.
        if (w < 0.05 || h < 0.05) return lines;
        int across = Math.Clamp(m.Across, 1, 12), up = Math.Clamp(m.Up, 1, 12);

        switch (m.Pattern)
        {
            case "grid":
                for (int i = 1; i < across; i++)
                {
                    double x = r.X0 + w * i / across;
                    lines.Add((new Vec2(x, r.Z0), new Vec2(x, r.Z1)));
                }
                for (int j = 1; j < up; j++)
                {
                    double z = r.Z0 + h * j / up;
                    lines.Add((new Vec2(r.X0, z), new Vec2(r.X1, z)));
                }
                break;

            case "prairie":
            {
                // The margin is kept between 30 mm and a third of the shorter side, the third
                // winning on a small cell, so the four bars never cross each other.
                double margin = Math.Min(Math.Max(m.Margin, 0.03), Math.Min(w, h) / 3);
                lines.Add((new Vec2(r.X0 + margin, r.Z0), new Vec2(r.X0 + margin, r.Z1)));
                lines.Add((new Vec2(r.X1 - margin, r.Z0), new Vec2(r.X1 - margin, r.Z1)));
                lines.Add((new Vec2(r.X0, r.Z0 + margin), new Vec2(r.X1, r.Z0 + margin)));
                lines.Add((new Vec2(r.X0, r.Z1 - margin), new Vec2(r.X1, r.Z1 - margin)));
                break;
            }

            case "diamond":
            {
                double step = w / across, run = h / 2, reach = run + w;
                // The start of the sweep is pulled back a whole slope's run plus the cell width,
                // so diagonals starting left of the cell still cross into it. Clip trims every
                // line to the cell.
                for (double x = r.X0 - reach; x <= r.X1 + reach + 1e-9; x += step)
                {
                    if (Clip(new Vec2(x, r.Z0), new Vec2(x + run, r.Z1), r) is { } rising) lines.Add(rising);
                    if (Clip(new Vec2(x, r.Z0), new Vec2(x - run, r.Z1), r) is { } falling) lines.Add(falling);
                }
                break;
            }
        }

        return lines;
    }

    /// <summary>
    /// The solids of a headed window's head: the frame ring between the outside edge and the
    /// daylight edge, and — unless the panes run up into the arch — the transom under the spring
    /// line, the fanlight glass and its bars.
    /// </summary>
    public static IEnumerable<JoineryBox> HeadBoxes(JoinerySpec s, double y0, double y1)
    {
        var f = s.Frame;
        double half = s.Width / 2, zs = Spring(s), fw = f.Width;
        var outer = Head(s, 0);
        var inner = Head(s, fw);

        // The ring runs round the outer head, down the left jamb to the spring line, in by the
        // frame width, then back along the inner head. This gives one closed loop with no hole.
        var ring = new List<Vec2> { new(half, zs) };
        ring.AddRange(outer);
        ring.Add(new(-half, zs));
        ring.Add(new(-half + fw, zs));
        ring.Add(new(-half + fw, inner[^1].Y));
        ring.AddRange(Enumerable.Reverse(inner));
        ring.Add(new(half - fw, inner[0].Y));
        ring.Add(new(half - fw, zs));
        yield return Prism("frame", ring, y0, y1);

        if (ArchedPanes(s)) yield break;

        // The transom is never thinner than 20 mm.
        double transom = Math.Max(f.Transom, 0.02);
        yield return new JoineryBox("frame", new Vec3(-half + fw, y0, zs - transom), new Vec3(half - fw, y1, zs), null, null);

        var glass = new List<Vec2> { new(half - fw, zs) };
        // Only inner-head points above the spring line belong to the fanlight.
        glass.AddRange(inner.Where(p => p.Y > zs + 1e-6));
        glass.Add(new(-half + fw, zs));
        if (glass.Count >= 3)
            yield return Prism("glass", glass, f.Offset - s.Sash.GlassThickness / 2, f.Offset + s.Sash.GlassThickness / 2);

        foreach (var bar in FanBars(s, inner, y0, y1)) yield return bar;
    }

    private static IEnumerable<JoineryBox> FanBars(JoinerySpec s, List<Vec2> inner, double y0, double y1)
    {
        string bars = s.Shape?.Bars ?? "none";
        double zs = Spring(s);
        double thin = Math.Max(0.015, s.Frame.Mullion * 0.4);
        // Bars fill the middle 60% of the frame depth, centred on the frame's offset.
        double lo = s.Frame.Offset - (y1 - y0) * 0.3, hi = s.Frame.Offset + (y1 - y0) * 0.3;
        double[] mullions = Joinery.MullionWidths(s);
        var carried = new List<double>();
        int used = 0;

        foreach (var foot in Feet())
        {
            if (bars == "mullions" || bars == "cross")
            {
                // Straight up from the spring line to the head.
                var top = Hit(inner, new Vec2(foot.X, zs), new Vec2(0, 1));
                // carried is filled inside Feet() just before each foot is yielded, so
                // carried[used] already holds this foot's width. The lazy enumeration keeps the
                // two in step, and materialising Feet() first would still pair them in the same
                // order.
                var upright = Bar("frame", foot, top, bars == "mullions" ? carried[used++] : thin, lo, hi);
                if (upright is not null) yield return upright;
                continue;
            }

            var spoke = Bar("frame", new Vec2(0, zs), foot, thin, lo, hi);
            if (spoke is not null) yield return spoke;
        }

        IEnumerable<Vec2> Feet()
        {
            if (bars == "sunburst")
            {
                // Spokes are spread evenly over the half circle. None lie along the spring line,
                // because the angles run from π/(n+1) to πn/(n+1).
                int n = Math.Clamp(s.Shape?.Spokes ?? 5, 1, 24);
                for (int i = 1; i <= n; i++)
                {
                    double a = Math.PI * i / (n + 1);
                    yield return Hit(inner, new Vec2(0, zs), new Vec2(Math.Cos(a), Math.Sin(a)));
                }
            }
            else if (bars == "mullions")
            {
                var cols = Joinery.Grid(s).Item1;
                for (int n = 0; n + 1 < cols.Count; n++)
                {
                    if (mullions[n] > 1e-9)
                    {
                        carried.Add(mullions[n]);
                        // Only columns whose mullion has a real width get an upright. The foot
                        // sits on the mullion's centre line, which is the column's right edge plus
                        // half the mullion.
                        yield return new Vec2(cols[n].Item2 + mullions[n] / 2, zs);
                    }
                }
            }
            else if (bars == "cross")
            {
                yield return new Vec2(0, zs);
            }
        }
    }

    /// <summary>
    /// Where the ray from <paramref name="from"/> along <paramref name="dir"/> first meets the
    /// polyline, or one length of <paramref name="dir"/> along it when it meets nothing.
    /// </summary>
    public static Vec2 Hit(IReadOnlyList<Vec2> line, Vec2 from, Vec2 dir)
    {
        double best = double.MaxValue;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            Vec2 c = line[i], d = line[i + 1] - c;
            double den = Vec2.Cross(dir, d);
            if (Math.Abs(den) < 1e-12) continue;
            double t = Vec2.Cross(c - from, d) / den, u = Vec2.Cross(c - from, dir) / den;
            // t > 1e-9 skips a hit at the ray's own start. The u tolerance keeps hits that land
            // exactly on a vertex between two pieces.
            if (t > 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) best = Math.Min(best, t);
        }

        // When nothing is hit, the result falls back to one length of dir from the start. Callers
        // then get a bar of that length instead of an infinite one.
        return from + dir * (best < double.MaxValue ? best : 1);
    }

    /// <summary>The solids of a circular window: the frame ring, the glass and the bars radiating from its centre.</summary>
    public static List<JoineryBox> RoundBoxes(JoinerySpec s, double y0, double y1)
    {
        var f = s.Frame;
        var boxes = new List<JoineryBox>();
        var outer = Outline(s, 0);
        var inner = Outline(s, f.Width);
        boxes.Add(Prism("frame", outer, y0, y1) with { Holes = [inner] });
        boxes.Add(Prism("glass", inner, f.Offset - s.Sash.GlassThickness / 2, f.Offset + s.Sash.GlassThickness / 2));

        var centre = new Vec2(0, s.Height / 2);
        double width = Math.Max(0.015, f.Mullion * 0.5);
        double lo = f.Offset - (y1 - y0) * 0.3, hi = f.Offset + (y1 - y0) * 0.3;
        // The first point is appended again so Hit, which walks open polylines, also tests the
        // closing edge of the ring.
        var ring = inner.Append(inner[0]).ToList();
        foreach (double angle in Angles())
        {
            var bar = Bar("frame", centre, Hit(ring, centre, new Vec2(Math.Cos(angle), Math.Sin(angle))), width, lo, hi);
            if (bar is not null) boxes.Add(bar);
        }

        return boxes;

        IEnumerable<double> Angles()
        {
            // Bars radiate only for a circle. A custom outline gets a frame and glass but no bars.
            if (!Round(s)) return [];
            return (s.Shape?.Bars ?? "none") switch
            {
                "cross" => [0, Math.PI / 2, Math.PI, 3 * Math.PI / 2],
                "sunburst" => Enumerable.Range(0, Math.Clamp(s.Shape?.Spokes ?? 8, 3, 24))
                    .Select(i => 2 * Math.PI * i / Math.Clamp(s.Shape?.Spokes ?? 8, 3, 24)),
                "mullions" => [Math.PI / 2, 3 * Math.PI / 2],
                _ => [],
            };
        }
    }

    public static readonly string[] Kinds = ["rect", "round", "segmental", "elliptical", "radiused", "pointed", "gable", "circle"];

    public static readonly string[] HeadBars = ["none", "sunburst", "mullions", "cross"];

    public static readonly string[] MuntinPatterns = ["none", "grid", "prairie", "diamond"];

    internal static double SafeAcos(double v) => Math.Acos(Math.Clamp(v, -1, 1));
}
