namespace Zensaren.Platform;

/// <summary>
/// The names article quantities are stored under: the article's code, and
/// after <see cref="Variant"/> the variant, when there is one.
/// </summary>
public static class ArticleQuantities
{
    public const string Part = "articles";
    public const char Variant = '#';

    /// <summary>The quantity name of an article's code and variant.</summary>
    public static string Name(string code, string variant) =>
        string.IsNullOrEmpty(variant) ? code : $"{code}{Variant}{variant}";

    /// <summary>A quantity name split back into code and variant (null when
    /// it has none).</summary>
    public static (string Code, string Variant) Split(string name)
    {
        // The split is at the first '#', so any later '#' stays in the variant.
        int at = name.IndexOf(Variant);
        if (at >= 0)
            return (name[..at], name[(at + 1)..]);
        return (name, null);
    }
}
