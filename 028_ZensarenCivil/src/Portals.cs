using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Civil;

/// <summary>
/// A tunnel portal, or an overpass abutment: a face wall with a wing at each
/// end and a footing of its own, built with the same generator as the other
/// retaining walls.
///
/// PRESET: one key picks the wing shape and sets the other keys it needs.
/// Every other key is a catalogue parameter, and a parameter may be a formula
/// over the others.
/// </summary>
public static class Portals
{
    public const string Key = "portal";
    /// <summary>Registry key of the type preview.</summary>
    public const string PreviewClass = "ZensarenPortal";

    public static readonly string[] Presets = { "straight", "u", "flared", "warped", "abutment" };

    /// <summary>Keys the generator writes itself: an update never carries
    /// them over from the stored entity.</summary>
    static readonly HashSet<string> ConfiguratorKeys = new()
    {
        "profileId", "ifcMapping", "objectType", "ifcBridgePart", "segments", "baseThickness",
        "keyWidth", "keyDepth", "keyAt", "topElevation", "height",
    };

    public sealed record Param(string Key, string Label, string Kind, string Group,
        JsonNode Default, double? Min = null, double? Max = null, string[]? Choices = null,
        Dictionary<string, string[]>? ShowIf = null, bool Formula = true);

    public static readonly Param[] Params =
    [
        new("kind", "Structure", "choice", "Layout", Key, Choices: [Key, "abutment"], Formula: false),
        new("faceLength", "Face wall length", "length", "Layout", 10d, 1, 200),
        new("crown", "Crown elevation", "length", "Layout", 7.5, null, null),
        new("footingLevel", "Footing underside elevation", "length", "Layout", -1.5),

        new("wingLength", "Wing length", "length", "Wings", "{= (crown - embankment) * slope}", 0.5, 200),
        new("wingAngle", "Wing angle to the road (°)", "angle", "Wings", 30d, 0, 90),
        new("endCrown", "Crown at the free end", "length", "Wings", "{= embankment + 0.5}", null, null),
        new("embankment", "Embankment level at the free end", "length", "Wings", 1.0),
        new("slope", "Embankment slope 1:m", "number", "Wings", 1.5, 0.2, 10),

        new("mirror", "Right wing mirrors the left", "bool", "Wings", true, Formula: false),
        new("wingLengthRight", "Right wing length", "length", "Wings", "{= wingLength}", 0.5, 200, ShowIf: When("mirror", "false")),
        new("wingAngleRight", "Right wing angle (°)", "angle", "Wings", "{= wingAngle}", 0, 90, ShowIf: When("mirror", "false")),
        new("endCrownRight", "Right crown at the free end", "length", "Wings", "{= endCrown}", ShowIf: When("mirror", "false")),

        new("thickness", "Crown thickness", "length", "Section", 0.6, 0.1, 5),
        new("frontBatter", "Front batter n:1 (0: upright)", "number", "Section", 10d, 0, 100),
        new("backBatter", "Back batter n:1 (0: upright)", "number", "Section", 0d, 0, 100),
        new("footingThickness", "Footing thickness", "length", "Section", 1.0, 0, 5),
        new("toe", "Toe", "length", "Section", 0.6, 0, 10),
        new("heel", "Heel", "length", "Section", 1.2, 0, 10),

        new("warp", "Warped wings", "bool", "Warp", false, Formula: false),
        new("warpBatter", "Batter at the free end n:1", "number", "Warp", "{= 1 / slope}", 0.2, 100, ShowIf: When("warp", "true")),
        new("twist", "Twist along", "choice", "Warp", "slope", Choices: ["slope", "segment"], ShowIf: When("warp", "true"), Formula: false),

        new("endStyle", "Free end", "choice", "Free end", "square", Choices: ["square", "battered", "parallel"], Formula: false),
        new("endBatter", "End batter n:1", "number", "Free end", "{= 1 / slope}", 0.2, 100, ShowIf: When("endStyle", "battered")),
        new("endTurn", "End turned by (°; empty: parallel to the road)", "angle", "Free end", null, -60, 60, ShowIf: When("endStyle", "parallel")),

        new("ifc", "IFC", "choice", "Output", "assembly", Choices: ["assembly", "wall"], Formula: false),
        new("material", "Material", "text", "Output", "Reinforced concrete", Formula: false),
    ];

