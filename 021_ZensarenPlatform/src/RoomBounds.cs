using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A storey's <see cref="FreeSpace"/>: the bounding elements cut at a fixed height above the
/// storey's elevation, plus the storey's room dividers.</summary>
public static class RoomBounds
{
    /// <summary>The height above a storey's elevation at which its bounding elements are cut.</summary>
    public const double Height = 1.2;

    /// <summary>The classes whose solids bound rooms.</summary>
    public static readonly string[] Bounding = ["IfcWall", "IfcCurtainWall", "IfcColumn"];

    private static readonly RevisionCache<FreeSpace> Cache = new();

    /// <summary>A storey's free space, cached per model revision. Null when the id names no storey.</summary>
    public static FreeSpace? Of(IModelView m, IServices services, string storeyId)
    {
        Entity? storey = m.Get(storeyId);
        if (storey == null || storey.Class != "IfcBuildingStorey") return null;
        // The storey is the cache key, so a removed storey's entry is released with it.
        return Cache.Get(storey, m, t => Solve(t, services, storey));      // a storey IS its own key
    }

    private static FreeSpace? Solve(IModelView m, IServices services, Entity storey)
    {
        // Storey elevation 3.0 gives a cut at 4.2.
        double cut = storey.Num("elevation", 0) + Height;
        ViewFrame frame = new(new(0, 0, cut), new(1, 0, 0), new(0, 1, 0), -Vec3.UnitZ);
        ICutters? cutters = services.Get<ICutters>();
        IPathElements? paths = services.Get<IPathElements>();
        List<IReadOnlyList<IReadOnlyList<Vec2>>> rings = [];
        if (cutters != null)
        {
            foreach (string kind in Bounding)
                foreach (Entity s in m.OfClass(kind))
                {
                    Solid solid;
                    try { solid = cutters.EnvelopeOf(s, m); }
                    catch (Exception ex) when (ex is ModelException or InvalidOperationException or ArgumentException) { continue; }
                    if (solid == null) continue;
                    // Only solids that cross the cut height contribute; one just touching it is
                    // skipped.
                    if (Measure.Bounds(solid) is not (var lo, var hi) || lo.Z >= cut || hi.Z <= cut) continue;
                    // A straight path element contributes its joined footprint instead of its section.
                    if (paths != null && JoinedFootprint(s, m, paths) is { } step) { rings.Add(new[] { step }); continue; }
                    // The cut is taken looking down from the cut height.
                    List<Vec2[]> cut2 = HiddenLines.Section(solid, frame);
                    if (cut2.Count > 0)
                        rings.Add(cut2.Select(l => (IReadOnlyList<Vec2>)l).ToList());
                }
        }
        // Dividers are added even when no cutting service is present.
        rings.AddRange(RoomDividers.Areas(m, storey.Id));
        return FreeSpace.Of(rings);
    }

    /// <summary>A straight path element's plan footprint: the rectangle between its ends, as its
    /// joins leave them, widened by each end's cut. Null for anything else, for an arc, or for a
    /// path of no length.</summary>
    public static IReadOnlyList<Vec2>? JoinedFootprint(Entity e, IModelView m, IPathElements paths)
    {
        // Only straight path elements that have a frame qualify.
        if (!paths.IsPath(e.Class) || PathCurve.Of(e).IsArc || paths.FrameOf(e, m) is not { } frame) return null;
        (Vec2, EndCut)?[] chain = Joins.WithOwnEnds(Joins.EndsOf(m, e, paths, new List<string>(), null), e, frame);
        // An end with no join keeps the frame's own end point.
        Vec2 start = chain[0] is { } c0 ? c0.Item1 : frame.Start, end = chain[1] is { } c1 ? c1.Item1 : frame.End;
        Vec2 flat = end - start;
        double len = flat.Length;
        // Below this the direction cannot be normalized.
        if (len < 1e-9) return null;
        Vec2 dir = flat.Normalized(), left = dir.Perp;
        Vec2 At(double x, double y) => start + dir * x + left * y;
        (EndCut lo, EndCut hi) = (chain[0]?.Item2 ?? EndCut.Square, chain[1]?.Item2 ?? EndCut.Square);
        // Each end is pushed out by its cut, right edge at YMin and left at YMax, so angled joins
        // close against their neighbour.
        return [At(-lo.Right, frame.YMin), At(len + hi.Right, frame.YMin), At(len + hi.Left, frame.YMax), At(-lo.Left, frame.YMax)];
    }

    /// <summary>The free region around a clicked point on a storey, refined by the storey's room
    /// dividers (<see cref="RoomDividers.Exact"/>); or null and the reason there is none.</summary>
    public static (FreeRegion?, string?) At(IModelView m, IServices services, string storeyId, Vec2 p)
    {
        FreeSpace? space = Of(m, services, storeyId);
        if (space == null) return (null, "The room's storey is gone.");
        // A point in material is reported apart from one that no walls enclose.
        if (space.InMaterial(p)) return (null, "That point is inside a wall or a column: click inside the room.");
        FreeRegion? region = space.Around(p);
        if (region == null) return (null, "Nothing closes round that point: walls, curtain walls or columns must enclose the room. Close it, or draw the room's outline instead.");
        return (RoomDividers.Exact(m, storeyId, region), null);
    }
}
