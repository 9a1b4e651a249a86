using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The architecture module: the built-in commands, their types, relations, domain icons and the file
/// format that lets their objects survive a save.
/// </summary>
public sealed partial class ArchitectureModule : IZensarenModule, IViewAnnotations
{
    /// <summary>
    /// One "framed in" alternative: the roof's own shape (not flat or barrel) on a roof structure.
    /// OR across the alternatives, AND within one, so a frame-only overlay stays whatever the structure.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<string, string[]>> FramedAs(string? structure = null) =>
        [new Dictionary<string, string[]> { ["shape"] = ["!flat", "!barrel"], ["structure"] = structure is null ? ["!none"] : [structure] }];

    /// <summary>
    /// Checks <paramref name="next"/> against the geometry rules before storing it: the outline itself,
    /// and that nothing placed on the roof stops fitting.
    /// </summary>
    private static Entity CheckedRoof(ICommandContext ctx, Entity next)
    {
        // Both checks run on the roof as it will be stored, before the coverings are settled
        // against the current stored roof.
        CheckRoof(ctx.Model, next);
        CheckRoofOpenings(ctx.Model, next);
        // The previous version is fetched from the model again, because the entity passed in is
        // already the edited one.
        return RoofCoverings.Settle(ctx, ctx.Model.Get(next.Id), next);
    }

