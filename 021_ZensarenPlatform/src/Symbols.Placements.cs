using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

/// Custom graphic symbols (class ZensarenSymbol): entities that hold a symbol
/// definition (SymbolDef), placed as IfcAnnotation entities whose predefined
/// type is SYMBOL. The built-in set (BuiltinSymbols) is listed beside them,
/// but it is not stored and cannot be edited or deleted.
///
/// This file holds what is shared: the class and its flag, the small queries,
/// the field resolver and the two ways a placement is drawn — as a mark in a
/// plan, section or elevation view, and as pens on a sheet. Symbols.FieldList.cs
/// holds the field list; Symbols.ImportAndCommands.cs holds the library file, the previews
/// and the registered commands and queries.
public static partial class Symbols
{
    /// The Zensaren class of everything here: ZensarenSymbol.
    public const string Class = "ZensarenSymbol";
    /// The predefined type of an IfcAnnotation that places a symbol.
    public const string Predefined = "SYMBOL";

    /// The definition of a symbol: a built-in one, else a user one from the
    /// model. Null when the id is neither.
    public static SymbolDef? DefOf(IModelView m, string id)
        => BuiltinSymbols.Find(id)?.Def
           ?? (m.Get(id ?? "") is { Class: Class } e ? SymbolDef.From(e.Attrs["def"]) : null);

    /// The name of a symbol, either kind. Null when it is neither.
    public static string? NameOf(IModelView m, string id)
        => BuiltinSymbols.Find(id)?.Name
           ?? (m.Get(id ?? "") is { Class: Class } e ? e.Name : null);

    /// Every symbol placed anywhere.
    public static IEnumerable<Entity> Instances(IModelView m)
        => m.OfClass("IfcAnnotation").Where(e => e.PredefinedType == Predefined);

    /// How many placements use a symbol.
    public static int Uses(IModelView m, string id)
        => Instances(m).Count(e => e.Str("symbolId") == id);

