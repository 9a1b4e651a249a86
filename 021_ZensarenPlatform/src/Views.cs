using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The views of a model. A view is a lens over the building: plan, section, elevation
/// or 3D of it, and, over that, the project's drawings. None contains anything. None is in the climate.
///
/// The kinds must be mixable in one view. A project dimension, hatching and a target mark live in the
/// drawing and live here as well: they are what a drawing carries beyond the building. Levels belong to the
/// view too but also to the model, and follow one view: a plan up to its own storey, an elevation over the
/// whole height.
/// </summary>
public static partial class Views
{
    public const string Class = "ZensarenView";

    public const double DefaultCut = 1.2;

    /// <summary>
    /// "orientation" and a view's angle: the UCS the view is set in. With it, a plan's north
    /// is the UCS's v — reachable through the UCS, just as the materials are through "from". A sentinel,
    /// never a number: the angle is the same modulo a full turn, so it could be no sentence of its own.
    /// </summary>
    public const string FollowUcs = "ucs";

    /// <summary>The floors of a plan shown dimmed.</summary>
    public const int EntouragePen = 2;

    /// <summary>The drawing-set layer a view's construction lines go on. Those lines are left out of prints.</summary>
    public const string ConstructionLayer = "CONSTRUCTION";

    public const double DefaultLevelMarkSize = 5;

    public const string RefPlaneColor = "#2b7a9e";

    public static void UseProduct(ProductManifest product)
    {
        if (product.Disciplines is { Length: > 0 })
        {
            Disciplines = product.Disciplines;
        }
    }

    /// <summary>
    /// Hidden lines: whether edges hidden by nearer geometry are drawn. A section and a plan
    /// show it — what the south wall masks is still the remembered line — an elevation does not: the facade
    /// in front is nearly all of it, and a glazed one would turn into a ghost of the framing behind it.
    /// </summary>
    public static bool ShowsHidden(Entity? project, string kind, string? own)
    {
        // One default for a set of views: hiddenLines on the project — "show" or "hide". A
        // view's own "show" or "hide" wins; "inherit" none. The kind stays the fallback.
        if (own is "show" or "hide")
        {
            return own == "show";
        }
        var shared = (string?)project?.Attrs["viewDefaults"]?["hiddenLines"]?[kind];
        // Precedence runs from the view's own value to the project's hiddenLines for this kind to
        // the fallback by kind. Any value other than "show" or "hide", "inherit" included, falls
        // through to the next level. The fallback shows hidden lines for every kind except
        // elevation.
        return shared is "show" or "hide" ? shared == "show" : kind != "elevation";
    }

    /// <summary>
    /// The storey elevations, ascending.
    /// </summary>
    private static IReadOnlyList<double> Levels(IModelView m) =>
        Spatial.Storeys(m).Select(s => s.Num("elevation")).ToList();

    /// <summary>A view of the model, itself or a paper view.</summary>
    public static Entity? Find(IModelView m, string id)
    {
        var e = m.Get(id);
        // A stored view wins over every synthetic id. This lets a stored view with an id such as
        // "3d" shadow the built-in one.
        if (e is not null && e.Class == Class)
        {
            return e;
        }

        if (id == "3d")
        {
            return GraphicsSets.As3dView(m);
        }

        if (id.StartsWith("paper:", StringComparison.Ordinal))
        {
            return PaperViews.Find(m, id);
        }

        // A floor plane before there is a stored view: the default view of it — nothing written down.
        if (id.StartsWith("plan:", StringComparison.Ordinal) && m.Get(id[5..]) is { Class: "IfcBuildingStorey" } s)
        {
            // This default plan is built in memory only and never added to the model. OwnView
            // turns it into a stored view once a setting is written.
            return new Entity(id, Class, s.Name, new JsonObject
            {
                ["kind"] = "plan", ["storeyId"] = s.Id, ["cutHeight"] = DefaultCut, ["scale"] = DefaultPlanScale(m),
            }, null);
        }

        return null;
    }

