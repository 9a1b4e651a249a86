using Zensaren.Drafting;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// A storey's working plane: an origin point with the plane's axes and normal through it.
/// </summary>
public sealed record SketchPlane(Vec3 Origin, Vec3 Right, Vec3 Up, Vec3 Normal, string StoreyId)
{
    /// <summary>The world point of a plane point — axis 0 along Right, axis 1 along Up.</summary>
    public Vec3 World(Vec2 p) => Origin + Right * p.X + Up * p.Y;
}
