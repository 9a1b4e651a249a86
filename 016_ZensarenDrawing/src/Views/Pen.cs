/*
 * Holds renderable drawing output and its JSON form. A Pen carries one layer's style plus
 * segments, loops, texts, curves and images, and ToJson writes the optional parts only when
 * present. PenCurve describes an arc or ellipse as C + M·cos t + N·sin t, running from T0 over
 * Sweep.
 */
using Zensaren.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Drawing.Views;

/// <summary>One renderable, layer-tagged item — the engine form of a <see cref="ViewDrawing"/>: segments and
///  loops with a RESOLVED colour/width, and self-describing texts. <see cref="Layer"/> is the
///  renderer-safe token (s?/c:key/cat:Class/ann/foot); <see cref="Fill"/> is null or "#rrggbb".</summary>
public sealed class Pen(string layer, string? stroke = null, double width = 0, string? fill = null, double[]? dash = null)
{ public string Layer { get; } = layer;
  public string? Stroke { get; } = stroke;
  public double Width { get; } = width;
  public string? Fill { get; } = fill;
  public double[]? Dash { get; } = dash;
  public List<(Vec2 A, Vec2 B)> Segments { get; } = [];
  public List<IReadOnlyList<Vec2>> Loops { get; } = [];
  public List<PenText> Texts { get; } = [];
  public List<PenCurve> Curves { get; } = [];
  public List<PenImage> Images { get; } = [];
  public (double X0, double Y0, double X1, double Y1)? Clip { get; set; }
  public string? Viewport { get; set; }
  public string? Block { get; set; }
  public JsonObject ToJson()
  { var o = new JsonObject { ["layer"] = Layer, ["stroke"] = Stroke, ["width"] = Width, ["fill"] = Fill };
    if (Images.Count > 0) o["images"] = new JsonArray(Images.Select(i => (JsonNode)i.ToJson()).ToArray());
    if (Viewport is not null) o["viewport"] = Viewport;
    if (Clip is { } c) o["clip"] = new JsonArray(Math.Round(c.X0, 4), Math.Round(c.Y0, 4), Math.Round(c.X1, 4), Math.Round(c.Y1, 4));
    if (Dash is { Length: > 0 }) o["dash"] = new JsonArray(Dash.Select(x => (JsonNode?)x).ToArray());
    // Segments are flattened to [ax, ay, bx, by, …] and each loop to its own flat [x, y, …] array,
    // rounded to 5 decimals, while the clip uses 4.
    if (Segments.Count > 0) o["segments"] = new JsonArray(Segments.SelectMany(s => new double[] { s.A.X, s.A.Y, s.B.X, s.B.Y })
        .Select(v => (JsonNode?)Math.Round(v, 5)).ToArray());
    if (Texts.Count > 0) o["texts"] = new JsonArray(Texts.Select(t => (JsonNode)t.ToJson()).ToArray());
    if (Loops.Count > 0) o["loops"] = new JsonArray(Loops.Select(l => (JsonNode)new JsonArray(l.SelectMany(p => new double[] { p.X, p.Y })
        .Select(v => (JsonNode?)Math.Round(v, 5)).ToArray())).ToArray());
    return o; }
}

public sealed record PenCurve(Vec2 C, Vec2 M, Vec2 N, double T0, double Sweep)
{ public bool Whole => Sweep >= 2 * Math.PI - 1e-9;
  public static PenCurve Circle(Vec2 c, double r) => new(c, new Vec2(r, 0), new Vec2(0, r), 0, 2 * Math.PI);
  public static PenCurve Arc(Vec2 c, double r, double start, double sweep) => new(c, new Vec2(r, 0), new Vec2(0, r), start, sweep);
  /// <summary>
  /// The second axis is the major axis rotated a quarter turn counter-clockwise and scaled by
  /// ratio.
  /// </summary>
  public static PenCurve Ellipse(Vec2 c, Vec2 major, double ratio, double start, double sweep) =>
      new(c, major, new Vec2(-major.Y, major.X) * ratio, start, sweep);
  public Vec2 At(double t) => C + M * Math.Cos(t) + N * Math.Sin(t);
  /// <summary>
  /// Maps the centre and both axis tips through f, which stays exact for affine maps such as
  /// translation, rotation and scaling.
  /// </summary>
  public PenCurve Map(Func<Vec2, Vec2> f) { var oC = f(C); return this with { C = oC, M = f(C + M) - oC, N = f(C + N) - oC }; }
  public double? ParamOf(Vec2 p, double tol = 1e-6)
  { double det = M.X * N.Y - M.Y * N.X;
    if (Math.Abs(det) < 1e-18) return null;
    var d = p - C;
    // Solves d = a·M + b·N by Cramer's rule, and parallel axes give a near-zero det and null. The
    // point lies on the curve only if (a, b) is on the unit circle; for example, a circle of
    // radius 2 at the origin with p = (0, 2) gives a = 0 and b = 1.
    double a = (d.X * N.Y - d.Y * N.X) / det, b = (M.X * d.Y - M.Y * d.X) / det;
    if (Math.Abs(Math.Sqrt(a * a + b * b) - 1) > tol) return null;
    // C# % keeps the dividend's sign, so negative values are lifted and the result lies in [T0, T0
    // + 2π) whatever Sweep is; the example above gives π/2 when T0 = 0.
    double t = (Math.Atan2(b, a) - T0) % (2 * Math.PI); if (t < 0) t += 2 * Math.PI;
    return T0 + t; } }