    /// <summary>
    /// Writes the view's own settings: its own Zensaren-View, or a first one from the
    /// storey plan it defaults to — the floor plane itself stays nothing but the storey's square.
    /// </summary>
    public static string OwnView(ICommandContext ctx, Entity view, Action<JsonObject> change)
    {
        // A stored view is changed on a clone of its attributes, which is then replaced in the
        // model. The same path serves the existing storey plan reached by the recursive call
        // below.
        if (ctx.Model.Get(view.Id) is { Class: Class } own)
        {
            var attrs = own.CloneAttrs();
            change(attrs);
            ctx.Replace(own.With(attrs: attrs));
            return own.Id;
        }

        if (!view.Id.StartsWith("plan:", StringComparison.Ordinal) || view.Str("storeyId") is not { } storeyId)
        {
            throw new CommandException("That view keeps no settings of its own.");
        }

        // An existing storey plan, handles and depths and all: the right to set the settings itself.
        if (StoreyPlans.Of(ctx.Model, storeyId) is { } existing)
        {
            // The storey already has a stored plan, so the change goes there instead of creating a
            // second plan for the same storey.
            return OwnView(ctx, existing, change);
        }

        var attrs2 = view.CloneAttrs();
        change(attrs2);
        var plan = new Entity(ctx.NewId(), Class, view.Name, attrs2);
        ctx.Add(plan);
        // The new plan is registered as the storey's plan. Later lookups through StoreyPlans.Of
        // then find it rather than the synthetic one.
        StoreyPlans.Rehome(ctx, storeyId, plan.Id);
        return plan.Id;
    }

    /// <summary>
    /// A plan's scale by an empty answer: the project's planScale, else 100 — the room of
    /// the projects. Per view once it says so.
    /// </summary>
    private static double DefaultPlanScale(IModelView m) =>
        Standards.ViewScale(Spatial.Project(m)?.Attrs["drafting"]?["planScale"]) ?? 100;

    /// <summary>
    /// A plan's circumstances: the cut, the ranges above and below. Plans need levels every
    /// projection shares, so they belong to the project and follow a view; the ranges and the cut belong to
    /// it where it was chosen for one.
    /// </summary>
    public static ResolvedRange Range(IModelView m, Entity view) =>
        ViewRanges.Resolve(
            m.Get(view.Str("storeyId") ?? "")?.Num("elevation") ?? 0,
            view.NumOrNull("cutHeight") ?? DefaultCut,
            ViewRange.From(view.Attrs["viewRange"]),
            Levels(m));

    private static (Vec3 Min, Vec3 Max)? Bounds(IEnumerable<DrawPart> parts) =>
        Measure.Bounds(parts.Select(p => p.Solid));

