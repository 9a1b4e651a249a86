using System.Globalization;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Gates;

/// <summary>
/// "Gates" schedule — every gate type with its generator parameters, plus a per-type count.
/// One row per gate type, ordered by gate kind, in the gate toolset's own order.
/// </summary>
public sealed class GateSchedule : IScheduleSource
{
    public string Kind => "gates";
    public string Label => "Gate schedule";

    /// <summary>
    /// Reads the gate's type's "spec" object; an untyped gate or a missing or non-object spec gives
    /// a null, which GateSpec is handed as is.
    /// </summary>
    internal static GateSpec SpecOf(IModelView m, Entity e) => new(Gates.TypeOf(m, e)?.Attrs["spec"] as System.Text.Json.Nodes.JsonObject);

    /// <summary>Leaf count of a gate, as text: a swing wicket is two leaves plus the wicket, a
    /// double swing two, a folding gate counts its panels.</summary>
    private static string Leaves(GateSpec s) => s.Kind.Key switch
    {
        "swing" or "pedestrian" => "1",
        "doubleSwing" => "2",
        "swingWicket" => "2 + 1",
        "folding" => $"{2 * s.Panels} panels",
        _ => "1 sliding",
    };

    /// <summary>
    /// Every millimetre figure in this schedule goes through Numbers.Mm, so sizes format the same
    /// as elsewhere.
    /// </summary>
    private static string Mm(double v) => Numbers.Mm(v);

    /// <summary>Clear size — the leaf (or folding) span, which is what a fabricator orders, plus
    /// the wicket for a gate in a gate.</summary>
    private static string Size(GateSpec s) => s.Kind.Key == "swingWicket"
        ? $"{Mm(s.Width)} + {Mm(s.WicketWidth)} × {Mm(s.Height)}"
        : $"{Mm(s.Width)} × {Mm(s.Height)}";

    /// <summary>Piers — none, or their kind and size.</summary>
    private static string Piers(GateSpec s) => s.Piers == "none" ? "none" : $"{s.Piers} {Mm(s.PierSize)}";

    /// <summary>
    /// Registers the derived fields the template's columns name, then ships the template itself;
    /// the field keys here must match the "field" strings in the JSON.
    /// </summary>
    public static void RegisterTemplate(IModuleRegistry r)
    {
        DerivedFields.Add("ZensarenGate", new DerivedField("gateKindLabel", "Gate: kind", (m, e) => SpecOf(m, e).Kind.Label));
        // Sort key for the template: the kind's index in GateKinds.All, as invariant text, so the
        // template orders kinds as Grid does. A kind not in the list gives "-1" and sorts first.
        DerivedFields.Add("ZensarenGate", new DerivedField("gateKindOrder", "Gate: kind's place in the list", (m, e) => GateKinds.All.ToList().IndexOf(SpecOf(m, e).Kind).ToString(CultureInfo.InvariantCulture)));
        DerivedFields.Add("ZensarenGate", new DerivedField("gateSize", "Gate: clear size (mm)", (m, e) => Size(SpecOf(m, e))));
        DerivedFields.Add("ZensarenGate", new DerivedField("gateLeaves", "Gate: leaves", (m, e) => Leaves(SpecOf(m, e))));
        DerivedFields.Add("ZensarenGate", new DerivedField("gateInfill", "Gate: infill", (m, e) => SpecOf(m, e).Infill));
        DerivedFields.Add("ZensarenGate", new DerivedField("gateTop", "Gate: top", (m, e) => SpecOf(m, e).Top));
        DerivedFields.Add("ZensarenGate", new DerivedField("gatePiers", "Gate: piers", (m, e) => Piers(SpecOf(m, e))));
        DerivedFields.Add("ZensarenGate", new DerivedField("gateMotor", "Gate: motor", (m, e) => SpecOf(m, e).Motor ? "yes" : "no"));

        // Declarative, not code: the template IS the document the user saves and edits. groupBy
        // type collapses the repeats of a hand-placed gate to one row with a count.
        r.Service<ShippedScheduleTemplate>(ShippedScheduleTemplate.Of("gates", "Gate schedule", "gates", """
            {
              "filter": { "classes": ["ZensarenGate"] },
              "groupBy": ["type"], "groupColumns": false, "count": false, "totals": "always",
              "sort": ["gateKindOrder", "type"],
              "columns": [
                { "field": "type", "heading": "Type", "aggregate": "first" },
                { "field": "gateKindLabel", "heading": "Kind", "aggregate": "first" },
                { "field": "gateSize", "heading": "Clear size (mm)", "aggregate": "first" },
                { "field": "gateLeaves", "heading": "Leaves", "aggregate": "first" },
                { "field": "gateInfill", "heading": "Infill", "aggregate": "first" },
                { "field": "gateTop", "heading": "Top", "aggregate": "first" },
                { "field": "gatePiers", "heading": "Piers", "aggregate": "first" },
                { "field": "gateMotor", "heading": "Motor", "aggregate": "first" },
                { "field": "class", "heading": "Count", "aggregate": "rows" }
              ]
            }
            """));
    }

    /// <summary>
    /// Builds the grid directly in code; its row order, cells and count must stay in step with the
    /// shipped template so both views agree.
    /// </summary>
    public ScheduleGrid Grid(IQueryContext q)
    {
        // Gates are grouped by their type's id; a gate with no type falls back to its own id, so
        // it stands alone as a one-count row rather than merging with other untyped gates.
        var m = q.Model;
        // One row per gate type: six hand-placed copies of one gate are one
        // line — which gate it is, and how many of that gate the job has.
        var groups = (from e in m.OfClass("ZensarenGate")
                      let tv = Gates.TypeOf(m, e)
                      group (Entity: e, Type: tv) by tv?.Id ?? e.Id into g
                      let spec = new GateSpec(g.First().Type?.Attrs["spec"] as System.Text.Json.Nodes.JsonObject)
                      select (Order: GateKinds.All.ToList().IndexOf(spec.Kind), Id: g.First().Type?.Id, Cells: (IReadOnlyList<string>)new[]
                      {
                          g.First().Type?.Name ?? g.First().Entity.Name, spec.Kind.Label, Size(spec), Leaves(spec),
                          spec.Infill, spec.Top, Piers(spec), spec.Motor ? "yes" : "no", g.Count().ToString(CultureInfo.InvariantCulture)
                      }))
            .OrderBy(x => x.Order).ThenBy(x => x.Cells[0], StringComparer.Ordinal).ToList();
        // Rows and ids are taken from the same sorted list, so ids[i] is always the type id of
        // rows[i] (null for an untyped gate).
        var rows = groups.Select(x => x.Cells).ToList();
        var ids = groups.Select(x => x.Id).ToList();
        // An empty model gets no Total row at all, not a row reading zero.
        if (rows.Count > 0)  // the whole job — gates have no surface area to sum, so the Count IS it
        {
            // Cells[8] is the per-type count written above with the invariant culture, so parsing
            // it back the same way cannot fail; e.g. rows of 6 and 2 give a Total of 8.
            rows.Add(new[] { "Total", "", "", "", "", "", "", "", groups.Sum(x => int.Parse(x.Cells[8], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture) });
            // The Total row has no entity behind it, so its id is null to keep ids aligned with
            // rows.
            ids.Add(null);
        }
        return new ScheduleGrid(Label, new[]
        {
            "Type", "Kind", "Clear size (mm)", "Leaves", "Infill", "Top", "Piers", "Motor", "Count"
        }, rows, ids);
    }
}
