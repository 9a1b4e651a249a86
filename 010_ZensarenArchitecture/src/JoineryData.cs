using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Construction data on an opening, stored as text parameters: U-value, g-value, safety glass, fire rating, fittings, and any number of free fields under <see cref="Set"/>. Read from the opening first, then from its type.</summary>
public static class JoineryData
{
    /// <summary>The property set the fields and the free extras are filed under.</summary>
    public const string Set = "Zensaren_Joinery";

    public static readonly (string Key, string Name)[] Fields =
    {
        ("uValue", "U-value"), ("gValue", "g-value"), ("safetyGlass", "Safety glass"),
        ("fireRating", "FireRating"), ("fittings", "Fittings"),
    };

    /// <summary>
    /// Compares squashed names, so spelling variants of a fixed field's name count as that field.
    /// </summary>
    private static bool IsFixed(string name) =>Fields.Any(f => TagText.Squash(f.Name) == TagText.Squash(name));

    /// <summary>The property set a fixed field lives in: fire rating goes to the door's or window's common set, the rest to <see cref="Set"/>.</summary>
    public static string SetOf(string key, string ifcClass) =>key == "fireRating"
        ? (ifcClass is "IfcDoor" or "IfcDoorType" ? "Pset_DoorCommon" : "Pset_WindowCommon") : Set;

    /// <param name="m">The model, used to find the opening's type.</param>
    public static string? Get(IModelView m, Entity e, string key)
    {
        // First throws when the key is not one of Fields.
        var name = Fields.First(f => f.Key == key).Name;
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        return Of(e, key, name) ?? Of(type, key, name);
    }

