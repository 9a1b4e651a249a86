using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The 2D register of the entourage: what a person, a tree or a car looks like
/// on the plan, and how a standing silhouette looks in a Front view.</summary>
public static class Entourage2d
{
    // The drawing tiers an item is tagged with.
    public const string Outline  = "outline";
    public const string Abstract = "abstract";
    public const string Detailed = "detailed";

    // ───────────────────────── person ─────────────────────────

    // Body proportions as fractions of the height, x across the body, z up from the ground.
    // Hem is zero where there is no skirt.
    private sealed record Figure(double Head, double HeadZ, double Shoulder, double ShoulderZ,
                                 double Chest, double Hip, double Hem, double Crotch);

    private static Figure FigureOf(string kind) => kind switch
    {
        "child" => new Figure(0.085, 0.90, 0.130, 0.735, 0.075, 0.115, 0,     0.42),
        "woman" => new Figure(0.062, 0.93, 0.117, 0.82,  0.070, 0.100, 0.135, 0.46),
        _       => new Figure(0.063, 0.93, 0.132, 0.82,  0.080, 0.105, 0,     0.46),
    };

    private static Vec2 Polar(double r, double a) => new(r * Math.Cos(a), r * Math.Sin(a));

    private static List<Vec2> Ring(double rx, double ry, int n, double turn = 0) =>
        Enumerable.Range(0, n).Select(i =>
        {
            double a = turn + 2 * Math.PI * i / n;
            return new Vec2(rx * Math.Cos(a), ry * Math.Sin(a));
        }).ToList();

    private static PlanItem Item(IEnumerable<Vec2> pts, bool closed, string mode) =>
        new("symbol", closed, pts.ToList(), Mode: mode);

    private static Silhouette Facing(Vec3 at, string mode, params SilhouetteStroke[] strokes) =>
        new(at, strokes, null, null, mode);

    // The right half (x >= 0) of a shape, mirrored into a whole loop: the right half as given,
    // then the left half back up; points on the axis are not repeated. Closed by the caller.
    private static List<Vec2> Mirrored(IReadOnlyList<Vec2> right)
    {
        var pts = new List<Vec2>(right);
        // The walk goes backwards so the left half runs from the feet back up to the head and the
        // loop closes without crossing itself.
        for (int i = right.Count - 1; i >= 0; i--)
            if (Math.Abs(right[i].X) > 1e-9) pts.Add(new Vec2(-right[i].X, right[i].Y));
        return pts;
    }

    /// <summary>The PLAN footprint of a figure: the shoulders as an ellipse and the head as a
    /// circle in the outline tier, one disc at the shoulder width in the abstract tier.
    /// Every point is mapped through <paramref name="q"/>.</summary>
    public static IEnumerable<PlanItem> PersonPlan(string kind, double height, Func<double, double, Vec2> q)
    {
        var f = FigureOf(kind);
        yield return Item(Ring(f.Shoulder * height, f.Chest * height, 12).Select(p => q(p.X, p.Y)),
            true, Outline);
        yield return Item(Ring(f.Head * height * 0.9, f.Head * height * 0.9, 8).Select(p => q(p.X, p.Y)),
            true, Outline);
        // The abstract mark: one disc at the shoulder width.
        yield return Item(Ring(f.Shoulder * height, f.Shoulder * height, 12).Select(p => q(p.X, p.Y)),
            true, Abstract);
    }

