using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Model;
using System.IO;
using Zensaren.Platform;
using Zensaren.Geometry;

namespace Zensaren.Ifc {
/// <summary>IFC STEP writer.</summary>
public static partial class IfcExport {

	/// <summary>One STEP output pass for a published model.</summary>
	private sealed partial class Writer {

		/// <summary>Writes distribution ports, the connections between them, and distribution systems.</summary>
		/// <remarks>
		/// Each port of a written element with a placement becomes one IfcDistributionPort, placed relative to its element with Z along the port direction.<br/>
		/// <br/>
		/// A flow direction other than SOURCE, SINK, or SOURCEANDSINK is written as NOTDEFINED.<br/>
		/// <br/>
		/// Systems are written after the ports and their connections.<br/>
		/// </remarks>
		private void Network() {
			var nets = session.Catalog.All<IIfcNetwork>();
			if (nets.Count == 0) return;
			var port = new Dictionary<(string, string), string>();
			foreach (var (id, gid) in written.ToList()) {
				var e = modelView.Get(id);
				if (e == null || !placeOf.TryGetValue(id, out var pl)) continue;
				var ports = new List<string>();
				foreach (var ps in nets) foreach (var p in ps.PortsOf(modelView, e)) {
					// The key is the element id together with the port key. The first network to
					// give a port wins, so a port offered by several networks is written once.
					if (port.ContainsKey((id, p.Key))) continue;
					// A port with no usable direction points up along Z, so its placement axis is
					// never a zero vector.
					var d = p.Dir.Length > 1e-9 ? p.Dir : new Vec3(0, 0, 1);
					var zx = d.Normalized();
					// The reference X axis is the world Z crossed with the port direction. For a
					// vertical port this cross product is near zero, so world X is used instead.
					var rx = Vec3.Cross(new Vec3(0, 0, 1), zx);
					var xx = rx.Length > 1e-6 ? rx.Normalized() : new Vec3(1, 0, 0);
					var plc = StepFile.Add("IFCLOCALPLACEMENT", new[] {
						pl.Item1,
						StepFile.Add("IFCAXIS2PLACEMENT3D", new[] {
							StepFile.Add("IFCCARTESIANPOINT", new[] { Step.L(new[] { Step.R(p.At.X), Step.R(p.At.Y), Step.R(p.At.Z - pl.Item2) }) }),
							StepFile.Add("IFCDIRECTION", new[] { Step.L(new[] { Step.R(zx.X), Step.R(zx.Y), Step.R(zx.Z) }) }),
							StepFile.Add("IFCDIRECTION", new[] { Step.L(new[] { Step.R(xx.X), Step.R(xx.Y), Step.R(xx.Z) }) })
						})
					});
					var dp = StepFile.Add("IFCDISTRIBUTIONPORT", new[] {
						Gid(id, "port/" + p.Key), "$", Step.S(p.Key), "$", "$", plc, "$",
						Step.E(p.Flow is "SOURCE" or "SINK" or "SOURCEANDSINK" ? p.Flow : "NOTDEFINED"),
						Step.E(p.Kind.Length > 0 ? p.Kind : "NOTDEFINED"),
						Step.E(p.SystemType.Length > 0 ? p.SystemType : "NOTDEFINED")
					});
					port[(id, p.Key)] = dp;
					ports.Add(dp);
				}
				// A single nesting relation per element holds all of its ports, and only when at
				// least one was written.
				if (ports.Count > 0) StepFile.Add("IFCRELNESTS", new[] { Gid(id, "ports"), "$", "$", "$", gid, Step.L(ports) });
			}
			foreach (var ps in nets) {
				foreach (var c in ps.Connections(modelView)) {
					// A connection is written only when both ends were written as ports in the
					// loop above, so the port loop must come first.
					if (port.TryGetValue((c.ElementA, c.PortA), out var a) && port.TryGetValue((c.ElementB, c.PortB), out var b))
						StepFile.Add("IFCRELCONNECTSPORTS", new[] { Gid(c.ElementA, "connects/" + c.PortA + "/" + c.ElementB + "/" + c.PortB), "$", "$", "$", a, b, "$" });
				}
				foreach (var sys in ps.Systems(modelView)) {
					// Members that were never written are dropped. A system with no written
					// members still gets its group and its service relation, but the member
					// assignment is left out.
					var members = sys.Members.Where(written.ContainsKey).Select(x => written[x]).ToList();
					var sysStep = StepFile.Add("IFCDISTRIBUTIONSYSTEM", new[] {
						Gid(sys.Id), "$", Step.S(sys.Name), "$", "$", "$", Step.E(sys.Predefined.Length > 0 ? sys.Predefined : "NOTDEFINED")
					});
					if (members.Count > 0)
						StepFile.Add("IFCRELASSIGNSTOGROUP", new[] { Gid(sys.Id, "members"), "$", "$", "$", Step.L(members), "$", sysStep });
					StepFile.Add("IFCRELSERVICESBUILDINGS", new[] { Gid(sys.Id, "serves"), "$", "$", "$", sysStep, Step.L(new[] { buildingRef }) });
				}
			}
		}

