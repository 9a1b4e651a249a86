using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// A raster image placed on a pen layer. `Corners` are its corner points; `Data` is the
/// encoded bytes when the image is embedded inline, `Mime` their type (PNG when unset);
/// `ImageId` names the image either way.
public sealed record PenImage(
    string ImageId,
    Vec2[] Corners,
    double Opacity = 1.0,
    byte[]? Data = null,
    string? Mime = null)
{
	/// <summary>The image's JSON wire shape.</summary>
	public System.Text.Json.Nodes.JsonObject ToJson()
	{
		var j = new System.Text.Json.Nodes.JsonObject
		{
			["id"] = ImageId,
			["corners"] = new System.Text.Json.Nodes.JsonArray(
				[.. Corners.SelectMany(p => new[] { p.X, p.Y }).Select(v => (System.Text.Json.Nodes.JsonNode)System.Math.Round(v, 5))]),
			["opacity"] = Opacity,
		};
		// Only inline images carry bytes, as Base64, with PNG as the default type.
		if (Data is not null) { j["data"] = System.Convert.ToBase64String(Data); j["mime"] = Mime ?? "image/png"; }
		return j;
	}
}

/// A piece of text placed on a pen layer at `At`, rotated by `Angle` degrees. `Anchor` and
/// `Baseline` set how the glyph block sits on `At`; `Baseline:"middle"` makes `At` the
/// glyph block's center. `Tag` is an optional label that is not written to JSON.
public sealed record PenText(
    Vec2 At,
    string Text,
    double Height,
    double Angle = 0.0,
    string Anchor = "middle",
    string Baseline = "bottom",
    bool Bold = false,
    string Font = "sans",
    bool Italic = false)
{
	public string? Tag { get; init; }

	/// <summary>The text's JSON wire shape.</summary>
	public System.Text.Json.Nodes.JsonObject ToJson()
	{
		var j = new System.Text.Json.Nodes.JsonObject
		{
			["x"] = System.Math.Round(At.X, 5), ["y"] = System.Math.Round(At.Y, 5),
			["text"] = Text, ["height"] = Height, ["angle"] = System.Math.Round(Angle, 3),
			["anchor"] = Anchor, ["baseline"] = Baseline, ["bold"] = Bold, ["font"] = Font,
		};
		// Italic is written only when set, so upright text has no italic key.
		if (Italic) j["italic"] = true;
		return j;
	}
}

/// <summary>
/// Turning pens in their plane about the origin. Geometry turns with the rotation; texts
/// keep reading upright: a text whose turned angle leaves (-90°, 90°] is flipped by 180°
/// and re-anchored.
/// </summary>
public static class Turning
{
    /// <summary>A pen point spun `radians` counter-clockwise about the origin.</summary>
    public static Vec2 Turn(Vec2 p, double radians)
    {
        if (radians == 0) return p;
        var (c, s) = (System.Math.Cos(radians), System.Math.Sin(radians));
        return new Vec2(p.X * c - p.Y * s, p.X * s + p.Y * c);
    }

    /// <summary>An angle in degrees, normalized to (-180°, 180°].</summary>
    public static double Normalize(double deg)
    {
        // C# remainder keeps the sign of the dividend, so -540 gives -180 and is lifted to 180;
        // 540 gives 180 and stays.
        var d = deg % 360.0;
        if (d <= -180.0) d += 360.0;
        if (d > 180.0) d -= 360.0;
        return d;
    }

    /// <summary>True on the upright half-plane: -90° &lt; angle ≤ 90°.</summary>
    public static bool Readable(double deg)
    {
        var d = Normalize(deg);
        // The 1e-6 slack treats an angle a hair above -90° as flipped and one a hair above 90° as
        // still readable.
        return d > -90.0 + 1e-6 && d <= 90.0 + 1e-6;
    }

