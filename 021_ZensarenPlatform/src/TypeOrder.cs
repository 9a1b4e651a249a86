using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The user's arrangement of a class's types, by id. This is the order behind the type tree's reorder and its
/// duplicate-as-variant.
///
/// The arrangement is kept in the project's attributes under <see cref="Key"/> ({"typeOrder": {"IfcDoorType":
/// [...], ...}}). It is written by the command that reorders or duplicates. On the read, an id on the list that is
/// no longer of its class is passed over. A type the list doesn't name keeps the order it arrived in, at the end.
/// </summary>
public static class TypeOrder
{
    public const string Key = "typeOrder";

    /// <summary>
    /// Whether an entity is a type. That is so when its class is described as one. When its class isn't described
    /// at all, it is so when the class name ends in "Type".
    /// </summary>
    public static bool IsType(ClassDescriptor d, Entity e) =>
        d?.Kind == "type" || (d == null && e.Class.EndsWith("Type", StringComparison.Ordinal));

    /// <summary>
    /// A class's type entities, in their arranged order. The project's list comes first. The rest (a class the user
    /// hasn't ordered, a type the list doesn't name) follow behind, in the order the model has them.
    /// </summary>
    public static List<Entity> Ordered(IModelView m, string cls)
    {
        var all = m.OfClass(cls).ToList();
        var listed = Listed(m, cls);
        if (listed.Count == 0) return all;
        // A list that names an id twice ranks it by its first place; ToDictionary alone would
        // throw on the repeat.
        var rank = listed.Select((id, i) => (id, i)).GroupBy(p => p.id).ToDictionary(g => g.Key, g => g.First().i);
        // Unlisted types rank at int.MaxValue and the original index breaks ties, so they keep the
        // model's order behind the listed ones. With list [b, a] and model order a, c, b the
        // result is b, a, c.
        return all.Select((e, i) => (e, i))
            .OrderBy(p => rank.TryGetValue(p.e.Id, out var r) ? r : int.MaxValue).ThenBy(p => p.i)
            .Select(p => p.e).ToList();
    }

    private static List<string> Listed(IModelView m, string cls) =>
        (Spatial.Project(m)?.Attrs[Key]?[cls] as JsonArray)?.Select(x => (string)x).OfType<string>().ToList() ?? [];

