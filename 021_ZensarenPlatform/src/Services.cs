using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A price as the building received it. Indicative marks a figure the building did not settle, so an honest blank can be
/// told apart from a survey a contractor still owes.
/// </summary>
public sealed record ArticlePrice(
    string Code, string Name, string Unit, double Price, string Currency, string List, bool Indicative,
    string? Source = null, string? Url = null, string? Checked = null);

/// <summary>
/// A single derived measurement. <see cref="Name"/> is the IFC quantity name
/// (<c>Qto_WallBaseQuantities.NetVolume</c>); <see cref="Unit"/> follows from <see cref="Kind"/>.
/// </summary>
public sealed record Quantity(string Name, double Value, string Kind, string? Label = null)
{
    /// <summary>
    /// Matching is exact and case-sensitive; any kind outside the five listed, including lowercase
    /// "length", gives an empty unit rather than an error, so a value with a misspelt kind reads
    /// unitless.
    /// </summary>
    public string Unit => Kind switch
        { "LENGTH" => "m", "AREA" => "m²", "VOLUME" => "m³", "COUNT" => "pcs", "WEIGHT" => "kg", _ => "" };
}

/// <summary>
/// Part, PartName and Material are null for a set that covers the whole element rather than one
/// layer or part of it.
/// </summary>
public sealed record QuantitySet(string Name, IReadOnlyList<Quantity> Quantities,
    string? Part = null, string? PartName = null, string? Material = null);
