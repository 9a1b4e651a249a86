using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.Architecture;

/// <summary>
/// The room colour schemes: named sets of colours a drawing colours each room
/// from, keyed by where a room's value comes from – its function, name, department,
/// number or floor finish. They are the project's (`colorSchemes`), so they follow it
/// and every view shares them; the view keeps only which scheme it shows. A scheme is
/// data, not a command: the edit commands overwrite the set, and storing the whole thing
/// is small next to the model.
/// </summary>
public static class ColorSchemes
{
    /// <summary>The project's list of schemes: a JSON array.</summary>
    public const string Key = "colorSchemes";

    /// <summary>What a colour-scheme legend is called for: the viewer keys its moving on it.</summary>
    public const string Legend = "LEGEND";

    /// <summary>An opacity in percent, from 0 up to but not 100, rounded to a tenth; else null.</summary>
    public static double? Opacity(JsonNode? v)
    {
        var op = Number(v);
        // 100 and above count as "not translucent" and come back null, so a stored 100 reads as
        // opaque. For example, 45.26 becomes 45.3, 100 becomes null and -5 becomes null.
        return op is >= 0 and < 100 ? Math.Round(op.Value, 1) : null;
    }

    /// <summary>a fill at the entry's or the override's opacity, or as chosen (null or not translucent).</summary>
    public static string? WithOpacity(string? color, double? opacity) =>
        color is null || opacity is not < 100 ? color : HexColor.WithAlpha(color, opacity.Value / 100);

    /// <summary>
    /// A colour in lower hex, as the colour scheme stores it, read through
    /// <see cref="HexColor.Read"/>; null when it is none.
    /// </summary>
    internal static string? ReadColor(JsonNode? c) => HexColor.Read(c)?.ToLowerInvariant();

    /// <summary>
    /// An entry from its JSON: a value to colour, a flat colour, a hatch, or both. One
    /// that names neither colour nor hatch paints nothing, so the fill fills it in.
    /// </summary>
    static SchemeEntry? ReadEntry(JsonNode? n) => n is JsonObject o && ((string?)o["value"])?.Trim() is { } value
        ? new(
            value,
            ReadColor(o["color"]),
            ((string?)o["hatch"])?.Trim() is { Length: > 0 } hatch ? hatch : null,
            Number(o["hatchScale"]) is { } scale and > 0 ? scale : 1,
            ReadColor(o["hatchColor"]),
            Opacity(o["opacity"]))
        : null;

    /// <summary>A scheme from its JSON; entries that are not objects are dropped.</summary>
    static ColorScheme? Read(JsonNode? n) => n is JsonObject o && (string?)o["id"] is { Length: > 0 } id
        ? new(id, (string?)o["name"] ?? "Scheme", (string?)o["by"] is { Length: > 0 } by ? by : "function",
            o["entries"] is JsonArray es ? [.. es.Select(ReadEntry).OfType<SchemeEntry>()] : [])
        : null;

    /// <summary>An entry as JSON.</summary>
    public static JsonObject ToJson(SchemeEntry e)
    {
        var o = new JsonObject { ["value"] = e.Value };
        if (e.Color is not null) o["color"] = e.Color;
        if (e.Hatch is not null)
        {
            o["hatch"] = e.Hatch;
            o["hatchScale"] = e.HatchScale;
        }
        if (e.HatchColor is not null) o["hatchColor"] = e.HatchColor;
        if (e.Opacity is not null) o["opacity"] = e.Opacity;
        return o;
    }

    /// <summary>A scheme as JSON.</summary>
    public static JsonObject ToJson(ColorScheme s) => new()
    {
        ["id"] = s.Id,
        ["name"] = s.Name,
        ["by"] = s.By,
        ["entries"] = new JsonArray([.. s.Entries.Select(ToJson)]),
    };

    /// <summary>The project's schemes – the premade ones when it has none, so a
    /// drawing that never made one still colours a room by its function.</summary>
    public static IReadOnlyList<ColorScheme> Of(IModelView m) =>
        Spatial.Project(m)?.Attrs[Key] is JsonArray a
            ? [.. a.Select(Read).OfType<ColorScheme>()]
            : Defaults;

