using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Drawing.Views;

/// <summary>
/// The _category payload: a category's authored draw style reduced to five styling facts —
/// line color, line weight, fill color, cut hatch and whether the category is hidden.
/// </summary>
public sealed record CategoryGraphics(
    string? LineColor = null,
    string? LineWeight = null,
    string? FillColor = null,
    string? CutHatch = null,
    bool Hidden = false)
{
	/// <summary>Reads the _category payload JSON; null when it is not a JSON object.</summary>
	public static CategoryGraphics? From(JsonNode? n)
	{
		if (n is not JsonObject o) return null;
		return new CategoryGraphics(
			(string?)o["lineColor"],
			Weight(o["lineWeight"]),
			(string?)o["fillColor"],
			(string?)o["cutHatch"],
			o["hidden"] is JsonValue v && v.TryGetValue<bool>(out var h) && h);
	}

	// Authored as a JSON string ("0.7mm") or a bare number; normalize to the string the
	// payload carries.
	private static string? Weight(JsonNode? n)
	{
		if (n is JsonValue v && v.TryGetValue<string>(out var s)) return s;
		// Invariant culture keeps a decimal point regardless of locale, e.g. 0.7 becomes "0.7".
		return Json.Number(n) is { } d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
	}
}
