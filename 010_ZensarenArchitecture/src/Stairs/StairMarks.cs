using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>One polyline of a stair's plan linework: its points, whether it closes, and whether
/// it is drawn as lying above.</summary>
public sealed record StairPlanLine(Vec2[] Points, bool Closed, bool Above);

/// <summary>Where a stair's step numbers go in plan and how large they are.</summary>
public static class StairMarks
{
    /// <summary>
    /// The plan symbol of each stair shown on the view's storey, in the stairs' pens: its lines cut
    /// at the view's cut height with the part above dashed, hidden or whole as its type asks, the
    /// walking line with its arrow, the break, and the step numbers where the type shows them.
    /// </summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        var m = c.Model;
        string? storeyId = c.View.Str("storeyId");
        var hidden = ViewHiding.Hidden(c.View);
        var graphics = VisibilityGraphics.Of(m, c.View);
        var filters = c.Services?.All<IViewElementFilter>().ToList() ?? [];
        var stairs = new List<(Entity Stair, string? Color)>();
        foreach (var s in m.OfClass("IfcStair"))
        {
            if (hidden.Contains(s.Id) || graphics.Hides(s) || Spatial.StoreyOf(m, s.Id)?.Id != storeyId) continue;
            var look = filters.Select(f => f.For(m, c.View, s)).FirstOrDefault(x => x is not null);
            if (look is { Hide: true }) continue;
            stairs.Add((s, look?.Color));
        }
        if (stairs.Count == 0) yield break;
        var pens = new StairPens(c, graphics, stairs.Select(x => x.Stair));
        double cut = c.View.NumOrNull("cutHeight") ?? Views.DefaultCut;
        foreach (var (stair, filter) in stairs)
        {
            if (StairBuilder.Resolve(m, stair) is not var (r, place, spec)) continue;
            var symbols = spec.Symbols ?? new StairPlanSymbols();
            var plan = StairPlan.Of(r, cut - stair.Num("baseOffset", 0), symbols.AboveCut, symbols.Break);
            var mark = new ViewMark(stair.Id);
            Vec2[] Map(IEnumerable<Vec2> pts) => [.. pts.Select(p => c.Map(place.World(p), place.Z0))];
            void Draw(IEnumerable<Vec2> pts, bool closed, bool above)
            {
                var (width, color, dash) = pens.Of(stair, above ? "overhead" : "projection", filter);
                mark.Polyline(Map(pts), closed, above ? "STAIR-OVERHEAD" : "STAIR", width, color, dash);
            }
            foreach (var line in plan.Lines) Draw(line.Points, line.Closed, line.Above);
            if (symbols.Up) foreach (var line in plan.Walk) Draw(line.Points, line.Closed, line.Above);
            foreach (var b in plan.Breaks) Draw(b, false, false);
            if (symbols.Numbers)
            {
                var (size, gap) = NumberSize(r, 2.0 * c.Mm, c.Mm);
                var (_, color, _) = pens.Of(stair, "projection", filter);
                foreach (var (at, number) in NumberSpots(r, size / 2, gap, plan.Paths))
                    mark.Text(new PenText(Map([at])[0], number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        size / c.Mm, 0, "middle", "middle"), color);
            }
            yield return mark;
        }
    }

    /// <summary>The number mark's size and the gap kept around it: the wanted size, capped by the
    /// tread and by the narrowest flight's width, with the gap capped at a tenth of that width.</summary>
    public static (double Size, double Margin) NumberSize(Resolved r, double wanted, double gap)
    {
        // With no flights, only the stair width limits the mark. Otherwise the narrowest flight
        // governs.
        double narrow = r.Flights.Count > 0 ? Math.Min(r.Width, r.Flights.Min(r.WidthOf)) : r.Width;
        gap = Math.Min(gap, narrow / 10);
        // The tread cap is 0.4 × tread, and the width cap is (narrow/2 − gap)/2.1, so a number
        // fits on half the flight with its gap. The 0.01 floor keeps the size positive even when
        // the gap takes up most of that half. Example: tread 0.28, narrow 1.0, gap 0.05, wanted
        // 0.2 gives min(0.2, 0.112, 0.214) = 0.112.
        return (Math.Max(
            Math.Min(wanted, Math.Min(0.4 * r.Tread, (narrow / 2 - gap) / 2.1)),
            0.01), gap);
    }

    /// <summary>Each step number's spot: the step centre moved out to the numbering side (radially
    /// for an arc stair), then pushed clear of every segment of the given paths by radius + gap.</summary>
    public static List<(Vec2 At, int Number)> NumberSpots(Resolved r, double radius, double gap,
        IReadOnlyList<Vec2[]> paths)
    {
        double clear = radius + gap;
        bool left = StairPlan.NumbersOnLeft(r);
        var spots = new List<(Vec2 At, int Number)>();
        foreach (var (centre, number) in StepCentres(r))
        {
            Vec2 at;
            if (r.Arc is { } arc)
            {
                // On an arc, the spot sits on the ray through the step centre at walk radius +
                // clear, so it moves off the walking line radially.
                at = arc.Centre + (centre - arc.Centre).Normalized() * (arc.Walk + clear);
            }
            else if (FlightOf(r, centre) is { } flight)
            {
                Vec2 side;
                if (r.Spec.Shape != "split")
                {
                    side = left ? flight.Left : flight.Left * -1;
                }
                else
                {
                    // A split stair numbers each flight on its outer side.
                    double across = Vec2.Dot(flight.Start - r.Flights[0].Start, flight.Left);
                    // The 1e-6 test counts the first flight and any flight in line with it as
                    // across ≤ 0, so they take the right side (−Left).
                    side = Math.Abs(across) > 1e-6 && across > 0 ? flight.Left : flight.Left * -1;
                }
                at = centre + side * clear;
            }
            else
            {
                at = centre;
            }
            // Each segment pushes the spot in turn, in path order. A later push can move the spot
            // back within range of an earlier segment, so clearance is only sure for the last
            // segment that moved it.
            foreach (Vec2[] path in paths)
            {
                for (int i = 0; i + 1 < path.Length; i++)
                {
                    Vec2 a = path[i];
                    Vec2 seg = path[i + 1] - a;
                    // A zero-length segment has no direction, and dividing by its squared length
                    // would give NaN.
                    if (seg.Length < 1e-9)
                    {
                        continue;
                    }
                    // t is clamped to [0, 1], so the nearest point stays on the segment and does
                    // not run onto its extension.
                    double t = Math.Clamp(Vec2.Dot(at - a, seg) / Vec2.Dot(seg, seg), 0, 1);
                    Vec2 foot = a + seg * t;
                    Vec2 off = at - foot;
                    if (off.Length >= clear - 1e-9)
                    {
                        continue;
                    }
                    // If the spot lies exactly on the segment, there is no offset to follow, so it
                    // is pushed along the segment's perpendicular reversed.
                    Vec2 away = off.Length > 1e-9 ? off.Normalized() : seg.Normalized().Perp * -1;
                    at = foot + away * clear;
                }
            }
            spots.Add((at, number));
        }
        return spots;
    }

    /// <summary>The flight whose walking line holds the point, or <c>null</c>.</summary>
    private static Flight? FlightOf(Resolved r, Vec2 at)
    {
        foreach (Flight flight in r.Flights)
        {
            Vec2 d = at - flight.Start;
            double along = Vec2.Dot(d, flight.Dir);
            double side = Vec2.Dot(d, flight.Left);
            // This matches only centres lying on the flight's walking line, from its start up to
            // the last tread's centre, (risers − 0.5) treads along. Spots that match no flight
            // keep their centre unmoved.
            if (Math.Abs(side) < 1e-6 && along > -1e-9 && along <= (flight.Risers - 0.5) * r.Tread + 1e-6)
            {
                return flight;
            }
        }
        return null;
    }

    /// <summary>Every step's centre with its riser number: the arc's steps plus its top step, or
    /// the flights' treads (the last tread of a flight before a winder is the winder's), the
    /// winders, and the sketch run's last step.</summary>
    public static List<(Vec2 At, int Number)> StepCentres(Resolved r)
    {
        // This converts a height to a riser count. Rounding absorbs float error in Z, so Z0 = 3 ×
        // riser height gives 3.
        int N(double z) => (int)Math.Round(z / r.RiserHeight);
        var centres = new List<(Vec2 At, int Number)>();
        if (r.Arc is { } arc)
        {
            for (int i = 0; i < arc.Steps; i++)
            {
                centres.Add((arc.At((arc.Angle(i) + arc.Angle(i + 1)) / 2, arc.Walk), i + 1));
            }
            // The extra top step sits half a step beyond the last angle, and its number is one
            // past the arc's steps.
            centres.Add((arc.At(arc.Angle(arc.Steps) + arc.Step / 2, arc.Walk), arc.Steps + 1));
            return centres;
        }
        for (int f = 0; f < r.Flights.Count; f++)
        {
            Flight flight = r.Flights[f];
            // When winders exist, each flight except the last gives up its final tread to the
            // winder that follows it, so that tread is not numbered twice.
            int count = r.Winders.Count > 0 && f < r.Flights.Count - 1 ? flight.Risers - 1 : flight.Risers;
            for (int i = 1; i <= count; i++)
            {
                // Tread i's centre lies (i − 0.5) treads along the flight. It is numbered from the
                // flight's start height, so a flight starting at riser 5 numbers its treads 6, 7
                // and onward.
                centres.Add((flight.Start + flight.Dir * ((i - 0.5) * r.Tread), N(flight.Z0) + i));
            }
        }
        foreach (Winder winder in r.Winders)
        {
            centres.Add((Centroid(winder.Outline), N(winder.Z)));
        }
        if (r.Sketch is { } sketch)
        {
            var (at, dir) = sketch.Across(sketch.Walk.Length - 1);
            // The sketch run's last step is placed half a tread beyond its last cross line and
            // takes the total riser count.
            centres.Add((at + dir * (r.Tread / 2), r.Risers));
        }
        return centres;
    }

    private static Vec2 Centroid(IReadOnlyList<Vec2> pts)
    {
        // This is the vertex average, not the area centroid, so it only matches the true centre
        // for regular outlines.
        return new Vec2(pts.Average(p => p.X), pts.Average(p => p.Y));
    }
}

