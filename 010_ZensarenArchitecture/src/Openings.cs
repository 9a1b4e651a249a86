using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Linq;

namespace Zensaren.Architecture;

/// <summary>The IFC door/window: the opening cut into its wall (kept with its along/sill
/// placement), the door or window it is filled with, and its joinery type. The plan cut
/// and the type's symbol carry the drawing.</summary>
public static class Openings
{
    /// <summary>1.2 m above the sill: the plan cut through the wall.</summary>
    public const double PlanCut = 1.2;

    /// <summary>An opening's own size when its fill defines none, and the size for a bare
    /// one.</summary>
    public const string OwnWidthKey = "width";
    public const string OwnHeightKey = "height";
    /// <summary>A filled opening's hole outgrowing its joinery by a remembered margin.</summary>
    public const string HoleWidthKey = "holeWidth";
    public const string HoleHeightKey = "holeHeight";
    /// <summary>A set-back fill's own sill as an offset above the hole's; <see cref="Place"/>
    /// adds it back for every reader.</summary>
    public const string FillOffsetKey = "fillOffset";

    /// <summary>A bare opening's default size.</summary>
    public const double BareWidth = 0.9;
    public const double BareHeight = 2.1;
    /// <summary>A bare opening's own-drawn profile points.</summary>
    public const string OutlineKind = "outline";

    public static IEnumerable<Entity> Of(IModelView m, string wallId)
        => m.RelatedOf(wallId, "IfcRelVoidsElement").Where(o => o.Class == "IfcOpeningElement");

    public static Entity? WallOf(IModelView m, string openingId)
        => m.RelatingOf(openingId, "IfcRelVoidsElement");

    public static Entity? FillOf(IModelView m, string openingId)
        => m.RelatedOf(openingId, "IfcRelFillsElement").FirstOrDefault();

    public static Entity? OpeningOf(IModelView m, string fillId)
        => m.RelatingOf(fillId, "IfcRelFillsElement");

    /// <summary>The door or window's joinery type, as configured there, sized by the fill's
    /// own size (<see cref="Sized"/>) and moved and mirrored on the fill's own
    /// position/flip attributes.</summary>
    public static JoinerySpec? SpecOf(IModelView m, string fillId)
    {
        var type = m.RelatingOf(fillId, "IfcRelDefinesByType");
        if (type is null || JoinerySpec.From(type.Attrs["spec"]) is not { } spec) return null;
        // A curtain wall's door takes its cell's configuration.
        var fill = m.Get(fillId);
        // A curtain wall seat's spec wins over the type's and is returned without the fill's size
        // or position; the type's spec stands in when the seat has none.
        if (fill is not null && CurtainCells.SeatOf(m, fill) is { } seat)
            return seat.Spec ?? spec;
        if (fill is not null) spec = Sized(spec, fill);
        var position = JoineryPosition.From_(fill?.Attrs["position"]);
        // With no position on the fill or the type there is nothing to move, so the sized spec is
        // returned as is.
        if (position is null && spec.Position is null) return spec;    // hand-built elements
        var opening = OpeningOf(m, fillId);
        var wall = opening is null ? null : WallOf(m, opening.Id);
        // With no opening or wall to place against, the sized spec is returned unpositioned.
        return wall is null ? spec : spec.Positioned(m, wall, position, fill?.Bool("flipSide") ?? false);
    }

    /// <summary>Whether a fill carries a width or a height of its own.</summary>
    public static bool HasOwnSize(Entity fill) => fill.NumOrNull(OwnWidthKey) is not null || fill.NumOrNull(OwnHeightKey) is not null;

    /// <summary>The fill's own size where it has one, the type's otherwise.</summary>
    public static JoinerySpec Sized(JoinerySpec typeSpec, Entity fill)
        => fill.NumOrNull(OwnWidthKey) is null && fill.NumOrNull(OwnHeightKey) is null
            ? typeSpec
            : typeSpec with
            {
                Width = fill.NumOrNull(OwnWidthKey) ?? typeSpec.Width,
                Height = fill.NumOrNull(OwnHeightKey) ?? typeSpec.Height,
            };

    /// <summary>One fill's width and height without moving it, checked against the joinery
    /// and against the opening its fill sits in.</summary>
    public static void SetSize(IEdit edit, Entity fill, double? width, double? height, bool reset = false)
    {
        if (fill.Class is not ("IfcDoor" or "IfcWindow"))
            throw new CommandException("Select doors or windows.");
        // A curtain wall cell's size is the cell's to change.
        if (CurtainCells.SeatOf(edit.Model, fill) is not null)
            throw new CommandException($"„{fill.Name}” is the size of its curtain wall cell: change the cell.");
        if (edit.Model.RelatingOf(fill.Id, "IfcRelDefinesByType") is not { } type
                || JoinerySpec.From(type.Attrs["spec"]) is not { } typeSpec)
            throw new CommandException($"„{fill.Name}” has no type with a configuration.");
        var spec = Sized(typeSpec, fill);
        // A reset measures each left-out size from the type, dropping the fill's own size;
        // otherwise a left-out size keeps the fill's current one.
        var (w, h) = reset
            ? (width ?? typeSpec.Width, height ?? typeSpec.Height)
            : (width ?? spec.Width, height ?? spec.Height);
        // The negated comparisons also reject NaN, which fails every comparison.
        if (!(w > 0) || !(h > 0) || !double.IsFinite(w) || !double.IsFinite(h))
            throw new CommandException("A door or window needs a width and a height.");
        if (Joinery.Problem(typeSpec with { Width = w, Height = h }) is { } problem)
            throw new CommandException($"At {w * 1000:0} × {h * 1000:0}: {problem}");
        var attrs = fill.CloneAttrs();
        // A size equal to the type's within 1e-9 is removed rather than stored, so the fill
        // follows later type changes.
        if (Math.Abs(w - typeSpec.Width) < 1e-9) attrs.Remove(OwnWidthKey);
        else attrs[OwnWidthKey] = w;
        if (Math.Abs(h - typeSpec.Height) < 1e-9) attrs.Remove(OwnHeightKey);
        else attrs[OwnHeightKey] = h;
        // The hole follows the fill's new size: any remembered margin is dropped.
        if (OpeningOf(edit.Model, fill.Id) is { } opening)
        {
            var wall = WallOf(edit.Model, opening.Id)
                       ?? throw new CommandException("The opening is in no wall.");
            var placed = Place(edit.Model, opening);
            var fillSill = placed.FillSill;
            // The fit is checked at the fill's own sill, not the cut sill, which may include a
            // drop.
            CheckFits(edit.Model, wall, placed.Along, fillSill, w, h, opening.Id);
            // The remembered hole margin and fill offset are cleared only after the fit check
            // passes, so a failed resize leaves the opening untouched.
            ClearOwnHole(edit, opening);
        }
        edit.Replace(fill.With(null, attrs));
    }

    /// <summary>Clears the hole-size memory, folding a fill offset back into the sill.</summary>
    private static void ClearOwnHole(IEdit edit, Entity opening)
    {
        // Nothing to fold when no hole size or offset is stored; the opening is then left
        // unreplaced.
        if (opening.Attrs[HoleWidthKey] is null && opening.Attrs[HoleHeightKey] is null
            && opening.Attrs[FillOffsetKey] is null) return;
        var attrs = opening.CloneAttrs();
        // Folding the offset into the sill keeps the fill's frame at the same height once the
        // offset key is gone.
        var sill = opening.Num("sill") + opening.Num(FillOffsetKey);
        attrs["sill"] = sill;
        attrs.Remove(HoleWidthKey);
        attrs.Remove(HoleHeightKey);
        attrs.Remove(FillOffsetKey);
        edit.Replace(opening.With(null, attrs));
    }

    /// <summary>The cutter's inputs in one place. <see cref="Sill"/> and <see cref="Height"/>
    /// are the cut rectangle; <see cref="FillOffset"/> is its gap below the fill's own sill,
    /// <see cref="SillBase"/> the base the sill is measured from, <see cref="Drop"/> how far
    /// the cut reaches down to the structure.</summary>
    public readonly record struct Placed(
        Entity Opening, Entity? Fill, JoinerySpec? Spec,
        double Along, double Sill, double Width, double Height,
        JoineryShape? Shape = null, double FillOffset = 0, double SillBase = 0,
        double Drop = 0)
    {
        /// <summary>The sill the fill's frame stands on.</summary>
        public double FillSill => Sill + FillOffset;

        /// <summary>The opening's own sill above its base: the fill's own for a filled one.</summary>
        public double OwnSill => (Fill is null ? Sill : FillSill) - SillBase;
    }

    /// <summary>The recognised bare outlines.</summary>
    public static readonly string[] BareKinds = ["rect", "segmental", "elliptical", "round", "radiused", "circle"];

    /// <summary>The carrier a bare opening's shape is cut with.</summary>
    private static readonly JoinerySpec BareSpec = JoinerySpec.DefaultWindow("Opening");

    private static readonly Dictionary<string, string> HandleColor = new()
    {
        ["handle"] = "#5a5a5a",
        ["board"] = "#dcdcdc",
    };

    public static Placed Place(IModelView m, Entity opening)
    {
        var fill = FillOf(m, opening.Id);
        var spec = fill is null ? null : SpecOf(m, fill.Id);
        // A filled opening's hole is its remembered margin size where stored, else the joinery's;
        // a bare opening uses its own size, defaulting to 0.9 by 2.1.
        var (width, height) = spec is not null
            ? (opening.NumOrNull(HoleWidthKey) ?? spec.Width,
                opening.NumOrNull(HoleHeightKey) ?? spec.Height)
            : (opening.Num(OwnWidthKey, BareWidth), opening.Num(OwnHeightKey, BareHeight));
        var sillBase = OpeningSills.BaseOf(m, opening, null);
        // A sill stored from the finished floor is turned into one measured from the wall's base
        // by adding the sill base.
        var sill = OpeningSills.FromFinished(opening) ? opening.Num("sill") + sillBase : opening.Num("sill");
        var fillOffset = spec is null ? 0 : opening.Num(FillOffsetKey);
        // The drop is clamped between zero and the sill, so a cut never reaches below the wall's
        // base; a bare opening never drops.
        var drop = spec is not null && OpeningSills.ReachesStructure(opening)
            ? Math.Clamp(sillBase, 0, Math.Max(0, sill))
            : 0;
        // The cut is lowered by the drop and grown by the same amount, so its top stays put; the
        // drop is also added to the fill offset so FillSill still lands on the fill's own sill.
        // Example: sill 0.9, base 0.15 reaching structure gives drop 0.15, cut sill 0.75, height
        // +0.15, FillSill 0.9.
        return new Placed(opening, fill, spec, opening.Num("along"), sill - drop, width, height + drop,
            fill is not null ? spec?.Shape : BareShape(opening), fillOffset + drop, sillBase, drop);
    }

    /// <summary>A bare opening's own outline: a recognised kind with its rise, or a drawn
    /// profile; null for a rectangle.</summary>
    public static JoineryShape? BareShape(Entity opening)
    {
        if (opening.Str("shape") == OutlineKind) return ProfileShape(opening);
        var kind = opening.Str("shape");
        // Any unrecognised kind, and "rect", give no shape, so the cutter falls back to the
        // rectangle.
        return kind is not null && kind != "rect" && BareKinds.Contains(kind)
            ? new JoineryShape(kind, opening.NumOrNull("rise"), "none", 5, null)
            : null;
    }

