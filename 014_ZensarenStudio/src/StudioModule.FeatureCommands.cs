/*
 * Implements the Studio commands that edit a solid's list of feature steps: adding a step to one
 * or more solids, changing the fields of a saved step, cutting a solid in two, and turning
 * existing elements into Studio solids. Before a step is stored, Resolve checks its arguments and
 * swaps on-screen picks for stored geometry. A point and normal, a view, a drafted line or a face
 * on another element become edge ends or a plane, so the saved step no longer depends on the pick.
 * Resolve changes the object it is given and returns it, so callers hand it a deep clone when the
 * source must stay as it was.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Studio;

public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    private static JsonNode AddFeature(ICommandContext ctx, JsonObject a)
    {
        if (a["feature"] is not JsonObject spec) throw new CommandException("Which step: {op, …}.");
        // When "ids" is an array it is read with Args.Ids; otherwise the single "id" is used, and
        // a missing id becomes an empty string, which Solid then has to find or reject.
        var ids = a["ids"] is JsonArray ? Args.Ids(a) : (IReadOnlyList<string>)new[] { (string)a["id"] ?? "" };
        var op = (string)spec["op"] ?? "";
        if (!Features.Ops.Contains(op)) throw new CommandException($"„{op}” is not a step ({string.Join(", ", Features.Ops)}).");
        var added = 0;
        // Each solid's list is written before the next id is handled, so if a later id throws, the
        // solids before it keep their new step.
        foreach (var id in ids)
        {
            var entity = Solid(ctx.Model, id);
            if (op is "move" or "rotate" or "mirror") Pins.Refuse(new[] { entity });
            // Each solid gets its own clone of the spec, because Resolve writes picked edges or
            // planes into it, and those belong to this solid's body.
            var step = Resolve(ctx, entity, (JsonObject)spec.DeepClone());
            var all = Features0(entity);
            all.Add(step);
            WriteFeatures(ctx, entity, all);
            added++;
        }
        return new JsonObject { ["added"] = added };
    }

    private static JsonObject Resolve(ICommandContext ctx, Entity e, JsonObject f)
    {
        // Body is only built by the cases that need the current shape; with no geometry it gives
        // an empty list, so the picks below throw their own messages.
        List<Solid> Body() => ctx.Query.Geometry(e.Id)?.Parts.Select(x => x.Solid).ToList() ?? new List<Solid>();
        double Positive(string key, string what)
        {
            // Only values above 1e-6 pass, so a missing, zero or negative size throws; callers
            // ignore the returned value and use this only as a check.
            if (Json.Number(f[key]) is { } v && v > 1e-6) return v;
            throw new CommandException($"A {what} needs {(key == "radius" ? "a radius" : key == "thickness" ? "a thickness" : "a distance")} more than 0.");
        }
        var op = (string)f["op"]!;
        switch (op)
        {
            case "chamfer":
            case "fillet":
                {
                    Positive(op == "chamfer" ? "distance" : "radius", op);
                    // Steps that already carry both edge ends, or the edges of a picked face, are
                    // taken as resolved, so a saved chamfer or fillet is not picked again when it is updated.
                    if ((Features.P(f["a"]) is not null && Features.P(f["b"]) is not null) || f["edges"] is JsonArray) break;
                    // A pick is a point and a normal. With the "face" flag, every boundary segment
                    // of the flat face there is stored as an edge pair; otherwise the one edge
                    // there is stored as a and b.
                    if (Features.P(f["point"]) is not { } p || Features.P(f["normal"]) is not { } n)
                        throw new CommandException("Pick the edge, or the face whose edges all go.");
                    var body = Body();
                    if (Flag(f["face"]))
                    {
                        var face = BrepPick.Face(body, p, n) ?? throw new CommandException("There is no flat face there.");
                        f["edges"] = new JsonArray(face.Segments().Select(s => (JsonNode)new JsonArray(Features.J(s.Item1), Features.J(s.Item2))).ToArray());
                    }
                    else
                    {
                        var edge = BrepPick.EdgeAt(body, p, n) ?? throw new CommandException("There is no edge there.");
                        if (edge.Second is null) throw new CommandException("That edge has a face on one side only.");
                        f["a"] = Features.J(edge.A); f["b"] = Features.J(edge.B);
                    }
                    // With the pick fields removed, a later Resolve of this step takes the early
                    // break above and only checks its size again.
                    f.Remove("point"); f.Remove("normal"); f.Remove("face");
                    break;
                }
            case "shell":
                {
                    Positive("thickness", "shell");
                    // "open" may be left out; only a value that is given must be one of the four.
                    if ((string?)f["open"] is { } open && open is not ("none" or "start" or "end" or "both"))
                        throw new CommandException("A shell is open at its start, its end, both or none.");
                    break;
                }
            case "mirror":
            case "slice":
                {
                    // The plane comes from the first source present, in this order: a view, a
                    // drafted line, then a face picked on another element named by onId. A point
                    // and normal given without any of these are kept as they are.
                    if ((string?)f["viewId"] is { } v)
                    {
                        var view = Views.Find(ctx.Model, v) ?? throw new CommandException("That view is gone.");
                        var pl = Sketches.PlaneOf(ctx.Model, view, ctx.Services) ?? throw new CommandException("Slice by a reference plane, a section, an elevation or a plan.");
                        f["point"] = Features.J(pl.Origin); f["normal"] = Features.J(pl.Normal);
                        f.Remove("viewId");
                    }
                    else if ((string?)f["lineId"] is { } lineId)
                    {
                        var line = Drafting.Cad.Drafts.Require(ctx.Model, lineId);
                        if (Drafting.Cad.Drafts.ShapeOf(line) is not Drafting.Cad.Line seg) throw new CommandException("Slice by a line.");
                        var view = Views.Find(ctx.Model, line.Str("viewId") ?? "") ?? throw new CommandException("The line's view is gone.");
                        var pl = Sketches.PlaneOf(ctx.Model, view, ctx.Services, Sketches.MidX(seg)) ?? throw new CommandException("The line is drawn on a view without a plane.");
                        var oa = pl.World(seg.A); var ob = pl.World(seg.B);
                        // The cut plane holds the line and the view's normal. For example, a line
                        // running along (1,0,0) on a view whose normal is (0,0,1) gives
                        // (1,0,0)×(0,0,1) = (0,-1,0), a plane standing upright through the line. A
                        // line with no length gives a zero vector.
                        var outward = Vec3.Cross(ob - oa, pl.Normal);
                        if (outward.Length < 1e-9) throw new CommandException("The line has no length.");
                        f["point"] = Features.J(oa); f["normal"] = Features.J(outward.Normalized());
                        f.Remove("lineId");
                    }
                    else if (Features.P(f["point"]) is { } cutP && Features.P(f["normal"]) is { } cutN && (string?)f["onId"] is { } onId && ctx.Model.Get(onId) is not null)
                    {
                        // The plane is set from the face found there: its first outer corner and
                        // its normal, not the exact pick point.
                        var g = ctx.Query.Geometry(onId);
                        var on = g?.Parts.Select(x => x.Solid).ToList() ?? new List<Solid>();
                        var face = BrepPick.Face(on, cutP, cutN) ?? throw new CommandException("There is no flat face there.");
                        f["point"] = Features.J(face.Outer[0]); f["normal"] = Features.J(face.Normal);
                        f.Remove("onId");
                    }
                    // This check covers every source, including a point and normal passed in
                    // directly; the normal must be at least 1e-9 long.
                    if (Features.P(f["point"]) is null || Features.P(f["normal"]) is not { Length: >= 1e-9 })
                        throw new CommandException("Give the plane: a face picked, a work plane or a section, or a drafted line.");
                    if (op == "slice" && (string?)f["keep"] is { } keep && keep is not ("back" or "front"))
                        throw new CommandException("A slice keeps the side behind its plane (back) or in front (front).");
                    break;
                }
            case "rotate":
                {
                    // A picked edge becomes the axis: centre at its A end, direction along the
                    // edge. Without a pick, any given centre and axis pass through unchanged.
                    if (Features.P(f["point"]) is { } axisP && Features.P(f["normal"]) is { } axisN)
                    {
                        var edge = BrepPick.EdgeAt(Body(), axisP, axisN) ?? throw new CommandException("There is no edge there to turn about.");
                        f["centre"] = Features.J(edge.A); f["axis"] = Features.J(edge.Dir);
                        f.Remove("point"); f.Remove("normal");
                    }
                    if (Json.Number(f["angle"]) is null) throw new CommandException("A rotation needs its angle.");
                    break;
                }
            case "array":
                {
                    // The range is checked before rounding, so 1.6 fails while 2.4 is stored as 2.
                    // Math.Round rounds halves to even, so 2.5 becomes 2.
                    if (Json.Number(f["count"]) is not { } count || count < 2 || count > 500) throw new CommandException("An array has 2 to 500 copies.");
                    f["count"] = Math.Round(count);
                    if ((string?)f["kind"] == "polar")
                    {
                        if (Features.P(f["centre"]) is null)
                        {
                            // When no centre is given, it defaults to the lowest corner of the
                            // combined bounds of the body's solids. Solids with (0,0,0)-(2,1,1)
                            // and (1,-1,0)-(3,3,2) give (0,-1,0). Solids with no bounds are
                            // dropped, and an empty body gives the origin.
                            var bs = Body().Select(Measure.Bounds).OfType<(Vec3, Vec3)>().ToList();
                            f["centre"] = Features.J(bs.Count == 0 ? Vec3.Zero : new Vec3(bs.Min(x => x.Item1.X), bs.Min(x => x.Item1.Y), bs.Min(x => x.Item1.Z)));
                        }
                        f["angle"] = Json.Number(f["angle"]) ?? 360;
                    }
                    else if (Features.P(f["step"]) is null) throw new CommandException("A row of copies needs the step between them [dx, dy, dz].");
                    break;
                }
            case "move":
                if (Features.P(f["by"]) is null) throw new CommandException("A move needs how far [dx, dy, dz].");
                break;
            // A push/pull is only checked for its fields; nothing in it is resolved here.
            case "pushPull":
                if (Features.P(f["point"]) is null || Features.P(f["normal"]) is null || Json.Number(f["distance"]) is null)
                    throw new CommandException("A push/pull needs its face and distance.");
                break;
        }
        return f;
    }

    /// <summary>
    /// Step finds the entity, its list and the step's index. In "set", a null value deletes that
    /// key and any other value replaces it. Only chamfer, fillet, shell and array steps that are
    /// not switched off go through Resolve again; every other step is stored as set. The command
    /// returns null.
    /// </summary>
    private static JsonNode UpdateFeature(ICommandContext ctx, JsonObject a)
    {
        var (entity, all, step) = Step(ctx.Model, a);
        if (a["set"] is not JsonObject set) throw new CommandException("What changes: {set: {…}}.");
        var cur = all[step];
        foreach (var (k, v) in set)
        {
            if (k == "op") throw new CommandException("A step keeps its kind: remove it and add another.");
            if (v is null) cur.Remove(k); else cur[k] = v.DeepClone();
        }
        // A chamfer or fillet that still has a and b, or edges, keeps them and only has its size
        // checked again. To pick it afresh, set those to null and give a point and normal.
        if (cur["op"]?.GetValue<string>() is "chamfer" or "fillet" or "shell" or "array" && !Features.Off(cur))
            cur = Resolve(ctx, entity, cur);
        all[step] = cur;
        WriteFeatures(ctx, entity, all);
        return null!;
    }

    /// <summary>
    /// The slice is resolved once, so both halves are cut by the same plane. The original keeps the
    /// back side and a new copy keeps the front.
    /// </summary>
    private static JsonNode Split(ICommandContext ctx, JsonObject a)
    {
        var entity = Solid(ctx.Model, (string)a["id"]!);
        var cut = new JsonObject { ["op"] = "slice" };
        // Only the plane sources are copied from the arguments; Resolve decides which of them is
        // used.
        foreach (var k in new[] { "point", "normal", "viewId", "lineId", "onId" }) if (a[k] is not null) cut[k] = a[k]!.DeepClone();
        var back = Resolve(ctx, entity, (JsonObject)cut.DeepClone()); back["keep"] = "back";
        var front = (JsonObject)back.DeepClone(); front["keep"] = "front";
        var onMine = Features0(entity); onMine.Add(back); WriteFeatures(ctx, entity, onMine);
        var attrs = entity.CloneAttrs();
        var onCopy = Features0(entity); onCopy.Add(front);
        attrs["features"] = new JsonArray(onCopy.Select(f => (JsonNode)f.DeepClone()).ToArray());
        // The copy takes the original's class, attributes and predefined type, and its name with "
        // (2)" added.
        var copy = new Entity(ctx.NewId(), entity.Class, entity.Name + " (2)", attrs, entity.PredefinedType);
        ctx.Add(copy);
        // The copy is placed in the original's storey when it has one, and joins the same type
        // through IfcRelDefinesByType.
        var where = Spatial.StoreyOf(ctx.Model, entity.Id);
        if (where is not null) Spatial.Contain(ctx, where.Id, copy.Id);
        if (ctx.Model.RelatingOf(entity.Id, "IfcRelDefinesByType") is { } kind) ctx.Relate("IfcRelDefinesByType", kind.Id, copy.Id);
        return new JsonObject { ["ids"] = new JsonArray(entity.Id, copy.Id) };
    }

    private static JsonNode FromElement(ICommandContext ctx, JsonObject a)
    {
        // With "keep", an element made by a script may still be turned into a solid, and that flag
        // is passed on to MakeSolid.
        var keep = Flag(a["keep"]);
        var ids = new JsonArray();
        foreach (var id in Args.Ids(a))
        {
            var e = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
            // Only an element with no "operation" value, or "body", is accepted; any other value
            // marks it as a Studio solid already.
            if (e.Str("operation") is not (null or "body")) throw new CommandException($"„{e.Name}” is a Studio solid already.");
            if (!keep && ExternalBodies.IsOwned(e)) throw new CommandException("This shape is made by a script; change it in the script, or move, rotate or cut it here.");
            var geometry = ctx.Query.Geometry(e.Id)?.Parts ?? Array.Empty<GeometryPart>();
            if (geometry.Count == 0) throw new CommandException($"„{e.Name}” has no body to make a solid of.");
            // An element with no storey is refused; each check comes before MakeSolid, so a
            // refused id stops the command before that element is changed.
            if (Spatial.StoreyOf(ctx.Model, e.Id) is null) throw new CommandException($"„{e.Name}” is not an element.");
            ids.Add(MakeSolid(ctx, e, geometry, keep));
        }
        return new JsonObject { ["ids"] = ids };
    }
}