    /// <summary>
    /// The roof attributes with a command's edit applied: fields checked, the outline and its edge
    /// treatments brought in line with the new corner count, "edges" (per-edge treatment rows) handled.
    /// </summary>
    internal static Entity RoofDraft(IModelView m, Entity roof, JsonObject a)
    {
        var attrs = roof.CloneAttrs();
        // A named style fills the attributes it names, for a new roof and a re-skin alike: the edit's own
        // fields win over the style (an explicit "style": null, the reset, loses them all).
        var project = ProjectRoofStyles.Of(m, (string?)a["style"]);
        if (project is not null) ProjectRoofStyles.Apply(attrs, project, Roof.Contour(roof));
        else if ((string?)a["style"] is { Length: > 0 } styleName)
        {
            var style = RoofCatalog.StyleOf(styleName) ?? throw new CommandException($"There is no roof style „{styleName}”.");
            // A catalog style replaces the per-edge treatments and the layer build-up outright
            // instead of merging with them.
            attrs.Remove("edges");
            attrs.Remove("layers");
            // A structure keeps its own span, spacing, section and count (they come off the kind): every
            // other attribute the style names still applies, so a frame style may still set its pitch,
            // flat nosing, or its rough-timber set and lap joints.
            var structural = style.Structure is { } ? new[] { "eaveOffset", "rafterTail", "rafterSeat" }
                : ["structure", "rafterSection", "rafterSpacing", "purlins", "purlinSection", "ridgeSection",
                    "plateSection", "collarSection", "eaveOffset", "webSection", "timberGrade", "rafterTail", "rafterSeat"];
            foreach (var (key, value) in Roof.Attrs(style, Roof.Contour(roof)))
            {
                // The covering material is skipped here, so re-skinning leaves the stored build-up
                // alone.
                if (key is "coveringMaterial") continue; // the style's build-up was applied at creation
                // A structural key set on the roof keeps its value; any other key, or a structural
                // key the roof lacks, takes the style's value.
                if (!structural.Contains(key) || attrs[key] is null) attrs[key] = value?.DeepClone();
            }
            // Shape-specific attributes left over from the previous style are cleared, so a
            // mansard's upper pitch or a barrel's rise can't linger on another shape.
            if (style.Shape is not "mansard") { attrs.Remove("upperPitch"); attrs.Remove("mansardInset"); }
            if (style.Shape is not "barrel") attrs.Remove("rise");
            if (style.GutterColor.Length == 0) attrs.Remove("gutterColor");
        }
        var fields = RoofClass?.Fields ?? [];
        foreach (var (k, v) in (a["attrs"] as JsonObject) ?? [])
        {
            // "layers" (the covering build-up: material + thickness rows) and "layerExtents" (per-layer
            // edge breaks) aren't simple fields — plain lists with their own checks.
            if (k == "layers")
            {
                if (v is null || v is JsonArray { Count: 0 }) { attrs.Remove("layers"); continue; }
                if (v is not JsonArray arr) throw new CommandException("Roof layers must be a list.");
                var layers = new JsonArray();
                foreach (var item in arr)
                {
                    if (item is not JsonObject o)
                        throw new CommandException("Each roof layer must be an object.");
                    var thickness = Model.Json.Number(o["thickness"]);
                    // The thickness is in metres, so 0.0001 to 2.0 is the 0.1 mm to 2 m of the
                    // message; NaN and infinity fail the finite test first.
                    if (thickness is not { } t || !double.IsFinite(t) || t <= 0.0001 || t > 2.0)
                        throw new CommandException("Each roof layer's thickness must be between 0.1 mm and 2 m.");
                    var row = new JsonObject { ["material"] = ((string?)o["material"] ?? "").Trim(), ["thickness"] = t };
                    if (((string?)o["role"])?.Trim() is { Length: > 0 } role) row["role"] = role;
                    if (((string?)o["name"])?.Trim() is { Length: > 0 } name) row["name"] = name;
                    layers.Add((JsonNode?)row);
                }
                attrs["layers"] = layers;
                continue;
            }
            if (k == "layerExtents")
            {
                if (v is null || v is JsonArray { Count: 0 }) { attrs.Remove("layerExtents"); continue; }
                if (v is not JsonArray arr) throw new CommandException("Layer extents must be a list.");
                var extents = new JsonArray();
                foreach (var item in arr)
                {
                    if (item is not JsonObject o)
                        throw new CommandException("Each layer extent must be an object.");
                    // The index must be a whole number no lower than zero, so 2.0 passes and 2.5
                    // or -1 fail; it is stored as an int below.
                    if (Model.Json.Number(o["layer"]) is not { } li || li < 0 || li != Math.Floor(li))
                        throw new CommandException("Layer extent: invalid layer index.");
                    var edge = (string?)o["edge"];
                    if (edge is not ("outline" or "edge"))
                        throw new CommandException("A roof layer extent's edge must be outline or edge.");
                    // The offset is in metres and may be negative (short of the edge) or positive
                    // (past it), never beyond 1 m either way.
                    if (Model.Json.Number(o["offset"]) is not { } off || !double.IsFinite(off) || Math.Abs(off) > 1.0)
                        throw new CommandException($"A layer reaches at most {1000.0:0} mm past or short of its edge.");
                    var row = new JsonObject { ["layer"] = (int)li, ["edge"] = (string?)o["edge"], ["offset"] = off };
                    if ((string?)o["edge"] == "edge")
                    {
                        // Only an "edge" row names which edge it breaks at; an "outline" row
                        // applies along the whole outline and carries no index.
                        if (Model.Json.Number(o["index"]) is not { } ei || ei < 0 || ei != Math.Floor(ei))
                            throw new CommandException("Layer extent: invalid edge index.");
                        row["index"] = (int)ei;
                    }
                    // Cuts are kept only when LayerExtents.CutsArg reports them valid; anything
                    // else is dropped without a refusal.
                    if (LayerExtents.CutsArg(o["cuts"]) is true) row["cuts"] = o["cuts"]!.DeepClone();
                    extents.Add((JsonNode?)row);
                }
                attrs["layerExtents"] = extents;
                continue;
            }
            // Read-only fields are refused like unknown ones; "lowEdge" and "gutterColor" are
            // accepted even when the roof class doesn't list them.
            var field = fields.FirstOrDefault(x => x.Key == k && !x.ReadOnly)
                          ?? (k is "lowEdge" or "gutterColor"
                              ? new FieldDescriptor(k, k, k == "lowEdge" ? "number" : "color", null, null)
                              : throw new CommandException($"„{k}” is not a roof field."));
            // A null value removes the field, so an edit can unset a single attribute.
            if (v is null) attrs.Remove(k); else attrs[k] = Fields.Check(field, v);
        }
        // The outline, when it changes, and the edge treatments with it.
        if (a["points"] is not null || a["x1"] is not null)
        {
            var (points, arcBulges) = Slabs.OutlineArg(a["arcs"], Points(a), roof, "A roof");
            Slabs.SetOutline(attrs, points, arcBulges);
            // Edge treatments only move with a renumbered outline: a corner detour inherits the edge it
            // grew from, the rest line up by position with their walls.
            if (!a.ContainsKey("edges"))
                RoofEdges.Renumber(attrs, RoofEdges.Match(Roof.Contour(roof), points));
            // Per-layer edge breaks follow their edge across a renumbered outline like the treatments do:
            // they are renumbered onto the new contour. An explicit "layerExtents" in the same edit wins.
            if (LayerExtents.Of(roof) is { Count: > 0 } extents
                && (a["attrs"] as JsonObject)?.ContainsKey("layerExtents") != true)
            {
                // The match is made against the old contour, so this must run before anything
                // reads the new outline back from the roof.
                var map = LayerExtents.RemapEdges(extents, Roof.Contour(roof), points);
                // When no extent survives the remap, the attribute is removed instead of being
                // stored as an empty list.
                if (LayerExtents.ToJson(map) is { } keep) attrs["layerExtents"] = keep;
                else attrs.Remove("layerExtents");
            }
        }
        // Arcs alone (chosen for this outline): fold them in like `points`.
        else if (a["arcs"] is not null)
        {
            // The corners come from the attributes as edited so far, so an outline changed earlier
            // in this edit isn't lost.
            var (points, arcBulges) = Slabs.OutlineArg(a["arcs"], Slabs.Corners(roof.With(null, attrs)), roof, "A roof");
            Slabs.SetOutline(attrs, points, arcBulges);
        }
        // The count is taken after the outline changes above, so "edges" is checked against the
        // new corner count.
        var cornerCount = Slabs.Corners(roof.With(null, attrs)).Count;
        // "edges" is a list of per-edge objects ({kind, pitch, overhang, gutter}): an empty list or one of
        // all nulls clears them.
        if (a.ContainsKey("edges"))
        {
            if (a["edges"] is JsonArray given)
            {
                // Fewer rows than corners are allowed; the edges past the end of the list keep no
                // treatment.
                if (given.Count > cornerCount)
                    throw new CommandException($"The roof has {cornerCount} edges, not {given.Count}.");
                var rows = new JsonArray();
                foreach (var item in given)
                {
                    // A non-object row becomes a null placeholder, so later rows keep their
                    // positions.
                    if (item is not JsonObject o) { rows.Add(null); continue; }
                    var row = new JsonObject();
                    if ((string?)o["kind"] is { } kind)
                    {
                        row["kind"] = kind is "eave" or "gable"
                            ? kind : throw new CommandException("An edge is an eave or a gable.");
                    }
                    if (Model.Json.Number(o["pitch"]) is { } p) row["pitch"] = p;
                    if (Model.Json.Number(o["overhang"]) is { } oh) row["overhang"] = oh;
                    // Only an explicit false is stored, so a gutter is assumed on any edge that
                    // doesn't switch it off.
                    if (o["gutter"] is JsonValue gv && gv.TryGetValue<bool>(out var g) && !g) row["gutter"] = false;
                    rows.Add(row.Count > 0 ? (JsonNode)row : null);
                }
                // A list whose rows are all null clears the treatments, the same as an empty list.
                if (rows.Any(x => x is not null)) attrs["edges"] = rows; else attrs.Remove("edges");
            }
            else attrs.Remove("edges");
        }
        // Any hand edit to the edges or attributes detaches the roof from its named style.
        if (a.ContainsKey("edges") || (a["attrs"] as JsonObject)?.Count > 0) attrs.Remove("style");
        // A covering the roof lists only as an alternative clamps to the stored structure (without one
        // of its own): recompute which are offered from the new attrs, decide alone when only one is.
        RoofCoverings.Follow(roof.Attrs, attrs);
        return roof.With(null, attrs);
    }

