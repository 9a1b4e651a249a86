using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>The steel detailing views: the column base (anchor) plan
/// with its list of base kinds, and the portal-frame elevation of one
/// gridline.</summary>
public static class SteelDrawings
{
    public const string AnchorKey = "steelAnchors";
    public const string FrameKey = "steelFrame";
    public const string FrameIndexKey = "steelFrameIndex";

    public static void Register(IModuleRegistry r)
    {
        r.Command("anchorPlan", "Anchor plan", (ICommandContext ctx, JsonObject a) =>
            new JsonObject { ["id"] = AnchorPlan(ctx, (string?)a["id"]) });
        r.Command("frameView", "Frame elevation", (ICommandContext ctx, JsonObject a) =>
            new JsonObject { ["id"] = FrameView(ctx, (string?)a["id"], (int?)Json.Number(a["frame"])) });
        r.Service<IElementViewRoles>(new SteelViewRoles());
        r.Service<IScheduleSource>(new SteelMembersSchedule());
        SteelMembersSchedule.RegisterTemplate(r);
        r.Service<IViewAnnotations>(new SteelViewMarks());
    }

    public static string AnchorPlan(ICommandContext ctx, string? id)
    {
        var hall = HallFor(ctx.Model, id);
        // One anchor plan per hall: an existing view tagged with the hall's id is returned, not
        // duplicated.
        var existing = ctx.Model.OfClass("ZensarenView")
            .FirstOrDefault(v => v.Str(AnchorKey) == hall.Id);
        if (existing is not null) return existing.Id;
        var store = StoreyOf(ctx.Model, hall);
        var attrs = new JsonObject
        {
            ["kind"] = "plan", ["scale"] = 50, ["storeyId"] = store.Id,
            ["cutHeight"] = 0.12, ["discipline"] = "Structure", [AnchorKey] = hall.Id
        };
        var view = new Entity(ctx.NewId(), "ZensarenView", $"Anchor plan · {hall.Name}", attrs);
        ctx.Add(view);
        return view.Id;
    }

    /// <summary>The gridline elevation of a hall. <paramref name="id"/>
    /// names the hall or any of its members; with no number the frame is
    /// the named member's own, else the second gridline where the hall has
    /// two bays or more.</summary>
    public static string FrameView(ICommandContext ctx, string? id, int? frame)
    {
        var hall = HallFor(ctx.Model, id);
        var spec = Halls.SpecOf(hall);
        // An explicit frame number wins; otherwise the named member's own frame, then index 1 (the
        // second gridline) when there are two or more bays, else 0.
        var i = (frame - 1) ?? (id is not null && ctx.Model.Get(id)?.Str("hallRole") is { } role
            && Halls.FrameOf(role) is { } onFrame ? onFrame
            : spec.Bays.Count >= 2 ? 1 : 0);
        // Indices run 0 to Bays.Count, one station per gridline, so a hall of n bays has n + 1
        // frames; the message shows them 1-based.
        if (i < 0 || i > spec.Bays.Count)
            throw new CommandException($"The hall has frames 1 to {spec.Bays.Count + 1}.");
        var existing = ctx.Model.OfClass("ZensarenView")
            .FirstOrDefault(v => v.Str(FrameKey) == hall.Id && (int)v.Num(FrameIndexKey) == i);
        if (existing is not null) return existing.Id;
        var y = spec.Stations[i];
        // Across the site, half a metre before the station.
        var left = Halls.Plan(spec, -2.5, y - 0.5);
        var right = Halls.Plan(spec, spec.Span + 2.5, y - 0.5);
        var attrs = new JsonObject
        {
            ["kind"] = "section", ["scale"] = 50, ["discipline"] = "Structure",
            ["depth"] = 1.0, [FrameKey] = hall.Id, [FrameIndexKey] = i
        };
        var ends = new JsonObject
        {
            ["start"] = new JsonArray(left.X, left.Y),
            ["end"] = new JsonArray(right.X, right.Y)
        };
        SectionPaths.Set(ctx.Model, ctx.Services, attrs, ends, true);
        var view = new Entity(ctx.NewId(), "ZensarenView", $"Frame {i + 1} · {hall.Name}", attrs);
        ctx.Add(view);
        return view.Id;
    }

