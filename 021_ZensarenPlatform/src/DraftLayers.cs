using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Model;
using DraftLayer = Zensaren.Drawing.DraftLayer;

namespace Zensaren.Platform;

/// <summary>Draft layers — the named layers that drafting annotations are placed on.
///
/// Stored layers are in the project attributes under <see cref="Key"/> as a list of named objects:
///   { "name": "Layout Lines", "color": "#7f1d1d", "weight": 0.7,
///     "lineType": "continuous", "visible": true, "locked": false }
/// Consumers read <see cref="DraftLayer"/> objects built from this project-level list.</summary>
public static class DraftLayers {
    /// <summary>Project-level key holding the stored draft-layer list.</summary>
    public const string Key = "draftLayers";

    /// <summary>Entities claim a layer by carrying this <c>predefinedType</c> and a
    /// layer name.</summary>
    public const string Predefined = "DRAFT";

    /// <summary>The one layer every project has.</summary>
    public const string Zero = "0";

    public const double DefaultWeight = 0.25;

    public const string DefaultColor = "#18181b";

    /// <summary>The stored draft-layer list — every object under <see cref="Key"/> with a
    /// non-blank <c>name</c>.</summary>
    public static List<JsonObject> Stored(JsonObject? projectAttrs) {
        JsonArray arr = projectAttrs?[Key] as JsonArray ?? [];
        return arr.OfType<JsonObject>().Where(o => NameOf(o) is not null).ToList();
    }

    /// <summary>The layer's name, or <c>null</c> if it has none.</summary>
    static string? NameOf(JsonObject o)
        => ((o["name"] as JsonValue)?.TryGetValue<string>(out var n) == true
            ? n.Trim() : null) is { Length: > 0 } nn ? nn : null;

    /// <summary>Normalise one stored layer object into a standard layer.
    /// A missing name becomes <see cref="Zero"/>. <paramref name="lineTypes"/>
    /// names the project's line types.</summary>
    public static DraftLayer ToStandard(JsonObject o, string[] lineTypes) {
        // A blank or missing name reads as layer 0, and the name also serves as the id.
        string name = NameOf(o) ?? Zero;
        return Norm(Standards.ReadLayer(new JsonObject {
            ["id"] = name,
            ["name"] = name,
            ["color"] = o["color"]?.DeepClone() ?? DefaultColor,
            ["visible"] = o["visible"]?.DeepClone(),
            ["locked"] = o["locked"]?.DeepClone(),
            ["group"] = o["group"]?.DeepClone(),
            ["lineWeight"] = Math.Clamp(Json.Number(o["weight"]) ?? DefaultWeight, 0.05, 2.0),
            ["lineType"] = o["lineType"]?.DeepClone()
        }, lineTypes));
    }

    /// <summary>Id and name both become the trimmed name (or the id when the name is blank);
    /// <c>0</c> stays <c>0</c>. A continuous line type becomes none, a missing weight the default.</summary>
    public static DraftLayer Norm(DraftLayer l) => l with {
        Id = l.Id == Zero ? Zero : (!string.IsNullOrWhiteSpace(l.Name) ? l.Name.Trim() : l.Id),
        Name = l.Id == Zero ? Zero : (!string.IsNullOrWhiteSpace(l.Name) ? l.Name.Trim() : l.Id),
        LineType = l.LineType is "continuous" or null ? null : l.LineType,
        LineWeight = l.LineWeight ?? DefaultWeight
    };