    /// <summary>The scheme with this id, or null.</summary>
    public static ColorScheme? Find(IModelView m, string? id) =>
        id is null ? null : Of(m).FirstOrDefault(s => s.Id == id);

    /// <summary>The scheme a view shows, or null for none: the view keeps the id only.</summary>
    public static ColorScheme? OfView(IModelView m, Entity view) =>
        Find(m, view.Str("colorScheme"));

    /// <summary>Replaces the project's schemes: one record written back.</summary>
    static void Write(ICommandContext ctx, IEnumerable<ColorScheme> schemes)
    {
        // Schemes live on the project record, so a model without a project cannot store them.
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        // The attributes are cloned, so the current record stays unchanged until Replace.
        var attrs = project.CloneAttrs();
        attrs[Key] = new JsonArray([.. schemes.Select(ToJson)]);
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>name + " copy", then numbered past it, where copies are taken.</summary>
    static string CopyName(string name, IEnumerable<string> taken)
    {
        var seen = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = name + " copy";
        // Names run "Office copy", then "Office copy 2", "Office copy 3", compared without regard
        // to case.
        for (var i = 2; seen.Contains(candidate); i++) candidate = $"{name} copy {i}";
        return candidate;
    }

    /// <summary>The scheme with this id, or a complaint.</summary>
    static ColorScheme Require(IModelView m, string? id) =>
        Find(m, id) ?? throw new CommandException("There is no such colour scheme.");

    /// <summary>The value a room gives a scheme's field: its name, else the attribute
    /// as trimmed text or as a number; empty when it has none.</summary>
    public static string ValueOf(Entity room, string by) =>
        by == "name" ? room.Name
        : room.Attrs[by] is JsonValue { } v
            ? v.TryGetValue<string>(out var s) ? s.Trim()
                : Number(v) is { } n ? n.ToString("0.###", CultureInfo.InvariantCulture)
                : ""
            : "";

    /// <summary>What a room is painted with: a colour, a hatch, the hatch's scale and
    /// the hatch's colour.</summary>
    public sealed record Look(string? Color, string? Hatch, double HatchScale, string? HatchColor);

    /// <summary>The look a room wears under a scheme: its own fill values over its
    /// entry's; null when it has neither colour nor hatch.</summary>
    public static Look? LookOf(ColorScheme s, Entity room)
    {
        var entry = s.Entry(ValueOf(room, s.By));
        // Once the room carries fillOpacity, it decides alone, even when the value is out of
        // range. An unreadable override gives null, which means opaque, and the entry's opacity is
        // not used.
        var opacity = room.Attrs.ContainsKey("fillOpacity") ? Opacity(room.Attrs["fillOpacity"]) : entry?.Opacity;
        var color = WithOpacity(room.Str("fillColor") ?? entry?.Color, opacity);
        var hatch = room.Str("fillHatch") ?? entry?.Hatch;
        if (color is null && hatch is null) return null;
        // The room's hatchScale counts only when the room sets its own hatch. Otherwise the scale
        // belongs to the entry's hatch.
        var scale = room.Str("fillHatch") is null ? entry?.HatchScale ?? 1 : room.NumOrNull("hatchScale") ?? 1;
        // A scale of zero or less becomes 1, and a hatch with no colour from room or entry draws
        // in #555555.
        return new(color, hatch, scale > 0 ? scale : 1, room.Str("hatchColor") ?? entry?.HatchColor ?? "#555555");
    }

    /// <summary>
    /// The scheme with an entry for every value a room of the model gives it and it has
    /// none for, each the next palette colour – so a fill covers any new value. An entry
    /// that paints nothing gets a palette colour too; the others stay as they are.
    /// </summary>
    public static ColorScheme Filled(ColorScheme s, IModelView m)
    {
        var entries = s.Entries.ToList();
        // Colours are compared case-insensitively, so "#F7E1A0" blocks "#f7e1a0".
        var used = entries.Select(e => e.Color).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        string Pick()
        {
            // The first palette colour not yet used comes first. Once all 16 are used, colours
            // repeat by used.Count modulo 16, so with 16 used the next is the first palette colour
            // again. Colours that are not in the palette also count toward used.
            var c = Palette.FirstOrDefault(p => !used.Contains(p)) ?? Palette[used.Count % Palette.Length];
            used.Add(c);
            return c;
        }
        // An entry with neither colour nor hatch gets the next palette colour.
        for (var i = 0; i < entries.Count; i++)
            if (entries[i].Color is null && entries[i].Hatch is null) entries[i] = entries[i] with { Color = Pick() };
        // Values are taken distinct and sorted without regard to case, so new entries are added in
        // alphabetical order. Rooms with an empty value get no entry.
        foreach (var value in m.OfClass("IfcSpace").Select(r => ValueOf(r, s.By))
            .Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
        {
            // A value that already has an entry, in any case, keeps that entry untouched.
            if (entries.Any(e => string.Equals(e.Value, value, StringComparison.OrdinalIgnoreCase))) continue;
            entries.Add(new SchemeEntry(value, Pick(), null, 1, null, null));
        }
        return s with { Entries = entries };
    }

    /// <summary>A scheme's entries from JSON, one per value case-insensitively, the
    /// last one winning.</summary>
    static IReadOnlyList<SchemeEntry> ParseEntries(JsonNode? n) =>
        n is not JsonArray a
            ? throw new CommandException("A scheme's entries are a list of {value, color, opacity, hatch, hatchScale, hatchColor}.")
            : a.Select(ReadEntry).OfType<SchemeEntry>().GroupBy(e => e.Value, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last()).ToList();

    /// <summary>A known field, else a lettered-and-digit name the JSON may carry.</summary>
    static string CheckBy(string? by) =>
        by is { Length: > 0 } b && (Fields.Any(f => f.Key == b) || b.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            ? b
            : throw new CommandException("A scheme colours rooms by a field: function, name, department, number or floor finish.");

    /// <summary>The commands the module contributes.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("createColorScheme", "New colour scheme", (ctx, args) =>
        {
            var schemes = Of(ctx.Model).ToList();
            ColorScheme? from = (string?)args["from"] is { } f ? Require(ctx.Model, f) : null;
            var by = CheckBy((string?)args["by"] ?? from?.By ?? "function");
            var name = ((string?)args["name"])?.Trim() is { Length: > 0 } n ? n
                : from is not null ? CopyName(from.Name, schemes.Select(s => s.Name))
                : "By " + (Fields.FirstOrDefault(f => f.Key == by).Label?.ToLowerInvariant() ?? by);
            // Entries are copied only when the copy colours by the same field. Values of another
            // field would mean something else, so the scheme starts empty and the fill supplies
            // its entries.
            var same = from is not null && from.By == by;
            var made = Filled(new(ctx.NewId(), name, by, same ? from!.Entries : []), ctx.Model);
            Write(ctx, [.. schemes, made]);
            return new JsonObject { ["id"] = made.Id };
        });

        r.Command("updateColorScheme", "Change colour scheme", (ctx, args) =>
        {
            var s = Require(ctx.Model, (string?)args["id"]);
            if (((string?)args["name"])?.Trim() is { Length: > 0 } name) s = s with { Name = name };
            if ((string?)args["by"] is { } by)
            {
                var b = CheckBy(by);
                // Changing the field drops the entries, because the old values no longer match.
                // Keeping the same field keeps them.
                s = s with { By = b, Entries = b == s.By ? s.Entries : [] };
            }
            // The entries are replaced whole.
            if (args.ContainsKey("entries")) s = s with { Entries = ParseEntries(args["entries"]) };
            // The fill runs last, so it completes whatever entries the steps above left.
            if (args["fill"] is JsonValue { } jv && jv.TryGetValue<bool>(out var fill) && fill) s = Filled(s, ctx.Model);
            Write(ctx, Of(ctx.Model).Select(x => x.Id == s.Id ? s : x));
            return null;
        });

        r.Command("setColorSchemeEntry", "Room colour", (ctx, args) =>
        {
            var s = Require(ctx.Model, (string?)args["id"]);
            var value = ((string?)args["value"])?.Trim()
                ?? throw new CommandException("Which value?");
            // A value with no entry starts from an empty one at scale 1.
            var at = s.Entry(value) ?? new(value, null, null, 1, null, null);
            // Field by field, each one only where it was sent; a null removes it.
            var o = new JsonObject();
            // Each node is cloned because a JsonNode that already has a parent cannot be added to
            // a second object.
            foreach (var (k, nv) in ToJson(at)) o[k] = nv?.DeepClone();
            foreach (var k in new[] { "color", "hatch", "hatchScale", "hatchColor", "opacity" })
                if (args.ContainsKey(k))
                {
                    // A JSON null sent for a field clears it, while a field not sent at all keeps
                    // its old value.
                    if (args[k] is null) o.Remove(k);
                    else o[k] = args[k]!.DeepClone();
                }
            // ReadEntry fails only without a value, which o always has here. The fallback keeps
            // the entry as it was.
            var next = ReadEntry(o) ?? at;
            var entries = s.Entry(value) is not null
                ? s.Entries.Select(x => string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase) ? next : x).ToList()
                : [.. s.Entries, next];
            // Removal comes after the update, so sending "remove" together with fields still
            // deletes the entry.
            if (args["remove"] is JsonValue { } rv && rv.TryGetValue<bool>(out var del) && del)
                entries = [.. entries.Where(x => !string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase))];
            Write(ctx, Of(ctx.Model).Select(x => x.Id == s.Id ? s with { Entries = entries } : x));
            return null;
        });

