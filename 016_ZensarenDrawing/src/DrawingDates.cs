using System.Globalization;
using System.Text.Json.Nodes;

namespace Zensaren.Drawing;

/// <summary>The dates the sheets carry, written the way the brief says they are written. Fixed formats only:
/// a date in a project is a fact about a day, and <c>03.04.2026</c> on a Romanian sheet and <c>2026-04-03</c>
/// in the record of what that sheet printed are the same fact; <c>04.03.2026</c> would be the same number
/// written by someone who meant April.</summary>
public static class DrawingDates
{
    /// <summary>
    /// This is also what a null style book or a null DateFormat prints. It sits in Formats so Of
    /// accepts it by name.
    /// </summary>
    public const string Default = "dd.MM.yyyy";

    /// <summary>Every format the brief may name, the default among them: naming one of these is allowed, naming
    /// any other is ignored, which keeps a brief that says nothing correct as it has always been.</summary>
    public static readonly string[] Formats = [Default, "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy"];

    /// <summary>The project's own choice, and the default when it made none. Shared by the title block and the
    /// other sheets, because writing one date two ways on one bundle is the mistake this guards against.</summary>
    public static string Format(StyleBook book, DateTime d) => d.ToString(book?.DateFormat ?? Default, CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture makes a "/" in the format print as a slash, not the current culture's date
    /// separator.
    /// </summary>
    public static string Format(StyleBook book, DateOnly d) => d.ToString(book?.DateFormat ?? Default, CultureInfo.InvariantCulture);

    /// <summary>A brief's <c>dateFormat</c> when it names one of the <see cref="Formats"/>; null otherwise, so
    /// a mistyped name degrades to the project's choice instead of printing whatever the runtime makes of it.</summary>
    public static string? Of(JsonNode? v) => v is JsonValue s && s.TryGetValue<string>(out var f) && Formats.Contains(f) ? f : null;
}
