/*
 * A field result made of an optional number and optional text; it Exists if either is present, and
 * Shown prefers the text over the formatted number.
 */
using Zensaren.Model;

namespace Zensaren.Platform;

public readonly record struct FieldValue(double? Number, string? Text)
{
    public static readonly FieldValue Missing = new(null, null);

    public bool Exists => Number != null || !string.IsNullOrEmpty(Text);
    public string Shown
        => string.IsNullOrEmpty(Text)
            ? (Number is { } n ? Expr.Format(n, null) : "")
            : Text;

    /// <summary>
    /// Empty text is Missing; otherwise the number is set only if the text parses strictly.
    /// </summary>
    public static FieldValue OfText(string s)
        => string.IsNullOrEmpty(s) ? Missing : new FieldValue(StrictNumber(s), s);

    public static double? StrictNumber(string s)
        => Numbers.Parse(s, NumberMode.Strict);
}