		/// <summary>Writes the remaining IFC relationships that are known only after all entities have been written.</summary>
		private void Finish() {
			// building systems: one per system with written members, each serving the building.
			foreach (var ps in session.Catalog.All<IIfcSystems>())
				foreach (var sys in ps.Systems(modelView)) {
					var members = sys.Members.Where(written.ContainsKey).Select(x => written[x]).ToList();
					// A building system is written only when it has at least one written member.
					if (members.Count == 0) continue;
					var id = StepFile.Add("IFCBUILDINGSYSTEM", new[] { Gid(sys.Id), "$", Step.S(sys.Name), "$", "$", Step.E(sys.Predefined.Length > 0 ? sys.Predefined : "NOTDEFINED"), "$" });
					StepFile.Add("IFCRELASSIGNSTOGROUP", new[] { Gid(sys.Id, "members"), "$", "$", "$", Step.L(members), "$", id });
					StepFile.Add("IFCRELSERVICESBUILDINGS", new[] { Gid(sys.Id, "serves"), "$", "$", "$", id, Step.L(new[] { buildingRef }) });
					if (sys.Properties.Count > 0) Define(id, StepFile.Add("IFCPROPERTYSET", new[] { Gid(sys.Id, "pset"), "$", Step.S(sys.PropertySet), "$", Step.L(sys.Properties.Select(x => Single(x.Item1, Step.Typed("IFCLABEL", Step.S(x.Item2)), null)).ToArray()) }), Gid(sys.Id, "pset-rel"));
				}
			// connections: one per confirmed connection, realized by its IfcElement.
			foreach (var ps in session.Catalog.All<IIfcConnections>())
				foreach (var c in ps.Connections(modelView)) {
					// All three elements must have been written, otherwise the connection is left
					// out.
					if (!written.TryGetValue(c.Realizing, out var realizing) || !written.TryGetValue(c.Relating, out var relating) || !written.TryGetValue(c.Related, out var related)) continue;
					StepFile.Add("IFCRELCONNECTSWITHREALIZINGELEMENTS", new[] { Gid(c.Realizing, "connects/" + c.Relating + "/" + c.Related), "$", Step.S(c.Type), "$", "$", relating, related, Step.L(new[] { realizing }), Step.S(c.Type) });
				}
			// Groups: one per group with written members, assigned its members.
			foreach (var g in Groups.All(modelView)) {
				// A group that a filter skips is left out.
				if (filters.Any(x => x.SkipsGroup(modelView, g))) continue;
				// Only written members count, and a group whose members were all left out is not
				// written at all.
				var members = Groups.MembersOf(modelView, g.Id).Where(written.ContainsKey).Select(x => written[x]).ToList();
				if (members.Count > 0) {
					var id = StepFile.Add("IFCGROUP", new[] { Gid(g.Id), "$", Step.S(g.Name), "$", "$" });
					StepFile.Add("IFCRELASSIGNSTOGROUP", new[] { Gid(g.Id, "members"), "$", "$", "$", Step.L(members), "$", id });
					if (Components.InstanceOf(modelView, g) is var inst && inst.HasValue) {
						// The property set name depends on the seventh item of the instance. The
						// same name is used in the set's Gid, so the two must stay in step.
						var set = inst.Value.Item7 ? UnitSetName : ComponentSetName;
						Define(id, StepFile.Add("IFCPROPERTYSET", new[] { Gid(g.Id, set), "$", Step.S(set), "$", Step.L(new[] {
							Single("Type", Step.Typed("IFCLABEL", Step.S(inst.Value.Item1.Name)), null),
							Single("TypeId", Step.Typed("IFCIDENTIFIER", Step.S(inst.Value.Item1.Id)), null),
							Single("X", Step.Typed("IFCLENGTHMEASURE", Step.R(inst.Value.Item2)), null),
							Single("Y", Step.Typed("IFCLENGTHMEASURE", Step.R(inst.Value.Item3)), null),
							Single("Z", Step.Typed("IFCLENGTHMEASURE", Step.R(inst.Value.Item4)), null),
							Single("Degrees", Step.Typed("IFCREAL", Step.R(inst.Value.Item5)), null),
							Single("Mirrored", Step.Typed("IFCBOOLEAN", inst.Value.Item6 ? ".T." : ".F."), null)
						})}), Gid(g.Id, "unit-rel"));
					}
				}
			}
			// Each occurrence points at the element-type entity it was placed from.
			foreach (var (id, typeMember) in types)
				StepFile.Add("IFCRELDEFINESBYTYPE", new[] { Gid(id, "defines"), "$", "$", "$", Step.L(typeMember.Item2), typeMember.Item1 });
			// Material assignments: one per material use, with the elements using it.
			foreach (var (id, members) in materialUses)
				StepFile.Add("IFCRELASSOCIATESMATERIAL", new[] { Gid(id, "associates"), "$", "$", "$", Step.L(members), Material(id) });
			// The constituent set of one element occurrence, with its element assignment.
			foreach (var (set, rel, parts) in constituentSets.Values)
				StepFile.Add("IFCRELASSOCIATESMATERIAL", new[] { rel, "$", "$", "$", Step.L(parts), set });
			// Classifications are written before the deferred fills, joins and resources that
			// follow.
			Classified();
			// Fill relations held back until every opening was written.
			foreach (var r in pendingFills)
				if (written.TryGetValue(r.Relating, out var host) && r.Related.Count > 0 && written.TryGetValue(r.Related[0], out var filled))
					StepFile.Add("IFCRELFILLSELEMENT", new[] { Gid(r.Id), "$", "$", "$", host, filled });
			// Fills whose relation id and opening are already known.
			foreach (var (relId, relating, filled) in pendingKeptFills)
				if (written.TryGetValue(filled, out var host))
					StepFile.Add("IFCRELFILLSELEMENT", new[] { relId, "$", "$", "$", relating, host });
			// Path joins: one per join, naming both ends and both connections.
			foreach (var r in modelView.Relations.Where(r => r.Class == "IfcRelConnectsPathElements")) {
				// Only the first related element is used as the second end of the join.
				if (r.Related.Count > 0 && written.TryGetValue(r.Relating, out var a) && written.TryGetValue(r.Related[0], out var b))
					StepFile.Add("IFCRELCONNECTSPATHELEMENTS", new[] { Gid(r.Id), "$", Step.S((string?)r.Attrs?["kind"]), Step.S(Joins.Stops(r) ? "stopsOn" : (string?)r.Attrs?["style"]), "$", a, b, "()", "()", Step.E(Connection((string?)r.Attrs?["relatedConnection"])), Step.E(Connection((string?)r.Attrs?["relatingConnection"])) });
			}
			// Construction resources: one per element with a resource kind, assigned to that element.
			foreach (var e in modelView.Entities) {
				// Elements that were not written get no resource, host or peer relations.
				if (!written.TryGetValue(e.Id, out var step)) continue;
				if (e.Str("resource") is { Length: > 0 } kind) {
					// IFC's user-defined type leaves its PredefinedType open.
					var formwork = kind is "FORMWORK" or "ASSEMBLY";
					var id = StepFile.Add("IFCCONSTRUCTIONPRODUCTRESOURCE", new[] { Gid(e.Id, "resource"), "$", Step.S(e.Name), "$",
						Step.S(formwork ? null : kind), "$", "$", "$", "$", "$", Step.E(formwork ? kind : "USERDEFINED") });
					StepFile.Add("IFCRELASSIGNSTOPRODUCT", new[] { Gid(e.Id, "resource-rel"), "$", "$", "$", Step.L(new[] { id }), "$", step });
				}
				// An element with a written host is connected to it.
				if (e.Str("host") is { } hostId && written.TryGetValue(hostId, out var hostStep))
					StepFile.Add("IFCRELCONNECTSELEMENTS", new[] { Gid(e.Id, "host-rel"), "$", Step.S(e.Str("hostRelation") ?? "Formwork"), "$", "$", hostStep, step });
				foreach (var (kindClass, key, name) in Connections) {
					// A peer relation applies only to elements of the listed class whose peer was
					// written, and the peer is the relating side.
					if (e.Class != kindClass || e.Str(key) is not { } peerId || !written.TryGetValue(peerId, out var peerStep)) continue;
					StepFile.Add("IFCRELCONNECTSELEMENTS", new[] { Gid(e.Id, key + "-rel"), "$", Step.S(name), "$", "$", peerStep, step });
				}
			}
			// Covered elements are grouped by the element they cover and ordered by its id with
			// ordinal comparison, which keeps the output order the same from run to run.
			foreach (var host in modelView.Entities.Where(e => e.Str("covers") is { } s && written.ContainsKey(e.Id) && written.ContainsKey(s)).GroupBy(e => e.Str("covers")).OrderBy(g => g.Key!, StringComparer.Ordinal))
				StepFile.Add("IFCRELCOVERSBLDGELEMENTS", new[] { Gid(host.Key!, "covers"), "$", "$", "$", written[host.Key!], Step.L(host.Select(e => written[e.Id])) });
			// Void joins were deferred until written could resolve both real elements.
			if (options.Ifc43)
				foreach (var (r, relating, related) in pendingVoids)
					if (modelView.Get(related)?.Class == "IfcEarthworksCut" && written.TryGetValue(relating, out var a) && written.TryGetValue(related, out var b))
						StepFile.Add("IFCRELVOIDSELEMENT", new[] { Gid(r.Id), "$", "$", "$", a, b });
			// Spatial elements with no contained children get no containment relation.
			foreach (var (sp, kids) in contained.Where(c => c.Value.Count > 0)) {
				// One containment per spatial element, the spatial element holding it.
				StepFile.Add("IFCRELCONTAINEDINSPATIALSTRUCTURE", new[] { SpatialGid(refIdOf[sp], "IfcRelContainedInSpatialStructure", null, refIdOf[sp], "contains"), "$", "$", "$", Step.L(kids), sp });
			}
			foreach (var (sp, sps) in spaces) {
				// One aggregate per spatial element, holding its spaces.
				StepFile.Add("IFCRELAGGREGATES", new[] { Gid(refIdOf.GetValueOrDefault(sp) ?? project.Id, "aggregates/spaces"), "$", "$", "$", sp, Step.L(sps) });
			}
		}

