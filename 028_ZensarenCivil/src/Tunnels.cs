using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Tunnel linings: a lining's section (<see cref="TunnelSections"/>) swept along its path or
/// alignment at its red line, the lining band and its outer shell each a part, cut out of the
/// portals it passes through.
/// </summary>
public static class Tunnels
{
    public const string Class = "ZensarenTunnelLining";

    /// <summary>The class of a tunnel type, whose attributes are a lining's section values.</summary>
    public const string TypeClass = "ZensarenTunnel";

    /// <summary>The key of a lining's section values.</summary>
    public const string Key = "tunnel";

    public const string Color = "#b9b5ab";

    /// <summary>The length of the opening cut out of a portal, either side of where the lining crosses it.</summary>
    private const double PortalReach = 3.0;

    public static bool Is(Entity e) => e.Class == Class;

    /// <summary>A lining's section values, its own spec over the defaults and its preset's.</summary>
    public static Portals.Values ValuesOf(IModelView m, Entity? e) =>
        TunnelSections.Evaluate(e?.Attrs[Key] as JsonObject, m);

    /// <summary>The rings the values draw, a drawn profile standing in where they name one.</summary>
    public static LiningSection SectionOf(IModelView m, Portals.Values v) =>
        TunnelSections.Build(v, TunnelSections.ProfileRings(m, v.Text("profileId", "")));

    /// <summary>The path a section along the lining follows.</summary>
    public static FollowedPath FollowedPathOf(Entity e) =>
        new(Corridors.ChainOf(e).Path, CorridorSpec.Of(e).StationStart);

    /// <summary>The section's parts at a level: the lining band between its inside and outside
    /// and, where it has one, the outer shell, each split into its right and left halves.</summary>
    private static List<SectionPart> PartsAt(LiningSection s, double level)
    {
        var parts = new List<SectionPart>();
        foreach (var half in Band(s.Inner, s.Outer)) parts.Add(new("lining", Lift(half, level)));
        if (s.Primary is not null)
            foreach (var half in Band(s.Outer, s.Primary)) parts.Add(new("primary", Lift(half, level)));
        return parts;
    }

    private static List<Vec2> Lift(IEnumerable<Vec2> pts, double level) => [.. pts.Select(p => new Vec2(p.X, p.Y + level))];

    /// <summary>The ring between two boundaries as two polygons: each boundary is split at its
    /// lowest and highest points, and each side's outer half runs on into its inner half reversed.</summary>
    private static IEnumerable<List<Vec2>> Band(LiningRing inner, LiningRing outer)
    {
        var (inR, inL) = Halves(inner.Points());
        var (outR, outL) = Halves(outer.Points());
        yield return [.. outR, .. Enumerable.Reverse(inR)];
        yield return [.. outL, .. Enumerable.Reverse(inL)];
    }

    private static (List<Vec2> Right, List<Vec2> Left) Halves(List<Vec2> ring)
    {
        int n = ring.Count;
        int bottom = Enumerable.Range(0, n).MinBy(i => (Math.Round(ring[i].Y, 9), Math.Abs(ring[i].X)));
        int top = Enumerable.Range(0, n).MaxBy(i => (Math.Round(ring[i].Y, 9), -Math.Abs(ring[i].X)));
        List<Vec2> Walk(int from, int to)
        {
            var run = new List<Vec2>();
            for (int i = from; ; i = (i + 1) % n) { run.Add(ring[i]); if (i == to) break; }
            return run;
        }
        var a = Walk(bottom, top);
        var b = Walk(top, bottom);
        // The side walked first from the bottom is the one with the larger offsets.
        return a.Average(p => p.X) >= b.Average(p => p.X) ? (a, b) : (b, a);
    }

    /// <summary>The lining's parts at a station, at its red line there, and how far it reaches
    /// to the left and to the right.</summary>
    public static (IReadOnlyList<SectionPart> Parts, double Left, double Right) SectionAt(IModelView m, Entity e, double station)
    {
        var c = Corridors.ChainOf(e);
        var s = SectionOf(m, ValuesOf(m, e));
        var box = s.Outside.Box();
        return (PartsAt(s, Corridors.RedLine(m, e, c)(station)), box.maxX, box.minX);
    }

