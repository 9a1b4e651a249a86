using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>The settings the drawings are dimensioned by — which dimension strings a layout
/// carries, and how they space — as they are kept on the model (the external walls'
/// strings and the rooms' — `dimensionRules`). The same for the exterior and the per-
/// room orthographics because the drawings are parts of the same set; told apart only
/// because an exterior and a room's carry different strings.</summary>
public sealed record DimensionRules(
    IReadOnlyList<(string Kind, bool On)> Strings, // every kind, and whether it is drawn
    double Offset,                                 // the inner string's offset from the wall, on the paper, mm
    double Spacing,                                // the gap between two strings, on the paper, mm
    string? DimStyle,                              // the dimension style everything is drawn in
    string MeasureTo,                              // the exterior: faces | core | axes
    double MinOpening)                             // an opening narrower than this is not dimensioned, m

{
    public const string Key = "dimensionRules";

    /// <summary>The exterior wall strings.</summary>
    public static readonly string[] ExteriorKinds = ["details", "openings", "axes", "rooms", "overall"];
    /// <summary>The room strings.</summary>
    public static readonly string[] RoomKinds = ["details", "overall"];

    public static readonly string[] MeasureTos = ["faces", "core", "axes"];

    /// <summary>The exterior is drawn with every string, the rooms with the details alone;
    /// both measured to the faces, in no dimension style of their own.</summary>
    public static DimensionRules ExteriorDefault =>
        new(ExteriorKinds.Select(k => (k, true)).ToList(), Offset: 10, Spacing: 7, DimStyle: null, MeasureTo: "faces", MinOpening: 0);

    /// <summary>
    /// Room drawings keep the overall string listed but off, so turning it on keeps its place after
    /// details.
    /// </summary>
    public static DimensionRules RoomDefault =>
        new([("details", true), ("overall", false)], Offset: 5, Spacing: 7, DimStyle: null, MeasureTo: "faces", MinOpening: 0);

    /// <summary>
    /// A kind listed but off counts as absent.
    /// </summary>
    public bool Has(string kind) => Strings.Any(s => s.Kind == kind && s.On);

    /// <summary>The strings that are to be dimensioned, in the order they are listed.</summary>
    public List<string> Order => [.. Strings.Where(s => s.On).Select(s => s.Kind)];

    public JsonObject ToJson(bool exterior) {
        JsonObject o = new() {
            ["strings"] = new JsonArray(Strings.Select(s => (JsonNode?)new JsonObject { ["kind"] = s.Kind, ["on"] = s.On }).ToArray()),
            ["offset"] = Offset,
            ["spacing"] = Spacing,
            ["dimStyle"] = DimStyle,
            ["minOpening"] = MinOpening,
        };
        // Only the exterior carries measureTo; room JSON leaves it out.
        if (exterior) o["measureTo"] = MeasureTo;
        return o;
    }

    /// <summary>Changes what `n` sets, on what is. When strings are sent, the listed ones come
    /// first in the order given, on unless said otherwise; the ones not mentioned follow,
    /// turned off; a kind of the other family is an error.</summary>
    public static DimensionRules Read(JsonNode? n, DimensionRules basis, bool exterior) {
        // Anything but an object, null included, changes nothing.
        if (n is not JsonObject o) return basis;
        string[] kinds = exterior ? ExteriorKinds : RoomKinds;
        string what = exterior ? "Exterior dimensions" : "Room dimensions";

        // Without a "strings" array the basis order and states are kept as they are.
        List<(string Kind, bool On)> strings = [.. basis.Strings];
        if (o["strings"] is JsonArray ss) {
            List<(string Kind, bool On)> listed = [];
            foreach (JsonNode? el in ss) {
                (string? Kind, bool On) s = el is JsonObject so ? ((string?)so["kind"], so["on"] is JsonValue on && on.TryGetValue(out bool u) ? u : true)
                    : el is JsonValue v && v.TryGetValue(out string? t) ? (t, true) : (null, false);
                if (s.Kind is not { } kind || !kinds.Contains(kind))
                    throw new CommandException($"{what}: „{s.Kind}” is not a dimension string; they are {string.Join(", ", kinds)}.");

                if (listed.Any(l => l.Kind == kind))
                    throw new CommandException($"{what}: the string „{kind}” is listed twice.");
                listed.Add((kind, s.On));
            }
            // What is not mentioned follows the listed ones, turned off.
            foreach (string k in kinds) if (!listed.Any(l => l.Kind == k)) listed.Add((k, false));
            // The result always holds every kind of the family exactly once, e.g. exterior
            // ["rooms", "axes"] gives rooms, axes on, then details, openings, overall off.
            strings = listed;
        }

        // A key that is present but not a finite number in range fails; only an absent key keeps
        // the old value, so null is an error here, not a reset.
        double Mm(string key, double old, double min) {
            if (!o.ContainsKey(key)) return old;
            if (Json.Number(o[key]) is not { } d || !double.IsFinite(d) || d < min || d > 200)
                throw new CommandException($"{what}: the {key} is {min} to 200 mm on the paper.");
            return d;
        }

        // The offset may be as small as 0.5 mm, the spacing no less than 1 mm; both at most 200
        // mm.
        double offset = Mm("offset", basis.Offset, 0.5), spacing = Mm("spacing", basis.Spacing, 1);
        // A present but empty or non-string style is taken as no style of its own, not as an
        // error.
        string? dimStyle = !o.ContainsKey("dimStyle") ? basis.DimStyle : (string?)o["dimStyle"] is { Length: > 0 } ds ? ds : null;

        string measureTo = basis.MeasureTo;
        // Room rules ignore measureTo even when sent; they keep the basis value and never write it
        // out.
        if (exterior && o.ContainsKey("measureTo")) {
            if ((string?)o["measureTo"] is not { } mt || !MeasureTos.Contains(mt)) throw new CommandException($"{what}: measure to the walls' faces, their core or their axes.");
            measureTo = mt;
        }

        double minOpening = basis.MinOpening;
        if (o.ContainsKey("minOpening")) {
            // Written as a negated range so NaN fails too; 100 m is the upper bound though the
            // message names only the lower.
            if (Json.Number(o["minOpening"]) is not { } mo || !(mo >= 0 && mo < 100)) throw new CommandException($"{what}: the narrowest opening dimensioned is 0 m or more.");
            minOpening = mo;
        }

        return new DimensionRules(strings, offset, spacing, dimStyle, measureTo, minOpening);
    }

    static JsonObject? Stored(IModelView m) => Spatial.Project(m)?.Attrs[Key] as JsonObject;

    /// <summary>The exterior — what the model says, then what the settings dialog sends.</summary>
    public static DimensionRules Exterior(IModelView m, JsonNode? over = null) => Read(over, Safe(Stored(m)?["exterior"], ExteriorDefault, true), exterior: true);

    /// <summary>The rooms — the same, for the per-room orthographics.</summary>
    public static DimensionRules Rooms(IModelView m, JsonNode? over = null) => Read(over, Safe(Stored(m)?["rooms"], RoomDefault, false), exterior: false);

    /// <summary>What is on the project is read, but one that won't is the defaults — a settings
    /// dialog asking for them must under no condition fail with an error, since to open it
    /// to correct them would mean this very thing.</summary>
    static DimensionRules Safe(JsonNode? n, DimensionRules basis, bool exterior) {
        // A stored value that fails to read falls back to the whole basis, not to the parts that
        // did read, so one bad field resets every setting of that family.
        try { return Read(n, basis, exterior); } catch (CommandException) { return basis; }
    }

    public static void Register(IModuleRegistry r) {
        // What the drawings are dimensioned by, as the model says it, the defaults next
        // to it — a settings dialog reads here what the boxes are to show.
        r.Query(Key, (q, _) => new JsonObject {
            ["exterior"] = Exterior(q.Model).ToJson(true),
            ["rooms"] = Rooms(q.Model).ToJson(false),
            ["defaults"] = new JsonObject { ["exterior"] = ExteriorDefault.ToJson(true), ["rooms"] = RoomDefault.ToJson(false) },
        });

        // Each part sent is read on top of what the project has; one sent as null goes
        // back to the defaults, one omitted stays as it is.
        r.Command("setDimensionRules", "Dimension rules", (ctx, a) => {
            Entity project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            JsonObject proj = project.CloneAttrs();
            JsonObject d;
            // The stored object is cloned so the parts not sent keep their stored form; only the
            // parts named in the arguments are rewritten.
            d = proj[Key] is JsonObject s ? (JsonObject)s.DeepClone() : [];
            foreach ((string part, bool exterior, JsonNode? over) in new[] {
                ("exterior", true, a["exterior"]),
                ("rooms", false, a["rooms"]),
            }) {
                // A part absent from the arguments is left untouched; ContainsKey tells an absent
                // part from one sent as null, which a["..."] alone cannot.
                if (!a.ContainsKey(part)) continue;
                if (over is null) { d.Remove(part); continue; }
                // The basis is what the model already yields, stored value over defaults, so the
                // sent fields change only what they name; a bad stored value is taken as the
                // defaults here.
                DimensionRules cur = exterior ? Exterior(ctx.Model) : Rooms(ctx.Model);
                d[part] = Read(over, cur, exterior).ToJson(exterior);
            }
            // An empty object is removed rather than stored, so clearing both parts leaves the
            // project with no key at all and both families read as defaults.
            if (d.Count > 0) proj[Key] = d; else proj.Remove(Key);
            ctx.Replace(project.With(null, proj, null));

            return null;
        });
    }
}
