using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Drawing;
using Zensaren.Model;

namespace Zensaren.Platform;

/// The modeling-facing extension surface. Module classes register against it at
/// startup; the host implements it and then freezes.
public interface IModuleRegistry
{
    /// <summary>
    /// Registers a class; the other per-class registrations key on an IFC class name.
    /// </summary>
    void Class(ClassDescriptor descriptor);
    /// Convenience: register a command handler by bare name with a label.
    void Command(string name, string label, CommandHandler handler);
    /// <summary>
    /// Registers a read-side handler, the counterpart of Command for requests that do not edit.
    /// </summary>
    void Query(string name, QueryHandler handler);
    /// <summary>
    /// Supplies a presentation-only 3D preview; quantities come from Quantities, not from this
    /// geometry.
    /// </summary>
    void Geometry(string ifcClass, GeometryProducer producer);
    /// The class's quantity set for the side panel — kept OUT of the geometry so
    /// reading quantities never triggers a boolean.
    void Quantities(string ifcClass, QuantityProducer producer);
    /// A solid that CUTS placed host elements, applied by priority.
    void Cutter(string ifcClass, int priority, EnvelopeProducer envelope);
    /// An element that follows a hosting PATH; the frame gives its axis.
    void PathElement(string ifcClass, PathFrame frame);
    /// A named catalog of data.
    void Catalog(string name, System.Text.Json.Nodes.JsonNode data);
    /// Replace the built-in handler of a NATIVE command. The wrapper receives the builtin
    /// through `next`.
    void Override(string command, CommandOverride handler);
    /// Replace the built-in handler of a NATIVE query — the same wrapping, on the read
    /// side.
    void OverrideQuery(string query, QueryOverride handler);
    /// A typed module capability.
    void Service<T>(T implementation) where T : class;
}

/// <summary>
/// Returns the command's JSON result; args carries the caller's parameters.
/// </summary>
public delegate JsonNode CommandHandler(ICommandContext context, JsonObject args);

/// Wraps a builtin command: `next` runs the original, the wrapper may run before/after it
/// or skip it.
public delegate JsonNode CommandOverride(ICommandContext context, JsonObject args,
    Func<JsonObject, JsonNode> next);

/// A legend kind a module contributes.
public interface ILegendKind
{
    /// The register's tag — the visual element's `kind` value.
    string Kind { get; }
    /// A friendly name, shown when the builder lists legend elements.
    string Name { get; }
    /// <summary>
    /// Returns the legend title in the given language.
    /// </summary>
    string Title(string lang);
    /// <summary>
    /// Builds the legend rows from the given views, in the given language.
    /// </summary>
    List<DrawingKeys.Entry> Entries(IQueryContext q,
        IReadOnlyList<Entity> views, string lang);
}

/// A solid around an element that CUTS the host elements it is swept against.
public delegate Solid EnvelopeProducer(Entity entity, IModelView model);

/// Copy's clipboard: the fragments (one per entity) by key.
public interface ICopyState
{
    /// The element's fragment, or null: `{ class, attrs }`.
    JsonObject? Get(string key);
    /// <summary>
    /// Stores the fragment for key, in the same `{ class, attrs }` shape that Get returns.
    /// </summary>
    void Set(string key, JsonObject value);
}

/// An optional, presentation-only 3D preview for a class.
public delegate ElementGeometry GeometryProducer(Entity entity, IModelView model, IServices services);

/// Where a feature connects along an element's path.
public enum Connection { AtStart, AtEnd, AtPath }

/// A module capability that attaches elements to hosts along a path.
public interface IAttachable
{
    /// <summary>
    /// The IFC classes this capability attaches.
    /// </summary>
    IReadOnlyList<string> Classes { get; }
    /// <summary>
    /// Whether this capability takes the given element; the other members apply only to elements it
    /// handles.
    /// </summary>
    bool Handles(Entity e);
    /// <summary>
    /// The names of the element's ends that can be attached separately.
    /// </summary>
    IReadOnlyList<string> Ends(Entity e);
    /// Null when attaching now would be valid; otherwise the reason.
    string? Refuse(IModelView m, Entity e, AttachSpec spec, IReadOnlyList<Entity> targets);
    /// <summary>
    /// Attaches the element per spec; callers are expected to check Refuse first.
    /// </summary>
    void Attach(Zensaren.Platform.ICommandContext ctx, Entity e, AttachSpec spec);
    /// <summary>
    /// Detaches only the named end.
    /// </summary>
    void Detach(Zensaren.Platform.ICommandContext ctx, Entity e, string end);
    /// <summary>
    /// Reports how the named end is currently attached.
    /// </summary>
    AttachState StateOf(IModelView m, Entity e, string end);
    /// The chosen host set explained per end.
    JsonObject Result(IModelView m, IServices services, Entity e, string end, AttachSpec asIf);
}

