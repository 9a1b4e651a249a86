using System.Collections.Generic;

namespace Zensaren.Analysis.Design;

/// <summary>Timber strength class: characteristic strengths, stiffness values and density.</summary>
public sealed record TimberClass(
    string Name, double Fmk, double Ft0k, double Fc0k, double Fvk,
    double E0mean, double E005, double Rhok, bool Glulam, string Source);

/// <summary>Timber member: cross-section, length, strength class, service class and
/// effective (buckling) lengths per principal axis; <see cref="ForSet"/> takes them from a load set.</summary>
public sealed record TimberMember(
    double B, double H, double L, TimberClass T, int ServiceClass, double LcrY, double LcrZ,
    double? Lef = null)
{
    /// <summary>Provenance of <see cref="LcrY"/>/<see cref="LcrZ"/> for the report.</summary>
    public string LengthsSource { get; init; } = "";
    /// <summary>Member is a cantilever.</summary>
    public bool Cantilever { get; init; }
    /// <summary>Deflection limits as span divisors: instantaneous (span/300) and final (span/250).</summary>
    public double InstLimit { get; set; } = 300;
    /// <summary>
    /// Final limit is a span divisor like InstLimit: with L = 5000 and 250, the final deflection
    /// allowed is 5000 / 250 = 20.
    /// </summary>
    public double FinLimit { get; set; } = 250;

    /// <summary>Per-load-set lengths. An entry here replaces LcrY/LcrZ/LengthsSource for that set.</summary>
    public IReadOnlyDictionary<string, SetLengths>? BySet { get; init; }
    /// <summary>
    /// Returns this unchanged when BySet is null or lacks the key. A hit copies only the set's
    /// lengths and source. BySet is cleared so the result has no per-set table left to apply again.
    /// </summary>
    public TimberMember ForSet(string key) =>
        BySet != null && BySet.TryGetValue(key, out var s)
            ? this with { LcrY = s.Y.Lcr, LcrZ = s.Z.Lcr, LengthsSource = s.Text, BySet = null }
            : this;
}
