using System;

namespace Zensaren.Analysis.Design;

/// <summary>
/// An unreinforced masonry infill wall with no openings under an in-plane horizontal
/// load, carrying the wall's own dimensions and material values.
/// </summary>
/// <param name="L">The wall's horizontal length (m).</param>
/// <param name="T">The wall's thickness (m).</param>
/// <param name="H">The wall's height above the support line (m).</param>
/// <param name="Rho2">The reduction factor ρ2 on Hef = ρ2 H.</param>
/// <param name="Fk">The masonry's characteristic compressive strength fk (Pa).</param>
/// <param name="E">The mean modulus of elasticity E (Pa).</param>
/// <param name="Fb">The standard compressive block strength fb (Pa).</param>
/// <param name="Fvk0">The initial characteristic shear strength fvk0 (Pa).</param>
/// <param name="GammaM">The partial factor γM.</param>
/// <param name="GammaMSeismic">The seismic partial factor γM for ag ≤ 0.12 g (CR 6 NA 2.4.2.3.1(2)).</param>
public sealed record MasonryWall(
    double L, double T, double H, double Rho2,
    double Fk, double E, double Fb, double Fvk0, double GammaM, double GammaMSeismic)
{
    /// <summary>The effective height Hef = ρ2 H (m).</summary>
    public double Hef => Rho2 * H;

    /// <summary>
    /// The accidental eccentricity ea (m): the larger of T/30 and Hef/300, at least
    /// 10 mm.
    /// </summary>
    public double Ea => Math.Max(Math.Max(T / 30, Hef / 300), 0.01);
}
