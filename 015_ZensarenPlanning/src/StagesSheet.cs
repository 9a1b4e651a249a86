using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Views;

namespace Zensaren.Planning;

/// <summary>"Etapy" — a grid of frames, one per state date. Each frame shows a snapshot and a
/// roll-call of the tasks that run that day.</summary>
public sealed class StagesSheet : ISheetContent
{
    public const string Class = "ZensarenStages";

    public sealed record Frame(DateOnly Date, string? Image);

    public bool Handles(Entity e) => e.Class == Class;

    /// <summary>Frames from the entity's "frames" attribute; rows without a date are skipped.</summary>
    public static List<Frame> Frames(Entity e)
    {
        if (e.Attrs["frames"] is not JsonArray a) return [];
        return a.OfType<JsonObject>()
            .Select(o => { var d = WorkCalendar.ParseDate((string?)o["date"]); return d is { } dd ? new Frame(dd, (string?)o["image"]) : null; })
            .OfType<Frame>().ToList();
    }

    /// <summary>Grid columns for `n` frames. An explicit positive request is capped at the frame
    /// count (at least 1); otherwise it is automatic (1/2/3/4 as the count passes 1/4/9).</summary>
    public static int Columns(int n, int? asked = null) =>
        asked is > 0 ? Math.Min(asked.Value, Math.Max(1, n))
        : n <= 1 ? 1 : n <= 4 ? 2 : n <= 9 ? 3 : 4;

    const double LabelH = 13, Gap = 6;

    public IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Pages(IQueryContext q, Entity e, double maxWidth, double? maxHeight)
    {
        var frames = Frames(e);
        var timeline = Timeline.Of(q);
        // Cell sizes are content-dependent, so two passes: render each frame's view first,
        // size the cells to the largest, then lay out and place (every cell is the same size,
        // so the grid is regular).
        var viewId = e.Str("viewId");
        var view = viewId is not null ? Views.Find(q.Model, viewId) : null;
        var renders = frames.Select(f =>
        {
            if (f.Image is { } id && q.Model.Get(id) is { } img && img.Class == "ZensarenImage")
            {
                var sz = PictureSize(Images.Bytes(img));
                // An unreadable image falls back to a 4:3 box.
                return (W: sz?.W ?? 4d, H: sz?.H ?? 3d, Picture: (string?)id, Rendered: (Rendered?)null);
            }
            if (view is null) return (W: 4d, H: 3d, Picture: null, Rendered: null);
            var patch = view.CloneAttrs();
            // Each frame renders the same view with its own state date, so the snapshot shows the
            // model as of that day.
            patch["stateDate"] = WorkCalendar.Date(f.Date);
            var r = Views.Render(q, view.With(attrs: patch), print: true, insets: false, withMarks: false);
            // The 1e-6 floor keeps the scale k finite when a render has zero width or height.
            return r.Bounds is var (n, x) ? (W: Math.Max(1e-6, x.X - n.X), H: Math.Max(1e-6, x.Y - n.Y), Picture: null, Rendered: r)
                                          : (W: 4d, H: 3d, Picture: null, Rendered: null);
        }).ToList();
        var n = frames.Count;
        var columns = Columns(n, e.NumOrNull("columns") is { } sc ? (int)sc : null);
        // Ceiling division, with at least one row: 7 frames in 3 columns give 3 rows.
        var rows = Math.Max(1, (n + columns - 1) / columns);
        var cell = maxWidth / columns;
        // Width of the views normalises to the cell width; rows are sized to fit as well as the extents allow.
        var maxK = renders.Count > 0 ? renders.Max(c => c.H / c.W) : 3d / 4;
        // For example, a cell of 60 and maxK of 0.75 give (60 - 6) * 0.75 + 13 + 6 = 59.5.
        var rowH = (cell - Gap) * maxK + LabelH + Gap;
        // When the grid would overrun maxHeight, rows are squeezed and the views shrink to fit
        // through k.
        if (maxHeight is { } maxH && rowH * rows > maxH) rowH = maxH / rows;
        var pens = new List<Pen>();
        var roll = new Pen("TEXT", "#000000", 0);
        var rule = new Pen("STAGES", "#000000", 0.25);

        for (int i = 0; i < frames.Count; i++)
        {
            var f = frames[i];
            var (rW, rH, picture, rendered) = renders[i];
            // fit the render into the cell below the label: whichever axis binds sets the scale
            var x = i % columns * cell; var y = i / columns * rowH;
            var inner = (L: x + 3, T: y + 3, R: x + cell - 3, B: y + rowH - LabelH - 3);
            // Whichever axis binds sets the scale, so the aspect ratio is kept.
            var k = Math.Min((inner.R - inner.L) / rW, (inner.B - inner.T) / rH);
            var mid = (inner.L + inner.R) / 2;
            var cy = inner.T + rH * k / 2;                  // picture's vertical centre

            if (picture is not null) // stored PNG/JPEG: scale it into the same box
            {
                var hw = rW * k / 2; var hh = rH * k / 2;
                pens.Add(new Pen("STAGES-IMAGE", null, 0) { Images = { new PenImage(picture,
                    new[] { new Vec2(mid - hw, cy - hh), new Vec2(mid + hw, cy - hh), new Vec2(mid + hw, cy + hh), new Vec2(mid - hw, cy + hh) }) } });
            }
            else if (rendered is not null)
                pens.AddRange(Fitted(rendered, k, mid, cy));

            var tasks = timeline.TasksOn(f.Date).Select(t => t.Name).ToList();
            var ruleY = inner.T + rH * k + 1;               // hairline between picture and label
            rule.Segments.Add((new(x + 3, ruleY + 1), new(x + cell - 3, ruleY + 1)));
            roll.Texts.Add(new PenText(new(x + 3, ruleY + 5.5), $"{i + 1}. {f.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}", 3.5, 0, "start", "bottom", true));
            var line = tasks.Count == 0 ? "—" : string.Join(", ", tasks);
            // With a cell of 60 this allows (60 - 6) / 1.3 = 41 characters, and longer lines are
            // cut with an ellipsis.
            var fit = (int)((cell - 6) / 1.3);              // crude fit at 2.5 mm height
            roll.Texts.Add(new PenText(new(x + 3, ruleY + 10.5), line.Length <= fit ? line : line[..Math.Max(1, fit - 1)] + "…", 2.5));
        }
        pens.Add(rule); pens.Add(roll);
        // Everything goes on one page.
        return [(columns * cell, rows * rowH, pens)];
    }

