using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>
    /// These set names are public so readers of the file can find the same property sets by name.
    /// </summary>
    public const string ProvisionSetName = "Zensaren_ProvisionOpening";
    public const string PhaseSetName = "Zensaren_Phase";
    public const string ParamsSetName = "Zensaren_Parameters";
    public const string ProjectInfoSetName = "Zensaren_ProjectInformation";
    public const string VoidSetName = "Zensaren_OpeningVoid";
    public const string LayerJoinsSetName = "Zensaren_LayerJoins";
    /// <summary>
    /// The leading '#' sets this key apart from the set names above.
    /// </summary>
    private const string MirrorKey = "#mirrored";

    /// <summary>
    /// The names of the unit and component property sets.
    /// </summary>
    public const string UnitSetName = "Zensaren_Unit";
    /// <summary>
    /// The component set sits beside the unit set; both names are public for the same reason.
    /// </summary>
    public const string ComponentSetName = "Zensaren_Component";
    // The carried subdivision surface's property set and its cage property.
    public const string SubDSetName = "Zensaren_SubD";
    /// <summary>
    /// The cage property is read inside the SubD set by this name, so the two constants change
    /// together.
    /// </summary>
    public const string SubDCageProperty = "Cage";
    public const string LightSetName = "Zensaren_Light";
}
