using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>What a type's preview built: the sample's elements, the first of them the type's own,
/// and where the section through them runs.</summary>
public sealed record TypePreviewSample(IReadOnlyList<string> Elements,
    Vec2 SectionStart, Vec2 SectionEnd, double SectionDepth);

/// <summary>What an <c>ITypePreview</c> builds the specimen from. Edit is the draw session's own
/// commit; Run is a command.</summary>
public sealed class TypePreviewScratch
{
    internal TypePreviewScratch(Session session, IModelView source, string storey, string above, double storeyHeight)
    {
        Session = session;
        Source = source;
        Storey = storey;
        Above = above;
        StoreyHeight = storeyHeight;
    }

    public Session Session { get; }
    public IModelView Source { get; }
    public IModelView Model => Session.Model;
    public string Storey { get; }
    public string Above { get; }
    public double StoreyHeight { get; }

    public JsonNode? Run(string command, JsonObject args)
    {
        Session.Execute(command, args, out var result);
        return result;
    }

    public void Edit(Action<IEdit> edit) => Session.Edit("Preview", edit);
}

/// <summary>types.preview: one type, one room of a fixed size, in as many views as asked.</summary>
public static class TypePreviews
{
    private const int Kept = 24;

    /// <summary>Every view there is. <c>views</c> narrows it.</summary>
    public static readonly string[] AllViews = ["plan", "section", "3d"];

    /// <summary>
    /// Keyed weakly on the model view, so a cache goes away with its model and never keeps it
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IModelView, Cache> Caches = new();

    /// <summary>Answers are kept per model revision; an edit bumps it, and the answers clear with it.</summary>
    private sealed class Cache
    {
        public long Revision = -1;
        public (List<Entity> entities, List<Relation> relations)? Seed;
        public readonly LinkedList<(string Key, JsonObject Answer)> Answers = new();
    }

    public static void Register(IModuleRegistry r) =>
        r.Query("types.preview", (q, a) => Preview(q, a));

    /// <summary>Args: <c>class</c>, <c>type</c>, optional <c>sample</c> (<c>storeyHeight</c>, <c>names</c> with
    /// <c>storey</c>/<c>above</c>/<c>section</c>), optional <c>views</c>, <c>scale</c>, <c>detail</c>,
    /// <c>layers</c> and <c>styleId</c>.
    /// Answer: per view the drawing and its cut parts, <c>mesh</c> when 3D is asked,
    /// <c>partKeys</c> the part keys the whole answer rests on.</summary>
    public static JsonObject Preview(IQueryContext q, JsonObject a)
    {
        var got = Stopwatch.StartNew();
        var catalog = q.Services as ModuleCatalog ?? throw new CommandException("A type's preview needs the product's modules.");
        var cls = (string?)a["class"] ?? throw new CommandException("Say which class of type to preview (IfcWallType).");
        var maker = catalog.All<ITypePreview>().FirstOrDefault(p => p.Handles(cls))
            ?? throw new CommandException("There is no preview for " + cls + ".");

        var cache = Caches.GetValue(q.Model, _ => new Cache());
        // The key is the raw argument text, so the same request with properties in another order
        // or other spacing counts as a different entry.
        var key = a.ToJsonString();
        (List<Entity> entities, List<Relation> relations) seed;
        lock (cache)
        {
            // A revision change empties the cache, so no answer built against an older model is
            // ever returned; the seed is rebuilt from the new revision too.
            if (cache.Revision != q.Model.Revision)
            {
                cache.Revision = q.Model.Revision;
                cache.Seed = null;
                cache.Answers.Clear();
            }

            for (var at = cache.Answers.First; at != null; at = at.Next)
                if (at.Value.Key == key)
                {
                    // A hit moves to the front, so the list stays in most-recent-first order and
                    // RemoveLast below drops the least recently used.
                    cache.Answers.Remove(at);
                    cache.Answers.AddFirst(at);
                    // The stored answer is cloned before "cached" and "ms" are written, so those
                    // fields never leak into the kept copy.
                    var deep = (JsonObject)at.Value.Answer.DeepClone();
                    deep["cached"] = true;
                    deep["ms"] = Math.Round(got.Elapsed.TotalMilliseconds, 1);
                    return deep;
                }

            // The model's resources, read once per revision.
            cache.Seed ??= Seed(q.Model, catalog);
            seed = cache.Seed.Value;
        }

        JsonObject answer;
        // Seed was taken inside the lock for this revision
        // and is only ever replaced with a fresh list, so the lists read here stay intact.
        try { answer = Make(q, a, catalog, maker, seed); }
        // A command's refusal is the previewer's to show, not the server's.
        catch (CommandException e) { answer = new JsonObject { ["problem"] = e.Message }; }

        lock (cache)
        {
            // The model may have moved on while Make ran outside the lock; an answer built from
            // the old revision is returned but not stored, so it cannot outlive the revision it
            // came from.
            if (cache.Revision == q.Model.Revision)
            {
                // At most Kept (24) answers survive per model; the oldest are dropped first.
                cache.Answers.AddFirst((key, answer));
                while (cache.Answers.Count > Kept) cache.Answers.RemoveLast();
            }
        }
        // The kept answer is cloned here for the same reason: the caller receives its own copy to
        // hold the timing.
        var response = (JsonObject)answer.DeepClone();
        response["ms"] = Math.Round(got.Elapsed.TotalMilliseconds, 1);
        return response;
    }

