using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>
/// The positions of one ring of a tunnel lining: Inner, Outer and Primary, together with the
/// problems found for the ring.
/// </summary>
public sealed record LiningSection(LiningRing Inner, LiningRing Outer, LiningRing Primary, IReadOnlyList<string> Problems)
{
    /// <summary>Primary when the lining has it, else Outer.</summary>
    public LiningRing Outside => Primary ?? Outer;
}
