using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule
{
    /// <summary>A feature call: its context, the element it works on and the feature's arguments.</summary>
    private struct FeatureCall
    {
        public ICommandContext ctx;
        public Entity e;
        public JsonObject f;
    }

    /// <summary>A SubD primitive call: its shape's name, its sizes and its segment counts.</summary>
    private struct SubDPrimitiveCall
    {
        public string shape;
        public List<double?> sizes;
        public List<int> segs;
    }
}

/// <summary>Helpers on a studio solid's faces.</summary>
internal static class SolidFaces
{
    /// <summary>The solid turned inside out: every face's rings reversed and its normal negated.</summary>
    public static Solid Flipped(this Solid s) => s with
    {
        Faces = [.. s.Faces.Select(f => f with
        {
            Outer = [.. f.Outer.Reverse()],
            Holes = [.. f.Holes.Select(h => h.Reverse().ToArray())],
            Normal = f.Normal * -1,
        })],
    };
}
