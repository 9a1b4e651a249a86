using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The cut order: priorities by class and by material, and how MEP cuts what it runs
/// through. It is kept in a single record of its own class.
/// </summary>
public static class CutOrder
{
    /// <summary>The class of the single record that holds the cut order.</summary>
    public const string Class = "ZensarenCutOrder";

    /// <summary>
    /// Only the first record of the class is used; any further ones are ignored by every reader
    /// here.
    /// </summary>
    static Entity? RecordOf(IModelView m) => m.OfClass(Class).FirstOrDefault();

    /// <summary>The priorities by class of this product.</summary>
    public static JsonObject? Of(IModelView m) => RecordOf(m)?.Attrs["priorities"] as JsonObject;

    /// <summary>The priorities by material of this product.</summary>
    public static JsonObject? MaterialsOf(IModelView m)
    {
        var t = RecordOf(m)?.Attrs["materials"] as JsonObject;
        // An empty material table reads as no table, so ByMaterial gives null rather than looking
        // names up in it.
        return t is { Count: > 0 } ? t : null;
    }

    /// <summary>How MEP cuts in this product.</summary>
    public static MepCut Mep(IModelView m) => MepCut.From(RecordOf(m)?.Attrs["mep"]);

    /// <summary>An order being changed, kept apart from what the command names.</summary>
    static JsonObject Kept(Entity? existing, params string[] except)
    {
        // The kept attributes are deep-cloned because a JsonNode can have only one parent, so the
        // old record's nodes cannot be moved into the new object.
        var o = new JsonObject();
        foreach (var (k, v) in existing?.Attrs ?? [])
            if (!except.Contains(k)) o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>The material an element is chiefly of.</summary>
    public static string? MainMaterial(Entity e, IModelView m)
    {
        // An element with layers takes the material of its first core layer, or else its first
        // layer. Only without layers does it fall back to its own material and then its type's
        // material.
        var bands = LayerSets.BandsOf(m, e.Id);
        if (bands is { Count: > 0 })
            return (bands.Any(b => b.Core) ? bands.First(b => b.Core) : bands[0]).Material;

        return e.Str("material") ?? m.RelatingOf(e.Id, IfcClass.RelDefinesByType)?.Str("material");
    }

    /// <summary>The priority of the element's main material, if it has one.</summary>
    public static int? ByMaterial(Entity e, IModelView m)
    {
        var t = MaterialsOf(m);
        var name = t != null ? MainMaterial(e, m) : null;
        // The table is keyed by whatever MainMaterial returns. A fraction cannot occur here,
        // because CheckedPriority rounds before storing.
        if (t != null && name != null && Json.Number(t[name]) is { } v) return (int)v;
        return null;
    }

    /// <summary>The queries and the commands of the cut order.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Cut order", [], "#c9ced6", "resource"));

        r.Query("cutOrder.list", static (q, _) =>
        {
            var cutters = q.Services.Get<ICutters>()
                ?? throw new CommandException("No cut priorities in this product.");
            var o = new JsonArray();
            // Classes are listed from the highest default priority down. ClassPriority gives the
            // value that applies now, which may be overridden.
            foreach (var (cls, v) in cutters.CutDefaults.OrderByDescending(x => x.Value))
            {
                var label = (q.Services as ModuleCatalog)?.Class(cls)?.Label ?? cls;
                o.Add(new JsonObject
                {
                    ["class"] = cls, ["label"] = label, ["default"] = v,
                    ["priority"] = cutters.ClassPriority(cls, q.Model),
                });
            }
            return o;
        });

        r.Query("cutOrder.materials", static (q, _) =>
        {
            var table = MaterialsOf(q.Model);
            return new JsonArray(
                [.. q.Model.OfClass("IfcMaterial").OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(x => (JsonNode)new JsonObject
                {
                    ["id"] = x.Id, ["name"] = x.Name,
                    ["priority"] = Json.Number(table?[x.Id]),
                })]);
        });

        r.Command("cutOrder.set", "Change the cut order", static (ctx, a) =>
        {
            var cutters = ctx.Services.Get<ICutters>()
                ?? throw new CommandException("No cut priorities in this product.");
            // At least one of the two tables must be given. A null entry inside a table removes
            // that override instead of setting it.
            if (a["priorities"] is not JsonObject && a["materials"] is not JsonObject)
                throw new CommandException("Give the priorities by class or by material.");

            var existing = RecordOf(ctx.Model);
            // The tables are merged into copies of the stored ones, so classes and materials left
            // out of the command keep their priorities.
            var classes = existing?.Attrs["priorities"] as JsonObject is { } old ? (JsonObject)old.DeepClone() : [];
            foreach (var (cls, node) in (a["priorities"] as JsonObject) ?? [])
            {
                if (!cutters.CutDefaults.ContainsKey(cls))
                    throw new CommandException($"{cls} takes no part in cutting.");
                if (node is null) classes.Remove(cls);
                else classes[cls] = CheckedPriority(node, cls);
            }
            var materialOld = existing?.Attrs["materials"] as JsonObject;
            var materials = materialOld != null ? (JsonObject)materialOld.DeepClone() : [];
            foreach (var (id, node) in (a["materials"] as JsonObject) ?? [])
            {
                // Material keys are checked as IfcMaterial ids, and errors name the material by
                // its name.
                if (ctx.Model.Get(id) is not { Class: "IfcMaterial" } m)
                    throw new CommandException($"There is no material {id}.");
                if (node is null) materials.Remove(id);
                else materials[id] = CheckedPriority(node, m.Name);
            }

            var attrs = Kept(existing, "priorities", "materials");
            attrs["priorities"] = classes;
            // An empty material table is dropped from the record, not stored as {}.
            if (materials.Count > 0) attrs["materials"] = materials;
            if (existing is null) ctx.Add(new Entity(ctx.NewId(), Class, "Cut order", attrs));
            else ctx.Replace(existing.With(attrs: attrs));
            return null;
        });

        r.Command("cutOrder.reset", "Default cut order", static (ctx, _) =>
        {
            foreach (var e in ctx.Model.OfClass(Class).ToList())
            {
                // A reset keeps the MEP settings and clears only the priorities. Records without
                // MEP settings are removed outright.
                if (e.Attrs["mep"] is JsonObject mep)
                    ctx.Replace(e.With(attrs: new JsonObject
                        { ["priorities"] = new JsonObject(), ["mep"] = mep.DeepClone() }));
                else ctx.Remove(e.Id);
            }
            return null;
        });

        r.Query("cutOrder.mep", static (q, _) => Mep(q.Model).ToJson());

        r.Command("cutOrder.setMep", "MEP cuts walls and floors", static (ctx, a) =>
        {
            var e = RecordOf(ctx.Model);
            var mep = Mep(ctx.Model).ToJson();
            // Only plain JSON values are copied in, so an object or array given for a key leaves
            // the old setting in place.
            foreach (var k in (string[])["cut", "clearance", "step", "minSize", "structural"])
                if (a[k] is JsonValue v) mep[k] = v.DeepClone();
            // Going back through From clamps the merged values into their ranges before anything
            // is stored or returned.
            var m = MepCut.From(mep);

            var attrs = Kept(e, "mep");
            // The record always carries a priorities object, even when only the MEP settings were
            // ever set.
            if (!attrs.ContainsKey("priorities")) attrs["priorities"] = new JsonObject();
            attrs["mep"] = m.ToJson();

            if (e is null) ctx.Add(new Entity(ctx.NewId(), Class, "Cut order", attrs));
            else ctx.Replace(e.With(attrs: attrs));
            return m.ToJson();
        });
    }

