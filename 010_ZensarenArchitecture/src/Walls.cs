using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Wall behaviour over the IFC wall entity. A wall is a core with layers to either
/// side: the material-layer set of its IfcWallType, laid across its thickness. This
/// covers a wall's run, its type and layout, flipping it, its per-layer section, its
/// plan frame for joins, its layout for the cutting pass, and the extensions of its
/// layers onto the slabs it meets. A wall without a layer set falls back to one
/// thickness.
/// </summary>
/// <remarks>
/// The wall is laid out against the layer set's AXIS2 reference line, so the band
/// positions are offsets across the wall from that line.
/// </remarks>
public static partial class Walls
{
    /// <summary>Storey height and square thickness of a new wall, in metres.</summary>
    public const double DefaultHeight = 3.0;
    public const double DefaultThickness = 0.25;
    private const double MinLength = 0.001;
    /// <summary>A floor or slab top within this of a wall's base or top counts as touching it.</summary>
    private const double FloorTouch = 0.005;

    /// <summary>Attribute key under which a wall records its layer ends.</summary>
    public const string LayerEndsKey = "layerEnds";

    /// <summary>A wall's plan run in its own units: from <c>start</c> to <c>end</c>.</summary>
    public static Vec2 Start(Entity w) => Point(w.Attrs["start"]!);
    public static Vec2 End(Entity w)   => Point(w.Attrs["end"]!);

    private static Vec2 Point(JsonNode n)
    {
        // A malformed or short point reads as the default vector rather than throwing.
        return n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            ? new Vec2(x, y)
            : default;
    }

    private static JsonArray Array(Vec2 p) => new(p.X, p.Y);

    /// <summary>Writes a wall's geometry attributes.</summary>
    public static JsonObject Attrs(Vec2 start, Vec2 end, double height, double baseOffset, double? thickness = null)
    {
        var o = new JsonObject
        {
            ["start"] = Array(start), ["end"] = Array(end),
            ["height"] = height, ["baseOffset"] = baseOffset
        };
        // Thickness is written only when given, so a typed wall carries no stored thickness.
        if (thickness is not null) o["thickness"] = thickness;   // legacy fallback only; a layer set overrides per band
        return o;
    }

    /// <summary>The height of <paramref name="wall"/>, as its top resolves it.</summary>
    public static double HeightOf(IModelView m, Entity wall) => WallTop.Height(m, wall);

    /// <summary>The wall's type in context (its unique IfcWallType), or null.</summary>
    public static Entity? TypeOf(IModelView m, string wallId) => Types.Of(m, wallId, "IfcWallType");

    /// <summary>The material-layer set the wall's type builds it from, or null.</summary>
    public static Entity? UsageOf(IModelView m, string wallId) => LayerSets.UsageOf(m, wallId);

    /// <summary>
    /// Adds a wall in a storey: stored as an IfcWall, contained in the storey,
    /// typed by <paramref name="type"/> (the context's default if not given),
    /// and joined to whatever it meets.
    /// </summary>
    public static Entity Add(IEdit edit, IPathElements paths, string storeyId, Vec2 start, Vec2 end,
        double height, double baseOffset, Entity? type, JoinStyle joinStyle = JoinStyle.Mitre)
    {
        var wall = AddUnjoined(edit, storeyId, start, end, height, baseOffset, type);
        Joins.Auto(edit, paths, wall.Id, joinStyle);
        // The wall is read again because joining may have replaced it.
        return edit.Model.Get(wall.Id)!;
    }

    /// <summary>
    /// Adds one <i>un</i>joined run between two points: stored, contained in its storey
    /// and typed, but not joined to what it meets. <paramref name="type"/> is the
    /// caller's once-fetched default type, or null to take the context's own.
    /// </summary>
    public static Entity AddUnjoined(IEdit edit, string storeyId, Vec2 start, Vec2 end,
        double height, double baseOffset, Entity? type)
    {
        // Two ends closer than 0.001 are treated as one point.
        if ((end - start).Length < MinLength) throw new CommandException("A wall needs two different points.");
        // The negated test also rejects a NaN height.
        if (!(height > 0)) throw new CommandException("A wall's height must be positive.");
        type ??= WallTypes.EnsureDefault(edit);
        var wall = new Entity(edit.NewId(), "IfcWall", type.Name,
            Attrs(start, end, height, baseOffset), "STANDARD");
        edit.Add(wall);
        Spatial.Contain(edit, storeyId, wall.Id);
        SetType(edit, wall, type);
        return wall;
    }