    /// <summary>A drawn profile as a shape: its points normalised to its own bounding box
    /// (x about the centre, y up from the bottom), or null when too thin to say a shape.</summary>
    private static JoineryShape? ProfileShape(Entity opening)
    {
        var pts = Args.StoredPoints(opening.Attrs["profile"]);
        if (pts.Count < 3) return null;
        var poly = ArcOutline.Points(pts, ArcOutline.Rises(opening.Attrs["profileArcs"], pts.Count));
        var x0 = poly.Min(p => p.X);
        var x1 = poly.Max(p => p.X);
        var y0 = poly.Min(p => p.Y);
        var y1 = poly.Max(p => p.Y);
        // A profile thinner than 1e-6 either way would divide by zero when normalised, so it
        // counts as no shape.
        if (x1 - x0 < 1e-6 || y1 - y0 < 1e-6) return null;
        var mid = (x0 + x1) / 2;
        return new JoineryShape(
            OutlineKind, null, "none", 5, null,
            poly.Select(p => new Vec2((p.X - mid) / (x1 - x0), (p.Y - y0) / (y1 - y0))).ToArray());
    }

    /// <summary>A bare opening with its own drawn outline over a wall.</summary>
    /// <param name="pts">The outline in metres: along the wall and up from its sill base.</param>
    /// <param name="rises">Each edge's arc rise, in the order of <paramref name="pts"/>.</param>
    public static Entity AddOutlined(IEdit edit, Entity wall, IReadOnlyList<Vec2> pts, IReadOnlyList<double> rises)
    {
        var (clean, arcs) = ArcOutline.Check(pts, rises, "An opening");
        var poly = ArcOutline.Points(clean, arcs);
        // The bounding box's centre is the opening's along, its bottom the sill.
        var x0 = poly.Min(p => p.X);
        var x1 = poly.Max(p => p.X);
        var y0 = poly.Min(p => p.Y);
        var y1 = poly.Max(p => p.Y);
        // The opening is first made as a bare rectangle of the bounding box, so the fit check
        // covers the whole outline.
        var along = (x0 + x1) / 2;
        var sill = y0;
        var opening = AddBare(edit, wall, along, sill, x1 - x0, y1 - y0);

        // The drawn corners, relative to along and the sill.
        var attrs = opening.CloneAttrs();
        attrs["shape"] = OutlineKind;
        // Stored corners are relative to along and sill and rounded to 9 decimals; the clean
        // points are kept, not the arc-expanded ones.
        attrs["profile"] = new JsonArray(clean
            .Select(p => (JsonNode)new JsonArray(Math.Round(p.X - along, 9), Math.Round(p.Y - sill, 9)))
            .ToArray());
        // Arc edges are stored only where there are any.
        if (ArcOutline.ToJson(arcs) is { } profileArcs) attrs["profileArcs"] = profileArcs;
        var result = opening.With(null, attrs);
        edit.Replace(result);
        return result;
    }

    public static IReadOnlyList<Placed> PlacedOn(IModelView m, string wallId)
        => Of(m, wallId).Select(o => Place(m, o)).ToList();

    /// <summary>One opening's placement, checked against its whole wall: within its reach
    /// along and up, and clear of every other opening in it.</summary>
    public static void CheckFits(IModelView m, Entity wall, double along, double sill, double width, double height,
        string? except = null, bool alone = false)
    {
        var length = PathCurve.Of(wall).Length;
        var thickness = Walls.HeightOf(m, wall);
        if (!(width > 0) || !(height > 0))
            throw new CommandException("An opening needs a width and a height.");
        // Through openings are considered unless alone is set; with no excepted entity, or one no
        // longer in the model, they are assumed.
        var through = !alone && (except is null || m.Get(except) is not { } e || ThroughOpenings.On(e));
        var (loAlong, hiAlong, loZ, hiZ) = ThroughOpenings.Reach(
            m, wall, along, sill, width, height, through);
        // Both reach tests allow 1e-9 so an opening flush with an end or the top still fits.
        if (along - width / 2 < loAlong - 1e-9 || along + width / 2 > hiAlong + 1e-9)
            throw new CommandException(
                $"The opening, {width * 1000:0} mm wide, does not fit along the wall ({length * 1000:0} mm) there.");
        if (sill < loZ - 1e-9 || sill + height > hiZ + 1e-9)
            throw new CommandException(
                $"The opening, {height * 1000:0} mm high from {sill * 1000:0} mm, does not fit in the wall's height ({thickness * 1000:0} mm).");
        foreach (var other in PlacedOn(m, wall.Id))
        {
            // The opening being moved or resized is skipped so it is not tested against its own
            // old place.
            if (other.Opening.Id == except) continue;
            // Two openings clash only when they overlap both along and up; touching edges within
            // 1e-9 do not count.
            var separated = Math.Abs(other.Along - along) >= (other.Width + width) / 2 - 1e-9;
            var upright = sill < other.Sill + other.Height - 1e-9 && other.Sill < sill + height - 1e-9;
            if (!separated && upright)
                throw new CommandException($"The opening would overlap „{other.Fill?.Name ?? other.Opening.Name}” on this wall.");
        }
    }

    /// <summary>Where each opening on the given imported straight walls stands in plan, for
    /// <see cref="KeepPlaces"/> to hold once the walls have changed.</summary>
    public static List<(string OpeningId, string WallId, Vec2 Where)> PlacesOnRecognised(
        IModelView m, IEnumerable<string> wallIds)
    {
        var places = new List<(string, string, Vec2)>();
        foreach (var wallId in wallIds.Distinct())
        {
            // Only imported straight IfcWalls are recorded; zero-length walls are skipped to avoid
            // dividing by zero.
            if (m.Get(wallId) is not { Class: "IfcWall" } wall || wall.Attrs["imported"] is null) continue;
            if (PathCurve.Of(wall).IsArc) continue;
            var s = Walls.Start(wall);
            var e = Walls.End(wall) - s;
            if (e.Length < 1e-9) continue;
            // The direction is made unit length so s + e * along lands the along in metres.
            e *= 1 / e.Length;
            foreach (var p in PlacedOn(m, wallId))
                places.Add((p.Opening.Id, wallId, s + e * p.Along));
        }
        return places;
    }

    /// <summary>A point's along on a straight wall, or null off its axis or on a curved wall.</summary>
    public static double? AlongKept(Entity wall, Vec2 at)
    {
        if (PathCurve.Of(wall).IsArc) return null;
        var s = Walls.Start(wall);
        var e = Walls.End(wall) - s;
        // A point more than 1e-6 off the axis gives null, so an opening is kept only where the
        // changed wall still passes through its old plan point.
        if (e.Length < 1e-9 || Math.Abs(Vec2.Cross(e, at - s)) / e.Length > 1e-6) return null;
        return AlongOf(wall, at);
    }

    /// <summary>Moves each opening back to its remembered plan point along its wall,
    /// checked before it moves.</summary>
    public static void KeepPlaces(IEdit edit, IEnumerable<(string OpeningId, string WallId, Vec2 Where)> places)
    {
        foreach (var (openingId, hostWallId, at) in places)
        {
            if (edit.Model.Get(hostWallId) is not { } host || edit.Model.Get(openingId) is not { } opening) continue;
            // An along unchanged within 1e-9 is skipped without a check or a write.
            if (AlongKept(host, at) is not { } along || Math.Abs(along - opening.Num("along")) < 1e-9) continue;
            var placed = Place(edit.Model, opening);
            // Only the along changes, so the fit is checked at the opening's current cut sill and
            // size.
            CheckFits(edit.Model, host, along, placed.Sill, placed.Width, placed.Height, openingId);
            var attrs = opening.CloneAttrs();
            attrs["along"] = along;
            edit.Replace(opening.With(null, attrs));
        }
    }

    /// <summary>Where along a wall a point lies, measured from its start: the signed
    /// distance along the axis, or for a curve the point's projection onto it.</summary>
    public static double AlongOf(Entity wall, Vec2 p)
    {
        var curve = PathCurve.Of(wall);
        if (curve.IsArc) return curve.Project(p);
        var s = Walls.Start(wall);
        var e = Walls.End(wall) - s;
        // The 1e-12 floor keeps a zero-length wall from dividing by zero; the result is then zero.
        return Vec2.Dot(p - s, e) / Math.Max(e.Length, 1e-12);
    }

    /// <summary>The project's one door or window type: created with the joinery
    /// defaults on first use.</summary>
    public static Entity EnsureType(IEdit edit, string kind)
    {
        var iface = kind == "door" ? "IfcDoorType" : "IfcWindowType";
        // The first type of the class found is reused; a new one is made only when none exists.
        return edit.Model.OfClass(iface).FirstOrDefault()
               ?? CreateType(edit, kind == "door" ? JoinerySpecs.Door : JoinerySpecs.Window);
    }

    /// <summary>One joinery spec as an IfcDoorType/IfcWindowType, with its default
    /// materials.</summary>
    public static Entity CreateType(IEdit edit, JoinerySpec spec)
    {
        if (Joinery.Problem(spec) is { } problem) throw new CommandException(problem);
        // Materials are set before EnsureMaterials so every named role material exists.
        spec = WithDefaultMaterials(edit, spec);
        BayWindows.EnsureMaterials(edit, spec);
        var earlier = spec.IsDoor ? "IfcDoorType" : "IfcWindowType";
        // The type id comes from the edit before the entity is added.
        var entity = new Entity(edit.NewId(), earlier, spec.Name, TypeAttrs(spec),
            spec.IsDoor ? "DOOR" : "WINDOW");
        edit.Add(entity);
        return entity;
    }

    /// <summary>The type's own attributes, shared by <see cref="CreateType"/> and
    /// <see cref="UpdateType"/>.</summary>
    private static JsonObject TypeAttrs(JoinerySpec spec)
    {
        var attrs = new JsonObject { ["spec"] = spec.ToJson(), ["mark"] = spec.Mark };
        if (spec.IsDoor) attrs["operationType"] = Joinery.DoorOperation(spec).Item1;
        else attrs["partitioningType"] = Joinery.WindowPartitioning(spec).Item1;
        return attrs;
    }

    /// <summary>Edits the type, keeping any other attributes, then checks every door or
    /// window of that type still fits its opening.</summary>
    public static void UpdateType(IEdit edit, Entity type, JoinerySpec spec)
    {
        if (Joinery.Problem(spec) is { } problem) throw new CommandException(problem);
        if ((type.Class == "IfcDoorType") != spec.IsDoor)
            throw new CommandException("A door type stays a door type, a window type a window type.");
        BayWindows.EnsureMaterials(edit, spec);
        var attrs = type.CloneAttrs();
        // Only the type's own keys are overwritten, each deep-cloned so the node is not shared
        // with another parent.
        foreach (var (key, value) in TypeAttrs(spec).ToList()) attrs[key] = value?.DeepClone();
        edit.Replace(type.With(spec.Name, attrs));
        // A door or window in a curtain wall cell has no opening of its own: its cell checks it.
        foreach (var opening in edit.Model.RelatedOf(type.Id, "IfcRelDefinesByType").ToList())
        {
            if (OpeningOf(edit.Model, opening.Id) is not { } o || WallOf(edit.Model, o.Id) is not { } wall)
            {
                // Fills with no opening or wall are checked by their curtain cell instead.
                CurtainCells.CheckDoor(edit.Model, opening);
                continue;
            }
            var sizedSpec = Sized(spec, opening);
            // ReferenceEquals finds an unchanged spec: Sized returns the type's own instance when
            // the fill has no own size, which the first check already covered.
            if (!ReferenceEquals(sizedSpec, spec) && Joinery.Problem(sizedSpec) is { } sized)
                throw new CommandException($"„{opening.Name}”, {sizedSpec.Width * 1000:0} × {sizedSpec.Height * 1000:0}: {sized}");
            // Each fill is checked at its opening's structural sill against the new size; the
            // first misfit aborts the whole edit.
            CheckFits(edit.Model, wall, o.Num("along"), OpeningSills.StructuralSill(edit.Model, o, wall),
                sizedSpec.Width, sizedSpec.Height, o.Id);
        }
    }

