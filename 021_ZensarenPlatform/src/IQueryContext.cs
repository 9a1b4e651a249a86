using System.Collections.Immutable;
using Zensaren.Model;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Platform;

/// <summary>
/// Query surface for Commands. State reads come from <see cref="Model"/>; the remaining members carry defaults for plain
/// query implementations.
/// </summary>
public interface IQueryContext
{
    /// <summary>
    /// The body every predicate in this context reads.
    /// </summary>
    IModelView Model { get; }

    /// <summary>
    /// Service access for reads; Geometry is documented as backed by these services.
    /// </summary>
    IServices Services { get; }

    /// <summary>
    /// Service-backed derived geometry of <paramref name="entityId"/>.
    /// </summary>
    ElementGeometry Geometry(string entityId);
    
    /// <summary>
    /// Unfitted source geometry for a command-progress preview. Falls back to <see cref="Geometry"/>.
    /// </summary>
    ElementGeometry FineGeometry(string entityId) => Geometry(entityId);

    /// <summary>
    /// Maquette geometry for a deferred editor animation. Falls back to <see cref="Geometry"/>.
    /// </summary>
    ElementGeometry MaquetteGeometry(string entityId) => Geometry(entityId);
    
    /// <summary>
    /// Natural-language label of the artifact a command works on, or null.
    /// </summary>
    string Title => null;

    /// <summary>
    /// The entities that depend on <paramref name="id"/>; empty by default.
    /// </summary>
    IReadOnlyList<string> DependentsOf(string id) => [];

    /// <summary>
    /// The entities <paramref name="id"/> depends on; empty by default.
    /// </summary>
    IReadOnlyList<string> DependenciesOf(string id) => [];

    /// <summary>
    /// The measurements a client derives from its own properties; empty by default.
    /// </summary>
    IReadOnlyList<QuantitySet> Quantities(string id) => [];

    /// <summary>
    /// The description of an IFC class, or null where none is available.
    /// </summary>
    ClassDescriptor Describe(string ifcClass) => null;

    /// <summary>
    /// Reports command progress: current operation, completed work, total work. Null where no host listens.
    /// </summary>
    Action<string /*label*/, int /*done*/, int /*total*/> Progress => null;

    /// <summary>
    /// Cancels the command.
    /// </summary>
    CancellationToken Cancellation => default;

    /// <summary>
    /// The body's file interchange (<see cref="IDeliveries"/>), or null where the context doesn't carry files.
    /// </summary>
    IDeliveries Deliveries => null;

    /// <summary>
    /// The body's reference vocabulary (<see cref="IReferenceFiles"/>), or null where no CDE is engaged.
    /// </summary>
    IReferenceFiles ReferenceFiles => null;

    /// <summary>
    /// The workbench's copy state, or null where no workbench is present.
    /// </summary>
    ICopyState CopyState => null;

    /// <summary>
    /// Reporting a warning is optional: the default drops the message silently, so a command must
    /// not rely on a warning reaching anyone or stopping the run.
    /// </summary>
    void Warn(string message) { }
}