    /// <summary>
    /// Sets a wall's type: a wall still named after its old type takes the new type's
    /// name, then it is related to the type, laid out against it and its sweeps rebuilt.
    /// </summary>
    public static void SetType(IEdit edit, Entity wall, Entity type)
    {
        var oldType = TypeOf(edit.Model, wall.Id);
        // Only a wall whose name still equals its old type's name is renamed; a wall given its own
        // name keeps it.
        if (oldType is not null && oldType.Id != type.Id && edit.Model.Get(wall.Id) is { } here && here.Name == oldType.Name)
            edit.Replace(wall = here.With(name: type.Name));
        edit.Relate("IfcRelDefinesByType", type.Id, wall.Id);
        LayOut(edit, wall, type);
        WallSweepTypes.Rebuild(edit, wall);
    }

    /// <summary>
    /// Lays a wall out against a type on its AXIS2 reference line, keeping the wall's
    /// reference position as it was before the change.
    /// </summary>
    public static void LayOut(IEdit edit, Entity wall, Entity type)
    {
        // The reference position is read before the layer set moves, so Keep can restore it
        // afterwards.
        double? before = edit.Model.Get(wall.Id) is { } w ? WallReference.Before(edit.Model, w) : null;
        LayerSets.LayOut(edit, wall, type, "AXIS2", Layers.CoreOffset);
        WallReference.Keep(edit, wall.Id, before);
    }

    /// <summary>
    /// Flips a wall across its axis: its layer set is flipped while its ends stay where
    /// they are, its reference position is kept as it was, and its sweeps are rebuilt.
    /// </summary>
    public static void Flip(IEdit edit, Entity wall, string axis = "y")
    {
        // Only the axis flip is supported; an x flip is refused, so the ends never move.
        if (axis == "x") throw new CommandException("A wall flips across its axis (Flip Y): its ends stay where they are.");
        double? before = edit.Model.Get(wall.Id) is { } w ? WallReference.Before(edit.Model, w) : null;
        LayerSets.Flip(edit, wall.Id);
        WallReference.Keep(edit, wall.Id, before);
        // The wall is read again after the flip, falling back to the passed entity if it is gone.
        WallSweepTypes.Rebuild(edit, edit.Model.Get(wall.Id) ?? wall);
    }

    /// <summary>
    /// A wall's section: the bands across its thickness with their materials, as the
    /// wall's lean sections them.
    /// </summary>
    public static IReadOnlyList<Band> Section(IModelView m, Entity wall)
        => WallLean.Sectioned(m, wall, SectionPlumb(m, wall));

    /// <summary>
    /// The bands as the wall's own material declares them, plumb over the whole wall
    /// whatever its lean. A wall without a layer set is one core band of its thickness.
    /// </summary>
    public static IReadOnlyList<Band> SectionPlumb(IModelView m, Entity wall)
    {
        // Each band is copied field by field, so the returned list never shares instances with the
        // layer set.
        if (LayerSets.BandsOf(m, wall.Id) is { } bands) return bands.Select(b => new Band(b.From, b.To, b.Material, b.Name, b.Core, b.Index, b.Z0, b.Z1, b.Parts, b.Rank, b.ExtendDown, b.ExtendUp)).ToList();
        double thickness = wall.NumOrNull("thickness") ?? DefaultThickness;
        // The fallback core is centred on the reference line: a 0.25 thickness spans -0.125 to
        // 0.125.
        return [new Band(-thickness / 2, thickness / 2, null, wall.Name, true, 0, null, null, null, 50, false, false)];
    }

