using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Model;
using static Zensaren.Model.Json;
namespace Zensaren.Drafting;

/// <summary>
/// Tags: callouts that label a model element in a drawing view. A tag draws as a text box or circle,
/// a right-angled leader, a laid-on symbol or a buildup list. Its text is typed in, a template with
/// {Field} slots, or a single field of the element. It can name a part of the element and read the
/// material seen where its leader ends. Register adds the commands and queries that create, change
/// and preview tags.
/// </summary>
public static partial class Tags
{
    public static readonly string[] Fields = TagText.Builtin;

    /// <summary>What a tag says about its element: the named field's value, "mark" when no field is named.</summary>
    public static string Text(IModelView m, Entity e, string field, string units = "mm")
        => TagText.Value(m, e, string.IsNullOrWhiteSpace(field) ? "mark" : field, null, units);

    /// <summary>A field name without its braces and surrounding blanks; null when nothing is left.</summary>
    public static string CleanField(string field)
    {
        // Braces and blanks go in any order, so " {Area} " becomes "Area"; several braces at
        // either end go too.
        var f = field?.Trim().TrimStart('{').TrimEnd('}').Trim();
        return string.IsNullOrEmpty(f) ? null : f;
    }

    /// <summary>In a plan, an opening-shaped tag on a door or window is drawn by the opening itself.</summary>
    public static bool IsOpeningMarker(TagType type, Entity e, string viewKind)
        => viewKind == "plan" && type?.Shape == "opening" && e?.Class is "IfcDoor" or "IfcWindow";

