/*
 * Reads and builds the spatial tree of project, site, building and storeys, and resolves which
 * storey an element belongs to. Containment relations tie elements to storeys, and aggregation
 * relations tie parts to their wholes. Creation goes through an IEdit. EnsureBuilding and
 * AddStorey can reuse ids and global ids taken from a SpatialSeed, but only when those values are
 * valid and not already in use. Elevation helpers read the storey's "elevation" and add an
 * element's "baseOffset".
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class Spatial
{
    /// <summary>
    /// Attribute key under which an aggregation relation keeps the global id given for it.
    /// </summary>
    public const string FileGlobalId = "globalId";

    public static Entity? Project(IModelView m) => m.OfClass("IfcProject").FirstOrDefault();
    public static Entity? Building(IModelView m) => m.OfClass("IfcBuilding").FirstOrDefault();

    /// <summary>
    /// Sorted by elevation, with a missing value counting as 0. Storeys at equal elevation keep the
    /// model's own order.
    /// </summary>
    public static IEnumerable<Entity> Storeys(this IModelView m) =>
        m.OfClass("IfcBuildingStorey").OrderBy(s => s.Num("elevation", 0.0)).ThenBy(s => m.Order(s.Id));

    public static Entity? StoreyOf(this IModelView m, string elementId) =>
        m.RelatingOf(elementId, "IfcRelContainedInSpatialStructure");

    /// <summary>
    /// With followHost, an element that has no storey of its own, such as one filling an opening,
    /// takes the storey of the element that the opening voids.
    /// </summary>
    public static Entity? StoreyOf(IModelView m, Entity e, bool followHost)
    {
        var s = StoreyOf(m, e.Id);
        if (s is null && followHost)
        {
            var host = HostOf(m, e);
            if (host is not null) s = StoreyOf(m, host.Id);
        }
        return s;
    }

    public static Entity? HostOf(IModelView m, Entity e)
    {
        // An opening element is used directly. Any other element is first mapped to the opening it
        // fills through IfcRelFillsElement.
        var opening = e.Class == "IfcOpeningElement" ? e : m.RelatingOf(e.Id, "IfcRelFillsElement");
        return opening is null ? null : m.RelatingOf(opening.Id, "IfcRelVoidsElement");
    }

    public static Entity? ShownOn(IModelView m, Entity e) => StoreyOf(m, e, followHost: true);

    /// <summary>
    /// Containment in a storey is checked first, and aggregation is used only when there is none.
    /// </summary>
    public static Entity? ParentOf(IModelView m, string id) =>
        StoreyOf(m, id) ?? m.RelatingOf(id, "IfcRelAggregates");

    public static Entity Require(this IModelView m, string? id, string ifcClass)
    {
        var entity = id is null ? null : m.Get(id);
        // A null id, an unknown id and an entity of another class all end in the same
        // CommandException.
        if (entity is null || entity.Class != ifcClass)
            throw new CommandException($"There is no {ifcClass} {id}.");
        return entity;
    }

    public static Entity EnsureBuilding(IEdit edit) => EnsureBuilding(edit, null);

    public static Entity EnsureBuilding(IEdit edit, SpatialSeed? seed)
    {
        var building = Building(edit.Model);
        // An existing building is returned as it is, and the seed is then ignored entirely.
        if (building is not null) return building;

        var project = Project(edit.Model);
        if (project is null)
        {
            project = new Entity(IdOf(edit, seed?.Project.Id), "IfcProject", seed?.Project.Name ?? "Project", new JsonObject
            {
                ["lengthUnit"] = "METRE",
                ["detailRev"] = 1,
                ["hatchRev"] = 4,
                ["filterRev"] = 1,
                ["structureRev"] = 2,
                ["floorHatchRev"] = 1,
                ["materialLookRev"] = 1,
            });
            edit.Add(project);
        }
        var site = edit.Model.OfClass("IfcSite").FirstOrDefault();
        if (site is null)
        {
            site = new Entity(IdOf(edit, seed?.Site.Id), "IfcSite", seed?.Site.Name ?? "Site", new JsonObject());
            edit.Add(site);
            // The site is aggregated under the project only when it is created here. An existing
            // site keeps whatever relations it already has.
            Aggregate(edit, project.Id, site.Id, seed?.Site.Aggregation);
        }
        building = new Entity(IdOf(edit, seed?.Building.Id), "IfcBuilding", seed?.Building.Name ?? "Building", new JsonObject());
        edit.Add(building);
        Aggregate(edit, site.Id, building.Id, seed?.Building.Aggregation);
        return building;
    }

    public static string? FileGlobalIdOf(Relation? r) =>
        (r?.Attrs?[FileGlobalId] as JsonValue) is { } value && value.TryGetValue<string>(out var text) && GlobalId.IsValid(text) ? text : null;

    static string IdOf(IEdit edit, string? id)
    {
        // A suggested id is kept only when it is a valid global id and no entity or relation
        // already uses it; otherwise a fresh id is issued.
        if (id is not null && GlobalId.IsValid(id) && edit.Model.Get(id) is null && edit.Model.GetRelation(id) is null)
            return id;
        return edit.NewId();
    }

    static void Aggregate(IEdit edit, string whole, string part, string? globalId)
    {
        var relation = edit.Relate("IfcRelAggregates", whole, part);
        // The global id is written only when it is valid and the relation does not already carry
        // one, so a value already present is never replaced.
        if (globalId is not null && GlobalId.IsValid(globalId) && FileGlobalIdOf(relation) is null)
        {
            // The attributes are deep-cloned and the relation is swapped in with a
            // with-expression, so the existing relation's JsonObject is not changed in place.
            var attrs = relation.Attrs?.DeepClone() as JsonObject ?? new JsonObject();
            attrs[FileGlobalId] = globalId;
            edit.ReplaceRelation(relation with { Attrs = attrs });
        }
    }

    public static Entity AddStorey(IEdit edit, Entity building, string? id, string name, double elevation, double height, string? aggregation = null)
    {
        var storey = new Entity(IdOf(edit, id), "IfcBuildingStorey", name,
            new JsonObject { ["elevation"] = elevation, ["height"] = height });
        edit.Add(storey);
        Aggregate(edit, building.Id, storey.Id, aggregation);
        return storey;
    }

    public static (string Name, double Elevation, double Height) DefaultStorey(ProductManifest? product)
    {
        var first = product?.Storeys is { Length: > 0 } s ? s[0] : null;
        // Without product storeys the default is elevation 0 and height 3.0, named according to
        // ZaltanorLocale.Thai.
        return first is null ? (ZaltanorLocale.Thai ? "ชั้น 1" : "Ground floor", 0, 3.0) : (first.Name, first.Elevation, first.Height);
    }

    public static Entity EnsureStorey(IEdit edit, ProductManifest? product = null)
    {
        // Any existing storey is returned, which is the lowest one in Storeys order, and the
        // product manifest is then not consulted.
        var existing = Storeys(edit.Model).FirstOrDefault();
        if (existing is not null) return existing;
        var building = EnsureBuilding(edit);
        var (name, elevation, height) = DefaultStorey(product);
        var storey = new Entity(edit.NewId(), "IfcBuildingStorey",
            name, new JsonObject { ["elevation"] = elevation, ["height"] = height });
        edit.Add(storey);
        // This storey always gets a fresh id, and its aggregation carries no file global id.
        edit.Relate("IfcRelAggregates", building.Id, storey.Id);
        return storey;
    }

    public static void Contain(IEdit edit, string storeyId, string elementId)
    {
        // Checking first means the containment relation is never created toward a missing storey
        // or a non-storey.
        Require(edit.Model, storeyId, "IfcBuildingStorey");
        edit.Relate("IfcRelContainedInSpatialStructure", storeyId, elementId);
    }

    /// <summary>
    /// An element contained in no storey counts as elevation 0. Base adds baseOffset: storey
    /// elevation 3.0 plus offset 0.1 gives 3.1.
    /// </summary>
    public static double Elevation(this IModelView m, Entity e) => StoreyOf(m, e.Id)?.Num("elevation", 0.0) ?? 0.0;
    public static double Base(IModelView m, Entity e) => Elevation(m, e) + e.Num("baseOffset", 0.0);
}

/// <summary>
/// Ids and names that EnsureBuilding and AddStorey may reuse. Each Aggregation value is the global
/// id to store on the aggregation relation that links that part to its parent.
/// </summary>
public sealed record SpatialSeed(SpatialSeed.Part Project, SpatialSeed.Part Site, SpatialSeed.Part Building, IReadOnlyList<SpatialSeed.Level> Storeys)
{
    public sealed record Part(string? Id, string Name, string? Aggregation = null);
    public sealed record Level(string? Id, string Name, double Elevation, double Height, string? Aggregation = null);
}