/// <summary>The stairs' pens for one view: line styles from the project's object styles, the
/// active graphics set's categories and per-element lines, and the pen table, with each stair's
/// visibility lines added where the set names none for it.</summary>
internal sealed class StairPens
{
    private readonly Zensaren.Drawing.LineStyles.Resolver styles;
    private readonly CategoryGraphics? category;
    private readonly VisibilityGraphics vg;
    public StairPens(ViewContext c, VisibilityGraphics vg, IEnumerable<Entity> stairs){
        this.vg = vg;
        Zensaren.Model.Entity? proj = Zensaren.Platform.Spatial.Project(c.Model);
        System.Text.Json.Nodes.JsonObject? set = GraphicsSets.Of(c.Model, c.View);
        // The elements are deep-cloned so that adding stair lines below does not change the
        // graphics set held by the model.
        System.Text.Json.Nodes.JsonObject? elements = set?["elements"]?.DeepClone() as System.Text.Json.Nodes.JsonObject;
        foreach (Entity stair in stairs)
        {
            // Visibility lines are added only where the set has no entry for the stair, so an
            // entry from the set wins.
            if (vg.LinesOf(stair) is { } lines && elements?.ContainsKey(stair.Id) != true)
            {
                elements ??= new System.Text.Json.Nodes.JsonObject();
                elements[stair.Id] = lines;
            }
        }
        styles = LineStyles.For(proj?.Attrs["objectStyles"] as System.Text.Json.Nodes.JsonObject,
            set?["categories"] as System.Text.Json.Nodes.JsonObject, elements,
            LineStyles.ReadTable(proj?.Attrs["penTable"]), c.Scale, null);
        category = CategoryGraphics.From(set?["categories"]?["stairs"]);
    }

