using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// Gas and fuel-oil bill of materials: pipes, bends and tees by material and diameter, wall sleeves and warning tape,
/// the nodes by role, and per system the installed consumption and heat output of its appliances.</summary>
public sealed class GasSchedule : IScheduleSource
{
    public string Kind => "mep-gas";
    public string Label => "Gas and fuel oil bill of materials";

    /// <summary>Length of a run along its centreline. Returns the total length, the length of the vertical segments
    /// (those without planar extent) and the planar length.</summary>
    public static (double Total, double Vertical, double Planar) Lengths(IModelView m, Entity run)
    {
        Runs.Setting set = Runs.SettingOf(m, run);
        // Each segment between consecutive centreline points adds to the total. Only segments with
        // almost no horizontal extent count as vertical.
        List<Vec3> pts = Runs.Centreline(m, run, set, out _);
        double total = 0, vert = 0, planar = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            Vec3 d = pts[i] - pts[i - 1];
            total += d.Length;
            double p = d.Xy.Length;
            planar += p;
            // A sloped segment adds its full horizontal length to planar and nothing to vertical,
            // so vertical plus planar can be less than total.
            if (p < 1e-6) vert += System.Math.Abs(d.Z);
        }
        return (total, vert, planar);
    }

    /// <summary>Bends: the centreline's inner points where the direction turns by more than 15°; a smaller turn is taken up
    /// by the straight pipe and is not counted. On a <b>polyethylene</b> run no bends are counted at all.</summary>
    public static int Bends(IModelView m, Entity run)
    {
        Runs.Setting set = Runs.SettingOf(m, run);
        // The check returns before the centreline is built, so polyethylene runs never report
        // bends.
        if (set.Material == "pe") return 0;
        List<Vec3> pts = Runs.Centreline(m, run, set, out _);
        int bends = 0;
        // Only inner points are checked, so a centreline with fewer than three points gives zero.
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            Vec3 a = pts[i] - pts[i - 1], b = pts[i + 1] - pts[i];
            // Zero-length segments are skipped because normalising them has no direction. Repeated
            // points therefore neither add a bend nor throw.
            if (a.Length < 1e-9 || b.Length < 1e-9) continue;
            // A dot product below cos 15° (about 0.966) means the turn is wider than 15°. A right
            // angle gives a dot of 0 and is counted.
            if (Vec3.Dot(a.Normalized(), b.Normalized()) < System.Math.Cos(15.0 * System.Math.PI / 180))
                bends++;
        }
        return bends;
    }

    /// <summary>Nodes of a system: the system's own nodes and the nodes the system's runs end at.
    /// The set is kept by Id.</summary>
    public static List<Entity> NodesOf(IModelView m, Entity system)
    {
        List<Entity> list = [.. Nodes.Of(m, system.Id)];
        // Seeding the set with the system's own nodes keeps a run end that is already listed from
        // being added a second time.
        HashSet<string> seen = [.. list.Select(n => n.Id)];
        foreach (Entity r in Runs.Of(m, system.Id))
            foreach (string side in new[] { "start", "end" })
                if (Runs.EndOf(m, r, side)?.NodeId is { } nid && seen.Add(nid) && m.Get(nid) is { } nd && Nodes.IsNode(nd)) list.Add(nd);
        return list;
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        IModelView m = q.Model;
        List<IReadOnlyList<string>> rows = [];
        foreach (Entity system in Systems.All(m).Where(s => Services.IsFuel(Systems.Service(s))).OrderBy(s => s.Name))
        {
            string service = Systems.Service(system);
            SystemDefaults sd = Systems.Of(system);
            // Only gas systems get the gas type and pressure in their name. Any value other than
            // "lpg" or "medium" reads as natural gas or low pressure.
            string name = service == "gas"
                ? $"{system.Name} ({(sd.Gas == "lpg" ? "LPG" : "natural gas")}, {(sd.Pressure == "medium" ? "medium" : "low")} pressure)"
                : system.Name;
            void Run(string group, string item, string material, string size, double qty, string unit,
                string format = "0.##") => rows.Add([name, group, item, material, size,
                    Fmt(qty, format), unit]);
            System.Collections.Generic.List<Entity> lines = [.. Runs.Of(m, system.Id)];
            // Pipes by material and diameter; bends and tees are summed over the runs of the same diameter and material.
            foreach (IGrouping<(string mat, double d), Entity> g in lines.GroupBy(r =>
                         (mat: Runs.SettingOf(m, r).Material ?? "", d: System.Math.Round(Runs.SettingOf(m, r).Size * 1000.0))).OrderBy(g => g.Key.mat).ThenBy(g => g.Key.d))
            {
                string matLabel = RunMaterials.Get(g.Key.mat)?.Label ?? g.Key.mat;
                string size = Fmt(g.Key.d, "0");
                double L = 0, Lt = 0;
                int bends = 0, tees = 0;
                foreach (Entity r in g)
                {
                    // A paired run counts twice for length, risers, bends and tees; 12 m with 3
                    // bends becomes 24 m and 6 bends.
                    int uplifts = Runs.SettingOf(m, r).Pair ? 2 : 1; // a pair is two pipes
                    (double total, double vertical, _) = Lengths(m, r);
                    L += total * uplifts;
                    Lt += vertical * uplifts;
                    bends += Bends(m, r) * uplifts;
                    tees += Runs.BranchesOf(m, r.Id).Count() * uplifts;
                }
                Run("Pipes", "Pipe", matLabel, size, L, "m");
                if (Lt > 1e-6) Run("Pipes", "of which risers", matLabel, size, Lt, "m");
                if (bends > 0) Run("Fittings", "Bend", matLabel, size, bends, "pcs", "0");
                if (tees > 0) Run("Fittings", "Tee", matLabel, size, tees, "pcs", "0");
            }
            // Sleeves are grouped by their own diameter in millimetres, not by the pipe size.
            // Every sleeve is listed as steel.
            foreach (IGrouping<double, Sleeves.Sleeve> g in lines.SelectMany(r => Sleeves.Of(m, r, Runs.SettingOf(m, r),
                         Runs.Centreline(m, r, Runs.SettingOf(m, r), out _))).GroupBy(s => System.Math.Round(s.Diameter * 1000.0)).OrderBy(g => g.Key))
                Run("Fittings", "Wall sleeve", "Steel", Fmt(g.Key, "0"), g.Count(), "pcs", "0");
            // The tape is used only where the attribute is the JSON boolean true, and it covers
            // only planar length, so vertical risers add none.
            double warn = lines.Where(r => (r.Attrs["warningTape"] as JsonValue)?.TryGetValue<bool>(out bool on) == true && on)
                                    .Sum(r => Lengths(m, r).Planar);
            if (warn > 1e-6) Run("Pipes", "Warning tape", "", "", warn, "m");
            double consumption = 0, watts = 0;
            // Nodes by role and flue type: an endpoint with consumption is an appliance, inline and rise roles are fittings
            // and valves, the rest is equipment; the appliances add up the installed consumption and heat output.
            foreach (IGrouping<(string role, string flue), (Entity n, Role r)> g in NodesOf(m, system).Select(n => (n, r: Nodes.RoleOf(n)!))
                         .GroupBy(x => (x.r.Id, Nodes.Flue(x.n, x.r))).OrderBy(g => g.First().r.Label))
            {
                Role role = g.First().r;
                // Only the group's first node is checked for consumption, and the whole group then
                // takes that classification.
                bool appliance = role.KindIn(service) == "endpoint" && Nodes.Consumption(g.First().n, role) > 0;
                Run(appliance ? "Appliances" : role.KindIn(service) is "inline" or "rise" ? "Fittings and valves" : "Equipment",
                    role.Label + (appliance ? g.Key.flue is { } t ? $" (type {t})" : "" : ""),
                    "", "", g.Count(), "pcs", "0");
                if (!appliance) continue;
                foreach ((Entity n, Role r) in g)
                {
                    consumption += Nodes.Consumption(n, r);
                    // A node's own duty replaces the role's default; the total is in watts and is
                    // shown in kW, so 24000 W prints as 24.
                    watts += n.NumOrNull("duty") ?? r.Duty;
                }
            }
            // Both totals are shown only when consumption is positive, so heat output from
            // appliances without consumption is never shown.
            if (consumption > 0)
            {
                // Fuel-oil consumption is in litres per hour and gas in cubic metres per hour; the
                // two are never added together across systems.
                Run("Appliances", "Installed consumption", "", "", consumption, service == "fuelOil" ? "L/h" : "m³/h");
                Run("Appliances", "Installed heat output", "", "", watts / 1000.0, "kW", "0.#");
            }
        }
        return new ScheduleGrid(Label, ["System", "Group", "Item", "Material", "Size (mm)", "Quantity", "Unit"], rows, null);
    }

    internal static string Fmt(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);
}