    /// <summary>PNG/JPEG intrinsic size in pixels, or null for any other format.</summary>
    public static (double W, double H)? PictureSize(byte[] b)
    {
        // A PNG stores width and height as big-endian 32-bit values at bytes 16 to 23, inside the
        // IHDR chunk, so 24 bytes is the least needed.
        if (Images.Sniff(b) == "image/png" && b.Length >= 24)
            return ((b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]));
        if (Images.Sniff(b) != "image/jpeg") return null;
        for (int i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xff) { i++; continue; }
            var marker = b[i + 1]; int len = b[i + 2] << 8 | b[i + 3];
            // SOF markers C0 to CF carry the frame size, except C4, C8 and CC, which are not
            // frames. After the length come precision, then height, then width, so width is read
            // from i+7.
            if (marker is >= 0xc0 and <= 0xcf and not 0xc4 and not 0xc8 and not 0xcc)
                return ((b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]));
            // Other segments are skipped by their big-endian length, which counts its own two
            // bytes but not the marker.
            i += 2 + len;
        }
        return null;
    }

    /// <summary>A rendered layout re-emitted centred on (cx, cy), scaled by k.</summary>
    static IEnumerable<Pen> Fitted(Rendered r, double k, double cx, double cy)
    {
        var (mn, mx) = r.Bounds.Value;
        var mid = (mn + mx) * 0.5;
        // Text scales with the plot, but it never grows beyond its rendered height.
        var t = Math.Min(1, k / (1000 / r.Scale));          // text scales with the plot, capped at 1
        // The Y axis is negated around the centre, so the model's Y is flipped on the sheet.
        Vec2 P(Vec2 v) => new(cx + (v.X - mid.X) * k, cy - (v.Y - mid.Y) * k);
        foreach (var e in r.Pens)                            // fresh pens: the rendered ones
        {                                                    // stay in model space
            var w = new Pen(e.Layer, e.Stroke, e.Width, e.Fill, e.Dash);
            w.Segments.AddRange(e.Segments.Select(s => (P(s.A), P(s.B))));
            w.Loops.AddRange(e.Loops.Select(l => l.Select(P).ToList()));
            w.Texts.AddRange(e.Texts.Select(x => x with { At = P(x.At), Height = x.Height * t }));
            w.Images.AddRange(e.Images.Select(img => img with { Corners = img.Corners.Select(P).ToArray() }));
            // Pens left empty after copying are dropped.
            if (w.Segments.Count + w.Loops.Count + w.Texts.Count + w.Images.Count > 0) yield return w;
        }
    }
}
