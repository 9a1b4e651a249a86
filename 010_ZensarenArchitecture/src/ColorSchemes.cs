using System.Linq;

namespace Zensaren.Architecture;

/// <summary>
/// One entry of a colour scheme: the value it matches, its colour and an optional hatch.
/// </summary>
public sealed record SchemeEntry(
    string Value,
    string Color,
    string? Hatch = null,
    double HatchScale = 1,
    string? HatchColor = null,
    double? Opacity = null)
{
    // Composes Opacity onto Color so the renderer reads ready-to-use fills.
    public string Fill => ColorSchemes.WithOpacity(Color, Opacity);
}

/// <summary>
/// A named scheme colouring by the field in By.
/// </summary>
public sealed record ColorScheme(
    string Id,
    string Name,
    string By,
    System.Collections.Generic.IReadOnlyList<SchemeEntry> Entries)
{
    /// <summary>
    /// Returns the first entry whose Value matches ignoring case, so with duplicate values
    /// differing only in case the earlier one wins; null when nothing matches.
    /// </summary>
    public SchemeEntry? Entry(string value) =>
        Entries.FirstOrDefault(e => string.Equals(e.Value, value, System.StringComparison.OrdinalIgnoreCase));
}
