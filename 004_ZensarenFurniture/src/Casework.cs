using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;

/// <summary>A preset of the casework tool: its IFC type and the knobs it sets.</summary>
public sealed record CaseworkPreset(string Key, string Label, string Predefined, string? ObjectType, JsonObject Values);

/// <summary>A style: a patch of knobs laid over a piece.</summary>
public sealed record CaseworkStyle(string Key, string Label, JsonObject Patch);

/// <summary>
/// One casework object: any number of base-cabinet carcasses, each with one zone on the face or
/// several cut at heights, and the pieces that go with them (a plinth, legs, a top, a knee
/// space). The doors, their drawers, their shelves and their inner drawers belong to their
/// zone, the plinth, the legs and the top to the piece.
/// </summary>
public static class Casework
{
    public const string Key = "casework";
    public const string CarcassesKey = "carcasses";
    public const double Gap = 0.003;
    public static readonly string[] Fronts = ["open", "doors", "drawers", "flap"];

    private static JsonObject D(params (string, JsonNode?)[] v)
    {
        var a = new JsonObject();
        foreach (var (k, n) in v) a[k] = n;
        return a;
    }

    /// <summary>A zone: what sits where it sits.</summary>
    private static JsonObject Z(string front, params (string, JsonNode?)[] more)
    { var a = D(more); a["front"] = front; return a; }

    /// <summary>A carcass: one cabinet standing on the plinth and under the piece's top.</summary>
    private static JsonObject C(params JsonObject[] zones) =>
        new() { ["zones"] = new JsonArray([.. zones]) };

    /// <summary>A carcass of its own width, whatever the rest of the piece leaves it.</summary>
    private static JsonObject Cw(double width, params JsonObject[] zones) =>
        new() { ["width"] = width, ["zones"] = new JsonArray([.. zones]) };

    private static JsonArray A(params JsonNode?[] items) => new([.. items]);

    private static UnitField L(string k, string l, double min, double max,
        (string, string[])? when = null) => new(k, l, "length", min, max, null, when);
    private static UnitField N(string k, string l, double min, double max,
        (string, string[])? when = null) => new(k, l, "number", min, max, null, when);
    private static UnitField Ch(string k, string l, string[] c,
        (string, string[])? when = null) => new(k, l, "choice", null, null, c, when);
    private static UnitField B(string k, string l, (string, string[])? when = null) =>
        new(k, l, "bool", null, null, null, when);

    public static readonly UnitField[] ZoneFields =
    [
        Ch("front", "Front", Fronts),
        L("height", "Height", 0.05, 3),
        new("share", "Share of the rest", "number", 0.1, 10),
        N("doors", "Doors", 1, 4, ("front", ["doors"])),
        Ch("hand", "Hinged on the", ["left", "right"], ("front", ["doors"])),
        B("glazed", "Glazed", ("front", ["doors"])),
        N("drawers", "Drawers", 1, 6, ("front", ["drawers"])),
        new("ratios", "Heights by ratio, from the top", "ratios",
            When: ("front", ["drawers"])),
        Ch("flap", "Flap opens", ["down", "up"], ("front", ["flap"])),
        N("shelves", "Shelves", 0, 12, ("front", ["open", "doors", "flap"])),
        B("adjustable", "Adjustable shelves", ("front", ["open", "doors", "flap"])),
        B("rail", "Hanging rail", ("front", ["open", "doors"])),
        N("innerDrawers", "Inner drawers", 0, 4, ("front", ["doors"])),
    ];

    public static readonly UnitField[] CarcassFields =
    [
        // What there is. A gap carries no carcass.
        Ch("kind", "Carcass", ["box", "gap"]),
        L("width", "Width", 0.1, 6),
        L("height", "Height", 0.1, 3, ("kind", ["box"])),
    ];

    public static string[] PresetKeys => Presets.Select(p => p.Key).ToArray();
    public static CaseworkPreset? FindPreset(string key) => Presets.FirstOrDefault(p => p.Key == key);

    public static JsonArray DefaultCarcasses() => A(
        C(Z("doors", ("doors", 1), ("hand", "left"), ("shelves", 1), ("adjustable", true))),
        C(Z("drawers", ("drawers", 3))),
        C(Z("doors", ("doors", 1), ("hand", "right"), ("shelves", 1), ("adjustable", true))));

    /// <summary>
    /// The knobs a preset sets from this tool's catalogue, in the shape the knobs take on the
    /// command line.
    /// </summary>
    public static readonly IReadOnlyList<CaseworkPreset> Presets = new[]
    {
        new CaseworkPreset("sideboard", "Sideboard", "USERDEFINED", "Sideboard", D(
            ("width", 1.8), ("depth", 0.45), ("height", 0.8),
            (CarcassesKey, DefaultCarcasses()))),
        new CaseworkPreset("wardrobe", "Wardrobe", "USERDEFINED", "Wardrobe", D(
            ("width", 2.0), ("depth", 0.6), ("height", 2.3),
            ("base", "plinth"), ("plinthHeight", 0.08), ("plinthRecess", 0.03), ("top", "none"),
            (CarcassesKey, A(
                C(Z("doors", ("doors", 2), ("rail", true))),
                C(Z("doors", ("doors", 2), ("shelves", 4), ("adjustable", true), ("innerDrawers", 2))))))),
        new CaseworkPreset("wardrobeSliding", "Wardrobe, sliding doors", "USERDEFINED", "Wardrobe", D(
            ("width", 2.0), ("depth", 0.65), ("height", 2.3),
            ("base", "plinth"), ("plinthHeight", 0.08), ("plinthRecess", 0.03), ("top", "none"),
            ("sliding", 2),
            (CarcassesKey, A(
                C(Z("open", ("rail", true))),
                C(Z("open", ("shelves", 4), ("adjustable", true))))))),
        new CaseworkPreset("bookcase", "Bookcase", "SHELF", null, D(
            ("width", 1.0), ("depth", 0.35), ("height", 2.0),
            ("base", "plinth"), ("plinthHeight", 0.06), ("plinthRecess", 0.02), ("top", "none"),
            ("handles", "knob"),
            (CarcassesKey, A(
                C(Z("doors", ("doors", 2), ("height", 0.75), ("shelves", 1)),
                  Z("open", ("shelves", 3), ("adjustable", true))))))),
        new CaseworkPreset("tvUnit", "TV unit", "USERDEFINED", "TV unit", D(
            ("width", 1.8), ("depth", 0.4), ("height", 0.4),
            ("base", "floating"), ("mount", 0.30), ("top", "none"),
            ("handles", "none"),
            (CarcassesKey, A(
                C(Z("flap", ("flap", "down"))),
                Cw(0.6, Z("open", ("shelves", 0))),
                C(Z("flap", ("flap", "down"))))))),
        new CaseworkPreset("chest", "Chest of drawers", "USERDEFINED", "Chest of drawers", D(
            ("width", 1.0), ("depth", 0.48), ("height", 0.85),
            ("base", "plinth"), ("plinthHeight", 0.08), ("plinthRecess", 0.03),
            ("top", "overhang"), ("overhang", 0.01),
            (CarcassesKey, A(
                C(Z("drawers", ("drawers", 4), ("ratios", A(1, 1, 1.3, 1.3)))))))),
        new CaseworkPreset("vanity", "Bathroom vanity", "USERDEFINED", "Bathroom vanity", D(
            ("width", 0.8), ("depth", 0.48), ("height", 0.5),
            ("base", "floating"), ("mount", 0.35),
            ("top", "worktop"), ("topThickness", 0.02), ("overhang", 0.01),
            ("basin", true), ("handles", "jprofile"),
            (CarcassesKey, A(
                C(Z("drawers", ("drawers", 2), ("ratios", A(1, 1.5)))))))),
        new CaseworkPreset("desk", "Desk", "DESK", null, D(
            ("width", 1.4), ("depth", 0.7), ("height", 0.75),
            ("base", "none"), ("top", "overhang"), ("overhang", 0.0), ("topThickness", 0.03),
            (CarcassesKey, A(
                Cw(0.42, Z("drawers", ("drawers", 3))),
                new JsonObject { ["kind"] = "gap" })))),
        new CaseworkPreset("hallUnit", "Hall unit", "USERDEFINED", "Hall unit", D(
            ("width", 1.2), ("depth", 0.35), ("height", 1.0),
            ("base", "legs"), ("legs", "metal"), ("legHeight", 0.12),
            ("top", "overhang"), ("overhang", 0.01), ("handles", "edge"),
            (CarcassesKey, A(
                C(Z("flap", ("flap", "down")), Z("flap", ("flap", "down"))),
                C(Z("flap", ("flap", "down")), Z("flap", ("flap", "down"))))))),
        new CaseworkPreset("bed", "Bed", "BED", null, D(
            ("form", "bed"),
            ("width", 1.65), ("depth", 2.1), ("height", 1.0),
            ("carcassBoard", 0.025), ("mattressHeight", 0.5),
            ("bedDrawers", 0), ("handles", "none"),
            (CarcassesKey, A()))),
        new CaseworkPreset("nightstand", "Nightstand", "USERDEFINED", "Bedside table", D(
            ("width", 0.45), ("depth", 0.40), ("height", 0.40),
            ("base", "legs"), ("legs", "metal"), ("legHeight", 0.16),
            ("top", "none"),
            (CarcassesKey, A(
                C(Z("open"), Z("drawers", ("drawers", 1), ("height", 0.15))))))),
    };

