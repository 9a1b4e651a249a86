using System.IO.Compression;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing.Export;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Named sets of sheets and views to publish together — the user's answer to “which
///  drawings go out with this revision”. A set is a name plus the sheets and views it publishes
///  and the formats to write; running one is the same as publishing these things by hand.</summary>
/// <remarks>
/// <para>
/// STRUCTURE: the set list is read from and written to the Project entity's publishSets
/// attribute, through the same edit path as any other change: the Project entity is replaced
/// with a copy carrying the new list.
/// </para>
/// </remarks>
public static class PublishSets
{
    /// <summary>The Project attribute key the set list lives under.</summary>
    public const string Key = "publishSets";

    /// <summary>Which formats a set's sheets and views are written in. PDF is per drawing, the
    ///  combined PDF is the whole set, DXF is per drawing like PDF.</summary>
    public sealed record Formats(bool Pdf, bool Combined, bool Dxf)
    {
        public static readonly Formats Default = new(Pdf: true, Combined: false, Dxf: false);

        public bool Any => Pdf || Combined || Dxf;

        /// <summary>Formats off a JSON object with fallbacks per flag; a non-object is the
        ///  fallback whole, the object's own flags override it. pdf defaults on, combined and
        ///  dxf off.</summary>
        public static Formats Of(JsonNode? n, Formats? fallback = null)
        {
            var f = fallback ?? Default;
            if (n is not JsonObject o) return f;
            return new Formats(
                Flag(o, "pdf") ?? f.Pdf,
                Flag(o, "combined") ?? f.Combined,
                Flag(o, "dxf") ?? f.Dxf);
        }

        public JsonObject ToJson() =>
            new() { ["pdf"] = Pdf, ["combined"] = Combined, ["dxf"] = Dxf };
    }

    public sealed record Set(string Id, string Name, List<string> Sheets, List<string> Views, Formats Formats);

    /// <summary>The sets saved on a project's entity, in order. A damaged entry is skipped, not
    ///  an error — a bad set must not lock someone out of the rest of them.</summary>
    public static List<Set> All(IModelView m)
    {
        // A missing project or a publishSets value that is not an array reads as no sets.
        var data = Spatial.Project(m)?.Attrs[Key] as JsonArray ?? new JsonArray();
        return data.OfType<JsonObject>().Select(Read).OfType<Set>().ToList();
    }

    private static Set? Read(JsonObject o)
    {
        var id = (string?)o["id"];
        var name = (string?)o["name"];
        // An entry needs a non-empty id and a name. An empty name is allowed here, though setSet
        // never writes one.
        return id is { Length: > 0 } && name is not null
            ? new Set(id, name, Ids(o["sheets"]), Ids(o["views"]), Formats.Of(o["formats"])) : null;
    }

    /// <summary>
    /// Non-string and empty entries are dropped and duplicates are removed, keeping the first
    /// occurrence in order.
    /// </summary>
    private static List<string> Ids(JsonNode? n) => n is JsonArray a
        ? a.Select(x => (string?)x).OfType<string>().Where(x => x.Length > 0).Distinct().ToList() : [];

    /// <summary>
    /// A flag that is absent or not a JSON boolean gives null, so the fallback is used.
    /// </summary>
    private static bool? Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    private static JsonObject Write(Set s) => new()
    {
        ["id"] = s.Id, ["name"] = s.Name,
        ["sheets"] = new JsonArray([.. s.Sheets.Select(x => (JsonNode?)x)]),
        ["views"] = new JsonArray([.. s.Views.Select(x => (JsonNode?)x)]),
        ["formats"] = s.Formats.ToJson()
    };

