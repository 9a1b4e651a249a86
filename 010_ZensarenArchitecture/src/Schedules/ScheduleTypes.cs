namespace Zensaren.Architecture.Schedules;

/// <summary>One placed element of a schedule line: its id, storey, number and external flag.</summary>
public sealed record Occurrence(string Id, string Level, int Number, bool? External);

/// <summary>
/// A lintel's details for a schedule line: product, sizes, steel weight, volume, whether it
/// fits, and the openings it spans.
/// </summary>
public sealed record LintelInfo(bool Precast, string Product, double Width, double Height, double Length,
    double SteelKg, bool Fits, double Volume, List<string> Openings)
{
    /// <summary>Pressed-steel beam type for the Gaps Tool — "LT" / "UJ" / "HEA"; null for M&H / catalogue lines.</summary>
    public string? BeamType { get; init; }
    /// <summary>The snapped-to-catalogue preset's type mark ("mp-E75"), or null for an
    /// unknown/M&H spec — lintels in a schedule stay grouped per mark.</summary>
    public string? TypeMark { get; init; }
}

/// <summary>
/// One schedule line. Key identifies the catalogue type within the schedule (spec + size +
/// Grid/manual scheme — shared with the layout manifest and MPO IDs); Kind sorts the blocks.
/// Counts is the per-level breakdown; Occurrences lists every element for the export.
/// </summary>
public sealed record ScheduleEntry(string Key, string Kind, JoinerySpec? Spec, string? Mark, string? Name,
    double Width, double Height, Dictionary<string, int> Counts, int Total, List<Occurrence> Occurrences,
    LintelInfo? Lintel = null, IReadOnlyDictionary<string, string>? Params = null)
{
    /// <summary>
    /// These suffix strings are matched ordinally against Key, so any change to their spelling
    /// changes how rows group by TypeKey and which rows report Mirrored.
    /// </summary>
    public const string Manual = "manual"; public const string MirroredKey = "#mirrored";
    /// <summary>
    /// Everything from this marker onward is dropped from TypeKey.
    /// </summary>
    public const string SizedKey = "#size:";   // ScheduleSnap's suffix for a duplicate manual size

    /// <summary>The entry's type identity — <see cref="Key"/> minus the LK-issued mirror /
    /// duplicate-size suffixes, so all of a kind's size variants group as one.</summary>
    public string TypeKey
    {
        // A mirror suffix is removed only at the very end of the key; a size suffix found anywhere
        // is cut along with everything after it. Example: "door-900#size:2#mirrored" gives
        // "door-900".
        get { var k = Key.EndsWith(MirroredKey, StringComparison.Ordinal) ? Key[..^MirroredKey.Length] : Key;
            // The mirror suffix must come off before this search, so a key ending in "#mirrored"
            // without a size part still yields its plain type.
            var i = k.IndexOf(SizedKey, StringComparison.Ordinal);
            return i >= 0 ? k[..i] : k; }
    }
    /// <summary>True when LK forced this row into its own line because a mirrored twin exists.</summary>
    public bool Mirrored => Key.EndsWith(MirroredKey, StringComparison.Ordinal);
}

/// <summary>The whole schedule: entries grouped by Kind in block order, plus the stamped
/// storey display names (L00 → "Ground level") the Level columns show.</summary>
public sealed record ScheduleData(List<ScheduleEntry> Entries, List<string> Levels, Dictionary<string, string>? LintelMarks = null);