    /// <summary>One priority, checked.</summary>
    internal static double CheckedPriority(JsonNode v, string what)
    {
        var d = Json.Number(v) ?? throw new CommandException($"The priority of {what} is a number.");
        // Written as a negation so that NaN fails the check as well.
        if (!(d >= 0 && d <= 100)) throw new CommandException("A priority runs from 0 to 100.");
        return Math.Round(d);
    }

    /// <summary>How MEP is cut out of what it runs through.</summary>
    /// <remarks>
    /// <paramref name="Clearance"/> is the space round the element. <paramref name="Step"/>
    /// quantises the part's size when it is being cut, so parts can repeat. By default
    /// MEP cuts nothing.
    /// </remarks>
    public sealed record MepCut(
        bool Cut = false, double Clearance = 0.02, double Step = 0.01,
        double MinSize = 0.05, bool CutStructural = false)
    {
        /// <summary>The settings of a new project: MEP cuts.</summary>
        public static readonly MepCut NewProject = new(true);

        public static MepCut From(JsonNode? n)
        {
            if (n is not JsonObject j) return new();
            MepCut d = new();
            // Anything that is not a JSON boolean, such as "true" as a string, falls back to the
            // default.
            bool b(JsonNode? x, bool d) => x is JsonValue v && v.TryGetValue<bool>(out var r) ? r : d;
            return new MepCut(
                b(j["cut"], d.Cut),
                Math.Clamp(Json.Number(j["clearance"]) ?? d.Clearance, 0, 0.5),
                Math.Clamp(Json.Number(j["step"]) ?? d.Step, 0, 0.1),
                Math.Clamp(Json.Number(j["minSize"]) ?? d.MinSize, 0, 1),
                b(j["structural"], d.CutStructural));
        }

        public JsonObject ToJson() => new()
        {
            ["cut"] = Cut, ["clearance"] = Clearance, ["step"] = Step,
            ["minSize"] = MinSize, ["structural"] = CutStructural,
        };

        /// <summary>The size a part is cut at, given the element it blanks out.</summary>
        public double Size(double element, double clearance)
        {
            var s = element + 2 * clearance;          // the element and the clearance on both sides
            // Rounds up to the next multiple of Step. The 1e-6 stops a size that is already a
            // multiple from going up a whole step because of float error. Example: element 0.1,
            // clearance 0.02, Step 0.01 gives s = 0.14, which stays 0.14. A Step of 0 leaves s
            // unrounded.
            if (Step > 1e-6) s = Math.Ceiling(s / Step - 1e-6) * Step;
            // MinSize is the floor, so with the defaults an element of 0 and clearance 0 is cut at
            // 0.05.
            return Math.Max(s, MinSize);
        }
    }
}
