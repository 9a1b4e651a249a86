using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>A plant in the maquette form a view asks for: the species' body and its trunk apart,
/// so the trunk can take a neutral colour of its own.</summary>
public static class PlantMaquette
{
    /// <summary>The plant's crown (or whole body where it has no trunk) and its trunk. The form is
    /// the species' own; the seed leaves it as it is.</summary>
    public static (List<Solid> Body, List<Solid> Trunks) Body(Species sp, Vec2 at, double z, double h, double r, int seed)
    {
        var all = Plantings.Body(sp, at, z, h, r);
        return (all.Where(s => s.Tag != "trunk").ToList(), all.Where(s => s.Tag == "trunk").ToList());
    }
}
