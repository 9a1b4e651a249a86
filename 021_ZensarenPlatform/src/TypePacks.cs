/*
 * Exports chosen type entities as a JSON type pack and imports such packs into the current
 * project. Export takes each type's associated material and every carried entity or named material
 * their attrs reach, breadth-first. Read validates the whole pack before anything is written.
 * Conflicts and Rows preview what the pack differs in, and ChoicesOf turns the row decisions into
 * Choices. Import places the plain materials first, then the other resources and the types in
 * dependency order, all sharing one map from pack refs to project ids. Register exposes all of
 * this as queries, commands and a library format.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// Types and their styles, carried between projects. A type pack is a JSON
/// file holding the chosen types, the material of each, and what those point
/// at as resources.
public static class TypePacks
{
    /// <summary>
    /// Format is the tag given to LibraryFile.Of to build the pack's spec; Extension is passed to
    /// FileNames.Of when an export is named.
    /// </summary>
    public const string Format = "zensaren-type-pack";
    public const string Extension = "lapintypes";

    /// <summary>
    /// Ref is the item's id in the exporting project. Read keeps Material only on types: the Ref of
    /// the resource the type had through IfcRelAssociatesMaterial.
    /// </summary>
    public sealed record PackItem(string Ref, string Class, string Name,
        string? PredefinedType, JsonObject Attrs, string? Material);
    public sealed record Pack(string? Name, IReadOnlyList<PackItem> Types,
        IReadOnlyList<PackItem> Resources);
    /// <summary>
    /// Key is the type's Ref, or the material's name for material conflicts. Differs holds
    /// differing attr keys, plus "material" or "layers" when the associated material differs. ById
    /// is set when the type was matched by its kept id.
    /// </summary>
    public sealed record Conflict(string Key, string Class, string Name,
        IReadOnlyList<string> Differs, bool ById = false);
    /// <summary>
    /// Status is set by PlaceType and UpdateType to "created", "renamed", "reused", "skipped" or
    /// "updated"; Result counts by these words.
    /// </summary>
    public sealed record Outcome(string Ref, string Class, string Name, string Id, string Status);

    /// What the user chose per material name and per type (by ref or name).
    public sealed record Choices(IReadOnlyDictionary<string, string> Materials,
        IReadOnlyDictionary<string, string> Types)
    {
        /// <summary>
        /// With no entries, every material resolves to "keep" and every type to whatever fallback
        /// the caller passes.
        /// </summary>
        public static readonly Choices None = new(new Dictionary<string, string>(), new Dictionary<string, string>());

        /// <summary>
        /// Any name without a choice is kept. Whether the lookup ignores case depends on the
        /// dictionary passed in; ChoicesOf and the project import build it case-insensitively.
        /// </summary>
        public string Material(string name) => Materials.TryGetValue(name, out var c) ? c : "keep";

        /// <summary>
        /// The ref is tried before the name, so a choice keyed by ref wins. In PlaceType, any value
        /// other than "skip" or "update" ends in a new or renamed type.
        /// </summary>
        public string Type(PackItem t, string fallback = "both")
            => Types.TryGetValue(t.Ref, out var c) || Types.TryGetValue(t.Name, out c) ? c : fallback;
    }

    /// The chosen types, their materials, and everything a material's layers
    /// point at, as one pack. An attr naming an entity of the model carries
    /// it, a material attr carries the material by name, recursively, so a
    /// middle material reaches its own names.
    public static JsonObject Export(IQueryContext q, IReadOnlyList<string> ids, string? name)
    {
        // Missing ids, non-type entities and an empty list all abort before anything is built.
        var m = q.Model;
        if (ids.Count == 0) throw new CommandException("Choose the types to export.");
        var types = new JsonArray();
        var resources = new JsonArray();
        // taken is seeded with the chosen ids, so a chosen type that another item's attrs point at
        // is not emitted a second time as a resource. Need enqueues each id at most once.
        var taken = new HashSet<string>(ids);
        var queue = new Queue<string>();
        void Need(string id) { if (taken.Add(id)) queue.Enqueue(id); }

        // Distinct means the same id chosen twice yields one type item.
        foreach (var id in ids.Distinct())
        {
            var t = m.Get(id) ?? throw new CommandException("There is no such type.");
            if (!IsType(q.Describe(t.Class), t)) throw new CommandException($"„{t.Name}” is not a type: only types go into a type pack.");
            var item = Item(t);
            // The material is carried only when Carried allows it. A material placed in the
            // spatial structure or typed by another entity is left out, and the item then has no
            // "material".
            var material = m.RelatingOf(t.Id, "IfcRelAssociatesMaterial");
            if (material != null && Carried(m, material))
            {
                item["material"] = material.Id;
                Need(material.Id);
            }
            // References returns entity ids and the ids of materials found by name. All of them
            // become resources, not types.
            foreach (var referenced in References(m, t.Attrs)) Need(referenced);
            types.Add(item);
        }
        // Breadth-first closure over resources: each dequeued entity's attrs can enqueue more. The
        // loop ends because taken only grows. The null-forgiving Get holds because every id
        // reaching Need came from an entity already looked up.
        while (queue.Count > 0)
        {
            var e = m.Get(queue.Dequeue())!;
            resources.Add(Item(e));
            foreach (var referenced in References(m, e.Attrs)) Need(referenced);
        }

        var root = new JsonObject();
        var trimmed = name?.Trim();
        // A blank or whitespace-only name is left out of the file, not written empty.
        if (trimmed is { Length: > 0 }) root["name"] = trimmed;
        root["types"] = types;
        root["resources"] = resources;
        // The root, with its types and resources arrays, is handed to LibraryFile.Write together
        // with the pack spec and the model's source.
        return LibraryFile.Write(Spec, root, LibraryFile.SourceOf(m));
    }

    /// The library file spec of a type pack.
    public static LibraryFile.Spec Spec => LibraryFile.Of(Format);

    /// A pack never carries the spatial structure.
    private static readonly HashSet<string> Spatial = ["IfcProject", "IfcSite", "IfcBuilding", "IfcBuildingStorey", "IfcSpace"];

    /// What the instance IS is its attributes, not the day and the hand that
    /// put it there: an instance added yesterday is what today's
    /// instance is, and "differs" for those would be a list that never empties.
    private static readonly string[] Volatile = ["added", "imported"];

    private static JsonArray Strings(IEnumerable<string> list) => new([.. list.Select(x => (JsonNode?)x)]);
    /// <summary>
    /// The class descriptor decides when one exists. Without one, a class name ending in "Type"
    /// counts as a type.
    /// </summary>
    private static bool IsType(ClassDescriptor? d, Entity e) => d != null
        ? d.Kind == "type" : e.Class.EndsWith("Type", StringComparison.Ordinal);

    /// <summary>
    /// Volatile keys are dropped from what CloneAttrs returns before it becomes the item's "attrs",
    /// so exported items never carry them.
    /// </summary>
    private static JsonObject Item(Entity e)
    {
        var attrs = e.CloneAttrs();
        foreach (var k in Volatile) attrs.Remove(k);
        var o = new JsonObject { ["ref"] = e.Id, ["class"] = e.Class, ["name"] = e.Name };
        if (e.PredefinedType != null) o["predefinedType"] = e.PredefinedType;
        o["attrs"] = attrs;
        return o;
    }

    /// Carried along when not spatial, not placed in the structure and not an
    /// instance of a type.
    private static bool Carried(IModelView m, Entity e)
        => !Spatial.Contains(e.Class)
            && m.RelatingOf(e.Id, "IfcRelContainedInSpatialStructure") == null
            && m.RelatingOf(e.Id, "IfcRelDefinesByType") == null;

    /// Entity ids and material names referenced anywhere in attrs.
    private static IEnumerable<string> References(IModelView m, JsonNode? node)
    {
        // Every non-empty string is tried as an entity id and kept when it names a carried entity.
        // Strings under any key containing "material" are also looked up as material names. For
        // example, {"layers":[{"material":"Brick"}]} tries "Brick" both ways. Distinct drops
        // repeats, since one id can occur in many places.
        var found = new List<string>();
        Walk(node, false,
            s => { if (m.Get(s) is { } e && Carried(m, e)) found.Add(e.Id); },
            s => { if (Materials.Find(m, s) is { } p) found.Add(p.Id); });
        return found.Distinct();
    }
    private static void Walk(JsonNode? node, bool material, Action<string> any, Action<string> named, int depth = 0)
    {
        // Nodes more than 32 levels down are ignored, so deep or cyclic-looking JSON cannot
        // recurse without bound.
        if (depth > 32) return;
        switch (node)
        {
            case JsonObject o:
                // Once any ancestor key contains "material", case-insensitively, every string
                // below it is treated as a material name.
                foreach (var (k, v) in o) Walk(v, material || k.Contains("material", StringComparison.OrdinalIgnoreCase), any, named, depth + 1);
                break;
            case JsonArray arr:
                foreach (var v in arr) Walk(v, material, any, named, depth + 1);
                break;
            // Only non-empty strings reach the callbacks; numbers, booleans and nulls are skipped.
            case JsonValue v when v.TryGetValue(out string? s) && s.Length > 0:
                any(s);
                if (material) named(s);   // a material is named in place
                break;
        }
    }

    // ---------------- importing ----------------

    /// Parse and validate before anything is written: a corrupt pack touches
    /// nothing.
    public static Pack Read(string text, Func<string, ClassDescriptor?> describe)
    {
        // refs is shared by types and resources, so one ref can't appear in both lists.
        var root = LibraryFile.Read(text, Spec).Root;
        var refs = new HashSet<string>();
        PackItem Item(JsonNode? n, bool type)
        {
            // The name is trimmed before the check, so a whitespace-only name is rejected like a
            // missing one.
            if (n is not JsonObject o || (string?)o["ref"] is not { Length: > 0 } r
                || (string?)o["class"] is not { Length: > 0 } cls
                || ((string?)o["name"])?.Trim() is not { Length: > 0 } nm
                || o["attrs"] is not JsonObject attrs)
                throw new CommandException("Every item of a type pack has a ref, a class, a name and its attrs.");
            if (!refs.Add(r)) throw new CommandException($"The ref „{r}” is in the pack twice.");
            var d = describe(cls);
            // A type whose class is unknown to describe is rejected. A resource of unknown class
            // is accepted, since the next check only rejects spatial classes, IfcRel*
            // relationships and known elements.
            if (type && (d == null || d.Kind != "type"))
                throw new CommandException($"„{nm}” is a {cls}: not a kind of type this edition of Zensaren has.");
            if (!type && (Spatial.Contains(cls) || cls.StartsWith("IfcRel", StringComparison.Ordinal) || d is { Kind: "element" }))
                throw new CommandException($"„{nm}” is a {cls}: it cannot come with types.");
            // Attrs are deep-cloned off the parsed tree. Material is dropped from resources even
            // if the file has it.
            return new PackItem(r, cls, nm, (string?)o["predefinedType"], (JsonObject)attrs.DeepClone(),
                type ? (string?)o["material"] : null);
        }
        // A missing or non-array "types" becomes empty and is then rejected. A missing "resources"
        // is simply an empty list.
        var types = (root["types"] as JsonArray) ?? [];
        var pack = types.Select(n => Item(n, true)).ToList();
        if (pack.Count == 0) throw new CommandException("The type pack has no type.");
        var res = ((root["resources"] as JsonArray) ?? []);
        var resources = res.Select(n => Item(n, false)).ToList();
        // After this check every type's Material names a resource. Conflicts, Closure, Import and
        // PlaceType rely on it when they index byRef[t.Material] unchecked.
        foreach (var t in pack)
            if (t.Material != null && !resources.Any(x => x.Ref == t.Material))
                throw new CommandException($"The material of „{t.Name}” is not in the pack.");
        var name = ((string?)root["name"])?.Trim();
        return new Pack(name is { Length: > 0 } ? name : null, pack, resources);
    }

    /// <summary>
    /// The preview without kept ids: every type is matched by class and name only.
    /// </summary>
    public static (List<Conflict> Materials, List<Conflict> Types) Conflicts(Zensaren.Model.IModelView m, Pack pack)
        => Conflicts(m, pack, false);

    /// The materials and types of the pack this project already has under
    /// their names, but otherwise. Volatile keys are the instance's
    /// bookkeeping, not a difference. With `keepIds` a type the project holds
    /// under the pack's id is matched by that id.
    public static (List<Conflict> Materials, List<Conflict> Types) Conflicts(
        Zensaren.Model.IModelView m, Pack pack, bool keepIds)
    {
        // ToDictionary would throw on a repeated ref, but Read has already rejected those.
        var byRef = pack.Types.Concat(pack.Resources).ToDictionary(i => i.Ref);
        var materials = new List<Conflict>();
        // Each pack material is compared with the project's material of that name, ignoring
        // volatile keys. A name is reported once even if the pack holds it several times under
        // different case.
        foreach (var r in pack.Resources.Where(x => x.Class == "IfcMaterial"))
            if (Materials.Find(m, r.Name) is { } have)
            {
                var differs = LibraryMerge.Differs(Comparable(have.Attrs), Comparable(r.Attrs));
                if (differs is { Count: > 0 } && !materials.Any(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase)))
                    materials.Add(new Conflict(r.Name, r.Class, r.Name, differs));
            }
        var types = new List<Conflict>();
        foreach (var t in pack.Types)
        {
            // Under keepIds, an entity with the pack's id and the same class is the only one
            // compared. Name matches are then not tried for this type.
            if (keepIds && SameId(m, t) is { } same)
            {
                var d = Differences(m, same, t, byRef);
                if (d is { Count: > 0 }) types.Add(new Conflict(t.Ref, t.Class, t.Name, d, ById: true));
                continue;
            }
            // Among same-class entities with the name (ignoring case), the one with the fewest
            // differences is reported. The strict < keeps the first on ties. If any candidate
            // differs in nothing, best is empty and no conflict is recorded.
            var candidates = m.OfClass(t.Class).Where(e => string.Equals(e.Name, t.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 0) continue;
            List<string>? best = null;
            foreach (var have in candidates)
            {
                var d = Differences(m, have, t, byRef);
                if (best == null || d.Count < best.Count) best = d;
            }
            if (best is { Count: > 0 }) types.Add(new Conflict(t.Ref, t.Class, t.Name, best));
        }
        return (materials, types);
    }

    /// What differs between an entity here and a pack type: the attrs, with
    /// pointers read as the names they point at, and the material.
    private static List<string> Differences(IModelView m, Entity e, PackItem t, Dictionary<string, PackItem> byRef)
    {
        // Pack-side pointers become "@"+name of the pack item they point at. Ids from two projects
        // then compare by what they name: a "host" of "x1" pointing at item "Wall A" becomes
        // "@Wall A".
        var b = (JsonObject)Named(Comparable(t.Attrs), s => byRef.TryGetValue(s, out var it) ? it.Name : null)!;
        var d = LibraryMerge.Differs(
            (JsonObject)Named(Comparable(e.Attrs), s => s != e.Id && m.Get(s) is { } x ? x.Name : null)!, b)!;
        var material = m.RelatingOf(e.Id, "IfcRelAssociatesMaterial");
        // Read has already checked that the pack material is present, so the indexer cannot miss
        // here.
        var bm = t.Material is { } mr ? byRef[mr] : null;   // the rows are validated first
        // No pack material differs only when the project has one. Plain IfcMaterial is compared by
        // name ignoring case. Other classes, such as layer sets, are compared by attrs with
        // pointers named.
        if (bm == null ? material != null
            : material == null || material.Class != bm.Class || (bm.Class == "IfcMaterial"
                ? !string.Equals(material.Name, bm.Name, StringComparison.OrdinalIgnoreCase)
                : !JsonNode.DeepEquals(
                    Named(Comparable(material.Attrs), s => m.Get(s)?.Name),
                    Named(Comparable(bm.Attrs), s => byRef.TryGetValue(s, out var it) ? it.Name : null))))
            d.Add(bm?.Class == "IfcMaterial" || material?.Class == "IfcMaterial" ? "material" : "layers");
        return d;
    }

    /// The entity of this project with the pack item's id, when it is of the
    /// same class.
    public static Entity? SameId(Zensaren.Model.IModelView m, PackItem t)
    {
        var e = m.Get(t.Ref);
        return e != null && e.Class == t.Class ? e : null;
    }
    /// The names of the materials a type reaches — the materials it drags in
    /// if brought.
    public static List<string> MaterialsOf(Pack pack, PackItem type)
        => [.. Closure(pack, [type]).Where(x => x.Class == "IfcMaterial").Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// The pack items the given types reach: their materials and every item
    /// their attrs point at, by ref or by material name.
    private static List<PackItem> Closure(Pack pack, IReadOnlyList<PackItem> types)
    {
        // materialsByName keeps the first material per name, case-insensitively.
        var byRef = pack.Types.Concat(pack.Resources).ToDictionary(i => i.Ref);
        var materialsByName = pack.Resources.Where(r => r.Class == "IfcMaterial")
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The stack starts with the types and their Material items. seen stops revisits, so cycles
        // between items end.
        var stack = new Stack<PackItem>(types);
        foreach (var t in types) if (t.Material != null) stack.Push(byRef[t.Material]);
        var seen = new HashSet<string>();
        var all = new List<PackItem>();
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (!seen.Add(item.Ref)) continue;
            all.Add(item);
            // A string that is a pack ref is followed as a ref. It is looked up as a material name
            // only when it is not a ref, and an item pointing at itself is not pushed.
            Walk(item.Attrs, false, s => { if (byRef.TryGetValue(s, out var r) && r.Ref != item.Ref) stack.Push(r); },
                s => { if (!byRef.ContainsKey(s) && materialsByName.TryGetValue(s, out var r)) stack.Push(r); });
        }
        return all;
    }

    /// Rewrite every string that names something as "@" and its name, so
    /// pointers compare by what they point at.
    private static JsonNode? Named(JsonNode? n, Func<string, string?> nameOf) => n switch
    {
        JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, Named(kv.Value, nameOf)))),
        JsonArray a => new JsonArray(a.Select(v => Named(v, nameOf)).ToArray()),
        JsonValue v when v.TryGetValue(out string? s) && s.Length > 0 &&
            nameOf(s) is { } nm => JsonValue.Create("@" + nm),
        _ => n == null ? null : n.DeepClone(),
    };

    /// <summary>
    /// No choices here: each material conflict keeps the project's material, and each type falls
    /// back to "both". Only the count of newly made materials is returned.
    /// </summary>
    public static (List<Outcome>, int) Import(ICommandContext ctx, Pack pack, IReadOnlyCollection<string>? chosen)
    {
        var (types, materials) = Import(ctx, pack, chosen, Choices.None);
        return (types, materials.Made);
    }

    public static (List<Outcome>, LibraryMerge.MaterialTally) Import(ICommandContext ctx, Pack pack,
        IReadOnlyCollection<string>? chosen, Choices choices)
        => Import(ctx, pack, chosen, choices, false);

    /// Brings the chosen types in (all of them when none is chosen): first the
    /// plain materials they reach, then the other resources and the types, each
    /// once what it points at is placed.
    public static (List<Outcome>, LibraryMerge.MaterialTally) Import(ICommandContext ctx, Pack pack,
        IReadOnlyCollection<string>? chosen, Choices choices, bool keepIds)
    {
        // A null or empty choice imports every type. Chosen refs absent from the pack are ignored,
        // and the call fails only if none match.
        var types = chosen is { Count: > 0 }
            ? pack.Types.Where(t => chosen.Contains(t.Ref)).ToList()
            : pack.Types.ToList();
        if (types.Count == 0) throw new CommandException("None of the chosen types is in the pack.");
        var byRef = pack.Types.Concat(pack.Resources).ToDictionary(i => i.Ref);
        // A type's own layer set is placed together with the type.
        var owned = types.Where(t => t.Material != null && byRef[t.Material].Class != "IfcMaterial")
            .Select(t => t.Material!).ToHashSet();
        // owned holds the non-plain materials, such as layer sets, of the types being imported.
        // PlaceType creates those together with their type. They and the types themselves are left
        // out of needed, the other closure items placed first.
        var needed = Closure(pack, types).Where(item => !owned.Contains(item.Ref) && !types.Contains(item))
            .Select(item => item.Ref).ToHashSet();
        // map goes from pack ref to project id and grows with each placement, so later Mapped
        // calls translate pointers to items already placed. names records materials brought in
        // under a new name.
        var map = new Dictionary<string, string>();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tally = new LibraryMerge.MaterialTally();

        // Plain materials go first, so every later item can map refs and names to them.
        foreach (var r in needed.Select(x => byRef[x]).Where(x => x.Class == "IfcMaterial").ToList())
        {
            var have = Materials.Find(ctx.Model, r.Name);
            if (have == null)
            {
                // A material the project lacks is added with the pack attrs as they are, unmapped.
                var made = new Entity(ctx.NewId(), "IfcMaterial", r.Name, r.Attrs, r.PredefinedType);
                ctx.Add(made);
                map[r.Ref] = made.Id;
                tally.Made++;
                continue;
            }
            // The mapped attrs are compared with the existing material, ignoring volatile keys; an
            // equal one is reused silently.
            var attrs = Mapped(r.Attrs, map, names);
            if (JsonNode.DeepEquals(Comparable(have.Attrs), Comparable(attrs)))
            {
                map[r.Ref] = have.Id;
                continue;
            }
            switch (choices.Material(r.Name))
            {
                case "update":
                    // Update keeps the existing material's volatile keys, so its bookkeeping
                    // survives the replace.
                    foreach (var k in Volatile) if (have.Attrs[k] is { } v) attrs[k] = v.DeepClone();
                    ctx.Replace(have.With(null, attrs, null));
                    map[r.Ref] = have.Id;
                    tally.Updated++;
                    break;
                case "both":
                    // "both" adds a copy under a free name. names then rewrites later in-place
                    // references to that name.
                    var free = LibraryMerge.FreeName(ctx.Model, "IfcMaterial", r.Name);
                    var copy = new Entity(ctx.NewId(), "IfcMaterial", free, attrs, r.PredefinedType);
                    ctx.Add(copy);
                    map[r.Ref] = copy.Id;
                    names[r.Name] = free;
                    tally.Made++;
                    tally.Renamed.Add(free);
                    break;
                // "keep" and any unrecognised word reuse the project's material and count as kept.
                default:
                    map[r.Ref] = have.Id;
                    tally.Kept++;
                    break;
            }
        }

        // Pending holds the non-material resources and then the types. Each pass places everything
        // whose dependencies are ready.
        var pending = needed.Select(x => byRef[x]).Where(x => x.Class != "IfcMaterial").Concat(types).ToList();
        var outcomes = new List<Outcome>();
        while (pending.Count > 0)
        {
            // An item is ready when every pack ref in its attrs is mapped, owned or itself, and
            // its material is mapped or owned. For an owned layer set, all the set's own refs must
            // be mapped too. For example, a type pointing at profile P waits one pass while P is
            // placed.
            var ready = pending.Where(i =>
                Refs(i, byRef).All(r => map.ContainsKey(r) || owned.Contains(r) || r == i.Ref)
                && (i.Material == null || map.ContainsKey(i.Material) || owned.Contains(i.Material))
                && (i.Material == null || !owned.Contains(i.Material) || Refs(byRef[i.Material], byRef).All(map.ContainsKey))).ToList();
            // No progress means a cycle. Every waiting item gets its id up front, so Mapped can
            // translate their mutual pointers, and then all of them are placed in this pass. Under
            // keepIds a type keeps its pack ref when that id is free.
            if (ready.Count == 0)
            {
                // Items pointing at each other: give them all their ids first.
                foreach (var waiting in pending)
                    map[waiting.Ref] = keepIds && types.Contains(waiting) && Free(ctx.Model, waiting.Ref) ? waiting.Ref : ctx.NewId();
                ready = pending.ToList();
            }
            foreach (var item in ready)
            {
                pending.Remove(item);
                // Without an explicit choice, a type whose kept id already exists here defaults to
                // "update", and otherwise to "both".
                if (types.Contains(item))
                    outcomes.Add(PlaceType(ctx, item, byRef, map, names,
                        choices.Type(item, keepIds && SameId(ctx.Model, item) != null ? "update" : "both"), keepIds));
                else PlaceResource(ctx, item, map, names);
            }
        }
        return (outcomes, tally);
    }

    /// The pack refs an item's attrs point at.
    private static IEnumerable<string> Refs(PackItem i, Dictionary<string, PackItem> byRef)
    {
        // Refs collects only strings that are pack refs; repeats are kept, which is harmless for
        // the All checks.
        var found = new List<string>();
        Walk(i.Attrs, false, s => { if (byRef.ContainsKey(s)) found.Add(s); }, _ => { });
        return found;
    }

    /// The attrs with pack refs turned into this project's ids, and material
    /// names into the names they were brought in under.
    private static JsonObject Mapped(JsonObject attrs, Dictionary<string, string> map, Dictionary<string, string>? names = null)
        => (JsonObject)MapNode(attrs, map, names, false)!;

    /// <summary>
    /// The map is tried first, for any string anywhere. A renamed material name is substituted only
    /// under a material key. For example, names {"Brick":"Brick 2"} turns {"material":"Brick"} into
    /// {"material":"Brick 2"}.
    /// </summary>
    private static JsonNode? MapNode(JsonNode? n, Dictionary<string, string> map, Dictionary<string, string>? names, bool material) => n switch
    {
        JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key,
            MapNode(kv.Value, map, names, material || kv.Key.Contains("material", StringComparison.OrdinalIgnoreCase))))),
        JsonArray a => new JsonArray(a.Select(v => MapNode(v, map, names, material)).ToArray()),
        JsonValue v when v.TryGetValue(out string? s) && map.TryGetValue(s, out var id) => JsonValue.Create(id),
        JsonValue v when material && names is { Count: > 0 } && v.TryGetValue(out string? s)
            && names.TryGetValue(s, out var renamed) => JsonValue.Create(renamed),
        _ => n?.DeepClone(),
    };

    /// The attrs without the bookkeeping keys.
    private static JsonObject Comparable(JsonObject attrs) { var c = (JsonObject)attrs.DeepClone(); foreach (var k in Volatile) c.Remove(k); return c; }

    /// The same class, the same name and the same attrs, bookkeeping aside.
    private static bool Same(Entity e, string cls, string name, JsonObject attrs)
        => e.Class == cls && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)
            && JsonNode.DeepEquals(Comparable(e.Attrs), Comparable(attrs));

    /// <summary>
    /// A resource with no preassigned id is reused when the project already has one of the same
    /// class, name and attrs, ignoring volatile keys. Otherwise it is added under its preassigned
    /// id or a new one.
    /// </summary>
    private static void PlaceResource(ICommandContext ctx, PackItem r, Dictionary<string, string> map, Dictionary<string, string> names)
    {
        var attrs = Mapped(r.Attrs, map, names);
        if (!map.ContainsKey(r.Ref) && ctx.Model.OfClass(r.Class).FirstOrDefault(e => Same(e, r.Class, r.Name, attrs)) is { } equal)
            { map[r.Ref] = equal.Id; return; }
        var id = map.TryGetValue(r.Ref, out var n) ? n : ctx.NewId();
        ctx.Add(new Entity(id, r.Class, r.Name, attrs, r.PredefinedType));
        map[r.Ref] = id;
    }

    /// A pack id this project can take: a valid global id nothing here has.
    private static bool Free(Zensaren.Model.IModelView m, string id) => Zensaren.Model.GlobalId.IsValid(id) && m.Get(id) == null;

    private static Outcome PlaceType(ICommandContext ctx, PackItem t, Dictionary<string, PackItem> byRef, Dictionary<string, string> map, Dictionary<string, string> names, string choice, bool keepIds = false)
    {
        // layers is set only when the type's material is not a plain IfcMaterial. Its attrs are
        // mapped here, since PlaceType creates it with the type.
        var attrs = Mapped(t.Attrs, map, names);
        var layers = t.Material is { } mr && byRef[mr].Class != "IfcMaterial" ? byRef[mr] : null;
        var matAttrs = layers == null ? null : Mapped(layers.Attrs, map, names);
        // With kept ids, the entity holding the pack's id decides, whatever its name.
        if (keepIds && !map.ContainsKey(t.Ref) && SameId(ctx.Model, t) is { } sameId)
        {
            // The kept-id entity counts as the same only if its attrs match and its material
            // matches as well. That means none when the pack has none, an equal layer set, or the
            // plain material this import mapped.
            var material = ctx.Model.RelatingOf(sameId.Id, "IfcRelAssociatesMaterial");
            var same = JsonNode.DeepEquals(Comparable(sameId.Attrs), Comparable(attrs)) &&
                (t.Material == null ? material == null
                    : layers != null ? material is { } m && m.Class == layers.Class && JsonNode.DeepEquals(Comparable(m.Attrs), Comparable(matAttrs!))
                    : material?.Id == map[t.Material]);
            if (same || choice == "skip")
            {
                map[t.Ref] = sameId.Id;
                // A reused layer set is mapped to the existing one, so nothing later creates a
                // duplicate.
                if (same && layers != null) map[layers.Ref] = material!.Id;
                return new Outcome(t.Ref, t.Class, sameId.Name, sameId.Id, same ? "reused" : "skipped");
            }
            if (choice == "update") return UpdateType(ctx, t, sameId, attrs, layers, matAttrs, map);
        }
        // Same-class entities with the name, ignoring case, drive reuse, skip, update and renaming
        // below.
        var same_ = ctx.Model.OfClass(t.Class).Where(e => string.Equals(e.Name, t.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        // Reuse is tried only for types without a preassigned id. A type given an id while
        // breaking a cycle is always added.
        if (!map.ContainsKey(t.Ref)) foreach (var e in same_)
        {
            if (!Same(e, t.Class, t.Name, attrs)) continue;
            var material = ctx.Model.RelatingOf(e.Id, "IfcRelAssociatesMaterial");
            var same = t.Material == null ? material == null
                : layers != null ? material is { } m2 && m2.Class == layers.Class && JsonNode.DeepEquals(Comparable(m2.Attrs), Comparable(matAttrs!))
                : material?.Id == map[t.Material];
            if (same)
            {
                map[t.Ref] = e.Id;
                if (layers != null) map[layers.Ref] = material!.Id;
                return new Outcome(t.Ref, t.Class, e.Name, e.Id, "reused");
            }
        }
        // "skip" maps the pack type to the first same-name entity and adds nothing.
        if (!map.ContainsKey(t.Ref) && same_.Count > 0 && choice == "skip")
        {
            map[t.Ref] = same_[0].Id;
            return new Outcome(t.Ref, t.Class, same_[0].Name, same_[0].Id, "skipped");
        }
        // "update" rewrites the first same-name entity in place.
        if (!map.ContainsKey(t.Ref) && same_.Count > 0 && choice == "update")
            return UpdateType(ctx, t, same_[0], attrs, layers, matAttrs, map);
        var name = t.Name;
        // On a name collision the type gets a free name. A "spec" label equal to the old name is
        // renamed with it.
        if (same_.Count > 0)
        {
            name = LibraryMerge.FreeName(ctx.Model, t.Class, t.Name);
            // The instance's own spec label names the type: rename both.
            if (attrs["spec"] is JsonObject spec && (string?)spec["name"] == t.Name) spec["name"] = name;
        }
        // Id precedence: an id preassigned by cycle breaking, then the pack's own ref when kept
        // ids are on and it is free, otherwise a new id.
        var id = map.TryGetValue(t.Ref, out var n) ? n : keepIds && Free(ctx.Model, t.Ref) ? t.Ref : ctx.NewId();
        var e2 = new Entity(id, t.Class, name, attrs, t.PredefinedType);
        ctx.Add(e2);
        map[t.Ref] = id;
        if (layers != null)
        {
            // A preassigned layer-set id is used only while nothing holds it yet. The set takes
            // the type's new name when it was named after the type.
            var mid = map.TryGetValue(layers.Ref, out var mn) && ctx.Model.Get(mn) == null ? mn : ctx.NewId();
            ctx.Add(new Entity(mid, layers.Class, layers.Name == t.Name ? name : layers.Name, matAttrs!, layers.PredefinedType));
            map[layers.Ref] = mid;
            ctx.Relate("IfcRelAssociatesMaterial", mid, id);
        }
        else if (t.Material is { } mName && map.TryGetValue(mName, out var mid0))
            ctx.Relate("IfcRelAssociatesMaterial", mid0, id);
        // "renamed" whenever a same-name entity existed, "created" otherwise.
        return new Outcome(t.Ref, t.Class, name, id, same_.Count > 0 ? "renamed" : "created");
    }

    /// A type is a plan of its instances: update it in place and every one of
    /// them changes — same ids, every tag, placement and host.
    private static Outcome UpdateType(ICommandContext ctx, PackItem t, Entity existing, JsonObject attrs,
        PackItem? layers, JsonObject? matAttrs, Dictionary<string, string> map)
    {
        // Volatile keys come from the existing entity, so its bookkeeping survives the update.
        foreach (var k in Volatile) if (existing.Attrs[k] is { } v) attrs[k] = v.DeepClone();
        // The spec label keeps the existing type's name, not the pack's.
        if (attrs["spec"] is JsonObject spec && spec["name"] != null) spec["name"] = existing.Name;   // the instance's label names it
        ctx.Replace(existing.With(null, attrs, t.PredefinedType));
        map[t.Ref] = existing.Id;
        var have = ctx.Model.RelatingOf(existing.Id, "IfcRelAssociatesMaterial");
        if (layers != null)
        {
            // The existing layer set is rewritten in place only when it has the same class and no
            // other entity is associated with it. Otherwise a new set is made and related, and a
            // shared set is left untouched.
            if (have is { } m0 && m0.Class == layers.Class && ctx.Model.RelatedOf(m0.Id, "IfcRelAssociatesMaterial").All(x => x.Id == existing.Id))
                { ctx.Replace(m0.With(null, matAttrs!, null)); map[layers.Ref] = m0.Id; }
            else
            {
                var mid = ctx.NewId();
                ctx.Add(new Entity(mid, layers.Class, layers.Name == t.Name ? existing.Name : layers.Name, matAttrs!, layers.PredefinedType));
                map[layers.Ref] = mid;
                ctx.Relate("IfcRelAssociatesMaterial", mid, existing.Id);
            }
        }
        else if (t.Material is { } mName && map.TryGetValue(mName, out var mid0))
            ctx.Relate("IfcRelAssociatesMaterial", mid0, existing.Id);
        // The entity is re-read after Replace, so each ITypeAssigner for this class is handed the
        // updated type.
        var again = ctx.Model.Get(existing.Id)!;
        foreach (var x in ctx.Services.All<ITypeAssigner>().Where(a => a.TypeClasses.Contains(t.Class)))
            x.Updated(ctx, ctx.Services, again);
        return new Outcome(t.Ref, t.Class, existing.Name, existing.Id, "updated");
    }

    /// The import previewed as rows: what lands, what it becomes, whether the
    /// instance agrees — the conflict rows the dialog reconciles.
    public static List<LibraryMerge.Row> Rows(IQueryContext q, Pack pack, bool keepIds = false)
    {
        var (materials, types) = Conflicts(q.Model, pack, keepIds);
        var rows = new List<LibraryMerge.Row>();
        foreach (var t in pack.Types)
        {
            // The match is New when neither the kept id nor the name exists here, Same when there
            // is no conflict, and Id or Name by how the conflict was matched.
            var same = keepIds && SameId(q.Model, t) != null;
            var there = same || q.Model.OfClass(t.Class).Any(e => string.Equals(e.Name, t.Name, StringComparison.OrdinalIgnoreCase));
            var conflict = types.FirstOrDefault(x => x.Key == t.Ref);
            rows.Add(new LibraryMerge.Row("type:" + t.Ref, q.Describe(t.Class)?.Label ?? t.Class, t.Name,
                !there ? LibraryMerge.Match.New : conflict == null ? LibraryMerge.Match.Same : same ? LibraryMerge.Match.Id : LibraryMerge.Match.Name,
                conflict?.Differs, null, null));
        }
        // The same name twice in the pack is one row.
        foreach (var r in pack.Resources.Where(x => x.Class == "IfcMaterial").DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var conflict = materials.FirstOrDefault(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
            rows.Add(new LibraryMerge.Row("material:" + r.Name, "Material", r.Name,
                Materials.Find(q.Model, r.Name) == null ? LibraryMerge.Match.New : conflict == null ? LibraryMerge.Match.Same : LibraryMerge.Match.Name,
                conflict?.Differs, null, "skip"));
        }
        return rows;
    }

    /// <summary>
    /// Only conflict rows produce choices. Material decisions are normalised through
    /// LibraryMerge.Word against MaterialChoices, while type decisions are taken as returned.
    /// Material keys ignore case, type keys do not.
    /// </summary>
    private static Choices ChoicesOf(IReadOnlyList<LibraryMerge.Row> rows, JsonObject? given, string? all)
    {
        var materials = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var types = new Dictionary<string, string>();
        foreach (var r in rows.Where(x => x.Conflict))
        {
            var v = LibraryMerge.Decide(r, given, all);
            if (r.Key.StartsWith("material:", StringComparison.Ordinal)) materials[r.Key[9..]] = LibraryMerge.Word(v, LibraryMerge.MaterialChoices);
            else types[r.Key[5..]] = v;
        }
        return new Choices(materials, types);
    }

    /// <summary>
    /// "created" counts both created and renamed types. "added" also counts made materials, "kept"
    /// adds reused types to kept materials, and "renamed" lists renamed type names and then renamed
    /// material names.
    /// </summary>
    private static JsonObject Result(List<Outcome> types, LibraryMerge.MaterialTally materials) => new()
    {
        ["types"] = new JsonArray(types.Select(t => (JsonNode)new JsonObject
        {
            ["ref"] = t.Ref, ["class"] = t.Class, ["name"] = t.Name, ["id"] = t.Id, ["status"] = t.Status,
        }).ToArray()),
        ["created"] = types.Count(t => t.Status is "created" or "renamed"),
        ["reused"] = types.Count(t => t.Status == "reused"),
        ["updated"] = types.Count(t => t.Status == "updated"),
        ["skipped"] = types.Count(t => t.Status == "skipped"),
        ["materials"] = materials.Made,
        ["materialsUpdated"] = materials.Updated,
        ["materialsKept"] = materials.Kept,
        ["materialsRenamed"] = Strings(materials.Renamed),
        ["added"] = types.Count(t => t.Status is "created" or "renamed") + materials.Made,
        ["kept"] = types.Count(t => t.Status == "reused") + materials.Kept,
        ["renamed"] = Strings(types.Where(t => t.Status == "renamed").Select(t => t.Name).Concat(materials.Renamed)),
    };

    public static void Register(IModuleRegistry r)
    {
        // Lists the project's type entities with the number of entities typed by each through
        // IfcRelDefinesByType. Types carrying an "imported" object are left out.
        r.Query("types.list", (q, _) =>
        {
            var types = new JsonArray();
            foreach (var e in q.Model.Entities)
            {
                var d = q.Describe(e.Class);
                if (d is not { Kind: "type" } || e.Attrs["imported"] is JsonObject) continue;
                types.Add(new JsonObject
                {
                    ["id"] = e.Id, ["class"] = e.Class, ["label"] = d.Label, ["name"] = e.Name,
                    ["count"] = q.Model.RelatedOf(e.Id, "IfcRelDefinesByType").Count(),
                });
            }
            return new JsonObject { ["types"] = types };
        });

        r.Query("types.export", (q, a) =>
        {
            // Non-string entries in "ids" are dropped; a missing array leaves the list empty,
            // which Export rejects.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x!).OfType<string>().ToList() ?? [];
            var name = (string?)a["name"];
            // The pack is returned as indented JSON text, with a file name built from the pack
            // name and Extension.
            var text = Export(q, ids, name).ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            var file = FileNames.Of(name, Extension, "Types", "");
            return new JsonObject { ["text"] = text, ["file"] = file };
        });

        r.Query("types.readPack", (q, a) =>
        {
            // Missing text is read as an empty string. "exists" reports a same-class, same-name
            // match, ignoring case, and "differs" the reported differences.
            var pack = Read((string?)a["text"] ?? "", q.Describe);
            var (materials, conflicts) = Conflicts(q.Model, pack);
            return new JsonObject
            {
                ["name"] = pack.Name,
                ["types"] = new JsonArray(pack.Types.Select(t =>
                {
                    var o = new JsonObject { ["ref"] = t.Ref, ["class"] = t.Class, ["label"] = q.Describe(t.Class)?.Label ?? t.Class, ["name"] = t.Name,
                        ["exists"] = q.Model.OfClass(t.Class).Any(e => string.Equals(e.Name, t.Name, StringComparison.OrdinalIgnoreCase)) };
                    var c = conflicts.FirstOrDefault(x => x.Key == t.Ref);
                    if (c != null) o["differs"] = Strings(c.Differs);
                    return (JsonNode)o;
                }).ToArray()),
                ["materials"] = new JsonArray(materials.Select(m => (JsonNode)new JsonObject
                {
                    ["name"] = m.Name, ["differs"] = Strings(m.Differs),
                }).ToArray()),
            };
        });

        r.Command("types.importFrom", "Import types", (ctx, a) =>
        {
            // A direct import: material and type choices come straight from the request, and ids
            // are never kept.
            var pack = Read((string?)a["text"] ?? throw new CommandException("Nothing to bring in."), ctx.Describe);
            var chosen = (a["refs"] as JsonArray)?.Select(x => (string?)x!).OfType<string>().ToHashSet();
            var choices = new Choices(LibraryMerge.Choices(a["materials"], LibraryMerge.MaterialChoices), LibraryMerge.Choices(a["types"], LibraryMerge.TypeChoices));
            var (types, materials) = Import(ctx, pack, chosen, choices);
            return Result(types, materials);
        });

        // Types from another project: the pack's own rows decide the
        // conflicts, what the request names outright wins, and ids are kept
        // where they are free.
        r.Command("library.importProjectTypes", "Import types from a project", (ctx, a) =>
        {
            // A project-to-project import: row decisions come first, then explicit material and
            // type choices in the request overwrite them, and pack ids are kept where free.
            var pack = Read((string?)a["text"] ?? throw new CommandException("Nothing to bring in: read the project's types first."), ctx.Describe);
            var chosen = (a["refs"] as JsonArray)?.Select(x => (string?)x!).OfType<string>().ToHashSet();
            var all = (string?)a["all"];
            var decided = ChoicesOf(Rows(ctx.Query, pack, keepIds: true), a["choices"] as JsonObject, all is { Length: > 0 } ? all : null);
            var materials = new Dictionary<string, string>(decided.Materials, StringComparer.OrdinalIgnoreCase);
            foreach (var (mn, mc) in LibraryMerge.Choices(a["materials"], LibraryMerge.MaterialChoices)) materials[mn] = mc;
            var types = new Dictionary<string, string>(decided.Types);
            foreach (var (k, c) in LibraryMerge.Choices(a["types"], LibraryMerge.TypeChoices)) types[k] = c;
            var (outcomes, tally) = Import(ctx, pack, chosen, new Choices(materials, types), true);
            return Result(outcomes, tally);
        });

        // The generic library format previews with Rows and imports every type of the pack, with
        // the decisions turned into Choices by ChoicesOf.
        r.Service<ILibraryFormat>(new LibraryFormat(Spec,
            (q, text) => Rows(q, Read(text, q.Describe)),
            (ctx, text, choices, all) =>
        {
            var pack = Read(text, ctx.Describe);
            var (outcomes, tally) = Import(ctx, pack, null, ChoicesOf(Rows(ctx.Query, pack), choices, all));
            return Result(outcomes, tally);
        }));
    }
}
