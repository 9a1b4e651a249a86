/*
 * Wraps a fan spec so that drawing code can read typed values. Each value is looked up in the
 * spec, then in its kind's defaults, and then in a fixed fallback, and a mounting the kind does
 * not allow is corrected.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zensaren.Mep.Fans;

/// <summary>Reads a fan's parameters off a spec.</summary>
public sealed class FanSpec
{
    readonly JsonObject o;
    /// <summary>
    /// A null spec reads as empty, and an unknown or missing kind reads as the first catalogue
    /// kind.
    /// </summary>
    public FanSpec(JsonObject? spec) { o = spec ?? new JsonObject(); Kind = FanKinds.Find((string?)spec?["kind"]) ?? FanKinds.All[0]; }

    public FanKind Kind { get; }
    JsonNode? Get(string key) => o[key] ?? Kind.Defaults[key];
    public string Str(string key, string fallback = "") => Get(key) is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
    public double Num(string key, double fallback = 0) => Model.Json.Number(Get(key)) ?? fallback;
    public bool Bool(string key) => Get(key) is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// A mounting the kind does not allow reads as its first one, so "wall" on ceilingLight gives
    /// "ceiling".
    /// </summary>
    public string Mounting { get { var m = Str("mounting", Kind.Mountings[0]); return Kind.Mountings.Contains(m) ? m : Kind.Mountings[0]; } }

    public double Diameter => double.TryParse(Str("diameter", "100"), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d / 1000 : 0.100;  // given in mm
    public bool Square => Str("grille", "round") == "square";
    /// <summary>
    /// The grille is kept at least 20 mm wider than the duct: with diameter 150 and faceSize 0.15,
    /// the face is max(0.15, 0.17) = 0.17.
    /// </summary>
    public double Face => Math.Max(Num("faceSize", Diameter + 0.065), Diameter + 0.020);
    public double Airflow => Num("airflow", 100);
    public double Power => Num("power", 15);
    public string Finish => Str("finish", "white");

    /// <summary>The name of the material the fan draws its finish with.</summary>
    public string FinishMaterial => FanKinds.FinishMaterials.TryGetValue(Finish, out var m) ? m.Name : FanKinds.FinishMaterials["white"].Name;
    public string Control => Str("control", "switch");
    public bool Backdraft => Bool("backdraft");
    public bool HasLight => Kind.Key == "ceilingLight" && Bool("light");
    public bool Inline => Mounting == "inline";
    public bool OnCeiling => Mounting == "ceiling";
    public bool Upright => Mounting is "wall" or "window";

    /// <summary>The grille's outside face across, and its height.</summary>
    public (double Across, double Height) FaceSize =>
        Kind.Key == "louvrePanel" ? (Num("panelWidth", 0.6), Num("panelHeight", 0.42))
        : (Face, Face);
}
