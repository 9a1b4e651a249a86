using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The sheet as a view. A view whose kind is `paper` lays out the paper itself: the paper's
/// millimetres are the view's metres. A paper view with a sheet behind it shows that sheet's
/// pictures and marks, with a frame around each picture on VIEWPORT and the paper's edge on
/// PAPER. Without a sheet it is a board drawn from its stored guide lines.
/// </summary>
public static class PaperViews
{
    public const string Kind = "paper", Prefix = "paper:", ViewportLayer = "VIEWPORT",
        PaperLayer = "PAPER", UnderlayKey = "boardUnderlay", ViewImageClass = "ZensarenViewImage";

    public static string IdOf(string sheetId) => Prefix + sheetId;
    public static string? SheetIdOf(string? viewId) =>
        viewId is not null && viewId.StartsWith(Prefix, System.StringComparison.Ordinal) ? viewId[Prefix.Length..] : null;
    public static bool Is(Entity? view) => view?.Str("kind") == Kind;

    /// <summary>The sheet behind a paper view. Null when the sheet has been deleted.</summary>
    public static Entity? Find(IModelView m, string id)
    {
        // A view id that lacks the prefix gives no sheet id, and then there is no lookup at all.
        // An id that resolves to anything but a ZensarenSheet also gives null.
        var sheet = SheetIdOf(id) is { } sid ? m.Get(sid) : null;
        return sheet?.Class == "ZensarenSheet"
            ? new Entity(id, "ZensarenView", sheet.Name,
                new JsonObject { ["kind"] = Kind, ["sheetId"] = sheet.Id, ["scale"] = 1 })
            : null;
    }

    /// <summary>
    /// The stored sheetId wins over the one parsed from the view id. The empty string is only a
    /// fallback for Get when neither is present.
    /// </summary>
    public static Entity? SheetOf(IModelView m, Entity view) =>
        m.Get(view.Str("sheetId") ?? SheetIdOf(view.Id) ?? "") is { Class: "ZensarenSheet" } s ? s : null;

    // View metres to paper millimetres, with y flipped against the paper's height.
    // Applied exactly once, which is what keeps a dimension, a tag
    // or an image where the model put it relative to the geometry around it.
    public static Vec2 ToPaper(Vec2 p, double paperHeight) =>
        new(p.X * 1000, paperHeight - p.Y * 1000);

    // Paper millimetres back to view metres, the inverse of ToPaper.
    public static Vec2 ToView(Vec2 p, double paperHeight) =>
        new(p.X / 1000, (paperHeight - p.Y) / 1000);

    // Measurements are carried as they sit. A tag, an image and the geometry
    // under them are one composition.
    public static Pen Map(Pen pen, Func<Vec2, Vec2> f, (double X0, double Y0, double X1, double Y1)? clip = null)
    {
        // Only geometry is mapped. Layer, stroke, width, fill and dash are copied as they are, so
        // line weights stay in their own units and are not scaled by 1000.
        var r = new Pen(pen.Layer, pen.Stroke, pen.Width, pen.Fill, pen.Dash)
            { Viewport = pen.Viewport, Block = pen.Block, Clip = clip };
        r.Segments.AddRange(pen.Segments.Select(s => (f(s.A), f(s.B))));
        r.Curves.AddRange(pen.Curves.Select(c => c.Map(f)));
        r.Loops.AddRange(pen.Loops.Select(l => (IReadOnlyList<Vec2>)l.Select(f).ToList()));
        r.Texts.AddRange(pen.Texts.Select(t => t with { At = f(t.At) }));
        r.Images.AddRange(pen.Images.Select(i => i with { Corners = i.Corners.Select(f).ToArray() }));
        return r;
    }

    private static (double X0, double Y0, double X1, double Y1)? MapClip(
        (double X0, double Y0, double X1, double Y1)? c, Func<Vec2, Vec2> f)
    {
        // A missing clip stays missing. Map then gets a null Clip and the pen is not clipped.
        if (c is not (var x0, var y0, var x1, var y1)) return null;
        var (ax, ay) = f(new Vec2(x0, y0));
        var (bx, by) = f(new Vec2(x1, y1));
        // The y flip of ToPaper and ToView swaps which corner is lower. Taking min and max of both
        // mapped corners keeps X0,Y0 the lower-left. With a paper height of 297, a clip from y 10
        // to 50 maps to view metres 0.287 and 0.247, which come back as 0.247 to 0.287.
        return (System.Math.Min(ax, bx), System.Math.Min(ay, by),
                System.Math.Max(ax, bx), System.Math.Max(ay, by));
    }