        r.Command("fillColorScheme", "Fill missing colours", (ctx, args) =>
        {
            var s = Require(ctx.Model, (string?)args["id"]);
            var filled = Filled(s, ctx.Model);
            Write(ctx, Of(ctx.Model).Select(x => x.Id == s.Id ? filled : x));
            // This counts only newly added values. Entries that already existed and were given a
            // colour are not counted.
            return new JsonObject { ["added"] = filled.Entries.Count - s.Entries.Count };
        });

        r.Command("deleteColorScheme", "Delete colour scheme", (ctx, args) =>
        {
            var s = Require(ctx.Model, (string?)args["id"]);
            // The scheme is written out first. The views and legends that named it are then
            // cleared in the same command.
            Write(ctx, Of(ctx.Model).Where(x => x.Id != s.Id));
            // Views and legends that named it forget it.
            foreach (var v in ctx.Model.OfClass("ZensarenView").Where(v => v.Str("colorScheme") == s.Id).ToList())
            {
                var a = v.CloneAttrs(); a.Remove("colorScheme");
                ctx.Replace(v.With(attrs: a));
            }
            foreach (var leg in ctx.Model.OfClass("IfcAnnotation")
                .Where(x => x.PredefinedType == Legend && x.Str("scheme") == s.Id).ToList())
            {
                var a = leg.CloneAttrs(); a.Remove("scheme");
                ctx.Replace(leg.With(attrs: a));
            }
            return null;
        });

