namespace Zensaren.Platform;

/// <summary>
/// One part of a layer the operator split: its material and the height it occupies
/// (see <see cref="LayerSpec.Parts"/>).
/// </summary>
/// <param name="Height">The part's height.</param>
public sealed record LayerPartSpec(string Material, double Height, string? Name = null, string? Color = null);