    /// <summary>True when the sheet has anything on it besides its model views.</summary>
    public static bool Any(IModelView m, string sheetId)
    {
        var id = IdOf(sheetId);
        return m.OfClass("IfcAnnotation").Any(e => e.Str("viewId") == id)
            || m.OfClass(ViewImageClass).Any(e => e.Str("viewId") == id);
    }

    /// <summary>
    /// Everything the sheet owns: the annotations and pictures on its paper view, and the
    /// symbols that name it as their sheet.
    /// </summary>
    public static IEnumerable<Entity> Owned(IModelView m, string sheetId)
    {
        var id = IdOf(sheetId);
        return m.OfClass("IfcAnnotation").Where(e => e.Str("viewId") == id
            || (e.PredefinedType == "SYMBOL" && e.Str("sheetId") == sheetId))
            .Concat(m.OfClass(ViewImageClass).Where(e => e.Str("viewId") == id));
    }

    /// <summary>
    /// Where a sheet puts its pictures. Inside a placement pass for this sheet the ones
    /// being laid out are the answer; everywhere else they are computed for the sheet.
    /// </summary>
    public static IReadOnlyList<Sheets.Placement> Placements(IQueryContext q, Entity sheet) =>
        Current.Value is { } c && c.Id == sheet.Id ? c.Placements : Sheets.Place(q, sheet);

    /// <summary>The placements of a sheet that is in progress, or nothing.</summary>
    private static IReadOnlyList<Sheets.Placement>? Known(Entity sheet) =>
        Current.Value is { } c && c.Id == sheet.Id ? c.Placements : null;

    /// <summary>True while a pass that has computed the placements of this sheet is running.</summary>
    internal static bool Placing(Entity sheet) => Known(sheet) is not null;

    /// <summary>
    /// Runs with the given placements current for this sheet, so that whatever asks where the
    /// pictures are inside the pass is told rather than solving the same layout again. The
    /// previous value is restored afterwards.
    /// </summary>
    internal static T With<T>(Entity sheet, IReadOnlyList<Sheets.Placement> placements, Func<T> f)
    {
        // The previous value is kept and put back in finally, so a nested pass for another sheet
        // restores the outer sheet's placements even when f throws.
        var chain = Current.Value;
        Current.Value = (sheet.Id, placements);
        try { return f(); }
        finally { Current.Value = chain; }
    }

    /// <summary>
    /// AsyncLocal keeps the placements in progress with the current logical flow, so a pass running
    /// elsewhere for another sheet never sees them.
    /// </summary>
    private static readonly AsyncLocal<(string Id, IReadOnlyList<Sheets.Placement> Placements)?> Current = new();

    internal sealed class Deletion : IDeletion
    {
        public bool Delete(ICommandContext ctx, string id)
        {
            if (ctx.Model.Get(id)?.Class != "ZensarenSheet") return false;
            // The ids are taken into a list before anything is removed, so removal never edits the
            // sequence being walked. The Get check skips an entity that an earlier removal in the
            // same pass already took out.
            foreach (var oid in Owned(ctx.Model, id).Select(e => e.Id).ToList())
                if (ctx.Model.Get(oid) is not null) ctx.Remove(oid);
            // Returns false after clearing what the sheet owns, so removing the sheet entity
            // itself is left to whatever else handles the delete.
            return false;
        }
    }

    /// <summary>
    /// The paper's title block resolved for the token field: {date}, {sheet.number} and the rest,
    /// from the sheet's own attributes. Null when the view is not a sheet's.
    /// </summary>
    public static Func<string, (bool Found, string Text)>? Tokens(IQueryContext q, Entity view)
    {
        if (SheetOf(q.Model, view) is not { } sheet) return null;
        return TitleBlocks.Resolver(q, sheet, Known(sheet));
    }

    /// <summary>Fills a label's {tokens}. Identity everywhere else, so no other query changes.</summary>
    public static string Fill(ViewContext c, string text) =>
        Is(c.View) && c.Query is not null && text.Contains('{') && Tokens(c.Query, c.View) is { } tok
            ? TitleBlocks.Fill(text, tok)
            : text;

