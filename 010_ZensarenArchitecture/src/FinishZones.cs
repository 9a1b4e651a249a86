using System.Runtime.CompilerServices;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Layered surface finishes confined to regions of one host face. Each zone holds a
/// "layers" list or names a finish type; the finish facts ride on metadata.
/// </summary>
public static partial class FinishZones
{
    // Other straight walls that cross the face split it: each finished edge of such a wall
    // that meets the face part-way along its span adds a vertical cut line.
    private static void AddIntersectingWallSplits(IModelView m, Frame f, string? hostId, List<(Vec2 A, Vec2 B)> segs)
    {
        var p0 = f.Face.Outline[0];
        var p1 = f.Face.Outline[1];
        var a = new Vec2(p0.X, p0.Y);
        var b = new Vec2(p1.X, p1.Y);
        var span = (b - a).Length;
        // A face whose first edge has no length gives no direction for cuts.
        if (span < Tol) return;
        var u = (b - a).Normalized();
        var n2 = new Vec2(f.Face.Normal.X, f.Face.Normal.Y);
        // The face's height range in absolute Z, taken from its base corner and its V extent.
        double fBase = p0.Z, fTop = fBase + (f.V1 - f.V0);
        foreach (var o in m.OfClass("IfcWall"))
        {
            if (o.Id == hostId) continue;
            if (PathCurve.Of(o).IsArc) continue;            // keeps to straight walls
            if (Walls.Frame(o, m) is not { } jw) continue;
            double baseZ = Spatial.Base(m, o), topZ = baseZ + Walls.HeightOf(m, o);
            // The walls must overlap in height by more than 1 mm.
            if (topZ <= fBase + 0.001 || baseZ >= fTop - 0.001) continue;
            var at = jw.End - jw.Start;
            var du = at.Normalized();
            if (System.Math.Abs(Vec2.Dot(du, u)) > 0.999) continue;   // wall parallel to face
            // The signed distance in front of the face along its normal, taken at whichever wall
            // end lies further out.
            double near = System.Math.Max(Vec2.Dot(jw.Start - a, n2), Vec2.Dot(jw.End - a, n2));
            if (near <= 0.01) continue;                       // wall stays behind the face
            var perp = du.Perp;
            foreach (double edge in new[] { jw.YMin, jw.YMax })   // both finished edges
            {
                // Both ends are stretched by 2 cm, so a wall ending exactly on the face still
                // crosses it.
                var w1 = jw.Start + perp * edge - du * 0.02;
                var w2 = jw.End + perp * edge + du * 0.02;
                double den = u.X * (w2.Y - w1.Y) - u.Y * (w2.X - w1.X);
                if (System.Math.Abs(den) < 1e-9) continue;
                double rx = w1.X - a.X, ry = w1.Y - a.Y;
                // This solves a + u·t = w1 + (w2 − w1)·s. Since u is unit length, t is in metres
                // along the face, and s is a fraction of the wall line, from 0 to 1.
                double t = (rx * (w2.Y - w1.Y) - ry * (w2.X - w1.X)) / den;       // along face
                double s = (rx * u.Y - ry * u.X) / den;                           // along wall
                // Crossings within 1 cm of either face end add no cut, since the outline already
                // has an edge there.
                if (t <= 0.01 || t >= span - 0.01 || s < 0 || s > 1) continue;    // straddled mid-face
                var q = f.Map((a + u * t).At(fBase));
                // The cut runs 1 past the bottom and top, so it surely crosses the outline's
                // edges.
                segs.Add((new Vec2(q.X, f.V0 - 1), new Vec2(q.X, f.V1 + 1)));
            }
        }
    }

    /// <summary>
    /// The host face split into its regions: the outline's perimeter plus every split
    /// segment, cut by SketchRegions. Loops without area, or whose interior point lies
    /// outside the outline, are dropped.
    /// </summary>
    public static List<Region> Regions(IModelView m, Frame f, string hostId)
    {
        var segs = SplitSegments(m, f, hostId, f.Face.Role);
        var outline = f.Outline;
        if (segs.Count == 0)
            return [Of(outline)];
        // Each outline vertex is paired with the next, wrapping to the first, so the perimeter
        // closes.
        var edges = outline.Select((q, i) => (q, outline[(i + 1) % outline.Count]))
            .Concat(segs).ToList();
        return SketchRegions.Regions(edges, Tol).Select(Of).Where(r => r.Area > 1e-9
            && Polygon2.Contains(outline, r.Inside)).ToList();

        static Region Of(List<Vec2> loop) => new(loop, System.Math.Abs(Polygon2.SignedArea(loop)),
            Polygon2.InteriorPoint(loop));
    }

    /// <summary>Index of the smallest region containing p, or -1.</summary>
    public static int RegionAt(List<Region> regions, Vec2 p)
    {
        var at = -1;
        for (var i = 0; i < regions.Count; i++)
            if (Polygon2.Contains(regions[i].Loop, p) && (at < 0 || regions[i].Area < regions[at].Area))
                at = i;
        return at;
    }

