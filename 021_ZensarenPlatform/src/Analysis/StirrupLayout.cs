namespace Zensaren.Platform.Analysis;

using Model;

/// A stirrup layout: bar, cover, mode, spacing and ZONES — a list of zones, each with
/// a share of the length and a SPACING, laid along the member one after another.
public sealed record StirrupLayout(bool Enabled, double Diameter, double Cover,
    string Mode, double Step, IReadOnlyList<(double Share, double Step)> Zones,
    /// <c>"single"</c>, <c>"diamond"</c> or <c>"cross"</c> — how many LOOPS each
    /// station carries.
    string Pattern = "single")
{
    public const string Key = "stirrups";
    public static readonly string[] Modes = ["uniform", "zones"];

    /// <summary>
    /// Defaults to off, an 8 mm bar, 25 mm cover, 150 mm uniform spacing, and dense ends around a
    /// sparser middle third.
    /// </summary>
    public static StirrupLayout Default() => new(false, 0.008, 0.025, "uniform", 0.15,
        [(1.0 / 3, 0.1), (1.0 / 3, 0.2), (1.0 / 3, 0.1)]);

    public static readonly string[] Patterns = ["single", "diamond", "cross"];

    /// Read from JSON, every field defaulted.
    public static StirrupLayout From(System.Text.Json.Nodes.JsonObject o)
    {
        var d = Default();
        // A zone missing "share" gets one third and a zone missing "step" gets the uniform step;
        // non-object entries are dropped, and an empty result falls back to the three default
        // zones.
        var zones = o["zones"] is System.Text.Json.Nodes.JsonArray arr
            ? arr.OfType<System.Text.Json.Nodes.JsonObject>()
                .Select(z => (Json.Number(z["share"]) ?? 1.0 / 3, Json.Number(z["step"]) ?? Json.Number(o["step"]) ?? d.Step))
                .ToList()
            : null;
        // "enabled" counts only as a JSON boolean true; a string or number reads as off.
        return new StirrupLayout(
            o["enabled"] is System.Text.Json.Nodes.JsonValue ev && ev.TryGetValue<bool>(out var enabled) && enabled,
            Json.Number(o["diameter"]) ?? d.Diameter,
            Json.Number(o["cover"]) ?? d.Cover,
            (string?)o["mode"] is { } mode && Modes.Contains(mode) ? mode : d.Mode,
            Json.Number(o["step"]) ?? d.Step,
            zones is { Count: > 0 } z ? zones : d.Zones,
            (string?)o["pattern"] is { } p && Patterns.Contains(p) ? p : "single");
    }

    /// Closed loops per station: one for a single loop, two for a diamond, three for a
    /// cross.
    public int LoopsPerStation => Pattern switch
    {
        "diamond" => 2,
        "cross" => 3,
        _ => 1,
    };

    /// The set along a member of the given length: [from, to, step] with doubles.
    public List<(double From, double To, double Step)> Along(double length)
    {
        double total = Zones.Sum(z => Math.Max(0, z.Share));
        // Outside zones mode, or when no zone has a positive share, the whole length is one run at
        // Step.
        if (Mode != "zones" || total <= 1e-9) return [(0, length, Step)];
        var list = new List<(double, double, double)>();
        double at = 0;
        // Zones with zero or negative share are skipped, so the runs stay contiguous from 0 to
        // length.
        foreach (var z in Zones.Where(z => z.Share > 0))
        {
            // Shares are normalised by their positive total, so shares 1, 2, 1 on a 4 m member
            // give runs of 1 m, 2 m and 1 m.
            double len = length * z.Share / total;
            list.Add((at, at + len, z.Step));
            at += len;
        }
        return list;
    }

    /// Transverse area per unit length at a spacing — Asw/s — quartering π·d². Each
    /// loop has two legs.
    public double AswS(double step) => !(step > 0) ? 0
        : 2 * LoopsPerStation * Math.PI * Diameter * Diameter / 4 / step;
}

/// A wall's longitudinal bars: the two end faces carry 2 × perFace bars and the two
/// other faces carry 2 × (perFace − 2) bars — 4 × (perFace − 1) in all. Optional and
/// off by default, like stirrups.
public sealed record ColumnBarLayout(bool Enabled, int PerFace, double Diameter)
{
    public const string Key = "bars";
    public static ColumnBarLayout Default() => new(false, 3, 0.016);

    /// Read from JSON, every field defaulted. perFace stays at 2 or above.
    public static ColumnBarLayout From(System.Text.Json.Nodes.JsonObject o)
    {
        var d = Default();
        return new ColumnBarLayout(
            o["enabled"] is System.Text.Json.Nodes.JsonValue ev && ev.TryGetValue<bool>(out var enabled) && enabled,
            (int)Math.Max(2, Json.Number(o["perFace"]) ?? d.PerFace),
            Json.Number(o["diameter"]) ?? d.Diameter);
    }

    /// <summary>
    /// With perFace 3, the ends hold 6 bars and the other faces 2, giving 8 = 4 × 2.
    /// </summary>
    public int Count => 4 * (PerFace - 1); // 2·perFace (ends) + 2·(perFace − 2) (faces)
    /// <summary>
    /// With the default 16 mm bar and 8 bars, the area is about 8 × 201 mm² ≈ 1608 mm².
    /// </summary>
    public double Area => Count * Math.PI * Diameter * Diameter / 4;
}