    /// <summary>A new opening with its door or window cutting into the wall: the opening
    /// voids the wall (IfcRelVoidsElement) and its door or window fills it
    /// (IfcRelFillsElement), typed, in the wall's own storey.</summary>
    /// <param name="sill">The opening's own sill; null takes the type's sill height.</param>
    /// <param name="sillFrom">Where the sill is measured from: null the wall's own base,
    /// "finished" its finished floor top.</param>
    public static Entity AddFill(IEdit edit, Entity wall, Entity type, double along, double? sill,
        double? width = null, double? height = null, string? sillFrom = null)
    {
        var spec = JoinerySpec.From(type.Attrs["spec"])
                   ?? throw new CommandException($"„{type.Name}” has no configuration.");
        // The name holds the sill: the given sill or the type's sill height.
        var colour = sill ?? spec.SillHeight;
        var file = new JsonObject { ["flipHand"] = false, ["flipSide"] = false };
        // The fill's own size is stored only where it departs from the type's default.
        if (width is { } w && Math.Abs(w - spec.Width) >= 1e-9) file[OwnWidthKey] = w;
        if (height is { } h && Math.Abs(h - spec.Height) >= 1e-9) file[OwnHeightKey] = h;
        var sized = spec with { Width = width ?? spec.Width, Height = height ?? spec.Height };
        if (!(sized.Width > 0) || !(sized.Height > 0) || !double.IsFinite(sized.Width) || !double.IsFinite(sized.Height))
            throw new CommandException("A door or window needs a width and a height.");
        // The joinery rules are checked only when a size was given; the type's own size passed
        // them when the type was made.
        if ((width is not null || height is not null) && Joinery.Problem(sized) is { } problem)
            throw new CommandException($"At {sized.Width * 1000:0} × {sized.Height * 1000:0}: {problem}");
        // With "finished" the check adds the finished floor, since the stored sill is measured
        // from it.
        CheckFits(edit.Model, wall, along, sillFrom == "finished" ? colour + OpeningSills.FinishedFloor(edit.Model, wall) : colour,
            sized.Width, sized.Height);
        var openingAttrs = new JsonObject { ["along"] = along, ["sill"] = colour };
        OpeningSills.Write(openingAttrs, sillFrom);
        var opening = new Entity(edit.NewId(), "IfcOpeningElement", "Opening", openingAttrs, "OPENING");
        edit.Add(opening);
        edit.AddRelation(new Relation(edit.NewId(), "IfcRelVoidsElement", wall.Id, [opening.Id]));
        var earlier = spec.IsDoor ? "IfcDoor" : "IfcWindow";
        // The number counts existing fills of the same class, so doors and windows are numbered
        // apart.
        var number = Numbering.Next(edit.Model.OfClass(earlier));
        var filling = new Entity(edit.NewId(), earlier, $"{spec.Mark}{number}", file,
            spec.IsDoor ? "DOOR" : "WINDOW");
        edit.Add(filling);
        edit.AddRelation(new Relation(edit.NewId(), "IfcRelFillsElement", opening.Id, [filling.Id]));
        edit.Relate("IfcRelDefinesByType", type.Id, filling.Id);
        // The fill joins the wall's storey only when the wall has one.
        if (Spatial.StoreyOf(edit.Model, wall.Id) is { } storey) Spatial.Contain(edit, storey.Id, filling.Id);
        return filling;
    }

    /// <summary>A bare opening: the same cut, no fill.</summary>
    public static Entity AddBare(IEdit edit, Entity wall, double along, double sill, double width, double height,
        string? shape = null, double? rise = null, string? sillFrom = null)
    {
        CheckFits(edit.Model, wall, along, sillFrom == "finished" ? sill + OpeningSills.FinishedFloor(edit.Model, wall) : sill, width, height);
        var attrs = new JsonObject
        {
            ["along"] = along, ["sill"] = sill,
            [OwnWidthKey] = width, [OwnHeightKey] = height,
        };
        OpeningSills.Write(attrs, sillFrom);
        SetShape(attrs, shape ?? "rect", rise);
        var opening = new Entity(edit.NewId(), "IfcOpeningElement", "Opening", attrs, "OPENING");
        edit.Add(opening);
        edit.AddRelation(new Relation(edit.NewId(), "IfcRelVoidsElement", wall.Id, [opening.Id]));
        return opening;
    }

    /// <summary>By a fill's own size on a filled opening, and by the opening's own size on a
    /// bare one.</summary>
    public static void Resize(IEdit edit, Entity opening, double? width, double? height)
    {
        if (FillOf(edit.Model, opening.Id) is { } fill)
        {
            SetSize(edit, fill, width, height);
            return;
        }
        var wall = WallOf(edit.Model, opening.Id) ?? throw new CommandException("The opening is in no wall.");
        var placed = Place(edit.Model, opening);
        var w = width ?? placed.Width;
        var h = height ?? placed.Height;
        CheckFits(edit.Model, wall, placed.Along, placed.Sill, w, h, opening.Id);
        var attrs = opening.CloneAttrs();
        attrs[OwnWidthKey] = w;
        attrs[OwnHeightKey] = h;
        edit.Replace(opening.With(null, attrs));
    }

    /// <summary>The bare opening's head, one of <see cref="BareKinds"/>; the rise is kept
    /// while the kind stays unless cleared. A filled opening takes its shape from its type.</summary>
    public static void Reshape(IEdit edit, Entity opening, string? kind, double? rise, bool clearRise)
    {
        if (FillOf(edit.Model, opening.Id) is { } fill)
            throw new CommandException($"„{fill.Name}” sets its opening's shape: change its type.");
        var attrs = opening.CloneAttrs();
        SetShape(attrs, kind ?? opening.Str("shape") ?? "rect",
            rise ?? (!clearRise && (kind is null || kind == opening.Str("shape")) ? opening.NumOrNull("rise") : null));
        edit.Replace(opening.With(null, attrs));
    }

    /// <summary>Writes a recognised head kind and its rise onto the attributes, clearing
    /// any earlier shape or drawn profile; a rectangle leaves none.</summary>
    private static void SetShape(JsonObject attrs, string kind, double? rise)
    {
        if (!BareKinds.Contains(kind))
            throw new CommandException($"An opening's head is one of: {string.Join(", ", BareKinds)} (not „{kind}”).");
        // A rise that is zero, negative or NaN is refused.
        if (rise is { } r && !(r > 0)) throw new CommandException("The head's rise must be more than zero.");
        attrs.Remove("shape");
        attrs.Remove("rise");
        attrs.Remove("profile");
        attrs.Remove("profileArcs");
        // A rectangle removes shape and rise keys and stores none.
        if (kind == "rect") return;
        attrs["shape"] = kind;
        // A round head stores no rise.
        if (rise is { } s && kind != "round") attrs["rise"] = s;
    }

    /// <summary>Moves by whichever of along and sill is given; each left out stays. The sill
    /// is measured from the wall's base or, with "finished", from its finished floor; a
    /// fill's sill sits its set-back above the opening's.</summary>
    public static void Move(IEdit edit, Entity fillOrOpening, double? along, double? sill,
        string? sillFrom = null)
    {
        var opening = fillOrOpening.Class == "IfcOpeningElement"
            ? fillOrOpening
            : OpeningOf(edit.Model, fillOrOpening.Id) ?? throw new CommandException("It fills no opening.");
        var wall = WallOf(edit.Model, opening.Id) ?? throw new CommandException("The opening is in no wall.");
        var placed = Place(edit.Model, opening);
        var along2 = along ?? placed.Along;
        var wasFinished = OpeningSills.FromFinished(opening);
        var fromFinished = sillFrom == "finished" || (sillFrom is null && wasFinished);
        // The finished floor is only looked up on an IfcWall; any other host uses zero.
        var finish = fromFinished && wall.Class == "IfcWall" ? OpeningSills.FinishedFloor(edit.Model, wall) : 0;
        // A fill's given sill is its own; the opening's lies its set-back lower.
        var fillOffset = fillOrOpening.Class == "IfcOpeningElement" ? 0 : placed.FillOffset - placed.Drop;
        // A given sill is the fill's own, so the set-back is subtracted to get the opening's; with
        // no sill the stored finished sill is re-based on the current finish, else the cut sill is
        // lifted back by its drop.
        var frame = sill is { } given
            ? given - fillOffset + (fromFinished ? finish : 0)
            : fromFinished && wasFinished
                ? opening.Num("sill") + finish
                : placed.Sill + placed.Drop;
        // The height is checked without the drop, matching the frame sill, which is also taken
        // without it.
        CheckFits(edit.Model, wall, along2, frame, placed.Width, placed.Height - placed.Drop, opening.Id);
        var attrs = opening.CloneAttrs();
        attrs["along"] = along2;
        // The stored sill stays relative to whichever base it is now measured from; the flag is
        // rewritten only when that base changes.
        attrs["sill"] = fromFinished ? frame - finish : frame;
        if (fromFinished != wasFinished)
            OpeningSills.Write(attrs, fromFinished ? "finished" : null);
        edit.Replace(opening.With(null, attrs));
    }

    /// <summary>Mirrors by 'x' (handed) or otherwise by side.</summary>
    public static void Flip(IEdit edit, Entity fill, string axis)
    {
        var key = axis == "x" ? "flipHand" : "flipSide";
        var attrs = fill.CloneAttrs();
        attrs[key] = !fill.Bool(key);
        edit.Replace(fill.With(null, attrs));
    }

    /// <summary>A different type for a door or window, checked at the fill's own size
    /// against its opening; the hole's remembered margin is dropped.</summary>
    public static void SetType(IEdit edit, Entity fill, Entity type)
    {
        var spec = JoinerySpec.From(type.Attrs["spec"])
                   ?? throw new CommandException($"„{type.Name}” has no configuration.");
        if ((fill.Class == "IfcDoor") != spec.IsDoor)
            throw new CommandException("A door takes a door type, a window a window type.");
        var size = Sized(spec, fill);
        // The sized spec is checked only when the fill has its own size.
        if (!ReferenceEquals(size, spec) && Joinery.Problem(size) is { } problem)
            throw new CommandException($"„{fill.Name}”, {size.Width * 1000:0} × {size.Height * 1000:0}: {problem}");
        if (OpeningOf(edit.Model, fill.Id) is { } opening && WallOf(edit.Model, opening.Id) is { } wall)
        {
            var placed = Place(edit.Model, opening);
            // The fit uses the fill's own sill, so a dropped cut does not shift the check.
            CheckFits(edit.Model, wall, placed.Along, placed.FillSill, size.Width, size.Height, opening.Id);
        }
        if (OpeningOf(edit.Model, fill.Id) is { } oldOpening)
            ClearOwnHole(edit, oldOpening);
        edit.Relate("IfcRelDefinesByType", type.Id, fill.Id);
        // The fill is read again after the retyping so the check sees the new type.
        CurtainCells.CheckDoor(edit.Model, edit.Model.Get(fill.Id)!);
    }