    public static (ViewSpec? Spec, string? Error) Spec(IModelView m, Entity view, IReadOnlyList<DrawPart> parts,
        IServices? services = null)
    {
        var am = Spatial.Project(m);
        var kind = view.Str("kind") ?? "plan";
        var hidden = ShowsHidden(am, kind, view.Str("hiddenLines"));
        switch (kind)
        {
            case "plan":
            {
                var plan = m.Get(view.Str("storeyId") ?? "");
                if (plan is null || plan.Class != "IfcBuildingStorey")
                {
                    return (null, "The plan's storey is gone.");
                }

                // A plan cut across a sloped plane. The site is seen, not cut: its artifacts hang out
                // of it, and the range above and below comes to nothing under one — the pad is remembered, and the
                // grading of the asset is a child of the one seen. The view's word is its kind: pad or asset.
                if (SitePlans.Of(view) is not null)
                {
                    // The site cut sits one metre above the highest geometry, so nothing is sliced
                    // and everything is seen from above. An empty list of parts puts the cut at 1.
                    var reach = Bounds(parts)?.Max.Z ?? 0;
                    return (ViewSpec.Plan(
                        cutZ: reach + 1,
                        bands: new RangeBands(Above: 10000, Below: 0, BeyondFrom: null),
                        hidden: false, up: false), null);
                }

                var range = Range(m, view);
                var bands = ViewRanges.Bands(range);
                var overhead = view.Str("look") == "up";

                // The range above the cut comes to nothing unless asked for: not seen from over, and not above
                // it. Downward is part of what is cut.
                if (!overhead && !ViewStyles.Of(m, view).Overhead)
                {
                    // Only the Above band is cleared. Looking up, or a style with Overhead set,
                    // keeps the band.
                    bands = bands with { Above = 0 };
                }
                return (ViewSpec.Plan(range.Cut, bands, hidden, overhead), null);
            }

            case "section" when ElementViews.Is(view):
                return Seeing(m, view, ElementViews.Spec(m, view, parts, services, hidden));

            case "section" when AcrossSections.Is(view):
                return Seeing(m, view, AcrossSections.Spec(m, view, parts, services, hidden));

            case "section":
            {
                var (path, length, error) = SectionPaths.Resolve(m, services, view);
                if (path is null)
                {
                    return (null, error);
                }

                // The cut of each part of the path: the part of a section through a polyline that crosses it.
                // The depth was measured from the whole line — from where the cut goes further.
                var (cuts, alongPath) = SectionPaths.Cuts(view, path);
                // An empty cut list means the path has no two distinct points. The section needs
                // at least one segment to take its frame from.
                if (cuts.Count == 0)
                {
                    return (null, "A section needs two different points.");
                }

                return (Seeing(m, view, ViewSpec.Section(cuts[0].A, cuts[0].B,
                    view.NumOrNull("depth") ?? 10000, hidden, alongPath)), null);
            }

            case "elevation":
            {
                var bounds = Bounds(parts);
                // An empty model is refused unless originX pins the frame. In that case the unit
                // box below stands in for the missing extent.
                if (bounds is null && view.NumOrNull("originX") is null)
                {
                    return (null, "There is nothing to see.");
                }

                // An empty model with a fixed origin still has its frame: a small box around the origin.
                var box = bounds ?? (new Vec3(-1, -1, 0), new Vec3(1, 1, 1));
                var look = LookOf(view);
                var spec = ViewSpec.Elevation(look, box, hidden, view.NumOrNull("originX"));
                var front = Front(box, look);
                var clip = ElevationMarkers.Clip(view, front);
                if (clip is { } at)
                {
                    var f = spec.Frame;
                    // Slides the frame origin along the sight direction so that its depth along
                    // look equals the clip station; the right and up axes stay as they were. For
                    // example, with look (0, -1), an origin at y = 4 and a clip at -10, the offset
                    // is -10 - (-4) = -6.
                    var origin = f.Origin + f.Dir * (at - (f.Origin.X * look.X + f.Origin.Y * look.Y));
                    spec = spec with { Frame = new ViewFrame(origin, f.Right, f.Up, f.Dir), Cut = true };
                }

                // Depth of the near face, or of the clip when there is one, measured from the
                // frame origin along look. The depth limit and the "near" beyond segment both
                // count from here.
                var near = (clip ?? front) - (spec.Frame.Origin.X * look.X + spec.Frame.Origin.Y * look.Y);
                if (view.NumOrNull("depth") is { } depth && depth > 0)
                {
                    // Below is kept as a depth from the frame origin, so the view's own depth is
                    // added on top of near. A depth of zero or less sets no limit.
                    spec = spec with { Below = near + depth };
                }

                spec = Seeing(m, view, spec, near);
                if (ElevationMarkers.Extent(view) is { } extent)
                {
                    // The extent is stored in model coordinates along Right; subtracting the
                    // origin's station turns it into frame coordinates. With the origin at station
                    // 3 and an extent of (5, 9), the span is (2, 6).
                    var offset = Vec3.Dot(spec.Frame.Origin, spec.Frame.Right);
                    spec = spec with { Span = (extent.Item1 - offset, extent.Item2 - offset) };
                }

                return (spec, null);
            }

            case "plane":
                return (RefPlanes.Spec(view, hidden), null);

            case "drafting":
                return (DraftingSpec, null);

            case "3d":
                return (View3dDrawings.Prepare(m, view, parts, services).Spec, null);

            default:
                return (null, $"„{kind}” is not a kind of view.");
        }
    }

    /// <summary>A view's segment beyond but in range, as set; under a section the displacements.</summary>
    private static ViewSpec Seeing(IModelView m, Entity view, ViewSpec spec, double from = 0) =>
        ViewStyles.Of(m, view).Beyond switch
        {
            "cut" when spec.Cut => spec with { CutOnly = true },
            "near" => spec with { BeyondFrom = from + ViewStyles.Of(m, view).NearDepth },
            _ => spec,
        };

    /// <summary>
    /// A failed spec is passed through unchanged, error included.
    /// </summary>
    private static (ViewSpec? Spec, string? Error) Seeing(IModelView m, Entity view, (ViewSpec? Spec, string? Error) r) =>
        r.Spec is null ? r : (Seeing(m, view, r.Spec, 0), r.Error);

