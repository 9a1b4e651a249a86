using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
namespace Zensaren.Platform.Documents;
/// <summary>Draws a vector image from a saved view or a sheet, at the view's own scale or at one chosen so the
/// drawing fits the available width.</summary>
public static class DocumentImages
{
    private const double Margin = 1;

    /// <summary>The rendered view as an image, sized in drawn millimetres. A requested scale wins; without one, a
    /// requested width sets the scale; otherwise the view's own scale is stepped up along <see cref="Scales"/>
    /// while the drawing is wider than <paramref name="maxWidth"/>. A sheet is composed and shrunk to fit, and a
    /// boundary crops the view to it.</summary>
    public static DocImage Draw(IQueryContext q, string viewId, double? scale, double? width, double maxWidth, string key, string caption,
        string boundaryId = null)
    {
        var window = maxWidth;
        var m = q.Model;
        // The target width never exceeds the page width and never drops below 10; a zero, negative
        // or missing width falls back to the page width.
        double target = Math.Max(10, Math.Min(width is > 0 ? width.Value : window, window));
        var meta = m.Get(viewId);
        if (meta is not null && meta.Class == "ZensarenSheet")
        {
            var composed = Sheets.Compose(q, meta); // a sheet: the layout itself, frame and title block and all
            // The factor is capped at 1, so a sheet is shrunk to fit but never enlarged; a 420
            // wide sheet in a 180 target draws at 180/420.
            double width2 = Math.Min(1, target / composed.W);
            return new DocImage(key, composed.W * width2, composed.H * width2, Transform(composed.Pens, p => p * width2, width2), caption);
        }
        var view = Views.Find(m, viewId);
        if (view is null)
            return null;
        double own = view.NumOrNull("scale") ?? 0;
        // A missing, zero or negative scale attribute counts as 100.
        if (own is not > 0) own = 100;
        double sc = scale is > 0 ? scale.Value : own;
        if (!string.IsNullOrEmpty(boundaryId))
            return Cropped(q, view, Boundary(m, view.Id, boundaryId), scale, width, sc, own, target, maxWidth, key, caption);
        var turn = Views.Turn(m, view); // the angle the view is turned by
        (List<Pen>, (Vec2 min, Vec2 max)?) pens(Views.Rendered rr)
        {
            if (turn == 0)
                return (rr.Pens, rr.Bounds);
            // Turned pens need new bounds, so bounds come from the turned pens rather than from
            // the render.
            var ps = rr.Pens.Select(p => Turning.Turned(p, turn, rr.Scale / 1000)).ToList();
            return (ps, Turning.Bounds(ps));
        }
        var (pen, bounds) = pens(Render(q, view, sc, own));
        if (bounds is null)
            return null;
        // The floor keeps a zero-width drawing from dividing by zero below.
        double extent = Math.Max(bounds.Value.max.X - bounds.Value.min.X, 1e-6);
        // At scale 100 a 5000 wide extent takes 5000*1000/100 + 2 = 52 mm.
        double fits(double at) => extent * 1000 / at + 2 * Margin; // the width the at takes, the margins included
        double? chose = null;
        if (scale is not > 0 && width is > 0)
            chose = extent * 1000 / Math.Max(target - 2 * Margin, 1); // the scale that fits the drawing to the width
        else if (fits(sc) > window + 1e-6)
            chose = Scales.FirstOrDefault(x => x >= sc && fits(x) <= window + 1e-6, extent * 1000 / Math.Max(window - 2 * Margin, 1));
        // The view is rendered again only when the scale really changes, since text and dimensions
        // depend on it.
        if (chose is double at && Math.Abs(at - sc) > 1e-9)
        {
            sc = at;
            (pen, bounds) = pens(Render(q, view, sc, own));
            if (bounds is null)
                return null;
        }
        double k = 1000 / sc;
        double minX = bounds.Value.min.X, maxY = bounds.Value.max.Y;
        // Y is flipped so the image's top edge is the drawing's highest point, offset by the
        // margin on both axes.
        var placed = Transform(pen, p => new Vec2((p.X - minX) * k + Margin, (maxY - p.Y) * k + Margin), 1);
        return new DocImage(key, (bounds.Value.max.X - bounds.Value.min.X) * k + 2 * Margin, (bounds.Value.max.Y - bounds.Value.min.Y) * k + 2 * Margin, placed, caption);
    }
    /// <summary>Crops the rendered view to the box of its boundary. The scale is chosen as for a whole view, from
    /// the box's width; pens are clipped to the box.</summary>
    private static DocImage Cropped(IQueryContext q, Entity view, Entity boundary, double? scale, double? width, double sc, double own,
        double target, double maxWidth, string key, string caption)
    {
        var box = ViewBoundaries.Box(boundary);
        var (min, max) = box;
        double extent = max.X - min.X;
        // Unlike the whole view, the cropped box has no margins, so the width is divided directly.
        if (scale is not > 0 && width is > 0)
            sc = extent * 1000 / target;
        else if (extent * 1000 / sc > maxWidth + 1e-6)
            sc = Scales.FirstOrDefault(x => x >= sc && extent * 1000 / x <= maxWidth + 1e-6, extent * 1000 / maxWidth);
        var rendered = Render(q, view, sc, own);
        double km = 1000 / sc; // the model millimetres into drawing millimetres at this scale
        double pageW = extent * km, pageH = (max.Y - min.Y) * km; // the box, as the PDF will lay it out
        Vec2 map(Vec2 p) => new((p.X - min.X) * km, (max.Y - p.Y) * km);
        var pens = new List<Pen>();
        foreach (var pen in rendered.Pens)
        {
            // Pens on this layer are left out of every image.
            if (pen.Layer == "PICK")
                continue;
            // Pens wholly outside the box are dropped; the rest are cut to the page rectangle.
            var kept = Sheets.ClipToBox(pen, map, 0, 0, pageW, pageH);
            if (kept is not null)
                pens.Add(kept);
        }
        return new DocImage(key, pageW, pageH, pens, caption);
    }
    /// <summary>Renders the view at this scale; the view's scale attribute is replaced when another is asked for.</summary>
    static Views.Rendered Render(IQueryContext q, Entity view, double scale, double own)
    {
        // The entity is copied with the new scale rather than changed, so the model's view keeps
        // its own scale.
        if (Math.Abs(scale - own) > 1e-9)
        {
            var attrs = view.CloneAttrs();
            attrs["scale"] = scale;
            view = view.With(null, attrs, null);
        }
        return Views.Render(q, view, print: true, insets: true, withMarks: true);
    }
    /// <summary>Maps a rendering pen by pen through one coordinate map; widths, dashes and text heights are scaled
    /// by <paramref name="s"/>, and a pen's clip rectangle is mapped too.</summary>
    static List<Pen> Transform(IEnumerable<Pen> pens, Func<Vec2, Vec2> map, double s)
    {
        var result = new List<Pen>();
        foreach (var pen in pens)
        {
            if (pen.Layer == "PICK")
                continue;
            // Only sizes scale by s; positions go through the map, so a placing map passes 1.
            var p = new Pen(pen.Layer, pen.Stroke, pen.Width * s, pen.Fill, pen.Dash?.Select(d => d * s).ToArray());
            foreach (var (a, b) in pen.Segments)
                p.Segments.Add((map(a), map(b)));
            foreach (var loop in pen.Loops)
                p.Loops.Add(loop.Select(map).ToList());
            foreach (var t in pen.Texts)
                p.Texts.Add(t with { At = map(t.At), Height = t.Height * s });
            foreach (var im in pen.Images)
                p.Images.Add(im with { Corners = im.Corners.Select(map).ToArray() });
            if (pen.Clip is { } clip)
            {
                var (lo, hi) = (map(new Vec2(clip.Item1, clip.Item2)), map(new Vec2(clip.Item3, clip.Item4)));
                // the map may swap the corners, so the rectangle is ordered again
                p.Clip = (Math.Min(lo.X, hi.X), Math.Min(lo.Y, hi.Y), Math.Max(lo.X, hi.X), Math.Max(lo.Y, hi.Y));
            }
            // Pens left empty after mapping are dropped.
            if (p.Segments.Count + p.Loops.Count + p.Texts.Count + p.Images.Count > 0)
                result.Add(p);
        }
        return result;
    }
    /// <summary>The scales a view steps up through when its own scale makes it too wide.</summary>
    static readonly double[] Scales =
    [
        1, 2, 5, 10, 20, 25, 50, 75,
        100, 125, 150, 200, 250, 500,
        750, 1000, 1250, 2000, 2500, 5000,
        10000, 20000, 50000,
    ];

