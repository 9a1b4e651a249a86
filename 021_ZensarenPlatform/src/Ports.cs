/*
 * Declares the ports through which modules extend the platform, as interfaces, delegates, enums
 * and constants: stick axes, path frames, quantities, storey levels and shifts, openings, sheets,
 * splits, transforms, schedules, queries, type previews, view filters and type assignment.
 * IServices is the lookup side, returning one implementation or all implementations of a requested
 * type.
 */
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using System.Text.Json.Nodes;
namespace Zensaren.Platform;

public interface IStickAxes
{
    (Vec3 Start, Vec3 End)? StickOf(IModelView model, Entity element);
}

/// <summary>
/// PathFrame, NamedFieldsOf and QuantityProducer are delegates, so a module supplies a single
/// function rather than a class.
/// </summary>
public delegate JoinWall PathFrame(Entity entity, IModelView model);

public delegate IReadOnlyList<NamedField> NamedFieldsOf(IModelView m, Entity e);

public delegate IEnumerable<QuantitySet> QuantityProducer(Entity entity, ElementGeometry geometry, IModelView model);

public interface IServices
{
    T Get<T>() where T : class;
    IReadOnlyList<T> All<T>() where T : class;
}

public interface ISectionPaths
{
    FollowedPath PathOf(IModelView m, Entity e);
}

public interface IStoreyLevels
{
    IEnumerable<(string Pset, bool Shifts)> LevelsOf(Entity e);
}

public interface IStoreyDatum
{
    IEnumerable<string> DatumsOf(Entity e);
}

public interface IStoreyShift
{
    JsonObject Shifted(Entity e, double dz);
}

public interface ITaskLife
{
    IEnumerable<TemporaryLife> Temporaries(IModelView model);
}

public interface IViewAnnotations
{
    IEnumerable<ViewMark> Marks(ViewContext c);
}

public interface IWallOpenings
{
    IEnumerable<WallOpening> Openings(IModelView m);
}

/// <summary>
/// Key and RecordClass are constants, so their values are compiled into every assembly that uses
/// them; changing them needs those assemblies rebuilt.
/// </summary>
public static class IfcSource
{
    public const string Key = "ifc";
    public const string RecordClass = "ZensarenIfcRecord";
}
public interface ISheetContent
{
    bool Handles(Entity e);
    IReadOnlyList<(double Width, double Height, List<Pen> Pens)> Pages(
        IQueryContext q, Entity e, double maxWidth, double? maxHeight);
}
/// <summary>
/// JoinKind.Butt and JoinStyle.Butt are separate members of different enum types.
/// </summary>
public enum JoinKind { L, T, Butt, X }
public enum JoinStyle { Butt, Mitre }

public interface ISplitFollower
{
    void Parts(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces);
}

public interface ITransformFollowers
{
    /// <summary>
    /// Before returns an untyped object, and After takes an object state along with the same moving
    /// and selected sets, the transforms and an optional map of copies.
    /// </summary>
    object? Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected);
    void After(ICommandContext ctx, object? state, Placement2D? t, Placement2D? plan,
        IReadOnlySet<string> moving, IReadOnlySet<string> selected,
        IReadOnlyDictionary<string, string>? copies);
}

public interface IWorkSchedules
{
    ScheduleTimes Times(IQueryContext query);
}

public delegate JsonNode? QueryHandler(IQueryContext context, JsonObject args);

/// <summary>
/// An override receives the next handler as a function of the args, so it can pass on changed args,
/// call through, or answer without calling it.
/// </summary>
public delegate JsonNode? QueryOverride(IQueryContext context, JsonObject args,
    Func<JsonObject, JsonNode?> next);

public interface ITypePreview
{
    /// <summary>True when this provider draws that type class.</summary>
    bool Handles(string typeClass);
    TypePreviewSample Build(TypePreviewScratch s, JsonObject type, JsonObject sample);
}

public interface IViewPartFilter
{
    bool Hides(IQueryContext q, Entity view, Entity element, string partKey);
}

/// <summary>A module's part in typing its elements: the type classes it lays out, an element laid out
/// by the type it is given, and the elements laid out again when their type changes.</summary>
public interface ITypeAssigner
{
    IReadOnlyCollection<string> TypeClasses { get; }

    void Assign(IEdit edit, IServices services, Entity element, Entity type);

    /// <summary>The type has changed. By default its elements keep what they have.</summary>
    void Updated(IEdit edit, IServices services, Entity type) { }
}
