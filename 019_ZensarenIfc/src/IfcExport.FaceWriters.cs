/*
 * Turns solid faces into STEP geometry in two styles. FaceIndexer writes indexed polygonal faces
 * that point into a shared coordinate list, which grows only with vertices the faces actually use.
 * FaceBrepWriter writes explicit faces and loops over point references prepared beforehand.
 * InstanceMapWriter places a mapped representation for each part instance, with axes and origin
 * expressed relative to a frame.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        sealed class FaceIndexer
        {
            /// <summary>
            /// An entry of 0 means the vertex has not been emitted yet; otherwise it is the
            /// vertex's 1-based position in points. The array must be at least as long as
            /// solid.Vertices.
            /// </summary>
            public int[] used;
            public Func<Vec3, Vec3> local;
            public Solid solid;
            public List<string> points;
            public Writer Owner;
            /// <summary>
            /// Numbers vertices in order of first use. Example: if the first ring references
            /// vertices 7 then 2, vertex 7 gets index 1 and vertex 2 gets index 2, and any later
            /// reference to 7 returns 1 again without adding a point.
            /// </summary>
            internal int GetOrAddPointIndex(int i)
            {
                if (used[i] == 0)
                {
                    // The vertex goes through the local transform before being written, so the
                    // coordinates are stored in that frame.
                    Vec3 p = local(solid.Vertices[i]);
                    points.Add(Step.L(Step.R(p.X), Step.R(p.Y), Step.R(p.Z)));
                    used[i] = points.Count;
                }
                return used[i];
            }
            internal string WriteRing(int[] ring) => Step.L(ring.Select(i => Step.I(GetOrAddPointIndex(i))));
            internal string WriteOuterRing(Face x) => WriteRing(x.Outer);
            internal (string, string?) BuildFaceRings(Face x)
            {
                // A null Holes list counts as empty, and holes with fewer than three indices are
                // dropped. The outer ring is not filtered.
                List<int[]> holes = [.. (x.Holes ?? []).Where(h => h.Length >= 3)];
                string outer = WriteRing(x.Outer);
                // A null second item means the face has no voids; WriteIndexedFace picks the
                // entity type from this.
                return holes.Count > 0 ? (outer, Step.L(holes.Select(WriteRing))) : (outer, null);
            }
            internal string WriteIndexedFace((string, string?) x) => x.Item2 is { }
                    ? Owner.StepFile.Add("IFCINDEXEDPOLYGONALFACEWITHVOIDS", x.Item1, x.Item2)
                    : Owner.StepFile.Add("IFCINDEXEDPOLYGONALFACE", x.Item1);
        }

        sealed class FaceBrepWriter
        {
            public Writer Owner;
            /// <summary>
            /// Point references indexed by vertex index. WritePolyLoop and GetPoint index it
            /// directly, so it needs an entry for every vertex a face uses.
            /// </summary>
            public string[] pts;
            public Func<int[], string> RingSelector;
            internal string WriteCartesianPoint(Vec3 v) => Owner.StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(v.X), Step.R(v.Y), Step.R(v.Z)));
            internal string WritePolyLoop(int[] ring) => Owner.StepFile.Add("IFCPOLYLOOP", Step.L(ring.Select(i => pts[i])));
            internal string GetPoint(int i) => pts[i];
            /// <summary>
            /// The outer loop comes first as an IFCFACEOUTERBOUND, followed by one IFCFACEBOUND for
            /// each hole with at least three indices. Every bound carries the orientation flag .T.
            /// </summary>
            internal string WriteFace(Face face) => Owner.StepFile.Add("IFCFACE", Step.L(new[] { Owner.StepFile.Add("IFCFACEOUTERBOUND", WritePolyLoop(face.Outer), ".T.") }.Concat(
                (face.Holes ?? []).Where(h => h.Length >= 3).Select(WriteFaceBound)).ToArray()));
            internal string WriteFaceBound(int[] h) => Owner.StepFile.Add("IFCFACEBOUND", WritePolyLoop(h), ".T.");
        }

        sealed class InstanceMapWriter
        {
            public Writer Owner;
            public string map;
            public Frame fr;
            internal string WriteDirection(Vec3 v) => Owner.StepFile.Add("IFCDIRECTION", Step.L(Step.R(v.X), Step.R(v.Y), Step.R(v.Z)));
            /// <summary>
            /// The instance origin is converted into the frame's local coordinates, while the X, Y
            /// and Z axes go through fr.Turn. The operator is written with the X axis, Y axis,
            /// origin, a scale of 1, then the Z axis.
            /// </summary>
            internal string WriteMappedItem(PartInstance c)
            {
                Vec3 d = fr.Local(c.Origin);
                return Owner.StepFile.Add("IFCMAPPEDITEM", map, Owner.StepFile.Add("IFCCARTESIANTRANSFORMATIONOPERATOR3D",
                    WriteDirection(fr.Turn(c.X)), WriteDirection(fr.Turn(c.Y)), Owner.StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(d.X), Step.R(d.Y), Step.R(d.Z))),
                    Step.R(1), WriteDirection(fr.Turn(c.Z))));
            }
        }
    }
}
