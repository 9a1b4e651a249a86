using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// IFC export of SubD solids: the cage stays out of the exported attributes, and a SubD
/// element carries its subdivision dials as a property set.
/// </summary>
internal sealed class SubDIfc : IIfcElementSets, IIfcExportFilter
{
    public const string SetName = "Zensaren_SubD";

    public IEnumerable<IfcStandardSet> Sets(IModelView model, Entity element)
    {
        if (element.Str("operation") != StudioModule.SubDOperation) yield break;
        yield return new IfcStandardSet(SetName,
        [
            new IfcStandardProperty("Levels", "IFCINTEGER", element.Num("levels", 4), null),
            new IfcStandardProperty("Thickness", "IFCPOSITIVELENGTHMEASURE", element.Num("thickness", 0), null),
            new IfcStandardProperty("Side", "IFCLABEL", element.Str("side") ?? "out", null),
        ]);
    }

    /// <summary>The cage is the editor's control net, not a property of the element.</summary>
    public IEnumerable<string> PrivateKeys => ["cage"];
}
