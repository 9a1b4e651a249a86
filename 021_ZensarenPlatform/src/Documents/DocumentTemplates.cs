using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Documents;

/// <summary>A repeatable part of the project a template may go over: the name it is known by, its label,
/// and the prefix its items' fields are written with.</summary>
public sealed record DocCollection(string Key, string Label, string ItemPrefix);

public interface IDocumentFields
{
    /// <summary>The single fields of the project — scalars only; lists go through <see cref="Items" />.</summary>
    IEnumerable<DocField> Fields(IQueryContext q, DocFormat f);

    /// <summary>The repeatable parts of the document. A template says which one it repeats over, and names the
    /// fields of one item of it by the prefix.</summary>
    IEnumerable<DocCollection> Collections => [];

    IEnumerable<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f)
        => [];
}

/// <summary>A table a template may show, and the label it is offered under.</summary>
public sealed record DocTableChoice(string Source, string Label);

/// <summary>A fillable part of a document: something the project does not set, which is the person's to say — who
/// signs, for whom. The template says it exists and what it calls it. <c>Multiline</c> asks for a line or a
/// paragraph. <c>Default</c> is what the box starts with. <c>Group</c> is the heading the box sits under.</summary>
public sealed record DocInput(string Key, string Label, bool Multiline = true, string? Default = null,
    string? Group = null)
{
    public JsonObject ToJson() => new()
    {
        ["key"] = Key, ["label"] = Label, ["multiline"] = Multiline, ["default"] = Default, ["group"] = Group,
    };

    public static DocInput? From(JsonNode? n)
    {
        // An input with no key, or an empty one, is dropped by the caller's OfType rather than
        // failing the template.
        if (n is not JsonObject o || ((string?)o["key"] is not { Length: > 0 } key)) return null;
        return new DocInput(key, (string?)o["label"] ?? key,
            o["multiline"] is JsonValue v && v.TryGetValue<bool>(out var ml) ? ml : true,
            (string?)o["default"], (string?)o["group"]);
    }
}

/// <summary>A document definition: where it sits, in what language, and what it is made of.
/// <see cref="Page" /> and <see cref="Blocks" /> are the JSON exactly as the template has them.</summary>
public sealed record DocTemplate(string Id, string Title, string Description, string Lang,
    JsonObject Page, IReadOnlyList<DocInput> Inputs, JsonArray Blocks, string IsoType = "RP",
    bool Indicative = false)
{
    public JsonObject Summary()
    {
        var summary = new JsonObject
        {
            ["id"] = Id, ["title"] = Title, ["description"] = Description, ["lang"] = Lang,
            ["isoType"] = IsoType,
            ["inputs"] = new JsonArray(Inputs.Select(i => (JsonNode)i.ToJson()).ToArray()),
        };
        // shown only on a template that is indicative
        if (Indicative) summary["indicative"] = true;
        return summary;
    }
}

/// <summary>The built-in templates: the JSON documents embedded in the assembly, read once per process.</summary>
public static class DocumentTemplates
{
    private const string Prefix = "Zensaren.Platform.Documents.Templates.";