    /// <summary>Front-view silhouette of one person standing on the ground: head, neck,
    /// sloped shoulders, arms, the hip, a flared hem where there is a skirt, and the legs
    /// down to the feet. The abstract tier is a head ring over a shoulder block.</summary>
    public static IEnumerable<Silhouette> PersonSilhouettes(string kind, double height, Vec3 at)
    {
        var f = FigureOf(kind);
        // Everything in this method is a fraction of the height until the body is scaled by
        // height.
        double H = f.Head, S = f.Shoulder, K = f.Hip;

        // Body polygon, right half down from the top of the head to the feet.
        var right = new List<Vec2>();
        // The head arc runs from the top (90°) round to -62°, so the outline leaves the head under
        // the chin and goes on to the neck.
        foreach (double deg in new[] { 90.0, 50, 10, -30, -62 })
        {
            double a = deg * Math.PI / 180;
            right.Add(new Vec2(H * Math.Cos(a), f.HeadZ + H * Math.Sin(a)));
        }
        right.Add(new Vec2(H * 0.42, f.ShoulderZ + 0.025));   // neck
        right.Add(new Vec2(S * 0.82, f.ShoulderZ));           // shoulder top
        right.Add(new Vec2(S, f.ShoulderZ - 0.04));           // armhole
        right.Add(new Vec2(S + 0.008, f.ShoulderZ - 0.20));   // upper arm
        // The crotch point sits 0.010 above the figure's crotch height so the hand and the leg top
        // keep clear of each other.
        double cr = f.Crotch + 0.010;
        right.Add(new Vec2(S - 0.004, cr + 0.020));           // crotch, hand side
        right.Add(new Vec2(S - 0.030, cr));                   // leg top, hand side
        right.Add(new Vec2(K, f.Crotch + 0.070));             // hip
        if (f.Hem > 0)
        {
            right.Add(new Vec2(f.Hem, 0.32));                 // knee line
            right.Add(new Vec2(K * 0.55, 0.31));
        }
        else
            right.Add(new Vec2(K * 0.95, 0.40));              // mid-thigh
        right.Add(new Vec2(K * 0.60, 0.05));                   // ankle
        right.Add(new Vec2(K * 0.75, 0));                      // sole, outside
        right.Add(new Vec2(0.015, 0));                         // sole, inner edge of the foot
        // With a skirt the inside edge rises to the skirt's lower edge at 0.30 rather than to the
        // crotch, so the legs show only below the hem.
        right.Add(new Vec2(0.015, f.Hem > 0 ? 0.30 : f.Crotch));  // crotch, inside leg top

        var body = Mirrored(right).Select(p => p * height).ToList();
        yield return Facing(at, Outline, new SilhouetteStroke(body, true));

        // The abstract tier: head (10 points), shoulders (6 points).
        var head = Ring(H * height, H * height, 10).Select(p => p + new Vec2(0, f.HeadZ * height)).ToList();
        var shoulders = new Vec2[] { new(-S * 0.8, f.ShoulderZ), new(S * 0.8, f.ShoulderZ),
            new(S, f.ShoulderZ - 0.06), new(S * 0.55, 0), new(-S * 0.55, 0), new(-S, f.ShoulderZ - 0.06) };
        yield return Facing(at, Abstract,
            new SilhouetteStroke(head, true),
            new SilhouetteStroke(shoulders.Select(p => p * height).ToList(), true));
    }

    // ───────────────────────── car ─────────────────────────

    /// <summary>A car body: its plan extent from <c>Back</c> to <c>Front</c> along x and
    /// ±<c>HalfWidth</c> across, its side outline as (X, Z) points, the heights of the sill,
    /// the belt line and the roof, the wheels' radius and distance from the origin, and where
    /// the windscreen line crosses the plan.</summary>
    public sealed record CarShape(double Back, double Front, double HalfWidth,
        IReadOnlyList<(double X, double Z)> Profile,
        double Sill,
        double Belt,
        double Top,
        double WheelR, double WheelX,
        double Windscreen);

    /// <summary>A rectangle from <paramref name="x0"/> to <paramref name="x1"/> and
    /// ±<paramref name="hw"/> across, its corners rounded to <paramref name="r"/> in
    /// <paramref name="steps"/> segments each.</summary>
    private static List<Vec2> Rounded(double x0, double x1, double hw, double r, int steps)
    {
        var pts = new List<Vec2>();
        // Corner centres are inset by r and each arc starts a quarter turn on from the last, so
        // the points go round counter-clockwise from the front right corner and the straight sides
        // join up by themselves.
        foreach (var (cx, cy, a0) in new[] { (x1 - r, -hw + r, -Math.PI / 2), (x1 - r, hw - r, 0.0),
                                             (x0 + r, hw - r, Math.PI / 2), (x0 + r, -hw + r, Math.PI) })
            for (int k = 0; k <= steps; k++)
                pts.Add(new Vec2(cx, cy) + Polar(r, a0 + Math.PI / 2 * k / steps));
        return pts;
    }

