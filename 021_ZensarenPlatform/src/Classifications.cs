/*
 * Keeps each classification system as an entity whose attrs hold its item list, and keeps the
 * codes put on elements or types as a list of system id and code pairs under the `classification`
 * attribute. Register wires up queries and commands that list, read, create, change, fill, delete
 * and export systems, and that put codes on entities or take them off. Writes go through the
 * command context as Add, Remove, or Replace of a copy made from cloned attrs. Two table targets
 * turn imported rows into steps that call those same commands, so an imported sheet meets the same
 * checks. TagValue reads the references back for tag fields, using the type's references when the
 * element has none.
 */
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// A library of one classification system: its name, its source and edition, its items, and the columns that
/// tag re-derive from. A classification is one kind of entity; an element is tagged with its code (and the
/// system it belongs to — an element can be classified in several, one entry each) as
/// `attrs.classification` = [{system, code}], so re-importing the library keeps them.
public static class Classifications
{
    /// <summary>
    /// The entity class every system is stored under; lookups by id accept an entity only if its
    /// Class equals this.
    /// </summary>
    public const string Class = "ZensarenClassification";

    /// The column tag paths start with (`classification`, or `classification.Uniclass.title`).
    public const string Key = "classification";

    /// A hundred thousand is enough for any guide; a paste over it is a mistake, not a library.
    public const int MaxItems = 100_000;

    public static IEnumerable<Entity> Systems(IModelView m) => m.OfClass(Class);

