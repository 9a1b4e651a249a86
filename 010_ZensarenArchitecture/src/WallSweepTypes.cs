using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Sweeps of a wall type: definitions held on the type, each copied onto every wall carrying the
/// type as a sweep element tagged with its origin. A wall may switch a type sweep off, which
/// erases its copy and leaves a mark on the wall.
/// </summary>
public static class WallSweepTypes
{
    /// <summary>The attribute key holding a type's definitions.</summary>
    public const string Key = "sweeps";

    /// <summary>The attribute key holding a wall's switched-off type sweeps.</summary>
    public const string OffKey = "sweepsOff";

    /// <summary>Registers the deletion of type sweep copies, the upgrade recovering lost
    /// definitions, and the command that switches type sweeps back on.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Service<IDeletion>(new Deletion());
        r.Service<IProjectUpgrade>(new LostSweepsUpgrade());

        r.Command("restoreWallSweeps", "Switch type sweeps on", (ctx, a) =>
        {
            // A single "wallId" string takes precedence; otherwise the ids come from the shared id
            // arguments, so one command serves one wall or many.
            IReadOnlyList<string> walls = a["wallId"] is JsonValue host ? [(string)host!] : Args.Ids(a);
            foreach (var w in walls)
            {
                // A missing "tag" is passed as null, which switches every type sweep on the wall
                // back on.
                SwitchOn(ctx, Spatial.Require(ctx.Model, w, "IfcWall"), (string?)a["tag"]);
            }
            return null;
        });
    }

    /// <summary>A type's definitions, each a flat JSON object.</summary>
    public static IReadOnlyList<JsonObject> Defs(Entity? type)
        => type?.Attrs[Key] is JsonArray a
            ? a.OfType<JsonObject>().Where(o => (string?)o["key"] is { Length: > 0 }).ToList()
            : (IReadOnlyList<JsonObject>)[];

    /// <summary>A type sweep's identity across walls and types: the wall type plus the
    /// definition key.</summary>
    public static string Tag(Entity type, string key) => type.Id + "/" + key;

    /// <summary>The switched-off sweep identities on a wall.</summary>
    public static HashSet<string> OffOf(Entity wall)
    {
        return wall.Attrs[OffKey] is JsonArray a
            ? [.. a.Select(x => (string?)x).OfType<string>()]
            : [];
    }

    // ------------------------------------------------------------------
    // Parsing.
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds the "sweeps" array from the command's argument: a JSON array of definitions. A
    /// definition may carry inline profile geometry, and a sweep's inline material creates its
    /// library record.
    /// </summary>
    public static JsonArray Parse(ICommandContext ctx, Entity type, JsonNode? node)
    {
        if (node is not JsonArray groups)
        {
            throw new CommandException("A wall type's sweeps are a list.");
        }
        // Keys already on the type; each may be claimed once, so two incoming definitions naming
        // the same key cannot both keep it and the second gets a new id.
        var keep = Defs(type).Select(d => (string?)d["key"]).ToHashSet();
        var list = new JsonArray();
        foreach (var g in groups.OfType<JsonObject>())
        {
            var mode = (string?)g["mode"] == "cut" ? "cut" : "add";
            var o = new JsonObject
            {
                ["key"] = ((string?)g["key"]) is { Length: > 0 } k && keep.Remove(k) ? k : ctx.NewId(),
                ["mode"] = mode,
            };
            // The profile: an inline definition standing in for a missing library reference, else
            // the profile given by the arguments, else a default shape.
            string? profileId = (string?)g["profileId"];
            // Inline geometry is used only when a non-empty profile id is given but does not
            // resolve to a library profile, as after an import into a model lacking it.
            if (profileId is { Length: > 0 } && ctx.Model.Get(profileId) is not { Class: "ZensarenProfile" }
                && ProfileShape.From(g["profile"]) is { } shape)
            {
                Profiles.Assign(o, shape, null);
            }
            else if (Profiles.FromArgs(ctx, g) is (var defined, var profileName))
            {
                Profiles.Assign(o, defined, profileName);
            }
            else
            {
                // A cut defaults to a groove shape and an add to a rectangle, so a definition
                // always has a profile.
                var profile = Profiles.Ensure(ctx, mode == "cut" ? "groove" : "rectangle", null);
                Profiles.Assign(o, Profiles.Read(profile)!, profile.Id);
            }
            o["side"] = (string?)g["side"] == "left" ? "left" : "right";
            // Defaults differ by mode: 1 for a cut, 0.3 for an add.
            double h = Json.Number(g["height"]) ?? (mode == "cut" ? 1d : 0.3);
            if (h is < -50 or > 50)
            {
                throw new CommandException("A sweep's height is within 50 m of the wall's base or top.");
            }
            // Rounding to four places keeps re-parsed values equal, so the deep comparison in Set
            // does not see spurious changes; 0.123456 becomes 0.1235.
            o["height"] = Math.Round(h, 4);
            // `fromTop` measures the height from the wall's top edge rather than its base.
            if (g["fromTop"] is JsonValue fromTop && fromTop.TryGetValue<bool>(out var top) && top)
            {
                o["fromTop"] = true;
            }
            WallSweeps.ReadOptions(o, g);
            // A type sweep always runs the wall's full length, so per-wall extents are never
            // stored on the definition.
            o.Remove("start"); o.Remove("end");

            if (mode == "add")
            {
                // An id naming something other than a material falls through to an inline material
                // or the default.
                var material = (string?)g["material"] is { Length: > 0 } id && ctx.Model.Get(id) is { Class: "IfcMaterial" }
                    ? ctx.Model.Get(id)!
                    : WallSweeps.MaterialFrom(ctx, g) ?? WallSweeps.DefaultMaterial(ctx);
                o["material"] = material.Id;
            }
            // A cut has no material.
            list.Add(o);
        }
        return list;
    }

    // ------------------------------------------------------------------
    // Keeping the walls holding the type the same.
    // ------------------------------------------------------------------

    /// <summary>Replaces the type's definitions and keeps the walls sweep-for-sweep the same: a
    /// new one is made, a changed one is corrected, one no longer listed is erased.</summary>
    public static void Set(IEdit edit, Entity type, JsonArray sweeps)
    {
        // Read the type from the edit's model rather than the argument, which may be stale within
        // the same edit.
        var fresh = edit.Model.Get(type.Id)!;
        var attrs = fresh.CloneAttrs();
        if (sweeps.Count == 0)
        {
            attrs.Remove(Key);
        }
        else
        {
            attrs[Key] = sweeps;
        }
        // Walls are rebuilt only when the attributes really change, so an unchanged save leaves
        // every copy untouched.
        if (!JsonNode.DeepEquals(attrs, fresh.Attrs))
        {
            edit.Replace(fresh.With(null, attrs, null));
            // The list is materialised first because Rebuild replaces and removes entities while
            // the relations are enumerated.
            foreach (var w in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(w => w.Class == "IfcWall").ToList())
            {
                Rebuild(edit, w);
            }
        }
    }

    /// <summary>Brings a wall's copies of the type sweeps into line with its type: one for each
    /// definition not switched off on the wall; copies no longer belonging, switched off or
    /// doubled are erased. Values a copy holds as its own survive.</summary>
    public static void Rebuild(IEdit edit, Entity wallIn)
    {
        var m = edit.Model;
        // Re-reading the wall lets callers pass a stale or already removed entity; anything not a
        // wall is ignored.
        var wall = m.Get(wallIn.Id);
        if (wall is null || wall.Class != "IfcWall")
        {
            return;
        }
        var type = Walls.TypeOf(m, wall.Id);
        var defs = type is null
            ? new Dictionary<string, JsonObject>()
            : Defs(type).ToDictionary(d => Tag(type, (string)d["key"]!), d => d);
        var off = OffOf(wall);

        // The wall's existing copies of type sweeps.
        var copies = m.RelatedOf(wall.Id, "IfcRelVoidsElement")
            .Where(x => x.Class == "ZensarenWallSweep" && x.Str("typeSweep") is not null).ToList();
        var own = new Dictionary<string, Entity>();
        foreach (var copy in copies)
        {
            string tag = copy.Str("typeSweep")!;
            // A copy is erased when its definition is gone, it is switched off, or an earlier copy
            // already holds the tag; only the first copy of each tag survives.
            if (!defs.ContainsKey(tag) || off.Contains(tag) || own.ContainsKey(tag))
            {
                edit.Remove(copy.Id);
            }
            else
            {
                own[tag] = copy;
            }
        }
        // Cleanup above still runs for a wall with no type or an empty type, removing all its type
        // sweep copies.
        if (defs.Count == 0)
        {
            return;
        }

        // A negative wall inherits a sweep's side mirrored; an own `side` still overrides.
        var usage = LayerSets.UsageOf(m, wall.Id);
        bool negative = usage != null && Layers.ReadUsage(usage) is { Negative: true };
        foreach (var (tag, d) in defs)
        {
            if (off.Contains(tag))
            {
                continue;
            }
            var existing = own.GetValueOrDefault(tag);
            var attrs = existing?.CloneAttrs() ?? new JsonObject();
            var taken = WallSweeps.OwnOf(attrs);
            foreach (var key in WallSweeps.Inherited)
            {
                // A key the copy holds as its own value is not overwritten by the definition.
                if (taken.Contains(WallSweeps.OwnKey(key)))
                {
                    continue;
                }
                var v = d[key]?.DeepClone();
                // Mirroring applies only to an inherited side, so on a negative wall a definition
                // with "left" yields "right".
                if (key == "side" && negative && v is not null)
                {
                    v = (string)v! == "left" ? "right" : "left";
                }
                if (v is null)
                {
                    // A key the definition lacks is removed so a value dropped from the type
                    // disappears from the copy.
                    attrs.Remove(key);
                }
                else
                {
                    attrs[key] = v;
                }
            }
            attrs["typeSweep"] = tag;
            if (existing is null)
            {
                WallSweeps.Make(edit, wall, attrs);
            }
            else
            {
                // Put right an export marker or predefinedType that no longer matches the mode.
                var expected = attrs["mode"]?.ToString() == "cut" ? "cut" : "add";
                WallSweeps.SetExport(attrs, expected);
                string predefined = expected == "cut" ? "RECESS" : "MOLDING";
                // The copy is replaced only on a real difference, keeping rebuilds of unchanged
                // walls free of edits.
                if (!JsonNode.DeepEquals(attrs, existing.Attrs) || predefined != existing.PredefinedType)
                {
                    edit.Replace(new Entity(existing.Id, existing.Class, existing.Name, attrs, predefined));
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Switching one off.
    // ------------------------------------------------------------------

    /// <summary>Switches a type sweep off on its host wall: the wall takes a switched-off mark
    /// and the copy is erased. Returns whether the element was such a sweep.</summary>
    public static bool SwitchOff(IEdit edit, Entity sweep)
    {
        string? tag = sweep.Str("typeSweep");
        if (tag is null)
        {
            return false;
        }
        // A copy with no host still counts as switched off and is erased; only the mark is
        // skipped.
        if (WallSweeps.HostOf(edit.Model, sweep) is { } host)
        {
            MarkOff(edit, host, tag);
        }
        edit.Remove(sweep.Id);
        return true;
    }

    /// <summary>Marks one type sweep switched off on a wall.</summary>
    public static void MarkOff(IEdit edit, Entity wall, string tag)
    {
        // Falls back to the passed wall when the edit's model no longer holds it.
        var fresh = edit.Model.Get(wall.Id) ?? wall;
        var off = OffOf(fresh);
        // An already switched-off tag leaves the wall unchanged.
        if (!off.Add(tag))
        {
            return;
        }
        var attrs = fresh.CloneAttrs();
        // Sorted ordinally so the stored array is the same whatever order the marks were added in.
        attrs[OffKey] = new JsonArray([.. off.Order(StringComparer.Ordinal).Select(x => (JsonNode)x)]);
        edit.Replace(fresh.With(null, attrs, null));
    }

    /// <summary>Switches a type sweep back on: its mark goes, and the fresh copies appear through
    /// the type. With no tag the wall's every type sweep comes back on.</summary>
    public static void SwitchOn(IEdit edit, Entity wall, string? tag)
    {
        var off = OffOf(wall);
        // Nothing is switched off, so no edit and no rebuild happen.
        if (off.Count == 0)
        {
            return;
        }
        if (tag is not null)
        {
            off.Remove(tag);
        }
        else
        {
            off.Clear();
        }
        var attrs = wall.CloneAttrs();
        if (off.Count == 0)
        {
            // The key is removed rather than left as an empty array.
            attrs.Remove(OffKey);
        }
        else
        {
            attrs[OffKey] = new JsonArray([.. off.Order(StringComparer.Ordinal).Select(x => (JsonNode)x)]);
        }
        edit.Replace(wall.With(null, attrs, null));
        // Rebuild is given the replaced wall so it sees the cleared marks and recreates the
        // copies.
        Rebuild(edit, edit.Model.Get(wall.Id)!);
    }

    // ------------------------------------------------------------------
    // Interchange.
    // ------------------------------------------------------------------

    /// <summary>A type's sweeps for interchange: the key and profile id are omitted and the
    /// material is rendered by its name.</summary>
    public static JsonArray? Export(IModelView m, Entity type)
    {
        var defs = Defs(type);
        if (defs.Count == 0)
        {
            return null;
        }
        var list = new JsonArray();
        foreach (var d in defs)
        {
            var o = new JsonObject();
            foreach (var (k, v) in d)
            {
                if (k == "key" || k == "profileId")
                {
                    continue;
                }
                if (v is not null)
                {
                    // The material becomes its name, or the raw id when it no longer resolves;
                    // null values are dropped.
                    o[k] = k == "material" && (string?)v is string id ? m.Get(id)?.Name ?? id : v.DeepClone();
                }
            }
            list.Add(o);
        }
        return list;
    }

    /// <summary>Imports a type's sweeps: inline profile geometry becomes a library profile,
    /// reusing one of equal geometry in the receiving model. <paramref name="into"/> carries a
    /// type's existing keys, which the first imported sweeps take, in order.</summary>
    public static JsonArray Import(ICommandContext ctx, JsonArray sweeps, Entity? into = null)
    {
        var list = new JsonArray();
        var keys = Defs(into).Select(d => (string?)d["key"]).ToList();
        foreach (var source in sweeps.OfType<JsonObject>())
        {
            var d = (JsonObject)source.DeepClone();
            // The first sweeps of a type keep the type's keys, which an element occurrence may
            // carry; the rest keep the source's.
            if (list.Count < keys.Count)
            {
                // Matching by position: with three existing keys and five imported sweeps, the
                // first three take the existing keys and the last two keep their own.
                d["key"] = keys[list.Count];
            }
            if (d["profile"] is JsonObject profileJson && ProfileShape.From(profileJson) is { } shape)
            {
                var json = shape.ToJson();
                // Reuse requires equal points and insertion; a name alone never matches.
                var existing = ctx.Model.OfClass("ZensarenProfile").FirstOrDefault(p =>
                    JsonNode.DeepEquals(p.Attrs["profile"]?["points"], json["points"]) &&
                    JsonNode.DeepEquals(p.Attrs["profile"]?["insertion"], json["insertion"]));
                var profile = existing
                    ?? Profiles.Create(ctx, (string?)profileJson["name"] is { Length: > 0 } n ? n : "Profile", shape,
                        (string?)d["mode"] == "cut" ? "reveal" : "sweep");
                d["profileId"] = profile.Id;
                d.Remove("profile");
            }
            list.Add(d);
        }
        return list;
    }

    // ------------------------------------------------------------------
    // Hosts.
    // ------------------------------------------------------------------

    private sealed class Deletion : IDeletion
    {
        public bool Delete(ICommandContext ctx, string id)
        {
            return ctx.Model.Get(id) is { } e && e.Class == "ZensarenWallSweep" && e.Str("typeSweep") != null
                && SwitchOff(ctx, e);
        }
    }

    public sealed class LostSweepsUpgrade : IProjectUpgrade
    {
        public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
            IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
        {
            var byId = entities.ToDictionary(e => e.Id, e => e);
            // A copy is orphaned when its tag names an existing wall type whose definitions lack
            // the key; tags without a type part or naming a missing or non-type entity are left
            // alone.
            bool orphaned(Entity e) => e.Class == "ZensarenWallSweep" && e.Str("typeSweep") is { } tag
                && tag.IndexOf('/') > 0 && byId.TryGetValue(tag[..tag.IndexOf('/')], out var ut)
                && ut.Class == "IfcWallType" && !Defs(ut).Any(d => (string?)d["key"] == tag[(tag.IndexOf('/') + 1)..]);

            var lost = entities.Where(orphaned).ToList();
            if (lost.Count == 0)
            {
                return (entities, relations);
            }

            // Each lost sweep's host wall, with the wall's negative-building mirroring.
            var store = new ModelStore();
            // A temporary store is loaded so hosts, types and layer usage can be resolved with the
            // normal model queries.
            new History(store).Load(entities, relations);

            var types = new Dictionary<string, Entity>();
            // Each tag yields one definition; ordinal order keeps the added definitions in a
            // stable order.
            foreach (var group in lost.GroupBy(s => s.Str("typeSweep")!).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                int cut = group.Key.IndexOf('/');
                string typeId = group.Key[..cut], key = group.Key[(cut + 1)..];
                var hosts = group.Select(s => (s, host: WallSweeps.HostOf(store, s)))
                    .Where(x => x.host != null && Walls.TypeOf(store, x.host!.Id)?.Id == typeId).ToList();
                if (hosts.Count == 0)
                {
                    continue; // no host wall of the type
                }
                // The copy with the fewest own values is taken as most faithful to the lost
                // definition.
                var (piece, host) = hosts.OrderBy(x => WallSweeps.OwnOf(x.s.CloneAttrs()).Count).First();
                var usage = LayerSets.UsageOf(store, host!.Id);
                bool negative = usage != null && Layers.ReadUsage(usage) is { Negative: true };

                var def = new JsonObject { ["key"] = key };
                foreach (var k in WallSweeps.Inherited)
                {
                    if (k is "start" or "end")
                    {
                        // Extents are never part of a type definition.
                        continue;
                    }
                    if (piece.Attrs[k] is { } v)
                    {
                        var taken = v.DeepClone();
                        if (k == "side" && negative)
                        {
                            // A copy on a negative wall stores the mirrored side, so it is flipped
                            // back before going into the definition.
                            taken = (string)v! == "left" ? "right" : "left";
                        }
                        def[k] = taken;
                    }
                }
                // Several lost keys on one type accumulate onto the already updated copy instead
                // of overwriting each other.
                var t = types.GetValueOrDefault(typeId) ?? byId[typeId];
                var typeAttrs = t.CloneAttrs();
                // `node as JsonArray` yields null for a non-array; treat that as a missing sweep list.
                var array = typeAttrs.TryGetPropertyValue(Key, out var sweepNode) ? sweepNode as JsonArray : null;
                array ??= [];
                array.Add(def);
                typeAttrs[Key] = array;
                types[typeId] = t.With(null, typeAttrs, null);
            }

            if (types.Count == 0)
            {
                return (entities, relations);
            }
            // The input lists are returned unchanged when nothing was recovered; relations are
            // never altered.
            return (entities.Select(e => types.GetValueOrDefault(e.Id) ?? e).ToList(), relations);
        }
    }
}
