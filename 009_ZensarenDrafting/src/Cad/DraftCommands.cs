using System;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

/// <summary>
/// The commands a drafting view is edited with: drawing shapes into a view and changing them, transforming
/// the selection, offset, trim, extend, fillet, chamfer, join, explode, hatching, and the drafting layers.
/// </summary>
public static class DraftCommands
{
    private static Vec2 P(JsonNode? n, string what = "point") =>
        n is JsonArray xy && xy.Count >= 2 && Json.Number(xy[0]) is { } x && Json.Number(xy[1]) is { } y
            ? new Vec2(x, y)
            : throw new CommandException($"The {what} is [x, y].");

    private static Entity View(ICommandContext ctx, string? id) =>
        Platform.Views.Find(ctx.Model, id ?? "") ?? throw new CommandException("There is no such view.");

    private static System.Collections.Generic.List<string> Ids(JsonObject a)
    {
        if (a["ids"] is JsonArray many) return many.Select((x) => (string?)x).OfType<string>().ToList();
        return (string?)a["id"] is { } one
            ? new System.Collections.Generic.List<string> { one }
            : new System.Collections.Generic.List<string>();
    }

    // A revision cloud's scallop in mm on paper: true is the default 8, false or nothing is no cloud.
    private static double? Cloud(JsonNode? n)
    {
        if (n is null) return null;
        if (n is JsonValue v && v.TryGetValue(out bool on)) return on ? 8 : null;
        if (Json.Number(n) is not { } mm) return null;
        if (!(mm >= 1 && mm <= 100)) throw new CommandException("A cloud's scallop is 1 to 100 mm.");
        return mm;
    }

    private static Shape ShapeArg(JsonNode? n) =>
        Shape.From(n) ?? throw new CommandException("A shape is a line {a, b}, a polyline {pts, closed}, a circle {c, r} or an arc {c, r, start, end}.");

    /// <summary>Trim or extend a line or open polyline to a boundary. A line is cut at, or run out to, the crossing
    /// nearest its ends, keeping the part that was picked; a polyline moves the end whose end segment meets the
    /// boundary first, the rest stays as it is.</summary>
    public static JsonObject TrimExtend(ICommandContext ctx, JsonObject a)
    {
        Entity e = Drafts.Require(ctx.Model, (string?)a["id"]);
        Shape? s = Drafts.ShapeOf(e);
        if (!(s is Line || s is Polyline { Closed: false }))
            throw new CommandException("Lines and open polylines are trimmed or extended to a boundary.");
        // A boundary given by id alone, without an explicit line or arc, is accepted only in a
        // plan view or a view with no kind.
        if (a["boundary"] is not null && a["line"] is null && a["arc"] is null
            && View(ctx, e.Str("viewId")).Str("kind") is not (null or "plan"))
            throw new CommandException("A drafted line goes to an element's axis or face in a plan; here, pick a line.");
        Vec2? pick = Args.TryPoint(a["at"]);
        if (s is Line line)
        {
            double length = (line.B - line.A).Length;
            if (length < 1e-9) throw new CommandException("The line has no length.");
            Vec2 dir = (line.B - line.A) * (1.0 / length);
            double Along(Vec2 p) => Vec2.Dot(p - line.A, dir);
            // With no pick the midpoint stands for it; clamping keeps a pick beyond either end
            // inside 0..length so head and tail stay on the line.
            double kept = Math.Clamp(Along(pick ?? (line.A + line.B) * 0.5), 0, length);
            // The boundary is looked up near the kept point, so the pick also steers which
            // boundary is found.
            Platform.PathEdits.Curve boundary = Platform.PathEdits.BoundaryOf(ctx, a, e, "boundary", line.A + dir * kept);
            System.Collections.Generic.List<double> hits = Platform.PathEdits.Cross(Platform.PathEdits.Curve.Line(line.A, line.B), boundary)
                .Select(Along).ToList();
            if (hits.Count == 0) throw new CommandException($"„{e.Name}” never meets the boundary, carried on as it runs.");
            // The crossing nearest the line itself, and of those the one nearest the pick.
            double t = hits.OrderBy((x) => x < 0 ? -x : x > length ? x - length : 0).ThenBy((x) => Math.Abs(x - kept)).First();
            (double head, double tail) = t <= 1e-9 ? (t, length)
                : t >= length - 1e-9 ? (0, t)
                : kept <= t ? (0, t) : (t, length);
            // Head at 0 and tail at full length means nothing would change, so the edit is refused
            // rather than written as a no-op.
            if (Math.Abs(head) < 1e-9 && Math.Abs(tail - length) < 1e-9)
                throw new CommandException($"„{e.Name}” already ends at the boundary.");
            // A pick landing exactly on the crossing would leave a sliver; below 1e-6 it is
            // refused instead of producing a near-zero line.
            if (tail - head < 1e-6)
                throw new CommandException($"„{e.Name}” would have no length left: pick it on the part to keep.");
            Drafts.Set(ctx, e, new Line(line.A + dir * head, line.A + dir * tail));
        }
        else if (s is Polyline poly)
        {
            System.Collections.Generic.List<Vec2> pts = poly.Pts.ToList();
            int n = pts.Count;
            // Without a pick, the middle vertex stands in as the lookup point for the boundary.
            var cross = new CrossDispatch(Platform.PathEdits.BoundaryOf(ctx, a, e, "boundary", pick ?? pts[n / 2]));
            (double T, Vec2 Point)? first = MeetOffAxis(pts[1], pts[0], cross);
            (double T, Vec2 Point)? last = MeetOffAxis(pts[n - 2], pts[n - 1], cross);
            if (first is null && last is null)
                throw new CommandException($"„{e.Name}” never meets the boundary, carried on as its end segments run.");
            // The end that moves least; on a tie, the end nearer the pick.
            bool atFirst = last is null
                || (first is not null
                    && (first.Value.T < last.Value.T - 1e-9
                        || (Math.Abs(first.Value.T - last.Value.T) <= 1e-9 && pick is { } at
                            && (at - pts[0]).Length < (at - pts[n - 1]).Length)));
            (double move, Vec2 point) = atFirst ? first!.Value : last!.Value;
            // Zero movement means that end already lies on the boundary.
            if (move < 1e-9) throw new CommandException($"„{e.Name}” already ends at the boundary.");
            if (atFirst) pts[0] = point;
            else pts[n - 1] = point;
            Drafts.Set(ctx, e, new Polyline(pts, false));
        }
        return new JsonObject { ["id"] = e.Id };
    }

