/*
 * Builds small sample drawings of a resolved material look. Draw lays out rectangular bands and
 * their deduplicated edges, then runs them through MaterialDrawing.Apply and Pens.Of. Swatch does
 * the same for a given box polygon, optionally rescaled to a view scale.
 */
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static Zensaren.Drawing.Views.Pens;
namespace Zensaren.Drawing.Views;
/// <summary>The configurable-material sample: one element, three layers when cut; the selected layer is
///  the configured look, the rest plain reference faces. Draws natively — no widget, no server.</summary>
public static class MaterialSample
{ public const string Class = "IfcWall";
  private const string Element = "sample";
  /// <summary>
  /// Its reference identity marks bands as "plain", and the resolver maps that tag back to this
  /// instance.
  /// </summary>
  private static readonly ResolvedMaterial Plain = new("", null, 1, null, null, false, false, null, "own");
  public static (List<Pen> Pens, (Vec2 Min, Vec2 Max) Bounds) Draw(
      ResolvedMaterial look, string kind, double scale, double widthMm = 60, double heightMm = 15, bool strip = true, Pens.Options? options = null)
  { double c = scale / 1000, w = widthMm * c, h = heightMm * c, x = w; bool elev = kind == "elevation";
    List<(double Lo, double Hi, ResolvedMaterial M, string Layer)> Bands = [];
    // A section strip stacks a half-height plain band, a full-height look band and another
    // half-height plain band: with h = 15 they span 0–7.5, 7.5–22.5 and 22.5–30.
    if (strip && !elev) { double t = h / 2; Bands.Add((0, t, Plain, "layer:0")); Bands.Add((t, t + h, look, "layer:1")); Bands.Add((t + h, t + h + t, Plain, "layer:2")); }
    else Bands.Add((0, h, look, "layer:0"));
    List<DPolygon> polys = [];
    List<DLine> cut = [];
    string cutKind = elev ? "projection" : "cut";
    foreach (var (lo, hi, m, layer) in Bands)
    { var loop = new[] { new Vec2(0, lo), new Vec2(x, lo), new Vec2(x, hi), new Vec2(0, hi) };
      polys.Add(new([loop], Element, Class, layer, ReferenceEquals(m, Plain) ? "plain" : "material"));
      for (int i2 = 0; i2 < 4; i2++)
      { var a = loop[i2]; var b = loop[(i2 + 1) % 4];
        // An edge already added in either direction is skipped, so a boundary shared by adjacent
        // bands is drawn once.
        if (!cut.Any(l => l.A - b is var d1 && l.B - a is var d2 && d1.Length < 1e-9 && d2.Length < 1e-9
                       || l.A - a is var e1 && l.B - b is var e2 && e1.Length < 1e-9 && e2.Length < 1e-9))
          cut.Add(new(a, b, cutKind, Element, Class));                                                       // cut/projection
      } }
    var view = new ViewDrawing(polys, cut);
    MaterialDrawingResult mats = MaterialDrawing.Apply(view, p => p.Material == "plain" ? Plain : look);
    var opt = (options ?? new Pens.Options()) with { Scale = scale, HiddenLines = false };
    return (Pens.Of(view, mats, opt), (new Vec2(0, 0), new Vec2(x, Bands[^1].Hi))); }
  public static List<Pen> Swatch(
      ResolvedMaterial look, IReadOnlyList<Vec2> box, double unitsPerMm,
      IReadOnlyList<HatchPattern>? patterns = null, int maxSegments = 4000, double viewScale = 0)
  { if (viewScale > 0 && unitsPerMm > 0 && Math.Abs(viewScale / (unitsPerMm * 1000) - 1) > 1e-9)
    {
      // The box is enlarged by s about its first corner and built at unitsPerMm*s, so hatch
      // density follows the view; unitsPerMm 1 with viewScale 2000 gives s = 2.
      double s = viewScale / (unitsPerMm * 1000); Vec2 at = box[0];
      var built = Swatch(look, box.Select(p => at + (p - at) * s).ToList(), unitsPerMm * s, patterns, maxSegments);
      // Shrinks segments and loops back by 1/s about that corner so they fit the original box.
      Pen Up(Pen p) { var o = new Pen(p.Layer, p.Stroke, p.Width, p.Fill, p.Dash); o.Segments.AddRange(p.Segments.Select(sg => (at + (sg.A - at) * (1 / s), at + (sg.B - at) * (1 / s)))); o.Loops.AddRange(p.Loops.Select(l => (IReadOnlyList<Vec2>)l.Select(q => at + (q - at) * (1 / s)).ToArray())); return o; }
      return [.. built.Select(Up)];
    }
    var poly = box.ToArray();
    var block = new ViewDrawing([new DPolygon([poly], Element, Class, null, "material")], new List<DLine>());
    var mats = MaterialDrawing.Apply(block, _ => look);
    // Hatches without an origin are anchored at the box's first corner.
    for (int i = 0; i < mats.Hatches.Count; i++) if (mats.Hatches[i].Origin is null)
      mats.Hatches[i] = mats.Hatches[i] with { Origin = box[0] };
    return Pens.Of(block, mats, new Pens.Options(unitsPerMm * 1000, HiddenLines: true, Patterns: patterns, MaxHatchSegments: maxSegments));
  }
}