    /// <summary>The model's own resources, with the relations between them, so a type previewed here
    /// resolves its materials the way it does where it belongs.</summary>
    private static (List<Entity> entities, List<Relation> relations) Seed(IModelView m, ModuleCatalog catalog)
    {
        // What a preview resolves from, and nothing else: resources, templates and layer sets left out.
        var keep = new HashSet<string>();
        var entities = new List<Entity>();
        foreach (var e in m.Entities)
            if (catalog.Class(e.Class) is { Kind: "resource", Template: not true }
                && e.Class is not ("IfcMaterialLayerSet" or "IfcMaterialLayerSetUsage"))
            {
                keep.Add(e.Id); entities.Add(e);
            }
        var relations = new List<Relation>();
        foreach (var r in m.Relations)
        {
            // A relation survives only when its relating entity was kept; its related list is
            // trimmed to kept entities, and it is dropped when none remain.
            if (!keep.Contains(r.Relating)) continue;
            var members = r.Related.Where(keep.Contains).ToList();
            // The relation is reused as it is when nothing was trimmed, and copied with the
            // narrowed list otherwise.
            if (members.Count != 0) relations.Add(members.Count == r.Related.Count ? r : r with { Related = members });
        }
        return (entities, relations);
    }

    private static JsonObject Make(IQueryContext q, JsonObject a, ModuleCatalog catalog, ITypePreview maker,
        (List<Entity> entities, List<Relation> relations) seed)
    {
        var type = a["type"] as JsonObject ?? throw new CommandException("Give the type to preview.");
        var sample = a["sample"] as JsonObject ?? [];
        var views = a["views"] is JsonArray named ? named.Select(v => (string?)v).OfType<string>().ToHashSet() : AllViews.ToHashSet();
        // A missing, zero or negative scale gives 50; a storey height of 0.5 or less gives 3.0.
        var scale = Json.Number(a["scale"]) is > 0 ? Json.Number(a["scale"])!.Value : 50;
        // 1:50 unless asked otherwise; a detail no view knows falls back to fine.
        var detail = (string?)a["detail"] is { } spoken && PlanDetail.LodOf(spoken) is not null ? spoken! : "fine";
        var height = Json.Number(sample["storeyHeight"]) is > 0.5 ? Json.Number(sample["storeyHeight"])!.Value : 3.0;

        // A session nobody else can see, on this server's own catalog.
        var session = new Session(catalog, new ProductManifest("preview", "Preview",
            catalog.Modules.Select(x => x.Id).ToArray()));
        // The scratch storeys take the names the request brings, if any.
        string storeyId = "", aboveId = "";
        var names = sample["names"] as JsonObject;
        var source = Spatial.Project(q.Model);
        session.Edit("Preview", edit =>
        {
            // The caller's project attributes, reused on the scratch project.
            var project = Spatial.Project(edit.Model);
            if (project is not null && source is not null) edit.Replace(project.With(null, source.CloneAttrs(), null));
            // The fresh session's model is expected to start with at least one storey; First
            // throws otherwise.
            var ground = Spatial.Storeys(edit.Model).First();
            var zero = ground.CloneAttrs();
            // The ground storey sits at elevation 0 with the asked height, so the storey above
            // starts at that same height, for example 3.0 when none is given.
            zero["elevation"] = 0.0;
            zero["height"] = height;
            edit.Replace(ground.With((string?)names?["storey"] ?? "Storey", zero, null));
            // The ids are captured inside the edit because the scratch needs them once the edit
            // has committed.
            storeyId = ground.Id;
            // The storey above, kept empty.
            var building = Spatial.Building(edit.Model) ?? throw new CommandException("The preview has no building.");
            aboveId = Spatial.AddStorey(edit, building, null, (string?)names?["above"] ?? "Storey above", height, height).Id;
            // The model's own resources, so the sample's materials resolve.
            foreach (var entity in seed.entities) edit.Add(entity);
            foreach (var relation in seed.relations) edit.AddRelation(relation);
        });

        var scratch = new TypePreviewScratch(session, q.Model, storeyId, aboveId, height);
        var sampled = maker.Build(scratch, type, sample);
        var elements = sampled.Elements.ToHashSet();
        var result = new JsonObject();
        // Ordinal sorting gives partKeys the same order for the same keys on every call.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        var reader = session.Reader;

        Entity? viewAt(string kind)
        {
            if (!views.Contains(kind)) return null;
            var args = kind switch
            {
                "section" => new JsonObject
                {
                    ["kind"] = "section", ["name"] = (string?)names?["section"] ?? "A",
                    ["start"] = new JsonArray { sampled.SectionStart.X, sampled.SectionStart.Y },
                    ["end"] = new JsonArray { sampled.SectionEnd.X, sampled.SectionEnd.Y },
                    ["depth"] = sampled.SectionDepth,
                },
                _ => new JsonObject { ["kind"] = "plan", ["storeyId"] = scratch.Storey },
            };
            args["scale"] = scale;
            var made = scratch.Run("view.create", args);
            var id = (string?)made?["id"] ?? throw new CommandException("The preview's view could not be made.");
            scratch.Edit(edit =>
            {
                // The detail asked for, and every layer unless the style's own are asked for.
                var target = edit.Model.Get(id);
                var attrs = target.CloneAttrs();
                var overrides = attrs["styleOverrides"] as JsonObject ?? new JsonObject();
                overrides["detail"] = detail;
                // Every layer is shown unless layers is exactly "style".
                if ((string?)a["layers"] != "style") overrides["layers"] = "all";
                attrs["styleOverrides"] = overrides;
                // An empty or missing styleId leaves the view's own style untouched.
                if (!string.IsNullOrEmpty((string?)a["styleId"])) attrs["viewStyle"] = (string)a["styleId"]!;
                edit.Replace(target.With(null, attrs, null));
            });
            // The view is read back after its edit so the returned entity carries the detail and
            // layer overrides.
            return session.Model.Get(id);
        }

        // The section is created before the plan; the order of view creation is kept as it stands.
        var section = viewAt("section");
        var plan = viewAt("plan");

        foreach (var (name, entity) in new (string, Entity?)[]
                 { ("plan", plan), ("section", section) })
        {
            if (entity is null) continue;
            var rendered = Views.Render(reader, entity, true, true, true);
            var drawing = Views.DrawingOf(reader, entity, rendered);
            var parts = new JsonObject();
            foreach (var cutoff in rendered.Generated?.Cuts ?? [])
            {
                // Only cuts of the sample's own elements that carry a key are reported; cuts of
                // other elements are left out of parts.
                if (!elements.Contains(cutoff.Element) || cutoff.Key is null) continue;
                keys.Add(cutoff.Key);
                // Cuts sharing a key gather their loops under one array.
                if (parts[cutoff.Key] is not JsonArray loops) parts[cutoff.Key] = loops = [];
                foreach (var loop in cutoff.Loops)
                    loops.Add(new JsonArray(loop.SelectMany(p => new double[] { p.X, p.Y }).Select(v => (JsonNode)Math.Round(v, 5)).ToArray()));
            }
            drawing["parts"] = parts;
            result[name] = drawing;
        }

        if (views.Contains("3d"))
        {
            var mesh = new JsonArray();
            foreach (var id in sampled.Elements)
            {
                // Elements with no geometry contribute nothing to the mesh and no keys.
                if (session.Geometry(id) is not { } element) continue;
                foreach (var part in element.Parts)
                {
                    var body = part.Tessellate();
                    if (part.Key != null) keys.Add(part.Key);
                    mesh.Add(new JsonObject
                    {
                        ["element"] = id == sampled.Elements[0] ? "main" : "other",
                        ["key"] = part.Key, ["name"] = part.Name, ["color"] = part.Color, ["material"] = part.Material,
                        ["positions"] = Numbers(body.Positions), ["normals"] = Numbers(body.Normals),
                        ["indices"] = new JsonArray(body.Indices.Select(i => (JsonNode)i).ToArray()),
                        ["edges"] = Numbers(body.Edges),
                    });
                }
            }
            result["mesh"] = mesh;
        }
        result["partKeys"] = new JsonArray(keys.Select(k => (JsonNode)k).ToArray());
        return result;
    }

    private static JsonArray Numbers(float[] values) =>
        new(values.Select(v => (JsonNode)Math.Round(v, 5)).ToArray());
}
