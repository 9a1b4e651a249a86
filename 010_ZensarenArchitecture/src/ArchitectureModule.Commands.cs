using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.ZaltanorLocale;

namespace Zensaren.Architecture;

/// <summary>The handlers of the wall type, door and window, floor, outline, layer extent and room commands.</summary>
public sealed partial class ArchitectureModule
{
    /// <summary>The command handler of the wall capability of that name.</summary>
    private static CommandHandler Cap(string name)
    {
        var run = (Func<ICommandContext, JsonObject, JsonNode?>)Capabilities().Single(c => c.Name == name && !c.Query).Handler;
        return (ctx, a) => run(ctx, a);
    }

    /// <summary>The query handler of the wall capability of that name.</summary>
    private static QueryHandler CapQuery(string name)
    {
        var run = (Func<IQueryContext, JsonObject, JsonNode?>)Capabilities().Single(c => c.Name == name && c.Query).Handler;
        return (q, a) => run(q, a);
    }

    // ---- wall types ----

    private static JsonNode? CreateWallType(ICommandContext ctx, JsonObject a)
    {
        var typeArgs = NewTypeArgs.Read(a, "IfcWallType");
        var type = WallTypes.Create(ctx, (string?)a["name"], WallTypes.ParseLayers(a["layers"]), null,
            a["zones"], a["lintels"], a["sweeps"] is null ? null : WallSweepTypes.Parse(ctx, null, a["sweeps"]));
        return NewTypeArgs.Made(ctx, type, typeArgs);
    }

    private static JsonNode? UpdateWallType(ICommandContext ctx, JsonObject a)
    {
        var type = Spatial.Require(ctx.Model, (string?)a["id"], "IfcWallType");
        WallTypes.Update(ctx, type, (string?)a["name"], a["layers"] is null ? null : WallTypes.ParseLayers(a["layers"]),
            a["zones"], a["lintels"], a["sweeps"] is null ? null : WallSweepTypes.Parse(ctx, type, a["sweeps"]));
        NewTypeArgs.Apply(ctx, type, NewTypeArgs.Read(a, "IfcWallType"));
        return null;
    }

    // ---- door and window types and elements ----

    /// <summary>The door or window type the id names.</summary>
    private static Entity JoineryType(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: "IfcDoorType" or "IfcWindowType" } t ? t
            : throw new CommandException("There is no such door or window type.");

    /// <summary>The doors and windows the ids name.</summary>
    private static IEnumerable<Entity> Fills(ICommandContext ctx, JsonObject a)
    {
        var ids = Args.Ids(a);
        if (ids.Count == 0) throw new CommandException("Select doors or windows.");
        return ids.Select(id => ctx.Model.Get(id) is { Class: "IfcDoor" or "IfcWindow" } f ? f
            : throw new CommandException("Select doors or windows.")).ToList();
    }

    /// <summary>The openings the ids name: each given opening, or the opening a given door or window fills.</summary>
    private static IEnumerable<Entity> HoleOpenings(ICommandContext ctx, JsonObject a) =>
        Ids(a).Select(id => ctx.Model.Get(id) switch
        {
            { Class: "IfcOpeningElement" } o => o,
            { Class: "IfcDoor" or "IfcWindow" } f => Openings.OpeningOf(ctx.Model, f.Id)
                ?? throw new CommandException($"„{f.Name}” sits in no opening."),
            _ => throw new CommandException("Select openings, doors or windows."),
        }).ToList();

    private static JsonNode? CreateJoineryType(ICommandContext ctx, JsonObject a)
    {
        var spec = JoinerySpecOrThrow(a["spec"]);
        return new JsonObject { ["id"] = Openings.CreateType(ctx, spec with { Kind = Joinery.KindOf(spec) }).Id };
    }

    private static JsonNode? UpdateJoineryType(ICommandContext ctx, JsonObject a)
    {
        var spec = JoinerySpecOrThrow(a["spec"]);
        Openings.UpdateType(ctx, JoineryType(ctx.Model, (string?)a["id"]), spec with { Kind = Joinery.KindOf(spec) });
        return null;
    }