    /// <summary>
    /// Tries the argument as an id first and accepts that entity only if it is a classification.
    /// Otherwise it takes the first system whose name matches ignoring case. A null argument
    /// becomes "", so it falls through to the name search.
    /// </summary>
    public static Entity? System(IModelView m, string idOrName)
        => m.Get(idOrName ?? "") is { Class: Class } e ? e
           : Systems(m).FirstOrDefault(s => string.Equals(s.Name, idOrName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The throwing form of System, used by every command and query that needs an existing system.
    /// </summary>
    private static Entity Require(IModelView m, string idOrName)
        => System(m, idOrName) ?? throw new CommandException($"The project has no classification „{idOrName}”.");

    /// The system's rows: {code, title, parent} in the order they were pasted (the guide's order) — the
    /// comparisons that use these (identity by code) must be ordinal, so the collections are too.
    public static List<Item> Items(Entity system) => (system.Attrs["items"] as JsonArray ?? [])
        .OfType<JsonObject>()
        .Select(o => new Item((string?)o["code"] ?? "", (string?)o["title"] ?? "", (string?)o["parent"]))
        .Where(i => i.Code.Length > 0)
        .ToList();

    /// <summary>
    /// The parent key is written only when it is non-empty, so root items are stored as {code,
    /// title} alone.
    /// </summary>
    private static JsonArray ItemsJson(IEnumerable<Item> items) => new(items.Select(i =>
    {
        var o = new JsonObject { ["code"] = i.Code, ["title"] = i.Title };
        if (i.Parent is { Length: > 0 }) o["parent"] = i.Parent;
        return o;
    }).ToArray());

    /// An element's or a type's references: [(system id, code)].
    public static List<(string System, string Code)> RefsOf(Entity? e)
        => (e?.Attrs[Key] as JsonArray ?? [])
           .OfType<JsonObject>()
           .Select(o => ((string)o["system"]! ?? "", (string)o["code"]! ?? ""))
           .Where(r => r.Item1.Length > 0 && r.Item2.Length > 0)
           .ToList();

    /// `classification` / `classification.Uniclass` / `classification.title` for `tagFields`: the
    /// reference(s) on the entity — its own, else the type's — resolved against the system.
    public static string? TagValue(IModelView m, Entity e, Entity? type, string key)
    {
        if (!key.StartsWith(Key, StringComparison.OrdinalIgnoreCase)) return null;
        // With no suffix the key means the code; "classification.title" leaves "title", and
        // "classification.Uniclass" leaves the system name.
        var rest = key.Length > Key.Length ? key[(Key.Length + 1)..] : "code";
        // Rejects keys such as "classificationX" that only share the prefix, so they stay free for
        // other tag resolvers.
        if (key.Length > Key.Length && key[Key.Length] != '.') return null;
        // The type's references apply only when the element has none at all. For example, an
        // element tagged in one system and its type tagged in another gives "" for the second
        // system's key, because the element's own list wins.
        var refs = RefsOf(e) is { Count: > 0 } own ? own : RefsOf(type);
        // The first stored reference decides; with no references the default tuple's Code is null,
        // so "" is returned.
        if (rest.Equals("code", StringComparison.OrdinalIgnoreCase)) return refs.FirstOrDefault().Code ?? "";
        if (rest.Equals("title", StringComparison.OrdinalIgnoreCase))
        {
            if (refs.Count == 0) return "";
            var (sys, code) = refs[0];
            // The title is "" when the first reference's system has been removed or no longer
            // lists the code; code matching is ordinal.
            return m.Get(sys) is { Class: Class } s && Items(s).FirstOrDefault(i => i.Code == code) is { } it ? it.Title : "";
        }
        // A named system: that one's code on this element.
        return System(m, rest) is { } named ? refs.FirstOrDefault(r => r.System == named.Id).Code ?? "" : null;
    }

    /// <summary>
    /// An empty list removes the attribute rather than storing [], so an untagged entity carries no
    /// classification key at all.
    /// </summary>
    private static void SetRefs(ICommandContext ctx, Entity e, List<(string System, string Code)> refs)
    {
        var attrs = e.CloneAttrs();
        if (refs.Count == 0) attrs.Remove(Key);
        else attrs[Key] = new JsonArray(refs.Select(r => (JsonNode)new JsonObject { ["system"] = r.System, ["code"] = r.Code }).ToArray());
        ctx.Replace(e.With(null, attrs));
    }

    private static List<Item> ParseItems(JsonNode? n)
    {
        if (n is null) return [];
        if (n is not JsonArray a) throw new CommandException("Items are a list of {code, title, parent?}.");
        var list = new List<Item>();
        foreach (var it in a)
        {
            // Codes are trimmed and must be 1 to 80 characters. One bad item rejects the whole
            // list, so nothing is partly applied.
            if (it is not JsonObject o || ((string?)o["code"])?.Trim() is not { Length: > 0 and <= 80 } code)
                throw new CommandException("Each item has a code (80 characters at most).");
            // Titles default to "", and a blank parent becomes null, which marks the item as a
            // root.
            list.Add(new Item(code, ((string)o["title"])?.Trim() ?? "", ((string)o["parent"])?.Trim() is { Length: > 0 } p ? p : null));
        }
        return list;
    }

    // ---- Modules ---------------------------------------------------------------------------------------------

    public static void Register(IModuleRegistry r)
    {
        // Registers the entity class so systems can exist in the model before any command below
        // adds one.
        r.Class(new ClassDescriptor(Class, "Classification", [], "#555555", "resource"));

        r.Service<TableTarget>(ItemsTable);
        r.Service<TableTarget>(AssignTable);

        // Systems are sorted by name ignoring case. "uses" counts entities that reference the
        // system's id, and it scans every entity once per system.
        r.Query("classification.list", (q, _) => new JsonObject
        {
            ["systems"] = new JsonArray(Systems(q.Model).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(s =>
                (JsonNode)new JsonObject
                {
                    ["id"] = s.Id, ["name"] = s.Name, ["source"] = s.Str("source"), ["edition"] = s.Str("edition"),
                    ["items"] = Items(s).Count, ["uses"] = q.Model.Entities.Count(e => RefsOf(e).Any(x => x.System == s.Id))
                }).ToArray())
        });

        r.Query("classification.items", (q, a) =>
        {
            // Accepts either "id" or "system", each an id or a name.
            var s = Require(q.Model, (string)a["id"] ?? (string)a["system"]!);
            var all = Items(s);
            // A search string takes precedence over "parent". A "parent" key that is present but
            // null matches items whose Parent is null, which gives the roots.
            var rows = ((string?)a["search"])?.Trim() is { Length: > 0 } q2
                ? all.Where(i => i.Code.Contains(q2, StringComparison.OrdinalIgnoreCase) || i.Title.Contains(q2, StringComparison.OrdinalIgnoreCase))
                : a.ContainsKey("parent") ? all.Where(i => i.Parent == (string)a["parent"]!)
                : (IEnumerable<Item>)all;
            // The set of codes that some item names as its parent. An item "Ss_25" gets
            // children=true when "Ss_25_10" lists it as parent.
            var codes = all.Select(i => i.Parent).OfType<string>().ToHashSet();
            // At most 500 rows are returned, while "count" reports every item in the system, not
            // just the filtered ones.
            return new JsonObject
            {
                ["items"] = new JsonArray(rows.Take(500).Select(i => (JsonNode)new JsonObject
                { ["code"] = i.Code, ["title"] = i.Title, ["parent"] = i.Parent, ["children"] = codes.Contains(i.Code) }).ToArray()),
                ["count"] = all.Count
            };
        });

        r.Command("classification.create", "New classification", (ctx, a) =>
        {
            // Names are trimmed and must be 1 to 80 characters; uniqueness is checked ignoring
            // case.
            var name = ((string)a["name"])?.Trim() is { Length: > 0 and <= 80 } n ? n : throw new CommandException("A classification needs a name.");
            if (System(ctx.Model, name) is not null) throw new CommandException($"There is a classification „{name}” already.");
            // Missing "items" gives an empty system. Items pasted here are not deduplicated, which
            // is why addItems tolerates repeated codes.
            var attrs = new JsonObject { ["items"] = ItemsJson(ParseItems(a["items"])) };
            foreach (var k in new[] { "source", "edition", "description" })
                if ((string)a[k] is { Length: > 0 } v) attrs[k] = v;
            var s = new Entity(ctx.NewId(), Class, name, attrs, null);
            ctx.Add(s);
            return new JsonObject { ["id"] = s.Id };
        });

        r.Command("classification.update", "Change classification", (ctx, a) =>
        {
            // Each optional field is touched only when its key is sent: a non-empty string sets
            // it, an empty or null one clears it.
            var e = Require(ctx.Model, (string)a["id"]);
            var attrs = e.CloneAttrs();
            foreach (var k in new[] { "source", "edition", "description" })
                if (a.ContainsKey(k))
                {
                    if ((string)a[k] is { Length: > 0 } v) attrs[k] = v; else attrs.Remove(k);
                }
            // An absent name passes null to With; a name that trims to blank is refused.
            var name = (string)a["name"] is { } nm ? (nm.Trim() is { Length: > 0 } t ? t : throw new CommandException("A classification needs a name.")) : null;
            // Renaming a system to its own name in another case passes, because the match found is
            // the system itself.
            if (name is not null && System(ctx.Model, name) is { } other && other.Id != e.Id)
                throw new CommandException($"There is a classification „{name}” already.");
            ctx.Replace(e.With(name, attrs));
            return null;
        });

        r.Command("classification.addItems", "Classification items", (ctx, a) =>
        {
            var s = Require(ctx.Model, (string)a["id"] ?? (string)a["system"]!);
            var items = Items(s);
            // A code stored more than once (a paste at create may repeat one) maps to its first row.
            var at = items.Select((x, i) => (x.Code, i)).DistinctBy(p => p.Code).ToDictionary(p => p.Code, p => p.i);
            foreach (var it in ParseItems(a["items"]))
                if (at.TryGetValue(it.Code, out var i)) items[i] = it;  // Replace the row, keep its place
                else { at[it.Code] = items.Count; items.Add(it); }
            // The limit applies to the merged total and is checked before the system is replaced.
            if (items.Count > MaxItems) throw new CommandException($"A classification has at most {MaxItems} items.");
            var attrs = s.CloneAttrs();
            attrs["items"] = ItemsJson(items);
            ctx.Replace(s.With(null, attrs));
            return new JsonObject { ["count"] = items.Count };
        });

        r.Command("classification.delete", "Delete classification", (ctx, a) =>
        {
            var s = Require(ctx.Model, (string)a["id"]);
            // The tags go, or the query would go on resolving the system they named.
            foreach (var e in ctx.Model.Entities.Where(e => RefsOf(e).Any(x => x.System == s.Id)).ToList())
                SetRefs(ctx, e, RefsOf(e).Where(x => x.System != s.Id).ToList());
            // The references are stripped first, while the system's id can still be matched
            // against them.
            ctx.Remove(s.Id);
            return null;
        });

        r.Command("classification.assign", "Classify", (ctx, a) =>
        {
            var s = Require(ctx.Model, (string)a["system"]!);
            var code = ((string)a["code"])?.Trim() is { Length: > 0 } c ? c : throw new CommandException("Which code?");
            // An unknown code is refused unless "add" is the boolean true. In that case the code
            // is appended as a root item with the given title.
            if (!Items(s).Any(i => i.Code == code))
            {
                if (a["add"] is not JsonValue j || !j.TryGetValue<bool>(out var y) || !y)
                    throw new CommandException($"{s.Name} has no code „{code}”.");
                var attrs = s.CloneAttrs();
                attrs["items"] = ItemsJson([.. Items(s), new Item(code, ((string)a["title"])?.Trim() ?? "", null)]);
                ctx.Replace(s.With(null, attrs));
            }
            // A missing id here throws, while unassign skips one silently.
            foreach (var id in Args.Ids(a))
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("Something chosen is gone.");
                // Re-tagging moves the reference; several systems keep one each.
                SetRefs(ctx, e, [.. RefsOf(e).Where(x => x.System != s.Id), (s.Id, code)]);
            }
            return null;
        });

        r.Command("classification.unassign", "Unclassify", (ctx, a) =>
        {
            var s = Require(ctx.Model, (string)a["system"]!);
            foreach (var id in Args.Ids(a))
                if (ctx.Model.Get(id) is { } e)
                    SetRefs(ctx, e, RefsOf(e).Where(x => x.System != s.Id).ToList());
            return null;
        });

        // Exports semicolon-separated rows under a fixed header, with roots getting an empty
        // parent column. The file is named after the system.
        r.Query("classification.export", (q, a) =>
        {
            var s = Require(q.Model, (string)a["id"]);
            var sb = new StringBuilder("Code;Title;Parent\n");
            foreach (var i in Items(s))
                sb.Append(CsvText.Line([i.Code, i.Title, i.Parent ?? ""], ';')).Append('\n');
            return new JsonObject { ["text"] = sb.ToString(), ["file"] = $"{s.Name}.csv" };
        });

        ParamDefs.Register(r);
    }

    /// <summary>
    /// Each row yields an addItems step for one item, preceded by a create step when its system
    /// does not exist yet.
    /// </summary>
    public static readonly TableTarget ItemsTable = new(
        "core.classification",
        "Classification items",
        "core",
        [
            new TableColumn("code", "Code", "text", Required: true,
                Aliases: ["Code", "Cod", "Number", "Nummer", "Numéro", "Ref", "Reference"]),
            new TableColumn("title", "Title", "text",
                Aliases: ["Title", "Titlu", "Denumire", "Name", "Description", "Descriere", "Bezeichnung", "Libellé"]),
            new TableColumn("parent", "Parent code", "text",
                Aliases: ["Parent", "Parinte", "Părinte", "Group", "Grup", "Gruppe"]),
            new TableColumn("system", "Classification", "text",
                Aliases: ["System", "Sistem", "Classification", "Clasificare", "Klassifikation"],
                Help: "the system's name; none: the one chosen for the table")
        ],
        (q, row) =>
        {
            var systemName = row.Need("system", "The classification");
            var steps = new List<TableStep>();
            // The set lives in the run's shared state, so a missing system gets one create step
            // however many rows name it. With the Example rows and no "Uniclass" system, row one
            // gives create and addItems, and row two gives addItems only.
            var seen = row.Shared.TryGetValue("systems", out var got) ? (HashSet<string>)got : ((Func<HashSet<string>>)(() =>
                { var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase); row.Shared["systems"] = h; return h; }))();
            if (System(q.Model, systemName) is null && seen.Add(systemName))
                steps.Add(new TableStep("classification.create", new JsonObject { ["name"] = systemName },
                    $"Classification {systemName}: new"));
            var item = new JsonObject { ["code"] = row.Need("code", "The code"), ["title"] = row.Text("title") ?? "" };
            // The parent is set only when the column has text, matching how roots are stored.
            if (row.Text("parent") is { } p) item["parent"] = p;
            steps.Add(new TableStep("classification.addItems",
                new JsonObject { ["system"] = systemName, ["items"] = new JsonArray(item) },
                $"{systemName} {item["code"]}: {item["title"]}"));
            return steps;
        },
        Example: [["Ss_25", "Wall and barrier systems", "Ss", "Uniclass"], ["Ss_25_10", "Framed wall systems", "Ss_25", "Uniclass"]],
        Description: "A classification system's items (code, title, parent), made or completed.");