    /// <summary>The hall a command names: itself, or one of its members
    /// (through which the hall is always recoverable). Unnamed, the model's
    /// one hall.</summary>
    public static Entity HallFor(IModelView m, string? id)
    {
        if (id is not null)
        {
            var e = m.Get(id);
            if (e is not null && e.Class == "ZensarenSteelHall") return e;
            // A member id is resolved to its hall only when the entity exists; an id that names
            // nothing falls through to the single-hall lookup below.
            var h = e is null ? null : Halls.HallOfMember(m, id);
            if (h is not null) return h;
        }
        var all = m.OfClass("ZensarenSteelHall").ToList();
        // Without a usable id the model must hold exactly one hall; none or several is an error
        // rather than a guess.
        if (all.Count != 1)
            throw new CommandException(all.Count == 0
                ? "The model has no portal frame hall."
                : "Select a hall, or one of its members.");
        return all[0];
    }

    private static Entity StoreyOf(IModelView m, Entity hall)
    {
        var id = (string?)hall.Attrs["storeyId"];
        // The hall's own storey is used only when it names an IfcBuildingStorey; otherwise the
        // first storey found under any member, and last the model's first storey.
        if (id is not null && m.Get(id) is { Class: "IfcBuildingStorey" } s) return s;
        var under = Halls.Members(m, hall.Id).Values.Select(x => Spatial.StoreyOf(m, x.Id))
            .OfType<Entity>().FirstOrDefault();
        return under ?? Spatial.Storeys(m).First();
    }

    /// <summary>A horizontal position on the site to the hall's own
    /// down-the-building axis (metres; 0 on the first column line).</summary>
    private static double Hx(HallSpec s, Vec2 p)
        => Vec2.Dot(p - new Vec2(s.X, s.Y),
            new Vec2(Math.Cos(s.Angle * Math.PI / 180), Math.Sin(s.Angle * Math.PI / 180)));

    /// <summary>A site position on the building's side axis.</summary>
    private static double Hy(HallSpec s, Vec2 p)
        => Vec2.Dot(p - new Vec2(s.X, s.Y),
            new Vec2(-Math.Sin(s.Angle * Math.PI / 180), Math.Cos(s.Angle * Math.PI / 180)));

    /// <summary>The as-built column bases of a hall: one per foundation
    /// stub, in plan-survey order (south to north, west to east), with
    /// the drawn list's columns.</summary>
    public sealed record BaseInfo(Entity Node, double X, double Y, List<Vec2> Anchors,
        string Key, string Kind, string Plate, string Anchor, string Grade, string Grout);

