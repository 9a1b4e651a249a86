using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    /// <summary>
    /// The choice for one row: what the choices name for it, else the choice for all, else the
    /// fallback, else the row's default. A word the row does not allow is refused.
    /// </summary>
    public static string Decide(Row row, JsonObject? choices, string? all, string? fallback = null)
    {
        if (row.Match == Match.New) return Add;
        if (row.Match is Match.Same) return Same;

        var allowed = row.Choices;
        // A choice named for this row wins and must fit; an empty or non-string value falls
        // through to the choice for all.
        if (choices?[row.Key] is JsonValue v && v.TryGetValue<string>(out var c) && c.Length > 0)
        {
            var one = Word(c, allowed);
            if (!allowed.Contains(one))
                throw new CommandException($"„{c}” is not a choice for „{row.Name}” ({string.Join(", ", allowed)}).");
            return one;
        }

        // The choice for all and the fallback are skipped quietly when the row does not allow
        // them, unlike a named choice.
        if (all is { Length: > 0 } && Word(all, allowed) is var w && allowed.Contains(w)) return w;
        if (fallback is var f and not null && allowed.Contains(f)) return f;
        // Only conflicts reach here, and Choice is never null for them.
        return row.Choice!;
    }

    /// <summary>A name the project is not using already: what the incoming one becomes under {@code both}.</summary>
    public static string FreeName(Model.IModelView m, string cls, string name) =>
        FreeName(n => m.OfClass(cls).Any(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase)), name);

    public static string FreeName(Func<string, bool> taken, string name)
    {
        // Numbering starts at 2, so the first copy of "Wall" is "Wall (2)"; the loop only ends at
        // a name not taken.
        for (var n = 2; ; n++)
        {
            if (!taken($"{name} ({n})")) return $"{name} ({n})";
        }
    }
}
