namespace Zensaren.Platform;

/// <summary>The one list of names a surface can report an area, a perimeter, a volume or a weight
/// under, shared by every reader of quantities, so none holds its own list.</summary>
public static class QuantityNames
{
    public static readonly string[] Length = ["Length"];

    /// <summary>A vertical surface's is a side area. Asked first: a baseline's own Area reads
    /// its footprint.</summary>
    public static readonly string[] GrossArea =
        ["GrossSideArea", "GrossArea", "GrossFloorArea", "GrossSurfaceArea", "Area"];

    /// <summary>Less every opening's region.</summary>
    public static readonly string[] NetArea =
        ["NetSideArea", "NetArea", "NetFloorArea", "NetSurfaceArea"];

    /// <summary>
    /// Kept apart from NetVolume so a gross ask never binds a plain Volume first; only the
    /// "grossvolume" wording adds Volume as its fallback.
    /// </summary>
    public static readonly string[] GrossVolume = ["GrossVolume"];
    /// <summary>
    /// Net is asked ahead of the plain Volume, so an element bearing both reports its NetVolume.
    /// </summary>
    public static readonly string[] NetVolume = ["NetVolume", "Volume"];
    /// <summary>
    /// Order decides the binding: an element recording NetWeight and Weight resolves to NetWeight.
    /// </summary>
    public static readonly string[] Weight = ["NetWeight", "GrossWeight", "Weight"];

    /// <summary>A plain perimeter ask prefers the net and the plain property ahead of the gross.
    /// The names asked for specifically still win.</summary>
    public static readonly string[] Perimeter =
        ["NetPerimeter", "Perimeter", "GrossPerimeter"];

    /// <summary>The wording an ask or a heading names a quantity under, lower-cased once
    /// (TagText.Squash), mapped onto the names list a record bears it under. A wording that is
    /// missing here names no quantity.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> Common = new()
    {
        ["area"] = [.. NetArea, .. GrossArea],
        ["netarea"] = [.. NetArea, "Area"],
        ["grossarea"] = GrossArea,
        ["perimeter"] = Perimeter,
        ["netperimeter"] = Perimeter,
        ["grossperimeter"] = ["GrossPerimeter", Perimeter[1]],
        ["volume"] = NetVolume.Concat(GrossVolume).ToArray(),
        ["netvolume"] = NetVolume,
        ["grossvolume"] = [.. GrossVolume, "Volume"],
        ["weight"] = Weight,
    };

    /// <summary>The quantities an ask or a table column offers. "Length" is left out.</summary>
    public static readonly string[] Offered =
        ["Area", "NetArea", "GrossArea", "Perimeter", "Volume", "NetVolume", "GrossVolume", "Weight"];

    /// <summary>`name`'s lookup list regardless of its capitalisation and punctuation, or empty
    /// where the wording names none.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Of(string name)
        => Common.TryGetValue(TagText.Squash(name), out var chain) ? chain : [];

    /// <summary>The first rule in `name`'s list that the element bears, with its value — so
    /// `weight` binds NetWeight or GrossWeight or Weight, whichever it records first.</summary>
    public static (string Rule, double Value)? Resolve(string name,
        System.Func<string, double?> byName)
    {
        // Each rule is squashed before the lookup, so byName must key its values by the squashed
        // form; an unknown wording yields an empty list and so null.
        foreach (var rule in Of(name))
            if (byName(TagText.Squash(rule)) is { } value)
                return (rule, value);
        // Also reached when the element bears none of the listed names, which is distinct from a
        // value of zero.
        return null;
    }
}
