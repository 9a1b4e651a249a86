/*
 * Writes the structural analysis view into the STEP file. It builds an analytical model from the
 * model view, then writes point connections for nodes, curve members for frames with shared
 * material profile sets, and surface members for shells. When a structural loads service is
 * present, it also writes load cases, actions grouped per case, and factored combinations. Each
 * StepFile.Add returns the new instance's reference, and later entities point back through local
 * dictionaries and through the maps held on the StructuralConnectionWriter. Nodes must be written
 * before frames and shells because edges read vertexOf, and members must exist before actions are
 * attached to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Adds a new IFCCARTESIANPOINT on every call and returns its reference, so writing the
        /// same point twice gives two instances.
        /// </summary>
        private string CartesianPoint(Vec3 p)
        {
            return StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(p.X), Step.R(p.Y), Step.R(p.Z)));
        }

        /// <summary>
        /// Writes the vector exactly as given; every caller in this class passes an already
        /// normalized vector.
        /// </summary>
        private string Dir3(Vec3 d)
        {
            return StepFile.Add("IFCDIRECTION", Step.L(Step.R(d.X), Step.R(d.Y), Step.R(d.Z)));
        }

        /// <summary>The structural analysis view: the analytical model written as an
        /// IfcStructuralAnalysisModel with its point connections, curve and surface members,
        /// their profiles and materials, and, where the structural loads module is present,
        /// the load cases, actions and combinations.</summary>
        private void Structural()
        {
            // Carries the maps shared by the node, frame, shell and load passes below; Owner links
            // it back to this writer.
            StructuralConnectionWriter connections = new StructuralConnectionWriter();
            connections.Owner = this;
            Platform.IQueryContext query = session.Reader;
            // Copies the exclusion set so that ids added below do not change options.Exclude; a
            // null Exclude starts the copy empty.
            HashSet<string> excluded = new HashSet<string>(options.Exclude ?? (new HashSet<string>()));
            if (options.Phase != null)
            {
                foreach (Entity en in modelView.Entities.Where<Entity>(connections.IsExportableElement))
                {
                    excluded.Add(en.Id);
                }
            }

            // An empty exclusion set is passed as null. The same options object is handed to the
            // loads service so that its loads are built against the same analytical model.
            Platform.Analysis.AnalyticalOptions analyticalOptions = new Platform.Analysis.AnalyticalOptions(null, null, false, "fixed", excluded.Count > 0 ? excluded : null);
            Platform.Analysis.AnalyticalModel analytical = Platform.Analysis.AnalyticalModel.Build(modelView, query.Services, analyticalOptions);
            // If the catalog yields no IStructuralLoads, loads stays null and the whole loads
            // section below is skipped.
            Platform.Analysis.StructuralLoadsData? loads = session.Catalog.Get<Platform.Analysis.IStructuralLoads>()?.For(query, analyticalOptions);
            // Source ids whose members are written as PIN_JOINED_MEMBER, also counted in the
            // closing note.
            HashSet<string> axialMembers = Platform.Analysis.FrameReleases.AxialMembers(analytical, modelView);
            // Graph-view reference subcontext under the model context, kept on the connection
            // writer.
            connections.reference = StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", Step.S("Reference"), Step.S("Model"), "*", "*", "*", "*", model, "$", Step.E("GRAPH_VIEW"), "$");
            // One origin placement is shared as the object placement of every structural item and
            // action written here.
            string origin = Place(null, 0d);
            List<string> items = new List<string>();
            // Filled node by node below; frame edges without offsets and shell edges reuse these
            // vertices.
            connections.vertexOf = new Dictionary<Platform.Analysis.ANode, string>();
            connections.connectionOf = new Dictionary<Platform.Analysis.ANode, string>();
            foreach (Platform.Analysis.ANode n in analytical.Nodes)
            {
                string vertex = StepFile.Add("IFCVERTEXPOINT", CartesianPoint(n.At));
                connections.vertexOf[n] = vertex;
                bool[] restraints = n.Restraints;
                string condition;
                // Only a restraint array of exactly six flags becomes a boundary condition,
                // written in array order; null or any other length leaves the condition unset as
                // "$". A missing RestraintKind is written as "support".
                condition = restraints != null && restraints.Length == 6
                    ? StepFile.Add("IFCBOUNDARYNODECONDITION", Step.S(n.RestraintKind ?? "support"), BooleanValue(restraints[0]), BooleanValue(restraints[1]), BooleanValue(restraints[2]), BooleanValue(restraints[3]), BooleanValue(restraints[4]), BooleanValue(restraints[5]))
                    : "$";
                // The key depends only on the position rounded to thousandths, not on node order.
                // For example, a node at (1.2344, 0, 3) gives structural-node:1234,0,3000. Two
                // nodes that round to the same three numbers get the same key.
                string nodeKey = FormattableString.Invariant($"structural-node:{Math.Round(n.At.X * 1000d)},{Math.Round(n.At.Y * 1000d)},{Math.Round(n.At.Z * 1000d)}");
                // The node's Id is written as the connection's Name; the vertex is wrapped in a
                // shape definition.
                string connection = StepFile.Add("IFCSTRUCTURALPOINTCONNECTION", Gid(project.Id, nodeKey), "$", Step.S(n.Id), "$", "$", origin, connections.WriteShapeDefinition("Vertex", vertex), condition, "$");
                connections.connectionOf[n] = connection;
                items.Add(connection);
            }

            // Edges keyed by node pair; GetOrAddEdge returns the edge reference with a sense flag,
            // which the shell loop uses for orientation.
            connections.edges = new Dictionary<(Platform.Analysis.ANode, Platform.Analysis.ANode), string>();
            connections.releases = Platform.Analysis.FrameReleases.Of(analytical, modelView);
            // Reset here and reported in the notes at the end when greater than zero.
            connections.eccentric = 0;
            connections.membersOf = new Dictionary<string, List<string>>();
            Dictionary<Platform.Analysis.AFrame, string> memberOf = new Dictionary<Platform.Analysis.AFrame, string>();
            // Frames that share section key, material id and rounded offset share one
            // IFCMATERIALPROFILESET and one material association.
            Dictionary<(string, string, double), (string Set, List<string> Members)> profileSets = new Dictionary<(string, string, double), (string, List<string>)>();
            foreach (Platform.Analysis.AFrame fr in analytical.Frames)
            {
                // The member's ends include the rigid end offsets, so axis and edge run between
                // the offset points rather than between the nodes.
                Vec3 start = fr.I.At + fr.OffI;
                Vec3 end = fr.J.At + fr.OffJ;
                Vec3 axis = (end - start).Normalized();
                Vec3 reference = Platform.Analysis.AnalyticalModel.Reference(axis);
                double angle = fr.RotationDeg * Math.PI / 180d;
                // Turns the reference vector about the axis by RotationDeg. At 0° up equals the
                // reference; at 90° it is axis × reference.
                Vec3 up = (reference * Math.Cos(angle) + Vec3.Cross(axis, reference) * Math.Sin(angle)).Normalized();
                // With both offsets at or below 1e-9 the edge comes from GetOrAddEdge and can be
                // shared. Otherwise a new edge is written: an offset end gets its own vertex at
                // the offset point, and an end without an offset keeps the node's vertex.
                string edge = fr.OffI.Length <= 1e-9 && fr.OffJ.Length <= 1e-9
                    ? connections.GetOrAddEdge(fr.I, fr.J).Item1
                    : StepFile.Add("IFCEDGE",
                        fr.OffI.Length <= 1e-9 ? connections.vertexOf[fr.I] : StepFile.Add("IFCVERTEXPOINT", CartesianPoint(start)),
                        fr.OffJ.Length <= 1e-9 ? connections.vertexOf[fr.J] : StepFile.Add("IFCVERTEXPOINT", CartesianPoint(end)));

                string memberId = Gid(fr.Id, "structural-member");
                // A frame split into pieces is named with its position, e.g. "Beam (2/3)". The up
                // vector is written as the member's axis direction.
                string member = StepFile.Add("IFCSTRUCTURALCURVEMEMBER", memberId, "$", Step.S(fr.Pieces > 1 ? $"{fr.Source.Name} ({fr.Piece}/{fr.Pieces})" : fr.Source.Name), "$", "$", origin, connections.WriteShapeDefinition("Edge", edge), Step.E(axialMembers.Contains(fr.Source.SourceId) ? "PIN_JOINED_MEMBER" : "RIGID_JOINED_MEMBER"), Dir3(up));
                memberOf[fr] = member;
                items.Add(member);
                // Called once with false and once with true, so each end of the bar gets its own
                // pass.
                connections.WriteEccentricConnection(member, memberId, fr, false, axis, up);
                connections.WriteEccentricConnection(member, memberId, fr, true, axis, up);
                connections.AddMemberToSource(fr.Source.SourceId, member);
                // The vertical part of OffsetZ, rounded to six decimals. For example, OffsetZ 0.2
                // with up.Z 0.5 gives 0.1. Because it is part of the profile key, frames with
                // different vertical offsets get separate profiles.
                double offset = Math.Round(fr.OffsetZ * up.Z, 6);
                (string, string, double) profileKey = (fr.Source.Section.Key, fr.Source.MaterialId, offset);
                // Only the first frame with a given key writes the profile, its properties, the
                // material profile and the set; later frames only add themselves.
                if (!profileSets.TryGetValue(profileKey, out (string Set, List<string> Members) profileSet))
                {
                    string profile = StructuralProfile(fr.Source.Section, offset);
                    Platform.Analysis.SectionProps? props = Platform.Analysis.SectionProperties.Of(fr.Source.Section.Shape);
                    // Mechanical properties are written only when properties exist and the area is
                    // positive, preferring the Geometric set when present. I33 goes to
                    // MomentOfInertiaY and I22 to MomentOfInertiaZ.
                    if (props is not null && props.Area > 0d)
                    {
                        Platform.Analysis.SectionProps geometric = props.Geometric ?? props;
                        StepFile.Add("IFCPROFILEPROPERTIES",
                            Step.S("Pset_ProfileMechanical"), "$", Step.L(Single("CrossSectionArea", Step.Typed("IFCAREAMEASURE", FormatReal(geometric.Area)), null),
                                Single("MomentOfInertiaY", Step.Typed("IFCMOMENTOFINERTIAMEASURE", FormatReal(geometric.I33)), null),
                                Single("MomentOfInertiaZ", Step.Typed("IFCMOMENTOFINERTIAMEASURE", FormatReal(geometric.I22)), null),
                                Single("TorsionalConstantX", Step.Typed("IFCMOMENTOFINERTIAMEASURE", FormatReal(geometric.J)), null)), profile);
                    }

                    string? materialId = fr.Source.MaterialId;
                    // A frame without a material id gets "$" in place of a material.
                    string materialProfile = StepFile.Add("IFCMATERIALPROFILE", Step.S(fr.Source.Section.Name), "$", materialId != null ? Material(materialId) : "$", profile, "$", "$");
                    // The chained assignment stores the new set with an empty member list in the
                    // dictionary and in the local at once.
                    profileSet = profileSets[profileKey] = (StepFile.Add("IFCMATERIALPROFILESET", Step.S(fr.Source.Section.Name), "$", Step.L(materialProfile), "$"), new List<string>());
                }

                // The member list is a shared reference, so adding through the local also fills
                // the dictionary entry.
                profileSet.Members.Add(member);
            }

            foreach (KeyValuePair<(string Section, string Material, double Rib), (string Set, List<string> Members)> pair in profileSets)
            {
                (string, string, double) key = pair.Key;
                (string Set, List<string> Members) value = pair.Value;
                string section = key.Item1;
                string material = key.Item2;
                double rib = key.Item3;
                // A zero offset leaves the offset out of the GUID key, e.g.
                // structural-profile:S:M, while an offset of 0.1 gives structural-profile:S:M:0.1.
                StepFile.Add("IFCRELASSOCIATESMATERIAL", Gid(project.Id, rib == 0d ? "structural-profile:" + section + ":" + material : $"structural-profile:{section}:{material}:{rib}"), "$", "$", "$", Step.L(value.Members), value.Set);
            }

            Dictionary<Platform.Analysis.AShell, string> shellOf = new Dictionary<Platform.Analysis.AShell, string>();
            Dictionary<string, List<string>> shellsByMaterial = new Dictionary<string, List<string>>();
            foreach (Platform.Analysis.AShell shell in analytical.Shells)
            {
                // The plane origin is the first corner and its x-axis runs along the first edge,
                // so a shell needs at least two nodes. The normal comes from the Newell method
                // over all corners.
                List<Vec3> corners = shell.Nodes.Select<Platform.Analysis.ANode, Vec3>(n => n.At).ToList();
                Vec3 normal = VecMath.NewellNormal(corners).Normalized();
                Vec3 xAxis = (corners[1] - corners[0]).Normalized();
                string plane = StepFile.Add("IFCPLANE", StepFile.Add("IFCAXIS2PLACEMENT3D", CartesianPoint(corners[0]), Dir3(normal), Dir3(xAxis)));
                List<string> orientedEdges = new List<string>();
                // The modulo closes the loop: with four nodes, index 3 pairs with node 0. The
                // sense flag reports whether the stored edge runs in this direction, so an edge
                // already written by a frame or a neighbouring shell is reused reversed.
                for (int index = 0; index < shell.Nodes.Count; index++)
                {
                    (string, bool) shellEdge = connections.GetOrAddEdge(shell.Nodes[index], shell.Nodes[(index + 1) % shell.Nodes.Count]);
                    string edgeRef = shellEdge.Item1;
                    bool sameSense = shellEdge.Item2;
                    orientedEdges.Add(StepFile.Add("IFCORIENTEDEDGE", "*", "*", edgeRef, sameSense ? ".T." : ".F."));
                }

                string face = StepFile.Add("IFCFACESURFACE", Step.L(StepFile.Add("IFCFACEOUTERBOUND", StepFile.Add("IFCEDGELOOP", Step.L(orientedEdges)), ".T.")), plane, ".T.");
                string shellId = Gid(shell.Id, "structural-member");
                // Written as a SHELL member with the source thickness; split shells get names like
                // "Slab (1/2)".
                string shellMember = StepFile.Add("IFCSTRUCTURALSURFACEMEMBER", shellId, "$", Step.S(shell.Pieces > 1 ? $"{shell.Source.Name} ({shell.Piece}/{shell.Pieces})" : shell.Source.Name), "$", "$", origin, connections.WriteShapeDefinition("Face", face), Step.E("SHELL"), Step.R(shell.Source.Thickness));
                shellOf[shell] = shellMember;
                items.Add(shellMember);
                // Every corner node gets its own member connection for this shell.
                foreach (Platform.Analysis.ANode node in shell.Nodes)
                {
                    connections.WriteMemberConnection(shellMember, shellId, node);
                }

                connections.AddMemberToSource(shell.Source.SourceId, shellMember);
                // Shells without a material id get no material association.
                if (shell.Source.MaterialId != null)
                {
                    string shellMaterial = shell.Source.MaterialId;
                    if (!shellsByMaterial.TryGetValue(shellMaterial, out List<string>? shells))
                    {
                        shells = (shellsByMaterial[shellMaterial] = new List<string>());
                    }

                    shells.Add(shellMember);
                }
            }

            foreach (KeyValuePair<string, List<string>> pair_1 in shellsByMaterial)
            {
                string shellMaterial = pair_1.Key;
                List<string> shells = pair_1.Value;
                StepFile.Add("IFCRELASSOCIATESMATERIAL", Gid(project.Id, "structural-shells:" + shellMaterial), "$", "$", "$", Step.L(shells), Material(shellMaterial));
            }

            // Each source element's members are assigned to the element written for it; sources
            // missing from written are skipped.
            foreach (KeyValuePair<string, List<string>> pair_2 in connections.membersOf)
            {
                string sourceId = pair_2.Key;
                List<string> sourceMembers = pair_2.Value;
                if (!written.TryGetValue(sourceId, out string? element))
                {
                    continue;
                }

                StepFile.Add("IFCRELASSIGNSTOPRODUCT", Gid(sourceId, "structural-assigns"), "$", "$", "$", Step.L(sourceMembers), "$", element);
            }

            // Collects load cases and combinations for the analysis model's LoadedBy list.
            List<string> loadGroups = new List<string>();
            connections.caseRef = new Dictionary<string, string>();
            int actionCount = 0;
            if (loads != null)
            {
                foreach (Platform.Analysis.StructuralLoadCaseData lc in loads.Cases)
                {
                    // Self-weight cases carry the gravity direction (0, 0, -1); others leave it as
                    // "$".
                    string loadCase = StepFile.Add("IFCSTRUCTURALLOADCASE", Gid(lc.Id), "$", Step.S(lc.Code), Step.S(lc.Name), "$", Step.E("LOAD_CASE"), Step.E(lc.ActionType), Step.E(lc.ActionSource), "$", "$", lc.SelfWeight ? Step.L(Step.R(0d), Step.R(0d), Step.R(-1d)) : "$");
                    connections.caseRef[lc.Id] = loadCase;
                    loadGroups.Add(loadCase);
                }

                Dictionary<string, List<string>> actionsByCase = new Dictionary<string, List<string>>();
                foreach (Platform.Analysis.StructuralActionData ld in loads.Actions.Where<Platform.Analysis.StructuralActionData>(connections.HasCaseAndPoints))
                {
                    // Derived actions combine the source id (or their own id) with their key, so
                    // several actions derived from one source get distinct GUIDs.
                    string actionId = ld.Derived ? Gid(ld.SourceId ?? ld.Id, "structural-load:" + ld.Key) : Gid(ld.Id);
                    // Scales the value by 1000 along Direction. For example, value 2.5 with
                    // direction (0, 0, -1) gives (0, 0, -2500).
                    Vec3 force = ld.Direction * (ld.Value * 1000d);
                    string action;
                    switch (ld.Kind)
                    {
                        case "planar":
                            // A planar action needs at least three points to span a face; with
                            // fewer it is skipped and not counted.
                            if (ld.Points.Count < 3)
                            {
                                continue;
                            }

                            string planarForce = StepFile.Add("IFCSTRUCTURALLOADPLANARFORCE", "$", Step.R(force.X), Step.R(force.Y), Step.R(force.Z));
                            // A null Projected leaves the projection unset; true writes
                            // PROJECTED_LENGTH and false writes TRUE_LENGTH.
                            action = StepFile.Add("IFCSTRUCTURALPLANARACTION", actionId, "$", Step.S(ld.Name), "$", "$", origin, connections.WriteShapeDefinition("Face", ActionFace(ld.Points, ld.Holes)),
                                planarForce, Step.E("GLOBAL_COORDS"), "$", ld.Projected.HasValue ? Step.E(ld.Projected.GetValueOrDefault() ? "PROJECTED_LENGTH" : "TRUE_LENGTH") : "$", Step.E("CONST"));
                            break;
                        case "curve":
                            if (ld.Points.Count < 2)
                            {
                                continue;
                            }

                            // Each stretch is a piece of the load line, with the frame it lies on
                            // or null.
                            List<(Vec3, Vec3, Platform.Analysis.AFrame)> stretches = Stretches(analytical, ld);
                            for (int i = 0; i < stretches.Count; i++)
                            {
                                (Vec3 from, Vec3 to, Platform.Analysis.AFrame frame) = stretches[i];
                                // A single stretch keeps the action's id and name. With three
                                // stretches the names become "Load (1/3)" and so on, each with its
                                // own GUID.
                                string stretchId = stretches.Count == 1 ? actionId : Gid(actionId, $"stretch:{i}");
                                string linearForce = StepFile.Add("IFCSTRUCTURALLOADLINEARFORCE", "$", Step.R(force.X), Step.R(force.Y), Step.R(force.Z), "$", "$", "$");
                                string stretchEdge = StepFile.Add("IFCEDGE", StepFile.Add("IFCVERTEXPOINT", CartesianPoint(from)), StepFile.Add("IFCVERTEXPOINT", CartesianPoint(to)));
                                string curveAction = StepFile.Add("IFCSTRUCTURALCURVEACTION", stretchId, "$", Step.S(stretches.Count == 1 ? ld.Name : $"{ld.Name} ({i + 1}/{stretches.Count})"), "$", "$", origin, connections.WriteShapeDefinition("Edge", stretchEdge), linearForce, Step.E("GLOBAL_COORDS"), "$", "$", Step.E("CONST"));
                                // Curve stretches are counted and grouped here, one per stretch,
                                // because the loop ends with continue and skips the shared tail
                                // below.
                                actionCount++;
                                if (!actionsByCase.TryGetValue(ld.CaseId, out List<string>? stretchActions))
                                {
                                    stretchActions = (actionsByCase[ld.CaseId] = new List<string>());
                                }

                                stretchActions.Add(curveAction);
                                // A stretch on a known frame hangs on that frame's member.
                                // Otherwise Under is asked with a copy of the action narrowed to
                                // the stretch's two points.
                                string? stretchUnder = frame is not null ? memberOf[frame] : Under(analytical, ld with { Points = new ReadOnlyArray<Vec3>(new[] { from, to }) }, memberOf, shellOf);
                                if (stretchUnder != null)
                                {
                                    StepFile.Add("IFCRELCONNECTSSTRUCTURALACTIVITY", Gid(stretchId, "structural-under"), "$", "$", "$", stretchUnder, curveAction);
                                }
                            }

                            // Skips the shared tail, which would otherwise count and group the
                            // curve action a second time.
                            continue;
                        case "point":
                            string singleForce = StepFile.Add("IFCSTRUCTURALLOADSINGLEFORCE", "$", Step.R(force.X), Step.R(force.Y), Step.R(force.Z), "$", "$", "$");
                            // A point action uses only the first point.
                            action = StepFile.Add("IFCSTRUCTURALPOINTACTION", actionId, "$", Step.S(ld.Name), "$", "$", origin, connections.WriteShapeDefinition("Vertex", StepFile.Add("IFCVERTEXPOINT", CartesianPoint(ld.Points[0]))), singleForce, Step.E("GLOBAL_COORDS"), "$");
                            break;
                        // Unknown kinds are dropped without being counted or grouped.
                        default:
                            continue;
                    }

                    actionCount++;
                    if (!actionsByCase.TryGetValue(ld.CaseId, out List<string>? caseActions))
                    {
                        caseActions = (actionsByCase[ld.CaseId] = new List<string>());
                    }

                    caseActions.Add(action);
                    string? under = Under(analytical, ld, memberOf, shellOf);
                    if (under != null)
                    {
                        StepFile.Add("IFCRELCONNECTSSTRUCTURALACTIVITY", Gid(actionId, "structural-under"), "$", "$", "$", under, action);
                    }
                }

                foreach (KeyValuePair<string, List<string>> pair_3 in actionsByCase)
                {
                    string caseId = pair_3.Key;
                    List<string> caseActions = pair_3.Value;
                    // Assigns all of a case's actions to its load case in one relation.
                    StepFile.Add("IFCRELASSIGNSTOGROUP", Gid(caseId, "structural-actions"), "$", "$", "$", Step.L(caseActions), "$", connections.caseRef[caseId]);
                }

                foreach (Platform.Analysis.StructuralCombinationData lf in loads.Combinations)
                {
                    string combinationId = Gid(project.Id, "structural-combination:" + lf.Key);
                    string combination = StepFile.Add("IFCSTRUCTURALLOADGROUP", combinationId, "$", Step.S(lf.Name), Step.S(lf.Key), "$", Step.E("LOAD_COMBINATION"), Step.E("NOTDEFINED"), Step.E("NOTDEFINED"), "$", Step.S(lf.Kind));
                    loadGroups.Add(combination);
                    foreach ((string factorCase, double factor) in lf.Factors)
                    {
                        // Factors that name a case not written above are skipped.
                        if (connections.caseRef.TryGetValue(factorCase, out string? caseRef))
                        {
                            StepFile.Add("IFCRELASSIGNSTOGROUPBYFACTOR", Gid(combinationId, "factor:" + factorCase), "$", "$", "$", Step.L(caseRef), "$", combination, Step.R(factor));
                        }
                    }
                }
            }

            // LoadedBy is "$" when there are no cases and no combinations.
            string analysisModel = StepFile.Add("IFCSTRUCTURALANALYSISMODEL", Gid(project.Id, "structural-analysis-model"), "$", Step.S("Structural analysis model"), "$", "$", Step.E("LOADING_3D"), "$", (loadGroups.Count) > 0 ? Step.L(loadGroups) : "$", "$", origin);
            // The items group is written only when there is at least one node, frame or shell.
            if (items.Count > 0)
            {
                StepFile.Add("IFCRELASSIGNSTOGROUP", Gid(project.Id, "structural-items"), "$", "$", "$", Step.L(items), "$", analysisModel);
            }

            StepFile.Add("IFCRELSERVICESBUILDINGS", Gid(project.Id, "structural-services"), "$", "$", "$", analysisModel, Step.L(buildingRef));
            // The load counts are reported only when the loads service was present; actionCount
            // includes each curve stretch.
            Notes.Add($"Structural analysis view: {analytical.Nodes.Count} nodes, {analytical.Frames.Count} bars, {analytical.Shells.Count} shells" +
                      (loads != null ? $", {loads.Cases.Count} load cases, {actionCount} actions, {loads.Combinations.Count} combinations." : "; without the structural analysis module, no loads."));
            if (connections.eccentric > 0)
            {
                Notes.Add($"Structural analysis view: {connections.eccentric} eccentric bar ends written with their offsets (IfcRelConnectsWithEccentricity), each bar's edge ending at its own end.");
            }

            if (connections.releases.Count > 0)
            {
                Notes.Add($"Structural analysis view: {connections.releases.Count} bars with released ends (their connections' AppliedCondition).");
            }

            if (analytical.LeftOut.Count > 0)
            {
                // Reports how many source elements the analytical build did not take in.
                Notes.Add($"Structural analysis view: {analytical.LeftOut.Count} elements left out of the analytical model (as the JG Structures export says why).");
            }

            if (axialMembers.Count > 0)
            {
                Notes.Add($"Structural analysis view: {axialMembers.Count} rods and ties as pin-joined members (PIN_JOINED_MEMBER), pinned at their ends.");
            }
        }

        /// <summary>
        /// Builds a face for a planar load: an outer polyloop, optional hole loops, and a plane at
        /// the first outline point with its x-axis along the first outline edge. The outline needs
        /// at least two points.
        /// </summary>
        private string ActionFace(IReadOnlyList<Vec3> outline, IReadOnlyList<IReadOnlyList<Vec3>> holes)
        {
            Vec3 n = VecMath.NewellNormal(outline.ToList()).Normalized();
            // Writes a new polyloop with fresh cartesian points for each loop.
            string any(IReadOnlyList<Vec3> loop) => StepFile.Add("IFCPOLYLOOP", Step.L(loop.Select(CartesianPoint)));
            string plane = StepFile.Add("IFCPLANE", StepFile.Add("IFCAXIS2PLACEMENT3D", CartesianPoint(outline[0]), Dir3(n), Dir3((outline[1] - outline[0]).Normalized())));
            List<string> bounds = new List<string> { StepFile.Add("IFCFACEOUTERBOUND", any(outline), ".T.") };
            // Hole loops with fewer than three points are dropped, not written.
            bounds.AddRange(holes.Where<IReadOnlyList<Vec3>>(h => h.Count >= 3).Select<IReadOnlyList<Vec3>, string>(h => StepFile.Add("IFCFACEBOUND", any(h), ".T.")));
            return StepFile.Add("IFCFACESURFACE", Step.L(bounds), plane, ".T.");
        }
    }
}
