using System.Globalization;
using System.Linq;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Schedules;

/// <summary>
/// A plottable straight segment with its pen weight, optionally dashed.
/// </summary>
public readonly record struct Stroke(Vec2 A, Vec2 B, string Weight, bool Dashed = false);

/// <summary>
/// Proposed type build-up cross-sections.
///
/// A pure projection of the type bank, like <see cref="TypeExchange"/>:
/// the section is read straight through <see cref="LayerSets.LayersOf"/>
/// and re-drawn on every call from <see cref="DraftingResources.Patterns"/>
/// and the active <see cref="MaterialStandard"/>. No property is denormalised.
///
/// <see cref="Bands"/> is a board of cross-section cards laid out as rows.
///
/// Cross-section convention: each layer is drawn at its true thickness at the
/// given scale (1:50 by default); the card's top and bottom edges and the
/// section's two ends carry the cut weight (0.35), as does every change between
/// core and non-core layers; other boundaries carry the layer weight (0.18);
/// each material's hatch comes from the material standard against the active
/// hatch catalogue; dimension and leader ink rides the hatch weight (0.13).
/// </summary>
public static class TypeBuildUps
{
    /// <summary>The drawing-queue kind armed by "Proposed type build-ups".</summary>
    public const string Drawing = "buildup";

    const double StripW = 40, Head = 9, DimLeft = 7, LabelGap = 6;
    const double LabelRow = 3.4, LabelText = 2.2, Pad = 3, MinW = 70;
    const double CutPen = 0.35, LayerPen = 0.18, ThinPen = 0.13;

    /// <summary>
    /// Millimetres, one decimal, integer values without a decimal.
    /// </summary>
    static string Mm(double m) => (Math.Round(m * 1000, 1)).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// One card per element type that has layers of some thickness.
    /// </summary>
    public static List<Card> Cards(IModelView m)
        => [.. TypeExchange.Types(m).Select(x =>
        {
            var layers = LayerSets.LayersOf(m, x.Type.Id);
            return new Card(x.Kind, x.Type.Name, x.Type.Str("mark") ?? "",
                [.. layers.Select((l, i) =>
                {
                    var mt = m.Get(l.Material);
                    var nm = l.Name;
                    // Unnamed layers are labelled by their one-based position, so the first
                    // unnamed layer reads "1".
                    return (nm is { Length: > 0 } ? nm : (i + 1).ToString(CultureInfo.InvariantCulture),
                        mt?.Name ?? "", l.Thickness, l.Core, mt);
                })]);
        }).Where(c => c.Layers.Count > 0 && c.Layers.Sum(l => l.thk) > 0)];

