using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

/// <summary>
/// Title blocks: a <c>ZensarenTitleBlock</c> component holds a name and a <see cref="TitleBlockTemplate"/>
/// in its <c>template</c> attribute (mm, from the block's corner). A sheet names its block in
/// <c>titleBlockId</c>, the project names the default one in <c>titleBlock</c>.
/// </summary>
public static partial class TitleBlocks
{
    /// <summary>The component's class name.</summary>
    public const string Class = "ZensarenTitleBlock";
    /// <summary>The Project's reference to the block a new sheet uses.</summary>
    public const string DefaultKey = "titleBlock";
    /// <summary>A sheet's reference to the block it uses, else the Project's.</summary>
    public const string SheetKey = "titleBlockId";

    /// <summary>The frame's line weight, in mm.</summary>
    private const double FramePen = 0.5;

    /// <summary>A title block kept in the model; a built-in one or an unknown id is refused.</summary>
    private static Entity Require(IModelView m, string id)
    {
        var e = m.Get(id ?? "");
        if (e == null || e.Class != Class)
        {
            // An id in the built-in range that is not in the model is refused with the second
            // message, so a built-in block is never edited or deleted in place.
            if (!BuiltinTitleBlocks.Is(id)) throw new CommandException("There is no such title block.");
            throw new CommandException("Zensaren's own title blocks stay as they are: duplicate one to change it.");
        }

        return e;
    }

    /// <summary>The name made unique among the model's blocks (but <paramref name="except"/>) and the built-in ones.</summary>
    private static string FreeName(IModelView m, string name, string except = null)
        => Names.Free(m.OfClass(Class).Where(e => e.Id != except).Select(e => e.Name)
            .Concat(BuiltinTitleBlocks.All.Select(b => b.Item2))
            .ToHashSet(StringComparer.OrdinalIgnoreCase).Contains, name);