    /// <summary>Move, copy, rotate, mirror or scale the selection. Drafted shapes and hatches, symbols, texts,
    /// sheet legends, scale bars and dimensions are carried; an id the model does not hold goes to the
    /// <see cref="AxisPlacement"/>. <c>copy</c> true makes copies; false moves the originals.</summary>
    public static JsonObject Transform(ICommandContext ctx, JsonObject a)
    {
        string op = (string?)a["op"] ?? "move";
        Func<Vec2, Vec2> point;
        double turn = 0;
        Func<Shape, Shape> drafted;
        switch (op)
        {
            case "move" or "copy":
            {
                Vec2 d = P(a["by"], "displacement");
                point = (p) => p + d;
                drafted = (s) => Geo.Translate(s, d);
                break;
            }
            case "rotate":
            {
                Vec2 c = P(a["center"], "centre");
                // Angle is given in degrees and held in radians; missing angle rotates by 0.
                double ang = (Json.Number(a["angle"]) ?? 0) * Math.PI / 180.0;
                turn = ang;
                point = (p) => Geo.Rotate(p, c, ang);
                drafted = (s) => Geo.Rotate(s, c, ang);
                break;
            }
            case "mirror":
            {
                Vec2 p1 = P(a["a"]), p2 = P(a["b"]);
                if ((p2 - p1).Length < 1e-9) throw new CommandException("A mirror line needs two different points.");
                point = (p) => Geo.Mirror(p, p1, p2);
                drafted = (s) => Geo.Mirror(s, p1, p2);
                break;
            }
            case "scale":
            {
                Vec2 c = P(a["center"], "centre");
                double k = Json.Number(a["factor"]) ?? 1;
                // A factor near 0 would collapse everything to the centre; negative factors are
                // allowed.
                if (Math.Abs(k) <= 1e-9) throw new CommandException("The scale factor cannot be 0.");
                point = (p) => c + (p - c) * k;
                drafted = (s) => Geo.Scale(s, c, k);
                break;
            }
            default:
                throw new CommandException($"„{op}” is not move, copy, rotate, mirror or scale.");
        }

        // Copy is on for the copy op, or when any op carries copy true; so a rotated copy is
        // possible.
        bool copy = op == "copy" || (a["copy"] is JsonValue cv && cv.TryGetValue(out bool keepOriginal) && keepOriginal);
        var ids = new JsonArray();
        foreach (string id in Ids(a))
        {
            // An id the model does not hold may still be something the axis placement carries.
            if (ctx.Model.Get(id) is null && new AxisPlacement().Transform(ctx, id, new Placement2D(point, turn, false), copy) is { } alt)
            {
                // A moved axis object adds no id; only copies are reported.
                if (copy) ids.Add(alt);
                continue;
            }
            Entity e = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
            if (e.Class == "IfcAnnotation")
            {
                // Pinned originals are refused before they move; a copy leaves the original
                // untouched, so no check is needed.
                if (!copy) Pins.Refuse(new[] { e });
                var attrs = e.CloneAttrs();
                if (e.PredefinedType == "DRAFT")
                {
                    Drafts.Require(ctx.Model, id);
                    if (Drafts.ShapeOf(e) is { } s) attrs["shape"] = drafted(s).ToJson();
                    if (e.Attrs["hatch"] is JsonObject hj)
                    {
                        JsonObject movedHatch = hj.DeepClone().AsObject();
                        movedHatch["loops"] = new JsonArray(Drafts.HatchLoops(e).Select((l) => (JsonNode)new JsonArray(
                            l.Select((q) => (JsonNode)new JsonArray((JsonNode)point(q).X, (JsonNode)point(q).Y)).ToArray())).ToArray());
                        attrs["hatch"] = movedHatch;
                    }
                }
                else if (e.PredefinedType == "SYMBOL")
                {
                    // Mirror builds its own placement because the point function with turn 0
                    // carries no reflection for a symbol's orientation.
                    Placement2D map = op == "mirror"
                        ? Placement2D.Mirror(P(a["a"]), P(a["b"]))
                        : new Placement2D(point, turn, false);
                    SymbolInstances.Carry(attrs, AnnotationPlacement.OnPaper(ctx.Model, attrs, map));
                    if (op == "scale" && Json.Number(a["factor"]) is { } f)
                    {
                        // Symbol size follows the factor's magnitude, starting from 1 when unset
                        // or non-positive; e.g. scale 2 by -1.5 becomes 3.
                        attrs["scale"] = Math.Round((Json.Number(attrs["scale"]) is { } s1 && s1 > 0 ? s1 : 1) * Math.Abs(f), 9);
                        // A negative factor is a point reflection, which equals a half turn, so
                        // the angle gains 180 modulo 360.
                        if (f < 0) attrs["angle"] = Math.Round(((Json.Number(attrs["angle"]) ?? 0) + 180) % 360, 9);
                    }
                }
                else if (e.PredefinedType == "TEXT" && attrs["at"] is JsonArray at)
                {
                    Vec2 moved = point(new Vec2(Json.Number(at[0]) ?? 0, Json.Number(at[1]) ?? 0));
                    attrs["at"] = new JsonArray((JsonNode)moved.X, (JsonNode)moved.Y);
                    // Turn is only set by rotate, so other ops keep the text angle.
                    attrs["angle"] = (Json.Number(attrs["angle"]) ?? 0) + turn * 180 / Math.PI;
                    if (Texts.Leader(e) is { Count: > 0 } leader)
                        attrs["leader"] = new JsonArray(leader.Select((p) => (JsonNode)new JsonArray((JsonNode)point(p).X, (JsonNode)point(p).Y)).ToArray());
                }
                else if (e.PredefinedType is "SHEETLEGEND" or "SCALEBAR" && attrs["at"] is JsonArray spot)
                {
                    Vec2 moved = point(P(spot, "at"));
                    attrs["at"] = new JsonArray((JsonNode)moved.X, (JsonNode)moved.Y);
                }
                else if (Dimensions.IsLinear(e))
                {
                    // The stations move and are no longer tied to what they measured.
                    Dimensions.Write(attrs, Dimensions.Stations(e).Select((s) => (point(s.Item1), (DimEndRef)null!)).ToList(), null);
                    if (attrs["at"] is JsonArray at2) attrs["at"] = new JsonArray((JsonNode)point(P(at2, "at")).X, (JsonNode)point(P(at2, "at")).Y);
                    // The direction is transformed as a vector, point(dir) minus point(origin), so
                    // translation drops out and only rotation, mirror and scale act.
                    if (attrs["dir"] is JsonArray dir2 && (point(P(dir2, "dir")) - point(new Vec2(0, 0))) is var dv2 && dv2.Length > 1e-12)
                        attrs["dir"] = new JsonArray((JsonNode)dv2.Normalized().X, (JsonNode)dv2.Normalized().Y);
                }
                else if (e.PredefinedType == "DIMENSION")
                {
                    foreach (string k in new[] { "a", "b", "at" })
                        if (attrs[k] is JsonArray xy)
                            attrs[k] = new JsonArray((JsonNode)point(new Vec2((Json.Number(xy[0]) ?? 0), (Json.Number(xy[1]) ?? 0))).X,
                                (JsonNode)point(new Vec2((Json.Number(xy[0]) ?? 0), (Json.Number(xy[1]) ?? 0))).Y);
                    // The points are moved as they stand; the ends no longer follow what they referred to.
                    attrs.Remove("refA"); attrs.Remove("refB");
                }
                else continue;
                if (copy)
                {
                    // A copy is made anew; a pin does not follow it.
                    attrs.Remove("pinned");
                    var made = new Entity(ctx.NewId(), e.Class, e.Name, attrs, e.PredefinedType);
                    ctx.Add(made);
                    ids.Add(made.Id);
                }
                else
                {
                    // Moved originals are not added to the returned ids; only copies are.
                    ctx.Replace(e.With(attrs: attrs));
                }
            }
        }
        return new JsonObject { ["ids"] = ids };
    }


