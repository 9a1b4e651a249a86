using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>The site's snow action: the characteristic ground load with the exposure,
/// thermal and importance factors; the shape coefficient μ is applied per case.</summary>
public sealed record SnowSite(double S0k, double Ce = 1, double Ct = 1, double Importance = 1)
{
    /// <summary>
    /// Example: S0k 1.0, μ 0.8, Ce 1, Ct 1, importance 1.1 gives 0.88 kN/m².
    /// </summary>
    public double S(double mu) => Importance * mu * Ce * Ct * S0k;
}

/// <summary>The site's wind action: the basic velocity pressure qb with the terrain
/// category and importance factor.</summary>
public sealed record WindSite(double Qb, string Terrain = "II", double Importance = 1)
{
    /// <summary>
    /// Throws KeyNotFoundException if Terrain is not a key of Climate.Terrains.
    /// </summary>
    public double Z0 => Climate.Terrains[Terrain].Z0;
    public double ZMin => Climate.Terrains[Terrain].ZMin;

    /// <summary>EN 1991-1-4 terrain factor.</summary>
    public double Kr => 0.19 * Math.Pow(Z0 / 0.05, 0.07);

    /// <summary>The exposure coefficient at height z (EN 1991-1-4).</summary>
    public double Ce(double z)
    {
        // Heights below ZMin use ZMin, so ln stays positive and 7 / ln stays finite there.
        var ln = Math.Log(Math.Max(z, ZMin) / Z0);
        var cr = Kr * ln;
        return (1 + 7 / ln) * cr * cr;
    }

    /// <summary>
    /// Peak velocity pressure at height z; Importance is not applied here.
    /// </summary>
    public double Qp(double z) => Ce(z) * Qb;
}