    // ---- geometry ----

    /// <summary>A wall's frame at one station: along the wall, left across it, the wall's
    /// base up; YMin/YMax its faces across.</summary>
    public readonly record struct WallFrame(Vec2 Start, Vec2 Dir, Vec2 Left, double Base, double YMin, double YMax)
    {
        public Vec3 At(double x, double y, double z) => (Start + Dir * x + Left * y).At(Base + z);
        public double Centre => (YMin + YMax) / 2;
    }

    /// <summary>The wall's frame at a station along it: the tangent there on a curved wall.</summary>
    public static WallFrame FrameOf(IModelView m, Entity wall, double along = 0)
    {
        var start = Walls.Start(wall);
        var dir = (Walls.End(wall) - start).Normalized();
        var curve = PathCurve.Of(wall);
        if (curve.IsArc)
        {
            dir = curve.TangentAt(along);
            // On an arc the start is moved back by along along the tangent, so At(along) lands on
            // the curve point at the station.
            start = curve.PointAt(along) - dir * along;
        }
        var sections = Walls.Section(m, wall);
        var zBase = Spatial.Base(m, wall);
        // A tapered wall uses its envelope for the faces; otherwise the faces span all section
        // bands.
        return WallTaper.Of(m, wall) is { } taper
            ? new(start, dir, dir.Perp, zBase, taper.Envelope.Item1, taper.Envelope.Item2)
            : new(start, dir, dir.Perp, zBase, sections.Min(b => b.From), sections.Max(b => b.To));
    }

    /// <summary>The opening's cut through an arc wall, following its curve.</summary>
    public static Solid? ArcCutter(PathCurve c, double baseZ, double yMin, double yMax, Placed p)
        => Prism.ExtrudeFootprint(c.Band(_ => p.Along - p.Width / 2, _ => p.Along + p.Width / 2,
                yMin - 0.05, yMax + 0.05),
            baseZ + p.Sill, p.Height, "opening");

    /// <summary>Every cut one opening makes in an arc wall, its dressings' included.</summary>
    public static IEnumerable<(Placed, Solid)> ArcCutters(IModelView m, Entity wall, PathCurve c,
        double baseZ, double yMin, double yMax, Placed p)
    {
        if (ArcCutter(c, baseZ, yMin, yMax, p) is { } cutter) yield return (p, cutter);
        if (p.Spec is not null && p.Fill is not null)
        {
            var dressing = new Dressing(m, wall, FrameOf(m, wall, p.Along), p,
                p.Spec, p.Fill.Bool("flipHand") ? -1 : 1, p.Fill.Bool("flipSide") ? -1 : 1,
                BayWindows.Projecting(p.Spec)).WithPlaced(p);
            // Dressing cutters need the Placed set by WithPlaced, or their reported placement is
            // the default.
            foreach (var dressingCut in dressing.Cutters()) yield return dressingCut;
        }
    }

    /// <summary>An opening's cut in its host wall's own frame, leaned with the wall.</summary>
    public static Solid? CutterIn(IModelView m, Entity wall, Placed p)
    {
        var f = FrameOf(m, wall, p.Along);
        var c = PathCurve.Of(wall);
        return c.IsArc ? ArcCutter(c, f.Base, f.YMin, f.YMax, p) : WallLean.Leaned(m, wall, Cutter(f, p));
    }

    /// <summary>Every cut tool one opening contributes on a frame it was read against.</summary>
    public static List<(Placed Opening, Solid Cutter)> Cutters(
        IModelView m, Entity wall, WallFrame f, Placed p)
    {
        var all = new List<(Placed, Solid)>();
        if (Cutter(f, p) is { } c) all.Add((p, c));
        // A straight wall's door or window also cuts room for its dressings.
        if (p.Spec is not null && p.Fill is not null && !PathCurve.Of(wall).IsArc)
        {
            var dressing = new Dressing(m, wall, f, p,
                p.Spec, p.Fill.Bool("flipHand") ? -1 : 1, p.Fill.Bool("flipSide") ? -1 : 1,
                BayWindows.Projecting(p.Spec)).WithPlaced(p);
            all.AddRange(dressing.Cutters());
        }
        return all;
    }

    /// <summary>A straight host's cut in its own frame: the shaped outline where the
    /// joinery or the bare opening has one, else the rectangle.</summary>
    public static Solid? Cutter(WallFrame f, Placed p)
    {
        // A bare opening with a shape borrows a default window spec only to carry that shape.
        JoinerySpec? spec = p.Spec ?? (p.Shape is { } shape
            ? BareSpec with { Shape = shape }
            : null);
        // A shaped spec is cut at the placed size, which may be the hole's larger margin size, not
        // the joinery's.
        if (spec is not null && JoineryShapes.Shaped(spec))
        {
            var shaped = spec with { Width = p.Width, Height = p.Height };
            var near = f.YMin - 0.05;
            return Prism.Extrude(JoineryShapes.Outline(shaped, 0, 0).Select(q => f.At(p.Along + q.X, near, p.Sill + q.Y)).ToList(),
                null, f.At(0, f.YMax + 0.05, 0) - f.At(0, near, 0), "opening");
        }
        var u0 = p.Along - p.Width / 2;
        var u1 = p.Along + p.Width / 2;
        var y0 = f.YMin - 0.05;
        var y1 = f.YMax + 0.05;
        return Prism.ExtrudeFootprint(new[]
        {
            f.Start + f.Dir * u0 + f.Left * y0,
            f.Start + f.Dir * u1 + f.Left * y0,
            f.Start + f.Dir * u1 + f.Left * y1,
            f.Start + f.Dir * u0 + f.Left * y1,
        }, f.Base + p.Sill, p.Height, "opening");
    }

    /// <summary>The material a type names for one part role, when the model has it.</summary>
    public static string? MaterialOfPart(IModelView m, JoinerySpec spec, string role)
        => spec.Materials?.Of(role) is { Length: > 0 } name && Materials.Find(m, name.Trim()) is { } e ? e.Id : null;

    /// <summary>One named material, created with its colour and look on first use.</summary>
    public static string EnsureMaterial(IEdit edit, string name, string color, JsonObject? look = null)
    {
        // An existing material is returned by name and keeps its own colour and look.
        if (Materials.Find(edit.Model, name) is { } existing) return existing.Name;
        var attrs = new JsonObject { ["color"] = color };
        foreach (var (key, node) in look ?? new JsonObject()) attrs[key] = node?.DeepClone();
        edit.Add(new Entity(edit.NewId(), "IfcMaterial", name, attrs));
        return name;
    }

    /// <summary>The look every glazed type carries: a translucent, specular tint.</summary>
    public static JsonObject GlassLook() => new()
        { ["roughness"] = 0.05, ["transparency"] = 0.6, ["transmission"] = BareWidth, ["ior"] = 1.52 };

    /// <summary>The role materials every new type gets, under shared names; a spec that
    /// already names its materials is left as it is.</summary>
    public static JoinerySpec WithDefaultMaterials(IEdit edit, JoinerySpec spec)
    {
        // A spec naming its own materials is returned untouched and creates none.
        if (spec.Materials is not null) return spec;
        var door = spec.IsDoor;
        var frame = Use(door ? "Door frame" : "Window frame", spec.Colors.Frame, new JsonObject { ["roughness"] = 0.4 });
        var glass = Use("Glass", spec.Colors.Glass, GlassLook());
        var hardware = Use("Hardware", spec.Hardware?.Color ?? HandleColor["handle"], new JsonObject
        {
            ["roughness"] = 0.35, ["metalness"] = 1,
        });
        var leaf = door ? Use("Door leaf", spec.Colors.Leaf, new JsonObject
        {
            ["roughness"] = 0.6, ["texture"] = "wood",
        }) : null;
        var board = door ? null : Use("Window board", HandleColor["board"], new JsonObject { ["roughness"] = 0.5 });
        return spec with { Materials = new(frame, glass, leaf, hardware, board) };

        string Use(string name, string color, JsonObject? look = null) => EnsureMaterial(edit, name, color, look);
    }

    /// <summary>A bare opening's plan and elevation outline on a straight wall; other hosts
    /// and openings with their own contour go through <see cref="OutlineGeometry"/>.</summary>
    public static ElementGeometry? BareGeometry(Entity opening, IModelView m, IServices? services = null)
    {
        if (FillOf(m, opening.Id) is not null || WallOf(m, opening.Id) is not { } wall) return null;
        // A contour, or a host other than IfcWall, goes to the outline drawing.
        if (opening.Attrs["contour"] is null && wall.Class == "IfcWall")
        {
            var placed = Place(m, opening);
            var f = FrameOf(m, wall, placed.Along);
            var pts = new List<Vec2>
            {
                f.At(placed.Along - placed.Width / 2, f.YMin, 0).Xy,
                f.At(placed.Along + placed.Width / 2, f.YMin, 0).Xy,
                f.At(placed.Along + placed.Width / 2, f.YMax, 0).Xy,
                f.At(placed.Along - placed.Width / 2, f.YMax, 0).Xy,
            };
            // The elevation outline stands on the wall's centre line.
            var centre = f.Centre;
            var sill = placed.Sill;
            var span = new List<Vec3>
            {
                f.At(placed.Along - placed.Width / 2, centre, sill),
                f.At(placed.Along + placed.Width / 2, centre, sill),
                f.At(placed.Along + placed.Width / 2, centre, sill + placed.Height),
                f.At(placed.Along - placed.Width / 2, centre, sill + placed.Height),
                f.At(placed.Along - placed.Width / 2, centre, sill),
            };
            return new(Array.Empty<GeometryPart>(),
                new[] { new PlanItem("hit", true, pts, 0, 2) },
                new[]
                {
                    f.At(placed.Along - placed.Width / 2, centre, 0).Xy,
                    f.At(placed.Along + placed.Width / 2, centre, 0).Xy,
                    f.At(placed.Along, centre, 0).Xy,
                },
                null, null, new IReadOnlyList<Vec3>[] { span }, "#b5532d");
        }
        return OutlineGeometry(opening, wall, m, services);
    }

    /// <summary>A bare opening drawn off its host's hole contour where there is one, else
    /// off the plan hull of the first void shape a service supplies.</summary>
    private static ElementGeometry? OutlineGeometry(Entity opening, Entity host, IModelView m, IServices? services)
    {
        var rings = Slabs.HoleContour(m, opening);
        // Fewer than three ring points make no area, so the void shape is tried instead.
        if (rings.Count >= 3)
        {
            var z = host.Class == "IfcSlab" ? Slabs.Top(m, host) : Spatial.Elevation(m, host);
            return new(Array.Empty<GeometryPart>(),
                new[] { new PlanItem("hit", false, rings.Append(rings[0]).ToArray(), 0, 2) },
                null, null, null,
                new IReadOnlyList<Vec3>[]
                {
                    rings.Select(q => new Vec3(q.X, q.Y, z)).Append(new Vec3(rings[0].X, rings[0].Y, z)).ToList(),
                },
                "#b5532d");
        }
        var shape = services?.All<IVoidShapes>().Select(v => v.Shape(opening, m))
            .FirstOrDefault(s => s?.Vertices is { Length: > 0 });
        if (shape is null)
            return null;
        var hull = Polygon2.ConvexHull(shape.Vertices.Select(v => v.Xy));
        // A hull of under three points draws nothing.
        if (hull.Length < 3) return null;
        return new(Array.Empty<GeometryPart>(),
            new[] { new PlanItem("hit", true, hull, 0, 2) },
            null);
    }

