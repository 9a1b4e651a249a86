using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>One swept IFC shape in plan coordinates: an outline with its holes, swept along a
/// vector.</summary>
public sealed record ShapePrism(IReadOnlyList<Vec3> Outer, IReadOnlyList<IReadOnlyList<Vec3>> Holes,
    Vec3 Sweep, bool Clipped, string Source)
{
    /// <summary>The sweep's magnitude — the wall's height when vertical, the slab's
    /// thickness when horizontal.</summary>
    public double Height => Sweep.Length;

    /// <summary>Whether the sweep points straight up/down — a wall.</summary>
    public bool Vertical =>
        Math.Abs(Sweep.X) < 1e-6 * Math.Max(1, Height)
     && Math.Abs(Sweep.Y) < 1e-6 * Math.Max(1, Height);

    /// <summary>Whether the sweep lies flat.</summary>
    public bool Horizontal => Math.Abs(Sweep.Z) < 1e-6 * Math.Max(1, Height);
    /// <summary>
    /// An empty outline puts the base at zero rather than throwing from Min.
    /// </summary>
    public double BaseZ => Outer.Count == 0 ? 0 : Outer.Min(p => p.Z);
    /// <summary>
    /// A downward sweep gives a negative Z, so TopZ stays at BaseZ; a shape swept down from its
    /// outline never reaches below BaseZ here.
    /// </summary>
    public double TopZ => Math.Max(BaseZ, BaseZ + Sweep.Z);
}
