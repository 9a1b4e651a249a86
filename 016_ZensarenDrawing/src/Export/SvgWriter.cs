/*
 * Write builds the whole document in one StringBuilder, handing images to Pictures and each text
 * to Text, and every coordinate passes through F, so all output numbers have at most two decimals
 * in invariant culture. Each pen is emitted in a fixed order (pictures, then fill, then stroke,
 * then texts), so later pens paint over earlier ones and a pen's strokes and texts sit above its
 * own fill. Pick paths come last so they lie on top of everything for hit testing. The only state
 * shared across pens is the clip counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Export;

/// <summary>
/// Serialises a paper page as an SVG sized in millimetres.  Pen by pen it writes the pen's images, its filled loops (evenodd), its stroked segments and its texts.  Optional pick paths follow: one invisible path per entity, keyed by the entity's id, so a consumer maps a hit back to the entity.
/// </summary>
public static class SvgWriter
{
    /// <summary>
    /// The image callback is consulted only for pictures that carry no inline data; with no
    /// callback those pictures are skipped.
    /// </summary>
    public static string Write(PaperPage page, IReadOnlyList<SvgPick>? picks = null, Func<string, byte[]>? image = null)
    {
        var s = new StringBuilder();
        s.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(F(page.W)).Append(' ').Append(F(page.H))
         .Append("\" width=\"").Append(F(page.W)).Append("mm\" height=\"").Append(F(page.H)).Append("mm\">");
        if (page.Title.Length > 0) s.Append("<title>").Append(Escape(page.Title)).Append("</title>");
        // Only the exact value "square" gives square caps with miter joins; any other value, null
        // included, gives round caps and round joins.
        var cap = page.LineCap == "square" ? "square" : "round";
        var join = page.LineCap == "square" ? "miter" : "round";
        // Passed by ref through every Pictures call, so clip ids run lpc0, lpc1, … and stay unique
        // across the whole document.
        var clips = 0;
        foreach (var pen in page.Pens)
        {
            if (pen.Images.Count > 0) Pictures(s, pen, image, ref clips);
            if (pen.Fill is { } fill && pen.Loops.Count > 0)
            {
                var d = new StringBuilder();
                foreach (var loop in pen.Loops)
                {
                    // Loops under three points enclose no area and are skipped; if every loop is
                    // skipped, d stays empty and no fill path is written.
                    if (loop.Count < 3) continue;
                    d.Append('M').Append(P(loop[0]));
                    foreach (var p in loop.Skip(1)) d.Append('L').Append(P(p));
                    d.Append('Z');
                }
                if (d.Length > 0)
                {
                    // An opacity attribute is written only below 0.999, so fully or nearly opaque
                    // colours carry none.
                    s.Append("<path fill=\"").Append(Color(HexColor.Opaque(fill))).Append('"');
                    var o = HexColor.Alpha(fill);
                    s.Append(o < 0.999 ? " fill-opacity=\"" + F(o) + "\"" : "");
                    s.Append(" fill-rule=\"evenodd\" d=\"").Append(d).Append("\"/>");
                }
            }
            if (pen.Stroke is { } stroke && pen.Segments.Count > 0)
            {
                var d = new StringBuilder();
                foreach (var (a, b) in pen.Segments)
                {
                    // A zero-length segment renders nothing, so a dot gets a tiny second point.
                    var to = (b - a).Length < 1e-9 ? b + new Vec2(0.01, 0) : b;
                    // A dot at (5, 5) becomes M5 5L5.01 5; the 0.01 offset survives F's
                    // two-decimal rounding.
                    d.Append('M').Append(P(a)).Append('L').Append(P(to));
                }
                s.Append("<path fill=\"none\" stroke=\"").Append(Color(HexColor.Opaque(stroke))).Append('"');
                var o = HexColor.Alpha(stroke);
                s.Append(o < 0.999 ? " stroke-opacity=\"" + F(o) + "\"" : "");
                // The width is clamped to at least 0.05, so a zero or negative pen width still
                // draws a hairline.
                s.Append(" stroke-width=\"").Append(F(Math.Max(pen.Width, 0.05))).Append("\" stroke-linecap=\"").Append(cap).Append("\" stroke-linejoin=\"").Append(join).Append('"');
                if (pen.Dash is { Length: > 0 } dash) s.Append(" stroke-dasharray=\"").Append(string.Join(' ', dash.Select(F))).Append('"');
                s.Append(" d=\"").Append(d).Append("\"/>");
            }
            if (pen.Texts.Count > 0)
            {
                // Texts take the pen's stroke colour, or black when the pen has no stroke.
                var ink = pen.Stroke ?? "#000000";
                s.Append("<g fill=\"").Append(Color(HexColor.Opaque(ink))).Append('"');
                var a = HexColor.Alpha(ink);
                s.Append(a < 0.999 ? " fill-opacity=\"" + F(a) + "\"" : "");
                s.Append('>');
                foreach (var t in pen.Texts) Text(s, t);
                s.Append("</g>");
            }
        }
        if (picks is { Count: > 0 })
        {
            // Fill and stroke are fully transparent, but pointer-events all still lets the paths
            // receive hits, and the 1.2 stroke width gives bare lines a clickable band.
            s.Append("<g class=\"lp-pick\" fill=\"#000\" fill-opacity=\"0\" stroke=\"#000\" stroke-opacity=\"0\" stroke-width=\"1.2\" stroke-linecap=\"round\" pointer-events=\"all\">");
            foreach (var pk in picks)
            {
                // One path per entity keeps the consumer's model→entity map trivial.
                var d = new StringBuilder();
                foreach (var loop in pk.Loops)
                {
                    if (loop.Count < 3) continue;
                    d.Append('M').Append(P(loop[0]));
                    foreach (var p in loop.Skip(1)) d.Append('L').Append(P(p));
                    d.Append('Z');
                }
                foreach (var (a, b) in pk.Lines) d.Append('M').Append(P(a)).Append('L').Append(P(b));
                // An entity with no usable loops or lines gets no path at all.
                if (d.Length == 0) continue;
                s.Append("<path data-gid=\"").Append(Escape(pk.Id)).Append("\" d=\"").Append(d).Append("\"/>");
            }
            s.Append("</g>");
        }
        return s.Append("</svg>").ToString();
    }

    private static void Pictures(StringBuilder o, Pen pen, Func<string, byte[]>? image, ref int clips)
    {
        string? clip = null;
        if (pen.Clip is var (minX, minY, maxX, maxY))
        {
            clip = $"lpc{clips++}";
            o.Append("<clipPath id=\"").Append(clip).Append("\"><rect x=\"").Append(F(minX)).Append("\" y=\"").Append(F(minY))
             .Append("\" width=\"").Append(F(maxX - minX)).Append("\" height=\"").Append(F(maxY - minY)).Append("\"/></clipPath>");
        }
        o.Append(clip != null ? $"<g clip-path=\"url(#{clip})\">" : "<g>");
        foreach (var p in pen.Images)
        {
            // Inline data wins over the callback; a picture without exactly four corners or
            // without bytes is dropped.
            var data = p.Data ?? image?.Invoke(p.ImageId);
            if (p.Corners.Length != 4 || data is null) continue;
            // With no declared type, bytes starting FF D8 are labelled JPEG and anything else PNG.
            var mime = p.Mime ?? (data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8 ? "image/jpeg" : "image/png");
            // The third corner is unused, because the matrix sends (1,0) to b and (0,1) to d. For
            // example, a=(10,20), b=(30,20), d=(10,35) gives matrix(20 0 0 15 10 20), a 20 by 15
            // image placed at (10,20).
            var (a, _b, _c, d) = (p.Corners[0], p.Corners[1], p.Corners[2], p.Corners[3]);
            // Unit square at the origin, sheared and scaled on to the corners.
            o.Append("<image width=\"1\" height=\"1\" preserveAspectRatio=\"none\" transform=\"matrix(")
             .Append(F(_b.X - a.X)).Append(' ').Append(F(_b.Y - a.Y)).Append(' ')
             .Append(F(d.X - a.X)).Append(' ').Append(F(d.Y - a.Y)).Append(' ')
             .Append(F(a.X)).Append(' ').Append(F(a.Y)).Append(')').Append('"');
            if (p.Opacity < 0.999) o.Append(" opacity=\"").Append(F(p.Opacity)).Append('"');
            o.Append(" href=\"data:").Append(mime).Append(";base64,").Append(Convert.ToBase64String(data)).Append("\"/>");
        }
        o.Append("</g>");
    }

    private static void Text(StringBuilder o, PenText t)
    {
        // A height of 3.59 gives a font size of 5.
        var size = t.Height / 0.718;   // cap height → em
        // Any other anchor falls back to start, which is SVG's default, so it is not written.
        var anchor = t.Anchor is "middle" or "end" ? t.Anchor : "start";
        var at = t.At;
        // A middle baseline moves the point half the text height toward the glyphs' bottom,
        // rotated with the text. With height 4 and angle 0, (10,10) becomes (10,12); at angle 90
        // it moves along +X instead.
        if (t.Baseline == "middle")
        {
            var r = t.Angle * Math.PI / 180;
            at = new Vec2(at.X + Math.Sin(r) * t.Height / 2, at.Y + Math.Cos(r) * t.Height / 2);
        }
        o.Append("<text x=\"").Append(F(at.X)).Append("\" y=\"").Append(F(at.Y)).Append("\" font-size=\"").Append(F(size))
         .Append("\" font-family=\"").Append(t.Font == "times" ? "Times New Roman,Times,serif" : "Helvetica,Arial,sans-serif").Append('"');
        if (anchor != "start") o.Append(" text-anchor=\"").Append(anchor).Append('"');
        if (t.Bold) o.Append(" font-weight=\"bold\"");
        if (t.Italic) o.Append(" font-style=\"italic\"");
        // The angle is negated because SVG rotates clockwise on a y-down page, and the rotation is
        // about the shifted point so the text pivots where it is anchored.
        if (Math.Abs(t.Angle) > 1e-9) o.Append(" transform=\"rotate(").Append(F(-t.Angle)).Append(' ').Append(F(at.X)).Append(' ').Append(F(at.Y)).Append(")\"");
        o.Append('>').Append(Escape(t.Text)).Append("</text>");
    }

    private static string P(Vec2 p) => F(p.X) + " " + F(p.Y);

    /// <summary>
    /// Non-finite values become "0". Otherwise 3.14159 gives "3.14", 12.50 gives "12.5" and 2.0
    /// gives "2".
    /// </summary>
    private static string F(double v)
        => double.IsFinite(v) ? Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture) : "0";

    private static string Color(string css) => Escape(css);

    /// <summary>
    /// The same escaping covers titles, colours, pick ids and text content.
    /// </summary>
    public static string Escape(string s) => DocText.Xml(s);
}
