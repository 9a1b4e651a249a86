/*
 * Checks a parsed structural-model JSON document against a fixed shape and returns every problem
 * found as a list of messages, empty when none are found. Validate runs in passes: the header
 * fields and units first, then the seven entity lists, where each item's required keys are checked
 * and its id is registered in a per-entity set. It then checks the cross-references of nodes,
 * frames, shells and sections, which Ref resolves against those sets, and finally walks the whole
 * tree for non-finite numbers. The id sets must be filled before any Ref call, and every message
 * goes into the one list held in Checks.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// The validator for the model's .jg document.
/// </summary>
public static class JgValidator
{
    /// <summary>
    /// Keys each part must have. For project and coordinate_system a key holding JSON null counts
    /// as missing, but for items of the seven lists only an absent key does, so "story_id": null
    /// passes this check.
    /// </summary>
    static readonly Dictionary<string, string[]> Required = new()
    {
        ["project"] = ["id", "name", "source_application"],
        ["coordinate_system"] = ["handedness", "x_axis", "y_axis", "z_axis"],
        ["stories"] = ["id", "name", "elevation"],
        ["grids"] = ["id", "type", "x", "y"],
        ["materials"] = ["id", "name", "kind", "elastic_modulus", "poisson_ratio", "source"],
        ["sections"] = ["id", "name", "category", "kind", "geometry", "properties", "property_status", "source"],
        ["nodes"] = ["id", "coordinates", "story_id"],
        ["frames"] = ["id", "kind", "node_i", "node_j", "section_id", "material_id"],
        ["shells"] = ["id", "kind", "node_ids", "section_id", "material_id"],
    };

    /// <summary>
    /// Each of these must be a non-empty string under units; only its presence is checked, not
    /// which unit it names.
    /// </summary>
    static readonly string[] UnitKeys = ["length", "force", "mass", "temperature", "stress", "weight_density"];

    // The string in a node, or null when it is absent or not a string.
    static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Resolves one reference against the ids registered for entity and returns the id string, or
    /// null when the reference is absent, JSON null or not a string. An unknown id is reported but
    /// still returned, so frames can compare node_i with node_j. Missing counts as an error only
    /// when nullable is false. entity[..^1] drops the last letter, so "nodes" gives "node".
    /// </summary>
    static string? Ref(string entity, JsonNode? n, string where, bool nullable, ref Checks a)
    {
        // JSON null reads as a C# null node, so an explicit null and an absent key both take this
        // branch.
        if (n is null)
        {
            if (!nullable)
                a.errors.Add($"{where} is missing.");
            return null;
        }
        var id = n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        if (id is null)
        {
            a.errors.Add($"{where} is not an id.");
            return null;
        }
        if (!a.ids[entity].Contains(id))
            a.errors.Add($"{where} = {id}: there is no such {entity[..^1]}.");
        return id;
    }

    public static List<string> Validate(JsonObject doc)
    {
        var a = new Checks();
        a.errors = [];

        // The version is compared as text, and a missing or non-string value reads as null and
        // fails.
        if (Text(doc["schema_version"]) != "1.0.0")
            a.errors.Add("schema_version is not 1.0.0.");

        if (doc["units"] is not JsonObject units)
            a.errors.Add("The units are not declared.");
        else
            foreach (var k in UnitKeys)
                if (units[k] is not JsonValue v || !v.TryGetValue<string>(out var s) || s.Length == 0)
                    a.errors.Add($"units.{k} is not declared.");

        foreach (var o in new[] { "project", "coordinate_system" })
        {
            if (doc[o] is not JsonObject obj)
            {
                a.errors.Add($"{o} is missing.");
                continue;
            }
            foreach (var k in Required[o])
                if (!obj.ContainsKey(k) || obj[k] is null)
                    a.errors.Add($"{o}.{k} is missing.");
        }

        // Ids for all seven lists are registered before any reference is checked, because Ref
        // looks them up here.
        a.ids = [];
        foreach (var entity in new[] { "stories", "grids", "materials", "sections", "nodes", "frames", "shells" })
        {
            // The set is created even when the list is absent or not an array. Later Ref calls
            // then find an empty set and report unknown ids instead of failing on a missing
            // dictionary key.
            var entityIds = a.ids[entity] = [];
            if (doc[entity] is not JsonArray arr)
            {
                a.errors.Add($"{entity} is not a list.");
                continue;
            }
            foreach (var item in arr)
            {
                if (item is not JsonObject o)
                {
                    a.errors.Add($"An item of {entity} is not an object.");
                    continue;
                }
                var id = Text(o["id"]);
                // Each missing key is reported separately, labelled with the item's id, or "?"
                // when it has none.
                foreach (var k in Required[entity])
                    if (!o.ContainsKey(k))
                        a.errors.Add($"{entity} {id ?? "?"}: {k} is missing.");
                // An empty id counts as no id. A repeated id is reported once for each repeat, and
                // the first occurrence stays registered.
                if (string.IsNullOrEmpty(id))
                    a.errors.Add($"An item of {entity} has no id.");
                else if (!entityIds.Add(id))
                    a.errors.Add($"{entity}: the id {id} is used twice.");
            }
        }

        // Items that are not objects were reported in the pass above and are skipped in these
        // passes.
        foreach (var n in (doc["nodes"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var id = Text(n["id"]);
            // Coordinates must be an array of exactly three values. The kind of each value is not
            // checked, so a string element passes.
            if ((n["coordinates"] as JsonArray) is not { Count: 3 })
                a.errors.Add($"Node {id}: coordinates are not exactly [X, Y, Z].");
            else if (n["coordinates"]!.AsArray().Any(x => x is not JsonValue))
                a.errors.Add($"Node {id}: coordinates are not exactly [X, Y, Z].");
            // story_id may be absent or null, but a given id must name a registered story.
            Ref("stories", n["story_id"], $"Node {id} story_id", true, ref a);

            // Restraints are optional: null or absent passes, an array must hold exactly six
            // booleans, and anything else is an error.
            if (n["restraints"] is JsonArray r &&
                (r.Count != 6 || r.Any(x => x is not JsonValue v || !v.TryGetValue<bool>(out _))))
                a.errors.Add($"Node {id}: restraints are not six booleans [UX, UY, UZ, RX, RY, RZ].");
            else if (n["restraints"] is not null and not JsonArray)
                a.errors.Add($"Node {id}: restraints are neither six booleans nor null.");
        }

        foreach (var f in (doc["frames"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var id = Text(f["id"]);
            // If either end is missing or not a string, i or j is null and the self-connection
            // test cannot match.
            var i = Ref("nodes", f["node_i"], $"Frame {id} node_i", false, ref a);
            var j = Ref("nodes", f["node_j"], $"Frame {id} node_j", false, ref a);
            // a frame that connects a node to itself has no length and is not an element.
            if (i is not null && i == j)
                a.errors.Add($"Frame {id}: node_j is node_i.");
            Ref("sections", f["section_id"], $"Frame {id} section_id", false, ref a);
            Ref("materials", f["material_id"], $"Frame {id} material_id", false, ref a);
            if ((string?)f["kind"] is not ("beam" or "column"))
                a.errors.Add($"Frame {id}: kind is neither beam nor column.");

            // Offsets are optional. When present, system must be "global", unit must equal
            // units.length, and i and j must each be three values.
            if (f["end_offsets"] is JsonObject fm)
            {
                if ((string?)fm["system"] != "global") a.errors.Add($"Frame {id}: end_offsets.system is not global.");
                var unitLength = (string?)doc["units"]?["length"];
                // the unit of the offsets is the length unit, because the centre lines are
                //  given in it.
                if ((string?)fm["unit"] != unitLength) a.errors.Add($"Frame {id}: end_offsets.unit is not the length unit.");
                foreach (var e in new[] { "i", "j" })
                    if ((fm[e] as JsonArray) is not { Count: 3 } ||
                        fm[e]!.AsArray().Any(x => x is not JsonValue))
                        a.errors.Add($"Frame {id}: end_offsets.{e} is not [dx, dy, dz].");
            }
            else if (f["end_offsets"] is not null)
                a.errors.Add($"Frame {id}: end_offsets is neither an object nor null.");
        }

        foreach (var s in (doc["shells"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var id = Text(s["id"]);
            // A shell's section, material and kind are checked only when node_ids is a list.
            if (s["node_ids"] is not JsonArray ids)
                a.errors.Add($"Shell {id}: node_ids is not a list.");
            else
            {
                // Each entry is resolved as a required node reference. A repeated node is reported
                // at every repeat after the first, so [n1, n2, n1] gives one error for n1.
                if (ids.Count < 3) a.errors.Add($"Shell {id}: fewer than three nodes.");
                var seen = new HashSet<string>();
                foreach (var n in ids)
                    if (Ref("nodes", n, $"Shell {id} node_ids", false, ref a) is { } nodeId && !seen.Add(nodeId))
                        a.errors.Add($"Shell {id}: node {nodeId} twice.");
                Ref("sections", s["section_id"], $"Shell {id} section_id", false, ref a);
                Ref("materials", s["material_id"], $"Shell {id} material_id", false, ref a);
                if ((string?)s["kind"] is not ("slab" or "deck" or "wall"))
                    a.errors.Add($"Shell {id}: kind is not slab, deck or wall.");
            }
        }

        foreach (var s in (doc["sections"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            var id = Text(s["id"]);
            var status = (string?)s["property_status"];
            // A missing status reads as null and fails this test.
            if (status is not ("verified_tabulated" or "derived_user_geometry" or "pending"))
                a.errors.Add($"Section {id}: property_status is not verified_tabulated, derived_user_geometry or pending.");
            // a catalogue section that does not say which one it is, is not one.
            if ((string?)s["kind"] == "catalog")
            {
                var cat = s["catalog"];
                // A catalogue section needs a catalog object whose standard, family and
                // designation are non-empty strings and whose source is an object.
                if (cat is not JsonObject c ||
                    new[] { "standard", "family", "designation" }.Any(k =>
                        c[k] is not JsonValue v || !v.TryGetValue<string>(out var t) || t.Length == 0) ||
                    c["source"] is not JsonObject)
                    a.errors.Add($"Section {id}: a catalogue section needs its standard, family, exact designation and source.");
            }

            // The source must be an object in which table or page is present and not JSON null.
            if (status == "verified_tabulated")
                if (s["source"] is not JsonObject src || (src["table"] is null && src["page"] is null))
                    a.errors.Add($"Section {id}: verified_tabulated needs its source's table or page.");
        }

        // Runs last, over the whole document, including parts no earlier pass reads.
        Finite(doc, "", a.errors);
        return a.errors;
    }

    // NaN and infinity are not numbers, and the written text does not admit them.
    static void Finite(JsonNode? n, string path, List<string> errors)
    {
        switch (n)
        {
            case JsonObject o:
                // Paths are built while walking and the leading dot is trimmed when reported, so
                // the second coordinate of the first node reads nodes[0].coordinates[1].
                foreach (var (k, v) in o) Finite(v, path + "." + k, errors);
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++) Finite(arr[i], $"{path}[{i}]", errors);
                break;
            case JsonValue v:
                // Only number values are read as double; strings and booleans are left alone.
                if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
                    v.TryGetValue<double>(out var d) && !double.IsFinite(d))
                    errors.Add(path.TrimStart('.') + " is not a finite number.");
                break;
        }
    }

    /// <summary>
    /// Holds the error list and the per-entity id sets; Ref takes it by ref so that every pass adds
    /// to the same list.
    /// </summary>
    struct Checks
    {
        public List<string> errors;
        public Dictionary<string, HashSet<string>> ids;
    }
}