    /// <summary>The PLAN footprint of a car: the rounded slab and the windscreen line in the
    /// outline tier, a coarser slab in the abstract tier.</summary>
    public static IEnumerable<PlanItem> CarPlan(CarShape c, Func<double, double, Vec2> q)
    {
        // The corner radius is capped at 0.35 and at 40% of the half-width, so it stays below the
        // half-width and Rounded never overlaps opposite corners.
        double r = Math.Min(0.35, c.HalfWidth * 0.4);
        yield return Item(Rounded(c.Back, c.Front, c.HalfWidth, r, 2).Select(p => q(p.X, p.Y)),
            true, Outline);
        double h = c.HalfWidth * 0.82;
        yield return Item(new Vec2[] { new(c.Windscreen, -h), new(c.Windscreen, h) }
            .Select(p => q(p.X, p.Y)), false, Outline);
        yield return Item(Rounded(c.Back, c.Front, c.HalfWidth, r, 1).Select(p => q(p.X, p.Y)),
            true, Abstract);
    }

    /// <summary>Silhouettes of a car: the side outline with its wheel openings and the end
    /// view, in the outline and the abstract tier.</summary>
    /// <param name="axis">The direction of travel, which orients the side and end views.</param>
    public static IEnumerable<Silhouette> CarSilhouettes(CarShape c, Vec3 at, Vec2 axis)
    {
        // One outline: the profile with the two wheels drawn into it. Each wheel opening is an
        // arc of the wheel circle, cut where it meets the sill height.
        var body = new List<Vec2> { new(c.Profile[0].X, c.Profile[0].Z) };
        // Opening half-angle where the wheel circle meets the sill: sin(ang) = (Sill - WheelR) /
        // WheelR, clamped to ±0.95 so Asin stays defined when the sill sits below the axle or
        // above the wheel top.
        double ang = Math.Asin(Math.Clamp((c.Sill - c.WheelR) / c.WheelR, -0.95, 0.95));
        // The rear wheel comes first, so the profile's first point must be at the back and the
        // rest must run on from the front end.
        foreach (double wx in new[] { -c.WheelX, c.WheelX })
            for (int k = 0; k <= 6; k++)
            {
                // The arc runs from π - ang down through the bottom of the wheel to 2π + ang, so
                // both ends sit at the sill height and the opening is cut out of the body line in
                // seven points.
                double a = Math.PI - ang + (Math.PI + 2 * ang) * k / 6;
                body.Add(new Vec2(wx, c.WheelR) + Polar(c.WheelR, a));
            }
        body.AddRange(c.Profile.Skip(1).Select(p => new Vec2(p.X, p.Z)));

        double hw = c.HalfWidth;
        // The end view, mirrored from its right half; the wheel's width is capped at 0.24 m.
        double roofOw = Math.Min(0.24, hw * 0.25);
        // Built as a right half and mirrored, so the end view is symmetric about the centre line;
        // the foot steps inward by roofOw to mark the wheel width.
        var roof = Mirrored(new Vec2[] { new(0, c.Top), new(hw * 0.70, c.Top * 0.985),
            new(hw * 0.86, c.Belt + 0.04), new(hw, c.Belt - 0.04), new(hw, c.Sill + 0.08),
            new(hw - 0.02, c.Sill), new(hw - 0.02, 0), new(hw - 0.02 - roofOw, 0),
            new(hw - 0.02 - roofOw, c.Sill), new(0, c.Sill), });

        yield return new Silhouette(at, new[] { new SilhouetteStroke(body, true) },
            new[] { new SilhouetteStroke(roof, true) },
            axis, Outline);

        // The abstract tier: the profile with every point up to the sill dropped to the
        // ground, and a plain end block.
        var side = c.Profile.Select(p => new Vec2(p.X, p.Z <= c.Sill + 1e-9 ? 0 : p.Z)).ToList();
        var work = new Vec2[]
        {
            new(-hw, 0), new(hw, 0), new(hw, c.Belt),
            new(hw*0.78, c.Top), new(-hw*0.78, c.Top), new(-hw, c.Belt),
        };
        yield return new Silhouette(at, new[] { new SilhouetteStroke(side, true) },
            new[] { new SilhouetteStroke(work.ToList(), true) },
            axis, Abstract);
    }