    public static readonly TableTarget AssignTable = new(
        "core.classify",
        "Classification codes on elements",
        "core",
        [
            new TableColumn("element", "Element", "text", Required: true,
                Aliases: ["GlobalId", "IfcGUID", "Guid", "Id", "Mark", "Tag", "Marca", "Marcă", "Name", "Nume", "Element", "Type", "Tip"]),
            new TableColumn("code", "Code", "text", Required: true,
                Aliases: ["Code", "Cod", "Classification code", "Keynote", "Nota", "Notă"]),
            new TableColumn("system", "Classification", "text",
                Aliases: ["System", "Sistem", "Classification", "Clasificare"],
                Help: "the system's name; none: the one chosen for the table")
        ],
        (q, row) =>
        {
            // Turns one row into a single assign step covering every entity the key matches.
            var key = row.Need("element", "The element");
            // An element is found by GlobalId or mark; failing that, a type by its name.
            var found = PropertyTable.Find(q.Model, key);
            // The type fallback takes entities whose class ends in "Type", case-sensitively, and
            // whose name equals the key ignoring case.
            if (found.Count == 0) found = q.Model.Entities.Where(e => e.Class.EndsWith("Type", StringComparison.Ordinal) && string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0) throw new CommandException($"No element has the GlobalId, mark or name „{key}”.");
            var systemName = row.Need("system", "The classification");
            var code = row.Need("code", "The code");
            // A system not made yet (it may come in the same run) isn't checked here.
            if (System(q.Model, systemName) is { } sys && !Items(sys).Any(i => i.Code == code))
                throw new CommandException($"{sys.Name} has no code „{code}”.");
            // The label shows the entity's name when one matched, otherwise the count and the key.
            return [new TableStep("classification.assign",
                new JsonObject { ["ids"] = new JsonArray(found.Select(e => (JsonNode)e.Id).ToArray()), ["system"] = systemName, ["code"] = code },
                $"{(found.Count == 1 ? $"„{found[0].Name}”" : $"{found.Count} elements „{key}”")}: {systemName} {code}")];
        },
        Example: [["W-01", "Ss_25_10", "Uniclass"]],
        Description: "Classification codes put on elements and types found by GlobalId, mark or name.");

    /// One item of a classification: its code, its title and its parent's code — a tree by the parent key.
    public sealed record Item(string Code, string Title, string? Parent);
}
