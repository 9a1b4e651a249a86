/*
 * Turns a closed 2D draft and the arguments of a solid operation into a new model entity whose
 * attributes record how the solid is to be built, and places primitives made to size. Create
 * checks that the profile is closed and not already another solid's profile. It then validates the
 * arguments of the chosen operation and copies them into one attribute object. Next it adds the
 * entity, puts it in a storey and, for an extrusion that cuts, adds one IfcRelInterferesElements
 * per host. UpTo resolves the face an extrusion stops at for Create. Primitive fills missing sizes
 * with per-shape defaults and test-builds the shape before adding anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Model.Json;
using Cad = Zensaren.Drafting.Cad;

namespace Zensaren.Studio;

/// <summary>
/// <b>Studio</b> — Zensaren's solid modelling half. Sketch the profile in a model view,
/// close it, then extrude, revolve, sweep, loft or follow a path with it: the studio
/// reads the outline the profile makes and grows a solid from it, declared as a
/// <c>Revit.ExtrusionSolid</c>, a <c>Revit.RevolvedSolid</c> or a
/// <c>Revit.SweptSolid</c>.
///
/// Every operation carries its own parameters as attributes (<c>profile</c>,
/// <c>depth</c>, <c>guide</c>, <c>place</c>, …).
///
/// An extrusion may cut the hosts it names: one <c>IfcRelInterferesElements</c> is
/// recorded per host, between the host and the solid.
///
/// And <i>Primitive</i>: a box, a pyramid, a cylinder, a sphere, a cone, a wedge or a
/// torus made to size and at a point on a storey.</summary>
public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    /// <summary>The classes the studio's solids are declared in.</summary>
    public static readonly string[] Classes =
        ["IfcBuildingElementProxy", "Revit.ExtrusionSolid", "Revit.RevolvedSolid", "Revit.SweptSolid", TypeClass];

    /// <summary>The studio's own classes, offered as one "extrusion" vocabulary over
    /// <c>Ifc.IfcProduct</c>.</summary>
    public static readonly (string ifcClass, string label, string[] predefined)[] Offered =
    [
        new(
            "extrusion",
            "Ifc.IfcProduct",
            [
                "Revit.ExtrusionSolid",
                "Revit.RevolvedSolid",
                "Revit.SweptSolid",
                TypeClass,
                GuideClass,
                ..FreeForm.OffersClasses
            ]
        )
    ];

    /// <summary>The operations → the Revit class of the solid each declares itself in.</summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> Words = new()
    {
        ["extrude"] = "Revit.ExtrusionSolid",
        ["sweep"] = "Revit.SweptSolid",
        ["loft"] = "Revit.SweptSolid",
        ["followMe"] = "Revit.SweptSolid",
        ["revolve"] = "Revit.RevolvedSolid",
        ["primitive"] = "Revit.ExtrusionSolid",
        ["subd"] = "Revit.ExtrusionSolid",
        ["shrinkwrap"] = "Revit.ExtrusionSolid"
    };

    /// <summary>
    /// The operation names listed here; Words maps more keys than these, such as loft, followMe and
    /// shrinkwrap.
    /// </summary>
    public static readonly string[] Operations = ["extrude", "revolve", "sweep", "primitive", "subd"];

    /// <summary>
    /// Argument keys that hold references; Create reads profileId, axisId, pathId, endProfileId,
    /// railId and profileIds and stores the resolved ids under other keys (profile, guide,
    /// endProfile, rail, profiles).
    /// </summary>
    private static readonly string[] NotCarried = ["ids", "creates",
        "profileId", "axisId", "pathId", "endProfileId", "railId", "profileIds"];

    public const double ExactTolerance = 3e-3;

    /// <summary>
    /// Both class names appear in Offered; only TypeClass is also in Classes.
    /// </summary>
    public const string TypeClass = "ZensarenSolidType";
    public const string GuideClass = "ZensarenGuide";

    private static Zensaren.Geometry.ISolidBooleans? _booleans;

    private const double Past = 1e-3;

    public const string BodyKey = "solidBody";

    /// <summary>
    /// Weak table keyed by the JsonObject itself, so an attached Solid lives only as long as that
    /// object and never keeps it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonObject, Solid> _bodies = [];

    /// <summary>The <c>onFace</c> attribute's key.</summary>
    public const string OnFaceKey = "onFace";

    /// <summary>
    /// The same word Words and Operations use for this operation.
    /// </summary>
    public const string SubDOperation = "subd";

    public static readonly string[] SubDShapes = ["box", "cylinder", "plane", "sphere", "ball", "polyhedron", "icosahedron", "octahedron",
        "tetrahedron", "cube"];

    public static readonly string[] SubDSides = ["2", "3", "4"];

    private const int MaxCageFaces = 2000;

    /// <summary>
    /// Weak table like _bodies: an entry goes when its JsonObject key is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<JsonObject, Built> _subd = [];

    /// <summary>
    /// True only for a JSON boolean true; a string "true", a number 1, a missing key or null all
    /// read as false.
    /// </summary>
    private static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// Validates one operation's arguments into an attribute object, adds the entity and returns
    /// its id; every check throws CommandException before the entity is added.
    /// </summary>
    private static JsonNode Create(ICommandContext ctx, JsonObject a, string op)
    {
        var profile = Cad.Drafts.Require(ctx.Model, (string)a["profileId"]!);
        // Null means the draft does not close into an outline.
        var outline = Sketches.OutlineOf(ctx.Model, profile);
        if (outline is null)
            throw new CommandException(
                "The profile must be closed: a closed polyline, a circle, or lines and arcs meeting end to end."
            );
        // ProfileIds is evaluated once and its Contains is reused for each id, so any shared id
        // rejects the outline.
        if (outline.Ids.Any(ProfileIds(ctx.Model).Contains))
            throw new CommandException("That outline is a solid's profile already.");

        // Besides the checks inside PlaneFor, its StoreyId serves below as the second choice of
        // storey.
        var plane = PlaneFor(ctx, profile);
        var (klass, glyph) = ClassOf((string?)a["class"]);

        // Only the profile's id is stored, so the solid follows later edits of the draft.
        var attrs = new JsonObject { ["operation"] = op, ["profile"] = profile.Id };
        if (glyph is not null)
            attrs["exportAs"] = glyph;
        // Stays empty unless an extrusion names hosts to cut, so the relation loop at the end does
        // nothing for other operations.
        var ghosts = new List<string>();
        switch (op)
        {
            case "extrude":
            {
                // Depth defaults to 1.0; a depth near zero is allowed only with upTo, e.g. depth 0
                // without upTo throws, while depth 0 with upTo is stored as 0.
                var depth = Number(a["depth"]) ?? 1.0;
                if (Math.Abs(depth) < 1e-6 && a["upTo"] is null)
                    throw new CommandException("An extrusion needs a depth.");
                attrs["depth"] = depth;
                if (Number(a["offset"]) is double offset)
                    attrs["offset"] = offset;
                if (Flag(a["symmetric"]))
                    attrs["symmetric"] = true;
                // A taper within 1e-9 of zero is not stored; one of 89 or more either way is
                // refused, e.g. 45 is kept and -89 throws.
                if (Number(a["taper"]) is double taper && Math.Abs(taper) > 1e-9)
                {
                    if (Math.Abs(taper) >= 89)
                        throw new CommandException("A taper is less than 89°.");
                    attrs["taper"] = taper;
                }

                // The raw pick is replaced by the face UpTo resolves.
                if (a["upTo"] is JsonObject hit)
                    attrs["upTo"] = UpTo(ctx, hit);

                if (a["cut"] is JsonArray cut)
                {
                    // Non-string entries are dropped and duplicates merged, so each host gets
                    // exactly one relation; every host must exist and sit in a storey.
                    ghosts = [.. cut.Select(x => (string?)x).OfType<string>().Distinct()];
                    foreach (var id in ghosts)
                        if (ctx.Model.Get(id) is null || Zensaren.Platform.Spatial.StoreyOf(ctx.Model, id) is null)
                            throw new CommandException($"There is no element {id} to cut.");
                    // Set only when at least one host remains after filtering.
                    if (ghosts.Count > 0)
                        attrs["void"] = true;
                }

                break;
            }
            case "sweep":
            {
                var path = Cad.Drafts.Require(ctx.Model, (string)a["pathId"]!);
                var pathShape = Cad.Drafts.ShapeOf(path);
                // A circle may be a sweep path, but below it may not be a rail.
                if (pathShape is not (Cad.Line or Cad.Polyline or Cad.Arc or Cad.Circle))
                    throw new CommandException("A path is a line, a polyline, an arc or a circle.");
                // Path, end profile and rail must all share the profile's viewId.
                if (path.Str("viewId") != profile.Str("viewId"))
                    throw new CommandException("The path is drawn on the profile's view.");
                attrs["guide"] = path.Id;

                if ((string?)a["endProfileId"] is string endId)
                {
                    var end = ClosedDraft(ctx.Model, endId, "end profile");
                    if (end.Id == profile.Id)
                        throw new CommandException("The end profile is another outline than the start one.");
                    if (end.Str("viewId") != profile.Str("viewId"))
                        throw new CommandException("The end profile is drawn on the profile's view.");
                    attrs["endProfile"] = end.Id;
                }

                if ((string?)a["railId"] is string railId)
                {
                    var rail = Cad.Drafts.Require(ctx.Model, railId);
                    var railShape = Cad.Drafts.ShapeOf(rail);
                    if (railShape is not (Cad.Line or Cad.Polyline or Cad.Arc))
                        throw new CommandException("A rail is a line, a polyline or an arc.");
                    if (rail.Id == path.Id)
                        throw new CommandException("The second rail is another line than the path.");
                    if (rail.Str("viewId") != profile.Str("viewId"))
                        throw new CommandException("The rail is drawn on the profile's view.");
                    attrs["rail"] = rail.Id;
                }

                // A sweep may take an end profile or a rail, and giving both is refused.
                if (attrs["endProfile"] is not null && attrs["rail"] is not null)
                    throw new CommandException(
                        "A sweep ends with another profile or follows a second rail, not both."
                    );
                if ((string?)a["place"] is string where)
                {
                    if (!Array.Exists(Solids.Places, p => p == where))
                        throw new CommandException(
                            $"„{where}” is not a place on the path ({string.Join(", ", Solids.Places)})."
                        );
                    attrs["place"] = where;
                }

                if (Number(a["placeOffset"]) is double po)
                    attrs["placeOffset"] = po;
                // Copied when numeric; the scaleEnd check that follows still throws before
                // anything reaches the model, e.g. scaleEnd 0 or -1 fails.
                foreach (var k in new[] { "twist", "scaleEnd", "rise", "turns" })
                    if (Number(a[k]) is double v)
                        attrs[k] = v;
                if (Number(a["scaleEnd"]) is double scaleEnd && scaleEnd <= 0)
                    throw new CommandException("The scale at the end is more than 0.");
                break;
            }
            // Unlike sweep, the path here need not be drawn on the profile's view.
            case "followMe":
            {
                var path = Cad.Drafts.Require(ctx.Model, (string)a["pathId"]!);
                var pathShape = Cad.Drafts.ShapeOf(path);
                if (pathShape is not (
                    Cad.Line or Cad.Polyline or Cad.Arc or Cad.Circle
                ))
                    throw new CommandException("A path is a line, a polyline, an arc or a circle.");
                PlaneFor(ctx, path);
                attrs["guide"] = path.Id;
                break;
            }
            case "loft":
            {
                // At least two ids must be listed; the profile is put first when it is not, e.g.
                // profile P with [A, B] gives [P, A, B], while [P, A] stays as is.
                var ids = (a["profileIds"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList()
                    ?? [];
                if (ids.Count < 2)
                    throw new CommandException("A loft needs two profiles at least.");
                if (ids[0] != profile.Id) ids.Insert(0, profile.Id);
                // Index 0 reuses the profile already checked; the others must be closed drafts.
                var section = ids.Select((id, i) =>
                    i == 0 ? profile : ClosedDraft(ctx.Model, id, "profile")).ToList();
                // A repeated profile is refused, e.g. [P, A, P].
                if (section.Select(x => x.Id).Distinct().Count() != section.Count)
                    throw new CommandException("A profile comes once in a loft.");
                foreach (var more in section.Skip(1)) PlaneFor(ctx, more);
                attrs["profiles"] = new JsonArray(section.Select(x => (JsonNode?)x.Id).ToArray());
                // Unlike a sweep rail, this one is not required to share the profile's view.
                if ((string?)a["railId"] is string rid)
                {
                    var rail = Cad.Drafts.Require(ctx.Model, rid);
                    var railShape = Cad.Drafts.ShapeOf(rail);
                    if (railShape is not (Cad.Line or Cad.Polyline or Cad.Arc))
                        throw new CommandException("A guide is a line, a polyline or an arc.");
                    PlaneFor(ctx, rail);
                    attrs["rail"] = rail.Id;
                }
                if (Flag(a["smooth"])) attrs["smooth"] = true;
                break;
            }
            case "revolve":
            {
                var axis = Cad.Drafts.Require(ctx.Model, (string)a["axisId"]!);
                if (Cad.Drafts.ShapeOf(axis) is not Cad.Line)
                    throw new CommandException("The axis is a line.");
                if (axis.Str("viewId") != profile.Str("viewId"))
                    throw new CommandException("The axis is drawn on the profile's view.");
                attrs["guide"] = axis.Id;
                // Defaults to a full 360° turn; the value is stored without a range check.
                attrs["angle"] = Number(a["angle"]) ?? 360.0;
                break;
            }
        }

        // A blank name gives the capitalised operation plus one more than the entities already in
        // the class, e.g. two existing entities give "Extrude 3"; other operations in the same
        // class count too.
        var label = ((string?)a["name"])?.Trim();
        var name = label is { Length: > 0 }
            ? label
            : $"{char.ToUpperInvariant(op[0])}{op[1..]} {ctx.Model.OfClass(klass).Count() + 1}";

        var e = new Entity(ctx.NewId(), klass, name, attrs);
        ctx.Add(e);
        // Storey precedence: the argument, then the profile plane's storey, then the project's
        // first storey.
        var storey = (string?)a["storeyId"] ?? plane.StoreyId
            ?? Zensaren.Platform.Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        Zensaren.Platform.Spatial.Contain(ctx, storey, e.Id);
        // The cut's own record, one per host.
        foreach (var host in ghosts)
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelInterferesElements", host,
                [e.Id], new JsonObject { ["interferenceType"] = "Subtract", ["name"] = "Zensaren cut" }));
        return new JsonObject { ["id"] = e.Id };
    }

    /// <summary>Which face an extrusion runs up to: the face of the picked element
    /// the pick struck when its geometry answers, the picked plane otherwise.</summary>
    private static JsonObject UpTo(ICommandContext ctx, JsonObject a)
    {
        // A missing id is looked up as an empty string and ends in the same "pick the face" error.
        var element = ctx.Model.Get((string?)a["id"] ?? "")
            ?? throw new CommandException("Pick the face the extrusion runs up to.");
        var point = Features.P(a["point"]) ?? throw new CommandException(
            "The face it runs up to needs a point and a normal.");
        // A zero-length normal is refused, since it could not be normalised.
        var normal = Features.P(a["normal"]);
        if (normal is null || normal.Value.Length < 1e-9)
            throw new CommandException("The face it runs up to needs a point and a normal.");

        var geometry = ctx.Query.Geometry(element.Id);
        // When the picked element has geometry and a face is struck near the point, that face's
        // normal is stored; otherwise the given normal, normalised. The point stored is always the
        // picked one.
        if (geometry?.Parts is { Count: > 0 })
        {
            var hit = BrepPick.Face(
                [.. geometry.Parts.Select(x => x.Solid)], point, normal.Value, 0.05, false
            );
            if (hit is not null)
                return new JsonObject
                {
                    ["id"] = element.Id,
                    ["point"] = Features.J(point),
                    ["normal"] = Features.J(hit.Normal),
                };
        }

        return new JsonObject
        {
            ["id"] = element.Id,
            ["point"] = Features.J(point),
            ["normal"] = Features.J(normal.Value.Normalized()),
        };
    }

    /// <summary>A primitive made to size, standing on a point of a storey: the sizes
    /// not given take the shape's defaults.</summary>
    private static JsonNode Primitive(ICommandContext ctx, JsonObject a)
    {
        // Case is ignored and box is the default.
        var shape = ((string?)a["shape"])?.ToLowerInvariant() ?? "box";
        if (!Array.Exists(Solids.Primitives, p => p == shape))
            throw new CommandException(
                $"„{shape}” is not a primitive ({string.Join(", ", Solids.Primitives)})."
            );

        var storeyId = (string?)a["storeyId"];
        // A given storey id must name an IfcBuildingStorey; otherwise the first storey is used.
        var storey = storeyId is { Length: > 0 }
            ? Zensaren.Platform.Spatial.Require(ctx.Model, storeyId, "IfcBuildingStorey")
            : Zensaren.Platform.Spatial.Storeys(ctx.Model).FirstOrDefault()
              ?? throw new CommandException("The project has no storey.");

        if (a["at"] is not JsonArray at || at.Count < 2)
            throw new CommandException("A primitive needs the point it stands on [x, y].");
        // A missing or non-numeric third coordinate takes the storey's elevation, e.g. at [2, 3]
        // on a storey at 3.5 stores [2, 3, 3.5].
        var elevation = at.Count > 2
            ? Number(at[2]) ?? storey.Num("elevation", 0)
            : storey.Num("elevation", 0);

        var (klass, glyph) = ClassOf((string?)a["class"]);

        (double Width, double Length, double Height, double Radius, double Radius2) size = shape switch
        {
            "box" or "pyramid" or "wedge" => (1.0, 1.0, 1.0, 0.0, 0.0),
            "cylinder" => (0.0, 0.0, 1.0, 0.5, 0.0),
            "cone" => (0.0, 0.0, 1.0, 0.5, 0.0),
            "sphere" => (0.0, 0.0, 0.0, 0.5, 0.0),
            "torus" => (0.0, 0.0, 0.0, 1.0, 0.2),
            _ => (1.0, 1.0, 1.0, 0.5, 0.0),
        };

        var attrs = new JsonObject
        {
            ["operation"] = "primitive",
            ["shape"] = shape,
            ["at"] = new JsonArray(Number(at[0]) ?? 0, Number(at[1]) ?? 0, elevation),
            ["rotation"] = Number(a["rotation"]) ?? 0,
        };

        // Size stores the argument or the shape's default; Read reads the stored value back, 0
        // when the key was never set, e.g. a cylinder has no width, so Read("width") gives 0.
        void Size(string key, double fallback) => attrs[key] = Number(a[key]) ?? fallback;
        double Read(string key) => Number(attrs[key]) ?? 0;

        // Only the sizes a shape uses are stored; a shape without a case here stores none.
        switch (shape)
        {
            case "box" or "pyramid" or "wedge":
                Size("width", size.Width);
                Size("length", size.Length);
                Size("height", size.Height);
                break;
            case "cylinder":
                Size("radius", size.Radius);
                Size("height", size.Height);
                break;
            case "cone":
                Size("radius", size.Radius);
                Size("radius2", size.Radius2);
                Size("height", size.Height);
                break;
            case "sphere":
                Size("radius", size.Radius);
                break;
            case "torus":
                Size("radius", size.Radius);
                Size("radius2", size.Radius2);
                break;
        }

        if (glyph is not null)
            attrs["exportAs"] = glyph;

        // Built at the origin without rotation, so only the sizes are tested; a Problem text
        // becomes the command's error and nothing is added.
        var built = Solids.Primitive(shape, Vec3.Zero, 0, Read("width"), Read("length"), Read("height"),
            Read("radius"), Read("radius2"));
        if (built.Problem is not null)
            throw new CommandException(built.Problem);

        var title = $"{char.ToUpperInvariant(shape[0])}{shape[1..]}";
        var label = ((string?)a["name"])?.Trim();
        // The count here covers only entities of the same shape, e.g. two boxes already give "Box
        // 3" whatever else the class holds.
        var name = label is { Length: > 0 }
            ? label
            : $"{title} {ctx.Model.OfClass(klass).Count(x => x.Str("shape") == shape) + 1}";

        var e = new Entity(ctx.NewId(), klass, name, attrs);
        ctx.Add(e);
        // Unlike Create, the primitive always goes to the storey chosen above.
        Zensaren.Platform.Spatial.Contain(ctx, storey.Id, e.Id);
        return new JsonObject { ["id"] = e.Id };
    }

    public string Id => "studio";

    public string Name => "Studio";
}