    /// <summary>The pen for one of the stair's line roles: width in mm, colour and dash. Overhead
    /// lines default to a thinner grey dashed pen.</summary>
    public (double Width, string Color, double[]? Dash) Of(Entity stair, string role, string? filterColor)
    {
        ResolvedLine? line = styles?.Invoke(role, stair.Class, stair.Id);
        // A filter colour overrides everything. After it comes the visibility colour, then the
        // resolved style, then the stairs category colour.
        string? color = filterColor ?? vg.ColorOf(stair) ?? line?.Color ?? category?.LineColor;
        if (role == "overhead")
        {
            // Without a style width, overhead lines use 70% of the default pen width.
            double thin = line?.WidthMm ?? Pens.Default.Item2 * 0.7;
            // An empty dash array counts as no dash, so overhead lines fall back to the [2, 1]
            // pattern.
            return (thin, color ?? "#888888", line?.Dash is { Length: > 0 } od ? od : [2, 1]);
        }
        double width = line?.WidthMm
            ?? (Pens.WeightMm(category?.LineWeight) is { } weight ? Pens.SeenWeight(weight) : Pens.Default.Item2);
        return (width, color ?? "#000000", line?.Dash is { Length: > 0 } dash ? dash : null);
    }
}

/// <summary>Transform followers for stairs: after a move, mirrored stairs flip their sides and
/// the openings of moved stairs, and of stairs cut by moved slabs, are renewed; after a copy,
/// copied slabs drop openings of stairs that were not copied along, and copied stairs are
/// mirrored as needed and get their openings renewed.</summary>
internal sealed class StairLinks : ITransformFollowers
{
    public object? Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected) => null;
    public void After(ICommandContext ctx, object? state, Placement2D t, Placement2D plan,
        IReadOnlySet<string> moving, IReadOnlySet<string> selected, IReadOnlyDictionary<string, string> copies)
    {
        IModelView after = ctx.Model;
        if (copies.Count == 0)
        {
            // A plain move re-keys the openings of the moved stairs and of the stairs cut by
            // moved slabs to their new places.
            var touched = moving.Select(after.Get).OfType<Entity>().Where(IsStair).ToList();
            // Mirroring happens before any opening is renewed, so openings are built from the
            // flipped sides.
            if (plan.Mirrored)
            {
                foreach (Entity stair in touched)
                {
                    Mirror(ctx, stair);
                }
            }
            // One pass after everything moved and mirrored — a slab that moved away must not
            // renew an opening whose stair still sits at its old place.
            foreach (Entity stair in touched)
            {
                if (after.Get(stair.Id) is { } s)
                {
                    StairBuilder.EnsureOpening(ctx, s);
                }
            }
            foreach (Entity slab in moving.Select(after.Get).OfType<Entity>().Where(e => e.Class == "IfcSlab").ToList())
            {
                // Stairs that are moving themselves are skipped here, since the loop above has
                // already renewed their openings.
                foreach (Entity op in after.RelatedOf(slab.Id, "IfcRelVoidsElement").Where(o => o.Str("stairId") is { } id && !moving.Contains(id)).ToList())
                {
                    Entity? s = after.Get(op.Str("stairId")!);
                    if (s is not null && IsStair(s))
                    {
                        StairBuilder.EnsureOpening(ctx, s);
                    }
                }
            }
            return;
        }
        // A copy with no movement and no mirror leaves everything as it stands. Copies stacked in
        // place keep their openings untouched.
        if (InPlace(plan))
        {
            return;
        }
        IModelView v = ctx.Model;
        var made = copies.Values.ToHashSet();
        foreach (string id in made)
        {
            if (v.Get(id) is { } e && e.Class == "IfcSlab")
            {
                // An opening on a copied slab that belongs to a stair not copied with it is
                // removed, so a copied floor does not carry a hole for a stair that stays behind.
                foreach (Entity op in v.RelatedOf(id, "IfcRelVoidsElement").Where(o => o.Str("stairId") is { } sid && !made.Contains(sid)).ToList())
                {
                    ctx.Remove(op.Id);
                }
            }
        }
        foreach (string id in made)
        {
            if (v.Get(id) is { } s && IsStair(s))
            {
                if (plan.Mirrored)
                {
                    Mirror(ctx, s);
                }
                // The stair is read again because Mirror replaced it, and the opening must follow
                // the mirrored attributes.
                StairBuilder.EnsureOpening(ctx, v.Get(id)!);
            }
        }

    }

    private static bool IsStair(Entity e) => e.Class is "IfcStair" or "IfcRamp";

    /// <summary>The stair is its own side-mirror, so the follower of a mirrored move flips the
    /// committed turn, the railing side and the under-stair panels' sides.</summary>
    private static void Mirror(ICommandContext ctx, Entity stair)
    {
        var mirrored = stair.CloneAttrs();
        // Any turn value other than "right", including an unset one, becomes "right".
        mirrored["turn"] = stair.Str("turn") == "right" ? "left" : "right";
        // An unset or unknown railing side falls back to the spec's railing.
        string sides = stair.Str("railingSides") is { } s4 && Array.IndexOf(StairSpec.Sides, s4) >= 0 ? s4 : StairBuilder.RailingOf(stair, StairBuilder.SpecOf(ctx.Model, stair)).Sides;
        // Other railing sides, such as both or none, read the same after a mirror and are left as
        // they are.
        if (sides is "left" or "right")
        {
            mirrored["railingSides"] = sides == "left" ? "right" : "left";
        }
        ctx.Replace(stair.With(attrs: mirrored));
        // The panel's side vocabulary is the stair's turn vocabulary (left/right), so the
        // mirrored follower flips left ↔ right or the panel would mirror onto the wall it closes.
        foreach (Entity us in UnderStairs.Of(ctx.Model, stair.Id).ToList())
        {
            if (us.Str("side") is "left" or "right")
            {
                var m = us.CloneAttrs();
                m["side"] = us.Str("side") == "left" ? "right" : "left";
                ctx.Replace(us.With(attrs: m));
            }
        }
    }

    /// <summary>Identity transform.</summary>
    private static bool InPlace(Placement2D t)
    {
        // This checks two points, so it also catches rotation and scaling. Any translation or turn
        // larger than 1e-12 counts as a real transform.
        return !t.Mirrored && (t.Point(new Vec2(0, 0)) - new Vec2(0, 0)).Length < 1e-12
            && (t.Point(new Vec2(1, 0)) - new Vec2(1, 0)).Length < 1e-12;
    }
}
