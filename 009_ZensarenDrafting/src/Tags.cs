using System.Text.Json.Nodes;

using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using M = Zensaren.Model;

namespace Zensaren.Drafting;

/// <summary>A turn about a point, applied to a tag's drawn pieces. Zero is the identity.</summary>
public readonly record struct Turn(Vec2 Pivot, double Angle)
{
    /// <summary>
    /// P and V rotate counterclockwise by Angle radians; Inv undoes P, so Inv(P(p)) gives back p.
    /// </summary>
    public Vec2 P(Vec2 p) => Angle == 0 ? p : Pivot + V(p - Pivot);
    public Vec2 V(Vec2 v) => Angle == 0 ? v : new(v.X * Math.Cos(Angle) - v.Y * Math.Sin(Angle), v.X * Math.Sin(Angle) + v.Y * Math.Cos(Angle));
    public Vec2 Inv(Vec2 p) => Angle == 0 ? p : Pivot + new Vec2((p - Pivot).X * Math.Cos(Angle) + (p - Pivot).Y * Math.Sin(Angle), -(p - Pivot).X * Math.Sin(Angle) + (p - Pivot).Y * Math.Cos(Angle));
    public double Degrees => Angle * 180 / Math.PI;
    /// <summary>An angle folded so text stays readable; <c>(-90,90]</c>.</summary>
    public static double Readable(double degrees)
    {
        // Folds into [0,180) first, even for negative input; e.g. -30 gives 150, then 150 becomes
        // -30, and 270 gives 90, which stays.
        double a = (degrees % 180 + 180) % 180;
        return a > 90 ? a - 180 : a;
    }
    public PenText Text(Vec2 at, string text, TextStyle style, string anchor, string baseline) =>
        new(P(at), text, style.Height, Degrees, anchor, baseline, style.Bold, style.Font, style.Italic);
}

/// <summary>Drawing of a tag's text, its leader and its underline rules.</summary>
public static class TagLeaders
{
    public const string RevKey = "leaderRev";
    public const int Rev = 2;
    public const string Straight = "straight", Elbow = "elbow";

    public const double Under = 0.3;
    public const double Pad = 0.4;       // of h: clear around the text
    public const double Pitch = 1.7;     // of h: the line pitch

    public static string ShapeOf(Entity tag, TagType? type) =>
        tag.Str("leaderShape") is Straight or Elbow ? tag.Str("leaderShape")! :
        tag.Attrs[Elbow] is JsonArray ? Straight : type?.LeaderShapeOrDefault ?? Elbow;

    /// <summary>Left <c>-1</c> when the end lies to the right of the knee, else right <c>+1</c>.</summary>
    public static int Side(Vec2 knee, Vec2? end) => end is { } e && knee.X < e.X - 1e-9 ? -1 : +1;

    static void Leader(ViewMark mk, Vec2? end, Vec2 knee, double stopX, double h, string color, Turn turn = default)
    {
        var pts = new List<Vec2>();
        var k = turn.P(knee);
        // The end and its dot are dropped when the end lies within half a text height of the knee,
        // leaving only the run to stopX.
        if (end is { } e && (e - k).Length > 0.5 * h)
        {
            // The end is used unturned; only the knee and stop are turned, so the end stays where
            // it was given.
            pts.Add(e);
            mk.Polyline(ViewMark.Circle(e, h / 5, 8), true, "TAG", Pens.Default.Beyond, color);
        }
        pts.Add(k);
        // The stop is turned with the knee's y, so the run follows the text angle.
        if (Math.Abs(stopX - knee.X) > 1e-9) pts.Add(turn.P(new(stopX, knee.Y)));
        if (pts.Count > 1) mk.Polyline(pts, false, "TAG", Pens.Default.Beyond, color);
    }

    /// <summary>Plain text lines beside the knee with the leader and underline rules; returns the
    /// mark, the handle at the text's middle and the side the text took.</summary>
    public static (ViewMark Mark, Vec2 Handle, int Side) Plain(string id, IReadOnlyList<string> lines, TextStyle style, TagType type, double mm, Vec2 knee, Vec2? end, bool leader, string color, double angle = 0)
    {
        var turn = new Turn(knee, angle);
        double h = style.Height * mm, pad = Pad * h, ext = (type?.ExtensionOrDefault ?? 0) * mm;
        // The end is unturned first so the side is chosen in the tag's own frame, not the page's.
        int side = Side(knee, end is { } e ? turn.Inv(e) : null);
        double fns(string l) => BuildupText.Measure(l, style.Height, style.Bold);
        double width = lines.Max(fns) * mm;
        // r is the row the knee sits on; with "last" lines stack above it, otherwise below.
        int r = type?.UnderlineOrDefault == "last" ? lines.Count - 1 : 0;
        string lu = type?.UnderlineOrDefault ?? "first";
        // With no underline the row is shifted half a height down so the text centres on the knee.
        double off = lu == "none" ? -h / 2 : Under * h;
        // Each line is one pitch lower; e.g. h=2.5, off=0.75, r=0 puts line 1 at knee.Y + 0.75 -
        // 4.25.
        double hat(int i) => knee.Y + off - Pitch * h * (i - r);
        double x1 = knee.X + side * (ext + pad), x2 = knee.X + side * (ext + pad + width + pad);
        var mk = new ViewMark(id);
        for (int i = 0; i < lines.Count; i++) mk.Text(turn.Text(new(x1, hat(i)), lines[i], style, side > 0 ? "start" : "end", "bottom"), color);
        double l = Math.Min(knee.X, x2), rr = Math.Max(knee.X, x2), top = hat(0) + h + pad, bot = hat(lines.Count - 1) - Under * h - pad;
        mk.Polyline([turn.P(new(l, bot)), turn.P(new(rr, bot)), turn.P(new(rr, top)), turn.P(new(l, top))], true, "PICK", 0, color);
        if (leader)
        {
            // Without underlines the leader stops at the extension; otherwise it runs under the
            // whole text to x2.
            Leader(mk, end, knee, lu == "none" ? knee.X + side * ext : x2, h, color, turn);
            // Row r is skipped because the leader already draws its rule.
            if (lu == "each") for (int i = 0; i < lines.Count; i++) if (i != r)
            {
                double yy = hat(i) - Under * h;
                mk.Line(turn.P(new(knee.X, yy)), turn.P(new(x2, yy)), "TAG", Pens.Default.Beyond, color);
            }
        }
        return (mk, turn.P(new((l + rr) / 2, (bot + top) / 2)), side);
    }

