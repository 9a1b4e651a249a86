using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The U-value from the element's thermal analysis, written
/// back as Pset_*Common.ThermalTransmittance on walls, slabs and
/// roofs.</summary>
public sealed class ThermalIfcSets : IIfcElementSets
{
    public IEnumerable<IfcStandardSet> Sets(IModelView model, Entity element)
    {
        // Only walls, slabs and roofs get a set; any other class yields nothing at all.
        if (element.Class != "IfcWall" && element.Class != "IfcSlab"
            && element.Class != "IfcRoof")
        {
            yield break;
        }
        var thermal = Thermal.Of(model, element);
        // A U-value is required; otherwise the element yields no
        // set.
        if (thermal is not { U: { } u })
        {
            yield break;
        }
        // Dropping the "Ifc" prefix builds the set name, e.g. "IfcSlab" gives "Pset_SlabCommon".
        yield return new IfcStandardSet(
            "Pset_" + element.Class[3..] + "Common", new[]
            {
                new IfcStandardProperty(
                    "ThermalTransmittance", "IFCTHERMALTRANSMITTANCEMEASURE",
                    Math.Round(u, 4)),
            });
    }
}