    public static readonly IReadOnlyList<CaseworkStyle> Styles = new[]
    {
        new CaseworkStyle("handleless", "Handleless, push to open", D(("handles", "none"))),
        new CaseworkStyle("jprofile", "J-profile grip", D(("handles", "jprofile"))),
        new CaseworkStyle("slimLegs", "Slim metal legs",
            D(("base", "legs"), ("legs", "metal"), ("legHeight", 0.15),
                ("materials", D(("legs", "Black powder-coated steel"))))),
        new CaseworkStyle("floating", "Floating, hung on the wall", D(("base", "floating"))),
        new CaseworkStyle("fluted", "Fluted fronts", D(("frontStyle", "fluted"))),
        new CaseworkStyle("twoTone", "Two-tone, wood and colour",
            D(("materials", D(("body", "Oak veneer"), ("top", "Oak solid wood"),
                              ("fronts", "Lacquered MDF sage"))))),
        new CaseworkStyle("framed", "Framed fronts, knobs",
            D(("frontStyle", "framed"), ("handles", "knob"))),
    };

    // ---- IFC -----------------------------------------------------------------

    /// <summary>
    /// The IFC type: a bed's, or the preset's own; anything else is user-defined casework.
    /// </summary>
    public static (string Predefined, string? ObjectType) Ifc(Spec s)
    {
        // A bed form wins over any preset, so a bed built from another preset is still a bed.
        if (s.Str("form", "") == "bed") return ("BED", null);
        var p = FindPreset(s.Str("preset", ""));
        return p != null ? (p.Predefined, p.ObjectType) : ("USERDEFINED", "Casework");
    }

    /// <summary>What the piece is called: a bed, its preset's label, or casework.</summary>
    public static string Label(Spec s) =>
        s.Str("form", "") == "bed" ? "Bed" : FindPreset(s.Str("preset", ""))?.Label ?? "Casework";

    private static string Mm(double v) => Numbers.Mm(v);

    // ---- Catalogue -----------------------------------------------------------

    public static JsonObject Catalog()
    {
        static JsonArray Fields(IEnumerable<UnitField> fs) => new(
            fs.Select(f => (JsonNode)new JsonObject
            {
                ["key"] = f.Key,
                ["label"] = f.Label,
                ["kind"] = f.Kind,
                ["min"] = f.Min,
                ["max"] = f.Max,
                ["choices"] = f.Choices != null
                    ? new JsonArray(f.Choices.Select(x => (JsonNode)x).ToArray()) : null,
                ["when"] = f.When is { } w ? new JsonObject
                {
                    ["key"] = w.Key,
                    ["values"] = new JsonArray(w.Values.Select(x => (JsonNode)x).ToArray()),
                } : null,
            }).ToArray());
        return new()
        {
            ["presets"] = new JsonArray(Presets.Select(p => (JsonNode)new JsonObject
            {
                ["key"] = p.Key,
                ["label"] = p.Label,
                ["predefined"] = p.Predefined,
                ["objectType"] = p.ObjectType,
                ["spec"] = Preset(p.Key),
            }).ToArray()),
            ["styles"] = new JsonArray(Styles.Select(s => (JsonNode)new JsonObject
            {
                ["key"] = s.Key, ["label"] = s.Label, ["patch"] = s.Patch.DeepClone(),
            }).ToArray()),
            ["zoneFields"] = Fields(ZoneFields),
            ["carcassFields"] = Fields(CarcassFields),
        };
    }

    /// <summary>The preset itself: the defaults of its own form and what the tool sets.</summary>
    public static JsonObject Preset(string key)
    {
        var p = FindPreset(key)
            ?? throw new CommandException("A casework preset is one of " +
                string.Join(", ", PresetKeys) + ".");
        var k = FurnitureKinds.Find(Key);
        var o = new JsonObject { ["width"] = k.Width, ["depth"] = k.Depth, ["height"] = k.Height };
        // The preset's own values go over the form's defaults, and both are deep-cloned so the
        // caller cannot change the stored ones.
        foreach (var (key2, v) in k.Defaults) o[key2] = v?.DeepClone();
        foreach (var (key2, v) in p.Values) o[key2] = v?.DeepClone();
        o["preset"] = key;
        return o;
    }

    /// <summary>
    /// One piece's carcasses, each well formed: a gap takes no zones and no height, a box takes
    /// its own height and its zones, each field checked.
    /// </summary>
    public static JsonArray Normalise(JsonNode? given)
    {
        var list = new JsonArray();
        if (given == null) return list;
        if (given is not JsonArray arr) throw new CommandException("A piece's carcasses are a list.");
        var n = 0;
        foreach (var node in arr)
        {
            n++;
            if (node is not JsonObject o)
                throw new CommandException("A carcass is an object with its zones.");
            var label = $"Carcass {n}";
            var c = new JsonObject();
            // A gap drops its zones and height, as it carries no carcass.
            var gap = (string?)o["kind"] == "gap";
            foreach (var (key, v) in o)
            {
                if (v == null) continue;
                if (key == "zones")
                {
                    if (gap) continue;
                    if (v is not JsonArray zs) throw new CommandException($"{label}: its zones are a list.");
                    var zones = new JsonArray();
                    var z = 0;
                    foreach (var item in zs)
                    {
                        z++;
                        if (item is not JsonObject zo)
                            throw new CommandException($"{label}: a zone is an object with its front.");
                        var zl = $"{label}, zone {z}";
                        var zone = new JsonObject();
                        foreach (var (k, val) in zo)
                        {
                            if (val == null) continue;
                            // An unknown key is refused, not ignored, so a misspelt field is
                            // caught here.
                            var f = ZoneFields.FirstOrDefault(x => x.Key == k)
                                ?? throw new CommandException($"A zone has no „{k}”.");
                            zone[k] = Checked(f, val, zl);
                        }
                        // A zone without a front is a door zone, the same default Zone.Front uses
                        // later.
                        zone["front"] ??= "doors";
                        // Ratios must match the drawer count, 3 when it is not given, since
                        // Drawers otherwise ignores them.
                        if (zone["ratios"] is JsonArray r && r.Count !=
                            (int)(Json.Number(zone["drawers"]) ?? 3))
                            throw new CommandException($"{zl}: as many ratios as drawers ({(int)(Json.Number(zone["drawers"]) ?? 3)}).");
                        zones.Add(zone);
                    }
                    c["zones"] = zones;
                }
                else
                {
                    var f = CarcassFields.FirstOrDefault(x => x.Key == key)
                        ?? throw new CommandException($"A carcass has no „{key}”.");
                    // A gap's height is checked as a known key but then dropped.
                    if (gap && key == "height") continue;
                    c[key] = Checked(f, v, label);
                }
            }
            // Box is left out when stored, since a missing kind already means box.
            if ((string?)c["kind"] == "box") c.Remove("kind"); // box is the default
            list.Add(c);
        }
        return list;
    }

