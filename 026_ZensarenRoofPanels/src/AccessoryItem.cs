using System.Collections.Generic;

namespace Zensaren.RoofPanels;

/// <summary>
/// One formed item the metal shop makes in-house from coil, such as a saddle, a fillet or a ridge cap.
///
/// <para>Girth is per metre of panel <b>run</b> (rake side), not per metre of ridge.</para>
/// </summary>
/// <param name="Code">Catalogue item number.</param>
/// <param name="Name">Catalogue name.</param>
/// <param name="Unit">Buy unit.</param>
/// <param name="Rule">Coil rule: <c>overall</c> (width includes the hooks) or <c>natural</c> (girth expanded to include them).</param>
/// <param name="Edges">Girth by edge condition (mm per metre of run).</param>
/// <param name="Length">Formed length per piece, mm.</param>
/// <param name="Lap">Coil width consumed per formed width, mm, or null where there is no intermediate coil.</param>
/// <param name="Factor">Width fraction credited to coil material, or 1 for full width.</param>
/// <param name="Of">The <c>Code</c> of the item whose lap width feeds this strip, or null where the width is given directly.</param>
/// <param name="Option">Named width option where the item is made to order rather than at a fixed size; null for the standard width.</param>
/// <param name="JointBars">True where every pair of adjacent pieces is bridged.</param>
/// <param name="Joints">Joint girth (mm per metre of run).</param>
/// <param name="Snow">Added height on a snowy site.</param>
/// <param name="Note">Editing provenance only.</param>
public sealed record AccessoryItem(
    string Code,
    string Name,
    string Unit,
    string Rule,
    IReadOnlyDictionary<string, double> Edges,
    int Length,
    int? Lap,
    double Factor,
    string? Of,
    string? Option,
    bool JointBars,
    double Joints,
    double Snow,
    string? Note)
{
    /// <summary>The source this item's geometry was read from.</summary>
    public string? MadeFrom { get; init; }
}