    /// A name no user symbol bears and no built-in one answers to.
    public static string FreeName(IModelView m, string name, string? except = null)
        => Names.Free(m.OfClass(Class).Where(e => e.Id != except).Select(e => e.Name)
            .Concat(BuiltinSymbols.All.Select(b => b.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains, name);

    /// <summary>
    /// Only a user symbol passes. A built-in id gets its own message, because built-ins are never
    /// stored and so cannot be edited or deleted.
    /// </summary>
    private static Entity Require(IModelView m, string id)
        => m.Get(id ?? "") is { Class: Class } e ? e
           : BuiltinSymbols.Is(id)
               ? throw new CommandException("Zensaren's own symbols stay as they are: duplicate one to change it.")
               : throw new CommandException("There is no such symbol.");

    /// Make a new symbol from a definition, under a free name made of the
    /// one given ("Symbol" when it is blank).
    public static Entity Create(ICommandContext ctx, string name, SymbolDef def)
    {
        // A blank or all-space name falls back to "Symbol". FreeName then keeps the name clear of
        // every user and built-in name, ignoring case.
        var e = new Entity(ctx.NewId(), Class, FreeName(ctx.Model, name.Trim() is { Length: > 0 } n ? n : "Symbol"),
            new JsonObject { ["def"] = def.ToJson() });
        ctx.Add(e);
        return e;
    }

    /// A resolver over a symbol's own key set (its named attributes and the
    /// symbol, point, view, level, project and system variables). `values` is
    /// defaults overlaid by what the entity's "values" says: copies of the
    /// same symbol carry different text and attributes from the same
    /// definition this way, and drawing and catalogue both get the same
    /// Resolver to answer with. `at` is the drawing point; `more` runs first.
    /// A key left unset is unknown — LiveText leaves it as typed.
    public static Func<string, (bool, string?)> Resolver(IModelView m, SymbolDef def,
        Entity? instance, Entity? view, Vec2? at = null, Func<string, (bool, string?)>? more = null)
    {
        // Per-copy values are read from the placement; when there is no placement, every attr key
        // falls back to the definition's defaults.
        var values = instance?.Attrs["values"] as JsonObject;
        // `more` is asked first and wins whenever it answers, so sheet and point tokens override
        // these. A key with no dot is never known here.
        return key => more?.Invoke(key) is ({ Item1: true } a) ? a : key.IndexOf('.') is < 0 ? (false, null)
            : key[..key.IndexOf('.')] switch
            {
                "attr" when values is not null && values.FirstOrDefault(p =>
                        p.Key.Equals(key[5..], StringComparison.OrdinalIgnoreCase)) is { Value: { } v}
                    => (true, v.ToString()),
                "attr" => def?.Attributes.FirstOrDefault(a => a.Key.Equals(key[5..], StringComparison.OrdinalIgnoreCase)) is { } attr ? (true, attr.Default) : (false, null),
                "symbol" => key[7..] switch
                {
                    "name" => (true, instance?.Str("symbolId") is { } sid ? NameOf(m, sid) : null),
                    "angle" => (true, Num(instance?.NumOrNull("angle") ?? 0)),
                    "scale" => (true, Num(instance?.NumOrNull("scale") ?? 1)),
                    _ => (false, null),
                },
                "point" when at is { } p => key[6..] switch
                { "x" => (true, Num(p.X)), "y" => (true, Num(p.Y)), _ => (false, null) },
                "view" when view is not null => key[5..] switch
                {
                    "name" => (true, view.Name),
                    "scale" => (true, "1:" + (view.NumOrNull("scale") ?? 100).ToString("0")),
                    "scaleNumber" => (true, Num(view.NumOrNull("scale") ?? 100)),
                    "kind" => (true, view.Str("kind")),
                    var k => view.Attrs[k] is JsonValue jv ? (true, jv.ToString()) : (false, null),
                },
                "level" => LevelDatum.Of(m, view) is var lvl && key[6..] == "tie"
                    ? (true, lvl.Tie(DraftingResources.Book(m)))
                    : (view is not null ? m.Get(view.Str("storeyId") ?? "") : null) is not { Class: "IfcBuildingStorey" } s
                        ? (key[6..] is "name" or "elevation" or "z" or "altitude" or "relative" ? (true, "") : (false, null))
                        : key[6..] switch
                        {
                            "name" => (true, s.Name),
                            "elevation" => (true, lvl.Text(s.Num("elevation"), DraftingResources.Book(m))),
                            "altitude" => (true, lvl.AltitudeOf(s.Num("elevation"), DraftingResources.Book(m))),
                            "relative" => (true, lvl.LevelOf(s.Num("elevation"), DraftingResources.Book(m))),
                            "z" => (true, Num(s.Num("elevation"))),
                            _ => (false, null),
                        },
                "project" when key == "project.name" => (true, (Spatial.Project(m)?.Name) ?? ""),
                "project" when key == "project.altitude" =>
                    (true, LevelDatum.Of(m).AltitudeOf(LevelDatum.Of(m).Zero, DraftingResources.Book(m))),
                "project" when key == "project.levelTie" => (true, LevelDatum.Of(m).Tie(DraftingResources.Book(m))),
                "project" when ProjectInfo.Fields.Any(f => f.Item1 == key[8..]) =>
                    (true, ProjectInfo.Get(m, key[8..])),
                "project" when ProjectInfo.Customs(m).FirstOrDefault(c => c.Key.Equals(key[8..],
                        StringComparison.OrdinalIgnoreCase)) is { } custom
                    => (true, custom.Printed),
                "project" => (false, null),
                "system" => key[7..] switch
                {
                    "printDate" => (true, DrawingDates.Format(DraftingResources.Book(m), DateTime.Now)),
                    "app" => (true, "Zensaren"),
                    _ => (false, null),
                },
                _ => (false, null),
            };
    }

    /// <summary>
    /// Rounding to six places keeps float noise out of printed text. The invariant culture gives a
    /// dot separator: 0.1+0.2 prints "0.3", and 2.5 prints "2.5" rather than "2,5".
    /// </summary>
    private static string Num(double v) => Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);

    /// A level number as LevelDatum writes it.
    public static string Level(double z) => LevelDatum.Number(z, null);

    /// Where a placement stands: its point, its angle in degrees, its scale
    /// (1 unless a positive one is set) and its flips.
    public static (Vec2 At, double Angle, double Scale, bool FlipX, bool FlipY) Pose(Entity e)
    {
        // A scale of zero, a negative scale or an unset scale all count as 1, so a placement never
        // collapses or mirrors through its scale.
        var at = Args.PointOf(e.Attrs["at"]);
        var scale = e.NumOrNull("scale") is { } s && s > 0 ? s : 1;
        return (at, e.NumOrNull("angle") ?? 0, scale, e.Bool("flipX"), e.Bool("flipY"));
    }

    /// A placement drawn in a view, with the insertion point's height
    /// answering the point.z, point.elevation and point.altitude keys: the
    /// frame's on a section or elevation with a vertical up, the storey's on
    /// a plan. Null when the symbol is unknown.
    public static ViewMark? Mark(ViewContext c, Entity e, string layer, string layerColor,
        Func<string, (bool, string?)>? more = null)
    {
        // An unknown or deleted symbol id draws nothing, so it cannot fail the whole view.
        if (DefOf(c.Model, e.Str("symbolId")) is not { } def) return null;
        var (at, angle, scale, flipX, flipY) = Pose(e);
        var model = def.Scale == "model";
        // A model-scale symbol is drawn in model millimetres (0.001 m per unit), so it grows with
        // the building. A paper symbol uses c.Mm, so it keeps its printed size at any view scale.
        var size = (model ? 0.001 : c.Mm) * scale;
        // The last argument is the factor for paper-sized parts. For a model symbol it is
        // scale·0.001/c.Mm; when c.Mm is 0.1 and the scale is 1, that gives 0.01.
        var xf = new SymbolXf(at, angle * Math.PI / 180, size, model ? scale * 0.001 / c.Mm : scale, flipX, flipY);
        // A height is known only on a vertical section or elevation frame (|Up.Z| > 0.999), where
        // it is origin z plus y times Up.Z, or on a plan tied to a storey. Elsewhere the point
        // height keys stay unknown.
        double? z = c.Kind is "section" or "elevation" && Math.Abs(c.Frame.Up.Z) > 0.999
            ? c.Frame.Origin.Z + at.Y * c.Frame.Up.Z
            : c.Kind == "plan" && c.Model.Get(c.View.Str("storeyId") ?? "") is { Class: "IfcBuildingStorey" } storey
                ? storey.Num("elevation")
                : null;
        // The caller's `more` still wins. The point keys come next, and they answer only when a
        // height was found.
        Func<string, (bool, string?)> pointTokens = key => more?.Invoke(key) is ({ Item1: true } a) ? a : key switch
        {
            "point.z" when z is { } pz => (true, Num(pz)),
            "point.elevation" when z is { } pe => (true, LevelDatum.Text(c, pe, false, null)),
            "point.altitude" when z is { } pa => (true, LevelDatum.Of(c, null).AltitudeOf(pa, c.Book)),
            _ => (false, null),
        };
        // The resolver gets the view, so view and level keys answer here; on sheets they do not.
        var drawing = SymbolRender.Render(c.Model, def, Resolver(c.Model, def, e, c.View, at, pointTokens), size, null, null);
        var mark = new ViewMark(e.Id);
        SymbolRender.Into(mark, drawing, xf, layer, e.Str("color") ?? layerColor, c.Mm, DraftingResources.Patterns(c.Model));
        // Data carries the symbol id and the rounded insertion point, which are needed to pick the
        // mark out again.
        mark.Data = new JsonObject
        {
            ["symbol"] = e.Str("symbolId"),
            ["at"] = new JsonArray(Math.Round(at.X, 6), Math.Round(at.Y, 6)),
            ["angle"] = angle,
        };
        return mark;
    }

    /// The pens of every symbol placed on a sheet, with the title block's
    /// tokens answered first.
    public static List<Pen> SheetPens(IQueryContext q, Entity sheet, IReadOnlyList<Sheets.Placement>? placements = null)
    {
        var pens = new List<Pen>();
        // The title block tokens are built once per sheet and shared by every placement, so sheet
        // fields print the same on every symbol.
        var tokens = TitleBlocks.Resolver(q, sheet, placements);
        foreach (var e in Instances(q.Model).Where(i => i.Str("sheetId") == sheet.Id))
            pens.AddRange(SheetPensOf(q, e, tokens));
        return pens;
    }

    /// The pens of one symbol placed on a sheet, in paper metres. None when
    /// the symbol is unknown.
    public static List<Pen> SheetPensOf(IQueryContext q, Entity e, Func<string, (bool, string?)>? sheetTokens = null)
    {
        var m = q.Model;
        if (DefOf(m, e.Str("symbolId")) is not { } def) return [];
        var (at, angle, scale, flipX, flipY) = Pose(e);
        // On paper one unit is 1 mm (0.001 m) times the scale. No view is passed, so view and
        // level keys stay unknown. A placement with no colour draws in black.
        return SymbolRender.ToPens(SymbolRender.Render(m, def, Resolver(m, def, e, null, at, sheetTokens), 0.001 * scale, null, null),
            at, angle * Math.PI / 180, scale, flipX, flipY, e.Str("color") ?? "#000000", DraftingResources.Patterns(m), Predefined);
    }

    /// The pick marks of the symbols on a sheet: their strokes, a box around
    /// everything they draw and their insertion point as a snap.
    public static IEnumerable<ViewMark> PaperPickMarks(IQueryContext q, Entity sheet)
    {
        // Only the paper height is needed, because ToView flips y against it.
        var (_, h) = Sheets.PaperOf(sheet);
        foreach (var e in Instances(q.Model).Where(i => i.Str("sheetId") == sheet.Id))
        {
            var pens = SheetPensOf(q, e);
            var pts = pens.SelectMany(p => p.Segments.SelectMany(s => new[] { s.Item1, s.Item2 })
                .Concat(p.Loops.SelectMany(l => l))).ToList();
            foreach (var t in pens.SelectMany(p => p.Texts))
            {
                // The text extent is widened by its full width on both sides and by its full
                // height up and down. The anchor's alignment is unknown here, so the box covers
                // every case.
                var w = TextMeasure.Width(t.Text, t.Height, t.Font, t.Bold, t.Italic);
                pts.AddRange([t.At - new Vec2(w, t.Height), t.At + new Vec2(w, t.Height)]);
            }
            var at = Pose(e).At;
            // The insertion point is always inside the box, so pts is never empty and Min and Max
            // never throw, even when a symbol draws nothing.
            pts.Add(at);
            double x0 = pts.Min(p => p.X), y0 = pts.Min(p => p.Y), x1 = pts.Max(p => p.X), y1 = pts.Max(p => p.Y);
            var mark = new ViewMark(e.Id) { Pick = true };
            foreach (var segment in pens.SelectMany(p => p.Segments))
                mark.Lines.Add((PaperViews.ToView(segment.Item1, h), PaperViews.ToView(segment.Item2, h), "PICK", 0d, "none", (double[]?)null));
            IReadOnlyList<Vec2> box =
            [
                PaperViews.ToView(new Vec2(x0, y0), h), PaperViews.ToView(new Vec2(x1, y0), h),
                PaperViews.ToView(new Vec2(x1, y1), h), PaperViews.ToView(new Vec2(x0, y1), h),
            ];
            // The four box corners are closed into a loop; (i + 1) % 4 joins the last corner back
            // to the first.
            for (var i = 0; i < 4; i++)
                mark.Edges.Add((box[i], box[(i + 1) % 4]));
            mark.Hit = ([box], true);
            mark.Snaps.Add(PaperViews.ToView(at, h));
            yield return mark;
        }
    }
}
