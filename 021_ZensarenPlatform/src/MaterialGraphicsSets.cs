using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Material graphics sets: named lists of <c>entries</c>, in which an entry matching a material's
/// <c>{ id, name, category }</c> supplies the section / plan / elevation graphics the material's own record does
/// not state. Two sets come shipped, «Structure» and «MEP». A project keeps its own sets in its
/// <c>materialGraphicsSets</c> attribute; changes are commands.
/// </summary>
public static class MaterialGraphicsSets
{
    /// <summary>The project's own sets, where it keeps some</summary>
    public const string Key = "materialGraphicsSets";

    /// <summary>The two built-ins, by id</summary>
    public const string StructureId = "structure", MepId = "mep";

    /// <summary>A set's fields</summary>
    private static readonly HashSet<string> SetFields = ["id", "name", "entries"];

    /// <summary>An entry's fields — match, and then the graphics per kind</summary>
    private static readonly HashSet<string> EntryFields = ["match", "section", "plan", "elevation"];

    /// <summary>A match's fields</summary>
    private static readonly HashSet<string> MatchFields = ["material", "materialName", "category"];

    /// <summary>The built-in sets: «Structure», hatches and fills by a material's name and category, and «MEP»,
    /// every material halftone with grey lines.</summary>
    private const string BuiltInJson = """
        [
          { "id": "structure", "name": "Structure", "entries": [
            { "match": { "materialName": "block|\\bcmu\\b|aac|ytong|aerated|\\bbca\\b|boltari|blocuri" }, "section": { "hatch": "MASONRY" } },
            { "match": { "materialName": "concrete|beton|screed|sapa|reinforced|armat|c\\d\\d/" }, "section": { "hatch": null, "fill": "#999999" } },
            { "match": { "materialName": "brick|masonry|clinker|stone|caramid|zidari|piatra" }, "section": { "hatch": "MASONRY" } },
            { "match": { "category": "Finish" }, "section": { "hatch": null, "fill": null } },
            { "match": { "category": "Insulation" }, "section": { "halftone": true } }
          ] },
          { "id": "mep", "name": "MEP", "entries": [
            { "match": {}, "section": { "hatch": null, "fill": null, "halftone": true, "cutLine": { "color": "#999999" }, "separatorLine": { "color": "#999999" } },
              "elevation": { "hatch": null, "fill": null } }
          ] }
        ]
        """;

    /// <summary>A set of graphics: an id, a name, and its entries</summary>
    public sealed record Set(string Id, string Name, IReadOnlyList<Entry> Entries, JsonObject Json)
    {
        /// <summary>The entry that decides a material: the most specific one that matches, the first among equals</summary>
        public Entry? For(string materialId, string name, string category)
        {
            var folded = Fold(name);
            Entry? best = null;
            foreach (var entry in Entries)
                if (best is null || entry.Specificity > best.Specificity)
                    if (entry.Matches(materialId, folded, category))
                        best = entry;
            return best;
        }
    }

    /// <summary>Folds a name for matching</summary>
    private static string Fold(string name) => MaterialStandard.FoldText(MaterialGraphics.Normalise(name), "all");

