using System.Collections.Generic;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// A named structural material: immutable raw input data holding stiffness,
/// Poisson ratio, optional failure strengths (Fy/Fc), density, grade,
/// standard and the sources the values were taken from.
/// </summary>
/// <remarks>
/// <see cref="Kind"/> names the category of the material and
/// <see cref="Sources"/> lists where its values come from. A material with
/// no yield strength leaves <c>Fy</c> null.
/// </remarks>
public sealed record StructuralMaterial(
    string Id,
    string Name,
    string Kind,
    MaterialValue E,
    MaterialValue Poisson,
    MaterialValue Fy,
    MaterialValue Fc,
    MaterialValue Density,
    string Grade,
    string Standard,
    IReadOnlyList<string> Sources)
{
    /// <summary>
    /// Default stiffness/Poisson for bar members, applied by ForBars when
    /// the material carries no explicit stiffness.
    /// </summary>
    public (MaterialValue E, MaterialValue Poisson)? BarDefault { get; init; }

    /// <summary>
    /// The material as used for bar members: when no stiffness is set and a
    /// bar default exists, the default stiffness is taken, along with the
    /// default Poisson ratio unless one is already set; otherwise the
    /// material is returned unchanged.
    /// </summary>
    public StructuralMaterial ForBars()
    {
        // The positional pattern deconstructs the nullable tuple only when BarDefault has a value,
        // so a material with neither E nor a bar default falls through unchanged. An explicit
        // Poisson ratio is kept even when the default stiffness is applied.
        if (E is null && BarDefault is var (defE, defNu))
            return this with { E = defE, Poisson = Poisson ?? defNu };
        // Also reached when E is already set, in which case BarDefault is ignored entirely,
        // including its Poisson ratio.
        return this;
    }
}