    /// <summary>The direction the cut looks in: left to right of the cut line.</summary>
    public static Vec2? Look(Entity view) => view.Str("kind") switch
    {
        "section" => SectionPaths.Points(view) is { Count: >= 2 } p
            && (p[1] - p[0]) is { Length: >= 1e-9 } d ? d.Normalized().Perp : null,
        "elevation" => LookOf(view),
        _ => (Vec2?)null,
    };

    /// <summary>Whether the view owns an orienting of its own — the plan does, no other kind.</summary>
    public static bool Orientable(Entity view) => (view.Str("kind") ?? "plan") == "plan";

    /// <summary>The orientation, radians clockwise. Zero where the view says nothing — always,
    /// and with the UCS in "orientation": where the author set none, the plan stood at north.</summary>
    public static double Orientation(IModelView m, Entity view)
    {
        if (!Orientable(view))
        {
            return 0;
        }

        var node = view.Attrs["orientation"];
        // FollowUcs is checked as a string before any number is parsed. Without it, Json.Number
        // would read the sentinel as nothing and the plan would stay at north.
        if (node is JsonValue value && value.TryGetValue<string>(out var mode) && mode == FollowUcs)
        {
            return Location.Ucs(m) is { } ucs ? ucs.Angle : 0;
        }

        return Json.Number(node) ?? 0;
    }

    /// <summary>What an author said about it: nothing, a number of degrees, or the UCS. The
    /// angle kept no matter its size — the orientation has no default.</summary>
    private static JsonNode? OrientationArg(JsonNode? angleArg, JsonNode? ucsArg)
    {
        // Following the UCS outranks any angle given in the same call.
        if (ucsArg is JsonValue value && value.TryGetValue<bool>(out var follow) && follow)
        {
            return FollowUcs;
        }

        if (angleArg is null)
        {
            return null;
        }

        var angle = Json.Number(angleArg)
            ?? throw new CommandException("A view's orientation is an angle in degrees.");
        if (!double.IsFinite(angle))
        {
            throw new CommandException("A view's orientation is an angle in degrees.");
        }

        // Normalize comes before rounding, so an angle one full turn apart stores the same value.
        // Rounding to 9 places removes float noise, and a result of about zero is written as null
        // so that north stays the absent default.
        var d = Math.Round(Turning.Normalize(angle), 9);
        return Math.Abs(d) < 1e-9 ? null : JsonValue.Create(d);
    }

    /// <summary>The angle by which a drawing is drawn turned, radians counter-clockwise: what
    /// rotating the drawing changes is the north, and with it where everything sits on the sheet.</summary>
    public static double Turn(IModelView m, Entity view)
    {
        var north = Turning.Normalize(Orientation(m, view));
        // Orientation is clockwise while Turn is counter-clockwise, hence the minus sign. An
        // orientation that normalises to zero gives exactly 0, so no float residue rotates the
        // sheet.
        return Math.Abs(north) < 1e-9 ? 0 : -north * Math.PI / 180;
    }

    /// <summary>
    /// The near face of the model's extent along the sight line, in model metres: the depth of
    /// the cut a reference made from the view falls in. Plans and sections have theirs in the shared marker
    /// reference, so a piece's depth is known without the drawing; only an elevation's own
    /// lies out of it, along its viewing direction — absent on an empty model.
    /// </summary>
    private static double Front((Vec3 Min, Vec3 Max) b, Vec2 look) =>
        new[] { b.Min.X, b.Max.X }.SelectMany(x => new[] { b.Min.Y, b.Max.Y }, (x, y) => x * look.X + y * look.Y).Min();

    internal static double? ModelFront(IQueryContext q, Entity view) =>
        view.Str("kind") == "elevation" && Bounds(Gather(q, view).Parts) is { } b
            ? Front(b, LookOf(view))
            : null;

    private static Vec2 LookOf(Entity view) => view.Str("direction") switch
    {
        "south" => new Vec2(0, 1),
        "east" => new Vec2(-1, 0),
        "west" => new Vec2(1, 0),
        _ => new Vec2(0, -1),
    };

