using Zensaren.Geometry;

namespace Zensaren.Ifc;

// The state the prism and footprint readers carry into their helpers.
public sealed partial class IfcModel
{
    /// <summary>An extrusion's placed axes, applied to its profile's holes.</summary>
    private sealed class ExtrusionContext
    {
        public Affine3 frame4;

        internal IReadOnlyList<Vec3> ProjectAll(List<Vec3> loop) => loop.Select(frame4.Apply).ToList();
    }

    /// <summary>Reads a B-rep face bound as placed points, in the direction its orientation gives.</summary>
    private sealed class BoundLoopReader
    {
        public IfcModel owner;
        public Affine3 frame5;

        internal List<Vec3> ReadBoundLoop(StepEntity bound)
        {
            var loop = owner.Loop(owner.File.Get(bound[0])).Select(frame5.Apply).ToList();
            if ((bound[1] as StepEnum)?.Value == "F") loop.Reverse();
            return loop;
        }
    }

    /// <summary>A face set's placed points and its optional renumbering.</summary>
    private sealed class FaceSetContext
    {
        public List<Vec3> points;
        public int[] pointNumbers;

        /// <summary>The points of 1-based indices; indices out of range are dropped.</summary>
        internal List<Vec3> SelectValidPoints(int[] ix)
            => ix.Select(i => Vertex(i, pointNumbers, points.Count)).Where(i => i >= 0).Select(i => points[i]).ToList();

        internal List<Vec3> SelectPointsFrom(object? x) => SelectValidPoints(Indices(x));
    }

    /// <summary>A placement that footprint curves are laid into plan by.</summary>
    private sealed class PlacementContext
    {
        public Affine3 transform;

        internal Vec2 ProjectToPlane(Vec3 p) => transform.Apply(p).Xy;
    }

    /// <summary>The cylinder a face is unrolled from, and the strips it is cut into.</summary>
    private sealed partial class RadialMapper
    {
        public Affine3 frame;
        public double radius, umax, step;
        public MeshBuilder meshBuilder;
    }
}
