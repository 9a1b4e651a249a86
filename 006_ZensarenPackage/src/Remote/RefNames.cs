using System.Text.RegularExpressions;

namespace Zensaren.Package.Remote;

/// <summary>
/// What a ref name in a repository is allowed to be, and how an author's name becomes part of one.
///
/// Names are ASCII only. In a slug, accented Latin letters fold to their plain letter, everything
/// else that is not a lowercase letter or a digit becomes a hyphen.
/// </summary>
public static class RefNames
{
    /// <summary>The line a repository points at.</summary>
    public const string Main = "refs/heads/main";

    private const string Accented = "àáâãäåāăąçćčďđèéêëēėęěìíîïīįłñńňòóôõöøōőŕřśšşșťţțùúûüūůűųýÿźżž";
    private const string Plain = "aaaaaaaaacccddeeeeeeeeiiiiiilnnnoooooooorrsssstttuuuuuuuuyyzzz";

    /// <summary>True for a name a repository can hold: <c>main</c>, a returned line
    /// <c>refs/heads/wip/&lt;author&gt;/yyyy-MM-dd-HHmm</c>, a version <c>refs/tags/v/n</c> or a change
    /// <c>refs/tags/issue/n-P123</c>. Every character is ASCII.</summary>
    public static bool Valid(string? name)
    {
        // Length and ASCII are checked first, so the regexes below only ever see short ASCII
        // input.
        if (name is null || name.Length > 255 || name.Any(c => c > 127)) return false;
        if (name == Main || Version.IsMatch(name) || Issue.IsMatch(name)) return true;
        if (!name.StartsWith("refs/heads/wip/", StringComparison.Ordinal)) return false;
        var segments = name["refs/heads/wip/".Length..].Split('/');
        // Exactly two segments are required: the author slug and the time stamp, as Wip writes
        // them. Each segment also refuses "..".
        return segments.Length == 2 && segments.All(s => Seg.IsMatch(s) && !s.Contains("..", StringComparison.Ordinal));
    }

    public static bool IsBranch(string name) => name.StartsWith("refs/heads/", StringComparison.Ordinal);
    public static bool IsTag(string name) => name.StartsWith("refs/tags/", StringComparison.Ordinal);

    /// <summary>The slug of an author's name: lowercased, ASCII, its accents folded, runs of
    /// anything else as one hyphen, cut to 64 — and never empty, because a branch of
    /// <c>refs/heads/wip/-/…</c> would break the shape on the next split.</summary>
    public static string Slug(string name)
    {
        var b = new System.Text.StringBuilder();
        foreach (var raw in name)
        {
            var c = char.ToLowerInvariant(raw);
            // Lowercasing runs before the table lookup, so uppercase accented letters fold too;
            // for example "É" becomes "é" and then "e".
            var i = Accented.IndexOf(c);
            if (i >= 0) c = Plain[i];
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
                b.Append(c);
            else if (b.Length > 0 && b[^1] != '-') b.Append('-');
        }
        var slug = b.ToString().Trim('-');
        // The fallback keeps the wip segment non-empty, so it still matches Seg, which must start
        // with a letter or digit.
        if (slug.Length == 0) slug = "user";
        // Trimming after the cut keeps a hyphen at position 64 from ending the slug.
        return slug.Length <= 64 ? slug : slug[..64].TrimEnd('-');
    }

    /// <summary>The line a first push writes: <c>refs/heads/wip/&lt;slug&gt;/yyyy-MM-dd-HHmm</c>,
    /// gaining <c>-2</c>, <c>-3</c>… when <paramref name="taken"/> says the name is held.</summary>
    public static string Wip(string author, DateTime now, Func<string, bool> taken)
    {
        var name = $"refs/heads/wip/{Slug(author)}/{now.ToUniversalTime():yyyy-MM-dd-HHmm}";
        // The loop has no upper bound and ends only when taken returns false for some suffix.
        if (taken(name)) for (var n = 2; ; n++) if (!taken($"{name}-{n}")) return $"{name}-{n}";
        return name;
    }

    private static readonly Regex Seg = new(@"^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex Version = new(@"^refs/tags/v/[1-9][0-9]{0,8}$", RegexOptions.CultureInvariant);
    private static readonly Regex Issue = new(@"^refs/tags/issue/[1-9][0-9]{0,8}-[PC][0-9]{2,3}$",
        RegexOptions.CultureInvariant);
}
