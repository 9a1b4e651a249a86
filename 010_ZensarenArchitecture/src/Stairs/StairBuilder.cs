using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// The type that builds a <c>stair</c>: where it stands and how high it climbs, its type's
/// specification resolved by the <see cref="StairSolver"/> (or the <see cref="StairSketch"/>),
/// and the solids, plan, quantities and slab opening made from it. Shared with ramps: the
/// specification, placement, rise, railing and opening of an <c>IfcRamp</c> come from here too.
/// </summary>
public static class StairBuilder
{
    /// <summary>What a stair's railing on one side is: a free-standing balustrade or a handrail
    /// fixed to the wall beside it.</summary>
    public static readonly string[] RailingKinds = ["balustrade", "handrail"];

    /// <summary>The specification of the stair's or ramp's type; the default stair or ramp where
    /// the type is missing or unreadable.</summary>
    public static StairSpec SpecOf(IModelView m, Entity stair) =>
        (m.RelatingOf(stair.Id, "IfcRelDefinesByType") is { } t ? StairSpec.From(t.Attrs["spec"]) : null)
        ?? (stair.Class == "IfcRamp" ? StairSpec.Ramp() : StairSpec.Default());

    /// <summary>Where the stair stands: its foot, the heading of its rotation, its turn and its base
    /// level (the storey's elevation plus the base offset).</summary>
    public static StairPlacement PlacementOf(Entity stair, Entity storey)
    {
        double a = stair.Num("rotation", 0) * Math.PI / 180;
        return new StairPlacement(Args.TryPoint(stair.Attrs["at"]) ?? new Vec2(0, 0),
            new Vec2(Math.Cos(a), Math.Sin(a)), stair.Str("turn") != "right",
            storey.Num("elevation", 0) + stair.Num("baseOffset", 0));
    }

    /// <summary>The base offset a fixed rise gives: a rise measured from below ends at the storey's
    /// level, so it starts the rise below it; one from the level, or no fixed rise, starts at 0.</summary>
    public static double DefaultBase(double? rise, string riseFrom) =>
        rise is { } r && riseFrom != "level" ? -r : 0;

    /// <summary>The rise the stair fixes itself, not from the storeys: its own, else its type's;
    /// null when it climbs to the storey above.</summary>
    public static double? OwnRise(IModelView m, Entity stair) =>
        stair.NumOrNull("rise") is > 0 and var own ? own : SpecOf(m, stair).Rise;

    /// <summary>The storey the stair climbs to: the one it names, else the next one up.</summary>
    public static Entity? TopStorey(IModelView m, Entity stair, Entity storey)
    {
        if (stair.Str("topStoreyId") is { } id && m.Get(id) is { Class: "IfcBuildingStorey" } named) return named;
        double z = storey.Num("elevation", 0);
        return Spatial.Storeys(m).FirstOrDefault(s => s.Num("elevation", 0) > z + 1e-6);
    }

    /// <summary>How high the stair climbs: its fixed rise, its own height, else from its base to the
    /// top storey's level (a storey's height above its own where there is none) plus the top offset.</summary>
    public static double Height(IModelView m, Entity stair, Entity storey)
    {
        if (OwnRise(m, stair) is { } rise) return Math.Max(rise, 0.05);
        if (stair.NumOrNull("height") is double h and > 0) return h;
        double bottom = storey.Num("elevation", 0) + stair.Num("baseOffset", 0);
        double top = (TopStorey(m, stair, storey) is { } up ? up.Num("elevation", 0)
            : storey.Num("elevation", 0) + WallTop.StoreyHeight(storey)) + stair.Num("topOffset", 0);
        return Math.Max(top - bottom, 0.05);
    }