    /// <summary>The boundary a reference names, checked to be the view's own.</summary>
    public static Entity Boundary(IModelView m, string viewId, string boundaryId)
    {
        var b = m.Get(boundaryId);
        // A boundary of another view is rejected just as a missing one is, so a reference can't
        // crop an unrelated view.
        return b is null || b.Class != "ZensarenViewBoundary" || b.Str("viewId") != viewId ? throw new CommandException("The view has no such boundary.") : b;
    }
    /// <summary>Checks every <c>image</c> block that names a boundary against its view, nested blocks and
    /// <c>else</c> branches included. A view still holding a <c>{{</c> placeholder cannot be checked and is
    /// skipped.</summary>
    public static void CheckBoundaries(IModelView m, JsonArray blocks)
    {
        foreach (var block in blocks.OfType<JsonObject>())
        {
            if ((string)block["kind"] == "image")
            {
                var bid = (string)block["boundary"];
                if (!string.IsNullOrEmpty(bid))
                {
                    var view = (string)block["view"];
                    // Placeholder views are resolved only later, so their boundary is not checked
                    // here.
                    if (view is not null && !view.Contains("{{"))
                        Boundary(m, view, bid);
                }
            }
            // Nested blocks and else branches are checked recursively, so a bad reference anywhere
            // fails the whole check.
            foreach (var sub in new[] { block["blocks"], block["else"] }.OfType<JsonArray>())
                CheckBoundaries(m, sub);
        }
    }
}
