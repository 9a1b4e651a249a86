/*
 * Checks, stores and reads material graphics, hatch patterns and drafting standards, and registers
 * the commands and queries that work on them. Incoming JSON goes through the checkers
 * (CheckGraphics, CheckSteps, CheckLine and the small value checks), which build new objects and
 * leave the request as it was. Updated and Preview lay those checked patches over a material's
 * stored graphics. Hatch patterns and standards live as attributes of the project entity: Patterns
 * and Book read them, and Write or a project replacement stores them. Known reads a thread-static
 * list that CheckStandardGraphics sets only while its own check runs. Replace, Rename and Swap
 * walk entity attributes to point material references elsewhere.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The drafting resources: patterns, material graphics and drafting standards.</summary>
public static class DraftingResources
{
    /// <summary>
    /// The texture names Updated accepts for texture, textureEnd and textureTop. A name that is not
    /// in this list is refused, and the error message lists these names in this order.
    /// </summary>
    public static readonly string[] Textures =
        ["none", "brick", "brick-end", "concrete", "wood", "wood-end",
         "plaster", "stone", "metal", "insulation", "earth", "tiles"];

    /// <summary>The draft layers a layer list resolves to, kept per list together with the line
    /// type names they were resolved against.</summary>
    readonly static ConditionalWeakTable<JsonArray, CachedLayers> LayerCache = [];

    /// <summary>A drawing's draft layers and the line types they are resolved against.</summary>
    sealed record CachedLayers(string[] Names, IReadOnlyList<DraftLayer> Layers);

    /// <summary>The fields of a material's graphics in a kind of view.</summary>
    static readonly HashSet<string> GraphicsFields =
        [.. new[] { "hatch", "hatchScale", "fill", "hatchPen", "hatchAngle", "hatchAlign" },
         .. ViewGraphics.FlexFields,
         .. new[] { "hatchUnits", "byScale", "reset" }];

    /// <summary>
    /// CheckSteps refuses a byScale list longer than this, so a list of 20 steps passes and a list
    /// of 21 throws.
    /// </summary>
    const int MaxScaleSteps = 20;

    /// <summary>
    /// hatch.preview uses this both as the default side of the sample square and as the default
    /// view scale when none is given or the one given is not a positive finite number.
    /// </summary>
    public const double PreviewScale = 20;

    /// <summary>A background hatch's own fields.</summary>
    static readonly HashSet<string> BackgroundFields =
        ["hatch", "hatchScale", "hatchAngle", "hatchColor", "hatchWeight"];

    /// <summary>A line's own fields.</summary>
    static readonly HashSet<string> LineFields = ["color", "weight", "lineType"];

    /// <summary>The project's own hatch patterns.</summary>
    public static IReadOnlyList<HatchPattern> Patterns(IModelView m)
    {
        // With no project, or no hatchPatterns text, the result is an empty list. The parse
        // problems Pat.Parse reports are dropped here; only PatternRows and hatch.import surface
        // them.
        var text = Spatial.Project(m)?.Str("hatchPatterns");
        return string.IsNullOrEmpty(text) ? [] : Pat.Parse(text).Item1;
    }

    /// <summary>The drafting standards in force — the project's own, or the built-in denoted one.</summary>
    public static StyleBook Book(IModelView m)
    {
        // Reads the project's drafting attribute into a StyleBook, then attaches the draft layers
        // resolved against that book's line-type names. With no project, attrs is null and the
        // book comes from Standards.Read(null).
        var attrs = Spatial.Project(m)?.Attrs;
        var book = Standards.Read(attrs?["drafting"]);
        var names = Standards.LineTypeNames(book);
        var raw = attrs?["draftLayers"] as JsonArray;
        // Without a draftLayers array there is no instance to key the cache on, so the layers are
        // resolved on every call.
        if (raw is null) return book with { Layers = DraftLayers.Of(attrs, names) };
        // A hit needs the same array instance and the same line-type names in the same order.
        // Adding or renaming a line type changes names, so the layers are resolved again and the
        // entry is overwritten.
        if (LayerCache.TryGetValue(raw, out var cached) && cached.Names.AsSpan().SequenceEqual(names))
            return book with { Layers = cached.Layers };
        var layers = DraftLayers.Of(attrs, names);
        // AddOrUpdate replaces a stale entry kept for the same array instead of throwing, which
        // TryAdd-style adding would do for an existing key.
        LayerCache.AddOrUpdate(raw, new CachedLayers(names, layers));
        return book with { Layers = layers };
    }

    /// <summary>
    /// Builds the rows shown before merging a .pat text. A pattern is New when no project pattern
    /// bears its name (case aside). It is Same when both serialize to identical text. Otherwise it
    /// is Name, with "lines" as the differing field. Comparing serialized text makes two separately
    /// parsed but identical definitions equal.
    /// </summary>
    static List<LibraryMerge.Row> PatternRows(IModelView m, string text)
    {
        var (read, problems) = Pat.Parse(text);
        // When nothing parses, only the first problem reported is shown; with no problems a
        // generic message is used.
        if (read.Count == 0) throw new CommandException(problems.FirstOrDefault() ?? "The file has no hatch pattern.");
        var mine = Patterns(m);
        return [.. read.Select(p =>
        {
            // The name match ignores case, so "BRICK" in the file meets "Brick" held by the
            // project.
            var held = mine.FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            return held is null
                ? new LibraryMerge.Row(p.Name, "pattern", p.Name, LibraryMerge.Match.New, null, null, null)
                : new LibraryMerge.Row(p.Name, "pattern", p.Name,
                    Pat.Serialize([held], true) == Pat.Serialize([p], true)
                        ? LibraryMerge.Match.Same : LibraryMerge.Match.Name,
                    ["lines"], null, null);
        })];
    }

    /// <summary>
    /// Commands that write patterns or standards go through this, so a model without a project
    /// entity fails with a message instead of a null dereference.
    /// </summary>
    static Entity Project(ICommandContext ctx) =>
        Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");

    /// <summary>The steps by scale of a kind of view: each changes the graphics between its
    /// "from" and "to" scale denominators.</summary>
    static JsonArray? CheckSteps(IModelView m, JsonNode? v, string where)
    {
        // Each step becomes a new object holding its bounds and its checked graphics. Fields are
        // deep-cloned, so the request's nodes are neither moved nor changed. An empty list returns
        // null, so an empty byScale is stored as null.
        if (v is not JsonArray list) throw new CommandException(where + ": byScale is a list of steps {from?, to?, …graphics}.");
        if (list.Count > MaxScaleSteps)
            throw new CommandException($"{where}: a kind of view keeps at most {MaxScaleSteps} steps by scale.");
        var outList = new JsonArray();
        for (var i = 0; i < list.Count; i++)
        {
            var at = $"{where}, step {i + 1}";
            if (list[i] is not JsonObject step) throw new CommandException(at + ": a step is {from?, to?, …graphics}.");
            // A missing or null bound is open. A given bound must be a number from 1 to 100000.
            // The negated range test also refuses NaN, since every comparison with NaN is false.
            double? Bound(string key)
            {
                if (!step.ContainsKey(key) || step[key] is null) return null;
                if (Json.Number(step[key]) is not { } n || !(n >= 1 && n <= 100000 && double.IsFinite(n)))
                    throw new CommandException(at + ": " + key + " is a scale denominator, 1 to 100000 (100 for 1:100).");
                return n;
            }
            var from = Bound("from");
            var to = Bound("to");
            // A step must have at least one bound; {hatchScale: 2} alone is refused.
            if (from is null && to is null) throw new CommandException(at + ": a step gives from, to or both.");
            // If from is 50 and to is 200, the step covers 1:50 to 1:200; if from is 200 and to is
            // 50, it is refused. If either bound is null, the lifted comparison is false and the
            // check passes.
            if (from > to) throw new CommandException($"{at}: from (1:{from}) is a larger scale than to (1:{to}); from is the larger scale, to the smaller.");
            var body = new JsonObject();
            // Everything except the bounds is copied into body so that CheckGraphics sees only
            // graphics fields. A JsonNode can belong to only one parent, hence the DeepClone.
            foreach (var (f, node) in step) if (f is not ("from" or "to")) body[f] = node?.DeepClone();
            // CheckGraphics would accept byScale and reset as fields, so nesting is stopped here.
            // This keeps byScale checking one level deep.
            if (body.ContainsKey("byScale") || body.ContainsKey("reset"))
                throw new CommandException(at + ": a step holds graphics, not byScale or reset.");
            var clean = CheckGraphics(m, body, at);
            var added = new JsonObject();
            if (from is not null) added["from"] = from;
            if (to is not null) added["to"] = to;
            // a null is kept only for hatch and fill
            foreach (var (f, node) in clean)
                if (node is not null || !NullResets(f)) added[f] = node?.DeepClone();
            // Only bounds left means the step changes nothing. For example, {from: 50, hatchScale:
            // null} drops its null and ends with one field, which equals the one bound, so it is
            // refused.
            if (added.Count == (from is null ? 0 : 1) + (to is null ? 0 : 1))
                throw new CommandException(at + ": a step changes at least one field.");
            outList.Add(added);
        }
        return outList.Count > 0 ? outList : null;
    }

    /// <summary>True for a graphics field whose null resets it; a null hatch or fill is kept as a value.</summary>
    static bool NullResets(string field) => field is not ("hatch" or "fill");

    /// <summary>A line's colour.</summary>
    static string Colour(JsonNode? v, string where, string what)
        => (string?)v is { } s && HexColor.IsColour(s) ? s.ToLowerInvariant()
            : throw new CommandException($"{where}: {what} is a colour (#rrggbb).");

    /// <summary>A line's weight, in mm.</summary>
    static double Weight(JsonNode? v, string where, string what)
        => Json.Number(v) is { } w && double.IsFinite(w) && w >= 0.05 && w <= 5
            ? Math.Round(w, 3)
            : throw new CommandException($"{where}: {what} is a line weight in mm, 0.05 to 5.");

    /// <summary>A percentage.</summary>
    static double Opacity(JsonNode? v, string where, string what)
        => Json.Number(v) is { } o && double.IsFinite(o) && o >= 0 && o <= 100
            ? o
            : throw new CommandException($"{where}: {what} is a percentage, 0 to 100.");

    /// <summary>A line type the drawing defines, matched by name, case aside.</summary>
    static string LineType(IModelView m, JsonNode? v, string where)
    {
        // A non-string or absent value gives an empty name, which no line type matches.
        var name = (string?)v ?? "";
        // The book is read again on each call. The line type's own spelling is returned, so a
        // differently cased name is stored as the drawing defines it.
        var book = Book(m);
        return Standards.LineTypeNames(book).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new CommandException($"{where}: there is no line type „{name}”.");
    }

    /// <summary>A cut or separator line — only the fields it gives, checked.</summary>
    static JsonObject? CheckLine(IModelView m, JsonNode? v, string where, string what)
    {
        // A null line returns null, which callers store as no line.
        if (v is null) return null;
        if (v is not JsonObject o) throw new CommandException($"{where}: {what} is {{color, weight, lineType}}.");
        var clean = new JsonObject();
        foreach (var (field, val) in o)
        {
            if (!LineFields.Contains(field))
                throw new CommandException($"{where}: „{field}” is not a field of {what} (color, weight, lineType).");
            // A null field is skipped rather than stored, so {color: null} ends empty and the
            // whole line returns null.
            if (val is null) continue;
            clean[field] = field switch
            {
                "color" => Colour(val, where, what + "'s colour"),
                "weight" => Weight(val, where, what + "'s weight"),
                _ => LineType(m, val, where)
            };
        }
        // An object that checks out empty returns null, so an empty line is never stored.
        return clean.Count > 0 ? clean : null;
    }

    /// <summary>The patterns a check knows: the project's own, then those of a standard being applied.</summary>
    static IEnumerable<HatchPattern> Known(IModelView m)
        => _standardPatterns is { Count: > 0 } standard ? Patterns(m).Concat(standard) : Patterns(m);

    /// <summary>The patterns of a standard being applied, for the checks it runs.</summary>
    [ThreadStatic] static IReadOnlyList<HatchPattern>? _standardPatterns;

    /// <summary>A standard's graphics, checked against the project's patterns and the standard's
    /// own; a standard's graphics have no reset.</summary>
    internal static JsonObject CheckStandardGraphics(IModelView m, JsonObject g, string where, IReadOnlyList<HatchPattern>? patterns = null)
    {
        // Standards' graphics cannot reset because there is nothing beneath them to fall back to;
        // the refusal comes before any pattern lookup.
        if (g.ContainsKey("reset")) throw new CommandException(where + ": a standard's graphics have no reset.");
        // This sets the thread-static list that Known reads, so hatch names also resolve against
        // the standard's own patterns while CheckGraphics runs. The finally clears it even when a
        // check throws, so later checks on this thread see only the project's patterns.
        // ThreadStatic keeps checks on other threads apart.
        _standardPatterns = patterns;
        try
        {
            var clean = new JsonObject();
            // Null resets are dropped and null hatch or fill values kept. Unlike
            // CheckLayerGraphics, an empty result comes back as an empty object, not null.
            foreach (var (f, node) in CheckGraphics(m, g, where))
                if (node is not null || !NullResets(f)) clean[f] = node?.DeepClone();
            return clean;
        }
        finally { _standardPatterns = null; }
    }

    /// <summary>A layer's graphics, checked; null when none are left.</summary>
    public static JsonObject? CheckLayerGraphics(IModelView m, JsonObject? g, string where)
    {
        // A missing or empty graphics object has nothing to store, so it returns null.
        if (g is null || g.Count == 0) return null;
        // Layer graphics are stored whole, so a partial reset has no stored graphics to act on.
        if (g.ContainsKey("reset"))
            throw new CommandException(where + ": a layer's graphics have no reset; send them whole.");
        var clean = new JsonObject();
        // Same filtering as for standards: nulls that reset are dropped and null hatch or fill
        // values kept. If nothing is left, the result is null.
        foreach (var (f, node) in CheckGraphics(m, g, where))
            if (node is not null || !NullResets(f)) clean[f] = node?.DeepClone();
        return clean.Count > 0 ? clean : null;
    }

    /// <summary>A standard's line, checked as any line.</summary>
    internal static JsonObject? CheckStandardLine(IModelView m, JsonNode? v, string where, string what) =>
        CheckLine(m, v, where, what);

    /// <summary>
    /// Checks every field of a graphics object and returns a new object with normalised values; the
    /// input is not changed. An unknown field throws with the caller's where in the message.
    /// Callers read a null value as a reset, except for hatch and fill, where null or an empty
    /// string means none. Nested objects such as backgroundHatch, the lines and byScale are rebuilt
    /// through their own checks.
    /// </summary>
    static JsonObject CheckGraphics(IModelView m, JsonObject g, string where)
    {
        var clean = new JsonObject();
        foreach (var (field, v) in g)
        {
            if (!GraphicsFields.Contains(field)) throw new CommandException(where + ": „" + field + "” is not a material graphic.");
            // Null for any field but hatch or fill is passed through as a reset marker, without a
            // type check. Null hatch and fill values fall through to their own cases.
            if (v is null && NullResets(field)) { clean[field] = null; continue; }
            switch (field)
            {
                case "hatch":
                    if (v is null || (string)v is "" or null) clean[field] = null;
                    else
                    {
                        var pattern = (string?)v ?? "";
                        // The pattern is looked up among the built-ins and Known, and the found
                        // pattern's Name is stored in place of the text given. An unknown name
                        // throws.
                        clean[field] = (Zensaren.Drawing.Hatch.HatchLibrary.Find(pattern, Known(m))?.Name)
                            ?? throw new CommandException($"There is no hatch pattern „{pattern}”.");
                    }
                    break;
                case "hatchScale":
                    // The scale must be a positive finite number. NaN fails "> 0", infinity fails
                    // IsFinite, and 0 or -1 are refused.
                    clean[field] = Json.Number(v) is { } s and > 0 && double.IsFinite(s)
                        ? s : throw new CommandException(where + ": the hatch scale must be positive.");
                    break;
                case "fill":
                    if (v is null || (string)v is "" or null) clean[field] = null;
                    else
                    {
                        var fill = (string?)v ?? "";
                        // A fill is either the literal "material" or a six-digit hex colour. Its
                        // case is kept as given, unlike Colour, which lowercases.
                        clean[field] = fill == "material" || Regex.IsMatch(fill, "^#[0-9a-fA-F]{6}$")
                            ? fill : throw new CommandException(where + ": a fill is a colour (#rrggbb) or \"material\".");
                    }
                    break;
                case "hatchPen":
                    // The range is checked before the cast truncates: 1.9 is stored as 1, while
                    // 0.5 and 16.5 are refused.
                    clean[field] = Json.Number(v) is { } pen and >= 1 and <= 16
                        ? (int)pen : throw new CommandException(where + ": a pen is 1 to 16.");
                    break;
                case "hatchAngle":
                    // Any finite angle is kept as given, not normalised, so 400 stays 400.
                    clean[field] = Json.Number(v) is { } an && double.IsFinite(an)
                        ? an : throw new CommandException(where + ": the hatch angle is in degrees.");
                    break;
                case "hatchAlign":
                    clean[field] = (string?)v is { } al && HatchAlign.All.Contains(al) ? al
                        : throw new CommandException(where + ": a hatch aligns to the \"element\", to the \"view\" or to the \"layer\".");
                    break;
                case "hatchUnits":
                    // Parsing and then naming the units stores their canonical spelling rather
                    // than the text sent.
                    clean[field] = HatchScale.Parse((string?)v) is { } hu ? HatchScale.Name(hu)
                        : throw new CommandException(where + ": hatch units are \"paper\" or \"model\".");
                    break;
                case "hatchColor":
                    clean[field] = Colour(v, where, "a hatch colour");
                    break;
                case "hatchWeight":
                    clean[field] = Weight(v, where, "a hatch weight");
                    break;
                case "hatchLineType":
                    clean[field] = LineType(m, v, where);
                    break;
                case "hatchOpacity":
                    clean[field] = Opacity(v, where, "a hatch's opacity");
                    break;
                case "fillOpacity":
                    clean[field] = Opacity(v, where, "a fill's opacity");
                    break;
                case "halftone":
                    // Only a JSON value that reads as a bool is accepted; any other value throws.
                    clean[field] = v is JsonValue h && h.TryGetValue<bool>(out var ht)
                        ? ht : throw new CommandException(where + ": halftone is true or false.");
                    break;
                case "backgroundHatch":
                    if (v is not JsonObject bg)
                        throw new CommandException(where + ": a background hatch is {hatch, hatchScale, hatchAngle, hatchColor, hatchWeight}.");
                    var bgClean = new JsonObject();
                    foreach (var (bf, bv) in bg)
                    {
                        if (!BackgroundFields.Contains(bf))
                            throw new CommandException($"{where}: „{bf}” is not a field of a background hatch.");
                        // Null values and an empty hatch name are skipped, so they leave the field
                        // unset in the background hatch.
                        if (bv is null || bf == "hatch" && (string)bv == "") continue;
                        bgClean[bf] = bf switch
                        {
                            "hatch" => Zensaren.Drawing.Hatch.HatchLibrary.Find((string?)bv ?? "", Known(m))?.Name
                                ?? throw new CommandException($"There is no hatch pattern „{(string?)bv}”."),
                            "hatchScale" => Json.Number(bv) is { } bs and > 0 && double.IsFinite(bs)
                                ? bs : throw new CommandException($"{where}: the background hatch's scale must be positive."),
                            "hatchAngle" => Json.Number(bv) is { } ba && double.IsFinite(ba)
                                ? ba : throw new CommandException($"{where}: the background hatch's angle is in degrees."),
                            "hatchColor" => Colour(bv, where, "the background hatch's colour"),
                            _ => Weight(bv, where, "the background hatch's weight")
                        };
                    }
                    // A background hatch without a hatch pattern is stored as null. For example,
                    // {hatchScale: 2} alone ends as null.
                    clean[field] = bgClean.ContainsKey("hatch") ? bgClean : null;
                    break;
                case "separatorLine" or "cutLine":
                    // CheckLine returns null for a null or empty line, and that null is stored as
                    // a reset.
                    clean[field] = CheckLine(m, v, where, field == "cutLine" ? "a cut line" : "a separator line");
                    break;
                case "byScale":
                    clean[field] = CheckSteps(m, v, where);
                    break;
                case "reset":
                    // reset must be an array of strings, each naming a graphics field other than
                    // reset. A non-string entry or an unknown name throws, and the message lists
                    // the names allowed.
                    if (v is not JsonArray list || list.Any(f => (string?)f is not { } fs || fs == "reset" || !GraphicsFields.Contains(fs)))
                        throw new CommandException(where + ": reset lists the fields to take back to their default ("
                            + string.Join(", ", GraphicsFields.Where(f => f != "reset")) + ").");
                    clean[field] = v.DeepClone();
                    break;
                default:
                    break;
            }
        }
        return clean;
    }

    /// <summary>True if anything outside the material uses it.</summary>
    static bool InUse(IModelView m, string id)
    {
        // First pass: any other entity whose attribute JSON contains the id as a quoted string, or
        // any relation of the material. Quoting makes "m1" match "\"m1\"" but not "m12". The match
        // is on the text, so a JSON key equal to the id also counts.
        if (m.Entities.Any(e => e.Id != id && e.Attrs.ToJsonString().Contains("\"" + id + "\"", StringComparison.Ordinal))
            || m.RelationsOf(id).Any()) return true;
        // Second pass: the name must appear in the text (case aside) as a cheap filter. Names then
        // confirms it stands as a value under a key that mentions "material".
        var mat = m.Get(id);
        return mat is not null && m.Entities.Any(e => e.Id != id
            && e.Attrs.ToJsonString().Contains(mat.Name, StringComparison.OrdinalIgnoreCase)
            && Names(e.Attrs, false, mat.Name));
    }

    /// <summary>True if a string value names the material where a key says it is a material.</summary>
    static bool Names(JsonNode? node, bool named, string name) => node switch
    {
        JsonObject o => o.Any(kv => kv.Value is JsonValue v && v.TryGetValue<string>(out var s)
            ? (named || MaterialKey(kv.Key)) && string.Equals(s, name, StringComparison.OrdinalIgnoreCase)
            : kv.Value is not null && Names(kv.Value, named || MaterialKey(kv.Key), name)),
        JsonArray arr => arr.Any(x => x is JsonValue v && v.TryGetValue<string>(out var s)
            ? named && string.Equals(s, name, StringComparison.OrdinalIgnoreCase)
            : x is not null && Names(x, named, name)),
        _ => false
    };

    /// <summary>Joins or unjoins the path elements whose main material is the one given,
    /// after that material's joins setting changed.</summary>
    static void Rejoin(ICommandContext ctx, string materialId, bool joins)
    {
        // Without a path-element service nothing is joined or unjoined, and the material change
        // still stands.
        if (ctx.Services.Get<IPathElements>() is not { } paths) return;
        // Only path elements with start and end arrays whose main material is this one are picked.
        // ToList fixes the set before relations change.
        foreach (var e in ctx.Model.Entities.Where(e => paths.IsPath(e.Class) && e.Attrs["start"] is JsonArray
            && e.Attrs["end"] is JsonArray && CutOrder.MainMaterial(e, ctx.Model) == materialId).ToList())
        {
            // Unjoining removes every join relation of the element. The relations are listed first
            // so that removal does not disturb the enumeration.
            if (!joins)
                // unjoined: the element's join relations go
                foreach (var r in Joins.Of(ctx.Model, e.Id).ToList()) ctx.RemoveRelation(r.Id);
            else
                try { Joins.Auto(ctx, paths, e.Id, JoinStyle.Mitre); } catch (CommandException) { }
        }
    }

    /// <summary>The material with the changes given, each checked.</summary>
    static Entity Updated(ICommandContext ctx, Entity mat, JsonObject a)
    {
        // All changes go to a clone of the attributes, and the entity is rebuilt by With at the
        // end. A key is handled only when present in a, and for most keys null or empty removes
        // the stored value.
        var attrs = mat.CloneAttrs();
        // A colour is set only when given non-null; it must be #rrggbb and is stored as sent, case
        // included.
        if (a["color"] is { } c)
            attrs["color"] = (string?)c is { } cs && Regex.IsMatch(cs, "^#[0-9a-fA-F]{6}$") ? cs
                : throw new CommandException("A colour is #rrggbb.");
        MaterialLook.Apply(attrs, a);
        // A non-empty category is stored; null or "" removes it.
        if (a.ContainsKey("category"))
            if ((string?)a["category"] is { Length: > 0 } cat)
                attrs["category"] = cat;
            else attrs.Remove("category");
        // A listed texture name is stored, and a non-empty unknown name throws with the list. Null
        // or "" removes the slot.
        foreach (var key in new[] { "texture", "textureEnd", "textureTop" })
            if (a.ContainsKey(key))
                if ((string?)a[key] is { Length: > 0 } t && Textures.Contains(t)) attrs[key] = t;
                else if ((string?)a[key] is { Length: > 0 } bad) throw new CommandException($"„{bad}” is not a texture: {string.Join(", ", Textures)}.");
                else attrs.Remove(key);
        // A non-empty value must be the id of a ZensarenImage entity; anything else clears the
        // slot.
        foreach (var key in Images.MaterialKeys)
            if (a.ContainsKey(key))
            {
                var had = attrs[key] is JsonValue hv ? (string?)hv : null;
                if ((string?)a[key] is { Length: > 0 } id)
                {
                    var img = ctx.Model.Get(id);
                    if (img?.Class != "ZensarenImage") throw new CommandException("There is no such image in the project.");
                    attrs[key] = id;
                }
                else attrs.Remove(key);
                // an image no slot holds any more is dropped if nothing else uses it
                if (had is not null && had != (string?)attrs[key]
                    && !Images.MaterialKeys.Any(k => (string?)attrs[k] == had)) Images.DropIfUnused(ctx, had, mat.Id);
            }
        // A texture set name is at most 120 characters: segments of letters, digits, "_", "." or
        // "-", each starting with a letter or digit, joined by "/". "ambientcg/Bricks085" passes;
        // "/x" or "a//b" fail.
        if (a.ContainsKey("textureSet"))
            if ((string?)a["textureSet"] is { Length: > 0 } s)
                attrs["textureSet"] = s.Length <= 120
                    && Regex.IsMatch(s, "^[A-Za-z0-9][A-Za-z0-9_.-]*(/[A-Za-z0-9][A-Za-z0-9_.-]*)*$") ? s
                    : throw new CommandException("A texture set is named like ambientcg/Bricks085.");
            else attrs.Remove("textureSet");
        // The size is [width, height] in metres, each from 0.01 to 1000. [2, 0.005] is refused,
        // null removes the size, and any other shape throws.
        if (a.ContainsKey("textureSize"))
            if (a["textureSize"] is JsonArray ts && ts.Count == 2
                && Json.Number(ts[0]) is { } tw && Json.Number(ts[1]) is { } th)
            {
                if (!(tw >= 0.01 && tw <= 1000) || !(th >= 0.01 && th <= 1000))
                    throw new CommandException("A texture lies 1 cm to 1 km wide and high.");
                attrs["textureSize"] = new JsonArray(tw, th);
            }
            else if (a["textureSize"] is null) attrs.Remove("textureSize");
            else throw new CommandException("A texture's size is [width, height] in metres.");
        // a flag is set to the boolean given, or removed
        foreach (var key in new[] { "membrane", "drawJoints" })
            if (a.ContainsKey(key))
                if (a[key] is JsonValue flag && flag.TryGetValue<bool>(out var on)) attrs[key] = on;
                else attrs.Remove(key);
        // joins is kept only as false. true, null or a non-boolean removes the key, and JoinsOf is
        // left to decide the default.
        if (a.ContainsKey("joins")) // on; only its off is kept
            if (a["joins"] is JsonValue j && j.TryGetValue<bool>(out var on) && !on) attrs["joins"] = false;
            else attrs.Remove("joins");
        MaterialFields.Apply(attrs, a);
        // A non-object value for a kind removes that kind's graphics whole. "replace" is read from
        // the top of a, so it applies to every kind in the same request.
        foreach (var kind in MaterialGraphics.Kinds)
            if (a.ContainsKey(kind))
            {
                if (a[kind] is not JsonObject patch) { attrs.Remove(kind); continue; }
                // the patch goes over the kind's stored graphics, or over none when "replace" is true;
                // its nulls remove fields, and "reset" removes the fields it lists
                var replace = a["replace"] is JsonValue rp && rp.TryGetValue<bool>(out var whole) && whole;
                var bg = replace || attrs[kind] is not JsonObject curr
                    ? new JsonObject() : (JsonObject)curr.DeepClone();
                var clean = CheckGraphics(ctx.Model, patch, mat.Name);
                // Resets go first, then the patch's fields. A field both reset and set ends set.
                // For example, stored {hatch:"x", hatchScale:2} with {reset:["hatchScale"],
                // hatchPen:3} gives {hatch:"x", hatchPen:3}.
                if (clean["reset"] is JsonArray reset)
                    foreach (var f in reset) bg.Remove((string?)f ?? "");
                foreach (var (f, node) in clean)
                    if (f == "reset") continue;
                    else if (node is null && NullResets(f)) bg.Remove(f);
                    else bg[f] = node?.DeepClone();
                // Graphics left empty are removed, so an empty kind is never stored.
                if (bg.Count > 0) attrs[kind] = bg; else attrs.Remove(kind);
            }
        // A trimmed non-empty name is passed to With; an absent or blank name passes null.
        return mat.With(name: (string?)a["name"] is { } nm && nm.Trim() is { Length: > 0 } nn ? nn : null, attrs: attrs);
    }

    /// <summary>A sample of a material as drawn in a kind of view at a scale, with the graphics
    /// given laid over its own.</summary>
    public static JsonObject Preview(IQueryContext q, JsonObject a)
    {
        // Defaults are applied before checks: kind section, scale 50, width 60 mm, height 15 mm,
        // layout strip. Each value, given or default, is then range-checked.
        var kind = (string?)a["kind"] ?? "section";
        if (!MaterialGraphics.Kinds.Contains(kind)) throw new CommandException("A kind of view is " + string.Join(", ", MaterialGraphics.Kinds) + ".");
        // the scale the sample is drawn at, 1:50 unless given
        if (Json.Number(a["scale"]) is not { } scale) scale = 50;
        if (!(scale >= 1 && scale <= 10000)) throw new CommandException("A scale is 1 to 10000.");
        if (Json.Number(a["width"]) is not { } width) width = 60;
        if (Json.Number(a["height"]) is not { } height) height = 15;
        if (!(width >= 5 && width <= 500) || !(height >= 1 && height <= 200)) throw new CommandException("A sample is 5–500 mm wide and 1–200 mm high.");
        var layout = (string?)a["layout"] ?? "strip";
        if (layout is not ("strip" or "band")) throw new CommandException("A sample's layout is strip or band.");
        // the stored material when an id is given, else a new one; the graphics given go over its own
        var mat = (string?)a["id"] is { Length: > 0 } id ? Spatial.Require(q.Model, id, "IfcMaterial")
            : new Entity("preview", "IfcMaterial", ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Sample", new JsonObject());
        // The patch is laid over the kind's stored graphics as in Updated, without the replace
        // option. The result is only drawn, never stored. A colour is taken only together with
        // graphics, and an invalid one is ignored.
        if (a["graphics"] is JsonObject patch)
        {
            var attrs = mat.CloneAttrs();
            var bg = attrs[kind] is JsonObject curr ? (JsonObject)curr.DeepClone() : new JsonObject();
            var clean = CheckGraphics(q.Model, patch, mat.Name);
            if (clean["reset"] is JsonArray reset)
                foreach (var f in reset) bg.Remove((string?)f ?? "");
            foreach (var (f, node) in clean)
                if (f == "reset") continue;
                else if (node is null && NullResets(f)) bg.Remove(f);
                else bg[f] = node?.DeepClone();
            attrs[kind] = bg;
            if (a["color"] is JsonValue cv && (string?)cv is { } col && HexColor.IsColour(col))
                attrs["color"] = col;
            mat = mat.With(null, attrs);
        }
        // The material is resolved for the kind at the requested scale, with the project's
        // paper-surface, standards and alignment settings.
        var resolved = MaterialGraphics.Resolve(mat, kind, null, MaterialHatchUpgrade.PaperSurfaces(q.Model), scale, MaterialStandards.Of(q.Model), MaterialHatchUpgrade.AlignDefault(q.Model));
        // what the drawing draws the project with: its line styles, line types and hatch patterns
        var book = DraftingResources.Book(q.Model);
        var project = Spatial.Project(q.Model);
        var patterns = DraftingResources.Patterns(q.Model);
        var penTable = Zensaren.Drawing.LineStyles.ReadTable(project?.Attrs["penTable"]);
        // The pen options carry the scale, the project's object line styles and pen table, its
        // patterns and the book's line types, so the sample is drawn as a drawing would draw it.
        var options = new Zensaren.Drawing.Views.Pens.Options(scale, true,
            Zensaren.Drawing.LineStyles.For(project?.Attrs["objectStyles"] as JsonObject, null, null, Zensaren.Drawing.LineStyles.ReadTable(project?.Attrs["penTable"]), scale, book.LineTypes),
            null, patterns, 60000, null, penTable, book.LineTypes, 0.7, 2.5);
        // Strip layout is passed as true and band as false. The pens come back with the bounds of
        // what was drawn.
        var (pens, bounds) = Zensaren.Drawing.Views.MaterialSample.Draw(resolved, kind, scale, width, height, layout == "strip", options);
        return new JsonObject
        {
            ["kind"] = kind, ["scale"] = scale, ["lineCap"] = book.LineCap, ["layout"] = layout,
            ["pens"] = new JsonArray([.. pens.Select(p => p.ToJson())]),
            ["bounds"] = new JsonArray(bounds.Item1.X, bounds.Item1.Y, bounds.Item2.X, bounds.Item2.Y),
            ["resolved"] = resolved.ToJson()
        };
    }

    /// <summary>The material's name, made not to collide — "Material 1" the first time.</summary>
    static string FreeName(IModelView m, string name) =>
        Zensaren.Model.Names.Free(n => Materials.Find(m, n) is not null, name);

    /// <summary>The member-data keys that carry a material — any name saying so.</summary>
    static bool MaterialKey(string key) => key is not null && key.Contains("material", StringComparison.OrdinalIgnoreCase);

    /// <summary>Point every member-data value naming the from at the to — the material's
    /// id, or its name where a key says it is a material — and the relations that hold it.</summary>
    /// <returns>How many records changed.</returns>
    public static int Replace(IEdit edit, Entity from, Entity to)
    {
        // Two passes: entity attributes, then relations. Both count toward the number returned.
        var changed = 0;
        foreach (var e in edit.Model.Entities.ToList())
        {
            // The two materials themselves are left alone, so neither is rewritten to refer to the
            // other.
            if (e.Id == from.Id || e.Id == to.Id) continue;
            var json = e.Attrs.ToJsonString();
            // A cheap text test on the id (exact) and the name (case aside) avoids cloning
            // entities that cannot hold the material.
            if (!json.Contains(from.Id, StringComparison.Ordinal) && !json.Contains(from.Name, StringComparison.OrdinalIgnoreCase)) continue;
            var a = e.CloneAttrs();
            // The text may match where Swap finds nothing unmistakable, for example the name under
            // a non-material key. Such an entity is neither replaced nor counted.
            if (!Swap(a, null, false, from, to)) continue;
            edit.Replace(e.With(attrs: a));
            changed++;
        }
        // relations that hold the from are pointed at the to
        foreach (var r in edit.Model.RelationsOf(from.Id).ToList())
        {
            // Distinct keeps a relation that already held both materials from listing the target
            // twice.
            var related = r.Related.Select(x => x == from.Id ? to.Id : x).Distinct().ToList();
            edit.ReplaceRelation(r with { Relating = r.Relating == from.Id ? to.Id : r.Relating, Related = related });
            changed++;
        }
        return changed;
    }

    /// <summary>Point occurrences of oldName at newName where the name stands for a material.</summary>
    static void Rename(IEdit edit, string oldName, string newName, string id)
    {
        // Swap works on entities, so the target is built from the material's id and new name; only
        // its Name gets written.
        var to = new Entity(id, "IfcMaterial", newName, new JsonObject());
        // the from's id matches no value, so only the name is swapped
        var from = new Entity("\0none", "IfcMaterial", oldName, new JsonObject());
        foreach (var e in edit.Model.Entities.ToList())
        {
            // The material itself and entities whose text lacks the old name (case aside) are
            // skipped before cloning.
            if (e.Id == id || !e.Attrs.ToJsonString().Contains(oldName, StringComparison.OrdinalIgnoreCase)) continue;
            var a = e.CloneAttrs();
            if (Swap(a, null, false, from, to)) edit.Replace(e.With(attrs: a));
        }
    }

    /// <summary>Swap the from for the to wherever unmistakable: by id anywhere, by name where
    /// a key says it is a material.</summary>
    static bool Swap(JsonNode? node, string? key, bool named, Entity from, Entity to)
    {
        // A recursive walk. A string equal to from.Id is replaced anywhere, matched exactly. A
        // string equal to from.Name, case aside, is replaced only under a key containing
        // "material" or anywhere below such a key, because named carries downward. For example,
        // {layerMaterial:"Brick"} and {materials:["Brick"]} change; {note:"Brick"} does not.
        var changed = false;
        switch (node)
        {
            case JsonObject o:
                // The keys are copied first, since assigning o[k] while enumerating o would change
                // the collection under the loop.
                foreach (var k in o.Select(kv => kv.Key).ToList())
                {
                    var v = o[k];
                    if (v is JsonValue jv && jv.TryGetValue<string>(out var s))
                    {
                        if (s == from.Id) { o[k] = to.Id; changed = true; }
                        else if ((named || MaterialKey(k)) && string.Equals(s, from.Name, StringComparison.OrdinalIgnoreCase)) { o[k] = to.Name; changed = true; }
                    }
                    else if (v is not null) changed |= Swap(v, k, named || MaterialKey(k), from, to);
                }
                break;
            // Array elements have no key of their own, so a name match here needs named inherited
            // from an enclosing material key.
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                    if (arr[i] is JsonValue jv && jv.TryGetValue<string>(out var s))
                    {
                        if (s == from.Id) { arr[i] = to.Id; changed = true; }
                        else if (named && string.Equals(s, from.Name, StringComparison.OrdinalIgnoreCase)) { arr[i] = to.Name; changed = true; }
                    }
                    else if (arr[i] is not null) changed |= Swap(arr[i], key, named, from, to);
                break;
        }
        return changed;
    }

    /// <summary>Registers the commands and queries of materials, hatch patterns and drafting standards.</summary>
    public static void Register(IModuleRegistry r)
    {
        // The name is trimmed, required and unique. The colour, when given, must be #rrggbb.
        r.Command("material.create", "New material", (ctx, a) =>
        {
            var name = ((string?)a["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw new CommandException("A material needs a name.");
            if (Materials.Find(ctx.Model, name) is not null) throw new CommandException($"There is already a material „{name}”.");
            var color = (string?)a["color"];
            if (color is not null && !Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$")) throw new CommandException("A colour is #rrggbb.");
            var created = Materials.Ensure(ctx, name, color);
            // Every other field of the request goes through Updated, so create accepts the same
            // fields as update. An invalid one throws after Ensure has run.
            var attrs = (JsonObject)a.DeepClone();
            attrs.Remove("name");
            if (attrs.Count > 0) ctx.Replace(Updated(ctx, created, attrs));
            return new JsonObject { ["id"] = created.Id };
        });

        // Without a name, FreeName picks one from "<name> copy". A given name must be unused. Only
        // the entity is added, with cloned attributes and a new id, and no references are pointed
        // at it.
        r.Command("material.duplicate", "Duplicate material", (ctx, a) =>
        {
            var mat = Spatial.Require(ctx.Model, (string?)a["id"] ?? "", "IfcMaterial");
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : FreeName(ctx.Model, mat.Name + " copy");
            if (Materials.Find(ctx.Model, name) is not null) throw new CommandException($"There is already a material „{name}”.");
            var copy = new Entity(ctx.NewId(), "IfcMaterial", name, mat.CloneAttrs());
            ctx.Add(copy);
            return new JsonObject { ["id"] = copy.Id };
        });

        r.Command("material.replace", "Replace material", (ctx, a) =>
        {
            var from = Spatial.Require(ctx.Model, (string?)a["id"] ?? "", "IfcMaterial");
            var to = Spatial.Require(ctx.Model, (string?)a["with"] ?? "", "IfcMaterial");
            if (from.Id == to.Id) throw new CommandException("A material is replaced by another.");
            var changed = Replace(ctx, from, to);
            // The source is removed only when delete is the boolean true, after every reference
            // has been pointed at the target.
            if (a["delete"] is JsonValue dv && dv.TryGetValue<bool>(out var delete) && delete) ctx.Remove(from.Id);
            return new JsonObject { ["changed"] = changed };
        });

        r.Query("material.uses", (q, a) =>
        {
            // the elements whose geometry has a part of the material
            var id = (string?)a["id"] ?? "";
            var ids = new JsonArray();
            foreach (var e in q.Model.Entities)
            {
                if (e.Class == "IfcMaterial") continue;
                try { if (q.Geometry(e.Id) is { } g
                    && g.Parts.Any(p => p.Material == id)) ids.Add(e.Id); }
                catch (Exception ex) when (ex is Zensaren.Model.ModelException or InvalidOperationException or ArgumentException) { }
            }
            return ids;
        });

        r.Command("material.update", "Change material", (ctx, a) =>
        {
            // Either ids or id: both together throw, and a name is refused for several materials
            // since names must be unique. Duplicate ids are applied once and the count returned; a
            // single update returns null.
            if (a["ids"] is JsonArray ids)
            {
                if (a.ContainsKey("id")) throw new CommandException("Give id or ids, not both.");
                if (a.ContainsKey("name")) throw new CommandException("Several materials cannot take one name.");
                var distinct = ids.Select(x => (string?)x!).Distinct().ToList();
                if (distinct.Count == 0) throw new CommandException("No material to change.");
                foreach (var id in distinct) UpdateMaterial(ctx, Spatial.Require(ctx.Model, id, "IfcMaterial"), a);
                return new JsonObject { ["changed"] = distinct.Count };
            }
            UpdateMaterial(ctx, Spatial.Require(ctx.Model, (string?)a["id"] ?? "", "IfcMaterial"), a);
            return null;
        });

        r.Command("material.textures", "Change material textures", (ctx, a) =>
        {
            // ids, deduplicated, or else the single id. An absent id gives "", which
            // Spatial.Require is left to reject.
            var ids = (a["ids"] is JsonArray li
                ? li.Select(x => (string?)x!) : new[] { (string?)a["id"] ?? "" }).Distinct().ToList();
            if (ids.Count == 0) throw new CommandException("No material to change.");
            if (a["maps"] is not JsonObject maps) maps = [];
            // each map given is an image imported once, an identical one reused; a map not given clears its slot
            var unknown = maps.Select(p => p.Key).Where(k => !Images.MapKeys.Any(x => x.Item1 == k)).ToList();
            if (unknown.Count > 0) throw new CommandException($"„{unknown[0]}” is not a map: {string.Join(", ", Images.MapKeys.Select(x => x.Item1))}.");
            var paired = new JsonObject();
            // Fields other than the control ones pass through, so a textures request can carry any
            // other material change.
            foreach (var (key, log) in a.ToList()) if (key is not ("id" or "ids" or "maps" or "set" or "size")) paired[key] = log?.DeepClone();
            foreach (var (img, key) in Images.MapKeys)
            {
                // A slot whose map is not given gets null, which Updated reads as clearing that
                // slot.
                if (maps[img] is not JsonObject map) { paired[key] = null; continue; }
                var mime = (string?)map["mime"];
                var data = Images.Checked(mime, (string?)map["data"]);
                // An identical image already in the model is reused; otherwise a new ZensarenImage
                // is added, named from map.name or the map key.
                var picture = Images.Same(ctx.Model, mime, data);
                if (picture is null)
                {
                    var pic = ((string?)map["name"])?.Trim();
                    var label = pic is { Length: > 0 } pn ? pn : img;
                    picture = new Entity(ctx.NewId(), "ZensarenImage", label,
                        new JsonObject { ["mime"] = mime!, ["data"] = data! });
                    ctx.Add(picture);
                }
                paired[key] = picture.Id;
            }
            // textureSet is always set, so a missing set clears it. textureSize is touched only
            // when size is given.
            paired["textureSet"] = a["set"]?.DeepClone();
            if (a.ContainsKey("size")) paired["textureSize"] = a["size"]?.DeepClone();
            // Each material gets its own copy of the changes, so no JsonNode is shared between
            // calls.
            foreach (var id in ids) UpdateMaterial(ctx, Spatial.Require(ctx.Model, id, "IfcMaterial"), (JsonObject)paired.DeepClone());
            return null;
        });

        r.Query("material.preview", (q, a) => Preview(q, a));

        r.Command("material.setData", "Change material data", (ctx, a) =>
        {
            var mat = Spatial.Require(ctx.Model, (string?)a["id"] ?? "", "IfcMaterial");
            // At least one of description, params or measure must be given. Only
            // MaterialFields.Apply runs, so no rename, graphics or joins check happens here.
            if (!a.ContainsKey("description") && !a.ContainsKey("params") && !a.ContainsKey("measure")) throw new CommandException("Nothing to change.");
            var attrs = mat.CloneAttrs();
            MaterialFields.Apply(attrs, a);
            ctx.Replace(mat.With(attrs: attrs));
            return null;
        });

        r.Command("material.reset", "Reset material", (ctx, a) =>
        {
            var mat = Spatial.Require(ctx.Model, (string?)a["id"] ?? "", "IfcMaterial");
            var attrs = mat.CloneAttrs();
            // Every kind's graphics plus membrane and drawJoints are removed. Colour, textures,
            // images and joins stay.
            foreach (var key in MaterialGraphics.Kinds.Append("membrane").Append("drawJoints"))
                attrs.Remove(key);
            ctx.Replace(mat.With(attrs: attrs));
            return null;
        });

        r.Command("material.delete", "Delete material", (ctx, a) =>
        {
            var mat = Spatial.Require(ctx.Model, (string?)a["id"] ?? "", "IfcMaterial");
            // With replaceWith, references are pointed at the other material first, so no in-use
            // check is needed. Without it, a material still in use cannot be deleted.
            if ((string?)a["replaceWith"] is { Length: > 0 } other)
            {
                var to = Spatial.Require(ctx.Model, other, "IfcMaterial");
                if (to.Id == mat.Id) throw new CommandException("A material is replaced by another.");
                Replace(ctx, mat, to);
            }
            else if (InUse(ctx.Model, mat.Id)) throw new CommandException($"„{mat.Name}” is in use.");
            ctx.Remove(mat.Id);
            return null;
        });

        r.Query("material.list", (q, _) =>
        {
            // These project settings are read once for the whole list rather than per material.
            var paper = MaterialHatchUpgrade.PaperSurfaces(q.Model); var standard = MaterialStandards.Of(q.Model); var align = MaterialHatchUpgrade.AlignDefault(q.Model);
            // Materials are listed by name, case aside. Each row carries its resolved colour,
            // in-use flag, look and every kind resolved with no scale given.
            return new JsonArray(q.Model.OfClass("IfcMaterial").OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(mat =>
            {
                var row = new JsonObject
                {
                    ["id"] = mat.Id,
                    ["name"] = mat.Name,
                    ["color"] = Materials.ColorOf(q.Model, mat.Id),
                    ["inUse"] = InUse(q.Model, mat.Id),
                    ["category"] = mat.Str("category")
                };
                // the material's look as resolved
                row["look"] = MaterialLook.Of(mat).ToJson(mat);
                // each kind of view resolved, with the material's own steps by scale
                foreach (var k in MaterialGraphics.Kinds)
                {
                    var resolved = MaterialGraphics.Resolve(mat, k, null, paper, null, standard, align).ToJson();
                    // The material's own byScale steps are attached raw so a client can show them
                    // next to the scale-free result.
                    if (mat.Attrs[k]?["byScale"] is JsonArray bys) resolved["byScale"] = bys.DeepClone();
                    row[k] = resolved;
                }
                // own holds the stored graphics of only those kinds the material sets.
                row["own"] = new JsonObject(MaterialGraphics.Kinds.Where(k => mat.Attrs[k] is not null).Select(k => KeyValuePair.Create(k, mat.Attrs[k]!.DeepClone())));
                MaterialFields.Write(mat, row);
                return (JsonNode)row;
            }).ToArray());
        });

        // The pattern library format: the first callback previews rows, and the second applies the
        // chosen decisions and stores the merged list on the project.
        r.Service<ILibraryFormat>(new LibraryFormat(LibraryFile.Of("autocad-pat"),
            (q, text) => PatternRows(q.Model, text),
            (ctx, text, choices, all) =>
            {
                var (read, _) = Zensaren.Drawing.Hatch.Pat.Parse(text);
                if (read.Count == 0) throw new CommandException("The file has no hatch pattern.");
                var own = Patterns(ctx.Model).ToList();
                var tally = new LibraryMerge.Tally();
                // PatternRows parses the same text again, so the rows come in the same order as
                // read and Zip pairs each pattern with its row.
                foreach (var (p, row) in read.Zip(PatternRows(ctx.Model, text)))
                {
                    var at = own.FindIndex(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
                    switch (LibraryMerge.Decide(row, choices, all))
                    {
                        case "add": own.Add(p); tally.Added++; break;
                        case "update": own[at] = p; tally.Updated++; break;
                        // The first free suffix from _2 is taken. If BRICK and BRICK_2 exist, the
                        // copy becomes BRICK_3.
                        case "both":
                            {
                                int n = 2;
                                while (own.Any(x => string.Equals(x.Name, $"{p.Name}_{n}", StringComparison.OrdinalIgnoreCase))) n++;
                                own.Add(p with { Name = $"{p.Name}_{n}" }); tally.Added++; tally.Renamed.Add($"{p.Name}_{n}");
                                break;
                            }
                        case "skip": tally.Skipped++; break;
                        default: tally.Kept++; break;
                    }
                }
                var projectObj = Project(ctx);
                var patAttrs = projectObj.CloneAttrs();
                // The whole merged list is serialized back over the project's patterns.
                patAttrs["hatchPatterns"] = Pat.Serialize(own, true);
                ctx.Replace(projectObj.With(attrs: patAttrs));
                var outcome = tally.ToJson();
                outcome["count"] = read.Count;
                return outcome;
            }));

        // hatch patterns imported from .pat text, replacing the project's of the same name
        r.Command("hatch.import", "Import hatch patterns", (ctx, a) =>
        {
            var (patterns, problems) = Zensaren.Drawing.Hatch.Pat.Parse((string?)a["text"] ?? "");
            if (patterns.Count == 0) throw new CommandException(problems.FirstOrDefault() ?? "The file has no hatch pattern.");
            var project = Project(ctx);
            // Project patterns sharing an imported name, case aside, are dropped. The imported
            // ones are appended at the end, in file order.
            var names = patterns.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var merged = Patterns(ctx.Model).Where(p => !names.Contains(p.Name)).Concat(patterns).ToList();
            var patAttrs = project.CloneAttrs();
            patAttrs["hatchPatterns"] = Zensaren.Drawing.Hatch.Pat.Serialize(merged, true);
            ctx.Replace(project.With(attrs: patAttrs));
            // Parse problems are returned even when some patterns were imported.
            return new JsonObject { ["count"] = patterns.Count, ["errors"] = new JsonArray(problems.Select(e => (JsonNode)e).ToArray()) };
        });

        r.Command("hatch.remove", "Remove hatch pattern", (ctx, a) =>
        {
            var name = (string?)a["name"] ?? "";
            var project = Project(ctx);
            // An unknown name leaves the list unchanged but still rewrites the project.
            var rest = Patterns(ctx.Model).Where(p => !p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            var patAttrs = project.CloneAttrs();
            // Removing the last pattern removes the attribute rather than storing empty text.
            if (rest.Count > 0) patAttrs["hatchPatterns"] = Zensaren.Drawing.Hatch.Pat.Serialize(rest, true);
            else patAttrs.Remove("hatchPatterns");
            ctx.Replace(project.With(attrs: patAttrs));
            return null;
        });

        HatchPatternCommands.Register(r);

        r.Query("hatch.list", (q, _) =>
        {
            var own = Patterns(q.Model);
            // This set compares names with case, so a built-in is hidden only by a project pattern
            // of exactly the same spelling.
            var names = own.Select(p => p.Name).ToHashSet();
            // the project's own patterns, then the built-ins it does not override
            return new JsonArray(own.Select(p => (p, true))
                .Concat(Zensaren.Drawing.Hatch.HatchLibrary.BuiltInPatterns.Where(p => !names.Contains(p.Name)).Select(p => (p, false)))
                .Select(x => (JsonNode)new JsonObject { ["name"] = x.p.Name, ["description"] = x.p.Description,
                    ["solid"] = x.p.Solid, ["project"] = x.Item2, ["units"] = Zensaren.Drawing.Hatch.HatchScale.Name(x.p.Units),
                    ["kind"] = BattHatch.Is(x.p) ? "batt" : x.p.Tile is not null ? "tile" : x.p.Solid ? "solid" : "lines" }).ToArray());
        });

        r.Query("hatch.preview", (q, a) =>
        {
            // the pattern drawn over a square of the given size
            var size = Json.Number(a["size"]) ?? PreviewScale;
            // a pattern defined in the request, or one named
            HatchPattern? def = a["pattern"] is JsonObject pat ? HatchPatternCommands.Definition(pat, "PREVIEW", "")
                : Zensaren.Drawing.Hatch.HatchLibrary.Find((string?)a["pattern"] ?? "", Patterns(q.Model));
            if (def is null) return new JsonObject { ["solid"] = false, ["segments"] = new JsonArray() };
            var units = Zensaren.Drawing.Hatch.HatchScale.UnitsOf(def, Zensaren.Drawing.Hatch.HatchScale.Parse((string?)a["units"]));
            // paper units are scaled down by the view's scale
            var viewScale = Json.Number(a["viewScale"]) is { } vs and > 0 && double.IsFinite(vs) ? vs : PreviewScale;
            // Paper units are divided by the view scale. With scale 1, paper units and view scale
            // 20 the ratio is 0.05; in model units it stays 1.
            var ratio = (Json.Number(a["scale"]) ?? 1) * (units == Zensaren.Drawing.Hatch.HatchUnits.Paper ? 1 / viewScale : 1);
            var rect = new[] { new Vec2(0, 0), new Vec2(size, 0), new Vec2(size, size), new Vec2(0, size) };
            // A batt pattern is drawn across the middle third of the square instead of over the
            // whole square. Both paths pass 4000 as a limit.
            var segs = !Zensaren.Drawing.Hatch.BattHatch.Is(def)
                ? Zensaren.Drawing.Hatch.HatchFill.Segments(new[] { rect }, def, new Zensaren.Drawing.Hatch.HatchOptions(ratio, Json.Number(a["angle"]) ?? 0,
                    null, 4000)).Item1
                : Zensaren.Drawing.Hatch.BattHatch.Segments(new[] { new[] { new Vec2(0, size / 3), new Vec2(size, size / 3), new Vec2(size, 2 * size / 3), new Vec2(0, 2 * size / 3) } },
                    0, 4000, null);
            // The segments are flattened to x1, y1, x2, y2 quadruples, each rounded to four
            // decimals. The view scale is reported only for paper units.
            return new JsonObject
            {
                ["solid"] = def.Solid,
                ["units"] = Zensaren.Drawing.Hatch.HatchScale.Name(units),
                ["viewScale"] = units == Zensaren.Drawing.Hatch.HatchUnits.Paper ? viewScale : null,
                ["segments"] = new JsonArray(segs.SelectMany(s => new[] { s.A.X, s.A.Y, s.B.X, s.B.Y }).Select(v => (JsonNode)Math.Round(v, 4)).ToArray())
            };
        });

        r.Query("standards.get", (q, _) =>
        {
            var book = Book(q.Model);
            var json = Standards.ToJson(book);
            // The scale choices the book offers are added next to its standards.
            json["scaleChoices"] = new JsonArray(Standards.ScalesOf(book).Select(x => (JsonNode)x).ToArray());
            return json;
        });

        r.Command("standards.set", "Change drafting standards", (ctx, a) =>
        {
            // The kind picks the list, and an unknown kind throws before anything is read.
            var key = ListKey((string?)a["kind"] ?? "");
            if (a["entry"] is not JsonObject entry) throw new CommandException("Nothing to set.");
            var raw = Standards.ToJson(Book(ctx.Model));
            // The entry is cloned so the request object is not changed by the id and name written
            // into it.
            entry = (JsonObject)entry.DeepClone();
            // a new entry is minted; one given an existing id is changed in place
            // a layer's id is its name
            var id = (string?)a["kind"] == "layer" ? LayerId(ctx, raw, entry) : (string?)entry["id"] is { Length: > 0 } given ? given : (string?)a["kind"] + "-" + ctx.NewId()[..8];
            entry["id"] = id;
            var list = raw[key] as JsonArray ?? [];
            // A default tuple with null x means no entry has that id.
            var existing = list.Select((x, i) => (x, i)).FirstOrDefault(p => (string?)p.x?["id"] == id);
            if (existing.x is JsonObject current)
            {
                // Merging is field by field: given fields overwrite and the others stay, so a
                // partial entry updates in place.
                var merged = (JsonObject)current.DeepClone();
                foreach (var (f, node) in entry) merged[f] = node?.DeepClone();
                list[existing.i] = merged;
            }
            else
            {
                // A new dim style without openingHeight takes the one of the book's standard dim
                // style.
                if ((string?)a["kind"] == "dim" && entry["openingHeight"] is null) entry["openingHeight"] = Standards.DimOf(Book(ctx.Model), "standard").OpeningHeight;
                list.Add(entry);
            }
            // a tag rule is checked against the standards
            if ((string?)a["kind"] == "tagRule"
                && list.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id) is { } rule)
                TagRules.Check(rule, Book(ctx.Model));
            raw[key] = list;
            // The standards are read back. If no table style with this id survives the reading,
            // the entry is refused.
            if ((string?)a["kind"] == "table" && !(Standards.Read(raw).TableStyles ?? []).Any(t => t.Id == id))
                throw new CommandException("A table style needs a name (80 characters at most) and a table with its rows and columns.");
            // Only a boolean true default makes this axis style the default.
            if ((string?)a["kind"] == "axis" && a["default"] is JsonValue dv && dv.TryGetValue<bool>(out var asDefault) && asDefault)
                raw["defaultAxisStyle"] = id;
            Write(ctx, raw);
            return new JsonObject { ["id"] = id };
        });

        r.Command("standards.remove", "Change drafting standards", (ctx, a) =>
        {
            var key = ListKey((string?)a["kind"] ?? "");
            var id = (string?)a["id"] ?? "";
            // && binds tighter than ||. The id "standard" is protected for every kind except tag,
            // layerGroup, tagRule and table, and layer "0" is always protected.
            if (id == "standard" && (string?)a["kind"] is not ("tag" or "layerGroup" or "tagRule" or "table") || (string?)a["kind"] == "layer" && id == "0") throw new CommandException("The standard entry stays.");
            var raw = Standards.ToJson(Book(ctx.Model));
            if ((string?)a["kind"] == "layer")
            {
                // The layer must exist. Whatever is drawn on it is pointed at layer 0 before the
                // entry goes.
                if (!(raw["layers"] as JsonArray ?? []).Any(x => (string?)x?["id"] == id))
                    throw new CommandException("There is no such layer.");
                // what is drawn on the layer goes to layer 0
                DraftLayers.Repoint(ctx, id, "0");
            }
            // Every entry but the removed one is kept, each deep-cloned into a new array.
            raw[key] = new JsonArray((raw[key] as JsonArray ?? []).Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone()).ToArray());
            // an entry referring to the removed one falls back to the standard, or to no group
            void FallBack(string listKey, string field)
            {
                foreach (var item in (raw[listKey] as JsonArray ?? []).OfType<JsonObject>())
                    if ((string?)item[field] == id) item[field] = (string?)a["kind"] == "layerGroup" ? null : "standard";
            }
            if ((string?)a["kind"] == "text")
            {
                // a dimension or axis style falling back to the standard's text style
                FallBack("dimStyles", "textStyle");
                FallBack("axisStyles", "textStyle");
            }
            if ((string?)a["kind"] == "layerGroup")
                FallBack("layers", "group");
            // If the removed axis style was the default, the default falls back to "standard".
            if ((string?)a["kind"] == "axis" && (string?)raw["defaultAxisStyle"] == id) raw["defaultAxisStyle"] = "standard";
            if ((string?)a["kind"] == "tag")
            {
                // a tag type no longer exists: its rules go
                if (raw["tagRules"] is JsonArray rules) raw["tagRules"] = new JsonArray(
                    rules.Where(x => (string?)x?["tagType"] != id).Select(x => x?.DeepClone()).ToArray());
            }
            Write(ctx, raw);
            return null;
        });

        // the built-in tag types, each marked if the drawing already has one of its id
        r.Query("standards.tagPresets", (q, _) => new JsonArray([.. Standards.TagTypePresets.Select(t =>
        {
            // Each preset is serialized with the drawing's JSON context. Book is read again per
            // preset to mark those already added.
            var json = (JsonObject)JsonSerializer.SerializeToNode(t, DrawingJson.Default.TagType)!;
            json["added"] = Book(q.Model).TagTypes.Any(x => x.Id == t.Id); // already in the drawing
            return (JsonNode)json;
        })]));

        r.Command("standards.addTagPreset", "Add tag type", (ctx, a) =>
        {
            // An unknown preset id throws before the standards are read.
            var preset = Standards.TagTypePresets.FirstOrDefault(t => t.Id == (string?)a["preset"])
                ?? throw new CommandException("There is no such built-in tag type.");
            var raw = Standards.ToJson(Book(ctx.Model));
            var list = raw["tagTypes"] as JsonArray ?? [];
            var have = list.Select(x => (string?)x?["id"]).ToHashSet();
            var (id, name) = (preset.Id, preset.Name);
            // n starts at 1 and is incremented before use. A taken "door" becomes "door-2" named
            // "Door 2", then "door-3", and so on.
            for (var n = 1; have.Contains(id); )
                (id, name) = ($"{preset.Id}-{++n}", $"{preset.Name} {n}");
            list.Add((JsonObject)JsonSerializer.SerializeToNode(preset with { Id = id, Name = name }, DrawingJson.Default.TagType)!);
            raw["tagTypes"] = list;
            Write(ctx, raw);
            return new JsonObject { ["id"] = id };
        });

        r.Command("standards.move", "Change drafting standards", (ctx, a) =>
        {
            var key = ListKey((string?)a["kind"] ?? "");
            var id = (string?)a["id"] ?? "";
            // The index must be a finite number. It is rounded and clamped after the entry is
            // taken out, so in a list of 5, index 10 puts it last (index 4) and -3 puts it first.
            if (Json.Number(a["index"]) is not { } at || !double.IsFinite(at)) throw new CommandException("Where to? An index in the list, from 0.");
            var raw = Standards.ToJson(Book(ctx.Model));
            var list = (raw[key] as JsonArray ?? []).Select(x => x?.DeepClone()).ToList();
            var from = list.FindIndex(x => (string?)x?["id"] == id);
            if (from < 0) throw new CommandException("There is no such entry.");
            var taken = list[from]; list.RemoveAt(from);
            list.Insert(Math.Clamp((int)Math.Round(at), 0, list.Count), taken);
            raw[key] = new JsonArray([.. list]);
            Write(ctx, raw);
            return null;
        });

        r.Command("standards.options", "Change drafting standards", (ctx, a) =>
        {
            // Each option present is checked and stored, or removed when null. Options not given
            // stay as they are.
            var raw = Standards.ToJson(Book(ctx.Model));
            if (a.ContainsKey("units"))
            {
                if ((string?)a["units"] is not { } un || !Standards.ProjectUnits.Contains(un))
                    throw new CommandException("The units are one of " + string.Join(", ", Standards.ProjectUnits) + ".");
                raw["units"] = un;
            }
            // what areas are rounded to
            if (a.ContainsKey("areaRounding"))
                if (Json.Number(a["areaRounding"]) is { } ar && ar != 0) raw["areaRounding"] = Zensaren.Drawing.AreaRounding.Read(ar)
                    ?? throw new CommandException("Areas are rounded to 0.1, 0.5 or 1 m², or not at all.");
                else raw.Remove("areaRounding");
            // how the ends of lines are drawn: round or square
            if (a.ContainsKey("lineCap"))
                raw["lineCap"] = (string?)a["lineCap"] is { } lc && Standards.LineCaps.Contains(lc)
                    ? lc : throw new CommandException("Lines end round or square.");
            // Unlike most options, null is not a removal here; anything but a boolean throws.
            if (a.ContainsKey("suppressZeros"))
                raw["suppressZeros"] = a["suppressZeros"] is JsonValue sz && sz.TryGetValue<bool>(out var zeros)
                    ? zeros : throw new CommandException("Trailing zeros are suppressed or not (true or false).");
            // automatic placement of dimension text; null removes the setting
            if (a.ContainsKey("dimAutoText"))
                if (a["dimAutoText"] is null) raw.Remove("dimAutoText");
                else raw["dimAutoText"] = a["dimAutoText"] is JsonValue av && av.TryGetValue<bool>(out var auto)
                    ? auto : throw new CommandException("Automatic text placement is on or off (true or false).");
            // the leader of a moved dimension value, in mm on paper; null removes the setting
            if (a.ContainsKey("dimTextLeader"))
                if (a["dimTextLeader"] is null) raw.Remove("dimTextLeader");
                else raw["dimTextLeader"] = Standards.TextLeaderOf(a["dimTextLeader"])
                    ?? throw new CommandException("A moved value takes a leader beyond 0 to 100 mm on paper.");
            // the decimals a level is written with; null removes the setting
            if (a.ContainsKey("levelDecimals"))
                if (a["levelDecimals"] is null) raw.Remove("levelDecimals");
                else raw["levelDecimals"] = Standards.LevelDecimalsOf(a["levelDecimals"])
                    ?? throw new CommandException("Levels are written with 0 to 4 decimals.");
            if (a.ContainsKey("levelZeros"))
                if (a["levelZeros"] is null) raw.Remove("levelZeros");
                else raw["levelZeros"] = (string?)a["levelZeros"] is { } lz && Standards.ZeroChoices.Contains(lz) ? lz
                    : throw new CommandException("A level's trailing zeros are as the project's, kept or suppressed (project, keep, suppress).");
            // how a date is written on a drawing
            if (a.ContainsKey("dateFormat"))
                if (a["dateFormat"] is null) raw.Remove("dateFormat");
                else raw["dateFormat"] = Zensaren.Drawing.DrawingDates.Of(a["dateFormat"])
                    ?? throw new CommandException("A date is written " + string.Join(", ", Zensaren.Drawing.DrawingDates.Formats) + ".");
            // the smallest scale at which floor slope marks are drawn, as its denominator
            if (a.ContainsKey("floorSlopeMarks"))
                if (a["floorSlopeMarks"] is null) raw.Remove("floorSlopeMarks");
                else raw["floorSlopeMarks"] = Standards.FloorSlopeMarksOf(a["floorSlopeMarks"])
                    ?? throw new CommandException("Floors' slope marks are drawn down to a scale of 1:1 to 1:100000 (its denominator).");
            // English, like null, removes the key; another language must be known.
            if (a.ContainsKey("drawingLang"))
                if (a["drawingLang"] is null || (string?)a["drawingLang"] == "en") raw.Remove("drawingLang"); // English, the default, is not stored
                else raw["drawingLang"] = Zensaren.Drawing.DrawingLanguage.Known((string?)a["drawingLang"])
                    ?? throw new CommandException($"Drawings are written in {string.Join(", ", Zensaren.Drawing.DrawingLanguage.Languages)}.");
            // the format of a material key on a drawing; blank or {n} removes the setting
            if (a.ContainsKey("materialKeyFormat"))
                if (a["materialKeyFormat"] is null || (string?)a["materialKeyFormat"] is string kf && (kf.Trim().Length == 0 || kf.Trim() == "{n}")) raw.Remove("materialKeyFormat");
                else raw["materialKeyFormat"] = MaterialKeys.FormatOf(a["materialKeyFormat"])
                    ?? throw new CommandException("A material key's format holds its number once, {n} or {n:00}, in up to 24 characters (F{n}).");
            // whether a door's clear height is reduced by its threshold
            if (a.ContainsKey("clearHeightLessThreshold"))
                if (a["clearHeightLessThreshold"] is null) raw.Remove("clearHeightLessThreshold");
                else if (a["clearHeightLessThreshold"] is JsonValue ct && ct.TryGetValue<bool>(out var on))
                    if (on) raw.Remove("clearHeightLessThreshold"); else raw["clearHeightLessThreshold"] = false; // on is the default — omitted so
                else throw new CommandException("A door's clear height takes its threshold off or not (true or false).");
            // Missing per-kind values are copied from a lone markSize or markText into the
            // request, so both section and elevation marks get them. ValuesTo then checks each
            // key.
            foreach (var p in new[] { "section", "elevation" })
            {
                // a lone markSize or markText applies to both kinds of mark
                if (a.ContainsKey("markSize") && !a.ContainsKey(p + "MarkSize")) a[p + "MarkSize"] = a["markSize"]?.DeepClone();
                if (a.ContainsKey("markText") && !a.ContainsKey(p + "MarkText")) a[p + "MarkText"] = a["markText"]?.DeepClone();
                ValuesTo(p + "MarkSize", 1, 50, "symbol size");
                ValuesTo(p + "MarkText", 0.5, 20, "text height");
            }
            // The combined keys are never stored, even when given.
            raw.Remove("markSize"); raw.Remove("markText");
            // the scales a drawing offers in its dialogue — null brings the standard's default back
            if (a.ContainsKey("scales"))
                if ((a["scales"] as JsonArray) is not { Count: > 0 }) raw.Remove("scales");
                else
                {
                    if (((JsonArray)a["scales"]!).Any(x => Standards.ViewScale(x) is null))
                        throw new CommandException("A scale is 1:1 to 1:10000.");
                    raw["scales"] = new JsonArray(Standards.ViewScales((JsonNode)a["scales"]!).Select(x => (JsonNode)x).ToArray());
                }
            // a plan's, section's or elevation's default scale; null brings the standard's back
            foreach (var key in new[] { "planScale", "sectionScale", "elevationScale" })
                if (a.ContainsKey(key))
                    if (a[key] is null) raw.Remove(key);
                    else raw[key] = Standards.ViewScale(a[key]) is { } e ? e
                        : throw new CommandException("A scale is 1:1 to 1:10000.");
            Write(ctx, raw);
            return null;

            // a marker's key takes a valid value or is absent; null sets the standard's back
            void ValuesTo(string key, double min, double max, string what)
            {
                if (!a.ContainsKey(key)) return;
                if (a[key] is null) { raw.Remove(key); return; }
                raw[key] = Standards.MarkValue(a[key], min, max)
                    ?? throw new CommandException($"A marker's {what} is {min}–{max} mm.");
            }
        });

        // the standards of a file replace the drawing's; its layers merge with the drawing's by name
        r.Command("standards.replace", "Load drafting standards", (ctx, a) =>
        {
            // The file's standards pass through Read and ToJson, so they are normalised the same
            // way as stored ones.
            var raw = Standards.ToJson(Standards.Read(a["standards"]));
            // The layers are the drawing's merged with the file's by name, so the drawing's own
            // layers stay and matching ones take the file's settings.
            raw["layers"] = new JsonArray(WithLayers(Book(ctx.Model).Layers, DraftLayers.InFile(a["standards"] as JsonObject)).Select(LayerJson).ToArray());
            Write(ctx, raw);
            return null;
        });
    }

    /// <summary>Applies the changes given to a material, renaming it where its name changes
    /// and joining its elements anew where its joins setting changes.</summary>
    internal static void UpdateMaterial(ICommandContext ctx, Entity mat, JsonObject a)
    {
        // A name already held by another material, case aside, is refused. Changing only the case
        // of the material's own name is allowed.
        var name = ((string?)a["name"])?.Trim();
        if (name is { Length: > 0 } && !string.Equals(name, mat.Name, StringComparison.OrdinalIgnoreCase) && Materials.Find(ctx.Model, name) is not null)
            throw new CommandException($"There is already a material „{name}”.");
        // renamed compares with case, so "brick" to "Brick" still counts as a rename and
        // references follow.
        var renamed = name is { Length: > 0 } && name != mat.Name ? name : null;
        var updated = Updated(ctx, mat, a);
        ctx.Replace(updated);
        // Elements are rejoined only when the joins setting differs between the old and the
        // updated material.
        if (MaterialGraphics.JoinsOf(mat) != MaterialGraphics.JoinsOf(updated))
            Rejoin(ctx, updated.Id, MaterialGraphics.JoinsOf(updated));
        // Rename runs after the material is replaced, pointing name references elsewhere at the
        // new name.
        if (renamed is not null) Rename(ctx, mat.Name, renamed, mat.Id);
    }

    /// <summary>
    /// Maps a standards kind to its list key in the standards JSON. An unknown kind throws, so
    /// commands fail before reading anything.
    /// </summary>
    static string ListKey(string kind) => kind switch
    {
        "text" => "textStyles",
        "dim" => "dimStyles",
        "axis" => "axisStyles",
        "tag" => "tagTypes",
        "layer" => "layers",
        "layerGroup" => "layerGroups",
        "tagRule" => "tagRules",
        "table" => "tableStyles",
        _ => throw new CommandException("A standard is a text, dim, axis, tag, tagRule, table, layer or layerGroup.")
    };

    /// <summary>Stores the drafting standards on the project.</summary>
    public static void Write(ICommandContext ctx, JsonObject raw)
    {
        var project = Project(ctx);
        var attrs = project.CloneAttrs();
        // Reading and serializing again normalises the standards before they are stored.
        var book = Standards.Read(raw);
        var standard = Standards.ToJson(book);
        // Layers are kept out of drafting because they are stored under draftLayers.
        standard.Remove("layers");
        attrs["drafting"] = standard;
        // the layers, when given, are stored apart, merged with the project's
        if (raw["layers"] is JsonArray) attrs["draftLayers"] = DraftLayers.Merged(attrs, book.Layers, Standards.LineTypeNames(book));
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>
    /// Serializes a layer in its normalised form with the drawing's JSON context.
    /// </summary>
    public static JsonObject LayerJson(DraftLayer l) =>
        (JsonObject)JsonSerializer.SerializeToNode(DraftLayers.Norm(l), DrawingJson.Default.DraftLayer)!;

    /// <summary>
    /// Keeps the drawing's layers in their order. A file layer matching one by name, case aside,
    /// replaces its settings but keeps its id and name; any other file layer is appended. For
    /// example, mine "Walls" with theirs "WALLS" gives one layer named "Walls" with the file's
    /// settings.
    /// </summary>
    public static List<DraftLayer> WithLayers(IEnumerable<DraftLayer> mine, IEnumerable<DraftLayer> theirs)
    {
        var merged = mine.Select(DraftLayers.Norm).ToList();
        foreach (var t in theirs.Select(DraftLayers.Norm))
        {
            var i = merged.FindIndex(l => string.Equals(l.Name, t.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) merged[i] = t with { Id = merged[i].Id, Name = merged[i].Name };
            else merged.Add(t);
        }
        return merged;
    }

    /// <summary>The id of a layer entry, which is its name: an existing layer given a new name is
    /// renamed and what is drawn on it follows; a new layer takes a name no other layer has.</summary>
    static string LayerId(ICommandContext ctx, JsonObject raw, JsonObject entry)
    {
        var list = raw["layers"] as JsonArray ?? [];
        var ids = list.OfType<JsonObject>().Select(x => (string?)x["id"] ?? "").ToList();
        var name = ((string?)entry["name"])?.Trim();
        var id = ((string?)entry["id"])?.Trim();
        // An existing id with no new name, or the same name, keeps its id. Otherwise the layer is
        // renamed: its drawn content is pointed at the new name and its list entry takes the new
        // id. standards.set then finds it there and merges in place.
        if (id is { Length: > 0 } && ids.Contains(id))
        {
            if (name is null || name.Length == 0 || name == id) { entry["name"] = id; return id; }
            if (id == "0") throw new CommandException("Layer 0 keeps its name.");
            if (ids.Contains(name)) throw new CommandException("There is a layer „" + name + "” already.");
            DraftLayers.Repoint(ctx, id, name);
            var layers = raw["layers"] as JsonArray ?? [];
            foreach (var x in layers.OfType<JsonObject>()) if ((string?)x["id"] == id) x["id"] = name;
            entry["name"] = name;
            return name;
        }
        // A new layer takes its name, else the given id, else "Layer". If that is taken, " (2)", "
        // (3)" and so on are tried with exact matching: with "Walls" and "Walls (2)" taken, it
        // becomes "Walls (3)".
        var minted = name is { Length: > 0 } ? name : id is { Length: > 0 } ? id : "Layer";
        var taken = minted;
        for (var n = 2; ids.Contains(taken); n++) taken = minted + " (" + n + ")";
        entry["name"] = taken;
        return taken;
    }
}
