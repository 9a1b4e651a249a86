using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;
using System.Text.Json.Nodes;

namespace Zensaren.Rebar;

/// <summary>
/// The labels of reinforcement on a drawing: a bar's text, drawn beside its bars or along a run,
/// with a balloon and a leader where its style asks for them, and the command that records where
/// he has placed a label on a view.
/// </summary>
public static class RebarLabels
{
    /// <summary>The attrs key a view's label places live under.</summary>
    public const string ViewKey = "rebarLabels";

    /// <summary>The pen a leader, a tick and a panel border are drawn with, in mm.</summary>
    public const double LeaderWidth = 0.25;

    /// <summary>Each half of a leader's arrowhead tick, in mm.</summary>
    public const double TickMm = 2.0;

    /// <summary>A label's place on its view, if he has placed it: kept under its owner and key in
    /// the view's <c>rebarLabels</c> attr. <c>null</c> where he has not.</summary>
    public static LabelPlace? PlacedOn(Entity view, string owner, string key)
    {
        var all = view.Attrs[ViewKey] as JsonObject;
        return all is null ? null : LabelPlace.From(all[owner + ":" + key]);
    }

    /// <summary>The values a label's text is filled with — count, diameter, step, length, mark
    /// and steel.</summary>
    public static LabelFacts FactsOf(Entity e, RebarSpec s, RebarSettings st, string count, string? step = null) =>
        new(count, s.Diameter, step, RebarShapes.Length(s), RebarMarks.TextOf(st, e), e.Str("steel") ?? st.Steel, null);

    /// <summary>The text style one label is drawn with: the <c>style</c> of the part's own
    /// <c>label</c> attr, if it has one.</summary>
    public static JsonObject? StyleOf(Entity e)
    {
        var o = e.Attrs["label"] as JsonObject;   // owned by this module
        return o?["style"] as JsonObject;
    }

    /// <summary>Draws every label — along its run where its style asks for a string and it has
    /// one, else beside its bars — in mark order, and writes each label's data onto its mark:
    /// as the mark's own label, or as one of its labels with its owner and key.</summary>
    public static void Draw(ViewContext c, RebarSettings st, IReadOnlyList<LabelRequest> requests)
    {
        // Places the user has set are claimed before any label is drawn, so a label placed
        // automatically moves off them whatever order the labels are drawn in.
        var taken = requests.Where(r => r.Placed is { At: not null }).Select(r => r.Placed!.At!.Value).ToList();
        // Unnumbered marks (MarkNo <= 0) go last; the rest sort by the mark text's non-digit part,
        // ordinally, then by number, then by request order, so "B2" comes before "B10" and equal
        // requests keep the order they were given in.
        foreach (var r in requests.Select((r, i) => (r, i)).OrderBy(x => x.r.MarkNo <= 0 ? 1 : 0)
            .ThenBy(x => new string((x.r.MarkText ?? "").Where(ch => !char.IsDigit(ch)).ToArray()), StringComparer.Ordinal)
            .ThenBy(x => x.r.MarkNo).ThenBy(x => x.i).Select(x => x.r))
        {
            // A run label is drawn only when the style asks for "string" and the request carries a
            // string; a "string" style without one falls back to a label beside its bars.
            var data = r.String is not null && r.Style.Line == "string" ? DrawString(c, st, r, r.String) : DrawBeside(c, st, r, taken);
            if (data is not null)
            {
                var mk = r.Mark;
                mk.Data ??= new JsonObject();
                if (r.Own) mk.Data["label"] = data;
                else
                {
                    // Labels that are not the mark's own pile up in one array, each tagged with
                    // its owner and key so the places on the view can be matched to them again.
                    if (mk.Data["labels"] is not JsonArray arr) mk.Data["labels"] = arr = new JsonArray();
                    data["owner"] = r.Owner; data["key"] = r.Key; arr.Add(data);
                }
            }
        }
    }