    /// <summary>A laid-out block of text beside the knee. With <paramref name="targets"/> each
    /// entry gets its own leader from its row to its target; otherwise one leader runs to
    /// <paramref name="end"/> and the underline rules follow the tag type. Returns the mark, the
    /// handle at the text's middle and the side the text took.</summary>
    public static (ViewMark Mark, Vec2 Handle, int Side) Buildup(string id, BuildupLayout lay, TagType type, TextStyle style, double mm,
                                                                  Vec2 knee, Vec2? end, bool leader, IReadOnlyList<(int Row, Vec2 At)>? targets, string color, double angle = 0)
    {
        var turn = new Turn(knee, angle);
        double text = style.Height, h = text * mm, pad = Pad * h, ext = type.ExtensionOrDefault * mm;
        string lu = type.UnderlineOrDefault;
        bool multi = leader && targets is { Count: > 0 } && lay.EntryMid.Count > 0;
        // With several targets the text takes the side away from their mean x, each unturned into
        // the tag's frame.
        int side = multi ? (knee.X >= targets!.Average(x => turn.Inv(x.At).X) ? +1 : -1) : Side(knee, end is { } e ? turn.Inv(e) : null);
        // Rounding to six places merges text pieces that share a row up to float noise.
        var rows = lay.Texts.Select(x => Math.Round(x.Y, 6)).Distinct().Order().ToList();
        // An empty layout still gets one row, one text height down, so rows[0] and rows[^1] are
        // valid.
        if (rows.Count == 0) rows.Add(text);
        double off = lu == "none" ? -text / 2 : Under * text;
        // Per-entry leaders anchor on the first entry's middle; otherwise on the underlined row.
        double r = multi || (type.LeaderPerLayer && lay.EntryMid.Count > 0) ? lay.EntryMid[0] + text / 2 : lu == "last" ? rows[^1] : rows[0];
        double rule = knee.Y + (r + off) * mm;   // the text's own underline row, shared by every leader
        double w = lay.Width * mm, x1 = side > 0 ? knee.X + ext + pad : knee.X - ext - pad - w, x2 = knee.X + side * (ext + pad + w + pad);
        double stopX = lu == "none" ? knee.X + side * ext : x2;
        var mk = new ViewMark(id);
        foreach (var t in lay.Texts) mk.Text(turn.Text(new(x1 + t.X * mm, rule - t.Y * mm), t.Text, style, "start", "bottom"), color);
        double botV = rule - lay.Height * mm;   // the laid content's own depth, for the marquee
        mk.Polyline([turn.P(new(x1, botV)), turn.P(new(x1 + w, botV)), turn.P(new(x1 + w, rule)), turn.P(new(x1, rule))], true, "PICK", 0, color);
        if (multi) foreach (var (row, at) in targets!)
        {
            // Each entry's leader starts at its own row's height at the knee's x, under the same
            // turn.
            double mid = lay.EntryMid[row], y = rule - (mid + text / 2 + off) * mm;
            Leader(mk, at, new(knee.X, y), stopX, h, color, turn);
            mk.Snaps.Add(at);
        }
        else if (leader)
        {
            Leader(mk, end, knee, stopX, h, color, turn);
            if (end is { } b && (b - knee).Length > 0.5 * h) mk.Snaps.Add(b);
            var rules = type.LeaderPerLayer ? new List<double>()
                : lu == "each" ? rows : lu == "last" ? [rows[^1]] : lu == "first" ? [rows[0]] : [];
            // A rule on the knee's own row is skipped because the leader already draws it.
            foreach (double row in rules) { double y = rule - (row + Under * text) * mm; if (Math.Abs(y - knee.Y) > 1e-9) mk.Line(turn.P(new(knee.X, y)), turn.P(new(x2, y)), "TAG", Pens.Default.Beyond, color); }
        }
        return (mk, turn.P(new(x1 + w / 2, (rule + botV) / 2)), side);
    }
}

/// <summary>Tags saved without a leader revision keep a straight leader unless they name one, and
/// are marked with the current revision.</summary>
public sealed class TagLeaderUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        // When no tag lacks a revision the inputs are returned untouched.
        if (!entities.Any(Old)) return (entities, relations);
        return (entities.Select(e =>
        {
            if (!Old(e)) return e;
            var a = e.CloneAttrs();
            // Only a missing shape is set to straight; one already named is kept.
            a["leaderShape"] ??= TagLeaders.Straight;
            a[TagLeaders.RevKey] = TagLeaders.Rev;
            return e.With(attrs: a);
        }).ToList(), relations);
    }
    static bool Old(Entity e) => TagHold.IsTag(e) && e.Attrs[TagLeaders.RevKey] == null;
}
