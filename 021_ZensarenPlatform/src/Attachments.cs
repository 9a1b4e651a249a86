using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;


namespace Zensaren.Platform;

/// <summary>An element's top or bottom may be <em>attached</em> to other elements' bodies, or to a <em>level</em>.
/// How an end is attached is up to the <see cref="IAttachable"/> that handles the element's <em>class</em>.</summary>
public static class Attachments
{
    public const string Top = "top", Bottom = "bottom", Both = "both", Extend = "extend", Trim = "trim";
    public static readonly string[] Modes = ["both", "extend", "trim"];

    public static void Register(IModuleRegistry r)
    {
        r.Command("element.attachTo", "Attach top or bottom", (ctx, a) =>
        {
            AttachSpec spec = Spec(a);
            // Only a JSON true makes this an addition; a missing "add", a string or any other
            // value replaces the end's targets.
            bool add = a["add"] is JsonValue v && v.TryGetValue(out bool b) && b;
            var list = Elements(ctx.Model, ctx.Services, Args.Ids(a), spec.End);
            foreach (var (source, x) in list)
            {
                Entity e = ctx.Model.Get(source.Id)!;
                // Adding keeps the targets the end already has that still exist, then adds the new ones.
                AttachSpec s = add && spec.Level == null && x.StateOf(ctx.Model, e, spec.End) is { } state
                    ? spec with { Targets = state.Targets.Where(t => ctx.Model.Get(t) != null).Concat(spec.Targets).Distinct().ToList() }
                    : spec;
                // Each element is checked just before it is attached, so an element that fails
                // stops the command after the earlier ones in the list were already attached.
                Check(ctx.Model, ctx.Services, e, x, s);
                x.Attach(ctx, e, s);
            }
            // Reports every element asked for, in request order, since any refusal has already
            // thrown by here.
            return new JsonObject { ["ids"] = new JsonArray(list.Select(p => (JsonNode)p.entity.Id).ToArray()) };
        });
        r.Command("element.detach", "Detach top or bottom", (ctx, a) =>
        {
            // A missing end takes off every end the element has.
            string? end = (string?)a["end"] is { Length: > 0 } n ? End(n) : null;
            var list = Elements(ctx.Model, ctx.Services, Args.Ids(a), end);
            foreach (var (entity, x) in list)
                foreach (string e in end == null ? x.Ends(entity) : [end])
                    x.Detach(ctx, ctx.Model.Get(entity.Id)!, e);
            return new JsonObject { ["ids"] = new JsonArray(list.Select(p => (JsonNode)p.entity.Id).ToArray()) };
        });
        r.Query("element.attachments", (q, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0)
                // Without ids: the classes a module here can attach elements of, so a UI can list what it may.
                return new JsonObject { ["classes"] = new JsonArray(ClassesOf(q.Services).Select(c => (JsonNode)c).ToArray()) };
            var arr = new JsonArray();
            foreach (string id in ids)
            {
                // An unknown id throws, but an element no module handles is still listed, with
                // attachable false and no ends.
                Entity e = q.Model.Get(id) ?? throw new CommandException($"There is no element {id}.");
                IAttachable? x = For(q.Services, e);
                var o = new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["class"] = e.Class, ["attachable"] = x != null };
                if (x != null) o["ends"] = new JsonArray(x.Ends(e).Select(end => (JsonNode)Describe(q.Model, q.Services, e, x, end)).ToArray());
                arr.Add(o);
            }
            return new JsonObject { ["elements"] = arr };
        });
        // What attaching would give, without storing it: the same Check the command uses, so the two always agree.
        r.Query("element.attachPreview", (q, a) =>
        {
            AttachSpec spec = Spec(a);
            bool add = a["add"] is JsonValue v && v.TryGetValue(out bool b) && b;
            var arr = new JsonArray();
            foreach (var (e, x) in Elements(q.Model, q.Services, Args.Ids(a), spec.End))
            {
                // The same refusals as the command throw here too, so one bad element fails the
                // whole preview.
                AttachSpec s = add && spec.Level == null && x.StateOf(q.Model, e, spec.End) is { } state
                    ? spec with { Targets = state.Targets.Where(t => q.Model.Get(t) != null).Concat(spec.Targets).Distinct().ToList() }
                    : spec;
                Check(q.Model, q.Services, e, x, s);
                // Passing the spec asks the module for the result as if attached; Describe passes
                // null for the current state.
                JsonObject r = x.Result(q.Model, q.Services, e, spec.End, s)!;
                r["id"] = e.Id;
                r["end"] = spec.End;
                arr.Add(r);
            }
            return new JsonObject { ["elements"] = arr };
        });
    }

    /// <summary>What the element's class decides attaching to be, if some module handles it.</summary>
    public static IAttachable? For(IServices services, Entity e) => services.All<IAttachable>().FirstOrDefault(x => x.Handles(e));

    /// <summary>Every class a registered module may attach elements of, without repeats.</summary>
    public static IReadOnlyList<string> ClassesOf(IServices services)
    {
        var all = new List<string>();
        // A class handled by two modules appears once, in the order the modules are first met.
        all.AddRange((from x in services.All<IAttachable>() from c in x.Classes select c).Distinct());
        return all;
    }

    /// <summary>
    /// A missing or empty end means the top, so "end" may be left out of a request.
    /// </summary>
    private static string End(string end) => end is "" or null or Top ? Top : end == Bottom ? Bottom : throw new CommandException($"„{end}” is no end: an element's top or its bottom.");

    private static AttachSpec Spec(JsonObject a)
    {
        // Goes through End, so a request without "end" attaches the top.
        string end = End((string)a["end"]!);
        // Non-string entries are dropped and repeated ids kept once, so ["a", 3, "a"] becomes
        // ["a"].
        var targets = a["targets"] is JsonArray t ? t.Select(n => n is JsonValue jv && jv.TryGetValue(out string? id) ? id : null).OfType<string>().Distinct().ToList() : [];
        AttachLevel? level = null;
        if (a["level"] is JsonObject lv)
        {
            string storey = (string)lv["storey"]!;
            if (storey is not { Length: > 0 }) throw new CommandException("Say which level: a storey, or the storey above or below.");
            // A level without "offset" sits at offset 0; unlike the end's own offset, this one is
            // not checked for being finite.
            level = new AttachLevel(storey, Json.Number(lv["offset"]) ?? 0);
        }
        // Exactly one of targets and level is required: none throws here, both throws on the next
        // line.
        if (targets.Count == 0 && level == null) throw new CommandException("Say what to attach it to: elements with a body, or a level.");
        if (targets.Count > 0 && level != null) throw new CommandException("An end goes to bodies or to a level, not to both.");
        double offset = Json.Number(a["offset"]) ?? 0;
        if (!double.IsFinite(offset)) throw new CommandException("The offset is a number of metres.");
        // An absent or empty mode defaults to both.
        string mode = (string?)a["mode"] is { Length: > 0 } m ? m : Both;
        if (!Modes.Contains(mode)) throw new CommandException($"„{mode}” is no mode: both, extend or trim.");
        return new AttachSpec(end, targets, level, offset, mode);
    }

    /// <summary>The elements, each with the module that attaches them; an element without that end, or with no end to attach,
    /// is refused before anything is done.</summary>
    private static List<(Entity entity, IAttachable handler)> Elements(IModelView m, IServices services, IReadOnlyList<string> ids, string? end)
    {
        // An empty selection is refused before any element is looked up.
        if (ids.Count == 0) throw new CommandException("Select the elements whose top or bottom to attach.");
        var list = new List<(Entity, IAttachable)>();
        foreach (string id in ids)
        {
            Entity e = m.Get(id) ?? throw new CommandException($"There is no element {id}.");
            IAttachable? x = For(services, e);
            // With no end given, any element with at least one end passes; with an end, that end
            // has to be among the element's ends.
            if (x == null || end != null && !x.Ends(e).Contains(end) || x.Ends(e).Count == 0)
                throw new CommandException($"„{e.Name}” has no {end ?? "top or bottom"} to attach.");
            list.Add((e, x));
        }
        return list;
    }

    /// <summary>Every reason a request cannot be given: a reference is not edited here, a member of a component is not attached alone,
    /// every target is to exist and not be the element itself, the module may refuse, every target needs a body, and no target may
    /// already depend on the element.</summary>
    private static void Check(IModelView m, IServices services, Entity e, IAttachable x, AttachSpec spec)
    {
        // A reference, an element whose body is stored, is refused whatever the targets are.
        if (StoredBodies.Has(e)) throw new CommandException($"„{e.Name}” is a reference: its body is the file's, and stays so.");
        Entity? component = Groups.Of(m, e.Id);
        // Only a group that is a component blocks attaching; a member of a plain group may be
        // attached.
        if (component != null && Components.Of(component) != null)
            throw new CommandException($"„{e.Name}” is a member of a component: its instances stay the same, so one alone is not attached.");

        var targets = new List<Entity>();
        foreach (string id in spec.Targets)
        {
            Entity t = m.Get(id) ?? throw new CommandException($"There is no element {id}.");
            // Self-attachment is caught here by id, before the module and the cycle search see the
            // targets.
            if (t.Id == e.Id) throw new CommandException($"„{e.Name}” cannot be attached to itself.");
            targets.Add(t);
        }

        // The module may refuse things of its own.
        string? refusal = x.Refuse(m, e, spec, targets);
        if (refusal != null) throw new CommandException(refusal);
        // Every target has to carry a body.
        foreach (Entity t in targets)
            if (!StoredBodies.Has(t) && (services.Get<IGeometryProducers>()?.Geometry(t.Class) == null))
                throw new CommandException($"„{t.Name}” has no body {(spec.End == Top ? "a top" : "a bottom")} could go to.");

        // And no target may already depend on the element.
        foreach (Entity t in targets)
        {
            // A path from the target back to e means attaching e to the target would close a loop.
            IReadOnlyList<string>? cycle = PathBack(m, services, t.Id, e.Id);
            if (cycle != null)
                throw new CommandException($"„{e.Name}” cannot be attached to „{t.Name}”: {Circle(m, cycle)}.");
        }
    }

    /// <summary>Says how <paramref name="path"/> goes: an element attached, to one attached, to the last of them.</summary>
    private static string Circle(IModelView m, IReadOnlyList<string> path)
    {
        string N(string id) => "„" + (m.Get(id)?.Name ?? id) + "”";
        // A path always has at least two ids here, since a target is never e itself, so path[1]
        // exists.
        string s = N(path[0]) + " is attached to " + N(path[1]);
        for (int i = 2; i < path.Count; i++) s += ", which is attached to " + N(path[i]);
        return s;
    }

    /// <summary>Every element an element's ends currently go to.</summary>
    private static IEnumerable<string> TargetsOf(IModelView m, IServices services, string id)
    {
        // An id no longer in the model, or one no module handles, has no outgoing edges.
        if (m.Get(id) is { } e && For(services, e) is { } x)
            return (from end in x.Ends(e) from t in (x.StateOf(m, e, end)?.Targets ?? []) select t).Distinct();
        return [];
    }

    /// <summary>The path that leads from <paramref name="from"/> to <paramref name="to"/> following what has been attached, its ends both included, or null.</summary>
    public static IReadOnlyList<string>? PathBack(IModelView m, IServices services, string from, string to)
    {
        // Breadth-first, so the path returned is one of the shortest; prev both marks visited ids
        // and records the way back, which keeps a cycle elsewhere in the model from looping
        // forever.
        var prev = new Dictionary<string, string?> { [from] = null };
        var queue = new Queue<string>([from]);
        while (queue.Count > 0)
        {
            string at = queue.Dequeue();
            // When from equals to, the path is just that one id.
            if (at == to)
            {
                var path = new List<string>(); string? w = at;
                while (w != null) { path.Add(w); w = prev[w]; }
                path.Reverse(); return path;
            }
            foreach (string t in TargetsOf(m, services, at))
                if (prev.TryAdd(t, at)) queue.Enqueue(t);
        }
        return null;
    }

    /// <summary>A message when one of the targets of the element's <paramref name="end"/> already depends on the element, or null.</summary>
    public static string? CycleProblem(IModelView m, IServices services, Entity e, string end)
    {
        if (For(services, e) is not { } x || x.StateOf(m, e, end) is not { } state) return null;
        foreach (string id in state.Targets)
        {
            // Targets that no longer exist are skipped, not reported.
            if (m.Get(id) is not { } t) continue;
            if (PathBack(m, services, id, e.Id) != null)
                return $"Its {end} and „{t.Name}” depend on each other: it stands at its own {(end == Top ? "height" : "base")}.";
        }
        return null;
    }

    /// <summary>What an end's attachment is — what it is attached to, how, and what it would take for it to stand — one end of a client's view of an element.</summary>
    private static JsonObject Describe(IModelView m, IServices services, Entity e, IAttachable x, string end)
    {
        AttachState? state = x.StateOf(m, e, end);
        // An end with no state reports attached as false, and no targets, offset or mode.
        var o = new JsonObject { ["end"] = end, ["attached"] = state?.Attached ?? false };
        if (state != null)
        {
            // Targets that were deleted stay listed, with gone true and a null name, so a client
            // can show a dangling attachment.
            o["targets"] = new JsonArray(state.Targets.Select(t => (JsonNode)new JsonObject { ["id"] = t, ["name"] = m.Get(t)?.Name, ["gone"] = m.Get(t) == null }).ToArray());
            if (state.Level is { } l) o["level"] = new JsonObject { ["storey"] = l.Storey, ["offset"] = l.Offset };
            o["offset"] = state.Offset;
            o["mode"] = state.Mode;
            if (state.Extra != null) foreach (var (key, v) in state.Extra) o[key] = v?.DeepClone();
        }
        var result = x.Result(m, services, e, end, null)!;
        // Problems are moved out of result to the end's top level, and are an empty array when the
        // module gave none.
        var problems = (result.TryGetPropertyValue("problems", out var p) && p is JsonArray ar ? ar : []) as JsonNode;
        result.Remove("problems");
        o["result"] = result;
        o["problems"] = problems;
        return o;
    }
}