    /// <summary>The usual Thai door and window sizes as types: doors of 0.9, 0.8 and 0.7 m by 2 m, windows
    /// over a 0.9 m sill and a small bathroom window.</summary>
    private static JsonNode? CreateThaiJoinery(ICommandContext ctx, JsonObject a)
    {
        var made = new JsonArray();
        AddDoorType(ctx, made, Thai ? "ประตู D1 90×200" : "D1 900×2000", 0.9, 2.0);
        AddDoorType(ctx, made, Thai ? "ประตู D2 80×200" : "D2 800×2000", 0.8, 2.0);
        AddDoorType(ctx, made, Thai ? "ประตู D3 70×200" : "D3 700×2000", 0.7, 2.0);
        AddWindowType(ctx, made, Thai ? "หน้าต่าง W1 160×110" : "W1 1600×1100", 1.6, 1.1, 0.9);
        AddWindowType(ctx, made, Thai ? "หน้าต่าง W2 100×110" : "W2 1000×1100", 1.0, 1.1, 0.9);
        AddWindowType(ctx, made, Thai ? "หน้าต่าง W3 60×40" : "W3 600×400", 0.6, 0.4, 1.6, true);
        return new JsonObject { ["ids"] = made };
    }

    /// <summary>A type's materials by part (frame, sash, glass, leaf, board, hardware): a name sets one, null clears it.</summary>
    private static JsonNode? SetJoineryMaterials(ICommandContext ctx, JsonObject a)
    {
        var type = JoineryType(ctx.Model, (string?)a["id"]);
        var spec = JoinerySpecOrThrow(type.Attrs["spec"]);
        var materials = spec.Materials ?? new JoineryMaterials();
        foreach (var (part, name) in a["materials"] as JsonObject ?? [])
            materials = materials.With(part, ((string?)name)?.Trim() is { Length: > 0 } n ? n : null);
        Openings.UpdateType(ctx, type, spec with { Materials = materials });
        return null;
    }

    private static JsonNode? SetJoineryType(ICommandContext ctx, JsonObject a)
    {
        var type = JoineryType(ctx.Model, (string?)a["typeId"]);
        foreach (var fill in Fills(ctx, a)) Openings.SetType(ctx, ctx.Model.Get(fill.Id)!, type);
        return null;
    }

    private static JsonNode? SetJoinerySize(ICommandContext ctx, JsonObject a)
    {
        bool reset = (a["reset"] as JsonValue)?.TryGetValue(out bool r) == true && r;
        foreach (var fill in Fills(ctx, a))
            Openings.SetSize(ctx, ctx.Model.Get(fill.Id)!, Json.Number(a["width"]), Json.Number(a["height"]), reset);
        return null;
    }

    /// <summary>Where the frame sits across the wall ("position": from exterior, core, centre or interior, and a
    /// distance); without one the type's position holds.</summary>
    private static JsonNode? SetJoineryPosition(ICommandContext ctx, JsonObject a)
    {
        var position = JoineryPosition.From_(a["position"]);
        foreach (var fill in Fills(ctx, a))
        {
            var attrs = fill.CloneAttrs();
            if (position is null) attrs.Remove("position"); else attrs["position"] = position.ToJson();
            ctx.Replace(fill.With(null, attrs));
        }
        return null;
    }

    /// <summary>Shows doors and windows open or closed in plan ("openMode": open, closed or auto).</summary>
    private static JsonNode? SetJoineryOpen(ICommandContext ctx, JsonObject a)
    {
        var mode = (string?)a["openMode"] ?? "auto";
        if (mode is not ("open" or "closed" or "auto"))
            throw new CommandException("A door or window is shown open, closed or auto.");
        foreach (var fill in Fills(ctx, a))
        {
            var attrs = fill.CloneAttrs();
            if (mode == "auto") attrs.Remove("openMode"); else attrs["openMode"] = mode;
            ctx.Replace(fill.With(null, attrs));
        }
        return null;
    }

    /// <summary>Construction data ("data": the fixed fields, "extras": the free ones) on doors, windows or their types.</summary>
    private static JsonNode? SetJoineryData(ICommandContext ctx, JsonObject a)
    {
        var targets = Ids(a).Select(id => ctx.Model.Get(id) is { Class: "IfcDoor" or "IfcWindow" or "IfcDoorType" or "IfcWindowType" } e ? e
            : throw new CommandException("Select doors, windows or their types.")).ToList();
        if (targets.Count == 0) throw new CommandException("Select doors, windows or their types.");
        foreach (var e in targets) JoineryData.Apply(ctx, ctx.Model.Get(e.Id)!, a["data"] as JsonObject, a["extras"] as JsonArray);
        return null;
    }

