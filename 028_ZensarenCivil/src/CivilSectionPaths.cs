/*
 * Gives the path a section follows for tunnels, corridors and line, parcel or area site features,
 * checked in that order, or null otherwise.
 */
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

internal sealed class CivilSectionPaths : Zensaren.Platform.ISectionPaths
{
    public FollowedPath PathOf(IModelView m, Entity e)
    {
        if (Tunnels.Is(e)) return Tunnels.FollowedPathOf(e);
        // Corridor paths start at the spec's start station; site features start at 0.
        if (Corridors.Is(e)) return new FollowedPath(Corridors.ChainOf(e).Path, CorridorSpec.Of(e).StationStart);
        if (e.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(e) is "line" or "parcel" or "area")
            return new FollowedPath(SiteFeatures.Points(e).Select(p => p.Xy).ToList(), 0);
        return null;
    }
}