    /// <summary>Turns every image item's embedded data into an image component of the model and points the item at it.</summary>
    private static TitleBlockTemplate WithImages(ICommandContext ctx, TitleBlockTemplate t)
    {
        foreach (var o in t.Items.OfType<JsonObject>().Where(i => (string)i["type"] == "image"))
        {
            var data = (string)o["data"];
            // An item that already refers to an image has no data of its own.
            if (data is not { Length: > 0 }) continue;
            var mime = (string)o["mime"] ?? "";
            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); } catch (FormatException) { throw new CommandException("An image of the title block is not base64."); }
            // Over 8 MB or empty data is never sniffed; png is null then and the item is refused
            // below.
            var png = bytes.Length > 0 && bytes.Length <= 8 * 1024 * 1024 ? Images.Sniff(bytes) : null;
            // A mime the item states must agree with what the bytes sniff as; with no mime, the
            // sniffed one is taken.
            if (png == null || (mime.Length > 0 && png != mime)) throw new CommandException("An image of the title block is not a PNG or a JPEG of at most 8 MB.");
            var image = new Entity(ctx.NewId(), "ZensarenImage", (string)o["name"] is { Length: > 0 } n ? n : "Logo",
                new JsonObject { ["mime"] = png, ["data"] = Convert.ToBase64String(bytes) });
            // The item keeps only the reference, so a template stored in the model never holds
            // image data itself.
            ctx.Add(image); o["imageId"] = image.Id; o.Remove("data"); o.Remove("mime"); o.Remove("name");
        }
        return t;
    }

    /// <summary>A block as a library file, its images embedded so the file stands on its own.</summary>
    public static JsonObject Export(IModelView m, string id)
    {
        var block = TemplateById(m, id) ?? throw new CommandException("There is no such title block.");
        var template = block.ToJson();
        foreach (var o in (template["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(i => (string)i["type"] == "image"))
            if ((string)o["imageId"] is { } imageId)
                if (m.Get(imageId) is { Class: "ZensarenImage" } image)
                {
                    o["data"] = image.Str("data");
                    o["mime"] = image.Str("mime");
                    o["name"] = image.Name;
                    o.Remove("imageId");
                }

        return LibraryFile.Write(Spec, new JsonObject { ["name"] = NameOf(m, id), ["template"] = template },
            LibraryFile.SourceOf(m));
    }

    /// <summary>The library file format of a title block.</summary>
    public static LibraryFile.Spec Spec => LibraryFile.Of("zensaren.titleBlock");

    /// <summary>Reads a title block file, given as JSON or as text; a file without a format gets it filled in.</summary>
    private static JsonObject ReadFile(JsonNode given)
    {
        if (given is JsonValue value && value.TryGetValue<string>(out var text))
        {
            // A byte order mark before the text would fail the parse, so it is trimmed first.
            try { given = JsonNode.Parse(text.TrimStart('\uFEFF')); }
            catch (JsonException) { throw new CommandException("That is not a title block file: it is not JSON."); }
        }

        // A bare file holding only a name and a template is taken as this format, on a copy so the
        // caller's node is left as it was.
        if (given is JsonObject object_ && object_["format"] == null && object_["template"] is JsonObject)
        {
            object_ = (JsonObject)object_.DeepClone();
            object_["format"] = Spec.Format;
            given = object_;
        }

        var file = LibraryFile.Read(given, Spec);
        if (file.Root["template"] is not JsonObject) throw new CommandException("That is not a title block file.");
        return file.Root;
    }

    /// <summary>A block's name: the one asked for, else the file's, trimmed and never empty.</summary>
    private static string NameIn(JsonObject file, string asked = null)
    {
        var name = (asked ?? (string)file["name"])?.Trim();
        return name is { Length: > 0 } ? name : "Title block";
    }

    /// <summary>What importing the file would do: its name and whether a block of that name exists, the same or different.</summary>
    private static LibraryMerge.Row Row(IModelView m, JsonObject file, string asked = null)
    {
        var name = NameIn(file, asked);
        var kept = m.OfClass(Class).FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        // Names match without regard to case; templates are compared as the export writes them,
        // images embedded, so a block and its own exported file compare as the same.
        var match = kept == null ? LibraryMerge.Match.New
            : JsonNode.DeepEquals(Export(m, kept.Id)["template"], TitleBlockTemplate.Parse((JsonObject)file["template"]).ToJson())
                ? LibraryMerge.Match.Same : LibraryMerge.Match.Name;
        // Only a block with the same name and a different template lists "template" as what would
        // change.
        return new LibraryMerge.Row(name, DefaultKey, name, match, match == LibraryMerge.Match.Name ? ["template"] : null);
    }

    /// <summary>Imports a block from a file among the project's, as the choice made for a duplicate says.</summary>
    private static JsonObject Import(ICommandContext ctx, JsonObject file, string asked, JsonObject choices, string all, bool merge)
    {
        var row = Row(ctx.Model, file, asked);
        var kept = ctx.Model.OfClass(Class).FirstOrDefault(e => string.Equals(e.Name, row.Name, StringComparison.OrdinalIgnoreCase));
        var tally = new LibraryMerge.Tally();
        var taken = ctx.Model.OfClass(Class).Select(e => e.Name)
            .Concat(BuiltinTitleBlocks.All.Select(b => b.Item2))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Without merging, a duplicate name is always added alongside under a free name, never
        // merged.
        var action = merge ? LibraryMerge.Decide(row, choices, all) : taken.Contains(row.Name) ? "both" : "add";

        string keep;
        switch (action)
        {
            // "same" and "skip" reach here only from a merge decision, when a block of that name
            // exists, so kept is not null.
            case "same": tally.Kept++; keep = kept.Id; break;
            case "skip": tally.Skipped++; keep = kept.Id; break;
            case "update":
                var attrs = kept.CloneAttrs();
                // The file's template is cloned before parsing so turning its images into
                // components leaves the read file unchanged.
                attrs["template"] = WithImages(ctx, TitleBlockTemplate.Parse((JsonObject)file["template"].DeepClone())).ToJson();
                ctx.Replace(kept.With(attrs: attrs)); tally.Updated++; keep = kept.Id; break;
            default:
                var template = WithImages(ctx, TitleBlockTemplate.Parse((JsonObject)file["template"].DeepClone()));
                // The free name also avoids the built-in names, as taken holds them.
                var name = taken.Contains(row.Name) ? LibraryMerge.FreeName(taken.Contains, row.Name) : row.Name;
                var block = new Entity(ctx.NewId(), Class, name, new JsonObject { ["template"] = template.ToJson() });
                ctx.Add(block); tally.Added++;
                if (name != row.Name) tally.Renamed.Add(name);
                keep = block.Id; break;
        }

        var result = tally.ToJson();
        result["id"] = keep;
        // The name read back from the model, so a renamed import reports the name it got.
        result["name"] = ctx.Model.Get(keep).Name;
        return result;
    }

    /// <summary>One block as the list shows it: whether it is built in, the default, and how many sheets use it.</summary>
    private static JsonObject Summary(IModelView m, string id, string name, bool builtin, string description = null)
    {
        var summary = new JsonObject
        {
            ["id"] = id, ["name"] = name, ["builtin"] = builtin, ["default"] = DefaultId(m) == id,
            ["uses"] = m.OfClass("ZensarenSheet").Count(s => AssignedId(m, s) == id),
        };

        if (description != null) summary["description"] = description;
        return summary;
    }

    /// <summary>Registers the component, its queries and its commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Title block", [], "#555555", "resource"));

        r.Query("titleBlock.list", (q, _) =>
        {
            var m = q.Model;
            var items = new JsonArray();
            // Built-in blocks come first, then the model's in name order without regard to case.
            foreach (var (id, name, description) in BuiltinTitleBlocks.All)
                items.Add(Summary(m, id, name, true, description));
            foreach (var b in m.OfClass(Class).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                items.Add(Summary(m, b.Id, b.Name, false));
            return new JsonObject { ["items"] = items, ["default"] = DefaultId(m) };
        });

        // A block's name and template, built in or kept in the model.
        r.Query("titleBlock.get", (q, a) =>
        {
            var id = (string)a["id"] ?? "";
            var block = TemplateById(q.Model, id) ?? throw new CommandException("There is no such title block.");
            return new JsonObject
            {
                ["id"] = id, ["name"] = NameOf(q.Model, id), ["builtin"] = BuiltinTitleBlocks.Is(id),
                ["template"] = block.ToJson(),
            };
        });
        r.Query("titleBlock.export", (q, a) => Export(q.Model, (string)a["id"] ?? ""));

        // The fields, text styles and hatch patterns a title block may use.
        r.Query("titleBlock.fields", (q, a) =>
        {
            // With no sheet given or a wrong id, the first sheet fills the fields; with no sheets
            // at all, sheet is null and the resolver's sample values are used.
            var sheet = q.Model.Get((string)a["sheetId"] ?? "") is { Class: "ZensarenSheet" } given ? given
                : q.Model.OfClass("ZensarenSheet").FirstOrDefault();
            var book = Standards.Read(Spatial.Project(q.Model)?.Attrs["drafting"]);
            return new JsonObject
            {
                ["sheetId"] = sheet?.Id,
                ["fields"] = new JsonArray(FieldList(q, sheet).Select(f => (JsonNode)new JsonObject { ["key"] = f.Key, ["label"] = f.Label, ["group"] = f.Group, ["value"] = f.Value }).ToArray()),
                ["textStyles"] = new JsonArray(book.TextStyles.Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["name"] = t.Name, ["height"] = t.Height, ["bold"] = t.Bold, ["italic"] = t.Italic, ["font"] = t.Font }).ToArray()),
                ["patterns"] = new JsonArray(HatchLibrary.BuiltInPatterns.Concat(DraftingResources.Patterns(q.Model)).Select(p => p.Name).Distinct().Select(n => (JsonNode)n).ToArray()),
            };
        });
        r.Query("sheet.titleBlockFields", (q, a) =>
        {
            var sheet = q.Model.Get((string)a["id"] ?? "") is { Class: "ZensarenSheet" } given ? given : throw new CommandException("Which sheet?");
            return new JsonObject
            {
                ["fields"] = new JsonArray(SheetFields(q, sheet).Select(f => (JsonNode)new JsonObject
                {
                    ["key"] = f.Key, ["label"] = f.Label, ["value"] = f.Value, ["otherwise"] = f.Otherwise,
                }).ToArray()),
            };
        });

        // A title block, given as data or by id, drawn without saving, filled from the chosen sheet.
        r.Query("titleBlock.preview", (q, a) =>
        {
            // A template given as data is drawn as it stands; its images stay embedded and are not
            // added to the model.
            var template = a["template"] is JsonObject given ? TitleBlockTemplate.Parse(given) : TemplateById(q.Model, (string)a["id"] ?? "") ?? throw new CommandException("There is no such title block.");
            var sheet = q.Model.Get((string)a["sheetId"] ?? "") is { Class: "ZensarenSheet" } chosen ? chosen : q.Model.OfClass("ZensarenSheet").FirstOrDefault();
            var (w, h, pens) = Preview(q, template, sheet);
            return new JsonObject { ["w"] = w, ["h"] = h, ["pens"] = new JsonArray(pens.Select(p => (JsonNode)p.ToJson()).ToArray()) };
        });

        r.Command("titleBlock.create", "New title block", (ctx, a) =>
        {
            TitleBlockTemplate template;
            string name;
            if ((string)a["from"] is { Length: > 0 } from)
            {
                template = TemplateById(ctx.Model, from) ?? throw new CommandException("There is no such title block to copy.");
                // A copy of a built-in block becomes a block of the model, which can then be
                // edited.
                name = (string)a["name"] is { Length: > 0 } n1 ? n1 : NameOf(ctx.Model, from) + " copy";
            }
            else
            {
                // With nothing to copy or given, a 180 × 50 mm block at the bottom right, 10 mm
                // margins, framed by one rectangle of the frame's weight.
                template = a["template"] is JsonObject t ? TitleBlockTemplate.Parse(t) : new TitleBlockTemplate(180, 50, "bottomRight", new TitleBlockFrame(true, 10, 10, 10, 10), "above",
                    new JsonArray { TitleBlockTemplate.Rect(0, 0, 180, 50, FramePen) });
                name = (string)a["name"] is { Length: > 0 } n2 ? n2 : "Title block";
            }

            template = WithImages(ctx, template);
            // The name is trimmed and made free among all blocks, built-in names included.
            var dwg = new Entity(ctx.NewId(), Class, FreeName(ctx.Model, name.Trim()), new JsonObject { ["template"] = template.ToJson() });
            ctx.Add(dwg);

            return new JsonObject { ["id"] = dwg.Id, ["name"] = dwg.Name };
        });

        // A title block from a file; with choices given, a duplicate name is merged as they say.
        r.Command("titleBlock.import", "Import title block", (ctx, a) => Import(ctx, ReadFile(a["json"] ?? a["text"] ?? throw new CommandException("Which title block?")),
            (string)a["name"], a["choices"] as JsonObject, (string)a["all"], a["choices"] is JsonObject || a["all"] != null));
        r.Service<ILibraryFormat>(new LibraryFormat(Spec,
            (q, text) => [Row(q.Model, ReadFile(JsonValue.Create(text)))],
            (ctx, text, choices, all) => Import(ctx, ReadFile(JsonValue.Create(text)), null, choices, all, true)));

        // A block's template and name changed; an emptied name is refused.
        r.Command("titleBlock.update", "Edit title block", (ctx, a) =>
        {
            var block = Require(ctx.Model, (string)a["id"]);
            var attrs = block.CloneAttrs();
            if (a["template"] is JsonObject t) attrs["template"] = WithImages(ctx, TitleBlockTemplate.Parse(t)).ToJson();
            // A name of only spaces is refused; a missing name keeps the block's; the block's own
            // name does not count as taken.
            var name = (string)a["name"] is { } n ? n.Trim() is { Length: > 0 } trimmed ? FreeName(ctx.Model, trimmed, block.Id)
                : throw new CommandException("A title block needs a name.") : null;
            ctx.Replace(block.With(name, attrs)); return null;
        });

        r.Command("titleBlock.delete", "Delete title block", (ctx, a) =>
        {
            // Built-in blocks cannot be deleted, as Require refuses them.
            var block = Require(ctx.Model, (string)a["id"]);
            // One undo with the delete, so undoing restores the sheets too.
            foreach (var s in ctx.Model.OfClass("ZensarenSheet").Where(s => s.Str(SheetKey) == block.Id).ToList())
            {
                var attrs = s.CloneAttrs();
                attrs.Remove(SheetKey);
                ctx.Replace(s.With(attrs: attrs));
            }

            // A project that named this block as its default falls back to the standard one.
            if (Spatial.Project(ctx.Model) is { } project && project.Str(DefaultKey) == block.Id)
            {
                var attrs = project.CloneAttrs();
                attrs.Remove(DefaultKey);
                ctx.Replace(project.With(attrs: attrs));
            }

            // The block is removed last, after no sheet or project refers to it.
            ctx.Remove(block.Id);
            return null;
        });

        // Which block a new sheet uses: a block's id, or the standard one's.
        r.Command("titleBlock.setDefault", "Default title block", (ctx, a) =>
        {
            // The standard block is stored as no entry, so DefaultId gives it back by its
            // fallback.
            var id = (string)a["id"] ?? "builtin:standard";
            if (TemplateById(ctx.Model, id) == null) throw new CommandException("There is no such title block.");
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            if (id == "builtin:standard") attrs.Remove(DefaultKey); else attrs[DefaultKey] = id;
            ctx.Replace(project.With(attrs: attrs));
            return null;
        });

        // Which block one sheet or more uses: a block's id, or, with none given, the project's.
        r.Command("sheet.setTitleBlock", "Sheet title block", (ctx, a) =>
        {
            // Ids that are not strings are dropped; with no list, the one id given, else an empty
            // one that fails below.
            var sheets = (a["ids"] as JsonArray)?.Select(x => (string)x).OfType<string>().ToList() ?? [(string)a["id"] ?? ""];
            // An empty or missing block id clears the sheet's own, so it follows the project's
            // default.
            var none = (string)a[SheetKey] is { Length: > 0 } n ? n : null;
            // The block is checked once before any sheet changes.
            if (none != null && TemplateById(ctx.Model, none) == null) throw new CommandException("There is no such title block.");
            foreach (var id in sheets)
            {
                // One wrong id fails the whole command, with the sheets before it already replaced
                // in the same command.
                var sheet = ctx.Model.Get(id) is { Class: "ZensarenSheet" } given ? given : throw new CommandException("There is no such sheet.");
                var attrs = sheet.CloneAttrs();
                if (none == null) attrs.Remove(SheetKey); else attrs[SheetKey] = none;
                ctx.Replace(sheet.With(attrs: attrs));
            }
            return null;
        });
    }

    /// <summary>A field token, <c>{group.name}</c> or <c>{{group.name}}</c>; the group captures the name without braces.</summary>
    [GeneratedRegex(@"\{\{?\s*([A-Za-z]\w*\.[A-Za-z0-9_.\-]+)\s*\}\}?")]
    private static partial Regex Token();

    /// <summary>A sheet's title block's id: its own, else the project's, else <c>builtin:standard</c>, skipping one that no longer exists.</summary>
    public static string AssignedId(IModelView m, Entity sheet)
    {
        // The sheet's own block first, then the project's; an empty or dangling reference is
        // passed over.
        foreach (var a in new[] { sheet.Str(SheetKey), Spatial.Project(m)?.Str(DefaultKey) })
            if (!string.IsNullOrEmpty(a) && (BuiltinTitleBlocks.Is(a) ? BuiltinTitleBlocks.NameOf(a) != null
                : m.Get(a) is { Class: Class })) return a;
        return "builtin:standard";
    }

    /// <summary>The project's default block, else the standard one.</summary>
    public static string DefaultId(IModelView m)
    {
        var a = Spatial.Project(m)?.Str(DefaultKey);
        // A built-in id is kept only when it names a known built-in block.
        return !string.IsNullOrEmpty(a) && (BuiltinTitleBlocks.Is(a) ? BuiltinTitleBlocks.NameOf(a) != null
            : m.Get(a) is { Class: Class }) ? a : "builtin:standard";
    }

    /// <summary>A block's template by its id, built in or kept in the model; <c>null</c> when there is none.</summary>
    public static TitleBlockTemplate TemplateById(IModelView m, string id)
    {
        // A missing block or one of another class gives null.
        if (!BuiltinTitleBlocks.Is(id))
        {
            var block = m.Get(id);
            return block?.Class == Class ? TitleBlockTemplate.From(block.Attrs["template"]) : null;
        }

        return BuiltinTitleBlocks.Template(id);
    }

    /// <summary>A sheet's title block's template; <c>null</c> for the standard block, which the sheet draws by its own rules.</summary>
    public static TitleBlockTemplate TemplateOf(IModelView m, Entity sheet)
    {
        var id = AssignedId(m, sheet);
        // Null here means the caller draws the standard block itself.
        return id != "builtin:standard" ? TemplateById(m, id) : null;
    }

    /// <summary>A block's name: the built-in one's, else its own, else its id.</summary>
    public static string NameOf(IModelView m, string id) => BuiltinTitleBlocks.NameOf(id) ?? m.Get(id)?.Name ?? id;

    /// <summary>Where the frame and the title block are on the page, in mm.</summary>
    public sealed record SheetLayout(double W, double H, bool ShowFrame,
        (double L, double B, double R, double T) Frame,
        (double L, double B, double R, double T) Block);

    /// <summary>A sheet's frame and title block.</summary>
    public static SheetLayout Layout(IModelView m, Entity sheet) => Layout(Sheets.PaperOf(sheet), TemplateOf(m, sheet));

    /// <summary>The layout a template gives on paper of the given size; with no template, the standard block's 10 mm margins.</summary>
    public static SheetLayout Layout((double W, double H) paper, TitleBlockTemplate t)
    {
        var (w, h) = paper;
        if (t == null)
        {
            var (bw, bh) = Sheets.TitleBlock;
            // With no template, a 10 mm frame and the standard block in its bottom right corner,
            // both in y down from the top.
            return new(w, h, true, (10, 10, w - 10, h - 10),
                (w - 10 - bw, h - 10 - bh, w - 10, h - 10));
        }

        var f = t.Frame;
        (double Min, double MinY, double Max, double MaxY) frame = (f.Left, f.Top, w - f.Right, h - f.Bottom);
        var right = t.Anchor is "bottomRight" or "topRight";
        var bottom = t.Anchor is "bottomRight" or "bottomLeft";
        // With bottomRight, a 180 mm wide block ends at the frame's right edge: x = 831 − 180 =
        // 651. Any other anchor puts it at the left or top.
        var bx = right ? frame.Max - t.W : frame.Min;
        var by = bottom ? frame.MaxY - t.H : frame.MinY;
        return new(w, h, f.Show, frame, (bx, by, bx + t.W, by + t.H));
    }

    /// <summary>Every token a text holds, in order, without the braces.</summary>
    public static List<string> Tokens(string text) => Token().Matches(text).Select(m => m.Groups[1].Value).ToList();

    /// <summary>Fills every token in a text; one with no value reads <c>&lt;name&gt;</c> and is added to <paramref name="unknown"/>.</summary>
    public static string Fill(string text, Func<string, (bool Known, string Value)> resolve, List<string> unknown = null)
        => Token().Replace(text, m =>
        {
            var key = m.Groups[1].Value;
            var (known, value) = resolve(key);
            // A known token with no value prints nothing rather than its name.
            if (known) return value ?? "";
            unknown?.Add(key);
            return "<" + key + ">";
        });

    /// <summary>How a token's name resolves: <c>project.</c>, <c>param.</c>, <c>system.</c> and <c>sheet.</c> names.</summary>
    public static Func<string, (bool Known, string Value)> Resolver(IQueryContext q, Entity sheet,
        IReadOnlyList<Sheets.Placement> placements = null)
    {
        var m = q.Model;
        // Both are worked out on first use and kept for later tokens of the same resolver.
        List<Entity> order = null; string scales = null;
        return key =>
        {
            var dot = key.IndexOf('.');
            // Every key the token pattern matches has a dot, so dot is never −1 here.
            switch (key[..dot])
            {
                case "project":
                    return key[(dot + 1)..] is "name"
                        ? (true, Sheets.ProjectName(q))
                        : ProjectInfo.Fields.Any(f => f.Key == key[(dot + 1)..]) ? (true, ProjectInfo.Get(m, key[(dot + 1)..]))
                        : ProjectInfo.Customs(m).FirstOrDefault(c => c.Key.Equals(key[(dot + 1)..], StringComparison.OrdinalIgnoreCase)) is { } custom ? (true, custom.Printed)
                        : (false, null);
                case "param":
                    {
                        var given = (Spatial.Project(m)?.Attrs["params"] as JsonArray)?.OfType<JsonObject>()
                            .FirstOrDefault(p => string.Equals((string)p["name"], key[(dot + 1)..], StringComparison.OrdinalIgnoreCase)
                                && Params.SetOf(p) == null);
                        return given == null ? (false, null) : (true, ParamText(given));
                    }
                case "system":
                    switch (key[(dot + 1)..])
                    {
                        case "printDate": return (true, DrawingDates.Format(DraftingResources.Book(m), DateTime.Now));
                        // The print time is always written in 24-hour form, the same in any
                        // culture.
                        case "printTime": return (true, DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
                        case "file": return (true, q.Title is { Length: > 0 } t ? t + ".zensaren" : "");
                        case "app": return (true, "Zensaren");
                    }

                    return (false, null);
                case "sheet":
                    return SheetToken(key[(dot + 1)..]);
                default:
                    return (false, null);
            }
        };

        // What one sheet. name resolves to: the sheet's own data, else the title block's field, else the project's.
        (bool, string) SheetToken(string key)
        {
            var over = sheet?.Attrs["titleBlock"] as JsonObject;
            switch (key)
            {
                // With no sheet, sample values stand in so a preview still reads.
                case "number": return (true, sheet?.Str("number") ?? "A-101");
                case "name": case "title": return (true, sheet?.Name ?? "Sheet");
                case "scale":
                    return sheet == null ? (true, "1:100")
                        : (true, scales ??= string.Join(", ", (placements ?? Sheets.Place(q, sheet))
                            .Where(p => !p.Content).Select(p => p.Drawing.Scale).Distinct().OrderBy(x => x)
                            .Select(s => $"1:{s:0}")));
                case "paper": return (true, sheet?.Str("paper") ?? "A1");
                case "size": { var (w, h) = sheet == null ? (841d, 594d) : Sheets.PaperOf(sheet); return (true, $"{w:0} × {h:0} mm"); }
                case "orientation": return (true, sheet?.Str("orientation") ?? "landscape");
                case "drawnBy": return (true, Own("drawnBy") ?? ProjectInfo.Get(m, "author"));
                case "checkedBy": return (true, Own("checkedBy") ?? ProjectInfo.Get(m, "checkedBy"));
                case "approvedBy": return (true, Own("approvedBy") ?? ProjectInfo.Get(m, "approvedBy"));
                case "date": return (true, Own("date") ?? DrawingDates.Format(DraftingResources.Book(m), DateTime.Now));
                case "phase": return (true, Own("phase") ?? ProjectInfo.Get(m, "phase"));
                case "client": return (true, Own("client") ?? ProjectInfo.Get(m, "client"));
                case "project": return (true, Own("project") ?? Sheets.ProjectName(q));
                case "revision": case "status": return (true, Own(key));
                case "discipline": return (true, sheet?.Str("discipline") ?? Views.Disciplines[0]);
                case "index": case "count":
                    {
                        // Sheets in natural order of their number, so A-2 comes before A-10.
                        order ??= m.OfClass("ZensarenSheet").OrderBy(s => s.Str("number") ?? "", NaturalOrder.Instance).ToList();
                        // Count is at least 1 so "x of y" never reads "of 0".
                        if (key == "count") return (true, Math.Max(order.Count, 1).ToString(CultureInfo.InvariantCulture));
                        var i = sheet == null ? -1 : order.FindIndex(s => s.Id == sheet.Id);
                        // A sheet not in the list, or none, counts as the first.
                        return (true, (Math.Max(i, 0) + 1).ToString(CultureInfo.InvariantCulture));
                    }
            }

            // Any other plain key is the sheet's own field, else the project's of that name; a key
            // with dots or dashes is unknown.
            return SheetKeyRx().IsMatch(key) ? (true, Own(key) ?? ProjectBehind(m, key)) : (false, null);

            // The title block's own field of the sheet, when not empty.
            string Own(string f) => (string)over?[f] is { Length: > 0 } v ? v : null;
        }
    }

    /// <summary>The sheet fields the sheet itself derives, which a title block does not store.</summary>
    private static readonly HashSet<string> DerivedSheetFields = ["number", "name", "title", "scale", "paper", "size", "orientation", "discipline", "index", "count"];

    /// <summary>The title block's own fields of a sheet, in fixed order.</summary>
    public static readonly (string Key, string Label)[] TypedSheetFields =
    [
        ("project", "Project"), ("client", "Client"), ("drawnBy", "Drawn by"),
        ("checkedBy", "Checked by"), ("approvedBy", "Approved by"), ("date", "Date"),
        ("phase", "Phase"), ("revision", "Revision"), ("status", "Status"),
    ];

    /// <summary>A valid field key: a letter, then letters, digits or underscores.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*$")]
    private static partial Regex SheetKeyRx();

    /// <summary>The project's field named so: a built-in one of ProjectInfo's, else a custom one.</summary>
    private static string ProjectBehind(IModelView m, string k)
        => ProjectInfo.Fields.FirstOrDefault(f => f.Key.Equals(k, StringComparison.OrdinalIgnoreCase)).Key
            is { } built ? ProjectInfo.Get(m, built)
            : ProjectInfo.Customs(m).FirstOrDefault(c => c.Key.Equals(k, StringComparison.OrdinalIgnoreCase))?.Printed;

    /// <summary>A sheet's title block fields: the fixed ones, those the template's <c>sheet.</c> tokens name and those the sheet stores, each with its value and what it would be otherwise.</summary>
    public static List<(string Key, string Label, string Value, string Otherwise)> SheetFields(IQueryContext q, Entity sheet)
    {
        var m = q.Model;
        var o = sheet.Attrs["titleBlock"] as JsonObject;
        var keys = TypedSheetFields.ToList();
        if (TemplateOf(m, sheet) is { } template)
            foreach (var i in template.Items.OfType<JsonObject>().Where(i => (string)i["type"] == "text"))
                foreach (var k in Tokens(i["text"]?.ToString() ?? "").Where(x => x.StartsWith("sheet.", StringComparison.Ordinal)))
                    Add(k["sheet.".Length..]);
        foreach (var (key, _) in o ?? new JsonObject())
            Add(key);
        var without = sheet.CloneAttrs();
        without.Remove("titleBlock");
        // Resolved without the title block's own values and with no placements, so "otherwise"
        // shows what an empty field would print, without placing the sheet's drawings.
        var otherwise = Resolver(q, sheet.With(attrs: without), []);
        return keys.Select(f => (f.Key, f.Label, Zensaren.Platform.Cde.CdeCheckContext.Field(sheet, f.Key),
            otherwise("sheet." + f.Key).Value is { Length: > 0 } w ? w : null)).ToList();

        // A key not derived and not listed yet, labelled as the project's field of that name, else by itself.
        void Add(string k)
        {
            // Derived keys, keys that are not plain names and ones already listed are skipped,
            // without regard to case.
            if (DerivedSheetFields.Contains(k) || !SheetKeyRx().IsMatch(k)
                || keys.Any(x => x.Key.Equals(k, StringComparison.OrdinalIgnoreCase))) return;
            var label = ProjectInfo.Fields.FirstOrDefault(f => f.Key.Equals(k, StringComparison.OrdinalIgnoreCase)).Label
                ?? ProjectInfo.Customs(m).FirstOrDefault(c => c.Key.Equals(k, StringComparison.OrdinalIgnoreCase))?.Label ?? k;
            keys.Add((k, label));
        }
    }

    /// <summary>A parameter's value as a title block shows it: a measure to three places, a yes or no, else as it stands.</summary>
    private static string ParamText(JsonObject p)
    {
        if (p["value"] is not { } node) return null;
        // A number of a measured kind to at most three places: 2.5 gives "2.5", 1.23456 gives
        // "1.235".
        return Json.Number(node) is { } n && (string)p["kind"] is "number" or "length" or "area" or "angle"
            ? n.ToString("0.###", CultureInfo.InvariantCulture)
            : node is JsonValue { } v && v.TryGetValue(out bool b) ? b ? "yes" : "no" : node.ToString();
    }

    /// <summary>Every field a token on this sheet may ask for, with its group and what it resolves to.</summary>
    public static List<(string Key, string Label, string Group, string Value)> FieldList(IQueryContext q, Entity sheet)
    {
        var resolve = Resolver(q, sheet);
        var o = new List<(string, string, string, string)>();
        void P(string key, string label, string group) => o.Add((key, label, group, resolve(key).Value));
        P("project.name", "Project name", "project");
        foreach (var (k, label, _) in ProjectInfo.Grouped)
            P("project." + k, label, "project");
        foreach (var c in ProjectInfo.Customs(q.Model))
            P("project." + c.Key, c.Label, "project");
        // The project's named parameters that belong to no parameter set.
        foreach (var p in (Spatial.Project(q.Model)?.Attrs["params"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(p => (string)p["name"] is { Length: > 0 } && Params.SetOf(p) == null))
            P("param." + (string)p["name"], (string)p["name"], "project");
        foreach (var (key, label) in new[]
        {
            ("number", "Sheet number"), ("name", "Sheet name"), ("scale", "Scale"),
            ("paper", "Paper"), ("size", "Paper size"), ("orientation", "Orientation"),
            ("revision", "Revision"), ("status", "Status"), ("date", "Date"),
            ("drawnBy", "Drawn by"), ("checkedBy", "Checked by"), ("approvedBy", "Approved by"),
            ("phase", "Phase"), ("client", "Client"), ("project", "Project (the sheet's, else the project's name)"),
            ("discipline", "Discipline"), ("index", "Sheet x (of y)"), ("count", "Sheets in all (y)"),
        })
            P("sheet." + key, label, "sheet");
        foreach (var (key, label) in new[]
        {
            ("printDate", "Date of print"), ("printTime", "Time of print"), ("file", "File name"), ("app", "Program"),
        })
            P("system." + key, label, "system");
        return o;
    }

    /// <summary>Draws a sheet's frame and its title block's items in place; tokens with no value are added to <paramref name="unknown"/>.</summary>
    public static void Draw(IQueryContext q, Entity sheet, TitleBlockTemplate t, SheetLayout l,
        IReadOnlyList<Sheets.Placement> placements, Sheets.Issuing issuing, List<Pen> pens, List<string> unknown = null)
    {
        if (l.ShowFrame)
        {
            var pen = new Pen("FRAME", "#000000", FramePen, null, null);
            var (left, top, right, bottom) = l.Frame;
            pen.Segments.AddRange([(new(left, top), new(right, top)), (new(right, top), new(right, bottom)), (new(right, bottom), new(left, bottom)), (new(left, bottom), new(left, top))]);
            pens.Add(pen);
        }

        // The block's pens carry a block name made from the title block's name.
        var block = "TB_" + Regex.Replace(TitleBlockName(q.Model, sheet), @"[^\p{L}\p{N}_\-]+", "_");
        var resolve = Resolver(q, sheet, placements);
        var revisions = Sheets.RevisionRows(q.Model, sheet, issuing);
        // The block's corner is its left and bottom edges; items measure y up from the bottom.
        var drawn = DrawItems(q.Model, t, l.Block.L, l.Block.T, resolve, revisions, unknown);
        foreach (var p in drawn) p.Block = block;
        pens.AddRange(drawn);

        // With revisions above and no revision item of its own, the sheet's revision table is drawn over the block.
        if (t.Revisions == "above" && !t.Items.OfType<JsonObject>().Any(i => (string)i["type"] == "revisions"))
        {
            var lines = new Pen("FRAME", "#000000", 0.5, null, null);
            var heads = new Pen("TITLE", "#000000", 0.25, null, null);
            var text = new Pen("TEXT", "#000000", 0, null, null);
            // The table sits on the block's top edge and spans its width.
            Sheets.RevisionTable(revisions, lines, heads, text, l.Block.L, l.Block.B, l.Block.R - l.Block.L);
            pens.AddRange([lines, heads, text]);
        }
    }

    /// <summary>The name of the title block a sheet uses.</summary>
    private static string TitleBlockName(IModelView m, Entity sheet)
        => NameOf(m, AssignedId(m, sheet));

    /// <summary>Draws a template's items with the block's corner at (<paramref name="x0"/>, <paramref name="y1"/>), into pens shared by weight, color and dashing.</summary>
    public static List<Pen> DrawItems(IModelView m, TitleBlockTemplate t, double x0, double y1,
        Func<string, (bool Known, string Value)> resolve, IReadOnlyList<(string, string, string, string)> revisions, List<string> unknown = null)
    {
        var book = DraftingResources.Book(m);
        var patterns = DraftingResources.Patterns(m);
        var fills = new List<Pen>();
        var lines = new Dictionary<string, Pen>();
        var texts = new Dictionary<string, Pen>();

        // Pictures go in a pen of their own.
        var picture = new Pen("IMAGE", null, 0, null, null);
        foreach (var item in t.Items.OfType<JsonObject>())
            switch ((string)item["type"])
            {
                case "line":
                    // A line of zero or negative width is not drawn; with none given it is 0.25.
                    if ((Json.Number(item["w"]) ?? 0.25) is var w && w > 0)
                        Pick(w, (string)item["color"], Dash(item["dash"])).Segments.Add((Point(item["a"]), Point(item["b"])));
                    break;
                case "rect":
                    var (x, y) = (Json.Number(item["x"]) ?? 0, Json.Number(item["y"]) ?? 0);
                    var (w2, h2) = (Json.Number(item["w"]) ?? 0, Json.Number(item["h"]) ?? 0);
                    Emit(item, [Corner(x, y), Corner(x + w2, y), Corner(x + w2, y + h2), Corner(x, y + h2)], true);
                    break;
                case "polyline":
                    if (item["pts"] is not JsonArray pts) pts = new JsonArray();
                    var loop = pts.Select(Point).ToList();
                    // A polyline of fewer than two points draws nothing.
                    if (loop.Count < 2) break;

                    Emit(item, loop, item["closed"] is JsonValue cv && cv.TryGetValue<bool>(out var c) && c);
                    break;

                case "text":
                    var template = item["text"]?.ToString() ?? "";
                    var tokens = Tokens(template);
                    var text = Fill(template, resolve, unknown);
                    var named = (string)item["style"] is { Length: > 0 } style ? Standards.TextOf(book, style) : null;
                    // The item's own size, else its text style's, else the standard style's.
                    var height = Json.Number(item["h"]) ?? named?.Height ?? Standards.TextOf(book, "standard").Height;
                    // A bold flag that is set but not a boolean reads as not bold rather than the
                    // style's.
                    var bold = item["bold"] is JsonValue bv ? bv.TryGetValue<bool>(out var b) && b : named?.Bold ?? false;
                    var italic = item["italic"] is JsonValue iv ? iv.TryGetValue<bool>(out var i) && i : named?.Italic ?? false;
                    var font = (string)item["font"] ?? named?.Font ?? "sans";

                    // A text wider than its fit width is scaled down to fit.
                    if (Json.Number(item["fit"]) is { } width && width > 0 && text.Length > 0)
                    {
                        var widest = TextMeasure.Widest(text, height, font, bold, italic);
                        // Scaled by the ratio: 60 mm of text in a 40 mm fit gets two thirds of its
                        // height.
                        if (widest > width) height *= width / widest;
                    }

                    var align = (string)item["align"];
                    // Only middle and end are kept; any other alignment becomes start.
                    var right = align is "middle" or "end";
                    var align2 = right ? (string)item["align"] : "start";
                    var valign = (string)item["valign"] == "middle" ? "middle" : "bottom";
                    var pen = Ink((string)item["color"] ?? named?.Color);
                    var textLines = text.Split('\n');
                    for (var n = 0; n < textLines.Length; n++)
                    {
                        // Each further line sits 1.4 heights lower.
                        var at = Point(item["at"]) + new Vec2(0, n * height * 1.4);
                        pen.Texts.Add(new PenText(at, textLines[n], height, Json.Number(item["angle"]) ?? 0, align2, valign, bold, font, italic)
                        {
                            Tag = tokens.Count > 0 ? ((string)item["tag"] is { Length: > 0 } tag ? tag : tokens[0].Replace('.', '_')) + (textLines.Length > 1 ? "_" + (n + 1) : "") : null,
                        });
                    }

                    break;

                case "image":
                    // An image component of the model, drawn in the item's box.
                    if ((string)item["imageId"] is not { Length: > 0 } imageId) continue;
                    {
                        var image = m.Get(imageId);
                        if (image?.Class != "ZensarenImage") continue;
                        var (x3, y3) = (Json.Number(item["x"]) ?? 0, Json.Number(item["y"]) ?? 0);
                        var (w3, h3) = (Json.Number(item["w"]) ?? 0, Json.Number(item["h"]) ?? 0);
                        // Corners run top left, top right, bottom right, bottom left in the item's
                        // own y, which grows downward.
                        picture.Images.Add(new PenImage(imageId, [Corner(x3, y3 + h3), Corner(x3 + w3, y3 + h3), Corner(x3 + w3, y3), Corner(x3, y3)], 1, null, null));
                        break;
                    }

                // A revision table: a header row and as many of the latest revisions as fit.
                case "revisions":
                    {
                        var (rx, top) = (Json.Number(item["x"]) ?? 0, Json.Number(item["y"]) ?? 0);
                        var (rw, rh) = (Json.Number(item["w"]) ?? 0, Json.Number(item["h"]) ?? 0);
                        // Rows are at least 2.5 mm; text is half a row high, at most 2.5 mm.
                        var rowH = Math.Max(2.5, Json.Number(item["rowH"]) ?? 5);
                        var size = Math.Min(2.5, rowH * 0.5);
                        var rows = Pick(Json.Number(item["stroke"]) ?? 0.25, (string)item["color"]);
                        var cells = Ink((string)item["color"]);
                        var labels = item["labels"] as JsonObject;
                        // Columns start at 0, 12, 32 and 47 percent of the width.
                        double[] cols = [0, rw * 0.12, rw * 0.32, rw * 0.47];
                        // One row is the header, so an item 20 mm high with 5 mm rows shows three
                        // revisions, the latest ones.
                        var fitRows = Math.Max(0, (int)Math.Floor(rh / rowH) - 1);
                        var shown = revisions.TakeLast(fitRows).ToList();

                        var bottom = top + rh;
                        rows.Segments.AddRange([(Corner(rx, bottom), Corner(rx + rw, bottom)), (Corner(rx, top), Corner(rx + rw, top)), (Corner(rx, top), Corner(rx, bottom)), (Corner(rx + rw, top), Corner(rx + rw, bottom))]);
                        for (var n = 1; n <= fitRows; n++)
                            rows.Segments.Add((Corner(rx, bottom - n * rowH), Corner(rx + rw, bottom - n * rowH)));
                        foreach (var col in cols.Skip(1))
                            rows.Segments.Add((Corner(rx + col, top), Corner(rx + col, bottom)));
                        // The header is the bottom row; revisions fill upward from it.
                        Cells(bottom - rowH + rowH * 0.3, [Label("revision", "REV"), Label("date", "DATE"), Label("status", "STATUS"), Label("description", "DESCRIPTION")], true);
                        for (var n = 0; n < shown.Count; n++)
                            Cells(bottom - (n + 2) * rowH + rowH * 0.3, [shown[n].Item1, shown[n].Item2, shown[n].Item3, shown[n].Item4], false);
                        break;

                        // A header's label as the item renames it, else the default.
                        string Label(string k, string d) => (string)labels?[k] ?? d;

                        // One row of cells, the header smaller and the first column of a revision bold.
                        void Cells(double baseY, string[] values, bool head)
                        {
                            for (var j = 0; j < values.Length; j++)
                                cells.Texts.Add(new PenText(Corner(rx + cols[j] + 1.2, baseY), values[j], head ? Math.Min(1.8, size) : size, 0, "start", "bottom", !head && j == 0, "sans", false));
                        }
                    }

                // An item of an unknown kind draws as nothing.
                default: continue;
            }

        // The picture first, then fills, lines and texts.
        var @out = new List<Pen>();
        // Pictures come first so fills, lines and text draw over them.
        if (picture.Images.Count > 0) @out.Add(picture);
        @out.AddRange(fills);
        @out.AddRange(lines.Values);
        @out.AddRange(texts.Values);
        return @out;

        // A point of the block, x to the right of the corner, y taken from it.
        Vec2 Corner(double x, double y) => new(x0 + x, y1 - y);

        // A point kept as a pair of numbers.
        Vec2 Point(JsonNode n) => n is JsonArray { Count: >= 2 } a
            ? Corner(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0) : Corner(0, 0);

        // A line pen by width, color and dashing, one per distinct kind.
        Pen Pick(double w, string color, double[] dash = null)
        {
            color ??= "#000000";
            var key = $"{w}:{color}:{(dash == null ? "" : string.Join(" ", dash))}";
            return lines.TryGetValue(key, out var kept) ? kept
                : lines[key] = new Pen(w >= 0.5 ? "FRAME" : "TITLE", color, w, null, dash);
        }

        // A text pen by color.
        Pen Ink(string color)
        {
            color ??= "#000000";
            return texts.TryGetValue(color, out var kept) ? kept : texts[color] = new Pen("TEXT", color, 0, null, null);
        }

        // A loop's outline, and, when closed, its fill and its hatching.
        void Emit(JsonObject item, List<Vec2> loop, bool closed)
        {
            if (closed)
            {
                if ((string)item["fill"] is { Length: > 0 } fill)
                {
                    var pen = new Pen("TITLE-FILL", null, 0, fill, null);
                    pen.Loops.Add(loop);
                    fills.Add(pen);
                }

                // A hatch with no pattern uses LINES45; one the library cannot find draws nothing.
                if (closed && item["hatch"] is JsonObject hatch && HatchLibrary.Find((string)hatch["pattern"] ?? "LINES45", patterns) is { } found)
                {
                    var color = (string)hatch["color"] ?? "#000000";
                    if (found.Solid)
                    {
                        var pen = new Pen("TITLE-FILL", null, 0, color, null);
                        pen.Loops.Add(loop);
                        fills.Add(pen);
                    }
                    else
                    {
                        // At most 20000 segments per hatch.
                        var (segments, _) = HatchFill.Segments([loop], found, new HatchOptions(Json.Number(hatch["scale"]) ?? 1, Json.Number(hatch["angle"]) ?? 0, null, 20000));
                        var pen = Pick(Json.Number(hatch["w"]) ?? 0.13, color);
                        foreach (var s in segments) pen.Segments.Add((s.A, s.B));
                    }
                }
            }

            // The outline's weight is the stroke, else w, else 0.25; zero or less draws no
            // outline, so a filled area may have none.
            var stroke = Json.Number(item["stroke"]) ?? Json.Number(item["w"]) ?? 0.25;
            if (stroke <= 0) return;
            var p = Pick(stroke, (string)item["color"], Dash(item["dash"]));
            for (var n = 0; n + 1 < loop.Count; n++) p.Segments.Add((loop[n], loop[n + 1]));
            // A closed loop of two points gets no closing segment, which would repeat its only
            // side.
            if (closed && loop.Count > 2) p.Segments.Add((loop[^1], loop[0]));
        }
    }

    /// <summary>The tokens of a sheet's title block that have no value, each once; the scale is not asked for.</summary>
    public static List<string> Unknown(IQueryContext q, Entity sheet)
    {
        var template = TemplateOf(q.Model, sheet);
        if (template == null) return new List<string>();
        var resolve = Resolver(q, sheet, Array.Empty<Sheets.Placement>());
        var unknown = new List<string>();
        foreach (var item in template.Items.OfType<JsonObject>().Where(i => (string)i["type"] == "text"))
            Fill(item["text"]?.ToString() ?? "", key => key == "sheet.scale" ? (true, "") : resolve(key), unknown);
        return unknown.Distinct().ToList();
    }

    /// <summary>A template drawn on its own, filled from the sheet; with no sheet, a sample revision.</summary>
    public static (double, double, List<Pen>) Preview(IQueryContext q, TitleBlockTemplate t, Entity sheet)
    {
        var resolve = Resolver(q, sheet);
        List<(string, string, string, string)> revisions = sheet == null
            ? [("P01", DrawingDates.Format(DraftingResources.Book(q.Model), DateTime.Now), "S2", "For information")]
            : Sheets.RevisionRows(q.Model, sheet, null);
        return (t.W, t.H, DrawItems(q.Model, t, 0, t.H, resolve, revisions));
    }

    /// <summary>A dash pattern of at least two lengths, each at least 0.05; else none.</summary>
    internal static double[] Dash(JsonNode n)
    {
        if (n is not JsonArray { Count: >= 2 } a) return null;
        // A length that is not a number counts as 1; none is shorter than 0.05.
        return a.Select(x => Math.Max(0.05, Json.Number(x) ?? 1)).ToArray();
    }
}
