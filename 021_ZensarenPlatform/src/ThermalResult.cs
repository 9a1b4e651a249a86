using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Résultat de la résistance/transmission thermique d'un complexe (ce qui n'est PAS le dimensionnement structurel)</summary>
public sealed record ThermalResult(
    string Id,           // complexe id
    string Kind,         // "wall" | "roof"
    string Case,         // "a" plaque plafond | "b" sandwich
    string CaseOwn,
    string From,         // origine du complexe déclarée
    double Rsi,
    double Rse,
    IReadOnlyList<ThermalLayer> Layers,
    double RLayers,
    double RTotal,
    double? U,           // 1/RTotal si tous les λ sont connus, sinon null
    IReadOnlyList<string> Missing,
    double? Typed,       // U déclarée par le catalogue
    bool Indicative,     // la source de U n'est pas une DEB
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Complete only counts Missing entries, so an empty Missing list reports true whatever U
    /// holds; U and Complete are set independently.
    /// </summary>
    public bool Complete => Missing.Count == 0;

    /// <summary>U utilisée par la vérification : déclarée d'abord, sinon calculée</summary>
    public double? Effective => Typed ?? U;

    /// <summary>
    /// Derived values (rLayers, rTotal, u, effective and each layer's r) are rounded to 4 decimals,
    /// while rsi, rse, typed, thickness and lambda are written as given. A declared U of 0.23456
    /// therefore exports as typed 0.23456 but effective 0.2346. Null U or Effective becomes JSON
    /// null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["kind"] = Kind,
        ["case"] = Case,
        ["caseOwn"] = CaseOwn,
        ["from"] = From,
        ["rsi"] = Rsi,
        ["rse"] = Rse,
        ["layers"] = new JsonArray(Layers.Select(l => (JsonNode)new JsonObject
        {
            // A layer with no R keeps r as null instead of 0.
            ["index"] = l.Index,
            ["name"] = l.Name,
            ["material"] = l.Material,
            ["materialId"] = l.MaterialId,
            ["thickness"] = l.Thickness,
            ["lambda"] = l.Lambda,
            ["source"] = l.Source,
            ["as"] = l.As,
            ["r"] = l.R is { } r ? Math.Round(r, 4) : null,
        }).ToArray()),
        ["rLayers"] = Math.Round(RLayers, 4),
        ["rTotal"] = Math.Round(RTotal, 4),
        ["u"] = U is { } u ? Math.Round(u, 4) : null,
        ["complete"] = Complete,
        ["missing"] = new JsonArray(Missing.Select(x => (JsonNode)x).ToArray()),
        ["typed"] = Typed,
        ["effective"] = Effective is { } e ? Math.Round(e, 4) : null,
        ["indicative"] = Indicative,
        ["notes"] = new JsonArray(Notes.Select(x => (JsonNode)x).ToArray()),
    };
}
