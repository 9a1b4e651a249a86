namespace Zensaren.Furniture;

/// Builds the pieces and the plan symbol for each furniture kind: a sofa's base,
/// cushions and separated back, a bed's frame, mattress and pillows, a cabinet's
/// plinth and recessed front panels, a table's top on legs. The same pieces build
/// the material models.
public static class FurnitureBodies
{
    private const string Sym = "symbol";

    /// A hand-oriented piece flips across its mirror plane.
    public static bool Handed(Spec s) =>
        (s.Kind.Key == "cornerSofa" && s.Str("corner", "") == "right") || KitchenLayouts.Handed(s);

    /// Build the kind's pieces. `length` overrides the kitchen's run length (the
    /// command's length input, which can differ from the shape's W).
    public static void Build(Builder b, Spec s, double? length = null)
    {
        switch (s.Kind.Key)
        {
            case "sofa": Sofa(b, s, s.Int("seats", 3), s.Str("arms", ""), s.Str("chaise", "")); return;
            case "armchair": Sofa(b, s, 1, "both", "none"); return;
            case "cornerSofa": CornerSofa(b, s); return;
            case "chair": Chair(b, s); return;
            case "bed": Bed(b, s); return;
            case "bedside": Cabinet(b, s, s.Bool("legs") ? 0.14 : 0.04, s.Int("drawers", 2), 1); return;
            case "wardrobe": Wardrobe(b, s); return;
            case "chest": Cabinet(b, s, s.Bool("legs") ? 0.14 : 0.06, s.Int("rows", 4), s.Int("columns", 1)); return;
            case "bookcase": Bookcase(b, s); return;
            case "sideboard": Sideboard(b, s); return;
            case "table": Table(b, s, false); return;
            case "coffeeTable": Table(b, s, true); return;
            case "desk": Desk(b, s); return;
            // Kitchens use the length input when it is given, otherwise W. This matches what
            // Footprint reports.
            case "kitchen": Kitchen(b, s, length ?? s.W); return;
            case "casework": Casework.Build(b, s); return;
            case "model": FurnitureModels.Build(b, s); return;
        }
        // Kinds not matched above fall through to sanitary ware. An unknown non-sanitary kind
        // builds nothing.
        if (Sanitary.Is(s.Kind)) Sanitary.Build(b, s);
    }

    /// The footprint a placement reserves for this build — the kitchen's actual
    /// footprint (its depth by its layout, its run by its length input); the size
    /// spec's own others. Keeps every dependent's one source of truth.
    public static (double W, double D) Footprint(Spec s, double? length)
        => s.Kind.Key == "kitchen"
            ? (length ?? s.W, KitchenLayouts.Depth(s))
            : s.Kind.Key == "model" ? FurnitureModels.SizeOf(s, FurnitureModels.Of(s)) switch { var (w, d, _) => (w, d) }
            : (s.W, s.D);

    // Sofa family

    private static string Swap(string side) => side switch { "left" => "right", "right" => "left", _ => side };

