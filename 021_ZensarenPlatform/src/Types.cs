using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The module helpers that have one right answer.</summary>
public static class Types
{
    /// <summary>An element's type entity: the IfcRelDefinesByType relating it, else the cache it keeps on itself
    /// (attrs.ifc.type.record); with a class given, the relating one only if it is of that class.</summary>
    public static Entity? Of(IModelView m, Entity e, string? typeClass = null)
    {
        // IfcRelDefinesByType wins over the cached record whenever both exist.
        var related = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        // With a class given, the cached record is never consulted; a relating type of another
        // class yields null.
        if (typeClass != null) return related is not null && related.Class == typeClass ? related : null;
        // The cached record counts only when its id is non-empty and resolves to a
        // ZensarenIfcRecord; anything else yields null.
        return related ?? ((string?)e.Attrs["ifc"]?["type"]?["record"] is { Length: > 0 } recordId
            && m.Get(recordId) is { Class: "ZensarenIfcRecord" } record ? record : null);
    }

    /// <summary>Of, by id.</summary>
    public static Entity? Of(IModelView m, string id, string? typeClass = null) =>
        m.Get(id) is { } e ? Of(m, e, typeClass) : null;
}

/// <summary>An IQueryContext over a live model: Geometry and Quantities are null and nothing here; Services and
/// descriptors are only those handed in.</summary>
public sealed class ModelQuery(IModelView m, IServices? services = null, Func<string, ClassDescriptor?>? describe = null) : IQueryContext
{
    public IModelView Model => m;
    /// <summary>
    /// Without services handed in, every Get returns null and every All is empty, so callers need
    /// no null check on Services.
    /// </summary>
    public IServices Services { get; } = services ?? new None();
    public ElementGeometry? Geometry(string entityId) => null;
    public IReadOnlyList<QuantitySet> Quantities(string id) => [];
    public ClassDescriptor? Describe(string ifcClass) => describe?.Invoke(ifcClass);

    /// <summary>No vocabulary behind it.</summary>
    private sealed class None : IServices
    {
        public T? Get<T>() where T : class => null;
        public IReadOnlyList<T> All<T>() where T : class => [];
    }
}
