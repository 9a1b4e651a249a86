using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Furniture;

/// <summary>
/// A kitchen's shape: the layouts the picker lists, their presets, and the runs of cabinetry each one
/// draws along its walls.
/// </summary>
public static class KitchenLayouts
{
    /// <summary>A tall unit's width.</summary>
    private const double Tall = 0.6;

    /// <summary>A tall unit's height.</summary>
    private const double TallHeight = 2.15;

    /// <summary>The least free length a run's sink needs.</summary>
    private const double MinFree = 0.6;

    private const string Sym = "symbol";

    /// <summary>The layout keys, in the picker's order.</summary>
    public static readonly string[] Keys = ["one-wall", "galley", "l-shaped", "u-shaped", "island", "peninsula"];

    public static string Label(string key) => key switch
    {
        "galley" => "Galley",
        "l-shaped" => "L-shaped",
        "u-shaped" => "U-shaped",
        "island" => "Island",
        "peninsula" => "Peninsula",
        _ => "One wall",
    };

    // ---- presets ----

    /// <summary>The first spec of a cabinetry kitchen of the layout; a 3 m one-wall case for any other key.</summary>
    public static JsonObject Preset(string key) => key switch
    {
        "galley" => new JsonObject
        {
            ["layout"] = key,
            ["width"] = 3.0, ["gap"] = 1.2, ["secondRun"] = 0,
            ["sinkOn"] = "run", ["hobOn"] = "other", ["tall"] = "right",
        },
        "l-shaped" => new JsonObject
        {
            ["layout"] = key,
            ["width"] = 3.0, ["corner"] = "left", ["leg"] = 2.4,
            ["sinkOn"] = "other", ["hobOn"] = "run", ["tall"] = "right",
        },
        "u-shaped" => new JsonObject
        {
            ["layout"] = key,
            ["width"] = 3.0, ["leg"] = 2.4, ["leg2"] = 2.4,
            ["sinkOn"] = "other", ["hobOn"] = "run", ["tall"] = "none",
        },
        "island" => new JsonObject
        {
            ["layout"] = key,
            ["width"] = 3.6, ["gap"] = 1.1, ["islandLength"] = 1.8, ["islandDepth"] = 0.9, ["islandAt"] = 0.5,
            ["sinkOn"] = "other", ["hobOn"] = "run", ["tall"] = "right",
        },
        "peninsula" => new JsonObject
        {
            ["layout"] = key,
            ["width"] = 3.0, ["corner"] = "left", ["leg"] = 2.4, ["peninsula"] = 1.2, ["overhang"] = 0.3,
            ["sinkOn"] = "other", ["hobOn"] = "run", ["tall"] = "right",
        },
        _ => new JsonObject
        {
            ["layout"] = "one-wall", ["width"] = 3.0,
            ["sinkOn"] = "run", ["hobOn"] = "run", ["tall"] = "right",
        },
    };

    /// <summary>Every kitchen choice, for the picker's dropdown, each with its key, label and preset.</summary>
    public static JsonArray Catalog()
    {
        return new JsonArray(Keys.Select(k => new JsonObject
        {
            ["key"] = k, ["label"] = Label(k), ["preset"] = (JsonNode)Preset(k),
        }).ToArray());
    }

    // ---- reading the shape back ----

    /// <summary>Whether the spec is a cabinetry kitchen, and which layout.</summary>
    public static string Of(Spec s) =>
        s.Kind.Key == "kitchen" && Keys.Contains(s.Str("layout", "")) ? s.Str("layout", "") : "one-wall";

    public static double Depth(Spec s)
    {
        // The gap defaults to 1.2 m here; the island build reads it with a 1.1 m default.
        double d = s.D, gap = s.Num("gap", 1.2);
        return Of(s) switch
        {
            "galley" => 2 * d + gap,
            "l-shaped" => Math.Max(s.Num("leg", 2.4), d + 0.6),
            "u-shaped" => Math.Max(Math.Max(s.Num("leg", 2.4), s.Num("leg2", 2.4)), d + 0.6),
            "island" => d + gap + Math.Max(d, s.Num("islandDepth", 0.9)),
            "peninsula" => Math.Max(s.Num("leg", 2.4), d + 0.6 + PeninsulaZone(s)),
            _ => d,
        };
    }

    /// <summary>
    /// Whether the corner faces right as you face its arm. For its shapes a right corner is the mirror
    /// image, themed and drawn handed; for the others it changes nothing.
    /// </summary>
    public static bool Handed(Spec s)
    {
        string l = Of(s);
        return (l == "l-shaped" || l == "peninsula") && s.Str("corner", "") == "right";
    }

    // ---- geometry ----

    /// <summary>
    /// Metres of depth the peninsula reserves past the run, inside its depth. A worktop overhang draws
    /// past the cabinet's own depth above the plinth, so both zones need room.
    /// </summary>
    private static double PeninsulaZone(Spec s) => s.D + Math.Clamp(s.Num("overhang", 0.3), 0, 0.5);

    /// <summary>One run along a wall, its line in frame-local metres.</summary>
    /// <param name="Length">Long-axis extent.</param>
    /// <param name="TallAt">"start" or "end": the run's tall unit goes in that 0.6 m corner.</param>
    /// <param name="CapStart">Clear strip at its long start (a turn butting on).</param>
    /// <param name="CapEnd">Clear strip at its long end.</param>
    /// <param name="WallUnits">Wall units over it: false when another run's worktops sit between.</param>
    /// <param name="Sink">This run's sink: null = none, else the fraction of its long axis.</param>
    /// <param name="Hob">Likewise its hob.</param>
    /// <param name="TopDepth">Enough for a neighbouring run's worktop to butt on.</param>
    /// <param name="Main">The layout's main run, the one its unit list fills.</param>
    /// <param name="IslandHood">Its hob is the island's: the hood over it is the island's too.</param>
    private sealed record Run(
        double Length,
        string? TallAt = null,
        double CapStart = 0,
        double CapEnd = 0,
        bool WallUnits = false,
        double? Sink = null,
        double? Hob = null,
        double TopDepth = 0,
        bool Main = false,
        bool IslandHood = false);

    /// <summary>A run's frame in plan: its origin, its long axis (U) and its depth axis (W).</summary>
    private readonly record struct Frame(double Ox, double Oy, double Ux, double Uy, double Wx, double Wy)
    {
        /// <summary>A frame whose fronts face the given compass side, its origin at (x, y).</summary>
        public static Frame Facing(char front, double x, double y) => front switch
        {
            'N' => new Frame(x, y, -1, 0, 0, -1),
            'E' => new Frame(x, y, 0, 1, -1, 0),
            'S' => new Frame(x, y, 1, 0, 0, 1),
            _ => new Frame(x, y, 0, -1, 1, 0),
        };

        /// <summary>A run-space point in plan.</summary>
        public (double X, double Y) P(double u, double v) => (Ox + Ux * u + Wx * v, Oy + Uy * u + Wy * v);

        private (double X0, double X1, double Y0, double Y1) Box(double u0, double u1, double v0, double v1)
        {
            (double ax, double ay) = P(u0, v0);
            (double cx, double cy) = P(u1, v1);
            // Min and max order the corners, since frames facing N, E or W flip one or both axes.
            return (Math.Min(ax, cx), Math.Max(ax, cx), Math.Min(ay, cy), Math.Max(ay, cy));
        }

        public void Block(Builder b, string role, double u0, double u1, double v0, double v1, double z0, double z1, double r = 0)
        {
            (double x0, double x1, double y0, double y1) = Box(u0, u1, v0, v1);
            b.Block(role, x0, x1, y0, y1, z0, z1, r);
        }

        public void Rect(Builder b, string kind, double u0, double u1, double v0, double v1, double r = 0)
        {
            (double x0, double x1, double y0, double y1) = Box(u0, u1, v0, v1);
            b.PlanRect(kind, x0, x1, y0, y1, r);
        }

        public void Line(Builder b, string kind, double u0, double v0, double u1, double v1)
        {
            b.Line(kind, new[] { P(u0, v0), P(u1, v1) });
        }

        public void Circle(Builder b, string kind, double u, double v, double r, int sides)
        {
            (double x, double y) = P(u, v);
            b.Circle(kind, x, y, r, sides);
        }

        public void Cylinder(Builder b, string role, double u, double v, double r, double z0, double z1, int sides)
        {
            (double x, double y) = P(u, v);
            b.Cylinder(role, x, y, r, z0, z1, sides);
        }
    }