    static Dictionary<string, string[]> When(string key, params string[] values)
        => new() { [key] = values };

    public static JsonObject PresetOf(string preset)
    {
        var o = new JsonObject
        {
            ["kind"] = Key,
            ["wingAngle"] = 30d,
            ["warp"] = false,
        };
        switch (preset)
        {
            case "straight":
                o["wingAngle"] = 90d;
                break;
            case "u":
                o["wingAngle"] = 0d;
                break;
            case "warped":
                o["wingAngle"] = 30d;
                o["warp"] = true;
                break;
            case "abutment":
                o["kind"] = "abutment";
                o["wingAngle"] = 0d;
                o["faceLength"] = 12d;
                o["crown"] = 6d;
                o["thickness"] = 0.8;
                o["frontBatter"] = 0d;
                o["backBatter"] = 0d;
                break;
        }
        return o;
    }

    /// <summary>The catalogue: every parameter with its default, limits,
    /// choices and visibility, and what each preset sets.</summary>
    public static JsonObject Catalog() => new()
    {
        ["params"] = new JsonArray(Params.Select(p =>
        {
            var o = new JsonObject
            {
                ["key"] = p.Key, ["label"] = p.Label, ["kind"] = p.Kind, ["group"] = p.Group,
                ["default"] = p.Default?.DeepClone(), ["formula"] = p.Formula,
            };
            if (p.Min is not null) o["min"] = p.Min;
            if (p.Max is not null) o["max"] = p.Max;
            if (p.Choices is not null) o["choices"] = new JsonArray(p.Choices.Select(c => (JsonNode?)c).ToArray());
            if (p.ShowIf is not null)
                o["showIf"] = new JsonObject(p.ShowIf.Select(kv => KeyValuePair.Create(kv.Key,
                    (JsonNode?)new JsonArray(kv.Value.Select(v => (JsonNode?)v).ToArray()))));
            return o;
        }).ToArray()),
        ["presets"] = new JsonArray(Presets.Select(k => new JsonObject
        {
            ["key"] = k,
            ["set"] = PresetOf(k),
        }).ToArray()),
    };

