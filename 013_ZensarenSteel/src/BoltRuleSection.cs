using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>The project's bolts — what the file's set offers to every connection's bolt grade. Set it
/// and every node that admits to one is read against what you have said you have; unset, the grades and
/// the clearances are the set's, and a connection that names a grade no rule has said the project offers
/// is told so. Used through <see cref="IRuleSection"/>.</summary>
public sealed class BoltRuleSection: IRuleSection, IRuleCheck
{
	/// <summary>The section the rules keep this under.</summary>
	public const string SectionKey = "bolts";

	public string Key => SectionKey;
	public string Label => "Bolts";

	/// <summary>The set's own grades and clearance figures are the section's standing words about what the project
	/// offers a connection, so they are its Default, and what a rule entry replaces.</summary>
	public JsonObject Default => new JsonObject
		{
			["grades"]       = new JsonArray(NodeParams.Grades.Select(g => (JsonNode)g).ToArray()),
			["holeClearance"] = new JsonArray(NodeSpec.Clearances
												.Select(c => c.Item1 is double to
													? (JsonNode)new JsonObject { ["upTo"] = to, ["clearance"] = c.Item2 }
													: new JsonObject { ["clearance"] = c.Item2 })
												.ToArray()),
		};

	public JsonObject Check(JsonNode section)
	{
		var    d  = Default;
		var    gs = NodeParams.Grades.ToList();

		if(section?["grades"] is JsonArray g)
		{
			// Blank, non-string and over-long grades are dropped and repeats removed, so a list of
			// only such entries fails as empty.
			gs = g.Select(x => x is JsonValue v && v.TryGetValue<string>(out var sv) ? sv.Trim() : null).OfType<string>()
				.Where(x => x.Length is > 0 and <= 20)
				.Distinct()
				.ToList();

			if(gs.Count == 0)
				throw new CommandException("The rules offer one bolt grade at least.");
		}

		// Without a clearance list in the section, the set's own steps stand unchanged.
		var h = (JsonArray)d["holeClearance"].DeepClone();

		if(section?["holeClearance"] is JsonArray h1)
		{
			if(h1.Count is 0 or > 12)
				throw new CommandException("The holes' clearance is one to twelve steps.");

			h = new JsonArray();
			double? prev = null;

			for(int i = 0; i < h1.Count; i++)
			{
				if(h1[i] is not JsonObject o || Json.Number(o["clearance"]) is not (>= 0 and <= 10 and var c))
					throw new CommandException("Each step of the holes' clearance is 0 to 10 mm.");

				var s = new JsonObject { ["clearance"] = c };

				// Only the last step may leave out upTo; it covers every bolt above the previous
				// bound.
				if(i < h1.Count - 1)
				{
					if(Json.Number(o["upTo"]) is not { } t)
						throw new CommandException("Each step of the holes' clearance but the last says up to what bolt (mm).");

					// Bounds must be within 0 to 100 mm and strictly rising, so no two steps share
					// a bound.
					if(t is not (> 0 and <= 100) || prev is { } q && t <= q)
						throw new CommandException("The holes' clearance steps go up, each above the one before.");

					s["upTo"] = t;
					prev = t;
				}

				h.Add((JsonNode)s);
			}
		}

		return new JsonObject
		{
			["grades"]       = new JsonArray(gs.Select(g => (JsonNode)g).ToArray()),
			["holeClearance"] = h,
		};
	}

	/// <summary>What the rules say the project's holes over-size a bolt by — a function of the bolt's
	/// nominal. The set's own steps where the rules are unreadable, so the hole sizes stay
	/// what they were until the rules say differently.</summary>
	public static IReadOnlyList<(double? UpTo, double Clearance)> Clearances(IModelView m)
	{
		// An invalid section falls back to the set's steps instead of failing the caller.
		try
		{
			var o = new BoltRuleSection().Check(RulePacks.RawSection(m, SectionKey));

			return o["holeClearance"] is JsonArray b
				? b.OfType<JsonObject>()
					.Select(s => (Json.Number(s["upTo"]), Json.Number(s["clearance"]) ?? 2.0))
					.ToList()
				: new List<(double?, double)>();
		}
		catch(CommandException)
		{
			return NodeSpec.Clearances;
		}
	}

	/// <summary>What the project's rules have it that a node offers its bolts — the rules' list if they have said
	/// one, the built-in set if not. What a node's bolts are checked against, here and for any other module to ask.</summary>
	public static IReadOnlyList<string> Grades(IModelView m)
	{
		var s = new BoltRuleSection();

		try
		{
			return (s.Check(RulePacks.RawSection(m, SectionKey))["grades"] is JsonArray a
				   ? a.Select(x => (string)x).ToList()
				   : new List<string>());
		}
		catch(CommandException)
		{
			return NodeParams.Grades;
		}
	}

	public IEnumerable<RuleFinding> Check(IQueryContext q)
	{
		// Grades match regardless of case, so "8.8" and a lower-case spelling of the same grade
		// agree.
		var grades = Grades(q.Model).ToHashSet(StringComparer.OrdinalIgnoreCase);

		foreach(Entity n in q.Model.OfClass("ZensarenSteelNode"))
			if(SteelNodes.ParamsOf(n).Grade is { } g && !grades.Contains(g))
				yield return new RuleFinding("steel", n.Id, "info", $"„{n.Name}” has bolts of grade {g}, one the project's rules do not offer.");
	}

	public static void Register(IModuleRegistry r)
	{
		var s = new BoltRuleSection();

		r.Service<IRuleSection>(s);
		r.Service<IRuleCheck>(s);
		r.Query("boltGrades", (q, _) => new JsonObject { ["grades"] = new JsonArray(Grades(q.Model).Select(g => (JsonNode)g).ToArray()) });
	}
}