    /// <summary>
    /// The cards laid out into bands no wider than <paramref name="maxWidth"/>,
    /// each card a cross-section at <paramref name="scale"/> with an overall
    /// thickness dimension and a layer legend.
    /// </summary>
    public static List<ScheduleBand> Bands(IModelView m, double scale = 50, double maxWidth = 380)
    {
        var cards = Cards(m);
        if (cards.Count == 0) return [];
        // Scale is a drawing ratio, so at the default 1:50 one model metre becomes 20 mm on the
        // card; a 0.3 m wall draws 6 mm deep.
        var k = 1000.0 / scale;                   // model metres → card mm
        var patterns = DraftingResources.Patterns(m);
        var standard = MaterialStandards.Of(m);
        // Cards fill a band left to right until the next one would pass maxWidth.
        var rows = new List<List<Card>> { new() };
        var width = 0.0;
        foreach (var c in cards)
        {
            // The first card of a row is always placed even if wider than maxWidth, so an
            // oversized card gets a band of its own instead of looping on empty rows.
            if (rows[^1].Count > 0 && width + Width(c) > maxWidth) { rows.Add([]); width = 0; }
            rows[^1].Add(c);
            width += Width(c);
        }
        var bands = new List<ScheduleBand>();
        foreach (var row in rows)
        {
            var sink = new Sink();
            // Every card in a band shares its depth, sized for the deepest
            // section or the tallest legend.
            var depth = Head + row.Max(c => Math.Max(
                (c.Layers.Count * LabelRow), c.Layers.Sum(l => l.thk) * k))
                + LabelGap + 4;
            double x0 = 0;
            foreach (var c in row)
            {
                var w = Width(c);
                var r = new[]
                {
                    new Vec2(x0, 0), new Vec2(x0 + w, 0), new Vec2(x0 + w, depth), new Vec2(x0, depth)
                };
                for (var i = 0; i < 4; i++)
                    sink.Line(r[i], r[(i + 1) % 4], (i is 0 or 2) ? CutPen : LayerPen, "SCHEDULE");
                var title = string.Join(" · ", new[]
                {
                    c.Kind == "floor" ? "Floor" : "Wall", c.Mark, c.Name
                }.Where(t => t.Length > 0));
                sink.Text(new Vec2(x0 + Pad, Head - Pad), title, 2.8, true);
                sink.Line(new Vec2(x0, Head), new Vec2(x0 + w, Head), LayerPen, "SCHEDULE");
                var total = c.Layers.Sum(l => l.thk) * k;
                var inner = depth - Head - LabelGap;
                // The section is centred vertically in the space below the header and above the
                // legend gap, shifted down by Pad.
                var zc = Head + Pad + (inner - total) / 2;
                var xl = x0 + DimLeft;
                var xr = x0 + DimLeft + StripW;
                double x = xl, ztb = zc;
                var zs = new List<double> { ztb };
                foreach (var l in c.Layers)
                {
                    var h = l.thk * k;
                    // Zero-thickness layers still push a boundary so zs keeps exactly one more
                    // entry than there are layers, which the legend leaders index by.
                    if (!(h > 0)) { zs.Add(ztb); continue; }
                    var loop = new Vec2[] { new(x, ztb), new(xr, ztb), new(xr, ztb + h), new(x, ztb + h) };
                    var mat = MaterialGraphics.Resolve(l.mat, "section", l.mat is null ? l.material : null,
                        false, null, standard, null);
                    var fill = mat.Fill; var hatch = mat.Hatch;
                    var pat = hatch is null ? null : HatchLibrary.Find(hatch, patterns);
                    // A solid pattern replaces both the material fill and the hatch with one dark
                    // fill.
                    if (pat?.Solid == true)
                        sink.Fill(loop, "#2b2b2b");
                    else
                    {
                        if (!string.IsNullOrEmpty(fill)) sink.Fill(loop, fill);
                        // Bands thinner than 0.05 mm on the card are left unhatched.
                        if (pat is not null && h > 0.05)
                        {
                            // Batt patterns draw through their own segment generator.
                            var hr = BattHatch.Is(pat)
                                ? (Segments: BattHatch.Segments(new[] { loop }, 0, 4000, null, 1, false), Truncated: false)
                                : HatchFill.Segments(new[] { loop }, pat, new HatchOptions(
                                    mat.HatchScale, mat.HatchAngle, new Vec2(x, ztb),
                                    4000));
                            foreach (var s in hr.Segments) sink.Hatch(s.A, s.B);
                        }
                    }
                    ztb += h;
                    zs.Add(ztb);
                }
                // Layer boundaries: the section's ends and every change between
                // core and non-core layers take the cut weight.
                for (var i = 0; i < zs.Count; i++)
                    if (i <= 0 || i >= zs.Count - 1 || (c.Layers[i - 1].thk > 0 && c.Layers[i].thk > 0))
                    {
                        // Index 0 reads as non-core before and the last index as non-core after,
                        // so an outer core layer still gets the cut weight at its face.
                        var line = i == 0 || i == zs.Count - 1 || ((i > 0 && c.Layers[i - 1].core) != (i < c.Layers.Count && c.Layers[i].core));
                        sink.Line(new Vec2(xl, zs[i]), new Vec2(xr, zs[i]), line ? CutPen : LayerPen);
                    }
                for (var i = 0; i < c.Layers.Count; i++)
                    if (c.Layers[i].thk <= 0 && zs[i] > (zc + 1e-9) && zs[i] < (ztb - 1e-9))
                        sink.Line(new Vec2(xl, zs[i]), new Vec2(xr, zs[i]), CutPen, dash: [3.0, 1.5]);
                // Side edges of the strip.
                sink.Line(new Vec2(xl, zc), new Vec2(xl, ztb), ThinPen);
                sink.Line(new Vec2(xr, zc), new Vec2(xr, ztb), ThinPen);
                // Overall-thickness dimension: a witness line left of the strip,
                // a tick at every layer boundary, and the mm figure rotated
                // beside it.
                var xd = x0 + DimLeft - Pad;
                sink.Line(new Vec2(xd, zc), new Vec2(xd, ztb), ThinPen);
                foreach (var zt in zs)
                    sink.Line(new Vec2(xd - 0.8, zt + 0.8), new Vec2(xd + 0.8, zt - 0.8), CutPen * 0.7);
                sink.Text(new Vec2(xd - 0.8, (zc + ztb) / 2), Mm(c.Layers.Sum(l => l.thk)),
                    2, angle: 90, anchor: "middle");
                // Layer legend, one row per layer, with a leader to its strip band:
                // name, material and thickness.
                var n = c.Layers.Count;
                // Legend rows are centred on the section's midpoint, so a tall legend on a thin
                // section runs above and below it.
                var startZ = (zc + ztb) / 2 - n * LabelRow / 2;
                for (var i = 0; i < n; i++)
                {
                    // The leader starts at the middle of the layer's band, or at its line if the
                    // layer has no thickness.
                    var lo = (zs[i] + zs[i + 1]) / 2;
                    var ly = startZ + (i + 0.5) * LabelRow;
                    var xe = xr + LabelGap;
                    sink.Line(new Vec2(xr - Pad, lo), new Vec2(xr + Pad / 2, lo), ThinPen);
                    sink.Line(new Vec2(xr + Pad / 2, lo), new Vec2(xe - 1, ly), ThinPen);
                    sink.Text(new Vec2(xe, ly + LabelText * 0.4), Legend(c.Layers[i]),
                        LabelText, bold: c.Layers[i].core);
                }
                x0 += w;
            }
            // The band width is the summed card widths; pens from every card in the band are
            // merged by key.
            bands.Add(new ScheduleBand(x0, depth, [.. sink.Pens.Values]));
        }
        return bands;
    }