    // The one place that decides what a viewport is allowed to show. Annotations belong
    // only to the sheet they were placed on. Without this a label or a section tag would
    // follow onto every sheet, which is never the intent.
    internal static List<ViewMark> Marks(IQueryContext q, ViewContext c)
    {
        var all = new List<ViewMark>();
        foreach (var a in q.Services.All<IViewAnnotations>())
        {
            // One service that cannot draw on a sheet does not take the others with it.
            // On paper there is no spare pane to redraw from, so a half picture that says
            // what is missing beats falling back to the whole unclipped overlay.
            try { all.AddRange(a.Marks(c).Where(mk => mk.Owner is { } o && q.Model.Get(o)?.Str("viewId") == c.View.Id)); }
            catch (Exception e) when (e is not System.OutOfMemoryException and not OperationCanceledException)
            {
                System.Console.Error.WriteLine($"[engine] {a.GetType().Name} could not draw on the sheet: {e}");
                q.Warn($"Part of what is drawn on the sheet is missing: {a.GetType().Name} failed ({e.Message}).");
            }
        }
        // Drawing keys are added without the owner filter and outside the try, so a failure there
        // still fails the whole call.
        all.AddRange(DrawingKeys.Marks(c));
        // Symbol insts are not IfcAnnotations, so the sheet needs its own ask. Left out, a
        // symbol is still a viewport itself, so you could pick it off a model view but not
        // off the sheet that has it, and the pick falls through to the sheet and closes
        // the very pane that would have edited it.
        if (SheetOf(q.Model, c.View) is { } sheet) all.AddRange(Symbols.PaperPickMarks(q, sheet));
        return all;
    }

    internal static List<Pen> Underlay(IQueryContext q, Entity view)
    {
        // With no sheet behind it, the view is a board and shows only its stored guide lines,
        // without a cage or a paper frame.
        if (SheetOf(q.Model, view) is not { } sheet) return Guides(view);
        var (w, h) = Sheets.PaperOf(sheet);
        // The composition comes back in paper millimetres; it is mapped into the view's
        // metres, and each picture gets a frame that says where it is on the sheet.
        var placements = Placements(q, sheet).ToList();
        var pens = Sheets.Compose(q, sheet, placements).Pens
            .Select(p => Map(p, v => ToView(v, h), MapClip(p.Clip, v => ToView(v, h)))).ToList();
        // One blue rectangle per picture plus a frame that says where the paper ends.
        var cage = new Pen(ViewportLayer, "#6b9bd1", 0.13, null, [2, 1.5]);
        foreach (var item in placements)
        {
            // The four corners go through ToView one by one, so the flipped y still closes the
            // rectangle in order a-b-c-d.
            var a = ToView(new Vec2(item.X0, item.Y0), h);
            var b = ToView(new Vec2(item.X1, item.Y0), h);
            var c = ToView(new Vec2(item.X1, item.Y1), h);
            var d = ToView(new Vec2(item.X0, item.Y1), h);
            cage.Segments.AddRange([(a, b), (b, c), (c, d), (d, a)]);
        }
        var frame = new Pen(PaperLayer, "#9aa3ad", 0.10, null);
        // The paper size is in millimetres. Dividing by 1000 gives view metres, so an A4 width of
        // 210 becomes 0.21 and its height of 297 becomes 0.297.
        var p0 = new Vec2(0, 0); var p1 = new Vec2(w / 1000, 0);
        var p2 = new Vec2(w / 1000, h / 1000); var p3 = new Vec2(0, h / 1000);
        frame.Segments.AddRange([(p0, p1), (p1, p2), (p2, p3), (p3, p0)]);
        // A sheet with no placements gets no empty cage pen. The paper frame is always added and
        // is drawn last.
        if (cage.Segments.Count > 0) pens.Add(cage);
        pens.Add(frame);
        return pens;
    }