    /// <summary>Reads one set from its file's form</summary>
    public static Set Read(JsonObject o)
    {
        foreach (var (key, _) in o)
            if (!SetFields.Contains(key))
                throw new FormatException($"„{key}” is not a field of a material graphics set (id, name, entries).");
        // Ids of 1 to 80 characters and names of 1 to 120 after trimming are accepted; surrounding
        // spaces are dropped from what is stored.
        var id = ((string?)o["id"])?.Trim() is { Length: > 0 and <= 80 } i ? i
                 : throw new FormatException("A material graphics set needs an id.");
        var name = ((string?)o["name"])?.Trim() is { Length: > 0 and <= 120 } n ? n
                 : throw new FormatException("A material graphics set needs a name (120 characters at most).");
        var entries = new List<Entry>();
        var json = new JsonArray();
        var number = 0;
        // A missing or non-array «entries» reads as an empty set, which matches nothing.
        foreach (var e in o["entries"] as JsonArray ?? new JsonArray())
        {
            number++;
            var entry = ReadEntry(e as JsonObject ?? throw new FormatException($"Entry {number} of „{name}” is not an object."),
                $"„{name}”, entry {number}");
            entries.Add(entry);
            json.Add(entry.Json.DeepClone());
        }
        // The limit is checked after every entry has been read, so a bad entry past the two
        // hundredth still reports its own error first.
        if (entries.Count > 200)                                         // a book, not a database
            throw new FormatException($"„{name}” has more than 200 entries.");
        // The stored Json is rebuilt from the normalised entries, so unknown-free, trimmed fields
        // are what is written back and compared.
        return new Set(id, name, entries, new JsonObject { ["id"] = id, ["name"] = name, ["entries"] = json });
    }

    private static Entry ReadEntry(JsonObject o, string where)
    {
        foreach (var (key, _) in o)
            if (!EntryFields.Contains(key))
                throw new FormatException($"{where}: „{key}” is not a field of an entry (match, section, plan, elevation).");
        // A match of null or absent becomes the empty match, which stands for every material; any
        // other non-object is refused.
        var match = o["match"] as JsonObject
                    ?? (o["match"] == null ? new JsonObject() : throw new FormatException($"{where}: match is {{material?, materialName?, category?}}."));
        foreach (var (key, _) in match)
            if (!MatchFields.Contains(key))
                throw new FormatException($"{where}: „{key}” is not a field of match (material, materialName, category).");

        var materialText = ((string?)match["material"])?.Trim();
        string? material = materialText is { Length: > 0 } ? materialText : null;
        var materialNameText = ((string?)match["materialName"])?.Trim();
        string? materialName = materialNameText is { Length: > 0 } ? materialNameText : null;
        // The limit applies to the trimmed text, before folding.
        if (materialName is { Length: > 200 })
            throw new FormatException($"{where}: a material name is 200 characters at most.");

        var categoryText = ((string?)match["category"])?.Trim();
        // The category is stored in the standard's own spelling, so «finish» is kept as «Finish».
        string? category = categoryText is { Length: > 0 } c
            ? MaterialStandard.Categories.FirstOrDefault(x => x.Equals(c, StringComparison.OrdinalIgnoreCase))
              ?? throw new FormatException($"{where}: „{c}” is not a category ({string.Join(", ", MaterialStandard.Categories)}).")
            : null;

        // The pattern is checked at reading, so a mistake shows here rather than when drawing.
        Regex? nameRe = null;
        if (materialName is not null)
            try
            {
                // The pattern is folded the same way as names are at matching, so a pattern and a
                // name written differently still meet.
                nameRe = MaterialStandard.NameExpression(MaterialStandard.FoldText(materialName, "all"));
            }
            catch (ArgumentException ex)
            {
                throw new FormatException($"{where}: „{materialName}” is not a valid name expression ({ex.Message}).");
            }

        var norm = new JsonObject();
        if (material is not null) norm["material"] = material;
        if (materialName is not null) norm["materialName"] = materialName;
        if (category is not null) norm["category"] = category;
        var normalised = new JsonObject { ["match"] = norm };
        // Only known kinds are copied; an object under a kind is kept as given, its graphics
        // checked later by Checked.
        foreach (var kind in MaterialGraphics.Kinds)
            if (o[kind] is JsonObject part)
                normalised[kind] = part.DeepClone();
            else if (o[kind] != null)
                throw new FormatException($"{where}: {kind} is a kind of view's graphics, as a material's.");

        return new Entry
        {
            Material = material, MaterialName = materialName, Category = category, NameRe = nameRe,
            Json = normalised,
        };
    }

