using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The Properties table — fills or changes parameters on elements the
/// host didn't emit: the designer's own objects, hand-modelled IFC parts.
/// A column is the parameter it names (<c>Fire rating</c>) or a property
/// set and a name (<c>Pset_WallCommon.IsExternal</c>); a property set the
/// Params module does not know is kept. The element column accepts a
/// GlobalId, a mark, or a name.
/// </summary>
public static class PropertyTable {

    public const string Id = "core.properties";

    /// <summary>Elements a key names: GlobalId or Mark first, then Name; an
    /// aggregate, a view and a sheet are not fillable.</summary>
    public static List<Entity> Find(IModelView m, string key) {
        // An exact GlobalId or mark match returns that one element; marks are then compared
        // without case, and names only when no mark matched.
        var one = m.Get(key);
        if (one != null) return [one];
        var byMark = m.Entities.Where(e => FillableElement(e)
            && string.Equals(e.Str("mark"), key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byMark.Count > 0) return byMark;
        return m.Entities.Where(e => FillableElement(e)
            && string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Project, site, building and storey aggregates, views and sheets never take values from this
    /// table.
    /// </summary>
    internal static bool FillableElement(Entity e) => e.Class is not
        ("IfcProject" or "IfcSite" or "IfcBuilding" or "IfcBuildingStorey")
        && e.Class != "ZensarenView" && e.Class != "ZensarenSheet";

    public static readonly TableTarget Target = new(Id,
        "Property values", "core",
        [ new("element", "Element", "text", Required: true, Aliases:
              ["GlobalId", "Global Id", "IfcGUID", "Guid", "Id",
               "Mark", "Tag", "Marca", "Marcă", "Kennzeichen", "Repère",
               "Name", "Nume", "Element", "Element ID"],
          Help: "The element's GlobalId, its mark, or its name (every element of that name).") ],
        Steps,
        Open: true,
        Description: "Fills or changes parameters on elements found by GlobalId, mark or name; each other column is a parameter (Set.Name for a property set).",
        Example: [ new[] { "W-01", "REI 120", "0.25" }, new[] { "W-02", "REI 60", "0.25" } ]);

    static IReadOnlyList<TableStep> Steps(IQueryContext q, TableRow row) {
        var key = row.Need("element", "The element");
        var targets = Find(q.Model, key);
        if (targets.Count == 0)
            throw new CommandException($"No element has the GlobalId, mark or name „{key}”.");
        // The ids are gathered once and cloned into each step, since a node can sit under only one
        // parent.
        var ids = new JsonArray([.. targets.Select(e => (JsonNode)e.Id)]);
        var what = targets.Count == 1 ? $"„{targets[0].Name}”" : $"{targets.Count} elements „{key}”";
        var steps = new List<TableStep>();
        foreach (var (header, value) in row.OpenCells) {
            var col = TableImport.Norm(header);
            // The element's name: the one parameter that is not a parameter.
            if (col is "name" or "nume" or "bezeichnung" or "nom") {
                foreach (var e in targets)
                    steps.Add(new TableStep("element.rename",
                        new JsonObject { ["id"] = e.Id, ["name"] = value }, $"{what}: name {value}"));
                continue;
            }
            // A column is a parameter, or a property set and a name
            // (Pset_WallCommon.IsExternal) — the set is kept even when the
            // Params module doesn't know it.
            var dot = header.LastIndexOf('.');
            // A dot counts only with text on both sides, so ".x" and "x." stay plain names; the
            // last dot splits, so "A.B.C" is set "A.B" and name "C".
            var (pset, name) = dot > 0 && dot < header.Length - 1
                ? (header[..dot].Trim(), header[(dot + 1)..].Trim()) : (null, header.Trim());
            // A header of a set and a dot with blank text after it leaves no parameter name, so
            // the cell is skipped.
            if (name.Length == 0) continue;
            // The class and the kind are checked against the first target only, so a key naming
            // elements of several classes gets the kind of the first.
            var (checkedSet, declaredKind) = StandardPsets.Check(targets[0].Class, pset, name);
            // The declared kind first; without one, read what the value is.
            var existing = (targets[0].Attrs["params"] as JsonArray)?
                .OfType<JsonObject>().FirstOrDefault(p => Params.Same(p, checkedSet, name));
            // The declared kind wins, then the kind the first target already holds, then a guess:
            // "0.25" reads as a number, "REI 120" as text.
            var kind = declaredKind ?? (string?)existing?["kind"]
                ?? (TableUnits.Parse(value) != null ? "number" : "text");
            JsonNode typedValue = kind switch {
                "number" or "length" or "area" or "angle" =>
                    TableUnits.Parse(value) is { } d ? JsonValue.Create(d)!
                        : throw new CommandException($"{header}: „{value}” is not a number."),
                "bool" => TableImport.Norm(value) switch {
                    "1" or "true" or "yes" or "oui" or "da" or "ja" or "x" => JsonValue.Create(true)!,
                    "0" or "false" or "no" or "nu" or "nein" or "non" => JsonValue.Create(false)!,
                    _ => throw new CommandException($"{header}: „{value}” is not yes or no.")
                },
                _ => JsonValue.Create(value)!
            };
            // Fills the named parameter wherever it lives; where there is
            // none yet, the set placed is the one the column named.
            var a = new JsonObject {
                ["ids"] = ids.DeepClone(), ["name"] = name, ["kind"] = kind, ["value"] = typedValue
            };
            if (checkedSet != null) a["pset"] = checkedSet;
            steps.Add(new TableStep("element.setParam", a,
                $"{what}: {(checkedSet != null ? checkedSet + "." : "")}{name} = {value}"));
        }
        // A row with only the element cell, or only blank-named columns, fails rather than passing
        // as a no-op.
        if (steps.Count == 0) throw new CommandException("The row has no values to set.");
        return steps;
    }
}
