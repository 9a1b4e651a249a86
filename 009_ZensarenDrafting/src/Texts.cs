using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>The text notes on paper ("IfcAnnotation" of type TEXT in a view): the wrapped text lines, a four corner
/// pick box around them and an optional leader ending in an arrow.</summary>
public static class Texts {
    public const string LeaderKind = "removeOnly";
    public static readonly string[] Alignments = ["left", "center", "right"];
    public static readonly IReadOnlyList<IReadOnlyDictionary<string, string[]>> OnTexts = [new Dictionary<string, string[]> { ["text"] = ["!"] }];

    /// <summary>The alignment: x the anchor's fraction of the box width, v the text anchor.</summary>
    public static (double X, string V) AlignOf(Entity t) => t.Str("align") switch
    {
        "center" => (0.5, "middle"),
        "right" => (1, "end"),
        _ => (0, "start"),
    };

    // The text notes of the view: the filled text plus a four corner pick box, optionally led to the drawing by an
    // arrow. angle: degrees, the text reading direction; width: the wrap width (none: the text's own breaks).
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var t in c.Model.OfClass("IfcAnnotation").Where(x => x.PredefinedType == "TEXT" && x.Str("viewId") == c.View.Id))
        {
            var style = Standards.ResolveText(c.Book, Dimensions.ParamsOf(t));
            var at = Args.PointOf(t.Attrs["at"]);
            var text = t.Str("text") ?? "";
            var shown = PaperViews.Fill(c, text);
            var angle = t.Num("angle", 0);
            var a = angle * Math.PI / 180;
            var u = new Vec2(Math.Cos(a), Math.Sin(a));
            var n = new Vec2(-Math.Sin(a), Math.Cos(a));
            var h = style.Height * c.Mm;
            double Width(string l) => TextMeasure.Width(l, h, style.Font, style.Bold, style.Italic);
            var wrap = t.NumOrNull("width") is double w && w > 0 ? w : (double?) null;
            var lines = TextWrap.Lines(shown, Width, wrap);
            var gap = h * 1.4; // the lines gap, the baselines' difference along -n
            var m = new ViewMark(t.Id);
            // With no wrap width the box fits the longest line, and it is at least one "x" wide so
            // an empty note still has a box to pick.
            var box = wrap ?? Math.Max(Width("x"), lines.Max(Width)); // the box's width along u
            var (x, v) = AlignOf(t); // x: the anchor's fraction of the box width; v: the text anchor
            // With a wrap width, "at" is the box's left end and the lines align inside it; for
            // example, centred text in a 40 wide box is anchored 20 along u.
            var start = wrap is null ? at - u * (x * box) : at; // no wrap width: shift back so the aligned anchor sits at "at"
            for (int i = 0; i < lines.Count; i++)
                m.Text(new PenText(start + u * (x * box) - n * (i * gap), lines[i], style.Height, angle, v, "bottom",
                    style.Bold, style.Font, style.Italic), style.Color ?? "#000000");
            // Baselines step down along -n by 1.4 text heights, so with three lines the last one
            // is 2.8 heights below the first.
            var last = start - n * ((lines.Count - 1) * gap); // the last line's baseline
            var above = start + n * h; // the box's top edge, one text height above the first baseline
            Vec2[] corner = [last, last + u * box, above + u * box, above];
            for (int i = 0; i < 4; i++)
                m.Lines.Add((corner[i], corner[(i + 1) % 4], "PICK", 0, "none", null));
            m.Snaps.Add(at);
            // the leader: its vertices followed by a kink beside the box on the side of its far end, with the arrow
            // at the first vertex
            var leader = Leader(t);
            if (leader is { Count: > 0 })
            {
                // Decides which end of the box the leader attaches to: if the far end lies past
                // the middle of the box along u, the kink goes to the right of the box, otherwise
                // to the left.
                var right = Vec2.Dot(leader[^1] - start, u) > box / 2;
                // The kink sits half a text height above the first baseline and 1 mm of paper
                // clear of the box side, so the leader never crosses the text.
                var kink = start + n * (h / 2) + u * (right ? box + c.Mm : -c.Mm);
                var pts = new List<Vec2>(leader) { kink };
                var col = style.Color ?? "#000000";
                for (int i = 0; i + 1 < pts.Count; i++)
                    m.Line(pts[i], pts[i + 1], "LEADER", 0.18, col, null);
                var tip = pts[0];
                // The arrow points from the tip back along the first segment; with one vertex this
                // is the kink, so a single point still gets an arrow.
                var dir = pts[1] - tip;
                // A first segment of near zero length has no direction, so the arrow is left out
                // but the tip remains a snap point.
                if (dir.Length > 1e-12)
                {
                    var d = dir * (1 / dir.Length);
                    var side = new Vec2(-d.Y, d.X);
                    var asize = 2.5 * c.Mm;
                    var wing = 0.8 * c.Mm;
                    // The arrow is a filled triangle 2.5 mm long and 1.6 mm wide on paper, since
                    // each wing is 0.8 mm from the shaft.
                    m.Fills.Add(([new Vec2[] { tip, tip + d * asize + side * wing, tip + d * asize - side * wing }], col));
                }
                m.Snaps.Add(tip);
            }
            yield return m;
        }
    }

    /// <summary>The leader's ordered vertices from attrs["leader"]; points that can't be read are skipped; empty:
    /// none.</summary>
    public static List<Vec2>? Leader(Entity t)
    {
        // A missing or non-array leader gives an empty list, which draws no leader.
        if (t.Attrs["leader"] is not JsonArray a) return new List<Vec2>();
        return a.Select(Args.TryPoint).OfType<Vec2>().ToList();
    }

    /// <summary>Break into lines; maxW: the wrap width.</summary>
    public static List<string> WrapLines(string body, double charW, double? maxW) => TextWrap.Lines(body, charW, maxW);
}