    /// <summary>
    /// Draws the kitchen along a wall <paramref name="len"/> long: its main run and, as its layout asks,
    /// the second run, the legs, the island or the peninsula.
    /// </summary>
    public static void Build(Builder b, Spec s, double len)
    {
        string layout = Of(s);
        double d = s.D;
        double depth = Depth(s);
        bool handed = Handed(s);
        string tall = s.Str("tall", "none");
        if (handed)
        {
            // A handed kitchen is drawn as a mirror image, so the tall unit's side is swapped to
            // stay where the user chose.
            tall = tall switch
            {
                "left" => "right",
                "right" => "left",
                _ => tall,
            };
        }

        // A handed run's fractions measure from its other end.
        double Hand(double x) => handed ? 1 - x : x;

        // A tall unit goes to the chosen end only where that end is free; an end taken by a corner
        // gets none.
        string? TallEnd(bool leftFree, bool rightFree) =>
            tall == "left" && leftFree ? "start" : tall == "right" && rightFree ? "end" : null;

        bool wall = s.Bool("wallUnits");
        bool sinkOther = s.Str("sinkOn", "run") == "other";
        bool hobOther = s.Str("hobOn", "run") == "other";
        double sinkAt = s.Num("sinkAt", 0.3);
        double hobAt = s.Num("hobAt", 0.72);
        double half = depth / 2;
        // The main run's back sits at the top of the kitchen's depth, its fronts facing south, so
        // every other run fits in between.
        Frame main = Frame.Facing('S', -len / 2, half - d);

        switch (layout)
        {
            case "galley":
                {
                    Build(b, main, s, new Run(
                        len, TallEnd(true, true), 0, 0, wall,
                        sinkOther ? null : Hand(sinkAt), hobOther ? null : Hand(hobAt), 0, true, false), d);
                    double second = s.Num("secondRun", 0);
                    // A second run of 0.3 m or less, or none, takes the whole wall; a longer one
                    // is capped at the wall, e.g. secondRun 1.8 on a 3 m wall gives a 1.8 m run.
                    double other = second > 0.3 ? Math.Min(second, len) : len;
                    // The second run faces north across the gap; its origin sits at its own far
                    // end because a north frame's long axis runs towards -x, so it covers -len/2
                    // to -len/2 + other.
                    Build(b, Frame.Facing('N', -len / 2 + other, -half + d), s, new Run(
                        other, null, 0, 0, wall,
                        sinkOther ? 1 - sinkAt : null, hobOther ? 1 - hobAt : null, 0, false, false), d);
                    return;
                }
            case "l-shaped":
            case "peninsula":
                {
                    bool pen = layout == "peninsula";
                    double zone = pen ? PeninsulaZone(s) : 0;
                    Build(b, main, s, new Run(
                        len, TallEnd(false, true), d, 0, wall,
                        sinkOther ? null : Hand(sinkAt), hobOther ? null : Hand(hobAt), 0, true, false), d);
                    // The leg fills the depth left after the main run's depth and any peninsula
                    // zone, e.g. depth 2.4, d 0.6, no zone gives a 1.8 m leg.
                    double leg = depth - d - zone;
                    Build(b, Frame.Facing('E', -len / 2 + d, -half + zone), s, new Run(
                        leg, tall == "left" && !pen ? "start" : null, 0, 0, wall,
                        sinkOther && !pen ? 1 - sinkAt : null, hobOther && !pen ? 1 - hobAt : null, 0, false, false), d);
                    if (!pen)
                    {
                        return;
                    }
                    // The reach is at least 0.6 m and at most the wall less the leg's depth and
                    // 0.3 m, e.g. a 3 m wall with d 0.6 allows up to 2.1 m.
                    double reach = Math.Clamp(s.Num("peninsula", 1.2), 0.6, Math.Max(0.6, len - d - 0.3));
                    double overhang = Math.Clamp(s.Num("overhang", 0.3), 0, 0.5);
                    Build(b, Frame.Facing('N', -len / 2 + d + reach, -half + zone), s, new Run(
                        reach + d, null, 0, d, false,
                        sinkOther ? 1 - sinkAt : null, hobOther ? 1 - hobAt : null, d + overhang, false,
                        hobOther && s.Bool("islandHood")), d);
                    return;
                }
            case "u-shaped":
                {
                    // Each leg is at least a cabinet depth plus 0.6 m, so the part left after the
                    // corner strip is never shorter than 0.6 m.
                    double leg = Math.Max(s.Num("leg", 2.4), d + 0.6);
                    double leg2 = Math.Max(s.Num("leg2", 2.4), d + 0.6);
                    Build(b, main, s, new Run(
                        len, null, d, d, wall,
                        sinkOther ? null : sinkAt, hobOther ? null : hobAt, 0, true, false), d);
                    Build(b, Frame.Facing('E', -len / 2 + d, half - leg), s, new Run(
                        leg - d, tall == "left" ? "start" : null, 0, 0, wall,
                        sinkOther ? 1 - sinkAt : null, hobOther ? 1 - hobAt : null, 0, false, false), d);
                    Build(b, Frame.Facing('W', len / 2 - d, half - d), s, new Run(
                        leg2 - d, tall == "right" ? "end" : null, 0, 0, wall, null, null, 0, false, false), d);
                    return;
                }
            case "island":
                {
                    Build(b, main, s, new Run(
                        len, TallEnd(true, true), 0, 0, wall,
                        sinkOther ? null : sinkAt, hobOther ? null : hobAt, 0, true, false), d);
                    double islandLength = Math.Clamp(s.Num("islandLength", 1.8), 0.6, len);
                    double islandDepth = Math.Max(d, s.Num("islandDepth", 0.9));
                    // The island's centre slides from the left end (islandAt 0) to the right end
                    // (islandAt 1); e.g. len 3.6, islandLength 1.8, islandAt 0.5 puts it at x = 0.
                    double centre = -len / 2 + islandLength / 2
                        + Math.Clamp(s.Num("islandAt", 0.5), 0, 1) * (len - islandLength);
                    // The island faces north, its back edge the main run's front less the gap, its
                    // origin at its right end since its long axis runs towards -x.
                    Build(b, Frame.Facing('N', centre + islandLength / 2, half - d - s.Num("gap", 1.1)), s, new Run(
                        islandLength, null, 0, 0, false,
                        sinkOther ? 1 - sinkAt : null, hobOther ? 1 - hobAt : null, islandDepth, false,
                        hobOther && s.Bool("islandHood")), d);
                    return;
                }
            default:
                Build(b, main, s, new Run(
                    len, TallEnd(true, true), 0, 0, wall, Hand(sinkAt), Hand(hobAt), 0, true, false), d);
                return;
        }
    }