    /// <summary>
    /// Stores ids as the list for the class, in the order given. Repeats and ids that aren't of the class are
    /// dropped. The project is changed through ICommandContext.Replace.
    /// </summary>
    private static void Write(ICommandContext ctx, string cls, IEnumerable<string> ids)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        var types = attrs[Key] as JsonObject ?? new JsonObject();
        // The class lists are cloned before one is replaced, so the stored object the project was
        // read from is not altered in place.
        var written = (JsonObject)types.DeepClone();
        // Only ids that are the class's stay on the list; a deleted type's id would be a dangling reference.
        written[cls] = new JsonArray(ids.Distinct().Where(id => ctx.Model.Get(id)?.Class == cls).Select(id => (JsonNode)id).ToArray());
        attrs[Key] = written;
        ctx.Replace(project.With(null, attrs, null));
    }

    /// <summary>
    /// A free name for a copy of a type. Names already used in the class are taken, compared without regard to case.
    /// </summary>
    public static string CopyName(IModelView m, string cls, string name)
    {
        // The free name is checked against the class alone, so the same name may stand in another
        // class.
        var taken = m.OfClass(cls).Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Names.Free(taken.Contains, name);
    }

    /// Whether an entity is a material set (a class starting with "IfcMaterial" and ending in "Set").
    private static bool OwnSet(Entity e) => e.Class.StartsWith("IfcMaterial", StringComparison.Ordinal) && e.Class.EndsWith("Set", StringComparison.Ordinal);

    /// <summary>
    /// Copies a type as a variant, under the given name or else a free one. The copy takes the type's attributes
    /// and predefined type, and is related to everything the type is related to. Material sets the type owns are
    /// copied for it. The copy is placed just below its original in the class's order.
    /// </summary>
    public static Entity Duplicate(ICommandContext ctx, Entity type, string? name)
    {
        var m = ctx.Model;
        var chosen = name?.Trim();
        // A name that is empty or only whitespace once trimmed counts as no name, and a free one
        // is made.
        var copyName = chosen is { Length: > 0 } ? chosen : CopyName(m, type.Class, type.Name);
        var attrs = type.CloneAttrs();
        // The spec's name follows the copy only where it matched the type's own name; a spec named
        // otherwise keeps its name.
        if (attrs["spec"] is JsonObject jspec && (string?)jspec["name"] == type.Name)
            jspec["name"] = copyName;
        var copy = new Entity(ctx.NewId(), type.Class, copyName, attrs, type.PredefinedType);
        ctx.Add(copy);
        // The relations are listed before any are added, since Relate adds to the same model being
        // read.
        foreach (var rel in m.RelatedBy(type.Id).ToList())
        {
            var related = m.Get(rel.Relating);
            if (related is null) continue;
            // A material set under the type is copied for the variant: its attributes are cloned, and it is named
            // for the copy where it was named for the type. It then relates under the copy. Anything else is shared.
            if (rel.Class == "IfcRelAssociatesMaterial" && OwnSet(related))
            {
                var set = new Entity(ctx.NewId(), related.Class, related.Name == type.Name ? copy.Name : related.Name, related.CloneAttrs(), related.PredefinedType);
                ctx.Add(set);
                ctx.Relate(rel.Class, set.Id, copy.Id);
            }
            else ctx.Relate(rel.Class, related.Id, copy.Id);
        }
        // The copy goes just below its original.
        var ordered = Ordered(ctx.Model, type.Class).Select(e => e.Id).Where(id => id != copy.Id).ToList();
        // If the original's id is not found, IndexOf gives -1 and the copy goes first.
        ordered.Insert(ordered.IndexOf(type.Id) + 1, copy.Id);
        Write(ctx, type.Class, ordered);
        return copy;
    }

    private static Entity RequireType(ICommandContext ctx, string? id) =>
        id is not null && ctx.Model.Get(id) is { } e && IsType(ctx.Describe(e.Class), e)
            ? e
            : throw new CommandException("There is no such type.");

    public static void Register(IModuleRegistry r)
    {
        r.Command("types.duplicate", "Duplicate type", (ctx, a) =>
            new JsonObject { ["id"] = Duplicate(ctx, RequireType(ctx, (string?)a["id"]), (string?)a["name"]).Id });
        // A move by a delta from the type's place: "by", or else "to" ("up" or "down").
        // The result is clamped to the class's list, and the command answers with the new index.
        r.Command("types.move", "Move type", (ctx, a) =>
        {
            var type = RequireType(ctx, (string?)a["id"]);
            var by = Json.Number(a["by"]) ?? ((string?)a["to"] switch { "up" => -1, "down" => 1, _ => 0 });
            // A fractional "by" is rounded to the nearest whole step; with neither "by" nor a
            // known "to" the delta is 0 and nothing is written.
            var delta = (int)Math.Round(by);
            var ids = Ordered(ctx.Model, type.Class).Select(e => e.Id).ToList();
            var from = ids.IndexOf(type.Id);
            // With a delta of -5 from index 2 the type lands at 0; with +5 in a class of four it
            // lands at 3.
            var to = Math.Clamp(from + delta, 0, ids.Count - 1);
            if (to != from)
            {
                ids.RemoveAt(from);
                ids.Insert(to, type.Id);
                Write(ctx, type.Class, ids);
            }
            return new JsonObject { ["index"] = to };
        });
        // The named ids come first. The rest of the class follows behind, in its present order.
        r.Command("types.order", "Order types", (ctx, a) =>
        {
            var cls = (string?)a["class"] ?? throw new CommandException("Which class of types?");
            if (a["ids"] is not JsonArray ids) throw new CommandException("The types' ids, in their order.");
            // Ids that are not of the class are dropped here so they do not push out types that
            // are.
            var named = ids.Select(x => (string?)x).OfType<string>().Where(id => ctx.Model.Get(id)?.Class == cls).ToList();
            // Ids named by the caller lead, deduplicated later by Write; every other type of the
            // class keeps its present relative order behind them.
            Write(ctx, cls, [.. named, .. Ordered(ctx.Model, cls).Select(e => e.Id).Where(id => !named.Contains(id))]);
            return null;
        });
        r.Query("types.ordered", (q, a) =>
        {
            var cls = (string?)a["class"] ?? throw new CommandException("Which class of types?");
            return new JsonArray(Ordered(q.Model, cls).Select(e => (JsonNode)new JsonObject { ["id"] = e.Id, ["name"] = e.Name }).ToArray());
        });
    }
}