    public static void Register(IModuleRegistry r)
    {
        // Draw one shape or several into a view, on a layer that exists and is not locked.
        r.Command("draw", "Draw", (ctx, a) =>
        {
            Entity view = View(ctx, (string?)a["viewId"]);
            string layer = (string?)a["layer"] ?? "0";
            // The layer must exist before drawing; an unnamed layer means layer 0.
            if (Drafts.Layers(ctx.Model).All((l) => l.Name != layer)) throw new CommandException($"There is no layer „{layer}”.");
            if (Drafts.LayerOf(ctx.Model, layer).Held) throw new CommandException($"The layer „{layer}” is locked.");
            System.Collections.Generic.List<Shape> shapes = a["shapes"] is JsonArray many
                ? many.Select(ShapeArg).ToList()
                : new System.Collections.Generic.List<Shape> { ShapeArg(a["shape"]) };
            string role = Drafts.CheckRole(a["role"]);
            double? cloud = Cloud(a["cloud"]);
            System.Collections.Generic.List<string> ids = shapes.Select((s) =>
            {
                Entity e = Drafts.Add(ctx, view.Id, layer, s, role);
                // Only closed outlines take a cloud; open shapes ignore it without error.
                if (cloud is double mm && s is Polyline { Closed: true } or Circle)
                {
                    JsonObject attrs = e.CloneAttrs();
                    attrs["cloud"] = mm;
                    // A clouded shape gets a fresh unique Cloud name in its view.
                    ctx.Replace(e.With(name: Drafts.UniqueName(ctx.Model, view.Id, "Cloud"), attrs: attrs));
                }
                return e.Id;
            }).ToList();
            return new JsonObject { ["ids"] = new JsonArray(ids.Select((x) => (JsonNode)x).ToArray()) };
        });

        // Change what is drawn — the shape, the layer, the look or the role — in place.
        r.Command("updateDraft", "Change", (ctx, a) =>
        {
            foreach (string id in Ids(a))
            {
                Entity e = Drafts.Require(ctx.Model, id);
                JsonObject attrs = e.CloneAttrs();
                if (a["shape"] is not null)
                    // A shape given through a view is placed by that view's placement, where it has one.
                    attrs["shape"] = (Components.FromView(ctx, e, (string?)a["viewId"]) is { } pin
                        ? AnnotationPlacement.Map(ShapeArg(a["shape"]), pin) : ShapeArg(a["shape"])).ToJson();
                if ((string?)a["layer"] is { } layer)
                {
                    if (Drafts.Layers(ctx.Model).All((l) => l.Name != layer)) throw new CommandException($"There is no layer „{layer}”.");
                    attrs["layer"] = layer;
                }
                // Null clears the override back to what the layer gives.
                if (a.ContainsKey("color"))
                {
                    if ((string?)a["color"] is { } c) attrs["color"] = c;
                    else attrs.Remove("color");
                }
                // A pen width in mm on paper (0.05..2). Null clears it back to the layer's or the default.
                if (a.ContainsKey("weight"))
                {
                    if (a["weight"] is null) attrs.Remove("weight");
                    else
                    {
                        // The range is checked before rounding to 4 places.
                        if (Json.Number(a["weight"]) is not { } wv || wv is < 0.05 or > 2)
                            throw new CommandException($"A pen is {0.05}–{2.0} mm on paper.");
                        attrs["weight"] = Math.Round(wv, 4);
                    }
                }
                // A line type named in the drafting standards. Null clears it.
                if (a.ContainsKey("lineType"))
                {
                    if (a["lineType"] is null) attrs.Remove("lineType");
                    else
                    {
                        string name = (string?)a["lineType"]!;
                        // The match ignores case and surrounding spaces but stores the standard's
                        // spelling.
                        string? real = Drawing.Standards.LineTypeNames(Platform.DraftingResources.Book(ctx.Model))
                            .FirstOrDefault((n) => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase))
                            ?? throw new CommandException($"„{(string?)a["lineType"]}” is not a line type (Manage → Drafting standards → Line types).");
                        attrs["lineType"] = real;
                    }
                }
                // Hatch changes apply only to shapes already holding a hatch; elsewhere they are
                // ignored.
                if (a["hatch"] is JsonObject ho && attrs["hatch"] is JsonObject hat)
                {
                    if ((string?)ho["pattern"] is { } pt)
                    {
                        string pn = pt.Trim().ToUpperInvariant();
                        // A shipped pattern or one of the model's; an unknown name is refused.
                        hat["pattern"] = Drawing.Hatch.HatchLibrary.Find(pn, Platform.DraftingResources.Patterns(ctx.Model))?.Name
                            ?? throw new CommandException($"There is no hatch pattern „{pn}”.");
                    }
                    if (ho.ContainsKey("scale"))
                        hat["scale"] = Json.Number(ho["scale"]) is { } sc && sc > 0 ? sc : throw new CommandException("The hatch scale must be positive.");
                    if (ho.ContainsKey("units"))
                    {
                        // A change of units without a new scale keeps the look: the scale is converted by the
                        // view's scale (100 where it has none).
                        Drawing.Hatch.HatchPattern? p = Drawing.Hatch.HatchLibrary.Find((string?)hat["pattern"] ?? "LINES45", Platform.DraftingResources.Patterns(ctx.Model));
                        Drawing.Hatch.HatchUnits? was = p is null ? null : Drawing.Hatch.HatchScale.UnitsOf(p, Drafts.UnitsOf(hat));
                        Drawing.Hatch.HatchUnits? now = ho["units"] is not null
                            ? Drawing.Hatch.HatchScale.Parse((string?)ho["units"]) ?? throw new CommandException("A hatch's units are paper or model.") : null;
                        if (now is { } u) hat["units"] = Drawing.Hatch.HatchScale.Name(u);
                        else hat.Remove("units");
                        Drawing.Hatch.HatchUnits? are = p is null ? null : Drawing.Hatch.HatchScale.UnitsOf(p, now);
                        // Rescale only when units actually flip and no scale was given; e.g. scale
                        // 1 in paper units in a 1:50 view becomes 50 in model units.
                        if (!ho.ContainsKey("scale") && was is not null && are is not null && was != are)
                        {
                            double zoom = Platform.Views.Find(ctx.Model, e.Str("viewId") ?? "")?.NumOrNull("scale") is { } s && s > 0 ? s : 100;
                            // The scale read here already includes any scale set above.
                            double design = Json.Number(hat["scale"]) ?? 1;
                            hat["scale"] = Math.Round(are == Drawing.Hatch.HatchUnits.Model ? design * zoom : design / zoom, 9);
                        }
                    }
                    if (ho.ContainsKey("angle")) hat["angle"] = Json.Number(ho["angle"]) ?? 0;
                    if (ho.ContainsKey("origin"))
                    {
                        if (ho["origin"] is JsonArray of && of.Count >= 2)
                            hat["origin"] = new JsonArray((JsonNode)(Json.Number(of[0]) ?? 0), (JsonNode)(Json.Number(of[1]) ?? 0));
                        else hat.Remove("origin");
                    }
                    if (ho.ContainsKey("background"))
                        if ((string?)ho["background"] is { } bg)
                            hat["background"] = Zensaren.Geometry.HexColor.IsColour(bg) ? bg.Trim()
                                : throw new CommandException("The hatch background must be a colour (#rrggbb).");
                        else hat.Remove("background");
                }
                if (a.ContainsKey("role"))
                {
                    string? role = Drafts.CheckRole(a["role"]);
                    if (role is not null) attrs["role"] = role;
                    else attrs.Remove("role");
                }
                // A revision cloud; null turns it back to a plain line.
                if (a.ContainsKey("cloud"))
                {
                    if (Cloud(a["cloud"]) is { } mm) attrs["cloud"] = mm;
                    else attrs.Remove("cloud");
                }
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });

        // Move, copy, rotate, mirror or scale the selection.
        r.Command("transform", "Transform", (ctx, a) => Transform(ctx, a));

        // Offset a line, polyline, circle or arc to one side.
        r.Command("offset", "Offset", (ctx, a) =>
        {
            Entity e = Drafts.Require(ctx.Model, (string?)a["id"]);
            Shape s = Drafts.ShapeOf(e) ?? throw new CommandException("Only lines, polylines, circles and arcs offset.");
            Vec2 side = P(a["side"], "side");
            // With through, the distance is taken from the side point itself.
            double d = a["through"] is JsonValue th && th.TryGetValue(out bool through) && through
                ? Ops.ThroughDistance(s, side)
                : Json.Number(a["distance"]) ?? throw new CommandException("Offset by how much?");
            if (d <= 1e-9) throw new CommandException("The offset distance must be positive.");
            Shape off = Ops.Offset(s, d, side) ?? throw new CommandException("The offset would collapse the shape.");
            // The original stays; the copy is a new shape in the same view and layer.
            return new JsonObject { ["id"] = Drafts.Add(ctx, e.Str("viewId"), e.Str("layer"), off).Id };
        });


        // Trim a shape at the boundaries around the point picked; the piece picked is removed.
        r.Command("trim", "Trim", (ctx, a) =>
        {
            Entity e = Drafts.Require(ctx.Model, (string?)a["id"]);
            Shape s = Drafts.ShapeOf(e) ?? throw new CommandException("Only lines, polylines, circles and arcs trim.");
            Entity v = View(ctx, e.Str("viewId"));
            System.Collections.Generic.List<Shape>? kept = Ops.Trim(s, Drafts.Boundaries(ctx, v, e.Id), P(a["at"], "pick"))
                ?? throw new CommandException("Nothing crosses it there.");
            // An empty result means the whole shape was the picked piece, so the entity is
            // removed.
            if (kept.Count == 0) { ctx.Remove(e.Id); return new JsonObject { ["ids"] = new JsonArray() }; }
            // The first piece reuses the entity so its id, layer and look stay.
            Drafts.Set(ctx, e, kept[0]);
            // Cutting a piece out of the middle leaves more than one: each further piece keeps the colour.
            var ids = new JsonArray((JsonNode)e.Id);
            foreach (Shape more in kept.Skip(1))
            {
                Entity extra = Drafts.Add(ctx, e.Str("viewId"), e.Str("layer"), more);
                if (e.Str("color") is { } c) { var attrs = extra.CloneAttrs(); attrs["color"] = c; ctx.Replace(extra.With(attrs: attrs)); }
                ids.Add(extra.Id);
            }
            return new JsonObject { ["ids"] = ids };
        });


        // Extend a shape at the end picked to the nearest boundary it meets.
        r.Command("extend", "Extend", (ctx, a) =>
        {
            Entity e = Drafts.Require(ctx.Model, (string?)a["id"]);
            Shape s = Drafts.ShapeOf(e) ?? throw new CommandException("Only lines, open polylines and arcs extend.");
            Entity v = View(ctx, e.Str("viewId"));
            Shape grown = Ops.Extend(s, Drafts.Boundaries(ctx, v, e.Id), P(a["at"], "pick"))
                ?? throw new CommandException("It meets nothing that way.");
            Drafts.Set(ctx, e, grown);
            return null;
        });

        // Trim or extend a line or open polyline to a boundary; a polyline only moves one end.
        r.Command("trimExtend", "Trim or extend to a boundary", (ctx, a) => TrimExtend(ctx, a));

        // Round the corner two lines meet at, or a line and an ellipse, with the radius given.
        r.Command("fillet", "Fillet", (ctx, a) => Corner(ctx, a, chamfer: false));

        // Cut the corner two lines meet at off with a segment, at distances d1 and d2 along each.
        r.Command("chamfer", "Chamfer", (ctx, a) => Corner(ctx, a, chamfer: true));

        // Join: weld open runs that meet end to end into one polyline per chain. A two-point chain stays a line.
        r.Command("join", "Join", (ctx, a) =>
        {
            // Ends closer than the tolerance count as meeting; default 0.0005.
            double tol = Json.Number(a["tolerance"]) ?? 0.0005;
            System.Collections.Generic.List<string> ids = Ids(a);
            if (ids.Count == 0) throw new CommandException("Which shapes?");
            var runs = new System.Collections.Generic.List<(Entity, System.Collections.Generic.IReadOnlyList<Vec2>)>();
            foreach (string id in ids)
            {
                Entity e = Drafts.Require(ctx.Model, id);
                switch (Drafts.ShapeOf(e))
                {
                    case Line l: runs.Add((e, [l.A, l.B])); break;
                    case Polyline p when !p.Closed: runs.Add((e, p.Pts)); break;
                    // An arc joins as its chords.
                    case Arc a2: runs.Add((e, Chords.Arc(a2.C, a2.R, a2.Start, a2.Sweep, 1))); break;
                    default: continue; // closed polylines stand alone, a circle has nothing to weld
                }
            }
            if (runs.Count == 0) throw new CommandException("Join welds lines and open polylines.");
            var made = new JsonArray();
            int joined = 0;
            foreach (Joins.Chain chain in Joins.Chains(runs.Select((r) => r.Item2).ToList(), tol))
            {
                if (chain.Members.Count < 2 && !chain.Closed) continue; // a run that meets nothing is left alone
                if (chain.Pts.Count < 2) continue;
                // The lowest-indexed run in the chain keeps its entity; the others are removed.
                Entity keep = runs[chain.Members.Min()].Item1;
                // A closed chain with fewer than 3 points cannot be a closed polygon, so it is
                // written open.
                Shape one = chain.Pts.Count == 2 && !chain.Closed ? new Line(chain.Pts[0], chain.Pts[1]) : new Polyline(chain.Pts, chain.Closed && chain.Pts.Count >= 3);
                Drafts.Set(ctx, keep, one);
                foreach (int m in chain.Members) if (runs[m].Item1.Id != keep.Id) ctx.Remove(runs[m].Item1.Id);
                made.Add(keep.Id);
                joined++;
            }
            return new JsonObject { ["ids"] = made, ["joined"] = joined, ["pieces"] = runs.Count };
        });

        // Explode: split polylines (rectangles too) into single lines; each line keeps the heights at its
        // two ends where the polyline had them, and the group the polyline was in.
        r.Command("explode", "Explode", (ctx, a) =>
        {
            System.Collections.Generic.List<string> ids = Ids(a);
            if (ids.Count == 0) throw new CommandException("Which shapes?");
            var made = new JsonArray();
            int exploded = 0, kept = 0;
            foreach (string id in ids)
            {
                Entity e = ctx.Model.Get(id);
                if (e is not null && e.Class == "IfcAnnotation" && e.PredefinedType == "DRAFT"
                    && e.Attrs["hatch"] is null && Drafts.ShapeOf(e) is Polyline p)
                    Drafts.Require(ctx.Model, id); else { kept++; continue; }
                int n = p.Pts.Count;
                var heights = e.Attrs["heights"] is JsonArray hj ? hj.Select((v) => Json.Number(v) ?? 0).ToList() : null;
                // A closed polyline with one height per vertex gets the first repeated so the
                // closing side has heights at both ends.
                if (heights is not null && heights.Count == n - 1 && p.Closed) heights.Add(heights[0]);
                int count = p.Closed ? n : n - 1;
                var spans = new System.Collections.Generic.List<(Vec2 A, Vec2 B, double? H0, double? H1)>();
                for (int i = 0; i < count; i++)
                {
                    int u = i, v = (i + 1) % n;
                    if ((p.Pts[v] - p.Pts[u]).Length < 1e-9) continue; // a zero-length side is nothing
                    spans.Add((p.Pts[u], p.Pts[v], heights is not null && u < heights.Count ? heights[u] : null, heights is not null && v < heights.Count ? heights[v] : null));
                }
                if (spans.Count == 0) { kept++; continue; }
                string viewId = e.Str("viewId") ?? "";
                Entity? group = Groups.Of(ctx.Model, e.Id);
                var rest = new System.Collections.Generic.List<string>();
                for (int i = 0; i < spans.Count; i++)
                {
                    (Vec2 from, Vec2 to, double? h0, double? h1) = spans[i];
                    JsonObject attrs = e.CloneAttrs();
                    attrs["shape"] = new Line(from, to).ToJson();
                    if (heights is not null)
                        if (h0 is double hh0 && h1 is double hh1) attrs["heights"] = new JsonArray(hh0, hh1);
                        else attrs.Remove("heights");
                    string name = Drafts.UniqueName(ctx.Model, viewId, "Line");
                    // The first side reuses the original entity, so its id and group stay; only
                    // later sides need grouping.
                    if (i == 0) { ctx.Replace(e.With(name: name, attrs: attrs)); made.Add(e.Id); }
                    else
                    {
                        var part = new Entity(ctx.NewId(), "IfcAnnotation", name, attrs, "DRAFT");
                        ctx.Add(part); rest.Add(part.Id); made.Add(part.Id);
                    }
                }
                if (group is not null && rest.Count > 0) EditRelations.RelateAll(ctx, "IfcRelAssignsToGroup", group.Id, rest);
                exploded++;
            }
            if (exploded == 0) throw new CommandException("Explode splits polylines and rectangles into lines; circles, arcs, hatches and dimensions stay as they are.");
            return new JsonObject { ["ids"] = made, ["exploded"] = exploded, ["pieces"] = made.Count, ["kept"] = kept };
        });

        // Hatch: fill the closed outline around a point with the pattern, scale, angle and units named, as one
        // annotation in the view.
        r.Command("hatch", "Hatch", (ctx, a) =>
        {
            Entity view = View(ctx, (string?)a["viewId"]);
            System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<Vec2>> loops =
                Drawing.Hatch.HatchRegion.At(P(a["at"], "point"), Drafts.Loops(ctx, view))
                ?? throw new CommandException("There is no closed outline around that point.");
            // A blank or missing pattern falls back to LINES45.
            string code = ((string?)a["pattern"])?.Trim().ToUpperInvariant() is { Length: > 0 } named ? named : "LINES45";
            if (Drawing.Hatch.HatchLibrary.Find(code, Platform.DraftingResources.Patterns(ctx.Model)) is null)
                throw new CommandException($"There is no hatch pattern „{code}”.");
            string layer = (string?)a["layer"] ?? "0";
            JsonObject body = new()
            {
                ["pattern"] = code,
                ["scale"] = Json.Number(a["scale"]) ?? 1,
                ["angle"] = Json.Number(a["angle"]) ?? 0,
                ["loops"] = new JsonArray(loops.Select((l) => (JsonNode)new JsonArray(
                    l.Select((q) => (JsonNode)new JsonArray((JsonNode)q.X, (JsonNode)q.Y)).ToArray())).ToArray()),
            };
            if (a["units"] is { } uj)
                body["units"] = Drawing.Hatch.HatchScale.Name(
                    Drawing.Hatch.HatchScale.Parse((string?)uj) ?? throw new CommandException("A hatch's units are paper or model."));
            var attrs = new JsonObject { ["viewId"] = view.Id, ["layer"] = layer, ["hatch"] = body };
            if ((string?)a["color"] is { } color) attrs["color"] = color;
            var hatch = new Entity(ctx.NewId(), "IfcAnnotation", "Hatch " + code, attrs, "DRAFT");
            ctx.Add(hatch);
            return new JsonObject { ["id"] = hatch.Id, ["loops"] = loops.Count };
        });

        // The drafting layers as one flat list for the UI.
        r.Query("drafting.layers", (q, _) => new JsonArray(Drafts.Layers(q.Model).Select((l) => (JsonNode)l.ToJson()).ToArray()));

        // Restyle, rename or add a layer; only the fields given change.
        r.Command("setLayer", "Layer", (ctx, a) =>
        {
            var name = ((string?)a["name"])?.Trim();
            if (name is not { Length: > 0 }) throw new CommandException("A layer needs a name.");
            var list = Drafts.Layers(ctx.Model).ToList();
            int at = list.FindIndex((l) => l.Name == name);
            // A new layer starts from these defaults, then takes only the fields given.
            CadLayer prior = at >= 0 ? list[at] : new CadLayer(name, "#18181b", 0.25, "continuous", true, false, null);
            JsonObject attrs = prior.ToJson();
            foreach (string field in new[] { "color", "weight", "lineType", "visible", "locked", "group" })
                if (a[field] is not null) attrs[field] = a[field]!.DeepClone();
            // A rename repoints what used the old name, or it would lose its layer.
            if (((string?)a["newName"])?.Trim() is { Length: > 0 } rename && rename != name)
            {
                // Layer 0 is the fallback for removed layers, so it cannot be renamed.
                if (name == "0") throw new CommandException("Layer 0 keeps its name.");
                if (list.Any((l) => l.Name == rename)) throw new CommandException($"There is a layer „{rename}” already.");
                attrs["name"] = rename;
                // Shapes are repointed before the list is written, so none keeps a name that no
                // longer exists.
                Platform.DraftLayers.Repoint(ctx, name, rename);
            }
            var made = CadLayer.From(attrs);
            if (at >= 0) list[at] = made; else list.Add(made);
            Drafts.WriteLayers(ctx, list);
            return null;
        });

        // Delete a layer — its shapes fall back to layer 0 rather than vanishing with it.
        r.Command("removeLayer", "Remove layer", (ctx, a) =>
        {
            string name = (string?)a["name"]!;
            if (name == "0") throw new CommandException("Layer 0 cannot be removed.");
            var list = Drafts.Layers(ctx.Model).ToList();
            if (list.RemoveAll((l) => l.Name == name) == 0) throw new CommandException("There is no such layer.");
            // Shapes on the removed layer move to 0 rather than pointing at nothing.
            Platform.DraftLayers.Repoint(ctx, name, "0");
            Drafts.WriteLayers(ctx, list);
            return null;
        });
    }

