using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.Architecture;

/// <summary>
/// The <c>ZensarenCeiling</c> feature. A ceiling has a contour and a soffit height above its storey
/// or, if asked, above its room's own floor. It is boards or tiles after its type's
/// <see cref="CeilingSpec"/>, with a grid lying on it. Fixtures sit in whole cells of that grid.
/// </summary>
public static class Ceilings
{
    public const string Class = "ZensarenCeiling";
    public const string TypeClass = "ZensarenCeilingType";

    /// <summary>What a fixture may be; any other kind is laid as a light.</summary>
    public static readonly string[] FixtureKinds = ["light", "diffuser"];

    public const string TurnKey = "gridRotation";
    public const string HeightFromKey = "heightFrom";

    public static void Register(IModuleRegistry r)
    {
        RegisterClasses(r);
        RegisterService(r);
        RegisterCatalog(r);
        RegisterType(r);
        RegisterAdd(r);
        RegisterUpdate(r);
        RegisterFixture(r);
        RegisterLayout(r);
    }

    // --- the catalog ---

    /// <summary>The specs a new ceiling type may start from, and the systems it may use.</summary>
    private static void RegisterCatalog(IModuleRegistry r)
    {
        r.Catalog("ceilings", new JsonObject
        {
            ["spec"] = CeilingSpec.Default("Grid ceiling 600×600").ToJson(),
            ["plain"] = CeilingSpec.Plain("Plasterboard ceiling").ToJson(),
            ["systems"] = new JsonArray(CeilingSpec.Systems.Select(x => (JsonNode)x).ToArray()),
        });
    }