    /// <summary>
    /// Lazy makes the embedded resources be read once per process, and its default thread-safe mode
    /// lets concurrent first callers share one list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<DocTemplate>> _builtIn = new(() =>
    {
        var assembly = typeof(DocumentTemplates).Assembly;
        var list = new List<DocTemplate>();
        // Ordinal ordering of resource names fixes the order of BuiltIn, so Find returns the first
        // by that order when two templates share an id.
        foreach (var name in assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)
                        && n.EndsWith(".json", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            // A template that fails to parse or check is logged and left out, so one bad resource
            // never stops the others from loading; any other exception escapes the Lazy and is
            // cached with it.
            try { list.Add(Parse(reader.ReadToEnd())); }
            catch (Exception e) when (e is CommandException or JsonException)
            {
                Console.Error.WriteLine($"[documents] template {name}: {e.Message}");
            }
        }
        return list;
    });

    public static IReadOnlyList<DocTemplate> BuiltIn => _builtIn.Value;

    /// <summary>The built-in template with the given id, or null.</summary>
    public static DocTemplate? Find(string id) => BuiltIn.FirstOrDefault(t => t.Id == id);

    /// <summary>A template from its JSON. Comments and trailing commas are allowed; a template whose
    /// blocks do not check is rejected as a whole.</summary>
    public static DocTemplate Parse(string json)
        => From(JsonNode.Parse(json, null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!);

    public static DocTemplate From(JsonNode node)
    {
        var obj = node as JsonObject
                  ?? throw new CommandException("A template is a JSON object.");
        // The id is trimmed, so an id of only spaces counts as missing.
        var id = ((string?)obj["id"])?.Trim() is { Length: > 0 } i ? i
                 : throw new CommandException("A template needs an id.");
        var blocks = obj["blocks"] as JsonArray
                     ?? throw new CommandException($"The template „{id}” has no blocks.");
        // Blocks are checked before anything else is read, so a template with bad blocks throws
        // even when its other fields are fine.
        DocumentBlocks.Check(blocks);
        var inputs = obj["inputs"] as JsonArray is { } ia
            ? ia.Select(DocInput.From).OfType<DocInput>().ToList()
            : [];
        return new DocTemplate(
            id,
            (string?)obj["title"] ?? id,
            (string?)obj["description"] ?? "",
            (string?)obj["lang"] is { Length: > 0 } lang ? lang : "ro",
            obj["page"] as JsonObject is { } pg ? (JsonObject)pg.DeepClone() : new JsonObject(),
            inputs,
            (JsonArray)blocks.DeepClone(),
            (string?)obj["isoType"] is { Length: 2 } ty ? ty.ToUpperInvariant() : "RP",
            obj["indicative"] is JsonValue iv && iv.TryGetValue<bool>(out var ind1s) && ind1s);
    }

    /// <summary>What a command's <c>template</c> names — a built-in id, or a template written out as an
    /// object.</summary>
    public static DocTemplate Resolve(JsonNode? given)
        => given is JsonObject o ? From(o)
           : given is JsonValue v && v.TryGetValue<string>(out var id)
               ? Find(id) ?? throw new CommandException($"There is no template „{id}”.")
           : throw new CommandException("Which template?");
}

/// <summary>What a template's blocks are — and a document's, which is the template's copied once.</summary>
public static class DocumentBlocks
{
    public static readonly string[] Kinds =
    [
        "heading", "paragraph", "list", "fields", "table", "image",
        "repeat", "if", "input", "toc", "pageBreak",
    ];

    /// <summary>A check on the shape of a block: its kind is a known one, a block of a kind that needs a
    /// property has it, and its nested blocks are lists of blocks, checked in turn.</summary>
    public static void Check(JsonArray blocks, int depth = 0)
    {
        // Depth counts nesting below the top list, so lists may nest up to seventeen levels; the
        // eighteenth throws before any of its blocks is looked at.
        if (depth > 16) throw new CommandException("The blocks nest too deep.");
        foreach (var node in blocks)
        {
            if (node is not JsonObject b)
                throw new CommandException("A block is a JSON object.");
            var kind = (string?)b["kind"] ?? "";
            if (!Kinds.Contains(kind))
                throw new CommandException($"„{kind}” is not a kind of block ({string.Join(", ", Kinds)}).");
            switch (kind)
            {
                // A string "over" of length zero fails here the same as a missing one; a
                // non-string value throws from the cast rather than reaching this message.
                case "repeat" when ((string?)b["over"] ?? "") is not { Length: > 0 }:
                    throw new CommandException("A repeat block says what it repeats over.");
                case "if" when ((string?)b["field"] ?? "") is not { Length: > 0 }:
                    throw new CommandException("An if block says which field it tests.");
                case "input" when ((string?)b["key"] ?? "") is not { Length: > 0 }:
                    throw new CommandException("An input block says which input it shows.");
                case "table" when ((string?)b["source"] ?? "") is not { Length: > 0 }:
                    throw new CommandException("A table block says which table it shows.");
                case "image" when ((string?)b["view"] ?? "") is not { Length: > 0 }:
                    throw new CommandException("An image block says which view it shows.");
            }
            // Only "blocks" and "else" are walked; an absent one is fine, but any other value,
            // including JSON null written out explicitly, counts as absent only because the
            // indexer yields null for it.
            foreach (var name in new[] { "blocks", "else" })
            {
                var inner = b[name];
                if (inner is null) continue;
                if (inner is not JsonArray a)
                    throw new CommandException($"A block's {name} is a list of blocks.");
                Check(a, depth + 1);
            }
        }
    }
}