    static JsonObject? DrawBeside(ViewContext c, RebarSettings st, LabelRequest r, List<Vec2> taken)
    {
        var mk = r.Mark;
        double row = (st.TextHeight + 2) * c.Mm;            // a text height and 2 mm between the rows it draws itself
        double bubble = st.Balloon / 2 * c.Mm;             // the balloon's radius
        bool ball = r.Style.ShowsBalloon(r.MarkNo);   // whether its style draws a balloon for this mark
        var saved = r.Placed ?? LabelPlace.None;

        // The extent of what it names, from its segments' ends and its dots.
        var op = r.Segments.SelectMany(s => (IEnumerable<Vec2>)[s.A, s.B]).Concat(r.Dots).ToList();
        // With neither segments nor dots there is nothing to measure, so nothing is drawn and the
        // mark gets no label data.
        if (op.Count == 0) return null;
        var (lo, hi) = (new Vec2(op.Min(p => p.X), op.Min(p => p.Y)), new Vec2(op.Max(p => p.X), op.Max(p => p.Y)));

        // Which side to speak of, and which way the strip of any beside-it property runs.
        string side = r.Style.Side is not "auto" ? r.Style.Side : r.AutoSide ?? (r.Along is null ? "right" : "above");
        var (along, ang, horiz) = Reading(r);

        // Where it begins: his own place if he has one, else just beyond its side, moved on
        // (at most 64 times) past the labels already there.
        Vec2 at;
        // A place the user has set is taken as it stands, with no clash check, so his labels can
        // overlap on purpose.
        if (saved.At is { } a) at = a;
        else
        {
            double off = r.Style.Offset * c.Mm + (ball ? bubble : 0);
            at = side switch { "below" => new Vec2((lo.X + hi.X) / 2, lo.Y - off), "left" => new Vec2(lo.X - off, (lo.Y + hi.Y) / 2), "right" => new Vec2(hi.X + off, (lo.Y + hi.Y) / 2), _ => new Vec2((lo.X + hi.X) / 2, hi.Y + off) };
            // A panel's text starts at its left edge; a horizontal one is centred on the line it names.
            if (!horiz && ball) at -= along * ((r.Text.Length * st.TextHeight * 0.3 + 0.5) * c.Mm);
            // A panel moves out on its own side. A label with no run direction always moves
            // downwards, so labels beside one another stack as rows.
            var shift = r.Along is not null ? side switch { "below" => new Vec2(0, -1), "left" => new Vec2(-1, 0), "right" => new Vec2(1, 0), _ => new Vec2(0, 1) } : new Vec2(0, -1);
            // The 64-pass cap keeps a crowded view from looping for ever; after the last pass the
            // label stays where it landed, overlap or not.
            for (int n = 0; n < 64; n++)
            {
                // Labels closer than one row, less 1%, count as clashing. The label jumps one row
                // beyond the clashing label furthest along the shift, so each pass clears every
                // label it hit.
                var clash = taken.Where(q => (q - at).Length < row * 0.99).ToList();
                if (clash.Count == 0) break; at = clash.OrderBy(q => Vec2.Dot(q - at, shift)).Last() + shift * row;
            }
        }
        // Whatever place was chosen, saved or found, is claimed so the labels drawn after this one
        // keep clear of it.
        taken.Add(at);

        var data = new JsonObject { ["at"] = Rebars.J(at) };           // where it was drawn
        if (ball)
        {
            Balloon(mk, st, at, bubble, r.Balloon, r.Color);
            // The leader's targets are worked out from the elbow if there is one, else from the
            // balloon, so the nearest point is nearest to where the line actually leaves.
            Leader(mk, c, r, at, bubble, saved.Elbow, Targets(r, saved.Elbow ?? at), data);
            // Only a horizontal label on the left runs its text leftwards from the balloon. Other
            // labels start at the balloon's edge plus 1 mm.
            bool away = horiz && side == "left";       // a horizontal label on the left runs its text leftwards
            var textAt = at + (away ? -along : along) * (bubble + 1.0 * c.Mm);
            mk.Text(new PenText(textAt, r.Text, st.TextHeight, ang, away ? "end" : "start", "middle"), r.Color);
        }
        else mk.Text(new PenText(at, r.Text, st.TextHeight, ang, !horiz ? "middle" : side == "left" ? "end" : side == "right" ? "start" : "middle", "middle"), r.Color);
        mk.Snaps.Add(at);
        return data;
    }

