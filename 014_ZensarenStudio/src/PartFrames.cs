using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Studio;

/// <summary>
/// A part instance's frame: origin at its placement point, raised to its elevation plus
/// its z offset; x axis turned by its rotation in degrees and flipped when mirrored; z up.
/// </summary>
internal sealed class PartFrames : Zensaren.Platform.IElementFrames
{
    public (Vec3, Vec3, Vec3)? AxesOf(IModelView m, Entity e)
    {
        // Only part instances of a studio class, or with an explicit exportAs, get a frame; all
        // others report none.
        if (!Parts.IsInstance(e) || (!StudioModule.Classes.Contains(e.Class) && e.Str("exportAs") == null)) return null;
        // A missing or unreadable point yields the default point, placing the origin at x 0, y 0.
        var at = Zensaren.Platform.Args.TryPoint(e.Attrs["at"]).GetValueOrDefault();
        var origin = new Vec3(at.X, at.Y, Zensaren.Platform.Spatial.Elevation(m, e) + e.Num("z"));
        // Degrees to radians: 90 gives x axis (0, 1, 0).
        var r = e.Num("rotation") * System.Math.PI / 180;
        var x = new Vec3(System.Math.Cos(r), System.Math.Sin(r), 0);
        // Mirroring reverses x while z stays up.
        return (origin, e.Bool("mirror") ? -x : x, Vec3.UnitZ);
    }
}
