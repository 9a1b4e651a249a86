/*
 * Registers the drafting module with the host: an IfcGrid class and an IfcAnnotation class, 3D
 * geometry for annotations, a set of services, and the commands and queries that edit grid axes,
 * dimensions, texts and leaders kept as JSON attributes on entities. Each command reads its
 * arguments from a JsonObject, checks them, and throws a CommandException with a message for the
 * user on bad input. It then changes the model through the command context by adding, replacing or
 * removing entities. Grid commands keep every axis of a grid in its "axes" attribute and write the
 * whole list back at once. Linear dimension commands read stations (a point plus an optional
 * hold), re-resolve those holds against a drawing generated for the dimension's view, and save
 * points, per-segment texts and offsets together. The module also answers for IViewAnnotations by
 * chaining the view marks of several drafting parts.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>
/// Grids, dimensions, texts and drafted elements on views.
/// </summary>
public sealed class DraftingModule : IZensarenModule, IViewAnnotations
{
    public string Id => "drafting";
    public string Name => "Drafting";

    /// <summary>
    /// Called with the host's registry; everything the module offers is declared here, the commands
    /// as lambdas that close over the static helpers at the end of the class.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // A grid carries one editable field, its axis style; the axes themselves live in the
        // "axes" attribute that Write fills.
        r.Class(new ClassDescriptor("IfcGrid", "Grid", new[]
        {
            new FieldDescriptor("axisStyle", "Axis style", "text"),
        }, "#555555", "annotation"));
        // One annotation class serves dimensions, texts and drafted lines: width, alignment and
        // leader show only where Texts.OnTexts allows, and "locked" only when dimKind is
        // "angular".
        r.Class(new ClassDescriptor("IfcAnnotation", "Annotation", new[]
        {
            new FieldDescriptor("text", "Text", "text"),
            new FieldDescriptor("textStyle", "Text style", "text"),
            new FieldDescriptor("dimStyle", "Dimension style", "text"),
            new FieldDescriptor("angle", "Angle", "angle"),
            new FieldDescriptor("format", "Slope written as", "choice", Choices:
                DimensionKinds.SlopeFormats),
            new FieldDescriptor("z", "Level written", "length"),
            new FieldDescriptor("textHeight", "Text height", "number", 0.5, 50),
            new FieldDescriptor("extSuppress", "Extension lines left out", "choice",
                Choices: Drawing.Standards.ExtSuppressChoices),
            new FieldDescriptor("width", "Width", "length", 0, ShowIf: Texts.OnTexts),
            new FieldDescriptor("align", "Alignment", "choice", Choices: Texts.Alignments,
                ShowIf: Texts.OnTexts),
            new FieldDescriptor("leader", "Leader", "removeOnly", ShowIf: Texts.OnTexts),
            new FieldDescriptor("locked", "Locked", "bool",
                ShowIf: FieldDescriptor.When("dimKind", "angular")),
        }, "#555555", "annotation"));
        r.Geometry("IfcAnnotation", Cad.Drafts.Geometry3d);
        // The module registers itself, so the host reaches Marks below through this service.
        r.Service<IViewAnnotations>(this);
        r.Service<ISectionPaths>(new ShapeSectionPaths());
        r.Service<IArrayPaths>(new ShapeArrayPaths());
        r.Service<IDraftedGeometry>(new ShapeDraftedGeometry());
        // Each of these parts registers its own commands and services on the same registry.
        Cad.DraftCommands.Register(r);
        Cad.DxfImport.Register(r);
        Cad.Underlays3d.Register(r);
        Cad.ViewImages.Register(r);
        Cad.SymbolInstances.Register(r);
        Cad.SymbolBoards.Register(r);
        Cad.TitleBlockBoards.Register(r);
        Cad.LineworkConvert.Register(r);
        r.Service<IElementPlacement>(new Zensaren.Drafting.Cad.AnnotationPlacement());

        r.Service<IDeletion>(new AxisDeletion());
        r.Service<IPartPlacement>(new AxisPlacement());
        // Four IProjectUpgrade services are registered in this method: dimension, dimension frame,
        // tag hold and tag leader upgrades.
        r.Service<IProjectUpgrade>(new DimensionUpgrade());
        AngleLocks.Register(r);
        r.Service<IProjectUpgrade>(new DimensionFrameUpgrade());
        r.Service<ITransformFollowers>(new TagFollowers());
        r.Service<IProjectUpgrade>(new TagHoldUpgrade());
        r.Service<IProjectUpgrade>(new TagLeaderUpgrade());
        Tags.Register(r);
        TableCommands.Register(r);
        TableSuggest.Register(r);

        // Adds one axis to the project's grid, found or made by Grids.Ensure, after WithStyle has
        // applied any axis style named in the arguments; the reply gives the grid id and the tag
        // used.
        r.Command("addAxis", "Grid axis", (ctx, a) =>
        {
            // A missing or non-numeric coordinate counts as 0, so a call with no points gives
            // (0,0) to (0,0) and the length check rejects it.
            Vec2 p1 = new(Json.Number(a["x1"]) ?? 0, Json.Number(a["y1"]) ?? 0);
            Vec2 p2 = new(Json.Number(a["x2"]) ?? 0, Json.Number(a["y2"]) ?? 0);
            if ((p2 - p1).Length < 0.001)
                throw new CommandException("An axis needs two different points.");
            Entity grid = WithStyle(ctx, Grids.Ensure(ctx), a);
            List<Axis> axes = Grids.Axes(grid);
            StyleBook book = DraftingResources.Book(ctx.Model);
            // A tag that is blank after trimming counts as not given; the next free tag is then
            // derived from the axis direction and the first label of the grid's axis style.
            string tag = ((string?)a["tag"])?.Trim() is { Length: > 0 } asked ? asked
                       : Grids.NextTag(axes, (p2 - p1).Normalized(), Grids.StyleOf(book, grid).FirstLabel);
            if (axes.Any(x => x.Tag == tag))
                throw new CommandException($"The grid has an axis {tag} already.");
            axes.Add(new Axis(tag, p1, p2, null));
            Write(ctx, grid, axes);
            return new JsonObject { ["gridId"] = grid.Id, ["tag"] = tag };
        });
        // Changes one axis named by its current tag; every other argument is optional and falls
        // back to the axis as it stands.
        r.Command("updateAxis", "Change grid axis", (ctx, a) =>
        {
            Entity grid = Spatial.Require(ctx.Model, (string?)a["gridId"], "IfcGrid");
            List<Axis> axes = Grids.Axes(grid);
            int i = axes.FindIndex(x => x.Tag == (string?)a["tag"]);
            if (i < 0) throw new CommandException("The grid has no such axis.");
            Axis current = axes[i];
            string tag = ((string?)a["newTag"])?.Trim() is { Length: > 0 } t ? t : current.Tag;
            if (tag != current.Tag && axes.Any(y => y.Tag == tag))
                throw new CommandException($"The grid has an axis {tag} already.");
            // "ends" is taken only when it is one of the four known values; anything else,
            // including a missing key, keeps the axis's current ends.
            string? ends = a.ContainsKey("ends") && (string?)a["ends"] is "both" or "start" or "end" or "none" ? (string?)a["ends"] : current.Ends;
            Vec2 p1 = new(Json.Number(a["x1"]) ?? current.A.X, Json.Number(a["y1"]) ?? current.A.Y);
            Vec2 p2 = new(Json.Number(a["x2"]) ?? current.B.X, Json.Number(a["y2"]) ?? current.B.Y);
            if ((p2 - p1).Length < 0.001)
                throw new CommandException("An axis needs two different points.");
            axes[i] = new Axis(tag, p1, p2, ends);
            Write(ctx, grid, axes);

            // Pins follow the axis by the move of its midpoint: an axis from (0,0)–(0,10) moved to
            // (2,0)–(2,10) has its midpoint go from (0,5) to (2,5), so the shift is (2,0).
            Vec2 shift = (p1 + p2) * 0.5 - (current.A + current.B) * 0.5;
            // Pins are looked up under the old tag, since this runs before the retag below. This order
            // is kept as it stands.
            Pins.FollowAxis(ctx, grid.Id, current.Tag, Placement2D.Move(shift));
            // Retagging runs only when the tag really changed, and maps just the one old tag to
            // the new one.
            if (tag != current.Tag)
                Grids.Retag(ctx, grid.Id, new Dictionary<string, string> { [current.Tag] = tag });
            return null;
        });
        // Renumbers the axes of the named grid, or of the first grid in the model when no id is
        // given; a grid that any IDrivenElements service drives is refused.
        r.Command("renumberAxes", "Renumber grid axes", (ctx, a) =>
        {
            Entity grid = (string?)a["gridId"] is { Length: > 0 } id
                        ? Spatial.Require(ctx.Model, id, "IfcGrid")
                        : ctx.Model.OfClass("IfcGrid").FirstOrDefault()
                          ?? throw new CommandException("The project has no grid.");
            if (ctx.Services.All<IDrivenElements>().Any(d => d.Drives(ctx.Model, grid)))
                throw new CommandException(
                    "This grid is made from its own settings (a hall's): renumber it there.");
            List<Axis> axes = Grids.Axes(grid);
            List<string>? tags = (a["tags"] as JsonArray)?.Select(t => (string?)t).OfType<string>().ToList();
            string? direction = (string?)a["direction"];
            // && binds tighter than ||, so direction "x" alone chooses numbers; with no direction
            // the first axis among the given tags decides through Grids.AlongX, and any other
            // direction means letters by default.
            bool byX = direction == "x" || direction == null && tags is { Count: > 0 }
                && axes.FirstOrDefault(ax => tags.Contains(ax.Tag)) is { } f && Grids.AlongX(f);
            string scheme = (string?)a["scheme"] is { Length: > 0 } s ? s
                          : byX ? "numbers" : "letters";
            // skipIO is true unless the argument is a boolean false; reverse and descending are
            // true only when given as boolean true.
            bool skipIO = a["skipIO"] is not JsonValue vo || !vo.TryGetValue(out bool o) || o;
            bool reverse = a["reverse"] is JsonValue vr && vr.TryGetValue(out bool rv) && rv;
            bool descending = a["descending"] is JsonValue vd && vd.TryGetValue(out bool dd) && dd;
            Dictionary<string, string> map = Grids.Renumber(axes, tags, direction, scheme,
                (string?)a["start"], ((string?)a["prefix"])?.Trim() ?? "", skipIO, reverse, descending);
            // The map holds every axis considered, including unchanged ones, so only pairs whose
            // tag differs count as changed.
            int changed = map.Count(p => p.Key != p.Value);
            if (changed > 0)
            {
                // Axes missing from the map keep their tag; the retag then carries the map to
                // whatever refers to the grid's axes.
                Write(ctx, grid, axes.Select(ax => map.TryGetValue(ax.Tag, out string? t)
                                             ? ax with { Tag = t } : ax).ToList());
                Grids.Retag(ctx, grid.Id, map);
            }
            JsonObject m = new();
            foreach ((string was, string now) in map) m[was] = now;
            return new JsonObject { ["gridId"] = grid.Id, ["tags"] = m, ["changed"] = changed };
        });
        // Non-numeric entries become NaN, which the spacing check in makeGrid rejects because NaN
        // > 0.001 is false; anything that is not an array gives no spacings.
        static List<double> nums(JsonNode? n) =>
            n is JsonArray a ? a.Select(v => Json.Number(v) ?? double.NaN).ToList() : new();
        // Trimmed text when it has any, otherwise the fallback.
        static string Given(string? asked, string fallback) =>
            asked?.Trim() is { Length: > 0 } s ? s : fallback;
        // Builds a rectangular grid from spacings: "x" spacings place axes across (running along
        // v), "y" spacings place axes along (running along u), each set numbered from its own
        // first label.
        r.Command("makeGrid", "Grid", (ctx, a) =>
        {
            List<double> xs = nums(a["x"]), ys = nums(a["y"]);
            // Every spacing must exceed 0.001, the two lists together hold at most 400 values, and
            // at least one list must be non-empty.
            if (xs.Any(v => !(v > 0.001)) || ys.Any(v => !(v > 0.001)))
                throw new CommandException("A spacing is a length above zero.");
            if (xs.Count + ys.Count > 400)
                throw new CommandException("At most 400 spacings.");
            if (xs.Count + ys.Count == 0)
                throw new CommandException("Give the spacings across, along or both.");
            // Without an origin array the grid starts at the default Vec2; extend, the length the
            // axes run past the grid at each end, defaults to 1.5.
            Vec2 origin = a["origin"] is JsonArray ? P(a["origin"]) : default;
            double extend = Json.Number(a["extend"]) ?? 1.5;
            if (!(extend >= 0))
                throw new CommandException("The axes run past the grid by a length of zero or more.");
            // The angle is in degrees; u and v are the rotated x and y directions, (1,0) and (0,1)
            // at angle 0.
            double ang = (Json.Number(a["angle"]) ?? 0) * Math.PI / 180;
            Vec2 u = new(Math.Cos(ang), Math.Sin(ang)), v = new(-Math.Sin(ang), Math.Cos(ang));
            Entity grid = WithStyle(ctx, Grids.Ensure(ctx), a);
            // With replace true the grid's old axes are dropped; otherwise new axes join the
            // existing ones and must not reuse their tags.
            List<Axis> axes = a["replace"] is JsonValue rp && rp.TryGetValue(out bool rpl) && rpl
                            ? new() : Grids.Axes(grid);
            double spanX = xs.Sum(), spanY = ys.Sum();
            // One axis has no length of its own: it runs the other run's spacings.
            double baseX = xs.Count > 0 ? spanY : double.MaxValue;
            double baseY = ys.Count > 0 ? spanX : double.MaxValue;
            // With x = [5,5], no y and extend 1.5, the along axis runs over spanX but the across
            // axes span spanY = 0, so baseX = 0 and the check passes because 0 + 3 ≥ 0.001; with
            // extend 0 it throws.
            if (Math.Min(baseX, baseY) + 2 * extend < 0.001)
                throw new CommandException("The axes need a length: give spacings both ways, " +
                    "or let them run past the grid.");
            JsonArray made = new();
            bool reverseX = a["reverseX"] is JsonValue rx && rx.TryGetValue(out bool rxx) && rxx;
            bool reverseY = a["reverseY"] is JsonValue ry && ry.TryGetValue(out bool ryy) && ryy;
            bool descendingX = a["descendingX"] is JsonValue dx && dx.TryGetValue(out bool dxx) && dxx;
            bool descendingY = a["descendingY"] is JsonValue dy && dy.TryGetValue(out bool dyy) && dyy;
            // Walk always yields 0 first, so n spacings give n+1 axes and an empty list still
            // gives one axis at 0; for x = [5,5] the across axes stand at 0, 5 and 10 and run from
            // t = −1.5 to 1.5.
            List<double> across = Walk(xs).ToList();
            // Across labels start at "1" and along labels at "A" unless firstX or firstY give a
            // non-blank start.
            List<string> xTags = Labels(Given((string?)a["firstX"], "1"), across.Count,
                reverseX, descendingX, Text(a["prefixX"]), Text(a["suffixX"]));
            for (int k = 0; k < xTags.Count; k++)
                Add(xTags[k], At(across[k], -extend), At(across[k], spanY + extend));
            List<double> along = Walk(ys).ToList();
            List<string> yTags = Labels(Given((string?)a["firstY"], "A"), along.Count,
                reverseY, descendingY, Text(a["prefixY"]), Text(a["suffixY"]));
            for (int k = 0; k < yTags.Count; k++)
                Add(yTags[k], At(-extend, along[k]), At(spanX + extend, along[k]));
            Write(ctx, grid, axes);
            return new JsonObject { ["gridId"] = grid.Id, ["tags"] = made };

            // Local (s, t) to model coordinates: origin plus s along u plus t along v.
            Vec2 At(double s, double t) => origin + u * s + v * t;
            // Rejects a tag already on the grid, whether old or made earlier in this same call,
            // and records each new tag for the reply.
            void Add(string tag, Vec2 p, Vec2 q)
            {
                if (axes.Any(x => x.Tag == tag))
                    throw new CommandException($"The grid has an axis {tag} already: "
                        + "start the labels after it, or replace the grid.");
                axes.Add(new Axis(tag, p, q, null));
                made.Add(tag);
            }
        });
        // Lines up the picked axes, or the grid's own choice when no tags are given; "to" keeps
        // only the text after its first '#', so "x#B" becomes "B".
        r.Command("alignAxes", "Line up grid axes", (ctx, a) =>
        {
            Entity grid = Spatial.Require(ctx.Model, (string?)a["gridId"], "IfcGrid");
            HashSet<string>? picked = (a["tags"] as JsonArray)?.Select(t => (string?)t).OfType<string>().ToHashSet();
            string? to = ((string?)a["to"])?.Trim() is { Length: > 0 } t
                       ? (t.IndexOf('#') is var h and >= 0 ? t[(h + 1)..] : t) : null;
            List<Axis> axes = Grids.Align(Grids.Axes(grid), picked, out int changed, to);
            // The grid is rewritten only when Grids.Align reports at least one changed axis.
            if (changed > 0) Write(ctx, grid, axes);
            return new JsonObject { ["aligned"] = changed };
        });
        // RemoveAll drops every axis with the given tag; when the grid has no axes left, the grid
        // entity itself is removed instead of written.
        r.Command("removeAxis", "Remove grid axis", (ctx, a) =>
        {
            Entity grid = Spatial.Require(ctx.Model, (string?)a["gridId"], "IfcGrid");
            List<Axis> axes = Grids.Axes(grid);
            if (axes.RemoveAll(x => x.Tag == (string?)a["tag"]) == 0)
                throw new CommandException("The grid has no such axis.");
            if (axes.Count == 0) ctx.Remove(grid.Id);
            else Write(ctx, grid, axes);
            return null;
        });
        // Adds a dimension on an existing view: either one of the other kinds defined by
        // DimensionKinds.Attrs, or a linear string of points held to what the view draws.
        r.Command("addDimension", "Dimension", (ctx, a) =>
        {
            string viewId = (string?)a["viewId"] ?? throw new CommandException("A dimension is drawn on a view.");
            Entity view = Views.Find(ctx.Model, viewId) ?? throw new CommandException("There is no such view.");
            if (DimensionKinds.Attrs(ctx, viewId, a) is { } definition)
            {
                // The entity name is looked up from dimKind among the eight kinds listed here; the
                // definition becomes the attributes as they are.
                Entity made = new(ctx.NewId(), "IfcAnnotation", new Dictionary<string, string>
                {
                    ["angular"] = "Angle", ["radial"] = "Radius", ["diameter"] = "Diameter",
                    ["arc"] = "Arc length", ["slope"] = "Slope", ["level"] = "Level",
                    ["ordinate"] = "Ordinate",
                    ["coordinate"] = "Spot coordinate",
                }[(string)definition["dimKind"]!], definition, "DIMENSION");
                ctx.Add(made);
                return new JsonObject { ["id"] = made.Id };
            }
            // Points come from "pts" when it is an array, otherwise from the two points "a" and
            // "b"; P throws on any malformed point.
            List<Vec2> pts = (a["pts"] as JsonArray is { } arr)
                           ? arr.Select(P).ToList() : [P(a["a"]), P(a["b"])];
            // Points given after an existing linear dimension go on its string.
            if ((string?)a["after"] is { } after
                && ctx.Model.Get(after) is { } dim && Dimensions.IsLinear(dim))
            {
                JsonArray added = Extend(ctx, dim, pts);
                return new JsonObject { ["id"] = dim.Id, ["associated"] = added };
            }
            pts = Distinct(pts);
            if (pts.Count < 2)
                throw new CommandException("A dimension needs two different points.");
            JsonObject attrs = new()
            {
                ["viewId"] = viewId,
                ["at"] = J(P(a["at"])),
            };
            if ((string?)a["dimStyle"] is { } style) attrs["dimStyle"] = style;
            // A direction shorter than 1e-9 is ignored, leaving the dimension without a "dir"
            // attribute.
            if (a["dir"] is JsonArray) { Vec2 dir = P(a["dir"]); if (dir.Length > 1e-9) attrs["dir"] = J(dir.Normalized()); }
            // Associator generates the view once; every point is then held against that single
            // drawing, or left unheld when the view cannot be drawn.
            Func<Vec2, DimEndRef?> hold = Associator(ctx, view);
            var refs = pts.Select(p => (pt: p, hold: hold(p))).ToList();
            // No texts are written for a new string.
            Dimensions.Write(attrs, refs, null);
            Entity e = new(ctx.NewId(), "IfcAnnotation", "Dimension", attrs, "DIMENSION");
            ctx.Add(e);
            // "associated" has one boolean per point after the dedupe, true where the point got a
            // hold.
            return new JsonObject
            {
                ["id"] = e.Id,
                ["associated"] = new JsonArray(refs.Select(s => (JsonNode?)(s.hold != null)).ToArray()),
            };
        });
        // Puts room dimension strings on a plan; the view must have kind "plan" or no kind at all,
        // and an offset, when given, must be positive.
        r.Command("dimensionRooms", "Dimension rooms", (ctx, a) =>
        {
            Entity? view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "");
            if (view == null || view.Str("kind") is not ("plan" or null))
                throw new CommandException("Rooms are dimensioned on a plan of their storey.");
            List<string>? chosen = (a["ids"] is JsonArray arr && arr.Count > 0)
                ? arr.Select(x => (string?)x).OfType<string>().ToList() : null;
            // A missing offset stays null rather than a default, leaving RoomDimensions.Add to
            // choose.
            double? offsetArg = Json.Number(a["offset"]) is { } asked
                    ? asked > 0 ? asked
                      : throw new CommandException("The strings lie inside the room: the offset must be positive.")
                    : null;
            // On a site plan each room's strings go on its storey's own plan; the
            // site plan's strings for those rooms are withdrawn.
            var carriers = new List<(Entity Plan, IReadOnlyCollection<string> Rooms)>();
            // Site plan: rooms are the chosen ones or every IfcSpace on the site plan's storey;
            // their existing strings on the site plan are removed first, and the rooms are grouped
            // by storey onto each storey's FloorPlan.
            if (SitePlans.Of(view) != null)
            {
                var m = ctx.Model;
                IReadOnlyCollection<string> chosen2 = chosen
                    ?? m.OfClass("IfcSpace")
                       .Where(s => Spatial.StoreyOf(m, s.Id)?.Id == view.Str("storeyId"))
                       .Select(s => s.Id).ToList();
                foreach (Entity done in m.OfClass("IfcAnnotation").Where(x =>
                             x.PredefinedType == "DIMENSION" && x.Str("viewId") == view.Id
                             && x.Str("room") is { } r2 && chosen2.Contains(r2)).ToList())
                    ctx.Remove(done.Id);
                // Rooms whose storey cannot be found have a null key and are skipped.
                foreach (var g in chosen2.GroupBy(id => Spatial.StoreyOf(m, id)?.Id))
                    if (g.Key is { } storey)
                        carriers.Add((FloorPlan(m, storey), g.ToList()));
            }
            else carriers.Add((view, (IReadOnlyCollection<string>?)chosen));
            int made = 0, failed = 0;
            foreach ((Entity plan, IReadOnlyCollection<string> rooms) in carriers)
            {
                var (drawing, spec, reason) = Views.Generate(ctx.Query, plan);
                double tolerance = Tolerance(plan);
                // When the carrier plan cannot be drawn, every hold comes back null and the
                // strings are placed unheld instead of failing.
                var holds = drawing is null || spec is null
                    ? (_, _) => (DimEndRef?)null
                    : (Func<Vec2, Vec2, DimEndRef?>)((p, u) => Dimensions.Associate(ctx.Model,
                        spec.Kind, drawing, p, tolerance, u));
                var (m, f) = RoomDimensions.Add(ctx, plan, rooms, offsetArg, holds, drawing,
                    DimensionRules.Rooms(ctx.Model, a["settings"]));
                // The counts from RoomDimensions.Add are summed over all carriers and returned as
                // "rooms" and "strings".
                made += m;
                failed += f;
            }
            var r2 = new JsonObject
            {
                ["rooms"] = made, ["strings"] = failed,
            };
            // "views" is reported only when the work went to other plans; only the first carrier
            // is compared, and an empty carrier list gives no "views".
            if (carriers.Count > 0 && carriers[0].Plan != view)
                r2["views"] = new JsonArray(carriers
                    .Select(t => t.Plan.Name).Distinct()
                    .Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
            return r2;
        });
        DimensionRules.Register(r);
        // Makes exterior dimension strings on a plan for the picked walls, or for the plan's
        // exterior walls when none are picked; every picked id must be an IfcWall.
        r.Command("exteriorDimensions", "Exterior dimensions", (ctx, a) =>
        {
            Entity? view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "");
            if (view == null || view.Str("kind") is not ("plan" or null))
                throw new CommandException("Exterior dimensions are made on a plan.");
            var rules = DimensionRules.Exterior(ctx.Model, a["settings"]);
            List<string>? picked = a["wallIds"] is JsonArray arr && arr.Count > 0
                ? arr.Select(x => (string?)x).OfType<string>().ToList() : null;
            if (picked != null && picked.Any(id => ctx.Model.Get(id)?.Class != "IfcWall"))
                throw new CommandException(
                    "Only walls' facades are dimensioned this way: select walls, or none "
                    + "for every exterior wall of the plan.");
            // On a site plan the strings go on its storey's own plan; the site
            // plan's exterior strings are withdrawn first.
            Entity plan = view;
            // A site plan without a storeyId keeps the strings on the site plan itself; otherwise
            // its exterior strings are removed and the work moves to the storey's own plan.
            if (SitePlans.Of(view) != null && view.Str("storeyId") is { } storeyId)
            {
                foreach (Entity annotation in ctx.Model.OfClass("IfcAnnotation")
                    .Where(x => x.PredefinedType == "DIMENSION"
                                && x.Str("viewId") == view.Id
                                && x.Str("exteriorString") != null).ToList())
                    ctx.Remove(annotation.Id);
                plan = FloorPlan(ctx.Model, storeyId);
            }
            var (drawing, _, _) = Views.Generate(ctx.Query, plan);
            (int facades, int n) = ExteriorDimensions.Add(ctx, plan, picked,
                rules, drawing, Tolerance(plan));
            var r = new JsonObject { ["facades"] = facades, ["strings"] = n };
            if (plan != view) r["views"] = new JsonArray((JsonNode?)JsonValue.Create(plan.Name));
            return r;
        });
        // Moves or copies annotations from their plans onto a target plan; both source and target
        // must be plans, since other views have coordinates of their own.
        r.Command("toView", "Annotations to view", (ctx, a) =>
        {
            IModelView m = ctx.Model;
            Entity target = Views.Find(m, (string?)a["viewId"]
                                          ?? "") is { } v && IsPlan(v)
                ? v : throw new CommandException("Annotations go from one plan to another: choose a plan.");
            bool copy = a["copy"] is JsonValue v3 && v3.TryGetValue(out bool copyE) && copyE;
            List<Entity> picked = Args.Ids(a).Select(m.Get).OfType<Entity>()
                .Where(e => e.Class == "IfcAnnotation" && e.Str("viewId") != null).ToList();
            if (picked.Count == 0)
                throw new CommandException("Select dimensions, texts or drafted lines on a plan.");
            // Each view is generated at most once per call; only the drawing part of the
            // generation is cached.
            var drawings = new Dictionary<string, ViewDrawing>();
            ViewDrawing DrawingOf(Entity view) => drawings.TryGetValue(view.Id,
                out ViewDrawing? d) ? d
                : drawings[view.Id] = Views.Generate(ctx.Query, view).Item1;
            ViewDrawing? targetDrawing = DrawingOf(target);
            double tolerance = Tolerance(target);
            JsonArray ids = new();
            foreach (Entity e in picked)
            {
                Entity? from = Views.Find(m, e.Str("viewId")!)
                    ?? throw new CommandException($"„{e.Name}” has lost its view.");
                if (!IsPlan(from))
                    throw new CommandException("Only a plan's annotations go to "
                        + "another plan: sections and elevations have coordinates "
                        + "of their own.");
                // Moving an annotation onto the plan it is already on leaves it untouched but
                // still lists its id.
                if (from.Id == target.Id && !copy) { ids.Add(e.Id); continue; }
                var attrs = e.CloneAttrs();
                attrs["viewId"] = target.Id;
                if (Dimensions.IsLinear(e))
                {
                    // The points are read off the dimension's own view and held
                    // again on the target.
                    ViewDrawing? otherDrawing = DrawingOf(from);
                    if (otherDrawing != null)
                    {
                        var (now, _) = Dimensions.Points(ctx.Model, "plan", e, otherDrawing);
                        // A station held to an axis keeps its written point; every other station
                        // takes the point where the source view now draws it, by the same index.
                        var pts = Dimensions.Stations(e).Select((s, i) => s.Item2 is { Kind: "axis" } ? s.Item1 : now[i]).ToList();
                        // The direction from first to last point guides the holds on the target;
                        // it stays null for a single point or when the ends coincide.
                        Vec2? u = pts.Count > 1 && (pts[^1] - pts[0]).Length > 1e-9
                            ? (pts[^1] - pts[0]).Normalized() : null;
                        // Points are held again against the target drawing with the target's
                        // tolerance, or left unheld when the target cannot be drawn.
                        Dimensions.Write(attrs,
                            pts.Select(p => (p,
                                targetDrawing is null ? null
                                : Dimensions.Associate(ctx.Model, "plan", targetDrawing,
                                    p, tolerance, u))).ToList());
                    }
                }
                // A copy gets a new id under the same name and predefined type and is added to
                // every relation in which the original is a related element.
                if (copy)
                {
                    Entity copy2 = new(ctx.NewId(), "IfcAnnotation", e.Name, attrs,
                        e.PredefinedType);
                    ctx.Add(copy2);
                    foreach (Relation rd in m.RelationsOf(e.Id)
                        .Where(x => x.Related.Contains(e.Id)).ToList())
                        ctx.Relate(rd.Class, rd.Relating, copy2.Id);
                    ids.Add(copy2.Id);
                }
                else
                {
                    ctx.Replace(e.With(null, attrs));
                    ids.Add(e.Id);
                }
            }
            return new JsonObject { ["ids"] = ids };
        });
        // Sets a dimension's value: it must be positive, and the other kinds drive their own
        // definitions, while a linear one needs its view drawn.
        r.Command("setDimensionValue", "Dimension value", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcAnnotation" }
                    dim || dim.PredefinedType != "DIMENSION")
                throw new CommandException("Not a dimension.");
            double value = Json.Number(a["value"]) is { } v
                         ? v : throw new CommandException("Which value?");
            if (value <= 0) throw new CommandException("A dimension's value must be positive.");
            // Dimensions of the other kinds drive their own definitions; no view
            // is needed.
            if (DimensionKinds.IsKind(dim))
            {
                DimensionKinds.Drive(ctx, dim, value);
                return null;
            }
            Entity view = Views.Find(ctx.Model, dim.Str("viewId") ?? "")
                          ?? throw new CommandException("The dimension's view is gone.");
            var (drawing, spec, reason) = Views.Generate(ctx.Query, view);
            if (drawing is null || spec is null)
                throw new CommandException(reason ?? "The view cannot be drawn.");
            // The segment index defaults to 0 and is truncated to an integer.
            Dimensions.Drive(ctx, dim, drawing, spec.Kind, value,
                (int)(Json.Number(a["segment"]) ?? 0));
            return null;
        });
        // Overrides the text of one segment; texts holds one entry per segment, stations minus
        // one, so a string of 3 points has segments 0 and 1 and segment 2 is refused.
        r.Command("setDimensionText", "Dimension text", (ctx, a) =>
        {
            Entity dim = Linear(ctx.Model, a);
            List<(Vec2, DimEndRef?)> stations = Dimensions.Stations(dim);
            var texts = Dimensions.TextsOf(dim.Attrs, stations.Count - 1);
            int k = a["segment"] != null
                ? Json.Number(a["segment"]) is { } s && s >= 0 && s < texts.Count
                    ? (int)s : throw new CommandException("The dimension has no such segment.")
                : 0;
            // Blank text is stored as null in that segment's slot; the segment defaults to 0 when
            // not given.
            texts[k] = ((string?)a["text"])?.Trim() is { Length: > 0 } v ? v : null;
            Save(ctx, dim, stations, texts);
            return null;
        });
        // Moves one segment's text by "by", adding to any earlier offset: two moves by [1,0] leave
        // [2,0]; "reset" true sets the slot back to null.
        r.Command("moveDimensionText", "Move dimension text", (ctx, a) =>
        {
            Entity dim = Linear(ctx.Model, a);
            var stations = Dimensions.Stations(dim);
            var offsets = Dimensions.OffsetsOf(dim.Attrs, stations.Count - 1);
            int k = a["segment"] != null
                ? Json.Number(a["segment"]) is { } s && s >= 0 && s < offsets.Count
                    ? (int)s : throw new CommandException("The dimension has no such segment.")
                : 0;
            if (a["reset"] is JsonValue vr && vr.TryGetValue(out bool reset) && reset)
                offsets[k] = null;
            else offsets[k] = offsets[k].GetValueOrDefault() + P(a["by"]);
            JsonObject attrs = dim.CloneAttrs();
            Dimensions.WriteOffsets(attrs, offsets);
            ctx.Replace(dim.With(null, attrs));
            return null;
        });
        // Moves one point of a linear string and holds it again to what the view draws at its new
        // place.
        r.Command("moveDimensionPoint", "Move dimension point", (ctx, a) =>
        {
            Entity dim = Linear(ctx.Model, a);
            // Current gives the points where their holds now are, so the other points are saved at
            // their resolved positions, not their old written ones.
            List<(Vec2 p, DimEndRef? hold)> refs = Current(ctx.Query, dim);
            int k = Index(a, refs.Count);
            Vec2 p = P(a["point"]);
            refs[k] = (p, Associator(ctx, View(ctx.Model, dim)).Invoke(p));
            // Offsets are not passed, so the cloned attributes keep them as they were.
            Save(ctx, dim, refs, Dimensions.TextsOf(dim.Attrs, refs.Count - 1));
            return null;
        });
        // Inserts one or more points into a linear string, either at a given index or in order
        // along the string's direction.
        r.Command("insertDimensionPoint", "Add dimension point", (ctx, a) =>
        {
            Entity dim = Linear(ctx.Model, a);
            List<(Vec2, DimEndRef?)> stations = Current(ctx.Query, dim);
            List<string?> texts = Dimensions.TextsOf(dim.Attrs, stations.Count - 1);
            var offsets = Dimensions.OffsetsOf(dim.Attrs, stations.Count - 1);
            Func<Vec2, DimEndRef?> hold = Associator(ctx, View(ctx.Model, dim));
            // Points come from "points" when it is an array, otherwise from the single "point".
            List<Vec2> points = (a["points"] as JsonArray) is { } many ? many.Select(P).ToList() : [P(a["point"])];
            // The direction is read from the string before any insertion and reused for every
            // point and for the check at the end.
            var along = Dimensions.Along(dim.Attrs, stations[0].Item1, stations[^1].Item1);
            var added = new JsonArray();
            foreach (Vec2 p in points)
            {
                int k;
                // A given index, from 0 to the current station count, is used for each point in
                // turn, so several points at one index land in reverse order.
                if (a["index"] != null)
                    k = Json.Number(a["index"]) is { } i && i >= 0 && i <= stations.Count
                        ? (int)i : throw new CommandException("Where in the string?");
                else
                {
                    if (along is not { } dir) throw new CommandException("The dimension has no direction.");
                    var ts = stations.Select(s => Vec2.Dot(s.Item1 - stations[0].Item1, dir)).ToList();
                    double tp = Vec2.Dot(p - stations[0].Item1, dir);
                    // A point whose projection lies within 1e-4 of a station is skipped as already
                    // measured.
                    if (ts.Any(x => Math.Abs(x - tp) < 1e-4)) continue;
                    // sign follows the string's own run, so stations at t = 0, 5, 10 and a point
                    // at t = 7 give k = 2; for a string that runs backwards the comparison is
                    // flipped.
                    int sign = ts[^1] >= ts[0] ? 1 : -1;
                    k = 0;
                    while (k < stations.Count && sign * ts[k] < sign * tp) k++;
                }
                DimEndRef? end = hold(p);
                stations.Insert(k, (p, end));
                // A new first or last station adds an empty text and offset at that end; a point
                // inside a segment splits it, replacing its one text and offset by two nulls, so
                // texts [a, b] with k = 2 become [a, null, null].
                if (k == 0) { texts.Insert(0, null); offsets.Insert(0, null); }
                else if (k == stations.Count - 1) { texts.Add(null); offsets.Add(null); }
                else
                {
                    texts.RemoveAt(k - 1);
                    texts.InsertRange(k - 1, [null, null]);
                    offsets.RemoveAt(k - 1);
                    offsets.InsertRange(k - 1, [null, null]);
                }
                added.Add(end != null);
            }
            // Nothing inserted means every point was already on the string.
            if (added.Count == 0)
                throw new CommandException("The string measures that point already.");
            // Without a "dir" attribute the line follows its end points; if the insertion turns
            // that direction, the old one is written to "dir" so the line keeps its orientation.
            if (dim.Attrs["dir"] is not JsonArray && along is { } lined
                && Dimensions.Along(dim.Attrs, stations[0].Item1, stations[^1].Item1) is { } now
                && Math.Abs(Vec2.Cross(lined, now)) > 1e-9)
            {
                JsonObject rotate = dim.CloneAttrs();
                rotate["dir"] = J(lined);
                dim = dim.With(null, rotate);
            }
            Save(ctx, dim, stations, texts, offsets);
            return new JsonObject { ["associated"] = added };
        });
        // Removes one point; the index is checked first, then at least three points must be there
        // so two remain.
        r.Command("removeDimensionPoint", "Remove dimension point", (ctx, a) =>
        {
            Entity dim = Linear(ctx.Model, a);
            List<(Vec2, DimEndRef?)> stations = Current(ctx.Query, dim);
            int k = Index(a, stations.Count);
            if (stations.Count <= 2) throw new CommandException("A dimension keeps two points at least.");
            var texts = Dimensions.TextsOf(dim.Attrs, stations.Count - 1);
            var offsets = Dimensions.OffsetsOf(dim.Attrs, stations.Count - 1);
            stations.RemoveAt(k);
            // Removing an end drops the text and offset of its segment; removing an inner point
            // merges two segments into one with no override, so texts [a, b, c] without point 2
            // become [a, null].
            if (k == 0) { texts.RemoveAt(0); offsets.RemoveAt(0); }
            else if (k == texts.Count) { texts.RemoveAt(texts.Count - 1); offsets.RemoveAt(offsets.Count - 1); }
            else
            {
                texts.RemoveAt(k);
                texts[k - 1] = null;
                offsets.RemoveAt(k);
                offsets[k - 1] = null;
            }
            Save(ctx, dim, stations, texts, offsets);
            return null;
        });
        // Splits a string into pieces by DimensionStrings.Split; with fewer than two pieces
        // nothing changes and the reply holds only the original id.
        r.Command("splitDimension", "Split dimension", (ctx, a) =>
        {
            Entity dim = Linear(ctx.Model, a);
            List<JsonObject> parts = DimensionStrings.Split(dim);
            JsonArray ids = new() { (JsonNode?)dim.Id };
            if (parts.Count < 2) return new JsonObject { ["ids"] = ids };
            // The first piece keeps the original id; the others are new entities with the same
            // name, each joined to every relation in which the original is a related element.
            ctx.Replace(dim.With(null, parts[0]));
            List<Relation> holds = ctx.Model.RelationsOf(dim.Id)
                .Where(x => x.Related.Contains(dim.Id)).ToList();
            foreach (JsonObject part in parts.Skip(1))
            {
                Entity piece = new(ctx.NewId(), "IfcAnnotation", dim.Name, part, "DIMENSION");
                ctx.Add(piece);
                foreach (Relation relation in holds)
                    ctx.Relate(relation.Class, relation.Relating, piece.Id);
                ids.Add(piece.Id);
            }
            return new JsonObject { ["ids"] = ids };
        });
        // Joins two or more linear dimensions into one; ids that are missing or not linear are
        // dropped, and repeated ids count once.
        r.Command("joinDimensions", "Join dimensions", (ctx, a) =>
        {
            List<Entity> dims = (a["ids"] as JsonArray)?
                .Select(x => ctx.Model.Get((string?)x ?? ""))
                .Where(Dimensions.IsLinear)
                .Cast<Entity>().DistinctBy(x => x.Id).ToList() ?? [];
            if (dims.Count < 2)
                throw new CommandException("Select two dimensions or more to join.");
            // Joined returns null when the pieces do not continue one another on one dimension
            // line, and the command then fails.
            var attrs = DimensionStrings.Joined(dims.Select(DimensionStrings.PieceOf).ToList())
                ?? throw new CommandException("These dimensions do not go on from one another "
                    + "on one dimension line.");
            // The first selected dimension keeps the joined attributes and the rest are removed.
            ctx.Replace(dims[0].With(null, attrs));
            foreach (Entity extra in dims.Skip(1)) ctx.Remove(extra.Id);
            return new JsonObject { ["id"] = dims[0].Id };
        });
        // Drops holds that no longer resolve, for the given ids or for the orphans of the view, or
        // of every view when no viewId is given.
        r.Command("freeDimensions", "Free dimensions", (ctx, a) =>
        {
            List<string>? ids = (a["ids"] as JsonArray)
                    ?.Select(x => (string?)x).OfType<string>().ToList()
                ?? Orphans(ctx.Query, (string?)a["viewId"]);
            int freed = 0;
            foreach (string id in ids)
            {
                Entity? dim = ctx.Model.Get(id);
                // Ids that are gone or not linear are passed over without error.
                if (dim is null || !Dimensions.IsLinear(dim)) continue;
                Entity? view = Views.Find(ctx.Model, dim.Str("viewId") ?? "");
                ViewDrawing? drawing = null;
                ViewSpec? spec = null;
                if (view != null)
                    (drawing, spec, _) = Views.Generate(ctx.Query, view);
                var stations = Dimensions.Stations(dim);
                for (int i = 0; i < stations.Count; i++)
                {
                    if (stations[i].Item2 is not { } end) continue;
                    // A hold stays only when its view can be drawn and it still resolves; when the
                    // view is missing or cannot be drawn every hold is freed, each keeping its
                    // written point.
                    if (drawing != null && spec != null
                        && Dimensions.Resolve(ctx.Model, spec.Kind, drawing, end) != null)
                        continue;
                    stations[i] = (stations[i].Item1, null);
                    freed++;
                }
                // Every linear dimension in the list is rewritten, even when none of its holds was
                // freed.
                JsonObject attrs = dim.CloneAttrs();
                Dimensions.Write(attrs, stations, null);
                ctx.Replace(dim.With(null, attrs));
            }
            return new JsonObject { ["freed"] = freed };
        });
        // Lists the ids Orphans finds, for one view or for all.
        r.Query("drafting.orphans", (q, a) =>
            new JsonArray(Orphans(q, (string?)a["viewId"]).Select(x => (JsonNode?)x).ToArray()));
        // Reads a dimension's measured values for an editor; null for anything that is not a
        // dimension or whose view is gone.
        r.Query("drafting.dimension", (q, a) =>
        {
            Entity? dim = q.Model.Get((string?)a["id"] ?? "");
            if (dim is not { Class: "IfcAnnotation" } || dim.PredefinedType != "DIMENSION"
                || Views.Find(q.Model, dim.Str("viewId") ?? "") is not { } view)
                return null;
            // Dimensions of the other kinds are measured off their own definitions.
            if (DimensionKinds.IsKind(dim))
            {
                (double value, bool missing) = DimensionKinds.Measure(null, q.Model, dim);
                JsonObject measured = new()
                {
                    ["value"] = double.IsInfinity(value) ? null : value,
                    ["orphan"] = missing,
                };
                // && binds tighter than ||: radial or diameter with a shape, or angular with
                // holds, can drive the model.
                measured["driving"] = dim.Str("dimKind") is "radial" or "diameter"
                    && dim.Str("shape") != null
                    || dim.Str("dimKind") == "angular" && dim.Attrs["holds"] != null;
                measured["kind"] = dim.Str("dimKind");
                if (dim.Str("dimKind") == "angular" && dim.Attrs["holds"] != null)
                {
                    measured["locked"] = AngleLocks.IsLocked(dim);
                    if (DimensionKinds.Held(q.Model, dim) is { } held)
                    {
                        measured["vertex"] = J(held.c); measured["at"] = J(held.at);
                    }
                }
                return measured;
            }
            var (drawing, spec, _) = Views.Generate(q, view);
            if (drawing is null || spec is null) return null;
            var (now, orphan) = Dimensions.Points(q.Model, spec.Kind, dim, drawing);
            var values = Dimensions.Values(dim, now);
            if (values.Count == 0) return null;
            // A given segment is clamped into range, so with 3 values segment 7 reads 2 and −1
            // reads 0; otherwise a point "at" picks the segment under it, and the first segment is
            // the fallback.
            int k = Json.Number(a["segment"]) is { } s
                ? Math.Clamp((int)s, 0, values.Count - 1)
                : (a["at"] is JsonArray && Dimensions.Lay(dim, now) is { } lay
                    ? Dimensions.SegmentAt(lay, P(a["at"])) : 0);
            // Which segments this sets: the ones measured off the model.
            var refs = Dimensions.Stations(dim).Select(s2 => s2.Item2).ToList();
            return new JsonObject
            {
                ["value"] = values[k],
                ["values"] = new JsonArray(values.Select(v => (JsonNode?)v).ToArray()),
                ["segment"] = k,
                ["segments"] = values.Count,
                ["orphan"] = orphan,
                ["driving"] = refs[k] != null || refs[k + 1] != null,
                ["drives"] = new JsonArray(values.Select((_, i) =>
                    (JsonNode?)(refs[i] != null || refs[i + 1] != null)).ToArray()),
                ["points"] = new JsonArray(now.Select(p => (JsonNode?)J(p)).ToArray()),
                ["holds"] = new JsonArray(refs.Select(re => re == null
                    ? null : (JsonNode?)re.Kind).ToArray()),
            };
        });
        // Moves only the "at" attribute, for a dimension of any kind.
        r.Command("moveDimension", "Move dimension", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcAnnotation" }
                    dim || dim.PredefinedType != "DIMENSION")
                throw new CommandException("Not a dimension.");
            JsonObject attrs = dim.CloneAttrs();
            attrs["at"] = J(P(a["at"]));
            ctx.Replace(dim.With(null, attrs));
            return null;
        });
        // Changes the draw order of drafted elements on their views; the move must be one of
        // DrawOrder.Moves.
        r.Command("drawOrder", "Draw order", (ctx, a) =>
        {
            IModelView m = ctx.Model;
            string move = (string?)a["move"]
                          ?? throw new CommandException($"How? One of {string.Join(", ", DrawOrder.Moves)}.");
            if (!DrawOrder.Moves.Contains(move))
                throw new CommandException($"An order is one of {string.Join(", ", DrawOrder.Moves)}.");
            List<Entity> ents = Args.Ids(a).Select(id => m.Get(id)).OfType<Entity>()
                .Where(e => e.Class == "IfcAnnotation" && e.Str("viewId") != null).ToList();
            if (ents.Count == 0)
                throw new CommandException("Select drafted elements on a view: lines, hatches, texts, dimensions, tags.");
            List<string>? refs = (a["refs"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();
            int changed = 0;
            // Elements are handled per view, and the changes of all views are summed.
            foreach (IGrouping<string, Entity> byView in ents.GroupBy(e => e.Str("viewId")!))
            {
                Entity view = Views.Find(m, byView.Key)
                              ?? throw new CommandException("A drafted element has lost its view.");
                // On-sheet boxes are only computed for "forward" and "backward"; the other moves
                // get null.
                var boxes = move is "forward" or "backward" ? Boxes(ctx.Query, view) : null;
                changed += DrawOrder.Apply(ctx, view.Id,
                    byView.Select(e => e.Id).ToList(), move, refs, boxes);
            }
            return new JsonObject { ["changed"] = changed };
        });
        // Writes a text on an existing view; the text is trimmed and must not be empty, and the
        // angle defaults to 0.
        r.Command("addText", "Text", (ctx, a) =>
        {
            string viewId = (string?)a["viewId"] ?? throw new CommandException("A text is written on a view.");
            _ = Views.Find(ctx.Model, viewId) ?? throw new CommandException("There is no such view.");
            string? text = ((string?)a["text"])?.Trim();
            if (string.IsNullOrEmpty(text))
                throw new CommandException("A text cannot be empty.");
            var attrs = new JsonObject
            {
                ["viewId"] = viewId,
                ["at"] = J(P(a["at"])),
                ["text"] = text,
                ["angle"] = Json.Number(a["angle"]) ?? 0,
            };
            // A width is kept only when positive; each leader point must be a valid [x, y].
            if (Json.Number(a["width"]) is { } w && w > 0) attrs["width"] = w;
            if ((string?)a["textStyle"] is { } style) attrs["textStyle"] = style;
            if (a["leader"] is JsonArray leader && leader.Count > 0)
                attrs["leader"] = new JsonArray(leader.Select(x => (JsonNode?)J(P(x))).ToArray());
            // The name is the text cut to 24 characters plus "…", so a 30-character text is named
            // by its first 24.
            Entity e = new(ctx.NewId(), "IfcAnnotation", text.Length > 24 ? text[..24] + "…" : text,
                attrs, "TEXT");
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });
        // Moves one point of a text's leader; the index must be a whole number within the leader,
        // 0 being its arrow's tip.
        r.Command("moveLeaderPoint", "Move leader", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcAnnotation" }
                    t || t.PredefinedType != "TEXT")
                throw new CommandException("Not a text.");
            List<Vec2> pts = Texts.Leader(t);
            if (pts.Count == 0) throw new CommandException("The text has no leader.");
            int k = Json.Number(a["index"]) is { } i && i >= 0 && i < pts.Count && i == Math.Floor(i)
                ? (int)i : throw new CommandException($"Which point of the leader? It has {pts.Count}, from 0 (its arrow's tip).");
            pts[k] = P(a["at"]);
            JsonObject attrs = t.CloneAttrs();
            attrs["leader"] = new JsonArray(pts.Select(p => (JsonNode?)J(p)).ToArray());
            ctx.Replace(t.With(null, attrs));
            return null;
        });
    }

    /// <summary>
    /// Chains the marks of all drafting parts for one view in this fixed order; Concat is lazy, so
    /// each part is asked only when the result is enumerated.
    /// </summary>
    public IEnumerable<ViewMark> Marks(ViewContext c) =>
        Cad.ViewImages.Marks(c)
            .Concat(Cad.Drafts.Marks(c))
            .Concat(Grids.Marks(c))
            .Concat(Dimensions.Marks(c))
            .Concat(PartDimensions.Marks(c))
            .Concat(DimensionKinds.Marks(c))
            .Concat(Texts.Marks(c))
            .Concat(TableCommands.Marks(c))
            .Concat(Cad.SymbolInstances.Marks(c))
            .Concat(Tags.Marks(c));

    /// <summary>Each view's drafted elements with their on-sheet extent, read off the
    /// same generation the drawing runs on; for draw order and nothing else.</summary>
    static Dictionary<string, (Vec2 Min, Vec2 Max)> Boxes(IQueryContext q, Entity view)
    {
        // Boxes are keyed by owner id and grow to hold every point of that owner's lines, fills,
        // texts and images.
        var boxes = new Dictionary<string, (Vec2 Min, Vec2 Max)>();
        void Add(string id, Vec2 p) => boxes[id] = boxes.TryGetValue(id, out var b)
            ? (new Vec2(Math.Min(b.Min.X, p.X), Math.Min(b.Min.Y, p.Y)),
               new Vec2(Math.Max(b.Max.X, p.X), Math.Max(b.Max.Y, p.Y)))
            : (p, p);
        // A text's width comes off the font's own advances, scaled to the sheet.
        double position = view.NumOrNull("scale") ?? 100, scale = position / 1000;
        foreach (ViewMark mark in Views.Render(q, view, false, true, false).Marks)
        {
            // Marks without an owner belong to no element and are skipped.
            if (mark.Owner is not { } owner) continue;
            foreach (var (a, b, _, _, _, _) in mark.Lines) { Add(owner, a); Add(owner, b); }
            foreach (var (boundary, _) in mark.Fills)
                foreach (var loop in boundary)
                    foreach (var p in loop) Add(owner, p);
            foreach (var (t, _) in mark.Texts)
            {
                double width = TextMeasure.Width(t.Text, t.Height, t.Font, t.Bold, t.Italic) * scale;
                // The box runs one full width on each side of the text's anchor and up by its
                // scaled height, so it covers the text whichever side it runs from the anchor.
                Add(owner, t.At - new Vec2(width, 0));
                Add(owner, t.At + new Vec2(width, t.Height * scale));
            }
            foreach (var img in mark.Images)
                foreach (var p in img.Corners) Add(owner, p);
        }
        return boxes;
    }

    /// <summary>
    /// Sets the grid's axis style when the command names one; a blank one goes back
    /// to the drawing's style.
    /// </summary>
    static Entity WithStyle(Zensaren.Platform.ICommandContext ctx, Entity grid, JsonObject a)
    {
        // With no "axisStyle" key the grid is returned unchanged and nothing is written; with the
        // key present, a null or empty value removes the attribute.
        if (!a.ContainsKey("axisStyle")) return grid;
        JsonObject attrs = grid.CloneAttrs();
        string? id = (string?)a["axisStyle"];
        if (id is { Length: > 0 })
        {
            if (!Zensaren.Platform.DraftingResources.Book(ctx.Model).AxisStyles
                    .Any(s => s.Id == id))
                throw new CommandException($"The project has no axis style „{id}”.");
            attrs["axisStyle"] = id;
        }
        else attrs.Remove("axisStyle");
        // The replaced grid is returned so the caller goes on from the new version.
        Entity next = grid.With(null, attrs);
        ctx.Replace(next);
        return next;
    }

    /// <summary>
    /// Replaces the whole "axes" array with the list as given, in its order.
    /// </summary>
    static void Write(Zensaren.Platform.ICommandContext ctx, Entity grid, List<Axis> axes)
    {
        JsonObject attrs = grid.CloneAttrs();
        attrs["axes"] = new JsonArray(axes.Select(x => (JsonNode?)x.ToJson()).ToArray());
        ctx.Replace(grid.With(null, attrs));
    }
    /// <summary>
    /// Dimensions of the view, or of every view, that have lost their view or a held
    /// point. Read off the same generation the drawing runs on.
    /// </summary>
    static List<string> Orphans(IQueryContext q, string? viewId)
    {
        var orphans = new List<string>();
        // Dimensions are grouped by view id, a missing viewId grouping under the empty string.
        foreach (IGrouping<string, Entity> byView in q.Model.OfClass("IfcAnnotation")
            .Where(x => x.PredefinedType == "DIMENSION"
                        && (viewId == null || x.Str("viewId") == viewId))
            .GroupBy(x => x.Str("viewId") ?? ""))
        {
            Entity? view = Views.Find(q.Model, byView.Key);
            if (view is null)
            {
                // Every dimension of a view that cannot be found counts as orphaned.
                orphans.AddRange(byView.Select(x => x.Id));
                continue;
            }
            var (drawing, spec, _) = Views.Generate(q, view);
            // A view that exists but cannot be drawn reports none of its dimensions.
            if (drawing is null || spec is null) continue;
            // Dimensions of another kind carry no holds; only the linear kinds can
            // be orphaned.
            orphans.AddRange(byView.Where(x => Dimensions.IsLinear(x)
                && Dimensions.Points(q.Model, spec.Kind, x, drawing).stale).Select(x => x.Id));
        }
        return orphans;
    }
    /// <summary>
    /// A missing id or a dimension that is not linear fails with the same message.
    /// </summary>
    static Entity Linear(IModelView m, JsonObject a) =>
        m.Get((string?)a["id"] ?? "") is { } e && Dimensions.IsLinear(e) ? e
            : throw new CommandException("Not a linear or aligned dimension.");
    /// <summary>The view the dimension belongs to, or the command says the view
    /// is gone rather than failing on a missing lookup.</summary>
    static Entity View(IModelView m, Entity dim) =>
        Views.Find(m, dim.Str("viewId") ?? "")
        ?? throw new CommandException("The dimension's view is gone.");
    /// <summary>
    /// The index must be in [0, count); a fractional value such as 1.7 is truncated to 1.
    /// </summary>
    static int Index(JsonObject a, int count) =>
        Json.Number(a["index"]) is { } k && k >= 0 && k < count ? (int)k
            : throw new CommandException("The dimension has no such point.");
    /// <summary>The points with repeats dropped.</summary>
    static List<Vec2> Distinct(List<Vec2> pts) => Zensaren.Geometry.Polyline2.Dedupe(pts, false);
    /// <summary>Holds a point to what the view draws there, or to nothing where the
    /// view cannot be drawn.</summary>
    static Func<Vec2, DimEndRef?> Associator(Zensaren.Platform.ICommandContext ctx, Entity view)
    {
        // The view is generated once, and the returned function holds each point against that
        // drawing with the view's tolerance and id.
        var (drawing, spec, _) = Views.Generate(ctx.Query, view);
        if (drawing is null || spec is null) return _ => null;
        double tolerance = Tolerance(view);
        return p => Dimensions.Associate(
            ctx.Model, spec.Kind, drawing, p, tolerance, null, view.Id);
    }
    /// <summary>
    /// A view without a kind counts as a plan.
    /// </summary>
    static bool IsPlan(Entity view) => view.Str("kind") is "plan" or null;
    /// <summary>
    /// A storey's own plan; a site plan does not count.
    /// </summary>
    static Entity FloorPlan(IModelView m, string storey) =>
        m.OfClass("ZensarenView").FirstOrDefault(v =>
            v.Str("kind") == "plan" && v.Str("storeyId") == storey
            && Platform.SitePlans.Of(v) is null)
        ?? Views.Find(m, $"plan:{storey}");
    /// <summary>The same reference tolerance the view's own generation uses, so the
    /// two agree about what counts as the same point.</summary>
    static double Tolerance(Entity view) =>
        Math.Max(0.01, 1 * (view.NumOrNull("scale") ?? 100) / 1000);
    /// <summary>The dimension's points where their holds are now; a point whose hold
    /// cannot be resolved stays where it was written.</summary>
    static List<(Vec2 p, DimEndRef? hold)> Current(IQueryContext q, Entity dim)
    {
        // When the view is gone or cannot be drawn, the written stations come back unchanged.
        var stations = Dimensions.Stations(dim);
        if (Views.Find(q.Model, dim.Str("viewId") ?? "") is not { } view)
            return stations;
        var (drawing, spec, _) = Views.Generate(q, view);
        if (drawing is null || spec is null) return stations;
        return stations.Select(s => s.Item2 is { } end
            && Dimensions.Resolve(q.Model, spec.Kind, drawing, end, s.Item1) is { } here
            ? (here, s.Item2)
            : s).ToList();
    }
    /// <summary>Writes the points, the texts and, where given, the text offsets back
    /// to the dimension.</summary>
    static void Save(Zensaren.Platform.ICommandContext ctx, Entity dim,
        List<(Vec2 p, DimEndRef? hold)> stations, List<string?> texts,
        List<Vec2?>? offsets = null)
    {
        JsonObject attrs = dim.CloneAttrs();
        // Texts are always written; offsets only when given, so otherwise the cloned attributes
        // keep the old ones.
        Dimensions.Write(attrs, stations, texts);
        if (offsets != null) Dimensions.WriteOffsets(attrs, offsets);
        ctx.Replace(dim.With(null, attrs));
    }
    /// <summary>Adds points past the end of the string, holding each where the view
    /// allows; returns for each whether it is held.</summary>
    static JsonArray Extend(Zensaren.Platform.ICommandContext ctx, Entity dim, List<Vec2> pts)
    {
        // New points follow the string where its holds are now, while the written last point still
        // counts as the end a first point may repeat.
        var stations = Current(ctx.Query, dim);
        var texts = Dimensions.TextsOf(dim.Attrs, stations.Count - 1);
        Vec2 end = Dimensions.Stations(dim)[^1].Item1;
        Func<Vec2, DimEndRef?> hold = Associator(ctx, View(ctx.Model, dim));
        var added = new JsonArray();
        foreach (Vec2 p in pts)
        {
            // A point within 1e-4 of the current last station is skipped, and so is a first new
            // point at the written end, which the held end may have moved away from.
            if ((p - stations[^1].Item1).Length < 1e-4) continue;
            if (added.Count == 0 && (p - end).Length < 1e-4) continue;  // already the end
            DimEndRef? hold2 = hold(p);
            stations.Add((p, hold2));
            // Each new segment gets a null text.
            texts.Add(null);
            added.Add(hold2 != null);
        }
        if (added.Count == 0)
            throw new CommandException("The string goes on to a point it does not have yet.");
        Save(ctx, dim, stations, texts);
        return added;
    }
    static Vec2 P(JsonNode? n)
    {
        // The point must be an array of at least two numbers; any further entries are ignored.
        if (n is JsonArray { Count: >= 2 } a && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y)
            return new Vec2(x, y);
        throw new CommandException("A point is [x, y].");
    }
    static JsonArray J(Vec2 p) => [p.X, p.Y];

    /// <summary>
    /// Positions from 0 by running sums: [3, 4] gives 0, 3 and 7, and an empty list gives only 0.
    /// </summary>
    static IEnumerable<double> Walk(List<double> spacings)
    {
        double at = 0;
        yield return 0;
        foreach (double d in spacings) yield return at += d;
    }

    static List<string> Labels(string first, int count, bool reverse, bool descending,
        string prefix, string suffix)
    {
        // Labels are made in series order, then prefixed and suffixed; a tag with '#' is refused,
        // since alignAxes cuts its target at '#'.
        var tags = Grids.Series(first, count, descending).Select(t => prefix + t + suffix).ToList();
        if (tags.Any(t => t.Contains('#')))
            throw new CommandException("An axis label cannot hold #.");
        // Reversing comes after the labels are made, so the last label goes to the first position.
        if (reverse) tags.Reverse();
        return tags;
    }

    /// <summary>
    /// A missing or null value gives the empty string.
    /// </summary>
    static string Text(JsonNode? n) => (string?)n ?? "";
}
