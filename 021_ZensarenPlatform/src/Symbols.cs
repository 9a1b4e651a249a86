using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Drawing;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// Platform-neutral macro primitives: the wire shape of a symbol drawing (Stroke/Fill/Hatch/Text).
public sealed record SymbolDrawing(List<SymStroke> Strokes, List<SymFill> Fills,
    List<SymHatch> Hatches, List<SymText> Texts)
{
    public List<SymStroke> Strokes { get; init; } = Strokes;
    public List<SymFill> Fills { get; init; } = Fills;
    public List<SymHatch> Hatches { get; init; } = Hatches;
    public List<SymText> Texts { get; init; } = Texts;

    /// The drawing's bounding rectangle, free of any placement transform: the stroke/fill/hatch points
    /// plus an advance×height box per text.
    public (Vec2 Min, Vec2 Max) Bounds()
    {
        var pts = Strokes.SelectMany(s => s.Pts)
            .Concat(Fills.SelectMany(f => f.Loops.SelectMany(l => l)))
            .Concat(Hatches.SelectMany(h => h.Loops.SelectMany(l => l))).ToList();
        foreach (var t in Texts)
        {
            var w = TextMeasure.Width(t.Text, t.Height, t.Font, t.Bold, t.Italic);
            var rad = t.Angle * Math.PI / 180;
            var r = new Vec2(Math.Cos(rad), Math.Sin(rad));
            var u = new Vec2(-Math.Sin(rad), Math.Cos(rad));
            // Anchor "end" shifts the box a full advance back along the text direction and
            // "middle" shifts it half; any other anchor starts at At.
            double ox = t.Anchor == "end" ? -w : t.Anchor == "middle" ? -w / 2 : 0;
            double oy = t.Baseline == "middle" ? -t.Height / 2 : 0;
            // Only two opposite corners go in, so under a non-zero angle the other two corners of
            // the rotated text box stay out of the bounds.
            pts.AddRange(new[] { t.At + r * ox + u * oy, t.At + r * (ox + w) + u * (oy + t.Height) });
        }
        // With no strokes, fills, hatches or texts, both corners are the default vector, so an
        // empty drawing reports a zero-size box at that point.
        return pts.Count == 0 ? ((Vec2)default, (Vec2)default)
            : (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)), new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }
}

/// A symbol placement's rigid transform: origin, rotation and overall scale, plus a text scale;
/// `FlipX`/`FlipY` are the macro-local reflections (x:=-x / y:=-y) applied BEFORE the rotation.
public sealed record SymbolXf(Vec2 At, double Angle, double Unit, double TextUnit,
    bool FlipX = false, bool FlipY = false)
{
    public Vec2 Dir(Vec2 d)
    {
        var v = new Vec2(FlipX ? -d.X : d.X, FlipY ? -d.Y : d.Y);
        // Angle is taken in radians here, while text angles in Bounds are converted from degrees.
        double c = Math.Cos(Angle), s = Math.Sin(Angle);
        return new Vec2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }
    /// <summary>
    /// Unit scales the mirrored, rotated offset; TextUnit plays no part in point placement.
    /// </summary>
    public Vec2 Point(Vec2 p) => At + Dir(p) * Unit;
    /// An odd flip count mirrors, like any two-axis reflection folded with the rotation.
    public bool Mirrors => FlipX != FlipY;
}