    /// <summary>Every parameter, from the catalogue and then the stored spec
    /// on top, so a record written before a key existed gains that key at its
    /// default instead of falling to zero.</summary>
    public static JsonObject Full(JsonObject? spec)
    {
        var o = new JsonObject();
        foreach (var p in Params) o[p.Key] = p.Default?.DeepClone();
        var preset = (string?)spec?["preset"];
        // An unknown or missing preset falls to the flared one.
        var set = preset is not null && Presets.Contains(preset) ? preset : "flared";
        // Preset FIRST, so a stored key the user changed beats the preset and
        // one they did not change falls to the preset, not to the catalogue.
        foreach (var (k, v) in PresetOf(set)) o[k] = v?.DeepClone();
        o["preset"] = set;
        if (spec is not null) foreach (var (k, v) in spec) if (k != "preset") o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>The expression a stored value holds, if it is a formula:
    /// `{= a + b}` or `= a + b`. Anything else is no formula.</summary>
    public static string? FormulaOf(JsonNode? n)
    {
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return null;
        var t = s.Trim();
        // "{= a + b}" and "= a + b" both give "a + b". A plain "{a}" or a number is no formula.
        if (t.StartsWith("{=", StringComparison.Ordinal) && t.EndsWith('}')) return t[2..^1].Trim();
        if (t.StartsWith('=')) return t[1..].Trim();
        return null;
    }

    public sealed record Values(IReadOnlyDictionary<string, double> Numbers, JsonObject Spec, IReadOnlyList<string> Problems)
    {
        /// <summary>
        /// A key with no number reads as NaN, so arithmetic on it stays NaN rather than zero. Maybe
        /// turns that case into null for a fallback.
        /// </summary>
        public double this[string key] => Numbers.TryGetValue(key, out var v) ? v : double.NaN;
        public double? Maybe(string key) => Numbers.TryGetValue(key, out var v) && double.IsFinite(v) ? v : null;
        public string Text(string key, string fallback) => (string?)Spec[key] is { Length: > 0 } s ? s : fallback;
        /// <summary>
        /// A flag may be stored as a JSON bool or as the string "true"; anything else is false.
        /// </summary>
        public bool Flag(string key) => Spec[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b
            : Spec[key] is JsonValue vv && vv.TryGetValue<string>(out var s) && s == "true";
    }

    /// <summary>Evaluates the whole catalogue. A parameter's formula may name
    /// another one (`{= embankment + 0.5}`); `height` is the crown over the
    /// footing's underside.</summary>
    public static Values Evaluate(JsonObject? given, IModelView? m)
        => EvaluateWith(Params, Full(given), m,
            (key, get) => key.Equals("height", StringComparison.OrdinalIgnoreCase) && get("crown") is { } c && get("footingLevel") is { } f ? c - f : null);

    /// <summary>`extra` answers a name before the catalogue does; a name
    /// neither knows is looked up in the project's formula values.</summary>
    public static Values EvaluateWith(Param[] ps, JsonObject spec, IModelView? m,
        Func<string, Func<string, double?>, double?>? extra = null)
    {
        var numbers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        var busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kinds = ps.ToDictionary(p => p.Key, p => p, StringComparer.OrdinalIgnoreCase);

        double? Dnr(string key)
        {
            // Only finite values that have passed the limits are cached. A key that gave no number
            // is worked out again each time it is named, which is why the problems are made
            // distinct at the end.
            if (numbers.TryGetValue(key, out var known)) return known;
            // The hook gets Dnr itself, so a derived name such as height can read crown and
            // footingLevel through the same cache and limits.
            if (extra?.Invoke(key, Dnr) is { } e) return e;
            // Choice, bool and text parameters never give a number, even when their stored value
            // looks numeric.
            if (!kinds.TryGetValue(key, out var p) || p.Kind is "choice" or "bool" or "text") return null;
            var n = spec[p.Key];
            double? v;
            var f = FormulaOf(n);
            if (f is not null)
            {
                // The busy set catches a formula that reaches itself, directly or through others.
                // The inner call then gives null and a problem, and the outer formula reports that
                // it gives no number, so evaluation never loops.
                if (!busy.Add(p.Key)) { problems.Add(p.Label + ": its formula reads itself."); return null; }
                // A name is answered by the catalogue or the hook first. Only a name neither knows
                // reaches the project's formula values, and with no model it is left unresolved.
                var (x, err) = Expr.TryEvalValue(f, name => Dnr(name) is { } v ? XValue.Of(v) : m is null ? null : ParamScopes.ProjectFormulaValue(m, name));
                busy.Remove(p.Key);
                v = x?.Number;
                if (v is null) problems.Add(p.Label + ": " + (err ?? "the formula gives no number."));
            }
            else
            {
                // A plain value may be a JSON number or a string. The string may use a decimal
                // comma, so "1,5" reads as 1.5.
                v = n is null ? null : Json.Number(n) ?? (n is JsonValue t && t.TryGetValue<string>(out var s) &&
                    double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null);
            }
            if (v is { } got && double.IsFinite(got))
            {
                // min/max in the Parameters panel: a wall thickness must not go negative.
                if (p.Min is { } lo && got < lo) { problems.Add(p.Label + ": at least " + lo.ToString(CultureInfo.InvariantCulture) + "."); got = lo; }
                if (p.Max is { } hi && got > hi) { problems.Add(p.Label + ": at most " + hi.ToString(CultureInfo.InvariantCulture) + "."); got = hi; }
                numbers[p.Key] = got;
                return got;
            }
            return null;
        }
        foreach (var p in ps) Dnr(p.Key);
        // Each parameter is asked for in catalogue order. Keys already reached through a formula
        // come from the cache.
        return new Values(numbers, spec, problems.Distinct().ToList());
    }

    /// <summary>Every point of the wall in plan, the name of each leg and
    /// the leg that is the face wall.</summary>
    public sealed record Layout(List<Vec2> Path, bool HighOnLeft, int FaceLeg, List<string> Names, List<string> Notes);

    /// <summary>The wall in plan: a stored path as it stands, else the face
    /// wall across the road at the origin with a wing swung back from each
    /// end.</summary>
    public static Layout LayOut(Values v, Vec2 origin, Vec2 direction)
    {
        static double Rad(double deg) => deg * Math.PI / 180.0;
        var notes = new List<string>();
        var isAbutment = v.Text("kind", Key) == "abutment";

        // A stored path is drawn as it stands: with three legs or more, its
        // first and last legs are the wings.
        if (v.Spec["path"] is JsonArray stored && Args.StoredPoints(stored) is { Count: >= 2 } picked)
        {
            var kept = Chain.Clean(picked, null).Item1.ToList();
            // With four points or more (three legs or more), the first leg is the right wing and
            // the last the left wing, and the face is leg 1. With fewer points every leg is face
            // wall and the face is leg 0.
            var names = Enumerable.Range(0, kept.Count - 1).Select(i =>
                kept.Count >= 4 && i == 0 ? "Right wing" :
                kept.Count >= 4 && i == kept.Count - 2 ? "Left wing" :
                "Face wall").ToList();
            return new Layout(kept, !isAbutment, kept.Count >= 4 ? 1 : 0, names, notes);
        }

        // Without a direction the road runs along +Y.
        var fwd = direction.Length < 1e-9 ? new Vec2(0, 1) : direction.Normalized();
        var left = fwd.Perp;
        // Half the face on each side of the origin, so a 10 m face puts each shoulder 5 m from the
        // road axis.
        var fl = v["faceLength"] / 2.0;
        var rightShoulder = origin - left * fl;
        var leftShoulder = origin + left * fl;
        // The angle a wing makes with the road (with its face). One field for
        // both when we mirror, two independents otherwise - the same shape as
        // the wing length and the crown at the free end.
        var angL = Rad(v["wingAngle"]);
        var angRDeg = v.Flag("mirror") ? v["wingAngle"] : (v.Maybe("wingAngleRight") ?? v["wingAngle"]);
        var angR = Rad(angRDeg);
        var wl = v["wingLength"];
        var wlR = v.Flag("mirror") ? v["wingLength"] : (v.Maybe("wingLengthRight") ?? v["wingLength"]);
        var rEnd = rightShoulder;
        var lEnd = leftShoulder;
        // At 0° a wing runs along the road beside the road ("u"). At 90° it continues the face
        // line ("straight"). The right wing uses minus left, so it mirrors the left wing across
        // the road axis.
        var uL = fwd * Math.Cos(angL) + left * Math.Sin(angL);
        var uR = fwd * Math.Cos(angR) - left * Math.Sin(angR);
        // The path runs from the right free end to the right shoulder, the left shoulder and the
        // left free end. Segment 0 is therefore walked from its free end inward.
        var p = new List<Vec2>
        {
            rEnd + uR * wlR,
            rEnd,
            lEnd,
            lEnd + uL * wl,
        };
        return new Layout(p, !isAbutment, 1, ["Right wing", "Face wall", "Left wing"], notes);
    }

    /// <summary>The generator arguments for one portal: the retaining wall
    /// along the plan path, one segment per leg with its own crown at each
    /// end, warp and free-end treatment, and the IFC class.</summary>
    public static (JsonObject Attrs, string Class, List<string> Notes) Attrs(Values v, JsonObject raw, Vec2 origin, Vec2 direction, string? materialId, string? profileId)
    {
        var lay = LayOut(v, origin, direction);
        var notes = new List<string>(lay.Notes);
        var p = lay.Path;
        var n = p.Count - 1;
        var crown = v["crown"];
        var floor = v["footingLevel"];
        var footing = v["footingThickness"];
        // With the defaults (crown 7.5, underside -1.5, footing 1.0), the threshold is -0.2, so no
        // note is given.
        if (crown < floor + footing + 0.3) notes.Add("The crown is less than 30 cm over the footing.");
        var endCrown = v["endCrown"];
        var rightCrown = v.Flag("mirror") ? endCrown : (v.Maybe("endCrownRight") ?? endCrown);
        var warp = v.Flag("warp");
        var batter = v["frontBatter"];
        // The slope is floored at 0.2, so the derived batter is at most 5. A slope of 1.5 gives
        // about 0.667.
        var warpBatter = v.Maybe("warpBatter") ?? (1d / Math.Max(0.2, v["slope"]));
        var endStyle = v.Text("endStyle", "square");

        var spec = new RetainingWalls.Spec(
            v["thickness"],
            1,
            crown,
            0.3,
            v["thickness"] + v["toe"] + v["heel"],
            footing,
            lay.HighOnLeft);
        var a = RetainingWalls.Attrs(p, spec, materialId);
        a["frontBatter"] = Math.Max(0, batter);
        a["backBatter"] = Math.Max(0, v["backBatter"]);
        a["toe"] = Math.Max(0, v["toe"]);
        a["heel"] = Math.Max(0, v["heel"]);

        var segments = new JsonArray();
        for (int s = 0; s < n; s++)
        {
            var seg = new JsonObject { ["name"] = lay.Names[s], ["footingLevel"] = floor };
            // Only a path of three legs or more has wings. A one- or two-leg path keeps the full
            // crown on every leg.
            var wing = n >= 3 && (s == 0 || s == n - 1);
            // The right wing's free end is its start. The left wing's free end is its end. The end
            // crown never rises above the main crown.
            if (wing && s == 0) { seg["topStart"] = Math.Min(rightCrown, crown); seg["topEnd"] = crown; }
            else if (wing) { seg["topStart"] = crown; seg["topEnd"] = Math.Min(endCrown, crown); }
            else { seg["topStart"] = crown; seg["topEnd"] = crown; }
            if (wing && warp)
            {
                seg["warp"] = true;
                // The warp batter sits at the free end and the face batter at the shoulder, so
                // each wing twists from one to the other.
                if (s == 0) { seg["frontBatter"] = warpBatter; seg["frontBatterEnd"] = batter; }
                else { seg["frontBatter"] = batter; seg["frontBatterEnd"] = warpBatter; }
                if (v.Text("twist", "slope") == "segment") seg["twist"] = "segment";
            }
            // The free-end treatment goes on the first and last legs even when they are not wings.
            // A single leg gets it as both.
            if (s == 0 || s == n - 1)
            {
                var wdir = (p[s + 1] - p[s]).Normalized();
                var leftOfWing = lay.HighOnLeft ? wdir.Perp : -wdir.Perp;
                switch (endStyle)
                {
                    case "battered":
                        seg["endBatter"] = v.Maybe("endBatter") ?? (1d / Math.Max(0.2, v["slope"]));
                        break;
                    case "parallel":
                        // A given turn is clamped to ±60° and is used instead of the derived one.
                        if (v.Maybe("endTurn") is { } et) seg["endTurn"] = Math.Clamp(et, -60, 60);
                        else if (EndTurnParallel(p, s, n, wdir, leftOfWing, direction) is { } derived)
                            seg["endTurn"] = derived;
                        else notes.Add(lay.Names[s] + ": its end is square to it, already parallel to the road, or would turn more than 60°.");
                        break;
                }
            }
            segments.Add(seg);
        }
        a["segments"] = segments;
        a[Key] = raw.DeepClone();
        if (profileId is not null) a["profileId"] = profileId;

        var isAbutment = v.Text("kind", Key) == "abutment";
        var cls = "RETAININGWALL";
        if (v.Text("ifc", "assembly") == "assembly")
        {
            a["ifcMapping"] = "assembly";
            a["exportAs"] = "IfcElementAssembly";
            a["objectType"] = isAbutment ? "Abutment" : "Tunnel portal";
            // ABUTMENT is used only for the assembly mapping; the wall mapping keeps
            // RETAININGWALL.
            cls = isAbutment ? "ABUTMENT" : "USERDEFINED";
            if (isAbutment) a["ifcBridgePart"] = "ABUTMENT";
        }
        return (a, cls, notes);
    }

    /// <summary>The turn that sets the end's own face parallel to the road,
    /// but only when it is not aligned with it already and turns no more
    /// than 60°.</summary>
    static double? EndTurnParallel(List<Vec2> path, int i, int n, Vec2 d, Vec2 h, Vec2 road)
    {
        var fwd = road.Length < 1e-9 ? new Vec2(0, 1) : road.Normalized();
        // The sign flips because the first leg's free end is at its start and the last leg's is at
        // its end.
        var s = i == n - 1 ? 1d : -1d;
        var cross = Vec2.Dot(h, fwd);
        // A leg whose side normal is square to the road gives no turn. Dividing by it would blow
        // up.
        if (Math.Abs(cross) < 1e-6) return null;
        var turn = Math.Atan(s * Vec2.Dot(d, fwd) / cross) * 180 / Math.PI;
        // The turn is kept only when it is above zero and at most 60°; otherwise null and the
        // caller adds a note.
        return !(Math.Abs(turn) > 60 + 1e-9) && !(Math.Abs(turn) < 1e-9) ? turn : null;
    }

    /// <summary>The picked point and direction, from whichever the portal form
    /// sends. On update, a missing point falls back on the stored wall.</summary>
    public static (Vec2 Origin, Vec2 Direction) Placement(IModelView m, JsonObject a, JsonObject? stored)
    {
        // An axis pick wins over origin and direction. The point is projected onto the road's
        // line, and the direction there may be reversed.
        if (a["axis"] is JsonObject ax && (string?)ax["id"] is { } axId && m.Get(axId) is { } road && PointOf(ax["at"]) is { } along)
        {
            var chain = Corridors.Is(road) ? Corridors.ChainOf(road)
                : new Chain(Terrains.Contour(road, "path") is { Count: >= 2 } swept ? swept : Args.StoredPoints(road.Attrs["points"])!, 0);
            if (chain.Segments == 0) throw new Zensaren.Platform.CommandException("The axis picked has no line to follow.");
            var u = chain.Project(along).Station;
            var d = chain.DirectionAt(u);
            if (ax["reverse"] is JsonValue rv && rv.TryGetValue<bool>(out var rev) && rev) d = -d;
            return (chain.PointAt(u), d);
        }

        var origin = PointOf(a["origin"]) ?? PointOf(stored?["origin"]) ?? new Vec2();
        var delta = PointOf(a["towards"]) is { } towards ? towards - origin
            : PointOf(a["direction"]) ?? PointOf(stored?["direction"]) ?? new Vec2(0, 1);
        // Only the two-point form can give a zero direction. A stored or default direction is
        // taken as it is.
        if (delta.Length < 1e-6) throw new Zensaren.Platform.CommandException("The road's direction is not given: the second point is on the first.");
        return (origin, delta.Normalized());
    }

    /// <summary>A point stored as an array of two numbers.</summary>
    internal static Vec2? PointOf(JsonNode? n)
        => n is JsonArray arr && arr.Count >= 2 && Json.Number(arr[0]) is { } x && Json.Number(arr[1]) is { } y
            ? new Vec2(x, y) : null;

    /// <summary>The catalogue, the add and update commands, the live values
    /// query and the type preview.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Catalog(Key, Catalog());

        r.Command("addPortal", "Portal or abutment", (ctx, a) =>
        {
            // The spec is cloned because Add rewrites its origin and direction.
            var spec = (a["spec"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            var p = Placement(ctx.Model, a, null);
            var e = Add(ctx, spec, p.Origin, p.Direction, (string?)a["name"], SiteCommandsStorey(ctx.Model, a));
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("updatePortal", "Change portal or abutment", (ctx, a) =>
        {
            var e = Spatial.Require(ctx.Model, (string?)a["id"], "ZensarenRetainingWall");
            var stored = e.Attrs[Key] as JsonObject;
            // Without a spec in the arguments, the stored one is rebuilt.
            var spec = (a["spec"] as JsonObject)?.DeepClone() as JsonObject
                ?? (stored?.DeepClone() as JsonObject) ?? new JsonObject();
            var p = Placement(ctx.Model, a, stored);
            var origin = p.Origin; var direction = p.Direction;
            // The placement is written into the spec, so a later update with no point lands in the
            // same place.
            spec["origin"] = new JsonArray(origin.X, origin.Y);
            spec["direction"] = new JsonArray(direction.X, direction.Y);

            var v = Evaluate(spec, ctx.Model);
            var material = Materials.Ensure(ctx, v.Text("material", "Reinforced concrete"), "#a8a8a8");
            var (attrs, cls, _) = Attrs(v, spec, origin, direction, material.Id, ProfileOf(ctx.Model, spec));
            // A stored key the rebuild does not write, and that is not one the
            // generator writes itself, is carried over.
            foreach (var (k, prev) in e.Attrs)
                if (!attrs.ContainsKey(k) && !ConfiguratorKeys.Contains(k)) attrs[k] = prev?.DeepClone();
            ctx.Replace(e.With(null, attrs, cls));
            return null;
        });

        // Every number, the plan path and the problems, for the modal's live
        // readout.
        r.Query("civil.portalValues", (q, a) =>
        {
            // With no spec given, the values come from the catalogue and the default preset.
            if (a["spec"] is not JsonObject stored) stored = new JsonObject();
            var v = Evaluate(stored, q.Model);
            var placement = Placement(q.Model, a, stored);
            var origin = placement.Origin; var direction = placement.Direction;
            var lay = LayOut(v, origin, direction);
            // Only the notes are used here. A null material and profile do not change them.
            var notes = Attrs(v, stored, origin, direction, null, null).Notes;
            return new JsonObject
            {
                ["values"] = new JsonObject(v.Numbers.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)Math.Round(kv.Value, 6)))),
                ["problems"] = new JsonArray(v.Problems.Concat(notes).Select(p => (JsonNode?)p).ToArray()),
                ["path"] = new JsonArray(lay.Path.Select(p => (JsonNode?)new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6))).ToArray()),
            };
        });

        r.Service<ITypePreview>(new PortalPreview());
    }

