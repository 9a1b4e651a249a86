using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The value behind a field: a <see cref="Number"/>, the <see cref="Text"/> as typed, or both.
/// </summary>
public readonly record struct XValue(double? Number, string? Text)
{
    public static XValue Of(double n) => new(n, null); public static XValue Of(string s) => new(null, s);
    public static XValue Of(bool b) => new(b ? 1 : 0, b ? "yes" : "no");                      // a bool field's word on a check: truthy either way

    /// <summary>A field's words as typed, with the number they say when they open on a digit, or on a sign or a
    /// point followed by a digit.</summary>
    public static XValue Read(string s)
    {
        var t = s.TrimStart();
        // Only the first one or two characters are tested, so "abc" keeps a null Number while its
        // text is kept.
        return new(t.Length > 0 && (char.IsDigit(t[0]) || (t[0] is '+' or '-' or '.' or '±' or '−') && t.Length > 1 && char.IsDigit(t[1])) ? LiveText.Number(t) : default, s);   // "-30" is one value
    }

    /// <summary>Whether the value is held as words.</summary>
    public bool IsText => Text != null;

    /// <summary>Whether the held words parse as a number.</summary>
    public bool IsNumericText => Numbers.Parse(Text, default(NumberMode)).HasValue;

    /// <summary>The words a field says back: the held words where they exist, else the number formatted, else empty.</summary>
    public string AsText => Text ?? (Number is { } n ? Expr.Format(n, null) : "");

    /// <summary>
    /// A held number decides alone. Text counts only without one, and empty text, "no" or "false"
    /// in any case and with surrounding spaces is false.
    /// </summary>
    public bool Truth => Number is { } n ? n != 0 : Text is { } t && t != "" && !t.Trim().Equals("no", StringComparison.OrdinalIgnoreCase) && !t.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
}
