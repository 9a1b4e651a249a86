namespace Zensaren.Platform;

/// <summary>
/// A manifest describing a product: the modules it includes, plus the file
/// extensions, levels and disciplines it declares.
/// </summary>
/// <param name="Id">Stable, unique product id.</param>
/// <param name="Name">User-facing product name.</param>
/// <param name="Modules">Module ids bundled into this product.</param>
/// <param name="Extensions">
/// File extensions this product recognizes (e.g. ".ifc"); null when none
/// are declared.
/// </param>
/// <param name="Storeys">
/// The levels the product can report; null when none are declared.
/// </param>
/// <param name="Disciplines">
/// Configured disciplines for this product (e.g. ["HVAC", "Structural",
/// "Piping"]); null when none are declared.
/// </param>
public sealed record ProductManifest(
    string Id,
    string Name,
    string[] Modules,
    string[]? Extensions = null,
    ProductStorey[]? Storeys = null,
    string[]? Disciplines = null);

/// <summary>
/// One storey (level) a product can report: its name, elevation and height.
/// </summary>
public sealed record ProductStorey(string Name, double Elevation, double Height);

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    System.Text.Json.JsonSerializerDefaults.Web,
    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ProductManifest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ModuleLoader.ModuleManifest))]
public partial class PlatformJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