    /// <summary>One fill's three-D parts and plan, following its wall's lean.</summary>
    public static ElementGeometry FillGeometry(Entity fill, IModelView m)
        => WallLean.Follow(m, fill, PlumbFillGeometry(fill, m));

    private static ElementGeometry PlumbFillGeometry(Entity fill, IModelView m)
    {
        if (CurtainCells.SeatOf(m, fill) is { } seat) return CurtainDoorGeometry(fill, m, seat);
        var spec = SpecOf(m, fill.Id);
        var opening = OpeningOf(m, fill.Id);
        var wall = opening is null ? null : WallOf(m, opening.Id);
        if (spec is null || opening is null || wall is null)
            return new(Array.Empty<GeometryPart>(), null, null,
                new[] { "A door or window needs its type and its opening in a wall." });
        var placed = Place(m, opening);
        var f = FrameOf(m, wall, placed.Along);
        int sx = fill.Bool("flipHand") ? -1 : 1;
        int sy = fill.Bool("flipSide") ? -1 : 1;
        var parts = new List<GeometryPart>();
        var dressing = new Dressing(m, wall, f, placed,
            spec, sx, sy, BayWindows.Projecting(spec));
        // A projecting bay draws all its own parts and plan; the dressing passes only its reveals.
        if (BayWindows.Projecting(spec))
            return BayGeometry(fill, m, spec, wall, f, placed, sx, sy, dressing);
        var openMode = fill.Str("openMode") ?? "auto";
        // Boxes a dressing replaces, a sill board or a threshold rail, are left out so they are
        // not drawn twice.
        parts.AddRange(BodyParts(m, spec, Joinery.Boxes(spec, openMode == "open")
                .Where(b => !dressing.Replaces(b)),
            (x, y, z) => f.At(placed.Along + sx * x, f.Centre - sy * y, placed.FillSill + z)));
        parts.AddRange(dressing.Parts());
        return new(parts, Symbol(spec, f, placed, sx, sy, !dressing.Curved, Joinery.WindowSwing(m), openMode,
            CutOverSill(wall, placed, PlanCut)),
            new[] { f.At(placed.Along, f.Centre, 0).Xy });
    }

    /// <summary>A plan cut's height above the fill's own sill.</summary>
    private static double CutOverSill(Entity wall, Placed placed, double cut)
        => cut - wall.Num("baseOffset") - placed.FillSill;

    /// <summary>One fill's plan at a given cut height, following its wall's lean; null where
    /// the plain symbol stands.</summary>
    public static IReadOnlyList<PlanItem> FillPlanAt(Entity fill, IModelView m, double cut)
        => WallLean.FollowPlan(m, fill, PlumbFillPlanAt(fill, m, cut), cut);

    private static IReadOnlyList<PlanItem>? PlumbFillPlanAt(Entity fill, IModelView m, double cut)
    {
        // A curtain wall door keeps its plain symbol.
        if (CurtainCells.SeatOf(m, fill) != null) return null;
        var spec = SpecOf(m, fill.Id);
        var opening = OpeningOf(m, fill.Id);
        var wall = opening is null ? null : WallOf(m, opening.Id);
        if (spec is null || opening is null || wall is null) return null;
        var placed = Place(m, opening);
        var f = FrameOf(m, wall, placed.Along);
        int sx = fill.Bool("flipHand") ? -1 : 1;
        int sy = fill.Bool("flipSide") ? -1 : 1;
        var cutZ = CutOverSill(wall, placed, cut);
        if (BayWindows.Projecting(spec)) return BayPlan(spec, wall, f, placed, sx, sy, cutZ);
        // A cut under the sill or over the head cuts nothing: the fill is seen overhead, or below the cut.
        if (cutZ < 0 || cutZ > spec.Height)
            return [.. Symbol(spec, f, placed, sx, sy, !PathCurve.Of(wall).IsArc, Joinery.WindowSwing(m), fill.Str("openMode") ?? "auto", cutZ)
                .Select(i => i.Kind == "hit" ? i : i with { Kind = cutZ < 0 ? "overhead" : "symbol" })];
        // Only a straight wall's dressed fill changes with the cut height.
        if (PathCurve.Of(wall).IsArc
            || !DressingPlan(spec, f.YMax - f.YMin, cutZ).Any()) return null;
        return Symbol(spec, f, placed, sx, sy, true, Joinery.WindowSwing(m),
            fill.Str("openMode") ?? "auto", cutZ);
    }

    /// <summary>A type's joinery boxes as one part per role, mapped onto the wall.</summary>
    private static IEnumerable<GeometryPart> BodyParts(IModelView m, JoinerySpec spec,
        IEnumerable<JoineryBox> boxes, Func<double, double, double, Vec3> map)
    {
        foreach (var pieces in boxes.GroupBy(b => b.Role))
        {
            var solids = pieces.Select(b => Box(b, map)).OfType<Solid>().ToList();
            if (solids.Count == 0) continue;
            var material = MaterialOfPart(m, spec, pieces.Key);
            yield return new(pieces.Key, RoleColor(m, spec, pieces.Key, material), Combine(solids, pieces.Key), material, pieces.Key);
        }
    }

    private static ElementGeometry CurtainDoorGeometry(Entity fill, IModelView m, CurtainCells.DoorSeat seat)
    {
        if (seat.Problem is not null || seat.Spec is not { } spec)
            return new(Array.Empty<GeometryPart>(), null, null,
                new[] { seat.Problem ?? "A door needs its door type." });
        var f = seat.Frame;
        var placed = seat.Placed;
        int sx = fill.Bool("flipHand") ? -1 : 1;
        int sy = fill.Bool("flipSide") ? -1 : 1;
        var openMode = fill.Str("openMode") ?? "auto";
        var parts = new List<GeometryPart>();
        parts.AddRange(BodyParts(m, spec, Joinery.Boxes(spec, openMode == "open"),
            (x, y, z) => f.At(placed.Along + sx * x, f.Centre - sy * y, placed.FillSill + z)));
        return new(new List<GeometryPart>(parts),
            Symbol(spec, f, placed, sx, sy, false, Joinery.WindowSwing(m), openMode, PlanCut - placed.FillSill), new[] { f.At(placed.Along, f.Centre, 0).Xy });
    }

    /// <summary>One role's colour: its material's where it has one, else the type's own.</summary>
    private static string RoleColor(IModelView m, JoinerySpec spec, string role, string? material)
        => material is not null ? Materials.ColorOf(m, material) : role switch
        {
            "glass" => spec.Colors.Glass,
            "leaf" => spec.Colors.Leaf,
            "handle" or "hardware" => spec.Hardware?.Color ?? HandleColor["handle"],
            _ => HandleColor.GetValueOrDefault(role, spec.Colors.Frame),
        };

    /// <summary>A projecting bay's parts, with its own plan and its outline's snap points.</summary>
    private static ElementGeometry BayGeometry(Entity fill, IModelView m, JoinerySpec spec, Entity wall,
        WallFrame f, Placed placed, int sx, int sy, Dressing? dressing)
    {
        var t = f.YMax - f.YMin;
        // The wall's base below the fill's sill.
        var baseZ = -(placed.FillSill + wall.Num("baseOffset"));
        var faces = BayWindows.Faces(spec, t / 2);
        var parts = new List<GeometryPart>();
        foreach (var pieces in BayWindows.Pieces(spec, t, baseZ).GroupBy(x => x.Key))
        {
            var solids = pieces.Select(x => BayWindows.Make(x, faces,
                (x1, y, z) => f.At(placed.Along + sx * x1, f.Centre - sy * y, placed.FillSill + z))).OfType<Solid>()
                .ToList();
            if (solids.Count == 0) continue;
            var first = pieces.First();
            string? material;
            // A bay piece takes its own named material, else the type's frame or board.
            if (first.Key.StartsWith("bay:", StringComparison.Ordinal))
            {
                material = first.Material is { Length: > 0 } name
                    ? Materials.Find(m, name.Trim())?.Id
                    : null;
                // Bay side and seat without their own material fall back to the type's frame and
                // board.
                material ??= first.Key is "bay:side" or "bay:seat"
                    ? MaterialOfPart(m, spec, first.Key == "bay:seat" ? "board" : "frame")
                    : null;
            }
            else material = MaterialOfPart(m, spec, first.Key);
            var paint = first.Key switch
            {
                "bay:seat" => HandleColor["board"],
                "bay:sill" => "#b8b8b8",
                "bay:base" or "bay:corbels" => "#c9c3b6",
                "bay:head" => "#6f7378",
                "bay:flashing" => "#9a9fa6",
                "bay:side" => spec.Colors.Frame,
                _ => null,
            };
            // Non-bay keys use role colours; bay keys use the material's colour, else a named
            // default, else the fixed paint, which all bay keys reach have.
            var color = !first.Key.StartsWith("bay:", StringComparison.Ordinal)
                ? RoleColor(m, spec, first.Key, material)
                : material is null
                    ? first.Material is { Length: > 0 } banded
                        ? Materials.DefaultColor(banded)
                        : paint!
                    : Materials.ColorOf(m, material);
            parts.Add(new(first.Name, color, Combine(solids, first.Key), material, first.Key));
        }
        if (dressing is not null) parts.AddRange(dressing.Parts());
        var outline = BayWindows.Line(spec, t / 2);
        return new(parts, BayPlan(spec, wall, f, placed, sx, sy, CutOverSill(wall, placed, PlanCut)),
            new[] { f.At(placed.Along, f.Centre, 0).Xy }
                .Concat(outline.Select(q => mirror(q.X, q.Y))).ToList());

        Vec2 mirror(double x, double y)
            => f.Start + f.Dir * (placed.Along + sx * x) + f.Left * (f.Centre - sy * y);
    }

    /// <summary>A projecting bay's plan: its opening, its outline, the jambs, and its pieces
    /// at the cut.</summary>
    private static List<PlanItem> BayPlan(JoinerySpec spec, Entity wall, WallFrame f,
        Placed placed, int sx, int sy, double cutOverSill)
    {
        var t = f.YMax - f.YMin;
        var baseZ = -(placed.FillSill + wall.Num("baseOffset"));
        Vec2 mirror(double x, double y)
            => f.Start + f.Dir * (placed.Along + sx * x) + f.Left * (f.Centre - sy * y);
        var items = new List<PlanItem>();
        var half = spec.Width / 2;
        items.Add(new("hit", true, new[]
        {
            mirror(-half, -t / 2), mirror(half, -t / 2), mirror(half, t / 2), mirror(-half, t / 2),
        }, 0, 2));
        var outline = BayWindows.Line(spec, t / 2);
        items.Add(new("hit", true, outline.Select(q => mirror(q.X, q.Y)).ToList(), 0, 2));
        items.Add(new("symbol", false, new[] { mirror(-half, -t / 2), mirror(-half, t / 2) }, 0, 2));
        items.Add(new("symbol", false, new[] { mirror(half, -t / 2), mirror(half, t / 2) }, 0, 2));
        foreach (var (key, dashed, pts) in BayWindows.Plan(spec, t, baseZ, cutOverSill))
            items.Add(new(key, dashed, pts.Select(q => mirror(q.X, q.Y)).ToList(), 0, 2));
        return items;
    }

