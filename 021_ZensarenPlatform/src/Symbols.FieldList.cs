/*
 * Builds the catalogue of keys a symbol's text can print, as key, label and group rows. It lists
 * fixed keys and adds the definition's own attributes, the project's grouped and custom fields,
 * and parameter names found on the model's storeys. Row order is the order in which the
 * symbols.fields query hands fields to the client.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Documents;

namespace Zensaren.Platform;

/// The field catalogue of Symbols.cs: what a symbol's text can print.
public static partial class Symbols
{
    /// The fields a symbol's text can print, each with a label and a group:
    /// first the named attributes ("attr." + key), then the view, level,
    /// point, symbol and project variables, the project's grouped and custom
    /// fields, the print date, the tag keys and the storeys' own parameters.
    public static List<(string Key, string Label, string Group)> FieldList(IModelView m, SymbolDef? def)
    {
        // With no definition there are no attribute rows. The "attr." prefix is the part the
        // Resolver splits off at the first dot before matching the rest of the key to an attribute
        // key, ignoring case.
        var list = (def?.Attributes ?? []).Select(a => ("attr." + a.Key, a.Label, "attribute")).ToList();
        list.AddRange(
        [
            ("view.name", "View name", "view"),
            ("view.scale", "View scale (1:100)", "view"),
            ("view.scaleNumber", "View scale (100)", "view"),
            ("level.name", "Level name", "view"),
            ("level.elevation", "Level elevation (+3.00)", "view"),
            ("level.z", "Level elevation (m)", "view"),
            ("level.altitude", "Level altitude (+653.00)", "view"),
            ("level.relative", "Level relative to ±0.00 (+3.00)", "view"),
            ("level.tie", "Tie note (±0.00 = 650.00)", "view"),
            ("point.x", "Insertion point x (m)", "symbol"),
            ("point.y", "Insertion point y (m)", "symbol"),
            ("point.elevation", "Level at the insertion point (+3.00; sections and elevations)", "symbol"),
            ("point.z", "Level at the insertion point (m)", "symbol"),
            ("point.altitude", "Altitude at the insertion point (+653.00; sections and elevations)", "symbol"),
            ("symbol.name", "Symbol name", "symbol"),
            ("symbol.angle", "Symbol angle (°)", "symbol"),
            ("symbol.scale", "Symbol scale", "symbol"),
            ("project.name", "Project name", "project"),
            ("project.altitude", "Altitude of ±0.00 (+650.00)", "project"),
            ("project.levelTie", "Tie note (±0.00 = 650.00)", "project"),
        ]);
        // The third element of each grouped entry is dropped, so every one of these rows lands in
        // the "project" group.
        foreach (var (key, label, _) in ProjectInfo.Grouped)
            list.Add(("project." + key, label, "project"));
        // Custom project fields come from the model, so this part of the list changes with the
        // project.
        foreach (var c in ProjectInfo.Customs(m))
            list.Add(("project." + c.Key, c.Label, "project"));

        list.Add(("system.printDate", "Date of print", "system"));
        list.AddRange([
            ("name", "Tagged element's name", "tag"),
            ("mark", "Tagged element's mark", "tag"),
            ("type", "Tagged element's type", "tag"),
            ("number", "Room's number", "tag"),
            ("area", "Room's area", "tag"),
            ("storey.name", "Tagged element's storey", "tag"),
        ]);
        // Only objects for which Params.SetOf gives null are kept. Names are trimmed, blank ones
        // are skipped, and duplicates are dropped ignoring case, so "Finish" and "finish" on two
        // storeys give one row under the first spelling met.
        foreach (var storey in Spatial.Storeys(m).SelectMany(s => s.Attrs["params"] as JsonArray ?? [])
                     .OfType<JsonObject>().Where(p => Params.SetOf(p) is null)
                     .Select(p => ((string?)p["name"])?.Trim()).Where(n => n is { Length: > 0 }).Distinct(StringComparer.OrdinalIgnoreCase))
            list.Add(("storey." + storey, storey, "tag"));
        return list;
    }
}
