/*
 * Writes the topology of a structural analysis model into STEP. Edges between node vertices are
 * shared and reused, and member-to-node connections are written either as plain relations or with
 * an eccentricity when the member end is offset from its node. Members are also gathered per
 * source id. The dictionaries of vertices, connections and releases must already hold every node
 * and frame being used. The eccentric counter records how many offset connections were written.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        sealed class StructuralConnectionWriter
        {
            public Writer Owner;
            public string reference;
            public Dictionary<(ANode, ANode), string> edges;
            public Dictionary<ANode, string> vertexOf;
            public Dictionary<ANode, string> connectionOf;
            public Dictionary<AFrame, EndReleases> releases;
            public int eccentric;
            public Dictionary<string, List<string>> membersOf;
            public Dictionary<string, string> caseRef;
            public Func<Entity, bool> ElementFilter;
            public Func<StructuralActionData, bool> ActionFilter;

            internal bool IsExportableElement(Entity e) => Owner.IsElement(e) && !Owner.InPhase(e);
            internal string WriteShapeDefinition(string type, string item) => Owner.StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                Owner.StepFile.Add("IFCTOPOLOGYREPRESENTATION", reference, Step.S("Reference"), Step.S(type), Step.L(item))));
            /// <summary>
            /// Looks up the edge in both directions. The bool is true when the stored edge runs
            /// from a to b. Example: GetOrAddEdge(n1, n2) creates an edge from n1 to n2, and a
            /// later GetOrAddEdge(n2, n1) returns that same edge with false.
            /// </summary>
            internal (string, bool) GetOrAddEdge(ANode a, ANode b)
            {
                if (edges.TryGetValue((a, b), out string? edge)) return (edge, true);
                if (edges.TryGetValue((b, a), out edge)) return (edge, false);
                return (edges[(a, b)] = Owner.StepFile.Add("IFCEDGE", vertexOf[a], vertexOf[b]), true);
            }
            /// <summary>
            /// The relation id comes from the member's gid and the node id, the same scheme
            /// WriteEccentricConnection uses.
            /// </summary>
            internal void WriteMemberConnection(string member, string memberGid, ANode n)
                => Owner.StepFile.Add("IFCRELCONNECTSSTRUCTURALMEMBER", Writer.Gid(memberGid, $"connects:{n.Id}"), "$", "$", "$", member, connectionOf[n], "$", "$", "$", "$");
            internal void WriteEccentricConnection(string member, string memberGid, AFrame fr, bool atJ, Vec3 local1, Vec3 local2)
            {
                ANode n = atJ ? fr.J : fr.I;
                Vec3 off = atJ ? fr.OffJ : fr.OffI;
                // With no release entry for the frame, rel is null and the condition becomes "$".
                bool[]? rel = releases.TryGetValue(fr, out EndReleases? both) ? atJ ? both.J : both.I : null;
                // A boundary condition is written only when at least one release flag is set. It
                // is named after the known release patterns it matches, and its six flags are
                // passed negated in the order 0, 2, 1, 3, 5, 4.
                string condition = rel is { } && rel.Any(x => x)
                    ? Owner.StepFile.Add("IFCBOUNDARYNODECONDITION"
                        , Step.S(rel.SequenceEqual(FrameReleases.Pinned) ? "pinned" : rel.SequenceEqual(FrameReleases.PinnedStrong) ? "pinned about the strong axis" : "released")
                        , BooleanValue(!rel[0]), BooleanValue(!rel[2]), BooleanValue(!rel[1]), BooleanValue(!rel[3]), BooleanValue(!rel[5]), BooleanValue(!rel[4]))
                    : "$";
                string relId = Writer.Gid(memberGid, $"connects:{n.Id}");
                // Offsets of 1e-9 or less count as zero: a plain relation is written and the
                // eccentric counter is left unchanged.
                if (off.Length <= 1e-9)
                {
                    Owner.StepFile.Add("IFCRELCONNECTSSTRUCTURALMEMBER", relId, "$", "$", "$", member, connectionOf[n], condition, "$", "$", "$");
                    return;
                }
                // The offset is projected onto local1, local2 × local1 and local2. Example: with
                // local1 = x and local2 = z, axis2 = y, so an offset of (0, 0, 0.2) gives
                // components 0, 0 and 0.2.
                Vec3 axis2 = Vec3.Cross(local2, local1);
                // The eccentricity point sits at the node position plus the offset, and it
                // references the node's own vertex.
                string offset = Owner.StepFile.Add("IFCCONNECTIONPOINTECCENTRICITY", Owner.CartesianPoint(n.At + off), vertexOf[n],
                    Step.R(Vec3.Dot(off, local1)), Step.R(Vec3.Dot(off, axis2)), Step.R(Vec3.Dot(off, local2)));
                Owner.StepFile.Add("IFCRELCONNECTSWITHECCENTRICITY", relId, "$", "$",
                    Step.S("eccentric end: the offset from the node to the member's end, in the member's local axes"),
                    member, connectionOf[n], condition, "$", "$", "$", offset);
                eccentric++;
            }
            internal void AddMemberToSource(string sourceId, string member)
            {
                // The list is created on the first use of a source id. Repeated members are added
                // again.
                if (!membersOf.TryGetValue(sourceId, out List<string>? lines)) membersOf[sourceId] = lines = [];
                lines.Add(member);
            }
            /// <summary>
            /// An action qualifies only if its load case was written and it has at least one point.
            /// </summary>
            internal bool HasCaseAndPoints(StructuralActionData a) => caseRef.ContainsKey(a.CaseId) && a.Points.Count > 0;
        }

        sealed class SegmentPointSampler
        {
            public Vec3 StartPoint;
            public Vec3 EndPoint;
            /// <summary>
            /// Linear interpolation: u = 0 gives StartPoint, u = 1 gives EndPoint, and values
            /// outside that range extrapolate. Example: from (0,0,0) to (4,0,0), u = 0.25 gives
            /// (1,0,0).
            /// </summary>
            internal Vec3 PointAt(double u) => StartPoint + (EndPoint - StartPoint) * u;
            /// <summary>
            /// Turns a pair of parameters into a pair of points and passes the frame through
            /// unchanged.
            /// </summary>
            internal (Vec3, Vec3, AFrame) SamplePoints((double, double, AFrame) s)
                => (PointAt(s.Item1), PointAt(s.Item2), s.Item3);
        }
    }
}