    /// <summary>An elevation's sketch plane: its own vertical one — parallel to the facade,
    /// passing it at originX, named by planeDepth (the query builds it the same way).</summary>
    public static WorkPlane? ElevationPlane(Entity view)
    {
        if (view.Str("kind") != "elevation" || view.NumOrNull("originX") is not { } at)
        {
            return null;
        }

        var look = LookOf(view);
        var dir = new Vec3(look.X, look.Y, 0);
        var right = new Vec3(look.Y, -look.X, 0);
        return new WorkPlane(right * at + dir * view.Num("planeDepth"), right, Vec3.UnitZ, -dir);
    }

    /// <summary>Writes an elevation's plane down: originX from its frame, depth from the model.</summary>
    public static Entity FixElevationPlane(ICommandContext ctx, Entity view, double? depth = null)
    {
        if (view.Str("kind") != "elevation")
        {
            throw new CommandException("Only an elevation takes a sketch plane: a plan, a section and a reference plane have theirs.");
        }

        var attrs = view.CloneAttrs();
        var look = LookOf(view);
        var dir = new Vec3(look.X, look.Y, 0);
        var right = new Vec3(look.Y, -look.X, 0);
        // Bounds are gathered only when a value still has to be derived. When both originX and a
        // depth are already known, the model is not walked at all.
        if (view.NumOrNull("originX") is null || (depth is null && view.NumOrNull("planeDepth") is null))
        {
            var b = Bounds(Gather(ctx.Query, view).Parts);
            if (view.NumOrNull("originX") is null)
            {
                // With no geometry the origin is 0. Otherwise it is the default elevation frame's
                // origin projected onto right and rounded to 9 places.
                attrs["originX"] = b is null
                    ? 0
                    : Math.Round(Vec3.Dot(ViewSpec.Elevation(look, b.Value, false).Frame.Origin, right), 9);
            }

            // An explicit depth wins, then the stored planeDepth, then the nearest model face
            // along dir, which is the same minimum that Front computes.
            depth ??= view.NumOrNull("planeDepth") ?? (b is null ? 0
                : new[] { b.Value.Min.X, b.Value.Max.X }.SelectMany(x => new[] { b.Value.Min.Y, b.Value.Max.Y },
                    (x, y) => Vec3.Dot(new Vec3(x, y, 0), dir)).Min());
        }
        // The rounding to 9 places matches originX, so that stored values do not carry float
        // noise.
        attrs["planeDepth"] = Math.Round(depth ?? view.Num("planeDepth"), 9);
        var e = view.With(attrs: attrs);
        ctx.Replace(e);
        return e;
    }

    /// <summary>A reference plane from its JSON: three points, a face point + normal, or the
    /// plane of a view at an optional offset.</summary>
    private static JsonObject PlaneFrom(ICommandContext ctx, JsonObject a)
    {
        if (a["points"] is JsonArray pts)
        {
            var coords = pts.Select(n => ParseVec3OrNull(n)).ToList();
            // A plane through points needs exactly three valid [x, y, z] entries. A fourth entry,
            // or one that does not parse, is rejected.
            if (coords.Count != 3 || coords.Any(p => p is null))
            {
                throw new CommandException("A plane through points takes three [x, y, z].");
            }

            return RefPlanes.Through(coords[0]!.Value, coords[1]!.Value, coords[2]!.Value);
        }

        if (ParseVec3OrNull(a["point"]) is { } point)
        {
            var normal = ParseVec3OrNull(a["normal"])
                ?? throw new CommandException("A plane on a face needs the face's normal [x, y, z].");
            // A wall's facing follows its placement (the element's axis of depth along its length,
            // as the element has it now); hosted on a slab the face tells out on its own.
            if (a["elementId"] is JsonValue hostNode && (string?)hostNode is { } host && ctx.Model.Get(host) is { } hosted
                && ElementFaces.At(ElementFaces.Of(ctx.Services, hosted, ctx.Model), point, normal, 0.3) is { IsEdge: false } f)
            {
                // When the point lies on a non-edge face of the host element within 0.3, that
                // face's own normal replaces the given one.
                normal = f.Normal;
            }

            return RefPlanes.OnFace(point, normal);
        }

        if ((string?)a["fromView"] is { } id)
        {
            var view = Find(ctx.Model, id) ?? throw new CommandException("There is no such view.");
            var wp = PlaneOf(ctx.Model, ctx.Services, view)
                ?? throw new CommandException(view.Str("kind") == "elevation"
                    ? "The elevation has no sketch plane yet."
                    : "That view lies on no plane (a 3D view).");
            return RefPlanes.Offset(wp, Json.Number(a["offset"]) ?? 0);
        }

        throw new CommandException("A reference plane is made through three points, on a face (a point and its normal), or from a view's plane.");
    }