    /// <summary>The roof as it will be stored, checked for geometry the field rules can't see.</summary>
    private static void CheckRoof(IModelView m, Entity roof)
    {
        // A roof that can't be resolved skips the geometry check.
        if (Roof.Resolve(roof, m) is { } resolved)
            if (Roof.Problem(resolved) is { } problem)
                throw new CommandException(problem);
    }

    /// <summary>
    /// A roof's points: the single-sided "points" list, else an id batch, else the two-ends form's
    /// "x1"/"y1"→"x2"/"y2" (the line drawn as the outline's diagonal).
    /// </summary>
    private static IReadOnlyList<Vec2> Points(JsonObject a) => Args.Points(a);

    /// <summary>
    /// Refuses a roof whose roof windows or dormers would no longer sit on it: a flat or barrel roof
    /// takes none, and each one held must still find its place.
    /// </summary>
    private static void CheckRoofOpenings(IModelView m, Entity next)
    {
        var openings = RoofOpenings.Of(next).ToList();
        if (openings.Count == 0) return;
        // A null shape is taken to mean a flat roof, so a roof holding openings can't become flat.
        var shape = RoofTop.ShapeOf(next, m) ?? throw new CommandException(
            "The roof holds roof windows or dormers, which a flat roof cannot take; remove them first.");
        if (next.Str("shape") == "barrel")
            throw new CommandException("The roof holds roof windows or dormers, which a barrel roof cannot take yet; remove them first.");
        var doubts = new List<string>();
        var placed = RoofOpenings.Place(next, shape, m, doubts);
        // An opening is lost when its id is missing from the placed results; the first lost one is
        // reported.
        var lost = openings.FirstOrDefault(o => placed.All(p => p.Opening.Id != o.Id));
        if (lost is not null)
            throw new CommandException(doubts.FirstOrDefault(d => d.Contains($"„{lost.Name}”"))
                                       ?? $"„{lost.Name}” would no longer sit on the roof; move or remove it first.");
    }