    static JsonObject? DrawString(ViewContext c, RebarSettings st, LabelRequest r, LabelString sp)
    {
        var mk = r.Mark;
        double bubble = st.Balloon / 2 * c.Mm;                        // the balloon's radius
        bool ball = r.Style.ShowsBalloon(r.MarkNo);   // whether its style draws a balloon for this mark
        var saved = r.Placed ?? LabelPlace.None;

        // Which side and how far off: by default the side its run faces, at the style's offset.
        double L = sp.Path.Length, s0 = L / 2;
        var t = sp.Path.TangentAt(s0);
        var nrm = t.Perp;
        string side = r.Style.Side is not "auto" ? r.Style.Side : r.AutoSide ?? (Math.Abs(t.X) >= Math.Abs(t.Y) ? "below" : "right");
        int sgn = Vec2.Dot(side switch { "above" => new Vec2(0, 1), "below" => new Vec2(0, -1), "left" => new Vec2(-1, 0), _ => new Vec2(1, 0) }, nrm) >= 0 ? 1 : -1;
        // A stored offset overrides the style's. The baseline sits that many mm beyond the
        // string's far extent (Hi) or near extent (Lo), on the side whose normal agrees with the
        // chosen side.
        double off = saved.Offset ?? r.Style.Offset, H = sgn > 0 ? sp.Hi + off * c.Mm : sp.Lo - off * c.Mm;
        var run = sp.Path.Line(0, L, H);
        mk.Polyline(run, false, "Adnotatii", LeaderWidth, r.Color, null);

        // A tick across the baseline at each of its nodes — both ends and every station.
        var nodes = new List<double>();
        foreach (var sn in sp.Stations.Concat([0, L]).OrderBy(s => s))
            if (nodes.Count == 0 || sn - nodes[^1] > 1e-6) nodes.Add(sn);
        foreach (var sn in nodes)
        {
            var qp = sp.Path.At(sn, H);
            var u = sp.Path.TangentAt(sn).Perp;
            mk.Line(qp - u * (1 * c.Mm), qp + u * (1 * c.Mm), "Adnotatii", LeaderWidth, r.Color, null);
        }

        // The text, upright where it lies, just off the middle of the baseline.
        var bl = t; if (bl.X < -1e-9 || (Math.Abs(bl.X) < 1e-9 && bl.Y < 0)) bl = -bl;
        double ang = Math.Atan2(bl.Y, bl.X) * 180 / Math.PI;
        var mid = sp.Path.At(s0, H);
        var b = mid + bl.Perp * (1 * c.Mm);
        var data = new JsonObject();

        Vec2 x;
        if (ball)
        {
            // His own place is the balloon's.
            x = saved.At ?? new Vec2(sp.Path.At(0, H).X, sp.Path.At(0, H).Y) - sp.Path.TangentAt(0) * bubble;
            Balloon(mk, st, x, bubble, r.Balloon, r.Color);
            // The leader runs to the point of the baseline nearest the user's elbow, or nearest
            // the balloon when he has none.
            var elbow = RebarModule.Nearest(run, saved.Elbow ?? x, run[0]);    // the baseline's point nearest his elbow, or the balloon
            Leader(mk, c, r, x, bubble, saved.Elbow, [elbow], data);
            mk.Text(new PenText(b, r.Text, st.TextHeight, ang, "middle", "bottom"), r.Color);
        }
        else
        {
            x = saved.At ?? b;
            mk.Text(new PenText(x, r.Text, st.TextHeight, ang, "middle", "bottom"), r.Color);
        }
        data["at"] = Rebars.J(x);
        // The midpoint, the outward normal, the offset rounded to 2 and the mm scale are saved for
        // a later gesture that sets a new offset.
        data["string"] = new JsonObject { ["mid"] = Rebars.J(mid), ["dir"] = Rebars.J(nrm * sgn), ["offset"] = Math.Round(off, 2), ["mm"] = c.Mm };
        mk.Snaps.Add(x); mk.Snaps.AddRange(run);
        return data;
    }

    /// <summary>A label reads at its style's angle, along its line where the style says so, else
    /// horizontally — turned so that it reads left to right. Returns the direction it is spoken
    /// in, the angle its text is drawn at, and whether it is horizontal.</summary>
    static (Vec2 along, double angle, bool horizontal) Reading(LabelRequest r)
    {
        Vec2 a = LabelStyle.AngleOf(r.Style.Direction) is { } g ? new Vec2(Math.Cos(g * Math.PI / 180), Math.Sin(g * Math.PI / 180))
            : (r.Style.Direction == "along" ? r.Along : null) ?? new Vec2(1, 0);
        if (a.X < -1e-9 || (Math.Abs(a.X) < 1e-9 && a.Y < 0)) a = -a;            // lies the way it can be read
        var ang = Math.Atan2(a.Y, a.X) * 180 / Math.PI;
        return (a, ang, Math.Abs(ang) < 1e-9);
    }

    static void Balloon(ViewMark mk, RebarSettings st, Vec2 at, double r0, string mark, string color)
    {
        mk.Polyline(ViewMark.Circle(at, r0), true, "Adnotatii", 0.35, color);
        // Marks of up to 2 characters use the full text height. Longer ones shrink to fit: for a 5
        // mm balloon and a 4-character mark, 0.85·5/(0.6·4) ≈ 1.77 mm, never more than the text
        // height.
        mk.Text(new PenText(at, mark, mark.Length <= 2 ? st.TextHeight : Math.Min(st.TextHeight, 0.85 * st.Balloon / (0.6 * mark.Length)), 0, "middle", "middle", Bold: true), color);
    }