    /// <summary>The type and the ceiling classes, with the ceiling's geometry and quantities.</summary>
    private static void RegisterClasses(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(TypeClass, "Ceiling type", [],
            "#d8d4c8", "type"));
        r.Class(new ClassDescriptor(Class, "Ceiling",
            [
                new FieldDescriptor("height", "Height", "length", 1.5, 20),
            ],
            "#ece9df", "element"));
        r.Geometry(Class, (e, m, services) => Geometry(e, m, services));
        r.Quantities(Class, Quantities);
    }

    private static void RegisterService(IModuleRegistry r) => r.Service<IElementPlacement>(new CeilingPlacement());

    private static void RegisterType(IModuleRegistry r)
    {
        r.Command("createCeilingType", "New ceiling type", (ctx, a) =>
        {
            CeilingSpec spec = CeilingSpec.From(a["spec"]) ?? throw new CommandException("The ceiling type cannot be read.");
            (string? name, JsonArray replaces) = NewTypeArgs.Read(a, TypeClass);
            return NewTypeArgs.Made(ctx, CreateType(ctx, spec), (name, replaces));
        });

        r.Command("updateCeilingType", "Change ceiling type", (ctx, a) =>
        {
            Entity t = Spatial.Require(ctx.Model, (string?)a["id"], TypeClass);
            CeilingSpec spec = CeilingSpec.From(a["spec"]) ?? throw new CommandException("The ceiling type cannot be read.");
            EnsureMaterials(ctx, spec);       // a hand-typed material is made, not left dangling
            JsonObject attrs = t.CloneAttrs();
            attrs["spec"] = spec.ToJson();
            // Replacing the type changes every ceiling related to it, because SpecOf reads the
            // spec through the type relation.
            ctx.Replace(t.With(spec.Name, attrs)); // the instances follow their shared type
            return null;
        });
    }

    /// <summary>A ceiling from drawn points, or from the room clicked in. Without a given height it
    /// hangs its type's plenum and depth below the soffit over it, if that leaves enough room.</summary>
    private static void RegisterAdd(IModuleRegistry r) => r.Command("addCeiling", "Ceiling", (ctx, a) =>
    {
        // Without a storeyId, the first storey is used. The Require check still rejects an id that
        // is not a storey.
        string storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey");
        IReadOnlyList<Vec2> contour;
        double[]? arcs = null;
        Entity? room = null;
        Rooms.Outline? outline = null;
        if (a["points"] is JsonArray points)
            (contour, arcs) = Slabs.OutlineArg(a["arcs"], Points(points), null, "A ceiling");
        else
        {
            Vec2 at = Args.Point(a, "x", "y");
            (room, outline) = ctx.Model.OfClass("IfcSpace")
                .Where(x => Spatial.StoreyOf(ctx.Model, x.Id)?.Id == storeyId)
                .Select(x => (room: x, outline: Rooms.Live(x, ctx.Model, ctx.Services)))
                .FirstOrDefault(p => p.outline != null && p.outline.Holds(at));
            contour = outline?.Outer ?? throw new CommandException("No room there: click inside a room, or draw the ceiling's outline.");
        }

        Entity type = (string?)a["typeId"] is { } tid ? Spatial.Require(ctx.Model, tid, TypeClass) : DefaultType(ctx);
        CeilingSpec spec = CeilingSpec.From(type.Attrs["spec"]) ?? CeilingSpec.Default("Grid ceiling 600×600");
        var attrs = new JsonObject
        {
            ["contour"] = Slabs.ContourJson(contour),
            ["exportAs"] = "IfcCovering",
            ["fixtures"] = new JsonArray(),
        };
        if (room != null) attrs["roomId"] = room.Id;
        if (Number(a["height"]) is double h) attrs["height"] = h;
        else
        {
            double elevation = ctx.Model.Get(storeyId)!.Num("elevation", 0);
            // A floor-placed type measures from the room's floor only when a room was clicked. A
            // drawn ceiling with such a type still goes through the storey branch. There it skips
            // the soffit probe and takes the spec height.
            if (spec.Placement == "floor" && room != null)
            {
                attrs["height"] = spec.Height ?? 2.7;
                attrs[HeightFromKey] = "floor";
            }
            else
            {
                double? clear = null;
                if (spec.Placement != "floor"
                    && RoomFinishes.SoffitOver(ctx.Model,
                        room != null && outline != null ? Rooms.StampPoint(room, outline) : Polygon2.Centroid(contour),
                        room != null ? Spatial.Base(ctx.Model, room) : elevation) is double soffit)
                    clear = soffit - (spec.Plenum ?? 0) - spec.Depth - elevation;
                // A null clear compares false with >= 1.5, so a ceiling with no soffit above it
                // also falls back to the spec height, or 2.7.
                attrs["height"] = clear >= 1.5 ? Math.Round(clear.Value, 6) : spec.Height ?? 2.7;
            }
        }
        ArcOutline.Write(attrs, arcs, "arcs");
        if (a["ellipses"] != null) Slabs.SetEllipses(attrs, a, null);
        if (a["holes"] != null) Platform.OutlineHoles.Apply(attrs, a, "contour", "arcs");

        var ceiling = new Entity(ctx.NewId(), Class, $"Ceiling {Numbering.Next(ctx.Model.OfClass(Class))}", attrs, "CEILING");
        ctx.Add(ceiling);
        Spatial.Contain(ctx, storeyId, ceiling.Id);
        ctx.Relate("IfcRelDefinesByType", type.Id, ceiling.Id);
        return new JsonObject { ["id"] = ceiling.Id };
    });

    private static void RegisterUpdate(IModuleRegistry r) => r.Command("updateCeiling", "Change ceiling", (ctx, a) =>
    {
        Entity e = Spatial.Require(ctx.Model, (string?)a["id"], Class);
        JsonObject attrs = e.CloneAttrs();
        if (a["points"] is JsonArray p)
        {
            (List<Vec2> contour, double[] defs) = Slabs.OutlineArg(a["arcs"], Points(p), e, "A ceiling");
            Slabs.SetOutline(attrs, contour, defs);
            Slabs.SetEllipses(attrs, a, e);
        }
        if (a["holes"] != null || a["points"] is JsonArray)
            Platform.OutlineHoles.Apply(attrs, a, "contour", "arcs"); // the argument wins; a reshape re-fits the valid ones
        if (Number(a["height"]) is double h)
            attrs["height"] = Math.Clamp(h, 1.5, 20);
        if (a.ContainsKey(HeightFromKey))
        {
            if ((string?)a[HeightFromKey] == "floor")
            {
                string? rid = e.Str("roomId");
                // Measuring from the floor needs a live room, because Underside reads the room's
                // base. A drawn ceiling has no roomId to use.
                if (rid == null || ctx.Model.Get(rid) is not { Class: "IfcSpace" })
                    throw new CommandException("Only a ceiling placed in a room is measured from its finished floor.");
                attrs[HeightFromKey] = "floor";
            }
            else attrs.Remove(HeightFromKey);
        }
        // The grid's origin is free: move it to a cell corner, or give anything else to snap back to the centre.
        if (a.ContainsKey("origin"))
        {
            // Only a two-element array pins the origin. Any other value, null included, removes it
            // and re-centres the grid.
            if (a["origin"] is JsonArray o && o.Count == 2) attrs["origin"] = o.DeepClone();
            else attrs.Remove("origin");
        }
        // Its turn is free too, on top of the rotation its type gives.
        if (a.ContainsKey(TurnKey))
        {
            double deg = Number(a[TurnKey]) ?? 0;
            // A turn of zero is removed instead of stored, so the grid follows the type's rotation
            // alone.
            if (Math.Abs(deg) > 1e-9) attrs[TurnKey] = deg; else attrs.Remove(TurnKey);
        }
        if ((string?)a["typeId"] is { } tid) ctx.Relate("IfcRelDefinesByType", Spatial.Require(ctx.Model, tid, TypeClass).Id, e.Id);
        ctx.Replace(e.With(null, attrs));
        return null;
    });

    private static void RegisterFixture(IModuleRegistry r) => r.Command("ceilingFixture", "Ceiling fixture", (ctx, a) =>
    {
        Vec2 point = Args.Point(a, "x", "y");
        Entity c = (string?)a["id"] is { } cid ? Spatial.Require(ctx.Model, cid, Class)
            : ctx.Model.OfClass(Class).FirstOrDefault(x => ((string?)a["storeyId"] == null || Spatial.StoreyOf(ctx.Model, x.Id)?.Id == (string?)a["storeyId"]) && Polygon2.Contains(Slabs.Contour(x), point))
              ?? throw new CommandException("No ceiling there: draw one first.");
        string kind = (string?)a["kind"] ?? "light";
        Grid grid = GridOf(ctx.Model, c);
        (int i, int j) = grid.CellAt(point);
        // "none" skips the whole-cell check because it only clears the cell.
        if (kind != "none" && !grid.Whole(i, j)) throw new CommandException("That cell is cut by the ceiling's edge: a fixture goes in a whole cell.");
        // Any fixture already in the clicked cell is dropped first, so a cell holds at most one
        // fixture and a new click replaces it.
        List<(string kind, int i, int j)> list = Fixtures(c).Where(f => f.i != i || f.j != j).ToList();
        // An unknown kind is stored as a light, matching FixtureKinds.
        if (kind != "none") list.Add((FixtureKinds.Contains(kind) ? kind : "light", i, j));
        ctx.Replace(c.With(null, WithFixtures(c, list)));
        return new JsonObject { ["cell"] = new JsonArray(i, j), ["count"] = list.Count };
    });

    private static void RegisterLayout(IModuleRegistry r) => r.Command("ceilingLayout", "Lay out ceiling fixtures", (ctx, a) =>
    {
        Entity c = Spatial.Require(ctx.Model, (string?)a["id"], Class);
        string kind = (string?)a["kind"] ?? "light";
        // every is at least 1, so Mod never divides by zero. offset is kept below the largest
        // every.
        int every = Math.Clamp((int)(Number(a["every"]) ?? 3), 1, 20),
            offset = Math.Clamp((int)(Number(a["offset"]) ?? 1), 0, 19);
        Grid grid = GridOf(ctx.Model, c);
        List<(string kind, int i, int j)> list = Fixtures(c).ToList();
        if (kind == "none") list.Clear();
        else
        {
            // Only fixtures of the kind being laid out are cleared first. The other kinds stay,
            // and "none" clears every kind.
            list.RemoveAll(f => f.kind == kind);
            foreach ((int i, int j) in grid.WholeCells())
                if (Mod(i - grid.I0 - offset, every) == 0 && Mod(j - grid.J0 - offset, every) == 0
                    && !list.Any(f => f.i == i && f.j == j)) list.Add((kind, i, j));
        }
        ctx.Replace(c.With(null, WithFixtures(c, list)));
        // The count covers only the kind just laid out, or every fixture left when the kind is
        // "none".
        return new JsonObject { ["count"] = list.Count(f => kind == "none" || f.kind == kind) };
    });

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so -1 % 3 is -1. Adding n and taking % again gives 2,
    /// which keeps the layout pattern steady for cells left of or below the origin, where indices
    /// go negative.
    /// </summary>
    private static int Mod(int a, int n) => (a % n + n) % n;

    private static IReadOnlyList<Vec2> Points(JsonNode node) => (node is JsonArray a ? a
        : throw new CommandException("An outline needs its points.")).Select(p =>
            p is JsonArray q && q.Count >= 2 && Number(q[0]) is { } x && Number(q[1]) is { } y
                ? new Vec2(x, y) : throw new CommandException("Each point is [x, y].")).ToList();

    // --- its place in the world ---

    /// <summary>The level of its underside: its height above its storey's elevation, or — <see
    /// cref="HeightFromKey">heightFrom: floor</see> — above its room's own floor. Falls back to the
    /// storey if the room is gone.</summary>
    public static double Underside(IModelView m, Entity c)
    {
        double height = c.Num("height", 2.7);
        // The room's floor is used only while the room still exists as an IfcSpace. Otherwise the
        // height is read from the storey.
        if (c.Str(HeightFromKey) is "floor" && c.Str("roomId") is { } roomId
            && m.Get(roomId) is { Class: "IfcSpace" } room)
            return Spatial.Base(m, room) + height;
        return (Spatial.StoreyOf(m, c.Id)?.Num("elevation", 0) ?? 0) + height;
    }

    // --- its definition ---

    /// <summary>The spec its type carries, or the default for one nobody assigned.</summary>
    public static CeilingSpec SpecOf(IModelView m, Entity c) =>
        (m.RelatingOf(c.Id, "IfcRelDefinesByType") is { } t ? CeilingSpec.From(t.Attrs["spec"]) : null)
        ?? CeilingSpec.Default("Grid ceiling 600×600");

    private static Entity CreateType(ICommandContext ctx, CeilingSpec spec)
    {
        EnsureMaterials(ctx, spec);
        var t = new Entity(ctx.NewId(), TypeClass, spec.Name, new JsonObject { ["spec"] = spec.ToJson(), ["exportAs"] = "IfcCoveringType" }, "CEILING");
        ctx.Add(t);
        return t;
    }

    /// <summary>The first ceiling type in the model, or a fresh default one.</summary>
    private static Entity DefaultType(ICommandContext ctx) => ctx.Model.OfClass(TypeClass).FirstOrDefault()
        ?? CreateType(ctx, CeilingSpec.Default("Grid ceiling 600×600"));

    private static void EnsureMaterials(ICommandContext ctx, CeilingSpec spec)
    {
        Materials.Ensure(ctx, spec.TileMaterial, spec.TileColor);
        if (spec.System is "grid") Materials.Ensure(ctx, spec.GridMaterial, spec.GridColor);
    }

    // --- its fixtures ---

    public static List<(string kind, int i, int j)> Fixtures(Entity c) =>
        (c.Attrs["fixtures"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(f => ((string?)f["kind"] ?? "light", (int)(Number(f["i"]) ?? 0), (int)(Number(f["j"]) ?? 0))).ToList();

    private static JsonObject WithFixtures(Entity c, IEnumerable<(string kind, int i, int j)> list)
    {
        JsonObject attrs = c.CloneAttrs();
        attrs["fixtures"] = new JsonArray(list.Select(f => (JsonNode)new JsonObject { ["kind"] = f.kind, ["i"] = f.i, ["j"] = f.j }).ToArray());
        return attrs;
    }

    // --- the grid ---

    /// <summary>The ceiling's grid: its contour, its type's spec, its own origin and turn, and its holes.</summary>
    public static Grid GridOf(IModelView m, Entity c) =>
        new(Slabs.Contour(c), SpecOf(m, c), OriginOf(c), c.Num(TurnKey, 0), Platform.OutlineHoles.Built(c));

    /// <summary>The cell corner the ceiling pins its grid to, or null to centre it.</summary>
    public static Vec2? OriginOf(Entity c) =>
        c.Attrs["origin"] is JsonArray o && o.Count == 2 && Number(o[0]) is { } x && Number(o[1]) is { } y
            ? new Vec2(x, y) : null;

    /// <summary>
    /// The tile grid: cells of a local frame turned by the spec's rotation plus the ceiling's turn,
    /// with a cell corner at the given origin or, without one, a cell centred on the average of the
    /// contour's vertices. Cell indices count from that corner. A fixture only goes in one of the
    /// <see cref="WholeCells"/>.
    /// </summary>
    public sealed class Grid
    {
        public readonly Vec2 Origin, U, V;          // the cell corner (local u=v=0), and the frame's axes
        public readonly double W, L;
        public readonly IReadOnlyList<Vec2> Outline;
        private readonly IReadOnlyList<Vec2> _local;
        private readonly List<List<Vec2>> _holes;   // the ceiling's holes, in grid-local metres
        public readonly int I0, I1, J0, J1;         // the cells that reach the contour

        public Grid(IReadOnlyList<Vec2> outline, CeilingSpec spec, Vec2? origin, double turn = 0, IReadOnlyList<IReadOnlyList<Vec2>>? holes = null)
        {
            Outline = outline; W = spec.TileWidth; L = spec.TileLength;
            double angle = (spec.Rotation + turn) * Math.PI / 180;
            U = new Vec2(Math.Cos(angle), Math.Sin(angle));
            V = U.Perp;
            Vec2 centre = new(outline.Average(p => p.X), outline.Average(p => p.Y));
            // Without a pinned origin, the corner sits half a tile back along U and V from the
            // vertex average, so a cell is centred there. A 600×600 tile puts the corner 0.3 m
            // back along each axis.
            Origin = origin ?? centre - U * (W / 2) - V * (L / 2);
            _local = outline.Select(Local).ToList();
            _holes = (holes ?? []).Select(h => h.Select(Local).ToList()).ToList();
            // Floor and Ceiling make I0..I1 and J0..J1 cover every cell the contour reaches. The
            // upper bounds are exclusive in every loop over them.
            I0 = (int)Math.Floor(_local.Min(p => p.X) / W); I1 = (int)Math.Ceiling(_local.Max(p => p.X) / W);
            J0 = (int)Math.Floor(_local.Min(p => p.Y) / L); J1 = (int)Math.Ceiling(_local.Max(p => p.Y) / L);
        }

        public Vec2 Local(Vec2 p)
        {
            Vec2 d = p - Origin;
            return new Vec2(Vec2.Dot(d, U), Vec2.Dot(d, V));
        }

        public Vec2 World(Vec2 q) => Origin + U * q.X + V * q.Y;

        public (int i, int j) CellAt(Vec2 p) { Vec2 q = Local(p); return ((int)Math.Floor(q.X / W), (int)Math.Floor(q.Y / L)); }

        public CellRect Cell(int i, int j) => new(i * W, (i + 1) * W, j * L, (j + 1) * L);

        /// <summary>A cell is whole when its rectangle is inside the contour: all four corners,
        /// and no contour vertex strictly inside the rectangle (which would clip it). Nor may it
        /// overlap a hole: a fixture isn't laid across one.</summary>
        public bool Whole(int i, int j)
        {
            CellRect c = Cell(i, j);
            Vec2[] corners = [new(c.X0, c.Z0), new(c.X1, c.Z0), new(c.X1, c.Z1), new(c.X0, c.Z1)];
            if (!corners.All(p => Polygon2.Contains(_local, p))) return false;
            // The 1e-9 margins mean a contour vertex lying on the cell's border does not clip it.
            // Only a vertex strictly inside the rectangle makes it partial.
            if (_local.Any(p => p.X > c.X0 + 1e-9 && p.X < c.X1 - 1e-9 && p.Y > c.Z0 + 1e-9 && p.Y < c.Z1 - 1e-9)) return false;
            // Overlap is tested by the area of the hole clipped to the cell. A hole that only
            // touches the cell's edge clips to zero area and leaves the cell whole.
            return !_holes.Any(h => Math.Abs(Polygon2.SignedArea(Polygon2.ClipBox(h, c.X0, c.Z0, c.X1, c.Z1))) > 1e-9);
        }

        public IEnumerable<(int i, int j)> WholeCells()
        {
            for (int i = I0; i < I1; i++)
                for (int j = J0; j < J1; j++)
                    if (Whole(i, j)) yield return (i, j);
        }

        /// <summary>The exact tile outline where the contour cuts a cell, or empty if nothing of
        /// it lies inside.</summary>
        public List<Vec2> Piece(int i, int j)
        {
            CellRect c = Cell(i, j);
            List<Vec2> p = Polygon2.ClipBox(_local, c.X0, c.Z0, c.X1, c.Z1);
            // Clipped pieces with less than 1e-6 m² of area are dropped as slivers, so a contour
            // grazing a cell does not make a degenerate tile.
            return Math.Abs(Polygon2.SignedArea(p)) > 1e-6 ? p.Select(World).ToList() : [];
        }

        /// <summary>
        /// The runs of a grid line inside the contour, in world coordinates: with
        /// <paramref name="alongU"/> the line follows u at v = <paramref name="at"/>, otherwise it
        /// follows v at u = <paramref name="at"/>. Each is a segment a tee runs along.
        /// </summary>
        public IEnumerable<(Vec2 a, Vec2 b)> Runs(bool alongU, double at)
        {
            var cuts = new List<double>();
            for (int k = 0; k < _local.Count; k++)
            {
                Vec2 p = _local[k], q = _local[(k + 1) % _local.Count];
                double p0 = alongU ? p.Y : p.X, p1 = alongU ? q.Y : q.X,
                       c0 = alongU ? p.X : p.Y, c1 = alongU ? q.X : q.Y;
                // The half-open test counts a vertex lying exactly on the grid line for one of its
                // two edges only. That keeps the crossings even, so they pair into runs.
                if ((p0 <= at && p1 > at) || (p1 <= at && p0 > at))
                    cuts.Add(c0 + (c1 - c0) * (at - p0) / (p1 - p0));
            }
            // Sorted crossings alternate between entering and leaving the contour, so each pair
            // (0,1), (2,3), … is one run inside it.
            cuts.Sort();
            for (int k = 0; k + 1 < cuts.Count; k += 2)
                yield return alongU
                    ? (World(new Vec2(cuts[k], at)), World(new Vec2(cuts[k + 1], at)))
                    : (World(new Vec2(at, cuts[k])), World(new Vec2(at, cuts[k + 1])));
        }
    }

    // --- its shape ---

    /// <summary>The ceiling, built: a board for a plain one; for a grid one, a tile or cut piece in
    /// every cell without a fixture, the tees, the edge angles and the hangers up to the storey's
    /// top; then each fixture. Holes in a grid ceiling are cut from its parts with the boolean
    /// library.</summary>
    public static ElementGeometry Geometry(Entity c, IModelView m, IServices? services = null)
    {
        IReadOnlyList<Vec2> contour = Slabs.Contour(c);
        // A contour of fewer than three points yields no parts, only the message.
        if (contour.Count < 3)
            return new ElementGeometry([], null, null, ["The ceiling has no outline."]);

        CeilingSpec spec = SpecOf(m, c);
        Entity? storey = Spatial.StoreyOf(m, c.Id);
        double z = Underside(m, c);
        double top = (storey?.Num("elevation", 0) ?? 0) + WallTop.StoreyHeight(storey);
        var parts = new List<GeometryPart>();
        string? tileMaterial = Materials.Find(m, spec.TileMaterial)?.Id, gridMaterial = Materials.Find(m, spec.GridMaterial)?.Id;
        // The contour is made counter-clockwise so that the edge-angle offsets below all fall on
        // one side of the outline.
        IReadOnlyList<Vec2> polygon = Polygon2.EnsureCcw(contour);
        var plan = new List<PlanItem> { new("overhead", true, polygon, 0, 2) };
        List<IReadOnlyList<Vec2>> holes = Platform.OutlineHoles.Built(c);
        plan.AddRange(holes.Select(h => new PlanItem("overhead", true, h, 0, 2)));

        // Tiles sit 3 mm above the underside so they do not share a face with the bottom of the
        // tees.
        double panelZ = z + 0.003;
        if (spec.System is "plain")
        {
            Solid? plain = Prism.ExtrudeFootprint(polygon, holes, z, spec.Thickness, "board");
            if (plain is not null) parts.Add(new("Board", spec.TileColor, plain, tileMaterial, "tiles"));
        }

        var grid = new Grid(polygon, spec, OriginOf(c), c.Num(TurnKey, 0), holes);
        // One fixture per whole cell; where several name the same cell, the last one wins.
        List<(string kind, int i, int j)> fixtures = Fixtures(c).Where(f => grid.Whole(f.i, f.j))
            .GroupBy(f => (f.i, f.j)).Select(g => g.Last()).ToList();
        HashSet<(int, int)> taken = fixtures.Select(f => (f.i, f.j)).ToHashSet();

        if (spec.System is "grid")
        {
            // The tiles: each cell without a fixture, cut to the contour.
            var tiles = new List<Solid>();
            for (int i = grid.I0; i < grid.I1; i++)
                for (int j = grid.J0; j < grid.J1; j++)
                    if (!taken.Contains((i, j)))
                    {
                        List<Vec2> piece = grid.Piece(i, j);
                        if (piece.Count < 3) continue;
                        if (Prism.ExtrudeFootprint(Polygon2.EnsureCcw(piece), panelZ, spec.Thickness, "tile") is { } t) tiles.Add(t);
                    }
            if (tiles.Count > 0)
                parts.Add(new("Tiles", spec.TileColor, Openings.Combine(tiles, "tiles"), tileMaterial, "tiles"));

            // The tees: every inner grid line, cut to the contour.
            var teeS = new List<Solid>();
            // Only inner lines get tees, from I0+1 up to I1-1. The outer border is drawn by the
            // edge angles that follow the contour.
            for (int col = grid.I0 + 1; col < grid.I1; col++)
                foreach ((Vec2 a, Vec2 b) in grid.Runs(false, col * grid.W))
                    if (Prism.SweepBox(a.At(z + spec.GridDepth / 2), b.At(z + spec.GridDepth / 2), spec.GridWidth, spec.GridDepth, "tee") is { } t) teeS.Add(t);
            for (int row = grid.J0 + 1; row < grid.J1; row++)
                foreach ((Vec2 a, Vec2 b) in grid.Runs(true, row * grid.L))
                    if (Prism.SweepBox(a.At(z + spec.GridDepth / 2), b.At(z + spec.GridDepth / 2), spec.GridWidth, spec.GridDepth, "tee") is { } t) teeS.Add(t);

            // The edge angles: along the contour's own edges.
            for (int k = 0; k < polygon.Count; k++)
            {
                Vec2 a = polygon[k], b = polygon[(k + 1) % polygon.Count];
                // Each angle is shifted half its width off the contour line, so its side rests on
                // the edge instead of straddling it.
                Vec2 dir = (b - a).Normalized(), n = dir.Perp * (spec.GridWidth / 2);
                if (Prism.SweepBox((a + n).At(z + 0.01), (b + n).At(z + 0.01), spec.GridWidth, 0.02, "angle") is { } t) teeS.Add(t);
            }

            if (teeS.Count > 0) parts.Add(new("Grid", spec.GridColor, Openings.Combine(teeS, "grid"), gridMaterial, "grid"));

            // Hangers are made only when the storey top is more than 5 cm above the grid's top.
            // Otherwise the rods would have no length.
            if (spec.Hangers && top > z + spec.GridDepth + 0.05)
            {
                var rods = new List<Solid>();
                // Spacing is rounded to whole cells and kept at one or more. A spacing of 1.2 on
                // 0.6 tiles puts a rod at every second grid crossing.
                int di = Math.Max(1, (int)Math.Round(spec.HangerSpacing / grid.W)),
                    dj = Math.Max(1, (int)Math.Round(spec.HangerSpacing / grid.L));
                for (int i = grid.I0 + 1; i < grid.I1; i += di)
                    for (int j = grid.J0 + 1; j < grid.J1; j += dj)
                    {
                        Vec2 q = grid.World(new Vec2(i * grid.W, j * grid.L));
                        if (Polygon2.Contains(polygon, q)
                            && Prism.Box(q.At((z + spec.GridDepth + top) / 2), 0.006, 0.006, top - z - spec.GridDepth, "hanger") is { } rod)
                            rods.Add(rod);
                    }
                if (rods.Count > 0) parts.Add(new("Hangers", "#9a9a9a", Openings.Combine(rods, "hangers"), gridMaterial, "hangers"));
            }
        }

        // The fixtures: a light panel, or an air diffuser with its neck and centre bar.
        var lights = new List<Solid>();
        var diffusers = new List<Solid>();
        foreach ((string kind, int i, int j) in fixtures)
        {
            CellRect r = grid.Cell(i, j);
            if (kind == "diffuser")
            {
                if (Prism.ExtrudeFootprint(Inset(grid, r, 0.010), z - 0.012, 0.060, "diffuser") is { } neck) diffusers.Add(neck);
                // The bar is inset 28% of the shorter side on each side. A 0.6 cell leaves a 0.264
                // square.
                if (Prism.ExtrudeFootprint(Inset(grid, r, Math.Min(grid.W, grid.L) * 0.28), z - 0.030, 0.018, "diffuser") is { } bar) diffusers.Add(bar);
            }
            else if (Prism.ExtrudeFootprint(Inset(grid, r, 0.005), z - 0.006, 0.080, "light") is { } pane) lights.Add(pane);
        }
        if (lights.Count > 0)
            parts.Add(new("Light panels", spec.LightColor, Openings.Combine(lights, "lights"), null, "lights"));
        if (diffusers.Count > 0)
            parts.Add(new("Air diffusers", spec.DiffuserColor, Openings.Combine(diffusers, "diffusers"), null, "diffusers"));

        // A plain board was extruded with its holes; a grid ceiling's parts have them cut out.
        if (holes.Count > 0 && spec.System is not "plain")
        {
            if (services?.Get<ISolidBooleans>() is { } booleans)
            {
                // Cutters run from 0.1 below the underside to 0.1 above the storey top, so they
                // pass through the fixtures below and the hangers above.
                List<Solid> cutters = holes.Select(h => Prism.ExtrudeFootprint(h, z - 0.1, top - z + 0.2, "hole")).OfType<Solid>().ToList();
                parts = parts.Select(p =>
                {
                    Solid? cut = booleans.Difference(p.Solid, cutters, p.Solid.Tag);
                    // A part the holes consume entirely, with no volume left, is dropped instead
                    // of kept as an empty solid.
                    return cut is not null && Measure.Volume(cut) > 1e-12 ? p with { Solid = cut } : null;
                }).OfType<GeometryPart>().ToList();
            }
            else return new ElementGeometry(parts, plan, polygon,
                ["Holes in a grid ceiling need the boolean library (manifold), missing here."]);
        }

        return new ElementGeometry(parts, plan, polygon);
    }

    /// <summary>The cell <paramref name="cell"/> inset by <paramref name="d"/> on every side, as a world outline.</summary>
    private static List<Vec2> Inset(Grid grid, CellRect cell, double d) =>
    [
        grid.World(new Vec2(cell.X0 + d, cell.Z0 + d)),
        grid.World(new Vec2(cell.X1 - d, cell.Z0 + d)),
        grid.World(new Vec2(cell.X1 - d, cell.Z1 - d)),
        grid.World(new Vec2(cell.X0 + d, cell.Z1 - d)),
    ];

    /// <summary>A ceiling's quantities: its surface, and the tiles and fixtures its grid holds.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity c, ElementGeometry g, IModelView m)
    {
        if (Slabs.Contour(c).Count < 3) yield break;
        Grid grid = GridOf(m, c);
        // Only fixtures in whole cells are counted, the same filter the geometry uses.
        List<(string kind, int i, int j)> fixtures = Fixtures(c).Where(f => grid.Whole(f.i, f.j)).ToList();
        CeilingSpec spec = SpecOf(m, c);
        // Gross and net area are both the contour area less its holes.
        double area = Slabs.Area(c) - OutlineHoles.Area(c);
        double perimeter = Slabs.Perimeter(c);
        yield return new("Qto_CoveringBaseQuantities", [
            new("Width", spec.Thickness, "LENGTH"),
            new("GrossArea", area, "AREA"), new("NetArea", area, "AREA")]);
        yield return new("Zensaren_CeilingQuantities", [
            new("Perimeter", perimeter, "LENGTH"),
            new("WholeTiles", spec.System == "grid" ? grid.WholeCells().Count() - fixtures.Count : 0, "COUNT", "Whole tiles"),
            new("LightPanels", fixtures.Count(f => f.kind == "light"), "COUNT", "Light panels"),
            new("AirDiffusers", fixtures.Count(f => f.kind == "diffuser"), "COUNT", "Air diffusers")]);
    }

}
