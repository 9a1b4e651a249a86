using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The MEP module's <see cref="IIfcNetwork"/>. Ports are each node's ports, plus each
/// run's free ends and branch tees. Connections link run ends to a node's port or to a host
/// run's tee. Systems group each system's nodes and runs by service.</summary>
public sealed class MepNetwork : IIfcNetwork
{
	/// <summary>The node's ports, each with its declared service. For a run, the two free ends
	/// are keyed `start`/`end` (flow in/out) and carry the run's service. A run carrying branch
	/// tees also reports each tee as a port, keyed `tee:{BranchId}`.</summary>
	public IEnumerable<IfcPort> PortsOf(IModelView m, Entity e)
	{
		if (Nodes.IsNode(e))
		{
			// A node without a system id looks up the empty id, so its `"*"` ports fall back to
			// heating.
			var sys = m.Get(e.Str("systemId") ?? "");
			var svc = sys is null ? null : Zensaren.Mep.Systems.Service(sys);
			foreach (var np in Nodes.Ports(m, e))
			{
				// A port marked `"*"` takes the node's system service (heating when there is
				// none); a port that declares its own service keeps it.
				var portService = np.Port.Service == "*" ? svc ?? "heating" : np.Port.Service;
				yield return new IfcPort(np.Port.Key, np.At, np.Dir, FlowOf(np.Port.Flow),
					KindOf(portService),
					SystemTypeOf(portService));
			}
		}
		else if (Runs.IsRun(e))
		{
			var sys = Runs.SystemOf(m, e);
			// A run outside any system reports as heating, the same default as a node port marked
			// `"*"`.
			var service = sys is not null ? Zensaren.Mep.Systems.Service(sys) : "heating";
			var line = Runs.Centreline(m, e, Runs.SettingOf(m, e), out _);
			// A centreline of fewer than two points has no direction, so no end ports are
			// reported, though tees still are.
			if (line.Count >= 2)
			{
				// The start port faces back out of the run, from the second point toward the
				// first, and takes flow in; the end port faces forward and sends flow out.
				yield return new IfcPort("start", line[0], (line[0] - line[1]).Normalized(),
					"SINK", KindOf(service), SystemTypeOf(service));
				yield return new IfcPort("end", line[^1], (line[^1] - line[^2]).Normalized(),
					"SOURCE", KindOf(service), SystemTypeOf(service));
			}
			// One port per branch tee: at the tee's centreline point, along the branch's axis.
			var z = line.Count > 0 ? line[0].Z : Nodes.StoreyZ(m, e) + Runs.SettingOf(m, e).Elevation;
			foreach (var (branch, station) in Runs.BranchesOf(m, e.Id))
			{
				var (at, _, tangent) = Pipes.AtStation(Runs.Points(e), station);
				// The branch axis points away from the host at the tee; a branch without two
				// points stands square to the host.
				var pts = Runs.Points(branch);
				var side = Runs.EndOf(m, branch, "start")?.RunId == e.Id ? "start" : "end";
				// A branch joined at its start points from its first point toward its second; one
				// joined at its end points from its last point back toward the one before, so the
				// axis always leaves the host. The fallback turns the host tangent a quarter turn.
				var axis = pts.Count >= 2 ? side == "start" ? pts[1] - pts[0] : pts[^2] - pts[^1] : new Vec2(-tangent.Y, tangent.X);
				yield return new IfcPort($"tee:{branch.Id}", new Vec3(at.X, at.Y, z),
					new Vec3(axis.X, axis.Y, 0).Normalized(), "SOURCE", KindOf(service), SystemTypeOf(service));
			}
		}
	}

	/// <summary>Run-end links: an end joined to a node ports to that node's port, and an end
	/// joined to another run ports to that run's tee for it.</summary>
	public IEnumerable<IfcPortConnection> Connections(IModelView m)
	{
		foreach (var r in Runs.All(m))
			foreach (var key in new[] { "start", "end" })
				if (Runs.EndOf(m, r, key) is { } end)
					if (end.NodeId is not null)
						yield return new IfcPortConnection(r.Id, key, end.NodeId, end.Port ?? "");
					else if (end.RunId is not null)
						yield return new IfcPortConnection(r.Id, key, end.RunId,
							$"tee:{r.Id}");
	}

