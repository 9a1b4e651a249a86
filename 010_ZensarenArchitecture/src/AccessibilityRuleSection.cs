using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Accessibility rules: the least clear width of a door, a corridor's least width and a turning
/// circle's diameter may be limited, ramps may be checked, and the room functions that count as
/// corridors and as places to turn are listed.
/// </summary>
public sealed partial class AccessibilityRuleSection : IRuleSection, IRuleCheck
{
	public static readonly AccessibilityRuleSection Instance = new();

	public const string SectionKey = "accessibility";

	public string Key => SectionKey;
	public string Label => "Accessibility";

	/// <summary>
	/// A corridor is a room with a function in the list of the corridors' functions.
	/// </summary>
	public static readonly string[] DefaultCorridorFunctions = new[] { "Circulation" };
	/// <summary>
	/// Where a wheelchair must be able to turn: living, sleeping, cooking and bathing rooms, a WC,
	/// and circulation spaces.
	/// </summary>
	public static readonly string[] DefaultTurningFunctions = new[] { "Living", "Bedroom", "Kitchen", "Bath", "WC", "Circulation" };

	/// <summary>
	/// A fresh object on every read, so a caller that changes the returned tree never alters later
	/// defaults. No limit is set and ramps are not checked until a section says so.
	/// </summary>
	public JsonObject Default => new()
	{
		["doorClearWidth"] = null,
		["corridorWidth"] = null,
		["turningDiameter"] = null,
		["checkRamps"] = false,
		["corridorFunctions"] = Strings(DefaultCorridorFunctions),
		["turningFunctions"] = Strings(DefaultTurningFunctions)
	};

	private static JsonArray Strings(IEnumerable<string> s) => new(s.Select(x => (JsonNode)x).ToArray());

	/// <summary>
	/// An absent or null key stays null, meaning no limit. Any other value must be a number between
	/// min and max.
	/// </summary>
	private static JsonNode? Limit(JsonObject o, string key, double min, double max, string what) =>
		o[key] == null ? null : RulePacks.Num(o, new JsonObject(), key, min, max, what);

	private static JsonArray Functions(JsonObject o, string key, string[] fallback, string what)
	{
		if (o[key] == null) return Strings(fallback);
		// Any value that is not a list is rejected here, and so is a list of more than 30 names.
		if (o[key] is not JsonArray a || a.Count > 30) throw new CommandException(what + " are a list of at most 30 room functions.");
		var list = new List<string>();
		foreach (var n in a)
		{
			if (n is not JsonValue v || !v.TryGetValue<string>(out var name)) throw new CommandException(what + " are names of room functions.");
			var t = name.Trim();
			if (t.Length > 60 || t.Length == 0) throw new CommandException(what + ": a function's name is 1 to 60 characters.");
			// Names are trimmed first, then duplicates are dropped without regard to case, and the
			// first spelling seen is kept. For example, "wc" after "WC" is dropped.
			if (!list.Contains(t, StringComparer.OrdinalIgnoreCase)) list.Add(t);
		}
		return Strings(list);
	}

	public JsonObject Check(JsonNode? section)
	{
		// With no section at all, the defaults apply.
		if (section == null) return Default;
		if (section is not JsonObject o) throw new CommandException("Accessibility is an object: {doorClearWidth, corridorWidth, turningDiameter, checkRamps}.");
		// A missing or null checkRamps means false. A value that is not a boolean, such as the
		// string "true", is rejected.
		var ch = o["checkRamps"] != null && o["checkRamps"] is JsonValue cv && cv.TryGetValue<bool>(out var c) ? c
			: o["checkRamps"] == null ? false : throw new CommandException("Whether ramps are checked is true or false.");
		return new JsonObject
		{
			["doorClearWidth"] = Limit(o, "doorClearWidth", 0.5, 2.5, "A door's least clear width (m)"),
			["corridorWidth"] = Limit(o, "corridorWidth", 0.6, 5.0, "A corridor's least width (m)"),
			["turningDiameter"] = Limit(o, "turningDiameter", 1.0, 3.0, "The turning circle's diameter (m)"),
			["checkRamps"] = ch,
			["corridorFunctions"] = Functions(o, "corridorFunctions", DefaultCorridorFunctions, "The corridors' functions"),
			["turningFunctions"] = Functions(o, "turningFunctions", DefaultTurningFunctions, "The turning circle's functions")
		};
	}

	/// <summary>
	/// Metres are shown as whole millimetres, for example 0.9 becomes "900 mm".
	/// </summary>
	private static string Mm(double m) => Math.Round(m * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm";
	private static string Pct(double s) => (s * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %";

	private static HashSet<string> Names(JsonNode? n) =>
		n is not JsonArray a ? new HashSet<string>() : a.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);

	public static void Register(IModuleRegistry r)
	{
		r.Service<IRuleSection>(Instance);
		r.Service<IRuleCheck>(Instance);
	}
}
