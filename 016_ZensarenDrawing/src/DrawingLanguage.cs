namespace Zensaren.Drawing;

/// <summary>The languages the title block and the generated pages carry. One list of what the project's
/// <c>language</c> may be: the brief reader, and everything that writes a sheet in that language, reads it from here.</summary>
public static class DrawingLanguage
{
    public static readonly string[] Languages = ["en", "ro", "es", "de", "fr", "da", "it", "pl", "pt", "lo", "zh"];

    /// <summary>
    /// The match is exact and case-sensitive, so "EN" or "en-GB" reads as unknown and gives null.
    /// </summary>
    public static string? Known(string? lang) => lang is not null && Languages.Contains(lang) ? lang : null;
}