    /// <summary>
    /// One run: its tall unit's corner taken where it has room, the rest filled with the spec's units on
    /// the main run, else drawn automatically.
    /// </summary>
    private static void Build(Builder b, Frame f, Spec s, Run run, double depth)
    {
        string? tall = run.TallAt;
        double len = run.Length;
        double a = 0, e = len;
        // A tall unit is only placed when 0.3 m or more of run is left beside it; otherwise the
        // run draws none.
        if (tall == "start" && len > Tall + 0.3)
        {
            a = Tall;
        }
        else if (tall == "end" && len > Tall + 0.3)
        {
            e = len - Tall;
        }
        else
        {
            tall = null;
        }
        // fa..fe is the free stretch for units: inside the tall unit's corner and the cap strips.
        double fa = a + run.CapStart, fe = e - run.CapEnd;
        (double U0, double U1)? tallSpan = null;
        if (tall != null)
        {
            tallSpan = tall == "start" ? (0.0, Tall) : (e, e + Tall);
        }
        // Only the main run follows the spec's unit list; every other run is drawn automatically.
        if (run.Main && KitchenUnits.Has(s))
        {
            BuildUnits(b, f, s, run, depth, a, e, fa, fe, tallSpan);
        }
        else
        {
            BuildAuto(b, f, s, run, depth, a, e, fa, fe);
            if (run.Main)
            {
                AutoRows(b, f, s, run, fa, fe, tallSpan);
            }
        }
        if (tall != null)
        {
            BuildTall(b, f, s, depth, tall == "start" ? 0 : e, tall);
        }
    }

    /// <summary>
    /// Plinths and handles take their own material only when the spec has one, else the carcase's
    /// or metal.
    /// </summary>
    private static string PlinthRole(Spec s) => s.HasMaterial("plinth") ? "plinth" : "body";

    private static string HandleRole(Spec s) => s.HasMaterial("handles") ? "handles" : "metal";

    /// <summary>
    /// An automatic run: plinth and carcase along it, a drawer over a door per cut of about a unit's
    /// width, the worktop, the run's sink and hob where it has room, a wall row where asked, and an
    /// island's hood over its hob.
    /// </summary>
    private static void BuildAuto(Builder b, Frame f, Spec s, Run run, double d, double a, double e, double fa, double fe)
    {
        // A fitting's centre is kept its half-width plus 30 mm inside the free stretch, so it
        // never overhangs the cap strips or ends.
        double At(double frac, double half) =>
            Math.Clamp(fa + frac * (fe - fa), fa + half + 0.03, fe - half - 0.03);

        double h = s.H, wt = s.Num("worktop", 0.04), pl = s.Num("plinth", 0.1), unit = s.Num("unit", 0.6);
        string pr = PlinthRole(s), hr = HandleRole(s);
        // The free stretch is cut into whole units near the chosen width, at least one; e.g. 2.4 m
        // at 0.6 gives four cuts of 0.6.
        int n = Math.Max(1, (int)Math.Round((fe - fa) / unit));
        double w = (fe - fa) / n;
        f.Block(b, pr, a, e, 0.07, d, 0, pl);
        f.Block(b, "body", a, e, 0.04, d, pl, h - wt);
        for (int i = 0; i < n; i++)
        {
            // A 1.5 mm reveal each side keeps neighbouring fronts apart.
            double ua = fa + i * w + 0.0015, ub = fa + (i + 1) * w - 0.0015;
            DrawerOverDoor(b, f, ua, ub, h, wt, pl, hr);
            if (i > 0)
            {
                f.Line(b, Sym, ua - 0.0015, 0, ua - 0.0015, 0.04);
            }
        }
        double td = Math.Max(d, run.TopDepth);
        f.Block(b, "top", a, e, 0, td, h - wt, h, 0.003);
        f.Rect(b, Sym, a, e, 0, td);

        double v0 = d / 2;
        // A sink needs 0.6 m of free run and a hob 1.2 m, so a short run can show only its sink.
        if (run.Sink is { } sink && fe - fa >= MinFree)
        {
            double x = At(sink, 0.25);
            f.Block(b, "metal", x - 0.25, x + 0.25, v0 - 0.2, v0 + 0.2, h, h + 0.004, 0.02);
            f.Cylinder(b, "metal", x, d - 0.07, 0.016, h, h + 0.3, 10);
            f.Rect(b, Sym, x - 0.25, x + 0.25, v0 - 0.2, v0 + 0.2, 0.02);
            f.Rect(b, Sym, x - 0.2, x + 0.2, v0 - 0.16, v0 + 0.16, 0.05);
            f.Circle(b, Sym, x, v0 + 0.06, 0.025, 12);
        }
        if (run.Hob is { } hob && fe - fa >= 2 * MinFree)
        {
            double x = At(hob, 0.3);
            f.Block(b, "glass", x - 0.29, x + 0.29, v0 - 0.25, v0 + 0.25, h, h + 0.006, 0.01);
            f.Rect(b, Sym, x - 0.29, x + 0.29, v0 - 0.25, v0 + 0.25, 0.01);
            foreach ((double du, double dv, double r) in new[] { (-0.14, -0.11, 0.09), (0.14, -0.11, 0.07), (-0.14, 0.12, 0.07), (0.14, 0.12, 0.09) })
            {
                f.Circle(b, Sym, x + du, v0 + dv, r, 16);
            }
        }
        if (run.WallUnits)
        {
            double from = s.Num("wallFrom", 1.45), wh = s.Num("wallHeight", 0.72), wd = Math.Min(d, s.Num("wallDepth", 0.35));
            f.Block(b, "body", a, e, d - wd + 0.018, d, from, from + wh);
            for (int i = 0; i < n; i++)
            {
                double ua = fa + i * w + 0.0015, ub = fa + (i + 1) * w - 0.0015;
                f.Block(b, "fronts", ua, ub, d - wd, d - wd + 0.018, from + 0.002, from + wh - 0.002, 0.002);
            }
            f.Rect(b, "overhead", a, e, d - wd, d);
        }
        if (run.IslandHood && run.Hob is { } islandHob && fe - fa >= 2 * MinFree)
        {
            IslandHood(b, f, s, At(islandHob, 0.3), d);
        }
    }

    /// <summary>The run's tall unit in its corner: plinth, carcase, two doors, a pull on the open side, and its plan cross.</summary>
    private static void BuildTall(Builder b, Frame f, Spec s, double d, double ta, string tall)
    {
        double pl = s.Num("plinth", 0.1);
        double tb = ta + Tall;
        f.Block(b, PlinthRole(s), ta, tb, 0.04, d, 0, pl);
        f.Block(b, "body", ta, tb, 0.022, d, pl, TallHeight);
        f.Block(b, "fronts", ta + 0.0015, tb - 0.0015, 0, 0.022, pl + 0.003, pl + 1.2, 0.002);
        f.Block(b, "fronts", ta + 0.0015, tb - 0.0015, 0, 0.022, pl + 1.203, 2.147, 0.002);
        double hx = tall == "start" ? tb - 0.05 : ta + 0.05;
        f.Block(b, HandleRole(s), hx - 0.007, hx + 0.007, -0.025, 0, pl + 0.9, pl + 1.15);
        f.Rect(b, Sym, ta, tb, 0, d);
        f.Line(b, Sym, ta, 0, tb, d);
        f.Line(b, Sym, ta, d, tb, 0);
    }

    // ---- kitchen units ----

    private sealed record Unit(UnitType T, JsonObject O)
    {
        /// <summary>
        /// A width falls back to the type's default and then to 0.6 m.
        /// </summary>
        public double W => Json.Number(O["width"]) ?? Json.Number(T.Defaults["width"]) ?? 0.6;
        public string Str(string k) => (string?)O[k] ?? (string?)T.Defaults[k] ?? "";
        public double? Num(string k) => Json.Number(O[k]) ?? Json.Number(T.Defaults[k]);
        public bool Bool(string k) =>
            O[k] is JsonValue v && v.TryGetValue(out bool b) ? b
            : T.Defaults[k] is JsonValue d && d.TryGetValue(out bool db) && db;

