using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// Fire-protection bill of materials — hydrant mains, sprinkler systems, alarm wiring.
/// Nodes are grouped by their role, so <b>every row is an item</b> with its count; pipes are grouped by material and diameter
/// with their bends and tees. An alarm system lists the loop cable instead of pipes and, per control panel, whether its loop is closed.
/// Applicability: <see cref="Services.IsFire"/> on the system's service.</summary>
public sealed class FireSchedule : IScheduleSource
{
    public string Kind => "mep-fire";
    public string Label => "Fire protection bill of materials";

    public ScheduleGrid Grid(IQueryContext q)
    {
        IModelView m = q.Model;
        List<IReadOnlyList<string>> rows = [];
        void Run(Entity system, string group, string item, string material, string size, double qty, string unit,
            string format = "0.##") => rows.Add([system.Name, group, item, material, size,
                Fmt(qty, format), unit]);
        // Systems are ordered by name so the rows come out in a stable order; the nodes, pipe
        // groups and panels under each system are sorted too.
        Entity[] fire = [.. Systems.All(m).Where(s => Services.IsFire(Systems.Service(s))).OrderBy(s => s.Name)];
        foreach (Entity system in fire)
        {
            string service = Systems.Service(system);

            // 1) Nodes — one row per role, with the number of nodes that carry it
            foreach (IGrouping<string, (Entity n, Role r)> g in Nodes.Of(m, system.Id).Select(n => (n, r: Nodes.RoleOf(n)!))
                         .GroupBy(x => x.r.Id).OrderBy(g => g.First().r.Label))
            {
                // Every node in the group shares one role Id, so the first one stands for the
                // whole group.
                Role role = g.First().r;
                // The group depends on the role's kind within this service, so one role can land
                // under a different heading in another service.
                Run(system, role.KindIn(service) == "source" ? "Equipment" :
                    role.KindIn(service) is "inline" or "rise" ? "Fittings and valves" :
                    service == "fireAlarm" ? "Devices" : "Terminals", role.Label, "", "", g.Count(), "pcs", "0");
            }

            // 2) Pipes by material and diameter; bends and tees are summed over the runs of the same diameter and material;
            //    for the loop — the cable length.
            foreach (IGrouping<(string mat, double d), Entity> g in Runs.Of(m, system.Id).GroupBy(r =>
                         (mat: Runs.SettingOf(m, r).Material ?? "", d: System.Math.Round(Runs.SettingOf(m, r).Size * 1000.0))).OrderBy(g => g.Key.mat).ThenBy(g => g.Key.d))
            {
                string matLabel = RunMaterials.Get(g.Key.mat)?.Label ?? g.Key.mat;
                double L = 0, Lt = 0;
                int bends = 0, tees = 0;
                foreach (Entity r in g)
                {
                    (double total, double vertical, _) = GasSchedule.Lengths(m, r);
                    L += total; Lt += vertical;
                    bends += GasSchedule.Bends(m, r);
                    tees += Runs.BranchesOf(m, r.Id).Count();
                }
                // A loop has no pipe rows, so its bends and tees are summed but never listed; the
                // loop cable is grouped by material only.
                if (service == "fireAlarm")
                {
                    Run(system, "Cable", "Loop cable", matLabel, "", L, "m");
                    continue;
                }
                string size = Fmt(g.Key.d, "0");
                Run(system, "Pipes", "Pipe", matLabel, size, L, "m");
                // The 1e-6 threshold keeps floating-point residue from producing a zero-length
                // risers row.
                if (Lt > 1e-6) Run(system, "Pipes", "of which risers", matLabel, size, Lt, "m");
                if (bends > 0) Run(system, "Fittings and valves", "Bend", matLabel, size, bends, "pcs", "0");
                if (tees > 0) Run(system, "Fittings and valves", "Tee", matLabel, size, tees, "pcs", "0");
            }

            // 3) Control panels — the loop is closed when the panel's return port is taken
            if (service == "fireAlarm")
                foreach (Entity p in Nodes.Of(m, system.Id).Where(n => Nodes.RoleOf(n)?.Id == "firePanel").OrderBy(n => n.Name))
                    rows.Add([system.Name, "Loops", p.Name, "", "", Runs.PortTaken(m, p, "return") ? "closed" : "open", ""]);
        }
        // The header has seven columns and every row pushed above has seven cells; changing one
        // side means changing the other.
        return new ScheduleGrid(Label, ["System", "Group", "Item", "Material", "Size (mm)", "Quantity", "Unit"], rows, null);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point fixed whatever the host locale is; "0.##"
    /// prints 2.5 as "2.5" and 3 as "3".
    /// </summary>
    internal static string Fmt(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);
}