    /// <summary>How a balloon leads to what it numbers: not at all where its style says none;
    /// else through his elbow, where he has placed one, or straight to each target, starting at
    /// the balloon's edge. The elbow, or the leader's midpoint, is written into the label's data.</summary>
    static void Leader(ViewMark mk, ViewContext c, LabelRequest r, Vec2 at, double r0, Vec2? elbow, IReadOnlyList<Vec2> targets, JsonObject data)
    {
        if (r.Style.Leader == "none" || targets.Count == 0) return;
        double gap = r0 + 0.5 * c.Mm;                                          // no line under the balloon it ends in
        if (elbow is { } e)
        {
            // Lines start on the balloon's circle, not at its centre. A segment no longer than
            // radius + 0.5 mm is left out.
            if ((e - at).Length > gap) mk.Line(at + (e - at).Normalized() * r0, e, "Adnotatii", LeaderWidth, r.Color);
            foreach (var t in targets) if ((t - e).Length > 1e-9) mk.Line(e, t, "Adnotatii", LeaderWidth, r.Color);
            data["elbow"] = Rebars.J(e);
        }
        else
        {
            foreach (var t in targets) if ((t - at).Length > gap) mk.Line(at + (t - at).Normalized() * r0, t, "Adnotatii", LeaderWidth, r.Color);
            var centre = new Vec2(targets.Average(t => t.X), targets.Average(t => t.Y));
            // The saved leader point is midway between the balloon's edge and the targets'
            // centroid, and it is written only when a line that long exists.
            if ((centre - at).Length > gap) data["leader"] = Rebars.J(((at + (centre - at).Normalized() * r0 + centre) * 0.5));
        }
    }

    /// <summary>Where a balloon's leader runs to: every dot, in a deterministic order, where the
    /// style asks for each — more than sixteen thinned to the first, the middle and the last —
    /// else the one point of its geometry nearest to where the leader starts.</summary>
    static List<Vec2> Targets(LabelRequest r, Vec2 from)
    {
        if (r.Style.Leader == "each" && r.Dots.Count > 0)
        {
            var list = r.Dots.OrderBy(d => d.X).ThenBy(d => d.Y).ToList();
            if (list.Count <= 16) return list;
            // A long row of dots keeps three leaders (first, middle and last after sorting by X
            // then Y), so the view does not fill with lines.
            return [list[0], list[list.Count / 2], list[^1]];
        }
        return [Nearest(r.Segments, r.Dots, from)];
    }

    static Vec2 Nearest(IReadOnlyList<(Vec2 A, Vec2 B)> segments, IReadOnlyList<Vec2> dots, Vec2 p)
    {
        // The first dot, or the first segment's start, is the first guess. This assumes dots or
        // segments exist, as DrawBeside's early return ensures.
        Vec2 best = dots.Count > 0 ? dots[0] : segments[0].A; double d = (best - p).Length;
        foreach (var q in dots) if ((q - p).Length < d) { d = (q - p).Length; best = q; }
        foreach (var s in segments) { var n = RebarModule.Nearest([s.A, s.B], p, s.A); if ((n - p).Length < d) { d = (n - p).Length; best = n; } }
        return best;
    }

    /// <summary>The style a gesture's outward direction asks for.</summary>
    public static string SideOf(Vec2 outward) =>
        Math.Abs(outward.X) > Math.Abs(outward.Y) ? (outward.X > 0 ? "right" : "left") : (outward.Y > 0 ? "above" : "below");

    /// <summary>A panel of beside-them labels lies along the longest of the geometry's runs.</summary>
    public static Vec2? AlongOf(IReadOnlyList<(Vec2 A, Vec2 B)> segments)
    {
        if (segments.Count == 0) return null;
        var s = segments.MaxBy(s => (s.B - s.A).Length);
        // The longest run gives the direction. A zero-length run gives none.
        return (s.B - s.A).Length < 1e-9 ? null : (s.B - s.A).Normalized();
    }

    /// <summary>Gives a label a place on a view: the request's fields are written over its
    /// previous place, under the label's owner and key; a place left empty is removed.</summary>
    public static void Place(ICommandContext ctx, JsonObject a)
    {
        var view = Zensaren.Platform.Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("A label is placed on a view.");
        string? owner = (string?)a["owner"], key = (string?)a["key"];
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(key)) throw new CommandException("Say whose label it is (owner) and which (key).");
        var attrs = view.CloneAttrs();
        // The attrs are cloned, so the view is changed only through the Replace at the end.
        var all = attrs[ViewKey] as JsonObject ?? (JsonObject)(attrs[ViewKey] = new JsonObject());
        string slot = owner + ":" + key;
        // The previous place, which the request's fields are written over.
        var fold = LabelPlace.From(all[slot])?.ToJson() ?? new JsonObject();
        LabelPlace.Write(fold, a);
        // New fields are merged over the old place. An emptied slot is removed, and so is an
        // emptied map, so no empty entries are left behind.
        if (fold.Count > 0) all[slot] = fold; else all.Remove(slot);
        if (all.Count == 0) attrs.Remove(ViewKey);
        ctx.Replace(view.With(attrs: attrs));
    }
}
