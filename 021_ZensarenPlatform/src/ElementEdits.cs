using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The element's own edits, as the inspector and the property table send them, and the batch that
/// runs several commands as one edit. The services that drive an element answer each edit first
/// (<see cref="Driven.Before"/>), so an element a missing module or a script holds is refused.
///
///   element.update { id, attrs }            element.rename { id, name }
///   element.setParam { ids, pset?, name, kind, value }    element.setMark { ids, mark }
///   element.removePset { ids, pset }        element.removeParam { ids, pset?, name }
///   edit.batch { label?, steps: [{ command, args }] }
/// </summary>
public static class ElementEdits
{
    /// <summary>The elements named (id or ids) that no driving service took over.</summary>
    private static List<Entity> Own(ICommandContext ctx, string command, JsonObject a)
    {
        var ids = Args.Ids(a).Where(id => ctx.Model.Get(id) is not null).ToList();
        if (ids.Count == 0) throw new CommandException("There is no such element.");
        return [.. Driven.Rest(ids, Driven.Before(ctx, new DrivenEdit(command, ids, a))).Select(ctx.Model.Get).OfType<Entity>()];
    }

    /// <summary>element.update: merges attrs into the element, a null removing its key, and replaces it;
    /// every <see cref="IElementUpdate"/> then sees it before and after.</summary>
    public static JsonNode Update(ICommandContext ctx, JsonObject a)
    {
        if (a["attrs"] is not JsonObject given) throw new CommandException("What to change? attrs.");
        foreach (var before in Own(ctx, "element.update", a))
        {
            Pins.RefuseMove(before, given.Select(p => p.Key));
            var attrs = before.CloneAttrs();
            foreach (var (key, value) in given)
                if (value is null) attrs.Remove(key); else attrs[key] = value.DeepClone();
            var after = before.With(attrs: attrs);
            ctx.Replace(after);
            foreach (var s in ctx.Services.All<IElementUpdate>()) s.Updated(ctx, before, after);
        }
        return null;
    }

    public static JsonNode Rename(ICommandContext ctx, JsonObject a)
    {
        if (((string?)a["name"])?.Trim() is not { Length: > 0 } name) throw new CommandException("An element needs a name.");
        foreach (var e in Own(ctx, "element.rename", a)) ctx.Replace(e.With(name));
        return null;
    }

    /// <summary>element.setMark: a blank mark clears it.</summary>
    public static JsonNode SetMark(ICommandContext ctx, JsonObject a)
    {
        foreach (var e in Own(ctx, "element.setMark", a))
        {
            var attrs = e.CloneAttrs();
            if (((string?)a["mark"])?.Trim() is { Length: > 0 } mark) attrs["mark"] = mark; else attrs.Remove("mark");
            ctx.Replace(e.With(attrs: attrs));
        }
        return null;
    }

    /// <summary>element.setParam: fills the named parameter wherever it lives; where there is none yet,
    /// it is placed in the set named. A written value replaces a formula.</summary>
    public static JsonNode SetParam(ICommandContext ctx, JsonObject a)
    {
        var (pset, name) = Named(a);
        foreach (var e in Own(ctx, "element.setParam", a))
            Write(ctx, e, list =>
            {
                var p = list.OfType<JsonObject>().FirstOrDefault(p => Params.Same(p, pset, name))
                    ?? list.OfType<JsonObject>().FirstOrDefault(p => string.Equals((string?)p["name"], name, StringComparison.OrdinalIgnoreCase));
                if (p is null) list.Add(p = new JsonObject { ["name"] = name, ["pset"] = pset });
                p["kind"] = (string?)a["kind"] ?? (string?)p["kind"];
                p["value"] = a["value"]?.DeepClone();
                p.Remove("formula");
            });
        return null;
    }

    public static JsonNode RemoveParam(ICommandContext ctx, JsonObject a)
    {
        var (pset, name) = Named(a);
        foreach (var e in Own(ctx, "element.removeParam", a))
            Write(ctx, e, list => list.RemoveAll(p => p is JsonObject o && Params.Same(o, pset, name)));
        return null;
    }

    public static JsonNode RemovePset(ICommandContext ctx, JsonObject a)
    {
        var pset = ((string?)a["pset"])?.Trim() is { Length: > 0 } s ? s : throw new CommandException("Which property set?");
        foreach (var e in Own(ctx, "element.removePset", a))
            Write(ctx, e, list => list.RemoveAll(p => p is JsonObject o && string.Equals(Params.SetOf(o), pset, StringComparison.OrdinalIgnoreCase)));
        return null;
    }

    private static (string? Pset, string Name) Named(JsonObject a) =>
        (((string?)a["pset"])?.Trim() is { Length: > 0 } s ? s : null,
         ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : throw new CommandException("A parameter needs a name."));

    /// <summary>Changes the element's stored parameters and keeps them by the list's rules; an empty
    /// list is no list.</summary>
    private static void Write(ICommandContext ctx, Entity e, Action<JsonArray> change)
    {
        var attrs = e.CloneAttrs();
        var list = attrs["params"] as JsonArray ?? [];
        change(list);
        var kept = Params.ParseList(list, e.Class);
        if (kept.Count > 0) attrs["params"] = kept; else attrs.Remove("params");
        ctx.Replace(e.With(attrs: attrs));
    }

    /// <summary>edit.batch: the steps run one at a time through the catalogue's handlers in this one
    /// edit, as tables.import runs its steps, so the batch is one undo step; a step that fails takes
    /// the whole batch back.</summary>
    public static JsonNode Batch(ICommandContext ctx, JsonObject a)
    {
        var catalog = ctx.Services as ModuleCatalog ?? throw new CommandException("No commands to run through here.");
        var ids = new JsonArray();
        var steps = 0;
        foreach (var step in a["steps"] as JsonArray ?? [])
        {
            var command = (string?)step?["command"] ?? throw new CommandException("Each step names its command.");
            var entry = catalog.Command(command) ?? throw new CommandException("Unknown command „" + command + "”.");
            if ((string?)entry.Handler(ctx, step!["args"] as JsonObject ?? [])?["id"] is { } id) ids.Add((JsonNode)id);
            steps++;
        }
        return new JsonObject { ["steps"] = steps, ["ids"] = ids };
    }
}