    // Fillet or chamfer two drafted lines at the picked ends; a fillet also rounds between a line and an ellipse.
    private static JsonNode? Corner(ICommandContext ctx, JsonObject a, bool chamfer)
    {
        Entity ea = Drafts.Require(ctx.Model, (string?)a["a"]), eb = Drafts.Require(ctx.Model, (string?)a["b"]);
        Vec2 atA = P(a["atA"], "first pick"), atB = P(a["atB"], "second pick");
        if (!chamfer && (Drafts.ShapeOf(ea) is Line && Drafts.ShapeOf(eb) is Ellipse
            || Drafts.ShapeOf(ea) is Ellipse && Drafts.ShapeOf(eb) is Line))
        {
            // Whichever of the two is the line, picks follow their entity.
            Entity line = Drafts.ShapeOf(ea) is Line ? ea : eb, ellipse = line == ea ? eb : ea;
            Vec2 lineAt = line == ea ? atA : atB, ellipseAt = line == ea ? atB : atA;
            double radius = Json.Number(a["radius"]) ?? 0;
            (Line cutLine, Ellipse cutEllipse, Arc? arc2) = Ops.Fillet((Line)Drafts.ShapeOf(line)!, lineAt, (Ellipse)Drafts.ShapeOf(ellipse)!, ellipseAt, radius)
                ?? throw new CommandException("No circle of that radius touches the line and the ellipse on the sides picked.");
            Drafts.Set(ctx, line, cutLine);
            Drafts.Set(ctx, ellipse, cutEllipse);
            if (arc2 is null) return null;
            Entity ins2 = Drafts.Add(ctx, line.Str("viewId"), line.Str("layer"), arc2);
            return new JsonObject { ["id"] = ins2.Id };
        }
        if (Drafts.ShapeOf(ea) is not Line l || Drafts.ShapeOf(eb) is not Line k)
            throw new CommandException(chamfer ? "Chamfer joins two lines." : "Fillet joins two lines, or a line and an ellipse.");
        if (chamfer)
        {
            // d2 defaults to d1, giving an even chamfer; both missing means 0.
            if (Ops.Chamfer(l, atA, k, atB, Json.Number(a["d1"]) ?? 0, Json.Number(a["d2"]) ?? Json.Number(a["d1"]) ?? 0)
                is not var (l2c, k2c, cut)) throw new CommandException("The lines are parallel, or too short for that chamfer.");
            Drafts.Set(ctx, ea, l2c); Drafts.Set(ctx, eb, k2c);
            // A cut of zero is the old corner — no segment is drawn, nothing is added.
            if (cut.B - cut.A is var run && run.Length <= 1e-9) return null;
            Entity ins = Drafts.Add(ctx, ea.Str("viewId"), ea.Str("layer"), cut);
            return new JsonObject { ["id"] = ins.Id };
        }
        if (Ops.Fillet(l, atA, k, atB, Json.Number(a["radius"]) ?? 0) is not var (l2, k2, arc))
            throw new CommandException("The lines are parallel, or too short for that radius.");
        Drafts.Set(ctx, ea, l2); Drafts.Set(ctx, eb, k2);
        if (arc is null) return null; // no arc to add
        Entity inserted = Drafts.Add(ctx, ea.Str("viewId"), ea.Str("layer"), arc);
        return new JsonObject { ["id"] = inserted.Id };
    }