	/// <summary>One group per system, holding its nodes and runs.</summary>
	public IEnumerable<IfcSystemGroup> Systems(IModelView m) => Zensaren.Mep.Systems.All(m).Select(s =>
		new IfcSystemGroup(s.Id, s.Name, SystemTypeOf(Zensaren.Mep.Systems.Service(s)),
			[..Nodes.Of(m, s.Id).Select(n => n.Id), ..Runs.Of(m, s.Id).Select(r => r.Id)]));

	private static string FlowOf(Flow flow) =>
		flow switch { Flow.In => "SINK", Flow.Out => "SOURCE", _ => "SOURCEANDSINK" };

	/// <summary>A service's connector kind in the standard's vocabulary
	/// (`IfcConnectorType`): `CABLE` for the cable services, `DUCT` for an air run,
	/// otherwise `PIPE`.</summary>
	public static string KindOf(string service) =>
		Services.IsCable(service) ? "CABLE" : Services.IsAir(service) ? "DUCT" : "PIPE";

	/// <summary>The service's `IfcSystemTypeEnum` value, or `USERDEFINED` for a service
	/// that has none.</summary>
	public static string SystemTypeOf(string service) => service switch
	{
		"heating" => "HEATING",
		"coldWater" => "DOMESTICCOLDWATER",
		"hotWater" => "DOMESTICHOTWATER",
		"drainage" => "WASTEWATER",
		"supplyAir" => "VENTILATION",
		"extractAir" => "EXHAUST",
		"electrical" => "ELECTRICAL",
		"gas" => "GAS",
		"fuelOil" => "FUEL",
		"fireAlarm" or "fireWater" => "FIREPROTECTION",
		_ => "USERDEFINED"
	};
}

/// <summary>The MEP equipment schedule: one row per node of each system, with systems
/// sorted by name and nodes sorted by name within each system. The role columns are also
/// registered as derived fields, so the schedule filter grammar covers them like any
/// property (`mepRole eq appliance`).</summary>
public sealed class MepEquipmentSchedule : IScheduleSource
{
	public string Kind => "mep-equipment";
	public string Label => "MEP equipment schedule";

	/// <summary>
	/// An explicit duty on the node wins over the role's default; a missing duty counts as 0, which
	/// the columns show as blank.
	/// </summary>
	static double Duty(Entity n) => n.NumOrNull("duty") ?? Nodes.RoleOf(n)?.Duty ?? 0;