    /// <summary>A warning when a fixed rise carries the stair past the level of the storey above.</summary>
    public static string? TooHigh(IModelView m, Entity stair)
    {
        if (Spatial.StoreyOf(m, stair.Id) is not { } storey || OwnRise(m, stair) is not { } rise
            || TopStorey(m, stair, storey) is not { } top) return null;
        double over = storey.Num("elevation", 0) + stair.Num("baseOffset", 0) + rise - top.Num("elevation", 0);
        return over > 1e-3
            ? $"The {(stair.Class == "IfcRamp" ? "ramp" : "stair")} rises {over.ToString("0.00", CultureInfo.InvariantCulture)} m past the level of „{top.Name}”."
            : null;
    }

    /// <summary>The values the stair sets for itself, each where it is set.</summary>
    public static StairInputs InputsOf(Entity e)
    {
        int? Int(string key) => e.NumOrNull(key) is { } v ? (int)Math.Round(v) : null;
        return new StairInputs(e.NumOrNull("width"), Int("risers"), e.NumOrNull("riserHeight"), e.NumOrNull("tread"),
            e.NumOrNull("landing"), e.NumOrNull("sweep"), Int("winders"), Int("windersEnd"), Int("treadsBetween"),
            e.NumOrNull("landingWidth"), Int("landingRiser"));
    }

    /// <summary>
    /// Resolve the stair: what its type and its own values make of its height, by its sketch where it
    /// has one; null when it stands on no storey or its sketch does not resolve.
    /// </summary>
    public static (Resolved stair, StairPlacement place, StairSpec spec)? Resolve(IModelView m, Entity stair)
    {
        try { return Solve(m, stair); }
        catch (CommandException) { return null; }
    }

    static (Resolved, StairPlacement, StairSpec)? Solve(IModelView m, Entity stair)
    {
        if (Spatial.StoreyOf(m, stair.Id) is not { } storey) return null;
        var spec = SpecOf(m, stair);
        var place = PlacementOf(stair, storey);
        double height = Height(m, stair, storey);
        var r = StairSketchData.From(stair.Attrs[StairSketchData.Key]) is { } sketch
            ? StairSketch.Resolve(spec, height, InputsOf(stair), sketch)
            : StairSolver.Resolve(spec, height, InputsOf(stair), place.TurnLeft);
        return (r, place, spec);
    }

    /// <summary>The stair's railing: its type's, on the sides the stair sets where it sets them.</summary>
    public static StairRailing RailingOf(Entity stair, StairSpec spec) =>
        stair.Str("railingSides") is { } s && StairSpec.Sides.Contains(s) ? spec.Railing with { Sides = s } : spec.Railing;

    /// <summary>The stair and side a railing's own id names: <c>&lt;stairId&gt;#r.&lt;side&gt;</c>.</summary>
    public static (string stairId, string side)? ParseRailingId(string id)
    {
        int k = id.LastIndexOf("#r.", StringComparison.Ordinal);
        return k > 0 && k + 3 < id.Length ? (id[..k], id[(k + 3)..]) : null;
    }

    /// <summary>The opening a stair or ramp keeps in a floor.</summary>
    public static Entity? OpeningOf(IModelView m, string stairId) =>
        m.OfClass("IfcOpeningElement").FirstOrDefault(o => o.Str("stairId") == stairId);

    /// <summary>
    /// Puts the stair's opening in the floor it climbs through, moves it to another floor, or takes it
    /// away where the stair asks for none or rises through no floor.
    /// </summary>
    public static void EnsureOpening(ICommandContext ctx, Entity? stair)
    {
        if (stair is null) return;
        var m = ctx.Model;
        var slab = stair.Attrs["noOpening"] is JsonValue v && v.TryGetValue<bool>(out var off) && off ? null : SlabOver(m, stair);
        var kept = false;
        foreach (var o in m.OfClass("IfcOpeningElement").Where(o => o.Str("stairId") == stair.Id).ToList())
        {
            if (!kept && slab is not null && m.RelatingOf(o.Id, "IfcRelVoidsElement")?.Id == slab.Id) { kept = true; continue; }
            ctx.Remove(o.Id);
        }
        if (kept || slab is null) return;
        var opening = new Entity(ctx.NewId(), "IfcOpeningElement", $"Opening for {stair.Name}",
            new JsonObject { ["stairId"] = stair.Id }, "OPENING");
        ctx.Add(opening);
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", slab.Id, [opening.Id], null));
    }

