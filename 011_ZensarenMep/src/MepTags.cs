using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using IEntity = Zensaren.Model.Entity;
using IModelView = Zensaren.Model.IModelView;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Views = Zensaren.Platform.Views;

namespace Zensaren.Mep;

/// <summary>Tags for run plans (`mep-run`, `mep-rise`, `mep-terminal` line tags): derived fields that
/// the user puts where he likes, and a command that tags systems' runs and nodes on a plan.</summary>
public static class MepTags
{
    public const string RunType = "mep-run";
    public const string RiseType = "mep-rise";
    public const string TerminalType = "mep-terminal";

    public static readonly IReadOnlyList<TagType> Types = new TagType[]
    {
        new(RunType, "MEP run", "{mepSize}|{mepSlope}", [], "box", "", "mm", 6,
            "standard", "across", null, null, null, null, null, null, null, "elbow", "none"),
        new(RiseType, "MEP rise / drop", "{mepRise}", [], "box", "", "mm", 6, "standard", "across"),
        new(TerminalType, "MEP terminal", "{mepDutyText}", [], "box", "", "mm", 6, "standard", "across")
    };

    /// <summary>The run's size band, `PP-R 20, Ø125` or `Ø200×300`: an air run with a height of its own is
    /// written as a rectangle, one without as a round duct. Null off a run.</summary>
    public static string? Size(IModelView m, IEntity e)
    {
        if (!Runs.IsRun(e)) return null;
        var setting = Runs.SettingOf(m, e);
        if (Services.IsAir(setting.Service))
        {
            double width = setting.Size;
            return e.NumOrNull("height") is { } height ? Mm(width) + "×" + Mm(height) : "Ø" + Mm(width);
        }
        var material = RunMaterials.Of(setting.Service, setting.Material).Short;
        return material.Length > 0 ? material + " " + Mm(setting.Size) : Mm(setting.Size);
    }

    /// <summary>The fall, `i=2 %`, or the empty string for a set-level run that has none.</summary>
    public static string? Slope(IModelView m, IEntity e)
    {
        if (!Runs.IsRun(e)) return null;
        double fall = Runs.SettingOf(m, e).Slope;
        // A fall of 1e-9 or less counts as flat and gives an empty string, which the tag layout
        // drops as a line.
        return fall <= 1e-9
            ? ""
            : "i=" + (Math.Round(fall * 100, 1).ToString("0.#", CultureInfo.InvariantCulture)) + " %";
    }