    /// <summary>
    /// A wall's plan prism for the join clip: its run and the span, in its own units,
    /// of what it is made of. Null for a run too short to have a direction.
    /// </summary>
    public static JoinWall? Frame(Entity wall, IModelView m)
    {
        var sectioned = Section(m, wall);
        // The negated comparison also returns null for a NaN length.
        if (!((End(wall) - Start(wall)).Length < MinLength))
            return new JoinWall(Start(wall), End(wall),
                sectioned.Min(b => b.From), sectioned.Max(b => b.To));
        return null;
    }

    /// <summary>
    /// Measures a wall for layout: its run trimmed to where its ends join, its base and
    /// height, its bands, and how each band's footprint and corners fall. Null for a run
    /// too short to have a direction, or for a wall that runs an arc.
    /// </summary>
    public static Layout? LayoutOf(Entity wall, IModelView m, IServices services, List<string> problems)
    {
        Vec2 start = Start(wall);
        Vec2 end = End(wall);
        if ((end - start).Length < MinLength) return null;
        // A curved wall runs an arc, not a straight: it sits where it is, its square ends
        // left as they are.
        var curve = PathCurve.Of(wall);
        if (curve.IsArc) return null;

        var paths = services?.Get<IPathElements>();
        // Without path elements neither end is joined, and both ends fall back to square cuts.
        var joined = paths is null ? new (Vec2, EndCut)?[2]
            : Joins.EndsOf(m, wall, paths, problems, null);
        // The ends this wall's own run gives it, over the joins reached through its
        // attachments.
        var ends = Joins.WithOwnEnds(joined, wall, Frame(wall, m));
        // A joined end replaces the stored end point, so the run measured below is the trimmed
        // run.
        if (ends[0] is { } a) start = a.Item1;
        if (ends[1] is { } b) end = b.Item1;
        var startCut = ends[0]?.Item2 ?? EndCut.Square;
        var endCut = ends[1]?.Item2 ?? EndCut.Square;

        Vec2 run = end - start;
        double length = run.Length;
        Vec2 dir = run.Normalized();
        Vec2 left = dir.Perp;
        double baseZ = Spatial.Base(m, wall);
        var sectioned = Section(m, wall);
        double yMin = sectioned.Min(b => b.From);
        double yMax = sectioned.Max(b => b.To);
        ICutters? cutOrder = services?.Get<ICutters>();
        Func<Entity, int?> abovePlan = e => cutOrder?.PriorityOf(e, m);
        Func<Band, (double, double)>[] corners = paths is null ? new Func<Band, (double, double)>[2]
            : LayerCorners(m, wall, paths, start, dir, length, sectioned, abovePlan);
        Func<Band, List<Crossing>> crossings = paths is null ? _ => new List<Crossing>()
            : LayerCrossings(m, wall, paths, start, dir, sectioned, abovePlan);
        // What this wall keeps of its own run, in its own units.
        var extents = LayerExtents.Effective(wall, m);
        var wrap = WallEndWraps.Of(m, wall, sectioned, joined, corners, extents, length,
            (ei, bandTo) => ei == 0 ? bandTo : length - bandTo,
            (deltaSum, n) => start + left * (yMin * n) - dir * deltaSum);
        (int, Vec2[])?[] fills = paths is null ? new (int, Vec2[])?[2]
            : [NodeFill(m, wall, 0, abovePlan), NodeFill(m, wall, 1, abovePlan)];

        return new Layout(start, end, dir, length, baseZ, HeightOf(m, wall), sectioned,
            b => BandFootprints(b, start, dir, left, length, yMin, yMax,
                startCut, endCut, crossings, extents, wrap, fills),
            (ei, b, outer) => BandReach(ei, b, outer, corners, ei == 0 ? startCut : endCut, yMin, yMax));
    }

    /// <summary>How far a cut end reaches past its point at offset <paramref name="y"/>: from its
    /// reach at the face at <paramref name="yMin"/> to its reach at the face at <paramref name="yMax"/>.</summary>
    private static double CutReach(EndCut cut, double y, double yMin, double yMax)
        => yMax - yMin < 1e-12 ? cut.Right : cut.Right + (cut.Left - cut.Right) * (y - yMin) / (yMax - yMin);

