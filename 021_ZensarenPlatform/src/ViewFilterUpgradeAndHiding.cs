using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

public sealed class ViewFilterUpgrade : IProjectUpgrade
{
    public const string RevKey = "filterRev"; public const int Rev = 1;

    public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        Entity? project = entities.FirstOrDefault(e => e.Class == "IfcProject");
        // Projects already at Rev or above are returned unchanged, so running the upgrade twice is
        // harmless; with no IfcProject entity nothing is touched.
        if (project is null || Json.Number(project.Attrs[RevKey]) >= Rev) return (entities, relations);
        var a = project.CloneAttrs();
        a[RevKey] = Rev;
        if (a["viewFilters"] is JsonArray filters)
            foreach (var f in filters.OfType<JsonObject>().SelectMany(f => (f["rules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()))
                if ((string?)f["field"] == "phase" && (string?)f["op"] is "hasValue" or "hasNoValue") { f["field"] = "param"; f["name"] = "phaseCreated"; }
        var upgraded = project.With(attrs: a);
        return (entities.Select(e => e.Id == project.Id ? upgraded : e).ToList(), relations);
    }
}

/// <summary>View hiding: what each view hides, stored as hiddenElements (element ids) in its attrs;
/// Register adds view.hideElements / view.unhideElements; Temporary hides on one screen alone.</summary>
public static class ViewHiding
{
    public const string Key = "hiddenElements";
    public const string RevealKey = "revealedElements";
    // the color revealed elements are drawn in
    public const string RevealColor = "#d33fb0";


    public static HashSet<string> Hidden(Entity view) =>
        (view.Attrs[Key] as JsonArray)?.OfType<JsonValue>().Select(x => x.TryGetValue(out string? hid) ? hid : null).OfType<string>().ToHashSet() ?? [];

    /// <summary>
    /// Null, empty and repeated ids are dropped; a non-array gives an empty list.
    /// </summary>
    private static List<string> Ids(JsonNode? n) =>
        (n as JsonArray)?.Select(x => (string?)x ?? "").Where(s => s.Length > 0).Distinct().ToList() ?? [];

    /// <summary>This request's hiding on top of the view's own hidden set, never written anywhere.
    /// "hide" hides the listed elements; "isolate" keeps that list shown and hides every other element
    /// that sits in a storey; "reveal" drops the view's own hiding and lists what it hid as revealed.</summary>
    public static Entity Temporary(IModelView m, Entity view, JsonObject args)
    {
        var temp = args["temp"] as JsonObject;
        var hide = Ids(temp?["hide"]);
        var isolate = temp?["isolate"] is JsonArray iso ? Ids(iso).ToHashSet() : null;
        bool reveal = args["reveal"] is JsonValue rv && rv.TryGetValue<bool>(out bool rvb) && rvb;
        // With nothing to do the view comes back as is, with no cloned attrs.
        if (hide.Count == 0 && isolate == null && !reveal) return view;
        var hidden = Hidden(view);
        // Reveal starts from an empty set, so the view's own hiding is dropped while this
        // request's hide and isolate lists still apply.
        var hidden2 = reveal ? [] : new HashSet<string>(hidden);
        hidden2.UnionWith(hide);
        if (isolate != null)
            foreach (var e in m.Entities) // everything else in the view's storeys goes
                if (!isolate.Contains(e.Id) && Spatial.StoreyOf(m, e.Id) != null) hidden2.Add(e.Id);
        var attrs = view.CloneAttrs();
        // Sorted ordinally so the same set always yields the same array.
        attrs[Key] = new JsonArray([.. hidden2.Order(StringComparer.Ordinal).Select(x => (JsonNode)x)]);
        // reveal lists what the view hid that is now shown
        if (reveal) attrs[RevealKey] = new JsonArray([.. hidden.Where(id => !hidden2.Contains(id)).Order(StringComparer.Ordinal).Select(x => (JsonNode)x)]);
        return view.With(attrs: attrs);
    }

    /// <summary>What "reveal" shows above the rest: this view's reveal set;
    /// empty when nothing is revealed.</summary>
    public static HashSet<string> Revealed(Entity view) =>
        (view.Attrs[RevealKey] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet() ?? [];

    /// <summary>Recolors a mark so what a view reveals reads out:
    /// every line but the pick lines in the reveal color, texts and fills along with it.</summary>
    public static void Recolor(ViewMark mk)
    {
        for (int i = 0; i < mk.Lines.Count; i++)
            if (mk.Lines[i].Item3 != "PICK") mk.Lines[i] = mk.Lines[i] with { Item5 = RevealColor };
        for (int i = 0; i < mk.Texts.Count; i++) mk.Texts[i] = mk.Texts[i] with { Item2 = RevealColor };
        for (int i = 0; i < mk.Fills.Count; i++) mk.Fills[i] = mk.Fills[i] with { Item2 = RevealColor };
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("view.hideElements", "Hide in view", (ctx, a) =>
        {
            var v = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            var ids = Ids(a["ids"]);
            if (ids.Count == 0) throw new CommandException("Select what to hide in the view first.");
            // An id with no entity passes only when its owner is an IfcGrid.
            foreach (var id in ids) if (ctx.Model.Get(id) is null && VisibilityGraphics.OwnerOf(ctx.Model, id) is not { Class: "IfcGrid" })
                throw new CommandException("There is no such element.");
            if (v.Id == "3d")
                throw new CommandException("The project's 3D view hides for now (HH): save it as a 3D view of its own to keep what it hides.");
            var vid = Views.OwnView(ctx, v, attrs =>
            {
                var set = (attrs[Key] as JsonArray)?.OfType<JsonValue>().Select(x => x.TryGetValue(out string? hid) ? hid : null).OfType<string>().ToList() ?? [];
                // Keeps the stored order and appends only new ids, so hiding the same element
                // twice adds no duplicate.
                set.AddRange(ids.Where(i => !set.Contains(i)));
                attrs[Key] = new JsonArray([.. set.Select(x => (JsonNode)x)]);
            });
            return new JsonObject { ["id"] = vid };
        });

        r.Command("view.unhideElements", "Unhide in view", (ctx, a) =>
        {
            var v = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            bool all = a["all"] is JsonValue allv && allv.TryGetValue<bool>(out bool allb) && allb;
            var ids = Ids(a["ids"]).ToHashSet();
            if (!all && ids.Count == 0) throw new CommandException("Say what to show again (ids), or all.");
            var hidden = Hidden(v);
            // When nothing asked for is actually hidden, the view is returned without making an
            // own copy.
            if (all ? hidden.Count == 0 : !hidden.Overlaps(ids)) return new JsonObject { ["id"] = v.Id };
            var vid = Views.OwnView(ctx, v, attrs =>
            {
                var kept = all ? [] : (attrs[Key] as JsonArray)?.OfType<JsonValue>().Select(x => x.TryGetValue(out string? hid) ? hid : null).OfType<string>().Where(x => !ids.Contains(x)).ToList() ?? [];
                // An empty set removes the key rather than storing an empty array, so Hidden reads
                // it as empty either way.
                if (kept.Count == 0) attrs.Remove(Key);
                else attrs[Key] = new JsonArray([.. kept.Select(x => (JsonNode)x)]);
            });
            return new JsonObject { ["id"] = vid };
        });
    }
}
