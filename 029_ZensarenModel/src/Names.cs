using System.Text.RegularExpressions;

namespace Zensaren.Model;

/// <summary>
/// Display names that do not collide: a taken name gets the first free
/// numbered variant.
/// </summary>
public static partial class Names
{
    /// <summary>The numbered variant of a name: &quot;name (n)&quot; when the
    /// name ends in a digit, &quot;name n&quot; otherwise.</summary>
    public static string Numbered(string name, int n)
    {
        // A name ending in a digit gets parentheses, so "Level 1" becomes "Level 1 (2)" rather
        // than the ambiguous "Level 1 2".
        if (name.Length > 0 && char.IsAsciiDigit(name[^1])) return name + " (" + n + ")";
        return name + " " + n;
    }

    [GeneratedRegex(@"^(.*\S) \((\d{1,6})\)$")]
    private static partial Regex Numbered();

    /// <summary>
    /// <paramref name="name"/> if free, otherwise the first free "name 2", "name 3"...
    /// A name already in the numbered form "base (n)" whose base is taken
    /// resumes counting after n from the base, rather than numbering the
    /// numbered name again.
    /// </summary>
    public static string Free(Func<string, bool> taken, string name)
    {
        if (!taken(name)) return name;
        var start = name;
        var n = 2;
        var m = Numbered().Match(name);
        // The numbered form is resumed only when its base is taken. For example, "Wall (3)" with
        // "Wall" taken tries "Wall 4" onward. A free base leaves the name to become "Wall (3) 2".
        if (m is { Success: true } && taken(m.Groups[1].Value))
        {
            start = m.Groups[1].Value;
            // The pattern allows at most six digits, so this parse cannot overflow int.
            n = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) + 1;
        }
        // This loop ends only when taken rejects some candidate, so a predicate that is true for
        // every name never returns.
        while (true)
        {
            var candidate = Numbered(start, n);
            if (!taken(candidate)) return candidate;
            n++;
        }
    }

    /// <summary>
    /// The names in use, as a set.  Copies a sequence (case-insensitively) only
    /// when it is not already a HashSet — a caller's HashSet is used as is, so a
    /// probe per new display name is a hash lookup rather than a scan.
    /// </summary>
    public static string Free(IEnumerable<string> taken, string name)
    {
        // A caller's HashSet keeps its own comparer, which may be case-sensitive. Only copied
        // sequences compare case-insensitively.
        var set = taken as HashSet<string> ?? taken.OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Free(set.Contains, name);
    }
}