		/// <summary>Writes one IfcDateTime literal.</summary>
		private static string IfcDateTime(DateTime d) => Step.S(d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));

		/// <summary>Writes one IfcDate literal.</summary>
		private static string IfcDate(DateOnly d) => Step.S(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

		/// <summary>Writes one IfcTime literal.</summary>
		private static string IfcTime(TimeOnly t) => Step.S(t.ToString("HH:mm:ss", CultureInfo.InvariantCulture));

		/// <summary>Writes one relative IfcDuration literal.</summary>
		/// <remarks>A non-positive or non-finite day length falls back to eight hours.
		/// Fractional days carry through as hours so long activities keep their length.</remarks>
		internal static string IfcDuration(double days, double hoursPerDay = 8) {
			// Writing the test negated also catches NaN, which fails every comparison, so a NaN
			// day length falls back to eight hours as well.
			if (!(hoursPerDay > 0) || !double.IsFinite(hoursPerDay)) hoursPerDay = 8;
			// A non-finite day count is written as a zero duration, "P0D".
			if (!double.IsFinite(days)) days = 0;
			// The sign goes in front of the whole literal and the body is built from the
			// magnitude.
			var sign = days < 0 ? "-" : "";
			days = Math.Abs(days);
			var whole = Math.Floor(days);
			// The fraction of a day is turned into hours and rounded to three places; 2.5 days at
			// 8 hours a day gives "P2DT4H", and -1.25 days gives "-P1DT2H".
			var fraction = Math.Round((days - whole) * hoursPerDay, 3);
			// Carrying a rounded-up fraction into the day count keeps the literal unambiguous.
			if (fraction >= hoursPerDay) { whole++; fraction = 0; }
			// A zero fraction leaves the hours part out, so whole days are written as "P{n}D"
			// only.
			var body = fraction > 0
				? $"P{whole:0}DT{fraction.ToString(CultureInfo.InvariantCulture)}H"
				: $"P{whole:0}D";
			return Step.S(sign + body);
		}
	}
}
}
