using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The level offset each element class keeps, and whether it sits at the top.</summary>
internal sealed class Levels : IStoreyLevels
{
    /// <summary>
    /// Shifts tells whether the offset is kept from the storey's top; only the roof's eave offset is.
    /// </summary>
    public IEnumerable<(string Pset, bool Shifts)> LevelsOf(Entity e) => e.Class switch
    {
        "IfcWall" => [("baseOffset", false)],
        "IfcSlab" => [("offset", false)],
        "IfcRoof" => [("eaveOffset", true)], // the eave roof keeps its lean at the top
        _ => []
    };
}