    /// <summary>A level, parcel style: `+3.00`, `-1.50`, `±0.00`.</summary>
    public static string Level(double z)
    {
        double r = Math.Round(z, 2);
        // Anything that rounds to zero is shown as ±0.00, so -0.004 does not print as -0.00.
        return Math.Abs(r) < 0.005 ? "±0.00"
            : (r > 0 ? "+" : "") + r.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>A rise/drop's target and direction: `↑ +2.40`, `↓ +0.50` - where the stub goes and which way,
    /// so the plan says it without the section view. Null off a rise node.</summary>
    public static string? Rise(IModelView m, IEntity e)
    {
        if (!Nodes.IsNode(e) || Nodes.RoleOf(e) is not { IsRise: true }) return null;
        // The start level is the storey's height plus the node's elevation for its role. The arrow
        // compares this with the target, and an equal target reads as up.
        double from = Nodes.StoreyZ(m, e) + Nodes.Elevation(e, Nodes.RoleOf(e));
        double target = Nodes.RiseTop(m, e);
        return (target >= from ? "↑ " : "↓ ") + Level(target);
    }

    /// <summary>A fixture's power or flow, `P=1200 W`, the element's own number before the role's. Null off a
    /// node with a role, or for a zero duty or a duty without a unit.</summary>
    public static string? Duty(IModelView m, IEntity e)
    {
        if (!Nodes.IsNode(e) || Nodes.RoleOf(e) is not { } role) return null;
        // The element's own duty overrides the role's. A stored value of zero still counts and
        // then hides the tag text.
        double value = e.NumOrNull("duty") ?? role.Duty;
        if (value <= 0 || role.DutyUnit is not { Length: > 0 } unit) return null;

        // Large wattages switch to kilowatts, e.g. 12500 W becomes P=12.5 kW. Values below 10000
        // stay in W.
        if (unit == "W" && value >= 10000) { value /= 1000; unit = "kW"; }
        var number = value.ToString("0.###", CultureInfo.InvariantCulture);
        return unit switch
        {
            "W" or "kW" => "P=" + number + " " + unit,
            "L/s" or "m³/h" or "L/h" => "Q=" + number + " " + unit,
            _ => number + " " + unit
        };
    }

    private static string Mm(double metres) => Math.Round(metres * 1000, 1).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Adds the derived fields a run lays down to each of the given value classes.</summary>
    public static void RegisterFields(IEnumerable<string> classes)
    {
        foreach (string cls in classes)
        {
            DerivedFields.Add(cls, new DerivedField("mepSize", "MEP: a run's material and size (PP-R 20, Ø125)", Size));
            DerivedFields.Add(cls, new DerivedField("mepSlope", "MEP: a run's fall (i=2 %), where it falls", Slope));
            DerivedFields.Add(cls, new DerivedField("mepRise", "MEP: where a rise goes (↑ +2.40)", Rise));
            DerivedFields.Add(cls, new DerivedField("mepDutyText", "MEP: a terminal's power or flow (P=1200 W)", Duty));
        }
    }

    /// <summary>Adds the MEP tag types to a project that does not have them yet - any missing id - so an
    /// existing project gets them on its first tag job.</summary>
    public static void EnsureTypes(ICommandContext ctx)
    {
        var book = DraftingResources.Book(ctx.Model);
        // Matched by id only, so a project type with one of these ids is kept as it stands, even
        // if it differs.
        var missing = Types.Where(t => book.TagTypes.All(x => x.Id != t.Id)).ToList();
        if (missing.Count == 0) return;

        var byName = Standards.ToJson(book);
        var list = byName["tagTypes"] as JsonArray ?? new JsonArray();
        foreach (var type in missing)
            list.Add(JsonSerializer.SerializeToNode(type, DrawingJson.Default.TagType));
        byName["tagTypes"] = list;
        DraftingResources.Write(ctx, byName);
    }

    /// <summary>Tags a set of systems' placed runs and nodes on a plan (not the ones already tagged). Returns
    /// how many were tagged.</summary>
    public static int TagSystem(ICommandContext ctx, IEntity view, IReadOnlyList<IEntity> systems)
    {
        var m = ctx.Model;
        // A view with no kind is treated as a plan. It still needs a storey, because runs and
        // nodes are filtered by storey.
        if (view.Str("kind") is not ("plan" or null) || view.Str("storeyId") is not { } storeyId)
            throw new CommandException("Tag system tags a plan: open a plan of the storey.");

        // A run a tag already annotates is skipped: re-running the command must not stack a second tag over
        // the first and make the plan unreadable.
        var tagged = m.OfClass("IfcAnnotation").Where(a => a.PredefinedType == "TAG" && a.Str("viewId") == view.Id)
            .Select(a => a.Str("element")).OfType<string>().ToHashSet();

        // Runs first, then the rise and terminal nodes, each by name.
        var all = new List<(IEntity Element, string TypeId)>();
        foreach (var sys in systems)
        {
            foreach (var run in Runs.Of(m, sys.Id).Where(e => Spatial.StoreyOf(m, e.Id)?.Id == storeyId && !tagged.Contains(e.Id))
                         .OrderBy(r => r.Name, StringComparer.Ordinal))
                if (Runs.Points(run).Count >= 2) all.Add((run, RunType));
            foreach (var node in Nodes.Of(m, sys.Id).Where(e => Spatial.StoreyOf(m, e.Id)?.Id == storeyId && !tagged.Contains(e.Id))
                         .OrderBy(n => n.Name, StringComparer.Ordinal))
            {
                // Rises take priority. Other nodes are tagged only when Duty yields text, so nodes
                // with no duty or no unit are left bare.
                string? type = Nodes.RoleOf(node) is { IsRise: true } ? RiseType
                    : Duty(m, node) != null ? TerminalType : null;
                if (type != null) all.Add((node, type));
            }
        }
        if (all.Count == 0) return 0;

        var book = DraftingResources.Book(m);
        // Project metres per paper millimetre. At the 1:100 default, 1 mm on paper is 0.1 m.
        double mm = (view.NumOrNull("scale") ?? 100) / 1000;
        double h = Standards.TextOf(book, "standard").Height * mm;

        // What the rendered plan draws is in the way, and so is every tag placed in this pass.
        var obstacles = Obstacles(ctx.Query, view);

        // This grows as tags are chosen, so each later element avoids the ones placed before it.
        // The list order from above therefore decides who gets the better spot.
        var placed = new List<Vec2[]>();
        var written = new List<(string Owner, JsonObject Node)>();
        foreach (var (element, typeId) in all)
        {
            // A project copy of the type wins over the built-in one, so user edits to the written
            // text take effect here.
            var tagType = book.TagTypes.FirstOrDefault(t => t.Id == typeId) ?? Types.First(t => t.Id == typeId);
            var lines = TagText.Lines(tagType.Written, m, element, null, "mm").Where(l => l.Length > 0).ToList();
            // Each tag still gets a box of one row when every field comes out empty.
            if (lines.Count == 0) lines = ["?"];
            // The text is measured at its paper height and then scaled back to metres, so the
            // width matches the box used in the cover.
            double widest = lines.Max(l => BuildupText.Measure(l, h / mm, false)) * mm;

            var (node, cover) = Place(
                Runs.IsRun(element) ? RunCandidates(m, element, lines.Count, widest, h)
                : NodeCandidates(m, element, lines.Count, widest, h, mm),
                obstacles, placed);
            node["tagType"] = typeId;
            placed.Add(cover);
            written.Add((element.Id, node));
        }

        // The tag types are written before any tag is added, so the tagType ids the new tags refer
        // to exist in the project.
        EnsureTypes(ctx);
        foreach (var (owner, node) in written)
        {
            node["viewId"] = view.Id;
            node["element"] = owner;
            var created = Tags.Add(ctx, node);
            // The end point is applied afterwards through a replace. Only run tags carry one; node
            // tags use the leader from the node.
            if (Pt(node["end"]) is { } end)
            {
                var attrs = created.CloneAttrs();
                attrs["end"] = new JsonArray(end.X, end.Y);
                ctx.Replace(created.With(attrs: attrs));
            }
        }
        return written.Count;
    }

    /// <summary>A recorded `[x,y]` point, or null when the node holds none.</summary>
    private static Vec2? Pt(JsonNode? n) =>
        n is JsonArray arr && arr.Count >= 2 &&
        Json.Number(arr[0]) is { } x && Json.Number(arr[1]) is { } y
            ? new(x, y) : null;

    /// <summary>The layout with the fewest crossings over drawn lines and tags already placed, earliest on a tie.</summary>
    private static (JsonObject Node, Vec2[] Cover) Place(
        IReadOnlyList<(JsonObject Node, Vec2[] Cover, (Vec2 From, Vec2 To)? Leader)> candidates,
        List<(Vec2 A, Vec2 B)> obstacles, List<Vec2[]> placed)
    {
        // candidates must not be empty. Both candidate builders always return at least one entry
        // when the run has a segment longer than 1e-6 or is a node.
        var best = candidates[0];
        int cost = int.MaxValue;
        foreach (var candidate in candidates)
        {
            // A tag already placed counts a hundred times a drawn line.
            int crossings =
                obstacles.Count(o => Crosses(candidate.Cover, o.A, o.B)) + placed.Count(p => Overlap(candidate.Cover, p)) * 100
                + (candidate.Leader is { } leader
                    ? obstacles.Count(o => Segments(leader.From, leader.To, o.A, o.B)) + placed.Count(p => Crosses(p, leader.From, leader.To)) * 100
                    : 0);
            // Strictly less, so the earliest candidate wins a tie. Candidate order therefore
            // encodes preference: middle before quarters, near before far.
            if (crossings < cost) { cost = crossings; best = candidate; }
        }
        return (best.Node, best.Cover);
    }

    /// <summary>A tag beside a run: at the middle, a quarter and three quarters of each segment, longest
    /// segment first, above and below it, turned along the segment.</summary>
    private static List<(JsonObject Node, Vec2[] Cover, (Vec2 From, Vec2 To)? Leader)> RunCandidates(
        IModelView m, IEntity run, int rows, double w, double h)
    {
        var pts = Runs.Points(run);
        var setting = Runs.SettingOf(m, run);
        double off = (setting.Pair ? setting.Separation / 2 : 0) + setting.Size / 2 + 0.3 * h;
        double foot = 0.4 * h;

        var result = new List<(JsonObject, Vec2[], (Vec2, Vec2)?)>();
        // Zero-length segments are dropped because Normalized on them has no direction. Ties in
        // length keep point order, so the candidate order and the first-on-tie choice stay stable
        // between runs.
        var segments = Enumerable.Range(1, pts.Count - 1).Where(i => (pts[i] - pts[i - 1]).Length > 1e-6)
            .OrderByDescending(i => (pts[i] - pts[i - 1]).Length).ThenBy(i => i).ToList();
        // The parameter is the outer loop, so every segment's midpoint is tried before any quarter
        // point.
        foreach (double t in (double[])[0.5, 0.25, 0.75])
            foreach (int i in segments)
                foreach (bool upper in new[] { true, false })
                {
                    var a = pts[i - 1];
                    var b = pts[i];
                    var along = (b - a).Normalized();
                    // Flips the direction into the right half-plane (or straight up when
                    // vertical), so a label never reads upside down; e.g. a segment drawn right to
                    // left gets the same rotation as one drawn left to right.
                    if (along.X < -1e-9 || (Math.Abs(along.X) < 1e-9 && along.Y < 0)) along = -along;
                    var up = new Vec2(-along.Y, along.X);

                    var at = a + (b - a) * t;
                    double foff = h / 2 + foot;
                    // Bottom of the text block relative to the first line: one half line, 1.7·h
                    // per extra row, the gap and the foot. With h = 0.25 and 2 rows that is -0.125
                    // - 0.425 - 0.075 - 0.1 = -0.725.
                    double fixedY = -h / 2 - 1.7 * h * (rows - 1) - 0.3 * h - foot;
                    // The upper box sits with its fixed-row edge just clear of the run; the lower
                    // box hangs with its foot edge just clear on the other side. off already
                    // covers half the size, half the pair separation and a 0.3·h gap.
                    double sign = upper ? off - fixedY : -off - foff;
                    var knee = at + up * sign - along * (foot + w / 2);

                    Vec2 VP(double dx, double dy) => knee + along * dx + up * dy;
                    var leader = knee - along * h;
                    double rot = Math.Round(Math.Atan2(along.Y, along.X) * 180 / Math.PI, 4);

                    result.Add((new JsonObject
                    {
                        ["at"] = new JsonArray(knee.X, knee.Y),
                        ["end"] = new JsonArray(leader.X, leader.Y),
                        ["leader"] = false,
                        ["rotation"] = rot
                    }, [VP(0, fixedY), VP(2 * foot + w, fixedY), VP(2 * foot + w, foff), VP(0, foff)], null));
                }
        return result;
    }

    /// <summary>A tag beside a node: at three paper distances, eight compass directions, tried closest first,
    /// each with the leader from the node to the tag.</summary>
    private static List<(JsonObject Node, Vec2[] Cover, (Vec2 From, Vec2 To)? Leader)> NodeCandidates(
        IModelView m, IEntity node, int rows, double w, double h, double mm)
    {
        var origin = Nodes.Position(node);
        var result = new List<(JsonObject, Vec2[], (Vec2, Vec2)?)>();
        (double X, double Y)[] directions =
            [(1, 1), (-1, 1), (1, -1), (-1, -1), (1, 0), (-1, 0), (0, 1), (0, -1)];
        // The distances are in paper millimetres and are turned into project metres through the
        // view scale, so the spacing looks the same at any scale.
        foreach (double millimetres in (double[])[8, 14, 22])
            foreach (var (dx, dy) in directions)
            {
                var dir = new Vec2(dx, dy);
                var at = origin + dir.Normalized() * (millimetres * mm);
                // Text grows away from the node: to the left when the anchor is left of it,
                // otherwise to the right. Straight up and down count as the right side.
                int fixedSide = at.X < origin.X - 1e-9 ? -1 : 1;
                double foot = 0.4 * h;
                double x1 = at.X, x2 = at.X + fixedSide * (2 * foot + w);
                // cy is the top and fy the bottom of the cover box, measured from the anchor with
                // the same row spacing of 1.7·h as a run tag.
                double cy = at.Y + 0.3 * h + h + foot;
                double fy = at.Y + 0.3 * h - 1.7 * h * (rows - 1) - 0.3 * h - foot;
                double left = Math.Min(x1, x2), right = Math.Max(x1, x2);
                result.Add((new JsonObject
                {
                    ["at"] = new JsonArray(at.X, at.Y)
                }, [new(left, fy), new(right, fy), new(right, cy), new(left, cy)], (origin, at)));
            }
        return result;
    }

    /// <summary>Ink the tag must not cover, in project metres: the plan as rendered. Hidden lines, fills and
    /// hatches are skipped. A plan that cannot be rendered has nothing in the way.</summary>
    private static List<(Vec2 A, Vec2 B)> Obstacles(IQueryContext q, IEntity view)
    {
        var result = new List<(Vec2, Vec2)>();
        Views.Rendered rendered;
        try
        {
            rendered = Views.Render(q, view);
        }
        catch (CommandException)
        {
            // Only CommandException is caught. Any other failure still stops the command.
            return result;
        }
        foreach (var pen in rendered.Pens)
            if (pen.Layer is not ("HIDDEN" or "FILL" or "HATCH"))
            {
                result.AddRange(pen.Segments);
                foreach (var loop in pen.Loops)
                    for (int i = 0; i < loop.Count; i++) result.Add((loop[i], loop[(i + 1) % loop.Count]));
            }
        foreach (var mark in rendered.Marks)
            foreach (var (from, to, layer, _, _, _) in mark.Lines)
            {
                // Of a pick mark, only the PICK lines of an annotation are in the way.
                if (!mark.Pick || layer == "PICK" && mark.Owner != null && IsAnnotation(q, mark.Owner))
                    result.Add((from, to));
            }
        return result;
    }

    /// <summary>Two rectangles cross or overlap.</summary>
    private static bool Overlap(Vec2[] x, Vec2[] y) =>
        x.Any(p => Inside(y, p)) || y.Any(p => Inside(x, p))
        || Enumerable.Range(0, x.Length).Any(i => Crosses(y, x[i], x[(i + 1) % x.Length]));

    /// <summary>Whether the segment a-b crosses the rectangle's ink: a pass straight through, or an end inside it.</summary>
    private static bool Crosses(Vec2[] box, Vec2 a, Vec2 b)
    {
        if (Inside(box, a) || Inside(box, b)) return true;
        for (int i = 0; i < box.Length; i++)
            if (Segments(box[i], box[(i + 1) % box.Length], a, b)) return true;
        return false;
    }

    /// <summary>A point within or on the edge of a convex rectangle (wound either way).</summary>
    private static bool Inside(Vec2[] box, Vec2 p)
    {
        int pos = 0, neg = 0;
        for (int i = 0; i < box.Length; i++)
        {
            var (x1, y1) = box[i];
            var (x2, y2) = box[(i + 1) % box.Length];
            double cross = (x2 - x1) * (p.Y - y1) - (y2 - y1) * (p.X - x1);
            if (cross > 1e-12) pos++; else if (cross < -1e-12) neg++;
        }
        // A point counts as inside when every edge sees it on the same side or on the line. This
        // holds for either winding, and only for convex shapes.
        return pos == 0 || neg == 0;
    }

    /// <summary>Proper crossing of two segments - a shared endpoint does not count, a leader that starts at its own pipe.</summary>
    private static bool Segments(Vec2 p1, Vec2 p2, Vec2 p3, Vec2 p4)
    {
        static double Cross(Vec2 o, Vec2 a, Vec2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        double d1 = Cross(p3, p4, p1), d2 = Cross(p3, p4, p2), d3 = Cross(p1, p2, p3), d4 = Cross(p1, p2, p4);
        // Strict signs, so touching, collinear overlap or a shared endpoint is not a crossing. A
        // node's leader starting on its own pipe end is therefore not penalised.
        return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
    }

    /// <summary>An annotation element, a missing one not.</summary>
    internal static bool IsAnnotation(IQueryContext q, string owner) => q.Model.Get(owner) is { Class: "IfcAnnotation" };

    public static void Register(IModuleRegistry r)
    {
        r.Command("tagSystem", "Tag system", (ctx, a) =>
        {
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("Which plan? (viewId)");
            var systems = (string?)a["systemId"] is { } systemId
                ? (IReadOnlyList<IEntity>)[Systems.Require(ctx.Model, systemId)]
                : Systems.All(ctx.Model).ToList();
            int n = TagSystem(ctx, view, systems);
            return new JsonObject { ["tagged"] = n };
        });

        r.Command("setCoverage", "Coverage", (ctx, a) =>
        {
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("Which plan? (viewId)");
            // A mode that is given but not recognised fails. Leaving the mode out is different: it
            // clears the view's coverage.
            string? mode = a["mode"] != null ? CoverageModes.Checked(a["mode"]) ?? throw new CommandException("Coverage is all, selected or none.") : null;
            // No mode clears the view's coverage.
            string id = Views.OwnView(ctx, view, mode == null
                ? attrs => attrs.Remove("mepCoverage")
                : attrs => attrs["mepCoverage"] = mode);
            return new JsonObject { ["id"] = id };
        });
    }
}
