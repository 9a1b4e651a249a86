/*
 * Small holders used while exporting: static slots for a geometry-part filter and number
 * formatters, a writer that binds a frame for brep output, and a struct pairing the writer with
 * hatch patterns.
 */
using Zensaren.Drawing.Hatch;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        static class ExportFormatters
        {
            public static Func<GeometryPart, bool> GeometryPartFilter;
            public static Func<double, string> NumberFormatter;
            public static Func<double?, string> NullableFormatter;
        }

        sealed class BrepPartWriter
        {
            public Writer Owner;
            public Frame fr;
            /// <summary>
            /// The null-forgiving p.Solid requires parts that have a solid, and the part's style
            /// key is passed along with the frame.
            /// </summary>
            internal string WriteBrep(GeometryPart p) => Owner.Brep(p.Solid!, Owner.StyleKey(p), fr);
        }

        struct ColourBuffer
        {
            public Writer Owner;
            public IReadOnlyList<HatchPattern> patterns;
        }
    }
}