    /// <summary>How far one face of a band reaches past an end: as the layer corner there has it,
    /// else as the end's cut.</summary>
    private static double BandReach(int end, Band b, bool atFrom, Func<Band, (double, double)>[] corners, EndCut cut, double yMin, double yMax)
    {
        if (corners[end] is { } corner)
        {
            var (from, to) = corner(b);
            return atFrom ? from : to;
        }
        return CutReach(cut, atFrom ? b.From : b.To, yMin, yMax);
    }

    /// <summary>
    /// A band's footprints: its run between the wall's cut ends, each end moved back by how far the
    /// layer stops short of it and by a free end's wrap, the caps of its joints filled in, and broken
    /// where walls cross it over the whole height. None for a band of no thickness.
    /// </summary>
    private static List<IReadOnlyList<Vec2>> BandFootprints(Band b, Vec2 start, Vec2 dir, Vec2 left, double length,
        double yMin, double yMax, EndCut startCut, EndCut endCut, Func<Band, List<Crossing>> crossings,
        IReadOnlyList<LayerExtents.Extent> extents, WallEndWraps.Wrapping? wrap, (int, Vec2[])?[] fills)
    {
        if (b.To - b.From <= 1e-9) return [];
        double From(double y) => -CutReach(startCut, y, yMin, yMax) - LayerExtents.Short(extents, b.Index, "start") + (wrap?.Short(0, b) ?? 0);
        double To(double y) => length + CutReach(endCut, y, yMin, yMax) + LayerExtents.Short(extents, b.Index, "end") - (wrap?.Short(1, b) ?? 0);
        Vec2 P(double along, double across) => start + dir * along + left * across;
        var whole = new[] { P(From(b.From), b.From), P(To(b.From), b.From), P(To(b.To), b.To), P(From(b.To), b.To) };
        return Pieces(WithFill(whole, b, fills, wrap), [.. crossings(b).Where(g => g.Whole).Select(g => g.Lines)], start, dir, length);
    }

