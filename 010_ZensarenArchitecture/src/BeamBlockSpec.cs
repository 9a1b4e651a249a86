namespace Zensaren.Architecture;

using System.Text.Json.Nodes;
using Model;

/// <summary>
/// One kind of beam + block floor slab: pre-cast joists with infill blocks and a
/// topping of concrete. It is carried on a building type under the key <c>beamBlock</c>;
/// <see cref="Of"/> reads it back, <c>null</c> for a type without one.
///
/// <para>Joists lie parallel, <see cref="Spacing"/> apart axis to axis; a block of
/// <see cref="BlockWidth"/> fills the gap between two, and the topping,
/// <see cref="Topping"/> thick, goes over the blocks.</para>
/// </summary>
public sealed record BeamBlockSpec(
    string Preset,
    double JoistWidth,
    double JoistHeight,
    double FlangeHeight,
    double WebWidth,
    string JoistMaterial,
    double Spacing,
    double BlockHeight,
    double BlockLength,
    string BlockMaterial,
    double Topping,
    string ToppingMaterial,
    string Direction,
    double Angle,
    double Bearing,
    string Mesh,
    // An I-joist's top flange. Zeros leave the ordinary joist.
    double TopFlangeWidth = 0,
    double TopFlangeHeight = 0)
{
    public const string Key = "beamBlock";

    /// <summary>
    /// These are the only directions From keeps. The order matters to no code here.
    /// </summary>
    public static readonly string[] Directions = ["auto", "x", "y", "angle"];

    /// <summary>Precast slabs in common use, not physical law.</summary>
    public static readonly IReadOnlyList<BeamBlockSpec> Presets =
    [
        new("POT + MIAKO 19/62.5", 0.16, 0.175, 0.06, 0.06, "Precast joist", 0.625,
            0.19, 0.25, "Ceramic infill block", 0.06, "Concrete C20/25", "auto", 0, 0.125, "Mesh 6/100-6/100"),
        new("POT + MIAKO 19/50", 0.16, 0.175, 0.06, 0.06, "Precast joist", 0.5,
            0.19, 0.25, "Ceramic infill block", 0.06, "Concrete C20/25", "auto", 0, 0.125, "Mesh 6/100-6/100"),
        new("POT + MIAKO 23/62.5", 0.16, 0.175, 0.06, 0.06, "Precast joist", 0.625,
            0.23, 0.25, "Ceramic infill block", 0.06, "Concrete C20/25", "auto", 0, 0.125, "Mesh 6/100-6/100"),
        new("POT + MIAKO 25/50", 0.16, 0.175, 0.06, 0.06, "Precast joist", 0.5,
            0.25, 0.25, "Ceramic infill block", 0.05, "Concrete C20/25", "auto", 0, 0.125, "Mesh 6/100-6/100"),
        new("I-joist + block 25/70", 0.12, 0.22, 0.05, 0.05, "Precast joist", 0.7,
            0.25, 0.25, "Concrete infill block", 0.05, "Concrete C25/30", "auto", 0, 0.1, "Mesh 6/150-6/150",
            0.09, 0.04)
    ];

    /// <summary>
    /// The first preset is the fallback for any field From cannot read.
    /// </summary>
    public static BeamBlockSpec Default => Presets[0];

    /// <summary>The slab as JSON.</summary>
    public JsonObject ToJson()
    {
        JsonObject j = Fields();
        // An ordinary joist stores no top flange.
        if (TopFlangeWidth > 0 || TopFlangeHeight > 0) { j["topFlangeWidth"] = TopFlangeWidth; j["topFlangeHeight"] = TopFlangeHeight; }
        return j;
    }

    /// <summary>
    /// The property names here must match the keys that From reads.
    /// </summary>
    private JsonObject Fields() => new()
    {
        ["preset"] = Preset,
        ["joistWidth"] = JoistWidth,
        ["joistHeight"] = JoistHeight,
        ["flangeHeight"] = FlangeHeight,
        ["webWidth"] = WebWidth,
        ["joistMaterial"] = JoistMaterial,
        ["spacing"] = Spacing,
        ["blockHeight"] = BlockHeight,
        ["blockLength"] = BlockLength,
        ["blockMaterial"] = BlockMaterial,
        ["topping"] = Topping,
        ["toppingMaterial"] = ToppingMaterial,
        ["direction"] = Direction,
        ["angle"] = Angle,
        ["bearing"] = Bearing,
        ["mesh"] = Mesh,
        // Depth goes beside the fields: the slab's height is fixed by them and nothing
        // reads it back.
        ["depth"] = Math.Round(Depth, 6)
    };

    /// <summary>
    /// From never validates its result; call Problem on the spec it returns.
    /// </summary>
    public static BeamBlockSpec From(JsonNode? n)
    {
        BeamBlockSpec d = Default;
        JsonObject? o = n as JsonObject;
        // Missing or non-numeric fields take the default preset's value. Angle and the top flange
        // take zero instead.
        double N(string k, double def) => Model.Json.Number(o?[k]) ?? def;
        string S(string k, string def) =>
            o?[k] is JsonValue v && v.TryGetValue(out string? t) ? t.Trim() : def;
        // A missing or non-object node gives the whole default preset, including its name. An
        // object that has no preset name reads back with an empty one instead.
        if (o is null) return d;
        // The direction is trimmed before the check. Any value not in Directions falls back to
        // "auto".
        string dw = S("direction", d.Direction);
        return new BeamBlockSpec(
            S("preset", ""),
            N("joistWidth", d.JoistWidth), N("joistHeight", d.JoistHeight), N("flangeHeight", d.FlangeHeight),
            N("webWidth", d.WebWidth), S("joistMaterial", d.JoistMaterial),
            N("spacing", d.Spacing),
            N("blockHeight", d.BlockHeight), N("blockLength", d.BlockLength), S("blockMaterial", d.BlockMaterial),
            N("topping", d.Topping), S("toppingMaterial", d.ToppingMaterial),
            Array.Exists(Directions, x => x == dw) ? dw : "auto",
            N("angle", 0), N("bearing", d.Bearing), S("mesh", ""),
            N("topFlangeWidth", 0), N("topFlangeHeight", 0));
    }

    /// <summary>The stamp on this type, or null for a building with none.</summary>
    public static BeamBlockSpec? Of(Entity? type) =>
        type?.Attrs[Key] is JsonObject o ? From(o) : null;

    /// <summary>Why this slab cannot be built, or null.</summary>
    public string? Problem()
    {
        // The checks are written negated so that a NaN fails them too, since every comparison with
        // NaN is false.
        if (!(JoistWidth >= 0.06) || !(JoistWidth <= 0.4)) return "A joist is 60 to 400 mm wide.";
        if (!(JoistHeight >= 0.05) || !(JoistHeight <= 0.5)) return "A joist is 50 to 500 mm high.";
        if (FlangeHeight <= 0 || FlangeHeight >= JoistHeight)
            return "A joist's foot is lower than the joist.";
        if (WebWidth <= 0 || WebWidth > JoistWidth) return "A joist's web is no wider than its foot.";
        if (!(Spacing >= 0.3) || !(Spacing <= 1.2)) return "Joists are 300 to 1200 mm apart, axis to axis.";
        // For the first preset the block width is 0.625 − 0.16 = 0.465, well over the 0.1 minimum.
        if (BlockWidth < 0.1)
            return "The joists are too close for a block between them: the spacing is at least the joist's width and 100 mm.";
        if (!(BlockHeight >= 0.05) || !(BlockHeight <= 0.5)) return "A block is 50 to 500 mm high.";
        if (!(BlockLength >= 0.1) || !(BlockLength <= 1.0)) return "A block is 100 to 1000 mm long along the joists.";
        if (!(Topping >= 0.02) || !(Topping <= 0.2)) return "The topping is 20 to 200 mm thick.";
        // The joist must end below the slab's top: for the first preset, 0.175 < 0.19 + 0.06 =
        // 0.25.
        if (JoistHeight >= Depth) return "The joist must stay under the top of the topping.";
        if (TopFlangeWidth < 0 || TopFlangeHeight < 0) return "A joist's top flange is not negative.";
        // These checks run only when both top-flange values are positive. A single positive value
        // still counts as an ordinary joist.
        if (HasTopFlange)
        {
            // The top flange must overhang the web on both sides without passing the foot, so the
            // outline stays a valid I.
            if (TopFlangeWidth <= WebWidth || TopFlangeWidth > JoistWidth)
                return "A joist's top flange is wider than its web and no wider than its foot.";
            if (FlangeHeight + TopFlangeHeight >= JoistHeight)
                return "A joist's foot and top flange are lower than the joist together.";
        }
        // Zero bearing is allowed.
        if (!(Bearing >= 0) || !(Bearing <= 0.5)) return "The bearing is 0 to 500 mm.";
        // Preset and Mesh are not checked and may be empty.
        if (string.IsNullOrWhiteSpace(JoistMaterial) || string.IsNullOrWhiteSpace(BlockMaterial)
            || string.IsNullOrWhiteSpace(ToppingMaterial)) return "The joists, the blocks and the topping each need a material.";
        return null;
    }

    /// <summary>The block's width between two joists, axis to axis less the joist.</summary>
    public double BlockWidth => Spacing - JoistWidth;

    /// <summary>The slab's total height, block and topping together.</summary>
    public double Depth => BlockHeight + Topping;

    /// <summary>
    /// The joist's cross-section, counter-clockwise from the bottom left: a web with a
    /// foot each side, and a top flange on an I-joist. The foot meets the web in a
    /// square shoulder at <see cref="FlangeHeight"/>.
    /// </summary>
    public IReadOnlyList<(double Width, double Height)> JoistSection()
    {
        // The section is centred on the joist axis at x = 0, with its base at y = 0. a and b are
        // half-widths, c is the top of the foot and d is the joist's top.
        double a = JoistWidth / 2, b = WebWidth / 2, c = FlangeHeight, d = JoistHeight;
        // This is the eight-point outline of an inverted T. Feet run from ±a to ±b, and the web
        // runs up to d.
        if (!HasTopFlange) return
        [
            (-a, 0), (a, 0), (a, c), (b, c),
            (b, d), (-b, d), (-b, c), (-a, c)
        ];
        // f is the underside of the top flange. For the I-joist preset, e = 0.045 and f = 0.22 −
        // 0.04 = 0.18.
        double e = TopFlangeWidth / 2, f = d - TopFlangeHeight;
        return
        [
            (-a, 0), (a, 0), (a, c), (b, c),
            (b, f), (e, f), (e, d), (-e, d), (-e, f), (-b, f),
            (-b, c), (-a, c)
        ];
    }

    /// <summary>A joist's cross-section area: the foot, the web and any top flange.</summary>
    public double JoistArea => JoistWidth * FlangeHeight + WebWidth * (JoistHeight - FlangeHeight)
        + (HasTopFlange ? (TopFlangeWidth - WebWidth) * TopFlangeHeight : 0);

    /// <summary>True for an I-joist with a top flange.</summary>
    public bool HasTopFlange => TopFlangeWidth > 0 && TopFlangeHeight > 0;

    /// <summary>The joist's size word, "160×175" in millimetres.</summary>
    public string JoistLabel => Mm(JoistWidth) + "×" + Mm(JoistHeight);

    /// <summary>The block's word, "190/625": its height over the spacing, in millimetres.</summary>
    public string BlockLabel => Mm(BlockHeight) + "/" + Mm(Spacing);

    // Metres to millimetres rounded to a tenth, "877.5" for 0.8775 and "160" for 0.16.
    private static string Mm(double m) => Math.Round(m * 1000, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
