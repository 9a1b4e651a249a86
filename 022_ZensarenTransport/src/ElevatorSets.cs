/*
 * Turns an elevator's stored attributes into IFC property sets and schedule rows. ElevatorSets
 * builds one ElevatorSpec from the attributes and reads both property sets from it.
 * ElevatorSchedule builds its rows from ElevatorLayout.Resolve through Cells, whose eleven values
 * follow the order of Fields. RegisterTemplate turns each of those cells into a derived field and
 * a template column. Grid builds the built-in grid from the same cells under headings typed out in
 * the same order, so Fields, Cells and those headings must change together.
 */
using System.Diagnostics.CodeAnalysis;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Transport;

// The IFC standard property sets for an elevator, read from its spec.
internal sealed class ElevatorSets : IIfcElementSets
{
    public IEnumerable<IfcStandardSet> Sets(Model.IModelView model, Entity element)
    {
        // Any other class yields an empty sequence, because the iterator stops before building a
        // spec.
        if (element.Class != "IfcTransportElement") yield break;
        var s = new ElevatorSpec(element.Attrs);
        yield return new IfcStandardSet("Pset_TransportElementCommon", new[]
        {
            new IfcStandardProperty("CapacityPeople", "IFCCOUNTMEASURE", s.Persons),
            new IfcStandardProperty("CapacityWeight", "IFCMASSMEASURE", s.Load),
            new IfcStandardProperty("FireExit", "IFCBOOLEAN", s.FireExit),
        });
        yield return new IfcStandardSet("Pset_TransportElementElevator", new[]
        {
            new IfcStandardProperty("FireFightingLift", "IFCBOOLEAN", s.FireFighting),
            new IfcStandardProperty("ClearWidth", "IFCPOSITIVELENGTHMEASURE", s.CabinWidth),
            new IfcStandardProperty("ClearDepth", "IFCPOSITIVELENGTHMEASURE", s.CabinDepth),
            new IfcStandardProperty("ClearHeight", "IFCPOSITIVELENGTHMEASURE", s.CabinHeight),
        });
    }
}

/// <summary>One schedule row per built elevator. Same construction as the slab and stair schedules: the selector is
/// a class filter, nothing classifies another system's entities first.</summary>
public sealed class ElevatorSchedule : IScheduleSource
{
    public string Kind => "elevators";
    public string Label => "Elevator schedule";

    // One field per column: the field key, its readable name and the column heading.
    static readonly (string Key, string Read, string Heading)[] Fields =
    {
        ("liftKind", "Kind", "Kind"),
        ("liftDrive", "Drive", "Drive"),
        ("liftLoad", "Rated load (kg)", "Rated load (kg)"),
        ("liftPersons", "Persons", "Persons"),
        ("liftCar", "Car (mm)", "Car (mm)"),
        ("liftDoors", "Doors (mm)", "Doors (mm)"),
        ("liftStops", "Stops served / stops", "Stops"),
        ("liftStoreys", "Storeys served", "Storeys"),
        ("liftTravel", "Travel (m)", "Travel (m)"),
        ("liftSpeed", "Speed (m/s)", "Speed (m/s)"),
        ("liftShaft", "Shaft, clear (mm)", "Shaft, clear (mm)"),
    };

    static string Mm(double v) => Numbers.Mm(v);
    /// <summary>
    /// Uses the invariant culture and drops trailing zeros, so 2.5 gives "2.5", 1000 gives "1000"
    /// and 1.234 gives "1.23".
    /// </summary>
    static string N(double v, string f = "0.##") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Vacuum elevators show diameters, and their door width comes from the layout span Dx1 - Dx0.
    /// The stops cell counts served stops over all stops, for example "3/4". The storey range reads
    /// the first and last stop, so it needs at least one stop.
    /// </summary>
    static string[] Cells(Model.IModelView m, Entity e, ElevatorLayout l)
    {
        var s = l.Spec;
        return new[]
        {
            TransportModule.KindLabel(m, e),
            s.Drive,
            N(s.Load),
            s.Persons.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.Vacuum ? "Ø " + Mm(s.CabinDiameter) + " × " + Mm(s.CabinHeight) : $"{Mm(s.CabinWidth)} × {Mm(s.CabinDepth)} × {Mm(s.CabinHeight)}",
            s.Vacuum ? $"{Mm(l.Dx1 - l.Dx0)} × {Mm(l.DoorH)} {s.DoorKind}" : $"{Mm(s.DoorWidth)} × {Mm(s.DoorHeight)} {s.DoorOpening}",
            $"{l.Stops.Count(x => x.Served)}/{l.Stops.Count}",
            $"{l.Stops[0].Storey.Name} – {l.Stops[^1].Storey.Name}",
            N(l.Travel, "0.00"),
            N(s.Speed),
            s.Vacuum ? "Ø " + Mm(s.TubeDiameter) : Mm(l.Wi) + " × " + Mm(l.Di),
        };
    }