	/// <summary>Registers the role, system, duty and duty-unit derived fields on each node
	/// class. Also registers the shipped equipment schedule template.</summary>
	public static void RegisterTemplate(IModuleRegistry r)
	{
		// The role's equipment columns; they stay blank outside a node in a system.
		foreach (var cls in Nodes.Classes)
		{
			DerivedFields.Add(cls, new DerivedField("mepRole", "MEP: role",
				(_, n) => Sys(_, n) is null ? null : Nodes.RoleOf(n)?.Label ?? n.Str("role")));
			DerivedFields.Add(cls, new DerivedField("mepSystem", "MEP: system",
				(m, n) => Sys(m, n)?.Name));
			// Duty is written with at most two decimals in invariant culture, e.g. 12.345 becomes
			// "12.35", so the filter compares the same text in any locale.
			DerivedFields.Add(cls, new DerivedField("mepDuty", "MEP: duty",
				(_, n) => Sys(_, n) is null || Duty(n) <= 0 ? null
					: Duty(n).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
			DerivedFields.Add(cls, new DerivedField("mepDutyUnit", "MEP: duty's unit",
				(_, n) => Sys(_, n) is null || Duty(n) <= 0 ? null : Nodes.RoleOf(n)?.DutyUnit));
		}
		// The shipped schedule template: the node classes that have a system, sorted by
		// system then name, with totals.
		r.Service(ShippedScheduleTemplate.Of("mep-equipment", "MEP equipment schedule",
			"mep-equipment",
			new System.Text.Json.Nodes.JsonObject
			{
				["filter"] = new System.Text.Json.Nodes.JsonObject
				{
					["classes"] = new System.Text.Json.Nodes.JsonArray(
						Nodes.Classes.Select(c => (System.Text.Json.Nodes.JsonNode)c).ToArray()),
					["conditions"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
					{
						["field"] = "mepSystem", ["op"] = "exists"
					})
				},
				["sort"] = new System.Text.Json.Nodes.JsonArray("mepSystem", "name"),
				["totals"] = "always",
				["columns"] = System.Text.Json.Nodes.JsonNode.Parse("""
					[
					  { "field": "name", "heading": "Name", "aggregate": "first" },
					  { "field": "mepRole", "heading": "Role", "aggregate": "first" },
					  { "field": "mepSystem", "heading": "System", "aggregate": "first" },
					  { "field": "storey.name", "heading": "Storey", "aggregate": "first" },
					  { "field": "mepDuty", "heading": "Duty", "aggregate": "rows" },
					  { "field": "mepDutyUnit", "heading": "Unit", "aggregate": "first" }
					]
					""")!,
			}.ToJsonString()));
	}

	/// <summary>The node's distribution system. This is null when the entity is not a node
	/// or has no such system; the role fields stay blank for it.</summary>
	internal static Entity? Sys(IModelView m, Entity n) =>
		Nodes.IsNode(n) && m.Get(n.Str("systemId") ?? "") is { } s && s.Class == "IfcDistributionSystem"
			? s : null;

	public ScheduleGrid Grid(IQueryContext q)
	{
		var m = q.Model;
		var rows = new List<IReadOnlyList<string>>();
		foreach (var s in Zensaren.Mep.Systems.All(m).OrderBy(s => s.Name))
			foreach (var n in Nodes.Of(m, s.Id).OrderBy(n => n.Name))
			{
				var role = Nodes.RoleOf(n);
				var duty = n.NumOrNull("duty") ?? role?.Duty ?? 0;
				rows.Add([n.Name, role?.Label ?? n.Str("role") ?? "", s.Name,
					Spatial.StoreyOf(m, n.Id)?.Name ?? "",
					duty > 0 ? duty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "",
					duty > 0 ? role?.DutyUnit ?? "" : ""]);
			}
		// The takeoff closes with the grand count.
		if (rows.Count > 0) rows.Add(["Total", "", "", "", rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "pcs"]);
		return new ScheduleGrid(Label, ["Name", "Role", "System", "Storey", "Duty", "Unit"], rows);
	}
}

/// <summary>The MEP run schedule. It lists each run's size, pipe count, centreline length
/// and pipe length. A 2-pipe run counts its length twice in the pipe-length column.</summary>
public sealed class MepRunSchedule : IScheduleSource
{
	public string Kind => "mep-runs";
	public string Label => "MEP run schedule";

	public static double Length(IModelView m, Entity run, Runs.Setting s)
	{
		var line = Runs.Centreline(m, run, s, out _);
		var len = 0.0;
		// The length sums the straight segments of the centreline; a line with fewer than two
		// points gives 0.
		for (var i = 1; i < line.Count; i++) len += (line[i] - line[i - 1]).Length;
		return len;
	}

	public ScheduleGrid Grid(IQueryContext q)
	{
		var m = q.Model;
		var rows = new List<IReadOnlyList<string>>();
		double total = 0, pairTotal = 0;
		foreach (var s in Zensaren.Mep.Systems.All(m).OrderBy(s => s.Name))
			foreach (var r in Runs.Of(m, s.Id).OrderBy(r => r.Name))
			{
				var setting = Runs.SettingOf(m, r);
				var len = Length(m, r, setting);
				total += len;
				// A 2-pipe run adds its length twice, e.g. a 10 m paired run gives 10 to the
				// length total and 20 to the pipe-length total.
				pairTotal += setting.Pair ? 2 * len : len;
				rows.Add([r.Name, s.Name, Spatial.StoreyOf(m, r.Id)?.Name ?? "",
					(setting.Size * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
					setting.Pair ? "2" : "1",
					len.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
					(setting.Pair ? 2 * len : len).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
					RunMaterials.Get(setting.Material)?.Label ?? setting.Material ?? ""]);
			}
		if (rows.Count > 0) rows.Add(["Total", "", "", "", "", total.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
			pairTotal.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), ""]);
		return new ScheduleGrid(Label, ["Name", "System", "Storey", "Size (mm)", "Pipes", "Length (m)", "Pipe length (m)", "Material"], rows);
	}
}
