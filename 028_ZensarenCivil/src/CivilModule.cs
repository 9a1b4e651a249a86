/*
 * Registers the civil module's element classes, their geometry and quantity builders, services,
 * catalogues, and the commands and one query that create and edit terrains, platforms, breaklines
 * and outlines. It also supplies the module's marks in a view. Each command reads a JSON argument
 * object, takes a copy of the target's attributes, changes that copy and puts the changed entity
 * back through the command context. The outline commands share OutlineOf, CornerIndex and
 * ReplaceOutline, which choose the attribute keys from the element's kind: "contour"/"arcs",
 * "parcel"/"parcelArcs" or a "hole:n" key. Marks goes through each visible storey and yields
 * terrain, pad, hardscape, grading and channel marks in that order. Hardscapes and gradings put
 * their hatch in a separate mark that is drawn under the element's own mark.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// The civil works: terrains, platforms and ditches, paths, retaining walls, tunnel linings,
/// plantings and entourage, with the commands that edit them and their marks in a view.
/// </summary>
public sealed partial class CivilModule : IZensarenModule, IViewAnnotations
{
    /// <summary>The layer a hardscape's top is hatched on when its material has a hatch.</summary>
    public const string HardscapeLayer = "HARDSCAPE-HATCH";

    /// <summary>The layer a grading's hatch and its slope strokes are drawn on.</summary>
    public const string GradingLayer = "GRADING";

    public string Id => "civil";
    public string Name => "Civil";

    /// <summary>
    /// The geometry and quantity builders below are registered under the same class names that the
    /// ClassDescriptors declare. A class renamed in one place therefore has to be renamed in the
    /// other, or its elements lose their builders.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        // The ground the works are set out on: a terrain, its datum for the storeys and its
        // contours in a plan.
        r.Service<IStoreyDatum>(new TerrainDatum());
        r.Service<IPlanInView>(new TerrainContoursInView());

        // These field keys are the attribute names that the commands below read and write. For
        // example, updateTerrain sets datum, interval, majorEvery and depth under these same keys.
        // The Min and Max values bound what the editor accepts, such as an interval of at least
        // 0.05 and a major contour every 1 to 100.
        r.Class(new ClassDescriptor("IfcGeographicElement", "Terrain",
        [
            new FieldDescriptor("datum", "Datum (±0.00 =)", "length"),
            new FieldDescriptor("interval", "Contour interval", "length", Min: 0.05),
            new FieldDescriptor("majorEvery", "Major contour every",
                "number", Min: 1, Max: 100),
            new FieldDescriptor("depth", "Depth below the lowest point", "length", Min: 0.1),
            new FieldDescriptor("analysis", "Analysis", "choice", Choices: Analysis.Kinds),
        ], "#7a9a5a", "element"));

        // An earthwork: a platform cut or filled to a level, or a ditch.
        r.Class(new ClassDescriptor("IfcEarthworksCut", "Earthwork", [
            new FieldDescriptor("elevation", "Elevation (platform)", "length"),
            new FieldDescriptor("depth", "Depth under the ground (ditch)", "length", Min: 0.05),
            new FieldDescriptor("bottomWidth", "Bottom width (ditch)", "length", Min: 0.05),
            new FieldDescriptor("slope", "Side slope 1:n (ditch)", "number", Min: 0, Max: 10),
        ], "#b39b72", "element"));

        // A paved path, or a road laid out in lanes.
        r.Class(new ClassDescriptor("IfcPavement", "Path", [
            new FieldDescriptor("width", "Width", "length", 0.2, null, null, false, null, FieldDescriptor.When("template", ["!road"])),
            new FieldDescriptor("laneWidth", "Lane width", "length", 1, 6, null, false, null, FieldDescriptor.When("template", ["road"])),
            new FieldDescriptor("surfaceThickness", "Surface course", "length", Min: 0),
            new FieldDescriptor("baseThickness", "Base course", "length", Min: 0),
            new FieldDescriptor("kerb", "Kerbs", "bool", null, null, null, false, null, FieldDescriptor.When("template", ["!road"])),
            new FieldDescriptor("kerbHeight", "Kerb height", "length", 0.02, null, null, false, null, FieldDescriptor.When("template", ["!road"])),
            new FieldDescriptor("kerbWidth", "Kerb width", "length", 0.02, null, null, false, null, FieldDescriptor.When("template", ["!road"])),
        ], "#b8ad9c", "element"));

        // A wall retaining the earth behind it.
        r.Class(new ClassDescriptor("ZensarenRetainingWall", "Retaining wall", [
            new FieldDescriptor("thickness", "Thickness", "length", 0.1),
            new FieldDescriptor("height", "Height over the high ground", "length", 0),
            new FieldDescriptor("topElevation", "Crown elevation (fixed)", "length"),
            new FieldDescriptor("embed", "Embedment under the low ground", "length", 0),
            new FieldDescriptor("footingWidth", "Footing width", "length", 0.1),
            new FieldDescriptor("footingThickness", "Footing thickness", "length", 0),
            new FieldDescriptor("side", "High ground on the", "choice", Choices: ["left", "right"]),
            new FieldDescriptor("frontBatter", "Front batter n:1 (0: upright)", "number", 0, 100),
            new FieldDescriptor("backBatter", "Back batter n:1 (0: upright)", "number", 0, 100),
            new FieldDescriptor("baseThickness", "Thickness at the base", "length", 0.05),
            new FieldDescriptor("toe", "Toe", "length", 0),
            new FieldDescriptor("heel", "Heel", "length", 0),
            new FieldDescriptor("keyWidth", "Key width", "length", 0),
            new FieldDescriptor("keyDepth", "Key depth", "length", 0),
            new FieldDescriptor("keyAt", "Key from the toe", "length", 0),
        ], "#a8a8a8", "element"));

        // A tunnel's lining, its ends skewed.
        r.Class(new ClassDescriptor("ZensarenTunnelLining", "Tunnel lining", [
            new FieldDescriptor("skewStart", "Start skewed by (°)", "number", -60, 60),
            new FieldDescriptor("skewEnd", "End skewed by (°)", "number", -60, 60),
        ], "#b9b5ab", "element"));

        // Planting: its plants scattered over the bed at a chosen density, placed from a seed.
        r.Class(new ClassDescriptor("ZensarenPlanting", "Planting", [
            new FieldDescriptor("density", "Plants per 100 m²",
                "number", Min: 0.1, Max: 500),
            new FieldDescriptor("seed", "Seed", "number", Min: 0, Max: 1e9),
        ], "#5a9440", "element"));

        // An entourage figure standing on the ground.
        r.Class(new ClassDescriptor("ZensarenEntourage", "Entourage", [
            new FieldDescriptor("kind", "Kind", "text"),
            new FieldDescriptor("rotation", "Rotation (°)", "number"),
            new FieldDescriptor("height", "Height", "length", 0.3, 6),
            new FieldDescriptor("offset", "Above the ground", "length"),
            new FieldDescriptor("color", "Colour", "color"),
        ], "#9aa3ad", "element"));
        // The catalogue: a kind's picture, height, width and group — part of its definition.
        r.Class(new ClassDescriptor("ZensarenEntourageKind", "Entourage kind", [
            new FieldDescriptor("image", "Picture", "text"),
            new FieldDescriptor("height", "Height", "length", 0.2, 10),
            new FieldDescriptor("width", "Width", "length", 0.1, 10),
            new FieldDescriptor("category", "Group", "choice", Choices: Entourage.Categories),
        ], "#9aa3ad", "type"));

        // Terrains hand their builders over directly. The other classes wrap theirs in a lambda
        // that drops the unused arguments, usually the services, which only the planting builder
        // reads.
        r.Geometry("IfcGeographicElement", Terrains.Geometry);
        r.Quantities("IfcGeographicElement", Terrains.Quantities);
        r.Geometry("IfcPavement",
            (e, m, _) => Paths.Geometry(e, m));
        r.Quantities("IfcPavement", Paths.Quantities);
        // A wall from its profile, or a battered wall's own solid where it has none.
        r.Geometry("ZensarenRetainingWall", (e, m, services) =>
            RetainingWalls.ProfileOf(m, e) is null && BatteredWalls.Is(e)
                ? BatteredWalls.Geometry(e, m, services)
                : RetainingWalls.Geometry(e, m));
        // The retaining wall's quantities always come from RetainingWalls.Quantities, even when
        // its geometry came from BatteredWalls because the wall has no profile.
        r.Quantities("ZensarenRetainingWall", RetainingWalls.Quantities);
        r.Geometry("ZensarenTunnelLining", (e, m, _) => Tunnels.Geometry(e, m));
        r.Quantities("ZensarenTunnelLining", Tunnels.Quantities);
        LineworkElements.Register(r);
        LineworkConverters.Register(r);
        // The planting is built in maquette form only when the services hold GeometryOptions with
        // Maquette set to true. Null services, or no options, give false.
        r.Geometry("ZensarenPlanting", (e, m, s) => Plantings.Geometry(e, m, s?.Get<GeometryOptions>()?.Maquette == true));
        r.Quantities("ZensarenPlanting", Plantings.Quantities);
        r.Geometry("ZensarenEntourage", (e, m, _) => Entourage.Geometry(e, m));
        Entourage.Register(r);
        r.Service<IDeletion>(new KindDeletion());
        r.Service<IElementUpdate>(new KindUpdate());
        // The module registers itself here, so the registry's view annotations for civil works are
        // the Marks method below.
        r.Service<IViewAnnotations>(this);
        r.Service<IGround>(new Ground());
        r.Service<IIfcExactBodies>(new RetainingWallExactBodies());
        // Schedules: the plantings' species and quantities, and a parcel's coordinates.
        r.Service<IScheduleSource>(new PlantingSchedule());
        PlantingSchedule.RegisterTemplate(r);
        r.Service<IScheduleSource>(new ParcelCoordinates());
        // The paths a section and an array can follow.
        r.Service<ISectionPaths>(new CivilSectionPaths());
        r.Service<IArrayPaths>(new CivilArrayPaths());
        // The pieces a corridor's polyline breaks into.
        r.Service<IPolylinePieces>(new CorridorPieces());
        // The pieces a platform's and a parcel's outline break into.
        r.Service<IOutlinePieces>(new PlatformPieces());
        r.Service<IOutlinePieces>(new ParcelPieces());
        // The tree types the shared catalogue draws, and the kinds an entourage figure is drawn as.
        r.Catalog("plants", Plantings.SpeciesJson(Plantings.Catalog));
        // Each entourage kind becomes a plain object holding key, label, category, height and
        // colour. The cast to JsonNode lets the collection expression fill the JsonArray.
        r.Catalog("entourage", new JsonArray([..Entourage.Kinds.Select(k =>
            (JsonNode)new JsonObject
            {
                ["key"] = k.Key, ["label"] = k.Label, ["category"] = k.Category,
                ["height"] = k.Height, ["color"] = k.Color,
            })]));
        // The kinds a sculpt can carve with.
        r.Catalog("sculptKinds", new JsonArray(SculptDab.Kinds
            .Select<string, JsonNode>(k => k).ToArray()));
        SiteCommands.Register(r);
        Portals.Register(r);
        Tunnels.Register(r);
        TerrainOutlines.Register(r);
        GeoImportCommands.Register(r);
        CorridorCommands.Register(r);
        FeatureLines.Register(r);
        LineProfiles.Register(r);
        Hardscapes.Register(r);
        PathTypes.Register(r);
        Gradings.Register(r);
        Channels.Register(r);
        PlatformGradings.Register(r);

        // A terrain from surveyed points or a survey file's text, on a storey.
        r.Command("addTerrain", "Terrain", (ctx, a) =>
        {
            // With no storeyId, the terrain goes on the first storey the model lists. With no
            // storey at all, the command fails before anything is added.
            var storeyId = (string?)a["storeyId"]
                ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
            var points = PointsOf(a);
            // Fewer than three points fail here. Tin.Spans then rejects points that all lie in a
            // line, such as (0,0), (1,1), (2,2), because they enclose no area.
            if (points.Count < 3)
                throw new CommandException("The terrain needs at least three points.");
            if (!Tin.Spans(points))
                throw new CommandException("The terrain needs at least three points that are not in a line.");
            // The name is trimmed, so a blank or whitespace-only name falls back to "Terrain".
            var name = ((string?)a["name"])?.Trim();
            // The datum defaults to 0. A missing interval, majorEvery or depth passes as null,
            // leaving the choice to NewAttrs.
            var attrs = Terrains.NewAttrs(ctx, points, Json.Number(a["datum"]) ?? 0, Json.Number(a["interval"]),
                Json.Number(a["majorEvery"]), Json.Number(a["depth"]));
            // A boundary is read only when it has three points or more; a shorter one is ignored
            // rather than rejected. It goes through OutlineArg as points with optional arcs, and
            // is stored as a contour with its rises under "boundaryArcs".
            if (a["boundary"] is JsonArray boundary && boundary.Count >= 3)
            {
                var (outline, rises) = Terrains.OutlineArg(new JsonObject
                {
                    ["points"] = boundary.DeepClone(), ["arcs"] = a["arcs"]?.DeepClone(),
                }, null, "A terrain boundary");
                attrs["boundary"] = Terrains.ContourJson(outline);
                ArcOutline.Write(attrs, rises, "boundaryArcs");
            }
            var terrain = new Entity(ctx.NewId(), "IfcGeographicElement",
                string.IsNullOrEmpty(name) ? "Terrain" : name, attrs, "TERRAIN");
            ctx.Add(terrain);
            // The terrain is added first and then contained in the storey, because containment
            // refers to its id.
            Spatial.Contain(ctx, storeyId, terrain.Id);
            var result = new JsonObject { ["id"] = terrain.Id, ["points"] = points.Count };
            // The datum is read back from the attributes NewAttrs built, not from the argument, so
            // AdoptAltitude sees what was actually stored. A missing or non-numeric datum counts
            // as 0.
            var datum = attrs["datum"];
            // A note joins the result only when AdoptAltitude returns one.
            if (Terrains.AdoptAltitude(ctx, datum is not null ? Json.Number(datum) ?? 0 : 0) is { } note)
                result["note"] = note;
            return result;
        });

        // Only the arguments present change anything. The terrain keeps every attribute the call
        // leaves unnamed.
        r.Command("updateTerrain", "Change terrain", (ctx, a) =>
        {
            var terrain = Terrain(ctx.Model, (string?)a["id"]);
            var attrs = terrain.CloneAttrs();
            // New points come from either "text" or "points". Unlike addTerrain there is no
            // separate three-point check here, only the Spans test. The faces and outline
            // attributes kept with the old points are dropped, and Cage.Prune is handed the new
            // points.
            if (a["points"] is not null || a["text"] is not null)
            {
                var points = PointsOf(a);
                if (!Tin.Spans(points))
                    throw new CommandException("The terrain needs at least three points that are not in a line.");
                attrs["points"] = Terrains.PointsJson(points);
                attrs.Remove("faces");
                attrs.Remove("outlinePoints");
                attrs.Remove("outlineOwn");
                Cage.Prune(attrs, points, null);
            }
            // The interval is normalised through Terrains.Interval. The datum, majorEvery and
            // depth are stored exactly as given.
            foreach (var key in new[] { "datum", "interval", "majorEvery", "depth" })
            {
                if (Json.Number(a[key]) is { } value)
                    attrs[key] = key == "interval" ? Terrains.Interval(value) : value;
            }
            // A grid of zero or less removes the cut-and-fill setting. A positive grid is raised
            // to at least 0.5, so 0.2 is stored as 0.5 and 2 stays 2.
            if (Json.Number(a["cutFillGrid"]) is { } grid)
            {
                if (grid <= 0) attrs.Remove("cutFillGrid");
                else attrs["cutFillGrid"] = Math.Max(0.5, grid);
            }
            // Only a JSON boolean is taken. A string such as "true" fails TryGetValue<bool> and
            // leaves the setting as it was.
            if (a["contourLabels"] is JsonValue labels && labels.TryGetValue<bool>(out var showLabels))
                attrs["contourLabels"] = showLabels;
            // The analysis must be one of Analysis.Kinds, or the command fails. "none" removes the
            // attribute instead of storing it, so an absent attribute means no analysis.
            if ((string?)a["analysis"] is { } analysis)
            {
                if (!Analysis.Kinds.Contains(analysis))
                    throw new CommandException("An analysis shows slopes, cut and fill, or elevations; or none.");
                if (analysis == "none") attrs.Remove("analysis");
                else attrs["analysis"] = analysis;
            }
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // A terrain for each surface of a LandXML file that spans an area.
        r.Command("importLandXml", "Terrain from LandXML", (ctx, a) =>
        {
            var storeyId = (string?)a["storeyId"]
                ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
            // The file's text is required. LandXml.Surfaces returns the surfaces that have points.
            var surfaces = LandXml.Surfaces((string?)a["text"] ?? throw new CommandException("Which file?"));
            if (surfaces.Count == 0)
                throw new CommandException("The file has no surface with points.");
            var ids = new JsonArray();
            foreach (var surface in surfaces)
            {
                if (!Tin.Spans(surface.Points)) continue;
                var attrs = Terrains.NewAttrs(ctx, surface.Points, Json.Number(a["datum"]) ?? 0, null, null, null);
                // Triangles that come with the surface are kept as faces. A surface without
                // triangles stores points only.
                if (surface.Triangles.Count > 0)
                    attrs["faces"] = Terrains.FacesJson(surface.Triangles);
                var terrain = new Entity(ctx.NewId(), "IfcGeographicElement", surface.Name, attrs, "TERRAIN");
                ctx.Add(terrain);
                Spatial.Contain(ctx, storeyId, terrain.Id);
                ids.Add(terrain.Id);
            }
            var result = new JsonObject { ["ids"] = ids };
            // The altitude is adopted only when at least one terrain was added. It uses the datum
            // argument, defaulting to 0.
            if (ids.Count > 0 && Terrains.AdoptAltitude(ctx, Json.Number(a["datum"]) ?? 0) is { } note)
                result["note"] = note;
            return result;
        });

        // Adds a breakline to a terrain, or removes one by its index.
        r.Command("setBreakline", "Breakline", (ctx, a) =>
        {
            var terrain = Terrain(ctx.Model, (string?)a["id"]);
            // Each breakline node is deep-cloned, because a JsonNode can belong to only one parent
            // and the entity still holds the originals.
            var lines = (terrain.Attrs["breaklines"] as JsonArray)?.Select(x => x?.DeepClone()).ToList()
                ?? new List<JsonNode?>();
            // A "remove" index takes precedence over any points. It must lie within 0 to Count−1,
            // and a fractional index is truncated by the cast, so 1.7 removes breakline 1.
            if (Json.Number(a["remove"]) is { } remove)
            {
                if (remove < 0 || remove >= lines.Count)
                    throw new CommandException("There is no such breakline.");
                lines.RemoveAt((int)remove);
            }
            else
            {
                // The points are wrapped in a fresh object so PointsOf reads only "points" and
                // never the call's "text".
                var points = PointsOf(new JsonObject { ["points"] = a["points"]?.DeepClone() });
                if (points.Count < 2)
                    throw new CommandException("A breakline needs two points at least.");
                lines.Add(Terrains.PointsJson(points));
            }
            var attrs = terrain.CloneAttrs();
            // Removing the last breakline drops the attribute rather than leaving an empty array.
            if (lines.Count > 0) attrs["breaklines"] = new JsonArray([.. lines]);
            else attrs.Remove("breaklines");
            ctx.Replace(terrain.With(attrs: attrs));
            return null;
        });

        // A platform on a terrain, at a given level or at the ground's level under its middle.
        r.Command("addPlatform", "Platform", (ctx, a) =>
        {
            // With no terrainId, the platform goes on the first terrain in the model.
            var terrain = Terrain(ctx.Model,
                (string?)a["terrainId"] ?? Terrains.All(ctx.Model).FirstOrDefault()?.Id);
            var (outline, rises) = Terrains.OutlineArg(a, null, "A platform");
            // An explicit elevation wins. Otherwise the level is the ground under the plain
            // average of the outline's corners, which is not the area centroid: corners (0,0),
            // (10,0), (10,10), (0,10) sample at (5,5). Off the terrain the level falls back to 0.
            var elevation = Json.Number(a["elevation"])
                ?? Terrains.Of(terrain).ElevationAt(outline.Average(p => p.X), outline.Average(p => p.Y))
                ?? 0;
            // The default name numbers the platform one past the pads the terrain already has, so
            // with two pads it is "Platform 3".
            var count = Terrains.Pads(ctx.Model, terrain.Id).Count() + 1;
            var attrs = new JsonObject
            {
                ["contour"] = Terrains.ContourJson(outline),
                ["elevation"] = Math.Round(elevation, 3),
            };
            ArcOutline.Write(attrs, rises, "arcs");
            // Holes are applied only when the call supplies them, against the outline stored just
            // above.
            if (a["holes"] is not null)
                OutlineHoles.Apply(attrs, a, "contour", "arcs");
            var id = ctx.NewId();
            var name = ((string?)a["name"])?.Trim();
            var platform = new Entity(id, "IfcEarthworksCut",
                string.IsNullOrEmpty(name) ? $"Platform {count}" : name, attrs, "USERDEFINED");
            ctx.Add(platform);
            // The platform is tied to the terrain as a void relation, with the terrain as the
            // relating element and the platform as the related one.
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", terrain.Id,
                [platform.Id], null));
            // The returned elevation is rounded to three decimals, the same as the stored one.
            return new JsonObject { ["id"] = platform.Id, ["elevation"] = Math.Round(elevation, 3) };
        });

        r.Command("updatePlatform", "Change platform", (ctx, a) =>
        {
            var platform = Spatial.Require(ctx.Model, (string?)a["id"], "IfcEarthworksCut");
            var attrs = platform.CloneAttrs();
            // The outline is rewritten only when "points" or "x1" is given. The platform's
            // existing rises are passed in so OutlineArg can keep the arcs.
            if (a["points"] is not null || a["x1"] is not null)
            {
                var (outline, rises) = Terrains.OutlineArg(a, ArcOutline.RisesOf(platform, "contour", "arcs"), "A platform");
                attrs["contour"] = Terrains.ContourJson(outline);
                ArcOutline.Write(attrs, rises, "arcs");
            }
            // Holes are reapplied whenever the outline changes, even without a "holes" argument,
            // so they are checked against the new contour.
            if (a["holes"] is not null || a["points"] is not null || a["x1"] is not null)
                OutlineHoles.Apply(attrs, a, "contour", "arcs");
            if (Json.Number(a["elevation"]) is { } elevation)
                attrs["elevation"] = elevation;
            // A cut or fill slope of zero or less removes that attribute, and a positive one is
            // stored.
            foreach (var key in new[] { "cutSlope", "fillSlope" })
            {
                if (Json.Number(a[key]) is { } slope)
                {
                    if (slope <= 0) attrs.Remove(key);
                    else attrs[key] = slope;
                }
            }
            ctx.Replace(platform.With(attrs: attrs));
            return null;
        });

        // A hole in a platform: the given one, or the first platform that holds the hole's outline.
        r.Command("addOutlineHole", "Hole in platform", (ctx, a) =>
        {
            var pts = Args.Points(a);
            var id = (string?)a["id"];
            // Without an id, the hole goes in the first platform, skipping ditches, whose outline
            // holds all the hole's points. With an id, that earthwork is used, and a ditch is then
            // rejected just below.
            var platform = id is null
                ? ctx.Model.OfClass("IfcEarthworksCut")
                      .FirstOrDefault(x => !Ditches.Is(x) && OutlineHoles.Holds(x, pts))
                  ?? throw new CommandException("Draw the hole inside a platform.")
                : Spatial.Require(ctx.Model, id, "IfcEarthworksCut");
            if (Ditches.Is(platform))
                throw new CommandException("A ditch has no holes.");
            ctx.Replace(platform.With(attrs: OutlineHoles.Added(platform, a)));
            return new JsonObject { ["id"] = platform.Id };
        });

        r.Command("removeOutlineHole", "Remove hole", (ctx, a) =>
        {
            var platform = Spatial.Require(ctx.Model, (string?)a["id"], "IfcEarthworksCut");
            // Index reads the hole's index from the arguments. A missing or invalid one fails here
            // before anything changes.
            if (OutlineHoles.Index(a, platform) is not { } hole)
                throw new CommandException("Which hole? Its index, from 0.");
            ctx.Replace(platform.With(attrs: OutlineHoles.Removed(platform, hole)));
            return null;
        });

        r.Command("roundCorner", "Fillet corner", (ctx, a) =>
        {
            var (e, key, arcsKey, corners, rises) = OutlineOf(ctx, a);
            // The corner index is checked against the outline the command acts on, which may be a
            // hole's.
            var index = CornerIndex(a, corners.Count);
            if (Json.Number(a["radius"]) is not { } radius)
                throw new CommandException("What radius? A length in metres.");
            // Fillet returns new corners and rises. ReplaceOutline then writes them under the keys
            // that OutlineOf chose.
            var (filleted, filletedRises) = ArcOutline.Fillet(corners, rises, index, radius);
            ReplaceOutline(ctx, e, key, arcsKey, filleted, filletedRises);
            return null;
        });

        r.Command("chamferCorner", "Chamfer corner", (ctx, a) =>
        {
            var (e, key, arcsKey, corners, rises) = OutlineOf(ctx, a);
            var index = CornerIndex(a, corners.Count);
            if (Json.Number(a["distance"]) is not { } distance)
                throw new CommandException("What distance? A length in metres.");
            var (chamfered, chamferedRises) = ArcOutline.Chamfer(corners, rises, index, distance);
            ReplaceOutline(ctx, e, key, arcsKey, chamfered, chamferedRises);
            return null;
        });

        // Bends the edge that starts at a corner by a rise; a rise of 0 straightens it.
        r.Command("setEdgeArc", "Edge arc", (ctx, a) =>
        {
            var (e, key, arcsKey, corners, rises) = OutlineOf(ctx, a);
            // The rises are copied, or start as all zeros when the outline has none, so the
            // entity's own array is never changed in place.
            var arcs = rises?.ToArray() ?? new double[corners.Count];
            // A missing rise counts as 0, which straightens that edge.
            arcs[CornerIndex(a, corners.Count)] = Json.Number(a["rise"]) ?? 0;
            ReplaceOutline(ctx, e, key, arcsKey, corners, arcs);
            return null;
        });

        // The terrain's level at a point, or nothing off the terrain.
        r.Query("civil.elevationAt", (q, a) =>
        {
            var terrain = Terrain(q.Model, (string?)a["id"] ?? Terrains.All(q.Model).FirstOrDefault()?.Id);
            // A missing x or y reads as 0. ElevationAt gives null off the terrain, and the query
            // then answers null.
            return Terrains.Of(terrain).ElevationAt(Json.Number(a["x"]) ?? 0, Json.Number(a["y"]) ?? 0) is { } z
                ? JsonValue.Create(z)
                : null;
        });
    }

    private static Entity Terrain(IModelView m, string? id) => Terrains.Require(m, id);

    /// <summary>
    /// Survey text is preferred when both "text" and "points" are given. The true passed to
    /// PointLists.Xyz is part of that call's reading of the array.
    /// </summary>
    private static List<Vec3> PointsOf(JsonObject a)
    {
        if ((string?)a["text"] is { } t) return Tin.ParseSurveyPoints(t);
        if (a["points"] is JsonArray arr) return PointLists.Xyz(arr, true);
        throw new CommandException("A terrain needs points: [[x, y, z], …] or a survey file's text.");
    }

    /// <summary>
    /// Returns the element together with the attribute keys its outline lives under, that outline's
    /// corners, and its rises, or null when there are none.
    /// </summary>
    private static (Entity Platform, string Key, string ArcsKey, List<Vec2> Corners, double[]? Rises) OutlineOf(
        ICommandContext ctx, JsonObject a)
    {
        var e = ctx.Model.Get(a["id"]?.GetValue<string>() ?? "")
                ?? throw new CommandException("The element is not in the project.");
        string key, arcsKey;
        // A platform and a hardscape keep their outline under "contour"/"arcs", and a terrain
        // under "parcel"/"parcelArcs". A ditch is not a platform, so it reaches the terrain test
        // and fails there like any other class.
        if (e.Class == "IfcEarthworksCut" && !Ditches.Is(e))
        {
            key = "contour"; arcsKey = "arcs";
        }
        else if (Hardscapes.Is(e))
        {
            key = "contour"; arcsKey = "arcs";
        }
        else if (!Terrains.IsTerrain(e))
        {
            throw new CommandException(
                "Only a platform, a hardscape or a terrain's parcel has its outline's edges bent and its corners rounded here.");
        }
        else
        {
            key = "parcel"; arcsKey = "parcelArcs"; // the terrain's own outline
        }
        // An outline with fewer than three corners fails, and the message names a parcel or a
        // platform depending on the key.
        var corners = ArcOutline.CornersOf(e, key);
        if (corners.Count < 3)
            throw new CommandException(key == "parcel" ? "The terrain has no parcel." : "The platform has no outline.");
        // A hole is an outline of its own, dressed all the same.
        if (key == "contour" && !Hardscapes.Is(e) && OutlineHoles.Index(a, e) is { } hole)
        {
            // A hole in a platform is addressed by a key such as "hole:2". Its corners are copied
            // into a new list so the caller can change them freely.
            var polygon = OutlineHoles.Of(e)[hole];
            return (e, $"hole:{hole}", arcsKey, [..polygon.Corners], polygon.Rises);
        }
        return (e, key, arcsKey, corners, ArcOutline.RisesOf(e, key, arcsKey));
    }

    /// <summary>
    /// The index must be a whole number from 0 to n−1. For a four-corner outline, 4, −1 and 1.5 are
    /// all rejected.
    /// </summary>
    private static int CornerIndex(JsonObject a, int n)
    {
        if (Json.Number(a["index"]) is not { } raw || raw < 0
            || raw >= n || raw != Math.Floor(raw))
        {
            throw new CommandException($"Which corner? The outline has {n}, from 0.");
        }
        return (int)raw;
    }

    private static void ReplaceOutline(ICommandContext ctx, Entity e, string key, string arcsKey,
        IReadOnlyList<Vec2> corners, IReadOnlyList<double> rises)
    {
        // The hole's number is parsed back from the key, so "hole:2"[5..] gives 2, and the hole is
        // replaced within the platform's contour and arcs.
        if (key.StartsWith("hole:", StringComparison.Ordinal))
        {
            ctx.Replace(e.With(attrs: OutlineHoles.Replaced(e,
                int.Parse(key[5..], System.Globalization.CultureInfo.InvariantCulture), corners, rises,
                "contour", "arcs")));
            return;
        }
        // The corners and rises are checked before anything is written. Any failure is reported
        // against "A parcel" or "A platform".
        var (checkedCorners, checkedRises) = ArcOutline.Check(corners, rises,
            key == "parcel" ? "A parcel" : "A platform");
        var attrs = e.CloneAttrs();
        attrs[key] = Terrains.ContourJson(checkedCorners);
        ArcOutline.Write(attrs, checkedRises, arcsKey);
        // Once a platform's contour changes, its holes are reapplied with empty arguments so they
        // are tested against the new outline.
        if (key == "contour" && !Hardscapes.Is(e))
            OutlineHoles.Apply(attrs, new JsonObject(), "contour", "arcs");
        // A hardscape's levels per corner no longer fit a reshaped outline.
        if (Hardscapes.Is(e) && attrs["cornerZ"] is JsonArray)
            attrs.Remove("cornerZ");
        // The entity is replaced once, with the new outline, its arcs, its holes and, for a
        // hardscape, without its old corner levels.
        ctx.Replace(e.With(attrs: attrs));
    }

    /// <summary>The marks the module adds to a view: terrains, platforms, hardscapes,
    /// gradings and channels.</summary>
    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Notation is fetched again for each storey and each helper.
        foreach (var storey in ViewScope.VisibleStoreys(c))
        {
            foreach (var m in TerrainMarks(c, storey)) yield return m;
            foreach (var m in PadMarks(c, storey)) yield return m;
            foreach (var m in HardscapeMarks(c, storey, ViewTexts.Notation(c))) yield return m;
            foreach (var m in GradingMarks(c, storey)) yield return m;
            foreach (var m in ChannelMarks(c, storey, ViewTexts.Notation(c))) yield return m;
        }
    }

    /// <summary>The point halfway along a line, the line's direction there, and the line's
    /// length.</summary>
    private static (Vec2 At, Vec2 Direction, double Length)? MidpointTangent(
        IReadOnlyList<Vec2> line)
    {
        // Fewer than two points, or a total length under 1e-6, gives null.
        if (line.Count < 2) return null;
        var total = 0.0;
        for (var i = 1; i < line.Count; i++) total += (line[i] - line[i - 1]).Length;
        if (total < 1e-6) return null;
        // The walk stops on the first segment that reaches half the length. For (0,0), (4,0),
        // (4,3), the total is 7 and the target 3.5 falls on the first segment, giving (3.5,0),
        // direction (1,0), and length 7.
        var target = total * 0.5;
        var walked = 0.0;
        for (var i = 1; i < line.Count; i++)
        {
            var seg = line[i] - line[i - 1];
            var len = seg.Length;
            if (walked + len >= target && len > 1e-9)
                return (line[i - 1] + seg * ((target - walked) / len), seg * (1 / len), total);
            walked += len;
        }
        // This is reached only when rounding leaves the target past every segment, or the segment
        // reaching it is shorter than 1e-9. It then gives the line's end, with the last segment's
        // direction, or +X when that segment is too short.
        var last = line[^1] - line[^2];
        return (line[^1], last.Length > 1e-9 ? last.Normalized() : new Vec2(1, 0), total);
    }

    private static IEnumerable<ViewMark> HardscapeMarks(ViewContext c, string storey, TextStyle text)
    {
        var m = c.Model;
        // In a site plan, hardscapes from every storey are drawn. Otherwise only those contained
        // in this storey are.
        var site = SitePlans.Of(c.View) is not null;
        // Which elements the view hides: those listed on it, and those its visibility settings hide.
        var view = c.View;
        var hidden = ViewHiding.Hidden(view);
        var visibility = VisibilityGraphics.Of(m, view);
        var hatches = DraftingResources.Patterns(m);
        var standard = MaterialStandards.Of(m);
        var minSpacing = ViewStyles.Of(m, view).MinHatchSpacing;
        foreach (var e in m.OfClass("ZensarenHardscape"))
        {
            if (hidden.Contains(e.Id) || visibility.Hides(e)) continue;
            if (!site && Spatial.StoreyOf(m, e.Id)?.Id != storey) continue;
            // A hardscape with fewer than three corners has no area, so it gets no mark.
            if (Hardscapes.Corners(e).Count < 3) continue;
            var top = Hardscapes.Top(e);
            // The area the hatch fills: the top's outline.
            var areas = new List<IReadOnlyList<Vec2>> { top.Points };
            // The top layer's material hatches it, under the outline, where the material has a hatch.
            var man = new ViewMark { Under = true };
            // The first layer is taken as the top layer, and only that layer's material hatches
            // the area.
            if (Hardscapes.LayersOf(m, e).FirstOrDefault() is { } hardscape)
            {
                var entity = m.Get(hardscape.Material);
                // When the material names no entity, the name itself is handed to Resolve as the
                // material to look up.
                var resolved = MaterialGraphics.Resolve(entity, "elevation", entity is null ? hardscape.Material : null, standard: standard);
                // A solid pattern is not drawn here. A null scale from HatchScale.Lay also means
                // no hatch.
                if (resolved.Hatch is { } name && HatchLibrary.Find(name, hatches) is { Solid: false } pattern
                    && HatchScale.Lay(pattern, c.Scale, resolved.HatchScale, resolved.HatchAngle, minSpacing: minSpacing) is { } scale)
                {
                    // Item1 of the tuple that HatchFill.Segments returns holds the hatch's line
                    // segments.
                    foreach (var h in HatchFill.Segments(areas, pattern, scale).Item1)
                        man.Line(h.A, h.B, HardscapeLayer, Pens.Default.Item4, resolved.HatchColor ?? "#7a7670");
                }
            }
            // The hatch goes in its own mark, with no element id and flagged Under. It is yielded
            // only when it holds lines.
            if (man.Lines.Count > 0) yield return man;
            // Its level, at its middle for a planar top, otherwise at each corner a number
            // of its own, so a cross fall is read straight off.
            var mark = new ViewMark(e.Id);
            // InteriorPoint gives a point inside the outline, where the level, the slope figure
            // and the snap are placed.
            var mid = Polygon2.InteriorPoint(top.Points);
            if (TopSurface.Read(e.Attrs, Hardscapes.Corners(e).Count) is var spec
                && spec.Mode == "slope" && Math.Abs(spec.Grade) > 1e-9)
            {
                // A surface that falls reads as a slope: the direction of the fall and how
                // much, with its level at the middle below.
                var along = spec.Grade >= 0 ? spec.Down : -spec.Down;
                // The arrow runs 6 paper mm in all, 3 mm each side of the middle, and points the
                // way the surface falls. A grade of 0.025 reads "2.5 %".
                var half = 6 * c.Mm;
                DrawSlopeArrow(mark, mid - along * (half * 0.5), mid + along * (half * 0.5), c.Mm,
                    $"{Math.Abs(spec.Grade) * 100:0.0} %", text.Height, text.Font);
                // The level sits 1.8 text heights below the middle, clear of the arrow.
                mark.Text(new PenText(mid + new Vec2(0, -text.Height * c.Mm * 1.8),
                    LevelDatum.Text(c, top.At(mid)),
                    text.Height * 0.8, 0, "middle", "middle", false, text.Font), "#000000");
            }
            else if (top.Planar)
            {
                mark.Text(new PenText(mid, LevelDatum.Text(c, top.At(mid)),
                    text.Height * 0.8, 0, "middle", "middle", false, text.Font), "#000000");
            }
            else
            {
                // Each corner's level is set 2.5 paper mm in from that corner, towards the middle.
                foreach (var i in top.CornerIndex)
                    mark.Text(new PenText(top.Points[i] + (mid - top.Points[i]).Normalized() * (2.5 * c.Mm),
                        LevelDatum.Text(c, top.Z[i]),
                        text.Height * 0.7, 0, "middle", "middle", false, text.Font), "#000000");
            }
            // The middle is the mark's snap point in every one of the three cases.
            mark.Snaps.Add(mid);
            yield return mark;
        }
    }

    /// <summary>A grading in a view: its areas hatched in its material's pattern, and its
    /// slopes stroked from their top down to their foot.</summary>
    private static IEnumerable<ViewMark> GradingMarks(ViewContext c, string storey)
    {
        var m = c.Model;
        var site = SitePlans.Of(c.View) is not null;
        var view = c.View;
        var hidden = ViewHiding.Hidden(view);
        var visibility = VisibilityGraphics.Of(m, view);
        var hatches = DraftingResources.Patterns(m);
        var standard = MaterialStandards.Of(m);
        var minSpacing = ViewStyles.Of(m, view).MinHatchSpacing;
        foreach (var e in m.OfClass("ZensarenGrading"))
        {
            if (hidden.Contains(e.Id) || visibility.Hides(e)) continue;
            if (!site && Spatial.StoreyOf(m, e.Id)?.Id != storey) continue;
            var shape = Gradings.ShapeOf(m, e);
            // A grading without a surface draws nothing at all, not even its hatch.
            if (shape.Surface is null) continue;
            // Its material's hatch under the outline; grass where it names no material.
            var man = new ViewMark { Under = true };
            // A missing material id becomes "", and the resolve is then asked for "Grass" by name.
            var material = m.Get(e.Str("material") ?? "");
            var resolved = MaterialGraphics.Resolve(material,
                "elevation", material is null ? "Grass" : null, standard: standard);
            if (resolved.Hatch is { } name && HatchLibrary.Find(name, hatches) is { Solid: false } pattern
                && HatchScale.Lay(pattern, c.Scale, resolved.HatchScale, resolved.HatchAngle, minSpacing: minSpacing) is { } scale)
            {
                // Each area is hatched separately, all on the grading layer.
                foreach (var area in shape.Areas())
                    foreach (var s in HatchFill.Segments([area], pattern, scale).Item1)
                        man.Line(s.A, s.B, GradingLayer, Pens.Default.Item4, resolved.HatchColor ?? "#6b8f4e");
            }
            if (man.Lines.Count > 0) yield return man;
            // With no strips, only the hatch is drawn.
            if (shape.Strips.Count == 0) continue;
            // The way it falls: a stroke every gap along each strip, long and short in turn,
            // from the top of the slope towards its foot.
            var mark = new ViewMark(e.Id);
            // The slope strokes are spaced 2.5 paper mm apart.
            var gap = 2.5 * c.Mm;
            foreach (var strip in shape.Strips)
            {
                // A closed strip has as many sides as origins, and an open strip one fewer.
                var n = strip.Origins.Count;
                var sides = strip.Closed ? n : n - 1;
                // The first stroke sits half a gap in from the strip's start.
                var walked = gap / 2;
                var stroke = 0;
                for (var i = 0; i < sides; i++)
                {
                    // j wraps to 0 only for the closing side of a closed strip.
                    var j = (i + 1) % n;
                    if (strip.Cut[i] != strip.Cut[j]) // where cut turns to fill, the spacing starts afresh
                    {
                        walked = gap / 2;
                        continue;
                    }
                    // The slope's top and foot on this side: the strip's ends over a cutting,
                    // its origins over a fill.
                    var (upper, lower, nextUpper, nextLower) = strip.Cut[i]
                        ? (strip.Ends[i].Xy, strip.Origins[i].Xy, strip.Ends[j].Xy, strip.Origins[j].Xy)
                        : (strip.Origins[i].Xy, strip.Ends[i].Xy, strip.Origins[j].Xy, strip.Ends[j].Xy);
                    // A side's length is measured between the midpoints of its top and foot at
                    // each end.
                    var span = ((nextUpper + nextLower) * 0.5 - (upper + lower) * 0.5).Length;
                    var at = walked;
                    // Strokes fall at walked, walked+gap, and so on. With a gap of 2.5 and a span
                    // of 6, they fall at 1.25 and 3.75; the loop leaves at 6.25, and 0.25 carries
                    // to the next side so the spacing runs on across the corner.
                    for (; at <= span; at += gap)
                    {
                        // f is the fraction along the side, and each stroke joins the top edge to
                        // the foot edge at that same fraction.
                        var f = span < 1e-12 ? 0 : at / span;
                        var point = upper + (nextUpper - upper) * f;
                        var end = lower + (nextLower - lower) * f;
                        var dash = end - point;
                        // The counter runs on across the whole strip, so long and short strokes
                        // alternate without restarting at each side. A short stroke covers half
                        // the slope.
                        if (dash.Length > 1e-6) mark.Line(point, point + dash * (stroke % 2 == 0 ? 1 : 0.5),
                            GradingLayer, Pens.Default.Item2, "#4f7a35");
                        stroke++;
                    }
                    walked = at - span;
                }
            }
            if (mark.Lines.Count > 0) yield return mark;
        }
    }

    /// <summary>A channel in a view: the fall of its bed at intervals along it, its invert
    /// levels at both ends and at its outlets, and its low points ringed in red.</summary>
    private static IEnumerable<ViewMark> ChannelMarks(ViewContext c, string storey, TextStyle text)
    {
        var m = c.Model;
        var site = SitePlans.Of(c.View) is not null;
        var view = c.View;
        var hidden = ViewHiding.Hidden(view);
        var visibility = VisibilityGraphics.Of(m, view);
        foreach (var e in m.OfClass("ZensarenChannel"))
        {
            if (hidden.Contains(e.Id) || visibility.Hides(e)) continue;
            if (!site && Spatial.StoreyOf(m, e.Id)?.Id != storey) continue;
            var laid = Channels.LaidOf(m, e);
            // A channel with fewer than two stations has no length to mark, so it is skipped.
            if (laid.Stations.Count < 2) continue;
            // Its slope in percent at a few places along it, an arrow beside the channel
            // the way water runs.
            var mark = new ViewMark(e.Id);
            var centre = laid.Chain;
            // half is the channel's outer half-width, which keeps the arrows and outlet levels
            // clear of its edge.
            var half = Channels.OuterHalf(Channels.SpecOf(e), Channels.Profile(m, e, Channels.SpecOf(e)));
            var length = 5 * c.Mm;
            // Samples are at least 10 apart, or twice the arrow's length if that is more. A
            // channel 35 long gets three arrows, at about 5.83, 17.5 and 29.17; one shorter than
            // 20 gets a single arrow at its middle.
            var along = Math.Max(10.0, length * 2);
            var samples = Math.Max(1, (int)Math.Floor(laid.Length / along));
            for (var i = 0; i < samples; i++)
            {
                var s = laid.Length * ((i + 0.5) / samples);
                // The slope is measured over a 1-unit window, clipped to the channel's ends. At s
                // = 0.2 it runs from 0 to 0.7.
                var from = Math.Max(0.0, s - 0.5);
                var to = Math.Min(laid.Length, s + 0.5);
                // A positive slope means the invert falls along the chain, so the arrow follows
                // the chain's direction; a negative slope turns it round.
                var slope = (laid.InvertAt(from) - laid.InvertAt(to)) / Math.Max(1e-9, to - from);
                if (Math.Abs(slope) < 1e-6) continue; // a flat bed pictures no direction
                var point = centre.PointAt(s);
                var direction = centre.DirectionAt(s) * (slope > 0 ? 1 : -1);
                // The arrow sits on the chain's perpendicular side, 1.5 paper mm beyond the
                // channel's outer edge.
                var beside = centre.DirectionAt(s).Perp * (half + 1.5 * c.Mm);
                DrawSlopeArrow(mark, point + beside - direction * (length * 0.5),
                    point + beside + direction * (length * 0.5), c.Mm,
                    $"{Math.Abs(slope) * 100:0.0#} %", text.Height, text.Font);
            }
            // The invert level at each end, past the end.
            foreach (var (s, endIndex) in new[] { (0.0, 0), (laid.Length, laid.Stations.Count - 1) })
            {
                // s runs from 0 to the chain's full length, and endIndex picks the matching
                // station's invert.
                var point = centre.PointAt(s);
                // The text points away from the channel, backwards at its start and forwards at
                // its end, and sits 2.5 paper mm past it.
                var pointing = centre.DirectionAt(s) * (s == 0 ? -1 : 1);
                mark.Text(new PenText(point + pointing * (2.5 * c.Mm),
                    $"{DrawingWords.Of("IL", c.Book.DrawingLang)} {LevelDatum.Text(c, laid.Invert[endIndex])}", text.Height * 0.8,
                    -Standards.ReadableDeg(-Math.Atan2(pointing.Y, pointing.X) * 180 / Math.PI),
                    "middle", "middle", false, text.Font), "#1f5f8b");
                mark.Snaps.Add(point);
            }
            // The invert level at each outlet, below it.
            foreach (var outlet in laid.Outlets)
            {
                // Outlet levels go straight down the sheet, half the width plus 3 paper mm below
                // the outlet, whatever the channel's direction.
                var point = centre.PointAt(outlet);
                mark.Text(new PenText(point + new Vec2(0, -(half + 3 * c.Mm)),
                    $"{DrawingWords.Of("IL", c.Book.DrawingLang)} {LevelDatum.Text(c, laid.InvertAt(outlet))}", text.Height * 0.8, 0, "middle", "middle", false, text.Font),
                    "#1f5f8b");
                mark.Snaps.Add(point);
            }
            // Every low point of the bed that no outlet already marks: a red ring around it
            // and its level in red beside it.
            foreach (var low in laid.Lows.Where(s => !laid.Outlets.Any(o => Math.Abs(o - s) < 0.5)))
            {
                // A low point within 0.5 of an outlet is left to that outlet's label.
                var point = centre.PointAt(low);
                // The ring is at least 1.5 paper mm in radius, and wider around a wide channel.
                var radius = Math.Max(half * 1.5, 1.5 * c.Mm);
                // The ring is a 24-sided polygon with corners every 15°.
                var ring = Enumerable.Range(0, 24)
                    .Select(i => point + new Vec2(Math.Cos(i * Math.PI / 12), Math.Sin(i * Math.PI / 12)) * radius)
                    .ToList();
                // The modulo joins the last point back to the first, closing the ring.
                for (var i = 0; i < ring.Count; i++) mark.Line(ring[i], ring[(i + 1) % ring.Count], "LEVELS", Pens.Default.Item2, "#c0392b");
                mark.Text(new PenText(point + new Vec2(radius * 1.2, radius * 0.3),
                    $"{DrawingWords.Of("Low point", c.Book.DrawingLang)} {LevelDatum.Text(c, laid.InvertAt(low))}", text.Height * 0.8, 0, "start", "bottom", false,
                    text.Font), "#c0392b");
            }
            // The channel's mark is yielded even when none of its parts added anything.
            yield return mark;
        }
    }

    /// <summary>
    /// Draws a slope arrow from a to b: a shaft with a two-stroke head at b, and its label
    /// alongside.
    /// </summary>
    private static void DrawSlopeArrow(ViewMark mk, Vec2 a, Vec2 b, double mm, string label,
        double textHeight, string font)
    {
        var forward = (b - a).Normalized();
        var side = new Vec2(-forward.Y, forward.X);
        // The head is 1.2 paper mm long, and its barbs spread 0.45 of that to each side.
        var head = 1.2 * mm;
        mk.Line(a, b, "LEVELS", Pens.Default.Item2, "#2d5a27");
        mk.Line(b, b - forward * head + side * (head * 0.45), "LEVELS", Pens.Default.Item2, "#2d5a27");
        mk.Line(b, b - forward * head - side * (head * 0.45), "LEVELS", Pens.Default.Item2, "#2d5a27");
        // The slope's figure runs with its arrow, beside it on its left, turned to read upright.
        var readableDeg = -Standards.ReadableDeg(-Math.Atan2(forward.Y, forward.X) * 180 / Math.PI);
        // The label is centred on the shaft, 1.1 paper mm to its left.
        mk.Text(new PenText((a + b) * 0.5 + side * (1.1 * mm), label, textHeight * 0.8,
            readableDeg, "middle", "middle", true, font), "#2d5a27");
    }
}
