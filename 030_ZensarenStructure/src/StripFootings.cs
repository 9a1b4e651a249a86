/*
 * Creates strip-footing types, either from a layer stack plus stem and pad sizes or from a
 * cross-section profile, and places footing runs along a straight or arced axis on a storey,
 * joining their ends to neighbouring paths. Geometry sends profile types to ProfileGeometry, which
 * sweeps the profile between the joined ends. A butting end is extended through the neighbour, and
 * the neighbour's uncut bodies are then subtracted. Layered types are built as one extruded band
 * per layer, forming a stem that sits on an extruded pad. The Frame family of methods supplies
 * plan extents for joining, and ProfileFrame takes precedence whenever the type has a profile.
 * IfcBody restates straight profile footings as a clipped sweep, and Quantities measures an
 * ElementGeometry that Geometry has already built.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// Ленточный фундамент как элемент пути: прогон проложен по оси (<see cref="Add"/>), тип
/// состоит из слоёв или из профиля сечения, концы стыкуются с соседними прогонами.
/// </summary>
public static class StripFootings
{
    /// <summary>Слои ленточного по умолчанию: защитная плита, утеплитель XPS, гидроизоляция, железобетон.</summary>
    public static readonly IReadOnlyList<LayerSpec> DefaultLayers =
    [
        new("Protection board", 0.02, false, "#8c8c8c"),
        new("XPS insulation", 0.1, false, "#f2c46d"),
        new("Waterproofing", 0.005, false, "#303030"),
        new("Reinforced concrete", 0.3, true, "#a8a8a8"),
    ];

    /// <summary>
    /// Both CreateType and CreateProfileType write kind "strip", so this is how the rest of the
    /// class tells its own IfcFootingType entities from other footing types.
    /// </summary>
    public static bool IsStrip(Entity type) => type.Str("kind") == "strip";

    /// <summary>Создаёт тип из слоёв и отметок.</summary>
    public static Entity CreateType(IEdit edit, string? name,
        IReadOnlyList<LayerSpec> layers, double stemHeight = 1.4,
        double footingWidth = 0.6, double footingHeight = 0.4, double bottom = -1.8,
        string concrete = "Reinforced concrete")
    {
        // An empty layer list is rejected before validation; a layerless strip must be made
        // through CreateProfileType instead.
        if (layers.Count == 0)
        {
            throw new CommandException("A strip foundation needs its layers, or a profile.");
        }

        LayerSets.Validate(layers, "A strip foundation");
        // The negated form also rejects NaN, because NaN > 0 is false. The bottom elevation is not
        // checked and may be any value.
        if (!(stemHeight > 0) || !(footingWidth > 0) || !(footingHeight > 0))
        {
            throw new CommandException("The stem's height and the footing's width and height must be positive.");
        }

        // The layer that gives the default name is the first one flagged as core, otherwise the
        // thickest; the earlier empty check makes MaxBy non-null. With DefaultLayers the core is
        // the 0.3 concrete layer, so the name becomes "SF 30".
        LayerSpec core = layers.FirstOrDefault(l => l.Core) ?? layers.MaxBy(l => l.Thickness)!;
        Entity type = new(edit.NewId(), "IfcFootingType",
            string.IsNullOrWhiteSpace(name) ? $"SF {core.Thickness * 100:0}" : name.Trim(),
            new JsonObject
            {
                ["kind"] = "strip",
                ["stemHeight"] = stemHeight,
                ["footingWidth"] = footingWidth,
                ["footingHeight"] = footingHeight,
                ["bottom"] = bottom,
                ["concrete"] = Materials.Ensure(edit, concrete).Id,
            },
            "STRIP_FOOTING");
        // The type is added to the edit first, and only then does LayerSets.Attach link the layer
        // set to it.
        edit.Add(type);
        LayerSets.Attach(edit, type, layers);
        return type;
    }

    /// <summary>Ленточный по умолчанию: железобетон с отметкой -1,80.</summary>
    public static Entity DefaultType(IEdit edit) =>
        CreateType(edit, null, DefaultLayers, 1.4, 0.6, 0.4, -1.8, "Reinforced concrete");

    /// <summary>Типоразмер фундамента-на-пятне — профильный ленточный, иначе — созданный.</summary>
    public static Entity FootingAloneType(ICommandContext ctx)
    {
        // The first strip type in model order that carries a profile is reused, so repeated calls
        // share one type instead of creating new ones.
        foreach (Entity type in ctx.Model.OfClass("IfcFootingType"))
        {
            if (IsStrip(type) && ProfileOf(ctx.Model, type) is not null)
            {
                return type;
            }
        }

        // With no such type in the model, the "footingRect" profile is ensured and a new profile
        // type with a fixed name is built on it.
        Entity profile = Profiles.Ensure(ctx, "footingRect", null);
        return CreateProfileType(ctx, "Strip footing 600×400", Profiles.Read(profile), profile.Id);
    }

    /// <summary>Профильный ленточный тип: сечение из профиля, без слоёв.</summary>
    public static Entity CreateProfileType(IEdit edit, string? name,
        ProfileShape profile, string profileId,
        double bottom = -1.8, string concrete = "Reinforced concrete")
    {
        // Profile types store no stemHeight, footingWidth or footingHeight. Code reading those
        // attributes through Num falls back to its defaults of 1.4, 0.6 and 0.4.
        JsonObject attrs = new()
        {
            ["kind"] = "strip",
            ["bottom"] = bottom,
            ["concrete"] = Materials.Ensure(edit, concrete).Id,
        };
        Profiles.Assign(attrs, profile, profileId);
        // When no name is given, it is "SF " followed by the profile's name. Unlike CreateType, no
        // layers are attached.
        Entity type = new(edit.NewId(), "IfcFootingType",
            string.IsNullOrWhiteSpace(name) ? "SF " + profile.Name : name.Trim(),
            attrs, "STRIP_FOOTING");
        edit.Add(type);
        return type;
    }

    /// <summary>Профиль ленточного из атрибутов; у старых его нет, и тогда слои.</summary>
    public static ProfileShape? ProfileOf(IModelView m, Entity type) =>
        IsStrip(type) && (type.Attrs["profile"] is not null || type.Str("profileId") is not null)
            ? Profiles.Of(m, type)
            : null;

    /// <summary>Профиль фундамента — через его тип.</summary>
    private static ProfileShape? ProfileOfFooting(IModelView m, Entity footing)
    {
        // A footing with no type relation has no profile, and the frame and geometry code then
        // takes its layered or empty paths.
        if (Place.TypeOf(m, footing.Id) is not { } type)
        {
            return null;
        }
        return ProfileOf(m, type);
    }

    /// <summary>Проложенный прогон; концы подтягиваются к соседним путям.</summary>
    public static Entity Add(IEdit edit, IPathElements paths, Entity storey, Vec2 start, Vec2 end,
        Entity type, JoinStyle style, double rise = 0)
    {
        // Runs shorter than 1 mm are refused; the frame methods treat the same 0.001 length as
        // degenerate.
        if ((end - start).Length < 0.001)
        {
            throw new CommandException("A strip foundation needs two different points.");
        }

        // The footing takes its type's name and stores only its axis end points; everything else
        // comes from the type.
        Entity footing = new(edit.NewId(), "IfcFooting", type.Name, new JsonObject
        {
            ["start"] = Place.Json2(start),
            ["end"] = Place.Json2(end),
        }, "STRIP_FOOTING");
        // Only a non-zero rise is written, under "arc".
        if (rise != 0)
        {
            footing.Attrs["arc"] = rise;
        }
        // The order matters. The footing is added and contained, then typed and given its layers,
        // and only then are its ends joined, so the join step sees a typed footing with laid-out
        // layers.
        edit.Add(footing);
        Spatial.Contain(edit, storey.Id, footing.Id);
        SetType(edit, footing, type);
        Joins.Auto(edit, paths, footing.Id, style);
        // The footing is re-read from the model instead of returning the local object, so any
        // changes made while joining are included.
        return edit.Model.Get(footing.Id);
    }

    /// <summary>Связывает фундамент с типом и раскладывает его слои от оси.</summary>
    public static void SetType(IEdit edit, Entity footing, Entity type)
    {
        edit.Relate("IfcRelDefinesByType", type.Id, footing.Id);
        // The layer set is laid out from the axis with the core offset, which produces the bands
        // that Frame and Geometry later read back.
        LayerSets.LayOut(edit, footing, type, "AXIS2", Layers.CoreOffset);
    }

    /// <summary>Полосы слоёв элемента.</summary>
    private static IReadOnlyList<(double From, double To, string Material, string Name, int Index)> Bands(
        IModelView m, Entity footing) =>
        LayerSets.BandsOf(m, footing.Id)?
            .Select(b => (b.From, b.To, b.Material, b.Name, b.Index)).ToList()
        ?? [];

    // ----- геометрия, отметки --------------------------------------------

    /// <summary>Габарит слоёв от оси: ось и крайние смещения полос.</summary>
    public static JoinWall? Frame(Entity footing, IModelView m)
    {
        // A profile strip always gets its extent from the profile, even if bands exist.
        JoinWall? profile = ProfileFrame(footing, m);
        if (profile is not null)
        {
            return profile;
        }
        IReadOnlyList<(double From, double To, string Material, string Name, int Index)> bands = Bands(m, footing);
        Vec2 start = Joins.Start(footing), end = Joins.End(footing);
        // No bands or a degenerate axis gives no frame, and callers then skip the layered stem.
        if (bands.Count == 0 || (end - start).Length < 0.001)
        {
            return null;
        }
        // The extent spans every band. For example, bands from -0.15 to 0.15 and from 0.15 to
        // 0.155 give YMin -0.15 and YMax 0.155.
        return new JoinWall(start, end, bands.Min(b => b.From), bands.Max(b => b.To));
    }

    /// <summary>Габарит несущей полосы, а без неё — самой толстой.</summary>
    private static JoinWall? CoreFrame(Entity footing, IModelView m)
    {
        JoinWall? profile = ProfileFrame(footing, m);
        if (profile is not null)
        {
            return profile;
        }
        IReadOnlyList<LayerBand>? bands = LayerSets.BandsOf(m, footing.Id);
        Vec2 start = Joins.Start(footing), end = Joins.End(footing);
        if (bands is not { Count: > 0 } || (end - start).Length < 0.001)
        {
            return null;
        }
        // LayerBand is a value type here, so with no core band FirstOrDefault yields a default
        // band of zero width. That case and a zero-thickness core both fall through to the
        // thickest band.
        LayerBand core = bands.FirstOrDefault(b => b.Core);
        if (core.To - core.From <= 1e-9)
        {
            core = bands.MaxBy(b => b.To - b.From);
        }
        return new JoinWall(start, end, core.From, core.To);
    }

    /// <summary>
    /// Gives the plan extent of the pad, centred on the axis, or the profile extent for profile
    /// types. A width of 0.6 gives offsets from -0.3 to 0.3. Non-strip footings get null.
    /// </summary>
    private static JoinWall? FootingFrame(Entity footing, IModelView m)
    {
        Entity? type = Place.TypeOf(m, footing.Id);
        if (type is null || !IsStrip(type))
        {
            return null;
        }
        JoinWall? profile = ProfileFrame(footing, m);
        if (profile is not null)
        {
            return profile;
        }
        double width = type.Num("footingWidth", 0.6);
        return new JoinWall(Joins.Start(footing), Joins.End(footing), -width / 2, width / 2);
    }

    /// <summary>Профильный ленточный: габарит — ширина профиля по X.</summary>
    private static JoinWall? ProfileFrame(Entity footing, IModelView m)
    {
        ProfileShape? profile = ProfileOfFooting(m, footing);
        if (profile is null)
        {
            return null;
        }
        Vec2 start = Joins.Start(footing), end = Joins.End(footing);
        (double xMin, double xMax, double _, double _) = profile.Bounds;
        // The profile's X range becomes the offsets across the axis. A degenerate axis, or a
        // profile narrower than 1e-6, yields no frame.
        return (end - start).Length < 0.001 || xMax - xMin < 1e-6
            ? null
            : new JoinWall(start, end, xMin, xMax);
    }

    /// <summary>Огибающее тело фундамента: подошва и стенка на всю высоту.</summary>
    public static Solid? Envelope(Entity footing, IModelView m)
    {
        // Profile types return the full, uncut sweep starting at the footing's elevation plus the
        // type's bottom.
        if (Place.TypeOf(m, footing.Id) is { } pt && ProfileOf(m, pt) is { } profile)
        {
            return Plain(footing, m, profile, Place.Elevation(m, footing) + pt.Num("bottom", -1.8));
        }
        if (Place.TypeOf(m, footing.Id) is not { } type || !IsStrip(type) || FootingFrame(footing, m) is not { } f)
        {
            return null;
        }
        Vec2 axis = (f.End - f.Start).Normalized(), perp = axis.Perp;
        // The envelope spans the union of pad and layer extents, with the axis always included
        // when Frame is null. A pad from -0.3 to 0.3 with layers from -0.15 to 0.275 gives -0.3 to
        // 0.3.
        double yMin = Math.Min(f.YMin, Frame(footing, m)?.YMin ?? 0);
        double yMax = Math.Max(f.YMax, Frame(footing, m)?.YMax ?? 0);
        // На дуге огибающая идёт вдоль дуги: прямые торцы схлопнули бы прогон до хорды.
        PathCurve curve = PathCurve.Of(footing);
        List<Vec2> outline = curve.IsArc
            ? curve.Band(_ => 0, _ => curve.Length, yMin, yMax)
            : new()
            {
                f.Start + perp * yMin,
                f.End + perp * yMin,
                f.End + perp * yMax,
                f.Start + perp * yMax,
            };
        double bottom = Place.Elevation(m, footing) + type.Num("bottom", -1.8);
        // The height is pad plus stem. With the defaults, 0.4 + 1.4 = 1.8, so a bottom of -1.8
        // brings the top back to the footing's own elevation.
        return Prism.ExtrudeFootprint(outline, bottom, type.Num("footingHeight", 0.4) + type.Num("stemHeight", 1.4), "footing");
    }

    /// <summary>Тело фундамента: слои стенки, подошва и их контуры в плане.</summary>
    /// <param name="m">Вид модели.</param>
    /// <param name="services">Службы геометрии.</param>
    public static ElementGeometry Geometry(Entity footing, IModelView m, IServices? services)
    {
        Entity? type = Place.TypeOf(m, footing.Id);
        if (type is null || !IsStrip(type))
        {
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null,
                ["A strip foundation needs its type."]);
        }

        if (ProfileOf(m, type) is { } profile)
        {
            return ProfileGeometry(footing, type, profile, m, services);
        }

        IPathElements? paths = services?.Get<IPathElements>();
        List<string> problems = [];
        // This value is the underside of the pad, the elevation plus bottom. The pad is extruded
        // from here, and the stem layers start footingHeight above it.
        double top = Place.Elevation(m, footing) + type.Num("bottom", -1.8);
        double footingHeight = type.Num("footingHeight", 0.4);
        double stemHeight = type.Num("stemHeight", 1.4);
        List<GeometryPart> parts = [];
        List<PlanItem> plan = [];

        PathCurve curve = PathCurve.Of(footing);

        // Arced runs lay their footprints along the curve; straight runs use the straight-band
        // footprint.
        IReadOnlyList<Vec2> BandOutline(JoinWall f, (Vec2, EndCut)?[] ends, double y0, double y1) =>
            curve.IsArc ? Strips.Footprint(curve, f, ends, y0, y1) : Strips.Footprint(f, ends, y0, y1);

        // Слои обрезаются по торцам соседних путей; при косом стыке несущая полоса и
        // прочие слои получают свои торцы.
        if (Frame(footing, m) is { } wallFrame)
        {
            (Vec2, EndCut)?[] bandEnds = paths is not null
                ? Joins.EndsOf(m, footing, paths, problems)
                : new (Vec2, EndCut)?[2];
            // Per-band ends stay null unless a straight run with path services has a mitred end.
            // In that case the non-core layers are squared off with Butt ends, the core band is
            // cut from CoreFrame extents, and any end that is not mitred keeps its raw cut.
            Strips.End?[]? squareEnds = null, coreEnds = null;
            if (paths is not null && !curve.IsArc)
            {
                Strips.End?[] raw = Strips.Ends(m, footing, paths, new List<string>(),
                    e => Frame(e, m));
                if (raw.Any(x => x is { Style: JoinStyle.Mitre }))
                {
                    squareEnds = Strips.Ends(m, footing, paths, new List<string>(), e => Frame(e, m), JoinStyle.Butt);
                    coreEnds = Strips.Ends(m, footing, paths, new List<string>(), e => CoreFrame(e, m));
                    for (int i = 0; i < 2; i++)
                    {
                        if (raw[i] is not { Style: JoinStyle.Mitre })
                        {
                            squareEnds[i] = raw[i];
                            coreEnds[i] = raw[i];
                        }
                    }
                }
            }
            IReadOnlyList<LayerBand>? bands = LayerSets.BandsOf(m, footing.Id);
            // The core index is -1 when there is no core band or it has zero thickness; then every
            // band uses the square ends.
            int core = bands?.FirstOrDefault(b => b.Core) is { } coreBand && coreBand.To - coreBand.From > 1e-9
                ? coreBand.Index
                : -1;
            foreach ((double from, double to, string material, string name, int index) in Bands(m, footing))
            {
                // When the mitre split is active, each band picks the core or square end pair by
                // index; otherwise all bands share the joined ends.
                IReadOnlyList<Vec2> outline = squareEnds is not null && coreEnds is not null
                    ? Strips.Footprint(wallFrame.Start, wallFrame.End,
                        (index == core ? coreEnds : squareEnds)[0], (index == core ? coreEnds : squareEnds)[1], from, to)
                    : BandOutline(wallFrame, bandEnds, from, to);
                // Each stem layer sits on top of the pad and rises stemHeight.
                Solid? solid = Prism.ExtrudeFootprint(outline, top + footingHeight, stemHeight, name);
                if (solid is not null)
                {
                    // A band whose extrusion fails gives no solid, but its plan outline is still
                    // drawn.
                    parts.Add(new GeometryPart(name, Materials.ColorOf(m, material), solid,
                        material, $"layer:{index}"));
                }
                plan.Add(new PlanItem("outline", true, outline, 0, 2));
            }
        }

        // Pad ends are joined against the neighbours' pad extents, so pads meet pads rather than
        // the wider or narrower layer bands.
        if (FootingFrame(footing, m) is { } frame)
        {
            (Vec2, EndCut)?[] ends = paths is not null
                ? Joins.EndsOf(m, footing, paths, problems, e => FootingFrame(e, m))
                : new (Vec2, EndCut)?[2];
            IReadOnlyList<Vec2> padded = BandOutline(frame, ends, frame.YMin, frame.YMax);
            // The pad material is the material id stored on the type by Materials.Ensure.
            string padMaterial = type.Str("concrete");
            if (Prism.ExtrudeFootprint(padded, top, footingHeight, "footing") is { } padSolid)
            {
                parts.Add(new GeometryPart("Footing", Materials.ColorOf(m, padMaterial), padSolid,
                    padMaterial, "footing"));
            }
            plan.Add(new PlanItem("outline", true, padded, 0, 2));
        }

        // Cut priorities are applied before layer-extent cuts, and both apply to the pad and the
        // stem layers alike.
        parts = CutPriorities.Apply(footing, m, services, parts, problems);
        parts = LayerExtentCuts.Apply(footing, m, services, parts, problems);
        // Arced runs expose start, end and midpoint as handles, and straight runs expose their two
        // axis ends.
        return new ElementGeometry(parts, plan,
            curve.IsArc ? [curve.Start, curve.End, curve.PointAt(curve.Length / 2)] : [Joins.Start(footing), Joins.End(footing)],
            problems.Count > 0 ? problems : null);
    }

    /// <summary>Торец профильного ленточного: срез, соседний элемент и признак, что фундамент в него упирается.</summary>
    private readonly record struct ProfileEnd(Strips.End End, Entity Other, bool Ending);

    /// <summary>
    /// Торцы профильного ленточного по его стыкам; упирающийся конец запоминает, во что упирается.
    /// </summary>
    private static ProfileEnd?[] ProfileEnds(IModelView m, Entity footing, IPathElements paths, List<string> problems)
    {
        // Slot 0 holds the start end and slot 1 the end; slots left null mean the run end stays at
        // its axis point.
        ProfileEnd?[] ends = new ProfileEnd?[2];
        foreach (Relation r in Joins.Of(m, footing.Id))
        {
            Entity? own = m.Get(r.Relating);
            // Relations are skipped when they have a missing element, mix classes, involve a class
            // that is not a path, or involve an element without a frame.
            if (own is null || r.Related.Count == 0 || m.Get(r.Related[0]) is not { } other
                || own.Class != other.Class || !paths.IsPath(own.Class)
                || Frame(own, m) is not { } ownFrame || Frame(other, m) is not { } otherFrame)
            {
                continue;
            }

            WallJoin join;
            try
            {
                JoinStyle style = Joins.StyleOf(r);
                // Профильный ленточный косым стыком не срезается: стык переводится в прямой.
                join = WallJoins.Compute(ownFrame, otherFrame, new JoinOptions(null, 'a', style, null, false));
                // A mitre result is recomputed as a butt join whenever the requested style is not
                // already Butt.
                if (join.Style == JoinStyle.Mitre && style != JoinStyle.Butt)
                {
                    join = WallJoins.Compute(ownFrame, otherFrame,
                        new JoinOptions(null, 'a', JoinStyle.Butt, null, false));
                }
            }
            catch (CommandException e)
            {
                // A join that cannot be computed is reported as a problem and leaves that end
                // free.
                problems.Add(e.Message);
                continue;
            }
            // The footing's own side of the join depends on whether it is the relating element.
            JoinSide side = r.Relating == footing.Id ? join.A : join.B;
            // Connections that are at neither end, such as one meeting the run partway along, are
            // ignored.
            int k = side.Connection switch { Connection.AtStart => 0, Connection.AtEnd => 1, _ => -1 };
            // The first relation to claim an end keeps it; later relations for the same end are
            // dropped.
            if (k < 0 || ends[k] is not null)
            {
                continue;
            }
            // A side without a cut is treated as square.
            Strips.End end = k == 0
                ? new Strips.End(side.Wall.Start, side.Wall.StartCut ?? EndCut.Square, side.Wall.YMin, side.Wall.YMax, join.Style)
                : new Strips.End(side.Wall.End, side.Wall.EndCut ?? EndCut.Square, side.Wall.YMin, side.Wall.YMax, join.Style);
            // Other is always the element across the join. Ending is true only for a butt join
            // whose side does not run through, which marks the end to be extended and subtracted.
            ends[k] = new ProfileEnd(end, r.Relating == footing.Id ? other : own,
                join.Style == JoinStyle.Butt && !side.RunsThrough);
        }
        return ends;
    }

    /// <summary>Сдвиг торца вдоль оси на смещении y — линейно между краями среза.</summary>
    private static double At(Strips.End e, double y) =>
        e.YMax - e.YMin < 1e-12
            ? e.Cut.Right
            : e.Cut.Right + (e.Cut.Left - e.Cut.Right) * (y - e.YMin) / (e.YMax - e.YMin);

    /// <summary>
    /// Насколько упирающийся конец продлевается сквозь соседний фундамент до его дальней грани.
    /// </summary>
    private static double Through(Entity me, Entity other, IModelView m)
    {
        // A neighbour without a frame gives no extension.
        if (Frame(other, m) is not { } theirs)
        {
            return 0;
        }
        Vec2 axis = (Joins.End(me) - Joins.Start(me)).Normalized();
        PathCurve curve = PathCurve.Of(other);
        // На дуге направление соседа берётся в проекции нашего начала на неё.
        double c = curve.IsArc ? curve.Project(Joins.Start(me)) : 0;
        Vec2 theirAxis = curve.IsArc ? curve.TangentAt(c) : (theirs.End - theirs.Start).Normalized();
        double cross = Math.Abs(Vec2.Cross(axis, theirAxis));
        // Near-parallel crossings, with a sine below 0.1 (about 5.7°), give no extension, since
        // dividing by a small sine would stretch the end far along the axis.
        if (cross < 0.1)
        {
            return 0;
        }
        // The join cuts the end at the neighbour's near face, so it runs on across the
        // neighbour's whole width to the far face; dividing by the sine of the crossing angle
        // turns that width into a length along our axis, e.g. 0.3 at 30° gives 0.3 / 0.5 = 0.6.
        return theirs.Thickness / cross;
    }

    /// <summary>Геометрия профильного ленточного: протяжка профиля вдоль оси с торцами по стыкам.</summary>
    private static ElementGeometry ProfileGeometry(Entity footing, Entity type, ProfileShape profile, IModelView m, IServices? services)
    {
        IPathElements? paths = services?.Get<IPathElements>();
        List<string> problems = [];
        // The sweep starts at the footing's elevation plus the type's bottom; the profile outline
        // is laid out relative to that level.
        double bottom = Place.Elevation(m, footing) + type.Num("bottom", -1.8);
        List<Vec2> outline = profile.Outline();
        (double xMin, double xMax, double _, double _) = profile.Bounds;
        PathCurve curve = PathCurve.Of(footing);
        string material = type.Str("concrete");

        Solid? body;
        IReadOnlyList<Vec2> plan;
        List<Solid> siblings = [];
        if (curve.IsArc)
        {
            // Вдоль дуги протяжка ограничивается торцами соседних путей.
            JoinWall? chord = Frame(footing, m);
            (Vec2, EndCut)?[] arcEnds = paths is not null
                ? Joins.EndsOf(m, footing, paths, problems)
                : new (Vec2, EndCut)?[2];
            (double along0, double along1) = Strips.Reach(curve, chord, arcEnds);
            // Arced runs are swept between the reach limits set by the joined ends. They get no
            // run-off and no through-extension, so siblings stays empty for them.
            body = ProfileSweeps.Along(curve.Line(along0, along1, 0), outline, bottom, null, null, null, null, "footing");
            plan = curve.Band(_ => along0, _ => along1, xMin, xMax);
        }
        else
        {
            // Without path services both ends stay null, and the sweep runs square from axis start
            // to axis end.
            ProfileEnd?[] ends = paths is not null ? ProfileEnds(m, footing, paths, problems) : new ProfileEnd?[2];
            Vec2 a = ends[0] is { } c0 ? c0.End.Point : Joins.Start(footing);
            Vec2 b = ends[1] is { } c1 ? c1.End.Point : Joins.End(footing);
            double[] extra = new double[2];
            for (int k = 0; k < 2; k++)
            {
                // Only a butting end is lengthened, and the neighbour's uncut bodies are collected
                // so the extra length can be removed again.
                if (ends[k] is { Ending: true } e)
                {
                    extra[k] = Through(footing, e.Other, m);
                    // Упирающийся конец продлевается сквозь соседа, а тело соседа потом вычитается.
                    siblings.AddRange(PlainBodies(e.Other, m));
                }
            }
            // Торец по краям профиля следует срезу стыка, с продлением сквозь соседа.
            Func<double, double>? RunOff(int k)
            {
                if (ends[k] is not { } pe)
                {
                    return null;
                }
                // The run-off at offset y is the linear cut shift plus the through-extension. An
                // end with no join gets null, which the sweep treats as square.
                return y => At(pe.End, y) + extra[k];
            }
            body = ProfileSweeps.Along(new[] { a, b }, outline, bottom, null, null, RunOff(0), RunOff(1), "footing");
            Vec2 axis = (b - a).Normalized(), perp = axis.Perp;
            double length = (b - a).Length;
            // Plan corners reuse the sweep's run-off, so the outline matches the body's ends at
            // the profile's two edges.
            double AtR(int k, double y) => RunOff(k)?.Invoke(y) ?? 0;
            // The start corners move back and the end corners move forward by their run-off. On a
            // 5 m run whose end run-off is 0.2 with a 0.6 extension, the end corners land at 5.8
            // along the axis.
            plan =
            [
                a + axis * -AtR(0, xMin) + perp * xMin,
                a + axis * (length + AtR(1, xMin)) + perp * xMin,
                a + axis * (length + AtR(1, xMax)) + perp * xMax,
                a + axis * -AtR(0, xMax) + perp * xMax,
            ];
        }

        List<GeometryPart> parts = [];
        // Продлённый конец подрезается телами соседей, в которые он упирается.
        if (body is not null && siblings.Count > 0 && services?.Get<ISolidBooleans>() is { } bools)
        {
            try
            {
                // A null difference keeps the extended body instead of dropping it.
                body = bools.Difference(body, siblings, "footing") ?? body;
            }
            catch (InvalidOperationException e)
            {
                // When subtraction throws, the problem is recorded and the body keeps its
                // extension.
                problems.Add($"The footing could not be cut where it ends against another ({e.Message}).");
            }
        }
        else if (body is not null && siblings.Count > 0)
        {
            // Without the boolean service the subtraction is skipped, and a problem is recorded.
            problems.Add("Footings ending against another need the boolean library (manifold), missing here: the end is left square.");
        }
        if (body is not null)
        {
            parts.Add(new GeometryPart("Footing", Materials.ColorOf(m, material), body, material,
                "footing"));
        }

        parts = CutPriorities.Apply(footing, m, services, parts, problems);
        parts = LayerExtentCuts.Apply(footing, m, services, parts, problems);
        // The plan outline is a single quadrilateral for straight runs, or the arc band built
        // earlier.
        return new ElementGeometry(parts, [new PlanItem("outline", true, plan, 0, 2)],
            curve.IsArc ? [curve.Start, curve.End, curve.PointAt(curve.Length / 2)] : [Joins.Start(footing), Joins.End(footing)],
            problems.Count > 0 ? problems : null);
    }

    /// <summary>Тело профильного ленточного без подрезки торцов.</summary>
    private static Solid? Plain(Entity footing, IModelView m, ProfileShape profile, double bottom)
    {
        // The whole axis is swept with no end functions, so joins and neighbours do not affect
        // this body.
        PathCurve curve = PathCurve.Of(footing);
        return ProfileSweeps.Along(curve.IsArc
            ? curve.Line(0, curve.Length, 0)
            : new List<Vec2> { Joins.Start(footing), Joins.End(footing) },
            profile.Outline(), bottom, null, null, null, null, "footing");
    }

    /// <summary>Тела соседнего ленточного без подрезки — для вычитания из упирающегося в него.</summary>
    private static List<Solid> PlainBodies(Entity other, IModelView m)
    {
        // A neighbour that is not a strip contributes nothing to subtract.
        if (Place.TypeOf(m, other.Id) is not { } t || !IsStrip(t))
        {
            return [];
        }
        double bottom = Place.Elevation(m, other) + t.Num("bottom", -1.8);
        // A profile neighbour contributes its one uncut sweep.
        if (ProfileOf(m, t) is { } profile)
        {
            return Plain(other, m, profile, bottom) is { } whole ? [whole] : [];
        }
        List<Solid> bodies = [];
        PathCurve curve = PathCurve.Of(other);
        // На дуге контур идёт вдоль дуги.
        IReadOnlyList<Vec2> Line(double y0, double y1)
        {
            if (curve.IsArc)
            {
                return curve.Band(_ => 0, _ => curve.Length, y0, y1);
            }
            Vec2 start = Joins.Start(other), end = Joins.End(other);
            Vec2 perp = (end - start).Normalized().Perp;
            return [start + perp * y0, end + perp * y0, end + perp * y1, start + perp * y1];
        }
        // A layered neighbour is rebuilt as a pad of full footingWidth and, above it, a stem
        // spanning its layer extent, both along its whole axis.
        double width = t.Num("footingWidth", 0.6), height = t.Num("footingHeight", 0.4),
            stem = t.Num("stemHeight", 1.4);
        if (Prism.ExtrudeFootprint(Line(-width / 2, width / 2), bottom, height, "footing") is { } slab)
        {
            bodies.Add(slab);
        }
        // The stem is added only when the neighbour has layer bands and a positive stem height.
        if (Frame(other, m) is { } wall && stem > 0
            && Prism.ExtrudeFootprint(Line(wall.YMin, wall.YMax), bottom + height, stem, "stem") is { } st)
        {
            bodies.Add(st);
        }
        return bodies;
    }

    // ----- IFC -----------------------------------------------------------

    /// <summary>
    /// Тело профильного ленточного для IFC: протяжка профиля с плоскостями отсечения на косых
    /// торцах. Дуговой и упирающийся в соседа фундамент так не описываются — тогда null.
    /// </summary>
    public static IfcSweptBody? IfcBody(IModelView m, Entity footing)
    {
        Entity? type;
        ProfileShape? profile;
        // Only non-arced footings whose type has a profile are described here; every other case
        // returns null.
        if (footing.Class != "IfcFooting" || Place.TypeOf(m, footing.Id) is not { } t
            || ProfileOf(m, t) is not { } p || PathCurve.Of(footing).IsArc)
        {
            return null;
        }
        type = t;
        profile = p;
        // Ends are found with the footing path set, and join problems are discarded because this
        // method has no way to report them.
        ProfileEnd?[] ends = ProfileEnds(m, footing, FootingPaths.Instance, new List<string>());
        // A butting end depends on subtracting the neighbour, which a single clipped sweep cannot
        // express, so such footings return null.
        if (ends.Any(e => e is { Ending: true }))
        {
            return null;
        }
        IReadOnlyList<Vec2> outline = profile.Outline();
        Vec2 fromA = ends[0] is { } a0 ? a0.End.Point : Joins.Start(footing);
        Vec2 fromB = ends[1] is { } b0 ? b0.End.Point : Joins.End(footing);
        Vec2 axis = (fromB - fromA).Normalized(), perp = axis.Perp;
        double length = (fromB - fromA).Length;
        double bottom = Place.Elevation(m, footing) + type.Num("bottom", -1.8);
        // Сдвиг торца на смещении y, как у тела в геометрии.
        double RunAt(int k, double y) => ends[k] is not { } e ? 0
            : At(e.End, y);
        // The sweep is lengthened by the largest run-off over all outline points at each end, so
        // every slanted end is fully covered before the clip planes trim it. Run-offs of 0 at X
        // -0.3 and 0.3 at X 0.3 give backX 0.3.
        double backX = outline.Max(q => RunAt(0, q.X)), forwardX = outline.Max(q => RunAt(1, q.X));
        List<IfcClip> clips = [];
        for (int k = 0; k < 2; k++)
        {
            // Run-off is linear in y, so its change over one unit is the end's slope. A zero slope
            // is a square end and needs no clip.
            double slope = RunAt(k, 1) - RunAt(k, 0);
            if (Math.Abs(slope) < 1e-9)
            {
                continue;
            }
            // Косой торец — плоскость отсечения с нормалью наружу от тела.
            Vec2 point = k == 0 ? fromA - axis * RunAt(0, 0) : fromB + axis * RunAt(1, 0);
            // The cut line runs along perp tilted by the slope. Its perpendicular, turned to face
            // away from the body, becomes the clip plane's normal.
            Vec2 normal = (k == 0 ? perp - axis * slope : perp + axis * slope).Normalized();
            Vec2 n = normal.Perp;
            if (Vec2.Dot(n, k == 0 ? -axis : axis) < 0)
            {
                n = -n;
            }
            clips.Add(new IfcClip(point.At(bottom), new Vec3(n.X, n.Y, 0)));
        }
        // The sweep origin moves back by backX and the length grows by both overruns. A 5 m run
        // with backX 0.3 and forwardX 0 is swept 5.3 m from 0.3 m before the joined start.
        Vec2 origin = fromA - axis * backX;
        return new IfcSweptBody(new IfcSweep(outline, Array.Empty<IReadOnlyList<Vec2>>(), origin.At(bottom),
            new Vec3(perp.X, perp.Y, 0), new Vec3(axis.X, axis.Y, 0), length + backX + forwardX), clips,
            Array.Empty<IfcSweep>());
    }

    /// <summary>Количества ленточного: у профильного — по сечению, иначе по подошве и слоям.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity footing, ElementGeometry? g, IModelView m)
    {
        // Nothing is reported without built geometry or a type, so Geometry has to run first.
        if (g is null || g.Parts.Count == 0 || Place.TypeOf(m, footing.Id) is not { } type)
        {
            yield break;
        }
        // The length is the full axis or arc length, not the length trimmed at the joins; volumes
        // come from the actual solids.
        double length = PathCurve.Of(footing).Length;
        if (ProfileOf(m, type) is { } profile)
        {
            (double xMin, double xMax, double yMin, double yMax) = profile.Bounds;
            // Width and height are the profile's X and Y spans, and the net volume sums every part
            // left after cuts.
            yield return new QuantitySet("Qto_FootingBaseQuantities",
            [
                new Quantity("Length", length, "LENGTH"),
                new Quantity("Width", xMax - xMin, "LENGTH"),
                new Quantity("Height", yMax - yMin, "LENGTH"),
                new Quantity("CrossSectionArea", profile.Area, "AREA", "Cross section"),
                new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Net volume"),
            ]);
            yield break;
        }
        // Layered footings report an overall set first, then one set per geometry part.
        double footingHeight = type.Num("footingHeight", 0.4);
        yield return new QuantitySet("Qto_FootingBaseQuantities",
        [
            new Quantity("Length", length, "LENGTH"),
            new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Net volume"),
        ]);
        // По частям: подошва — ширина, высота, площадь и объём; слои стенки — объём.
        foreach (GeometryPart part in g.Parts)
        {
            double volume = Measure.Volume(part.Solid);
            if (part.Key == "footing")
            {
                yield return new QuantitySet("Qto_FootingBaseQuantities",
                [
                    new Quantity("Width", type.Num("footingWidth", 0.6), "LENGTH"),
                    new Quantity("Height", footingHeight, "LENGTH"),
                    new Quantity("Area", footingHeight > 0 ? volume / footingHeight : 0, "AREA", "Footprint"),
                    new Quantity("NetVolume", volume, "VOLUME", "Net volume"),
                ], "footing", "Footing", part.Material);
            }
            else
            {
                // Stem layer sets carry the part's "layer:" key, so each layer's volume stays
                // separate.
                yield return new QuantitySet("Zensaren_StemLayerQuantities",
                [ new Quantity("NetVolume", volume, "VOLUME", "Net volume") ],
                part.Key, part.Name, part.Material);
            }
        }
    }

}