    /// <summary>
    /// The extensions of this wall's extendable bands onto the slabs it meets: down onto
    /// a slab the wall stands on, or up into a slab over it, each clipped to the slab's
    /// footprint.
    /// </summary>
    public static List<Extension> Extensions(Entity wall, IModelView m, IServices services,
        Layout? layout = null)
    {
        var extensions = new List<Extension>();
        // Nothing is built unless some band extends and a solid boolean service is available.
        if (!(layout?.Bands ?? Section(m, wall)).Any(b => b.ExtendDown || b.ExtendUp)
            || services?.Get<ISolidBooleans>() is not { } booleans)
            return extensions;
        // An empty problem list is passed, so problems found while laying out are not reported
        // from here.
        layout ??= LayoutOf(wall, m, services, []);
        if (layout is null) return extensions;
        double zBase = layout.Z, zTop = zBase + layout.Height;
        ICutters? cutters = services.Get<ICutters>();
        int? wallPriority = cutters?.PriorityOf(wall, m);
        // Bands thinner than 1e-9 or with no footprint are left out, so they never extend.
        var bands = (from b in layout.Bands where (b.ExtendDown || b.ExtendUp) && b.To - b.From > 1e-9
                     let fs = layout.Footprints(b) where fs.Count > 0 select (b, fs)).ToList();
        if (bands.Count == 0) return extensions;
        List<Vec2> gr = [.. bands.SelectMany(x => x.Item2.SelectMany(p => p))];
        // The plan bounding box of every extendable footprint, used to skip slabs that cannot
        // overlap in plan.
        double gMinX = gr.Min(p => p.X), gMinY = gr.Min(p => p.Y);
        double gMaxX = gr.Max(p => p.X), gMaxY = gr.Max(p => p.Y);
        foreach (var e in m.OfClass("IfcSlab"))
        {
            var contour = Slabs.Contour(e);
            if (contour.Count < 3) continue;
            // Only a slab whose contour overlaps the bands' footprints in plan can meet them.
            if (contour.Max(p => p.X) > gMinX && contour.Min(p => p.X) < gMaxX
                && contour.Max(p => p.Y) > gMinY && contour.Min(p => p.Y) < gMaxY)
            {
                // A layered slab's body starts at the bottom of its lowest band, not at
                // the slab's own top.
                var layers = LayerSets.BandsOf(m, e.Id);
                if (layers is { Count: > 0 })
                {
                    double top = Slabs.Top(m, e);
                    // Band offsets are measured from the slab's top, so a layer from -0.3 on a top
                    // of 3.0 gives an underside at 2.7.
                    double zSlab = top + layers.Min(l => l.From);

                    // A slab level with this wall's base is one the wall stands on; one
                    // whose underside lies within the wall's height covers it.
                    bool rests = zBase >= zSlab - FloorTouch && zBase <= top + FloorTouch;
                    // A covering slab's underside lies strictly above the base plus tolerance and
                    // no higher than the top plus tolerance; resting takes precedence over
                    // covering.
                    bool over = !rests && zSlab > zBase + FloorTouch && zSlab <= zTop + FloorTouch;
                    if (!rests && !over) continue;   // neither resting on it nor covering it

                    int? priority = cutters?.PriorityOf(e, m);
                    // Either side without a cut priority means the slab never takes first.
                    bool takesFirst = wallPriority is not null && priority is not null && priority > wallPriority;

                    Solid? body = null;        // built only for a band that can extend

                    foreach (var (b, fs) in bands)
                    {
                        double low, high;
                        if (rests && b.ExtendDown)
                        {
                            // A footing reaches down to the slab layer it meets, or to the
                            // slab's underside where that layer has no material.
                            var lowest = layers.OrderByDescending(l => l.To)
                                .FirstOrDefault(l => l.Rank >= b.Rank);
                            // A layer with no material sends the band to the slab's underside
                            // instead, at zSlab.
                            low = lowest.Material != null ? top + lowest.To : zSlab;
                            // When the slab cuts before the wall and its top lies above the wall's
                            // base, the extension starts at the slab top, not the wall base.
                            high = takesFirst && top > zBase ? top : zBase;
                        }
                        else if (over && b.ExtendUp)
                        {
                            // Layers are taken from the slab's underside upwards; the first of at
                            // least the band's rank bounds the upward extension.
                            var highest = layers.OrderBy(l => l.From)
                                .FirstOrDefault(l => l.Rank >= b.Rank);
                            high = highest.Material != null ? top + highest.From : top;
                            // A slab that cuts first and whose underside lies below the wall's top
                            // starts the extension at that underside.
                            low = takesFirst && zTop > zSlab ? zSlab : zTop;
                        }
                        else continue;
                        if (high - low <= 1e-6) continue;
                        // The band's footprint clipped to the slab's own footprint, at the
                        // extension's own vertical range.
                        body ??= Prism.ExtrudeFootprint(contour, zSlab - 1, top - zSlab + 2, "floor");
                        foreach (var ring in fs)
                        {
                            Solid? piece = Prism.ExtrudeFootprint(ring, low, high - low, b.Name);
                            if (piece is null) continue;
                            bool inside = ring.All(p => Polygon2.Contains(contour, p));
                            Solid? fp;
                            // A ring lying wholly inside the slab contour skips the boolean;
                            // otherwise a failed intersection drops this ring rather than the
                            // whole wall.
                            try { fp = inside ? piece : body is null ? null : booleans.Intersection(piece, body, piece.Tag); }
                            catch (InvalidOperationException) { fp = null; }
                            // An intersection that leaves no volume, within 1e-9, gives no
                            // extension.
                            if (fp is null || Measure.Volume(fp) <= 1e-9) continue;

                            extensions.Add(new(e.Id, b, fp, rests));
                        }
                    }   // bands
                }
            }
        }
        return extensions;
    }
}
