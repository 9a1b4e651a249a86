using System.Text.Json.Nodes;

namespace Zensaren.Platform;

// How marks are composed - naming is not just prefix+number+suffix. One
// window family across several storeys needs distinct numbers (per storey,
// windows 1..n), several families may draw on the same mark line (numbers
// continue across them), and a wall type instance comes out as 1A and 1B,
// the A/B following the placement order through the containing walls.
public sealed record MarkRule(
	string Prefix = "", string Suffix = "",
	string Pattern = MarkRule.DefaultPattern,
	string Scope = "project",     // "project" or "storey"
	string VariantBy = "")        // "" or "storey" (walls: A/B across the storey's walls) or "reference"
{
	public const string DefaultPattern = "{prefix}{mark}{suffix}";
	public bool IsDefault => Prefix.Length == 0 && Suffix.Length == 0 && Pattern == DefaultPattern && Scope == "project" && VariantBy.Length == 0;
	public bool PerStorey => Scope == "storey";
	public bool UsesNumber => MarkRules.UsesNumber(Pattern);
	public bool UsesVariant => MarkRules.UsesVariant(Pattern);

	public JsonObject ToJson()
	{
		var n = new JsonObject { ["prefix"] = Prefix, ["suffix"] = Suffix, ["pattern"] = Pattern, ["scope"] = Scope };
		// Omitted when empty; From reads the absent key back as empty.
		if (VariantBy.Length > 0) n["variantBy"] = VariantBy;
		return n;
	}

	public static MarkRule From(JsonNode? n)
	{
		// Any non-object node, including null, gives the default rule.
		if (n is not JsonObject o) return new MarkRule();
		// Missing keys and non-string values read as empty.
		string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
		var pattern = S("pattern").Trim();
		// Blank patterns fall back to the default; any scope but storey becomes project. Prefix
		// and suffix keep their spaces.
		return new MarkRule(S("prefix"), S("suffix"),
			pattern.Length > 0 ? pattern : DefaultPattern,
			S("scope") == "storey" ? "storey" : "project",
			S("variantBy").Trim());
	}
}
