using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Zensaren.Studio;

/// <summary>The measurements on a sketch. They are kept per sketch on a carrier entity of class
/// <see cref="Class"/>, not on the geometry, and are evaluated here against the sketch's params.</summary>
public static partial class SketchConstraints
{
    /// <summary>Attach what the commands of this context dropped, added or copied since it was last told
    /// to the result: into the result if it is an object, into a new object if there is none, or into the
    /// last element of an array when that is an object or null.</summary>
    internal static JsonNode? Attach(ICommandContext ctx, JsonNode? result)
    {
        if (!Outcomes.TryGetValue(ctx, out var o)) return result;
        // The told counts are clamped to the list lengths, so a list that shrank since the last
        // call yields nothing rather than failing in Skip.
        var dropped = o.Dropped.Skip(Math.Min(o.DroppedTold, o.Dropped.Count)).ToList();
        var added = o.Added.Skip(Math.Min(o.AddedTold, o.Added.Count)).ToList();
        var copied = Math.Max(0, o.Copied - o.CopiedTold);
        // The sketch is compared by reference, so the same node is reported once, and only a newly
        // set node counts as new.
        var sketch = o.Sketch is not null && !ReferenceEquals(o.Sketch, o.SketchTold) ? o.Sketch : null;
        if (dropped.Count == 0 && added.Count == 0 && copied == 0 && sketch is null) return result;

        var ob = result as JsonObject;
        // Only an object, a null result or an array whose last element is an object or null can
        // hold the report; any other result comes back unchanged and nothing is marked as told.
        var r = ob ?? (result is null ? new JsonObject() : result is JsonArray outer && outer.Count > 0
            && outer[^1] is null or JsonObject
                ? outer[^1] as JsonObject ?? (JsonObject)(outer[^1] = new JsonObject())
                : null);
        if (r is null) return result;
        JsonArray Into(string key) => r[key] as JsonArray ?? (JsonArray)(r[key] = new JsonArray());
        if (dropped.Count > 0) foreach (var x in dropped) Into("dropped").Add(x.DeepClone());
        // Copies add to any count the result already carries instead of replacing it.
        if (copied > 0) r["constraintsCopied"] = (int)(Json.Number(r["constraintsCopied"]) ?? 0) + copied;
        if (added.Count > 0) foreach (var x in added) Into("constraintsAdded").Add(x);
        if (sketch is not null) r["sketch"] = sketch.DeepClone();
        (o.DroppedTold, o.AddedTold, o.CopiedTold, o.SketchTold) = (o.Dropped.Count, o.Added.Count, o.Copied, o.Sketch);
        // An array result is returned itself, since only its last element was written to.
        return result is JsonArray ? result : r;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new(Class, "Sketch constraints", [], "#8a94a6", "resource", false));