    // ───────────────────────── plant ─────────────────────────

    /// <summary>A lobed crown outline: <paramref name="lobes"/> lobes of four points each,
    /// the first of them drawn in by <paramref name="notch"/>.</summary>
    private static List<Vec2> Lobes(double r, int lobes, double notch, double turn) =>
        Enumerable.Range(0, lobes * 4).Select(i =>
        {
            double a = turn + 2 * Math.PI * i / (lobes * 4);
            // The four points of each lobe scale as 1 - notch, 1 - notch/4, 1, 1 - notch/4; with
            // notch 0.10 that gives 0.90, 0.975, 1.0, 0.975 of r.
            double scale = new[] { 1 - notch, 1 - notch / 4, 1.0, 1 - notch / 4 }[i % 4];
            return Polar(r * scale, a);
        }).ToList();

    /// <summary>PLAN footprint of a planting: its crown outline by family, turned per seed so
    /// the same species does not read as cloned; a plain circle in the abstract tier; a
    /// cross at the stem of a tree; and the species' drawn symbol in the detailed tier.
    /// Ground cover and grass get nothing.</summary>
    public static IEnumerable<PlanItem> PlantPlan(Species sp, Vec2 at, double r, int seed)
    {
        var family = sp.DrawnAs;
        // Ground cover and grass draw nothing, so no seeded turn and no symbol are made for them.
        if (family is "ground" || sp.Type == "grass") yield break;

        var rnd = new SiteGeometry.Random(seed);
        // One random value picks the turn, so each seed gives the same orientation on every run.
        double turn = rnd.Next() * 2 * Math.PI;

        List<Vec2> crown = family switch
        {
            "broadleaf" => Lobes(r, 7, 0.10, turn),
            "shrub"     => Lobes(r, 6, 0.14, turn),
            "fir"       => Enumerable.Range(0, 20).Select(i => Polar(r * (i % 2 == 0 ? 1 : 0.8),
                              turn + Math.PI * i / 10)).ToList(),
            "pine"      => Enumerable.Range(0, 24).Select(i => Polar(r * (i % 2 == 0 ? 1 : 0.95),
                              turn + Math.PI * i / 12)).ToList(),
            "hedge"     => Ring(r, r, 12),
            _           => Ring(r, r, 16, turn),
        };
        yield return Item(crown.Select(p => p + at), true, Outline);
        yield return Item(Ring(r, r, sp.Type == "tree" ? 16 : 12).Select(p => p + at), true, Abstract);

        if (sp.Type == "tree")
        {
            // The stem cross arm is 10% of the spread, kept between 0.10 and 0.30; a spread of 2
            // gives 0.20.
            double stem = Math.Clamp(r * 0.10, 0.10, 0.30);
            foreach (var m in new[] { Outline, Abstract })
            {
                yield return new PlanItem("symbol", false,
                    new[] { at + new Vec2(-stem, 0), at + new Vec2(stem, 0) }, Mode: m);
                yield return new PlanItem("symbol", false,
                    new[] { at + new Vec2(0, -stem), at + new Vec2(0, stem) }, Mode: m);
            }
        }

        // The species' drawn symbol, in the detailed tier.
        foreach (var p in Plantings.Symbol(family, at, r, seed))
            yield return p with { Mode = Detailed };
    }

