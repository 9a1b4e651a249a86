using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// A downpipe is hosted by the roof named by its <c>roofId</c>
/// back-reference; it adds no moves of its own.
/// </summary>
internal sealed class DownpipeHosting : IHostedPlacement
{
    /// <summary>
    /// Only the class is checked here; a downpipe whose roof is missing is still claimed but gets
    /// no host.
    /// </summary>
    public bool Handles(IModelView m, Entity e) => e.Class == "ZensarenDownpipe";

    public string? HostOf(IModelView m, Entity e)
    {
        // The reference counts only if it resolves to an entity of class IfcRoof; any other target
        // leaves the downpipe unhosted.
        if (e.Class == "ZensarenDownpipe" && e.Str("roofId") is { } id
            && m.Get(id) is { Class: "IfcRoof" })
            return id;
        return null;
    }

    /// <summary>
    /// Returns no ids for any move or copy, so the downpipe follows its roof and never moves by
    /// itself.
    /// </summary>
    public IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements,
        Placement2D t, bool copy) => [];
}