    /// <summary>The floor the stair rises into: of the floors that start above its base and leave it
    /// less than the headroom under them, one that its top overlaps in plan, nearest its top.</summary>
    static Entity? SlabOver(IModelView m, Entity stair)
    {
        var (base_, height, headroom, footprint) = stair.Class == "IfcRamp"
            ? RampBuilder.Resolve(m, stair) is var (rr, rp, rs)
                ? (rp.Z0, rr.Height, rs.Rules.Headroom, rr.Footprint().SelectMany(x => x).Select(p => rp.World(p)).ToList())
                : default
            : Resolve(m, stair) is var (r, p, s)
                ? (p.Z0, r.Height, s.Rules.Headroom, r.Footprint().SelectMany(x => x).Select(q => p.World(q)).ToList())
                : default;
        if (footprint is not { Count: >= 3 }) return null;
        double top = base_ + height;
        return m.OfClass("IfcSlab").Select(slab =>
            {
                var section = Slabs.Section(m, slab);
                double z = Slabs.Top(m, slab), under = z + section.Min(b => b.From);
                return (slab, z, under);
            })
            .Where(x => x.z > base_ + 1e-6 && top > x.under - headroom + 1e-6 && Overlaps(Slabs.Contour(x.slab), footprint))
            .OrderBy(x => Math.Abs(x.z - top)).Select(x => x.slab).FirstOrDefault();
    }

    static bool Overlaps(IReadOnlyList<Vec2> outline, IReadOnlyList<Vec2> pts)
    {
        if (outline.Count < 3) return false;
        var hull = Polygon2.ConvexHull(pts);
        return pts.Any(p => Polygon2.Contains(outline, p)) || outline.Any(p => Polygon2.Contains(hull, p));
    }

    /// <summary>
    /// The outline a stair's or ramp's opening cuts: the box, in the stair's own frame, around its
    /// steps, landings and winders that rise past the headroom under the floor it opens.
    /// </summary>
    public static IReadOnlyList<Vec2>? OpeningContour(IModelView m, Entity stair)
    {
        var slab = OpeningOf(m, stair.Id) is { } o ? m.RelatingOf(o.Id, "IfcRelVoidsElement") : null;
        var section = slab is null ? null : Slabs.Section(m, slab);
        double thickness = section is { Count: > 0 } ? section.Max(b => b.To) - section.Min(b => b.From) : 0.2;
        if (stair.Class == "IfcRamp") return RampBuilder.OpeningContour(m, stair, thickness);
        if (Resolve(m, stair) is not var (r, place, spec)) return null;
        // Anything above this height, measured from the stair's base, leaves less than the
        // headroom under the floor.
        double limit = (slab is null ? r.Height : Slabs.Top(m, slab) - place.Z0) - thickness - spec.Rules.Headroom;
        var pts = new List<Vec2>();
        foreach (var f in r.Flights)
        {
            var half = f.Left * (r.WidthOf(f) / 2);
            for (int j = 1; j <= f.Risers; j++)
            {
                if (f.Z0 + j * r.RiserHeight <= limit) continue;
                // Tread j runs from riser j one tread on; the last riser lands on what follows.
                var a = f.Start + f.Dir * ((j - 1) * r.Tread);
                var b = j < f.Risers ? a + f.Dir * r.Tread : a;
                pts.AddRange([a - half, a + half, b - half, b + half]);
            }
        }
        foreach (var l in r.Landings) if (l.Z > limit) pts.AddRange(l.Outline);
        foreach (var w in r.Winders) if (w.Z > limit) pts.AddRange(w.Outline);
        if (pts.Count < 3) return null;
        double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
        if (x1 - x0 < 1e-6 || y1 - y0 < 1e-6) return null;
        return [place.World(new Vec2(x0, y0)), place.World(new Vec2(x1, y0)),
                place.World(new Vec2(x1, y1)), place.World(new Vec2(x0, y1))];
    }

