using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A shared 3D model: the type's body with an instance transform, instantiated by
/// many elements. The graph stores it once, identified by its body and transform.</summary>
public sealed record SharedInstance(string Body, double[] Xf)
{
    /// <summary>The type's solid at unit scale and identity pose, a cache a producer may fill.
    /// null when not cached.</summary>
    public IReadOnlyList<GeometryPart>? Local { get; init; }
}

/// <summary>The thing an element's 3D geometry is, in plain data: body parts, plus an
/// optional plan-view description (<see cref="PlanItem"/>s), optional extra click
/// <see cref="Snaps"/>, diagnostics for a composite that failed, an optional shared instance,
/// polylines with their colour, and silhouettes.</summary>
public sealed record ElementGeometry(
    IReadOnlyList<GeometryPart> Parts,
    IReadOnlyList<PlanItem>? Plan = null,
    IReadOnlyList<Vec2>? Snaps = null,
    IReadOnlyList<string>? Diagnostics = null,
    SharedInstance? Instance = null,
    IReadOnlyList<IReadOnlyList<Vec3>>? Lines = null,
    string? LineColor = null,
    IReadOnlyList<Silhouette>? Silhouettes = null)
{
    /// <summary>True when this geometry paints a type's fine form, so a fine-form consumer can
    /// use it as-is. The producer sets this; false means the consumer substitutes its own.</summary>
    public bool FineShape { get; init; }

    /// <summary>True when this geometry is a type's vegetation solid.</summary>
    public bool VegetationShape { get; init; }
}