    /// <summary>One value of a field, checked by the field it is.</summary>
    private static JsonNode? Checked(UnitField f, JsonNode? v, string what)
    {
        switch (f.Kind)
        {
            case "length":
            case "number":
            {
                if (Json.Number(v) is not { } x)
                    throw new CommandException($"{what}: {f.Label.ToLowerInvariant()} is a number.");
                // Bounds allow a 1e-9 slack so values just over a limit from rounding still pass.
                if ((f.Min is { } a && x < a - 1e-9) || (f.Max is { } b && x > b + 1e-9))
                    throw new CommandException(f.Kind == "length"
                        ? $"{what}: {f.Label.ToLowerInvariant()} is between {Mm(f.Min ?? 0)} and {Mm(f.Max ?? 0)} mm."
                        : $"{what}: {f.Label.ToLowerInvariant()} is between {f.Min} and {f.Max}.");
                // Counts round to whole numbers; share, like lengths, keeps four decimals, since
                // it is a number field that may be fractional.
                return f.Kind == "number" && f.Key != "share" ? Math.Round(x) : Math.Round(x, 4);
            }
            case "choice":
                var s = (string?)v;
                if (s == null || !f.Choices!.Contains(s))
                    throw new CommandException($"{what}, {f.Label.ToLowerInvariant()}: one of {string.Join(", ", f.Choices!)}.");
                return s;
            case "bool":
                if (v is not JsonValue jb || !jb.TryGetValue<bool>(out var bb))
                    throw new CommandException($"{what}: {f.Label.ToLowerInvariant()} is on or off.");
                return bb;
            case "ratios": // a list of drawers' heights by ratio
                if (v is not JsonArray ra || ra.Count == 0)
                    throw new CommandException($"{what}: the drawers' ratios are a list of numbers.");
                var rat = new JsonArray();
                foreach (var x in ra)
                {
                    if (Json.Number(x) is not { } r || r <= 0 || r > 20)
                        throw new CommandException($"{what}: a drawer's ratio is a number over 0, up to 20.");
                    rat.Add(Math.Round(r, 4));
                }
                return rat;
            default:
                return null;
        }
    }