    /// <summary>Creates one portal's entity; `more` adds attributes on
    /// top.</summary>
    public static Entity Add(ICommandContext ctx, JsonObject raw, Vec2 origin, Vec2 direction, string? name,
        string? storeyId, JsonObject? more = null)
    {
        // Removing first puts origin and direction at the end of the object, after the other keys.
        raw.Remove("origin"); raw.Remove("direction");
        raw["origin"] = new JsonArray(origin.X, origin.Y);
        raw["direction"] = new JsonArray(direction.X, direction.Y);

        var v = Evaluate(raw, ctx.Model);
        var material = Materials.Ensure(ctx, v.Text("material", "Reinforced concrete"), "#a8a8a8");
        var (attrs, cls, _) = Attrs(v, raw, origin, direction, material.Id, ProfileOf(ctx.Model, raw));
        if (more is not null) foreach (var (k, value) in more) attrs[k] = value?.DeepClone();
        var label = v.Text("kind", Key) == "abutment" ? "Abutment" : "Tunnel portal";
        // The default name numbers portals among retaining walls that carry a portal spec,
        // counting this one.
        var n = ctx.Model.OfClass("ZensarenRetainingWall").Count(x => x.Attrs[Key] is JsonObject) + 1;
        var e = new Entity(ctx.NewId(), "ZensarenRetainingWall", name?.Trim() is { Length: > 0 } t ? t : $"{label} {n}", attrs, cls);
        ctx.Add(e);
        if (storeyId is not null) Spatial.Contain(ctx, storeyId, e.Id);
        return e;
    }

    // The stored profile id, only while it names a section profile with at
    // least one ring.
    static string? ProfileOf(IModelView m, JsonObject raw)
        => (string?)raw["profileId"] is { Length: > 0 } id && m.Get(id) is { Class: "ZensarenSectionProfile" } p
            && ProjectProfiles.Read(p) is { Rings.Count: > 0 } ? id : null;

    /// <summary>The storey a site command lands in: the one the arguments
    /// name as `storeyId`, else the model's first storey.</summary>
    static string? SiteCommandsStorey(IModelView m, JsonObject a)
        => (string?)a["storeyId"] is { } named ? named : Spatial.Storeys(m).FirstOrDefault()?.Id;
}
