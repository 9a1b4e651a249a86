using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// Suggests an article for something you're naming. An article is a price (a code and a unit,
/// from Zensaren.Prices), and most things aren't obviously one: the Type Name of a wall is how the
/// project names it, the list it shops from is called something else entirely, and its layers
/// are concrete and steel and mineral wool and plasterboard. What the two have in common is
/// words, and this reads them — the layers too: a wall takes the article of its core before it
/// takes its name.
///
/// Suggesting, not deciding, because the name is yours. The price list comes with the project,
/// and the suggestion is always one of its articles.
/// </summary>
public static partial class ArticleMapping
{
	/// <summary>
	/// The words a price's name is reached by: letters and digits run together — C25/30, M10,
	/// DN50, PPR-DN50 — with the slashes and dots and commas that dimensions are written with,
	/// folded away first: a wall is 200mm and the article's 200 mm.
	/// </summary>
	[GeneratedRegex(@"[\p{L}\p{N}]+(?:[/.,][\p{N}]+)*")]
	private static partial Regex WordRx();

	/// <summary>
	/// These words are dropped before scoring, so sharing "de" or "mm" never makes two names look
	/// alike.
	/// </summary>
	private static readonly HashSet<string> Stop = [
		"de", "din", "la", "cu", "si", "in", "pe", "pt", "pentru", "a", "al", "ale",
		"the", "of", "and", "for", "with", "to", "mm", "cm", "type", "tip",
	];

	/// <summary>
	/// The words of a name, folded the way the price's are: a wall is PEREÈȚI and the article's
	/// PEREŢI, and either has to be found by casting the other's name.
	/// </summary>
	public static HashSet<string> Words(string? s) =>
		[.. WordRx().Matches(PriceLists.Fold(s ?? "")).Select(m => m.Value).Where(w => !Stop.Contains(w) && (w.Length >= 2 || char.IsDigit(w[0])))];

	/// <summary>
	/// The article a piece of text is most plainly asking for: one whose code the text names
	/// outright, or else the one sharing most words with it — a number counts 1.5, a word of
	/// four letters or more 2, a shorter one 1.
	///
	/// A word of five letters or more that the article lacks still counts 1 where its first five
	/// letters begin one of the article's words: an article may speak another language's endings,
	/// and a five-letter stem speaks both.
	/// </summary>
	public static PriceRow? Suggest(IReadOnlyList<PriceLists.List> lists, string? text)
	{
		// Padding both sides with spaces lets a code match only as a whole word, so "C25" isn't
		// found inside "C250".
		var target = " " + PriceLists.Fold(text) + " ";
		var words = Words(text);
		PriceRow? best = null;
		var bestScore = 0.0;
		foreach (var l in lists) foreach (var r in l.Articles.Values)
		{
			// A named code wins outright, ahead of any score. Codes under three characters are too
			// likely to show up by chance. Where several codes appear, the first in list order is
			// returned.
			if (r.Code.Length >= 3 && target.Contains(" " + PriceLists.Fold(r.Code) + " ", StringComparison.Ordinal)) return r;
			var rw = Words(r.Name);
			var s = 0.0;
			foreach (var w in words)
				if (rw.Contains(w)) s += char.IsDigit(w[0]) ? 1.5 : w.Length >= 4 ? 2 : 1;
			foreach (var w in words.Where(w => w.Length >= 5 && !rw.Contains(w)))
				if (rw.Any(r => r.Length >= 5 && r.StartsWith(w[..5], StringComparison.Ordinal))) s += 1;
			// The comparison is strict, so on a tie the earlier article is kept.
			if (s > bestScore) { bestScore = s; best = r; }
		}
		// With no shared word the answer is null, never an arbitrary article.
		return bestScore > 0 ? best : null;
	}

	/// <summary>An article as the UI shows one: what it costs, and what it means.</summary>
	private static JsonObject Article(PriceRow r, string? part) => new()
	{
		["code"] = r.Code, ["name"] = r.Name, ["unit"] = r.Unit,
		["part"] = part,
		["basis"] = Units.BasisOf(r.Unit)?.basis ?? "count",
	};

