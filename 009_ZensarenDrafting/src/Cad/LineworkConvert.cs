/*
 * Turns a view's drafting shapes into model elements through pluggable converters, and offers this
 * as three registered operations. Of reduces an entity to a LineworkShape. Jobs pairs converters
 * with shapes, either per layer from a map or from one converter and a picked set. Plan runs each
 * converter's Steps, and its Together fold when it has one, without writing anything, so the
 * preview and the command see the same per-shape result. The convert command then runs each
 * planned step through the command catalog in plan order.
 */
using System.Text.Json.Nodes;

using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>One annotation shape, in the shape a converter works on.</summary>
public static partial class LineworkConvert
{
    public static LineworkShape? Of(IModelView m, Entity e)
    {
        // Only DRAFT entities are taken; any hatch attribute or a role of "draft" excludes the
        // entity, and the null return is what Plan reports as a hatch or construction line.
        if (e.PredefinedType != "DRAFT" ||
            e.Attrs["hatch"] != null || e.Str("role") == "draft") return null;
        string? layer = e.Str("layer");
        switch (Drafts.ShapeOf(e))
        {
            case Line line:
                return new LineworkShape(e.Id, "line", line.ToJson(),
                    [line.A, line.B], false, layer, null, null, null, perPoint("heights", 2));
            case Polyline pl:
                // A polyline counts as closed only when flagged Closed and it has at least three
                // points, so a two-point closed polyline is treated as open.
                return new LineworkShape(e.Id, "polyline", pl.ToJson(), pl.Pts, pl.Closed && pl.Pts.Count >= 3, layer, null, null, null, perPoint("heights", pl.Pts.Count));
            // Only the first flattened ring is used, and it needs at least two points before its
            // last point is dropped, leaving at least one.
            case Circle c when Drafts.Flatten(c) is { Count: > 0 } c0 && c0[0].Count >= 2:
            {
                var ring = c0[0];
                ring.RemoveAt(ring.Count - 1);
                return new LineworkShape(e.Id, "circle", c.ToJson(), ring, true, layer, c.C, c.R, null);
            }
            case Arc ar when Drafts.Flatten(ar) is { Count: > 0 } a0 && a0[0].Count >= 2:
                // The last argument is the arc's midpoint, taken at half the sweep; for example,
                // Start 0 and Sweep 90 give the point at 45.
                return new LineworkShape(e.Id, "arc", ar.ToJson(), a0[0], false, layer, ar.C, ar.R,
                    ar.At(ar.Start + ar.Sweep / 2));
            case Ellipse el:
            {
                var pts = el.Points();
                // An ellipse with fewer than three flattened points yields no shape, and only a
                // whole ellipse drops its last point and is marked closed.
                if (pts.Count < 3) return null;
                if (el.Whole) pts.RemoveAt(pts.Count - 1);
                return new LineworkShape(e.Id, "ellipse", el.ToJson(), pts, el.Whole, layer, el.C, null, null);
            }
            default:
                return null;
        }

        // Per-point heights a hand-drawn shape carries, for the converters that lift it.
        IReadOnlyList<double>? perPoint(string key, int n)
        {
            var arr = e.Attrs[key] as JsonArray;
            // Any length mismatch discards the whole array rather than padding or truncating it.
            if (arr == null || arr.Count != n) return null;
            var z = new List<double>();
            // A non-numeric entry becomes NaN, so the list length still matches the point count.
            foreach (var v in arr) z.Add(Model.Json.Number(v) ?? double.NaN);
            return z;
        }
    }

    // ── Run one or more converters over the chosen shapes ───────────

