/*
 * Reads and replaces the model's colour palette, which is kept as a JSON array in the project's
 * attributes. Of reads leniently: it drops entries that are not #rrggbb strings, then lower-cases
 * and deduplicates the rest. The registered command is strict: one bad entry rejects the whole
 * request. Its cleaned list is written back through the command context as a replacement project.
 */
using System.Text.RegularExpressions;

namespace Zensaren.Platform;

/// <summary>The model's colour palette: the swatches the user reuses, kept with the
/// model (project attribute <c>colourPalette</c>, a JSON list of <c>#rrggbb</c>).</summary>
public static partial class ColourPalette
{
    public const string Key = "colourPalette";
    public const int Max = 256;

    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex Hex();

    /// <summary>The model's palette, in order, lower-case, without repeats.</summary>
    public static List<string> Of(Zensaren.Model.IModelView m)
    {
        var list = new List<string>();
        // Without a project, or with a non-array attribute, the palette comes back empty.
        if (Spatial.Project(m)?.Attrs[Key] is System.Text.Json.Nodes.JsonArray a)
            foreach (var n in a)
                if (n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? c)
                    && Hex().IsMatch(c) && !list.Contains(c.ToLowerInvariant()))
                    list.Add(c.ToLowerInvariant());
        return list;
    }

    public static void Register(IModuleRegistry r)
    {
        // Replaces the whole list — the clients send what it is after their edit.
        r.Command("project.setColourPalette", "Colour palette", (ctx, a) =>
        {
            if (a["colours"] is not System.Text.Json.Nodes.JsonArray arr)
                throw new CommandException("Which colours?");
            var list = new List<string>();
            foreach (var n in arr)
            {
                string? c = (n as System.Text.Json.Nodes.JsonValue)?.TryGetValue(out string? v) == true ? v : null;
                if (c is null || !Hex().IsMatch(c))
                    throw new CommandException($"„{c}” is not a colour (#rrggbb).");
                // Lower-casing before the duplicate check makes "#AABBCC" and "#aabbcc" count as
                // one swatch.
                c = c.ToLowerInvariant();
                if (!list.Contains(c)) list.Add(c);
            }
            // The limit counts colours after duplicates are dropped, so 300 entries repeating 10
            // colours pass.
            if (list.Count > Max) throw new CommandException($"A palette holds at most {Max} colours.");
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            // An empty list removes the attribute instead of storing an empty array, matching what
            // Of returns when the attribute is absent.
            if (list.Count > 0)
                attrs[Key] = new System.Text.Json.Nodes.JsonArray(list.Select(c =>
                    (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(c)).ToArray());
            else attrs.Remove(Key);
            ctx.Replace(project.With(null, attrs, null));
            return null;
        });
    }
}
