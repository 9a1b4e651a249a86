using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A room's finish type laid in the room: one covering per part (floor, walls, ceiling) built from
/// the type's layers, with the skirting and the finish slab the type names. The floor's layers are
/// listed from the top down, the walls' and the ceiling's from the structure out.
/// </summary>
public static class RoomFinishes
{
    /// <summary>The class of a room finish type.</summary>
    public const string TypeClass = "ZensarenRoomFinishType";

    /// <summary>The class of one laid part of a room's finish.</summary>
    public const string Class = "ZensarenRoomFinish";

    /// <summary>The class of a part's own type, made when the finish asks for part types.</summary>
    public const string PartTypeClass = "ZensarenRoomFinishPartType";

    /// <summary>The parts of a room a finish covers, in their order.</summary>
    public static readonly string[] PartNames = ["floor", "walls", "ceiling"];

    /// <summary>What one layer (or one piece of a layer) of a laid part measured.</summary>
    public sealed record PartMeasure(string Part, string Material, double Thickness, double Gross, double Net, double Volume);

    /// <summary>A room inside its finishes: the outline in front of the walls' finish, the clear
    /// height between the finished floor and ceiling, and the floor's build-up.</summary>
    public sealed record Finished(Rooms.Outline Outline, double? CeilingHeight, double? FloorThickness);