    /// <summary>A surround of width <paramref name="w"/> around the opening's outline, from
    /// <paramref name="y0"/> to <paramref name="y1"/> across the wall: a ring for a ringed
    /// shape, else a band open at the sill.</summary>
    public static JoineryBox SurroundOutline(JoinerySpec s, double w, double y0, double y1)
    {
        // A ringed shape is a closed ring with the opening as its hole; others are a band open at
        // the sill.
        if (JoineryShapes.Ringed(s))
            return JoineryShapes.Prism("surround", JoineryShapes.Outline(s, -w), y0, y1) with
            {
                Holes = [JoineryShapes.Outline(s, 0)],
            };
        var half = s.Width / 2;
        var band = new List<Vec2> { new(half + w, 0) };
        // The first and last outline points are dropped on both runs, so the band's ends are the
        // explicit points at height zero.
        band.AddRange(JoineryShapes.Outline(s, -w, 0).Skip(1).SkipLast(1));
        band.Add(new(-half - w, 0));
        band.Add(new(-half, 0));
        band.AddRange(JoineryShapes.Outline(s, 0, 0).Skip(1).SkipLast(1).Reverse());
        band.Add(new(half, 0));
        return JoineryShapes.Prism("surround", band, y0, y1);
    }

    /// <summary>The quantities of a door or window's dressings as name, value and unit,
    /// a projecting bay's own first.</summary>
    public static IEnumerable<(string, double, string)> DetailQuantities(IModelView m, Entity fill)
    {
        var spec = SpecOf(m, fill.Id);
        if (spec is null || OpeningOf(m, fill.Id) is not { } opening || WallOf(m, opening.Id) is not { } wall)
            yield break;
        var placed = Place(m, opening);
        var f = FrameOf(m, wall, placed.Along);
        // Bay quantities come first, then those of the dressing parts.
        if (BayWindows.Projecting(spec))
            foreach (var quantity in BayWindows.Quantities(spec, f.YMax - f.YMin))
                yield return quantity;
        // On a curved wall the dressings are measured along the arc.
        var arc = PathCurve.Of(wall).IsArc
            ? new Dressing(m, wall, f, placed, spec, fill.Bool("flipHand") ? -1 : 1, fill.Bool("flipSide") ? -1 : 1,
                BayWindows.Projecting(spec))
            : null;
        // Quantities are read off the built parts, so only dressings actually drawn are measured.
        var parts = (FillGeometry(fill, m)?.Parts ?? Array.Empty<GeometryPart>()).Where(x => x.Key is { } key
            && (key.StartsWith("reveal", StringComparison.Ordinal) || key.StartsWith("sill", StringComparison.Ordinal)
                || key is "surround" or "threshold" or "shutters" or "grille" or "windowbox" or "canopy"));
        foreach (var part in parts)
        {
            double w = spec.Width, h = spec.Height, t = f.YMax - f.YMin;
            var details = spec.Details ?? new JoineryDetails(null, null, null, null, null, null, null, null, null, null, null, null);
            switch (part.Key)
            {
                case "reveal:outside":
                    yield return ("RevealAreaOutside", arc?.RevealArea(true)
                        ?? (2 * h + w) * Math.Max(0, t / 2 - (spec.Frame.Offset + spec.Frame.Depth / 2)), "AREA");
                    break;
                case "reveal:inside":
                    yield return ("RevealAreaInside", arc?.RevealArea(false)
                        ?? (2 * h + w) * Math.Max(0, spec.Frame.Offset - spec.Frame.Depth / 2 + t / 2), "AREA");
                    break;
                case "sill:inside":
                    var insideLength = w + 2 * (details.SillInside?.Overhang ?? 0);
                    yield return ("SillInsideLength", arc?.AlongArc(insideLength, arc.YIntFace) ?? insideLength, "LENGTH");
                    break;
                case "sill:outside":
                    var outsideLength = w + 2 * (details.SillOutside?.Overhang ?? 0);
                    yield return ("SillOutsideLength", arc?.AlongArc(outsideLength, arc.YExtFace) ?? outsideLength, "LENGTH");
                    break;
                case "surround":
                    var border = details.Surround?.Width ?? 0;
                    var withSill = (details.Surround?.Sill ?? false) && !spec.IsDoor;
                    // The surround's outer area less the hole; a window sill band adds one more
                    // border height. Example: w 1, h 2, border 0.1, no sill: 1.2 × 2.1 − 2 = 0.52.
                    var surroundArea = (w + 2 * border) * (h + border + (withSill ? border : 0)) - w * h;
                    yield return ("SurroundArea", arc?.AlongArc(surroundArea, arc.YExtFace) ?? surroundArea, "AREA");
                    break;
                case "threshold":
                    var (across0, across1) = details.Threshold?.Across(spec, t) ?? (0, 0);
                    yield return ("ThresholdLength", arc?.AlongArc(w, (across0 + across1) / 2) ?? w, "LENGTH");
                    break;
                case "shutters":
                    yield return ("ShutterArea",
                        (w + 2 * (details.Shutters?.Overlap ?? 0)) * (details.Shutters?.Height ?? h), "AREA");
                    break;
                case "grille":
                    // The overlap counts only for an outside or inside grille.
                    var overlap = details.Grille?.Side is "outside" or "inside" ? details.Grille!.Overlap : 0;
                    yield return ("GrilleArea", (w + 2 * overlap) * (h + 2 * overlap), "AREA");
                    break;
                case "windowbox":
                    yield return ("WindowBoxLength", details.WindowBox?.Width ?? w, "LENGTH");
                    break;
                case "canopy":
                    yield return ("CanopyArea",
                        (w + 2 * (details.Canopy?.Overhang ?? 0)) * (details.Canopy?.Projection ?? 0), "AREA");
                    break;
            }
        }
    }

    /// <summary>One joinery box as a solid through <paramref name="map"/>: a member's
    /// outline extruded along it, a profile extruded across, or a plain box.</summary>
    internal static Solid Box(JoineryBox b, Func<double, double, double, Vec3> map)
    {
        var member = b.Member;
        if (member is not null)
        {
            // An upright member is extruded up its height, a lying one along its length.
            var extrusion = member.Upright
                ? map(0, 0, b.Max.Z) - map(0, 0, b.Min.Z)
                : map(b.Max.X, 0, 0) - map(b.Min.X, 0, 0);
            Vec3 OnMember(Vec2 q)
            {
                var (u, v) = member.On(b, q);
                return member.Upright ? map(u, v, b.Min.Z) : map(b.Min.X, v, u);
            }
            return Prism.Extrude(member.Outline.Outer.Select(OnMember).ToList(),
                member.Outline.Holes.Select(h => (IReadOnlyList<Vec3>)h.Select(OnMember).ToList()).ToList(),
                extrusion, b.Role);
        }
        if (b.Profile is { Count: >= 3 } profile)
        {
            var depth = map(0, b.Max.Y, 0) - map(0, b.Min.Y, 0);
            var holes = b.Holes?.Select(h => (IReadOnlyList<Vec3>)h.Select(q => map(q.X, b.Min.Y, q.Y)).ToList()).ToList();
            return Prism.Extrude(profile.Select(q => map(q.X, b.Min.Y, q.Y)).ToList(), holes, depth, b.Role);
        }
        var corners = new[]
        {
            map(b.Min.X, b.Min.Y, b.Min.Z), map(b.Max.X, b.Min.Y, b.Min.Z),
            map(b.Max.X, b.Max.Y, b.Min.Z), map(b.Min.X, b.Max.Y, b.Min.Z),
            map(b.Min.X, b.Min.Y, b.Max.Z), map(b.Max.X, b.Min.Y, b.Max.Z),
            map(b.Max.X, b.Max.Y, b.Max.Z), map(b.Min.X, b.Max.Y, b.Max.Z),
        };
        var foot = new[] { corners[0], corners[1], corners[2], corners[3] }.Select(v => v.Xy).ToList();
        // The footprint is turned counter-clockwise when a mirror flips it, so the extruded faces
        // point outward.
        if (Polygon2.SignedArea(foot) < 0) foot.Reverse();
        return Prism.ExtrudeFootprint(foot, corners[0].Z, corners[4].Z - corners[0].Z, b.Role);
    }

    /// <summary>Several solids as one, their vertices and faces side by side.</summary>
    public static Solid Combine(IReadOnlyList<Solid> solids, string tag)
    {
        // A single solid is returned as is, so its own tag stays.
        if (solids.Count == 1) return solids[0];
        var vertices = new List<Vec3>();
        var faces = new List<Face>();
        foreach (var solid in solids)
        {
            var offset = vertices.Count;
            vertices.AddRange(solid.Vertices);
            foreach (var face in solid.Faces)
            {
                var holes = new int[face.Holes.Length][];
                for (int j = 0; j < holes.Length; j++) holes[j] = Shift(face.Holes[j], offset);
                // Face indices are shifted by the vertices already added, keeping each solid's
                // faces on its own points.
                faces.Add(face with { Outer = Shift(face.Outer, offset), Holes = holes });
            }
        }
        return new Solid(vertices.ToArray(), faces.ToArray(), tag);
    }

    private static int[] Shift(int[] loop, int by)
    {
        var shifted = new int[loop.Length];
        for (int i = 0; i < loop.Length; i++) shifted[i] = loop[i] + by;
        return shifted;
    }

    /// <summary>The window dressings in plan: each run of touching pieces as a rectangle,
    /// heavy where the cut passes through it, a symbol below the cut, overhead above.</summary>
    public static IEnumerable<(string, double, double, double, double)> DressingPlan(JoinerySpec spec, double thickness, double cutZ)
    {
        foreach (var piece in WindowDressings.Pieces(spec, WindowDressings.Of(spec, thickness)))
        {
            var boxes = piece.Boxes
                .Select(b => (X0: b.Min.X, X1: b.Max.X, Y0: b.Min.Y, Y1: b.Max.Y, Z0: b.Min.Z, Z1: b.Max.Z))
                .ToList();
            if (piece.Swept is { } swept)
                boxes.Add((swept.Item1, swept.Item2,
                    swept.Item3.Min(q => q.Item1), swept.Item3.Max(q => q.Item1),
                    swept.Item3.Min(q => q.Item2), swept.Item3.Max(q => q.Item2)));
            if (boxes.Count == 0) continue;
            foreach (var run in Runs(boxes))
            {
                var z0 = run.Min(b => b.Z0);
                var z1 = run.Max(b => b.Z1);
                // A run the cut passes through is heavy; one wholly below is a symbol; one wholly
                // above is overhead.
                var weight = z0 <= cutZ && z1 >= cutZ ? "heavy" : z1 < cutZ ? "symbol" : "overhead";
                yield return (weight, run.Min(b => b.X0), run.Max(b => b.X1), run.Min(b => b.Y0), run.Max(b => b.Y1));
            }
        }
    }

    /// <summary>Boxes grouped, left to right, into runs that touch or nearly touch along x.</summary>
    internal static List<List<(double X0, double X1, double Y0, double Y1, double Z0, double Z1)>> Runs(
        List<(double X0, double X1, double Y0, double Y1, double Z0, double Z1)> boxes)
    {
        var runs = new List<List<(double X0, double X1, double Y0, double Y1, double Z0, double Z1)>>();
        foreach (var box in boxes.OrderBy(b => b.X0))
        {
            // A box within 20 mm of the current run's right end joins it, so near-touching pieces
            // draw as one rectangle.
            if (runs.LastOrDefault() is { } last && box.X0 <= last.Max(x => x.X1) + 0.02)
            {
                last.Add(box);
                continue;
            }
            runs.Add([box]);
        }
        return runs;
    }

