using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Ifc;

// The state the writer's helpers carry.
public static partial class IfcExport
{
    sealed partial class Writer
    {
        /// <summary>A sweep's profile, written as a closed outline with its holes.</summary>
        sealed partial class ProfileWriter
        {
            public Writer Owner;
            public IfcSweep Sweep2;
            public IReadOnlyList<Vec2> outer;

            string ClosedLoop(IReadOnlyList<Vec2> loop) => Owner.AddClosedLoop(loop);
        }
    }
}
