using System.Buffers;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
    private sealed record Intent(JsonObject Attrs, string Class, string Predefined, string Host, string ZensarenId);

    public sealed record FileTie(string Crs, double Eastings, double Northings, double Height, double XAxisAbscissa, double XAxisOrdinate, double Scale)
    {
        /// <summary>North angle in degrees, taken from the X axis direction - zero when no X axis is given.</summary>
        public double NorthAngle
        {
            get
            {
                // The negated comparisons let a NaN component through, so the angle becomes NaN
                // rather than zero. Both components must be under 1E-12 to count as no axis. For
                // example, an axis of (0, 1) gives Atan2(-1, 0), which is -90 degrees, and (1, 0)
                // gives 0.
                if (!(Math.Abs(XAxisAbscissa) < 1E-12) || !(Math.Abs(XAxisOrdinate) < 1E-12))
                    return Math.Atan2(-XAxisOrdinate, XAxisAbscissa) * 180.0 / Math.PI;
                return 0.0;
            }
        }
    }

    /// <summary>
    /// One body's shell read. Parts carry (class, material, shell coordinates, faces).
    /// </summary>
    private sealed record BodyRead(List<(string File, string Body, IReadOnlyList<Vec3> Verts, IReadOnlyList<(int i, int j, int k)> Tris)> Parts, string Hash, Vec3 Lo, Vec3 Centre, bool Flat, long Before)
    {
        /// <summary>
        /// Every use of Empty shares this one list. Hash is null and Before is zero.
        /// </summary>
        public static readonly BodyRead Empty = new BodyRead(new List<(string, string, IReadOnlyList<Vec3>, IReadOnlyList<(int, int, int)>)>(), null, Vec3.Zero, Vec3.Zero, false, 0L);
    }
}