        /// <summary>Two doors over 600 wide, else one; a chosen count wins.</summary>
        public int Doors => (int)(Num("doors") ?? (W > 0.600001 ? 2 : 1));

        /// <summary>Whether it stands full height: a tall unit, an oven, a tall or freestanding fridge.</summary>
        public bool IsTall => T.Key is "tall" or "oven" || (T.Key == "fridge" && Str("fridge") is "tall" or "freestanding");
    }

    /// <summary>
    /// The run's units, left to right, from the spec's base or wall list. For a handed run the list is
    /// reversed and each unit's hand swapped, a unit that takes a hand but has none getting the right.
    /// </summary>
    private static List<Unit> Units(Spec s, bool upper, bool handed)
    {
        var list = new List<Unit>();
        foreach (JsonNode? n in s.List(upper ? "upper" : "units") ?? new JsonArray())
        {
            if (n is not JsonObject o || KitchenUnits.Find((string?)o["type"], upper) is not { } t)
            {
                continue;
            }
            // Each unit is cloned so swapping its hand never writes back into the spec.
            var c = (JsonObject)o.DeepClone();
            if (handed && (string?)c["hand"] is { } h)
            {
                c["hand"] = h == "right" ? "left" : "right";
            }
            else if (handed && t.Fields.Any(f => f.Key == "hand"))
            {
                c["hand"] = "right";
            }
            list.Add(new Unit(t, c));
        }
        if (handed)
        {
            // Reversing after the swap keeps the units in screen order left to right for the
            // mirrored run.
            list.Reverse();
        }
        return list;
    }

    /// <summary>The run's units as specced: its gap filled with blank cabinets, its tall spans taken.</summary>
    private static void BuildUnits(
        Builder b, Frame f, Spec s, Run run, double d, double a, double e, double fa, double fe, (double U0, double U1)? tallSpan)
    {
        double h = s.H, wt = s.Num("worktop", 0.04), pl = s.Num("plinth", 0.1), u = s.Num("unit", 0.6);
        string pr = PlinthRole(s), hr = HandleRole(s);
        bool handed = Handed(s);

        // The units as placed, in order from the free start; the gap after them filled with blank
        // bases, or with a filler when it is under 100 mm.
        var ul = new List<(Unit T, double U0, double U1, bool Auto)>();
        double fill = fa;
        foreach (Unit o in Units(s, false, handed))
        {
            // Units that would pass the free stretch's end, with 1 µm slack, end the list; those
            // after are dropped with a warning.
            if (fill + o.W > fe + 1e-6)
            {
                b.Warnings.Add(
                    $"The kitchen's units need {KitchenUnits.RequiredLength(s) * 1000:0} mm; " +
                    "those past its run's end are left out: lengthen it (Fit to units) or take some out.");
                break;
            }
            ul.Add((o, fill, fill + o.W, false));
            fill += o.W;
        }
        double gap = fe - fill;
        UnitType filler = KitchenUnits.Find("base", false);
        // A gap of 100 mm or more is split into equal blank bases near the unit width; a smaller
        // one, past 0.1 mm, is one filler.
        if (gap >= 0.1 - 1e-6)
        {
            int n = Math.Max(1, (int)Math.Round(gap / u));
            for (int i = 0; i < n; i++)
            {
                ul.Add((new Unit(filler, new JsonObject { ["type"] = "base", ["width"] = gap / n }),
                    fill + i * gap / n, fill + (i + 1) * gap / n, true));
            }
        }
        else if (gap > 1e-4)
        {
            ul.Add((new Unit(KitchenUnits.Find("filler", false), new JsonObject { ["type"] = "filler", ["width"] = gap }),
                fill, fe, true));
        }

        // The cap strips: plinth and carcase.
        foreach ((double low, double high) in new[] { (a, fa), (fe, e) })
        {
            if (high - low > 1e-4)
            {
                f.Block(b, pr, low, high, 0.07, d, 0, pl, 0);
                f.Block(b, "body", low, high, 0.04, d, pl, h - wt, 0);
            }
        }

        // The worktop's spans: the cap strips and every unit that takes a worktop.
        List<(double U0, double U1)> spans = [];
        if (fa - a > 1e-4)
        {
            spans.Add((a, fa));
        }
        // Only the first unit next to a start cap strip gets the corner, so a corner sink can
        // reach back over it.
        bool capIn = run.CapStart > 1e-4;
        for (int i = 0; i < ul.Count; i++)
        {
            if (BaseUnit(
                b, f, s, ul[i].T, ul[i].U0, ul[i].U1, d, h, wt, pl, pr, hr,
                capIn && i == 0 ? a : null))
            {
                spans.Add((ul[i].U0, ul[i].U1));
            }
            if (i > 0)
            {
                f.Line(b, Sym, ul[i].U0, 0, ul[i].U0, 0.04);
            }
        }
        if (e - fe > 1e-4)
        {
            spans.Add((fe, e));
        }

        // The worktop over the merged spans.
        double td = Math.Max(d, run.TopDepth);
        // Merging lets one worktop run unbroken across adjacent units; cookers and tall units
        // break it.
        foreach ((double low, double high) in Merge(spans))
        {
            f.Block(b, "top", low, high, 0, td, h - wt, h, 0.003);
            f.Rect(b, Sym, low, high, 0, td, 0);
        }

        // The register rows, the tall span among them.
        var rows = ul.Select(x => (x.T, x.U0, x.U1)).ToList();
        if (tallSpan is { } ts)
        {
            rows.Add((new Unit(KitchenUnits.Find("tall", false), new JsonObject { ["type"] = "tall", ["width"] = 0.6 }), ts.U0, ts.U1));
        }
        Rows(b, f, s, "Base", rows, h);

        if (!run.WallUnits)
        {
            return;
        }
        double from = s.Num("wallFrom", 1.45), wh = s.Num("wallHeight", 0.72), wd = Math.Min(d, s.Num("wallDepth", 0.35));
        var stand = ul.Where(x => x.T.IsTall).Select(x => (x.U0, x.U1)).ToList();

        // The wall row: the run's own list placed left to right past the tall units, or else a wall
        // unit over each base unit, a hood over a hob or cooker.
        var wr = new List<(Unit T, double U0, double U1)>();
        if (Units(s, true, handed) is var upperList && upperList.Count > 0)
        {
            double x = fa;
            foreach (Unit o in upperList)
            {
                foreach ((double low, double high) in stand)
                {
                    // A wall unit that would overlap a standing tall unit is pushed past its end.
                    if (x < high - 1e-6 && x + o.W > low + 1e-6)
                    {
                        x = high;
                    }
                }
                if (x + o.W > fe + 1e-6)
                {
                    b.Warnings.Add("The kitchen's wall units past its run's end are left out.");
                    break;
                }
                wr.Add((o, x, x + o.W));
                x += o.W;
            }
        }
        else
        {
            // With no wall list, each base gets a wall unit of its width, a hood over a hob or
            // cooker; tall units and fillers get none.
            foreach ((Unit o, double low, double high, _) in ul)
            {
                if (!o.IsTall && o.T.Key != "filler")
                {
                    wr.Add(o.T.Key is "hob" or "cooker"
                        ? (new Unit(KitchenUnits.Find("hood", true), new JsonObject { ["type"] = "hood", ["width"] = high - low }), low, high)
                        : (new Unit(KitchenUnits.Find("wall", true), new JsonObject { ["type"] = "wall", ["width"] = high - low }), low, high));
                }
            }
        }
        foreach ((double low, double high) in new[] { (a, fa), (fe, e) })
        {
            if (high - low > 1e-4)
            {
                f.Block(b, "body", low, high, d - wd + 0.018, d, from, from + wh);
                f.Rect(b, "overhead", low, high, d - wd, d, 0);
            }
        }
        foreach ((Unit o, double low, double high) in wr)
        {
            UpperUnit(b, f, s, o, low, high, d, wd, from, wh, h, hr);
        }
        Rows(b, f, s, "Wall", wr, h);
    }