    // The outermost regions strictly inside region k: the openings in it, leaving out
    // regions that lie inside another of them.
    static List<Region> Inner(List<Region> regions, int k)
    {
        var r = regions[k];
        // The area must be strictly smaller, so a duplicate loop of equal size is not counted as
        // an opening.
        var inside = regions.Where((q, i) => i != k && q.Area < r.Area - 1e-12 && Polygon2.Contains(r.Loop, q.Inside)).ToList();
        // Openings nested within another opening are dropped; the outer one already removes them.
        return inside.Where(q => !inside.Any(o => o != q && o.Area > q.Area && Polygon2.Contains(o.Loop, q.Inside))).ToList();
    }

    static Vec2? Seed(Entity zone) => Args.TryPoint(zone.Attrs["seed"]);

    /// <summary>
    /// The zones on one face of one host, in creation (order) order, ties broken by id.
    /// </summary>
    public static List<Entity> OnFace(IModelView m, string hostId, string role)
        => [.. m.OfClass(Class).Where(z => z.Str("hostId") == hostId && z.Str("face") == role)
            .OrderBy(z => z.Num("order", 0)).ThenBy(z => z.Id, StringComparer.Ordinal)];

    /// <summary>Who owns each region: each positioned seed in its region, else the unseeded zone.</summary>
    public static Entity?[] Owners(List<Region> regions, List<Entity> zones)
    {
        var owner = new Entity?[regions.Count];
        // The last zone without a seed covers every region no seeded zone claims.
        var whole = zones.LastOrDefault(z => Seed(z) is null);
        for (var i = 0; i < regions.Count; i++) owner[i] = whole;
        foreach (var z in zones)
            if (Seed(z) is { } s && RegionAt(regions, s) is { } at && at >= 0)
                owner[at] = z;    // later created zones paint over earlier ones
        return owner;
    }

    /// <summary>
    /// A finish's layers read from JSON: every entry needs a material and a thickness in
    /// metres, from 0 up to under 1.
    /// </summary>
    public static List<SurfaceLayer> ReadLayers(System.Text.Json.Nodes.JsonNode? node)
    {
        var layers = new List<SurfaceLayer>();
        // A null node, a non-array node, or non-object entries give no layers and no error.
        foreach (var o in (node as System.Text.Json.Nodes.JsonArray)?.OfType<System.Text.Json.Nodes.JsonObject>() ?? [])
        {
            var material = ((string?)o["material"])?.Trim();
            if (string.IsNullOrEmpty(material)) throw new CommandException("Every layer needs a material.");
            // The check is written negated, so a NaN thickness is rejected as well.
            if (Json.Number(o["thickness"]) is not { } th || !(th >= 0 && th < 1)) throw new CommandException("Every layer needs a thickness (m, under 1).");
            layers.Add(new SurfaceLayer(material, th));
        }
        return layers;
    }

    /// <summary>The room part a face belongs to: floor facing up, ceiling facing down, else walls.</summary>
    static string PartFor(Frame f) => !f.Upright ? f.N.Z > 0 ? "floor" : "ceiling" : "walls";

    // The finish behind one zone: its layer stack and its name — the zone's own layers,
    // the catalogue type's, a room finish's part spelled out, or bare.
    public static (string Name, List<SurfaceLayer> Layers) FinishOf(IModelView m, Entity zone)
    {
        if (zone.Bool("bare")) return ("Bare", []);
        // A zone's own layers come first, named by "finishName" or by their materials.
        if (zone.Attrs["layers"] is System.Text.Json.Nodes.JsonArray jl)
        {
            var layers = ReadLayers(jl);
            return (zone.Str("finishName") ?? string.Join(" + ", layers.Select(x => x.Material)), layers);
        }
        if (zone.Str("finishType") is { } tid && m.Get(tid) is { } ft)
        {
            if (ft.Class == TypeClass && SurfaceFinishSpec.Read(ft.Attrs["spec"]) is { } spec)
                return (ft.Name, spec.Layers);
            if (ft.Class == "ZensarenRoomFinishType" && RoomFinishes.SpecOf(m, ft) is { } rs)
            {
                var part = zone.Str("part") ?? "walls";
                IEnumerable<FinishLayer>? stack = part switch
                {
                    "floor" => rs.Floor is { } fl ? fl.AsEnumerable().Reverse() : null,
                    "ceiling" => rs.Ceiling,
                    _ => rs.Walls,
                };
                return (ft.Name + " · " + part, (stack ?? []).Select(x => new SurfaceLayer(x.Material, x.Thickness)).ToList());
            }
        }
        // An unknown or missing type yields an empty name and no layers, never an error.
        return ("", []);
    }

    /// <summary>What one zone's geometry measured per layer, or an empty list.</summary>
    public static List<ZoneMeasure> Measures(ElementGeometry? g)
        => g is not null && Built.TryGetValue(g, out var m) ? m : [];

    // A region's prism: the loop placed at depth w0 on the face, extruded dw along the
    // face normal.
    static Solid? Sweep(Frame f, IReadOnlyList<Vec2> loop, double w0, double dw)
        => Prism.Extrude(loop.Select(q => f.At(q, w0)).ToList(), null, f.N * dw, "finish");

