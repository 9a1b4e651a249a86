using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Mep;

/// <summary>One look of a system's runs, either the supply or the return: colour, pattern, the
/// pattern of the part drawn above, and pen.</summary>
public sealed record LineLook(string Color, string Pattern, string? Above = null, int? Pen = null)
{
    /// <summary>
    /// The colour is kept as "#" plus six characters; With only accepts a value of exactly that
    /// shape.
    /// </summary>
    public string Color { get; init; } = Color;
    public string Pattern { get; init; } = Pattern;

    public const string Overhead = "overhead";

    /// <summary>The pattern of the part drawn above; none, "solid" and "overhead" draw it without
    /// a pattern of its own.</summary>
    public string? Above { get; init; } = Above;

    public int? Pen { get; init; } = Pen;

    /// <summary>The pattern the call carries, or none at all for a solid line.</summary>
    public LineStyleSpec Spec => new(Pen, Color, Pattern == "solid" ? null : Pattern);

    /// <summary>
    /// The part drawn above carries no pattern of its own when Above is none, "solid" or
    /// "overhead", so it keeps only pen and colour.
    /// </summary>
    public LineStyleSpec AboveSpec =>
        new(Pen, Color, Above is null or "solid" or Overhead ? null : Above);

    /// <summary>
    /// Above and Pen are written even when null. Read back through With, a key that is present but
    /// null takes the fallback's value, not null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["color"] = Color,
        ["pattern"] = Pattern,
        ["above"] = Above,
        ["pen"] = Pen
    };

    /// <summary>Each key present takes its readable value, or the fallback's when it cannot be
    /// read; a key left out keeps what this look has.</summary>
    public LineLook With(JsonNode? n, LineLook fallback)
    {
        // Anything other than an object, null included, leaves this look unchanged.
        if (n is not JsonObject o) return this;
        static string? Text(string k, JsonObject o)
        {
            // Missing, blank or whitespace-only text counts as unreadable, so the caller falls
            // back.
            var s = (string?)o[k];
            return s?.Trim() is { Length: > 0 } t ? t : null;
        }
        // For each key, absent keeps this look's value, while present but unreadable takes the
        // fallback's. A colour is read only as seven characters starting with '#': "#d32f2f"
        // passes, "#fff" or "red" falls back. A pen must lie from 1 to 16 inclusive, so 0 or 17
        // falls back.
        return new LineLook(
            !o.ContainsKey("color") ? Color :
                Text("color", o) is { Length: 7 } h && h[0] == '#' ? h : fallback.Color,
            !o.ContainsKey("pattern") ? Pattern : Text("pattern", o) ?? fallback.Pattern,
            !o.ContainsKey("above") ? Above : Text("above", o) ?? fallback.Above,
            !o.ContainsKey("pen") ? Pen : Json.Number(o["pen"]) is { } p && p >= 1 && p <= 16
                ? (int)p : fallback.Pen);
    }
}

/// <summary>The paint of a system's supply and return runs, with a default pair for each
/// service.</summary>
public sealed record SystemStyle(LineLook Line, LineLook Return)
{
    /// <summary>
    /// A service not listed here gets the grey solid and dashed pair.
    /// </summary>
    public static SystemStyle For(string service) => service switch
    {
        "heating" => new SystemStyle(new LineLook("#d32f2f", "solid", null),
            new LineLook("#1565c0", "dashed", "dashdotdot")),
        "coldWater" => new SystemStyle(new LineLook("#2e7d32", "center", "dotted"),
            new LineLook("#2e7d32", "dashed", "dashdotdot")),
        "hotWater" => new SystemStyle(new LineLook("#c2185b", "dashdot", "dotted"),
            new LineLook("#ad1457", "dashed", "dashdotdot")),
        "drainage" => new SystemStyle(new LineLook("#6d4c41", "solid", null, 5),
            new LineLook("#6d4c41", "dashed", "dashdotdot", 5)),
        "gas" => new SystemStyle(new LineLook("#d4a106", "dashdotdot", "dotted"),
            new LineLook("#d4a106", "dashed", "dotted")),
        "fuelOil" => new SystemStyle(new LineLook("#8d5a2b", "dashdotdot", "dotted"),
            new LineLook("#8d5a2b", "dashed", "dotted")),
        "electrical" => new SystemStyle(new LineLook("#ef6c00", "hidden", "dotted"),
            new LineLook("#ef6c00", "dashed", "dotted")),
        "supplyAir" => new SystemStyle(new LineLook("#1e88e5", "solid", null, 4),
            new LineLook("#1e88e5", "dashed", "dashdotdot", 4)),
        "extractAir" => new SystemStyle(new LineLook("#7cb342", "dashed", "dashdotdot", 4),
            new LineLook("#7cb342", "dashed", "dashdotdot", 4)),
        "fireAlarm" => new SystemStyle(new LineLook("#e53935", "dashdot", "dotted"),
            new LineLook("#e53935", "dashed", "dotted")),
        "fireWater" => new SystemStyle(new LineLook("#b71c1c", "center", "dotted", 4),
            new LineLook("#b71c1c", "dashed", "dashdotdot", 4)),
        _ => new SystemStyle(new LineLook("#455a64", "solid", null),
            new LineLook("#455a64", "dashed", "dashdotdot"))
        };

    public JsonObject ToJson() =>
        new() { ["line"] = Line.ToJson(), ["return"] = Return.ToJson() };

    /// <summary>A stored style merged over this one: its supply and return looks each take what
    /// the stored style says, with the fallback for what cannot be read.</summary>
    public SystemStyle With(JsonNode? n, SystemStyle fallback) =>
        n is not JsonObject o ? this :
        new(Line.With(o["line"], fallback.Line), Return.With(o["return"], fallback.Return));

    /// <summary>One run's look: the supply or the return pairing, by which line it rides.</summary>
    public LineLook Of(string line) => line == "return" ? Return : Line;
}
