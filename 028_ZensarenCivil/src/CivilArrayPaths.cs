/*
 * Picks the path an array follows along a civil entity, trying corridors first, then line, parcel
 * or area site features, then followable site lines, and returns null when none gives a usable
 * path.
 */
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

internal sealed class CivilArrayPaths : Zensaren.Platform.IArrayPaths
{
    public ArrayPath PathOf(IModelView m, Entity e)
    {
        if (Corridors.Is(e))
        {
            var ch = Corridors.ChainOf(e);
            // A chain of near-zero length gives no path at all, rather than falling through to the
            // later cases.
            if (ch.Length < 1e-9) return null;
            var red = Corridors.RedLine(m, e, ch);
            var axis = ch.Axis(0.001);
            // Only an axis whose two ends coincide is a closed loop; any other corridor is
            // followed from its start to its end.
            return new ArrayPath(ch.Length, s => (ch.PointAt(ch.Start + s), ch.DirectionAt(ch.Start + s)), axis, (axis[0] - axis[axis.Count - 1]).Length < 1e-6)
            { Height = s => red(ch.Start + s) };
        }
        if (e.Class == "ZensarenSiteFeature" && SiteFeatures.Kind(e) is "line" or "parcel" or "area")
        {
            var pts = SiteFeatures.Points(e).Select(p => p.Xy).ToList();
            // With fewer than two points the feature is still tried as a site line below.
            if (pts is not null && pts.Count >= 2) return ArrayPath.Polyline(pts);
        }
        if (SiteLines.Followable(e) is var followable && followable && SiteLines.Of(m, e) is { Plan: { Count: >= 2 } } cl)
            return ArrayPath.Polyline(cl.Plan, cl.Z, cl.Closed);
        return null;
    }
}