    public static List<BaseInfo> Bases(IModelView m, Entity hall)
    {
        var s = Halls.SpecOf(hall);
        var bases = new List<BaseInfo>();
        foreach (var n in Halls.Nodes(m, hall.Id).Values.Where(n => SteelNodes.KindOf(n) == "base"))
        {
            var joined = SteelNodes.MembersOf(n);
            if (joined.Count == 0) continue;
            // The base is placed on the first joined member's axis start, so a base whose column
            // is gone or has no axis is left out entirely.
            var col = m.Get(joined[0].Id); if (col is null) continue;
            var axis = MemberAxes.Of(m, col); if (axis is null) continue;
            var built = SteelNodes.Build(m, n);
            // The bolts read off the model: each anchor stub, at its top.
            var anchors = built.Parts.Where(p => SteelNodes.PropertyValue(p.Properties ?? [], "Part") == "Anchor")
                .Select(p =>
                {
                    var top = p.Solid.Vertices.Max(v => v.Z);
                    // Vertices within 1e-6 of the highest Z form the stub's top face; averaging
                    // them gives the bolt centre even when the top is a polygon with many
                    // vertices.
                    var ctr = p.Solid.Vertices.Where(v => v.Z > top - 1e-6).ToList();
                    var at = new Vec2(ctr.Average(v => v.X), ctr.Average(v => v.Y));
                    return new Vec2(Hx(s, at), Hy(s, at)); // hall's own view
                }).ToList();
            string Size(string part) => built.Parts
                .Where(p => SteelNodes.PropertyValue(p.Properties ?? [], "Part") == part)
                .Select(p => SteelNodes.PropertyValue(p.Properties, "Size")).FirstOrDefault() ?? "";
            var plate = built.Parts.FirstOrDefault(p => p.Name == "Base plate") is { } bp
                ? SteelNodes.PropertyValue(bp.Properties, "Size") : "";
            var group = anchors.Count > 0 ? $"{anchors.Count} × {Size("Anchor")} {built.Spec.Anchor}" : "";
            // Invariant culture keeps the grout figure free of locale separators, since it feeds
            // both the key and the table.
            var grout = Math.Round(built.Spec.Grout * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The key joins every listed column with "|", so two bases group together only when
            // all five drawn values match as text; grout is rounded to whole millimetres first, so
            // 0.0249 and 0.025 m both read "25".
            var key = string.Join("|", built.Spec.Base, plate, group, built.Spec.Grade, grout);
            bases.Add(new BaseInfo(n, Hx(s, axis.Start.Xy), Hy(s, axis.Start.Xy),
                anchors, key, built.Spec.Base, plate, group, built.Spec.Grade, grout));
        }
        // Bases are sorted by Y then X, each rounded to 3 decimals (millimetres), so columns on
        // the same gridline sort by X even when survey noise differs in the fourth place;
        // BaseMarks relies on this order to number types.
        return bases.OrderBy(x => Math.Round(x.Y, 3)).ThenBy(x => Math.Round(x.X, 3)).ToList();
    }

    /// <summary>Each distinct base type's keynote letter: B1, B2, ... in
    /// plan-survey order, the first base of each type naming it.</summary>
    public static Dictionary<string, string> BaseMarks(IEnumerable<BaseInfo> bases)
    {
        var marks = new Dictionary<string, string>();
        foreach (var b in bases)
            if (!marks.ContainsKey(b.Key)) marks[b.Key] = $"B{marks.Count + 1}";
        return marks;
    }

    private static string Mm(double m)
        => Zensaren.Model.Numbers.Mm(m);

    /// The anchor plan's annotations, drawn where the model says they are:
    /// each anchor bolt, its group dimensioned from the column, a keynote on
    /// each kind of column base, and the base plan's list beside it.
    internal static IEnumerable<ViewMark> AnchorMarks(ViewContext context)
    {
        if (context.View.Str(AnchorKey) is not { } hallId || context.Model.Get(hallId) is not { Class: "ZensarenSteelHall" } hall)
            yield break;
        var spec = Halls.SpecOf(hall);
        var level = StoreyOf(context.Model, hall).Num("elevation");
        double mmScale = context.Mm;
        var text = Standards.ResolveText(context.Book, new JsonObject());
        var bases = Bases(context.Model, hall);
        var marks = BaseMarks(bases);
        var mark = new ViewMark(hallId);
        // Each bolt drawn as a circle with a cross through it.
        foreach (var b in bases)
        {
            var bolt = SteelNodes.Spec(context.Model, b.Node).Bolt;
            foreach (var a in b.Anchors)
            {
                var q = pc(a.X, a.Y);
                mark.Polyline(ViewMark.Circle(q, bolt / 2), true, "ANNOTATION", 0.25);
                mark.Line(q - new Vec2(bolt, 0), q + new Vec2(bolt, 0), "ANNOTATION", 0.13)
                  .Line(q - new Vec2(0, bolt), q + new Vec2(0, bolt), "ANNOTATION", 0.13);
            }
            // A base with no anchors draws no bolts and gets no mark or dimension, yet still
            // counts in the table.
            if (b.Anchors.Count == 0) continue;
            var xs = b.Anchors.Select(p => p.X).ToList();
            var ys = b.Anchors.Select(p => p.Y).ToList();
            // Offsets point away from the hall's middle, so dimensions and marks of edge bases
            // fall outside the frame rather than over it.
            int sx = b.X < spec.Span / 2 ? -1 : 1, sy = b.Y < spec.Length / 2 ? -1 : 1;
            // Reach is the farthest bolt from the column axis plus 0.2 m clearance; dimensions
            // then sit a further 5 sheet mm out.
            double dx = xs.Max(x => Math.Abs(x - b.X)) + 0.2, dy = ys.Max(y => Math.Abs(y - b.Y)) + 0.2;
            PostDim(xs, b.X, false, b.Y + sy * (dy + 5 * mmScale));
            PostDim(ys, b.Y, true, b.X + sx * (dx + 5 * mmScale));
            // The base's mark, set clear of its dimensions.
            mark.Text(new PenText(pc(b.X + sx * (dx + 9 * mmScale), b.Y - sy * (dy + 2 * mmScale)),
                marks[b.Key], text.Height * 1.2, 0, "middle", "middle", true, text.Font), "#000000");
        }
        // Column gridlines and spacing beneath the plan.
        double off = 1.2 + 14 * mmScale;
        Dim(spec.Stations, true, -off);
        Dim([0, spec.Span], false, -off);
        // The base list, to the plan's right.
        double row = Math.Max(text.Height * 2.2, 6) * mmScale;
        var at = pc(spec.Span + off + 2, spec.Length);
        double[] cols = [0, 14, 28, 44, 96, 124, 140];
        // Table width is the last column's start plus 18 sheet mm for its contents.
        double w = cols[^1] + 18;
        string[] head = ["Base", "Count", "Kind", "Plate", "Anchors", "Grade", "Grout"];
        var tab = new List<string[]> { head };
        foreach (var (key, baseMark) in marks)
        {
            var b = bases.First(x => x.Key == key);
            tab.Add([baseMark, bases.Count(x => x.Key == key).ToString(System.Globalization.CultureInfo.InvariantCulture),
                b.Kind, b.Plate, b.Anchor, b.Grade, $"{b.Grout} mm"]);
        }
        for (int r = 0; r < tab.Count; r++)
        {
            double yy = at.Y - r * row;
            for (int i = 0; i < cols.Length; i++)
                mark.Text(new PenText(new Vec2(at.X + (cols[i] + 1.5) * mmScale, yy - row * 0.7),
                    tab[r][i], text.Height * 0.8, 0, "start", "bottom", r == 0, text.Font), "#000000");
            mark.Line(new Vec2(at.X, yy - row), new Vec2(at.X + w * mmScale, yy - row),
                "ANNOTATION", r == 0 ? 0.35 : 0.13);
        }
        mark.Polyline(new[] { at, new Vec2(at.X + w * mmScale, at.Y), new Vec2(at.X + w * mmScale, at.Y - tab.Count * row),
            new Vec2(at.X, at.Y - tab.Count * row) }, true, "ANNOTATION", 0.35);
        mark.Text(new PenText(new Vec2(at.X, at.Y + 2 * mmScale), "Column bases · " + hall.Name,
            text.Height, 0, "start", "bottom", true, text.Font), "#000000");
        {
            yield return mark;
        }

        // A plan position in the hall's own axes, on the sheet.
        Vec2 pc(double x, double y) => context.Map(Halls.Plan(spec, x, y), level);

        // A chain of dimensions along (or across) the hall, on the line at
        // the given offset.
        void Dim(IEnumerable<double> values, bool along, double at,
            string color = "#000000", string prefix = "")
        {
            // Points are rounded to 0.1 mm and deduplicated, so a bolt lying on the axis adds no
            // zero-length segment; fewer than two points draws nothing.
            var pts = values.Select(x => Math.Round(x, 4)).Distinct().OrderBy(t => t).ToList();
            if (pts.Count < 2) return;
            Vec2 P(double t) => along ? pc(at, t) : pc(t, at);
            var a = P(pts[0]); var b = P(pts[^1]);
            mark.Line(a, b, "DIMENSION", 0.18, color);
            // One shared line, a stroke at each point.
            var dir = (b - a).Normalized();
            // The tick runs at 45° between the line and its normal, 1.2 sheet mm each way.
            var ext = (dir + dir.Perp).Normalized() * (1.2 * mmScale);
            foreach (var t in pts) mark.Line(P(t) - ext, P(t) + ext, "DIMENSION", 0.25, color);
            double ang = Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI;
            double rot = Standards.ReadableDeg(ang);
            // Flip is true when the readable rotation differs from the line's own direction by
            // more than 90°, i.e. text was turned round; the outside label then anchors at its end
            // so it still grows away from the chain.
            bool flip = Math.Abs(((ang - rot + 540) % 360) - 180) > 90;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // With three or more points, alternate segments set their text below the line so
                // short neighbouring figures do not collide.
                bool height = pts.Count > 2 && i % 2 == 1;
                var label = prefix + Mm(pts[i + 1] - pts[i]);
                var ends = P(pts[i + 1]) - P(pts[i]);
                // The last segment, too short to carry its own number, has
                // it run out past its end along the dimension line.
                var (txt, anchor) = ends.Length / mmScale < 1.2 * label.Length * text.Height * 0.8 * 0.6 && i == pts.Count - 2
                    ? (P(pts[i + 1]) + dir * (3 * mmScale), flip ? "end" : "start")
                    : ((P(pts[i]) + P(pts[i + 1])) * 0.5, "middle");
                mark.Text(new PenText(txt + dir.Perp * ((height ? -1 : 1) * 0.8 * mmScale),
                    label, text.Height * 0.8, rot, anchor, height ? "top" : "bottom", false, text.Font), color);
            }
        }

        // An anchor group's offsets from the column axis.
        void PostDim(List<double> ps, double axis, bool along, double line)
        {
            void D(IEnumerable<double> v, double at, string prefix = "") =>
                Dim(v, along, at, "#1f4e8c", prefix);
            // A group symmetric about the axis reads as one ±N.
            bool signed = Math.Abs(ps.Max() - axis - (axis - ps.Min())) < 1e-4 && ps.Max() - axis > 1e-4;
            if (signed) { D([axis, ps.Max()], line, "±"); return; }
            // Otherwise the axis is a point of the chain, so each bolt's offset is measured from
            // the column line.
            D([axis, .. ps], line);
        }
    }

