using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The storey-level offsets a column or a beam follows: a column its base
/// offset, a beam its top offset, the latter anchored to the wall.</summary>
internal sealed class Levels : IStoreyLevels
{
    public IEnumerable<(string Pset, bool Shifts)> LevelsOf(Entity e)
    {
        return e.Class switch
        {
            "IfcColumn" => [("baseOffset", false)],
            "IfcBeam" => [("topOffset", true)],
            _ => [],
        };
    }
}