    /// <summary>A door or window's plan symbol: its opening, jambs, joinery strokes,
    /// threshold, and where dressed its sills and dressings at the cut.</summary>
    private static List<PlanItem> Symbol(JoinerySpec spec, WallFrame f, Placed p, int sx, int sy, bool dressed,
        string windowSwing, string openMode, double cutOverSill)
    {
        Vec2 at(double x, double y)
            => f.Start + f.Dir * (p.Along + sx * x) + f.Left * (f.Centre - sy * y);
        List<Vec2> mapped(IEnumerable<Vec2> pts) => pts.Select(q => at(q.X, q.Y)).ToList();
        var items = new List<PlanItem>();
        var half = spec.Width / 2;
        var t = f.YMax - f.YMin;
        items.Add(new("hit", true, new[] { at(-half, -t / 2), at(half, -t / 2), at(half, t / 2), at(-half, t / 2) }, 0, 2));
        items.Add(new("symbol", false, new[] { at(-half, -t / 2), at(-half, t / 2) }, 0, 2));
        items.Add(new("symbol", false, new[] { at(half, -t / 2), at(half, t / 2) }, 0, 2));
        // Joinery strokes are drawn at three levels, each on its own level.
        foreach (var level in new[] { 0, 1, 2 })
            foreach (var stroke in JoinerySymbols.Plan(spec, null, windowSwing, level, p.FillSill, openMode, dressed))
                items.Add(new(stroke.Weight == "cut" ? "heavy" : stroke.Dashed ? "dashed" : "symbol",
                    stroke.Closed, mapped(stroke.Pts), level, level));
        foreach (var stroke in JoinerySymbols.ThresholdPlan(spec, t))
            items.Add(new("symbol", true, mapped(stroke.Pts), 1, 2));
        if (dressed)
        {
            foreach (var stroke in JoinerySymbols.SillsPlan(spec, t, false))
                items.Add(new("symbol", true, mapped(stroke.Pts), 2, 2));
            if (spec.SillsInPlan.GetValueOrDefault())
                foreach (var stroke in JoinerySymbols.SillsPlan(spec, t, true))
                    items.Add(new("symbol", true, mapped(stroke.Pts), 1, 1));
            foreach (var (weight, x0, x1, y0, y1) in DressingPlan(spec, t, cutOverSill))
                items.Add(new(weight, true, new[] { at(x0, y0), at(x1, y0), at(x1, y1), at(x0, y1) }, 2, 2));
        }
        return items;
    }

    /// <summary>A door or window's dressings (reveals, sills, surround, threshold and the
    /// window dressings) as parts, and the extra cuts they make in the wall; straight or
    /// along a curved wall.</summary>
    private sealed class Dressing
    {
        private readonly IModelView _m;
        private readonly JoinerySpec _spec;
        private readonly JoineryDetails _d;
        private readonly Func<double, double, double, Vec3> _map;
        private readonly double _t;
        private readonly double _yFE;
        private readonly double _yFI;
        private readonly (double Thickness, string? Material)[] _finish;
        private readonly PathCurve? _arc;
        private readonly WallFrame _f;
        private readonly double _along;
        private readonly double _z;
        private readonly int _sx;
        private readonly int _sy;
        private Placed _placed;

        public Dressing(IModelView m, Entity wall, WallFrame f, Placed p, JoinerySpec spec, int sx, int sy,
            bool revealOnly = false)
        {
            _m = m;
            var curve = PathCurve.Of(wall);
            _arc = curve.IsArc ? curve : null;
            _f = f;
            _along = p.Along;
            // Parts are made relative to the fill's own sill, in absolute height.
            _z = f.Base + p.FillSill;
            _sx = sx;
            _sy = sy;
            // A projecting bay keeps only its reveals here.
            if (revealOnly)
                spec = spec with
                {
                    Details = new JoineryDetails(spec.Details?.Reveal, null, null, null, null, null, null, null, null, null, null, null),
                };
            _spec = spec;
            _d = spec.Details ?? new JoineryDetails(null, null, null, null, null, null, null, null, null, null, null, null);
            _map = (x, y, z) => f.At(p.Along + sx * x, f.Centre - sy * y, p.FillSill + z);
            _t = f.YMax - f.YMin;
            _yFE = spec.Frame.Offset + spec.Frame.Depth / 2;
            _yFI = spec.Frame.Offset - spec.Frame.Depth / 2;
            // A shaped opening gets no reveal finish either side.
            _finish = JoineryShapes.Shaped(spec)
                ? new (double, string?)[] { (0, null), (0, null) }
                : Finishes(m, wall, sy, _d.Reveal ?? new JoineryReveal("wall", null, 0.015));
        }

        private double YExt => _t / 2;
        private double YInt => -_t / 2;
        private double W => _spec.Width;
        private double H => _spec.Height;

        /// <summary>The reveal finish outside and inside: none, the named material, or the
        /// wall's own outer bands.</summary>
        private static (double Thickness, string? Material)[] Finishes(IModelView m, Entity wall, int sy, JoineryReveal r)
        {
            if (r.Mode == "none") return new (double, string?)[] { (0, null), (0, null) };
            if (r.Mode == "material")
            {
                var material = MaterialNamed(m, r.Material);
                return new (double, string?)[] { (Math.Max(0, r.Thickness), material), (Math.Max(0, r.Thickness), material) };
            }
            var bands = Walls.Section(m, wall).Where(b => b.To - b.From > 1e-9).ToList();
            if (bands.Count < 2) return new (double, string?)[] { (0, null), (0, null) };
            var low = bands.MinBy(b => b.From)!;
            var high = bands.MaxBy(b => b.To)!;
            // Flipping the side swaps which outer band finishes the outside reveal.
            var (outside, inside) = sy > 0 ? (low, high) : (high, low);
            return new[] { FaceFinish(outside), FaceFinish(inside) };
        }

        private static string? MaterialNamed(IModelView m, string? name)
            => string.IsNullOrWhiteSpace(name)
                ? null
                : m.OfClass("IfcMaterial").FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;

        private string ColorOf(string? materialId, string? name, string fallback)
            => materialId is not null
                ? Materials.ColorOf(_m, materialId)
                : string.IsNullOrWhiteSpace(name) ? fallback : Materials.DefaultColor(name);

        public bool Curved => _arc.HasValue;

        private Solid? Box(double x0, double x1, double y0, double y1, double z0, double z1, string role)
        {
            // Negated tests reject empty, inverted and NaN extents alike.
            if (!(x1 - x0 > 1e-6) || !(y1 - y0 > 1e-6) || !(z1 - z0 > 1e-6)) return null;
            if (_arc is not { } arc)
                return Openings.Box(new JoineryBox(role, new Vec3(x0, y0, z0), new Vec3(x1, y1, z1), null, null), _map);
            var (sa, sb) = Ordered(S(x0), S(x1));
            var (wa, wb) = Ordered(Wy(y0), Wy(y1));
            return Foot(arc.Band(_ => sa, _ => sb, wa, wb), z0, z1, role);
        }

        private static (double, double) Ordered(double a, double b) => a <= b ? (a, b) : (b, a);

        private double S(double x) => _along + _sx * x;

        private double Wy(double y) => _f.Centre - _sy * y;

        /// <summary>The across ordinate at station <paramref name="s"/> that keeps a face flat
        /// with the frame plane at <paramref name="y"/>.</summary>
        private double FlatWy(double s, double y)
        {
            var arc = _arc!.Value;
            var left = _f.Left;
            // The across ordinate is divided by the tangent's normal projection so the face stays
            // parallel to the frame plane at the middle station.
            return (Wy(y) - Vec2.Dot(arc.PointAt(s) - arc.PointAt(_along), left)) / Vec2.Dot(arc.TangentAt(s).Perp, left);
        }

        private Solid? Foot(IReadOnlyList<Vec2> footprint, double z0, double z1, string role)
        {
            // Degenerate footprints give no solid rather than a flat prism.
            if (footprint.Count < 3 || !(z1 - z0 > 1e-6) || !(Math.Abs(Polygon2.SignedArea(footprint)) > 1e-12))
                return null;
            return Prism.ExtrudeFootprint(Polygon2.EnsureCcw(footprint), _z + z0, z1 - z0, role);
        }

        /// <summary>The plan between a flat line and the wall's curved face.</summary>
        private List<Vec2> BetweenPlan(double x0, double x1, double yFlat, double yArc)
        {
            var arc = _arc!.Value;
            var (s0, s1) = Ordered(S(x0), S(x1));
            var plan = new List<Vec2> { arc.At(s0, FlatWy(s0, yFlat)), arc.At(s1, FlatWy(s1, yFlat)) };
            var face = arc.Line(s0, s1, Wy(yArc));
            // The face line is reversed so the flat edge and the face form one closed loop.
            face.Reverse();
            plan.AddRange(face);
            return plan;
        }

        private Solid? Between(double x0, double x1, double yFlat, double yArc, double z0, double z1, string role)
            => Math.Abs(x1 - x0) > 1e-6 ? Foot(BetweenPlan(x0, x1, yFlat, yArc), z0, z1, role) : null;

        private Solid? Jamb(double xb, int outward, double yFlat, double yArc, double t, double z0, double z1, string role)
        {
            var arc = _arc!.Value;
            var s = S(xb);
            var flat = arc.At(s, FlatWy(s, yFlat));
            var face = arc.At(s, Wy(yArc));
            var step = arc.TangentAt(s) * (_sx * outward * t);
            return Foot(new[] { flat, face, face + step, flat + step }, z0, z1, role);
        }

        /// <summary>A profile swept along the arc, its back taken at each station.</summary>
        private Solid? SweptArc(double x0, double x1, Func<double, IReadOnlyList<(double, double)>> profileAt, string role)
        {
            var arc = _arc!.Value;
            var (s0, s1) = Ordered(S(x0), S(x1));
            if (s1 - s0 < 1e-6) return null;
            return Lofts.Rings(arc.Stations(s0, s1)
                .Select(s => (IReadOnlyList<Vec3>)profileAt(BackAt(s))
                    .Select(q => arc.At(s, Wy(q.Item1)).At(_z + q.Item2)).ToList())
                .ToList(), role);
        }

        /// <summary>
        /// The outside sill's back at each station follows the flat frame plane, which moves off
        /// the curved face away from the middle.
        /// </summary>
        private double BackAt(double s) => _sy * (_f.Centre - FlatWy(s, _yFE));

        private IEnumerable<Solid?> ArcReveal(double t, double yFlat, double yArc, string role)
            => new[]
            {
                Jamb(-W / 2, -1, yFlat, yArc, t, 0, H + t, role),
                Jamb(W / 2, 1, yFlat, yArc, t, 0, H + t, role),
                Between(-W / 2, W / 2, yFlat, yArc, H, H + t, role),
            };

        /// <summary>A curved wall's reveal area outside or inside: both jambs and the head.</summary>
        public double RevealArea(bool outside)
        {
            var (flat, face) = outside ? (_yFE, YExt) : (_yFI, YInt);
            double Depth(double x)
            {
                var s = S(x);
                return Math.Abs(FlatWy(s, flat) - Wy(face));
            }
            // Jambs use the depth at each edge station; the head takes the plan area between flat
            // and face.
            return H * (Depth(-W / 2) + Depth(W / 2))
                   + Math.Abs(Polygon2.SignedArea(BetweenPlan(-W / 2, W / 2, flat, face)));
        }

        /// <summary>A length measured on the frame line, scaled to the arc at <paramref name="y"/>.</summary>
        public double AlongArc(double length, double y)
        {
            var arc = _arc!.Value;
            // Scales by the radius at y over the axis radius, so a length on an outer face grows.
            return length * (arc.At(_along, Wy(y)) - arc.Centre).Length / arc.Radius;
        }