    /// <summary>
    /// Writes a roof with <paramref name="list"/> as its openings, refused unless the opening
    /// <paramref name="checkId"/> still finds its place on it.
    /// </summary>
    private static void WriteRoofOpenings(ICommandContext ctx, Entity roof, JsonNode?[] list, string? checkId)
    {
        var attrs = roof.CloneAttrs();
        attrs["openings"] = new JsonArray(list);
        var next = roof.With(null, attrs);
        var shape = RoofTop.ShapeOf(next, ctx.Model)
                    ?? throw new CommandException("A flat roof takes no roof windows or dormers.");
        var doubts = new List<string>();
        // Only the opening under edit has to fit; the others in the list aren't checked here.
        if (RoofOpenings.Place(next, shape, ctx.Model, doubts).All(p => p.Opening.Id != checkId))
        {
            var name = RoofOpenings.Of(next).FirstOrDefault(o => o.Id == checkId)?.Name ?? "";
            throw new CommandException(doubts.FirstOrDefault(d => d.Contains($"„{name}”"))
                                       ?? "The opening does not fit on the roof.");
        }
        ctx.Replace(next);
    }

    /// <summary>The joinery spec a type entity carries, or a thrown problem if it cannot be read.</summary>
    private static JoinerySpec JoinerySpecOrThrow(JsonNode? n) =>
        JoinerySpec.From(n) ?? throw new CommandException("The type's configuration is missing or unreadable.");

