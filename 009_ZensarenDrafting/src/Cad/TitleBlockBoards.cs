using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>Working on a title block: a board view showing its template (outer rectangle, frame, every item), plus the
/// commands that open, finish, cancel and change it.
///
/// <para><see cref="Edit"/> opens the title block's board, making it on a first request. Finishing reads it back into the
/// catalogued <c>titleBlock.update</c>; cancelling deletes it.</para></summary>
public static class TitleBlockBoards
{
    /// <summary>The Member attr marking a title-block board view, and naming the <c>ZensarenTitleBlock</c> it is of.</summary>
    public const string Key = "titleBlockOf";

    private const string What = "a title block";

    /// <summary>What a title block's board is wrapped in: a rectangle the size of the block.</summary>
    private static JsonArray Guides(TitleBlockTemplate t) => new(ItemBoards.Box(t.W, t.H, "#6b9bd1"));

    /// <summary>The catalogue's entry for <paramref name="name"/>; a product may not ship it.</summary>
    private static CommandEntry Catalogued(ICommandContext ctx, string name) =>
        ctx.Services is ModuleCatalog cat && cat.Command(name) is { } entry ? entry : throw new CommandException($"Editing a title block needs {name}, not in this product.");

    /// <summary>Opens a title block's board, making it first if it is not already open.</summary>
    public static JsonNode? Edit(ICommandContext ctx, JsonObject a)
    {
        var m = ((IEdit)ctx).Model;
        var id = (string?)a["id"] ?? "";
        // The id is checked against the built-in blocks before the model lookup, so a built-in
        // block gets the message to duplicate it, not "no such title block".
        if (BuiltinTitleBlocks.Is(id))
            throw new CommandException("Zensaren's own title blocks stay as they are: duplicate one to change it.");
        if (m.Get(id) is not { Class: "ZensarenTitleBlock" } e || TitleBlockTemplate.From(e.Attrs["template"]) is not { } t)
            throw new CommandException("There is no such title block.");

        // Already being edited: open that, do not add a second board of it.
        if (ItemBoards.Find(m, Key, o => (string?)o["id"] == id) is { } existing)
            return new JsonObject { ["viewId"] = existing.Id };

        var of = new JsonObject { ["id"] = id, ["name"] = e.Name, ["template"] = t.ToJson() };
        var view = ItemBoards.NewView(ctx, $"Title block: {e.Name}", Key, of, Guides(t));
        ItemBoards.Lay(ctx, view, t.Items);
        return new JsonObject { ["viewId"] = view.Id };
    }

    /// <summary>The block as its board shows it - its template, plus any items added on the board since it was opened - and
    /// its name.</summary>
    public static (TitleBlockTemplate T, string Name) Read(IModelView m, Entity view, JsonObject of)
    {
        // A mark without a readable template falls back to a default 180 by 50 block anchored
        // bottom right, with a 10 margin on each side and no items.
        var t = TitleBlockTemplate.From(of["template"]) ??
                new TitleBlockTemplate(180, 50, "bottomRight", new TitleBlockFrame(true, 10, 10, 10, 10), "above", new JsonArray());
        var collected = ItemBoards.Collect(m, view, t.Items, curves: false, what: "A title block", tables: false);
        var items = collected.Items;
        // Items added on the board since it was opened are appended after the template's own
        // items, then imported images after those.
        if (collected.Fresh.Count > 0)
            foreach (var x in ItemBoards.Fresh(m, view, collected.Fresh, curves: false).Item1) items.Add(x?.DeepClone());
        foreach (var x in ItemBoards.FreshImages(collected.Images)) items.Add(x);   // an imported image is an item too
        return (t with { Items = items }, (string?)of["name"] ?? "Title block");
    }

