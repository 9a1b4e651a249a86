using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A condition over a node: a field, an operator, and the value(s).
/// <code>
/// {"field": "@thick", "op": "at least", "value": "120"}
/// {"field": "@function", "op": "one of", "values": ["OP-01", "OP-02"]}
/// </code>
/// </summary>
public sealed record FieldCondition(
    string Field,
    string Op,
    string? Value,
    IReadOnlyList<string>? Values = null)
{
	/// <summary>Operators as people say them, in the picker order.</summary>
	public static readonly string[] Ops =
		["=", "≠", "contains", "not contains", "starts with", "<", "≤", ">", "≥",
		 "between", "one of", "none of", "exists", "missing"];

	// Comparison that ignores case — what you want when
	// filtering by words people type ("around openings" vs "Around Openings").
	static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

	/// <summary>Put an operator as someone typed it in its one written form, or null when it is none.</summary>
	public static string? Normal(string? op) =>
		op?.Trim().ToLowerInvariant() switch
		{
			"==" or "is" or "equals" or "=" => "=",
			"!=" or "<>" or "is not" or "not" or "notequals" or "isnot" or "≠" => "≠",
			"contains" or "has text" => "contains",
			"not contains" or "notcontains" or "does not contain" => "not contains",
			"starts" or "starts with" or "begins with" or "startswith" or "beginswith" => "starts with",
			"less" or "<" => "<",
			"<=" or "atmost" or "at most" or "≤" => "≤",
			"greater" or ">" => ">",
			">=" or "at least" or "atleast" or "≥" => "≥",
			"between" => "between",
			"in" or "one of" or "oneof" or "isoneof" => "one of",
			"noneof" or "not in" or "isnotanyof" or "none of" => "none of",
			"exists" or "has" or "has value" or "hasvalue" => "exists",
			"empty" or "is empty" or "not exists" or "hasnovalue" or "missing" => "missing",
			_ => null,
		};

	/// <summary>Whether an operator takes no value (exists, missing).</summary>
	public static bool TakesNoValue(string op) => op is "exists" or "missing";

	/// <summary>Whether operator takes list as values.</summary>
	public static bool TakesList(string op) => op is "one of" or "none of" or "between";

	/// <summary>Whether operator means the opposite.</summary>
	public static bool IsNegative(string op) =>
		op is "≠" or "not contains" or "none of" or "missing";

	/// <summary>Positive from negative operator.</summary>
	static string Positive(string op) => op switch
	{
		"≠" => "=",
		"not contains" => "contains",
		"none of" => "one of",
		"missing" => "exists",
		_ => op,
	};

	/// <summary>The values the condition names. <c>values</c> first, then <c>value</c>.</summary>
	public IReadOnlyList<string> Wanted => Values ?? (Value is null ? [] : [Value]);

	/// <summary>Parse text into number.</summary>
	static double? First(string? text) => Numbers.Parse(text, NumberMode.Anywhere);

	/// <summary>The range of values in the condition.</summary>
	public (double? Low, double? High) Range()
	{
		// An explicit range is two values. Without it the value is read as
		// "low..high", or as both ends at once.
		if (Values is { } many)
			return (many.Count > 0 ? First(many[0]) : null,
					many.Count > 1 ? First(many[1]) : null);

		// A null Value reads as empty text, and First then gives no number, so both ends come back
		// null and InRange holds for nothing.
		var text = Value ?? "";
		var dots = text.IndexOf("..", StringComparison.Ordinal);
		// "100..200" splits at the first "..", giving (100, 200). Text without ".." counts as both
		// ends, so "150" is the range 150..150.
		return dots < 0 ? (First(text), First(text))
			: (First(text[..dots]), First(text[(dots + 2)..]));
	}

	/// <summary>Whether a number lies in a range.</summary>
	static bool InRange(double n, (double? Low, double? High) r)
	{
		// Range is closed at both ends: "between 100 and 200" contains
		// 100 and 200, as people read it.
		if (r.Low is null && r.High is null)
			return false;

		// When the ends come reversed, as in "200..100", they are swapped first, so the range
		// still reads from 100 to 200.
		var (low, high) = r.Low is double a && r.High is double b && a > b ? (r.High, r.Low) : (r.Low, r.High);
		return (low is null || n > low.Value || Numbers.Near(n, low.Value))
			&& (high is null || n < high.Value || Numbers.Near(n, high.Value));
	}

	/// <summary>Whether the condition holds for a field's value.</summary>
	public bool Holds(FieldValue v)
	{
		// "exists" and "missing" are answered first. A field that names
		// something the element doesn't have is as missing as a field it
		// doesn't name, and that is the point of the two operators.
		switch (Op)
		{
			case "exists": return v.Exists;
			case "missing": return !v.Exists;

			// A list holds when any of its values holds. Each goes through
			// the same equality a single value gets, and negating the whole
			// list answers for none of them.
			case "one of": return Wanted.Any(w => (this with { Op = "=", Value = w, Values = null }).Holds(v));
			// Each wanted value is checked with "=" on the field, and that check is false for a
			// field that isn't there, so "none of" holds for a missing field.
			case "none of": return !Wanted.Any(w => (this with { Op = "=", Value = w, Values = null }).Holds(v));

			// A closed range on its own — no single Value needed.
			case "between":
				return v.Number is double inside && InRange(inside, Range());
		}

		var want = Value ?? "";

		// Against a field that isn't there, no value matches it; not
		// equal, and not containing, hold. Everything else is false.
		if (!v.Exists)
			return IsNegative(Op) && want.Length > 0;

		var shown = v.Shown;
		switch (Op)
		{
			// IgnoreCase under the invariant culture matches case only, so "Openings" contains
			// "opening", but accents still count as different letters.
			case "contains": return Compare.IndexOf(shown, want, CompareOptions.IgnoreCase) >= 0;
			case "not contains": return Compare.IndexOf(shown, want, CompareOptions.IgnoreCase) < 0;
			case "starts with":
				return Compare.IsPrefix(shown, want, CompareOptions.IgnoreCase);
		}

		// Comparison goes through one number when both sides are numbers
		// and text otherwise, so "at least 120" reads 120.5 and neither
		// "at least 9" nor "less than 100" is fooled by how many digits
		// the numbers come with.
		if (v.Number is double a && FieldValue.StrictNumber(want) is double n)
		{
			// Values that are near enough count as equal before CompareTo is asked, so float noise
			// like 120.0000001 against 120 gives 0, not 1.
			var d = Numbers.Near(a, n) ? 0 : a.CompareTo(n);
			return Op switch
			{
				"=" => d == 0,
				"≠" => d != 0,
				"<" => d < 0,
				"≤" => d <= 0,
				">" => d > 0,
				"≥" => d >= 0,
				_ => false,
			};
		}

		// Equality is the text itself, ignoring case and surrounding spaces;
		// order follows the invariant culture with numbers in the text read as numbers.
		var cmp = Op is "=" || Op == "≠"
			? !string.Equals(shown.Trim(), want.Trim(), StringComparison.OrdinalIgnoreCase) ? 1 : 0
			: string.Compare(shown, want, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);
		return Op switch
		{
			"=" => cmp == 0,
			"≠" => cmp != 0,
			"<" => cmp < 0,
			"≤" => cmp <= 0,
			">" => cmp > 0,
			"≥" => cmp >= 0,
			_ => false,
		};
	}

	/// <summary>
	/// Whether the condition holds for one or more stacked values read.</summary>
	/// <remarks>Stacked properties can have more than one data value (e.g multiple levels), if any
	/// one of them answers. A negative operator then means none of them and is asked
	/// the other way round, in which absence holds: "none of" over
	/// nothing at all is true.
	/// </remarks>
	public bool HoldsAny(IReadOnlyList<string> texts)
	{
		// A negative operator is answered by flipping its positive form, so "none of" over an
		// empty list is true and "≠" holds only when no read value equals the wanted one.
		if (IsNegative(Op)) return !(this with { Op = Positive(Op) }).HoldsAny(texts);
		if (Op == "exists") return texts.Any(static t => t.Length > 0);
		foreach (var t in texts)
			if (HoldsText(t)) return true;
		return false;
	}

	/// <summary>Check whether the condition holds for one read value of the field.</summary>
	bool HoldsText(string t)
	{
		switch (Op)
		{
			// one of the values, as with everything else here
			case "=" or "one of":
				return Wanted.Any(w => EqualTexts(t, w));
			case "contains":
				return Wanted.Any(w => Compare.IndexOf(t, w, CompareOptions.IgnoreCase) >= 0);
			case "starts with":
				// The leading space is cut from both sides here but not in Holds, so " abc" starts
				// with "ab" only in this path.
				return Wanted.Any(w => Compare.IsPrefix(t.TrimStart(), w.TrimStart(), CompareOptions.IgnoreCase));
		}

		// A value that reads as a number is compared as one, and against a
		// range both its ends as well. A value with words around the number,
		// "600 (can override)", answers for the number it holds.
		double a, b;
		// Both sides are read with First, so "600 (can override)" is compared as 600. Text with no
		// number in it makes every order operator false.
		if (Op != "between" && First(t) is double n && First(Value) is double c)
		{
			a = n;
			b = c;
		}
		else if (Op == "between" && First(t) is double inside)
			return InRange(inside, Range());
		else
			return false;

		// Near is checked first here for the same reason as in Holds: "≥ 120" should hold for a
		// value read as 119.9999999.
		var cmp = Numbers.Near(a, b) ? 0 : a.CompareTo(b);
		return Op switch
		{
			"<" => cmp < 0,
			"≤" => cmp <= 0,
			">" => cmp > 0,
			"≥" => cmp >= 0,
			_ => false,
		};
	}

	/// <summary>Whether term equals the other term.</summary>
	/// <remarks>Same as String.Equals ignoring case, but the same number written two ways
	/// counts: Rectangular and rectangular, ".180" and ".18".
	/// </remarks>
	static bool EqualTexts(string t, string w)
	{
		if (string.Equals(t.Trim(), w.Trim(), StringComparison.OrdinalIgnoreCase))
			return true;
		return Numbers.Parse(t, NumberMode.Strict) is double a
			&& Numbers.Parse(w, NumberMode.Strict) is double b
			&& Numbers.Near(a, b);
	}

	/// <summary>The condition as JSON, one shape everywhere it appears.</summary>
	public JsonObject ToJson()
	{
		var n = new JsonObject { ["field"] = Field, ["op"] = Op };
		// Operators that take no value write no value or values key, even when the record carries
		// one, so reading the JSON back gives the same condition.
		if (TakesNoValue(Op)) return n;
		if (Values is not null)
			n["values"] = new JsonArray([.. Values.Select(v => (JsonNode?)v)]);
		else if (Value is not null)
			n["value"] = Value;
		return n;
	}

	/// <summary>Say the condition as it would be asked.</summary>
	public override string ToString()
	{
		if (TakesNoValue(Op))
			return $"{Field} {Op}";
		if (Op == "between")
		{
			var (Lo, Hi) = Range();
			// The ends are taken from Range, so a single "100..200" value and a two-item values
			// list print the same way.
			return $"{Field} {Op} {Lo}..{Hi}";
		}

		return $"{Field} {Op} {string.Join(", ", Wanted)}";
	}

	/// <summary>The conditions a conditions node holds; nothing when it holds none.</summary>
	public static List<FieldCondition> ReadAll(JsonNode? n) =>
		[.. (n as JsonArray ?? []).OfType<JsonObject>().Select(Read).OfType<FieldCondition>()];

	/// <summary>
	/// A condition read from its JSON, or null when its field or its operator is missing or unknown.
	/// </summary>
	public static FieldCondition? Read(JsonObject c)
	{
		// The field is trimmed and must not be empty, and the operator must normalize, otherwise
		// the condition is dropped with no error. This is unlike Check, which throws.
		if (((string?)c["field"])?.Trim() is not ({ Length: > 0 } field) || Normal((string?)c["op"]) is not { } op)
			return null;
		return new FieldCondition(
			field,
			op,
			ValueText(c["value"]),
			(c["values"] as JsonArray)?.Select(v => ValueText(v) ?? "").ToList());
	}

	/// <summary>A literal condition value as text, whichever JSON-ish shape it took.</summary>
	public static string? ValueText(JsonNode? v) => v switch
	{
		null => null,
		JsonValue val when val.TryGetValue<string>(out var s) => s,
		JsonValue val when val.TryGetValue<bool>(out var b) => b ? "yes" : "no",
		_ => Json.Number(v) is double d ? d.ToString("R", CultureInfo.InvariantCulture) : v.ToJsonString(),
	};

	/// <summary>
	/// A conditions node read and checked: a list of at most <paramref name="max" /> conditions,
	/// each checked as by <see cref="Check" />.
	/// </summary>
	public static List<FieldCondition> CheckAll(JsonNode? n, int max = 32)
	{
		if (n is null)
			return [];
		if (n is not JsonArray a)
			throw new CommandException("Conditions are a list: [{field, op, value}].");
		// The length is checked before any item, so a list that is too long throws this error even
		// when its items are also bad.
		if (a.Count > max)
			throw new CommandException($"At most {max} conditions.");
		foreach (var c in a)
			Check(c);
		// Every item has already been checked here, so reading drops nothing that Check would have
		// let through.
		return ReadAll(n);
	}

	/// <summary>A condition node's check as one alone: see <see cref="CheckAll" />.</summary>
	public static FieldCondition? Check(JsonNode? c)
	{
		if (c is not JsonObject o || ((string?)o["field"])?.Trim() is not ({ Length: > 0 } field))
			throw new CommandException("A condition names a field: {field, op, value}.");
		if (Normal((string?)o["op"]) is not { } op)
			throw new CommandException($"„{field}”: a condition's operator is one of {string.Join(", ", Ops)}.");
		// "values" has to be an array, but a "value" of any shape counts, JSON null aside.
		if (!TakesNoValue(op) && o["value"] is null && o["values"] is not JsonArray)
			throw new CommandException($"„{field} {op}”: which value?");
		if (ElementFacets.Is(field) && !ElementFacets.Known(field))
			throw new CommandException($"„{field}” is not a facet of an element ({string.Join(", ", ElementFacets.Names.Select(x => "@" + x))}, @text:<field>).");
		if (ElementFields.FormulaOf(field) is { } formula)
			ParamFormulas.Check(formula);
		return Read(o);
	}
}