    /// <summary>A profile stood upright and swept along <paramref name="span"/>, turned outward
    /// whichever way the profile winds.</summary>
    public static Solid? Oriented(IReadOnlyList<Vec3> outline, Vec3 span, string tag) =>
        Prism.ExtrudeOriented(outline, span, tag);

    /// <summary>A round bar of diameter <paramref name="size"/> from a to b.</summary>
    public static Solid? RoundBar(Vec3 a, Vec3 b, double size, string tag)
    {
        var d = b - a;
        if (d.Length < 1e-9 || !(size > 0)) return null;
        var u = d * (1 / d.Length);
        var side = Vec3.Cross(u, Math.Abs(u.Z) > 0.99 ? new Vec3(1, 0, 0) : Vec3.UnitZ).Normalized();
        var up = Vec3.Cross(side, u);
        int n = Math.Max(8, Chords.Circle(size / 2));
        var ring = Enumerable.Range(0, n).Select(i =>
        {
            double t = 2 * Math.PI * i / n;
            return a + side * (Math.Cos(t) * size / 2) + up * (Math.Sin(t) * size / 2);
        }).ToList();
        return Prism.Extrude(ring, null, d, tag);
    }

    /// <summary>
    /// The stair's solids: its flights, landings and winders by its construction, the tread finish,
    /// a footing, the railings; its plan; and its foot and top to snap to.
    /// </summary>
    public static ElementGeometry Geometry(Entity stair, IModelView m)
    {
        if (Spatial.StoreyOf(m, stair.Id) is null)
            return new ElementGeometry([], Diagnostics: ["The stair stands on no storey."]);
        (Resolved r, StairPlacement place, StairSpec spec) resolved;
        try { resolved = Solve(m, stair)!.Value; }
        catch (CommandException e) { return new ElementGeometry([], Diagnostics: [e.Message]); }
        var (r, place, spec) = resolved;
        var c = spec.Construction;
        double tf = Math.Max(0, spec.Finish.TreadThickness), h = r.RiserHeight, t = r.Tread;
        double waist = Math.Max(0.02, c.Waist), landing = Math.Max(0.02, c.LandingThickness);
        string? concrete = Materials.Find(m, c.Concrete)?.Id;
        string? treadMaterial = Materials.Find(m, spec.Finish.TreadMaterial)?.Id;
        string colour = concrete is null ? "#a8a8a8" : Materials.ColorOf(m, concrete);
        string finishColour = treadMaterial is null ? "#d9d2c5" : Materials.ColorOf(m, treadMaterial);
        var parts = new List<GeometryPart>();
        var warnings = new List<string>();
        var finishes = new List<Solid>();
        Solid? Block(IEnumerable<Vec2> outline, double z0, double z1, string tag) =>
            z1 - z0 > 1e-6 ? Prism.ExtrudeFootprint(outline.Select(p => place.World(p)).ToList(), place.Z0 + z0, z1 - z0, tag) : null;
        void Add(string name, string key, IEnumerable<Solid?> solids)
        {
            var list = solids.OfType<Solid>().ToList();
            if (list.Count > 0) parts.Add(new GeometryPart(name, colour, Openings.Combine(list, key), concrete, key));
            else warnings.Add($"{name} could not be built.");
        }

        for (int i = 0; i < r.Flights.Count; i++)
        {
            var f = r.Flights[i];
            if (f.Risers < 2) continue;
            double w = r.WidthOf(f), run = (f.Risers - 1) * t;
            // The structure's top is each tread's level less the finish laid on it.
            double Top(int j) => f.Z0 + j * h - tf;
            var steps = new List<(double S, double Z)> { (0, f.Z0 - tf) };
            for (int j = 1; j <= f.Risers; j++)
            {
                steps.Add(((j - 1) * t, Top(j)));
                if (j < f.Risers) steps.Add((j * t, Top(j)));
            }
            var solids = new List<Solid?>();
            switch (c.Kind)
            {
                case "solid":
                    // Filled down to the stair's base.
                    solids.Add(Upright(f, w, place, [(0, -tf), .. steps.Skip(1), (run, -tf)], "flight"));
                    break;
                case "treads":
                case "stringers":
                    for (int j = 1; j < f.Risers; j++)
                        solids.Add(Block(Tread(f, w, (j - 1) * t, j * t), Top(j) - waist, Top(j), "tread"));
                    if (c.Kind == "stringers")
                    {
                        // A 0.25 m board along the slope each side, its foot on the base and its top
                        // edge level with the last step.
                        double big = 0.25 * Math.Sqrt(h * h + t * t) / t;
                        double foot = Math.Clamp(big * t / h - t / 2, 0, run * 0.9);
                        double high = Top(f.Risers) - f.Z0, k = (high - big) / (run - foot);
                        var board = new List<(double S, double Z)>
                            { (0, f.Z0), (foot, f.Z0), (run, f.Z0 + high - big), (run, f.Z0 + high), (0, f.Z0 + Math.Max(0.05, big - foot * k)) };
                        foreach (double side in new[] { -1.0, 1.0 })
                        {
                            var inner = new Flight(f.Risers, f.Start + f.Left * (side * (w / 2 + 0.025)), f.Dir, f.Z0);
                            solids.Add(Upright(inner, 0.05, place, board, "stringer"));
                        }
                    }
                    break;
                default:
                    // A waist slab: its soffit parallel to the pitch at the waist's depth, flat
                    // where it would run under the base of the flight.
                    double d = waist * Math.Sqrt(h * h + t * t) / t;
                    solids.Add(Upright(f, w, place,
                        [.. steps, (run, Math.Max(f.Z0 + (f.Risers - 1) * h - d, f.Z0) - tf), (Math.Min(d * t / h, run - 0.01), f.Z0 - tf)], "flight"));
                    break;
            }
            Add($"Flight {i + 1}", $"flight:{i}", solids);
            if (tf > 0)
                for (int j = 1; j < f.Risers; j++)
                    finishes.Add(Block(Tread(f, w, (j - 1) * t - spec.Finish.Nosing, j * t), Top(j), Top(j) + tf, "finish"));
        }
        bool solid = c.Kind == "solid";
        for (int i = 0; i < r.Landings.Count; i++)
        {
            var l = r.Landings[i];
            Add($"Landing {i + 1}", $"landing:{i}", [Block(l.Outline, solid ? -tf : l.Z - tf - landing, l.Z - tf, "landing")]);
            if (tf > 0) finishes.Add(Block(l.Outline, l.Z - tf, l.Z, "finish"));
        }
        if (r.Winders.Count > 0)
        {
            // A waist slab steps down one riser under each winder; treads are slabs of the waist.
            double depth = c.Kind is "treads" or "stringers" ? waist : h + waist;
            Add("Winders", "winders", r.Winders.Select(wd => Block(wd.Outline, solid ? -tf : wd.Z - tf - depth, wd.Z - tf, "winder")));
            if (tf > 0) finishes.AddRange(r.Winders.Select(wd => Block(wd.Outline, wd.Z - tf, wd.Z, "finish")));
        }
        if (r.Arc is { } arc && spec.Shape == "spiral" && Prism.Cylinder(place.World(arc.Centre), place.Z0,
                Math.Max(0.03, arc.Inner), r.Height + spec.Railing.Height, 0, "newel") is { } newel)
            parts.Add(new GeometryPart("Newel", colour, newel, concrete, "newel"));
        if (c.FootingDepth is > 0 && r.Flights.Count > 0 && r.Flights[0].Z0 < 1e-9)
        {
            var f = r.Flights[0];
            double fw = Math.Max(0.1, c.FootingWidth);
            if (Block(Tread(f, r.WidthOf(f), -fw / 2, fw / 2), -tf - c.FootingDepth.Value, -tf, "footing") is { } footing)
                parts.Add(new GeometryPart("Footing", colour, footing, concrete, "footing"));
        }
        var laid = finishes.OfType<Solid>().ToList();
        if (laid.Count > 0)
            parts.Add(new GeometryPart("Finish", finishColour, Openings.Combine(laid, "finish"), treadMaterial, "finish"));

        var rail = RailingOf(stair, spec);
        foreach (var side in new[] { "left", "right" })
        {
            if (rail.Sides != side && rail.Sides != "both") continue;
            var (own, kind) = SideRailing(stair, rail, side);
            var metal = new List<Solid>();
            var glass = new List<Solid>();
            foreach (var run in RailingRuns(r, own, side == "left"))
            {
                var path = run.Select(p => place.World(p.At, p.Z)).ToList();
                if (path.Count < 2) continue;
                if (kind == "handrail") metal.AddRange(Railings.WallHandrail(path, own, side == "left" ? 1 : -1));
                else
                {
                    var (bars, panes) = Railings.Solids(path, own);
                    metal.AddRange(bars);
                    glass.AddRange(panes);
                }
            }
            if (metal.Count > 0)
                parts.Add(new GeometryPart($"Railing ({side})", own.Color ?? "#4a4a4a", Openings.Combine(metal, "railing"), Key: "railing:" + side)
                    { Properties = [("Kind", kind)] });
            if (glass.Count > 0)
                parts.Add(new GeometryPart($"Railing glass ({side})", "#9cc8e8", Openings.Combine(glass, "glass"), Key: "railing-glass:" + side));
        }

        foreach (var check in r.Checks.Where(x => !x.Ok))
            warnings.Add($"{check.Label} {Fmt(check.Value)} is outside {(check.Min is { } lo ? Fmt(lo) : "—")} … {(check.Max is { } hi ? Fmt(hi) : "—")}.");
        if (TooHigh(m, stair) is { } warn) warnings.Add(warn);
        var (origin, _, cross, width) = r.Foot;
        Vec2[] snaps = [place.World(origin - cross * (width / 2)), place.World(origin + cross * (width / 2)), place.World(r.Top.Point)];
        return new ElementGeometry(parts, Plan(r, place), snaps,
            warnings.Count > 0 ? warnings : null);
    }