    private static List<(LineworkConverter C, JsonObject Options, List<Entity> Shapes)> Jobs(
        IQueryContext q, Entity view, JsonObject a)
    {
        var m = q.Model;
        var result = new List<(LineworkConverter C, JsonObject Options, List<Entity> Shapes)>();
        // With a map, each JsonObject row is its own job over one layer; rows that are not objects
        // are skipped by OfType.
        if (a["map"] is JsonArray mapping)
        {
            foreach (var row in mapping.OfType<JsonObject>())
            {
                string layer = (string?)row["layer"] ?? throw new CommandException("Each row of the map names its layer.");
                string? id = (string?)row["converter"];
                // A row with no converter, or an empty one, leaves that layer unconverted instead
                // of failing.
                if (id is not { Length: > 0 }) continue;
                var c = LineworkConversion.Converter(q.Services, id);
                // Shapes with no layer are matched as layer "0", ignoring case, the same default
                // the converters query uses when counting layers.
                var on = Drafts.On(m, view.Id)
                    .Where(e => string.Equals(e.Str("layer") ?? "0", layer, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                result.Add((c, row["options"] as JsonObject ?? new JsonObject(), on));
            }
        }
        else
        {
            var c = LineworkConversion.Converter(q.Services, (string?)a["converter"]);
            result.Add((c, a["options"] as JsonObject ?? new JsonObject(), Chosen(m, view, a).ToList()));
        }
        // Every job must support the view's kind; one mismatch rejects the whole request before
        // any planning.
        foreach (var job in result)
            if (!((ReadOnlySpan<string>)job.C.Views).Contains(view.Str("kind") ?? ""))
                throw new CommandException(job.C.Label + " are made from a " + string.Join(" or ", job.C.Views) + "'s drafting.");
        return result;
    }

    /// <summary>The view's shapes picked by <c>ids</c>, or all of them when no ids are sent.</summary>
    private static IEnumerable<Entity> Chosen(IModelView m, Entity view, JsonObject a)
    {
        var on = Drafts.On(m, view.Id);
        // Non-string entries in ids are dropped, and ids matching no shape on the view are simply
        // ignored.
        if (a["ids"] is not JsonArray ids) return on;
        var picked = ids.Select(x => (string?)x).OfType<string>().ToHashSet();
        return on.Where(e => picked.Contains(e.Id));
    }

    /// <summary>
    /// What a conversion would do, and what each converter hands the next. Nothing is
    /// written to the model, so the answer is the one the drawing is about to get.
    /// </summary>
    private static List<(string Id, LineworkConverter C, IReadOnlyList<TableStep> Steps, string? Error, string? Joined)> Plan(
        IQueryContext q, Entity view, JsonObject a)
    {
        var result = new List<(string Id, LineworkConverter C, IReadOnlyList<TableStep> Steps, string? Error, string? Joined)>();
        foreach (var (c, options, shapes) in Jobs(q, view, a))
        {
            var kept = new List<LineworkShape>();
            // The start index of this job's rows, so that fold errors and group claims touch only
            // this job's rows.
            int from = result.Count;
            foreach (var e in shapes)
            {
                var shape = Of(q.Model, e);
                if (shape == null) { result.Add((e.Id, c, [], "A hatch or a construction line is not converted.", null)); continue; }
                // The message depends on Takes: "closed" asks for a closed outline, and any other
                // value asks for lines.
                if (!c.Accepts(shape)) { result.Add((e.Id, c, [], c.Takes == "closed" ? c.Label + " need a closed outline." : c.Label + " need lines.", null)); continue; }
                try
                {
                    var steps = c.Steps(q, view, shape, options);
                    // Steps still runs for a folding converter so that per-shape errors surface,
                    // but its steps are blanked because the fold's groups supply the real ones.
                    result.Add((e.Id, c, c.Together != null ? (IReadOnlyList<TableStep>)[] : steps, null, null)); kept.Add(shape);
                }
                catch (CommandException ex) { result.Add((e.Id, c, [], ex.Message, null)); }
            }
            if (c.Together is { } fold && kept.Count != 0)
            {
                IReadOnlyList<LineworkGroup> groups;
                try { groups = fold(q, view, kept, options); }
                catch (CommandException ex)
                {
                    // A failing fold turns every still-successful row of this job into that error,
                    // leaving earlier per-shape errors as they were.
                    for (int i = from; i < result.Count; i++)
                        if (result[i].Error == null) result[i] = (result[i].Id, c, [], ex.Message, null);
                    continue;
                }
                var at = new Dictionary<string, int>();
                // TryAdd keeps the first row for a repeated id, so a shape picked twice is
                // resolved at its first position.
                for (int i = from; i < result.Count; i++) at.TryAdd(result[i].Id, i);
                var claimed = new HashSet<string>();
                // In each group the first id takes the group's steps and the others are marked as
                // joined into it. The claimed set lets only the first group claim an id, and ids
                // outside this job are ignored. Groups [[a,b],[c]] over kept a, b, c, d give a
                // steps, b joined to a, c steps, and d an error.
                foreach (var g in groups)
                    if (g.Ids.Count != 0)
                        for (int k = 0; k < g.Ids.Count; k++)
                            if (at.TryGetValue(g.Ids[k], out int index) && claimed.Add(g.Ids[k]))
                                result[index] = k == 0 ? (g.Ids[0], c, g.Steps, null, null) : (g.Ids[k], c, [], null, g.Ids[0]);
                // A kept shape that no group claimed is turned into an error row, so it is
                // reported as left instead of silently converted to nothing.
                foreach (var shape in kept)
                    if (!claimed.Contains(shape.Id))
                        result[at[shape.Id]] = (shape.Id, c, [], c.Label + ": nothing is made of this shape.", null);
            }
        }
        return result;
    }

    // ── Offer them ──────────────────────────────────────────────────

    public static void Register(IModuleRegistry r)
    {
        r.Query("drafting.converters", (q, a) =>
        {
            var view = Views.Find(q.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            string kind = view.Str("kind") ?? "";
            // Layer counts include only shapes Of accepts, grouped ignoring case with a missing
            // layer counted as "0".
            var layers = Drafts.On(q.Model, view.Id)
                .Where(e => LineworkConvert.Of(q.Model, e) != null)
                .GroupBy(e => e.Str("layer") ?? "0", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            return new JsonObject
            {
                ["converters"] = new JsonArray(LineworkConversion.Converters(q.Services)
                    .Where(c => ((ReadOnlySpan<string>)c.Views).Contains(kind))
                    .Select(c => c.ToJson()).ToArray()),
                ["layers"] = new JsonArray(layers.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(k => (JsonNode)new JsonObject { ["layer"] = k.Key, ["shapes"] = k.Value }).ToArray()),
            };
        });
        r.Query("drafting.convertPreview", (q, a) =>
        {
            var view = Views.Find(q.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            var plan = Plan(q, view, a);
            return new JsonObject
            {
                ["shapes"] = new JsonArray(plan.Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id, ["converter"] = p.C.Id, ["error"] = p.Error,
                    ["steps"] = new JsonArray(p.Steps.Select(s => (JsonNode)s.Describe).ToArray()),
                    ["joined"] = p.Joined,
                }).ToArray()),
                ["ok"] = plan.Count(p => p.Error == null),
                ["left"] = plan.Count(p => p.Error != null),
                ["steps"] = plan.Sum(p => p.Steps.Count),
            };
        });
        r.Command("drafting.convert", "Convert drafting", (ctx, a) =>
        {
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            var plan = Plan(ctx.Query, view, a);
            // An empty plan and a plan of only errors both fail, the latter quoting the first
            // row's error.
            if (plan.All(p => p.Error != null))
                throw new CommandException(plan.Count == 0 ? "There is nothing to convert." : "Nothing can be converted: " + plan[0].Error);
            var catalog = ctx.Services as ModuleCatalog ?? throw new CommandException("No commands to convert through here.");
            // An explicit boolean keep wins; otherwise originals are kept when no ids were sent
            // and removed when specific shapes were picked.
            bool keep = (a["keep"] is JsonValue v && v.TryGetValue<bool>(out var k)) ? k : a["ids"] == null;
            var ids = new JsonArray();
            foreach (var (shape, c, steps, error, _) in plan)
            {
                if (error != null) continue;
                foreach (var s in steps)
                {
                    var spec = catalog.Command(s.Command) ?? throw new CommandException("This edition has no „" + s.Command + "”.");
                    var answer = spec.Handler(ctx, s.Args);
                    // The plan was computed before any step runs, so steps execute against
                    // arguments built from the model as it was at planning.
                    string? id = (string?)answer?["id"];
                    // A step that composes answers with the one it opens into, and a shape
                    // that built several answers with every one of them.
                    if (id != null) { if (!ids.Any(x => (string?)x == id)) ids.Add(id); }
                    else if (answer?["ids"] is JsonArray many)
                        foreach (var made in many) ids.Add(made?.DeepClone());
                    // Ids under "slabs" are collected as well, and like the "ids" array they are
                    // appended without the duplicate check used for a single id.
                    if (answer?["slabs"] is JsonArray some)
                        foreach (var made in some) ids.Add(made?.DeepClone());
                }
                // Removal is skipped when keep is set or the model no longer holds the shape.
                // Joined shapes also reach this point, so they are removed along with their
                // group's first shape.
                if (!keep && ctx.Model.Get(shape) != null) ctx.Remove(shape);
            }
            return new JsonObject
            {
                ["ids"] = ids,
                ["converted"] = plan.Count(p => p.Error == null),
                ["left"] = plan.Count(p => p.Error != null),
            };
        });
    }
}
