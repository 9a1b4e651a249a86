using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Schedules;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Args;
using static System.Math;

namespace Zensaren.Drafting.Cad;

/// <summary>
/// Draft boards.
/// <para>
/// A <c>ZensarenView</c> that carries a mark under a key is a <i>draft board</i>: a paper
/// view whose drawing is an item list. Laying a board down turns every item into an
/// authored annotation entity on the view, tagged with <c>boardItem</c> (its position in
/// the item list) and <c>boardSum</c> (a digest of what was laid). Items that cannot be
/// laid are listed in <c>boardKept</c> and carried over unchanged.
/// </para>
/// <para>
/// Collecting reads the entities back into an item list: an entity whose digest still
/// matches keeps its item's JSON exactly, an edited one is patched into it.
/// </para>
/// </summary>
public static class ItemBoards
{
    /// <summary>The attribute an element carries on a draft board.</summary>
    public const string ItemKey = "boardItem";

    /// <summary>A digest of a laid entity as it was laid: an entity that still matches it
    /// was not edited.</summary>
    public const string SumKey = "boardSum";
    private const string KeptKey = "boardKept";
    private const double Mm = 0.001, TextHeight = 2.5;

    /// <summary>
    /// `NewView` for a draft board: a paper view carrying its mark and its guides.
    /// </summary>
    public static Entity NewView(ICommandContext ctx, string name, string key,
        JsonObject of, JsonArray guides)
    {
        var v = new Entity(ctx.NewId(), "ZensarenView", name, new JsonObject
        {
            ["kind"] = "paper", ["scale"] = 1, [key] = of, ["boardUnderlay"] = guides,
        });
        ctx.Add(v);
        return v;
    }

    /// <summary>A draft board's view whose mark satisfies <paramref name="match"/>.</summary>
    public static Entity? Find(IModelView m, string key,
        Func<JsonObject, bool> match) =>
        m.OfClass("ZensarenView").FirstOrDefault(v =>
            v.Attrs[key] is JsonObject o && match(o));