    private static void Save(ICommandContext ctx, IEnumerable<Set> sets)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        attrs[Key] = new JsonArray([.. sets.Select(Write)]);
        // The Project entity is replaced, not edited in place; the cloned attributes leave the
        // current entity untouched.
        ctx.Replace(project.With(null, attrs));
    }

    /// <summary>The sheet entities among ids, in order; missing or retired entities are skipped
    ///  — a stale set member must not stop the set being published.</summary>
    public static List<Entity> SheetsOf(IModelView m, IEnumerable<string> ids) =>
        ids.Select(m.Get).OfType<Entity>().Where(e => e.Class == "ZensarenSheet").ToList();

    /// <summary>The view entities among ids, in order.</summary>
    public static List<Entity> ViewsOf(IModelView m, IEnumerable<string> ids) =>
        ids.Select(id => Views.Find(m, id)).OfType<Entity>().ToList();

    /// <summary>Fails on the first sheet id that is not a sheet and the first view id that is not
    ///  a view.</summary>
    private static void CheckIds(IModelView m, List<string> sheets, List<string> views)
    {
        var badSheet = sheets.FirstOrDefault(id =>
        {
            var e = m.Get(id);
            return e is null || e.Class != "ZensarenSheet";
        });
        if (badSheet is not null) throw new CommandException($"There is no sheet {badSheet}.");
        // Views are resolved through Views.Find, not by sheet class, so any id it accepts counts
        // as a view.
        var badView = views.FirstOrDefault(id => Views.Find(m, id) is null);
        if (badView is not null) throw new CommandException($"There is no view {badView}.");
    }

    /// <summary>A drawing's file name without the .pdf/.dxf; characters legal in a title but not
    ///  in every filesystem are out.</summary>
    public static string FileStem(string name)
    {
        var bad = "<>:\"/\\|?*".ToHashSet();
        // Control characters below 32 and the nine reserved characters become '_'; trailing dots
        // and spaces are then cut, so "A1: Plan." gives "A1_ Plan". If nothing is left, the name
        // is "Untitled".
        var s = new string([.. name.Select(c => c < 32 || bad.Contains(c) ? '_' : c)]).Trim().TrimEnd('.', ' ');
        return s.Length > 0 ? s : "Untitled";
    }

    public static string StemOf(Entity sheet) =>
        FileStem(sheet.Str("number") is { Length: > 0 } n ? $"{n} {sheet.Name}" : sheet.Name);

    /// <summary>The files a set's run writes, named and in memory. Unique names: a view and a
    ///  sheet can share one (two model views often carry the same name).</summary>
    public static List<Output> Files(IQueryContext q, IReadOnlyList<Entity> sheets,
        IReadOnlyList<Entity> views, Formats f, string combinedName)
    {
        // A run needs at least one drawing, and at least one format is required just after.
        if (sheets.Count + views.Count == 0) throw new CommandException("Choose at least one sheet or view.");
        if (!f.Any) throw new CommandException("Choose at least one format: PDF, one PDF for all, or DXF.");
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string Unique(string stem, string ext)
        {
            var name = stem + "." + ext;
            // The name check ignores case, so "Plan.pdf" and "plan.PDF" collide. A repeat becomes
            // "Plan (2).pdf", then "Plan (3).pdf", numbered per stem and extension.
            for (var i = 2; !taken.Add(name); i++) name = $"{stem} ({i}).{ext}";
            return name;
        }
        List<Output> files = [];
        var images = Sheets.ImageOf(q);
        List<PaperPage> combined = [];
        foreach (var sheet in sheets)
        {
            var stem = StemOf(sheet);
            // Every page is composed even when only DXF or only the combined PDF is chosen,
            // because the combined list needs all of them.
            var doc = Sheets.Compose(q, sheet, null, null, annotations: true);
            combined.Add(doc);
            if (f.Pdf) files.Add(new(Unique(stem, "pdf"), PdfWriter.Write([doc], images)));
            if (f.Dxf) files.Add(new(Unique(stem, "dxf"), Sheets.Dxf(q, sheet)));
        }
        foreach (var view in views)
        {
            var stem = FileStem(view.Name);
            var doc = ViewPages.Page(q, view);
            combined.Add(doc);
            if (f.Pdf) files.Add(new(Unique(stem, "pdf"), PdfWriter.Write([doc], images)));
            if (f.Dxf) files.Add(new(Unique(stem, "dxf"), Views.Dxf(q, view, "internal")));
        }
        // The combined PDF is named last, so it takes a suffix if a drawing already used its stem.
        // It holds the pages in the same order as the loops above: sheets first, then views.
        if (f.Combined) files.Add(new(Unique(FileStem(combinedName), "pdf"), PdfWriter.Write(combined, images)));
        return files;
    }

    public static byte[] Zip(IEnumerable<Output> files)
    {
        using var buf = new MemoryStream();
        // The zip is opened with leaveOpen set to true and is disposed before ToArray. Disposing
        // it writes the central directory, so reading the buffer earlier would give a broken
        // archive.
        using (var zip = new ZipArchive(buf, ZipArchiveMode.Create, true))
            foreach (var f in files)
            {
                using var s = zip.CreateEntry(f.Name, CompressionLevel.Optimal).Open();
                s.Write(f.Bytes);
            }
        return buf.ToArray();
    }

    /// <summary> One output file, by name, and its bytes.</summary>
    public sealed record Output(string Name, byte[] Bytes);

    public static (List<Entity> Sheets, List<Entity> Views, Formats Formats, string Name, int Missing) Request(
        IModelView m, JsonObject p)
    {
        if ((string?)p["set"] is { Length: > 0 } setId)
        {
            var set = All(m).FirstOrDefault(s => s.Id == setId) ?? throw new CommandException("There is no such publish set.");
            var keep = SheetsOf(m, set.Sheets);
            var vs = ViewsOf(m, set.Views);
            // Formats sent with the request override the set's saved flags one by one. Missing is
            // the count of saved ids that no longer resolve, e.g. 3 sheets + 2 views saved, 2 + 2
            // found, gives 1.
            return (keep, vs, Formats.Of(p["formats"], set.Formats), set.Name,
                set.Sheets.Count + set.Views.Count - keep.Count - vs.Count);
        }
        // Without a set, ids are checked strictly, so a stale id here is an error rather than a
        // skip, and Missing is always 0.
        var sheetIds = Ids(p["sheets"]);
        var viewIds = Ids(p["views"]);
        CheckIds(m, sheetIds, viewIds);
        var sheets = SheetsOf(m, sheetIds);
        var views = ViewsOf(m, viewIds);
        var f = Formats.Of(p["formats"]);
        var name = (string?)p["name"];
        return (sheets, views, f, name is { Length: > 0 } ? name.Trim() : "Sheets and views", 0);
    }

    private static JsonObject ToJson(IModelView m, Set s)
    {
        var keep = SheetsOf(m, s.Sheets).Select(e => e.Id).ToList();
        var vs = ViewsOf(m, s.Views).Select(e => e.Id).ToList();
        // The views array holds the saved ids whose views still resolve, so a view missing from
        // the model is dropped from the list, as with sheets. The missing count includes these
        // dropped ids.
        var existing = s.Views.Where(id => Views.Find(m, id) is not null).ToList();
        return new()
        {
            ["id"] = s.Id, ["name"] = s.Name,
            ["sheets"] = new JsonArray([.. keep.Select(x => (JsonNode?)x)]),
            ["views"] = new JsonArray([.. existing.Select(x => (JsonNode?)x)]),
            ["missing"] = s.Sheets.Count - keep.Count + s.Views.Count - vs.Count,
            ["formats"] = s.Formats.ToJson()
        };
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("publish.setSet", "Publish set", (ctx, a) =>
        {
            var sets = All(ctx.Model);
            var id = (string?)a["id"];
            // With no id this creates a set; with an id it updates that set and fails if the set
            // is not there.
            var i = id is null ? -1 : sets.FindIndex(s => s.Id == id);
            if (id is not null && i < 0) throw new CommandException("There is no such publish set.");
            var name = ((string?)a["name"])?.Trim();
            // A name is needed only when creating. On update, an empty or absent name keeps the
            // old one.
            if (i < 0 && string.IsNullOrEmpty(name)) throw new CommandException("A publish set needs a name.");
            var before = i >= 0 ? sets[i] : new Set(ctx.NewId(), name!, [], [], Formats.Default);
            // A key that is absent keeps the saved list. A key that is present replaces it, even
            // with an empty or non-array value, which gives an empty list.
            var sheets = a.ContainsKey("sheets") ? Ids(a["sheets"]) : before.Sheets;
            var views = a.ContainsKey("views") ? Ids(a["views"]) : before.Views;
            // Only the lists sent in this call are checked, so stale ids already saved in the set
            // do not block an edit of its name or formats.
            if (a.ContainsKey("sheets") || a.ContainsKey("views"))
                CheckIds(ctx.Model, a.ContainsKey("sheets") ? sheets : [], a.ContainsKey("views") ? views : []);
            var next = before with
            {
                Name = string.IsNullOrEmpty(name) ? before.Name : name!,
                Sheets = sheets, Views = views,
                Formats = Formats.Of(a["formats"], before.Formats)
            };
            // Names are unique across sets, ignoring case, and a set may keep its own name.
            if (sets.Any(s => s.Id != next.Id && string.Equals(s.Name, next.Name, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException($"There is a publish set named “{next.Name}” already.");
            if (i >= 0) sets[i] = next; else sets.Add(next);
            Save(ctx, sets);
            return new JsonObject { ["id"] = next.Id };
        });

        r.Command("publish.removeSet", "Remove publish set", (ctx, a) =>
        {
            var sets = All(ctx.Model);
            // A missing or null id matches no set and so fails as "no such set".
            if (sets.RemoveAll(s => s.Id == (string?)a["id"]) == 0)
                throw new CommandException("There is no such publish set.");
            Save(ctx, sets);
            return null;
        });

        r.Query("publish.sets", (q, _) => new JsonArray([.. All(q.Model).Select(s => ToJson(q.Model, s)).Cast<JsonNode?>()]));
    }
}
