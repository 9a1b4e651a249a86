using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

/// <summary>A surface that can hold a lifted dwelling: designed slab or footing tops
/// first, then the site's grade, then storey elevations when the model carries them.
/// The deriving element's own slab is left out (<paramref name="excludeId"/>).
/// </summary>
public sealed class Support
{
    public Support(IModelView m, IServices services, string? excludeId = null)
    {
        model = m;
        ground = services.Get<IGround>();
        foreach (var slab in m.OfClass("IfcSlab"))
        {
            if (slab.Id == excludeId) continue;
            var f = ElementFaces.Find(services, slab, m, "Top");
            // The first outline point's height is taken as the whole top's height.
            if (f is not null) floors.Add((f.Outline.Select(p => p.Xy).ToArray(), f.Outline[0].Z));
        }
        foreach (var fp in m.OfClass("IfcFooting"))
        {
            var f = ElementFaces.Find(services, fp, m, "Top");
            if (f is not null) floors.Add((f.Outline.Select(p => p.Xy).ToArray(), f.Outline[0].Z));
        }
        storeys = Spatial.Storeys(m).Select(s => s.Num("elevation", 0)).ToList();
    }

    public double At(Vec2 p, double under)
    {
        // Candidate surfaces must sit at least 0.5 below the given level, so a house at 10 can
        // rest on nothing above 9.5.
        var limit = under - 0.5;
        var best = double.NegativeInfinity;
        foreach (var (outline, top) in floors)
            if (top <= limit && top > best && Polygon2.Contains(outline, p)) best = top;
        if (double.IsFinite(best)) return best;
        var g = ground?.ElevationAt(model, p.X, p.Y);
        // Terrain is used only when it also clears the 0.5 gap; otherwise storeys are tried.
        if (g is double gv && gv <= limit) return gv;
        // NaN stands in for no storey below the limit, and fails the finite test on the next line.
        var s = storeys.Where(z => z <= limit).DefaultIfEmpty(double.NaN).Max();
        // With nothing below, rest 3 below the given level, e.g. 7 for a house at 10.
        return double.IsFinite(s) ? s : under - 3;
    }

    /// <summary>Natural grade at a point (the site's terrain), falling back when none.</summary>
    public double Ground(Vec2 p, double fallback) => ground?.ElevationAt(model, p.X, p.Y) ?? fallback;

    private readonly IGround? ground;
    private readonly IModelView model;
    private readonly List<double> storeys;
    private readonly List<(Vec2[] Outline, double Top)> floors = new();
}
