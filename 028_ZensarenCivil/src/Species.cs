using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>A plant species as the library holds it: name, type, height, crown, symbol color, and
/// optionally its share, Latin name and symbol family.
/// <para><see cref="DrawnAs"/> is <c>Family</c> when it is one of <see cref="PlantSymbols.Families"/>,
/// otherwise the type's default family.</para>
/// </summary>
public sealed record Species(string Name, string Type, double Height, double Crown, string Color,
    double Share = 1, string? Latin = null, string? Ro = null, string? Family = null)
{
    /// <summary>
    /// A null, empty or unlisted family falls back to the default for the species type, so DrawnAs
    /// is never empty of a family choice.
    /// </summary>
    [JsonIgnore] public string DrawnAs =>
        Family is { Length: > 0 } f && PlantSymbols.Families.Contains(f) ? f : PlantSymbols.DefaultFamily(Type);
}
