using System.Globalization;

namespace Zensaren.Platform.Cde.References;

/// <summary>The dates of reference documents: stored as ISO 8601 days (2026-11-25), accepted as
/// those or as written in Romania (25.11.2026).</summary>
public static class ReferenceDates
{
    static readonly string[] Formats = ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy"];

    /// <summary>The day a text names, or null when it names none.</summary>
    public static DateOnly? Day(string? text) =>
        DateOnly.TryParseExact(text?.Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>The day's ISO 8601 form.</summary>
    public static string Iso8601(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A text's day in its stored form, or null when it names none.</summary>
    public static string? Parse(string? text) => Day(text) is { } d ? Iso8601(d) : null;
}