        r.Command("viewColorScheme", "Room colours", (ctx, args) =>
        {
            // The view may be named by viewId or by id.
            if (ctx.Model.Get((string?)args["viewId"] ?? (string?)args["id"] ?? "") is not { Class: "ZensarenView" } view)
                throw new CommandException("Room colours are a view's: open a plan.");
            var attrs = view.CloneAttrs();
            // A named scheme must exist. Leaving out schemeId turns the view's colours off.
            if ((string?)args["schemeId"] is { } id) attrs["colorScheme"] = Require(ctx.Model, id).Id;
            else attrs.Remove("colorScheme");
            ctx.Replace(view.With(attrs: attrs));
            return null;
        });

        r.Command("addColorLegend", "Colour legend", (ctx, args) =>
        {
            if (ctx.Model.Get((string?)args["viewId"] ?? "") is not { Class: "ZensarenView" } view)
                throw new CommandException("A legend goes on a view: open a plan.");
            var at = Args.Point(args, "x", "y");
            var attrs = new JsonObject
            {
                ["viewId"] = view.Id,
                ["at"] = new JsonArray(at.X, at.Y),
                ["showArea"] = args["showArea"] is JsonValue { } sv && sv.TryGetValue<bool>(out var s) && s,
            };
            if ((string?)args["schemeId"] is { } id) attrs["scheme"] = Require(ctx.Model, id).Id;
            var e = new Entity(ctx.NewId(), "IfcAnnotation", "Colour legend", attrs, Legend);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Query(Key, (q, args) =>
        {
            var m = q.Model;
            // Each outline is computed once and reused for every field.
            var rooms = m.OfClass("IfcSpace").Select(r => (r, o: Rooms.Of(r, m, q.Geometry))).ToList();
            var values = new JsonObject();
            // One pass per field: the distinct values, each with how many rooms and how
            // much area carry it – the catalogue a fill and a picker need.
            var book = DraftingResources.Book(m);
            foreach (var (key, _) in Fields)
                values[key] = new JsonArray([.. rooms.Select(x => (value: ValueOf(x.r, key), area: AreaRounding.Shown(x.o is null ? 0 : Rooms.MeasuresOf(x.r, x.o, m).NetArea, book.AreaRounding, book.Units)))
                    .Where(x => x.value.Length > 0).GroupBy(x => x.value, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (JsonNode)new JsonObject { ["value"] = g.First().value, ["count"] = g.Count(), ["area"] = Math.Round(g.Sum(x => x.area), 4) })]);
            var view = (string?)args["viewId"] is { } vid ? Views.Find(m, vid) : null;
            return new JsonObject
            {
                ["schemes"] = new JsonArray([.. Of(m).Select(ToJson)]),
                ["fields"] = new JsonArray([.. Fields.Select(f => (JsonNode)new JsonObject { ["key"] = f.Key, ["label"] = f.Label })]),
                ["values"] = values,
                ["palette"] = new JsonArray([.. Palette.Select(p => (JsonNode)p)]),
                ["functions"] = new JsonArray([.. Rooms.Functions.Select(f => (JsonNode)f)]),
                ["viewScheme"] = view?.Str("colorScheme"),
                ["rooms"] = rooms.Count,
            };
        });
    }

    /// <summary>
    /// The colour legends placed on a view: the scheme's name, then a swatch and a line
    /// for each entry the view's rooms carry, with the area they take when asked. A
    /// legend with no scheme to show says so.
    /// </summary>
    public static IEnumerable<ViewMark> Legends(ViewContext c)
    {
        var m = c.Model;
        var legends = m.OfClass("IfcAnnotation")
            .Where(x => x.PredefinedType == Legend && x.Str("viewId") == c.View.Id).ToList();
        // A view with no legends costs no room lookups.
        if (legends.Count == 0) yield break;
        var storeyId = c.View.Str("storeyId");
        var hiddenElements = ViewHiding.Hidden(c.View);
        // Rooms the view hides are left out; a plan keeps its own storey's only.
        var rooms = m.OfClass("IfcSpace")
            .Where(r => !hiddenElements.Contains(r.Id) && (c.Kind != "plan" || Spatial.StoreyOf(m, r.Id)?.Id == storeyId)).ToList();
        var patterns = DraftingResources.Patterns(m);
        var style = Standards.TextOf(c.Book);
        var colour = style.Color ?? "#000000";
        foreach (var leg in legends)
        {
            if (Args.TryPoint(leg.Attrs["at"]) is not { } at) continue;
            // The legend's own scheme wins, and the view's scheme is the fallback.
            var scheme = Find(m, leg.Str("scheme")) ?? OfView(m, c.View);
            var mark = new ViewMark(leg.Id);
            var size = style.Height * c.Mm;
            var step = 7 * c.Mm;                              // one line per entry: a swatch + its text
            var swatch = 10 * c.Mm;
            var swatchHeight = 5 * c.Mm;
            if (scheme is null)
            {
                mark.Text(new(at, "Colour legend: the view has no colour scheme", style.Height, 0, "start", "bottom", false, style.Font), "#888888");
                // Pickable like a filled legend, so it can be selected and removed.
                mark.Line(at, at + new Vec2(size * 20, 0), "PICK", 0, "#000000");
                mark.Snaps.Add(at);
                yield return mark;
                continue;
            }
            mark.Text(new(at, scheme.Name, style.Height, 0, "start", "bottom", true, style.Font), colour);
            var groups = rooms.GroupBy(r => ValueOf(r, scheme.By), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var x = at.X; var top = at.Y;
            var y = top - step;
            var showArea = leg.Bool("showArea");
            // Widths are estimated at 0.6 text height per character. Every line widens the frame
            // as needed.
            var right = x + size * 0.6 * scheme.Name.Length;   // widest line, for the frame
            foreach (var entry in scheme.Entries)
            {
                // Only entries that rooms in this view carry are listed. The lookup ignores case,
                // matching how rooms were grouped.
                if (!groups.TryGetValue(entry.Value, out var here)) continue;
                // An entry that paints nothing gets no swatch.
                if (entry.Color is null && entry.Hatch is null) continue;
                var ring = new[] { new Vec2(x, y), new Vec2(x + swatch, y), new Vec2(x + swatch, y + swatchHeight), new Vec2(x, y + swatchHeight) };
                IReadOnlyList<IReadOnlyList<Vec2>> rings = [ring];
                if (entry.Fill is { } fc) mark.Fills.Add((rings, fc));
                if (entry.Hatch is { } hn && HatchLibrary.Find(hn, patterns) is { } h)
                {
                    // A solid hatch is drawn as a fill in the hatch colour, not as lines.
                    if (h.Solid) mark.Fills.Add((rings, entry.HatchColor ?? "#555555"));
                    else foreach (var seg in HatchFill.Segments(rings, h,
                        new(HatchScale.Factor(h, c.Scale, entry.HatchScale), 0, null, 4000))
                            .Segments)
                        mark.Line(seg.A, seg.B, Legend, Pens.Default.Seen, entry.HatchColor ?? "#555555");
                }
                mark.Polyline(ring, true, Legend, Pens.Default.Seen, colour);
                var line = entry.Value + (showArea
                    ? "   " + Rooms.FormatArea(AreaRounding.Sum(here.Select(r => Rooms.NetAreaOf(r, m, c.Geometry)), c.Book.AreaRounding, c.Book.Units), c.Book.Units, c.Book.AreaRounding)
                    : "");
                mark.Text(new(new Vec2(x + swatch + 2 * c.Mm, y + swatchHeight / 2), line, style.Height, 0, "start", "middle", false, style.Font), colour);
                right = Math.Max(right, x + swatch + 2 * c.Mm + size * 0.6 * line.Length);
                y -= step;
            }
            // y has already moved one step past the last line, so y + step is the bottom of the
            // last swatch. top + size clears the title.
            mark.Polyline([
                new(x - c.Mm, y + step - c.Mm),
                new(right + c.Mm, y + step - c.Mm),
                new(right + c.Mm, top + size + c.Mm),
                new(x - c.Mm, top + size + c.Mm)], true, "PICK", 0, "#000000");
            mark.Snaps.Add(at);
            yield return mark;
        }
    }

    /// <summary>The colours a fill hands out, one palette colour per new value.</summary>
    public static readonly string[] Palette =
    ["#f7e1a0", "#a7c7e7", "#f4c7a1", "#a8d5ba", "#d4b8e0", "#f2a7a7", "#9fd8df", "#e6c9a8",
     "#c7ceea", "#b5d99c", "#ffd6e0", "#fbe3b9", "#b8e0d2", "#e2c2b9", "#cde7b0", "#d9d9d9"];

    /// <summary>The room fields a scheme may colour by: the key and its label.</summary>
    public static readonly (string Key, string Label)[] Fields =
    [
        ("function", "Function"),
        ("name", "Name"),
        ("department", "Department"),
        ("number", "Number"),
        ("finishFloor", "Floor finish"),
    ];

    /// <summary>The premade schemes, used while the project keeps none of its own
    /// (`colorSchemes`): rooms by function in flat colours, and an empty one by department.</summary>
    public static readonly IReadOnlyList<ColorScheme> Defaults =
    [
        new("by-function", "By function", "function",
        [
            new("Living", "#f7e1a0", null, 1, null, null),
            new("Bedroom", "#a7c7e7", null, 1, null, null),
            new("Kitchen", "#f4c7a1", null, 1, null, null),
            new("Dining", "#fbe3b9", null, 1, null, null),
            new("Bath", "#9fd8df", null, 1, null, null),
            new("WC", "#b8e0d2", null, 1, null, null),
            new("Circulation", "#d9d9d9", null, 1, null, null),
            new("Storage", "#e6c9a8", null, 1, null, null),
            new("Technical", "#c7ceea", null, 1, null, null),
            new("Office", "#d4b8e0", null, 1, null, null),
            new("Balcony", "#b5d99c", null, 1, null, null),
            new("Garage", "#e2c2b9", null, 1, null, null),
        ]),
        new("by-department", "By department", "department", []),
    ];
}