    /// <summary>
    /// Adds a door or window (<paramref name="kind"/>) to a wall: of the given door or window type, else
    /// the project's default one of that kind.
    /// </summary>
    private static JsonNode AddFill(ICommandContext ctx, JsonObject a, string kind)
    {
        var wall = Spatial.Require(ctx.Model, (string)a["wallId"]!, "IfcWall");
        Entity type;
        if ((string?)a["typeId"] is { } tid)
        {
            // A type id is accepted only when it refers to a door or window type; the requested
            // kind isn't compared against it.
            type = ctx.Model.Get(tid) is { } given && given.Class is "IfcDoorType" or "IfcWindowType" ? given
                : throw new CommandException("There is no such door or window type.");
        }
        else
            type = Openings.EnsureType(ctx, kind);
        // An explicit "along" wins over the x/y point; a missing coordinate counts as 0.
        var along = Model.Json.Number(a["along"])
                    ?? Openings.AlongOf(wall, new Vec2(Model.Json.Number(a["x"]) ?? 0, Model.Json.Number(a["y"]) ?? 0));
        var frameFrom = OpeningSills.Parse((string?)a["sillFrom"]) ?? OpeningSills.ProjectDefault(ctx.Model);
        var filler = Openings.AddFill(ctx, wall, type, along, Model.Json.Number(a["sill"]),
            Model.Json.Number(a["width"]), Model.Json.Number(a["height"]), frameFrom);
        // A mirror image of its type is an instance property: the hand first, then the side.
        if ((a["flipHand"] as JsonValue)?.TryGetValue<bool>(out var flipX) == true && flipX)
        {
            Openings.Flip(ctx, filler, "x");
            // The fill is fetched again after the first flip, so the second flip works on the
            // updated entity.
            filler = ctx.Model.Get(filler.Id)!;
        }
        if ((a["flipSide"] as JsonValue)?.TryGetValue<bool>(out var flipY) == true && flipY)
            Openings.Flip(ctx, filler, "y");
        return new JsonObject { ["id"] = filler.Id };
    }

    /// <summary>An opening's quantities: its dimensions and area, its details, and a garage door's own set.</summary>
    private static IEnumerable<QuantitySet> FillQuantities(Entity fill, IModelView m, string set)
    {
        // A fill with no readable spec yields no quantity sets at all.
        if (Openings.SpecOf(m, fill.Id) is not { } spec) yield break;
        // A projecting bay window's area uses its developed width, which is wider than its plain
        // opening width.
        var area = BayWindows.Projecting(spec) ? BayWindows.Developed(spec).Width * spec.Height : spec.Width * spec.Height;
        yield return new QuantitySet(set,
        [
            new Quantity("Width", spec.Width, "LENGTH"),
            new Quantity("Height", spec.Height, "LENGTH"),
            new Quantity("Area", area, "AREA"),
        ]);
        var details = Openings.DetailQuantities(m, fill).Select(q => new Quantity(q.Item1, q.Item2, q.Item3)).ToList();
        if (details.Count > 0)
            yield return new QuantitySet("Zensaren_Details", details);
        // A garage door adds its own set, taken from its type.
        if (GarageDoors.Of(spec))
        {
            var leaf = GarageDoors.Quantities(spec);
            yield return new QuantitySet("Zensaren_GarageDoor", leaf.Select(q => new Quantity(q.Item1, q.Item2, q.Item3)).ToList());
        }
    }

    /// <summary>The path relation of a module, or null when it isn't loaded.</summary>
    private static IPathElements? Paths(ICommandContext ctx) => ctx.Services.Get<IPathElements>();

    /// <summary>
    /// The building outline traced on a storey, from the point given (an [x, y] list) if any; a thrown
    /// problem when the walls do not close.
    /// </summary>
    private static BuildingTrace.Traced Traced(IModelView m, IServices services, string storeyId, JsonNode? point)
    {
        // A point needs at least two items; with fewer, tracing starts without one.
        var at = point is JsonArray { Count: >= 2 } arr
            ? new Vec2(Model.Json.Number(arr[0]) ?? 0, Model.Json.Number(arr[1]) ?? 0) : (Vec2?)null;
        var (tr, doubt) = BuildingTrace.Of(m, services, storeyId, at);
        return tr ?? throw new CommandException(doubt ?? "The walls do not close round the building.");
    }

    /// <summary>A 'style' argument read as a join style.</summary>
    private static JoinStyle? Style(JsonNode? n) => Args.JoinStyle(n);

    private static Vec2 P(JsonObject a, string x, string y) => Args.Point(a, x, y);
    private static IEnumerable<string> Ids(JsonObject a) => Args.Ids(a);
}
