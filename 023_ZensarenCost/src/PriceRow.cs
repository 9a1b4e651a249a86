using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>A priced catalogue item.</summary>
/// <param name="Hours">Labour hours behind <c>Labour</c>, when the source quotes them.</param>
/// <param name="Trade">The trade a rate's hours are costed against; null where none is given.</param>
/// <param name="Article">The article a resource row names; null for a work item.</param>
/// <param name="Kind">Which input field a resource row's price goes in: "material" / "labour" / "equipment" / "transport". Null off a resource row.</param>
/// <param name="Consumption">Amount of this resource consumed per unit of the work it serves. Null when the source row carries none.</param>
/// <param name="Source">Where the catalogue value came from. Null for unmarked rows.</param>
/// <param name="Url">A link back to the source, where there is one.</param>
/// <param name="Checked">An ISO stamp of when the value was last confirmed.</param>
public sealed record PriceRow(string Code, string Name,
    string Unit, double Material, double Labour, double Equipment,
    double Transport, double? Hours = null, string? Trade = null, string? Article = null, string? Kind = null, double? Consumption = null, string? Source = null, string? Url = null,
    string? Checked = null)
{
    /// <summary>All four cost components.</summary>
    public double Total => Material + Labour + Equipment + Transport;

    /// <summary>True for a resource row (<see cref="Article"/> present) — an input to an article, not a work item.</summary>
    public bool IsResource => Article != null;

    /// <summary>The price of this resource: its <see cref="Kind"/> picks the component. Unknown or missing Kind gives Material.</summary>
    public double ResourcePrice => Kind switch { "labour" => Labour, "equipment" => Equipment,
        "transport" => Transport, _ => Material };

    // 6 dp so a 2-dp value survives exactly.
    private static double R(double v) => Math.Round(v, 6);

    public JsonObject ToJson()
    {
        // Code, name and unit are always written; Read returns null without a code.
        var o = new JsonObject { ["c"] = Code, ["n"] = Name, ["u"] = Unit };
        // Zero costs are left out to keep the JSON compact; Read restores them as 0, so a round
        // trip keeps the same values.
        if (Material != 0) o["m"] = R(Material);
        if (Labour != 0) o["l"] = R(Labour);
        if (Equipment != 0) o["e"] = R(Equipment);
        if (Transport != 0) o["t"] = R(Transport);
        // Hours and Consumption are written whenever present, even at 0, because null and 0 mean
        // different things.
        if (Hours is double h) o["h"] = R(h);
        // Empty strings are dropped just as null ones are, so they come back as null.
        if (Trade is { Length: > 0 }) o["tr"] = Trade;
        if (Article is { Length: > 0 }) o["a"] = Article;
        if (Kind is { Length: > 0 }) o["k"] = Kind;
        if (Consumption is double q) o["q"] = R(q);
        if (Source is { Length: > 0 }) o["src"] = Source;
        if (Url is { Length: > 0 }) o["url"] = Url;
        if (Checked is { Length: > 0 }) o["d"] = Checked;
        return o;
    }

    /// <summary>
    /// Gives null for anything but an object, or for a missing or empty code, so callers can skip
    /// bad entries without an exception.
    /// </summary>
    public static PriceRow? Read(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var code = (string?)o["c"];
        if (code is null or "") return null;
        // Absent cost fields read as 0.
        static double Num(string k, JsonObject o) => Json.Number(o[k]) ?? 0;
        // ToJson skips empty strings, so read them back as absent.
        static string? Text(JsonNode? n) => ((string?)n)?.Trim() is { Length: > 0 } t ? t : null;
        // Only src, url and d are trimmed and blank-checked; tr, a and k are taken as stored, so a
        // blank Article there still marks a resource row.
        return new PriceRow(code, (string?)o["n"] ?? "", (string?)o["u"] ?? "",
            Num("m", o), Num("l", o), Num("e", o), Num("t", o), Json.Number(o["h"]),
            (string?)o["tr"], (string?)o["a"], (string?)o["k"], Json.Number(o["q"]), Text(o["src"]), Text(o["url"]), Text(o["d"]));
    }
}