        public double YExtFace => YExt;
        public double YIntFace => YInt;

        private Solid? Swept(double x0, double x1, IReadOnlyList<(double, double)> profile, string role)
        {
            if (x1 - x0 < 1e-6) return null;
            return Prism.Extrude(profile.Select(q => _map(x0, q.Item1, q.Item2)).ToList(),
                null, _map(x1, 0, 0) - _map(x0, 0, 0), role);
        }

        private bool SillInsideOn => _d.SillInside is { On: true };
        private bool SillOutsideOn => _d.SillOutside is { On: true };
        private bool ThresholdOn => _spec.IsDoor && _d.Threshold is { On: true };

        /// <summary>Whether a joinery box gives way to a dressing: the board to its sill, a
        /// door's bottom frame rail to its threshold.</summary>
        public bool Replaces(JoineryBox b)
        {
            // The board gives way on its own side: inside when its min y is negative.
            if (b.Role == "board" && (b.Min.Y < 0 ? SillInsideOn : SillOutsideOn)) return true;
            // Only a full-width bottom rail no higher than the threshold gives way.
            return ThresholdOn && b.Role == "frame" && b.Min.Z < 1e-9 && b.Max.Z <= _spec.Threshold + 1e-9
                   && b.Max.X - b.Min.X > W - _spec.Frame.Width * 2 - 1e-9;
        }

        /// <summary>The outside sill's sloped profile across the wall; as a cutter its top
        /// stays level.</summary>
        private IReadOnlyList<(double, double)> OutsideSillProfile(JoinerySill sill, double past, bool cutter = false,
            double? back = null)
        {
            var start = back ?? _yFE;
            var end = YExt + Math.Max(0, sill.Projection) + past;
            // The slope is clamped to 0–45°. Example: run 0.1 at 10° drops about 0.018.
            var drop = (end - start) * Math.Tan(Math.Clamp(sill.Slope, 0, 45) * Math.PI / 180);
            if (cutter && drop > 1e-9)
                return [(start, 0d), (end, 0d), (end, -drop - sill.Thickness), (start, -sill.Thickness)];
            return [(start, 0d), (end, -drop), (end, -drop - sill.Thickness), (start, -sill.Thickness)];
        }

        public IEnumerable<GeometryPart> Parts()
        {
            foreach (var (side, (thickness, material), y0, y1) in new[]
                     {
                         ("outside", _finish[0], _yFE, YExt),
                         ("inside", _finish[1], YInt, _yFI),
                     })
            {
                // A reveal with no finish, or under 1 mm deep, is skipped; Cutters uses the same
                // test.
                if (thickness <= 0 || y1 - y0 < 0.001) continue;
                var solids = (_arc.HasValue
                        ? ArcReveal(thickness, side == "outside" ? y0 : y1, side == "outside" ? y1 : y0, "reveal")
                        : new[]
                        {
                            Box(-W / 2 - thickness, -W / 2, y0, y1, 0, H + thickness, "reveal"),
                            Box(W / 2, W / 2 + thickness, y0, y1, 0, H + thickness, "reveal"),
                            Box(-W / 2, W / 2, y0, y1, H, H + thickness, "reveal"),
                        })
                    .OfType<Solid>().ToList();
                if (solids.Count > 0)
                    yield return new($"Reveal ({side})", ColorOf(material, null, "#e8e2d6"),
                        Combine(solids, "reveal"), material, "reveal:" + side);
            }
            if (SillInsideOn)
            {
                var sill = _d.SillInside!;
                var material = MaterialNamed(_m, sill.Material);
                var x0 = -W / 2 - sill.Overhang;
                var x1 = W / 2 + sill.Overhang;
                var front = YInt - Math.Max(0, sill.Projection);
                var solid = !_arc.HasValue
                    ? Box(x0, x1, front, _yFI, -sill.Thickness, 0, "sill")
                    : _yFI - front > 1e-6 ? Between(x0, x1, _yFI, front, -sill.Thickness, 0, "sill") : null;
                if (solid is not null)
                    yield return new("Sill (inside)", ColorOf(material, sill.Material, "#dcdcdc"), solid, material, "sill:inside");
            }
            if (SillOutsideOn)
            {
                var sill = _d.SillOutside!;
                var material = MaterialNamed(_m, sill.Material);
                var x0 = -W / 2 - sill.Overhang;
                var x1 = W / 2 + sill.Overhang;
                var solid = !_arc.HasValue
                    ? Swept(x0, x1, OutsideSillProfile(sill, 0), "sill")
                    : SweptArc(x0, x1, back => OutsideSillProfile(sill, 0, false, back), "sill");
                if (solid is not null)
                    yield return new("Sill (outside)", ColorOf(material, sill.Material, "#b8b8b8"), solid, material, "sill:outside");
            }
            if (_d.Surround is { On: true } surround)
            {
                // The surround is at least 10 mm wide and projects at least 5 mm.
                var w = Math.Max(0.01, surround.Width);
                var projection = Math.Max(0.005, surround.Projection);
                var material = MaterialNamed(_m, surround.Material);
                var bottom = surround.Sill && !_spec.IsDoor ? -w : 0;
                // A shaped surround on an arc wall is not drawn.
                if (JoineryShapes.Shaped(_spec) && !_arc.HasValue)
                {
                    var solids = new List<Solid>();
                    if (Openings.Box(SurroundOutline(_spec, w, YExt, YExt + projection), _map) is { } ring)
                        solids.Add(ring);
                    if (surround.Sill && !_spec.IsDoor && !JoineryShapes.Ringed(_spec)
                        && Box(-W / 2 - w, W / 2 + w, YExt, YExt + projection, -w, 0, "surround") is { } sillPiece)
                        solids.Add(sillPiece);
                    if (solids.Count > 0)
                        yield return new("Surround", ColorOf(material, surround.Material, "#e0d8c8"),
                            Combine(solids, "surround"), material, "surround");
                }
                else if (!JoineryShapes.Shaped(_spec))
                {
                    var solids = new[]
                    {
                        Box(-W / 2 - w, -W / 2, YExt, YExt + projection, bottom, H + w, "surround"),
                        Box(W / 2, W / 2 + w, YExt, YExt + projection, bottom, H + w, "surround"),
                        Box(-W / 2, W / 2, YExt, YExt + projection, H, H + w, "surround"),
                        surround.Sill && !_spec.IsDoor ? Box(-W / 2, W / 2, YExt, YExt + projection, -w, 0, "surround") : null,
                    }.OfType<Solid>().ToList();
                    if (solids.Count > 0)
                        yield return new("Surround", ColorOf(material, surround.Material, "#e0d8c8"),
                            Combine(solids, "surround"), material, "surround");
                }
            }
            if (ThresholdOn)
            {
                var threshold = _d.Threshold!;
                var material = MaterialNamed(_m, threshold.Material);
                var (y0, y1) = threshold.Across(_spec, _t);
                if (Box(-W / 2, W / 2, y0, y1, 0, Math.Max(0.005, threshold.Height), "threshold") is { } solid)
                    yield return new("Threshold", ColorOf(material, threshold.Material, "#8a8a8a"), solid, material, "threshold");
            }
            // Window dressings are drawn only on straight walls.
            if (!_arc.HasValue)
            {
                foreach (var piece in WindowDressings.Pieces(_spec, WindowDressings.Of(_spec, _t)))
                {
                    var material = MaterialNamed(_m, piece.Material);
                    var solids = piece.Boxes.Select(x => Openings.Box(x, _map)).OfType<Solid>().ToList();
                    if (piece.Swept is { } swept && Swept(swept.Item1, swept.Item2, swept.Item3, piece.Key) is { } sweep)
                        solids.Add(sweep);
                    if (solids.Count > 0)
                        yield return new(piece.Name, ColorOf(material, piece.Material, piece.Color),
                            Combine(solids, piece.Key), material, piece.Key);
                }
            }
        }

        /// <summary>The wall cuts the reveals and sills need beyond the opening itself.</summary>
        public IEnumerable<(Placed, Solid)> Cutters()
        {
            // Each reveal cut is pushed 50 mm outward past its wall face so it opens clean.
            foreach (var ((thickness, _), y0, y1, push) in new[]
                     {
                         (_finish[0], _yFE, YExt, 0.05),
                         (_finish[1], YInt, _yFI, -0.05),
                     })
            {
                if (thickness <= 0 || y1 - y0 < 0.001) continue;
                if (_arc.HasValue)
                {
                    foreach (var solid in push > 0
                                 ? ArcReveal(thickness, y0, y1 + push, "opening")
                                 : ArcReveal(thickness, y1, y0 + push, "opening"))
                        if (solid is not null) yield return (CutterPlace(0, thickness), solid);
                }
                else if ((push > 0
                             ? Box(-W / 2 - thickness, W / 2 + thickness, y0, y1 + push, 0, H + thickness, "opening")
                             : Box(-W / 2 - thickness, W / 2 + thickness, y0 + push, y1, 0, H + thickness, "opening"))
                         is { } cutter)
                    yield return (CutterPlace(0, thickness), cutter);
            }
            if (SillInsideOn)
            {
                var sill = _d.SillInside!;
                var x0 = -W / 2 - sill.Overhang;
                var x1 = W / 2 + sill.Overhang;
                var front = YInt - Math.Max(0, sill.Projection) - 0.05;
                var cutter = !_arc.HasValue
                    ? Box(x0, x1, front, _yFI, -sill.Thickness, 0, "opening")
                    : Between(x0, x1, _yFI, front, -sill.Thickness, 0, "opening");
                if (cutter is not null) yield return (CutterPlace(sill.Thickness, 0), cutter);
            }
            if (SillOutsideOn)
            {
                var sill = _d.SillOutside!;
                var x0 = -W / 2 - sill.Overhang;
                var x1 = W / 2 + sill.Overhang;
                var cutter = !_arc.HasValue
                    ? Swept(x0, x1, OutsideSillProfile(sill, 0.05, true), "opening")
                    : SweptArc(x0, x1, back => OutsideSillProfile(sill, 0.05, true, back), "opening");
                // On an arc the sill's back varies, so the furthest-back end is used to size the
                // drop reported below.
                var backMost = !_arc.HasValue ? _yFE : Math.Min(_yFE, Math.Min(BackAt(S(x0)), BackAt(S(x1))));
                if (cutter is not null)
                    yield return (CutterPlace(sill.Thickness + (YExt + sill.Projection + 0.05 - backMost)
                        * Math.Tan(Math.Clamp(sill.Slope, 0, 45) * Math.PI / 180), 0), cutter);
            }
        }

        public Dressing WithPlaced(Placed p)
        {
            // Mutates and returns this, so Cutters reports its placement from the last WithPlaced.
            _placed = p;
            return this;
        }

        /// <summary>A non-core outer band's finish: its material, at most 25 mm thick.</summary>
        internal static (double Thickness, string? Material) FaceFinish(Walls.Band b)
            => !b.Core && b.Material != null
                ? (Math.Min(0.025, Math.Abs(b.To - b.From)), b.Material)
                : (0, null);

        /// <summary>The placement a cutter reports: the fill's sill and height, widened below
        /// and above.</summary>
        private Placed CutterPlace(double below, double above)
            => _placed with
            {
                Sill = _placed.FillSill - below,
                Height = H + below + above,
                FillOffset = 0,
            };
    }
}
