using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Rebar's IFC contribution: every bar as its drawn centre line. Each bar carries
/// its diameter, name, role, mark, steel, host, length and mass.</summary>
public sealed class RebarIfc : IIfcRebars
{
    /// <summary>The turn, in degrees, that each chord of a bent arc covers.</summary>
    public const double ArcStepDeg = 10;

    public IEnumerable<IfcRebar> Rebars(IModelView m, IServices services, Func<string, ElementGeometry?> geometry)
    {
        var st = RebarSettings.Of(m);
        // Arcs come in as chords of 10° each, so the length below is the chord sum and falls
        // slightly short of the true arc length.
        foreach (var chain in RebarBodies.Chains(m, services, geometry, st, arcStepDeg: ArcStepDeg))
        {
            var pts = Distinct(chain.Points);
            // Chains that collapse to one point after repeats are dropped are not exported.
            if (pts.Count < 2) continue;
            double length = 0;
            for (int i = 1; i < pts.Count; i++) length += (pts[i] - pts[i - 1]).Length;
            double mass = length * RebarShapes.MassPerMetre(chain.Diameter);
            double dmm = Math.Round(chain.Diameter * 1000, 1);
            // Example: a 12 mm bar marked 5 is named "Ø12 #5"; an unmarked bar just "Ø12".
            string name = $"Ø{dmm:0.#}" + (chain.Mark is { } mk ? $" #{mk}" : "");
            yield return new IfcRebar(pts, chain.Diameter, name, chain.Role,
                chain.Mark?.ToString(CultureInfo.InvariantCulture), chain.Steel ?? st.Steel,
                chain.Host, chain.Source ?? "", length, mass, chain.Shape);
        }
    }

    /// <summary>The chain's points with consecutive repeats dropped.</summary>
    private static List<Vec3> Distinct(IReadOnlyList<Vec3> pts)
    {
        var distinct = new List<Vec3>(pts.Count);
        foreach (var p in pts)
            if (distinct.Count == 0 || (distinct[^1] - p).Length > 1e-9) distinct.Add(p);
        return distinct;
    }
}