    /// <summary>A lining as built: its parts' solids, with the section they were swept from.</summary>
    public sealed class Built
    {
        public required LiningSection Section { get; init; }
        public List<Part> Parts { get; } = [];
        public List<string> Notes { get; } = [];

        /// <summary>A part's exact form. The lining is swept facet by facet from its sampled
        /// rings, so it has none beyond its body, and the exporter keeps that.</summary>
        public ExactBody? ExactOf(Part part) => null;
    }

    /// <summary>One part of a lining: the band or the shell, as one solid.</summary>
    public sealed record Part(string Key, string Name, Solid Solid, string? Material);

    private static readonly ConditionalWeakTable<Solid, Built> Made = new();

    /// <summary>The built lining a solid came from, or null.</summary>
    public static Built? Of(Solid body) => Made.TryGetValue(body, out var b) ? b : null;

    /// <summary>Sweeps the lining's section along its chain, run by run between its joints.</summary>
    public static Built Build(IModelView m, Entity e, bool exact)
    {
        var c = Corridors.ChainOf(e);
        var section = SectionOf(m, ValuesOf(m, e));
        var built = new Built { Section = section };
        built.Notes.AddRange(section.Problems);
        if (c.Segments == 0) { built.Notes.Add("The tunnel lining needs two points at least."); return built; }
        var spec = CorridorSpec.Of(e);
        var red = Corridors.RedLine(m, e, c);
        var bodies = Corridors.Sweep(c, Corridors.Runs(c, spec), (st, _) => PartsAt(section, red(st)),
            spec.Mode == "design" ? 1 : 1e9);
        foreach (var (key, name, material) in new[]
                 { ("lining", "Lining", e.Str("material")), ("primary", "Outer shell", e.Str("primaryMaterial")) })
        {
            if (!bodies.TryGetValue(key, out var list) || list.Count == 0) continue;
            var part = new Part(key, name, Paths.Combine(list, "tunnel"), material);
            built.Parts.Add(part);
            Made.AddOrUpdate(part.Solid, built);
        }
        if (built.Parts.Count == 0) built.Notes.Add("The tunnel lining could not be built.");
        return built;
    }