/// <summary>
/// Conditions combined: all of them, or any one of them; a group can
/// nest in a group.
/// </summary>
public sealed record ConditionGroup(
	bool Any,
	IReadOnlyList<FieldCondition> Conditions,
	IReadOnlyList<ConditionGroup> Nested)
{
	/// <summary>No conditions at any depth: matches everything.</summary>
	public bool IsEmpty => Conditions.Count == 0 && Nested.All(static g => g.IsEmpty);

	/// <summary>
	/// Whether the group holds: all of its conditions and non-empty nested groups, or any one of them;
	/// <paramref name="holds" /> answers each condition. An empty group holds.
	/// </summary>
	public bool Holds(Func<FieldCondition, bool> holds)
	{
		var any = false;
		foreach (var c in Conditions)
		{
			any = true;
			// The loop stops at the first condition whose answer equals Any. In an any-group that
			// is the first true, in an all-group the first false, and that answer is the group's.
			if (holds(c) == Any) return Any;
		}

		// Empty nested groups are skipped, not asked. An empty group holds, so asking one would
		// make an any-group true no matter what its other members say.
		foreach (var g in Nested)
			if (!g.IsEmpty)
			{
				any = true;
				if (g.Holds(holds) == Any) return Any;
			}

		// When nothing was asked, whether there were no conditions or only empty nested groups,
		// the group holds. Otherwise nothing stopped the loops, so the answer is the opposite of
		// Any.
		return any ? !Any : true;
	}

	/// <summary>This group as JSON, one shape everywhere it appears.</summary>
	public JsonObject ToJson()
	{
		var o = new JsonObject
		{
			["match"] = Any ? "any" : "all",
			["conditions"] = new JsonArray([.. Conditions.Select(static c => (JsonNode?)c.ToJson())]),
		};
		if (Nested.Count > 0)
			o["nested"] = new JsonArray([.. Nested.Select(static g => (JsonNode?)g.ToJson())]);
		return o;
	}

	/// <summary>
	/// A conditions group read from its JSON, its conditions checked as well when <paramref name="check" />
	/// is set; nested groups are read the same way, at most 8 deep.
	/// </summary>
	public static ConditionGroup Read(JsonObject? o, bool check = false, int depth = 0)
	{
		// Depth starts at 0, so the top group and 8 levels below it are read, and the ninth nested
		// level throws. This limit keeps hostile or cyclic-looking JSON from recursing without
		// end.
		if (depth > 8)
			throw new CommandException("Groups of conditions go at most 8 deep.");
		return new ConditionGroup(
			(string?)o?["match"] == "any",
			check ? FieldCondition.CheckAll(o?["conditions"]) : FieldCondition.ReadAll(o?["conditions"]),
			[.. (o?["nested"] as JsonArray ?? []).Select(g => Read(g as JsonObject, check, depth + 1))]);
	}

	/// <summary>Every leaf condition in the group, nested groups at their depth.</summary>
	public IEnumerable<FieldCondition> All() => Conditions.Concat(Nested.SelectMany(static g => g.All()));
}