    /// <summary>Geometry(e): one shell per layer over every region the zone owns, with the
    /// face's holes and the openings inside each region cut out; curved faces are built by
    /// CurvedRegion.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        var host = m.Get(e.Str("hostId") ?? "");
        if (host is null) return new([], null, null, ["The finish's element is gone."], null);
        var frame = FrameOf(m, services, host, e.Str("face"));
        if (frame is null) return new([], null, null, [host.Name + " has no face „" + e.Str("face") + "” now."], null);
        var layers = FinishOf(m, e).Layers;
        var bands = Regions(m, frame, host.Id);
        var owners = Owners(bands, OnFace(m, host.Id, frame.Face.Role));
        var boolean = services.Get<ISolidBooleans>();
        var notes = new List<string>();
        var parts = new List<GeometryPart>();
        double gross = 0, net = 0;
        var volumes = new double[layers.Count];   // per layer, after cutting
        for (var i = 0; i < bands.Count; i++)
        {
            // Only regions this zone owns are built. Regions owned by other zones on the face are
            // skipped.
            if (owners[i]?.Id != e.Id) continue;
            var band = bands[i];
            var openings = Inner(bands, i);
            // Gross area: the region minus the openings inside it.
            gross += band.Area - openings.Sum(r => r.Area);
            // Gross area counts even when there are no layers to build.
            if (layers.Count == 0) continue;
            if (frame.Arc is { } ai)
            {
                // Curved faces return their own net and add their parts and volumes directly.
                net += CurvedRegion(m, frame, ai, band, openings, layers, boolean, notes, parts, volumes);
                continue;
            }
            // A slab exactly 1 m deep, so each layer below can rescale its depth range [0, 1] to
            // its own band, and so its volume in m³ equals the cut region's area in m².
            var slab = Sweep(frame, band.Loop, 0, 1);                       // a 1 m slab
            if (slab is null) continue;
            // The face's holes near the region and the openings inside it cut the slab
            // first, so every layer is notched with it.
            var lo = new Vec2(band.Loop.Min(q => q.X), band.Loop.Min(q => q.Y));
            var hi = new Vec2(band.Loop.Max(q => q.X), band.Loop.Max(q => q.Y));
            // A bounding-box overlap test with strict inequalities. Holes that only touch the
            // region's box are left out.
            var cut = frame.Holes.Where(h => h.Max(q => q.X) > lo.X && h.Min(q => q.X) < hi.X
                    && h.Max(q => q.Y) > lo.Y && h.Min(q => q.Y) < hi.Y)
                .Concat(openings.Select(r => r.Loop))
                .Select(loop => Sweep(frame, loop, 0, 1)).OfType<Solid>().ToList();
            // The cutters are swept over the same 0–1 depth as the slab, so they pass through it
            // fully.
            if (cut.Count > 0)
                if (boolean is null) notes.Add("Openings need the boolean library (manifold), missing here: the finish is drawn uncut.");
                else try { slab = boolean.Difference(slab, cut, "finish"); }
                catch (System.InvalidOperationException ex) { notes.Add("An opening could not be cut (" + ex.Message + ")."); }
            // A failed difference can leave no solid. Then the region gets no layers and adds no
            // net.
            if (slab is null) continue;
            // Because the slab is 1 m deep, this volume is the net area after cutting. For
            // example, a 3 m² region with a 0.5 m² hole adds 2.5.
            net += Measure.Volume(slab);
            double caret = 0;                                    // depth reached by the layers so far
            for (var l = 0; l < layers.Count; l++)
            {
                var layer = layers[l];
                if (layer.Thickness > 0)
                {
                    double d0 = caret, t = layer.Thickness;
                    var shell = SolidBuilder.Transform(slab, p =>
                    {
                        var q = frame.Map(p);
                        // w is the point's depth in the 1 m slab, from 0 to 1. It maps to d0 +
                        // w·t, so layers of 0.01 and 0.015 give shells at 0–0.01 and 0.01–0.025.
                        var w = Vec3.Dot(p - frame.At(q, 0), frame.N);
                        return frame.At(q, d0 + w * t);
                    });
                    var materialId = Materials.Find(m, layer.Material)?.Id;
                    parts.Add(new(layer.Material, Materials.ColorOf(m, materialId), shell, materialId, $"finish:{l}"));
                    volumes[l] += Measure.Volume(shell);
                }
                // The depth advances for zero-thickness layers too, so the layers after them keep
                // their place in the stack.
                caret += layer.Thickness;
            }
        }
        var built = new ElementGeometry(parts, null, null, notes.Count > 0 ? notes : null, null);
        // One measure per layer, in layer order. Gross and net are shared by all layers, while
        // volume is each layer's own.
        Built.AddOrUpdate(built, [.. layers.Select((lay, l) => new ZoneMeasure(l, lay.Material, lay.Thickness, gross, net, volumes[l]))]);
        return built;
    }
}
