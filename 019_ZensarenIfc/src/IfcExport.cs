namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>The name of the intent property set.</summary>
    public const string IntentSetName = "Zensaren_Intent";

    /// <summary>The intent set's legacy name, still read as the intent set.</summary>
    public const string OldIntentSetName = "Pset_Zensaren_Intent";

    /// <summary>
    /// Whether a property-set name is a project's intent set — the current one or the legacy
    /// [Pset_Zensaren_Intent].
    /// </summary>
    public static bool IsIntentSet(string name) => name == IntentSetName || name == OldIntentSetName;

    /// <summary>
    /// The connection pairs, as (containing class, containing type, contained class).
    /// </summary>
    public static readonly (string Container, string ContainerType, string Contained)[] Connections =
    {
        ("ZensarenKerb", "hardscape", "Kerb"),
    };

    /// <summary>
    /// The texture mode of each material map: `color` → MODULATE, `normal` → NORMAL,
    /// `bump`, `roughness` and `ao` likewise.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TextureModes = new Dictionary<string, string>
    {
        ["color"] = "MODULATE",
        ["normal"] = "NORMAL",
        ["bump"] = "BUMP",
        ["roughness"] = "ROUGHNESS",
        ["ao"] = "OCCLUSION",
    };

    /// <summary>
    /// What each 2D presentation's fill is called.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FillAreaStyleNames =
        new Dictionary<string, string> { ["section"] = "Section hatch", ["plan"] = "Plan hatch", ["elevation"] = "Elevation hatch" };
}
