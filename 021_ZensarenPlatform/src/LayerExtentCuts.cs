using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The seam to the layer cutter, handed in as a service.
/// </summary>
public static class LayerExtentCuts
{
    /// <summary>
    /// `parts` after the cutter's cuts, or `parts` as-is when no cutter is registered.
    /// </summary>
    public static List<GeometryPart> Apply(Entity target, IModelView m, IServices services, List<GeometryPart> parts, List<string> problems)
    {
        var cutter = services?.Get<ILayerExtentCuts>();
        // Without a registered cutter the same list instance comes back and problems stays
        // untouched.
        return cutter is null ? parts : cutter.Apply(target, m, services, parts, problems);
    }
}