    /// <summary>A legend row: layer name, material and thickness in mm.</summary>
    internal static string Legend((string name, string material, double thk, bool core, Entity? mat) l)
        => $"{l.name}  {l.material}  {Mm(l.thk)}";

    /// <summary>Card width: the strip and dimension plus the longest legend row.</summary>
    internal static double Width(Card c)
        => Math.Max(MinW, DimLeft + StripW + LabelGap
            + c.Layers.Max(l => Legend(l).Length) * LabelText * 0.58 + Pad);

    /// <summary>Collects the card geometry into pens keyed by layer and weight.</summary>
    sealed class Sink
    {
        public readonly Dictionary<string, Pen> Pens = new();

        /// <summary>
        /// One pen per key, created on first use, so all geometry sharing layer, weight and dash
        /// lands in a single pen.
        /// </summary>
        Pen Get(string key, Func<Pen> make)
            => Pens.TryGetValue(key, out var pen) ? pen : Pens[key] = make();

        public void Line(Vec2 a, Vec2 b, double width, string layer = "SCHEDULE-SYMBOLS", double[]? dash = null)
            => Get($"{layer}:{width}{(dash is null ? "" : ":dash")}",
                () => new Pen(layer, "#000000", width, null, dash)).Segments.Add((a, b));

        public void Fill(IReadOnlyList<Vec2> loop, string colour)
            => Get("f:" + colour, () => new Pen("SCHEDULE-FILL", null, 0, colour, null)).Loops.Add(loop);

        public void Hatch(Vec2 a, Vec2 b)
            => Get("hatch", () => new Pen("SCHEDULE-HATCH", "#000000", ThinPen, null, null)).Segments.Add((a, b));

        public void Text(Vec2 at, string text, double size, bool bold = false, string anchor = "start", double angle = 0)
            => Get("TEXT", () => new Pen("TEXT", "#000000", 0, null, null))
                .Texts.Add(new PenText(at, text, size, angle, anchor, "bottom", bold, "sans", false));
    }

    /// <summary>One element type's cross-section card.</summary>
    public sealed record Card(string Kind, string Name, string Mark,
        IReadOnlyList<(string name, string material, double thk, bool core, Entity? mat)> Layers);
}
