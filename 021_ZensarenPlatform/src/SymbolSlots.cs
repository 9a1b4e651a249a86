using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The graphical marks on a drawing (a detail's North point, a section's head, a level's datum, a grid's bubbles) as
/// a drawing element rather than an automatic draw. Which symbol a mark carries lives where the mark already lives:
/// in its own <c>symbols</c> map (<c>{'section.head', 'head'}</c>) on THIS view, which wins, and otherwise in the
/// project's, which a whole drawing set answers to in one edit.
/// </summary>
public static class SymbolSlots
{
    public const string Key = "symbolSlots";

    /// <summary>The attribute a view's own mark (its detail number) is read from.</summary>
    public const string MarkKey = "detailNumber";

    /// <summary>The marks a symbol can be chosen for, in the order the query lists them.</summary>
    public static readonly IReadOnlyList<Slot> All =
    [
        new Slot("sectionHead",   "Section head",                        "section", "section"),
        new Slot("elevationHead", "Elevation mark",                      "elevation", "elevation"),
        new Slot("levelHead",     "Level marker",                        "storey", "level"),
        new Slot("gridBubble",    "Grid bubble",                         "grid", "grid"),
        new Slot("northArrow",    "North arrow (site plans)",            "view", "north"),
        new Slot("calloutHead",   "Callout head",                        "inset", "callout"),
        new Slot("viewTitle",     "View title (on sheets)",              "view", "annotation"),
    ];

    public static bool Known(string slot) => All.Any(s => s.Id == slot);

    /// <summary>The symbol a mark's spot draws with, or null. The mark's own reading settles it; the project's map is
    /// where a whole drawing set takes up a symbol with one edit.</summary>
    public static string SymbolFor(IModelView m, string slot, Entity? owner = null)
    {
        // The owner comes before the project, so a mark's own map wins; a null owner is skipped by
        // the null-conditional read.
        foreach (var g in new[] { owner, Spatial.Project(m) })
        {
            var s = (string)g?.Attrs[Key]?[slot];
            // A name whose symbol no longer exists falls through to the project, and then to null,
            // rather than drawing nothing.
            if (!string.IsNullOrEmpty(s) && Symbols.DefOf(m, s) is not null) return s;
        }
        return null;
    }

    /// <summary>The mark a view draws itself by: its own <c>detailNumber</c>, when it has one. An empty one counts as
    /// none.</summary>
    public static string OwnMark(Entity? view)
    {
        var n = view?.Str(MarkKey);
        // The trimmed mark is returned, so " 3 " reads as "3" and whitespace alone counts as no
        // mark.
        return string.IsNullOrWhiteSpace(n) ? null : n.Trim();
    }

    /// <summary>The mark a view shows in its own bubble, a head or a title: what the drafter gave it as its detail
    /// number, and while it has none, its name.</summary>
    public static string MarkerText(Entity view) => OwnMark(view) ?? view.Name;

    /// <summary>Where a view stands: the number of the first sheet (by number) that places it, and its mark there,
    /// which is the view's own mark when <paramref name="own"/> is set and it has one, and otherwise its position
    /// on that sheet.</summary>
    public static (string Sheet, string Number) PlacedOn(IModelView m, string viewId, bool own = true)
    {
        var given = own ? OwnMark(m.Get(viewId)) : null;
        // Sheets are taken in ordinal order of their number, a missing number sorting as empty and
        // so first; the first sheet that places the view decides.
        foreach (var s in m.OfClass("ZensarenSheet").OrderBy(s => s.Str("number") ?? "", System.StringComparer.Ordinal))
        {
            var i = Sheets.Viewports(s).FindIndex(v => v.ViewId == viewId);
            // The position fallback is one-based, so the third viewport on a sheet reads as "3".
            if (i >= 0) return (s.Str("number") ?? "", given ?? (i + 1).ToString(CultureInfo.InvariantCulture));
        }
        // An unplaced view has no sheet, and its number is its own mark or empty.
        return ("", given ?? "");
    }

    /// <summary>The token callback a callout's markSymbol lines read {mark.*} through: the parent view's number, its
    /// own mark (a detail's own number), its name, its scale, and the sheet it is on, or one more callback first.</summary>
    public static System.Func<string, (bool, string)> MarkTokens(IModelView m, Entity markedView,
        System.Func<string, (bool, string)> more = null)
    {
        // The sheet and number are worked out once, when the callback is made, not on each token
        // read.
        var (sheet, number) = markedView is null ? ("", "") : PlacedOn(m, markedView.Id);
        return key =>
        {
            // The extra callback is asked first, so any key it answers overrides the mark tokens
            // below.
            if (more?.Invoke(key) is { Item1: true } found) return found;
            return key switch
            {
                "mark.name" or "attr.name"   => (true, markedView?.Name ?? ""),
                "mark.number" or "attr.number" => (true, number),
                "mark.sheet" or "attr.sheet"  => (true, sheet),
                "mark.scale"                  => (true, markedView is null ? "" : $"1:{markedView.NumOrNull("scale").GetValueOrDefault(100):0}"),
                _ => (false, null),
            };
        };
    }

