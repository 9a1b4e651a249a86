using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>The tag commands: place a tag on a view, change one, and preview what one says.</summary>
public static partial class Tags
{
    /// <summary>The settings a request gives a tag as they are; a null removes one.</summary>
    static readonly string[] Settable = ["text", "field", "template", "tagType", "part", "leader", "leaderShape",
        "rotation", "align", "frame", "textStyle", TagRules.FixedKey, TagRules.OffKey];

    /// <summary>Places a tag on a view at <c>at</c>, naming <c>element</c> or saying <c>text</c>. Without a
    /// type named, the element's tag rules pick one, else the book's type for its class.</summary>
    public static Entity Add(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        var view = Views.Find(m, (string?)a["viewId"] ?? "") ?? throw new CommandException("A tag is placed on a view.");
        var e = Element(m, a);
        if (e == null && string.IsNullOrWhiteSpace((string?)a["text"]))
            throw new CommandException("A tag names an element or says a text.");
        if (Pt(a["at"]) == null) throw new CommandException("Where does the tag go? at: [x, y].");
        var attrs = new JsonObject { ["viewId"] = view.Id, [TagLeaders.RevKey] = TagLeaders.Rev };
        if (e != null) attrs["element"] = e.Id;
        Set(m, attrs, a);
        var book = DraftingResources.Book(m);
        if (e != null && attrs["tagType"] == null && (TagRules.RuleType(m, book, e) ?? book.TagTypeOf(null, e.Class)) is { } type)
            attrs["tagType"] = type.Id;
        var tag = new Entity(ctx.NewId(), "IfcAnnotation", e == null ? "Tag" : "Tag " + TagText.Mark(m, e), attrs, "TAG");
        TagHold.Hold(m, attrs, e, TagHold.InPlan(m, tag), null);
        ctx.Add(tag);
        return tag;
    }

    /// <summary>Changes a tag: its points, its settings and the element it names; it then holds
    /// against its element where it now stands.</summary>
    static JsonNode? UpdateTag(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        var tag = m.Get((string?)a["id"] ?? "") is { } t && TagHold.IsTag(t) ? t : throw new CommandException("Not a tag.");
        var attrs = tag.CloneAttrs();
        if (a.ContainsKey("element"))
        {
            if (Element(m, a) is { } e) attrs["element"] = e.Id; else attrs.Remove("element");
        }
        if (a.ContainsKey("at") && Pt(a["at"]) == null) throw new CommandException("A tag stands at [x, y].");
        Set(m, attrs, a);
        TagHold.Hold(m, attrs, m.Get(attrs["element"] is JsonValue v ? (string)v! : ""), TagHold.InPlan(m, tag), null);
        ctx.Replace(tag.With(attrs: attrs));
        return null;
    }

    /// <summary>What a tag would say, and the type it would draw as, with the request's settings over
    /// the tag's own (<c>id</c>) or a new one's.</summary>
    static JsonNode? TagPreview(IQueryContext q, JsonObject a)
    {
        var m = q.Model;
        var tag = (string?)a["id"] is { Length: > 0 } id
            ? m.Get(id) is { } t && TagHold.IsTag(t) ? t : throw new CommandException("Not a tag.")
            : null;
        var attrs = tag?.CloneAttrs() ?? new JsonObject();
        if (a.ContainsKey("element")) attrs["element"] = Element(m, a)?.Id;
        Set(m, attrs, a);
        var draft = new Entity(tag?.Id ?? "", "IfcAnnotation", "", attrs, "TAG");
        var e = m.Get(draft.Str("element") ?? "");
        var book = DraftingResources.Book(m);
        var type = TagRules.TypeOf(m, book, draft, e);
        var lines = LinesOf(m, draft, e, type, book.Units, FieldsOf(PartOf(q, e, draft.Str("part"))));
        return new JsonObject
        {
            ["lines"] = new JsonArray(lines.Select(l => (JsonNode)l).ToArray()),
            ["tagType"] = type?.Id, ["shape"] = type?.Shape,
        };
    }

    static Entity? Element(IModelView m, JsonObject a) =>
        (string?)a["element"] is { Length: > 0 } id ? m.Get(id) ?? throw new CommandException("There is no such element.") : null;

    /// <summary>The request's points and settings into a tag's attributes; a named type must exist.</summary>
    static void Set(IModelView m, JsonObject attrs, JsonObject a)
    {
        foreach (var k in new[] { "at", "end", "elbow" })
            if (a.ContainsKey(k))
            {
                if (Pt(a[k]) is { } p) attrs[k] = J(p); else attrs.Remove(k);
            }
        foreach (var k in Settable)
            if (a.ContainsKey(k))
            {
                if (a[k] is { } v) attrs[k] = v.DeepClone(); else attrs.Remove(k);
            }
        if ((string?)a["tagType"] is { } named && Standards.TagTypeOf(DraftingResources.Book(m), named) == null)
            throw new CommandException("There is no such tag type.");
    }
}