    /// <summary>
    /// One zone: its front, and what the front hangs where a front hangs: doors with a hand,
    /// shelves behind them, drawers cut to a list of heights, a flap opening up or down, inner
    /// drawers, and what the zone takes of the rest of the carcass.
    /// </summary>
    private sealed record Zone(JsonObject O)
    {
        public string Front => (string?)O["front"] ?? "doors";
        public double? Height => Json.Number(O["height"]);
        public double Share => Json.Number(O["share"]) ?? 1;
        public int Int(string k, int d) => (int)(Json.Number(O[k]) ?? d);
        public bool Bool(string k) =>
            O[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        public string Str(string k, string d) => (string?)O[k] ?? d;
        /// <summary>
        /// Shelves are adjustable unless set false; a missing or non-bool value counts as
        /// adjustable.
        /// </summary>
        public bool Adjustable => O["adjustable"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b;
    }

    /// <summary>One piece, drawn.</summary>
    public static void Build(Builder b, Spec s)
    {
        var w = new Work(b, s);
        if (s.Str("form", "") == "bed") w.Bed();
        else w.Cabinet();
    }

    /// <summary>
    /// What this draws: one piece of casework. Heights are from the floor; depth runs from the
    /// front; width is divided between the carcasses.
    /// </summary>
    private sealed class Work
    {
        private Builder add;
        private Spec s;
        private const string Sym = "symbol"; // the top view and the measured floor plan
        private readonly double W, Dp, H, t, tb, ts, tf;
        private readonly string handles, style, baseMode, topMode;
        private double zBottom, zb, zt;          // the body, from where the base is to where the top starts
        private double tt = 0, ov = 0;           // the top's thickness and overhangs
        private double yF, yC, yBoardBack, yInnerBack;   // the front skin, the clear face, the back
        private string pk;
        private int sliding;

        public Work(Builder b, Spec s)
        {
            add = b; this.s = s;
            W = s.W; Dp = s.D; H = s.H;
            t = s.Num("carcassBoard", 0.018);
            tb = s.Num("backBoard", 0.008);
            ts = s.Num("shelfBoard", 0.018);
            tf = s.Num("frontBoard", 0.018);
            handles = s.Str("handles", "bar");
            style = s.Str("frontStyle", "slab");
            baseMode = s.Str("base", "legs");
            topMode = s.Str("top", "none");
            pk = Sym;
        }

        private bool SeparateTop => topMode != "none";

        // ---- Budget ----
        private static double R4(double v) => Math.Round(v, 4);

        private void Record(string part, int carcass, string role,
            double dx, double dy, double dz, char thick, char grain, bool front)
        {
            // The board's third axis is the one that is neither thickness nor grain, so Record
            // lists length along the grain, then width, then thickness.
            char Other() => "xyz".First(ch => ch != thick && ch != grain);
            double Of(char a) => a == 'x' ? dx : a == 'y' ? dy : dz;
            add.Boards.Add(new(part, carcass, role,
                R4(Of(grain)), R4(Of(Other())), R4(Of(thick)), grain.ToString(), front));
        }

        private void Board(string part, int carcass, string role,
            double x0, double x1, double y0, double y1, double z0, double z1,
            char thick, char grain, bool front = false, double r = 0)
        {
            // A board thinner than 0.1 mm on any axis is neither drawn nor listed, which keeps
            // empty spans out of the cuts list.
            if (x1 - x0 < 1e-4 || y1 - y0 < 1e-4 || z1 - z0 < 1e-4) return;
            add.Block(role, x0, x1, y0, y1, z0, z1, r);
            Record(part, carcass, role, x1 - x0, y1 - y0, z1 - z0, thick, grain, front);
        }

        private void Frame()
        {
            ov = s.Num("overhang", 0.01);
            tt = s.Num("topThickness", 0.025);
            zBottom = baseMode == "floating" ? s.Num("mount", 0.3) : 0;
            var top = zBottom + H;
            // The body starts above a plinth or legs; a floating piece is hung at its mount
            // height, other bases stand on the floor.
            zb = zBottom + (baseMode == "plinth" ? s.Num("plinthHeight", 0.1)
                : baseMode == "legs" ? s.Num("legHeight", 0.15) : 0);
            // A separate top sits above the body and takes its thickness out of the overall
            // height.
            zt = top - (SeparateTop ? tt : 0);
            // The body is held to at least 100 mm, so a piece too low for its base and top comes
            // out taller than H.
            if (zt - zb < 0.1)
            { add.Warnings.Add("The piece is too low for its base and top: its body is at least 100 mm high."); zt = zb + 0.1; }
            sliding = s.Int("sliding", 0);
            yF = -Dp / 2;
            // The clear face lies behind one front, or behind two fronts and their track space
            // when fronts slide.
            yC = yF + (sliding > 0 ? 2 * tf + 0.014 : tf);   // the clear face, behind the front

            var insetBack = s.Str("back", "inset") == "inset";
            // An inset back stands 10 mm in from the rear edge, inside the sides; otherwise it
            // covers the carcass's rear face.
            yBoardBack = insetBack ? Dp / 2 : Dp / 2 - tb;
            yInnerBack = insetBack ? Dp / 2 - 0.010 - tb : Dp / 2 - tb;   // its fitting face
            // A piece hung at 1.2 m or higher is drawn as overhead in plan.
            pk = zBottom >= 1.2 ? "overhead" : Sym;
        }

        /// <summary>One piece.</summary>
        public void Cabinet()
        {
            Frame();
            var carcasses = s.List(CarcassesKey) ?? new JsonArray();
            var specs = carcasses.OfType<JsonObject>().ToList();
            // A piece with no carcasses still draws one carcass with doors across its full width.
            if (specs.Count == 0) specs = [new JsonObject { ["zones"] = new JsonArray(new JsonObject { ["front"] = "doors" }) }];
            var fixed_ = specs.Sum(c => Json.Number(c["width"]) ?? 0);
            var free = specs.Count(c => Json.Number(c["width"]) == null);
            // Carcasses without a width split what the fixed ones leave, at least 100 mm each; the
            // floor can push the total past the piece and trip the overflow below.
            var share = free > 0 ? Math.Max(0.1, (W - fixed_) / free) : 0;
            var x = -W / 2;
            int ci = 0;
            var baseRuns = new List<(double, double)>();
            var runs = new List<(double, double)>();
            var gaps = new List<(int, double, double)>();
            foreach (var spec in specs)
            {
                var cw = Json.Number(spec["width"]) ?? share;
                // The first carcass that would run past the right end stops the loop, so it and
                // every one after it are dropped, not just squeezed.
                if (x + cw > W / 2 + 1e-6)
                {
                    add.Warnings.Add($"The carcasses need {Mm(fixed_ + free * Math.Max(0.1, share))} mm; " +
                        $"those past the piece's {Mm(W)} are left out: widen it (Fit width) or narrow them.");
                    break;
                }
                ci++;
                var cx0 = x; var cx1 = x + cw; x = cx1;
                add.Carcasses.Add((ci, R4(cx0), R4(cx1)));
                if ((string?)spec["kind"] == "gap")
                {
                    gaps.Add((ci, cx0, cx1));
                    runs.Add((cx0, cx1));   // a knee space takes the top over it
                    continue;
                }
                var ch = Json.Number(spec["height"]) is { } ht ? Math.Min(zt, zb + ht) : zt;
                Box(ci, cx0, cx1, ch);
                Zones(ci, cx0, cx1, ch, spec["zones"] as JsonArray);
                baseRuns.Add((cx0, cx1));   // the base runs along a carcass; a gap gets none
                // Only carcasses that reach the full body height carry the piece's top; a shorter
                // one is left out of the top runs.
                if (ch >= zt - 1e-6) runs.Add((cx0, cx1));
                // A line in plan where one carcass meets the next.
                if (ci > 1) add.Line(pk, (cx0, yC), (cx0, Dp / 2));
            }
            // Whatever width the carcasses leave at the right end is closed by a filler front so
            // the face stays whole.
            if (W / 2 - x > 1e-4)
            {
                Board("Filler", 0, "fronts", x, W / 2, yF, Dp / 2, zb, zt, 'x', 'z', true);
                baseRuns.Add((x, W / 2)); runs.Add((x, W / 2));
            }
            // A gap's sides run past the tops to the floor; a side at a piece's ends is one.
            foreach (var (gi, g0, g1) in gaps)
            {
                // A gap at the left end of the piece gets a full-height gable from the floor so
                // the top has something to stand on there.
                if (g0 <= -W / 2 + 1e-6) Board("Gable", gi, "body", g0, g0 + t, yF, Dp / 2, zBottom, zt, 'x', 'z');
                // A gap at the right end gets the same gable only when it reaches the piece's
                // right end.
                if (g1 >= x - 1e-6 && g1 >= W / 2 - 1e-4) Board("Gable", gi, "body", g1 - t, g1, yF, Dp / 2, zBottom, zt, 'x', 'z');
            }
            if (gaps.Count > 0 && !SeparateTop)
                add.Warnings.Add("A knee space needs a top over it: choose an overhanging top or a worktop.");

            if (sliding > 0) Sliding(-W / 2, x);

            // Tops are laid over merged runs so neighbouring carcasses share one board and a knee
            // space is bridged.
            if (SeparateTop)
                foreach (var (a, e) in Merge(runs))
                    Top(a, e);
            Base(Merge(baseRuns));             // the base along the carcasses

            add.PlanRect(pk, -W / 2, W / 2, yF, Dp / 2);
            if (sliding == 0) add.Line(pk, (-W / 2, yC), (x, yC));
            if (SeparateTop && ov > 1e-4)
                foreach (var (a, e) in Merge(runs))
                    add.PlanRect(pk, a <= -W / 2 + 1e-6 && topMode == "overhang" ? a - ov : a,
                        e >= W / 2 - 1e-6 && topMode == "overhang" ? e + ov : e,
                        yF - ov, Dp / 2);
        }

        /// <summary>
        /// Spans that touch or overlap, joined into one run each.
        /// </summary>
        private static List<(double, double)> Merge(List<(double Start, double End)> spans)
        {
            var r = new List<(double, double)>();
            foreach (var c in spans.OrderBy(x => x.Start))
            {
                // Spans within 1e-6 of each other join, so carcasses that touch give one run.
                if (r.Count > 0 && c.Start <= r[^1].Item2 + 1e-6)
                    r[^1] = (r[^1].Item1, Math.Max(r[^1].Item2, c.End));
                else r.Add(c);
            }
            return r;
        }

        /// <summary>One rectangular carcass standing on the base, its top between two verticals
        /// or across them.</summary>
        private void Box(int i, double a, double e, double ct)
        {
            var g0 = yC; var g1 = yBoardBack;                    // the front edge, the back edge
            // A basin goes into the carcass's own top only when there is no separate top and the
            // carcass spans the piece's centre line by 100 mm each way; the hole is centred on x =
            // 0.
            var basin = !SeparateTop && s.Bool("basin") && a < -0.1 && e > 0.1;
            if (s.Str("topOn", "between") == "between")
            {
                // Verticals to the top, the bottom and back between them.
                Board("Side", i, "body", a, a + t, g0, g1, zb, ct, 'x', 'z');
                Board("Side", i, "body", e - t, e, g0, g1, zb, ct, 'x', 'z');
                Board("Bottom", i, "body", a + t, e - t, g0, g1, zb, zb + t, 'z', 'x');
                TopBoard(i, a + t, e - t, g0, g1, ct - t, ct, basin);
            }
            else
            {
                // Top and bottom across the verticals, which run between them.
                Board("Bottom", i, "body", a, e, g0, g1, zb, zb + t, 'z', 'x');
                TopBoard(i, a, e, g0, g1, ct - t, ct, basin);
                Board("Side", i, "body", a, a + t, g0, g1, zb + t, ct - t, 'x', 'z');
                Board("Side", i, "body", e - t, e, g0, g1, zb + t, ct - t, 'x', 'z');
            }
            if (s.Str("back", "inset") == "inset")
                Board("Back", i, "back", a + t, e - t, yInnerBack, yInnerBack + tb, zb + t, ct - t, 'y', 'z');
            else
                Board("Back", i, "back", a, e, Dp / 2 - tb, Dp / 2, zb, ct, 'y', 'z');
        }

        /// <summary>The carcass's top: whole, or pierced where a basin sits, its rim and tap drawn.</summary>
        void TopBoard(int i, double x0, double x1, double y0, double y1, double z0, double z1, bool basin)
        {
            if (!basin) { Board("Top", i, "body", x0, x1, y0, y1, z0, z1, 'z', 'x'); return; }
            var hole = BasinHole(x0, x1, y0, y1);
            add.Slab("body", x0, x1, y0, y1, z0, z1, hole);
            Record("Top", i, "body", x1 - x0, y1 - y0, z1 - z0, 'z', 'x', false);
            BasinSymbol(hole, y1, z1);
        }

        /// <summary>The hole's opening, off the back edge where a tap sits; its size the piece's.</summary>
        (double, double, double, double) BasinHole(double x0, double x1, double y0, double y1)
        {
            // The hole is at most 500 × 380 mm, leaving 80 mm at each side and 60 mm front and
            // back, and sits 20 mm toward the front edge, away from the tap.
            var hw = Math.Min(0.25, (x1 - x0) / 2 - 0.080);
            var hd = Math.Min(0.19, (y1 - y0) / 2 - 0.060);
            var yc = (y0 + y1) / 2 - 0.020;
            return (-hw, hw, yc - hd, yc + hd);
        }

        /// <summary>A basin seen from above: its rim, its bowl, its plug, its tap against the back edge.</summary>
        void BasinSymbol((double, double, double, double) h, double yBack, double z)
        {
            add.PlanRect(pk, h.Item1, h.Item2, h.Item3, h.Item4, 0.04);
            add.PlanRect(pk, h.Item1 + 0.025, h.Item2 - 0.025, h.Item3 + 0.025, h.Item4 - 0.025, 0.06);
            var yTap = (h.Item4 + yBack) / 2;
            add.Circle(pk, 0, yTap, 0.02, 12);
            add.Cylinder("metal", 0, yTap, 0.016, z, z + 0.22, 10);
        }

        /// <summary>A top over one run; at the piece's ends it overhangs when it is an overhanging top.</summary>
        private void Top(double a, double e)
        {
            // Only an overhanging top runs past the piece's ends, and only where the run reaches
            // them; a worktop stops flush at the sides but still overhangs at the front.
            var tA = a <= -W / 2 + 1e-6 && topMode == "overhang" ? a - ov : a;
            var tE = e >= W / 2 - 1e-6 && topMode == "overhang" ? e + ov : e;
            var d = yF - ov; var tF = Dp / 2;
            if (s.Bool("basin") && a < -0.1 && e > 0.1)
            {
                // A basin: the top is one board with a hole in it; the rim and the tap
                // are drawn on its face, the cuts list the board.
                var hole = BasinHole(tA, tE, d, tF);
                add.Slab("top", tA, tE, d, tF, zt, zt + tt, hole);
                Record("Top", 0, "top", tE - tA, tF - d, tt, 'z', 'x', false);
                BasinSymbol(hole, tF, zt + tt);
            }
            else Board("Top", 0, "top", tA, tE, d, tF, zt, zt + tt, 'z', 'x');
        }

        /// <summary>The piece's own bases along the carcasses, a knee space left bare.</summary>
        private void Base(List<(double, double)> runs)
        {
            // A floating piece, or a base of no height, draws no plinth or legs.
            if (zb - zBottom < 1e-4) return;
            foreach (var (a, e) in runs)
            {
                if (baseMode == "plinth")
                {
                    var rc = s.Num("plinthRecess", 0.05);
                    // The front plinth board is set back by the recess; the back one stands 50 mm
                    // in from the rear.
                    Board("Plinth", 0, "plinth", a, e, yF + rc, yF + rc + t, zBottom, zb, 'y', 'x');
                    Board("Plinth", 0, "plinth", a, e, Dp / 2 - 0.05 - t, Dp / 2 - 0.05, zBottom, zb, 'y', 'x');
                }
                else if (baseMode == "legs")
                {
                    var leg = s.Str("legs", "metal");
                    var m = leg == "sled" ? 0.03 : 0.04;
                    var span = e - a - 2 * m;
                    // Legs come at no more than 1 m apart, at least two per run: a run of 1.8 m
                    // less margins gives count 2, three rows of legs.
                    int count = Math.Max(1, (int)Math.Ceiling(span / 1.0 - 1e-6));
                    for (int i = 0; i <= count; i++)
                    {
                        var cx2 = a + m + span * i / count;
                        if (leg == "sled")
                        {
                            var yF2 = yC + 0.020; var yB2 = Dp / 2 - 0.020;
                            add.Block("legs", cx2 - 0.006, cx2 + 0.006, yF2, yB2, zBottom, zBottom + 0.012);
                            add.Block("legs", cx2 - 0.006, cx2 + 0.006, yF2, yB2, zb - 0.012, zb);
                            add.Block("legs", cx2 - 0.006, cx2 + 0.006, yF2, yF2 + 0.030, zBottom + 0.012, zb - 0.012);
                            add.Block("legs", cx2 - 0.006, cx2 + 0.006, yB2 - 0.030, yB2, zBottom + 0.012, zb - 0.012);
                        }
                        else
                            foreach (var gy in new[] { yC + 0.04, Dp / 2 - 0.04 })
                            {
                                if (leg == "tapered") add.Frustum("legs", cx2, gy, 0.012, 0.020, zBottom, zb);
                                else add.Cylinder("legs", cx2, gy, 0.012, zBottom, zb, 8);
                            }
                    }
                }
            }
        }

        /// <summary>One carcass's zones, by their heights and shares; no zones makes one with doors.</summary>
        private void Zones(int i, double a, double e, double ct, JsonArray? list)
        {
            var zones = (list ?? new JsonArray()).OfType<JsonObject>().Select(o => new Zone(o)).ToList();
            if (zones.Count == 0) zones = [new(new JsonObject { ["front"] = "doors" })];

            // Zones share the carcass from the bottom board's underside at zb up to its top ct; a
            // zone with a height keeps it and the rest is split by share among the others.
            var span = ct - zb;
            var fixedTotal = zones.Sum(z => z.Height ?? 0);
            var share = zones.Where(z => z.Height is null).Sum(z => z.Share);
            var scale = 1.0;
            // The heights are scaled when they overrun the carcass, or when every zone has a
            // height and together they fall short, since then no share is left to take up the
            // remainder.
            if (fixedTotal > span + 1e-6 || (share == 0 && fixedTotal < span - 1e-6))
            {
                if (fixedTotal > span + 1e-6)
                    add.Warnings.Add($"Carcass {i}'s zones need {Mm(fixedTotal)} mm; it is {Mm(span)}: they are fitted to it.");
                // When every zone has a height of zero, fixedTotal is 0 here and the scale is not
                // finite.
                scale = span / fixedTotal;
            }
            var rest = Math.Max(0.0, span - fixedTotal * scale);
            var cuts = new List<double> { zb };
            // Bottom-up cut levels: zones of 0.3 and 0.4 fixed and two shares of 1 in a 1.2 m span
            // give cuts at zb, +0.3, +0.7 and +0.25 each for the shared pair.
            foreach (var z in zones)
                cuts.Add(cuts[^1] + (z.Height is { } h ? h * scale : rest * z.Share / share));
            // The last cut is pinned to the top so rounding never leaves a sliver or overlap under
            // it.
            cuts[^1] = ct;   // over the floating-point sums

            for (int z = 0; z < zones.Count; z++)
            {
                var z0 = cuts[z]; var z1 = cuts[z + 1];
                var ix0 = a + t; var ix1 = e - t;                       // the clear width between the sides
                // Inside, the lowest zone starts above the bottom board and the others above half
                // a divider; the top zone ends under the top board.
                var iz0 = z == 0 ? zb + t : z0 + ts / 2;                // shelf and bottom faces
                var iz1 = z == zones.Count - 1 ? ct - t : z1 - ts / 2;  // bottom face and under the top

                if (z > 0)   // a zone's divider, one board between the sides
                    Board("Divider", i, "body", ix0, ix1, yC, yInnerBack, z0 - ts / 2, z0 + ts / 2, 'z', 'x');

                // Fronts are set in 1.5 mm on each edge, which leaves the 3 mm Gap between
                // neighbouring fronts and zones.
                Zone(i, zones[z], a + 0.0015, e - 0.0015, z0 + 0.0015, z1 - 0.0015, ix0, ix1, iz0, iz1);
            }
        }

        /// <summary>One zone: what hangs in it is what it is, the inner fittings after it.</summary>
        private void Zone(int i, Zone z, double fx0, double fx1, double fz0, double fz1,
            double ix0, double ix1, double iz0, double iz1)
        {
            var fr = z.Front;
            // With sliding fronts, doors and flaps draw no leaf, and a drawer zone draws only
            // inner drawers, since the sliding fronts cover the whole face.
            var open = sliding > 0;   // a sliding front has nothing behind it
            switch (fr)
            {
                case "doors" when !open: Doors(i, z, fx0, fx1, fz0, fz1); break;
                // This returns at once, so a drawer zone behind sliding fronts gets no shelves or
                // rail.
                case "drawers" when open: InnerDrawers(i, z.Int("drawers", 3), ix0, ix1, iz0, iz1); return;
                case "drawers": Drawers(i, z, fx0, fx1, fz0 - 0.0015, fz1 + 0.0015, ix0, ix1, iz0, iz1); return;
                case "flap" when !open:
                {
                    var up = z.Str("flap", "down") == "up";
                    FrontPanel("Flap", i, fx0, fx1, fz0, fz1, 'x', false, yF);
                    Handle("flap", fx0, fx1, fz0, fz1, false, up, yF);
                    break;
                }
            }
            // Inner drawers fill from the zone's floor up and hand back the level after them, so
            // shelves are spread only over what is left.
            if (fr == "doors") { var id = z.Int("innerDrawers", 0); if (id > 0) iz0 = InnerDrawers(i, id, ix0, ix1, iz0, iz1); }

            var izTop = iz1;
            if ((fr is "open" or "doors") && z.Bool("rail"))
            {
                var rz = iz1 - 0.06; var ry = (yC + yInnerBack) / 2;
                add.SweepX("metal", ix0, ix1, Enumerable.Range(0, 8).Select(j =>
                {
                    var ang = Math.PI / 8 + j * Math.PI / 4;
                    return (ry + 0.0125 * Math.Cos(ang), rz + 0.0125 * Math.Sin(ang));
                }).ToArray());
                if (pk == Sym) add.Line("dashed", (ix0, ry), (ix1, ry));
                // Dropping the top a whole metre below the rail puts it under the floor, so
                // Shelves' room check fails and a zone with a rail never gets shelves.
                izTop = rz - 1;
            }
            Shelves(i, z.Int("shelves", 0), z.Adjustable, ix0, ix1, iz0, izTop);
        }

        /// <summary>
        /// Shelves spread evenly between two levels; adjustable ones set back from the front and
        /// a little narrower.
        /// </summary>
        private void Shelves(int i, int n, bool adjustable,
            double ix0, double ix1, double iz0, double iz1)
        {
            // No shelves are drawn unless the space holds n + 1 shelf thicknesses; n = 0 or a
            // negative range draws none.
            if (n < 1 || iz1 - iz0 < (n + 1) * ts) return;
            for (int k = 1; k <= n; k++)
            {
                // Shelves divide the space into n + 1 equal gaps: with 0.6 m between levels and 2
                // shelves they centre 0.2 and 0.4 above the lower level.
                var z = iz0 + (iz1 - iz0) * k / (n + 1);
                if (adjustable)
                    Board("Shelf (adjustable)", i, "body", ix0 + 1e-3, ix1 - 1e-3,
                        yC + 0.020, yInnerBack, z - ts / 2, z + ts / 2, 'z', 'x');
                else
                    Board("Shelf (fixed)", i, "body", ix0, ix1, yC, yInnerBack,
                        z - ts / 2, z + ts / 2, 'z', 'x');
            }
        }

        /// <summary>Inner drawers from the zone's floor: a front, a small box, to the back; the height after them.</summary>
        private double InnerDrawers(int i, int m, double ix0, double ix1, double iz0, double iz1)
        {
            var z0 = iz0;
            // Each inner drawer takes 160 mm at a 165 mm pitch; the loop stops at m drawers or
            // when the next would not fit, and the returned level is after the last one laid.
            for (int k = 0; k < m && z0 + 0.16 <= iz1 + 1e-6; k++, z0 += 0.165)
            {
                Board("Inner drawer front", i, "body", ix0 + 0.03, ix1 - 0.03, yC + 0.025,
                    yC + 0.025 + t, z0 + 0.005, z0 + 0.16 - 0.005, 'y', 'x');
                // The box is widened 13 mm each way so that DrawerBox, which steps 13 mm back in,
                // ends up in line with the inner front.
                DrawerBox(i, ix0 + 0.03 - 0.013, ix1 - 0.03 + 0.013, z0 + 0.020, 0.11, yC + 0.025 + t);
            }
            return z0;
        }

        private void Doors(int i, Zone z,
            double fx0, double fx1, double fz0, double fz1)
        {
            // With no count given, a front over 600 mm wide gets two doors; the count is held
            // between 1 and 4.
            var n = Math.Clamp(z.Int("doors", fx1 - fx0 > 0.600001 ? 2 : 1), 1, 4);
            var leftHung = z.Str("hand", "left") != "right";
            var dw = (fx1 - fx0) / n;
            for (int d = 0; d < n; d++)
            {
                // Where two leaves meet, each edge comes in slightly.
                var dx0 = fx0 + d * dw + (d > 0 ? 0.0015 : 0);
                var dx1 = fx0 + (d + 1) * dw - (d < n - 1 ? 0.0015 : 0);
                // With one door the hand decides; with several, the left half hinge left and the
                // right half right, and the middle door of an odd count hinges right.
                var hungLeft = n == 1 ? leftHung : d < n / 2.0;
                FrontPanel("Door", i, dx0, dx1, fz0, fz1, 'z', z.Bool("glazed"), yF);
                Handle("door", dx0, dx1, fz0, fz1, hungLeft, false, yF);
                // Door swings are drawn in plan only for low doors in a plan of the symbol kind,
                // as nine points on a quarter circle from closed to wide open.
                if (fz0 < 1.2 && pk == Sym)
                {
                    var hinge = hungLeft ? dx0 : dx1;
                    var dir = hungLeft ? 1 : -1;
                    var dWidth = dx1 - dx0;
                    add.LineFrom(2, "dashed", Enumerable.Range(0, 9).Select(j =>
                    {
                        var a = j * Math.PI / 16;   // closed, to wide open
                        return (hinge + dir * dWidth * Math.Cos(a), yF - dWidth * Math.Sin(a));
                    }));
                    add.LineFrom(2, "dashed", [(hinge, yF), (hinge, yF - dWidth)]);   // wide open
                }
            }
        }

        /// <summary>The zone's drawers, cut by its heights into ratios.</summary>
        private void Drawers(int i, Zone z,
            double fx0, double fx1, double z0, double z1, double ix0, double ix1, double iz0, double iz1)
        {
            var n = Math.Clamp(z.Int("drawers", 3), 1, 6);
            // Ratios apply only when there is one per drawer; otherwise the drawers are equal.
            // They divide the zone from the top down: ratios 1 and 1.5 give the upper drawer 40 %
            // and the lower 60 %.
            var ratios = (z.O["ratios"] as JsonArray) is { } ra && ra.Count == n
                ? ra.Select(v => Json.Number(v) ?? 1).ToArray()
                : Enumerable.Repeat(1.0, n).ToArray();
            var sum = ratios.Sum();
            var fzTop = z1;
            foreach (var rg in ratios)
            {
                var fzBottom = fzTop - (z1 - z0) * rg / sum;
                var dz0 = fzBottom + 0.0015; var dz1 = fzTop - 0.0015;
                FrontPanel("Drawer front", i, fx0, fx1, dz0, dz1, 'x', false, yF);
                Handle("drawer", fx0, fx1, dz0, dz1, false, false, yF);

                // The box behind this drawer's front, clear of the zone's boards.
                var bz0 = Math.Max(dz0 + 0.020, iz0 + 0.005);
                var bz1 = Math.Min(dz1 - 0.040, iz1 - 0.005);
                if (bz1 - bz0 >= 0.04) DrawerBox(i, ix0, ix1, bz0, bz1 - bz0, yC);
                fzTop = fzBottom;
            }
        }

        /// <summary>
        /// A drawer's box on the runners, behind its front: two sides, two ends, a bottom;
        /// 13 mm in from each side. From 270 mm deep up, its depth goes down to a 50 mm step;
        /// a box under 100 mm deep or wide is left out.
        /// </summary>
        private void DrawerBox(int i, double ix0, double ix1, double z0, double h, double y)
        {
            var bx0 = ix0 + 0.013; var bx1 = ix1 - 0.013;   // inside the sides
            var yIn = yInnerBack - y - 0.010;
            // From 270 mm of room up, the depth rounds down to a whole 50 mm step: 0.34 gives
            // 0.30; the 1e-6 keeps an exact 0.35 from becoming 0.30 through rounding.
            var d = yIn >= 0.27 ? Math.Floor(yIn / 0.05 + 1e-6) * 0.05 : yIn;
            if (d < 0.1 || bx1 - bx0 < 0.1) return;
            var by0 = y + 0.002; var by1 = by0 + d;
            Board("Drawer side", i, "body", bx0, bx0 + 0.016, by0, by1, z0, z0 + h, 'x', 'y');
            Board("Drawer side", i, "body", bx1 - 0.016, bx1, by0, by1, z0, z0 + h, 'x', 'y');
            Board("Drawer end", i, "body", bx0 + 0.016, bx1 - 0.016, by0, by0 + 0.016, z0, z0 + h, 'y', 'x');
            Board("Drawer end", i, "body", bx0 + 0.016, bx1 - 0.016, by1 - 0.016, by1, z0, z0 + h, 'y', 'x');
            Board("Drawer bottom", i, "back", bx0 + 0.016, bx1 - 0.016, by0 + 0.016, by1 - 0.016,
                z0, z0 + tb, 'z', 'x');
        }

        /// <summary>
        /// A piece's front skin, turned by its style: a plain board, a stile-and-rail frame with
        /// a panel or a pane set back in it, or fluted.
        /// </summary>
        private void FrontPanel(string part, int i, double x0, double x1, double z0, double z1,
            char grain, bool glazed, double y0)
        {
            var w = x1 - x0; var h = z1 - z0;
            var fy0 = y0 + tf;       // the skin's inner face
            if (w < 0.01 || h < 0.01) return;
            if (glazed || style == "framed")
            {
                if (w >= 0.15 && h >= 0.15)   // big enough for a frame; else a plain board
                {
                    // A glazed front always has 50 mm stiles and rails; a framed one up to 70 mm
                    // and never more than a quarter of its smaller side.
                    var m = glazed ? 0.05 : Math.Min(0.07, Math.Min(w, h) / 4);
                    Board(part + " stile", i, "fronts", x0, x0 + m, y0, fy0, z0, z1, 'y', 'z', true, 0.001);
                    Board(part + " stile", i, "fronts", x1 - m, x1, y0, fy0, z0, z1, 'y', 'z', true, 0.001);
                    Board(part + " rail", i, "fronts", x0 + m, x1 - m, y0, fy0, z0, z0 + m, 'y', 'x', true, 0);
                    Board(part + " rail", i, "fronts", x0 + m, x1 - m, y0, fy0, z1 - m, z1, 'y', 'x', true, 0);
                    if (glazed)
                        Board(part + " glass", i, "glass", x0 + m, x1 - m, y0 + tf / 2 - 0.002, y0 + tf / 2 + 0.002,
                            z0 + m, z1 - m, 'y', 'z', true);
                    else
                        Board(part + " panel", i, "fronts", x0 + m, x1 - m, y0 + tf * 0.4, fy0,
                            z0 + m, z1 - m, 'y', 'z', true);   // set back in the frame
                    return;
                }
            }
            Record(part, i, "fronts", w, tf, h, 'y', grain, true);
            // A J-profile grip is a 22 mm strip cut out of the front's upper edge, or its lower
            // edge when the front's middle is above 1.3 m so it is reached from below.
            var jp = handles == "jprofile" && h > 0.06;
            var upper = (z0 + z1) / 2 > 1.3;
            var bz0 = jp && upper ? z0 + 0.022 : z0;
            var bz1 = jp && !upper ? z1 - 0.022 : z1;
            if (style == "fluted" && w >= 0.06)
            {
                // Flutes are 30 mm apart and 14 mm wide, 4 mm deep, as many as fit after 20 mm of
                // margin, centred: a 400 mm front takes 12 with 20 mm at each side.
                var n = Math.Max(1, (int)Math.Floor((w - 0.020) / 0.030));
                var margin = (w - n * 0.030) / 2;
                var pts = new List<(double, double)> { (x0, fy0), (x0, y0) };
                for (int f = 0; f < n; f++)
                {
                    var fx = x0 + margin + 0.030 * (f + 0.5);
                    pts.AddRange([(fx - 0.007, y0), (fx - 0.007, y0 + 0.004),
                        (fx + 0.007, y0 + 0.004), (fx + 0.007, y0)]);
                }
                pts.AddRange([(x1, y0), (x1, fy0)]);
                add.PlanPrism("fronts", pts, bz0, bz1);
            }
            else
                add.Block("fronts", x0, x1, y0, fy0, bz0, bz1, 0.002);
            if (jp)
                add.Block("fronts", x0, x1, y0 + tf * 0.6, fy0, upper ? z0 : z1 - 0.022, upper ? z0 + 0.022 : z1, 0.002);
        }

        /// <summary>A front's handle, by its kind and how the front opens.</summary>
        private void Handle(string kind, double x0, double x1, double z0, double z1,
            bool opensRight, bool flapUp, double y)
        {
            if (handles is "none" or "jprofile") return;
            var w = x1 - x0; var h = z1 - z0;
            if (kind == "door")
            {
                var hx = opensRight ? x1 - 0.035 : x0 + 0.035;
                // A tall door's handle sits at 1 m, kept 200 mm inside its ends; a door starting
                // at 1.2 m or higher has it 80 mm above its lower edge, any other 80 mm under its
                // upper edge.
                var hz = h > 1.2 ? Math.Clamp(1.0, z0 + 0.20, z1 - 0.20) : z0 >= 1.2 ? z0 + 0.08 : z1 - 0.08;
                switch (handles)
                {
                    case "bar":
                    {
                        // The bar is up to 300 mm on a tall door and up to 160 mm on others, never
                        // more than a quarter or a third of the door.
                        var bh = h > 1.2 ? Math.Min(0.30, h / 4) : Math.Min(0.16, h / 3);
                        add.Block("handles", hx - 0.006, hx + 0.006, y - 0.028, y, hz - bh / 2, hz + bh / 2);
                        break;
                    }
                    case "knob": add.Block("handles", hx - 0.0125, hx + 0.0125, y - 0.025, y, hz - 0.0125, hz + 0.0125, 0.006); break;
                    case "edge":
                    {
                        if (h > 1.2)
                            add.Block("handles", opensRight ? x1 - 0.012 : x0, opensRight ? x1 : x0 + 0.012,
                                y - 0.012, y, hz - 0.15, hz + 0.15);
                        else
                        {
                            var hx2 = opensRight ? x1 - 0.110 : x0 + 0.010;
                            add.Block("handles", hx2, hx2 + 0.100, y - 0.012, y,
                                z0 >= 1.2 ? z0 : z1 - 0.030, z0 >= 1.2 ? z0 + 0.030 : z1);
                        }
                        break;
                    }
                }
            }
            else
            {
                // A flap or drawer handle is centred across, up to 40 mm in from the edge it opens
                // by: the lower edge for a flap that opens up, the upper for everything else.
                var hx = (x0 + x1) / 2; var hz = flapUp ? z0 + Math.Min(0.04, h / 3) : z1 - Math.Min(0.04, h / 3);
                switch (handles)
                {
                    case "bar":
                    {
                        var bw = Math.Min(0.16, w / 2);
                        add.Block("handles", hx - bw / 2, hx + bw / 2, y - 0.028, y, hz - 0.006, hz + 0.006);
                        break;
                    }
                    case "knob": add.Block("handles", hx - 0.0125, hx + 0.0125, y - 0.025, y, hz - 0.0125, hz + 0.0125, 0.006); break;
                    case "edge": add.Block("handles", hx - 0.06, hx + 0.06, y - 0.012, y, flapUp ? z0 : z1 - 0.030, flapUp ? z0 + 0.030 : z1); break;
                }
            }
        }

        /// <summary>
        /// Sliding fronts over the carcasses, all on the one run: every other one hangs on the
        /// outer track, the next on the inner one; the first and last have their handles at the
        /// outer edges, the others in their middle.
        /// </summary>
        private void Sliding(double x0, double x1)
        {
            var n = Math.Clamp(sliding, 1, 6);
            // n fronts each overlapping the next by 30 mm cover the run exactly: with a 2.0 m run
            // and 2 fronts, w = (2.0 + 0.03) / 2 = 1.015, the second starting at 0.985.
            var w = (x1 - x0 + 0.030 * (n - 1)) / n;   // each overlaps the next by 30 mm
            var fz0 = zb + 0.0015; var fz1 = zt - 0.0015;
            for (int f = 0; f < n; f++)
            {
                var rx0 = x0 + f * (w - 0.030);
                // Even fronts sit on the outer track at yF, odd ones one front thickness and 6 mm
                // further back, which is why Frame sets the clear face 2 × tf + 14 mm behind the
                // front when sliding.
                var face = f % 2 == 0 ? yF : yF + tf + 0.006;   // on its own track
                FrontPanel("Sliding door", 0, rx0, rx0 + w, fz0, fz1, 'z', false, face);
                // A front on the inner track still takes its handle at yF, in the outer plane, so
                // it stands proud of the outer front that passes over it.
                var py = f % 2 == 0 ? face : yF;                // its handle on its face
                if (n == 1 || f == 0) Handle("door", rx0, rx0 + w, fz0, fz1, false, false, py);
                else if (f == n - 1) Handle("door", rx0, rx0 + w, fz0, fz1, true, false, py);
                else Handle("door", rx0 + w / 2 - 0.035, rx0 + w / 2 + 0.035, fz0, fz1, false, false, py);
            }
            add.Line(pk, (x0, yF + tf / 2), (x1, yF + tf / 2));
            add.Line(pk, (x0, yF + tf * 1.5 + 0.006), (x1, yF + tf * 1.5 + 0.006));
        }

        /// <summary>
        /// A bed: a headboard, a foot board and two side rails, a base board between them with a
        /// centre rail under it when it is wide, a mattress with one or two pillows, and drawers
        /// under the side rails when asked for.
        /// </summary>
        public void Bed()
        {
            var mH = s.Num("mattressHeight", 0.5);
            // The sides stop at least 150 mm above the floor even under a very low mattress, so
            // basBot never drops under 90 mm.
            var side = Math.Max(0.15, mH - 0.20);     // the bed sides' tops
            var n = s.Int("bedDrawers", 0);
            var both = s.Str("drawersOn", "both");
            var left = n > 0 && (both == "both" || both == "left");
            var right = n > 0 && (both == "both" || both == "right");
            var xl = -W / 2; var xr = W / 2; var yb = -Dp / 2; var yf = Dp / 2;
            var basBot = side - 0.06;
            Board("Headboard", 0, "body", xl, xr, yf - t, yf, 0, H, 'y', 'x');
            Board("Foot board", 0, "body", xl, xr, yb, yb + t, 0, side, 'y', 'x');
            Board("Side rail", 0, "body", xl, xl + t, yb + t, yf - t, left ? basBot : 0, side, 'x', 'y');
            // A rail under drawers starts at basBot, above the drawers, so they can slide out
            // beneath it; without drawers it reaches the floor.
            Board("Side rail", 0, "body", xr - t, xr, yb + t, yf - t, right ? basBot : 0, side, 'x', 'y');
            var slatTop = side - 0.03;                 // the base board's top
            Board("Bed base", 0, "back", xl + t, xr - t, yb + t, yf - t, slatTop - ts, slatTop, 'z', 'y');
            if (W >= 1.2)   // a centre rail from the floor to under the base board
                Board("Centre rail", 0, "body", -t / 2, t / 2, yb + t, yf - t, 0, slatTop - ts, 'x', 'y');
            // The mattress with its sheet, and a couple of pillows across the top.
            add.Block("linen", xl + t + 0.005, xr - t - 0.005, yb + t + 0.005, yf - t - 0.005, slatTop, mH, 0.04);
            // Pillows sit 40 mm in from each side board and 20 mm in within their own share, two
            // on a bed 1.2 m wide or more, the same limit as the centre rail.
            int np = W >= 1.2 ? 2 : 1; var pw = (W - 2 * t - 0.080) / np;
            for (int p = 0; p < np; p++)
            {
                var px0 = xl + t + 0.040 + p * pw + 0.020; var px1 = xl + t + 0.040 + (p + 1) * pw - 0.020;
                add.Block("linen", px0, px1, yf - t - 0.50, yf - t - 0.06, mH, mH + 0.12, 0.07);
                add.PlanRect(Sym, px0, px1, yf - t - 0.50, yf - t - 0.06, 0.07);
            }
            // Drawers need basBot above 110 mm; with sides at mattress height less 200 mm and
            // basBot 60 mm under them, that is a mattress top at 370 mm or more, whatever the
            // warning text says.
            if (basBot - 0.03 > 0.08) { if (left) SideDrawers(n, xl, 1, yb + t, yf - t, 0.030, basBot); if (right) SideDrawers(n, xr, -1, yb + t, yf - t, 0.030, basBot); }
            else if (n > 0) add.Warnings.Add("The bed is too low for drawers under it: its mattress top at 450 mm at least.");
            add.PlanRect(Sym, xl, xr, yb, yf, 0);
            add.Line(Sym, (xl, yf - t), (xr, yf - t));       // the headboard
            add.PlanRect(Sym, xl + t, xr - t, yb + t, yf - t, 0);
        }

        /// <summary>A bed's drawers under one of its side rails, their boxes reaching in toward the centre.</summary>
        private void SideDrawers(int n, double xs, int inward, double ya, double yb, double z0, double z1)
        {
            ya += 0.10; yb -= 0.10;   // clear of the head and foot boards
            var length = (yb - ya) / n;
            // The box runs inward from the front but stops short of the centre rail: half the
            // width, less both side boards and 20 mm. At 1.65 m wide with 25 mm boards that is
            // 0.825 - 0.025 - 0.02 - 0.0125 = 0.7675, so the 600 mm cap applies.
            var runnerW = Math.Min(0.6, W / 2 - t - 0.02 - t / 2);   // never past the centre rail
            for (int d = 0; d < n; d++)
            {
                var y0 = ya + d * length + 0.0015; var y1 = ya + (d + 1) * length - 0.0015;
                var fx0 = inward > 0 ? xs : xs - tf; var fx1 = inward > 0 ? xs + tf : xs;
                add.Block("fronts", fx0, fx1, y0, y1, z0, z1, 0.002);       // plain: fits under the rail
                Record("Drawer front", 0, "fronts", tf, y1 - y0, z1 - z0, 'x', 'y', true);
                var hy = (y0 + y1) / 2; var hz = z1 - Math.Min(0.04, (z1 - z0) / 3);
                var hx0 = inward > 0 ? xs - 0.028 : xs; var hx1 = inward > 0 ? xs : xs + 0.028;
                switch (handles)
                {
                    case "bar": add.Block("handles", hx0, hx1, hy - 0.08, hy + 0.08, hz - 0.006, hz + 0.006); break;
                    case "knob":
                        add.Block("handles", inward > 0 ? xs - 0.025 : xs, inward > 0 ? xs : xs + 0.025, hy - 0.0125, hy + 0.0125, hz - 0.0125, hz + 0.0125, 0.006);
                        break;
                    case "edge": add.Block("handles", inward > 0 ? xs - 0.012 : xs, inward > 0 ? xs : xs + 0.012, hy - 0.06, hy + 0.06, z1 - 0.030, z1); break;
                }
                // The box starts 2 mm inside the front's inner face; on the right-hand side it is
                // laid out leftward from there, so bx0 is the far end.
                var bx0 = inward > 0 ? fx1 + 0.002 : fx0 - 0.002 - runnerW;
                var bx1 = bx0 + runnerW;
                var bz0 = z0 + 0.010; var bz1 = z1 - 0.020;
                // The front is still drawn and listed when its box is skipped, so a shallow drawer
                // shows a front with nothing behind it.
                if (bz1 - bz0 < 0.04 || y1 - y0 - 0.026 < 0.10) continue;   // too small for a box
                var by0 = y0 + 0.013; var by1 = y1 - 0.013;
                Board("Drawer side", 0, "body", bx0, bx1, by0, by0 + 0.016, bz0, bz1, 'y', 'x');
                Board("Drawer side", 0, "body", bx0, bx1, by1 - 0.016, by1, bz0, bz1, 'y', 'x');
                Board("Drawer end", 0, "body", bx0, bx0 + 0.016, by0 + 0.016, by1 - 0.016, bz0, bz1, 'x', 'y');
                Board("Drawer end", 0, "body", bx1 - 0.016, bx1, by0 + 0.016, by1 - 0.016, bz0, bz1, 'x', 'y');
                Board("Drawer bottom", 0, "back", bx0 + 0.016, bx1 - 0.016, by0 + 0.016, by1 - 0.016,
                    bz0, bz0 + tb, 'z', 'y');
            }
        }

    }
}
