using System;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonArray = System.Text.Json.Nodes.JsonArray;

namespace Zensaren.Architecture;

/// <summary>
/// Adds a shading device's frame to its node properties: the origin, the
/// width axis and the normal, with the shade's length, projection and kind.
/// </summary>
internal sealed class SunshadeFrames : INodeProps
{
    public void Add(Entity e, IModelView m, JsonObject props)
    {
        // Only shading devices get a frame, and one whose frame cannot be built adds nothing.
        if (e.Class != "IfcShadingDevice") return;
        ShadeSpec spec = Sunshades.SpecOf(m, e);
        if (Sunshades.FrameOf(e, m, spec) is not { } f) return;
        // Coordinates and lengths are rounded to 6 places, so the viewer gets stable values.
        props["shadeFrame"] = new JsonObject
        {
            ["o"] = V(f.O),
            ["u"] = V(f.U),
            ["n"] = V(f.N),
            ["length"] = Math.Round(f.Length, 6),
            ["projection"] = Math.Round(Sunshades.Projection(e, spec), 6),
            ["over"] = spec.Kind.Over,
            ["kind"] = spec.Kind.Key,
        };
    }

    /// <summary>
    /// Writes a 2D vector as an [x, y] array.
    /// </summary>
    internal static JsonArray V(Vec2 v)
        => new JsonArray(Math.Round(v.X, 6), Math.Round(v.Y, 6));
}