    /// <summary>One entry of a set: its conditions are all AND-ed, and an empty <c>match</c> stands for every
    /// material</summary>
    public sealed class Entry
    {
        public string? Material { get; init; }
        public string? MaterialName { get; init; }
        public string? Category { get; init; }
        internal Regex? NameRe { get; init; }
        public required JsonObject Json { get; init; }

        /// <summary>How specific the entry is: a material beats a name, a name beats a category, a category beats
        /// an empty match</summary>
        public int Specificity => Material is not null ? 3 : MaterialName is not null ? 2 : Category is not null ? 1 : 0;

        /// <summary>The entry matches a material: all its conditions hold; the name is matched folded</summary>
        public bool Matches(string materialId, string folded, string category)
        {
            if (Material is not null && !string.Equals(Material, materialId, StringComparison.Ordinal)) return false;
            // The category compares without case, while a material id must match exactly.
            if (Category is not null && !string.Equals(Category, category, StringComparison.OrdinalIgnoreCase)) return false;
            if (NameRe is not null)
                try
                {
                    if (!NameRe.IsMatch(folded)) return false;
                }
                catch (RegexMatchTimeoutException)
                {
                    // A name expression that runs too long matches nothing
                    return false;
                }
            return true;
        }

        /// <summary>The entry's graphics of one kind, at the drawing's scale</summary>
        public ViewGraphics For(string kind, double? scale) => MaterialGraphics.OwnOf(Json, kind, scale).Item1;
    }

    /// <summary>The built-in sets — «Structure» and «MEP», read once</summary>
    private static readonly Lazy<IReadOnlyList<Set>> Shipped = new(() =>
        [..((JsonArray)JsonNode.Parse(BuiltInJson)!).OfType<JsonObject>().Select(Read)]);

    /// <summary>The sets read from a project's own value, per node: a changed value is a new node and is read
    /// again</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JsonNode, List<Set>> Parsed = new();

    /// <summary>The built-ins</summary>
    public static IReadOnlyList<Set> BuiltIns => Shipped.Value;

    /// <summary>All sets a project's graphics use: its own where it keeps them (ill-formed ones left out), else the
    /// built-ins where its standards ask for them, else none</summary>
    public static IReadOnlyList<Set> All(Zensaren.Model.Entity? project)
    {
        // A project with no own array, or no project at all, falls back to the built-ins only when
        // its standards ask for the new look; otherwise no set applies.
        if (project?.Attrs[Key] is not JsonArray a)
            return MaterialStandards.NewLook(project) ? BuiltIns : [];
        // The table is keyed on the array node itself, so a replaced attribute is read afresh and
        // the old entry goes with its node; sets that fail to read are dropped here rather than
        // failing the drawing.
        return Parsed.GetValue(a, n => [..((JsonArray)n).OfType<JsonObject>().Select(TryRead).OfType<Set>()]);
    }

    /// <summary>All sets a model's graphics use</summary>
    public static IReadOnlyList<Set> All(IModelView m) => All(Spatial.Project(m));

    private static Set? TryRead(JsonObject o)
    {
        try
        {
            return Read(o);
        }
        catch (FormatException)
        {
            // A malformed set is left out
            return null;
        }
    }

    /// <summary>A set of the model by id</summary>
    public static Set? Find(IModelView m, string? id) =>
        id is null ? null
        : All(m).FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The category a material is seen as: its own statement, else the cut rule's for its name, else the
    /// elevation rule's</summary>
    public static string? CategoryOf(Entity? material, string name, MaterialStandard standard)
    {
        return material?.Str("category")
               ?? standard.CutRule(name, null)?.Category
               ?? standard.ElevationRule(name, null)?.Category;
    }