    /// <summary>One symbol occurrence in view space: centred on <paramref name="at"/>, its +y along
    /// <paramref name="up"/>, and <paramref name="size"/> a multiplier on its drawn size. A model-extent symbol is
    /// laid in metres; a symbol that cannot be found draws nothing.</summary>
    public static void Draw(ViewContext c, ViewMark mk, string symbolId, Vec2 at, Vec2 up, bool flipX, double size,
        string layer, string color, System.Func<string, (bool, string)> tokens)
    {
        var sym = Symbols.DefOf(c.Model, symbolId);
        if (sym is null) return;
        var modelExtent = sym.Scale == "model";
        // A model-extent symbol is laid in metres, so its unit is 0.001 whatever the view's
        // millimetre size; a paper symbol takes the view's millimetre.
        var ex = (modelExtent ? 0.001 : c.Mm) * size;
        // The symbol's +y points along up, so the angle is up's direction less a quarter turn; up
        // of (0,1) gives zero.
        var angle = System.Math.Atan2(up.Y, up.X) - System.Math.PI / 2;
        // The last factor rescales model metres into view millimetres; with c.Mm of 0.01 and size
        // 1 it is 0.1.
        var xf = new SymbolXf(at, angle, ex, modelExtent ? size * 0.001 / c.Mm : size, flipX);
        var d = SymbolRender.Render(c.Model, sym, Symbols.Resolver(c.Model, sym, null, c.View, at, tokens), ex);
        SymbolRender.Into(mk, d, xf, layer, color, c.Mm, DraftingResources.Patterns(c.Model));
    }

    /// <summary>A symbol at a position on a sheet, as pens; an unknown symbol gives none.</summary>
    public static List<Pen> SheetPens(IQueryContext q, string symbolId, Zensaren.Geometry.Vec2 at, Entity? view,
        System.Func<string, (bool, string)> tokens)
    {
        var m = q.Model;
        var sym = Symbols.DefOf(m, symbolId);
        if (sym is null) return new List<Pen>();
        // Sheet pens are drawn at a fixed 0.001 unit, unrotated and unmirrored, in black.
        var d = SymbolRender.Render(m, sym, Symbols.Resolver(m, sym, null, view, at, tokens), 0.001);
        return SymbolRender.ToPens(d, at, 0, 1, false, false, "#000000", DraftingResources.Patterns(m), "SYMBOL");
    }

    public static void Register(IModuleRegistry r)
    {
        // Which symbol each mark draws with, as the project pins it and as the asked-about entity pins it.
        r.Query("symbols.slots", (q, a) =>
        {
            var m = q.Model;
            var ownerId = (string)a["ownerId"] ?? "";
            var owner = m.Get(ownerId);
            var proj = Spatial.Project(m);
            var slots = new JsonArray(All.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id, ["label"] = s.Label, ["owner"] = s.Owner, ["category"] = s.Category,
                ["project"] = (string)proj?.Attrs[Key]?[s.Id],
                ["own"] = (string)owner?.Attrs[Key]?[s.Id],
            }).ToArray());
            var o = new JsonObject { ["slots"] = slots };
            // The mark a view draws: its name, its number and the sheet it stands on, and its own number
            // separately, to tell a mark's own number from one a sheet gave it.
            if (owner?.Class == "ZensarenView")
            {
                // own is false here so the number is the sheet position, which the reply shows
                // beside the view's own mark.
                var (sheet, number) = PlacedOn(m, owner.Id, own: false);
                o["mark"] = new JsonObject
                {
                    ["name"] = owner.Name, ["number"] = number, ["sheet"] = sheet,
                    ["own"] = OwnMark(owner),
                };
            }
            return o;
        });
        r.Command("symbols.setSlot", "Marker symbol", (ctx, a) =>
        {
            var m = ctx.Model;
            var slot = (string)a["slot"];
            if (slot is null || !Known(slot))
                throw new CommandException("A slot is one of " + string.Join(", ", All.Select(x => x.Id)) + ".");
            // An empty or missing symbolId means clear the slot rather than set it.
            var symbolId = (string)a["symbolId"] is { Length: > 0 } s ? s : null;
            if (symbolId is not null && Symbols.DefOf(m, symbolId) is null)
                throw new CommandException("There is no such symbol.");
            // Which entities this sets: the project by default, or the marks the drafter
            // picked (a callout the drawing set does not share, a level one storey's map
            // sets apart).
            var ids = a["ownerIds"] as JsonArray;
            // Without ownerIds the project is set; any listed id that is not found stops the whole
            // command before anything changes.
            var owners = ids is null
                ? new List<Entity> { Spatial.Project(m) ?? throw new CommandException("The model has no project.") }
                : ids.Select(x => m.Get((string)x ?? "") ?? throw new CommandException("A mark chosen is gone.")).ToList();
            foreach (var target in owners)
            {
                var attrs = target.CloneAttrs();
                var map = attrs[Key] as JsonObject ?? new JsonObject();
                // The map is deep-cloned so the edit does not touch the node still held by the
                // entity's current attributes.
                map = (JsonObject)map.DeepClone();
                if (symbolId is null) map.Remove(slot); else map[slot] = symbolId;
                // An emptied map is dropped from the attributes rather than left as an empty
                // object.
                if (map.Count > 0) attrs[Key] = map; else attrs.Remove(Key);
                ctx.Replace(target.With(null, attrs, null));
            }
            return null;
        });
    }

    /// <summary>A mark a symbol can be chosen for: its identifier, the name a designer sees, the class it sits on,
    /// and the family of symbols that can draw it.</summary>
    public sealed record Slot(string Id, string Label, string Owner, string Category);
}
