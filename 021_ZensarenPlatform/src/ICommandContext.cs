using Zensaren.Model;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Platform;

/// <summary>
/// Writable access to the body, for Commands: <see cref="IEdit"/> writes, Services, Describe and Query for reads.
/// </summary>
public interface ICommandContext : IEdit
{
    /// <summary>
    /// The same services a read session exposes, reachable here without opening Query.
    /// </summary>
    IServices Services { get; }

    /// <summary>
    /// The description of an IFC class.
    /// </summary>
    ClassDescriptor Describe(string ifcClass);

    /// <summary>
    /// A read session over the same body.
    /// </summary>
    IQueryContext Query { get; }

    /// <summary>
    /// The body's file interchange (<see cref="IDeliveries"/>), or null where the backend doesn't carry files.
    /// </summary>
    IDeliveries Deliveries => null;

    /// <summary>
    /// The file's reference vocabulary (<see cref="IReferenceFiles"/>), or null where no CDE is engaged.
    /// </summary>
    IReferenceFiles ReferenceFiles => null;
}
