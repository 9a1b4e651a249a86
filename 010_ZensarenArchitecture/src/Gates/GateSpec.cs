using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Architecture.Gates;

/// <summary>Read-only view of a gate's raw JSON spec — defaults from the gate registry,
/// plus derived geometry metrics (overall width, sweep zone, material resolution).</summary>
public sealed class GateSpec(JsonObject? spec)
{
    /// <summary>
    /// A null spec becomes an empty object, so every lookup falls through to the kind's defaults
    /// and then to the per-property fallback.
    /// </summary>
    private readonly JsonObject o = spec ?? [];

    /// <summary>
    /// An unknown or missing kind resolves to the first registered kind, so Kind is never null.
    /// </summary>
    public GateKind Kind { get; } = GateKinds.Find((string?)spec?["kind"]) ?? GateKinds.All[0];
    /// <summary>
    /// Only a missing key falls back to the kind default. A key present with a JSON null value also
    /// yields null here and reaches the fallback.
    /// </summary>
    private JsonNode? Get(string key) => o[key] ?? Kind.Defaults[key];
    public string Str(string key, string fallback = "") => Get(key) is JsonValue v && v.TryGetValue<string>(out string s) ? s : fallback;
    public double Num(string key, double fallback = 0) => Json.Number(Get(key)) ?? fallback;
    public bool Bool(string key) => Get(key) is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

    public double Width => Num("width", 3);
    public double Height => Num("height", 1.6);
    public double Gap => Num("gap", 0.05);
    public double Frame => Num("frame", 0.06);
    public string Infill => Str("infill", "verticalBars");
    public string Top => Str("top", "flat");
    public string Piers => Str("piers", "masonry");
    /// <summary>
    /// With "none" the pier size is 0 even if pierSize is set. Steel piers default to 0.1 and
    /// anything else to 0.4.
    /// </summary>
    public double PierSize => Piers == "none" ? 0 : Num("pierSize", Piers == "steel" ? 0.1 : 0.4);
    /// <summary>
    /// Defaults to 0.2 above the leaf height, for example 1.8 for the default height of 1.6.
    /// </summary>
    public double PierHeight => Num("pierHeight", Height + 0.2);
    public double WicketWidth => Kind.Key == "swingWicket" ? Num("wicketWidth", 1) : 0;
    /// <summary>
    /// Rounded, then clamped to 1 through 4, so 0 becomes 1 and 7 becomes 4.
    /// </summary>
    public int Panels => Math.Clamp((int)Math.Round(Num("panels", 2)), 1, 4);
    public double OpeningAngle => Num("openingAngle", 90);
    public bool Motor => Bool("motor");
    public bool Lock => Bool("lock");

    /// <summary>Left masonry edge → right masonry edge incl. wicket and all piers.</summary>
    public double Overall => Width + WicketWidth + ((Kind.Key == "swingWicket" ? 3 : 2) * PierSize);

    /// <summary>Looked-up material name for a role (falls through to the role's default name).</summary>
    public string MaterialName(string role) => o["materials"] is JsonObject mats && mats[role] is JsonValue v && v.TryGetValue<string>(out string n) && n.Length > 0
        ? n : GateKinds.RoleDefaults[role].Material;

    /// <summary>Horizontal run of a single closed leaf — width + pier clearance (sliding); cantilever leaf = 1.45 × width + margin.</summary>
    public double LeafLength => Kind.Key switch { "sliding" => Width + 0.2, "cantilever" => (Width * 1.45) + 0.1, _ => 0 };
    /// <summary>The footprint a sliding gate occupies when open = `[width/2, width/2+leafLength]` — must be kept free in the layout.</summary>
    public (double From, double To)? ParkingZone => Kind.Slides ? (Width / 2, (Width / 2) + LeafLength) : null;
}