/// Deliveries — follow-up work still owed after a change.
public interface IDeliveries
{
    /// The fingerprint of the CURRENT model state.
    DeliveryStamp Stamp();
    /// <summary>
    /// Queues follow-up work stamped with the state it was computed against; reads names what the
    /// work depends on.
    /// </summary>
    void Deliver(string label, DeliveryStamp since, Action<ICommandContext> apply,
        IReadOnlyCollection<string>? reads = null);
}

/// A module's recognition hook for the foreign bodies of an import.
public interface IBodyRecognizer
{
    /// <summary>
    /// The class gate, checked before the per-body size gate.
    /// </summary>
    bool Takes(string ifcClass);
    /// The size gate for a single body.
    bool Takes(ForeignBody body);
    /// Returns the representation id, or null to decline.
    string? Recognize(IEdit edit, ForeignBody body, RecognitionContext ctx);
}

/// One pluggable project-format upgrade step.
public interface IProjectUpgrade
{
    (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations);
}

/// <summary>
/// Supplies the path along which an element is arrayed.
/// </summary>
public interface IArrayPaths
{
    ArrayPath PathOf(IModelView m, Entity e);
}

/// <summary>
/// Looks up an article's price by code within the model.
/// </summary>
public interface IArticlePrices
{
    ArticlePrice Price(IModelView model, string code);
}

/// <summary>
/// Runs after a command with its edit, arguments and result, and returns the result to pass on.
/// </summary>
public interface ICommandFollowUp
{
    JsonNode After(ICommandContext ctx, IEdit edit, string command, JsonObject args, JsonNode result);
}

/// <summary>
/// Names the fill used where an element is cut.
/// </summary>
public interface ICutFill
{
    string FillOf(IModelView model, Entity element);
}

/// <summary>
/// Notified with the full set of ids being deleted, so dependents can be handled in the same
/// command.
/// </summary>
public interface IDeletionFollowers
{
    void Deleting(ICommandContext ctx, IReadOnlySet<string> deleting);
}

/// <summary>
/// Dimension lines contributed for one storey.
/// </summary>
public interface IDimLineProvider
{
    IEnumerable<DimLine> Lines(IModelView model, string storeyId);
}

/// <summary>
/// The drafted runs of an element.
/// </summary>
public interface IDraftedGeometry
{
    IReadOnlyList<DraftedRun> RunsOf(IModelView model, IServices services, Entity element);
}

/// <summary>
/// Drawing rules: the whole list, and the one that applies to a given element.
/// </summary>
public interface IDrawingRules
{
    IEnumerable<DrawingRule> Rules();
    DrawingRule RuleFor(IModelView m, Entity e);
}

public interface IElementBuildUps
{
    /// <summary>
    /// The build-up of an element.
    /// </summary>
    BuildUp Of(IModelView m, Entity e);
}

public interface IElementFeatures
{
    /// <summary>
    /// Features of an element in the given element frame.
    /// </summary>
    IReadOnlyList<ElementFeature> FeaturesOf(IModelView m, Entity e, ElementFrame f);
}

/// <summary>
/// Local axes of an element, or null when it has none.
/// </summary>
public interface IElementFrames
{
    (Vec3, Vec3, Vec3)? AxesOf(IModelView m, Entity e);
}

/// <summary>
/// Raises or lowers handled elements by dz; returns whether the lift was applied.
/// </summary>
public interface IElementRise
{
    bool Handles(Entity e);
    bool Lift(ICommandContext ctx, Entity e, double dz);
}

/// <summary>
/// Called with the entity before and after it changes.
/// </summary>
public interface IElementUpdate
{
    void Updated(ICommandContext ctx, Entity before, Entity after);
}

public interface IElementViewRoles
{
    IEnumerable<ElementViewRole> Roles();
}

/// <summary>
/// Post-processes geometry a producer has made, returning what replaces it.
/// </summary>
public interface IGeometryFilter
{
    ElementGeometry Apply(Entity entity, ElementGeometry geometry, IModelView model, IServices services);
}

public interface IGeometryProducers
{
    GeometryProducer Geometry(string ifcClass);
}

/// <summary>
/// Ground elevation at a plan point, or null where no ground is defined.
/// </summary>
public interface IGround
{
    double? ElevationAt(IModelView model, double x, double y);
}

public interface IIfcAnnotationCurves
{
    IfcAnnotationCurve CurveOf(IModelView model, Entity element);
}

public interface IIfcConnections
{
    IEnumerable<IfcConnection> Connections(IModelView model);
}

public interface IIfcControls
{
    IEnumerable<IfcCostScheduleData> CostSchedules(IQueryContext query);
    IfcControlImport Import(IEdit edit, IReadOnlyList<IfcCostScheduleData> schedules, Func<string, string> idOf);
}