    /// <summary>
    /// The register rows of an automatic main run: a blank base per cut, its tall span, and where asked
    /// a wall unit over each cut.
    /// </summary>
    private static void AutoRows(
        Builder b, Frame f, Spec s, Run run, double fa, double fe, (double U0, double U1)? tallSpan)
    {
        // The same cut count as BuildAuto, so the register rows match the drawn fronts.
        int n = Math.Max(1, (int)Math.Round((fe - fa) / s.Num("unit", 0.6)));
        double u = (fe - fa) / n;
        UnitType baseT = KitchenUnits.Find("base", false);
        var bases = Enumerable.Range(0, n).Select(i => (U0: fa + i * u, U1: fa + (i + 1) * u)).ToList();
        var all = bases.Select(x => (new Unit(baseT, new JsonObject { ["type"] = "base", ["width"] = u }), x.U0, x.U1)).ToList();
        if (tallSpan is { } ts)
        {
            all.Add((new Unit(KitchenUnits.Find("tall", false), new JsonObject { ["type"] = "tall", ["width"] = 0.6 }), ts.U0, ts.U1));
        }
        Rows(b, f, s, "Base", all, s.H);
        if (!run.WallUnits)
        {
            return;
        }
        UnitType wallT = KitchenUnits.Find("wall", true);
        Rows(b, f, s, "Wall", bases.Select(x => (new Unit(wallT, new JsonObject { ["type"] = "wall", ["width"] = u }), x.U0, x.U1)).ToList(), s.H);
    }