        r.Command("addConstraint", "Constraint", (ctx, a) =>
        {
            // One constraint (`kind`, `refs`, `value` | `formula`, `driving`) or a batch of them in
            // `constraints`, each of which may also name its sketch and a `place`.
            var many = a["constraints"] as JsonArray;
            // A single constraint is rebuilt from the top-level fields, so it goes through the
            // same per-entry path as a batch.
            var cs = many is null
                ? [new JsonObject
                {
                    ["kind"] = (string)a["kind"]!,
                    ["refs"] = (a["refs"] as JsonArray)?.DeepClone(),
                    ["value"] = a["value"]?.DeepClone(),
                    ["formula"] = (string?)a["formula"],
                    ["driving"] = a["driving"] is JsonValue dv && dv.TryGetValue<bool>(out var db) ? db : null,
                }]
                : many.Select(x => x as JsonObject ?? throw new CommandException("Each constraint is {kind, refs, …}.")).ToList();
            if (cs.Count == 0) throw new CommandException("Which constraints?");
            var ids = new List<string>();
            var on = new List<string>();
            foreach (var c in cs)
            {
                var part = new JsonObject { ["kind"] = (string)c["kind"]!, ["refs"] = (c["refs"] as JsonArray)?.DeepClone() };
                // A value that reads as a number is stored as that number; anything else, such as
                // text, is kept as given.
                if (c["value"] is { } v) part["value"] = Json.Number(v) is { } n ? (JsonNode)n : v.DeepClone();
                if ((string?)c["formula"] is { } f) part["formula"] = f;
                if (c["driving"] is JsonValue d && d.TryGetValue<bool>(out var dr)) part["driving"] = dr;
                if (c["place"] is JsonObject pl) part["place"] = pl.DeepClone();
                // The entry's own sketch wins over the command's, so one batch can span several
                // sketches.
                var viewId = (string?)c["viewId"] ?? (string?)c["sketch"] ?? (string?)a["viewId"] ?? (string?)a["sketch"];
                // Check runs before an id is issued, so a rejected entry throws without taking an
                // id; entries already written stay written.
                var carrier = Check(ctx.Model, part, viewId);
                var id = ctx.NewId();
                var cr = new JsonObject { ["id"] = id };
                foreach (var (k, node) in part) cr[k] = node?.DeepClone();
                var list = ListOf(CarrierOf(ctx.Model, carrier));
                list.Add(cr);
                Write(ctx, carrier, list);
                ids.Add(id);
                // Each sketch is post-processed once, after all its entries are in, not once per
                // entry.
                if (!on.Contains(carrier)) on.Add(carrier);
            }
            foreach (var carrier in on) AfterChange(ctx, carrier, null, false, true);
            // A single add answers with "id", a batch with "ids" in input order, even if the batch
            // held one entry.
            return Attach(ctx, many is null ? new JsonObject { ["id"] = ids[0] } : new JsonObject { ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()) });
        });

        r.Command("updateConstraint", "Change constraint", (ctx, a) =>
        {
            var (e, list, i) = Find(ctx.Model, (string)a["id"]!);
            var carrier = e.Str("viewId")!;
            var part = (JsonObject)list[i].DeepClone();
            // `value` and `formula` are one slot — setting one clears the other — and a null
            // removes what was there.
            if (a.ContainsKey("value"))
            {
                part.Remove("value");
                // Setting a value clears the formula only when the value is not null; a null just
                // removes the value.
                if (a["value"] is not null) { part["value"] = a["value"]!.DeepClone(); part.Remove("formula"); }
            }
            if (a.ContainsKey("formula"))
            {
                part.Remove("formula");
                if (a["formula"] is not null) { part["formula"] = a["formula"]!.DeepClone(); part.Remove("value"); }
            }
            // A null driving leaves the flag as it was rather than removing it.
            if (a["driving"] is not null) part["driving"] = a["driving"]!.DeepClone();
            if (a.ContainsKey("place"))
            {
                part.Remove("place");
                if (a["place"] is not null) part["place"] = a["place"]!.DeepClone();
            }
            // The changed copy is checked before it replaces the stored one, so a failed check
            // leaves the list as it was.
            Check(ctx.Model, part, carrier);
            list[i] = part;
            Write(ctx, carrier, list);
            AfterChange(ctx, carrier, null, false, true);
            return Attach(ctx, null);
        });

        r.Command("removeConstraint", "Remove constraint", (ctx, a) =>
        {
            var froms = Args.Ids(a);
            if (froms.Count == 0) throw new CommandException("Which constraints?");
            foreach (var from in froms)
            {
                var (e, list, i) = Find(ctx.Model, from);
                // Each removal finds its id afresh, so several ids on one sketch still index
                // correctly after earlier removals.
                list.RemoveAt(i);
                Write(ctx, e.Str("viewId")!, list);
            }
            // Removal runs no AfterChange and attaches no report.
            return null;
        });

        r.Query("constraints", (q, a) => new JsonObject
        {
            // One sketch's set, the set on some shapes, or, for an `elementId`, the set on the shapes of
            // every sketch of that solid.
            ["constraints"] = Query(q.Model, (string?)a["viewId"], a["shapeIds"] as JsonArray, (string?)a["elementId"]),
        });

        RegisterMapping(r);
        RegisterSolve(r);
        RegisterDraw(r);
    }

    /// <summary>The constraints on a sketch, on a shape set, or on the shapes of every sketch of a
    /// solid — each resolved against the params of the sketch it is on.</summary>
    private static JsonArray Query(IModelView m, string? viewId, JsonArray? shapeIds, string? elementId)
    {
        var rows = new JsonArray();
        // A viewId takes precedence; shapeIds and elementId are ignored when it is given.
        if (viewId is not null)
        {
            var ps = ParamsOf(m, viewId);
            foreach (var c in ListOf(CarrierOf(m, viewId))) rows.Add(Resolve(m, viewId, c, ps));
            return rows;
        }
        var shapes = shapeIds switch
        {
            { } ids => ids.Select(x => (string?)x).OfType<string>().ToHashSet(),
            null when elementId is not null => m.Get(elementId) is { } e && e.Str("operation") is not null
                ? Parts.Tree(m, null, e)["sketches"]!.AsArray().SelectMany(x => x!["shapeIds"]!.AsArray()).Select(x => (string)x!).ToHashSet()
                : throw new CommandException("Not a Studio solid or a placed part."),
            _ => throw new CommandException("Whose constraints: {viewId}, {shapeIds} or {elementId}?"),
        };
        foreach (var c in m.OfClass(Class))
        {
            var carrier = c.Str("viewId")!;
            // A constraint counts when any one of its refs is in the set, not all of them.
            var mine = ListOf(c).Where(x => Refs(x).Any(r => shapes.Contains(r.Shape))).ToList();
            if (mine.Count == 0) continue;
            var ps = ParamsOf(m, carrier);
            foreach (var x in mine) rows.Add(Resolve(m, carrier, x, ps));
        }
        return rows;
    }

    /// <summary>The constraints on one sketch that depend on any of these entities, resolved.</summary>
    public static JsonArray Touching(IModelView m, string viewId, IReadOnlyCollection<string> shapeIds)
    {
        var mine = ListOf(CarrierOf(m, viewId))
            .Where(c => Refs(c).Any(r => shapeIds.Contains(r.Shape))).ToList();
        // Params are read only when some constraint matched, so a sketch with none costs no
        // lookup.
        if (mine.Count == 0) return [];
        var ps = ParamsOf(m, viewId);
        return new JsonArray(mine.Select(c => (JsonNode)Resolve(m, viewId, c, ps)).ToArray());
    }

    // ------------------------------------------------------------------ draw -----------------------

    /// <summary>Draw and constrain in one act: the Drafting module draws, then the constraints go on
    /// what it drew. A constraint that can't go on is refused with its reason rather than the whole
    /// batch.</summary>
    private static void RegisterDraw(IModuleRegistry r) => r.Command("drawConstrained", "Draw", (ctx, a) =>
    {
        var drafting = ctx.Services as ModuleCatalog ?? throw new CommandException("No drafting here to draw with.");
        var draw = drafting.Command("drafting.draw") ?? throw new CommandException("Drawing needs the Drafting module.");
        var make = new JsonObject { ["viewId"] = (string)a["viewId"]! };
        if ((string?)a["layer"] is { } layer) make["layer"] = layer;
        if (a["shapes"] is JsonArray bundle) make["shapes"] = bundle.DeepClone();
        else make["shape"] = a["shape"]?.DeepClone();
        if (a["role"] is { } role) make["role"] = role.DeepClone();
        // A handler that returns no object counts as drawing nothing, so every constraint is then
        // recorded against an empty id list.
        var made = draw.Handler(ctx, make) as JsonObject ?? [];
        var ids = (made["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [];
        // The sketch the strokes went into — the first one's `viewId` — else the command's own.
        var viewId = ids.Count > 0 && ctx.Model.Get(ids[0])?.Str("viewId") is { } land ? land
            : (string?)a["viewId"] ?? "";
        // Each entry is recorded against what was drawn; one that can't be is refused with its reason.
        var refused = new List<(int Index, string? Kind, string Reason)>();
        var added = new List<(int I, JsonObject C)>();
        var carrier = a["constraints"] as JsonArray ?? [];
        for (var i = 0; i < carrier.Count; i++)
        {
            if (carrier[i] is not JsonObject ac) { refused.Add((i, null, "A constraint is {kind, refs, …}.")); continue; }
            var (part, reason) = Recorded(ac, ids);
            if (part is not null) added.Add((i, part));
            else refused.Add((i, (string?)ac["kind"], reason!));
        }
        // The recorded entries go on together; if that fails, each is tried alone.
        var accepted = new List<string>();
        if (added.Count > 0)
        {
            // The sketch's list and the dropped count are taken before the batch, so Undo can
            // restore both if the batch throws.
            var existing = ListOf(CarrierOf(ctx.Model, viewId));
            var mark = Report(ctx);
            var kept = mark.Dropped.Count;
            try
            {
                accepted.AddRange(AddAll(ctx, viewId, added.Select(x => x.C)));
            }
            catch (CommandException)
            {
                // Back out the batch, then add each entry alone, backing out and refusing the ones
                // that fail.
                Undo(ctx, viewId, existing, mark, kept);
                foreach (var (i, part) in added)
                {
                    var single = ListOf(CarrierOf(ctx.Model, viewId));
                    // Read here, after the batch was backed out, so earlier singles' drops count
                    // as kept.
                    var at = mark.Dropped.Count;
                    // Each retry takes its own mark, so backing out a failed entry never undoes
                    // one accepted before it.
                    try { accepted.AddRange(AddAll(ctx, viewId, [part])); }
                    catch (CommandException e)
                    {
                        Undo(ctx, viewId, single, mark, at);
                        refused.Add((i, (string?)part["kind"], e.Message));
                    }
                }
            }
        }
        var result = new JsonObject
        {
            ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()),
            ["constraints"] = new JsonArray(accepted.Select(x => (JsonNode)x).ToArray())
        };
        if (refused.Count > 0)
            result["refused"] = new JsonArray(refused.OrderBy(x => x.Index).Select(x => (JsonNode)new JsonObject { ["index"] = x.Index, ["kind"] = x.Kind, ["reason"] = x.Reason }).ToArray());
        return Attach(ctx, result);
    });
}
