using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>The IfcMaterial attributes surfaced in the material editor: description, category, parameters and measure.
/// Name is the entity's <c>Name</c> column, not an attr.</summary>
public static class MaterialFields
{
    /// <summary>The editable fields of a material.</summary>
    public static MaterialFieldSet Of(Zensaren.Model.IModelView m, Zensaren.Model.Entity material) => Of(material);

    public static MaterialFieldSet Of(Zensaren.Model.Entity material)
    {
        // Empty strings are reported as null so the editor sees one "unset" state.
        var description = material.Str("description");
        var category = material.Str("category");
        return new MaterialFieldSet
        {
            Id = material.Id,
            Name = material.Name,
            Description = description is not null && description.Length > 0 ? description : null,
            Category = category is not null && category.Length > 0 ? category : null,
            Measure = MaterialMeasure.Of(material),
            Params = material.Attrs["params"] is JsonArray p
                ? [.. p.OfType<JsonObject>()
                      .Where(p => ((string?)p["name"])?.Trim() is { Length: > 0 })
                      .Select(p => new MaterialParam(((string)p["name"]!).Trim(), Params.SetOf(p), (string?)p["kind"] ?? "text", p["value"], p))]
                : []
        };
    }

    /// <summary>Merges the supplied attributes into <paramref name="attrs"/>: <c>description</c>, <c>params</c> and <c>measure</c>.
    /// A null or blank description clears it; text longer than 8000 characters or a non-text value throws <see cref="CommandException"/>.
    /// An empty parameter list clears the attr, as does a measure that does not parse to a value.</summary>
    public static void Apply(JsonObject attrs, JsonObject a)
    {
        // Each key is handled only when present, so an absent key leaves the stored attribute
        // untouched while an explicit null clears it.
        if (a.ContainsKey("description"))
        {
            var v = a["description"];
            if (v is null) attrs.Remove("description");
            else if (v is JsonValue dov && dov.TryGetValue<string>(out var dos))
            {
                // The length cap is checked on the raw text, so trailing whitespace and CRLF pairs
                // count toward the 8000 even though they are trimmed or collapsed before storage.
                if (dos.Length > 8000) throw new CommandException("A material's description is at most 8000 characters.");
                // Whitespace-only text clears the attribute, the same as an explicit null;
                // otherwise line endings are normalised to LF and only trailing whitespace is
                // trimmed, leading indentation kept.
                if (dos.Trim().Length == 0) attrs.Remove("description");
                else attrs["description"] = dos.Replace("\r\n", "\n").TrimEnd();
            }
            else throw new CommandException("A material's description is text.");
        }
        if (a.ContainsKey("params"))
        {
            var list = Params.ParseList(a["params"], "IfcMaterial");
            // An empty list is removed rather than stored as [], keeping absent and empty
            // parameters identical.
            if (list.Count > 0) attrs["params"] = list; else attrs.Remove("params");
        }
        if (a.ContainsKey("measure"))
        {
            if (MaterialMeasure.Parse(a["measure"]) is { } mm) attrs["measure"] = mm; else attrs.Remove("measure");
        }
    }

    /// <summary>Writes a material's editor fields onto <paramref name="into"/>: description, params (an empty list when absent),
    /// measure, and density when one is known.</summary>
    public static void Write(Zensaren.Model.Entity material, JsonObject into)
    {
        into["description"] = material.Str("description");
        // Cloned because a JsonNode can have only one parent; attaching the stored node directly
        // would throw or detach it from the material.
        into["params"] = material.Attrs["params"]?.DeepClone() ?? new JsonArray();
        into["measure"] = material.Attrs["measure"]?.DeepClone();
        if (MaterialMeasure.DensityOf(material) is { } d) into["density"] = d;
    }

    /// <summary>A millimetre magnitude as the UI reads it — one decimal, trailing zero dropped.</summary>
    public static string Mm(double mm) => (Math.Round(mm * 10) / 10).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