    /// <summary>
    /// The drawable extent of a view in its own units. Printing frames exactly this, so it has
    /// to be deterministic and has to say "nothing" honestly: a paper view without its sheet,
    /// and a board whose guides have no points, are not boards with zero area, they are views
    /// with nothing to frame.
    /// </summary>
    internal static (Vec2 Min, Vec2 Max)? Bounds(IModelView m, Entity view)
    {
        if (SheetOf(m, view) is { } sheet)
        {
            var (w, h) = Sheets.PaperOf(sheet);
            // Printing frames exactly this range, the full paper in view metres. What is drawn on
            // it does not change the result.
            return (new Vec2(0, 0), new Vec2(w / 1000, h / 1000));
        }
        var pts = GuideRuns(view).SelectMany(r => r.Pts).ToList();
        // With no guide points at all, there is no bounds. A zero-area box is never returned for
        // an empty board.
        return pts.Count == 0 ? null : (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)),
                                        new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }

    /// <summary>A paper view with no sheet behind it: the board, in the form the engine knows.</summary>
    public static bool IsBoard(IModelView m, Entity view) => Is(view) && SheetOf(m, view) is null;

    private static IEnumerable<(List<Vec2> Pts, bool Closed, string Color, double[]? Dash)> GuideRuns(Entity view)
    {
        var stored = view.Attrs[UnderlayKey] as JsonArray ?? [];
        foreach (var o in stored.OfType<JsonObject>())
        {
            var pts = (Args.StoredPoints(o["pts"] as JsonArray ?? []) as IEnumerable<Vec2>)!.ToList();
            // A run needs at least two points to make one segment. Shorter runs are skipped and do
            // not count toward Bounds.
            if (pts.Count < 2) continue;
            // A dash entry that is not a number becomes 1.0, so one bad value keeps the pattern
            // length instead of dropping the dash.
            var dash = (o["dash"] as JsonArray)?.Select(x => Zensaren.Model.Json.Number(x) ?? 1.0).ToArray();
            // Closed is true only for a stored JSON boolean true. A missing value or any other
            // type counts as open.
            yield return (pts, (o["closed"] as System.Text.Json.Nodes.JsonValue) is { } cv
                          && cv.TryGetValue<bool>(out var c) && c,
                          o["color"]?.GetValue<string>() ?? "#9aa3ad", dash);
        }
    }

    private static List<Pen> Guides(Entity view)
    {
        var runs = new List<Pen>();
        foreach (var (pts, closed, color, dash) in GuideRuns(view))
        {
            var p = new Pen(PaperLayer, color, 0.13, null, dash);
            for (var i = 0; i + 1 < pts.Count; i++) p.Segments.Add((pts[i], pts[i + 1]));
            // Two points already make a single segment back and forth. Closing them would only
            // draw that segment twice.
            if (closed && pts.Count > 2) p.Segments.Add((pts[^1], pts[0]));
            runs.Add(p);
        }
        return runs;
    }

    /// <summary>
    /// The pens that go ON the printed sheet, in paper millimetres: the sheet's paper view
    /// rendered with the given placements, then mapped onto the paper exactly once, so a
    /// dimension or a tag lands relative to the geometry around it the way it does on screen.
    /// Empty when the sheet has nothing of its own on it.
    /// </summary>
    // The picked placements are a parameter on purpose: the render, the title block included,
    // runs inside With and uses them instead of laying the sheet out again.
    public static List<Pen> PrintPens(IQueryContext q, Entity sheet, IReadOnlyList<Sheets.Placement> placements)
    {
        // The check is only Any, so a sheet that holds nothing but model views prints no overlay
        // pens.
        if (Any(q.Model, sheet.Id) is not true || Find(q.Model, IdOf(sheet.Id)) is not { } view)
            return new List<Pen>();
        var (_, h) = Sheets.PaperOf(sheet);
        // The render runs inside With, so the title block and the marks use the placements passed
        // in and the layout is not solved a second time.
        return With(sheet, placements, () => Views.Render(q, view, true, true, true).Pens)
            .Select(p => Map(p, v => ToPaper(v, h), MapClip(p.Clip, v => ToPaper(v, h)))).ToList();
    }

    /// <summary>Copies a sheet's pictures and marks to another sheet, the title block included.</summary>
    public static int Copy(ICommandContext ctx, string fromSheet, string toSheet)
    {
        var n = 0;
        foreach (var src in Owned(ctx.Model, fromSheet).ToList())
        {
            var attrs = src.CloneAttrs();
            // Only the keys the source actually has are redirected. An owned symbol keeps its
            // sheet link without gaining a viewId.
            if (attrs["viewId"] is not null) attrs["viewId"] = IdOf(toSheet);
            if (attrs["sheetId"] is not null) attrs["sheetId"] = toSheet;
            // Pinned is not carried over, so every copy starts unpinned on the target sheet.
            attrs.Remove("pinned");
            // Each copy gets a new id. Copying twice therefore duplicates everything rather than
            // merging.
            ctx.Add(new Entity(ctx.NewId(), src.Class, src.Name, attrs, src.PredefinedType));
            n++;
        }
        return n;
    }
    public static void Register(IModuleRegistry r) => r.Service<IDeletion>(new Deletion());
}
