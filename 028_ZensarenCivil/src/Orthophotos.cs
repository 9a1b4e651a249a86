/*
 * Orthophoto support: an image is placed in plan by four stored corners, which can be computed
 * from an affine world file and the image's pixel size read from its PNG or JPEG header. An entity
 * with four stored corners gets a clickable outline; with any other count it gets no geometry.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static class Orthophotos
{
    public const string Class = "ZensarenOrthophoto";

    public static List<Vec2> Corners(Entity e) => Args.StoredPoints(e.Attrs["corners"]);

    public static double[]? WorldFile(string text)
    {
        var n = text.Split(new[] { '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
        // Tokens that fail to parse become NaN, so any bad value among the first six rejects the
        // file. Numbers after the sixth are ignored. The check on n[0]*n[3] - n[1]*n[2] rejects a
        // linear part with a zero determinant, which would collapse the image to a line or a
        // point.
        return n.Length >= 6 && n.Take(6).All(double.IsFinite) && Math.Abs(n[0] * n[3] - n[1] * n[2]) > 1e-18
            ? n[..6] : null;
    }

    /// <summary>The four corners of a pixel grid (row 0 at the top) under an affine world file, with
    /// the pixel-CENTER offset applied, so a non-axis-aligned scan stays non-axis-aligned.</summary>
    public static (double X, double Y)[] MapCorners(double[] wf, int w, int h)
    {
        var (a, d, b, ee, c, f) = (wf[0], wf[1], wf[2], wf[3], wf[4], wf[5]);
        (double X, double Y) Map(double col, double row) => (a * col + b * row + c, d * col + ee * row + f);
        // Corners go clockwise from the top-left pixel's outer edge. For example, with w=2 and h=1
        // the columns used are -0.5 and 1.5 and the rows are -0.5 and 0.5.
        return new[] { Map(-0.5, -0.5), Map(w - 0.5, -0.5), Map(w - 0.5, h - 0.5), Map(-0.5, h - 0.5) };
    }

    public static (int W, int H)? PixelSize(byte[] b)
    {
        var sig = Images.Sniff(b);
        if (sig == "image/png" && b.Length > 24)
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        if (sig != "image/jpeg")
            return null;
        // Scanning starts at 2, just past the JPEG start-of-image marker.
        var i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var m = b[i + 1];
            // SOF markers C0–CF, except C4, C8 and CC, hold height at offsets 5–6 and width at
            // offsets 7–8.
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            // TEM, SOI and RST markers have no length field, so they take two bytes. Every other
            // segment is skipped using its 16-bit length plus the marker.
            i += m == 1 || m == 0xD8 || (m >= 0xD0 && m <= 0xD7) ? 2 : 2 + ((b[i + 2] << 8) | b[i + 3]);
        }
        return null;
    }

    public static ElementGeometry? Geometry(Entity e, IModelView m, IServices s)
    {
        var corners = Corners(e);
        return corners.Count != 4 ? null
            : new ElementGeometry(Array.Empty<GeometryPart>(),
                new[] { new PlanItem("hit", true, corners) }, corners);
    }
}