    /// <summary>The layers listed in a standards object's <c>layers</c> array, normalised,
    /// one per name.</summary>
    public static List<DraftLayer> InFile(JsonObject? standards) {
        if (standards?["layers"] is not JsonArray arr) return [];
        HashSet<string> ids = [.. arr.OfType<JsonObject>().Select(x =>
            ((x["id"] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null)
            ?? ((x["name"] as JsonValue)?.TryGetValue<string>(out var n) == true ? n : null) ?? Zero)];
        // Layers are matched by id, the name standing in when no id is given, so a file layer
        // whose id is missing or not a string counts as 0. Only the first layer with a given
        // normalised name is kept.
        return [.. Standards.Read(standards).Layers.Where(l => ids.Contains(l.Id)).Select(Norm)
            .DistinctBy(l => l.Name)];  // two file names folding to one model name would collide
    }

    /// <summary>One stored layer object from a standard layer. Without a line type of its own,
    /// a remembered line type from <paramref name="was"/> that is not among
    /// <paramref name="lineTypes"/> is kept; without a weight, the previous weight is kept.</summary>
    public static JsonObject ToStored(DraftLayer l, JsonObject? was, string[] lineTypes) {
        l = Norm(l);
        // A line type from the previous stored object is remembered only when it is 1 to 64
        // characters long and not among the project's current line types. This keeps a reference
        // the project cannot resolve from being dropped on save.
        string? memory = (was?["lineType"] as JsonValue)?.TryGetValue<string>(out var mem)
            == true && mem.Length is > 0 and <= 64 && !lineTypes.Contains(mem) ? mem : null;
        string? lineType = l.LineType ?? memory;
        var stored = new JsonObject {
            ["name"] = l.Name,
            ["color"] = l.Color,
            ["weight"] = Math.Clamp(l.LineWeight ?? Json.Number(was?["weight"]) ?? DefaultWeight, 0.05, 2.0),
            ["lineType"] = l.LineType ?? lineType ?? "continuous",
            ["visible"] = l.Visible,
            ["locked"] = l.Locked
        };
        if (l.Group is { } g) stored["group"] = (JsonNode)g;
        return stored;
    }

    /// <summary>The project's named draft layers: the <see cref="Stored"/> list first, in
    /// stored order, then '0' at the front if the list lacks one.
    /// <paramref name="lineTypes"/> names the project's line types.</summary>
    public static List<DraftLayer> Of(JsonObject? projectAttrs, string[] lineTypes) {
        var list = new List<DraftLayer>();
        foreach (var o in Stored(projectAttrs)) {
            var l = ToStandard(o, lineTypes);
            // Later objects with a name already seen are ignored, so the first one in stored order
            // wins.
            if (list.All(x => x.Name != l.Name)) list.Add(l);  // duplicate names fold to one
        }
        // Layer 0 is always present; when it is not stored, the default 0 goes at the front.
        if (list.All(l => l.Name != Zero)) list.Insert(0, ToStandard(new JsonObject { ["name"] = Zero }, lineTypes));
        return list;
    }

    /// <summary>The project object's <see cref="Key"/> value for the given layers.
    /// A layer equal to its stored counterpart re-emits the stored object unchanged.</summary>
    public static JsonArray Merged(JsonObject? projectAttrs, IEnumerable<DraftLayer> layers, string[] lineTypes) {
        var was = Stored(projectAttrs);
        var arr = new JsonArray();
        var have = new HashSet<string>();
        foreach (var raw in layers) {
            var l = Norm(raw);
            // Repeated names are dropped after the first, matching how the list is read.
            if (!have.Add(l.Name)) continue;
            var prior = was.FirstOrDefault(x => NameOf(x) == l.Name);
            // A '0' not stored yet that still equals the default adds nothing.
            if (prior is null && l.Name == Zero
                && l == ToStandard(new JsonObject { ["name"] = Zero }, lineTypes)) continue;
            // A layer whose stored object already reads back equal is emitted as the stored object
            // itself. Fields such as the original weight text and remembered line types therefore
            // survive a round trip untouched.
            arr.Add(prior is not null && ToStandard(prior, lineTypes) == l  // an equal layer emits the stored object as it is
                ? prior.DeepClone()
                : ToStored(l, prior, lineTypes));
        }
        return arr;
    }

    /// <summary>Moves every drafting annotation on layer <paramref name="from"/> to layer
    /// <paramref name="to"/>.</summary>
    public static void Repoint(ICommandContext ctx, string from, string to) {
        foreach (var e in ctx.Model.OfClass("IfcAnnotation")
                     .Where(e => e.PredefinedType == Predefined && e.Str("layer") == from).ToList()) {
            var attrs = e.CloneAttrs();
            attrs["layer"] = to;
            ctx.Replace(e.With(null, attrs, null));
        }
    }

    /// <summary>Moves the layers of the project's <c>drafting</c> standards into the stored
    /// <see cref="Key"/> list. Returns <c>false</c> when there is nothing to move.</summary>
    public static bool Upgrade(JsonObject projectAttrs) {
        if (projectAttrs["drafting"] is not JsonObject drafting || drafting["layers"] is not JsonArray) return false;
        string[] lineTypes = Standards.LineTypeNames(Standards.Read(drafting));
        // Existing entries are deep-cloned so the new array owns its nodes, since a JSON node can
        // belong to only one parent.
        var list = (projectAttrs[Key] as JsonArray ?? []).Select(x => x?.DeepClone()).OfType<JsonNode>().ToList();
        var zero = Norm(Standards.Layer0);
        foreach (var l in InFile(drafting)) {
            // The match ignores case, so a file layer named "walls" does not duplicate a stored
            // "Walls"; it can only add a group the stored layer lacks.
            var existing = Find(l.Name);
            if (existing is not null) {
                if (existing["group"] is null && l.Group is { } g) existing["group"] = (JsonNode)g;
            } else if (l.Name != Zero || l != zero) {
                var stored = ToStored(l, null, lineTypes);
                if (l.Name == Zero) list.Insert(0, stored);
                else list.Add(stored);
            }
        }
        // The file's layer array is removed only after the stored list is built, so running this
        // again returns false and changes nothing.
        drafting.Remove("layers");
        projectAttrs[Key] = new JsonArray(list.ToArray());
        return true;

        JsonObject? Find(string name) => list.OfType<JsonObject>()
            .FirstOrDefault(x => string.Equals(NameOf(x), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Project upgrade that moves the drafting layers of the project entity into
    /// the stored list.</summary>
    public sealed class ListUpgrade : IProjectUpgrade {
        public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations) {
            var project = entities.FirstOrDefault(e => e.Class == "IfcProject");
            if (project is null) return (entities, relations);
            var attrs = project.CloneAttrs();
            // When nothing moves, the original lists are returned unchanged.
            if (!DraftLayers.Upgrade(attrs)) return (entities, relations);
            var upgraded = project.With(null, attrs, null);
            return (entities.Select(e => e.Id == project.Id ? upgraded : e).ToList(), relations);
        }
    }
}