    /// <summary>Elevation silhouette of a planting of height <paramref name="h"/> and spread
    /// <paramref name="r"/>: a mound for a bush (boxed for a hedge), stacked tiers for a fir,
    /// and otherwise a crown on a trunk. Ground cover and grass get nothing.</summary>
    public static IEnumerable<Silhouette> PlantSilhouettes(Species sp, Vec3 at, double h, double r)
    {
        var family = sp.DrawnAs;
        if (family is "ground" || sp.Type == "grass") yield break;

        // Bushes end here; the trunk and crown code below is only for trees and other families.
        if (sp.Type == "bush")
        {
            List<Vec2> mound = family == "hedge"
                ? new List<Vec2> { new(r, 0), new(r, h * 0.85), new(r * 0.85, h),
                                   new(-r * 0.85, h), new(-r, h * 0.85), new(-r, 0) }
                : Enumerable.Range(0, 13).Select(i =>
                {
                    double a = Math.PI * i / 12;
                    // Odd points of a shrub mound are pulled in to 95%, which makes the edge
                    // slightly lumpy.
                    double k = family == "shrub" && i % 2 == 1 ? 0.95 : 1;
                    return new Vec2(r * k * Math.Cos(a), h * k * Math.Sin(a));
                }).ToList();
            yield return Facing(at, Outline, new SilhouetteStroke(mound, true));

            var dome = Enumerable.Range(0, 9)
                .Select(i => new Vec2(r * Math.Cos(Math.PI * i / 8), h * Math.Sin(Math.PI * i / 8))).ToList();
            yield return Facing(at, Abstract, new SilhouetteStroke(dome, true));
            yield break;
        }

        // Trunk half-width is 6% of the spread, kept between 0.08 and 0.25.
        double trunk = Math.Clamp(r * 0.06, 0.08, 0.25);
        if (family == "fir")
        {
            // The lowest fir tier reaches out to the full spread at 12% of the height, just above
            // where the trunk shows.
            double z0 = h * 0.12;
            var tiers = Mirrored(new Vec2[] { new(0, h), new(r * 0.5, h * 0.63), new(r * 0.3, h * 0.65),
                new(r * 0.75, h * 0.38), new(r * 0.45, h * 0.4), new(r, z0), new(trunk, h * 0.1), new(trunk, 0) });
            yield return Facing(at, Outline, new SilhouetteStroke(tiers, true));
            yield return Facing(at, Abstract,
                new SilhouetteStroke(new Vec2[] { new(r, z0), new(0, h), new(-r, z0) }, true),
                new SilhouetteStroke(new Vec2[] { new(0, 0), new(0, z0) }, false));
            yield break;
        }

        // Where the crown starts: 55% of the height for pines, 30% for fruit trees and 35%
        // otherwise; zc and ry fit an ellipse from there to the top.
        double crownBase = h * (family == "pine" ? 0.55 : family == "fruit" ? 0.30 : 0.35);
        double zc = (crownBase + h) / 2, ry = (h - crownBase) / 2, rx = r;
        // The crown arc is cut where its width equals the trunk, so it meets the trunk sides; the
        // 0.9 cap keeps Acos defined when the trunk is wider than the crown.
        double open = Math.Acos(Math.Min(0.9, trunk / rx));

        // The crown from the trunk's right side over the top to its left side.
        var crown = new List<Vec2> { new(trunk, 0) };
        for (int j = 0; j <= 28; j++)
        {
            // The angle runs from -open to π + open, one sweep from the right trunk side over the
            // top to the left, 29 points.
            double a = -open + (Math.PI + 2 * open) * j / 28;
            // Broadleaf crowns swell by up to 5%, following |sin| of the swept angle, and pines
            // alternate full and 94% radius; other families keep a smooth ellipse.
            double k = family == "broadleaf" ? 0.95 + 0.05 * Math.Abs(Math.Sin(3.5 * (a + open)))
                     : family == "pine" ? (j % 2 == 0 ? 1 : 0.94)
                     : 1;
            crown.Add(new Vec2(rx * k * Math.Cos(a), zc + ry * k * Math.Sin(a)));
        }
        crown.Add(new Vec2(-trunk, 0));
        yield return Facing(at, Outline, new SilhouetteStroke(crown, true));

        yield return Facing(at, Abstract,
            new SilhouetteStroke(Ring(rx, ry, 12).Select(p => p + new Vec2(0, zc)).ToList(), true),
            new SilhouetteStroke(new Vec2[] { new(0, 0), new(0, zc - ry) }, false));
    }
}
