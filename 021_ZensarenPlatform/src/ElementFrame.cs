/*
 * Holds a placed frame (origin, three axes) with a bounding box, maps points between world and
 * frame coordinates, and serialises it to JSON.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Platform;

public sealed record ElementFrame(Vec3 Origin, Vec3 X, Vec3 Y, Vec3 Z, Vec3 Min, Vec3 Max, string Source)
{
    /// <summary>
    /// Dot products project the offset onto each axis, undoing World only when the axes are
    /// orthonormal.
    /// </summary>
    public Vec3 Local(Vec3 p) { var d = p - Origin; return new(Vec3.Dot(d, X), Vec3.Dot(d, Y), Vec3.Dot(d, Z)); }
    public Vec3 World(Vec3 l) => Origin + X * l.X + Y * l.Y + Z * l.Z;
    public Vec3 Dir(Vec3 l) => X * l.X + Y * l.Y + Z * l.Z;                       // direction-only (no translation)
    /// <summary>
    /// Sizes are per-component spans of Min to Max.
    /// </summary>
    public double Length => Max.X - Min.X; public double Width => Max.Y - Min.Y; public double Height => Max.Z - Min.Z;
    public Vec3 Centre => (Min + Max) * 0.5;

    public JsonObject ToJson()
    {
        static JsonArray V(Vec3 v) => [Math.Round(v.X, 9), Math.Round(v.Y, 9), Math.Round(v.Z, 9)];
        // Vectors round to 9 decimals, sizes to 6.
        return new JsonObject { ["origin"] = V(Origin), ["x"] = V(X), ["y"] = V(Y), ["z"] = V(Z), ["min"] = V(Min), ["max"] = V(Max),
            ["length"] = Math.Round(Length, 6), ["width"] = Math.Round(Width, 6), ["height"] = Math.Round(Height, 6), ["source"] = Source };
    }
}
