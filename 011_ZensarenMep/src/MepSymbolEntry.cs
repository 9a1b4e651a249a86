using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>A symbol catalog entry. `Coded` is a coded shape id, drawn at paper or model
/// size per `Paper`. `SymbolId` references a stored symbol. `Def` carries an inline symbol
/// definition.</summary>
public sealed record MepSymbolEntry(string? Coded = null, bool Paper = true, string? SymbolId = null,
	SymbolDef? Def = null)
{
	/// <summary>Writes the entry as JSON; <see cref="From"/> reads it back.</summary>
	public JsonObject ToJson()
	{
		var o = new JsonObject();
		if (Coded is not null) { o["coded"] = Coded; o["size"] = Paper ? "paper" : "model"; }
		if (SymbolId is not null) o["symbol"] = SymbolId;
		if (Def is not null) o["def"] = Def.ToJson();
		return o;
	}

	public static MepSymbolEntry? From(JsonNode n)
	{
		if (n is not JsonObject o) return null;
		var sym = (string?)o["symbol"];
		// A stored symbol reference wins over an inline definition, which wins over a coded shape;
		// only the first one present is kept.
		if (sym is { Length: > 0 }) return new MepSymbolEntry(null, true, sym);
		var def = o["def"] is JsonObject dj ? SymbolDef.From(dj) : null;
		// An inline definition with no items counts as absent, so reading falls through to the
		// coded shape.
		if (def is not null && def.Items is { Count: > 0 }) return new MepSymbolEntry(null, true, null, def);
		// The size defaults to paper size; only an explicit "model" picks model size. An entry
		// with none of the three reads as null.
		return (string?)o["coded"] is { Length: > 0 } c ? new MepSymbolEntry(c, (string?)o["size"] != "model") : null;
	}
}
