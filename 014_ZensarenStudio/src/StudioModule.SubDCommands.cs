/*
 * Implements the commands that create and change subdivision-surface solids. SubDCreate builds a
 * control cage either from a named primitive or from the faces of an existing body, fixes where it
 * stands, stores the cage and its settings as attributes of a new entity, and checks that it
 * builds before adding it to a storey. SubDEdit scales, spins and moves picked cage points in
 * scene axes, and SubDOp changes the cage's topology (extrude, loop, delete, crease). When the
 * solid has a mirror plane, both edit commands keep the two halves matched. All three read their
 * arguments through the shared helpers Selected, Pairs and SettingsInto, and SubDEdit and SubDOp
 * store the new cage through WriteCage.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule
{
    /// <summary>
    /// Builds the cage, resolves the placement point x0 and the storey, and then creates the
    /// entity. A cage that SubD.Build reports a problem for is refused before anything is added to
    /// the model.
    /// </summary>
    static JsonNode SubDCreate(ICommandContext ctx, JsonObject a)
    {
        var shape = ((string?)a["shape"])?.Trim() ?? "box";
        if (!SubDShapes.Contains(shape))
        {
            throw new CommandException(
                $"„{shape}” is not a SubD shape ({string.Join(", ", SubDShapes)}).");
        }
        // Sizes can be named or given by position. In Size a named value wins, then sizes[i], then
        // the shape's default. For a box with sizes [2, 3] and height 4, the result is width 2,
        // length 3 and height 4.
        var sizes = (a["sizes"] as JsonArray)?.Select(Json.Number).ToList() ?? new List<double?>();
        double Size(string name, double? given, int i, double fallback) => given
            ?? (i < sizes.Count ? sizes[i] : null) ?? fallback;
        // Segments may be a list or a single number. Cuts applies a one-value list to every axis:
        // segments 3 gives a box 3×3×3 cuts, while [2, 4] gives 2, 4 and the default 1.
        var segments = (a["segments"] as JsonArray)
            ?.Select(x => (int)Math.Round(Json.Number(x) ?? 1))
            .ToList()
            ?? (Json.Number(a["segments"]) is { } count
                ? new List<int> { (int)Math.Round(count) }
                : new List<int>());
        int Cuts(int i, int fallback) => i < segments.Count
            ? segments[i]
            : segments.Count == 1 ? segments[0] : fallback;
        // A non-empty storeyId is resolved through Spatial.Require. Otherwise the storey is chosen
        // further down.
        var storey = ((string?)a["storeyId"]) is { Length: > 0 } given
            ? Spatial.Require(ctx.Model, given, "IfcBuildingStorey") : null;
        // The origin is used only until the shape's placement replaces it.
        var x0 = new Vec3();

        SubDCage cage;
        switch (shape)
        {
            case "box":
                cage = SubDCages.Box(
                    Size("width", Json.Number(a["width"]), 0, 1.0),
                    Size("length", Json.Number(a["length"]), 1, 1.0),
                    Size("height", Json.Number(a["height"]), 2, 1.0),
                    Cuts(0, 1), Cuts(1, 1), Cuts(2, 1));
                break;
            case "cylinder":
            {
                // The side count defaults to 8 and is rounded before the 3–128 range check, so 2.6
                // passes as 3.
                var sides = (int)Math.Round(Json.Number(a["sides"]) ?? 8);
                if (sides is < 3 or > 128)
                {
                    throw new CommandException("A SubD cylinder has 3 to 128 sides.");
                }
                cage = SubDCages.Cylinder(
                    Size("radius", Json.Number(a["radius"]), 0, 0.5),
                    Size("height", Json.Number(a["height"]), 1, 1.0),
                    sides, Cuts(0, 1), true);
                break;
            }
            case "plane":
                cage = SubDCages.Plane(
                    Size("width", Json.Number(a["width"]), 0, 2.0),
                    Size("length", Json.Number(a["length"]), 1, 2.0),
                    Cuts(0, 4), Cuts(1, 4));
                break;
            default:
            {
                // A body already in the scene has its faces taken for a cage.
                var title = (string?)a["sourceId"] ?? (string?)a["id"] ?? "";
                var picked = ctx.Model.Get(title)
                    ?? throw new CommandException("Pick the solid whose faces make the cage.");
                var parts = ctx.Query.Geometry(picked.Id)?.Parts
                    ?? Array.Empty<GeometryPart>();
                if (parts.Count == 0)
                {
                    throw new CommandException(
                        $"„{picked.Name}” has no body to make a cage of.");
                }
                // The parts join into one body, each part's faces shifted to its own corners.
                var vs = new List<Vec3>();
                var fs = new List<int[]>();
                foreach (var part in parts)
                {
                    if (part.Solid.Faces.Any(f => f.Holes.Length > 0))
                    {
                        throw new CommandException(
                            "A face of that body has a hole: a cage's faces have none.");
                    }
                    // Each part's face indices are shifted past the vertices already collected. If
                    // the first part has 8 vertices, the second part's vertex 0 becomes 8.
                    var off = vs.Count;
                    vs.AddRange(part.Solid.Vertices);
                    fs.AddRange(part.Solid.Faces.Select(f => f.Outer.Select(k => k + off).ToArray()));
                }
                (var made, var reason) = SubDCages.FromSolid(
                    new Solid(vs.ToArray(), fs.Select(
                        f => new Face(f, Array.Empty<int[]>(), Vec3.UnitZ)).ToArray()),
                    MaxCageFaces);
                if (made is null)
                {
                    throw new CommandException(reason!);
                }
                // The cage stands on the middle of its footprint at its lowest
                // point, and is set about that point.
                var origin = new Vec3(
                    (made.Points.Min(p => p.X) + made.Points.Max(p => p.X)) / 2,
                    (made.Points.Min(p => p.Y) + made.Points.Max(p => p.Y)) / 2,
                    made.Points.Min(p => p.Z));
                x0 = origin;
                cage = SubDCages.Move(made,
                    Enumerable.Range(0, made.Points.Length), p => p - origin);
                // Without a storeyId, the solid joins the storey that holds the picked body.
                storey ??= Spatial.StoreyOf(ctx.Model, picked.Id);
                break;
            }
        }
        // For every shape except fromSolid, the placement comes from `at`. z defaults to the
        // storey's elevation, so `at` [1, 2] on a storey at elevation 3 gives x0 (1, 2, 3).
        if (shape != "fromSolid")
        {
            storey ??= Spatial.Storeys(ctx.Model).FirstOrDefault()
                ?? throw new CommandException("The project has no storey.");
            var at = a["at"] as JsonArray;
            if (at is null || at.Count < 2)
            {
                throw new CommandException(
                    "A SubD solid needs the point it stands on [x, y].");
            }
            var bx = Json.Number(at[0]) ?? 0;
            var by = Json.Number(at[1]) ?? 0;
            var bz = at.Count > 2
                ? Json.Number(at[2]) ?? storey.Num("elevation")
                : storey.Num("elevation");
            x0 = new Vec3(bx, by, bz);
        }
        // This catches a fromSolid whose body is in no storey and for which no storeyId was given.
        storey ??= Spatial.Storeys(ctx.Model).FirstOrDefault()
            ?? throw new CommandException("The project has no storey.");

        // ClassOf returns the IFC class and an optional exportAs value. exportAs is stored only
        // when it is present.
        var (ifcClass, exportAs) = ClassOf((string?)a["class"]);
        var attrs = new JsonObject
        {
            ["operation"] = SubDOperation,
            ["cage"] = CageJson(cage),
            ["at"] = Features.J(x0),
            ["rotation"] = Json.Number(a["rotation"]) ?? 0
        };
        if (exportAs is not null)
        {
            attrs["exportAs"] = exportAs;
        }
        // The settings are written before the entity is built, because OptionsOf reads them from
        // the entity's attributes.
        SettingsInto(attrs, a);
        // A blank or missing name is numbered after the SubD solids already in the model: with two
        // existing, the new one is "SubD 3".
        var element = new Entity(
            ctx.NewId(), ifcClass,
            ((string?)a["name"])?.Trim() is { Length: > 0 } n
                ? n
                : $"SubD {ctx.Model.Entities.Count(x => x.Str("operation") == SubDOperation) + 1}",
            attrs);
        // The build runs only as a check. Its problem text becomes the command's error, so a cage
        // that cannot be subdivided never enters the model.
        var problem = SubD.Build(cage, OptionsOf(element))!.Problem;
        if (problem is not null)
        {
            throw new CommandException(problem);
        }

        // The entity is added before Spatial.Contain links it to the storey's id.
        ctx.Add(element);
        Spatial.Contain(ctx, storey.Id, element.Id);
        return new JsonObject { ["id"] = element.Id };
    }

    /// <summary>The SubD settings the designer gave: `levels` (how many
    /// times the cage is subdivided, 1 to 6; `null` clears it), `thickness`
    /// (what the surface is raised by; 0 or `null` clears it) and `side`
    /// (`outside`, `inside` or `half` of the thickness). An odd value is
    /// refused rather than taken for nothing at all.</summary>
    private static void SettingsInto(JsonObject attrs, JsonObject a)
    {
        // A key that is absent leaves the stored value untouched, while an explicit null removes
        // it. This lets an edit change one setting without resetting the others.
        if (a.ContainsKey("levels"))
        {
            if (a["levels"] is null)
            {
                attrs.Remove("levels");
            }
            else
            {
                var levels = Json.Number(a["levels"]);
                // A non-number reads as null and fails this pattern, so it is refused. 2.6 is
                // stored as 3, and 0.5 is refused.
                if (levels is >= 1 and <= 6)
                {
                    attrs["levels"] = Math.Round(levels.Value);
                }
                else
                {
                    throw new CommandException($"A SubD is subdivided 1 to {6} times at most.");
                }
            }
        }
        if (a.ContainsKey("thickness"))
        {
            // A null thickness reads as 0, which removes the stored thickness and leaves a bare
            // surface.
            var thickness = a["thickness"] is null
                ? 0
                : Json.Number(a["thickness"]) ?? throw new CommandException(
                    "The thickness is a length.");
            if (thickness < 0)
            {
                throw new CommandException("The thickness is 0 (a surface) or more.");
            }
            if (thickness > 0)
            {
                attrs["thickness"] = thickness;
            }
            else
            {
                attrs.Remove("thickness");
            }
        }
        if ((string?)a["side"] is { } side)
        {
            if (!SubDSides.Contains(side))
            {
                throw new CommandException(
                    "The thickness lies " + string.Join(", ", SubDSides) + " of the surface.");
            }
            attrs["side"] = side;
        }
    }

    /// <summary>The cage parts the command names — `vertices`, `edges` and
    /// `faces` lists, in any combination — as the points the edit works on.
    /// A part the cage does not have is refused as the command's error.</summary>
    private static List<int> Selected(SubDCage cage, JsonObject a)
    {
        // Only an ArgumentException from PointsOf becomes the command's error. Other exceptions
        // pass through unchanged.
        try
        {
            return SubDCages.PointsOf(
                cage,
                IndicesOf(a["vertices"]),
                Pairs(a["edges"]),
                IndicesOf(a["faces"]));
        }
        catch (ArgumentException e)
        {
            throw new CommandException(e.Message);
        }
    }

    /// <summary>The edges the command names: `[[a, b], ...]`. An entry with
    /// fewer than two values is skipped; a value that is not a number reads
    /// as point -1.</summary>
    private static List<(int A, int B)> Pairs(JsonNode? n) =>
        n is JsonArray a
            ? a.OfType<JsonArray>().Where(p => p.Count >= 2)
                .Select(p => ((int)(Json.Number(p[0]) ?? -1), (int)(Json.Number(p[1]) ?? -1)))
                .ToList()
            : new List<(int, int)>();

    /// <summary>
    /// Edits a copy of the cage points and writes back a cage with the same faces and creases. It
    /// returns how many points were picked.
    /// </summary>
    static JsonNode SubDEdit(ICommandContext ctx, JsonObject a)
    {
        var element = SubDSolid(ctx.Model, (string)a["id"]!);
        var cage = CageOf(element.Attrs["cage"])
            ?? throw new CommandException("The SubD solid's cage is missing.");
        var picked = Selected(cage, a);
        if (picked.Count == 0)
        {
            throw new CommandException(
                "Pick the cage's points, edges or faces to move.");
        }
        // The solid's frame is a position and a turn in degrees about the vertical axis.
        var (at, rot) = Frame(element);
        // The edit is made in the scene's axes: the points are carried out of
        // the solid's frame, edited about the middle of the picked points and
        // carried back.
        Vec3 Turn(Vec3 p, double degrees)
        {
            // Turn rotates about z and leaves z unchanged: (1, 0, 0) turned by 90 gives about (0,
            // 1, 0). Local undoes World, so Local(World(p)) returns p.
            var r = Math.PI / 180 * degrees;
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            return new Vec3(p.X * c - p.Y * s, p.X * s + p.Y * c, p.Z);
        }
        Vec3 World(Vec3 p) => at + Turn(p, rot);
        Vec3 Local(Vec3 p) => Turn(p - at, -rot);
        // The pivot is the average scene position of the picked points.
        var middle = picked.Aggregate(Vec3.Zero, (s, i) => s + World(cage.Points[i])) * (1.0 / picked.Count);
        var scale = new Vec3(1, 1, 1);
        // Scale is either a per-axis [x, y, z] or one number for all three axes. It defaults to no
        // change.
        if (a["scale"] is JsonArray so && Features.P(so) is { } vs)
        {
            scale = vs;
        }
        else if (Json.Number(a["scale"]) is { } uniform)
        {
            scale = new Vec3(uniform, uniform, uniform);
        }
        // The test is written as a negated greater-than, so a NaN factor is refused along with
        // zero. Negative factors pass.
        if (!(Math.Abs(scale.X) > 1e-9) || !(Math.Abs(scale.Y) > 1e-9) || !(Math.Abs(scale.Z) > 1e-9))
        {
            throw new CommandException("Scale by more than nothing.");
        }
        // The spin: `rotate` with `angle` and `axis` for the tools that turn
        // the picked points about their middle.
        var axis = Vec3.UnitZ;
        var angle = 0.0;
        // rotate is either an object with an angle and an optional axis, or a bare angle about z.
        // An axis of near-zero length is ignored.
        if (a["rotate"] is JsonObject spin)
        {
            angle = Json.Number(spin["angle"]) ?? 0;
            if (Features.P(spin["axis"]) is { } axisIn && axisIn.Length > 1e-12)
            {
                axis = axisIn.Normalized();
            }
        }
        else if (Json.Number(a["rotate"]) is { } rotateBy)
        {
            angle = rotateBy;
        }
        // A translate that is present but unreadable is an error, not a zero move.
        var move = a["translate"] is not null
            ? Features.P(a["translate"]) ?? throw new CommandException("Move by [dx, dy, dz].")
            : Vec3.Zero;
        // Rotates v by angle degrees about the unit axis. For axis z, angle 90 and v (1, 0, 0): c
        // is 0, s is 1 and the cross product is (0, 1, 0), so the result is (0, 1, 0).
        Vec3 Spin(Vec3 v)
        {
            var r = Math.PI / 180 * angle;
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            var dot = axis.X * v.X + axis.Y * v.Y + axis.Z * v.Z;
            var cross = new Vec3(
                axis.Y * v.Z - axis.Z * v.Y,
                axis.Z * v.X - axis.X * v.Z,
                axis.X * v.Y - axis.Y * v.X);
            return v * c + cross * s + axis * (dot * (1 - c));
        }
        // Scaling comes before spinning, so a non-uniform scale follows the scene axes rather than
        // the rotated ones. The move is added last.
        Vec3 Edit(Vec3 p)
        {
            var d = World(p) - middle;
            d = new Vec3(d.X * scale.X, d.Y * scale.Y, d.Z * scale.Z);
            return Local(middle + Spin(d) + move);
        }
        // This is a copy, so the sides of the original points stay available while moved is
        // written.
        var moved = (Vec3[])cage.Points.Clone();
        // With a mirror plane the two halves are edited as one: the picked
        // side is edited, a picked point across the plane edits its partner
        // on the picked side instead, points on the plane stay on it and every
        // point on the edited side carries its mirror partner along.
        if (SymmetryOf(element) is { } sym)
        {
            var (origin, normal) = sym;
            double Side(Vec3 p)
            {
                var d = p - origin;
                return d.X * normal.X + d.Y * normal.Y + d.Z * normal.Z;
            }
            // Reflect subtracts twice the signed distance along the normal.
            Vec3 Reflect(Vec3 p) => p - normal * (2 * Side(p));
            // A partner index below 0 means the point has no mirror partner.
            var partnerOf = SubD.Partners(cage, origin, normal);
            // The picked points vote for the edited side. Three positive and one negative give +1,
            // and a tie or all points on the plane counts as +1.
            var side = Math.Sign(picked.Sum(i => Math.Sign(Side(cage.Points[i]))));
            if (side == 0)
            {
                side = 1;
            }
            foreach (var i in picked)
            {
                var before = Side(cage.Points[i]);
                // A picked point on the far side is edited where it stands and then reflected onto
                // its partner, unless the partner is picked too and is edited directly.
                if (before * side < -1e-6 && partnerOf[i] >= 0 && !picked.Contains(partnerOf[i]))
                {
                    moved[partnerOf[i]] = Reflect(Edit(cage.Points[i]));
                }
                else if (before * side >= -1e-6)
                {
                    moved[i] = Edit(cage.Points[i]);
                }
            }
            // This second pass covers every point, not just picked ones. Points that started on
            // the plane are projected back onto it, and every point on the edited side rewrites
            // its partner, so the halves match after the edit.
            for (var i = 0; i < moved.Length; i++)
            {
                var before = Side(cage.Points[i]);
                if (Math.Abs(before) <= 1e-6)
                {
                    moved[i] -= normal * Side(moved[i]);
                }
                else if (before * side > 0 && partnerOf[i] >= 0)
                {
                    moved[partnerOf[i]] = Reflect(moved[i]);
                }
            }
        }
        else
        {
            foreach (var i in picked)
            {
                moved[i] = Edit(cage.Points[i]);
            }
        }
        WriteCage(ctx, element, new SubDCage(moved, cage.Faces, cage.Creases));
        return new JsonObject { ["moved"] = picked.Count };
    }

    /// <summary>
    /// Applies one topological edit, mirrors the result when the solid has a mirror plane, and
    /// returns the new point and face counts.
    /// </summary>
    static JsonNode SubDOp(ICommandContext ctx, JsonObject a)
    {
        var element = SubDSolid(ctx.Model, (string)a["id"]!);
        var cage = CageOf(element.Attrs["cage"])
            ?? throw new CommandException("The SubD solid's cage is missing.");
        var op = (string?)a["op"] ?? "";
        (SubDCage? Result, string? Reason) made;
        List<int> picked;
        switch (op)
        {
            case "extrude":
            {
                var faces = IndicesOf(a["faces"]);
                var distance = Json.Number(a["distance"])
                    ?? throw new CommandException(
                        "How far to extrude: a distance (negative: in).");
                // The faces are passed through Selected to find their points, which decide the
                // mirror side. A face the cage lacks is refused there.
                picked = Selected(cage, new JsonObject { ["faces"] = new JsonArray(faces.Select(x => (JsonNode?)x).ToArray()) });
                made = SubDCages.Extrude(cage, faces, distance);
                break;
            }
            case "loop":
            {
                // The edge is cloned into a new array so Pairs reads it as a list of pairs. A node
                // cannot sit under two parents. Anything but exactly one readable pair is refused.
                var edge = Pairs(new JsonArray(a["edge"]?.DeepClone()))
                    is [{ } pair] ? pair : throw new CommandException(
                        "Pick the edge the loop runs across: [a, b].");
                picked = new List<int> { edge.A, edge.B };
                made = SubDCages.InsertLoop(cage, edge.A, edge.B,
                    Json.Number(a["fraction"]) ?? 0.5);
                break;
            }
            case "delete":
            {
                var faces = IndicesOf(a["faces"]);
                picked = Selected(cage, new JsonObject { ["faces"] = new JsonArray(faces.Select(x => (JsonNode?)x).ToArray()) });
                made = SubDCages.DeleteFaces(cage, faces);
                break;
            }
            case "crease":
            {
                // A crease names its edges directly; without a sharpness it
                // is sharp for good.
                var edges = Pairs(a["edges"]);
                // Points read as -1 from non-numbers are dropped before they decide the mirror
                // side.
                picked = edges.SelectMany(x => new[] { x.A, x.B }).Where(p => p >= 0).ToList();
                // Both a missing and a null sharpness give 10.
                var creased = a["sharpness"] is null
                    ? 10
                    : Json.Number(a["sharpness"])
                        ?? throw new CommandException(
                            "A crease's sharpness is a number (0 smooth, 10 or more sharp for good).");
                made = SubDCages.SetCreases(cage, edges, creased);
                break;
            }
            default:
                throw new CommandException(
                    "„" + op + "” is not a cage edit (extrude, loop, delete, crease).");
        }
        if (made.Result is null)
        {
            throw new CommandException(made.Reason ?? "The cage could not be changed so.");
        }
        var result = made.Result;
        if (SymmetryOf(element) is { } sym)
        {
            // The other half takes the same edit: the result is mirrored
            // across the plane from the side the picked points lie on.
            var (origin, normal) = sym;
            double Side(Vec3 p)
            {
                var d = p - origin;
                return d.X * normal.X + d.Y * normal.Y + d.Z * normal.Z;
            }
            // The majority side of the picked points decides the mirror direction. A tie keeps the
            // plane's own normal, and a negative result mirrors toward the opposite side.
            var towardPositive = Math.Sign(picked.Sum(i => Math.Sign(Side(cage.Points[i]))));
            var (done, why) = SubD.Mirror(result, origin,
                towardPositive < 0 ? -normal : normal);
            result = done ?? throw new CommandException(why);
        }
        // Either the mirrored or the plain result is stored. A mirror failure aborts before the
        // write.
        WriteCage(ctx, element, result);
        return new JsonObject { ["points"] = result.Points.Length, ["faces"] = result.Faces.Length };
    }
}