    /// Resolve a view's draft-board mark.
    public static (Entity View, JsonObject Of) Board(IModelView m, JsonObject a,
        string key, string what)
    {
        var v = Views.Find(m, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
        return v.Attrs[key] is JsonObject o
            ? (v, o) : throw new CommandException($"That view is not {what}'s board.");
    }

    /// <summary>Re-mark a draft board (and optionally its guides).</summary>
    public static void SetMark(ICommandContext ctx, Entity view, string key, JsonObject of,
        JsonArray? guides = null)
    {
        var attrs = view.CloneAttrs();
        attrs[key] = of;
        if (guides != null) attrs["boardUnderlay"] = guides;
        ctx.Replace(view.With(attrs: attrs));
    }

    // ----- what stands on a board ---------------------------------------------------

    private static IEnumerable<Entity> On(IModelView m, string viewId) =>
        m.OfClass("IfcAnnotation").Where(e => e.Str("viewId") == viewId)
            .Concat(ViewImages.On(m, viewId));

    /// <summary>Remove a board and everything that stands on it.</summary>
    public static void Drop(ICommandContext ctx, Entity view)
    {
        foreach (var g in On(ctx.Model, view.Id).ToList()) ctx.Remove(g.Id);
        ctx.Remove(view.Id);
    }

    /// <summary>
    /// One of a board's guide curves: a polyline in the given colour, optionally dashed.
    /// </summary>
    public static JsonObject Guide(IEnumerable<Vec2> pts, bool closed,
        string color = "#9aa3ad", double[]? dash = null)
    {
        var o = new JsonObject
        {
            ["pts"] = new JsonArray(pts.Select(p => (JsonNode?)new JsonArray(
                (JsonNode?)Round(p.X, 9), Round(p.Y, 9))!).ToArray()),
            ["closed"] = closed, ["color"] = color,
        };
        if (dash != null) o["dash"] = new JsonArray(dash.Select(d => (JsonNode?)d).ToArray());
        return o;
    }

    /// A closed rectangle guide, drawn from a local origin.
    public static JsonObject Box(double w, double h, string color = "#9aa3ad") =>
        Guide([new Vec2(0, 0), new Vec2(w * Mm, 0), new Vec2(w * Mm, h * Mm), new Vec2(0, h * Mm)],
            true, color, [2, 1.5]);
    // ----- items -> authored entities ---------------------------------------------

    private static Vec2 P(JsonNode? n) =>
        n is JsonArray a && a.Count >= 2
            ? new Vec2((Json.Number(a[0]) ?? 0) * Mm, (Json.Number(a[1]) ?? 0) * Mm) : default;

    private static double Num(JsonObject o, string k) => Json.Number(o[k]) ?? 0;
    private static JsonArray J(Vec2 p) => new((JsonNode?)Round(p.X, 9), Round(p.Y, 9));

    /// <summary>
    /// Metres back to the schema's millimetres, to four places: 0.0123456 m gives 12.3456.
    /// </summary>
    private static JsonNode N(double m) => JsonValue.Create(Round(m / Mm, 4));
    private static JsonArray Pt(Vec2 p) => new(N(p.X), N(p.Y));   // back to the schema's units

    /// <summary>Whether a colour slot holds a hex colour (as opposed to e.g. <c>"none"</c>).</summary>
    private static bool Colour(string? c) => c is { Length: > 0 } && c.StartsWith('#');

    /// <summary>The hatch an item is filled with (a plain fill colour as a solid hatch),
    /// or <c>null</c> when it is not filled.</summary>
    private static (string Pattern, double Scale, double Angle, string? Color)? FillOf(JsonObject item)
    {
        if (item["hatch"] is JsonObject h && (string?)h["pattern"] is { Length: > 0 } p)
            return (p, Json.Number(h["scale"]) ?? 1, Json.Number(h["angle"]) ?? 0, (string?)h["color"]);
        var f = (string?)item["fill"];
        return f is { Length: > 0 } && f != "none"
            ? ("SOLID", 1, 0, Colour(f) ? f : null) : null;
    }

    /// <summary>The closed outline an item is filled inside (its vertices), where its
    /// shape is one: a rectangle, a closed polyline or a circle.</summary>
    private static List<Vec2>? LoopOf(JsonObject item) => (string?)item["type"] switch
    {
        "rect" => [new(Num(item, "x") * Mm, Num(item, "y") * Mm),
            new(Num(item, "x") * Mm + Num(item, "w") * Mm, Num(item, "y") * Mm),
            new(Num(item, "x") * Mm + Num(item, "w") * Mm, Num(item, "y") * Mm + Num(item, "h") * Mm),
            new(Num(item, "x") * Mm, Num(item, "y") * Mm + Num(item, "h") * Mm)],
        "polyline" when item["closed"] is JsonValue v && v.TryGetValue<bool>(out var ring) && ring
            => (item["pts"] as JsonArray ?? new JsonArray()).Select(P).ToList(),
        "circle" => Drafts.Flatten(new Circle(P(item["c"]), Num(item, "r") * Mm))[0][..^1],
        _ => null,
    };

    /// <summary>One draft item as an authored entity, or <c>null</c> where it cannot be laid.</summary>
    private static Entity? Laid(IModelView m, string viewId, JsonObject item,
        Func<string, string> name, Func<string> id)
    {
        string? color = (string?)item["color"];

        Entity Shaped(Shape s, string word, JsonObject? hatch = null)
        {
            var attrs = new JsonObject
            {
                ["viewId"] = viewId, ["layer"] = "0", ["shape"] = s.ToJson(),
            };
            if (hatch != null) attrs["hatch"] = hatch;
            // A hatch without its own colour takes the item's colour; the entity carries a colour
            // only when the value is a hex colour.
            var c = hatch == null ? color : (string?)hatch["color"] ?? color;
            if (Colour(c)) attrs["color"] = c;
            return new Entity(id(), "IfcAnnotation", name(word), attrs, "DRAFT");
        }

        // A filled item is laid as an authored hatch over its outline.
        if ((string?)item["type"] is "rect" or "polyline" or "circle"
            && FillOf(item) is { } fill && LoopOf(item) is { Count: >= 3 } ring)
        {
            var hatch = new JsonObject
            {
                ["pattern"] = fill.Pattern, ["scale"] = fill.Scale,
                ["angle"] = fill.Angle,
                ["loops"] = new JsonArray(new JsonArray(ring.Select(p => (JsonNode?)J(p)).ToArray())),
            };
            if (fill.Color != null) hatch["color"] = fill.Color;
            return Shaped(new Polyline(ring, Closed: true), "Hatch", hatch);
        }

        switch ((string?)item["type"])
        {
            case "line": return Shaped(new Line(P(item["a"]), P(item["b"])), "Line");
            case "rect": return Shaped(new Polyline(LoopOf(item)!, true), "Polygon");
            case "polyline" when item["pts"] is JsonArray pts && pts.Count >= 2:
                var cl = item["closed"] is JsonValue cv && cv.TryGetValue<bool>(out var closedValue) && closedValue;
                return Shaped(new Polyline([.. pts.Select(P)], cl), cl ? "Polygon" : "Polyline");
            case "circle": return Shaped(new Circle(P(item["c"]), Num(item, "r") * Mm), "Circle");
            case "arc": return Shaped(new Arc(P(item["c"]), Num(item, "r") * Mm,
                Geo.NormAngle(Num(item, "start") * PI / 180), Geo.NormAngle(Num(item, "end") * PI / 180)),
                "Arc");
            case "text":
                // Laid from where its writing starts, so that its `align` side lands
                // where the item says.
                var txt = item["text"]?.ToString() ?? "";
                var th = Json.Number(item["h"]) ?? TextHeight;
                var rot = Num(item, "angle");
                var attrs = new JsonObject
                {
                    ["viewId"] = viewId, ["at"] = J(TextStart(item, txt, th, rot)),
                    ["text"] = txt, ["angle"] = rot, ["textHeight"] = th,
                };
                return new Entity(id(), "IfcAnnotation",
                    txt.Length > 24 ? txt[..24] + "…" : txt.Length > 0 ? txt : "Text", attrs,
                    "TEXT");
            // A schedule carries its table object along.
            case "table" when item["table"] is JsonObject t:
                var tattrs = new JsonObject
                {
                    ["viewId"] = viewId, ["at"] = J(P(item["at"])),
                    ["angle"] = Num(item, "angle"), ["table"] = t.DeepClone(),
                };
                if ((string?)item["style"] is { Length: > 0 } st)
                    tattrs["textStyle"] = st;
                return new Entity(id(), "IfcAnnotation", name("Table"), tattrs, "TABLE");

            case "image":
                // An image of a known picture is laid as a view image; any other is drawn
                // as its rectangle.
                return (string?)item["imageId"] is { } im
                    && m.Get(im) is { Class: "ZensarenImage" }
                        ? new Entity(id(), "ZensarenViewImage",
                            (string?)item["name"] is { Length: > 0 } n ? n : "Logo", new JsonObject
                            {
                                ["viewId"] = viewId, ["image"] = im, ["x"] = Num(item, "x") * Mm,
                                ["y"] = Num(item, "y") * Mm, ["width"] = Max(Num(item, "w"), .01) * Mm,
                                ["height"] = Max(Num(item, "h"), .01) * Mm, ["rotation"] = 0, ["opacity"] = 1,
                            })
                        : Shaped(new Polyline(LoopOf(new JsonObject
                        {
                            ["type"] = "rect", ["x"] = Num(item, "x"), ["y"] = Num(item, "y"),
                            ["w"] = Num(item, "w"), ["h"] = Num(item, "h"),
                        })!, Closed: true), "Image");
            case "revisions": return Shaped(new Polyline(LoopOf(new JsonObject
            {
                ["type"] = "rect", ["x"] = Num(item, "x"), ["y"] = Num(item, "y"),
                ["w"] = Num(item, "w"), ["h"] = Num(item, "h"),
            })!, Closed: true), "Revision table");
        }
        return null;
    }

    /// <summary>Where a text should start, so its `align` side (and, with a middle
    /// `valign`, its middle) lands where the item says at whichever angle it is read.</summary>
    private static Vec2 TextStart(JsonObject item, string text, double h, double angle)
    {
        var (ax, ay) = Axes(angle);
        double w = TextMeasure.Width(text, h, null, false, false) * Mm;
        var at = P(item["at"]);
        double from = (string?)item["align"] switch { "end" => w, "middle" => w / 2, _ => 0 };
        // With align "end" and 10 mm of writing at 90 degrees, the start lies 10 mm below the
        // anchor; a middle valign shifts it half the height across.
        return at - ax * from - ay * ((string?)item["valign"] == "middle" ? h * Mm / 2 : 0);
    }

    /// <summary>The two unit axes of a reading direction given in degrees: along it, and
    /// across it.</summary>
    private static (Vec2 Across, Vec2 Down) Axes(double deg)
    {
        double a = deg * PI / 180;
        var tangent = new Vec2(Cos(a), Sin(a));
        return (tangent, new Vec2(-Sin(a), Cos(a)));
    }

    /// <summary>A digest of an entity's class, predefined type and attributes, leaving out
    /// <c>boardSum</c> / <c>boardItem</c> themselves.</summary>
    private static string Sum(Entity e)
    {
        var a = e.CloneAttrs();
        a.Remove(ItemKey); a.Remove(SumKey);
        // Only the first 24 hex digits (96 bits) of the SHA-256 are kept.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{e.Class}|{e.PredefinedType}|{a.ToJsonString()}")))[..24];
    }

    /// <summary>Lay a whole item list over an empty board.</summary>
    public static void Lay(ICommandContext ctx, Entity view, JsonArray items)
    {
        var placed = new JsonArray();
        // entity names count up per kind ("Line 1", "Line 2", …)
        var names = new Dictionary<string, int>();
        // An index leaves the item list when Laid gives null or the entry is no object; Collect
        // copies every such index back unchanged, so a non-object entry survives the round trip.
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is not JsonObject it
                || Laid(ctx.Model, view.Id, it,
                    word => $"{word} {names[word] = names.GetValueOrDefault(word) + 1}",
                    ctx.NewId) is not { } e)
            { placed.Add(i); continue; }   // not laid: kept on the board as it is
            // The digest is taken from the entity before boardSum and boardItem are added, and Sum
            // leaves both out again, so an untouched entity hashes to the same value when
            // collected.
            var attrs = e.CloneAttrs();
            attrs[SumKey] = Sum(e);
            attrs[ItemKey] = i;
            // PerSync.HashKey is removed after the digest was taken, so this key must never be in
            // the attributes Laid builds, or every collected entity would count as edited.
            attrs.Remove(PerSync.HashKey);   // derived: the next pass's to say
            ctx.Add(e.With(attrs: attrs));
        }
        // With nothing kept, boardKept is never written; Collect then treats the kept set as
        // empty.
        if (placed.Count > 0)
        {
            // The view is read again from the model rather than taken from the argument, so a
            // change made to it since the caller fetched it is not overwritten.
            var v = ctx.Model.Get(view.Id);
            var attrs = v.CloneAttrs(); attrs[KeptKey] = placed;
            ctx.Replace(v.With(attrs: attrs));
        }
    }

    /// <summary>
    /// What collecting a board gives back: its item list, the entities on it that are no
    /// item yet, and its view images that are no item yet.
    /// </summary>
    public sealed record Collected(JsonArray Items, List<Entity> Fresh, List<Entity> Images);

    /// <summary>Everything on a board read back into an item list, one entry per draft
    /// item in the board's order: kept items are copied unchanged, laid items that were
    /// not edited keep their JSON exactly, edited ones are patched. Entities that are no
    /// item are returned beside it.
    /// </summary>
    public static Collected Collect(IModelView m, Entity view, JsonArray original, bool curves,
        string what, bool tables = false)
    {
        var byItem = new Dictionary<int, Entity>();
        var fresh = new List<Entity>();
        var images = new List<Entity>();
        foreach (var e in On(m, view.Id))
        {
            // Anything a board cannot hold is reported rather than silently dropped.
            var feature = e.Class == "ZensarenViewImage" || e.PredefinedType is "DRAFT" or "TEXT"
                || (tables && e.PredefinedType == "TABLE");
            if (!feature)
                throw new CommandException(
                    $"{what} takes lines, shapes, hatches{(tables ? ", texts and tables" : " and texts")}: „{e.Name}” is none of them. Delete it, or draw it with those, then Finish.");

            // Entities with role "draft" pass the class check but are skipped entirely: they
            // appear neither in the item list nor among the fresh entities.
            if (e.PredefinedType == "DRAFT" && e.Str("role") == "draft") continue;

            // Only the first entity claiming a given index, in range and over an object item, is
            // matched; a duplicate claim or a stale index makes the entity count as fresh, not as
            // the item.
            if (e.Attrs[ItemKey] is JsonValue jv && jv.TryGetValue<int>(out var ix)
                && ix >= 0 && ix < original.Count && original[ix] is JsonObject && !byItem.ContainsKey(ix))
                byItem[ix] = e;
            else (e.Class == "ZensarenViewImage" ? images : fresh).Add(e);
        }

        // the board's kept set: copied over unchanged
        var kept = view.Attrs[KeptKey] is JsonArray ka
            ? ka.Select(x => Json.Number(x) is { } n ? (int)n : -1).ToHashSet()
            : [];
        var items = new JsonArray();
        // An index that is neither kept nor matched to an entity, for example because its entity
        // was deleted, is left out, so the returned list can be shorter than the original.
        for (int i = 0; i < original.Count; i++)
        {
            // Kept wins over a matching entity; a null entry is copied as null.
            if (kept.Contains(i)) items.Add(original[i]?.DeepClone());
            else if (byItem.TryGetValue(i, out var e) && original[i] is JsonObject o)
                // an unchanged entity keeps its item's exact JSON; an edited one is patched
                items.Add(e.Str(SumKey) == Sum(e) ? o.DeepClone() : Patch(m, o, e, curves));
        }
        return new Collected(items, fresh, images);
    }

    /// <summary>A draft item over an edited entity, <i>merged</i>: only what the entity
    /// says an item says becomes the item's new truth — the geometry (in its schema
    /// units), a text's wording, height and angle, and the fill — and every other key
    /// the item had is kept as the author left it.</summary>
    private static JsonObject Patch(IModelView m, JsonObject item, Entity e, bool curves)
    {
        var o = (JsonObject)item.DeepClone();
        var type = (string?)item["type"];

        // a view image: its placement is the whole of its geometry
        if (e.Class == "ZensarenViewImage")
        {
            o["x"] = N(e.Num("x")); o["y"] = N(e.Num("y"));
            o["w"] = N(e.Num("width")); o["h"] = N(e.Num("height"));
            return o;
        }

        // a text: anchor, angle, wording and height come back from the entity
        if (e.PredefinedType == "TEXT")
        {
            var s = e.Str("text") ?? "";
            double th = e.NumOrNull("textHeight") ?? Json.Number(item["h"]) ?? TextHeight,
                rot = e.Num("angle");
            var (ax, ay) = Axes(rot);
            double wid = TextMeasure.Width(s, th, null, false, false) * Mm;
            var from = PointOf(e.Attrs["at"]);   // where the writing starts
            // back to the anchor the item's `align` / `valign` name
            double back = (string?)item["align"] switch { "end" => wid, "middle" => wid / 2, _ => 0 };
            // This undoes TextStart with the entity's own wording, height and angle, so the anchor
            // stays put even when the text was rewritten.
            var p = from + ax * back + ay * ((string?)item["valign"] == "middle" ? th * Mm / 2 : 0);
            o["at"] = Pt(p);
            o["text"] = s; o["angle"] = Round(rot, 6);
            // a height is written where the item stated one, or where it differs from the default
            if (item.ContainsKey("h") || Abs(th - TextHeight) > 1e-9)
                o["h"] = Round(th, 4);
            return o;
        }

        // a schedule: its anchor, angle and table object
        if (e.PredefinedType == "TABLE")
        {
            o["at"] = Pt(PointOf(e.Attrs["at"]));
            o["angle"] = Round(e.Num("angle"), 6);
            if (e.Attrs["table"] is JsonObject t) o["table"] = t.DeepClone();
            return o;
        }

        var ns = Drafts.ShapeOf(e);
        // an image or revision table drawn as its rectangle: its bounds are its geometry
        if (type is "revisions" or "image")
        {
            if (ns == null) return o;
            var (lo, hi) = Geo.Bounds(ns);
            o["x"] = N(lo.X); o["y"] = N(lo.Y);
            o["w"] = N(hi.X - lo.X); o["h"] = N(hi.Y - lo.Y);
            return o;
        }

        var width = (type is "rect" ? null : item["w"]?.DeepClone()) ?? item["stroke"]?.DeepClone();
        if (e.Attrs["hatch"] is JsonObject pat)
        {
            // a fill follows its outline: an outline that moved is written back
            if ((Drafts.HatchLoops(e).FirstOrDefault() ?? (ns as Polyline)?.Pts) is { Count: >= 3 } was
                && !(LoopOf(item) is { } now && now.Count == was.Count
                    && now.Zip(was).All(x => (x.First - x.Second).Length < 1e-9)))
                JsonChanged(o, was, true, width);
            // a solid (or unknown) pattern is written as a fill colour, any other as a hatch
            var name = (string?)pat["pattern"] ?? "SOLID";
            var then = HatchLibrary.Find(name, DraftingResources.Patterns(m));
            // An unknown pattern name (Find gives null) is treated as solid and becomes a plain
            // fill.
            if (then?.Solid ?? true)
            {
                o.Remove("hatch");
                // An entity colour that differs from the one laid is a recolour; otherwise an
                // existing fill colour other than "none" is kept; black is the last fallback.
                var ec = e.Str("color");
                o["fill"] = ec != null && ec != (FillOf(item)?.Color ?? (string?)item["color"]) ? ec
                    : (string?)item["fill"] is { Length: > 0 } f && f != "none"
                    ? f : ec ?? "#000000";
            }
            else
            {
                var h = new JsonObject
                {
                    ["pattern"] = name,
                    ["scale"] = Json.Number(pat["scale"]) ?? 1,
                    ["angle"] = Json.Number(pat["angle"]) ?? 0,
                };
                if ((string?)pat["color"] is { } pc) h["color"] = pc;
                o["hatch"] = h;
                o.Remove("fill");
            }
            return o;
        }

        switch (ns)
        {
            case Line l:
                ShapeKind(o, "line", width);
                o["a"] = Pt(l.A); o["b"] = Pt(l.B);
                break;
            case Polyline pl:
                JsonChanged(o, pl.Pts, pl.Closed, width);
                break;
            // The guard lets these cases match only when curves is on; otherwise the unguarded
            // Circle or Arc case below catches them.
            case Circle circle when curves:       // only where the model can hold one
                ShapeKind(o, "circle", width);
                o["c"] = Pt(circle.C); o["r"] = N(circle.R);
                break;
            case Arc a when curves:
                ShapeKind(o, "arc", width);
                o["c"] = Pt(a.C); o["r"] = N(a.R);
                o["start"] = Round(Geo.NormAngle(a.Start) * 180 / PI, 4);
                o["end"] = Round(Geo.NormAngle(a.End) * 180 / PI, 4);
                break;
            case Circle or Arc:                   // curves off: straight segments instead
                var loop = Drafts.Flatten(ns)[0];
                bool ring = ns is Circle;
                // Flatten closes a circle by repeating its first point; it is dropped because the
                // polyline is stored with closed = true.
                if (ring) loop.RemoveAt(loop.Count - 1);
                JsonChanged(o, loop, ring, width);
                break;
            case Ellipse ell:                     // near enough, a polyline
                var lp = ell.Points();
                // Same for a whole ellipse; a partial ellipse keeps its end point and stays open.
                if (ell.Whole && lp.Count > 1) lp.RemoveAt(lp.Count - 1);
                JsonChanged(o, lp, ell.Whole, width);
                break;
        }

        // a colour set on the entity that differs from the item's is a recolour
        var c = e.Str("color");
        // The colour is compared with the original item, not the patched copy, so a colour an
        // entity never had leaves the item's colour in place.
        if (c != null && c != (string?)item["color"]) o["color"] = c;
        return o;
    }

    /// <summary>The geometry fields a shape kind may carry: all are dropped when an item's
    /// kind is rewritten, so no stale field of the old kind survives.</summary>
    private static readonly string[] GeometryKeys = ["a", "b", "x", "y", "w", "h", "pts", "closed", "c", "r", "start", "end"];

    private static void ShapeKind(JsonObject o, string kind, JsonNode? w)
    {
        foreach (var k in GeometryKeys) o.Remove(k);
        o.Remove("stroke");
        o["type"] = kind;
        // Lines and arcs keep their width under "w", other kinds under "stroke", so "w" cannot
        // double as a rectangle width on them.
        if (w != null) o[kind is "line" or "arc" ? "w" : "stroke"] = w;
    }

    /// <summary>A changed point set written back: an axis-aligned four-corner loop of a
    /// rect item stays a rect, anything else becomes a polyline.</summary>
    private static void JsonChanged(JsonObject o, IReadOnlyList<Vec2> pts, bool closed, JsonNode? w)
    {
        // Each edge must have one shared axis (within 1e-9 m), so a loop rotated by any angle
        // other than a multiple of 90 degrees becomes a polyline.
        bool rect = closed && pts.Count == 4
            && Enumerable.Range(0, 4).All(k => { var p = pts[k]; var q = pts[(k + 1) % 4];
                return Abs(p.X - q.X) < 1e-9 || Abs(p.Y - q.Y) < 1e-9; });
        // Only an item that was already a rect goes back to rect; a closed polyline that happens
        // to be axis-aligned stays a polyline.
        if ((string?)o["type"] is "rect" && rect)
        {
            double l = pts.Min(p => p.X), b = pts.Min(p => p.Y), r = pts.Max(p => p.X), t = pts.Max(p => p.Y);
            ShapeKind(o, "rect", w);
            o["x"] = N(l); o["y"] = N(b); o["w"] = N(r - l); o["h"] = N(t - b);
        }
        else
        {
            ShapeKind(o, "polyline", w);
            o["pts"] = new JsonArray(pts.Select(p => (JsonNode?)Pt(p)).ToArray());
            o["closed"] = closed;
        }
    }

    // ----- an instance's component: its own picture -------------------------------

    /// <summary>A symbol component's picture as draft items. Where the board cannot hold
    /// curves, circles and arcs are replaced by the polylines that draw them, and an
    /// instance-coloured fill is plotted black.</summary>
    public static (JsonArray Items, List<SymbolAttribute> Attrs) Fresh(IModelView m, Entity view,
        IEnumerable<Entity> fresh, bool curves)
    {
        var (items, attrs) = SymbolInstances.ItemsOf(m, view, fresh, default, 0, false);
        if (curves) return (items, attrs);
        var flat = new JsonArray();
        foreach (var o in items.OfType<JsonObject>())
        {
            var type = (string?)o["type"];
            // A fill of "byInstance" is set to black only here, where curves are off; with curves
            // on, items come back as ItemsOf made them.
            if ((string?)o["fill"] == "byInstance") o["fill"] = "#000000";
            if (type is not ("circle" or "arc")) { flat.Add(o.DeepClone()); continue; }
            // a circle or an arc: replaced by the segments that draw it
            var (c, r) = (P(o["c"]), Num(o, "r") * Mm);
            var ring = Drafts.Flatten(type == "circle"
                ? new Circle(c, r) as Shape : new Arc(c, r, Num(o, "start") * PI / 180,
                    Num(o, "end") * PI / 180))[0];
            if (type == "circle") ring.RemoveAt(ring.Count - 1);
            var p = new JsonObject
            {
                ["type"] = "polyline", ["pts"] = new JsonArray(
                    ring.Select(q => (JsonNode?)Pt(q)).ToArray()),
                ["closed"] = type == "circle",
            };
            // its look carries over
            foreach (var k in new[] { "color", "dash", "fill", "hatch" })
                if (o[k] is { } v) p[k] = v.DeepClone();
            // The stroke is set even when neither "w" nor "stroke" exists, leaving a null value
            // under "stroke".
            p["stroke"] = (o["w"] ?? o["stroke"])?.DeepClone();
            flat.Add(p);
        }
        return (flat, attrs);
    }

    // ----- an instance's own images --------------------------------------------------

    /// <summary>View images as draft <c>image</c> items, in the schema's units.</summary>
    public static IEnumerable<JsonObject> FreshImages(IEnumerable<Entity> images) =>
        images.Select(e => new JsonObject
        {
            ["type"] = "image",
            ["x"] = N(e.Num("x")), ["y"] = N(e.Num("y")),
            ["w"] = N(e.Num("width")), ["h"] = N(e.Num("height")),
            ["imageId"] = e.Str("image"), ["name"] = e.Name,
        });
}
