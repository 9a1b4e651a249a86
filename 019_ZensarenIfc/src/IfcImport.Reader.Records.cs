/*
 * Holds the per-element records used inside the reader, each carrying its data as plain
 * properties. Prepared gathers an element's body, centre, 2D plan items and counts, shape and
 * property JSON, carried data and kept openings, and hands them out in one fixed positional order.
 * KeptOpenings pairs uncut mesh pieces with a JSON array, and Gated wraps a STEP entity with its
 * id, class, clip flag, extra pairs and fill indices.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
    private sealed partial class Reader
    {
        sealed partial record Prepared
        {
            /// <summary>
            /// Each property reads and writes a field of the record, so initializer values land in
            /// the same storage the record's other members use.
            /// </summary>
            public BodyRead Body { get => body; init => body = value; }
            public Vec3 Centre { get => centre; init => centre = value; }
            public bool Pseudo { get => pseudo; init => pseudo = value; }
            public List<Plan2dItem> Plan2d { get => plan2d; init => plan2d = value; }
            public int Sections2d { get => sections2d; init => sections2d = value; }
            public int Elevations2d { get => elevations2d; init => elevations2d = value; }
            public JsonNode Shape { get => shape; init => shape = value; }
            public JsonObject Properties { get => properties; init => properties = value; }
            public (JsonObject Extra, List<IfcCarry.Shared> Shared) Carried { get => carried; init => carried = value; }
            public KeptOpenings Openings { get => openings; init => openings = value; }

            /// <summary>
            /// A deconstructing caller must list all eleven variables in this order, starting with
            /// the nullable Shared pair. Reference values are copied out, so the lists and JSON
            /// nodes stay shared with the record.
            /// </summary>
            public void Deconstruct(out (string Lod, Affine3 Xf)? Shared, out BodyRead Body, out Vec3 Centre,
                out bool Pseudo, out List<Plan2dItem> Plan2d, out int Sections2d, out int Elevations2d,
                out JsonNode Shape, out JsonObject Properties,
                out (JsonObject Extra, List<IfcCarry.Shared> Shared) Carried, out KeptOpenings Openings)
            {
                Shared = this.Shared;
                Body = this.Body;
                Centre = this.Centre;
                Pseudo = this.Pseudo;
                Plan2d = this.Plan2d;
                Sections2d = this.Sections2d;
                Elevations2d = this.Elevations2d;
                Shape = this.Shape;
                Properties = this.Properties;
                Carried = this.Carried;
                Openings = this.Openings;
            }
        }

        /// <summary>
        /// Each Uncut piece carries a material, a type, a corner list and a list of integer
        /// triples.
        /// </summary>
        sealed record KeptOpenings(
            List<(string Material, string Type, IReadOnlyList<Vec3> Corners,
                   IReadOnlyList<(int, int, int)> Tris)> Uncut,
            JsonArray Openings);

        internal sealed record Gated(
            StepEntity E, string Id, string IfcClass, bool Clipped,
            List<(string Key, string Value)> Extra, List<int> Fills)
        {
            /// <summary>
            /// Native sits outside the positional constructor, so it stays false unless an object
            /// initializer sets it.
            /// </summary>
            public bool Native { get; init; }
        }
    }
}