    /// <summary>A line's units as register rows, ordered along the line, with their third dimension.</summary>
    private static void Rows(Builder b, Frame f, Spec s, string line, List<(Unit T, double U0, double U1)> units, double top)
    {
        // Rows are numbered in screen order, which in a mirrored drawing is the reverse of plan x.
        var ordered = units.Select(x => (x.T, x.U0, x.U1, Vis: Visual(b, f, (x.U0 + x.U1) / 2))).OrderBy(x => x.Vis).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            (Unit t, double u0, double u1, double vis) = ordered[i];
            b.Units.Add(new KitchenUnitRow(
                line, i + 1, t.T.Key, t.T.Label,
                Math.Round(u1 - u0, 4),
                Math.Round(HeightOf(t, s, top), 4),
                Detail(t, s, b.Mirrored),
                Math.Round(vis, 4)));
        }
    }

    /// <summary>A unit's position along its row, screen left to right for either hand.</summary>
    private static double Visual(Builder b, Frame f, double u) => (b.Mirrored ? -1 : 1) * f.P(u, 0).X;

    /// <summary>A unit's height: a tall unit's 2150, a wall unit to its own height.</summary>
    private static double HeightOf(Unit u, Spec s, double top) => u.T.Key switch
    {
        "tall" or "oven" => u.Num("height") ?? TallHeight,
        "fridge" when u.Str("fridge") == "tall" => u.Num("height") ?? TallHeight,
        "fridge" when u.Str("fridge") == "freestanding" => u.Num("height") ?? 1.85,
        "wall" => u.Num("height") ?? s.Num("wallHeight", 0.72),
        "hood" => u.Str("hood") == "integrated" ? u.Num("height") ?? 0.36 : 0.1,
        "space" or "gap" => 0,
        _ => top,
    };

    /// <summary>A doored unit's register description.</summary>
    private static string Hinge(Unit u, bool mirrored) =>
        u.Doors == 2 ? "2 doors" : "1 door, hinged " + ((mirrored ^ u.Str("hand") == "right") ? "right" : "left");

    private static string Detail(Unit u, Spec s, bool m) => u.T.Key switch
    {
        "base" => u.Str("front") switch
        {
            "doors" => Hinge(u, m),
            "drawers" => $"{(int)(u.Num("drawers") ?? 3)} drawers",
            var f => KitchenUnits.Label(f),
        },
        "sink" => KitchenUnits.Label(u.Str("sink")) + ", " + KitchenUnits.Label(u.Str("tap")),
        "hob" => $"{KitchenUnits.Label(u.Str("fuel"))} hob {Math.Round(u.W * 1000)}" + (u.Bool("oven") ? ", oven under it" : ""),
        "cooker" => KitchenUnits.Label(u.Str("fuel")) + " hob, oven",
        "dishwasher" => $"Integrated {Math.Round(u.W * 1000)}",
        "fridge" => KitchenUnits.Label(u.Str("fridge")),
        "tall" => u.Str("front") == "open" ? "Open shelves" : Hinge(u, m),
        "wall" => u.Str("front") == "open" ? "Open shelves" : u.Str("front") == "glass" ? "Glazed, " + Hinge(u, m) : Hinge(u, m),
        "hood" => KitchenUnits.Label(u.Str("hood")),
        _ => "",
    };

    /// <summary>The spans sorted by their start, those that touch or overlap merged into one.</summary>
    private static IEnumerable<(double U0, double U1)> Merge(List<(double U0, double U1)> spans)
    {
        (double low, double high)? acc = null;
        foreach ((double low, double high) in spans.OrderBy(x => x.U0))
        {
            // Spans within 1 µm count as touching, so rounding leaves no seam.
            if (acc is { } p && low <= p.high + 1e-6)
            {
                acc = (p.low, Math.Max(p.high, high));
            }
            else
            {
                if (acc is { } done)
                {
                    yield return done;
                }
                acc = (low, high);
            }
        }
        if (acc is { } last)
        {
            yield return last;
        }
    }

    /// <summary>
    /// One base-row unit: its plinth and carcase, its fronts and pulls, and whatever its kind puts on it:
    /// a sink and tap, a hob, a cooker, a dishwasher, a fridge, an oven or a tall cupboard.
    /// <paramref name="corner"/> is where the run's cap strip starts before its first unit: a corner sink
    /// reaches back over it. Returns whether the worktop runs over the unit.
    /// </summary>
    private static bool BaseUnit(
        Builder b, Frame f, Spec s, Unit u, double u0, double u1,
        double d, double h, double wt, double pl, string pr, string hr, double? corner)
    {
        double ua = u0 + 0.0015, ub = u1 - 0.0015;
        double w = u1 - u0;
        double z1 = pl + 0.003, z2 = h - wt - 0.003;
        void Carcase(double top)
        {
            f.Block(b, pr, u0, u1, 0.07, d, 0, pl);
            f.Block(b, "body", u0, u1, 0.04, d, pl, top);
        }
        void OnePiece()
        {
            f.Block(b, pr, u0, u1, 0.07, d, 0, pl);
        }
        void DrawerFront()
        {
            DrawerOverDoor(b, f, ua, ub, h, wt, pl, hr);
        }
        void Plan(string? label)
        {
            f.Rect(b, Sym, u0, u1, 0, d);
            f.Line(b, Sym, u0, 0, u1, d);
            f.Line(b, Sym, u0, d, u1, 0);
            if (label != null)
            {
                Letters(b, f, label, (u0 + u1) / 2, d * 0.25, 0.1);
            }
        }

        switch (u.T.Key)
        {
            case "base":
                switch (u.Str("front"))
                {
                    case "open":
                        OnePiece();
                        OpenBox(b, f, u0, u1, 0.04, d, pl, h - wt, shelves: 1);
                        break;
                    case "doors":
                        Carcase(h - wt);
                        DoorLeaves(b, f, u, ua, ub, z1, z2, hr, z2 - 0.13, z2 - 0.03);
                        break;
                    case "drawers":
                        Carcase(h - wt);
                        Drawers(b, f, ua, ub, z1, z2, [.. Enumerable.Repeat(1.0, (int)(u.Num("drawers") ?? 3))], hr);
                        break;
                    case "pan":
                        Carcase(h - wt);
                        Drawers(b, f, ua, ub, z1, z2, [0.16, (z2 - z1 - 0.16) / 2, (z2 - z1 - 0.16) / 2], hr);
                        break;
                    default: // blank: a drawer over a door
                        Carcase(h - wt);
                        DrawerFront();
                        break;
                }
                return true;
            case "filler":
                {
                    OnePiece();
                    f.Block(b, "fronts", u0, u1, 0.022, d, pl, h - wt);
                    return true;
                }
            case "gap":
                return true;
            case "sink":
                {
                    Carcase(h - wt);
                    DoorLeaves(b, f, u, ua, ub, z1, z2, hr, z2 - 0.13, z2 - 0.03);
                    Sink(b, f, u, u0, u1, d, h, corner);
                    return true;
                }
            case "hob":
                {
                    Carcase(h - wt);
                    // An oven under it: its glass door under the worktop, a front below it and fronts
                    // either side when the unit is wider than the oven.
                    if (u.Bool("oven"))
                    {
                        // The oven is at most 0.6 m wide and centred; wider units get fronts
                        // either side of it.
                        double hw = Math.Min(w, 0.6);
                        double hl = (u0 + u1) / 2 - hw / 2 + 0.0015, hr2 = (u0 + u1) / 2 + hw / 2 - 0.0015;
                        // The oven door is up to 0.6 m tall but leaves at least 0.1 m of front
                        // below it.
                        double lip = Math.Max(z1 + 0.1, z2 - 0.6);
                        f.Block(b, "glass", hl, hr2, 0.022, 0.04, lip, z2, 0.002);
                        f.Block(b, hr, hl + 0.05, hr2 - 0.05, 0, 0.022, z2 - 0.06, z2 - 0.045);
                        f.Block(b, "fronts", ua, ub, 0.022, 0.04, z1, lip - 0.003, 0.002);
                        if (hl - ua > 0.01)
                        {
                            f.Block(b, "fronts", ua, hl - 0.003, 0.022, 0.04, lip, z2, 0.002);
                            f.Block(b, "fronts", hr2 + 0.003, ub, 0.022, 0.04, lip, z2, 0.002);
                        }
                    }
                    else
                    {
                        DrawerFront();
                    }
                    Hob(b, f, u, u0, u1, d, h);
                    return true;
                }
            case "cooker":
                {
                    f.Block(b, "metal", u0 + 0.002, u1 - 0.002, 0.02, d - 0.02, 0, h, 0.004);
                    f.Block(b, "glass", ua + 0.03, ub - 0.03, 0.004, 0.02, 0.12, h - 0.16, 0.003);
                    f.Block(b, hr, ua + 0.06, ub - 0.06, -0.016, 0.004, h - 0.13, h - 0.115);
                    Hob(b, f, u, u0, u1, d, h);
                    f.Rect(b, Sym, u0 + 0.002, u1 - 0.002, 0.02, d - 0.02);
                    return false;
                }
            case "dishwasher":
                {
                    f.Block(b, pr, u0, u1, 0.07, d, 0, pl);
                    f.Block(b, "metal", u0 + 0.004, u1 - 0.004, 0.04, d - 0.02, pl, h - wt);
                    f.Block(b, "fronts", ua, ub, 0.022, 0.04, z1, z2, 0.002);
                    double ddx = (ua + ub) / 2;
                    f.Block(b, hr, ddx - Math.Min(0.07, w / 4), ddx + Math.Min(0.07, w / 4), 0, 0.022, z2 - 0.05, z2 - 0.038);
                    Letters(b, f, "DW", (u0 + u1) / 2, d / 2, 0.1);
                    f.Line(b, Sym, u0, 0.04, u1, d);
                    return true;
                }
            case "fridge":
                {
                    switch (u.Str("fridge"))
                    {
                        case "tall":
                            {
                                double ht = u.Num("height") ?? TallHeight;
                                Carcase(ht);
                                // Fridge over freezer: two doors, the upper one's swing drawn.
                                DoorLeaves(
                                    b, f, u, ua, ub, z1, pl + 0.72, hr, pl + 0.55, pl + 0.70, false);
                                DoorLeaves(
                                    b, f, u, ua, ub, pl + 0.723, ht - 0.003, hr, pl + 0.78, pl + 1.00);
                                Plan("F");
                                return false;
                            }
                        case "freestanding":
                            {
                                double fh = u.Num("height") ?? 1.85;
                                f.Block(b, "metal", u0 + 0.005, u1 - 0.005, 0, d, 0, fh, 0.01);
                                double hx = u.Str("hand") == "right" ? u0 + 0.05 : u1 - 0.05;
                                f.Block(b, hr, hx - 0.008, hx + 0.008, -0.030, 0, 0.75, Math.Min(fh - 0.1, 1.45));
                                f.Rect(b, Sym, u0 + 0.005, u1 - 0.005, 0, d, 0);
                                f.Line(b, Sym, u0 + 0.005, 0, u1 - 0.005, d);
                                f.Line(b, Sym, u0 + 0.005, d, u1 - 0.005, 0);
                                Letters(b, f, "F", (u0 + u1) / 2, d * 0.25, 0.1);
                                return false;
                            }
                        default:
                            Carcase(h - wt);
                            DoorLeaves(b, f, u, ua, ub, z1, z2, hr, z2 - 0.13, z2 - 0.03);
                            Letters(b, f, "F", (u0 + u1) / 2, d / 2, 0.1);
                            return true;
                    }
                }
            case "oven":
                {
                    double oh = u.Num("height") ?? TallHeight;
                    Carcase(oh);
                    // The oven starts at 0.85 m or lower so at least 0.9 m stays above it, e.g. a
                    // 2.15 m unit puts it at 0.85 to 1.45.
                    double oz1 = Math.Min(oh - 0.9, 0.85), oz2 = oz1 + 0.6;
                    Drawers(b, f, ua, ub, z1, oz1 - 0.003, [1.0, 1.0], hr);
                    f.Block(b, "glass", ua, ub, 0.022, 0.04, oz1, oz2, 0.002);
                    f.Block(b, hr, ua + 0.05, ub - 0.05, 0, 0.022, oz2 - 0.06, oz2 - 0.045);
                    // A top door is drawn only where over 0.1 m stays above the oven.
                    if (oh - 0.003 - (oz2 + 0.003) > 0.1)
                    {
                        DoorLeaves(b, f, u, ua, ub, oz2 + 0.003, oh - 0.003, hr, oz2 + 0.05, oz2 + 0.25, false);
                    }
                    Plan("OV");
                    return false;
                }
            case "tall":
                {
                    double th = u.Num("height") ?? TallHeight;
                    if (u.Str("front") == "open")
                    {
                        OnePiece();
                        OpenBox(b, f, u0, u1, 0.04, d, pl, th, 4);
                    }
                    else
                    {
                        Carcase(th);
                        // Tall doors split 1.2 m above the plinth, but at least 0.3 m below the
                        // top.
                        double split = Math.Min(pl + 1.2, th - 0.3);
                        DoorLeaves(b, f, u, ua, ub, z1, split, hr, split - 0.35, split - 0.10);
                        DoorLeaves(
                            b, f, u, ua, ub, split + 0.003, th - 0.003, hr, split + 0.05, split + 0.30, false);
                    }
                    Plan(null);
                    return false;
                }
            default:
                return true;
        }
    }

    /// <summary>A drawer front over a door front, with the drawer's pull.</summary>
    private static void DrawerOverDoor(Builder b, Frame f, double ua, double ub, double h, double wt, double pl, string hr)
    {
        f.Block(b, "fronts", ua, ub, 0.022, 0.04, h - wt - 0.16, h - wt - 0.003, 0.002);
        f.Block(b, "fronts", ua, ub, 0.022, 0.04, pl + 0.003, h - wt - 0.163, 0.002);
        double cx = (ua + ub) / 2, pw = Math.Min(0.07, (ub - ua + 0.003) / 4);
        f.Block(b, hr, cx - pw, cx + pw, 0, 0.022, h - wt - 0.05, h - wt - 0.038);
    }

    /// <summary>
    /// A unit's door leaves: one or two, a single leaf hinged left unless its hand is right, each with its
    /// pull on the opening side, and where asked the swing drawn dashed in plan.
    /// </summary>
    private static void DoorLeaves(
        Builder b, Frame f, Unit u, double ua, double ub, double z0, double z1, string hr, double hz0, double hz1,
        bool swing = true, string role = "fronts", double v0 = 0.022, double v1 = 0.04)
    {
        // No room for a leaf.
        if (z1 - z0 < 0.05)
        {
            return;
        }
        // Door count is held to one or two whatever the spec asks.
        int n = Math.Clamp(u.Doors, 1, 2);
        bool first = u.Str("hand") != "right";
        double w = (ub - ua) / n;
        for (int i = 0; i < n; i++)
        {
            double l = ua + i * w + (i > 0 ? 0.0015 : 0), r = ua + (i + 1) * w - (i < n - 1 ? 0.0015 : 0);
            // Of two leaves the left opens from its left hinge and the right from its right; a
            // single leaf follows the hand.
            bool start = n == 2 ? i == 0 : first;
            f.Block(b, role, l, r, v0, v1, z0, z1, 0.002);
            double kx = start ? r - 0.035 : l + 0.035;
            f.Block(b, hr, kx - 0.006, kx + 0.006, v0 - 0.022, v0, Math.Max(z0 + 0.02, hz0), Math.Min(z1 - 0.02, hz1));
            if (swing)
            {
                double hinge = start ? l : r;
                int dir = start ? 1 : -1;
                double radius = r - l;
                // Nine points from 0 to 90 degrees in 11.25 degree steps draw the swing's quarter
                // arc in front of the unit.
                var arc = Enumerable.Range(0, 9)
                    .Select(k => f.P(
                        hinge + dir * radius * Math.Cos(k * Math.PI / 16),
                        -radius * Math.Sin(k * Math.PI / 16))).ToList();
                b.LineFrom(2, "dashed", arc);
                b.LineFrom(2, "dashed", [f.P(hinge, 0), f.P(hinge, -radius)]);
            }
        }
    }

    /// <summary>
    /// Stacked drawers filling the height from the top down, each its share of it, each with a pull
    /// near its top edge.
    /// </summary>
    private static void Drawers(Builder b, Frame f, double ua, double ub, double z0, double z1, double[] shares, string hr)
    {
        double total = shares.Sum();
        double top = z1;
        double pcx = (ua + ub) / 2;
        double ppw = Math.Min(0.07, (ub - ua) / 4);
        foreach (double s in shares)
        {
            // Each drawer's height is its share of the total; e.g. shares 1,1,1 over 0.72 m give
            // 0.24 m each.
            double hh = (z1 - z0) * s / total;
            double drawerTop = top - 0.0015;
            double drawerBottom = Math.Max(z0, top - hh + 0.0015);
            f.Block(b, "fronts", ua, ub, 0.022, 0.04, drawerBottom, drawerTop, 0.002);
            double pz = drawerTop - Math.Min(0.05, (drawerTop - drawerBottom) / 3);
            f.Block(b, hr, pcx - ppw, pcx + ppw, 0, 0.022, pz - 0.006, pz + 0.006);
            top -= hh;
        }
    }

    /// <summary>An open box: its sides, back, bottom and top, with evenly spaced shelves.</summary>
    private static void OpenBox(Builder b, Frame f, double u0, double u1, double v0, double v1, double z0, double z1, int shelves)
    {
        f.Block(b, "body", u0, u0 + 0.018, v0, v1, z0, z1);
        f.Block(b, "body", u1 - 0.018, u1, v0, v1, z0, z1);
        f.Block(b, "body", u0 + 0.018, u1 - 0.018, v1 - 0.008, v1, z0 + 0.018, z1 - 0.018);
        f.Block(b, "body", u0 + 0.018, u1 - 0.018, v0, v1, z0, z0 + 0.018);
        f.Block(b, "body", u0 + 0.018, u1 - 0.018, v0, v1, z1 - 0.018, z1);
        for (int i = 1; i <= shelves; i++)
        {
            double z = z0 + (z1 - z0) * i / (shelves + 1);
            f.Block(b, "body", u0 + 0.018, u1 - 0.018, v0 + 0.01, v1 - 0.008, z - 0.009, z + 0.009);
        }
    }

    /// <summary>
    /// The sink: its top and its bowls (one, one and a half, or two) with their drains, a corner sink
    /// reaching back over the cap strip; the tap at the back, taller and with a spray head when pull-out.
    /// </summary>
    private static void Sink(Builder b, Frame f, Unit u, double u0, double u1, double d, double top, double? corner)
    {
        string type = u.Str("sink");
        double v0 = d / 2, bw = Math.Min(0.5, d - 0.1);
        double bu0 = u0 + 0.02, bu1 = u1 - 0.02;
        if (type == "corner" && corner is { } cc)
        {
            // A corner sink starts 50 mm past the cap strip's start, so its first bowl sits over
            // the corner.
            bu0 = cc + 0.05;
        }
        f.Block(b, "metal", bu0, bu1, v0 - bw / 2, v0 + bw / 2, top, top + 0.004, 0.02);
        f.Rect(b, Sym, bu0, bu1, v0 - bw / 2, v0 + bw / 2, 0.02);
        double w = bu1 - bu0 - 0.08;
        (double, double)[] bowls = type switch
        {
            "one-half" => [(bu0 + 0.04, bu0 + 0.04 + w * 0.62), (bu0 + 0.04 + w * 0.66, bu1 - 0.04)],
            "double" => [(bu0 + 0.04, bu0 + 0.04 + w * 0.48), (bu0 + 0.04 + w * 0.52, bu1 - 0.04)],
            "corner" when corner is { } => [(bu0 + 0.03, u0 - 0.03), (u0 + 0.03, bu1 - 0.04)],
            _ => new[] { (bu0 + 0.04, bu1 - 0.04) },
        };
        foreach ((double b0, double b1) in bowls)
        {
            // Bowls under 80 mm long, as in a narrow corner sink, are skipped.
            if (b1 - b0 < 0.08)
            {
                continue; // too short to draw a bowl in
            }
            f.Rect(b, Sym, b0, b1, v0 - bw / 2 + 0.06, v0 + bw / 2 - 0.08, 0.04);
            f.Circle(b, Sym, (b0 + b1) / 2, v0, 0.022, 12);
        }
        string tap = u.Str("tap");
        if (tap == "none")
        {
            return;
        }
        // The tap stands behind the first bowl, or at the corner sink's join.
        double tu = type == "corner" && corner is not null ? u0 : (bowls[0].Item1 + bowls[0].Item2) / 2;
        bool pull = tap == "pull-out";
        f.Cylinder(b, "metal", tu, d - 0.07, pull ? 0.024 : 0.016, top, top + (pull ? 0.42 : 0.30), 10);
        if (pull)
        {
            f.Block(b, "metal", tu - 0.02, tu + 0.02, d - 0.27, d - 0.07, top + 0.38, top + 0.42, 0.01);
        }
        f.Circle(b, Sym, tu, d - 0.07, pull ? 0.028 : 0.02, 12);
    }

    /// <summary>
    /// The hob: a glass top, or a metal one for gas, with four rings, five with a wok ring when wide;
    /// gas adds its burners and the pan supports' cross.
    /// </summary>
    private static void Hob(Builder b, Frame f, Unit u, double u0, double u1, double d, double top)
    {
        bool gas = u.Str("fuel") == "gas";
        double v0 = d / 2;
        double bw = Math.Min(u1 - u0 - 0.02, 0.88) / 2, bd = Math.Min(0.26, d / 2 - 0.04);
        double cx = (u0 + u1) / 2;
        f.Block(b, gas ? "metal" : "glass", cx - bw, cx + bw, v0 - bd, v0 + bd, top, top + 0.006, 0.01);
        f.Rect(b, Sym, cx - bw, cx + bw, v0 - bd, v0 + bd, 0.01);
        // A hob over 0.7 m wide gets a fifth, wok ring in the middle and its rings spread outward.
        bool wok = bw > 0.35;
        var rings = new List<(double U, double V, double R)>
        {
            (-bw * 0.5, -bd * 0.45, 0.09), (bw * 0.5, -bd * 0.45, 0.07),
            (-bw * 0.5, bd * 0.45, 0.07), (bw * 0.5, bd * 0.45, 0.09),
        };
        if (wok)
        {
            rings =
            [
                (-bw * 0.62, -bd * 0.45, 0.08), (bw * 0.62, -bd * 0.45, 0.07),
                (-bw * 0.62, bd * 0.45, 0.07), (bw * 0.62, bd * 0.45, 0.08), (0, 0, 0.11),
            ];
        }
        foreach ((double rdu, double rdv, double r) in rings)
        {
            f.Circle(b, Sym, cx + rdu, v0 + rdv, (gas ? r * 0.55 : r), 16);
            if (gas)
            {
                f.Cylinder(b, "metal", cx + rdu, v0 + rdv, r * 0.45, top + 0.006, top + 0.026, 10);
            }
        }
        if (gas)
        {
            f.Line(b, Sym, cx - bw + 0.02, v0, cx + bw - 0.02, v0);
            f.Line(b, Sym, cx, v0 - bd + 0.02, cx, v0 + bd - 0.02);
        }
    }

    /// <summary>
    /// A wall-row unit: a wall unit, doored, glazed or open; an integrated hood behind its front; or a
    /// chimney hood.
    /// </summary>
    private static void UpperUnit(Builder b, Frame f, Spec s, Unit u, double u0, double u1, double d, double wd, double wf, double wh, double top, string hr)
    {
        double ua = u0 + 0.0015, ub = u1 - 0.0015, wall = d - wd;
        switch (u.T.Key)
        {
            case "wall":
                {
                    double from = u.Num("from") ?? wf, height = u.Num("height") ?? wh, to = from + height;
                    if (u.Str("front") == "open")
                    {
                        OpenBox(b, f, u0, u1, wall, d, from, to, height > 0.5 ? 2 : 1);
                    }
                    else
                    {
                        f.Block(b, "body", u0, u1, wall + 0.018, d, from, to);
                        DoorLeaves(b, f, u, ua, ub, from + 0.002, to - 0.002, hr, from + 0.03, from + 0.13, false,
                            u.Str("front") == "glass" ? "glass" : "fronts", wall, wall + 0.018);
                    }
                    f.Rect(b, "overhead", u0, u1, wall, d, 0);
                    break;
                }
            case "hood" when u.Str("hood") == "integrated":
                {
                    double from = u.Num("from") ?? wf, hh = u.Num("height") ?? 0.36, to = from + hh;
                    f.Block(b, "metal", ua, ub, wall, d, from, from + 0.03);
                    f.Block(b, "body", u0, u1, wall + 0.018, d, from + 0.03, to);
                    f.Block(b, "fronts", ua, ub, wall, wall + 0.018, from + 0.032, to - 0.002, 0.002);
                    f.Rect(b, "overhead", u0, u1, wall, d, 0);
                    break;
                }
            case "hood":
                {
                    double from = u.Num("from") ?? top + 0.65;
                    double chimney = Math.Min(0.5, d);
                    f.Block(b, "metal", u0 + 0.005, u1 - 0.005, d - chimney, d, from, from + 0.10, 0.01);
                    double hcx = (u0 + u1) / 2;
                    // The chimney rises at least 0.4 m above the hood's plate and up to the wall
                    // units' top.
                    f.Block(b, "metal", hcx - 0.14, hcx + 0.14, d - 0.26, d, from + 0.10, Math.Max(from + 0.4, wf + wh));
                    f.Rect(b, "overhead", u0 + 0.005, u1 - 0.005, d - chimney, d, 0);
                    f.Line(b, "overhead", u0 + 0.005, d - chimney, u1 - 0.005, d);
                    f.Line(b, "overhead", u0 + 0.005, d, u1 - 0.005, d - chimney);
                    break;
                }
        }
    }

    /// <summary>An island's hood: a flat plate over its hob with a chimney rising to at least 2.5 m.</summary>
    private static void IslandHood(Builder b, Frame f, Spec s, double uh, double d)
    {
        double top = s.H + 0.65, v0 = d / 2;
        f.Block(b, "metal", uh - 0.45, uh + 0.45, v0 - 0.30, v0 + 0.30, top, top + 0.10, 0.01);
        // The chimney rises at least 0.4 m above the plate and to no less than 2.5 m.
        f.Block(b, "metal", uh - 0.14, uh + 0.14, v0 - 0.14, v0 + 0.14, top + 0.10, Math.Max(top + 0.4, 2.5));
        f.Rect(b, "overhead", uh - 0.45, uh + 0.45, v0 - 0.30, v0 + 0.30);
        f.Line(b, "overhead", uh - 0.45, v0 - 0.30, uh + 0.45, v0 + 0.30);
        f.Line(b, "overhead", uh - 0.45, v0 + 0.30, uh + 0.45, v0 - 0.30);
    }

    /// <summary>The plate's lettering, its capital letters as polylines in their 0..0.9 x 0..1 boxes.</summary>
    private static readonly Dictionary<char, (double, double)[][]> Glyphs = new()
    {
        ['D'] = [[(0, 0), (0, 1), (0.55, 1), (0.9, 0.75), (0.9, 0.25), (0.55, 0), (0, 0)]],
        ['W'] = [[(0, 1), (0.22, 0), (0.45, 0.65), (0.68, 0), (0.9, 1)]],
        ['F'] = [[(0, 0), (0, 1), (0.8, 1)], [(0, 0.52), (0.6, 0.52)]],
        ['O'] = [[(0.3, 0), (0.6, 0), (0.9, 0.3), (0.9, 0.7), (0.6, 1), (0.3, 1), (0, 0.7), (0, 0.3), (0.3, 0)]],
        ['V'] = [[(0, 1), (0.45, 0), (0.9, 1)]],
    };

    /// <summary>A string of the plate's capital letters, centred at (u, v) in run space.</summary>
    private static void Letters(Builder b, Frame f, string text, double u, double v, double h)
    {
        // Each letter takes 0.9 h plus 0.3 h of spacing, the last spacing dropped; e.g. "DW" at h
        // 0.1 is 0.21 wide.
        double cell = h * 0.9 + h * 0.3, w = text.Length * cell - h * 0.3;
        for (int i = 0; i < text.Length; i++)
        {
            if (!Glyphs.TryGetValue(text[i], out (double, double)[][]? strokes))
            {
                continue;
            }
            // A mirrored drawing places letters in reverse and flips each glyph, so the text still
            // reads left to right.
            double x0 = u - w / 2 + (b.Mirrored ? text.Length - 1 - i : i) * cell;
            foreach ((double, double)[] stroke in strokes)
            {
                b.Line(
                    Sym,
                    stroke.Select(p => f.P(x0 + (b.Mirrored ? 0.9 - p.Item1 : p.Item1) * h, v + (p.Item2 - 0.5) * h)).ToArray());
            }
        }
    }
}
