using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>Design documents: a model entity whose page, blocks and inputs live in its attributes,
/// with the commands and queries that create, edit, copy, delete and refresh them from a template,
/// and that list, describe, preview and export them.</summary>
public static class Documents
{
    /// <summary>The document class name. A constant because the collection descriptor and every
    /// document command target it.</summary>
    public const string Class = "ZensarenDocument";

    /// <summary>All documents.</summary>
    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    /// <summary>A document by id, or a command exception — the id is the client's word.</summary>
    public static Entity Require(IModelView m, string id)
    {
        // A null id is looked up as an empty string. The class check keeps ids of other entities
        // from resolving as documents.
        var d = m.Get(id ?? "");
        if (d is null || d.Class != Class)
        {
            throw new CommandException("There is no such document.");
        }
        return d;
    }

    /// <summary>The document's two-letter type, or <c>RP</c> when it has none.</summary>
    public static string IsoType(Entity doc)
    {
        var v = doc.Str("isoType");
        // Any value that is not exactly two characters long, including a missing one, falls back
        // to "RP".
        return v is { Length: 2 } ? v : "RP";
    }

    /// <summary>A name used once: the wanted one, then with the smallest free number after it.
    /// <paramref name="except"/> is the document being renamed, so it doesn't collide with
    /// itself.</summary>
    private static string Unique(IModelView m, string name, string? except = null)
    {
        // The comparison ignores letter case, so "Plan" and "plan" count as the same name.
        var used = All(m).Where(d => d.Id != except).Select(d => d.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Names.Free(used.Contains, name);
    }

    /// <summary>Copies a template onto a document's attributes: its id, title and type, deep
    /// copies of the page and the blocks, and its input definitions. The document's input values
    /// are left untouched.</summary>
    private static void FromTemplate(JsonObject attrs, DocTemplate t)
    {
        attrs["template"] = t.Id;
        attrs["templateTitle"] = t.Title;
        attrs["isoType"] = t.IsoType;
        // The page and blocks are deep copies, so later edits to the document never reach the
        // template's nodes, and the reverse holds too.
        attrs["page"] = t.Page.DeepClone();
        attrs["blocks"] = t.Blocks.DeepClone();
        attrs["inputDefs"] = new JsonArray(t.Inputs.Select(i => i.ToJson()).ToArray());
    }

    /// <summary>Creates a document from a template: a snapshot, edited on its own from then on.
    /// Named after the template when no name is given.</summary>
    public static Entity Create(ICommandContext ctx, DocTemplate t, string? name)
    {
        // The language and an empty inputs object are set here only. FromTemplate leaves both
        // untouched, so a refresh keeps them.
        var attrs = new JsonObject { ["lang"] = t.Lang, ["inputs"] = new JsonObject() };
        FromTemplate(attrs, t);
        var e = new Entity(ctx.NewId(), Class,
            Unique(ctx.Model, name?.Trim() is { Length: > 0 } n ? n : t.Title), attrs, null);
        ctx.Add(e);
        return e;
    }

    /// <summary>A document's summary row, shared by the list and the preview. No blocks and no
    /// page.</summary>
    public static JsonObject Summary(Entity d) => new()
    {
        ["id"] = d.Id,
        ["name"] = d.Name,
        ["template"] = d.Str("template"),
        ["templateTitle"] = d.Str("templateTitle"),
        ["lang"] = d.Str("lang"),
        ["revision"] = d.Str("revision"),
        ["status"] = d.Str("status"),
        ["isoType"] = IsoType(d),
    };

    /// <summary>Registers the class descriptor, the field services and the document commands and
    /// queries.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(
            Class,
            "Document",
            Array.Empty<FieldDescriptor>(),
            "#4a6fa5",
            "resource",
            false));
        r.Service<IDocumentFields>(new CoreDocumentFields());
        r.Service<IDocumentFields>(new ReferenceDocumentFields());
        ProjectInfo.Register(r);
        DocumentEditing.Register(r);
        DocumentTemplateStore.Register(r);

        r.Command("document.create", "New document", (ctx, a) =>
        {
            var d = Create(ctx, DocumentTemplateStore.Resolve(ctx.Model, a["template"]),
                (string?)a["name"]);
            return new JsonObject { ["id"] = d.Id };
        });

        r.Command("document.update", "Change document", (ctx, a) =>
        {
            var d = Require(ctx.Model, (string)a["id"]!);
            // The whole edit rides on one attribute snapshot: the page, the blocks, the language,
            // the input definitions and the input values.
            var attrs = d.CloneAttrs();
            if (a.ContainsKey("lang"))
            {
                var l = ((string?)a["lang"])?.Trim();
                // Sending "lang" as blank or null resets it to "ro" rather than removing it, so a
                // document always keeps a language once it has been edited.
                attrs["lang"] = l is { Length: > 0 } ? l : "ro";
            }
            if (a["page"] is JsonObject page)
            {
                attrs["page"] = page.DeepClone();
            }
            if (a["blocks"] is JsonArray blocks)
            {
                // The blocks are checked before anything is stored, so invalid blocks throw and
                // leave the document unchanged.
                DocumentBlocks.Check(blocks, 0);
                DocumentImages.CheckBoundaries(ctx.Model, blocks);
                attrs["blocks"] = blocks.DeepClone();
            }
            // Input definitions are replaced as a whole.
            if (a["inputDefs"] is JsonArray defs)
            {
                attrs["inputDefs"] = DocumentEditing.InputDefs(defs);
            }
            if (a["inputs"] is JsonObject vals)
            {
                // Works on a copy of the stored values, so keys absent from the request keep their
                // value. Only the keys sent are set or cleared. For example, stored {a:"1", b:"2"}
                // with request {b:null, c:"3"} gives {a:"1", c:"3"}.
                var rest = (attrs["inputs"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                foreach (var (k, node) in vals)
                {
                    // A number or a boolean is not a text value here, so sending one clears the
                    // input the same as sending null does.
                    if (node is JsonValue jv && jv.TryGetValue<string>(out var s))
                    {
                        rest[k] = s;
                    }
                    else
                    {
                        // Anything but a text value clears the input.
                        rest.Remove(k);
                    }
                }
                attrs["inputs"] = rest;
            }
            string? name = null;
            if (a.ContainsKey("name"))
            {
                var n = ((string?)a["name"])?.Trim();
                // The name may be left out of the request. Once it is sent, though, a blank or
                // null name is rejected instead of being ignored.
                if (n is not { Length: > 0 })
                {
                    throw new CommandException("A document needs a name.");
                }
                // The document's own id is excluded, so keeping its current name or changing only
                // the letter case does not add a number.
                name = Unique(ctx.Model, n, d.Id);
            }
            // A null name in With keeps the current name, so one Replace commits every part of the
            // edit together.
            ctx.Replace(d.With(name, attrs, null));
            return null;
        });

        r.Command("document.delete", "Delete document", (ctx, a) =>
        {
            ctx.Remove(Require(ctx.Model, (string)a["id"]!).Id);
            return null;
        });

        r.Command("document.duplicate", "Duplicate document", (ctx, a) =>
        {
            var d = Require(ctx.Model, (string)a["id"]!);
            var attrs = d.CloneAttrs();
            // A copy is a new document, so it drops the revision and the status. Everything else,
            // including the input values and the template link, carries over.
            attrs.Remove("revision");
            attrs.Remove("status");
            // The copy's name goes through Unique like any other name. Unless a name is given,
            // "Plan" becomes "Plan (copy)", or that name followed by the smallest free number when
            // it is already taken.
            var c = new Entity(ctx.NewId(), Class, Unique(ctx.Model, ((string?)a["name"])?.Trim() is { Length: > 0 } n
                ? n : d.Name + " (copy)"), attrs, null);
            ctx.Add(c);
            return new JsonObject { ["id"] = c.Id };
        });

        // Brings a document up to date with a template: the one sent with the request, else the
        // document's own template from the store. The name and the input values stay.
        r.Command("document.refresh", "Update from template", (ctx, a) =>
        {
            var d = Require(ctx.Model, (string)a["id"]!);
            // A template sent inline takes precedence over the stored one, so a document can be
            // refreshed even when its template id is not in the store.
            var t = a["template"] is JsonObject ta
                ? DocumentTemplates.From(ta)
                : DocumentTemplateStore.Find(ctx.Model, d.Str("template")) ??
                    throw new CommandException("The template „" + d.Str("template") + "” is not in this Zensaren.");
            // Refresh starts from the document's own attributes, so "lang", "inputs", "revision"
            // and "status" survive. FromTemplate overwrites only the template keys and the page,
            // blocks and input definitions.
            var attrs = d.CloneAttrs();
            FromTemplate(attrs, t);
            ctx.Replace(d.With(null, attrs, null));
            return null;
        });

        // The library, summarised.
        r.Query("document.list", (q, _) =>
            new JsonArray(All(q.Model).Select(d => (JsonNode)Summary(d)).ToArray()));

        // What a document can show: its own fields, then what every service behind
        // IDocumentFields contributes, the collections with their item fields and counts, and the
        // loop tables. Without an id the format is built from the drawing resources.
        r.Query("document.fields", (q, a) =>
        {
            // When no id is given, the format is built from the drafting resources and the
            // document's own fields are left out.
            var d = (string?)a["id"] is { } id ? Require(q.Model, id) : null;
            var f = d is null
                ? new DocFormat((string?)a["lang"] ?? "ro", DraftingResources.Book(q.Model).Units,
                    DraftingResources.Book(q.Model).AreaRounding)
                { DateFormat = DraftingResources.Book(q.Model).DateFormat, Book = DraftingResources.Book(q.Model), Datum = LevelDatum.Of(q.Model) }
                : DocumentFill.FormatOf(q.Model, d);
            return new JsonObject
            {
                ["fields"] = new JsonArray((d is null ? Enumerable.Empty<DocField>()
                        : DocumentFill.OwnFields(d))
                    .Concat(DocumentFill.AllFields(q, f)).Select(x => new JsonObject
                    {
                        ["key"] = x.Key,
                        ["label"] = x.Label,
                        ["value"] = x.Value,
                    }).ToArray()),
                ["collections"] = new JsonArray(DocumentFill.AllCollections(q).Select(c => new JsonObject
                {
                    ["key"] = c.Key,
                    ["label"] = c.Label,
                    ["itemPrefix"] = c.ItemPrefix,
                    ["fields"] = new JsonArray((DocumentFill.Items(q, c.Key, f).FirstOrDefault())?.Keys
                        .Select(k => (JsonNode)k).ToArray() ?? Array.Empty<JsonNode>()),
                    ["count"] = DocumentFill.Items(q, c.Key, f).Count,
                }).ToArray()),
                // The loop tables to choose from.
                ["tables"] = new JsonArray(DocumentTables.Choices(q).Select(t => new JsonObject
                {
                    ["source"] = t.Source,
                    ["label"] = t.Label,
                }).ToArray()),
            };
        });

        // The laid-out document with its warnings; the summary travels with the answer.
        r.Query("document.preview", (q, a) =>
        {
            var d = Require(q.Model, (string)a["id"]!);
            var (doc, warnings) = DocumentFill.Fill(q, d);
            var result = DocumentJson.Document(doc, warnings, d);
            result["summary"] = Summary(d);
            return result;
        });

        // The images of the filled document.
        r.Query("document.images", (q, a) =>
            new JsonArray(DocumentJson.Images(
                DocumentFill.Fill(q, Require(q.Model, (string)a["id"]!))
                    .Item1).Select(i => (JsonNode)DocumentJson.Image(i)).ToArray()));

        // A filled document exported in the requested format, with the requested image handling;
        // see DocumentExport.
        r.Query("document.export", (q, a) =>
            DocumentExport.Export(q, Require(q.Model, (string)a["id"]!),
                (string)a["format"]!, a["images"], null));
    }
}

/// <summary>The document format: what a fill needs that pages don't carry — the language, the
/// unit system and the area step — plus the date format, the style book and the level
/// datum.</summary>
/// <param name="Units">The unit system.</param>
/// <param name="AreaStep">The area step; <c>null</c> when none is set.</param>
public sealed record DocFormat(string Lang, string Units, double? AreaStep = null)
{
    /// <summary>How dates are written; <c>null</c> keeps the default.</summary>
    public string? DateFormat { get; init; }

    /// <summary>The document's StyleBook.</summary>
    public Zensaren.Drawing.StyleBook? Book { get; init; }

    /// <summary>The level datum the document reads against — see
    /// <see cref="LevelDatum"/>.</summary>
    public LevelDatum Datum { get; init; }

    /// <summary>The reference format: Romanian, metric, no area step.</summary>
    public static DocFormat Ro => new("ro", "metric");
}

/// <summary>One named value the drawing offers the document text — what the fields answer and the
/// pickers are built from, so the list the drafter sees and the text that resolves are one.</summary>
public sealed record DocField(string Key, string Label, string Value);