    private static void Sofa(Builder b, Spec s, int seats, string arms, string chaise)
    {
        double W = s.W, D = s.D, H = s.H, ArmW = s.Num("armWidth", 0.18), SeatH = s.Num("seatHeight", 0.43);
        bool legs = s.Bool("legs");
        double h = legs ? 0.08 : 0.015;
        // The back's depth is capped at a quarter of D, and at 0.24. For D = 0.9 this gives 0.225.
        double backH = Math.Min(0.24, D * 0.25);                    // the back's depth
        // Arm height sits 0.2 above the seat, but always at least 0.05 below the overall height H.
        double back = Math.Min(H - 0.05, SeatH + 0.2);              // arm height
        bool lArm = arms == "both" || arms == "left", rArm = arms == "both" || arms == "right";
        double x0 = -W / 2 + (lArm ? ArmW : 0), x1 = W / 2 - (rArm ? ArmW : 0);
        double chL = s.Num("chaiseLength", 0.75);
        // Seats below 1 divide by 1. With zero seats the loop never runs and only the base, arms
        // and back are built.
        double pitch = (x1 - x0) / Math.Max(1, seats);
        // The chaise spans one seat pitch, measured from the outer edge past the arm. For example,
        // with W = 2.2, both arms 0.18 and 3 seats, pitch = 1.84/3 ≈ 0.613, so a left chaise runs
        // from -1.1 to -0.92+0.613 ≈ -0.307.
        var chx = chaise == "left" ? (lo: -W / 2, hi: x0 + pitch)
                : chaise == "right" ? (lo: x1 - pitch, hi: W / 2) : (((double lo, double hi)?)null);
        b.Block("upholstery", -W / 2, W / 2, -D / 2, D / 2, h, SeatH - 0.12, 0.03);                 // the one-piece base
        // The chaise base overlaps the main base by 0.03 at y = -D/2 so the two read as one mass.
        if (chx is not null) b.Block("upholstery", chx.Value.lo, chx.Value.hi, -D / 2 - chL, -D / 2 + 0.03, h, SeatH - 0.12, 0.03);
        if (lArm) b.Block("upholstery", -W / 2, -W / 2 + ArmW, -D / 2, D / 2, h, back, 0.05);
        if (rArm) b.Block("upholstery", W / 2 - ArmW, W / 2, -D / 2, D / 2, h, back, 0.05);
        b.Block("upholstery", x0, x1, D / 2 - backH, D / 2, h, H, 0.05);                            // the separated back
        for (int i = 0; i < seats; i++)                            // each with its own back panel
        {
            double x = x0 + i * pitch + 0.004, X = x0 + (i + 1) * pitch - 0.004;
            // Seat cushions lying wholly inside the chaise span (1e-6 tolerance) reach forward to
            // the chaise's front. The others stop at the base front.
            double zSink = chx is { } c && x >= c.lo - 1e-6 && X <= c.hi + 1e-6 ? -D / 2 - chL + 0.02 : -D / 2 + 0.02;    // a chaise cushion sinks to its own length
            b.Block("upholstery", x, X, zSink, D / 2 - backH, SeatH - 0.12, SeatH, 0.06);
            b.Block("upholstery", x, X, D / 2 - backH - 0.15, D / 2 - backH, SeatH, Math.Min(H - 0.03, SeatH + 0.4), 0.06);
            // Joint lines begin at the second seat. If the joint sits strictly inside the chaise
            // span, the line starts at the chaise front, so a joint on the chaise edge stops at
            // the base front.
            if (i > 0) b.Line(Sym, (x - 0.004, chx is { } cl && x - 0.004 > cl.lo && x - 0.004 < cl.hi ? -D / 2 - chL : -D / 2), (x - 0.004, D / 2 - backH));
        }
        if (legs) foreach (var (lx, ly) in new[] { (-W / 2 + 0.06, -D / 2 + 0.06), (W / 2 - 0.06, -D / 2 + 0.06), (-W / 2 + 0.06, D / 2 - 0.06), (W / 2 - 0.06, D / 2 - 0.06) }
                .Concat(chx is { } cc ? new (double x, double y)[] { (cc.lo + 0.06, -D / 2 - chL + 0.06), (cc.hi - 0.06, -D / 2 - chL + 0.06) } : []))
                b.Cylinder("metal", lx, ly, 0.018, 0, h);                                   // cushions are the read otherwise
        // The plan: the outline (with the chaise), the back's front edge, the arms' inner edges.
        if (chx is { } k)
        {
            var (l, r) = k;
            // Which outline is drawn depends on whether the chaise starts at the left outer edge.
            // A right chaise takes the second outline.
            b.Loop(Sym, l <= -W / 2 + 1e-6
                ? [(-W / 2, -D / 2 - chL), (r, -D / 2 - chL), (r, -D / 2), (W / 2, -D / 2), (W / 2, D / 2), (-W / 2, D / 2)]
                : [(-W / 2, -D / 2), (l, -D / 2), (l, -D / 2 - chL), (W / 2, -D / 2 - chL), (W / 2, D / 2), (-W / 2, D / 2)]);   // the chaise projects past the front
            // The front edge behind the chaise is drawn between the inner arm faces, or between
            // the chaise edges, whichever side is not outer.
            b.Line(Sym, (l <= -W / 2 + 1e-6 ? x0 : l, -D / 2), (r >= W / 2 - 1e-6 ? x1 : r, -D / 2));
        }
        else b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2, 0.03);
        b.Line(Sym, (x0, D / 2 - backH), (x1, D / 2 - backH));
        // Arm lines follow the chaise's projection only on the side where the chaise reaches the
        // outer edge.
        if (lArm) b.Line(Sym, (x0, chx is { } c && c.lo <= -W / 2 + 1e-6 ? -D / 2 - chL : -D / 2), (x0, D / 2));
        if (rArm) b.Line(Sym, (x1, chx is { } c && c.hi >= W / 2 - 1e-6 ? -D / 2 - chL : -D / 2), (x1, D / 2));
        if (chx is { } ch)
        {
            if (lArm && chaise == "left") b.Line(Sym, (-W / 2, -D / 2 - chL), (x0, -D / 2 - chL));              // the left arm over the chaise
            if (rArm && chaise == "right") b.Line(Sym, (x1, -D / 2 - chL), (W / 2, -D / 2 - chL));
        }
    }

    /// An L corner sofa — the plan as drawn: the full width at both ends of the L,
    /// seats and backs along each arm running to the inner corner, and the foot
    /// read across the other arm's doubled depth.

    private static void CornerSofa(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H, ArmW = s.Num("armWidth", 0.15), SeatH = s.Num("seatHeight", 0.43);
        // Each arm projects at least D + 0.4, so the back arm always reaches past the foot end's
        // depth.
        double L = Math.Max(D + 0.4, s.Num("cornerLength", 1.9));     // each arm's projection from the back wall
        // Base about the X axis: at the right, the model's left end steps onto the back wall.
        string arms = Handed(s) ? Swap(s.Str("arms", "")) : s.Str("arms", "");
        bool L1Arm = arms == "both" || arms == "right", L2Arm = arms == "both" || arms == "left";
        bool legs = s.Bool("legs");
        double h = legs ? 0.08 : 0.015;
        double backH = Math.Min(0.24, D * 0.25), back = Math.Min(H - 0.05, SeatH + 0.2);
        // zj lies below -D/2 whenever L > D, which the clamp above guarantees.
        double zj = D / 2 - L;                               // the inner corner's y
        double p = W / 2 - (L1Arm ? ArmW : 0);               // the L2 arm's outer x
        double q = zj + (L2Arm ? ArmW : 0);                  // the L1 arm's outer y
        b.Block("upholstery", -W / 2, W / 2, -D / 2, D / 2, h, SeatH - 0.12, 0.03);                       // the foot end
        b.Block("upholstery", -W / 2, -W / 2 + D, zj, -D / 2 + 0.03, h, SeatH - 0.12, 0.03);              // the back arm's end
        b.Block("upholstery", -W / 2 + backH, p, D / 2 - backH, D / 2, h, H, 0.05);       // the foot back, to the corner
        b.Block("upholstery", -W / 2, -W / 2 + backH, q, D / 2, h, H, 0.05);              // the back arm's back, to the corner
        if (L1Arm) b.Block("upholstery", W / 2 - ArmW, W / 2, -D / 2, D / 2, h, back, 0.05);              // the foot end's arm
        if (L2Arm) b.Block("upholstery", -W / 2, -W / 2 + D, zj, zj + ArmW, h, back, 0.05);               // the back end's arm
        // L1 (the foot arm): `seats` cushions across its doubled depth, each with its own back panel.
        int seats = Math.Max(1, s.Int("seats", 2));
        // Foot-arm cushions fill the space from the back arm's far edge to the arm. The corner bay
        // between the back and farZ takes one cushion of its own.
        double cornerZ = -W / 2 + backH, farZ = -W / 2 + D, pitch = (p - farZ) / seats;   // the corner bay, the back arm's far cushion
        b.Block("upholstery", cornerZ + 0.004, farZ - 0.004, -D / 2 + 0.02, D / 2 - backH, SeatH - 0.12, SeatH, 0.06);
        for (int i = 0; i < seats; i++)
        {
            double x = farZ + i * pitch + 0.004, X = farZ + (i + 1) * pitch - 0.004;
            b.Block("upholstery", x, X, -D / 2 + 0.02, D / 2 - backH, SeatH - 0.12, SeatH, 0.06);
            b.Block("upholstery", x, X, D / 2 - backH - 0.15, D / 2 - backH, SeatH, Math.Min(H - 0.03, SeatH + 0.4), 0.06);  // cushion tops under a back feel
            b.Line(Sym, (x - 0.004, -D / 2), (x - 0.004, D / 2 - backH));        // cushion joints read the seating
        }
        // L2 (the back arm): cushions along its length, each with its own back panel.
        int depth = Math.Max(1, (int)Math.Round((-D / 2 - q) / 0.7));
        double dpitch = (-D / 2 - q) / depth;
        for (int i = 0; i < depth; i++)
        {
            // Cushions step downward in y from the foot end's front, with a 0.004 gap at each end.
            double y = -D / 2 - i * dpitch - 0.004, Y = -D / 2 - (i + 1) * dpitch + 0.004;
            b.Block("upholstery", cornerZ + 0.004, farZ - 0.02, Y, y, SeatH - 0.12, SeatH, 0.06);
            b.Block("upholstery", cornerZ, cornerZ + 0.15, Y, y, SeatH, Math.Min(H - 0.03, SeatH + 0.4), 0.06);
            b.Line(Sym, (cornerZ, y + 0.004), (farZ, y + 0.004));
        }
        if (legs) foreach (var (lx, ly) in new[] { (-W / 2 + 0.06, D / 2 - 0.06), (W / 2 - 0.06, D / 2 - 0.06),
            (W / 2 - 0.06, -D / 2 + 0.06), (-W / 2 + D - 0.06, -D / 2 + 0.06), (-W / 2 + 0.06, zj + 0.06), (-W / 2 + D - 0.06, zj + 0.06) })
            b.Cylinder("metal", lx, ly, 0.018, 0, h);                                       // cushions are the read otherwise
        // The silhouette plan: the two join at the corner — one L, the assembly's own
        // reading rule. One wall outline, the corner key, the join the one solid line.
        b.Loop(Sym, (-W / 2, zj), (farZ, zj), (farZ, -D / 2), (W / 2, -D / 2), (W / 2, D / 2), (-W / 2, D / 2));
        b.Line(Sym, (farZ, q), (farZ, D / 2 - backH), (p, D / 2 - backH));   // the corner: heads and backs
        if (L1Arm) b.Line(Sym, (p, -D / 2), (p, D / 2));                        // the foot end's arm
        if (L2Arm) b.Line(Sym, (-W / 2, q), (farZ, q));                         // the back end's arm
    }

    // Seating

    private static void Chair(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H, SeatH = s.Num("seatHeight", 0.46), t = 0.032;
        foreach (var (x, y) in new[] { (-W / 2 + 0.03, -D / 2 + 0.03), (W / 2 - 0.03, -D / 2 + 0.03) })   // front legs
            b.Block("body", x - t / 2, x + t / 2, y - t / 2, y + t / 2, 0, SeatH - 0.03);
        foreach (double x in new[] { -W / 2 + 0.03, W / 2 - 0.03 })                                        // back posts
            b.Block("body", x - t / 2, x + t / 2, D / 2 - 0.04, D / 2 - 0.04 + t, 0, H);
        // An upholstered seat board stops 0.005 short so the pad above can start on it.
        b.Block("body", -W / 2, W / 2, -D / 2, D / 2 - 0.03, SeatH - 0.03, SeatH - (s.Bool("upholstered") ? 0.005 : 0), 0.015);
        if (s.Bool("upholstered")) b.Block("upholstery", -W / 2 + 0.01, W / 2 - 0.01, -D / 2 + 0.01, D / 2 - 0.05, SeatH - 0.005, SeatH + 0.035, 0.02);
        // The back rail always starts at least 0.1 above the seat, even when H - 0.3 is lower.
        b.Block("body", -W / 2 + 0.03 + t / 2, W / 2 - 0.03 - t / 2, D / 2 - 0.035, D / 2 - 0.012, Math.Max(SeatH + 0.1, H - 0.3), H - 0.01, 0.01);
        if (s.Bool("arms")) foreach (double x in new[] { -W / 2, W / 2 - 0.04 })
        {
            b.Block("body", x, x + 0.04, -D / 2 + 0.06, D / 2 - 0.04, SeatH + 0.2, SeatH + 0.23, 0.01);
            b.Block("body", x + 0.005, x + 0.035, -D / 2 + 0.07, -D / 2 + 0.1, SeatH, SeatH + 0.2);
        }
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2 - 0.03, 0.02);
        b.PlanRect(Sym, -W / 2 + 0.03, W / 2 - 0.03, D / 2 - 0.035, D / 2 - 0.012);
    }

    // Beds

    private static void Bed(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H, matt = s.Num("mattressHeight", 0.5);
        double hb = s.Bool("headboard") ? 0.08 : 0, fb = s.Bool("footboard") ? 0.04 : 0;
        double yTop = D / 2 - hb, yBot = -D / 2 + fb;                                   // the mattress's ends
        b.Block("body", -W / 2, W / 2, yBot, yTop, 0.06, matt - 0.2, 0.01);             // frame
        foreach (var (x, y) in new[] { (-W / 2 + 0.05, yBot + 0.05), (W / 2 - 0.05, yBot + 0.05), (-W / 2 + 0.05, yTop - 0.05), (W / 2 - 0.05, yTop - 0.05) })
            b.Block("body", x - 0.025, x + 0.025, y - 0.025, y + 0.025, 0, 0.06);
        b.Block("linen", -W / 2 + 0.015, W / 2 - 0.015, yBot + 0.015, yTop - 0.01, matt - 0.2, matt, 0.06);   // mattress
        if (hb > 0) b.Block("upholstery", -W / 2, W / 2, yTop, D / 2, 0.06, Math.Max(H, matt + 0.15), 0.03);   // padded head
        if (fb > 0) b.Block("body", -W / 2, W / 2, -D / 2, yBot, 0.06, matt + 0.08, 0.01);                     // low footboard
        // Pillows across the head and the duvet's fold at the matching point — they
        // belong together (a two-pillow sketch with a three-pillow cover looks wrong).
        int pillows = Math.Clamp(s.Int("pillows", 2), 0, 4);
        // A bed narrower than 1.2 takes at most one pillow. The count is clamped to 0..4 first.
        if (W < 1.2) pillows = Math.Min(pillows, 1);
        // Pillows share the width minus 0.04 margins. For W = 1.6 and 2 pillows, pw = 0.76.
        double pw = pillows > 0 ? (W - 0.08) / pillows : 0;
        for (int i = 0; i < pillows; i++)
        {
            double px = -W / 2 + 0.04 + i * pw + 0.02, pxe = -W / 2 + 0.04 + (i + 1) * pw - 0.02;
            b.Block("linen", px, pxe, yTop - 0.5, yTop - 0.06, matt, matt + 0.12, 0.07);
            b.PlanRect(Sym, px, pxe, yTop - 0.5, yTop - 0.06, 0.07);
        }
        // The duvet fold sits below the pillows when there are any, otherwise 0.25 from the head.
        double fold = yTop - (pillows > 0 ? 0.6 : 0.25);
        if (s.Bool("duvet"))
        {
            b.Block("upholstery", -W / 2 + 0.005, W / 2 - 0.005, yBot + 0.005, fold - 0.3, matt, matt + 0.05, 0.04);  // lower quilt (floor tone)
            b.Block("linen", -W / 2 + 0.005, W / 2 - 0.005, fold - 0.3, fold, matt, matt + 0.07, 0.04);               // folded part (linen tone)
            b.Line(Sym, (-W / 2, fold), (W / 2, fold));                         // the fold edge in plan
            // The return flap runs from the quilt's edge across to the fold's right end.
            b.Line(Sym, (-W / 2, fold - 0.3), (W / 2 - 0.45, fold - 0.3), (W / 2, fold));   // return flap
        }
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2);
        if (hb > 0) b.Line(Sym, (-W / 2, yTop), (W / 2, yTop));                      // headboard line
        if (fb > 0) b.Line(Sym, (-W / 2, yBot), (W / 2, yBot));
    }

    // Storage

    private static void Cabinet(Builder b, Spec s, double baseH, int rows, int cols)
    {
        double W = s.W, D = s.D, H = s.H;
        bool legs = s.Bool("legs");
        // The carcass starts 0.018 behind the front, leaving room for the fronts, which are 0.018
        // thick at y = -D/2.
        b.Block("body", -W / 2, W / 2, -D / 2 + 0.018, D / 2, baseH, H, 0.003);         // the carcass face (over the base)
        if (legs) foreach (var (lx, ly) in new[] { (-W / 2 + 0.04, -D / 2 + 0.05), (W / 2 - 0.04, -D / 2 + 0.05), (-W / 2 + 0.04, D / 2 - 0.04), (W / 2 - 0.04, D / 2 - 0.04) })
                b.Cylinder("metal", lx, ly, 0.015, 0, baseH);
        else b.Block("body", -W / 2 + 0.02, W / 2 - 0.02, -D / 2 + 0.06, D / 2, 0, baseH);       // a plinth
        Fronts(b, -W / 2, W / 2, baseH, H, -D / 2, rows, Math.Max(1, cols), drawers: true);
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2);
        b.Line(Sym, (-W / 2, -D / 2 + 0.018), (W / 2, -D / 2 + 0.018));                 // the carcass face in plan
    }

    /// A grid of recessed front panels with their handles/pulls — drawers read as
    /// horizontal strips with a centre pull, door columns with a pull near the
    /// meeting stile.
    private static void Fronts(Builder b, double x0, double x1, double z0, double z1, double y,
        int rows, int cols, bool drawers, double gap = 0.003)
    {
        // Empty grids, or bands lower than 0.05, produce no fronts at all.
        if (rows < 1 || cols < 1 || z1 - z0 < 0.05) return;
        double dw = (x1 - x0) / cols, dh = (z1 - z0) / rows;
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < cols; col++)
            {
                double fx0 = x0 + col * dw + gap / 2, fx1 = x0 + (col + 1) * dw - gap / 2;
                double fz0 = z0 + row * dh + gap / 2, fz1 = z0 + (row + 1) * dh - gap / 2;
                b.Block("fronts", fx0, fx1, y, y + 0.018, fz0, fz1, 0.002);
                double cx = (fx0 + fx1) / 2;
                // A drawer pull is centred, sits just below the top edge, and is capped at a
                // quarter of the width and a third of the height.
                if (drawers) b.Block("metal", cx - Math.Min(0.06, dw / 4), cx + Math.Min(0.06, dw / 4), y - 0.025, y, fz1 - Math.Min(0.05, dh / 3) - 0.006, fz1 - Math.Min(0.05, dh / 3) + 0.006);
                else
                {
                    // Pairs of doors put their pulls at the meeting stile: even columns at their
                    // right edge unless last, odd ones at their left.
                    double hx = col % 2 == 0 && col < cols - 1 ? fx1 - 0.04 : fx0 + 0.04;
                    b.Block("metal", hx - 0.006, hx + 0.006, y - 0.025, y, (fz0 + fz1) / 2 - Math.Min(0.12, dh / 4), (fz0 + fz1) / 2 + Math.Min(0.12, dh / 4));
                }
            }
    }

    // Wardrobe

    private static void Wardrobe(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H, plinth = s.Num("plinth", 0.08);
        int doors = Math.Max(1, s.Int("doors", 3)), drawers = s.Int("drawers", 0);
        bool sliding = s.Str("opening", "") == "sliding";
        // Sliding doors run a track depth (a few cm) behind the fronts; the hung kind
        // sit flush, like the cabinets.
        double frontY = sliding ? 0.045 : 0.018;
        b.Block("body", -W / 2, W / 2, -D / 2 + frontY, D / 2, plinth, H, 0.002);                 // carcass
        if (plinth > 0) b.Block("body", -W / 2 + 0.01, W / 2 - 0.01, -D / 2 + 0.06, D / 2, 0, plinth);
        // The drawer band is 0.22 per drawer but never more than 40% of the height above the
        // plinth.
        double dh = drawers > 0 ? Math.Min(0.22 * drawers, (H - plinth) * 0.4) : 0;
        if (drawers > 0) Fronts(b, -W / 2, W / 2, plinth, plinth + dh, -D / 2 + frontY - 0.018, drawers, 1, drawers: true);
        if (sliding)
        {
            // Two tracks: even leaves in front, odd leaves on the track behind, so
            // neighbouring leaves overlap by one stile.
            double dw = (W + 0.03 * (doors - 1)) / doors;           // door widths; leaves overlap by one stile
            for (int i = 0; i < doors; i++)
            {
                double dx = -W / 2 + i * (dw - 0.03);
                // Even leaves sit on the front track. Odd leaves sit 0.024 behind, so neighbours
                // can overlap.
                double dy = i % 2 == 0 ? -D / 2 : -D / 2 + 0.024;
                b.Block("fronts", dx, dx + dw, dy, dy + 0.02, plinth + dh + 0.003, H - 0.003, 0.002);
                b.Line(Sym, (dx, dy + 0.01), (dx + dw, dy + 0.01));
            }
        }
        else
        {
            Fronts(b, -W / 2, W / 2, plinth + dh, H, -D / 2, 1, doors, drawers: false);
            // Door division ticks are drawn only for hung doors, as short stubs from the front.
            for (int i = 1; i < doors; i++) { double x = -W / 2 + i * W / doors; b.Line(Sym, (x, -D / 2), (x, -D / 2 + 0.06)); }   // each door's hang end
            b.Line(Sym, (-W / 2, -D / 2 + 0.018), (W / 2, -D / 2 + 0.018));                 // the carcass line in plan
        }
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2);
        b.Line("dashed", (-W / 2 + 0.05, frontY / 2), (W / 2 - 0.05, frontY / 2));             // hanging rail in plan
    }

    // Bookcase

    private static void Bookcase(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H, t = 0.018;
        // The glazed/door band defaults to 0, which means no doors. It is capped 0.2 below the
        // top, and only bands over 0.1 get fronts.
        double doorH = Math.Min(s.Num("doorsHeight", 0), H - 0.2);
        int shelves = Math.Max(1, s.Int("shelves", 5));
        b.Block("body", -W / 2, -W / 2 + t, -D / 2, D / 2, 0, H);                       // sides
        b.Block("body", W / 2 - t, W / 2, -D / 2, D / 2, 0, H);
        b.Block("body", -W / 2 + t, W / 2 - t, -D / 2, D / 2, H - t, H);                // top
        b.Block("body", -W / 2 + t, W / 2 - t, -D / 2 + 0.02, D / 2, 0, 0.06);          // plinth
        b.Block("body", -W / 2 + t, W / 2 - t, -D / 2 + 0.02, D / 2, 0.06, 0.06 + t);   // base plank
        b.Block("body", -W / 2 + t, W / 2 - t, D / 2 - 0.006, D / 2, 0.06 + t, H - t);  // back panel
        // Shelves split the clear height between the base plank and the top into shelves + 1 equal
        // spans.
        double span = (H - t - 0.06 - t) / (shelves + 1);
        for (int i = 1; i <= shelves; i++)
        {
            double z = 0.06 + t + i * span;
            b.Block("body", -W / 2 + t, W / 2 - t, -D / 2 + 0.02, D / 2 - 0.006, z - t / 2, z + t / 2);
        }
        // The doors sit in front of the carcass at y = -D/2 - 0.018. Anything wider than 0.6 gets
        // a pair.
        if (doorH > 0.1) Fronts(b, -W / 2 + 0.001, W / 2 - 0.001, 0.06, doorH, -D / 2 - 0.018, 1, W > 0.6 ? 2 : 1, false);
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2);
        b.Line(Sym, (-W / 2 + t, -D / 2), (-W / 2 + t, D / 2 - 0.006), (W / 2 - t, D / 2 - 0.006), (W / 2 - t, -D / 2));
    }

    // Sideboard

    private static void Sideboard(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H;
        bool legs = s.Bool("legs");
        double baseH = legs ? 0.16 : 0.06;
        int doors = s.Int("doors", 3), drawers = s.Int("drawers", 3);
        b.Block("body", -W / 2, W / 2, -D / 2 + 0.018, D / 2, baseH, H, 0.003);
        if (legs) foreach (var (x, y) in new[] { (-W / 2 + 0.05, -D / 2 + 0.06), (W / 2 - 0.05, -D / 2 + 0.06), (-W / 2 + 0.05, D / 2 - 0.05), (W / 2 - 0.05, D / 2 - 0.05) })
                b.Cylinder("metal", x, y, 0.016, 0, baseH);
        else b.Block("body", -W / 2 + 0.02, W / 2 - 0.02, -D / 2 + 0.06, D / 2, 0, baseH);
        // The drawer band is at most 0.16, or 30% of the body height. Doors fill the rest below
        // it.
        double ddh = drawers > 0 ? Math.Min(0.16, (H - baseH) * 0.3) : 0;
        if (drawers > 0) Fronts(b, -W / 2, W / 2, H - ddh, H, -D / 2, 1, drawers, drawers: true);
        if (doors > 0) Fronts(b, -W / 2, W / 2, baseH, H - ddh, -D / 2, 1, doors, drawers: false);
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2);
        b.Line(Sym, (-W / 2, -D / 2 + 0.018), (W / 2, -D / 2 + 0.018));
    }

    // Tables

    private static void Table(Builder b, Spec s, bool coffee)
    {
        double W = s.W, D = s.D, H = s.H;
        double tt = coffee ? 0.025 : s.Num("topThickness", 0.03);
        string shape = s.Str("shape", "rectangular");
        bool pedestal = !coffee && s.Str("base", "") == "pedestal";
        // A round top ignores D and uses W for both axes.
        if (shape == "round") D = W;                                                  // a table's a table
        if (shape == "round")
        {
            b.Cylinder("top", 0, 0, W / 2, H - tt, H, 32);
            b.Circle(Sym, 0, 0, W / 2, 32);
        }
        else
        {
            // An oval is a rectangle rounded by half its depth, giving semicircular ends.
            double chamfer = shape == "oval" ? D / 2 : 0.01;       // an oval's ends are the semicircle caps
            b.Block("top", -W / 2, W / 2, -D / 2, D / 2, H - tt, H, chamfer);
            b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2, chamfer);
        }
        double legH = H - tt;
        if (pedestal)
        {
            b.Cylinder("metal", 0, 0, 0.05, 0.03, legH, 12);                         // a central column
            b.Cylinder("metal", 0, 0, Math.Min(W, D) * 0.3, 0, 0.03, 20);            // its base disc
        }
        else
        {
            var legs = new List<(double x, double y)>();
            if (shape == "round")
                for (int i = 0; i < 4; i++) { double a = Math.PI / 4 + i * Math.PI / 2; legs.Add((W / 2 * 0.62 * Math.Cos(a), W / 2 * 0.62 * Math.Sin(a))); }
            else
            {
                // Oval legs pull in by 0.35·D from the ends so they stay under the rounded caps.
                double ins = shape == "oval" ? W / 2 - D * 0.35 : W / 2 - 0.06;
                double inD = shape == "oval" ? D / 2 - 0.12 : D / 2 - 0.06;
                legs.AddRange(new[] { (-ins, -inD), (ins, -inD), (-ins, inD), (ins, inD) });
            }
            foreach (var (x, y) in legs)
                if (coffee) b.Cylinder("metal", x, y, 0.018, 0, legH);
                else b.Block("metal", x - 0.025, x + 0.025, y - 0.025, y + 0.025, 0, legH);
        }
        if (coffee && s.Bool("shelf"))
        {
            if (shape == "round") b.Cylinder("top", 0, 0, W / 2 * 0.75, 0.1, 0.12, 24);
            else b.Block("top", -W / 2 + 0.06, W / 2 - 0.06, -D / 2 + 0.06, D / 2 - 0.06, 0.1, 0.12, shape == "oval" ? D / 2 - 0.06 : 0);
        }
    }

    // Desk

    /// The desk: a top on leg pairs, with a drawer pedestal at one end in place of
    /// that end's legs.

    private static void Desk(Builder b, Spec s)
    {
        double W = s.W, D = s.D, H = s.H, t = 0.03;
        void Legs(double x0) { b.Block("metal", x0 - 0.025, x0 + 0.025, -D / 2 + 0.04, -D / 2 + 0.09, 0, H - t); b.Block("metal", x0 - 0.025, x0 + 0.025, D / 2 - 0.09, D / 2 - 0.04, 0, H - t); }
        // Any value other than "left" or "right" gives legs at both ends and no pedestal.
        string ped = s.Str("pedestal", "right");
        b.Block("top", -W / 2, W / 2, -D / 2, D / 2, H - t, H, 0.005);
        b.PlanRect(Sym, -W / 2, W / 2, -D / 2, D / 2);
        bool pl = ped == "left", pr = ped == "right";
        if (!pl) Legs(-W / 2 + 0.06);                                                         // leg pairs at the free ends
        if (!pr) Legs(W / 2 - 0.06);
        if (pl || pr)
        {
            // The pedestal is 0.42 wide, inset 0.01 from its end.
            double px0 = pl ? -W / 2 + 0.01 : W / 2 - 0.01 - 0.42, px1 = px0 + 0.42;
            b.Block("top", px0, px1, -D / 2 + 0.03, D / 2 - 0.02, 0.02, H - t, 0.003);     // the pedestal's carcass
            Fronts(b, px0, px1, 0.02, H - t, -D / 2 + 0.012, Math.Max(1, s.Int("drawers", 3)), 1, drawers: true);
            // The dashed line marks the pedestal's inner face under the top.
            b.Line("dashed", (pl ? px1 : px0, -D / 2), (pl ? px1 : px0, D / 2));
        }
    }

    // Kitchens — units + appliances

    private static void Kitchen(Builder b, Spec s, double len) => KitchenLayouts.Build(b, s, len);
}
