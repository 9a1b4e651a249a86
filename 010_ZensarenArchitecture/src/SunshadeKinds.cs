using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using J = Zensaren.Model.Json;

namespace Zensaren.Architecture;
/// One editor field: how it appears in the dialog, how it is read, and when it is shown.
public sealed record ShadeParam(string Key, string Label, string Kind, double? Min = null, double? Max = null,
    string[] Choices = null, (string Key, string[] Values)? ShowIf = null);

public sealed record ShadeKind(string Key, string Label, string Predefined, string ObjectType, bool Over,
    IReadOnlyList<ShadeParam> Params, JsonObject Defaults);

/// The spec of a sunshade, resolved against its kind: each value is what was stored, else the kind's default.
/// The kind is the named one, else the first.
public sealed class ShadeSpec(JsonObject o) {
    public JsonObject Raw { get; } = o ?? [];
    /// <summary>
    /// An unknown or missing kind falls back to the first kind, so Kinds must never be empty.
    /// </summary>
    public ShadeKind Kind { get; } = Sunshades.Find((string)o?["kind"]) ?? Sunshades.Kinds[0];

    /// <summary>
    /// A stored value wins even when it has the wrong type; the default is used only when the key
    /// is absent or null.
    /// </summary>
    JsonNode Value(string key) => Raw[key] ?? Kind.Defaults[key];
    public double Num(string key, double fallback = 0) {
        var v = J.Number(Value(key));
        // NaN or infinity, and non-numbers, give the fallback, not the kind default.
        return v is double n && !double.IsFinite(n) ? fallback : v ?? fallback;
    }
    public string Str(string key) => Value(key) is JsonValue j && j.TryGetValue(out string s) ? s : null;
    /// <summary>
    /// A missing or non-boolean value reads as false.
    /// </summary>
    public bool Bool(string key) => Value(key) is JsonValue j && j.TryGetValue(out bool b) && b;
}

/// The sunshade's frame in model coordinates: x runs along U and y along N in plan from the origin O,
/// z rises from the elevation Z.
public readonly record struct ShadeFrame(Vec2 O, Vec2 U, Vec2 N, double Z, double Length, double Height,
    double ZFloor, double Sill) {
    /// <summary>
    /// x and y step along U and N from O in plan; z is added to the base elevation Z.
    /// </summary>
    public Vec3 At(double x, double y, double z) => (O + U * x + N * y).At(Z + z);
}