    /// <summary>Where the run from <paramref name="inner"/> through <paramref name="end"/> meets the boundary ahead
    /// of <paramref name="inner"/>, the crossing nearest <paramref name="end"/>: how far the end moves, and the
    /// point it moves to.</summary>
    private static (double T, Vec2 Point)? MeetOffAxis(Vec2 inner, Vec2 end, CrossDispatch a)
    {
        // A degenerate end segment has no direction, so that end cannot move.
        double len = (end - inner).Length;
        if (len < 1e-9) return null;
        Vec2 along = (end - inner) * (1.0 / len);
        // Only crossings ahead of the inner vertex count (v > 1e-6), so the run never folds back
        // past it; of those, the one nearest the current end wins, whether that shortens or
        // lengthens the segment.
        double? t = Platform.PathEdits.Cross(Platform.PathEdits.Curve.Line(inner, end), a.boundary)
            .Select((x) => Vec2.Dot(x - inner, along)).Where((v) => v > 1e-6).OrderBy((v) => Math.Abs(v - len)).Cast<double?>().FirstOrDefault();
        if (t is not { } along2) return null;
        // T is the distance the end moves; e.g. end 4 along and crossing at 6 gives T 2, as does a
        // crossing at 2.
        return (Math.Abs(along2 - len), inner + along * along2);
    }


    /// <summary>The boundary a polyline's end segments are run out to.</summary>
    private record struct CrossDispatch(Platform.PathEdits.Curve boundary);
}