    /// <summary>One text upright under a `turnDeg` rotation: a readable angle passes
    /// through; a flipped one is turned a further 180° and takes the opposite anchor,
    /// `unitsPerMm` moving a non-middle baseline anchor up by the glyph height.</summary>
    public static PenText Upright(PenText t, double turnDeg, double unitsPerMm)
    {
        // A zero turn returns the text untouched, so even an angle outside (-180°, 180°] is kept
        // as given.
        if (turnDeg == 0) return t;
        var a = t.Angle + turnDeg;
        if (Readable(a)) return t with { Angle = Normalize(a) };
        // The up vector is taken from the angle before turning, so the shift happens in the text's
        // own frame ahead of the spin.
        var rad = t.Angle * System.Math.PI / 180.0;
        var up = new Vec2(-System.Math.Sin(rad), System.Math.Cos(rad));
        // A middle baseline already centers the glyph block on At; other baselines move by the
        // glyph height, e.g. height 3.5 at 2 units per mm moves 7 units.
        var at = t.Baseline == "middle" ? t.At : t.At + up * (t.Height * unitsPerMm);
        // After a 180° flip the reading direction reverses, so start and end swap; middle stays
        // put.
        var anchor = t.Anchor switch { "start" => "end", "end" => "start", _ => t.Anchor };
        return t with { At = at, Angle = Normalize(a + 180.0), Anchor = anchor };
    }

    /// <summary>A layer spun counter-clockwise `radians` about the origin: segments,
    /// curves, loops, text anchors and image corners turn, and each text is first made
    /// upright under the rotation.</summary>
    public static Pen Turned(Pen pen, double radians, double unitsPerMm)
    {
        if (radians == 0) return pen;
        var deg = radians * 180.0 / System.Math.PI;
        // A new pen is built so the source layer stays unchanged; its style, viewport, block and
        // clip carry over unmodified.
        var p = new Pen(pen.Layer, pen.Stroke, pen.Width, pen.Fill, pen.Dash)
            { Viewport = pen.Viewport, Block = pen.Block, Clip = pen.Clip };
        p.Segments.AddRange(pen.Segments.Select(s => (Turn(s.A, radians), Turn(s.B, radians))));
        p.Curves.AddRange(pen.Curves.Select(c => c.Map(q => Turn(q, radians))));
        p.Loops.AddRange(pen.Loops.Select(l => (IReadOnlyList<Vec2>)l.Select(q => Turn(q, radians)).ToList()));
        p.Texts.AddRange(pen.Texts.Select(t =>
        {
            // Upright works on the unturned anchor, so its baseline shift must come before At is
            // spun.
            var u = Upright(t, deg, unitsPerMm);
            return u with { At = Turn(u.At, radians) };
        }));
        p.Images.AddRange(pen.Images.Select(i => i with { Corners = [.. i.Corners.Select(q => Turn(q, radians))] }));
        return p;
    }

    /// <summary>The axis-aligned box of every pen's segment endpoints, loop points and
    /// text anchors, each spun by `radians` first; null when there are none.</summary>
    public static (Vec2 Min, Vec2 Max)? Bounds(IEnumerable<Pen> pens, double radians = 0)
    {
        // The infinities make the first added point set the box; if nothing is added, x0 stays
        // above x1 and null is returned.
        var x0 = double.PositiveInfinity; var y0 = double.PositiveInfinity;
        var x1 = double.NegativeInfinity; var y1 = double.NegativeInfinity;
        void Add(Vec2 p) { p = Turn(p, radians); x0 = System.Math.Min(x0, p.X); y0 = System.Math.Min(y0, p.Y); x1 = System.Math.Max(x1, p.X); y1 = System.Math.Max(y1, p.Y); }
        foreach (var pen in pens)
        {
            foreach (var (a, b) in pen.Segments) { Add(a); Add(b); }
            foreach (var loop in pen.Loops) foreach (var q in loop) Add(q);
            // Only text anchors count, not their glyph extents; curves and image corners are left
            // out of the box.
            foreach (var t in pen.Texts) Add(t.At);
        }
        return x0 <= x1 ? (new Vec2(x0, y0), new Vec2(x1, y1)) : null;
    }
}