    /// <summary>The lining's body, one part for its band and one for its shell, with its outside
    /// dashed in plan and a line across it at each joint.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var built = Build(m, e, false);
        var c = Corridors.ChainOf(e);
        var parts = built.Parts.Select(p => new GeometryPart(p.Name,
            p.Material is { } id ? Materials.ColorOf(m, id) : Color, p.Solid, p.Material, Key: p.Key)).ToList();
        var items = new List<PlanItem>();
        if (c.Segments > 0)
        {
            var box = built.Section.Outside.Box();
            items.Add(new("dashed", true, Corridors.Outline(c, box.maxX, box.minX), 0, 2));
            foreach (var station in Corridors.Joints(c, CorridorSpec.Of(e)))
            {
                var (p, q) = Corridors.LineAcross(c, station, box.maxX, box.minX);
                items.Add(new("dashed", false, [p, q], 0, 2));
            }
        }
        return new ElementGeometry(parts, items, c.Segments > 0 ? [c.Path[0], c.Path[^1]] : null,
            built.Notes.Count > 0 ? built.Notes : null);
    }

    /// <summary>The lining's length, the volumes of its band and its shell, and the ground dug
    /// out for it: each area of the section over the length.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        var c = Corridors.ChainOf(e);
        if (g is null || c.Segments == 0) yield break;
        var s = SectionOf(m, ValuesOf(m, e));
        double length = c.End - c.Start;
        double inner = Math.Abs(s.Inner.Area), outer = Math.Abs(s.Outer.Area), outside = Math.Abs(s.Outside.Area);
        yield return new QuantitySet("Zensaren_TunnelLiningQuantities",
        [
            new Quantity("Length", length, "LENGTH", "Length along the axis"),
            new Quantity("LiningVolume", (outer - inner) * length, "VOLUME", "Lining"),
            new Quantity("ShellVolume", (outside - outer) * length, "VOLUME", "Outer shell"),
            new Quantity("ExcavatedVolume", outside * length, "VOLUME", "Ground dug out"),
        ]);
    }

    /// <summary>What a portal loses to the linings passing through it: each lining's clear
    /// opening, swept a few metres either side of where its axis crosses the portal's path.</summary>
    public static IEnumerable<Solid> PortalCutters(IModelView m, Entity wall)
    {
        if (wall.Attrs[Portals.Key] is not JsonObject) yield break;
        var path = RetainingWalls.Path(wall);
        if (path.Count < 2) yield break;
        foreach (var e in m.OfClass(Class))
        {
            var c = Corridors.ChainOf(e);
            if (c.Segments == 0) continue;
            var opening = SectionOf(m, ValuesOf(m, e)).Inner.Points();
            if (opening.Count < 3) continue;
            var red = Corridors.RedLine(m, e, c);
            foreach (var at in Crossings(c.Path, path))
            {
                var station = c.Project(at).Station;
                var run = (Math.Max(c.Start, station - PortalReach), Math.Min(c.End, station + PortalReach));
                if (run.Item2 - run.Item1 < 1e-6) continue;
                var cut = Corridors.Sweep(c, [run], (st, _) => [new SectionPart("opening", Lift(opening, red(st)))], 1e9);
                if (cut.TryGetValue("opening", out var solids))
                    foreach (var solid in solids) yield return solid;
            }
        }
    }

    /// <summary>Where two polylines cross in plan.</summary>
    private static IEnumerable<Vec2> Crossings(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        for (int i = 0; i + 1 < a.Count; i++)
            for (int j = 0; j + 1 < b.Count; j++)
            {
                var d1 = a[i + 1] - a[i]; var d2 = b[j + 1] - b[j];
                var cross = Vec2.Cross(d1, d2);
                if (Math.Abs(cross) < 1e-15) continue;
                var t = Vec2.Cross(b[j] - a[i], d2) / cross;
                var u = Vec2.Cross(b[j] - a[i], d1) / cross;
                if (t >= 0 && t <= 1 && u >= 0 && u <= 1) yield return a[i] + d1 * t;
            }
    }

    /// <summary>Registers the tunnel type, the lining's corridor kind, its marks, preview and
    /// exact bodies, the section catalogue and the command that adds a lining.</summary>
    public static void Register(IModuleRegistry r)
    {
        if (!CorridorKinds.All.Any(k => k is TunnelKind)) CorridorKinds.All = [.. CorridorKinds.All, new TunnelKind()];
        r.Class(new ClassDescriptor(TypeClass, "Tunnel", [], Color, "type"));
        r.Catalog("tunnelSections", TunnelSections.Catalog());
        r.Service<ITypePreview>(new TunnelPreview());
        r.Service<IViewAnnotations>(new TunnelMarks());
        r.Service<IIfcExactBodies>(new TunnelExactBodies());

        // A lining along points drawn, its section from the spec given (a tunnel type's values).
        r.Command("addTunnelLining", "Tunnel lining", (ctx, a) =>
        {
            var pts = Args.Points(a);
            if (pts.Count < 2) throw new CommandException("A tunnel lining needs two points at least.");
            var storey = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
            var attrs = new JsonObject { ["path"] = Terrains.ContourJson(pts) };
            attrs[Key] = (a["spec"] as JsonObject)?.DeepClone() ?? new JsonObject();
            Dress(ctx, attrs);
            var n = ctx.Model.OfClass(Class).Count() + 1;
            var e = new Entity(ctx.NewId(), Class,
                ((string?)a["name"])?.Trim() is { Length: > 0 } name ? name : $"Tunnel lining {n}", attrs, "USERDEFINED");
            ctx.Add(e);
            Spatial.Contain(ctx, storey, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });
    }

    /// <summary>The materials a lining's values name, made where the project lacks them.</summary>
    private static void Dress(ICommandContext ctx, JsonObject attrs)
    {
        var v = TunnelSections.Evaluate(attrs[Key] as JsonObject, ctx.Model);
        attrs["material"] = Materials.Ensure(ctx, v.Text("material", "Reinforced concrete"), "#a8a8a8").Id;
        attrs["primaryMaterial"] = Materials.Ensure(ctx, v.Text("primaryMaterial", "Shotcrete"), "#9a968c").Id;
    }
}
