namespace Zensaren.Platform.Analysis;

using Zensaren.Geometry;

/// <summary>
/// Cross-section properties about the principal axes: area, second moments,
/// section moduli, torsion constant and centroid, together with the method,
/// standard and section family they were computed for.
/// </summary>
public sealed record SectionProps(double Area, double I22, double I33,
    double S22, double S33, double Z22, double Z33, double J,
    Vec2 Centroid, string Method, string Standard, string Family,
    double RootRadius)
{
    /// <summary>Angle of the principal axes frame, in degrees.</summary>
    public double PrincipalDeg { get; init; }

    /// <summary>The centroid-anchored geometric axes record, if any.</summary>
    public SectionProps? Geometric { get; init; }

    /// <summary>Product of inertia.</summary>
    public double Ixy { get; init; }

    /// <summary>Warping constant Iw; null where it is not computed.</summary>
    public double? Iw { get; init; }
    /// <summary>
    /// Identifies how Iw was obtained. Unlike Iw it is declared non-nullable, so keep it paired
    /// with Iw when either is set through an initializer.
    /// </summary>
    public string IwMethod { get; init; }

    /// <summary>Perimeter length.</summary>
    public double Perimeter { get; init; }

    /// <summary>Shear areas vertical and horizontal; null where the method
    /// is not supported for the section family.</summary>
    public double? Av2 { get; init; }
    /// <summary>
    /// Horizontal shear area; shares the summary above with Av2, so both should be null together
    /// when the family is unsupported.
    /// </summary>
    public double? Av3 { get; init; }
    /// <summary>
    /// Method behind Av2 and Av3; nullable like them.
    /// </summary>
    public string? AvMethod { get; init; }
}
