using System.Text;

namespace Zensaren.Platform;

/// <summary>Names fit for a file on every filesystem: what a title may hold but a file name may not is
/// replaced, and a name left empty takes a fallback.</summary>
public static class FileNames
{
    /// <summary>Control characters and the nine characters Windows refuses in a file name.</summary>
    public static bool IsRefused(char c) => c < 32 || c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*';

    /// <summary>The name with each refused character replaced, trimmed of spaces and trailing dots (so
    /// "." and ".." are no names); the fallback when nothing is left.</summary>
    public static string Stem(string? name, string fallback, string replacement)
    {
        var b = new StringBuilder();
        foreach (var c in name ?? "")
            if (IsRefused(c)) b.Append(replacement); else b.Append(c);
        var s = b.ToString().Trim().TrimEnd('.', ' ');
        return s.Length > 0 ? s : fallback;
    }

    /// <summary>A file name: the name's stem (<see cref="Stem"/>) and the extension.</summary>
    public static string Of(string? name, string extension, string fallback, string replacement) =>
        Stem(name, fallback, replacement) + "." + extension.TrimStart('.');
}