    /// <summary>Mirrors doors and windows: about "x" the hand, otherwise the side.</summary>
    private static JsonNode? FlipJoinery(ICommandContext ctx, JsonObject a)
    {
        var axis = (string?)a["axis"] ?? "y";
        foreach (var fill in Fills(ctx, a)) Openings.Flip(ctx, ctx.Model.Get(fill.Id)!, axis);
        return null;
    }

    /// <summary>Whether an opening cuts the wall butting on its wall too ("cutThrough", on unless false).</summary>
    private static JsonNode? SetCutThrough(ICommandContext ctx, JsonObject a)
    {
        bool on = (a[ThroughOpenings.Key] as JsonValue)?.TryGetValue(out bool v) != true || v;
        foreach (var opening in HoleOpenings(ctx, a))
        {
            var attrs = opening.CloneAttrs();
            if (on) attrs.Remove(ThroughOpenings.Key); else attrs[ThroughOpenings.Key] = false;
            ctx.Replace(opening.With(null, attrs));
        }
        return null;
    }

    /// <summary>Whether an opening measured from the finished floor runs its head up to the structure ("reachStructure").</summary>
    private static JsonNode? SetReachStructure(ICommandContext ctx, JsonObject a)
    {
        bool on = (a[OpeningSills.ReachKey] as JsonValue)?.TryGetValue(out bool v) == true && v;
        foreach (var opening in HoleOpenings(ctx, a))
        {
            if (on && !OpeningSills.FromFinished(opening))
                throw new CommandException($"„{opening.Name}” is measured from the structure: only an opening from the finished floor reaches up to it.");
            var attrs = opening.CloneAttrs();
            if (on) attrs[OpeningSills.ReachKey] = true; else attrs.Remove(OpeningSills.ReachKey);
            ctx.Replace(opening.With(null, attrs));
        }
        return null;
    }

    // ---- floors ----

