/*
 * Checks user-drawn bar shape definitions given as JSON and rewrites them into a fixed, trimmed
 * form. It hashes that form into a code, caches a built shape under that code, and turns leg
 * formulas into corner points. It also registers the model class, queries and commands that
 * create, edit, delete, export and import these shapes. Check runs before anything is hashed,
 * stored or drawn, so every later step sees only the rewritten form. updateShape pushes a changed
 * definition onto every bar that refers to the shape entity.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Bar shapes as data.</summary>
/// <remarks>
/// The built-in shapes are the computations in <see cref="RebarShapes"/>. A shape kept here is an entity instead: a code
/// and a label, some parameters with defaults, and legs that are <em>lengths as formulas</em> and <em>turns</em>, with
/// an optional hook angle at each end.
/// <para>
/// A registered shape is keyed by a code derived from its definition: the same definition is the same code. Shapes can be
/// written to a library file and merged from one.
/// </para></remarks>
public static class RebarShapeData
{
    /// <summary>
    /// Class name of the model entities whose "def" attribute holds a checked definition.
    /// </summary>
    public const string Class = "ZensarenBarShape";

    /// <summary>
    /// Every code derived by CodeOf begins with this text.
    /// </summary>
    public const string Prefix = "user:";

    /// <summary>
    /// Format tag handed to LibraryFile.Of, so library files are written and read under one spec.
    /// </summary>
    public const string FileFormat = "zensaren-bar-shapes";

    /// <summary>How many legs a shape may have.</summary>
    public const int MaxLegs = 24;

    /// <summary>
    /// Process-wide cache from derived code to built shape. Nothing in this class removes entries,
    /// so a code stays findable after its entity is changed or deleted.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ShapeDef> Known = new();

    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    /// <summary>The code of a checked definition: a hash of the definition under <see cref="Prefix"/>.</summary>
    public static string CodeOf(JsonObject def)
        => Prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(def.ToJsonString())))[..16].ToLowerInvariant();

    /// <summary>The shape registered under a code, if any.</summary>
    public static ShapeDef? Find(string code)
        => code is not null && Known.TryGetValue(code, out var d) ? d : null;

    /// <summary>Validates a library entry and derives its code — same code, same shape, in any model.</summary>
    public static string Register(JsonNode? n)
    {
        // Hashing the checked form rather than the input means key order, padding spaces and
        // unknown fields do not change the code: " 21 " and "21" give one code.
        var def = Check(n);
        var code = CodeOf(def);
        // GetOrAdd keeps whichever shape is stored first under a code. A second registration of
        // the same definition reuses it.
        Known.GetOrAdd(code, _ => Build(code, def));
        return code;
    }

    /// <summary>
    /// Falls back to d wherever Json.Number yields null for the node.
    /// </summary>
    private static double Num(JsonNode? n, double d) => Json.Number(n) ?? d;

    /// <summary>Throws a <see cref="CommandException"/> unless the entry is a shape a project can use.</summary>
    public static JsonObject Check(JsonNode? n)
    {
        if (n is not JsonObject o) throw new CommandException("A bar shape is {code, label, params, legs}.");
        var code = ((string?)o["code"])?.Trim();
        // After trimming, the code must be 1 to 40 characters.
        if (code is not { Length: > 0 and <= 40 }) throw new CommandException("A bar shape needs its code (as the standard names it: 21, 11, L1…).");
        var label = ((string?)o["label"])?.Trim();
        // A blank label becomes "Shape " plus the code, e.g. "Shape 21".
        var name = label is { Length: > 0 } ? label : "Shape " + code;

        // Parameters: a key, its label, its default, and the least it may take.
        var ps = new JsonArray();
        var keys = new List<string>();
        foreach (var x in o["params"] as JsonArray ?? [])
        {
            // A key has 1 to 12 characters of letters, digits or underscore and starts with a
            // letter: "R1" passes, "1R" and "A-B" fail.
            if (x is not JsonObject p || ((string?)p["key"])?.Trim() is not { Length: > 0 and <= 12 } k
                || !k.All(ch => char.IsLetterOrDigit(ch) || ch == '_') || !char.IsLetter(k[0]))
                throw new CommandException("Each parameter has a key of letters and digits (A, B, R1).");
            // The comparison ignores case, so "a" and "A" clash, matching the case-blind lookups
            // used when formulas are evaluated.
            if (keys.Contains(k, StringComparer.OrdinalIgnoreCase)) throw new CommandException($"The parameter „{k}” is there twice.");
            keys.Add(k);
            // An absent default is 0.5 m and an absent minimum 0.01 m. A default of 0.005 given
            // without a minimum therefore fails, because the minimum 0.01 then exceeds it.
            var d = Num(p["default"], 0.5);
            var min = Num(p["min"], 0.01);
            // Each test is written as a negation, so a NaN value fails too.
            if (!(d > 0) || !(d <= 50) || !(min >= 0) || !(min <= d)) throw new CommandException($"{k}: its default is above 0 and at most 50 m, its least value at most its default.");
            ps.Add(new JsonObject { ["key"] = k, ["label"] = ((string?)p["label"])?.Trim() is { Length: > 0 } l ? l : k, ["default"] = d, ["min"] = min });
        }
        // The parameters' defaults, for checking the legs' formulas.
        var values = keys.ToDictionary(k => k, k => Num(ps.OfType<JsonObject>().First(x => (string?)x["key"] == k)["default"], 0.5),
            StringComparer.OrdinalIgnoreCase);

        // Legs: a length, and a turn after every leg but the last.
        if (o["legs"] is not JsonArray legs || legs.Count == 0 || legs.Count > MaxLegs)
            throw new CommandException($"A bar shape has one to {MaxLegs} legs.");
        // Each length is evaluated with the parameter defaults, and a name that is not a parameter
        // is looked up as null. The source text is kept, not the number.
        var outLegs = new JsonArray();
        for (var i = 0; i < legs.Count; i++)
        {
            if (legs[i] is not JsonObject l) throw new CommandException($"Leg {i + 1} is {{length, turn}}.");
            var lenSrc = l["length"]?.ToString()?.Trim();
            if (lenSrc is null) throw new CommandException($"Leg {i + 1} needs its length (a parameter or a formula).");
            var (len, why) = Expr.TryEval(lenSrc, k => values.TryGetValue(k, out var v) ? v : null);
            if (why != null) throw new CommandException($"Leg {i + 1}'s length: {why}");
            // With A = B = 0.5, a length "A-B" gives 0 and is rejected.
            if (len is not ( > 0)) throw new CommandException($"Leg {i + 1} is not longer than 0 with the defaults.");
            var leg = new JsonObject { ["length"] = lenSrc };
            // Only legs before the last keep a turn; one given on the last leg is dropped.
            if (i < legs.Count - 1)
            {
                // A leg with no turn turns 90°.
                var turnSrc = l["turn"]?.ToString()?.Trim() ?? "90";
                var (turn, why2) = Expr.TryEval(turnSrc, k => values.TryGetValue(k, out var v) ? v : null);
                if (why2 != null) throw new CommandException($"Leg {i + 1}'s turn: {why2}");
                // The turn, evaluated with the defaults, must lie from −180° to 180°.
                if (turn is not (>= -180 and <= 180)) throw new CommandException($"Leg {i + 1}'s turn is −180° to 180°.");
                leg["turn"] = turnSrc;
            }
            outLegs.Add(leg);
        }

        // The keys are always built in this order, so equal definitions serialise to the same text
        // and hash to the same code.
        var def = new JsonObject
        {
            ["code"] = code,
            ["label"] = name,
            ["params"] = ps,
            ["legs"] = outLegs,
        };
        if (((string?)o["standard"])?.Trim() is { Length: > 0 } std) def["standard"] = std;
        // An empty or absent layer becomes "Bare_Longitudinale".
        def["layer"] = ((string?)o["layer"])?.Trim() is { Length: > 0 } ly ? ly : "Bare_Longitudinale";
        var diameter = Num(o["diameter"], 0.012);
        // 0.004 to 0.05 m, so the 12 mm default passes.
        if (diameter is not (>= 0.004 and <= 0.05)) throw new CommandException("A shape's diameter is 4 to 50 mm.");
        def["diameter"] = diameter; // the shape's own ⌀, in metres
        if (o["hooks"] is JsonObject hooks)
        {
            // The angle each end of the shape is bent at, kept where it is between 10° and 180°.
            var hs = new JsonObject();
            // An end whose angle is missing or outside 10°–180° is dropped without error. If
            // neither end survives, the definition has no "hooks" at all.
            foreach (var end in new[] { "start", "end" })
                if (Json.Number(hooks[end]?["angle"]) is { } a and >= 10 and <= 180) hs[end] = new JsonObject { ["angle"] = a };
            if (hs.Count > 0) def["hooks"] = hs;
        }
        return def;
    }

    /// <summary>The points of one shape under its parameters, legs in order. A missing parameter takes its default,
    /// and a formula that fails to evaluate counts as zero.</summary>
    public static List<Vec2> Corners(JsonObject def, IReadOnlyDictionary<string, double> p)
    {
        // The walk starts at the origin heading along +X, and the result holds one point more than
        // there are legs.
        var pt = new List<Vec2> { default(Vec2) };
        double dir = 0;
        foreach (var leg in (def["legs"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // A value from p wins, then the parameter's default; an unknown name is null. A
            // formula that yields no value counts as 0, and a negative length is clamped to 0.
            var len = Expr.TryEval(leg["length"]?.ToString() ?? "0", k => p.TryGetValue(k, out var v) ? v : DefaultOf(def, k)).Item1 ?? 0;
            pt.Add(pt[^1] + new Vec2(Math.Cos(dir), Math.Sin(dir)) * Math.Max(len, 0));
            // The turn, in degrees, changes the heading of the next leg. Legs A = 0.5 turn 90,
            // then B = 0.3 give (0,0), (0.5,0), (0.5,0.3).
            if (leg["turn"] is not null)
                dir += (Expr.TryEval(leg["turn"]!.ToString(), k => p.TryGetValue(k, out var v) ? v : DefaultOf(def, k)).Item1 ?? 0) * Math.PI / 180;
        }
        return pt;
    }

    /// <summary>
    /// Finds the parameter by key regardless of case. It gives 0.5 when that parameter has no
    /// numeric default and null when there is no such key.
    /// </summary>
    private static double? DefaultOf(JsonObject def, string key)
        => (def["params"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(x => string.Equals((string?)x["key"], key, StringComparison.OrdinalIgnoreCase)) is { } p
            ? Num(p["default"], 0.5)
            : null;

    /// <summary>
    /// Builds the cached shape from a checked definition. Its display name is code, a space, and
    /// label, e.g. "21 Shape 21".
    /// </summary>
    private static ShapeDef Build(string code, JsonObject def)
    {
        var ps = (def["params"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(p => new ShapeParam((string)p["key"]!, (string?)p["label"] ?? (string)p["key"]!, Num(p["default"], 0.5), Num(p["min"], 0.01))).ToList();
        var hooks = def["hooks"] as JsonObject; // which angle this shape's own ends are bent at — where the shape carries one
        // Given a diameter d, builds a hook for each end that has an angle, with its length from
        // RebarShapes.HookLength. The function itself is null when the definition has no hooks.
        Func<double, (Hook?, Hook?)>? ends = hooks is null ? null : d =>
            (Json.Number(hooks["start"]?["angle"]) is { } a ? new Hook(a, RebarShapes.HookLength(d, a), true) : null,
             Json.Number(hooks["end"]?["angle"]) is { } g ? new Hook(g, RebarShapes.HookLength(d, g), true) : null);
        // The vertex function captures def, so corners are recomputed from the formulas on every
        // call.
        return new ShapeDef(
            code,
            ((string)def["code"]! + " " + (string)def["label"]!).Trim(),
            ps,
            (string?)def["layer"] ?? "Bare_Longitudinale",
            Num(def["diameter"], 0.012), // the shape's own ⌀, in metres
            p => Corners(def, p),
            _ => [],
            ends,
            false);
    }

    /// <summary>The definition a bar shape entity holds, or null.</summary>
    public static JsonObject? DefOf(IModelView m, string? id)
        => m.Get(id ?? "") is { Class: Class } e ? e.Attrs["def"] as JsonObject : null;

    /// <summary>The leg lengths of a bar, lettered A, B, … and in millimetres.</summary>
    public static List<(string Leg, double Mm)> Dims(RebarSpec s)
    {
        // Looks the shape up by the bar's shape code in RebarShapes, not in this class's cache.
        var def = RebarShapes.Def(s.Shape);
        // A shape with free vertices uses the bar's own stored polygon when it has at least two
        // points. Otherwise the corners are computed from the bar's parameters.
        var c = def.FreeVertices && s.Vertices is { Count: >= 2 } polygon ? polygon.ToList() : def.Vertices(s.Params).ToList();
        var list = new List<(string, double)>();
        for (var i = 0; i + 1 < c.Count; i++)
        {
            var len = (c[i + 1] - c[i]).Length;
            // Zero-length segments are skipped and take no letter, so the letters stay contiguous.
            if (len < 1e-9) continue;
            // For a stirrup the last segment is left out of the list.
            if (s.Shape == "stirrup" && i == c.Count - 2) break; // the closing segment is the hook
            // Letters follow the count already listed; past the alphabet the labels read L27, L28,
            // and so on. 0.3049 m rounds to 305 mm.
            list.Add((i < 26 ? ((char)('A' + list.Count)).ToString() : $"L{list.Count + 1}", Math.Round(len * 1000)));
        }
        return list;
    }

    public static void Register(IModuleRegistry r)
    {
        // Declares the entity class that holds user shapes.
        r.Class(new ClassDescriptor(Class, "Bar shape", [], "#1d4ed8", "resource", null));

        // Lists the built-in catalogue and then the project's own shapes, sorted by name
        // regardless of case.
        r.Query("shapeLibrary", (q, _) => new JsonObject
        {
            ["builtin"] = new JsonArray(RebarShapes.Catalogue
                .Select(s => (JsonNode)new JsonObject { ["code"] = s.Code, ["label"] = s.Label }).ToArray()),
            ["shapes"] = new JsonArray(q.Model.OfClass(Class).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e => (JsonNode)new JsonObject
                {
                    // "uses" counts the bars and bar runs whose shapeId is this entity.
                    ["id"] = e.Id,
                    ["name"] = e.Name,
                    ["def"] = e.Attrs["def"]?.DeepClone(),
                    ["uses"] = q.Model.OfClass("ZensarenRebar").Concat(q.Model.OfClass("ZensarenRebarRun")).Count(b => b.Str("shapeId") == e.Id),
                }).ToArray()),
        });

        // Previews either a definition sent in the request or the one stored on entity "id".
        // Either way it is checked again first.
        r.Query("shapePreview", (q, a) =>
        {
            var def = Check(a["def"] ?? DefOf(q.Model, (string?)a["id"]));
            var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Parameter values that are not numbers are ignored, so their defaults apply.
            foreach (var (key, value) in a["params"] as JsonObject ?? new JsonObject())
                if (Json.Number(value) is { } v) values[key] = v;
            return new JsonObject
            {
                ["corners"] = new JsonArray(Corners(def, values)
                    .Select(c => (JsonNode)new JsonArray(Math.Round(c.X, 6), Math.Round(c.Y, 6))).ToArray()),
            };
        });

        // Stores a deep copy of the checked definition on a new entity named by code and label.
        r.Command("createShape", "New bar shape", (ctx, a) =>
        {
            var def = Check(a["def"]);
            var name = ((string)def["code"]! + " " + (string)def["label"]!).Trim();
            var e = new Entity(ctx.NewId(), Class, name, new JsonObject { ["def"] = (JsonObject)def.DeepClone() });
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("updateShape", "Change bar shape", (ctx, a) =>
        {
            // The id must name an entity of this class; anything else throws.
            var e = ctx.Model.Get((string?)a["id"] ?? "") is { Class: Class } x ? x : throw new CommandException("There is no such bar shape.");
            var def = Check(a["def"]);
            // Registering puts the new code in the cache before bars are pointed at it.
            var code = Register(def); // keep the catalogue live
            ctx.Replace(e.With(((string)def["code"]! + " " + (string)def["label"]!).Trim(), new JsonObject { ["def"] = (JsonObject)def.DeepClone() }));
            // Every bar drawn in this shape takes the new definition.
            var live = ctx.Model.OfClass("ZensarenRebar").Concat(ctx.Model.OfClass("ZensarenRebarRun"))
                .Where(b => b.Str("shapeId") == e.Id).ToList();
            // Each bar referring to the shape gets the new code and its own copy of the
            // definition. Its name is left unchanged, because a null name is passed.
            foreach (var b in live)
            {
                var attrs = b.CloneAttrs();
                attrs["shape"] = code;
                attrs["shapeDef"] = def.DeepClone();
                ctx.Replace(b.With(null, attrs));
            }
            return null;
        });

        r.Command("deleteShape", "Delete bar shape", (ctx, a) =>
        {
            // Removes only the shape entity; the bars that referred to it are not changed here.
            var e = ctx.Model.Get((string?)a["id"] ?? "") is { Class: Class } x ? x : throw new CommandException("There is no such bar shape.");
            ctx.Remove(e.Id);
            return null;
        });

        r.Query("exportShapes", (q, a) =>
        {
            // Without "ids" every project shape is written; with them, only the listed entities.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
            var shapes = q.Model.OfClass(Class).Where(e => ids == null || ids.Contains(e.Id))
                .Select(e => e.Attrs["def"]?.DeepClone()).ToArray();
            // An empty selection throws rather than writing a file with no shapes.
            if (shapes.Length == 0) throw new CommandException("The project has no bar shapes of its own to write.");
            var file = LibraryFile.Write(Spec, new JsonObject { ["shapes"] = new JsonArray(shapes) }, LibraryFile.SourceOf(q.Model));
            return new JsonObject
            {
                ["text"] = file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                ["file"] = "shapes.lapinbarshapes",
            };
        });

        r.Command("importShapes", "Import bar shapes", (ctx, a) =>
        {
            // Missing or non-boolean "update" counts as false. An explicit "all" overrides it;
            // otherwise the default is "update" or "skip".
            var update = a["update"] is JsonValue v && v.TryGetValue<bool>(out var u) && u;
            return Import(ctx, (string?)a["text"] ?? "", a["choices"] as JsonObject, (string?)a["all"] ?? (update ? "update" : "skip"));
        });

        // Lets the shared library machinery preview rows from a file and import it, both through
        // this class's readers.
        r.Service<ILibraryFormat>(new LibraryFormat(Spec,
            (q, text) => Rows(q.Model, ReadFile(text)),
            (ctx, text, choices, all) => Import(ctx, text, choices, all)));
    }

    /// <summary>
    /// Every entry passes through Check, so one bad entry throws and the whole file is refused.
    /// </summary>
    private static List<JsonObject> ReadFile(string text)
        => (LibraryFile.Read(text, Spec, []).Root["shapes"] as JsonArray ?? []).Select(x => Check(x)).ToList();

    /// <summary>
    /// Matches on code and standard, both compared regardless of case. Shape "21" with no standard
    /// and "21" with a standard are different shapes.
    /// </summary>
    private static Entity? Mine(IModelView m, JsonObject def)
        => m.OfClass(Class).FirstOrDefault(e =>
            string.Equals((string?)e.Attrs["def"]?["code"], (string?)def["code"], StringComparison.OrdinalIgnoreCase)
            && string.Equals((string?)e.Attrs["def"]?["standard"], (string?)def["standard"], StringComparison.OrdinalIgnoreCase));

    private static string NameOf(JsonObject def) => ((string)def["code"]! + " " + (string)def["label"]!).Trim();

    /// <summary>
    /// No match gives a New row. A match whose stored definition is deeply equal gives Same.
    /// Otherwise it gives an Id row carrying the differences and the choices update or skip.
    /// </summary>
    private static List<LibraryMerge.Row> Rows(IModelView m, List<JsonObject> shapes)
        => shapes.Select(def => Mine(m, def) is not { } mine
            ? new LibraryMerge.Row((string?)def["code"], "barShape", NameOf(def), LibraryMerge.Match.New, null, null, null)
            : new LibraryMerge.Row((string?)def["code"], "barShape", NameOf(def),
                JsonNode.DeepEquals(mine.Attrs["def"], def) ? LibraryMerge.Match.Same : LibraryMerge.Match.Id,
                LibraryMerge.Differs((JsonObject)mine.Attrs["def"]!, def, null), ["update", "skip"], null)).ToList();

    private static JsonObject Import(ICommandContext ctx, string text, JsonObject? choices, string all)
    {
        var shapes = ReadFile(text);
        var tally = new LibraryMerge.Tally();
        // Zip pairs each definition with the row built from it in the same order, so the two stay
        // aligned.
        foreach (var (def, row) in shapes.Zip(Rows(ctx.Model, shapes)))
        {
            // Any decision other than add, update or skip is counted as kept.
            switch (LibraryMerge.Decide(row, choices, all, null))
            {
                case "add":
                    ctx.Add(new Entity(ctx.NewId(), Class, row.Name, new JsonObject { ["def"] = def }));
                    tally.Added++;
                    break;
                case "update":
                    // Looks the matching entity up again in the current model and replaces its
                    // name and definition.
                    ctx.Replace(Mine(ctx.Model, def)!.With(row.Name, new JsonObject { ["def"] = def }));
                    tally.Updated++;
                    break;
                case "skip":
                    tally.Skipped++;
                    break;
                default:
                    tally.Kept++;
                    break;
            }
        }
        return tally.ToJson();
    }
}