    static string Fmt(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>The plan outline of a flight between two distances along it.</summary>
    static Vec2[] Tread(Flight f, double w, double s0, double s1)
    {
        var half = f.Left * (w / 2);
        Vec2 a = f.Start + f.Dir * s0, b = f.Start + f.Dir * s1;
        return [a - half, b - half, b + half, a + half];
    }

    /// <summary>A profile of (distance along the flight, height) stood on the flight's right edge and
    /// swept across its width.</summary>
    static Solid? Upright(Flight f, double w, StairPlacement place, IReadOnlyList<(double S, double Z)> profile, string tag)
    {
        var right = f.Start - f.Left * (w / 2);
        var outline = profile.Select(p => place.World(right + f.Dir * p.S, p.Z)).ToList();
        var span = place.World(f.Left * w, 0) - place.World(new Vec2(0, 0), 0);
        return Oriented(outline, span, tag);
    }

    /// <summary>The railing on one side with the stair's own values for that side, and its kind.</summary>
    static (StairRailing Rail, string Kind) SideRailing(Entity stair, StairRailing rail, string side)
    {
        if (stair.Attrs["railings"]?[side] is not JsonObject o) return (rail, "balustrade");
        if (Json.Number(o["height"]) is { } height) rail = rail with { Height = height };
        if ((string?)o["style"] is { } style && StairSpec.RailingStyles.Contains(style)) rail = rail with { Style = style };
        if ((string?)o["profile"] is "round" or "square") rail = rail with { Profile = (string)o["profile"]! };
        return (rail, (string?)o["kind"] is { } kind && RailingKinds.Contains(kind) ? kind : "balustrade");
    }

    /// <summary>
    /// The railing runs on one side, in the stair's frame along its nosings: round the outer corner of
    /// a turn, a run of its own for each flight of a split stair, along the arc of a round stair or the
    /// ends of a sketch's risers; each end carried on by the extension.
    /// </summary>
    static List<List<(Vec2 At, double Z)>> RailingRuns(Resolved r, StairRailing rail, bool left)
    {
        double inset = Math.Clamp(rail.Inset, 0, 0.3), sign = left ? 1 : -1, h = r.RiserHeight;
        var runs = new List<List<(Vec2 At, double Z)>>();
        if (r.Arc is { } arc)
        {
            // The left side of the climb is the centre's side when the stair turns left.
            bool inner = left == (arc.Step > 0);
            double radius = inner ? arc.Inner + inset : arc.Outer - inset;
            runs.Add([.. Enumerable.Range(0, arc.Steps + 1).Select(k => (arc.At(arc.Angle(k), radius), h + k * h))]);
        }
        else if (r.Sketch is { } sk)
        {
            var run = new List<(Vec2, double)>();
            for (int k = 0; k < sk.Risers.Count && k < sk.Walk.Length && sk.Walk.Length >= 2; k++)
            {
                var (anchor, across) = sk.Across(k);
                var ends = sk.Risers[k];
                var end = Vec2.Dot(ends[0] - anchor, across.Perp) * sign > Vec2.Dot(ends[^1] - anchor, across.Perp) * sign ? ends[0] : ends[^1];
                var inward = (anchor - end).Length > 1e-9 ? (anchor - end).Normalized() : new Vec2(0, 0);
                run.Add((end + inward * inset, (k + 1) * h));
            }
            runs.Add(run);
        }
        else
        {
            var run = new List<(Vec2, double)>();
            for (int i = 0; i < r.Flights.Count; i++)
            {
                var f = r.Flights[i];
                var lateral = f.Left * (sign * (r.WidthOf(f) / 2 - inset));
                var end = f.Start + f.Dir * ((f.Risers - 1) * r.Tread) + lateral;
                double zEnd = f.Z0 + f.Risers * h;
                run.Add((f.Start + lateral, f.Z0 + h));
                run.Add((end, zEnd));
                if (r.Spec.Shape == "split") { runs.Add(run); run = []; continue; }
                if (i + 1 >= r.Flights.Count || r.Spec.Shape is not ("l" or "u")) continue;
                var next = r.Flights[i + 1];
                // The side away from the next flight goes round the turn at its depth.
                if (Vec2.Dot(lateral, next.Start - f.Start) >= 0) continue;
                double depth = r.Winders.Count > 0 ? r.WidthOf(f) : r.LandingLength;
                run.Add((end + f.Dir * (depth - inset), zEnd));
                if (r.Spec.Shape == "u")
                    run.Add((next.Start + f.Dir * (depth - inset) + next.Left * (sign * (r.WidthOf(next) / 2 - inset)), zEnd));
            }
            if (run.Count > 0) runs.Add(run);
        }
        if (rail.Extension > 0)
            foreach (var run in runs.Where(x => x.Count >= 2))
            {
                var first = (run[0].At - run[1].At).Normalized();
                var last = (run[^1].At - run[^2].At).Normalized();
                run.Insert(0, (run[0].At + first * rail.Extension, run[0].Z));
                run.Add((run[^1].At + last * rail.Extension, run[^1].Z));
            }
        return runs;
    }

    /// <summary>The plan of a stair: its outline to pick it by. Its symbol is drawn with the
    /// view's cut height and pens by <see cref="StairMarks.Marks"/>.</summary>
    static List<PlanItem> Plan(Resolved r, StairPlacement place)
    {
        var all = r.Footprint().SelectMany(x => x).ToList();
        return all.Count >= 3 ? [new PlanItem("hit", true, [.. Polygon2.ConvexHull(all).Select(p => place.World(p))])] : [];
    }

    /// <summary>
    /// The quantities behind the schedule: the stair as a whole first, then each flight and each
    /// landing, with volumes measured from the built solids.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity stair, ElementGeometry g, IModelView m)
    {
        if (g == null || Resolve(m, stair) is not var (r, _, spec)) yield break;
        double Volume(string key) => g.Parts.Where(p => p.Key == key).Sum(p => Measure.Volume(p.Solid));
        string? MaterialOf(string key) =>
            g.Parts.FirstOrDefault(p => p.Key == key)?.Material ?? Materials.Find(m, spec.Construction.Concrete)?.Id;
        double pitch = Math.Sqrt(r.RiserHeight * r.RiserHeight + r.Tread * r.Tread);
        var parts = new List<QuantitySet>();
        for (int i = 0; i < r.Flights.Count; i++)
        {
            var f = r.Flights[i];
            parts.Add(new QuantitySet("Qto_StairFlightBaseQuantities",
            [
                new Quantity("NumberOfRiser", f.Risers, "COUNT"),
                new Quantity("NumberOfTreads", Math.Max(0, f.Risers - 1), "COUNT"),
                new Quantity("RiserHeight", r.RiserHeight, "LENGTH"),
                new Quantity("TreadLength", r.Tread, "LENGTH"),
                new Quantity("Length", Math.Max(0, f.Risers - 1) * pitch, "LENGTH"),
                new Quantity("GrossVolume", Volume($"flight:{i}"), "VOLUME"),
                new Quantity("NetVolume", Volume($"flight:{i}"), "VOLUME"),
            ], $"flight:{i}", $"Flight {i + 1}", MaterialOf($"flight:{i}")));
        }
        for (int i = 0; i < r.Landings.Count; i++)
            parts.Add(new QuantitySet("Zensaren_StairLandingQuantities",
            [
                new Quantity("Area", Math.Abs(Polygon2.SignedArea(r.Landings[i].Outline)), "AREA"),
                new Quantity("GrossVolume", Volume($"landing:{i}"), "VOLUME"),
                new Quantity("NetVolume", Volume($"landing:{i}"), "VOLUME"),
            ], $"landing:{i}", $"Landing {i + 1}", MaterialOf($"landing:{i}")));

        double structure = g.Parts.Where(p => p.Key is { } k && (k.StartsWith("flight:", StringComparison.Ordinal)
            || k.StartsWith("landing:", StringComparison.Ordinal) || k is "winders" or "newel" or "footing")).Sum(p => Measure.Volume(p.Solid));
        int treads = r.Flights.Sum(f => Math.Max(0, f.Risers - 1)) + r.Winders.Count;
        // The finish covers every tread, landing and winder in plan.
        double finish = r.Flights.Sum(f => Math.Max(0, f.Risers - 1) * r.Tread * r.WidthOf(f))
            + r.Landings.Sum(l => Math.Abs(Polygon2.SignedArea(l.Outline))) + r.Winders.Sum(w => Math.Abs(Polygon2.SignedArea(w.Outline)));
        var rail = RailingOf(stair, spec);
        int railings = rail.Sides == "both" ? 2 : rail.Sides == "none" ? 0 : 1;
        double along = r.Flights.Sum(f => Math.Max(0, f.Risers - 1) * pitch) + r.Winders.Count * pitch;
        yield return new QuantitySet("Zensaren_StairQuantities",
        [
            new Quantity("NumberOfRiser", r.Risers, "COUNT", "Risers"),
            new Quantity("NumberOfTreads", treads, "COUNT", "Treads"),
            new Quantity("RiserHeight", r.RiserHeight, "LENGTH", "Riser"),
            new Quantity("TreadLength", r.Tread, "LENGTH", "Tread"),
            new Quantity("Width", r.Width, "LENGTH"),
            new Quantity("Height", r.Height, "LENGTH"),
            new Quantity("NumberOfFlights", r.Flights.Count, "COUNT", "Flights"),
            new Quantity("ConcreteVolume", structure, "VOLUME", "Structure"),
            new Quantity("GrossVolume", structure, "VOLUME"),
            new Quantity("NetVolume", structure, "VOLUME"),
            new Quantity("FinishArea", finish, "AREA", "Finish"),
            new Quantity("RailingLength", along * railings, "LENGTH", "Railing"),
        ]);
        foreach (var q in parts) yield return q;
    }
}
