using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Furniture;

// One entry of a furniture-kind catalogue. The per-kind properties the modals ask for are declared
// per KIND, here, not guessed from metadata -- `Params` drives the placement modal and `Defaults`
// seeds every authored instance. Width/depth/height are the kind's default dimensions. `Group` is a
// UI grouping (e.g. lighting).
//
// IfcClass is the entity the kind is placed as, IfcFurniture unless set otherwise; Sizes are the
// allowed dimension presets a picker can offer (each Spec carries width/depth/height). When any
// sizes are present, the JSON form flags them as indicative.
public sealed record FurnitureKind(
    string Key,
    string Label,
    string Group,
    string Predefined,       // IfcFurnitureTypeEnum: CHAIR | SOFA | BED | DESK | TABLE | SHELF | SERVICEHOLE | USERDEFINED
    string ObjectType,       // free-text catalogue type (e.g. "Floor-standing lamps")
    double Width,
    double Depth,
    double Height,
    IReadOnlyList<KindParam> Params,
    JsonObject Defaults,
    IReadOnlyList<string> Roles)
{
    // The STEP entity the kind is placed as.
    public string IfcClass { get; init; } = "IfcFurniture";

    // Allowed size presets; empty for an unsized kind.
    public IReadOnlyList<KindSize> Sizes { get; init; } = System.Array.Empty<KindSize>();

    /// <summary>
    /// sizesIndicative is true only when at least one size exists. Otherwise the key is written as
    /// null, never false, so a reader must not treat its presence as meaning true.
    /// </summary>
    public JsonObject ToJson()
    {
        // A fresh tree is built on every call. Defaults and each size Spec are deep-cloned because
        // a JsonNode can have only one parent: attaching the record's own object would throw if it
        // already sits in another tree, and edits to the output would reach the catalogue entry.
        return new JsonObject
        {
            ["key"] = Key,
            ["label"] = Label,
            ["group"] = Group,
            ["predefined"] = Predefined,
            ["objectType"] = ObjectType,
            ["width"] = Width,
            ["depth"] = Depth,
            ["height"] = Height,
            ["params"] = new JsonArray(Params.Select(p => (JsonNode)new JsonObject
            {
                // Min, Max, Choices and Layouts that are unset still appear as keys holding JSON
                // null, so consumers should test for null rather than for a missing key. A null
                // Layouts still means every layout.
                ["key"] = p.Key,
                ["label"] = p.Label,
                ["kind"] = p.Kind,
                ["min"] = p.Min,
                ["max"] = p.Max,
                ["choices"] = p.Choices is null ? null : new JsonArray(p.Choices.Select(x => (JsonNode?)x).ToArray()),
                ["layouts"] = p.Layouts is null ? null : new JsonArray(p.Layouts.Select(x => (JsonNode?)x).ToArray()),
            }).ToArray()),
            ["defaults"] = Defaults.DeepClone(),
            ["roles"] = new JsonArray(Roles.Select(r => (JsonNode?)r).ToArray()),
            ["ifcClass"] = IfcClass,
            ["sizes"] = new JsonArray(Sizes.Select(z => (JsonNode)new JsonObject
            {
                // Size order is kept as given, so a picker shows presets in catalogue order.
                ["label"] = z.Label,
                ["spec"] = z.Spec.DeepClone(),
            }).ToArray()),
            ["sizesIndicative"] = Sizes.Count > 0 ? true : null,
        };
    }
}

// One allowed size preset: a label plus the WxDxH spec the UI fills the size fields with.
public sealed record KindSize(string Label, JsonObject Spec);

// One per-instance override a placement modal exposes for this kind. Kinds: "length" | "mm" | "deg"
// | "number" | "flag" | "choice".
// Layouts names the authored layout(s) a param applies to (e.g. "bookshelf" for a shelf's
// shelfCount); null = every layout.
public sealed record KindParam(
    string Key,
    string Label,
    string Kind,
    double? Min = null,
    double? Max = null,
    string[]? Choices = null,
    string[]? Layouts = null);
