using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Reference links — one `ZensarenLink` entity per linked file (IFC, DWG, SVG, OBJ, PDF,
/// image); elements of the link carry `linkId`.
/// Owns what a link is — its kind (file format), visibility, halftone, the tagging of imported
/// elements with `linkId`, and removal; the placement *mechanics* (PlaceInScene / node transforms /
/// orthonormalisation) stay in the host, which does the actual 3D placement.
/// </summary>
public static class Links
{
    public const string Class = "ZensarenLink";
    public const string Key = "linkId";

    /// <summary>Halftone colour for visible-but-uneditable link elements (a two-tone —
    /// never the greyed UI token; hosts may recolour at apply time). Shared with the link commands.</summary>
    public const string Halftone = "#9ca3af";

    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);
    public static IEnumerable<Entity> ElementsOf(IModelView m, string linkId) => m.Entities.Where(e => e.Str(Key) == linkId);

    /// <summary>The link entity an element was imported under ($linkId attribute), or null.</summary>
    public static Entity Of(IModelView m, Entity e)
    {
        var id = e.Str(Key);
        if (id is null) return null;
        var le = m.Get(id);
        // An id that resolves to an entity of another class yields null rather than that entity.
        return le is { Class: Class } ? le : null;
    }

    /// <summary>
    /// A missing or non-bool attribute counts as visible, so links created before the flag existed
    /// stay shown.
    /// </summary>
    public static bool Visible(Entity link) => link.Attrs["visible"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : true;
    /// <summary>
    /// A missing in3d attribute defaults to true; Create never writes it, so only link.update sets
    /// it.
    /// </summary>
    public static bool In3d(Entity link) => link.Attrs["in3d"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : true;

    /// <summary>The halftone flag ($halftone attribute, schema default false). The colour ships on
    /// <see cref="Halftone"/> and can be recoloured by a host; it is always `#9ca3af` today.
    /// </summary>
    public static bool IsHalftone(Entity link) => link.Attrs["halftone"] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;

    /// <summary>Requires id to denote a ZensarenLink entity.</summary>
    public static Entity Require(IModelView m, string id)
    {
        // A null id is looked up as the empty string, so it falls through to the "no such link"
        // error.
        var e = m.Get(id ?? "");
        if (e is null || e.Class != Class) throw new CommandException("There is no such link.");
        return e;
    }

    /// <summary>Create a ZensarenLink entity recording the source file / kind / options; the host assigns
    /// the model/view, label and placement. viewId records the view it was placed on (null = all).</summary>
    public static Entity Create(IEdit edit, string kind, string file, string path, JsonObject options = null, string viewId = null)
    {
        var attrs = new JsonObject { ["kind"] = kind, ["file"] = file, ["visible"] = true, ["halftone"] = false, ["linkedAt"] = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") };
        if (path is not null) attrs["path"] = path;
        // Deep-cloned so the stored options do not share nodes with the caller's object.
        if (options is not null) attrs["options"] = options.DeepClone();
        if (viewId is not null) attrs["viewId"] = viewId;
        // The name is the file name without its extension, e.g. "site.ifc" becomes "site".
        var link = new Entity(edit.NewId(), Class, System.IO.Path.GetFileNameWithoutExtension(file), attrs);
        edit.Add(link);
        return link;
    }

    /// <summary>Tag elements with their link (skips links themselves).</summary>
    public static int Tag(IEdit edit, string linkId, IEnumerable<string> ids)
    {
        var n = 0;
        foreach (var id in ids)
        {
            var e = edit.Model.Get(id);
            // Link entities are never tagged with a linkId, so a link cannot become an element of
            // another link; skipped ids do not count towards the result.
            if (e is null || e.Class == Class) continue;
            var attrs = e.CloneAttrs();
            attrs[Key] = linkId;
            edit.Replace(e.With(attrs: attrs));
            n++;
        }
        return n;
    }

    /// <summary>Remove every element of a link, and any now-empty storey it left behind.</summary>
    public static int RemoveElements(IEdit edit, string linkId)
    {
        var all = ElementsOf(edit.Model, linkId).ToList();
        var n = 0;
        // Non-spatial elements go first, so the storey check below sees only elements that are
        // still in the model; buildings and sites are never removed here.
        foreach (var e in all.Where(e => e.Class != "IfcBuildingStorey" && e.Class != "IfcBuilding" && e.Class != "IfcSite")) { edit.Remove(e.Id); n++; }
        foreach (var st in all.Where(e => e.Class == "IfcBuildingStorey"))
            if (!edit.Model.Entities.Any(e => e.Id != st.Id && Spatial.StoreyOf(edit.Model, e.Id)?.Id == st.Id)) { edit.Remove(st.Id); n++; }
        return n;
    }

    /// <summary>JSON record for the link UI (`link.list` entries).</summary>
    public static JsonObject ToJson(IModelView m, Entity link) => new()
    {
        ["id"] = link.Id, ["name"] = link.Name, ["kind"] = link.Str("kind"), ["file"] = link.Str("file"),
        ["path"] = link.Str("path"), ["visible"] = Visible(link), ["halftone"] = IsHalftone(link),
        ["in3d"] = In3d(link),
        ["viewId"] = link.Str("viewId"),
        ["linkedAt"] = link.Str("linkedAt"),
        ["elements"] = ElementsOf(m, link.Id).Count(e => Spatial.StoreyOf(m, e.Id) is not null),
        ["storeys"] = ElementsOf(m, link.Id).Count(e => e.Class == "IfcBuildingStorey"),
    };

    /// <summary>Registers ZensarenLink: its schema (visible/halftone), the element-visibility/halftone
    /// filter, the link.* queries, and the link.* commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Link", new[]
        {
            new FieldDescriptor("visible", "Shown", "bool"),
            new FieldDescriptor("halftone", "Halftone", "bool"),
        }, "#888888", "resource", false));
        r.Service<IViewElementFilter>(new Filter());

        r.Query("link.list", (q, _) =>
            new JsonArray(All(q.Model).Select(l => (JsonNode)ToJson(q.Model, l)).ToArray()));

        r.Command("link.update", "Change link", (ctx, a) =>
        {
            var le = Require(ctx.Model, (string)a["id"]);
            var attrs = le.CloneAttrs();
            if (a["visible"] is JsonValue jv && jv.TryGetValue<bool>(out var v)) attrs["visible"] = v;
            if (a["halftone"] is JsonValue jh && jh.TryGetValue<bool>(out var hv)) attrs["halftone"] = hv;
            if (a["in3d"] is JsonValue j3 && j3.TryGetValue<bool>(out var v3)) attrs["in3d"] = v3;
            // A blank or whitespace-only name passes null, which keeps the name unchanged.
            ctx.Replace(le.With(name: ((string)a["name"])?.Trim() is { Length: > 0 } n ? n : null, attrs: attrs));
            return null;
        });

        r.Command("link.unlink", "Unlink", (ctx, a) =>
        {
            var le = Require(ctx.Model, (string)a["id"]);
            // Elements are removed before the link entity itself.
            var n = RemoveElements(ctx, le.Id);
            ctx.Remove(le.Id);
            return new JsonObject { ["removed"] = n };
        });

        r.Command("link.convert", "Convert link to native", (ctx, a) =>
        {
            var le = Require(ctx.Model, (string)a["id"]);
            int n = 0;
            // Materialised first because each Replace changes the model that ElementsOf
            // enumerates.
            foreach (var e in ElementsOf(ctx.Model, le.Id).ToList())
            {
                var attrs = e.CloneAttrs();
                // Removing the linkId makes the element native, so the view filter no longer hides
                // or tints it.
                attrs.Remove(Key);
                ctx.Replace(e.With(attrs: attrs));
                n++;
            }
            ctx.Remove(le.Id);
            return new JsonObject { ["converted"] = n };
        });
    }

    /// <summary>Invisible or missing links hide their elements; halftone links tint them instead (the flag's
    /// colour is <see cref="Halftone"/>).</summary>
    private sealed class Filter : IViewElementFilter
    {
        public (bool Hide, string Color)? For(IModelView model, Entity view, Entity element)
        {
            var id = element.Str(Key);
            if (id is null) return null;
            var link = model.Get(id);
            // A linkId that no longer resolves to a ZensarenLink hides the element, the same as an
            // invisible link; an orphaned element is never drawn.
            if (link is not { Class: Class } || !Visible(link)) return (true, null);
            // Halftone applies only to visible links, because hiding takes precedence over
            // tinting.
            if (!IsHalftone(link)) return null;
            return (false, Links.Halftone);
        }
    }
}
