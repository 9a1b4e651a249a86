using Zensaren.Geometry;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>Drawing helpers for section profiles.</summary>
public static class Drawing
{
    /// <summary>The section's rings, the outer boundary first. Never null.</summary>
    public static IReadOnlyList<IReadOnlyList<Vec2>> Rings(SectionProfile p) => Analysis.SectionProperties.RingsOf(p.Shape())
        ?? new List<List<Vec2>>();
}
