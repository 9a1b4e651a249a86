using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Design;

/// <summary>
/// A steel member's section and its properties, the steel's strength and modulus, the member's length, its buckling lengths
/// and the partial safety factors.
/// </summary>
public sealed record SteelMember(
    SectionShape Shape,
    SectionProps P,
    double Fy,
    double E,
    double L,
    double LcrY,
    double LcrZ,
    double Llt)
{
    /// <summary>
    /// E/2.6 is E/(2(1 + ν)) with ν = 0.3. An init value set alongside a new E is not recomputed.
    /// </summary>
    public double G { get; init; } = E / 2.6;
    public double GammaM0 { get; init; } = 1;
    public double GammaM1 { get; init; } = 1;
    public double GammaM2 { get; init; } = 1.25;
    public string LengthsSource { get; init; } = "";
    public string Method { get; init; } = "A";
    /// <summary>
    /// ForSet clears this in the copy it returns, so a member already fitted to a set carries no
    /// further table.
    /// </summary>
    public IReadOnlyDictionary<string, SetLengths>? BySet { get; init; }
    /// <summary>
    /// ForSet sets the sway flags to true only when a set's lengths come from source "alpha".
    /// </summary>
    public bool SwayY { get; init; }
    public bool SwayZ { get; init; }

    /// <summary>
    /// The member with the buckling lengths held for the given load set; a set with none keeps the member as it is.
    /// </summary>
    public SteelMember ForSet(string key) => BySet is not null && BySet.TryGetValue(key, out var s)
        ? this with { LcrY = s.Y.Lcr, LcrZ = s.Z.Lcr, LengthsSource = s.Text, SwayY = s.Y.Source == "alpha", SwayZ = s.Z.Source == "alpha", BySet = null }
        : this;
}
