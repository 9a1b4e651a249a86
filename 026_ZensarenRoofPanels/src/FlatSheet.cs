namespace Zensaren.RoofPanels;

/// <summary>
/// Flat sheets supplied by the fabricator. RidgeWidth is the ridge-to-ridge (up-stand
/// outer) centre-line half-turn width — the profile pitch the system holds. Blanks are
/// the cut widths quoted, so a single roll-formed flat can be nested as one blank or
/// several.
/// </summary>
public sealed record FlatSheet(
    string Code,
    string Name,
    int RidgeWidth,
    IReadOnlyDictionary<string, int> RidgeWidths,
    IReadOnlyList<string> Blanks)
{
    /// <summary>
    /// The ridge-to-ridge (up-stand outer) width this flat yields for a given seam
    /// type — the profile pitch the system holds. <paramref name="ridge"/> is the
    /// seam's Spec value ("lying" double lock or "standing" single lock). A seam type
    /// the flat does not list falls back to the declared RidgeWidth, else to the first
    /// listed width, else to 290, rather than failing.
    /// </summary>
    public int RidgeWidthOf(string? ridge) =>
        ridge != null && RidgeWidths.TryGetValue(ridge, out var w) ? w
        : RidgeWidth > 0 ? RidgeWidth
        : RidgeWidths.Values.FirstOrDefault(290);

    /// <summary>
    /// Builds one entry from a catalogue node, returning null when the node is not an object or its
    /// code is missing or empty, so callers can skip bad entries.
    /// </summary>
    public static FlatSheet? Read(System.Text.Json.Nodes.JsonNode? n)
    {
        if (n is not System.Text.Json.Nodes.JsonObject o || (string?)o["code"] is not { Length: > 0 } code) return null;
        var widths = new Dictionary<string, int>();
        // A ridge width that is absent or not a number is stored as 0, not dropped, so
        // RidgeWidthOf returns 0 for that seam rather than falling back.
        if (o["ridgeWidths"] is System.Text.Json.Nodes.JsonObject rw)
            foreach (var (k, v) in rw) widths[k] = (int)(Zensaren.Model.Json.Number(v) ?? 0);
        // Name falls back to the code; a missing ridgeWidth becomes 0, which sends RidgeWidthOf to
        // the listed widths, and non-string blanks are discarded.
        return new FlatSheet(code, (string?)o["name"] ?? code, (int)(Zensaren.Model.Json.Number(o["ridgeWidth"]) ?? 0),
            widths,
            [.. ((o["blanks"] as System.Text.Json.Nodes.JsonArray) ?? new()).Select(x => (string?)x).OfType<string>()]);
    }
}
