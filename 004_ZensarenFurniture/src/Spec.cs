using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Furniture;

/// <summary>
/// One specification's value reader: the spec's own object over its kind's
/// defaults, then the caller's fallback.
/// </summary>
public sealed class Spec(JsonObject? o)
{
    /// <summary>
    /// A null spec object reads as empty, so every value falls through to the kind defaults or the
    /// caller's fallback.
    /// </summary>
    private readonly JsonObject s = o ?? new JsonObject();

    /// <summary>
    /// A missing, non-string or unknown kind resolves to the first registered kind.
    /// </summary>
    public FurnitureKind Kind =>
        FurnitureKinds.Find(s["kind"] is JsonValue v && v.TryGetValue(out string? k) ? k : null)
      ?? FurnitureKinds.All[0];
    /// the frame, the spec's overridable over the kind default
    public double W => Num("width", Kind.Width);
    public double D => Num("depth", Kind.Depth);
    public double H => Num("height", Kind.Height);

    public double Num(string key, double fallback) =>
        Json.Number(s[key]) ?? Json.Number(Kind.Defaults[key]) ?? fallback;
    /// <summary>
    /// Rounds the resolved number, so a fractional default such as 2.5 becomes 2 under banker's
    /// rounding.
    /// </summary>
    public int Int(string key, int fallback) => (int)Math.Round(Num(key, fallback));
    public string Str(string key, string fallback = "") =>
        s[key] is JsonValue v && v.TryGetValue(out string? x) ? x
            : Kind.Defaults[key] is JsonValue d && d.TryGetValue(out string? dx) ? dx : fallback;
    /// <summary>
    /// A key absent from both the spec and the kind reads as false.
    /// </summary>
    public bool Bool(string key) =>
        s[key] is JsonValue v && v.TryGetValue(out bool x) ? x
            : Kind.Defaults[key] is JsonValue d && d.TryGetValue(out bool dx) && dx;

    /// <summary>Whether a role has a non-empty material name in the spec.</summary>
    public bool HasMaterial(string role) =>
        ((s["materials"] as JsonObject)?[role] as JsonValue)?.TryGetValue(out string? x) == true && x!.Length > 0;

    /// <summary>
    /// Only the spec's own list is read; kind defaults are not consulted.
    /// </summary>
    public JsonArray? List(string key) => s[key] as JsonArray;
    /// <summary>
    /// An empty or missing material name falls back to the role's default.
    /// </summary>
    public string MaterialName(string role) =>
        ((s["materials"] as JsonObject)?[role] as JsonValue)?.TryGetValue(out string? x) == true && x!.Length > 0
            ? x : FurnitureKinds.RoleDefaults[role].Item1;
}