    public static void RegisterTemplate(IModuleRegistry r)
    {
        // Each column is also a derived field, so filters and scripts can key on it.
        for (var i = 0; i < Fields.Length; i++)
        {
            // Each lambda needs its own copy of the index. If it captured i, every derived field
            // would read i after the loop, which equals Fields.Length and is out of range.
            var at = i;
            // Gives null when the layout does not resolve. Otherwise it builds all cells and picks
            // column at.
            DerivedFields.Add("IfcTransportElement", new DerivedField(Fields[i].Key, "Elevator: " + Fields[i].Read.ToLowerInvariant(),
                (m, e) => ElevatorLayout.Resolve(m, e, out _) is { } l ? Cells(m, e, l)[at] : null));
        }
        // The name column comes first, then one column per field. The first field column
        // aggregates "rows" to count elevators, and the others take "first".
        var template = new System.Text.Json.Nodes.JsonArray(new System.Collections.Generic.List<System.Text.Json.Nodes.JsonNode>
        {
            new System.Text.Json.Nodes.JsonObject { ["field"] = "name", ["heading"] = "Elevator" }
        }.Concat(Fields.Select((f, i) => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
        {
            ["field"] = f.Key, ["heading"] = f.Heading, ["aggregate"] = i == 0 ? "rows" : "first",
            ["decimals"] = f.Key == "liftTravel" ? 2 : null,
        })).ToArray());
        // A null assignment leaves the key in the object with a null value. Removing it leaves
        // "decimals" only on the travel column.
        foreach (var col in template) if (col["decimals"] == null) col.AsObject().Remove("decimals");
        // The liftKind "exists" condition keeps only elevators whose layout resolves, because the
        // derived field is null otherwise.
        r.Service(Zensaren.Platform.ShippedScheduleTemplate.Of("elevators", "Elevator schedule", "elevators", new System.Text.Json.Nodes.JsonObject
        {
            ["filter"] = new System.Text.Json.Nodes.JsonObject { ["classes"] = new System.Text.Json.Nodes.JsonArray("IfcTransportElement"), ["conditions"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["field"] = "liftKind", ["op"] = "exists" }) },
            ["sort"] = new System.Text.Json.Nodes.JsonArray("name"),
            ["totals"] = "always",
            ["columns"] = template,
        }.ToJsonString()));
    }

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        var rows = new List<IReadOnlyList<string>>();
        var ids = new List<string?>();
        // Ordinal sorting by name keeps the order independent of culture. Elevators whose layout
        // does not resolve get no row.
        foreach (var e in m.OfClass("IfcTransportElement").OrderBy(x => x.Name, StringComparer.Ordinal))
            if (ElevatorLayout.Resolve(m, e, out _) is { } l)
            {
                rows.Add(new[] { e.Name }.Concat(Cells(m, e, l)).ToArray());
                // ids runs alongside rows, so each row maps to its entity.
                ids.Add(e.Id);
            }
        // The totals row is added only when there are rows. It has twelve cells to match the
        // twelve headings: a label, the count and ten blanks.
        if (rows.Count > 0)
        {
            // Totals carry the row count and leave the rest blank.
            rows.Add(new[] { "Total", rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "", "", "", "", "", "", "", "", "" });
            // The totals row has no entity behind it.
            ids.Add(null);
        }
        return new ScheduleGrid(Label, new[] { "Elevator", "Kind", "Drive", "Rated load (kg)", "Persons", "Car (mm)", "Doors (mm)", "Stops", "Storeys", "Travel (m)", "Speed (m/s)", "Shaft, clear (mm)" }, rows, ids);
    }
}
