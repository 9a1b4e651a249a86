/*
 * Builds the export body of a tunnel part. It reuses the build found for the given solid, or
 * builds the tunnel anew, then picks the part and asks that build for its exact body. Non-tunnel
 * elements and unmatched parts give null.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/** Hands the exact B-rep of each tunnel part to the IFC exporter. */
internal sealed class TunnelExactBodies : IIfcExactBodies
{
    public ExactBody? ExactOf(IModelView model, IServices services, Entity element, Solid body)
    {
        if (!Tunnels.Is(element)) return null;
        var built = Tunnels.Of(body) ?? Tunnels.Build(model, element, true);
        // Matches the part by solid identity, and falls back to the only part when the build has
        // just one.
        var part = built.Parts.FirstOrDefault(p => ReferenceEquals(p.Solid, body))
                   ?? (built.Parts.Count == 1 ? built.Parts[0] : null);
        return part is null ? null : built.ExactOf(part);
    }

    public ExactBody? ExactOfPart(
        IModelView model, IServices services, Entity element, string key, Solid body)
    {
        if (!Tunnels.Is(element)) return null;
        var built = Tunnels.Of(body) ?? Tunnels.Build(model, element, true);
        var part = built.Parts.FirstOrDefault(p => p.Key == key);
        return part is null ? null : built.ExactOf(part);
    }
}