    /// <summary>The centre of what the view draws for an element, its cuts and lines;
    /// null when the element isn't drawn there.</summary>
    internal static Vec2? Anchor(ViewDrawing d, string element)
    {
        var pts = d.Cuts.Where(p => p.Element == element).SelectMany(p => p.Loops.SelectMany(l => l))
            .Concat(d.Lines.Where(l => l.Element == element).SelectMany(l => new[] { l.A, l.B })).ToList();
        return pts.Count == 0 ? (Vec2?)null
            : new Vec2((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2);
    }

    /// <summary>The part of an element with the given key, from the first part source that offers it.
    /// No source, no part.</summary>
    public static ElementPart PartOf(IQueryContext q, Entity e, string key)
    {
        if (q is null || e is null || string.IsNullOrEmpty(key)) return null;
        // Sources are asked in registration order; the first part with the key wins, later ones
        // with the same key are ignored.
        foreach (var src in q.Services.All<IPartSource>())
            foreach (var part in src.PartsOf(q, e))
                if (part.Key == key) return part;
        return null;
    }

    /// <summary>A part's field values as shown, keyed case-insensitively.</summary>
    private static Dictionary<string, string> FieldsOf(ElementPart p)
        => p == null ? null : p.Fields.ToDictionary(kv => kv.Key, kv => kv.Value.Shown, StringComparer.OrdinalIgnoreCase);

    /// <summary>A part's centre as the view draws it: the midpoint of what its points cover.</summary>
    private static Vec2? PartAnchor(ViewContext c, ElementPart p)
    {
        var pts = p?.Points;
        if (pts is null || pts.Count == 0) return null;
        var xy = pts.Select(c.Map).ToList();
        return new Vec2((xy.Min(q => q.X) + xy.Max(q => q.X)) / 2, (xy.Min(q => q.Y) + xy.Max(q => q.Y)) / 2);
    }

    /// <summary>The key of the SMALLEST part whose footprint the point is over (within tolerance);
    /// null when the point is over none.</summary>
    public static string PartAt(IQueryContext q, Entity e, ViewFrame frame, Vec2 at, double tolerance)
    {
        string best = null;
        var bestArea = double.MaxValue;
        foreach (var s in q.Services.All<IPartSource>())
            foreach (var p in s.PartsOf(q, e))
            {
                if (p.Points is null || p.Points.Count == 0) continue;
                var xy = p.Points.Select(frame.Map).ToList();
                // The tolerance widens each side, so it also enlarges the compared area by the
                // same margin on every part.
                var (x0, x1) = (xy.Min(z => z.X) - tolerance, xy.Max(z => z.X) + tolerance);
                var (y0, y1) = (xy.Min(z => z.Y) - tolerance, xy.Max(z => z.Y) + tolerance);
                if (at.X < x0 || at.X > x1 || at.Y < y0 || at.Y > y1) continue;
                var area = (x1 - x0) * (y1 - y0);
                // The smallest footprint wins, so a part nested inside a larger one is picked over
                // it; on equal areas the first one found stays.
                if (area < bestArea) { best = p.Key; bestArea = area; }
            }
        return best;
    }

    private static Vec2? Pt(JsonNode n)
        => n is JsonArray a && a.Count >= 2 && Number(a[0]) is double x && Number(a[1]) is double y ? new Vec2(x, y) : null;

    private static JsonArray J(Vec2 p) => new JsonArray(p.X, p.Y);

    /// <summary>The text typed into the tag; null when it is blank.</summary>
    public static string FreeText(Entity tag)
    {
        var t = tag.Str("text");
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }

    /// <summary>The text a tag types in, one paper line per typed line: its {Field} slots filled per
    /// line from the element when there is one. Blank lines at the start and the end drop; nothing
    /// left gives the '?' placeholder.</summary>
    public static IReadOnlyList<string> FreeLines(IModelView m, string text, Entity e, string units, IReadOnlyDictionary<string, string> part = null)
    {
        // Every line break style is turned into "\n" first, so "\r\n" doesn't leave empty lines
        // between typed lines.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => (e is null ? l : TagText.Fill(l, m, e, part, units)).TrimEnd()).ToList();
        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines.Count > 0 ? lines : new[] { "?" };
    }

    /// <summary>A tag's paper text, one entry per line: the typed text, else the tag's template or its
    /// type's, else its single field. Empty lines drop; a tag without an element or any line reads '?'.</summary>
    public static IReadOnlyList<string> LinesOf(IModelView m, Entity tag, Entity e, TagType type, string units,
        IReadOnlyDictionary<string, string> part = null)
    {
        string free = FreeText(tag);
        if (free != null) return FreeLines(m, free, e, units, part);
        if (e is null) return new[] { "?" };
        // An empty own template counts as none, so the type's template applies.
        string template = tag.Str("template") is { Length: > 0 } own ? own : type?.Written;
        var lines = template != null
            ? TagText.Lines(template, m, e, part, units)
            : new[] { TagText.Value(m, e, tag.Str("field") ?? "mark", part, units) };
        // Lines that fill to empty drop, so a template slot with no value leaves no blank row.
        lines = lines.Where(l => l.Length > 0).ToList();
        return lines.Count > 0 ? lines : new[] { "?" };
    }

    // where a straight leader from the middle of a w×h box, towards a point, meets the box's edge
    private static Vec2 Leaves(Vec2 at, double halfW, double halfH, Vec2 toward)
        => Math.Abs(toward.X - at.X) / halfW > Math.Abs(toward.Y - at.Y) / halfH
            ? new Vec2(at.X + Math.Sign(toward.X - at.X) * halfW, at.Y)
            : new Vec2(at.X, at.Y + Math.Sign(toward.Y - at.Y) * halfH);

    /// <summary>The stored data of a tag's right-angled leader: knee, head and side; the end is kept
    /// only while the leader is on.</summary>
    internal static JsonObject ElbowData(Vec2 knee, Vec2 head, int side, bool leader, Entity e, Vec2? end)
    {
        // at and knee both hold the knee point, so readers of either key see the same position.
        var d = new JsonObject { ["at"] = J(knee), ["knee"] = J(knee), ["head"] = J(head),
            ["side"] = side, ["leader"] = leader, ["of"] = e?.Id, ["shape"] = "elbow" };
        // A leader that is off drops its end, so turning it back on starts from the automatic
        // anchor.
        if (leader && end is { } t) d["end"] = J(t);
        return d;
    }

    /// <summary>A mark's box in paper: a box of its own, or a circle around at, big enough for the lines,
    /// turned by angle. With an end, a leader runs to it (through the elbow if any); the data is the
    /// parameter set the rebuild reads back.</summary>
    internal static ViewMark Box(string id, IReadOnlyList<string> lines, TextStyle style, double mm, Vec2 at, Vec2? end, Vec2? elbow, bool shaped, string color, double angle = 0, bool circle = false)
    {
        var near = new Turn(at, angle);
        var h = style.Height * mm;
        // Each line takes 1.5 text heights and half a height pads the block. Example: 2 lines at h
        // 2.5 give a half-height of (7.5 + 1.25)/2 = 4.375.
        var halfH = (lines.Count * 1.5 * h + 0.5 * h) / 2;
        // The width is at least one 'x', so an empty line still makes a box, plus one text height
        // of padding.
        var halfW = (Math.Max(TextMeasure.Width("x", style, h), TextMeasure.Widest(lines, h, style.Font, style.Bold, style.Italic)) + h) / 2;
        var mark = new ViewMark(id);
        if (circle)
        {
            // The circle must hold the text box: halfW²·0.8 + halfH²·0.5 under the root. Example:
            // halfW 10, halfH 4 gives sqrt(80 + 8) ≈ 9.38, so r is 9.38 rather than 4.
            var r = Math.Max(halfH, Math.Sqrt(halfW * halfW * 0.8 + halfH * halfH * 0.5));
            mark.Polyline(ViewMark.Circle(at, r, 40), true, "TAG", Pens.Default.Beyond, color);
            halfW = halfH = r;
        }
        else mark.Polyline(new[] { at + new Vec2(-halfW, -halfH), at + new Vec2(halfW, -halfH),
            at + new Vec2(halfW, halfH), at + new Vec2(-halfW, halfH) }.Select(near.P).ToArray(), true,
            "TAG", Pens.Default.Beyond, color);
        var top = (lines.Count * 1.5 * h + 0.5 * h) / 2;                 // lines sit 1.5 text heights apart
        for (int li = 0; li < lines.Count; li++)
            mark.Text(near.Text(new Vec2(at.X, at.Y + top - 0.25 * h - 1.5 * h * (li + 0.5)), lines[li], style, "middle", "middle"), color);

        var d = new JsonObject { ["at"] = J(at), ["leader"] = end != null, ["shape"] = "straight" };
        // an unshaped leader ending this close to the box is not drawn
        if (end is { } p && (shaped || (p - at).Length > halfH * 1.5))
        {
            var aim = elbow ?? p;
            // The leader starts where the line towards the elbow meets the box, not the end, so a
            // bent leader leaves the box towards its corner.
            var start = circle
                ? (aim - at).Length > 1e-12 ? at + (aim - at) * (halfW / (aim - at).Length) : near.P(Leaves(at, halfW, halfH, near.Inv(aim)))
                : near.P(Leaves(at, halfW, halfH, near.Inv(aim)));
            var pts = elbow is { } o ? new[] { start, o, p } : new[] { start, p };   // the corner of a bent leader, in place
            mark.Polyline(pts, false, "TAG", Pens.Default.Beyond, color);
            mark.Polyline(ViewMark.Circle(p, h / 5, 8), true, "TAG", Pens.Default.Item2, color);
            d["from"] = J(start); d["end"] = J(p);
            if (elbow is { } oc) d["elbow"] = J(oc);
            mark.Snaps.Add(p);
        }
        mark.Data = d;
        mark.Snaps.Add(at);
        return mark;
    }

    /// <summary>A face-aligned tag's base: the angle in degrees of the longest edge the view draws for
    /// the element. Null: the element isn't drawn here.</summary>
    internal static double? DirectionOf(ViewContext c, Entity e)
    {
        if (e is null) return null;
        // in a plan, an element with a start and an end takes the direction of its frame
        if (c.Kind == "plan" && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray
            && Dimensions.Frame(e) is { } f) return Math.Atan2(f.U.Y, f.U.X) * 180 / Math.PI;
        var segs = c.Drawing.Cuts.Where(p => p.Element == e.Id)
            .SelectMany(p => p.Loops.SelectMany(l => l.Select((q, i) => (q, r: l[(i + 1) % l.Length]))))
            .Concat(c.Drawing.Lines.Where(l => l.Element == e.Id).Select(l => (q: l.A, r: l.B))).ToList();
        if (segs.Count == 0) return null;
        var (a, b) = segs.MaxBy(s => (s.r - s.q).Length);   // the longest edge
        var d = b - a;
        // A zero-length longest edge gives no direction.
        return d.Length < 1e-9 ? null : Math.Atan2(d.Y, d.X) * 180 / Math.PI;
    }

    /// <summary>A tag's drawn angle in degrees: its stored rotation, plus the element's direction when
    /// it is aligned, kept readable.</summary>
    internal static double AngleOf(ViewContext c, Entity tag, Entity e)
    {
        var raw = tag.NumOrNull("rotation") ?? 0;
        var align = tag.Attrs["align"] is JsonValue av && av.TryGetValue<bool>(out var ab) && ab;
        // Without a drawable direction, an aligned tag falls back to its own rotation alone.
        return Turn.Readable(raw + (align ? DirectionOf(c, e) ?? 0 : 0));
    }

    /// <summary>Every box-like mark's angle state: angle, centre and turn handle. "base" is written only
    /// for an aligned tag.</summary>
    internal static void AngleData(JsonObject data, Entity tag, Entity e, ViewContext c, Vec2 centre, double reach)
    {
        var a = AngleOf(c, tag, e);
        data["angle"] = Math.Round(a, 4);
        data["centre"] = J(centre);
        data["turn"] = J(centre + new Turn(new Vec2(0, 0), a * Math.PI / 180).V(new Vec2(0, reach)));
        var align = tag.Attrs["align"] is JsonValue av && av.TryGetValue<bool>(out var ab) && ab;
        if (align)
        {
            data["align"] = true;
            data["base"] = Math.Round(DirectionOf(c, e) ?? 0, 4);
        }
    }

    /// <summary>A tag drawn as a laid-on symbol at its centre and rotation, with a leader when the tag is
    /// elbowed or its end lies clear of the symbol, and the same Data as a text mark's.</summary>
    private static ViewMark SymbolTag(ViewContext c, Entity t, Entity e,
        (SymbolDrawing drawing, SymbolXf xf) laid, Vec2 at, double rad, string color,
        bool leaderOn, Vec2? end, Vec2? elbow)
    {
        var mark = new ViewMark(t.Id);
        var (centre, halfW, halfH) = TagSymbols.Into(c, mark, laid, at, rad, "TAG", color);
        var near = new Turn(at, rad);
        var d = new JsonObject { ["at"] = J(at), ["leader"] = leaderOn, ["shape"] = "straight",
            ["of"] = e.Id, ["symbol"] = true };
        var elbowed = t.Attrs["end"] is JsonArray || elbow != null;
        if (leaderOn && end is { } p)
        {
            // An automatic leader is drawn only when its end is beyond 1.2 times the larger
            // half-size of the symbol, measured in the symbol's unturned frame.
            if (elbowed || (near.Inv(p) - centre).Length > Math.Max(halfW, halfH) * 1.2)
            {
                var start = near.P(Leaves(centre, halfW, halfH, near.Inv(elbow ?? p)));
                mark.Polyline(elbow is { } o ? new[] { start, o, p } : new[] { start, p }, false,
                    "TAG", Pens.Default.Beyond, color);
                mark.Polyline(ViewMark.Circle(p, c.Mm * 0.5, 8), true, "TAG", Pens.Default.Item2, color);
                d["from"] = J(start); d["end"] = J(p);
                if (elbow is { } oc) d["elbow"] = J(oc);
                mark.Snaps.Add(p);
            }
        }
        mark.Data = d;
        AngleData(d, t, e, c, near.P(centre), (halfH + 3.75 * c.Mm));
        mark.Snaps.Add(at);
        return mark;
    }

    private static string LeaderShape(JsonNode n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && s is "straight" or "elbow" ? s : null;

    /// <summary>The marks of the view's tags. An opening marker without a part is left to the opening's
    /// own drawing; a tag held off is drawn as a ghost.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var t in c.Model.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "TAG" && x.Str("viewId") == c.View.Id))
        {
            var e = c.Model.Get(t.Str("element") ?? "");
            var type = TagRules.TypeOf(c.Model, c.Book, t, e);
            // An opening-shaped tag without a part is skipped here because the door or window
            // draws its marker itself; with a part, it is still drawn as a tag.
            if (IsOpeningMarker(type, e, c.Kind) && t.Str("part") is null) continue;   // the mark = its drawing
            var mark = Mark(c, t, e, type);
            yield return TagRules.Off(t) ? TagRules.Ghost(mark, c.Mm) : mark;
        }
    }

    private static ViewMark Mark(ViewContext c, Entity t, Entity e, TagType type)
    {
        // the tag's stored settings, with the type's text style where the tag names none
        var prm = Dimensions.ParamsOf(t);
        if (type != null && prm["textStyle"] == null) prm["textStyle"] = type.TextStyle;
        var style = Standards.ResolveText(c.Book, prm);
        // the stored points follow the element when it turns or moves
        var follow = TagHold.Follow(c.Model, t, e, c.Frame.Right, c.Frame.Up, c.Kind == "plan", c.Geometry);
        bool free = FreeText(t) != null;   // a typed tag keeps its own look: no buildup list, no symbol
        // Typed text overrides a buildup type, so a tag with free text never becomes a buildup
        // list.
        if (type?.Shape == "buildup" && !free) return BuildupTags.Mark(c, t, e, type, style, follow);
        // Stored points are moved with the element before use; without a follow function they stay
        // as stored.
        Vec2? near0(Vec2? p) => p is { } v && follow is { } f ? f(v) : p;
        var at = near0(Pt(t.Attrs["at"])) ?? new Vec2();
        string partKey = t.Str("part");
        var part = PartOf(c.Query, e, partKey);
        // a leader without a stored end points at the tag's part, else at the element
        Vec2? anchorOf(Entity el) => PartAnchor(c, part) ?? Anchor(c.Drawing, el.Id);
        Dictionary<string, string> fields = FieldsOf(part);
        // The seen material is looked up only when the field or text actually reads a material
        // key, since it needs a hit test on the view.
        string seenMat = e is null || !MaterialKeys.Reads(t.Str("field"), FreeText(t) ?? (t.Str("template") is { Length: > 0 } ownT ? ownT : type?.Written))
            ? null : SeenMaterial(c, t, e, near0);
        if (seenMat is { } m)
            if (c.Model.Get(m) is { } mat && MaterialKeys.KeyOf(c.Model, m) is { } key)
            {
                fields ??= new(StringComparer.OrdinalIgnoreCase);
                foreach (var (fk, fv) in MaterialKeys.Fields(c.Model, mat, key))
                    if (fk.StartsWith("material", StringComparison.OrdinalIgnoreCase)) fields[fk] = fv;
            }
        // A tag that names a part the element no longer offers reads '?' unless it has typed text.
        var lines = (partKey is null || part != null || free ? LinesOf(c.Model, t, e, type, c.Book.Units, fields) : new[] { "?" })
            .ToList();

        // A missing element or a missing named part is drawn in the warning colour so it stands
        // out.
        var color = (e is not null && (partKey is null || part != null)) ? (style.Color ?? "#000000") : "#c0392b";
        // A missing or non-boolean leader flag counts as on; only an explicit false turns the
        // leader off.
        bool leaderOn = !(t.Attrs["leader"] is JsonValue lv && lv.TryGetValue<bool>(out var lb)) || lb;   // absent → on
        if (type?.Symbol is { } symb && e is not null && !free
            && TagSymbols.Lay(c, symb, at, AngleOf(c, t, e) * Math.PI / 180, e) is { } laid)
        {
            return SymbolTag(c, t, e, laid, at, AngleOf(c, t, e) * Math.PI / 180, color, leaderOn,
                near0(Pt(t.Attrs["end"])) ?? anchorOf(e), near0(Pt(t.Attrs["elbow"])));
        }

        if (TagLeaders.ShapeOf(t, type) == "elbow")
        {
            var end = near0(Pt(t.Attrs["end"])) ?? (e is null ? null : anchorOf(e));
            var (mark, head, side) = TagLeaders.Plain(t.Id, lines, style, type, c.Mm, at, end, leaderOn, color, AngleOf(c, t, e) * Math.PI / 180);   // one drawing, every shaped marker
            mark.Data = ElbowData(at, head, side, leaderOn, e, end);
            if (seenMat != null) { mark.Data["material"] = seenMat;
                mark.Data["materialKey"] = MaterialKeys.KeyOf(c.Model, seenMat); }
            // The turn handle sits above the elbow head, just beyond the text block at 1.7 heights
            // per line plus one extra height.
            AngleData(mark.Data, t, e, c, head, (lines.Count * 1.7 * style.Height * c.Mm + 2 * style.Height * c.Mm) / 2 + 1.5 * style.Height * c.Mm);
            if (leaderOn && end is { } pe) mark.Snaps.Add(pe);
            mark.Snaps.Add(at);
            return mark;
        }

        var n_end = near0(Pt(t.Attrs["end"]));
        var end0 = n_end ?? (e is null ? null : anchorOf(e));
        var box = Box(t.Id, lines, style, c.Mm, at, leaderOn ? end0 : null, near0(Pt(t.Attrs["elbow"])),
            t.Attrs["end"] is JsonArray || near0(Pt(t.Attrs["elbow"])) != null, color,
            AngleOf(c, t, e) * Math.PI / 180, t.Str("frame") == "circle");
        box.Data["of"] = e?.Id;
        if (seenMat != null) { box.Data["material"] = seenMat;
            box.Data["materialKey"] = MaterialKeys.KeyOf(c.Model, seenMat); }
        // The turn handle reach is half the box height plus 1.5 text heights, so it stays clear of
        // the box edge.
        AngleData(box.Data, t, e, c, at, (lines.Count * 1.5 * style.Height * c.Mm + 0.5 * style.Height * c.Mm) / 2 + 1.5 * style.Height * c.Mm);
        // Written again after Box because Box sets the flag only from whether an end was passed,
        // which is also false when no end could be found.
        box.Data["leader"] = leaderOn;   // the pick reads the flag, not the shape
        return box;
    }

    /// <summary>The element's material as seen where the tag's leader ends (or at the element's anchor),
    /// else OneMaterial.</summary>
    internal static string SeenMaterial(ViewContext c, Entity t, Entity e, Func<Vec2?, Vec2?> followed)
    {
        var anchor = followed(Pt(t.Attrs["end"])) ?? Anchor(c.Drawing, e.Id);
        // The hit under the leader end wins; otherwise only an element with exactly one material
        // gives one.
        if (anchor is { } pt && c.Seen?.At(pt, e.Id) is { } hit) return hit.Material;
        return OneMaterial(c.Geometry?.Invoke(e.Id));
    }

    /// <summary>The single distinct material on an element's geometry, when there is exactly one — a
    /// multi-material element is ambiguous, so nothing follows.</summary>
    private static string OneMaterial(ElementGeometry g)
    {
        // Blank materials are ignored, so a part without material doesn't make the element
        // ambiguous.
        var ids = g?.Parts.Select(p => p.Material).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        return ids is { Count: 1 } ? ids[0] : null;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("addTag", "Tag", (ctx, a) =>
        {
            var t = Add(ctx, a);
            return new JsonObject { ["id"] = t.Id };
        });
        r.Command("updateTag", "Change tag", UpdateTag);

        r.Query("drafting.buildupPreview", (q, a) =>
        {
            var book = Platform.DraftingResources.Book(q.Model);
            // the entry as edited in the panel (no picked type yet), or the picked type; the named
            // element or type, else the first wall or slab type with a buildup, stands in as the sample
            var type = a["entry"] is JsonObject entry
                ? Standards.Read(new JsonObject { ["tagTypes"] = new JsonArray(entry.DeepClone()) }).TagTypes.FirstOrDefault()
                : Standards.TagTypeOf(book, (string)a["tagType"] ?? Standards.DefaultBuildupTag.Id);
            // A picked type that cannot be found or read falls back to the default buildup tag.
            type ??= Standards.DefaultBuildupTag;
            var e = q.Model.Get((string)a["element"] ?? (string)a["type"] ?? "") ?? q.Model.OfClass("IfcWallType").FirstOrDefault(x => BuildUps.OfType(q.Model, x) != null)
                ?? q.Model.OfClass("IfcSlabType").FirstOrDefault(x => BuildUps.OfType(q.Model, x) != null);
            // Without any sample element the preview is empty, sized zero.
            if (e is null) return new JsonObject { ["texts"] = new JsonArray(), ["width"] = 0, ["height"] = 0 };
            // A type holds its buildup directly; an element's is looked up through the services.
            var bu = e.Class.EndsWith("Type", StringComparison.Ordinal) ? BuildUps.OfType(q.Model, e) : BuildUps.Of(q.Model, e, q.Services);
            var content = bu != null ? BuildupText.Content(q.Model, e, type, book.Units, q.Services, bu) : null;
            var style = Standards.TextOf(book, type.TextStyle);
            var lay = BuildupText.Lay(content ?? new BuildupContent(new[] { "?" },
                    Array.Empty<BuildupEntry>(), Array.Empty<string>(), false), style.Height, style.Bold,
                type.BulletOrDefault, type.WidthOrDefault);
            return new JsonObject
            {
                ["sample"] = new JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["class"] = e.Class },
                ["stack"] = bu?.Stack ?? false,
                ["height"] = Math.Round(lay.Height, 3),
                ["width"] = Math.Round(lay.Width, 3),
                ["textHeight"] = style.Height, ["bold"] = style.Bold,
                ["texts"] = new JsonArray(lay.Texts.Select(x => (JsonNode)new JsonObject
                    { ["x"] = Math.Round(x.X, 3), ["y"] = Math.Round(x.Y, 3), ["text"] = x.Text, ["role"] = x.Role, ["entry"] = x.Entry }).ToArray()),
                ["mids"] = new JsonArray(lay.EntryMid.Select(y => (JsonNode)Math.Round(y, 3)).ToArray()),
                ["layers"] = new JsonArray((bu?.Layers ?? Array.Empty<BuildupLayer>()).Select(l => (JsonNode)new JsonObject
                    { ["index"] = l.Index, ["thickness"] = l.Thickness, ["color"] = Materials.ColorOf(q.Model, l.Material), ["name"] = l.Name }).ToArray()),
                ["entries"] = new JsonArray((content?.Entries ?? Array.Empty<BuildupEntry>()).Select(x => (JsonNode)x.Layer).ToArray())
            };
        });

        r.Query("drafting.tagPreview", TagPreview);

        r.Query("drafting.tagFields", (q, a) =>
        {
            var e = q.Model.Get((string)a["element"] ?? "") ?? throw new CommandException("Which element?");
            return TagText.Fields(q.Model, e, DraftingResources.Book(q.Model).Units);
        });
    }
}
