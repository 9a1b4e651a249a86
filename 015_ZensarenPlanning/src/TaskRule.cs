using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>A selection statement — which model elements a task works on:
/// classes, types, storeys, materials, groups, phases, demolition phases and field conditions.</summary>
public sealed partial record TaskRule(
	System.Collections.Generic.IReadOnlyList<string> Classes,
	System.Collections.Generic.IReadOnlyList<string> Types,
	System.Collections.Generic.IReadOnlyList<string> Storeys,
	System.Collections.Generic.IReadOnlyList<string> Materials,
	System.Collections.Generic.IReadOnlyList<string> Groups,
	System.Collections.Generic.IReadOnlyList<string> Phases,
	System.Collections.Generic.IReadOnlyList<string>? DemolishedIn = null,
	// The conditions an element must also meet; With() appends to them.
	System.Collections.Generic.IReadOnlyList<FieldCondition>? FieldConditions = null)
{
	/// <summary>The record's keys, in the order <see cref="Lists"/> writes them.</summary>
	public static readonly string[] Keys = ["classes", "types", "storeys", "materials", "groups", "phases", "demolished"];

	/// <summary>The demolition phases; none recorded reads as an empty list.</summary>
	public IReadOnlyList<string> Demolished => DemolishedIn ?? [];

	/// <summary>The field conditions; none recorded reads as an empty list, the same defaulting
	/// <see cref="Demolished"/> uses.</summary>
	public IReadOnlyList<FieldCondition> Conditions => FieldConditions ?? [];

	/// <summary>Collects the strings of one attribute array, keeping its order and dropping repeats.
	/// Missing, explicitly empty and malformed all mean the same thing: no restriction.</summary>
	private static List<string> Strings(JsonNode? n) =>
		n is JsonArray a ? [.. a.Select(x => (string?)x).OfType<string>().Where(s => s.Length > 0).Distinct()] : [];

	public static TaskRule? Read(JsonNode? n)
	{
		// Anything other than an object is no rule at all, which differs from an empty object, a
		// rule with no restrictions.
		if (n is not JsonObject o) return null;
		return new TaskRule(
			Strings(o["classes"]), Strings(o["types"]), Strings(o["storeys"]),
			Strings(o["materials"]), Strings(o["groups"]), Strings(o["phases"]), Strings(o["demolished"]),
			FieldCondition.ReadAll(o["conditions"]));
	}

	/// <summary>Like <see cref="Read"/>, but first validates the conditions, at most 32 of them.</summary>
	public static TaskRule? Check(JsonNode? n)
	{
		// Validation runs only on objects; Read then returns null for anything else, so no
		// conditions go unchecked.
		if (n is JsonObject o) FieldCondition.CheckAll(o["conditions"], 32);
		return Read(n);
	}

	/// <summary>The aspects a rule restricts by, in the record's own key names. <see cref="Keys"/>
	/// mirrors this order.</summary>
	private IEnumerable<(string Field, IReadOnlyList<string> Value)> Lists() =>
	[
		("classes", Classes), ("types", Types), ("storeys", Storeys),
		("materials", Materials), ("groups", Groups), ("phases", Phases),
		("demolished", Demolished)
	];

	/// <summary>Serialises a rule the way <see cref="Read"/> reads it: each non-empty list as an
	/// array under its key, and the conditions when there are any.</summary>
	public JsonObject ToJson()
	{
		// Empty lists are left out, and Strings reads a missing key back as empty, so ToJson and
		// Read round-trip.
		JsonObject o = [];
		foreach (var (field, value) in Lists())
			if (value.Count > 0)
				o[field] = new JsonArray([.. value.Select(x => (JsonNode?)x)]);
		if (Conditions.Count > 0)
			o["conditions"] = new JsonArray([.. Conditions.Select(c => (JsonNode?)c.ToJson())]);
		return o;
	}

	/// <summary>A copy of this rule with <paramref name="more"/> appended to its conditions; every
	/// other restriction is kept as it is.</summary>
	public TaskRule With(IEnumerable<FieldCondition> more)
	{
		// The existing conditions are copied first, so the original rule's list is never changed
		// and it stays unaffected by the copy.
		List<FieldCondition> conditions = [.. Conditions];
		conditions.AddRange(more);
		return this with { FieldConditions = [.. conditions] };
	}

	/// <summary>The selection aspects of this rule as an element filter.</summary>
	public ElementFilter ToFilter() => new(Classes, Types, Storeys, Materials, Groups, Phases, Conditions) { Demolished = Demolished };

	/// <summary>True when this rule's class aspect selects <paramref name="cls"/> outright
	/// (<see cref="ElementFilter.TakesClass"/>).</summary>
	public bool TakesClass(string cls) => ToFilter().TakesClass(cls);

	/// <summary>Whether <paramref name="e"/> is selected, with <paramref name="field"/> supplying the
	/// element's own field values (see <see cref="ElementFilter.Matches"/>). A rule that carries
	/// conditions selects nothing when no field source is given.</summary>
	public bool Matches(ElementFilter.Context ctx, Entity e, Func<string, FieldValue>? field = null)
	{
		// Without a field source every condition would see Missing; the rule selects nothing
		// instead of guessing.
		if (Conditions.Count > 0 && field is null) return false;
		return ToFilter().Matches(ctx, e, field ?? (_ => FieldValue.Missing));
	}
}