	/// <summary>
	/// What a picker needs on one screen: every kind the project has cost, and the materials
	/// among their layers — with a suggestion for each of them where one is found. A material
	/// isn't bought to be seen: it shows as the core layer of walls, the deck of slabs, and in
	/// dozens of others.
	/// </summary>
	public static JsonObject Of(Zensaren.Platform.IQueryContext q)
	{
		var m = q.Model;
		var lists = PriceLists.All(m);
		var rules = ArticleRule.All(m);
		var cost = Costing.Measured(q);
		var types = new Dictionary<string, (Entity e, int n, bool layered)>();
		var untyped = new Dictionary<string, int>();
		var materials = new Dictionary<string, int>();

		foreach (var (e, rows) in cost)
		{
			var type = Costing.TypeOf(m, e);
			var layered = rows.Any(x => Parts.LayerIndex(x.Part) != null);

			// A missing type reads as (null, 0, false). A type counts as layered once any of its
			// elements was measured by layer.
			if (type != null) types[type.Id] = (type, (types.GetValueOrDefault(type.Id).n) + 1, types.GetValueOrDefault(type.Id).layered || layered);
			else untyped[e.Class] = untyped.GetValueOrDefault(e.Class) + 1;

			// Each element counts a material once, however many layers use it. Its own material
			// counts only when no layer named one.
			var layerMaterials = rows.Where(x => x.Part != null && x.Material != null).Select(x => x.Material!).ToHashSet();
			if (layerMaterials.Count == 0 && Costing.OwnMaterial(m, e.Id) is { } own) layerMaterials.Add(own);
			foreach (var id in layerMaterials)
				materials[id] = materials.GetValueOrDefault(id) + 1;
		}

		var ts = new JsonArray();
		foreach (var (e, n, layered) in types.Values.OrderBy(t => t.e.Class, StringComparer.Ordinal).ThenBy(t => t.e.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			var refs = ArticleRef.Of(e);
			MaterialLayer? layer = null;
			// With no core layer marked, the first layer stands in, and its material's words join
			// the type name for the suggestion.
			if (layered && (Zensaren.Platform.LayerSets.LayersOf(m, e.Id) is { Count: > 0 } ls))
				layer = ls.FirstOrDefault(l => l.Core) ?? ls[0];

			var name = Zensaren.Platform.ReferenceTypes.Name(e) ?? e.Name;
			var o = new JsonObject
			{
				["id"] = e.Id, ["name"] = name, ["class"] = e.Class,
				["label"] = e.Class == "ZensarenIfcRecord" ? "IFC type" : (q.Describe(e.Class)?.Label ?? e.Class),
				["count"] = n,
				["layered"] = layered,
				["articles"] = new JsonArray([.. refs.Select(a => (JsonNode?)a.ToJson())]),
			};
			// A layered type's suggestion prices its core, matching the layer whose material went
			// into the text.
			if (Suggest(lists, name + (layer != null ? " " + m.Get(layer.Material)?.Name : "")) is { } sugg) o["suggested"] = Article(sugg, layered ? "core" : null);
			ts.Add(o);
		}

		var mats = new JsonArray();
		foreach (var (id, n) in materials.OrderBy(x => m.Get(x.Key)?.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			var mat = m.Get(id);
			// Ids that no longer resolve, or that aren't materials, were counted but are left off
			// the list.
			if (mat is null || mat.Class != "IfcMaterial") continue;

			// The rule the project already has for this material, read the way the type panel
			// reads its own article.
			var rule = Costing.RuleFor(m, rules, id);
			var o = new JsonObject
			{
				["id"] = id, ["name"] = mat.Name, ["category"] = mat.Str("category"), ["count"] = n,
				["rule"] = rule is null ? null : new JsonObject
				{
					["id"] = rule.Id, ["code"] = rule.Article.Code, ["basis"] = rule.Article.Basis, ["time"] = rule.Article.Time,
					["own"] = rule.Material == id, ["category"] = rule.Category,
				},
			};
			if (Suggest(lists, mat.Name) is { } s) o["suggested"] = Article(s, null);
			mats.Add(o);
		}

		return new JsonObject
		{
			["types"] = ts,
			["materials"] = mats,
			["untyped"] = new JsonArray([.. untyped.Select(c => (JsonNode)new JsonObject
			{
				["class"] = c.Key, ["label"] = q.Describe(c.Key)?.Label ?? c.Key, ["count"] = c.Value,
			})]),
			["lists"] = lists.Count,
		};
	}
}
