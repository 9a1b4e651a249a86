using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// The same commands for every library format, and one place to say which format a file is.
/// </summary>
public static class LibraryImports
{
    /// <summary>The format a file is, or a polite refusal.</summary>
    public static ILibraryFormat Find(IServices s, string text, string? ext)
    {
        // The file's own content decides first; the extension is only consulted when the content
        // names no format, so a misnamed file is still read as what it is.
        var spec = LibraryFile.Detect(text) ?? LibraryFile.ByExtension(ext)
            ?? throw new CommandException("That is not a Zensaren library file (a .lapinsymbols, .lapintypes, .lapinstandards… or AutoCAD's .lin and .pat).");
        // A format is known but may have no importer in this edition, which is a different refusal
        // from an unknown file.
        return s.All<ILibraryFormat>().FirstOrDefault(f => f.Spec.Format == spec.Format)
            ?? throw new CommandException($"This edition of Zensaren does not take {spec.What} (.{spec.Extension}) into a project.");
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("library.formats", (q, _) =>
        {
            // Formats are listed whether or not this edition imports them; "imports" tells the
            // dialog which ones it can take.
            var have = q.Services.All<ILibraryFormat>().Select(f => f.Spec.Format).ToHashSet();
            return new JsonObject
            {
                ["envelope"] = 1,
                ["formats"] = new JsonArray(LibraryFile.Formats.Select(f => (JsonNode)new JsonObject
                {
                    ["format"] = f.Format, ["extension"] = f.Extension, ["what"] = f.What,
                    ["version"] = f.Version, ["owner"] = f.Owner, ["envelope"] = f.Json,
                    ["imports"] = have.Contains(f.Format),
                }).ToArray()),
            };
        });

        // What an import would do, kind by kind and element by element: plain data the dialog reads.
        r.Query("library.preview", (q, a) =>
        {
            var text = (string?)a["text"] ?? throw new CommandException("Which file?");
            var f = Find(q.Services, text, (string?)a["ext"]);
            var o = LibraryMerge.Preview(f.Preview(q, text));
            o["format"] = f.Spec.Format;
            o["extension"] = f.Spec.Extension;
            o["what"] = f.Spec.What;
            // What the file declares about itself, for the dialog to show under what it will do.
            o["header"] = f.Spec.Json ? JsonNode.Parse(text.TrimStart('\uFEFF')) is JsonObject j ? LibraryFile.HeaderOf(j, f.Spec).ToJson() : null : null;
            return o;
        });

        r.Command("library.import", "Import library", (ctx, a) =>
        {
            var text = (string?)a["text"] ?? throw new CommandException("Which file?");
            var f = Find(ctx.Services, text, (string?)a["ext"]);
            var all = (string?)a["all"] is { Length: > 0 } given ? given : null;
            // The choice for all is checked against the unified words only, so keep is read as
            // skip here and replace as update.
            if (all is not null && !LibraryMerge.Unified.Contains(LibraryMerge.Word(all, LibraryMerge.Unified)))
                throw new CommandException($"„{all}” is not a choice (both, update or skip).");

            // The choices object goes through as it came; each row's choice is checked against
            // that row when it is decided.
            var o = f.Import(ctx, text, a["choices"] as JsonObject, all);
            o["format"] = f.Spec.Format;
            return o;
        });
    }
}