    /// <summary>
    /// The view's own plane: in plan a story's, in a section at atX the cut into it, in an
    /// elevation its own vertical one; a drafting view lies on the sheet; a 3D view on none.
    /// </summary>
    public static WorkPlane? PlaneOf(IModelView m, IServices? services, Entity view, double? atX = null)
    {
        switch (view.Str("kind") ?? "plan")
        {
            case "plan":
                var storey = m.Get(view.Str("storeyId") ?? "");
                return new WorkPlane(new Vec3(0, 0, storey?.Num("elevation") ?? 0), Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ);

            case "section":
                // The pieces of a dog-legged section each look their own way; on the plane of
                // the piece the sketch point lies over — the last one containing the x, else the first.
                var sectionPath = SectionPaths.Resolve(m, services, view).Pts;
                if (sectionPath is null)
                {
                    return null;
                }

                var cuts = SectionPaths.Cuts(view, sectionPath).Pieces;
                if (cuts.Count == 0)
                {
                    return null;
                }

                // A dog-legged path picks the last piece whose start station is at or before x,
                // with 1e-9 of tolerance. When x falls before every piece, or no x is given, the
                // first piece is used.
                var piece = atX is { } x
                    ? cuts.LastOrDefault(c => c.Station <= x + 1e-9) ?? cuts[0]
                    : cuts[0];
                var frame = ViewSpec.Section(piece.A, piece.B, 1, true, false).Frame;
                // The origin is moved back by the piece's station so that sketch x means the same
                // distance along the whole path as it does in the drawing.
                return new WorkPlane(frame.Origin - frame.Right * piece.Station, frame.Right, frame.Up, -frame.Dir);

            case "elevation":
                return ElevationPlane(view);

            case "plane":
                return RefPlanes.Of(view);

            case "drafting":
                return new WorkPlane(Vec3.Zero, Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ);

            default:
                return null;
        }
    }

    /// <summary>
    /// Duplicates a view or a project drawing: a new Zensaren-View with the same settings, new
    /// drawings over its annotations. Returns the copy and the number of drawings duplicated.
    /// </summary>
    public static (Entity View, int Drawings) Duplicate(ICommandContext ctx, string id, string? name, string? discipline, bool withDetailing)
    {
        var original = Find(ctx.Model, id) ?? throw new CommandException("There is no such view.");
        var attrs = original.CloneAttrs();

        // A drawing inherits its base view's drawing. `3d` is the positioned isometric, a view of the shared
        // model rather than one already carrying kind 3d: its copy must keep the rule view kind follows.
        if (id == "3d")
        {
            // The built-in "3d" view is given an explicit kind on the copy, so the copy still
            // behaves as a 3D view.
            attrs["kind"] = "3d";
        }

        if (discipline is { Length: > 0 })
        {
            attrs["discipline"] = discipline;
        }

        var copy = new Entity(ctx.NewId(), Class,
            name is { Length: > 0 } ? name : CopyName(ctx.Model, original.Name, Class), attrs);
        ctx.Add(copy);
        var drawings = 0;
        // The list is materialised before the loop because the loop adds annotations. Otherwise it
        // would add to the same collection it is reading. Without detailing, only the view's north
        // arrow and scale bar go with it.
        foreach (var ann in ctx.Model.OfClass("IfcAnnotation").Where(x => x.Str("viewId") == id
                     && (withDetailing || x.PredefinedType is "NORTHARROW" or "SCALEBAR")).ToList())
        {
            var aa = ann.CloneAttrs();
            aa["viewId"] = copy.Id;
            var dup = new Entity(ctx.NewId(), ann.Class, ann.Name, aa, ann.PredefinedType);
            ctx.Add(dup);

            // The copy is related wherever the original is a related element, each with the same
            // relating side; relations the original relates stay with it.
            foreach (var rel in ctx.Model.RelationsOf(ann.Id).Where(x => x.Related.Contains(ann.Id)).ToList())
            {
                ctx.Relate(rel.Class, rel.Relating, dup.Id);
            }

            drawings++;
        }

        return (copy, drawings);
    }
}