    private static string? Of(Entity? e, string key, string name)
    {
        if (e is null) return null;
        var pset = SetOf(key, e.Class);
        var p = (e.Attrs["params"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(p => Params.Same(p, pset, name));
        // An empty value counts as missing, so Get falls through to the type's value.
        return (string?)p?["value"] is { Length: > 0 } v ? v : null;
    }

    /// <summary>Writes the submitted values onto the target: an empty value removes the field, any other text sets it. When extras are given they replace all free fields.</summary>
    public static void Apply(IEdit edit, Entity target, JsonObject? data, JsonArray? extras)
    {
        // Edits go to a deep copy of the parameter list, so the target is untouched until the
        // replacement is handed to the edit.
        var list = (target.Attrs["params"] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray();
        foreach (var (key, name) in Fields)
            if (data is not null && data.ContainsKey(key))
            {
                var pset = SetOf(key, target.Class);
                var text  = ((string?)data[key])?.Trim();
                if (string.IsNullOrEmpty(text)) Remove(pset, name);
                else Set(pset, name, text);
            }
        if (extras is not null)
        {
            // Only the free fields of Set are cleared; fixed fields filed there stay, and fire
            // rating lives in a common set anyway.
            foreach (var p in list.OfType<JsonObject>().Where(p => Params.SetOf(p) == JoineryData.Set && !IsFixed((string?)p["name"] ?? "")).ToList())
                list.Remove(p);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in extras)
            {
                var name  = ((string?)node?["name"])?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                // A free field that squashes to a fixed field's name is rejected, since the
                // clearing step above would never remove it again.
                if (IsFixed(name)) throw new CommandException($"„{name}” is one of the fields above.");
                // Duplicate names are compared case-insensitively, so "Frame" and "frame" count as
                // the same free field.
                if (!seen.Add(name)) throw new CommandException($"„{name}” is there twice.");
                var value = ((string?)node?["value"])?.Trim() ?? "";
                Set(JoineryData.Set, name, value);
            }
        }
        var attrs = target.CloneAttrs();
        // An emptied list drops the params attribute entirely instead of storing an empty array.
        if (list.Count == 0) attrs.Remove("params");
        else attrs["params"] = list;
        edit.Replace(target.With(attrs: attrs));

        void Set(string? pset, string name, string value)
        {
            Remove(pset, name);
            var p = new JsonObject { ["name"] = name, ["kind"] = "text", ["value"] = value };
            if (pset is not null) p["pset"] = pset;
            list.Add(p);
        }

        void Remove(string? pset, string name)
        {
            // Matches on property set and name together, so a free field that shares a fixed
            // field's name but sits in another set is kept.
            foreach (var p in list.OfType<JsonObject>().Where(p => Params.Same(p, pset, name)).ToList()) list.Remove(p);
        }
    }

    /// <summary>
    /// Matches only the leading number, allowing a comma or a dot as the decimal mark, so "1,3
    /// W/m²K" yields 1.3.
    /// </summary>
    private static readonly Regex Number = new(@"^\s*[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    /// <summary>The leading non-negative number in the field; null when there is none.</summary>
    public static double? Parse(string? text)
    {
        var m = text is null ? null : Number.Match(text);
        // Negative numbers are treated as absent, so "-0.5" gives null.
        return m is { Success: true }
               && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && v >= 0 ? v : null;
    }

    /// <summary>Whether the opening or its type carries any of this data.</summary>
    public static bool Any(IModelView m, Entity e)
    {
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        return Has(e) || Has(type);

        static bool Has(Entity? x) =>x?.Attrs["params"] is JsonArray a && a.OfType<JsonObject>().Any(p => Params.SetOf(p) == Set
                       || Fields.Any(f => Params.Same(p, SetOf(f.Key, x.Class), f.Name)));
    }
}

/// <summary>Standard IFC property sets for doors and windows: Pset_DoorWindowGlazingType from the glazing build-up (pane count, pane thicknesses, lamination, and the g-value when given), then Pset_DoorCommon or Pset_WindowCommon with the thermal transmittance and, for windows, the glazed area fraction.</summary>
internal sealed class JoineryDataSets : IIfcElementSets
{
    public IEnumerable<IfcStandardSet> Sets(IModelView model, Entity element)
    {
        if (element.Class is not ("IfcDoor" or "IfcWindow")) yield break;
        var spec = Openings.SpecOf(model, element.Id);
        // Frameless openings get no glazing set.
        if (spec is not null && spec.Frameless is null)
        {
            var glass = GlazingBuildUp.Parse(spec.Sash.Glazing);
            if (glass is not null)
            {
                var panes = new List<IfcStandardProperty>
                {
                    new("GlassLayers", "IFCCOUNTMEASURE", glass.Panes.Count),
                };
                // At most three pane thicknesses are written, since the set has only three
                // thickness properties; a fourth pane still counts in GlassLayers.
                for (var i = 0; i < Math.Min(3, glass.Panes.Count); i++)
                    panes.Add(new IfcStandardProperty($"GlassThickness{i + 1}", "IFCPOSITIVELENGTHMEASURE", Math.Round(glass.Panes[i], 5)));
                panes.Add(new IfcStandardProperty("IsLaminated", "IFCBOOLEAN", glass.Laminated));
                // The g-value is written only when it fits a normalised ratio, so 1.2 is left out.
                if (JoineryData.Parse(JoineryData.Get(model, element, "gValue")) is { } g && g <= 1)
                    panes.Add(new IfcStandardProperty("SolarHeatGainTransmittance", "IFCNORMALISEDRATIOMEASURE", g));
                yield return new IfcStandardSet("Pset_DoorWindowGlazingType", panes);
            }
        }
        // The common set is written only when the opening or its type carries joinery data, even
        // though the glazed fraction below comes from the geometry.
        if (!JoineryData.Any(model, element)) yield break;
        var props = new List<IfcStandardProperty>();
        if (JoineryData.Parse(JoineryData.Get(model, element, "uValue")) is { } u)
            props.Add(new IfcStandardProperty("ThermalTransmittance", "IFCTHERMALTRANSMITTANCEMEASURE", u));
        // The area guard avoids dividing by a zero-sized opening.
        if (element.Class == "IfcWindow" && Openings.SpecOf(model, element.Id) is { } w && w.Width * w.Height > 1e-9)
        {
            var glass = Joinery.Boxes(w).Where(b => b.Role == "glass")
                        .Sum(b => (b.Max.X - b.Min.X) * (b.Max.Z - b.Min.Z));
            if (glass > 0)
                props.Add(new IfcStandardProperty("GlazingAreaFraction", "IFCNORMALISEDRATIOMEASURE",
                    Math.Round(Math.Min(1, glass / (w.Width * w.Height)), 4)));
        }
        if (props.Count > 0)
            yield return new IfcStandardSet(element.Class == "IfcDoor" ? "Pset_DoorCommon" : "Pset_WindowCommon", props);
    }
}
