/*
 * Keeps a project's drafting standards as one exchangeable file and merges such a file, or an
 * AutoCAD .lin file, back into a model. The drafting book is always taken from the model as JSON,
 * changed in memory, and written back through WriteBook. Project-level sections such as hatch
 * patterns, symbol slots and object styles are written by replacing the project entity's
 * attributes. Merging first compares each incoming entry with the model's to mark it new, the
 * same, or different. For each entry that differs, LibraryMerge.Decide turns the caller's choices
 * into add, skip, both (keep both under a free name) or replace. Renaming or removing a line type
 * runs Repoint so that everything that names it follows.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Import;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The drafting standards of a model, as one exchangeable thing — every text style,
/// dimension style, axis style, tag type, layer, layer group, line type, the measurement
/// options, hatch patterns and symbols — read from one file, or written into one. Bringing some
/// to a model that already has its own writes what is new, keeps what is the same, and asks
/// about the rest one by one, like the rest of Zensaren's imports.
/// </summary>
public static class StandardsLibrary
{
    /// <summary>
    /// Every caller needs the project entity, so a model without one stops the command here rather
    /// than failing later on a null.
    /// </summary>
    static Entity Project(IModelView m)
        => Spatial.Project(m) ?? throw new CommandException("The model has no project.");

    /// <summary>
    /// The single place where an edited drafting book goes back into the model; every command below
    /// builds its changes on a JSON copy and ends here.
    /// </summary>
    static void WriteBook(ICommandContext ctx, JsonObject raw) { DraftingResources.Write(ctx, raw); }

    static JsonObject LineTypeJson(LineTypeDef l)
    {
        // A line type's id is always its name, so rename and lookup code can match on the name
        // alone.
        var o = new JsonObject { ["id"] = l.Name, ["name"] = l.Name,
            ["dashes"] = new JsonArray(l.Dashes.Select(d => (JsonNode)d).ToArray()) };
        // The description key is left out when there is none, so a type without one compares equal
        // to a file entry that also lacks it.
        if (l.Description is not null) o["description"] = l.Description;
        return o;
    }

    /// <summary>Check a dash pattern on the way in — short dashes and gaps, as .lin draws.</summary>
    static double[] CheckDashes(JsonNode? n)
    {
        // Anything that is not an array is rejected, as is an array with fewer than 2 or more than
        // 24 items.
        if (n is not JsonArray a || a.Count < 2 || a.Count > 24)
            throw new CommandException("A line type is dashes and gaps (mm), two to 24 of them.");
        // A non-numeric item becomes NaN, which fails the range test below, so text in the array
        // is rejected with the same message as a bad number.
        var d = a.Select(x => Json.Number(x) ?? double.NaN).ToArray();
        // The negated comparisons also catch NaN: with [5, 0, 2] the 0 fails "above 0"; with [5,
        // 120] the 120 fails "under 100".
        if (d.Any(x => !(x > 0) || !(x < 100))) throw new CommandException("Each dash and gap is above 0 and under 100 mm.");
        // Two to 24 dashes and gaps, each above 0 and under 100 mm; callers store the array as it
        // is.
        return d;
    }

    /// <summary>A line type's name moves (or goes): everything that points at it says so.</summary>
    static void Repoint(ICommandContext ctx, JsonObject raw, string from, string? to)
    {
        // The book's layers are edited in the passed-in JSON, which the caller writes afterwards;
        // a removed type leaves a JSON null here, not a fallback name.
        foreach (var l in (raw["layers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (string.Equals((string?)l["lineType"], from, StringComparison.OrdinalIgnoreCase))
                l["lineType"] = to;
        // An axis style that loses its line type falls back to "dashdot", so it still has a
        // pattern to draw.
        foreach (var s in (raw["axisStyles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (string.Equals((string?)s["lineType"], from, StringComparison.OrdinalIgnoreCase))
                s["lineType"] = to ?? "dashdot";
        // The project's own attributes are cloned, edited and put back in one Replace below, so
        // every project-level change lands together.
        var p = Project(ctx.Model);
        var project = p.CloneAttrs();
        // A project draft layer that loses its line type falls back to "continuous".
        if (project["draftLayers"] is JsonArray owns)
            foreach (var l in owns.OfType<JsonObject>())
                if (string.Equals((string?)l["lineType"], from, StringComparison.OrdinalIgnoreCase))
                    l["lineType"] = to ?? "continuous";
        // Object styles are nested two levels deep (kind, then rule), and a rule names its line
        // type under "pattern"; a removed type deletes that key.
        if (project["objectStyles"] is JsonObject objects)
            foreach (var (_, node) in objects)
                if (node is JsonObject kind)
                    foreach (var (_, rule) in kind)
                        if (rule is JsonObject st && string.Equals((string?)st["pattern"], from, StringComparison.OrdinalIgnoreCase))
                        {
                            // Removing the key rather than writing null lets the rule fall back to
                            // whatever it uses when no pattern is set.
                            if (to is null) st.Remove("pattern"); else st["pattern"] = to;
                        }
        // Material standards and graphics sets kept on the project are walked by the same
        // recursive rewrite as the materials below.
        if (project["materialStandards"] is JsonArray mst) RepointGraphics(mst, from, to);
        if (project["materialGraphicsSets"] is JsonArray mgs) RepointGraphics(mgs, from, to);
        // Written before the annotations and materials are read, so later Replace calls start from
        // a project that already has the new name.
        ctx.Replace(p.With(attrs: project));
        // A DRAFT piece of a drawing says which line type it is drawn in.
        foreach (var a in ctx.Model.OfClass("IfcAnnotation").Where(e => e.PredefinedType == "DRAFT" && string.Equals(e.Str("lineType"), from, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // Only annotations that use the old name are cloned and replaced; the ToList above
            // fixes the set before any Replace touches the model.
            var attrs = a.CloneAttrs();
            // A removed type drops the key, so the annotation goes back to its default line type.
            if (to is null) attrs.Remove("lineType"); else attrs["lineType"] = to;
            ctx.Replace(a.With(attrs: attrs));
        }
        // A material's graphics — its own area hatch, and its cut and edge rules —
        // can point at the same line type, and must say the new name too.
        foreach (var m in ctx.Model.OfClass("IfcMaterial").ToList())
        {
            // Every material is cloned, but only one whose graphics actually changed is written
            // back.
            var attrs = m.CloneAttrs();
            if (RepointGraphics(attrs, from, to)) ctx.Replace(m.With(attrs: attrs));
        }
        // A set of layers may have its own; so may a layer that keeps its own look.
        foreach (var s in ctx.Model.OfClass("IfcMaterialLayerSet")
            .Where(s => s.Attrs.ToJsonString().Contains("\"graphics\"", StringComparison.Ordinal)).ToList())
        {
            // Same rewrite as for materials; a set whose graphics name another type is left as it
            // is.
            var attrs = s.CloneAttrs();
            if (RepointGraphics(attrs, from, to)) ctx.Replace(s.With(attrs: attrs));
        }
    }

    /// <summary>
    /// Move every graphics rule that points at a line type; true when one did.
    /// </summary>
    static bool RepointGraphics(JsonNode node, string from, string? to)
    {
        // Set when any level of the recursion changed something, so callers can skip a Replace
        // when nothing moved.
        var changed = false;
        switch (node)
        {
            case JsonObject o:
                // The keys are copied first because the loop may remove or reassign entries, and
                // changing a JsonObject while enumerating it would throw.
                foreach (var key in o.Select(kv => kv.Key).ToList())
                {
                    var child = o[key];
                    // A direct hatchLineType string is renamed, or removed when the type goes.
                    if (key == "hatchLineType" && child is JsonValue
                        && string.Equals((string?)child, from, StringComparison.OrdinalIgnoreCase))
                    {
                        if (to is null) o.Remove(key); else o[key] = to;
                        changed = true;
                        // A matched key is not searched further, because its value is a plain
                        // string.
                        continue;
                    }
                    // A `lineType` inside a rule of its own (cut, hatch, …) is that drawn
                    // part's line type, and moves the same.
                    if ((key == "cutLine" || key == "separatorLine" || key == "cut" || key == "hatch")
                        && child is JsonObject rule
                        && string.Equals((string?)rule["lineType"], from, StringComparison.OrdinalIgnoreCase))
                    {
                        if (to is null) rule.Remove("lineType"); else rule["lineType"] = to;
                        // A rule whose only content was the removed lineType is dropped as a whole
                        // rather than left as an empty object.
                        if (rule.Count == 0) o.Remove(key);
                        changed = true;
                        continue;
                    }
                    // Anything else is searched deeper, so rules at any depth of the graphics are
                    // found.
                    if (child is not null) changed |= RepointGraphics(child, from, to);
                }
                break;
            case JsonArray a:
                // Array items are walked one by one; null items are skipped because there is
                // nothing in them to rename.
                foreach (var c in a) if (c is not null) changed |= RepointGraphics(c, from, to);
                break;
        }
        // True when at least one rule anywhere under the node was renamed or removed.
        return changed;
    }

    // ---- export --------------------------------------------------------------------------

    public const string FileFormat = "zensaren-standards";
    public const int FileVersion = 1;

    /// <summary>
    /// Builds the standards file: the whole drafting book plus project sections, or, with
    /// onlyMaterials, just the material graphics wrapped as a valid but otherwise empty library.
    /// </summary>
    public static JsonObject Export(IModelView m, string name, IReadOnlyList<string>? materialStandards = null,
        bool onlyMaterials = false, IReadOnlyList<string>? materialSets = null)
    {
        var project = Project(m);
        var o = new JsonObject();
        // A null or empty name leaves the name key out of the file.
        if (name is not null && name.Length > 0) o["name"] = name;
        var ms = MaterialStandards.FileSection(m, materialStandards);
        // With onlyMaterials and no set list asked for, graphics sets are left out; in a full
        // export a null list is passed on to FileSection as it is.
        var sets = onlyMaterials && materialSets is null ? null : MaterialGraphicsSets.FileSection(m, materialSets);
        if (onlyMaterials)
        {
            // The file is a valid standards library, so merging it later changes
            // nothing but the materials.
            o["drafting"] = new JsonObject();
            // A materials-only file with neither section would carry nothing, so it is refused.
            if (ms is null && sets is null) throw new CommandException("There is no material standard to write.");
            if (ms is not null) o["materialGraphics"] = ms;
            if (sets is not null) o["materialGraphicsSets"] = sets;
            return LibraryFile.Write(Spec, o, LibraryFile.SourceOf(m));
        }
        // The drafting book is serialized by the same ToJson that Compare and Import use on the
        // model, so a file exported and read back by this code compares as the same.
        o["drafting"] = Zensaren.Drawing.Standards.ToJson(DraftingResources.Book(m));
        if (ms is not null) o["materialGraphics"] = ms;
        if (sets is not null) o["materialGraphicsSets"] = sets;
        // Hatch patterns are kept as one text blob on the project and copied only when it is not
        // empty.
        var patterns = project.Str("hatchPatterns") ?? "";
        if (patterns.Length > 0) o["hatchPatterns"] = patterns;
        // Sorting symbols by name, ignoring case, gives the same order on every export of the same
        // model.
        var symbols = m.OfClass("ZensarenSymbol").OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (symbols.Count > 0)
            o["symbols"] = new JsonArray(symbols.Select<Entity, JsonNode?>(e => new JsonObject
                { ["name"] = e.Name, ["def"] = e.Attrs["def"]?.DeepClone() }).ToArray());
        // Slots that name a built-in symbol keep that name; any other value goes through
        // Symbols.NameOf, and Import finds the entity again by name.
        if (project.Attrs["symbolSlots"] is JsonObject slots)
            o["symbolSlots"] = new JsonObject(slots.Select(kv => KeyValuePair.Create<string, JsonNode?>(kv.Key,
                BuiltinSymbols.Is((string?)kv.Value) ? (string?)kv.Value : Symbols.NameOf(m, (string?)kv.Value))));
        // These three sections are copied whole; importing them replaces the model's only when
        // options are taken.
        if (project.Attrs["objectStyles"] is JsonObject styles) o["objectStyles"] = styles.DeepClone();
        if (project.Attrs["penTable"] is JsonObject pens) o["penTable"] = pens.DeepClone();
        if (project.Attrs["dimensionRules"] is JsonObject rules) o["dimensionRules"] = rules.DeepClone();
        return LibraryFile.Write(Spec, o, LibraryFile.SourceOf(m));
    }


    // ---- the reader ------------------------------------------------------------------------

    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    /// <summary>
    /// Reads the text as a file of this library's Spec and keeps only its root object.
    /// </summary>
    static JsonObject ReadFile(string text) => LibraryFile.Read(text, Spec).Root;

    // ---- compare with the model ----------------------------------------------------------

    /// <summary>Every entry of a standards file, met against the model's by its id.</summary>
    static List<LibraryMerge.Row> Rows(IModelView m, JsonObject file)
        => Compare(m, file).Select(e =>
            Row(e.Kind, e.Id, e.Name, e.Exists, e.Same)).ToList();

    /// <summary>
    /// The key joins kind and id, so a layer and a text style with the same id stay separate
    /// choices; not existing is New, equal is Same, otherwise Id, the conflict that waits for a
    /// choice.
    /// </summary>
    static LibraryMerge.Row Row(string kind, string id, string name, bool exists, bool same)
        => new(kind + ":" + id, kind, name,
            !exists ? LibraryMerge.Match.New : same ? LibraryMerge.Match.Same : LibraryMerge.Match.Id);

    /// <summary>A .lin's line types, met against the drawing's own by their name.</summary>
    static List<LibraryMerge.Row> LinRows(IModelView m, string text)
    {
        // The .lin numbers are taken with a unit of 1, as millimetres, because this path has no
        // units argument.
        var own = OwnDashes(DraftingResources.Book(m).LineTypes);
        // Each row marks its dash pattern as the one field that may differ.
        return Zensaren.Drawing.Import.LinFile.Parse(text, 1).Select(l => LinRow(l, own)
            // What may differ between a file's line type and the drawing's is its dash pattern.
            with { Differs = ["dashes"] }).ToList();
    }

    /// <summary>The drawing's own line type of a name, however it is written.</summary>
    static Func<string, double[]?> OwnDashes(IReadOnlyList<LineTypeDef> own) =>
        n => own?.FirstOrDefault(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase))?.Dashes;

    /// <summary>One .lin line type, met against the same one of the project — by name.</summary>
    static LibraryMerge.Row LinRow(Zensaren.Drawing.Import.LinFile.Read l, Func<string, double[]?> dashesOf)
    {
        // Built-in names are moved aside first, so a file line type is compared with the model's
        // own type of that shifted name and never with a built-in.
        var name = OwnName(l.Name);
        var own = dashesOf(name);
        // Dashes match only when the counts are equal and each pair differs by less than 1e-9; [6,
        // 3] against [6, 3.0000001] is Id, a conflict.
        var state = own is null ? LibraryMerge.Match.New
            : own.Length == l.Dashes.Length && own.Zip(l.Dashes).All(p => Math.Abs(p.First - p.Second) < 1e-9)
                ? LibraryMerge.Match.Same : LibraryMerge.Match.Id;
        // The row key stays the file's own name, because choices come back keyed by it and the
        // import loop matches them the same way.
        return new(l.Name, "lineType", name, state);
    }

    /// <summary>
    /// The name a .lin line type takes beside Zensaren's own: one that shares the name of a
    /// built-in line type gets " (file)" after it, so it stands beside the built-in.
    /// </summary>
    static string OwnName(string name)
        => Zensaren.Drawing.Standards.LineTypes.Contains(name, StringComparer.OrdinalIgnoreCase)
            || Zensaren.Drawing.LineStyles.Patterns.Contains(name, StringComparer.OrdinalIgnoreCase)
                ? name + " (file)" : name;

    /// <summary>
    /// Compare every entry of a file against the model: new, or the same, or different —
    /// and only different is still the choice that waits.
    /// </summary>
    static List<(string Kind, string Id, string Name, bool Exists, bool Same)> Compare(IModelView m, JsonObject file)
    {
        // One tuple per incoming entry, in the order kind list, hatch patterns, material
        // standards, graphics sets, symbols.
        var rows = new List<(string Kind, string Id, string Name, bool Exists, bool Same)>();
        // The incoming side goes through the same normalizing read and ToJson as the model's side,
        // so a difference of key order or defaults does not count as a change.
        var ours = Theirs(file);
        var mine = Zensaren.Drawing.Standards.ToJson(DraftingResources.Book(m));
        foreach (var (kind, list) in Lists)
        {
            foreach (var item in (ours[list] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // An entry without an id is met by its name, and one with neither by the empty
                // string.
                var id = (string?)item["id"] ?? (string?)item["name"] ?? "";
                var have = (mine[list] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .FirstOrDefault(x => string.Equals((string?)x["id"] ?? (string?)x["name"], id, StringComparison.OrdinalIgnoreCase));
                // Tag rules have no name of their own, so the row shows class, condition and tag
                // type together.
                var name = kind == "tagRule" ? $"{(string?)item["class"]}: {(string?)item["when"]} → {(string?)item["tagType"]}"
                    : (string?)item["name"] ?? id;
                // A layer is compared as if it had the model's id and name, so a match that
                // differs only in letter case counts as the same.
                var same = have is not null
                    && (kind == "layer" ? JsonNode.DeepEquals(have, LayerAs(item, have))
                        : JsonNode.DeepEquals(have, item));
                rows.Add((kind, id, name, have is not null, same));
            }
        }
        // Patterns are met by name, ignoring case, and count as the same only when both serialize
        // to identical text.
        var current = DraftingResources.Patterns(m);
        if ((string?)file["hatchPatterns"] is { Length: > 0 } pat)
            foreach (var p in Zensaren.Drawing.Hatch.Pat.Parse(pat).Item1)
            {
                var have = current.FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                rows.Add(("pattern", p.Name, p.Name, have is not null,
                    have is not null && Zensaren.Drawing.Hatch.Pat.Serialize([have]) == Zensaren.Drawing.Hatch.Pat.Serialize([p])));
            }
        // Material standards and graphics sets are compared by their own classes; this only passes
        // their answers on as rows.
        foreach (var ms in MaterialStandards.InFile(file))
        {
            var (have, same) = MaterialStandards.Compare(m, ms);
            rows.Add(("materialStandard", ms.Id, ms.Name, have, same));
        }
        foreach (var set in MaterialGraphicsSets.InFile(file))
        {
            var (have, same) = MaterialGraphicsSets.Compare(m, set);
            rows.Add(("materialGraphicsSet", set.Id, set.Name, have, same));
        }
        foreach (var s in (file["symbols"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var name = (string?)s["name"] ?? "";
            // Symbols are met by entity name, ignoring case; each definition is read through
            // SymbolDef and written back out before the JSON is compared.
            var have = m.OfClass("ZensarenSymbol").FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            rows.Add(("symbol", name, name, have is not null,
                have is not null && SymbolDef.From(have.Attrs["def"]) is { } h
                    && SymbolDef.From(s["def"]) is { } t
                    && JsonNode.DeepEquals(h.ToJson(), t.ToJson())));
        }
        // Nothing in the model is changed here; the same rows feed readPack, Apply Standards, and
        // the decisions Import asks for.
        return rows;
    }

    /// <summary>A file's layer, under the id and name of the model's own that it met.</summary>
    static JsonObject LayerAs(JsonObject theirs, JsonObject mine)
    {
        // A deep clone, so setting id and name does not touch the incoming file's JSON.
        var n = (JsonObject)theirs.DeepClone();
        n["id"] = mine["id"]?.DeepClone();
        n["name"] = mine["name"]?.DeepClone();
        return n;
    }

    /// <summary>The drafting part of a file — empty when the file has none.</summary>
    static JsonObject Theirs(JsonObject file)
    {
        // An absent or empty drafting object gives an empty book, so a materials-only file adds no
        // drafting entries.
        if (file["drafting"] is not JsonObject drafting || drafting.Count <= 0) return new JsonObject();
        var o = Zensaren.Drawing.Standards.ToJson(Zensaren.Drawing.Standards.Read(drafting));
        // Layers are read by DraftLayers and serialized with LayerJson, the same shape the model's
        // own layers use in the comparison.
        o["layers"] = new JsonArray(DraftLayers.InFile(drafting)
            .Select<DraftLayer, JsonObject>(DraftingResources.LayerJson).ToArray<JsonNode>());
        return o;
    }

    /// <summary>
    /// Finds the first suffix from 2 upward that is free as both id and name: id "walls" and name
    /// "Walls" give "walls-2" and "Walls (2)", or "walls-3" and "Walls (3)" when either of those is
    /// taken.
    /// </summary>
    static (string Id, string Name) Free(JsonArray list, string id, string name)
    {
        // Both sets ignore case, so "Walls (2)" and "walls (2)" count as the same name.
        var ids = list.OfType<JsonObject>().Select(x => (string?)x["id"] ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var names = list.OfType<JsonObject>().Select(x => (string?)x["name"] ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The loop stops because the list is finite and each step tries a new suffix.
        for (var i = 2; ; i++)
        {
            if (!ids.Contains($"{id}-{i}") && !names.Contains($"{name} ({i})"))
                return ($"{id}-{i}", $"{name} ({i})");
        }
    }

    // ---- registration --------------------------------------------------------------------

    // Each list of the drafting book: the kind its entries are shown as, and its key.
    static readonly (string Kind, string Key)[] Lists =
    [
        ("text", "textStyles"), ("dim", "dimStyles"), ("axis", "axisStyles"), ("tag", "tagTypes"),
        ("layer", "layers"), ("layerGroup", "layerGroups"), ("lineType", "lineTypes"),
        ("tagRule", "tagRules"), ("table", "tableStyles"),
    ];

    /// <summary>The length, in mm, that each number of a .lin is taken for — 25.4 for inches, else 1.</summary>
    internal static double LinUnit(JsonObject a)
    {
        // Only the exact strings "in", "inch" and "inches" count; any other units value, or none,
        // means millimetres.
        bool imperial = (string?)a["units"] is "in" or "inch" or "inches";
        return imperial ? 25.4 : 1d;
    }

    /// <summary>
    /// Wires the queries and commands the dialogs call, plus two Apply Standards formats that share
    /// the row and import code below.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        // ---- line types ------------------------------------------------------------------

        r.Query("standards.lineTypes", (q, _) => new JsonObject
        {
            ["builtin"] = new JsonArray(Zensaren.Drawing.Standards.LineTypes.Concat(LineStyles.Patterns).Distinct()
                .Where(n => n != "continuous" && n != "solid")
                .Select(n => (JsonNode)new JsonObject { ["name"] = n, ["description"] = Dashes.Description(n),
                    ["dashes"] = new JsonArray(Dashes.Of(n).Select(d => (JsonNode)d).ToArray()) }).ToArray()),
            ["own"] = new JsonArray((DraftingResources.Book(q.Model).LineTypes ?? Array.Empty<LineTypeDef>())
                .Select(l => (JsonNode)LineTypeJson(l)).ToArray()),
        });
        // Creates or edits one of the project's own line types; passing newName renames it and
        // repoints every use.
        r.Command("standards.setLineType", "Line type", (ctx, a) =>
        {
            // The name is trimmed and must be 1 to 64 characters after trimming.
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 and <= 64 } n ? n
                : throw new CommandException("A line type needs a name (64 characters at most).");
            // A missing, empty or too-long newName means no rename, so the entry keeps its name.
            var newName = ((string?)a["newName"])?.Trim() is { Length: > 0 and <= 64 } n2 ? n2 : name;
            // Neither the old nor the new name may be a built-in, so a project type can never hide
            // or take over one.
            foreach (var b in new[] { name, newName })
                if (Zensaren.Drawing.Standards.LineTypes.Contains(b, StringComparer.OrdinalIgnoreCase)
                    || LineStyles.Patterns.Contains(b, StringComparer.OrdinalIgnoreCase))
                    throw new CommandException("„" + b + "” is one of Zensaren's own line types.");
            var book = Zensaren.Drawing.Standards.ToJson(DraftingResources.Book(ctx.Model));
            var list = book["lineTypes"] as JsonArray ?? new JsonArray();
            // Lookup ignores case, so "Border" finds an existing "border".
            var at = list.OfType<JsonObject>().FirstOrDefault(x => string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase));
            if (newName != name && list.OfType<JsonObject>().Any(x => string.Equals((string?)x["name"], newName, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException("There is a line type „" + newName + "” already.");
            // An edit may leave out dashes and keep the stored ones; a new type without dashes is
            // refused.
            var dashes = a["dashes"] is null
                ? (at?["dashes"] as JsonArray ?? throw new CommandException("A new line type needs its dashes."))
                : a["dashes"];
            // Dashes are checked whether they come from the call or from the stored entry; a
            // missing description keeps the stored one.
            var item = LineTypeJson(new LineTypeDef(newName, newName, CheckDashes(dashes),
                ((string?)a["description"])?.Trim() is { Length: > 0 } dsc ? dsc : (string?)at?["description"]));
            // Replacing at the same index keeps the type's place in the list.
            if (at is not null) list[list.IndexOf(at)] = item; else list.Add(item);
            book["lineTypes"] = list;
            // Repoint runs on the book before WriteBook, so layers and axis styles are written
            // together with the renamed entry.
            if (newName != name) Repoint(ctx, book, name, newName);
            WriteBook(ctx, book);
            return new JsonObject { ["name"] = newName };
        });
        // Removes a project line type by name, ignoring case, and clears or resets every reference
        // to it.
        r.Command("standards.removeLineType", "Remove line type", (ctx, a) =>
        {
            var name = (string?)a["name"] ?? throw new CommandException("Which line type?");
            var book = Zensaren.Drawing.Standards.ToJson(DraftingResources.Book(ctx.Model));
            var list = book["lineTypes"] as JsonArray ?? new JsonArray();
            if (!list.OfType<JsonObject>().Any(x => string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException("The project has no such line type.");
            // The array is rebuilt from deep clones, because a JsonNode can belong to only one
            // parent array.
            book["lineTypes"] = new JsonArray(list.OfType<JsonObject>()
                .Where(x => !string.Equals((string?)x["name"], name, StringComparison.OrdinalIgnoreCase))
                .Select(x => (JsonNode)x.DeepClone()).ToArray());
            // With a null target, Repoint removes references or uses its fallbacks ("dashdot" for
            // axis styles, "continuous" for project draft layers).
            Repoint(ctx, book, name, null);
            WriteBook(ctx, book);
            return null;
        });

        // ---- .lin ------------------------------------------------------------------------

        r.Query("standards.readLin", (q, a) =>
        {
            // The parser adds a name here for each entry it leaves out, and the dialog is shown
            // that list.
            var skipped = new List<string>();
            var reads = Zensaren.Drawing.Import.LinFile.Parse((string?)a["text"] ?? "", LinUnit(a), skipped);
            var own = OwnDashes(DraftingResources.Book(q.Model).LineTypes);
            return new JsonObject
            {
                ["lineTypes"] = new JsonArray(reads.Select<Zensaren.Drawing.Import.LinFile.Read, JsonNode>(l =>
                {
                    // The same comparison the import uses, so the preview's exists and same match
                    // what importing will do.
                    var row = LinRow(l, own);
                    return new JsonObject
                    {
                        ["name"] = l.Name, ["as"] = row.Name, ["description"] = l.Description,
                        ["complex"] = l.Complex, ["builtin"] = row.Name != l.Name,
                        // The dashes, so the dialog can show the pattern before it imports.
                        ["dashes"] = new JsonArray(l.Dashes.Select(d => (JsonNode)d).ToArray()),
                        ["exists"] = row.Match != LibraryMerge.Match.New, ["same"] = row.Match == LibraryMerge.Match.Same,
                    };
                }).ToArray()),
                ["skipped"] = new JsonArray(skipped.Select(s => (JsonNode)s).ToArray()),
            };
        });
        r.Command("standards.importLin", "Import line types", (ctx, a) =>
        {
            // An optional set of file names, ignoring case; null means every line type in the
            // file.
            var only = (a["names"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            return ImportLin(ctx, (string?)a["text"] ?? "", LinUnit(a), a["choices"] as JsonObject, (string?)a["all"], only);
        });

        // ---- export --------------------------------------------------------------------

        r.Query("standards.exportLin", (q, a) =>
        {
            // Without a names list every project line type is written; names are matched ignoring
            // case.
            var only = (a["names"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            var line = (DraftingResources.Book(q.Model).LineTypes ?? Array.Empty<LineTypeDef>())
                .Where(l => only is null || only.Contains(l.Name)).ToList();
            // Refused when nothing is left to write, whether the project has none or the filter
            // matched none.
            if (line.Count == 0) throw new CommandException("The project has no line types of its own to write.");
            return new JsonObject
            {
                ["text"] = Zensaren.Drawing.Import.LinFile.Write(line.Select(l => (l.Name, l.Description, (double[]?)l.Dashes))),
                ["file"] = "zensaren.lin",
            };
        });
        r.Query("standards.export", (q, a) =>
        {
            // Non-string items in either list are dropped by OfType.
            var matStandards = (a["materialStandards"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            var matSets = (a["materialGraphicsSets"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            // Only the exact value "materialGraphics" asks for a materials-only file.
            var o = Export(q.Model, (string?)a["name"], matStandards, (string?)a["only"] == "materialGraphics", matSets);
            var r = new JsonObject { ["text"] = o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) };
            // The download name is the given name, or "standards", with the .lapinstandards
            // extension.
            r["file"] = ((string?)a["name"] is { Length: > 0 } n ? n : "standards") + ".lapinstandards";
            return r;
        });

        // ---- bring standards from another .lapinstandards --------------------------------

        r.Query("standards.readPack", (q, a) =>
        {
            // Reading alone changes nothing; the rows let the dialog ask about each conflict
            // before importFrom runs.
            var file = ReadFile((string?)a["text"] ?? "");
            return new JsonObject
            {
                ["name"] = (string?)file["name"],
                ["entries"] = new JsonArray(Compare(q.Model, file).Select<(string Kind, string Id, string Name, bool Exists, bool Same), JsonNode>(e =>
                    new JsonObject { ["kind"] = e.Kind, ["id"] = e.Id, ["name"] = e.Name, ["exists"] = e.Exists, ["same"] = e.Same }).ToArray()),
                ["options"] = (file["objectStyles"] is not null || file["penTable"] is not null || file["symbolSlots"] is not null || file["dimensionRules"] is not null),
                ["materialStandards"] = new JsonArray(MaterialStandards.InFile(file).Select<MaterialStandard, JsonNode>(ms =>
                {
                    // Each material standard's summary is given its comparison result and whether
                    // a built-in of that id exists.
                    var (have, same) = MaterialStandards.Compare(q.Model, ms);
                    var o = ms.Summary();
                    // Whether this one comes with Zensaren.
                    o["builtin"] = MaterialStandard.FindBuiltIn(ms.Id) is not null;
                    o["exists"] = have; o["same"] = same;
                    return o;
                }).ToArray()),
                ["materialGraphicsSets"] = new JsonArray(MaterialGraphicsSets.InFile(file).Select<MaterialGraphicsSets.Set, JsonNode>(set =>
                {
                    var (have, same) = MaterialGraphicsSets.Compare(q.Model, set);
                    return new JsonObject { ["id"] = set.Id, ["name"] = set.Name, ["entries"] = set.Entries.Count,
                        ["exists"] = have, ["same"] = same };
                }).ToArray()),
            };
        });
        // Options come in only when the argument is a JSON true; a string or any other value
        // leaves them out.
        r.Command("standards.importFrom", "Import drafting standards", (ctx, a) =>
        {
            var file = ReadFile((string?)a["text"] ?? "");
            return Import(ctx, file, a["choices"] as JsonObject, (string?)a["all"],
                withOptions: a["options"] is JsonValue v2 && v2.TryGetValue<bool>(out var b2) && b2);
        });

        // ---- Apply Standards -------------------------------------------------------------

        r.Service<ILibraryFormat>(new LibraryFormat(Spec,
            (q, text) => Rows(q.Model, ReadFile(text)), (ctx, text, choices, all) => Import(ctx, ReadFile(text), choices, all, true)));
        // The .lin format takes the file's numbers as millimetres and imports every line type,
        // with no name filter.
        r.Service<ILibraryFormat>(new LibraryFormat(LibraryFile.Of("autocad-lin"),
            (q, text) => LinRows(q.Model, text), (ctx, text, choices, all) => ImportLin(ctx, text, 1, choices, all, null)));
    }

    static JsonObject ImportLin(ICommandContext ctx, string text, double unit,
        JsonObject? choices, string? all, IReadOnlySet<string>? only)
    {
        // Parsed without a skipped list, so unreadable entries are passed over without a report.
        var reads = Zensaren.Drawing.Import.LinFile.Parse(text, unit);
        if (reads.Count == 0)
            throw new CommandException("The file has no line types Zensaren can read (a .lin file: *NAME, then A, dash, -gap, …).");
        var book = Zensaren.Drawing.Standards.ToJson(DraftingResources.Book(ctx.Model));
        var list = book["lineTypes"] as JsonArray ?? new JsonArray();
        var tally = new LibraryMerge.Tally();
        // Both helpers read the live list, so a type added earlier in this loop is seen by a later
        // entry with the same name.
        JsonObject? At(string n) => list.OfType<JsonObject>().FirstOrDefault(x => string.Equals((string?)x["name"], n, StringComparison.OrdinalIgnoreCase));
        // A stored type without a dashes array yields an empty array, which never matches a file
        // pattern, and a non-numeric dash becomes NaN, which never compares equal.
        double[]? DashesOf(string n) => At(n) is not { } own ? null
            : own["dashes"] is JsonArray a ? a.Select(d => Json.Number(d) ?? double.NaN).ToArray() : Array.Empty<double>();
        foreach (var l in reads)
        {
            // The filter tests the file's own name, not the name after OwnName.
            if (only is not null && !only.Contains(l.Name)) continue;
            var row = LinRow(l, DashesOf);
            var name = row.Name;
            var at = At(name);
            // The incoming entry is stored under the shifted name, so a file type named like a
            // built-in lands beside the built-in.
            var incoming = LineTypeJson(new LineTypeDef(name, name, l.Dashes, l.Description));
            // Decide is given the row keyed by the file's name and returns add, same, skip or
            // both; anything else replaces the stored entry.
            switch (LibraryMerge.Decide(row, choices, all))
            {
                case "add": list.Add(incoming); tally.Added++; break;
                case "same": tally.Kept++; break;
                case "skip": tally.Skipped++; break;
                case "both":
                    // Only the name half of Free is used, since a line type's id is its name:
                    // "Border" becomes "Border (2)".
                    var (_, renName) = Free(list, name, name);
                    list.Add(LineTypeJson(new LineTypeDef(renName, renName, l.Dashes, l.Description)));
                    tally.Added++; tally.Renamed.Add(renName); break;
                default:
                    // Replacement keeps the stored entry's position in the list.
                    list[list.IndexOf(at!)] = incoming; tally.Updated++; break;
            }
        }
        // The book is written once after the loop, so all accepted line types go in together.
        book["lineTypes"] = list;
        WriteBook(ctx, book);
        return tally.ToJson();
    }

    /// <summary>
    /// Merges a standards file: book lists first, then options, hatch patterns, symbols, material
    /// sections, and finally project-level options; the counts from every stage are added into one
    /// summary.
    /// </summary>
    static JsonObject Import(ICommandContext ctx, JsonObject file, JsonObject? choices, string? all, bool withOptions)
    {
        int added = 0, updated = 0, kept = 0, skipped = 0;
        var renamed = new List<string>();
        var ours = Theirs(file);
        // Incoming entries are added to this JSON copy and written once, after every list has been
        // merged.
        var book = Zensaren.Drawing.Standards.ToJson(DraftingResources.Book(ctx.Model));
        foreach (var (kind, list) in Lists)
        {
            var mine = book[list] as JsonArray ?? new JsonArray();
            var theirs = ours[list] as JsonArray ?? new JsonArray();
            foreach (var item in theirs.OfType<JsonObject>())
            {
                // Entries are met by id, or by name when they have none, ignoring case, as in
                // Compare.
                var id = (string?)item["id"] ?? (string?)item["name"] ?? "";
                var have = mine.OfType<JsonObject>().FirstOrDefault(x =>
                    string.Equals((string?)x["id"] ?? (string?)x["name"], id, StringComparison.OrdinalIgnoreCase));
                // A new entry is deep-cloned because it still belongs to the incoming file's
                // array.
                if (have is null) { mine.Add(item.DeepClone()); added++; continue; }
                // A layer that matches takes the model's id and name, so only its content can
                // cause a conflict.
                var candidate = kind == "layer" ? LayerAs(item, have) : item;

                // Equal entries are counted as kept without asking, so only real differences go to
                // Decide.
                if (JsonNode.DeepEquals(have, candidate)) { kept++; continue; }
                var state = LibraryMerge.Decide(Row(kind, id, id, true, false), choices, all);
                if (state == "skip") { skipped++; continue; }
                if (state == "both")
                {
                    var copy = (JsonObject)candidate.DeepClone();
                    var (newId, newName) = Free(mine, id, (string?)candidate["name"] ?? id);
                    // Line types and layers take the new name as their id too; other kinds get the
                    // "-n" id from Free.
                    copy["id"] = kind is "lineType" or "layer" ? newName : newId;
                    copy["name"] = newName;
                    mine.Add(copy); added++; renamed.Add(newName);
                    continue;
                }
                // Replacing at the same index keeps the list order, and the clone detaches it from
                // the incoming file.
                mine[mine.IndexOf(have)] = candidate.DeepClone(); updated++;
            }
            book[list] = mine;
        }
        if (withOptions)
        {
            // Each measurement option present in the file overwrites the model's value; options
            // the file leaves out stay as they are.
            foreach (var k in new[] { "units", "lineCap", "areaRounding", "suppressZeros",
                "levelDecimals", "levelZeros", "dimAutoText", "dimTextLeader", "sectionMarkSize", "sectionMarkText", "elevationMarkSize", "elevationMarkText",
                "scales", "planScale", "sectionScale", "elevationScale",
                "defaultAxisStyle", "dateFormat", "floorSlopeMarks", "drawingLang", "materialKeyFormat",
                "clearHeightLessThreshold" })
                if (ours[k] is not null) book[k] = ours[k]!.DeepClone();
        }
        // These two settings follow the same rule and are copied only when options are taken.
        if (withOptions)
            foreach (var k in new[] { "calloutLine", "insetFrame" })
                if (ours[k] is not null) book[k] = ours[k]!.DeepClone();

        // The book is written before the hatch patterns and symbols, which go to the project
        // entity rather than the book.
        WriteBook(ctx, book);

        if ((string?)file["hatchPatterns"] is { Length: > 0 } pat)
        {
            // Patterns are merged as parsed objects and the whole set is serialized back into the
            // project's one text blob.
            var mine = DraftingResources.Patterns(ctx.Model).ToList();
            foreach (var p in Zensaren.Drawing.Hatch.Pat.Parse(pat).Item1)
            {
                var i = mine.FindIndex(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    mine.Add(p); added++; continue;
                }
                // Patterns with equal serialized text are kept without asking, matching how
                // Compare marks them the same.
                if (Zensaren.Drawing.Hatch.Pat.Serialize([mine[i]]) == Zensaren.Drawing.Hatch.Pat.Serialize([p])) { kept++; continue; }
                var state = LibraryMerge.Decide(Row("pattern", p.Name, p.Name, true, false), choices, all);
                if (state == "skip") { skipped++; continue; }
                if (state == "both")
                {
                    // Pattern copies get an underscore suffix: "BRICK" becomes "BRICK_2", or
                    // "BRICK_3" when "BRICK_2" is taken.
                    int n = 2;
                    while (mine.Any(x => string.Equals(x.Name, $"{p.Name}_{n}", StringComparison.OrdinalIgnoreCase))) n++;
                    mine.Add(p with { Name = $"{p.Name}_{n}" }); added++; renamed.Add($"{p.Name}_{n}"); continue;
                }
                mine[i] = p; updated++;
            }
            // The project is fetched again here, because WriteBook may have replaced it since the
            // start of this import.
            var pe = Project(ctx.Model);
            var pa = pe.CloneAttrs();
            pa["hatchPatterns"] = Zensaren.Drawing.Hatch.Pat.Serialize(mine);
            ctx.Replace(pe.With(attrs: pa));
        }


        // Symbols — the same Import command a drawing's own symbols list uses.
        if (file["symbols"] is JsonArray sy && sy.Count > 0)
        {
            // The symbols are wrapped as a zensaren-symbols file so that Symbols.Import does the
            // merge. Its counts are then added to this import's totals.
            var text = new JsonObject { ["format"] = "zensaren-symbols", ["version"] = 1, ["symbols"] = sy.DeepClone() }.ToJsonString();
            // Only conflicting symbols get a decision, keyed as Symbols.Import expects; new and
            // equal ones are left to it.
            var names = new JsonObject();
            foreach (var row in Symbols.Rows(ctx.Model, Symbols.Read(text), "").Where(x => x.Conflict)) names[row.Key] = LibraryMerge.Decide(Row("symbol", row.Key, row.Key, true, false), choices, all);
            var done = Symbols.Import(ctx, text, names, null, null);
            // Missing counts in the result count as zero.
            added += (int?)done["added"] ?? 0; updated += (int?)done["updated"] ?? 0;
            kept += (int?)done["kept"] ?? 0; skipped += (int?)done["skipped"] ?? 0;
            renamed.AddRange((done["renamed"] as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>());
        }

        // Both material importers take the running counters by reference, so their work shows in
        // the same summary.
        MaterialStandards.Import(ctx, file, Plan, ref added, ref updated, ref kept, ref skipped, renamed);
        MaterialGraphicsSets.Import(ctx, file, Plan, ref added, ref updated, ref kept, ref skipped, renamed);
        // A local function, callable above its declaration; it asks Decide about a material entry
        // keyed by kind and id.
        string? Plan(string kind, string id) => LibraryMerge.Decide(Row(kind, id, id, true, false), choices, all);

        // Runs after the symbols import, so a slot can point at a symbol that came in with this
        // same file.
        if (withOptions)
        {
            var pe = Project(ctx.Model);
            var pa = pe.CloneAttrs();
            // These three sections replace the model's whole, with no per-entry merge.
            if (file["objectStyles"] is JsonObject os) pa["objectStyles"] = os.DeepClone();
            if (file["penTable"] is JsonObject pt) pa["penTable"] = pt.DeepClone();
            if (file["dimensionRules"] is JsonObject dr) pa["dimensionRules"] = dr.DeepClone();
            if (file["symbolSlots"] is JsonObject ssl)
            {
                // A built-in symbol is by name and needs no entity, so it comes across as it comes.
                var slots = pa["symbolSlots"] is JsonObject ownSlots ? (JsonObject)ownSlots.DeepClone() : new JsonObject();
                foreach (var (k, v) in ssl)
                {
                    // Slots that SymbolSlots does not know, and empty values, are passed over.
                    if (!SymbolSlots.Known(k)) continue;
                    var named = (string?)v;
                    if (string.IsNullOrEmpty(named)) continue;
                    // A name that is neither built-in nor a symbol in the model finds no id, and
                    // that slot keeps its old value.
                    var id = BuiltinSymbols.Is(named) ? named
                        : ctx.Model.OfClass("ZensarenSymbol").FirstOrDefault(e => e.Name.Equals(named, StringComparison.OrdinalIgnoreCase))?.Id;
                    if (id is not null) slots[k] = id;
                }
                // An empty result leaves the project's symbol slots untouched rather than writing
                // an empty object.
                if (slots.Count > 0) pa["symbolSlots"] = slots;
            }
            ctx.Replace(pe.With(attrs: pa));
        }

        // The same keys as the line-type tally, so callers can show either summary the same way.
        return new JsonObject { ["added"] = added, ["updated"] = updated, ["kept"] = kept, ["skipped"] = skipped,
            ["renamed"] = new JsonArray(renamed.Select(x => (JsonNode)x).ToArray()) };
    }
}
