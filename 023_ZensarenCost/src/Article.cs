using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// The unit a price's article is priced by, and what it asks the model. A price is a number
/// per a unit — per m³, per m², per tonă, per bucată — and which quantity the wall has to
/// bring to it is a mapping the world already has a word for: Zensaren.Platform's MeasureUnits,
/// whose inverse is the same table. What's here is only the cost's own vocabulary for the
/// article's ways of being measured, plus the UNIT_TYPE each basis is carried as if it ever
/// goes out as IFC.
/// </summary>
public static class Units
{
	/// <summary>
	/// What a unit names, as the basis literal it is measured by — the inverse of Zensaren.Platform's
	/// MeasureUnits.UnitOf, so the two vocabularies can't drift apart.
	/// </summary>
	public static (string basis, double time)? BasisOf(string? unit) => MeasureUnits.BasisWithTime(unit);

	/// <summary>The unit a basis is priced per.</summary>
	public static string UnitOf(string basis) => MeasureUnits.UnitOf(basis);

	/// <summary>What a basis is measured by: every basis here is one of these kinds.</summary>
	public static string KindOf(string basis) => basis switch
	{
		"volume" or "grossVolume" => "VOLUME",
		"area" or "grossArea" => "AREA",
		"length" => "LENGTH",
		"weight" => "WEIGHT",
		_ => "COUNT",
	};
}

/// <summary>
/// An article a quantity takes: a code into a price list, the measure it's carried in, and how
/// it's cut — which part of the element it prices, a factor it's multiplied by, and the waste,
/// a percentage, on top.
///
/// An article is typed, and not a catch-all bag: the code is the code and the chapter is the
/// chapter, and every field is checked where it's read off a command.
/// </summary>
public sealed record ArticleRef(
	string Code, string Basis = "auto", string? Part = null, double Factor = 1.0,
	double Waste = 0.0, string? Chapter = null, string Time = ArticleRef.AutoTime)
{
	/// <summary>The basis or time nobody said.</summary>
	public const string AutoTime = "auto";
	/// <summary>The time that prices the article over no duration.</summary>
	public const string NoTime = "none";

	/// <summary>The article as it sits on the model — what Read takes back.</summary>
	public JsonObject ToJson()
	{
		// Defaults are left off, so Read gives them back unchanged; a blank chapter is omitted as
		// well, which Read would have turned into null anyway.
		var o = new JsonObject { ["code"] = Code };
		if (Basis != AutoTime) o["basis"] = Basis;
		if (Part != null) o["part"] = Part;
		if (Factor != 1) o["factor"] = Factor;
		if (Waste != 0) o["waste"] = Waste;
		if (Chapter is { Length: > 0 }) o["chapter"] = Chapter;
		if (Time != AutoTime) o["time"] = Time;
		return o;
	}

	/// <summary>One article off the model, or null where it has no code.</summary>
	public static ArticleRef? Read(JsonNode? n)
	{
		if (n is not JsonObject o) return null;
		// A code that is missing or only whitespace makes the whole entry nothing, and Parse
		// rejects it.
		if (((string?)o["code"])?.Trim() is not { Length: > 0 } code) return null;
		var part = ((string?)o["part"])?.Trim();
		var time = ((string?)o["time"])?.Trim();
		// A part of "all" is the same as no part at all. A factor or waste that isn't a finite
		// number falls back to 1 or 0, so NaN and infinity never reach Parse's checks.
		return new(code, ((string?)o["basis"])?.Trim() is { Length: > 0 } basis ? basis : AutoTime,
			part is { Length: > 0 } and not "all" ? part : null,
			Zensaren.Model.Json.Number(o["factor"]) is { } f && double.IsFinite(f) ? f : 1,
			Zensaren.Model.Json.Number(o["waste"]) is { } w && double.IsFinite(w) ? w : 0,
			((string?)o["chapter"])?.Trim() is { Length: > 0 } chapter ? chapter : null,
			time is { Length: > 0 } ? time : AutoTime);
	}

	/// <summary>The measures an article can be carried in.</summary>
	public static readonly string[] Bases = ["auto", "volume", "grossVolume", "area", "grossArea", "length", "count", "weight"];
	/// <summary>
	/// The times an article can be priced over — auto, none, and then the units of a duration.
	/// "none" says the project prices the article over no time at all.
	/// </summary>
	public static readonly string[] Times = ["auto", "none", "months", "workingDays", "days", "hours"];

	/// <summary>A field off the command, checked once where it's read: a code to price, a measure the wall can be, a factor to multiply by.</summary>
	public static List<ArticleRef> Parse(JsonNode? n)
	{
		// No field means no articles. Anything other than a list is refused rather than read as
		// one article.
		if (n is null) return [];
		if (n is not JsonArray a) throw new CommandException("Articles are a list.");
		var list = new List<ArticleRef>();
		foreach (var x in a)
		{
			var r = Read(x) ?? throw new CommandException("Each article needs a code.");
			// Read never leaves Basis empty, because blank becomes "auto", so the first character
			// is always there. A basis starting with a capital letter is taken as a quantity's
			// name.
			if (!Bases.Contains(r.Basis) && !char.IsUpper(r.Basis[0]))
				throw new CommandException($"„{r.Basis}” is not a measure: auto, volume, area, length, count, weight, or a quantity's name.");
			// Zero is refused along with negatives: a zero factor would price the article at
			// nothing.
			if (r.Factor <= 0) throw new CommandException("An article's factor is positive.");
			// Both ends are allowed: 0 adds no waste, and 100 doubles the quantity.
			if (r.Waste < 0 || r.Waste > 100) throw new CommandException("The waste is a percentage between 0 and 100.");
			if (!Times.Contains(r.Time)) throw new CommandException($"„{r.Time}” is not a time: auto, none, months, workingDays, days or hours.");
			list.Add(r);
		}
		return list;
	}

	/// <summary>An element type's articles — or an untyped element's own: either may say none.</summary>
	public static List<ArticleRef> Of(Entity? type) =>
		type is null ? [] :
		type.Attrs["articles"] is JsonArray { } a ? [.. a.Select(Read).OfType<ArticleRef>()] :
		// One article framed by nothing — a single spec.article, which knows no section.
		type.Attrs["spec"] is JsonObject { } s && ((string?)s["article"])?.Trim() is { Length: > 0 } code ? [new(code)] :
		[];
}