    /// <summary>Reads the open title block's board back into its template and name, checks the template with
    /// <see cref="TitleBlockTemplate.Parse"/>, updates the title block through the catalogued <c>titleBlock.update</c> if
    /// anything changed, then deletes the board.</summary>
    public static JsonNode? Finish(ICommandContext ctx, JsonObject a)
    {
        var (view, of) = ItemBoards.Board(((IEdit)ctx).Model, a, Key, What);
        var (t, name) = Read(((IEdit)ctx).Model, view, of);
        var tj = t.ToJson();
        // Parse runs before the update and before the board is dropped, so a bad template throws
        // and leaves the board open for correcting.
        TitleBlockTemplate.Parse(tj);   // throws on the first problem
        var block = ((IEdit)ctx).Model.Get((string?)of["id"] ?? "") is { Class: "ZensarenTitleBlock" } e ? e
            : throw new CommandException("The title block this board is of is gone.");
        var fields = new JsonObject { ["id"] = block.Id };
        // Only fields that differ from the stored title block are sent; the id alone (a count of
        // one) means nothing changed, and titleBlock.update is then not called at all.
        if (!JsonNode.DeepEquals(block.Attrs["template"], tj)) fields["template"] = tj;
        if (name != block.Name) fields["name"] = name;
        if (fields.Count > 1) Catalogued(ctx, "titleBlock.update").Handler(ctx, fields);
        // The board is dropped only after a successful update; a failing update leaves it in
        // place.
        ItemBoards.Drop(ctx, view);
        // The name is read again from the model because titleBlock.update may have changed what
        // was stored.
        return new JsonObject { ["id"] = block.Id, ["name"] = ((IEdit)ctx).Model.Get(block.Id)?.Name };
    }

    /// <summary>Replaces the open title block board's name and/or template fields (size, anchor, revisions, frame), checking
    /// them with <see cref="TitleBlockTemplate.Parse"/>, and updates the board's mark and guide to match; a new name also
    /// renames the board view.</summary>
    public static JsonNode? Set(ICommandContext ctx, JsonObject a)
    {
        var m = ((IEdit)ctx).Model;
        var (view, of) = ItemBoards.Board(m, a, Key, What);

        // The mark is cloned, not edited in place, so a name or template that Parse rejects leaves
        // the board's mark as it was.
        var body = (JsonObject)of.DeepClone();
        var src = of["template"] as JsonObject ?? [];
        var t = (JsonObject)src.DeepClone();
        if (a.ContainsKey("name"))
            body["name"] = (string?)a["name"] is { } n && n.Trim() is { Length: > 0 } v ? v : throw new CommandException("A title block needs a name.");
        foreach (var k in new[] { "w", "h", "anchor", "revisions" })
            if (a.ContainsKey(k)) t[k] = a[k]?.DeepClone();
        if (a["frame"] is JsonObject frame)
        {
            // Frame keys given in the request are merged into the frame already there, so changing
            // one margin keeps the others; a template with no frame starts from an empty object.
            var f = t["frame"] as JsonObject ?? [];
            foreach (var (k, v) in frame) f[k] = v?.DeepClone();
            t["frame"] = f;
        }
        // Parse checks the template with an empty items list, so a field change can be checked
        // while the board's items stand unread; the real items stay in t and go into the mark
        // unchanged.
        var tCheck = (JsonObject)t.DeepClone();
        tCheck["items"] = new JsonArray();
        var tNorm = TitleBlockTemplate.Parse(tCheck);
        // The parsed values are written back over the raw ones so the stored mark always holds
        // what Parse accepted, and the guide is drawn from that same template.
        t["w"] = tNorm.W;
        t["h"] = tNorm.H;
        t["anchor"] = tNorm.Anchor;
        t["revisions"] = tNorm.Revisions;
        t["frame"] = tNorm.Frame.ToJson();
        body["template"] = t;

        ItemBoards.SetMark(ctx, view, Key, body, Guides(tNorm));
        // The view is fetched again because SetMark has just replaced it; renaming the stale
        // entity would undo the new mark.
        if (a.ContainsKey("name")) ((IEdit)ctx).Replace(m.Get(view.Id)!.With("Title block: " + (string)body["name"]!));
        return null;
    }

    /// <summary>Registers the title block commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("drafting.editTitleBlock", "Edit title block", Edit);
        r.Command("drafting.finishTitleBlock", "Finish title block", Finish);
        r.Command("drafting.cancelTitleBlock", "Cancel title block", (c, a) => { ItemBoards.Drop(c, ItemBoards.Board(((IEdit)c).Model, a, Key, What).Item1); return null; });
        r.Command("drafting.setTitleBlockBoard", "Title block fields", Set);
        r.Query("drafting.titleBlockBoard", (q, a) =>
        {
            var (view, of) = ItemBoards.Board(q.Model, a, Key, What);
            var (t, name) = Read(q.Model, view, of);
            return new JsonObject { ["id"] = (string)of["id"]!, ["name"] = name, ["template"] = t.ToJson() };
        });
    }
}