    /// <summary>Reads a set for a command and checks it: its entries' graphics resolve in this model, and a
    /// material named in one is one of the model's materials</summary>
    public static Set Checked(IModelView m, JsonObject? given)
    {
        Set s;
        try
        {
            // A null object passes through and fails inside Read's field loop, not as a
            // FormatException, so callers pass a set's object.
            s = Read(given!);
        }
        catch (FormatException e)
        {
            throw new CommandException(e.Message);
        }
        var json = new JsonArray();
        for (var i = 0; i < s.Entries.Count; i++)
        {
            var entry = (JsonObject)s.Entries[i].Json.DeepClone();
            var where = $"„{s.Name}”, entry {i + 1}";
            var material = s.Entries[i].Material;
            if (material is not null && m.Get(material) is not { Class: "IfcMaterial" })
                throw new CommandException($"{where}: there is no material {material}.");
            foreach (var kind in MaterialGraphics.Kinds)
                if (entry[kind] is JsonObject part)
                    entry[kind] = DraftingResources.CheckStandardGraphics(m, part, $"{where}, {kind}");
            json.Add(entry);
        }
        try
        {
            // The checked graphics may differ from what was given, so the set is read once more to
            // build its entries and Json from the checked form rather than the first reading.
            return Read(new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["entries"] = json });
        }
        catch (FormatException e)
        {
            throw new CommandException(e.Message);
        }
    }

    private static Entity Project(IModelView m) => Spatial.Project(m) ?? throw new CommandException("The model has no project.");

    private static void Write(ICommandContext ctx, IEnumerable<Set> sets)
    {
        var project = Project(ctx.Model);
        var attrs = project.CloneAttrs();
        attrs[Key] = new JsonArray([..sets.Select(s => (JsonNode)s.Json.DeepClone())]);
        ctx.Replace(project.With(attrs: attrs));
    }

    private static string FreeId(IReadOnlyList<Set> sets, string name)
    {
        bool Taken(string id) => sets.Any(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        // «Main Walls!» becomes «main-walls»; a name with no letters or digits becomes «set», and
        // a taken id gets «-2», «-3» and so on.
        var basic = Regex.Replace(MaterialStandard.FoldText(name.Trim().ToLowerInvariant(), "all"),
                "[^a-z0-9]+", "-").Trim('-');
        if (basic.Length == 0) basic = "set";
        // Cutting at 60 can leave a trailing hyphen, which is trimmed so the suffix joins cleanly.
        if (basic.Length > 60) basic = basic[..60].TrimEnd('-');
        if (!Taken(basic)) return basic;
        var n = 2;
        while (Taken($"{basic}-{n}")) n++;
        return $"{basic}-{n}";
    }

    private static JsonObject Summary(IModelView m, Set s) => new()
    {
        ["id"] = s.Id, ["name"] = s.Name, ["entries"] = ((JsonObject)s.Json)["entries"]!.DeepClone(),
        ["builtIn"] = BuiltIns.Any(b => b.Id == s.Id),
        ["edited"] = BuiltIns.FirstOrDefault(b => b.Id == s.Id) is { } shipped && !JsonNode.DeepEquals(shipped.Json, s.Json),
        // The styles that use this set — every consumer names it, so one place says what editing it leaves
        ["styles"] = new JsonArray([..ViewStyles.All(m).Where(st => string.Equals(st.MaterialGraphicsSet, s.Id, StringComparison.OrdinalIgnoreCase)).Select(st => (JsonNode)st.Id)]),
    };

    /// <summary>A set in a file's form: an exact material's match becomes a match on its folded name</summary>
    public static JsonObject ForFile(IModelView m, Set s)
    {
        var json = (JsonObject)s.Json.DeepClone();
        var entries = json["entries"] as JsonArray ?? [];
        foreach (var e in entries.OfType<JsonObject>().ToList())
        {
            if (e["match"] is not JsonObject match) continue;
            if ((string?)match["material"] is not { } id) continue;
            // An entry for a material missing from this model is left out of the file, as it would
            // otherwise match more widely than before; only an existing material becomes an anchored,
            // escaped name.
            if (m.Get(id) is not { } material) { entries.Remove(e); continue; }
            match.Remove("material");
            match["materialName"] = "^" + Regex.Escape(Fold(material.Name)) + "$";
        }
        return json;
    }

    /// <summary>The model's sets for a file — the chosen ones by id, or by <c>null</c> all but the unchanged
    /// built-ins</summary>
    public static JsonArray? FileSection(IModelView m, IReadOnlyList<string>? ids = null)
    {
        var all = All(m);
        // With no ids, a set identical to a built-in under any id is left out; with ids, an
        // unknown one fails the whole export.
        List<Set> sets = ids is null
            ? [..all.Where(s => !BuiltIns.Any(b => JsonNode.DeepEquals(b.Json, s.Json)))]
            : [..ids.Select(id => all.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                                  ?? throw new CommandException($"There is no material graphics set „{id}”."))];
        return sets.Count == 0 ? null : new JsonArray([..sets.Select(s => (JsonNode)ForFile(m, s))]);
    }

    /// <summary>The sets a file carries</summary>
    public static List<Set> InFile(JsonObject file)
    {
        var sets = new List<Set>();
        // Non-object items are skipped quietly, while one set that fails to read stops the whole
        // import.
        foreach (var node in file[Key] as JsonArray ?? [])
            if (node is JsonObject o)
                try { sets.Add(Read(o)); }
                catch (FormatException e) { throw new CommandException($"A material graphics set of the file cannot be read: {e.Message}"); }
        return sets;
    }

    /// <summary>Does the model keep this set already, and is it the same in the file's form</summary>
    public static (bool exists, bool same) Compare(IModelView m, Set s)
    {
        var existing = Find(m, s.Id);
        // The model's set is put in file form before comparing, because a file never holds an
        // exact material id; comparing the raw Json would call every set with a material match
        // different.
        return (existing is not null, existing is not null && JsonNode.DeepEquals(ForFile(m, existing), s.Json));
    }

    /// <summary>Brings a file's sets in, one command: the choice decides about one the model already has
    /// differently</summary>
    public static void Import(ICommandContext ctx, JsonObject file, Func<string, string, string> choice,
        ref int added, ref int updated, ref int kept, ref int skipped, List<string> renamed)
    {
        var incoming = InFile(file);
        if (incoming.Count == 0) return;
        // Once anything is written, the project keeps this whole list, built-ins included, as its
        // own; from then on All no longer consults the shipped sets.
        var list = All(ctx.Model).ToList();                          // the project's own plus built-ins
        var changed = false;
        foreach (var set in incoming)
        {
            var (exists, same) = Compare(ctx.Model, set);
            if (!exists)
            {
                // Checked refuses a material id absent from this model, so a new set from a file
                // fails the import rather than being added partly.
                list.Add(Checked(ctx.Model, set.Json));              // id and name as the file names them
                added++;
                changed = true;
            }
            else if (same)
                kept++;
            else
            {
                // «both» writes the file's set under a fresh id and, where taken, a fresh name
                var answer = choice("materialGraphicsSet", set.Id);
                if (answer == "skip")
                {
                    skipped++;
                    continue;
                }
                if (answer == "both")
                {
                    var twin = (JsonObject)set.Json.DeepClone();
                    // The fresh id is derived from the incoming id as if it were a name, so
                    // «walls» can become «walls-2».
                    twin["id"] = FreeId(list, set.Id);
                    var name = list.Any(s => s.Name.Equals(set.Name, StringComparison.OrdinalIgnoreCase))
                        ? LibraryMerge.FreeName(n => list.Any(s => s.Name.Equals(n, StringComparison.OrdinalIgnoreCase)), set.Name)
                        : set.Name;
                    twin["name"] = name;
                    list.Add(Checked(ctx.Model, twin));
                    added++;
                    // Only the name is reported, even where it stays the file's own.
                    renamed.Add(name);
                    changed = true;
                }
                else
                {
                    // Compare found the set by id through Find, over the same list, so the index
                    // is never negative here.
                    var i = list.FindIndex(s => string.Equals(s.Id, set.Id, StringComparison.OrdinalIgnoreCase));
                    list[i] = Checked(ctx.Model, set.Json);
                    updated++;
                    changed = true;
                }
            }
        }
        // Nothing is written when every set was kept or skipped, so such an import leaves the
        // project unchanged.
        if (changed) Write(ctx, list);
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("materialGraphicsSet.list", (q, _) => new JsonObject
        {
            ["sets"] = new JsonArray([.. All(q.Model).Select(s => (JsonNode)Summary(q.Model, s))]),
            ["categories"] = new JsonArray([.. MaterialStandard.Categories.Select(c => (JsonNode)c)]),
        });

        // «materialGraphicsSet.create»: a name, an optional «from» (a set's or a built-in's entries — the way to
        // edit a built-in as one's own copy) or explicit «entries»; an empty set is where one starts otherwise
        r.Command("materialGraphicsSet.create", "New material graphics set", (ctx, a) =>
        {
            var sets = All(ctx.Model).ToList();
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n
                     : throw new CommandException("A material graphics set needs a name.");
            // Names are unique without case; the id is made free separately, so two sets never
            // share either.
            if (sets.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException($"There is a material graphics set „{name}” already.");
            JsonNode entries;
            // Explicit entries win over «from»; with neither, the set starts empty.
            if (a["entries"] is not JsonArray given)
                entries = (string?)a["from"] is not { } from ? new JsonArray()
                        : (sets.FirstOrDefault(s => string.Equals(s.Id, from, StringComparison.OrdinalIgnoreCase))
                           ?? throw new CommandException("There is no such material graphics set."))
                          .Json["entries"]!.DeepClone();
            else entries = given.DeepClone();
            var set = Checked(ctx.Model, new JsonObject
            {
                ["id"] = FreeId(sets, name), ["name"] = name,
                ["entries"] = entries,
            });
            sets.Add(set);
            Write(ctx, sets);
            return new JsonObject { ["id"] = set.Id };
        });

        // «materialGraphicsSet.update»: a new name and/or new entries; a changed built-in is kept as the
        // project's own
        r.Command("materialGraphicsSet.update", "Change material graphics set", (ctx, a) =>
        {
            var sets = All(ctx.Model).ToList();
            // A missing id matches no set, since no set has a null id, and reports no such set.
            var at = sets.FindIndex(s => string.Equals(s.Id, (string?)a["id"], StringComparison.OrdinalIgnoreCase));
            if (at < 0) throw new CommandException("There is no such material graphics set.");
            var json = (JsonObject)sets[at].Json.DeepClone();
            if (a.ContainsKey("name"))
            {
                var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n
                         : throw new CommandException("A material graphics set needs a name.");
                // The set's own current name is not counted, so a change of case alone is allowed.
                if (sets.Where((_, i) => i != at).Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new CommandException($"There is a material graphics set „{name}” already.");
                json["name"] = name;
            }
            if (a.ContainsKey("entries"))
                json["entries"] = (a["entries"] as JsonArray
                                   ?? throw new CommandException("entries is a list: [{match, section?, plan?, elevation?}].")).DeepClone();
            // A built-in changed here is written with the rest and becomes the project's own under
            // the same id.
            sets[at] = Checked(ctx.Model, json);
            Write(ctx, sets);
            return null;
        });

        r.Command("materialGraphicsSet.delete", "Delete material graphics set", (ctx, a) =>
        {
            var sets = All(ctx.Model).ToList();
            var at = sets.FindIndex(s => string.Equals(s.Id, (string?)a["id"], StringComparison.OrdinalIgnoreCase));
            if (at < 0) throw new CommandException("There is no such material graphics set.");
            var id = sets[at].Id;
            sets.RemoveAt(at);
            // The sets are written before the styles are told, so a style never points at a set
            // that Write still keeps.
            Write(ctx, sets);
            // No style is left pointing at a set that is not there
            ViewStyles.ForgetMaterialSet(ctx, id);
            return null;
        });
    }
}