public interface IIfcElementSets
{
    IEnumerable<IfcStandardSet> Sets(IModelView model, Entity element);
}

public interface IIfcEnvelopes
{
    IfcEnvelope EnvelopeOf(IModelView model, Entity element);
}

public interface IIfcNetwork
{
    IEnumerable<IfcPort> PortsOf(IModelView model, Entity element);
    IEnumerable<IfcPortConnection> Connections(IModelView model);
    IEnumerable<IfcSystemGroup> Systems(IModelView model);
}

public interface IIfcProcesses
{
    IEnumerable<IfcScheduleData> Schedules(IQueryContext query);
    IfcProcessImport Import(IEdit edit, IReadOnlyList<IfcScheduleData> schedules, Func<string, string> idOf);
}

public interface IIfcRebars
{
    IEnumerable<IfcRebar> Rebars(IModelView model, IServices services, Func<string, ElementGeometry> geometry);
}

public interface IIfcRecesses
{
    Solid RecessOf(IModelView model, IServices services, Entity element);
}

public interface IIfcSystems
{
    IEnumerable<IfcSystem> Systems(IModelView model);
}

/// <summary>
/// Trims geometry parts by layer extents, appending any problems to the list given.
/// </summary>
public interface ILayerExtentCuts
{
    List<GeometryPart> Apply(Entity target, IModelView m, IServices services, List<GeometryPart> parts, List<string> problems);
}

/// <summary>
/// A library file format: its spec, a preview of what would merge, and the import with the user's
/// choices.
/// </summary>
public interface ILibraryFormat
{
    LibraryFile.Spec Spec { get; }
    IReadOnlyList<LibraryMerge.Row> Preview(IQueryContext q, string text);
    JsonObject Import(ICommandContext ctx, string text, JsonObject choices, string all);
}

/// <summary>
/// Called with the project's attributes when a new project starts.
/// </summary>
public interface INewProject
{
    void Start(JsonObject projectAttrs);
}

public interface INodeProps
{
    void Add(Entity entity, IModelView model, JsonObject props);
}

public interface IPackageTexts
{
    string Module { get; }
    IEnumerable<(string Path, string Text)> Texts(IModelView model);
}

public interface IPageTables
{
    PageTable Table(IQueryContext q);
}

/// <summary>
/// Moves or copies a part by a 2D placement; returns an id.
/// </summary>
public interface IPartPlacement
{
    string Transform(ICommandContext ctx, string id, Placement2D t, bool copy);
}

public interface IPathElements
{
    bool IsPath(string ifcClass);
    JoinWall FrameOf(Entity entity, IModelView model);
}

/// <summary>
/// Splits path elements: Refuse gives the reason a piece cannot be made, Piece sets the attrs for
/// the span s0 to s1, and Rehost reassigns hosts to the pieces.
/// </summary>
public interface IPathPieces
{
    bool Handles(Entity e);
    string Refuse(IModelView m, Entity e);
    void Piece(IModelView m, Entity e, JsonObject attrs, double s0, double s1, bool newStart, bool newEnd);
    void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces);
}

public interface IPhaseFollowers
{
    IEnumerable<string> FollowersOf(IModelView model, Entity element);
}

public interface IPhaseService
{
    /// <summary>
    /// Returns the execution phase's id, creating it if needed.
    /// </summary>
    string EnsureExecutionPhase(ICommandContext ctx);
}

/// <summary>
/// Plan items for an element at a given cut height.
/// </summary>
public interface IPlanAtCut
{
    bool Handles(Entity e);
    IReadOnlyList<PlanItem> PlanAt(IModelView m, Entity e, double cut);
}

public interface IPlanInView
{
    bool Handles(Entity e);
    IReadOnlyList<PlanItem> PlanIn(IModelView m, Entity view, Entity e, IReadOnlyList<PlanItem> items);
}

public interface IPriceListTemplate
{
    string Id { get; }
    string Name { get; }
    string Note { get; }
    JsonObject Read();
}

public interface IQuantityFilter
{
    IEnumerable<QuantitySet> Add(Entity entity, IModelView model);
}

/// <summary>
/// Turns a reference into editable geometry within a triangle budget, returning an id.
/// </summary>
public interface IReferenceEditor
{
    string MakeEditable(IEdit edit, IServices services, Entity reference, int maxTriangles);
}

public interface IRuleCheck
{
    IEnumerable<RuleFinding> Check(IQueryContext q);
}

/// <summary>
/// One section of the rule set: its key, label and default, and a check of a stored section.
/// </summary>
public interface IRuleSection
{
    string Key { get; }
    string Label { get; }
    JsonObject Default { get; }
    JsonObject Check(JsonNode section);
}

public interface IScheduleCosts
{
    ScheduleCosts Costs(IQueryContext query, ScheduleTimes times);
}