    /// The frame elevation's annotations: the span (and its halves at the
    /// apex) beneath the frame, the eaves and apex heights beside it, and a
    /// title naming the sections and the pitch.
    internal static IEnumerable<ViewMark> FrameMarks(ViewContext context)
    {
        if (context.View.Str(FrameKey) is not { } hallId || context.Model.Get(hallId) is not { Class: "ZensarenSteelHall" } hall)
            yield break;
        var spec = Halls.SpecOf(hall);
        var index = (int)context.View.Num(FrameIndexKey);
        // A stored index outside the hall's current frames, e.g. after bays were removed, draws
        // nothing instead of failing.
        if (index < 0 || index > spec.Bays.Count)
            yield break;
        var level = StoreyOf(context.Model, hall).Num("elevation");
        var station = spec.Stations[index];
        double mmScale = context.Mm;
        var text = Standards.ResolveText(context.Book, new JsonObject());
        var mark = new ViewMark(hallId);
        double below = -0.6 - 6 * mmScale;
        // A mono-pitch frame has no apex, so the span chain and the height chain each have one
        // segment; a duopitch frame splits at ApexX and adds the apex height.
        IReadOnlyList<(double, double)> across = spec.Mono
            ? [(0, below), (spec.Span, below)]
            : [(0, below), (spec.ApexX, below), (spec.Span, below)];
        Dim(across);
        // The overall span is repeated 8 sheet mm further out so the total reads beside its
        // halves.
        Dim([(0, below - 8 * mmScale), (spec.Span, below - 8 * mmScale)]);
        // The height chain sits 0.6 m plus 6 sheet mm clear of the column's outer face.
        double side = -spec.Column.Depth / 2 - 0.6 - 6 * mmScale;
        IReadOnlyList<(double, double)> up = spec.Mono
            ? [(side, 0), (side, spec.Eaves)]
            : [(side, 0), (side, spec.Eaves), (side, spec.ApexHeight)];
        Dim(up);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        mark.Text(new PenText(Pt(spec.Span / 2, spec.ApexHeight + 0.4),
            $"Frame {index + 1} · {spec.Column.Label} / {spec.Rafter.Label} · {spec.Pitch.ToString("0.#", inv)}°",
            text.Height, 0, "middle", "bottom", true, text.Font), "#000000");
        yield return mark;

        // Elevation coordinates: across the hall from its first column line,
        // up above the storey (metres).
        Vec2 Pt(double x, double z)
        {
            var p = Halls.Plan(spec, x, station);
            return context.Map(new Vec3(p.X, p.Y, level + z));
        }

        void Dim(IReadOnlyList<(double, double)> pts)
        {
            Vec2 P((double, double) t) => Pt(t.Item1, t.Item2);
            var a = P(pts[0]); var b = P(pts[^1]);
            mark.Line(a, b, "DIMENSION", 0.18, "#000000");
            var dir = (b - a).Normalized();
            var ext = (dir + dir.Perp).Normalized() * (1.2 * mmScale);
            double rot = Standards.ReadableDeg(Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI);
            foreach (var t in pts) { var q = P(t); mark.Line(q - ext, q + ext, "DIMENSION", 0.25, "#000000"); }
            for (int k = 0; k + 1 < pts.Count; k++)
            {
                var run = P(pts[k + 1]) - P(pts[k]);
                double dist = run.Length;
                mark.Text(new PenText((P(pts[k]) + P(pts[k + 1])) * 0.5 + dir.Perp * (0.8 * mmScale),
                    Mm(dist), text.Height * 0.8, rot, "middle", "bottom", false, text.Font), "#000000");
            }
        }
    }
}