    private static string StoreyArg(IModelView m, JsonObject a) =>
        Spatial.Require(m, (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey."), "IfcBuildingStorey").Id;

    private static Entity? SlabTypeArg(IModelView m, JsonObject a) =>
        (string?)a["typeId"] is { Length: > 0 } t ? Spatial.Require(m, t, "IfcSlabType") : null;

    /// <summary>A floor of the drawn outline ("points", with "arcs", "ellipses" and "holes"), "offset" over its storey.</summary>
    private static JsonNode? AddSlab(ICommandContext ctx, JsonObject a)
    {
        var storey = StoreyArg(ctx.Model, a);
        var pts = Points(a);
        var slab = Slabs.Add(ctx, storey, pts, Json.Number(a["offset"]) ?? 0, SlabTypeArg(ctx.Model, a),
            ArcOutline.RisesArg(a["arcs"], pts.Count));
        if (a["ellipses"] is not null || a["holes"] is not null)
        {
            var attrs = slab.CloneAttrs();
            if (a["ellipses"] is not null) Slabs.SetEllipses(attrs, a, null);
            if (a["holes"] is not null) OutlineHoles.Apply(attrs, a, "contour", "arcs");
            ctx.Replace(slab.With(null, attrs));
        }
        return new JsonObject { ["id"] = slab.Id };
    }

    /// <summary>A floor over the outline the walls of a storey trace round the building.</summary>
    private static JsonNode? AddFloorFromBuilding(ICommandContext ctx, JsonObject a)
    {
        var storey = StoreyArg(ctx.Model, a);
        var traced = Traced(ctx.Model, ctx.Services, storey, a["point"]);
        var slab = Slabs.Add(ctx, storey, traced.Corners, Json.Number(a["offset"]) ?? 0, SlabTypeArg(ctx.Model, a),
            ArcOutline.HasArcs(traced.Rises) ? traced.Rises : null);
        return new JsonObject { ["id"] = slab.Id };
    }

    private static JsonNode? BuildingOutline(IQueryContext q, JsonObject a)
    {
        var traced = Traced(q.Model, q.Services, StoreyArg(q.Model, a), a["point"]);
        return new JsonObject
        {
            ["points"] = Slabs.ContourJson(traced.Corners),
            ["arcs"] = ArcOutline.ToJson(traced.Rises),
            ["walls"] = new JsonArray([.. traced.Walls.Select(w => (JsonNode?)w)]),
            ["area"] = Math.Round(traced.Area, 6),
        };
    }

    /// <summary>The floor or ceiling whose material holds the drawn points, as a hole in it would need.</summary>
    private static JsonNode? OutlineInside(IQueryContext q, JsonObject a)
    {
        var pts = Points(a);
        var host = HoleHosts(q.Model, (string?)a["storeyId"]).FirstOrDefault(e => OutlineHoles.Holds(e, pts));
        return new JsonObject { ["id"] = host?.Id, ["name"] = host?.Name };
    }

    /// <summary>The elements that take holes in their outline, on one storey when it is given.</summary>
    private static IEnumerable<Entity> HoleHosts(IModelView m, string? storeyId) =>
        m.OfClass("IfcSlab").Concat(m.OfClass("ZensarenCeiling"))
            .Where(e => !StoredBodies.Has(e) && (storeyId is null || Spatial.StoreyOf(m, e.Id)?.Id == storeyId));

    /// <summary>A hole in a floor's or ceiling's outline: the given one, or the first that holds the hole.</summary>
    private static JsonNode? AddOutlineHole(ICommandContext ctx, JsonObject a)
    {
        var pts = Points(a);
        var host = (string?)a["id"] is { } id
            ? ctx.Model.Get(id) is { Class: "IfcSlab" or "ZensarenCeiling" } e ? e
                : throw new CommandException("Only a floor or a ceiling takes a hole in its outline.")
            : HoleHosts(ctx.Model, (string?)a["storeyId"]).FirstOrDefault(e => OutlineHoles.Holds(e, pts))
              ?? throw new CommandException("Draw the hole inside a floor or a ceiling.");
        ctx.Replace(host.With(null, OutlineHoles.Added(host, a)));
        return new JsonObject { ["id"] = host.Id };
    }

    private static JsonNode? RemoveOutlineHole(ICommandContext ctx, JsonObject a)
    {
        var host = ctx.Model.Get((string?)a["id"] ?? "") is { Class: "IfcSlab" or "ZensarenCeiling" } e ? e
            : throw new CommandException("Only a floor or a ceiling has holes in its outline.");
        if (OutlineHoles.Index(a, host) is not { } hole) throw new CommandException("Which hole? Its index, from 0.");
        ctx.Replace(host.With(null, OutlineHoles.Removed(host, hole)));
        return null;
    }

    /// <summary>A floor's outline ("points", "arcs", "ellipses", "holes") and its "offset" over its storey.</summary>
    private static JsonNode? UpdateSlab(ICommandContext ctx, JsonObject a)
    {
        var ids = Args.Ids(a);
        if (ids.Count == 0) throw new CommandException("Which floor?");
        foreach (var id in ids)
        {
            var slab = Spatial.Require(ctx.Model, id, "IfcSlab");
            var attrs = slab.CloneAttrs();
            if (a["points"] is not null || a["x1"] is not null)
            {
                var (corners, rises) = Slabs.OutlineArg(a["arcs"], Points(a), slab);
                Slabs.SetOutline(attrs, corners, rises);
                Slabs.SetEllipses(attrs, a, slab);
                RemapExtents(slab, attrs, corners);
            }
            if (a["holes"] is not null || a["points"] is not null || a["x1"] is not null)
                OutlineHoles.Apply(attrs, a, "contour", "arcs");
            if (Json.Number(a["offset"]) is { } offset) attrs["offset"] = offset;
            ctx.Replace(slab.With(((string?)a["name"])?.Trim() is { Length: > 0 } name ? name : null, attrs));
        }
        return null;
    }

    private static JsonNode? SetSlabType(ICommandContext ctx, JsonObject a)
    {
        var type = Spatial.Require(ctx.Model, (string?)a["typeId"], "IfcSlabType");
        foreach (var id in Ids(a)) Slabs.SetType(ctx, Spatial.Require(ctx.Model, id, "IfcSlab"), type);
        return null;
    }

    /// <summary>An opening of the drawn outline in a floor: the given one ("slabId"), or the first that holds it.</summary>
    private static JsonNode? AddSlabOpening(ICommandContext ctx, JsonObject a)
    {
        var pts = Points(a);
        var slab = (string?)a["slabId"] is { } id ? Spatial.Require(ctx.Model, id, "IfcSlab")
            : HoleHosts(ctx.Model, (string?)a["storeyId"]).FirstOrDefault(e => e.Class == "IfcSlab" && OutlineHoles.Holds(e, pts))
              ?? throw new CommandException("Draw the opening inside a floor.");
        var opening = Slabs.AddOpening(ctx, slab, pts, ArcOutline.RisesArg(a["arcs"], pts.Count));
        if (a["ellipses"] is not null)
        {
            var attrs = opening.CloneAttrs();
            Slabs.SetEllipses(attrs, a, null);
            ctx.Replace(opening = opening.With(null, attrs));
        }
        return new JsonObject { ["id"] = opening.Id };
    }

    private static JsonNode? UpdateSlabOpening(ICommandContext ctx, JsonObject a)
    {
        var opening = Spatial.Require(ctx.Model, (string?)a["id"], "IfcOpeningElement");
        if (opening.Attrs["contour"] is null || opening.Str("stairId") is not null)
            throw new CommandException("Only a floor opening of its own outline is reshaped here.");
        var attrs = opening.CloneAttrs();
        var (corners, rises) = Slabs.OutlineArg(a["arcs"], Points(a), opening, "An opening");
        Slabs.SetOutline(attrs, corners, rises);
        Slabs.SetEllipses(attrs, a, opening);
        ctx.Replace(opening.With(null, attrs));
        return null;
    }

    // ---- outline corners and edges ----

    /// <summary>Rounds the corner at "index" of an outline (or of its "hole") by "radius".</summary>
    private static JsonNode? RoundCorner(ICommandContext ctx, JsonObject a)
    {
        var (e, corners, rises) = OutlineOf(ctx, a);
        var radius = Json.Number(a["radius"]) ?? throw new CommandException("What radius? A length in metres.");
        var (next, nextRises) = ArcOutline.Fillet(corners, rises, Index(a, corners.Count), radius);
        ReplaceOutline(ctx, e, corners, next, nextRises, OutlineHoles.Index(a, e));
        return null;
    }

    /// <summary>Cuts the corner at "index" of an outline (or of its "hole") back by "distance".</summary>
    private static JsonNode? ChamferCorner(ICommandContext ctx, JsonObject a)
    {
        var (e, corners, rises) = OutlineOf(ctx, a);
        var distance = Json.Number(a["distance"]) ?? throw new CommandException("What distance? A length in metres.");
        var (next, nextRises) = ArcOutline.Chamfer(corners, rises, Index(a, corners.Count), distance);
        ReplaceOutline(ctx, e, corners, next, nextRises, OutlineHoles.Index(a, e));
        return null;
    }

    /// <summary>Bends the edge that starts at corner "index" by "rise"; no rise straightens it.</summary>
    private static JsonNode? SetEdgeArc(ICommandContext ctx, JsonObject a)
    {
        var (e, corners, rises) = OutlineOf(ctx, a);
        var arcs = rises?.ToArray() ?? new double[corners.Count];
        arcs[Index(a, corners.Count)] = Json.Number(a["rise"]) ?? 0;
        ReplaceOutline(ctx, e, corners, corners, arcs, OutlineHoles.Index(a, e));
        return null;
    }

    // ---- layer extents ----

    /// <summary>One layer ("layer", from 0) reaching past an edge ("edge", with "index" for one edge of an outline)
    /// by "offset", or stopping short of it; "cuts" lets the reach cut what it runs into. An offset of 0 removes it.</summary>
    private static JsonNode? SetLayerExtent(ICommandContext ctx, JsonObject a)
    {
        var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
        if (Json.Number(a["layer"]) is not { } l || l < 0 || l != Math.Floor(l))
            throw new CommandException("Which layer? Its index, from 0.");
        var layer = (int)l;
        var edge = (string?)a["edge"] ?? "";
        int? index = Json.Number(a["index"]) is { } i ? (int)i : null;
        LayerExtentCheck(ctx.Model, e, layer, edge, ref index);
        var offset = Json.Number(a["offset"]) ?? 0;
        if (!double.IsFinite(offset) || Math.Abs(offset) > 1.0)
            throw new CommandException($"A layer reaches at most {1000.0:0} mm past or short of its edge.");
        var row = new LayerExtents.Extent(layer, edge, index, offset, LayerExtents.CutsArg(a["cuts"]) is true);
        var own = LayerExtents.Of(e).Where(x => !LayerExtents.SamePlace(x, row)).ToList();
        if (Math.Abs(offset) > 1e-9) own.Add(row);
        LayerExtentFits(ctx.Model, e, own, layer);
        var attrs = e.CloneAttrs();
        if (LayerExtents.ToJson(own) is { } json) attrs["layerExtents"] = json; else attrs.Remove("layerExtents");
        ctx.Replace(e.With(null, attrs));
        return null;
    }

    /// <summary>Drops the layer extents of the elements, or only those of one "layer".</summary>
    private static JsonNode? ClearLayerExtents(ICommandContext ctx, JsonObject a)
    {
        int? layer = Json.Number(a["layer"]) is { } l ? (int)l : null;
        foreach (var id in Ids(a))
        {
            var e = ctx.Model.Get(id) ?? throw new CommandException("The element is not in the project.");
            var kept = LayerExtents.Of(e).Where(x => layer is { } only && x.Layer != only).ToList();
            var attrs = e.CloneAttrs();
            if (LayerExtents.ToJson(kept) is { } json) attrs["layerExtents"] = json; else attrs.Remove("layerExtents");
            ctx.Replace(e.With(null, attrs));
        }
        return null;
    }

    /// <summary>The edges an element's layers extend at, and the extents it holds.</summary>
    private static JsonNode? LayerEdges(IQueryContext q, JsonObject a)
    {
        var e = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("The element is not in the project.");
        JsonArray edges = e.Class is "IfcWall" or "IfcWallType"
            ? [.. LayerExtents.WallEdges.Select(x => (JsonNode?)x)]
            : e.Class is "IfcSlabType" ? ["outline"]
            : ["outline", .. Enumerable.Range(0, e.Class == "IfcRoof" ? Roofs.Roof.Contour(e).Count : Slabs.Corners(e).Count)
                .Select(i => (JsonNode?)new JsonObject { ["edge"] = "edge", ["index"] = i })];
        return new JsonObject { ["edges"] = edges, ["extents"] = LayerExtents.ToJson(LayerExtents.Of(e)) ?? [] };
    }

    // ---- storeys ----

    /// <summary>Copies elements onto other storeys ("storeyIds"): with the openings and fillings they host when
    /// "hosted", kept with the storey or where they are ("keep": storey or world).</summary>
    private static JsonNode? CopyToStoreys(ICommandContext ctx, JsonObject a)
    {
        var storeys = (a["storeyIds"] as JsonArray ?? []).Select(s => Spatial.Require(ctx.Model, (string?)s, "IfcBuildingStorey")).ToList();
        if (storeys.Count == 0) throw new CommandException("Which storeys? Give them as storeyIds.");
        var keep = (string?)a["keep"] ?? "storey";
        if (keep is not ("storey" or "world")) throw new CommandException("Keep the copies with the storey (storey) or where they are (world).");
        bool hosted = (a["hosted"] as JsonValue)?.TryGetValue(out bool h) == true && h;
        var ids = Args.Ids(a).ToList();
        if (ids.Count == 0) throw new CommandException("Select what to copy to other storeys.");
        var driven = Driven.Before(ctx, new DrivenEdit("element.copyToStoreys", ids, a) { Storeys = [.. storeys.Select(s => s.Id)], Copy = true });
        var items = Driven.Rest(ids, driven).Select(id => ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".")).ToList();
        var copiers = ctx.Services.All<IStoreyCopy>().ToList();
        var made = new JsonArray();
        foreach (var storey in storeys)
            foreach (var id in StoreyCopy.CopyOnto(ctx, items, [], storey, keep, hosted, true, [], copiers,
                         copiers.SelectMany(c => c.RelationKeys).ToHashSet(), false).Made)
                made.Add(id);
        return new JsonObject { ["ids"] = made };
    }

    // ---- rooms ----

    private static JsonNode? AddRoom(ICommandContext ctx, JsonObject a) =>
        new JsonObject { ["id"] = Rooms.Add(ctx, a).Id };

    /// <summary>A room's outline or seed and stamp, and its fields (name, number, function, department, floor finish, height).</summary>
    private static JsonNode? UpdateRoom(ICommandContext ctx, JsonObject a)
    {
        var room = Spatial.Require(ctx.Model, (string?)a["id"], "IfcSpace");
        Rooms.Update(ctx, room, a);
        foreach (var field in new[] { "name", "number", "function", "department", "finishFloor", "height" })
            if (a.ContainsKey(field))
                Rooms.Set(ctx, ctx.Model.Get(room.Id)!, field, a[field] is JsonValue v ? v.ToString() : null);
        return null;
    }

    /// <summary>Retraces the placed rooms (the given ones, else all) round their walls.</summary>
    private static JsonNode? UpdateRooms(ICommandContext ctx, JsonObject a)
    {
        var ids = Args.Ids(a);
        var rooms = ids.Count > 0 ? ids.Select(id => Spatial.Require(ctx.Model, id, "IfcSpace")) : ctx.Model.OfClass("IfcSpace");
        var (updated, lost) = Rooms.Store(ctx, rooms);
        return new JsonObject { ["updated"] = updated, ["lost"] = lost };
    }
}
