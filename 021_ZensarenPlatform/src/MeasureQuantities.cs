using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Platform;

/// <summary>
/// Which quantity a measure reads on an element — the ORDER matters: the net
/// quantities are read before the gross ones. <c>Perimeter</c> counts as
/// length.
/// </summary>
public static class MeasureQuantities
{
    /// <summary>
    /// Net names come first for net bases and gross first for gross ones; the other kind is only a
    /// fallback, so the order of each list decides what is read.
    /// </summary>
    static readonly Dictionary<string, string[]> Names = new()
    {
        ["volume"] = new[] { "NetVolume", "Volume", "GrossVolume" },
        ["grossVolume"] = new[] { "GrossVolume", "NetVolume", "Volume" },
        ["area"] = new[] {
            "NetSideArea", "NetArea", "NetFloorArea", "NetSurfaceArea", "ContactArea", "Area",
            "GrossSideArea", "GrossArea", "GrossFloorArea", "GrossSurfaceArea", "OuterSurfaceArea" },
        ["grossArea"] = new[] {
            "GrossSideArea", "GrossArea", "GrossFloorArea", "GrossSurfaceArea", "ContactArea", "Area",
            "NetSideArea", "NetArea", "NetFloorArea", "NetSurfaceArea" },
        ["length"] = new[] { "Length", "Perimeter", "FormedLength" },
        ["weight"] = new[] { "NetWeight", "GrossWeight", "Weight" },
    };

    /// <summary>The quantity names a basis counts as, in reading order; a
    /// basis this registry does not know counts as itself.</summary>
    public static IReadOnlyList<string> Of(string basis) =>
        Names.TryGetValue(basis, out var names) ? names : new[] { basis };

    /// <summary>The first of <paramref name="quantities"/> a basis reads.</summary>
    public static double? Pick(IReadOnlyList<Quantity> quantities, string basis)
    {
        // The first name in reading order that the element has wins, even when its value is zero.
        foreach (var name in Of(basis))
        {
            var q = quantities.FirstOrDefault(q => q.Name == name);
            if (q != null)
                return q.Value;
        }
        return null;
    }
}
