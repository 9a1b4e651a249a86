namespace Zensaren.Architecture.Roofs;

/// <summary>
/// One slab of a roof's layup — from membrane to, say, ridge tiles. Just
/// the data the solid/mesh builders skin with a real material.
/// </summary>
public sealed record RoofLayer(string Material, double Thickness,
  string? Role = null, string? Name = null) {
  /// <summary>
  /// Falls back from name to material to role, skipping null and empty values, then to "Layer".
  /// </summary>
  public string DisplayName =>
    !string.IsNullOrEmpty(Name) ? Name
    : !string.IsNullOrEmpty(Material) ? Material
    : !string.IsNullOrEmpty(Role) ? Role
    : "Layer";
}
