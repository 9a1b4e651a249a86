using System.Text.Json.Nodes;

namespace Zensaren.RoofPanels;

using AccessoryLaps = IReadOnlyDictionary<string, int>;
using Colors = IReadOnlyList<PanelColor>;
using KeyedLengths = IReadOnlyList<int>;
using Lengths = IReadOnlyList<int>;

/// One roof panel profile: its widths, laps, lengths, colours and accessories.
public sealed partial record PanelProfile(
    string Id, string Name, string Maker, string Kind,
    int GrossWidth, int UsefulWidth, int SlopeLap, int Module,
    string Joints, int Stagger, int EndFold,
    Lengths Lengths, bool OnOrder, KeyedLengths MaxLengths,
    Colors Colors,
    double MinPitch, double MinPitchHipValley, bool ReuseOffcuts, int ValleyGap,
    int Waves, double WaveHeight,
    int AccessoryLength, AccessoryLaps AccessoryLaps,
    string Notes, string Source) {

    public IReadOnlyList<AccessoryItem> Accessories { get; init; } = [];
    public IReadOnlyList<SupportScheme> Support     { get; init; } = [];
    public IReadOnlyList<FixingItem> Fixings        { get; init; } = [];
    public IReadOnlyList<string> Ridges            { get; init; } = [];

    /// The inventory number for a cut panel: {id}/{color}, or when the profile is
    /// sold by length {id}/{color}/{length}.
    public string Article { get; init; } = "{id}/{color}";

    public FlatSheet? FlatSheet { get; init; }

    /// <summary>
    /// Trailing slashes are trimmed so an empty colour code leaves no dangling separator. Lengths
    /// are written with the invariant culture so the code never depends on the machine's locale.
    /// </summary>
    public string ArticleCode(string? color, int length)
        => Article.Replace("{id}", Id)
                  .Replace("{color}", color ?? Colors.FirstOrDefault()?.Code ?? "")
                  .Replace("{length}", length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .TrimEnd('/');

    public bool ArticleByLength => Article.Contains("{length}", StringComparison.Ordinal);

    // ---------- derived ----------

    public double Gross => GrossWidth / 1000.0;
    /// <summary>
    /// Catalogue widths and laps are held in millimetres; these give metres, so 1150 becomes 1.15.
    /// </summary>
    public double Width => UsefulWidth / 1000.0;
    public double Lap   => SlopeLap / 1000.0;
    public double Pitch => Module / 1000.0;
    public bool Staggered => Joints == "staggered";

    /// The part of a panel that covers roof: the bottom fold's length is not roofed.
    public double EffectiveLength(int nominal) => (nominal - EndFold) / 1000.0;

    /// The lap of an accessory of the given kind in metres; 100 mm where none is set.
    public double AccessoryLap(string kind)
        => (AccessoryLaps.TryGetValue(kind, out var v) ? v : 100) / 1000.0;

    // ---------- ordering ----------

    /// The profile with its longest panel capped at one of the lengths it can be ordered in.
    public PanelProfile WithMaxLength(int? max)
    {
        // Lengths is kept ascending, so [^1] is the current longest panel and asking for it again
        // changes nothing.
        if (max is null || max == Lengths[^1]) return this;
        if (!OnOrder || !MaxLengths.Contains(max.Value))
            throw new ArgumentException($"{Name} takes a longest panel of {string.Join(" or ", MaxLengths)} mm.");
        // Lengths above the cap are dropped and the cap is appended last, so the list stays
        // ascending; a cap of 6000 over 2000, 4000, 8000 gives 2000, 4000, 6000.
        return this with { Lengths = [.. Lengths.Where(n => n < max.Value), max.Value] };
    }

    /// <summary>
    /// Returns the first rule the profile breaks as a message, or null when none is broken.
    /// </summary>
    public string? Problem()
    {
        if (Id.Length == 0) return "A profile needs an id.";
        if (UsefulWidth <= 0 || GrossWidth < UsefulWidth) return "A profile's useful width is positive and no more than its whole width.";
        if (Module <= 0) return "A profile's module is positive.";
        if (SlopeLap < 0) return "A profile's slope lap is not negative.";
        // A panel must outlast its lap and bottom fold: with a 150 mm lap and 50 mm fold, every
        // length must exceed 200 mm.
        if (Lengths.Count == 0 || Lengths.Any(n => n <= SlopeLap + EndFold)) return "A profile needs lengths longer than its lap and end fold.";
        if (Joints is not ("module" or "staggered")) return "A profile's joints are \"module\" or \"staggered\".";
        return null;
    }
}
