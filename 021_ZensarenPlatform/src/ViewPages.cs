using Zensaren.Drawing;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A view as one PDF sheet — the render's pens at the view's scale in paper millimetres,
/// inside a 10 mm margin, with the view's name and scale in a title band under it.
/// </summary>
public static class ViewPages
{
    public const double Margin = 10;
    public const double TitleBand = 8;
    private const double TitleHeight = 3.5;

    public static PaperPage Page(IQueryContext q, Entity view)
    {
        var rendered = Views.Render(q, view);
        // k is paper millimetres per model unit: at 1:50, k = 20.
        var k = 1000.0 / rendered.Scale;
        var turn = Views.Turn(q.Model, view);          // PlanRotation: print what is drawn
        (Vec2 min, Vec2 max)? bounds = turn == 0 ? rendered.Bounds
            : Turning.Bounds(rendered.Pens, turn);
        // The active crop region bounds the sheet and clips the lines; without
        // an annotation crop the drawn extent widens it.
        if (ViewCrops.ActiveOf(q.Model, view, rendered.Scale) is { } crop)
        {
            // An annotation crop wins over the model crop.
            var (low, high) = crop.Annotations ?? crop.Model;
            // The drawn extent widens the crop only when no annotation crop exists, so the
            // annotation crop alone bounds the sheet.
            if (crop.Annotations is null && Turning.Bounds(rendered.Pens, turn) is var (lo, hi))
            {
                (low, high) = (new Vec2(Math.Min(low.X, lo.X), Math.Min(low.Y, lo.Y)),
                               new Vec2(Math.Max(high.X, hi.X), Math.Max(high.Y, hi.Y)));
            }
            bounds = (low, high);
        }
        // A view with no extent or no pens cannot make a page and fails with a user-facing error.
        if (bounds is not ({ } min, { } max) || rendered.Pens.Count == 0)
            throw new CommandException($"“{view.Name}” draws nothing to print.");
        Vec2 Turned(Vec2 p) => turn == 0 ? p : Turning.Turn(p, turn);
        Vec2 At(Vec2 p)
        {
            var t = Turned(p);
            // Paper Y runs downward, so model Y is measured from the top edge (max.Y).
            return new Vec2(Margin + (t.X - min.X) * k, Margin + (max.Y - t.Y) * k);
        };
        // Each side is at least 1 mm, so a drawing with no width or height still gives a printable
        // page.
        var (w, h) = (Math.Max((max.X - min.X) * k, 1), Math.Max((max.Y - min.Y) * k, 1));
        // The clip box grows by a hair on each side, so lines lying exactly on the crop edge
        // survive the clip.
        var pens = rendered.Pens.Select(p => Sheets.ClipToBox(p, At, Margin - 1e-6, Margin - 1e-6,
            Margin + w + 1e-6, Margin + h + 1e-6, null,
            turn * 180 / Math.PI, rendered.Scale / 1000.0)).OfType<Pen>().ToList();
        pens.Add(new Pen("TITLE", "#000000", 0)
        {
            Texts =
            {
                // the title sits in the band under the drawing, its baseline 1 mm above the band's foot
                new PenText(new(Margin, Margin + h + TitleBand - 1), $"{view.Name}  1:{rendered.Scale:0}", TitleHeight, 0, "start", "bottom", true)
            }
        });
        // 20 is the 10 mm margin on both sides, and the title band adds to the height only.
        return new PaperPage(w + 20, h + 20 + TitleBand, pens, view.Name);
    }

    /// <summary>
    /// The drawings as one PDF — one sheet per view, each at its own scale with its
    /// own name on it.
    /// </summary>
    public static byte[] Pdf(IQueryContext q, IEnumerable<Entity> views)
        => PdfWriter.Write(views.Select(v => Page(q, v)).ToList(), Sheets.ImageOf(q));
}