    static readonly ConditionalWeakTable<ElementGeometry, List<PartMeasure>> Built = new();

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(TypeClass, "Room finish", [], "#e0d6c2", "type"));
        r.Class(new ClassDescriptor(PartTypeClass, "Room finish part type", [], "#e0d6c2", "type"));
        r.Class(new ClassDescriptor(Class, "Room finish", [], "#e6dccb", "element"));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        r.Service<IScheduleSource>(new RoomFinishSchedule());
        r.Service<IIfcLayerSets>(new RoomFinishLayerSets());
        r.Catalog("roomFinishes", new JsonObject { ["library"] = new JsonArray([.. RoomFinishSpec.Library.Select(s => (JsonNode)s.ToJson())]) });
    }

    /// <summary>The finish spec behind a finish type, a laid part, a part type or a room; null where
    /// there is none or it does not read.</summary>
    public static RoomFinishSpec? SpecOf(IModelView m, Entity e)
    {
        var type = e.Class switch
        {
            TypeClass => e,
            "IfcSpace" => RoomScopes.FinishType(m, e),
            _ => m.Get(e.Str("finishType") ?? "") is { Class: TypeClass } t ? t : null,
        };
        if (type?.Attrs["spec"] is not { } node) return null;
        try { return RoomFinishSpec.From(node); }
        catch (CommandException) { return null; }
    }

    /// <summary>One part's layers: floor, walls or ceiling.</summary>
    public static List<FinishLayer>? LayersOf(RoomFinishSpec spec, string? part) => part switch
    {
        "floor" => spec.Floor,
        "walls" => spec.Walls,
        "ceiling" => spec.Ceiling,
        _ => null,
    };

    static double Depth(List<FinishLayer>? layers) => layers?.Sum(l => l.Thickness) ?? 0;

    /// <summary>What a finish laid in the room: its parts, its skirting and its finish slab.</summary>
    public static IEnumerable<Entity> Laid(IModelView m, string roomId)
        => m.Entities.Where(e => e.Class == Class ? e.Str("roomId") == roomId
            : e.Class is Skirtings.Class or "IfcSlab" && e.Str("finishOf") == roomId).ToList();

    /// <summary>How far the room's walls' finish stands in front of the walls; 0 without one.</summary>
    public static double WallFaceOf(IModelView m, Entity room) => SpecOf(m, room) is { } spec ? Depth(spec.Walls) : 0;

    /// <summary>The room inside its finishes, or null for a room without a finish type.</summary>
    public static Finished? FinishedOf(IModelView m, Entity room, Rooms.Outline o)
    {
        if (SpecOf(m, room) is not { } spec) return null;
        double floor = Depth(spec.Floor), ceiling = Depth(spec.Ceiling);
        return new Finished(Inset(o, Depth(spec.Walls)), Rooms.HeightOf(room, m) - floor - ceiling, floor);
    }

    /// <summary>The outline moved in by d: the outer loop inwards, the islands outwards.</summary>
    static Rooms.Outline Inset(Rooms.Outline o, double d) => d <= 0 ? o : new Rooms.Outline(
        Polyline2.Offset(Polygon2.EnsureCcw(o.Outer), d, true, 6.3),
        [.. o.Islands.Select(i => (IReadOnlyList<Vec2>)Polyline2.Offset(Polygon2.EnsureCcw(i), -d, true, 6.3))], o.Lost);

    /// <summary>The plan hatch of a floor or ceiling finish: its own, or its exposed layer's
    /// material's; null for none.</summary>
    public static FinishHatch? HatchOf(IModelView m, RoomFinishSpec spec, string part)
    {
        if (part is not ("floor" or "ceiling")) return null;
        var h = (part == "floor" ? spec.FloorHatch : spec.CeilingHatch) ?? new FinishHatch();
        if (h.Mode == "none") return null;
        if (h.Mode == "own") return h;
        if (LayersOf(spec, part) is not { Count: > 0 } layers) return null;
        var material = part == "floor" ? layers[0].Material : layers[^1].Material;
        var look = MaterialGraphics.Resolve(Materials.Find(m, material), "plan", material);
        return string.IsNullOrEmpty(look.Hatch) ? null
            : new FinishHatch("own", look.Hatch, look.HatchScale * h.Scale, look.HatchAngle + h.Angle, h.Color ?? look.HatchColor);
    }

    /// <summary>The plan regions a part's hatch fills: the room inside its walls' finish.</summary>
    public static IEnumerable<IReadOnlyList<IReadOnlyList<Vec2>>> PlanRegions(IModelView m, Entity room, Rooms.Outline o, RoomFinishSpec spec, string part)
    {
        yield return Inset(o, Depth(spec.Walls)).Loops;
    }

    /// <summary>The underside of the lowest slab over a plan point above a height, or null.</summary>
    public static double? SoffitOver(IModelView m, Vec2 p, double z)
    {
        double? best = null;
        foreach (var s in m.OfClass("IfcSlab"))
        {
            if (Slabs.Contour(s) is not { Count: >= 3 } c || !Polygon2.Contains(c, p)) continue;
            var soffit = Slabs.Top(m, s) + Slabs.Section(m, s).Min(b => b.From);
            if (soffit > z + 1e-6 && (best is null || soffit < best)) best = soffit;
        }
        return best;
    }

    /// <summary>Lays the finish type in the room afresh: what an earlier finish laid goes, then each
    /// part with layers, the named skirting and the finish slab are made.</summary>
    public static void Apply(ICommandContext ctx, Entity room, Entity type)
    {
        foreach (var e in Laid(ctx.Model, room.Id)) ctx.Remove(e.Id);
        if (SpecOf(ctx.Model, type) is not { } spec) return;
        foreach (var material in spec.Materials())
            if (Materials.Find(ctx.Model, material) is null) Materials.Ensure(ctx, material);
        var storey = Spatial.StoreyOf(ctx.Model, room.Id);
        foreach (var part in PartNames)
        {
            if (LayersOf(spec, part) is not { Count: > 0 }) continue;
            var attrs = new JsonObject { ["roomId"] = room.Id, ["part"] = part, ["finishType"] = type.Id, ["exportAs"] = "IfcCovering", ["covers"] = room.Id };
            var e = new Entity(ctx.NewId(), Class, $"{room.Name} · {type.Name} · {part}", attrs,
                part switch { "floor" => "FLOORING", "walls" => "CLADDING", _ => "CEILING" });
            ctx.Add(e);
            if (storey is not null) Spatial.Contain(ctx, storey.Id, e.Id);
            if (spec.PartTypes == true) ctx.Relate("IfcRelDefinesByType", PartType(ctx, type, part).Id, e.Id);
        }
        if (spec.Skirting is { } name && Skirtings.TypeNamed(ctx, name) is { } skirtingType)
        {
            var s = Skirtings.Add(ctx, new JsonObject
            {
                ["roomId"] = room.Id, ["typeId"] = skirtingType.Id,
                [Skirtings.StartKey] = Skirtings.FinishedFloor, [Skirtings.FaceKey] = Skirtings.OnFinish,
            });
            FinishOf(ctx, s, room);
        }
        if (spec.Slab is { } fs && storey is not null && (Rooms.Live(room, ctx.Model, ctx.Services) ?? Rooms.Stored(room)) is { } o)
        {
            var contour = fs.Extend > 0 ? Polyline2.Offset(Polygon2.EnsureCcw(o.Outer), -fs.Extend, true, 6.3) : o.Outer;
            var title = fs.Material + " floor " + LayerSets.Millimetres(fs.Thickness);
            var slabType = ctx.Model.OfClass("IfcSlabType").FirstOrDefault(t => t.Name == title)
                ?? Slabs.CreateType(ctx, title, [new LayerSpec(fs.Material, fs.Thickness, true)]);
            FinishOf(ctx, Slabs.Add(ctx, storey.Id, contour, room.Num("baseOffset", 0), slabType), room);
        }
    }

    static void FinishOf(ICommandContext ctx, Entity e, Entity room)
    {
        var at = ctx.Model.Get(e.Id)!.CloneAttrs();
        at["finishOf"] = room.Id;
        ctx.Replace(ctx.Model.Get(e.Id)!.With(attrs: at));
    }

    static Entity PartType(ICommandContext ctx, Entity type, string part)
    {
        if (ctx.Model.OfClass(PartTypeClass).FirstOrDefault(t => t.Str("finishType") == type.Id && t.Str("part") == part) is { } found) return found;
        var t = new Entity(ctx.NewId(), PartTypeClass, $"{type.Name} · {part}",
            new JsonObject { ["finishType"] = type.Id, ["part"] = part, ["exportAs"] = "IfcCoveringType" },
            part switch { "floor" => "FLOORING", "walls" => "CLADDING", _ => "CEILING" });
        ctx.Add(t);
        return t;
    }

    /// <summary>What one laid part's geometry measured per layer, or an empty list.</summary>
    public static List<PartMeasure> Measures(ElementGeometry? g) => g is not null && Built.TryGetValue(g, out var m) ? m : [];

    /// <summary>
    /// One laid part: the floor's layers stacked up from the room's base over its outline, the
    /// ceiling's hung down from its top, the walls' lining the outline between the finished floor
    /// and the finished ceiling (or the finish's wall height), cut at the doors and windows in it.
    /// </summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        var part = e.Str("part") ?? "";
        if (m.Get(e.Str("roomId") ?? "") is not { Class: "IfcSpace" } room) return new([], null, null, ["The finish's room is gone."], null);
        if (SpecOf(m, e) is not { } spec || LayersOf(spec, part) is not { Count: > 0 } layers) return new([], null, null, ["The finish has no layers for its " + part + "."], null);
        if ((Rooms.Live(room, m, services) ?? Rooms.Stored(room)) is not { } o) return new([], null, null, ["The room has no outline."], null);
        double z0 = Spatial.Base(m, room), height = Rooms.HeightOf(room, m);
        double floor = Depth(spec.Floor), ceiling = Depth(spec.Ceiling), walls = Depth(spec.Walls);
        var parts = new List<GeometryPart>();
        var measures = new List<PartMeasure>();
        var notes = new List<string>();
        void Add(string material, double t, Solid? solid, double gross, double net, int l)
        {
            if (solid is null) return;
            var volume = Measure.Volume(solid);
            var materialId = Materials.Find(m, material)?.Id;
            parts.Add(new(material, Materials.ColorOf(m, materialId), solid, materialId, $"finish:{l}"));
            measures.Add(new PartMeasure(part, material, t, gross, net, volume));
        }
        if (part is "floor" or "ceiling")
        {
            // The floor stacks its layers bottom up (they are listed top down); the ceiling hangs
            // its layers down from the top, the structure's first.
            var stack = part == "floor" ? layers.AsEnumerable().Reverse().ToList() : layers;
            var z = part == "floor" ? z0 : z0 + height;
            for (var l = 0; l < stack.Count; l++)
            {
                var t = stack[l].Thickness;
                var index = part == "floor" ? stack.Count - 1 - l : l;
                if (t > 0)
                    Add(stack[l].Material, t, Prism.ExtrudeFootprint(o.Outer, o.Islands, part == "floor" ? z : z - t, t, "finish"),
                        o.GrossArea, o.NetArea, index);
                z += part == "floor" ? t : -t;
            }
        }
        else
        {
            double bottom = z0 + floor, top = z0 + height - ceiling;
            if (spec.WallHeight is { } wh) top = Math.Min(top, bottom + wh);
            if (top - bottom < 1e-6) return new([], null, null, ["The walls' finish has no height."], null);
            var openings = OpeningsOn(m, room, o);
            var booleans = services.Get<ISolidBooleans>();
            double depth = 0;
            for (var l = 0; l < layers.Count; l++)
            {
                var layer = layers[l];
                // A layer is sliced by height into its pieces, each in its own material and thickness;
                // the layer's own material takes the rest up to the top.
                var z = bottom;
                var slices = new List<(string Material, double Z0, double Z1, double T)>();
                foreach (var piece in layer.Parts ?? [])
                {
                    var z1 = Math.Min(top, z + piece.Height);
                    if (z1 > z && piece.Material.Length > 0) slices.Add((piece.Material, z, z1, piece.Thickness ?? layer.Thickness));
                    z = z1;
                }
                if (top > z) slices.Add((layer.Material, z, top, layer.Thickness));
                foreach (var (material, s0, s1, t) in slices.Where(x => x.T > 0))
                {
                    var inner = Inset(o, depth + t);
                    var outer = Inset(o, depth);
                    var mid = Inset(o, depth + t / 2);
                    var gross = (mid.Perimeter + mid.Islands.Sum(i => Polygon2.Perimeter(i))) * (s1 - s0);
                    var cut = openings.Where(p => p.Z1 > s0 && p.Z0 < s1).ToList();
                    var net = gross - cut.Sum(p => p.Width * (Math.Min(p.Z1, s1) - Math.Max(p.Z0, s0)));
                    var rings = new List<Solid?> { Prism.ExtrudeFootprint(outer.Outer, [inner.Outer], s0, s1 - s0, "finish") };
                    rings.AddRange(outer.Islands.Select((isl, i) => Prism.ExtrudeFootprint(inner.Islands[i], [isl], s0, s1 - s0, "finish")));
                    var solids = rings.OfType<Solid>().ToList();
                    if (solids.Count == 0) continue;
                    var solid = Openings.Combine(solids, "finish");
                    var cutters = cut.Select(p => p.Cutter(depth + t + 0.1, s0, s1)).OfType<Solid>().ToList();
                    if (cutters.Count > 0)
                        if (booleans is null) { if (!notes.Contains(NoBooleans)) notes.Add(NoBooleans); }
                        else try { solid = booleans.Difference(solid, cutters, "finish"); }
                        catch (InvalidOperationException ex) { notes.Add("An opening could not be cut (" + ex.Message + ")."); }
                    Add(material, t, solid, gross, net, l);
                }
                depth += layer.Thickness;
            }
        }
        var built = new ElementGeometry(parts, null, null, notes.Count > 0 ? notes : null, null);
        Built.AddOrUpdate(built, measures);
        return built;
    }

    const string NoBooleans = "Openings need the boolean library (manifold), missing here: the finish is drawn uncut.";

    /// <summary>A door or window on the room's outline: where its face meets the outline, the wall's
    /// direction there, its width and its height range.</summary>
    sealed record RoomOpening(Vec2 At, Vec2 Dir, double Width, double Z0, double Z1)
    {
        public Solid? Cutter(double reach, double z0, double z1)
        {
            var a = Math.Max(Z0, z0);
            var b = Math.Min(Z1, z1);
            var n = Dir.Perp;
            return Prism.ExtrudeFootprint([At - Dir * (Width / 2) - n * reach, At + Dir * (Width / 2) - n * reach,
                At + Dir * (Width / 2) + n * reach, At - Dir * (Width / 2) + n * reach], a, b - a, "opening");
        }
    }

    /// <summary>The openings of the walls on the room's storey whose face lies on the room's outline.</summary>
    static List<RoomOpening> OpeningsOn(IModelView m, Entity room, Rooms.Outline o)
    {
        var storey = Spatial.StoreyOf(m, room.Id)?.Id;
        var found = new List<RoomOpening>();
        foreach (var w in m.OfClass("IfcWall"))
        {
            if (Spatial.StoreyOf(m, w.Id)?.Id != storey || Walls.Frame(w, m) is not { } f) continue;
            var curve = PathCurve.Of(w);
            var z = Spatial.Base(m, w);
            foreach (var p in Openings.PlacedOn(m, w.Id))
                foreach (var y in new[] { f.YMin, f.YMax })
                {
                    var at = curve.At(p.Along, y);
                    if (o.Loops.Any(loop => Enumerable.Range(0, loop.Count).Any(i =>
                            Polyline2.SegmentDistance(at, loop[i], loop[(i + 1) % loop.Count]) < 0.05)))
                        found.Add(new RoomOpening(at, curve.TangentAt(p.Along), p.Width, z + p.Sill, z + p.Sill + p.Height));
                }
        }
        return found;
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var measures = Measures(g);
        if (measures.Count == 0) yield break;
        yield return new QuantitySet("Qto_CoveringBaseQuantities",
        [
            new Quantity("GrossArea", measures[0].Gross, "AREA", "Gross area"),
            new Quantity("NetArea", measures[0].Net, "AREA", "Net area"),
        ]);
    }
}
