using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing.Hatch;

namespace Zensaren.Drawing;

/// <summary>
/// A material standard — the whole of it, in one JSON document: its metadata, its own hatch patterns and pens,
/// and the rules that map materials (by name, in several languages, and by category) onto section, plan and
/// elevation procedure records, and whether a rule's layers are membranes. The built-in standards ship as
/// resources; a user's standard is a document of the same form.
/// </summary>
public sealed class MaterialStandard
{
    /// <summary>The category names a rule's category must spell — the selection's own.</summary>
    public static readonly string[] Categories = { "Structure", "Finish", "Insulation", "Membrane", "Other" };

    /// <summary>The standard metadata fields, read off <c>Json</c> for the views.</summary>
    public static readonly string[] MetaFields =
    [ "id", "name", "description", "author", "country", "norm", "version", "license", "languages", "indicative", "basedOn", "fold" ];

    /// <summary>The id of the built-in Zensaren standard.</summary>
    public const string ZensarenId = "zensaren";

    /// <summary>The two folds a user's name rules read across languages with — Romanian diacritics down to their
    /// Latin forms, and every language's diacritics off outright.</summary>
    public const string FoldRo = "ro", FoldAll = "all";

    private static readonly Dictionary<char, string> FoldMap = BuildFoldMap();

    /// <summary>Every lower-case letter with a diacritic → its plain Latin fold.</summary>
    private static Dictionary<char, string> BuildFoldMap()
    {
        var m = new Dictionary<char, string>();
        foreach (var (from, to) in new[]
        {
            ("àáâãäåāăą", "a"), ("çćĉċč", "c"), ("ďđð", "d"), ("èéêëēĕėęě", "e"), ("ĝğġģ", "g"), ("ĥħ", "h"),
            ("ìíîïĩīĭįı", "i"), ("ĵ", "j"), ("ķ", "k"), ("ĺļľŀł", "l"), ("ñńņňŉŋ", "n"), ("òóôõöøōŏő", "o"),
            ("ŕŗř", "r"), ("śŝşšș", "s"), ("ţťŧț", "t"), ("ùúûüũūŭůűų", "u"), ("ŵ", "w"), ("ýÿŷ", "y"), ("źżž", "z"),
            ("ß", "ss"), ("æ", "ae"), ("œ", "oe"), ("þ", "th"), ("ĳ", "ij"),
        })
            foreach (char c in from)
                m[c] = to;
        return m;
    }

    /// <summary>The built-in standards, Zensaren first.</summary>
    private static readonly string[] BuiltInIds = ["zensaren", "iso-128-50", "din-1356", "ro-sr-iso-128-50", "bs-8888"];
    /// <summary>
    /// Every built-in is parsed on first access, in BuiltInIds order, so index 0 is the current
    /// Zensaren standard that ZensarenCurrent returns. A malformed resource throws from Value.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<MaterialStandard>> Shipped =
        new(() => BuiltInIds.Select(id => Load(id)).ToList());
    /// <summary>
    /// The Zensaren 1.0 standard is read from its own resource file under the same id; it is not among
    /// the built-ins that FindBuiltIn searches.
    /// </summary>
    private static readonly Lazy<MaterialStandard> Zensaren10 = new(() => Load(ZensarenId, "zensaren-1.0"));

    /// <summary>A name folded with one of the two folds — the ASCII a user's rule's pattern is set against.</summary>
    public static string FoldText(string s, string fold)
    {
        // The Romanian fold touches only the seven Romanian letters (both comma-below and cedilla
        // forms of s and t) and leaves every other character, upper case included, as it was.
        if (fold == FoldRo)
            return s.Replace('ă', 'a').Replace('â', 'a').Replace('î', 'i')
                    .Replace('ș', 's').Replace('ş', 's').Replace('ț', 't').Replace('ţ', 't');
        StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // ASCII never folds, so it is copied only once a builder exists; until then the
            // original string stands for it.
            if (c < 128)
            {
                sb?.Append(c);
                continue;
            }
            // The map is keyed on lower case only; an upper-case letter is looked up by its lower
            // form and its fold is upper-cased back, so "É" gives "E" and "Æ" gives "AE".
            char low = char.ToLowerInvariant(c);
            string? repl = FoldMap.TryGetValue(low, out string? fs) ? fs : null;
            if (repl == null)
            {
                sb?.Append(c);
                continue;
            }
            // Only the first replaced character allocates the builder: it copies the unchanged
            // prefix s[0..i), and a name with nothing to fold returns the same string instance.
            // The extra 4 leaves room for multi-letter folds such as ß to ss.
            sb ??= new StringBuilder(s, 0, i, s.Length + 4);
            sb.Append(c == low ? repl : repl.ToUpperInvariant());
        }
        return sb?.ToString() ?? s;
    }

    /// <summary>Compile a user's name pattern — case-insensitive, on a backtracking-free, linear-time engine where
    /// it has one; otherwise a short timeout bounds a hostile pattern.</summary>
    public static Regex NameExpression(string pattern)
    {
        // NonBacktracking throws NotSupportedException for constructs it cannot run, such as
        // backreferences and lookarounds; those patterns fall back to the backtracking engine with
        // a 50 ms timeout instead of being refused. A syntax error still throws ArgumentException
        // from either constructor.
        try { return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking); }
        catch (NotSupportedException) { return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); }
    }

    /// <summary>The standard's declared id (letters, digits and separators) — it is the resource's file name.</summary>
    public required string Id { get; init; }
    /// <summary>The name shown in the menus.</summary>
    public required string Name { get; init; }
    /// <summary>The standard's narrative fields.</summary>
    public string? Description { get; init; }
    public string? Author { get; init; }
    public string? Country { get; init; }
    public string? Norm { get; init; }
    public string? Version { get; init; }
    public string? License { get; init; }
    /// <summary>True when the norm prints no diagram for most of these — the Settings panel says so.</summary>
    public bool Indicative { get; init; }
    /// <summary>The items the author derived this from.</summary>
    public string? BasedOn { get; init; }
    /// <summary>The languages the standard's names are written in, as its document declares them.</summary>
    public IReadOnlyList<string> Languages { get; init; } = [];
    /// <summary>The standard's own .pat text of patterns, or null.</summary>
    public string? PatternText { get; init; }
    /// <summary>How a name is folded when set against a name rule: <see cref="FoldRo"/> reads every language's names
    /// with Romanian diacritics folded off, <see cref="FoldAll"/> (the default) folds every language's
    /// diacritics — the author's choice, in the JSON.</summary>
    public string Fold { get; init; } = FoldAll;
    /// <summary>The standard's pens — hatch and cut (intersections have none) — laid under every cut's graphics in place
    /// of the global ones.</summary>
    public MaterialLine? HatchPen { get; init; }
    public MaterialLine? CutPen { get; init; }
    public IReadOnlyList<StandardRule> Rules { get; init; } = [];
    /// <summary>True for a standard whose document is the app's own — revert targets, shipped resources.</summary>
    public bool BuiltIn { get; init; }
    /// <summary>The whole document as-is — names inline as arrays, nothing beside them — what the editor
    /// shows and what the save writes.</summary>
    public required JsonObject Json { get; init; }
    private IReadOnlyList<HatchPattern>? _patterns;
    // Parsed on first read.
    /// <summary>The standard's section patterns, in its own numbering.</summary>
    public IReadOnlyList<HatchPattern> Patterns => _patterns ??=
        PatternText is { Length: > 0 } t ? Pat.Parse(t).Item1 : new List<HatchPattern>();

    /// <summary>True for the built-in Zensaren standard.</summary>
    public bool IsZensaren => BuiltIn && Id == ZensarenId;

    /// <summary>Decode one standard's document — the format: the metadata and the rules, the pens, and its own
    /// patterns — into the normalised document it keeps. Throws on a document that names nothing, or on a rule
    /// whose match or procedure record is malformed — the overlay refuses the standard.</summary>
    public static MaterialStandard Read(JsonObject o, bool builtIn = false)
    {
        string? id = ((string?)o["id"])?.Trim();
        if (id is not { Length: > 0 and <= 80 })
            throw new FormatException("A material standard needs an id (80 characters at most).");
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9][A-Za-z0-9._-]*$"))
            throw new FormatException($"A standard's id is letters, digits, dots, dashes and underscores: „{id}” is not.");
        string? nm = ((string?)o["name"])?.Trim();
        if (nm is not { Length: > 0 and <= 120 })
            throw new FormatException("A material standard needs a name (120 characters at most).");
        string name = nm;
        // Any fold value other than the Romanian one, a missing one included, reads as "all". Only
        // the Romanian fold is written back, so a saved document leaves the default unstated.
        string fold = (string?)o["fold"] == FoldRo ? FoldRo : FoldAll;
        var rules = new List<StandardRule>();
        int n = 0;
        foreach (JsonNode? node in o["rules"] as JsonArray ?? new JsonArray())
        {
            ++n;
            if (node is not JsonObject r)
                throw new FormatException($"Rule {n} is not an object.");
            // Rules are read before the metadata because the fold must already be known to compile
            // their names. The first bad rule throws and refuses the whole standard.
            rules.Add(ReadRule(r, n, fold));
        }
        var doc = new JsonObject();
        // The document is rebuilt only from MetaFields, pens, patterns and rules, so any other
        // top-level key in the input is dropped from Json and from what a save writes.
        foreach (string k in MetaFields)
        {
            if (k == "id")
                doc[k] = id;
            else if (k == "name")
                doc[k] = name;
            else if (k == "fold")
            {
                if (fold == FoldRo)
                    doc[k] = FoldRo;
            }
            else if (k == "languages")
            {
                // A JSON array of ISO codes, each trimmed and lower-cased.
                if (o[k] is JsonArray la)
                    doc[k] = new JsonArray(la.Select(l => (string?)l).OfType<string>()
                        .Select(l => (JsonNode)l.Trim().ToLowerInvariant()).ToArray());
            }
            else if (k == "indicative")
            {
                // Only a boolean is kept.
                if (o[k] is JsonValue jv && jv.TryGetValue<bool>(out bool ind))
                    doc[k] = ind;
            }
            else if (((string?)o[k])?.Trim() is { Length: > 0 } v)
                doc[k] = v.Length > 2000 ? v[..2000] : v;
        }
        // The pens (intersections have none), each kept in its own normalised form.
        MaterialLine? hp = null, cp = null;
        if (o["pens"] is JsonObject pensJ)
        {
            hp = MaterialLine.From(pensJ["hatch"]);
            cp = MaterialLine.From(pensJ["cut"]);
            var pens = new JsonObject();
            if (hp != null) pens["hatch"] = hp.ToJson();
            if (cp != null) pens["cut"] = cp.ToJson();
            if (pens.Count > 0) doc["pens"] = pens;
        }

        string? pats = (string?)o["patterns"];
        string? patternText = pats is { Length: > 0 } ? pats : null;
        if (patternText != null)
        {
            var (parsed, problems) = Pat.Parse(patternText);
            // The patterns are refused only when none parse at all; a text with some bad entries
            // keeps the ones that parse, and the original text is stored unchanged.
            if (parsed.Count == 0)
                throw new FormatException(problems.FirstOrDefault() ??
                                          "The standard's patterns are not a .pat text.");
            doc["patterns"] = patternText;
        }

        // Each rule's normalised JSON is cloned into the document, because a JsonNode can belong
        // to only one parent.
        doc["rules"] = new JsonArray(rules.Select(r => (JsonNode)r.Json.DeepClone()).ToArray());
        return new MaterialStandard
        {
            Id = id, Name = name, Fold = fold, Rules = rules, PatternText = patternText, HatchPen = hp, CutPen = cp,
            BuiltIn = builtIn, Json = doc,
            Description = (string?)doc["description"], Author = (string?)doc["author"], Country = (string?)doc["country"],
            Norm = (string?)doc["norm"], Version = (string?)doc["version"], License = (string?)doc["license"],
            BasedOn = (string?)doc["basedOn"],
            Languages = doc["languages"] is JsonArray arr ? [.. arr.Select(l => (string?)l).OfType<string>()] : [],
            Indicative = doc["indicative"] is JsonValue iv && iv.TryGetValue<bool>(out bool ib) && ib,
        };
    }

    /// <summary>Decode one rule — a name pattern, a category or both decide what it matches; the category, when
    /// named, is one of the five, matching a cut's own category case-insensitively; a <c>membrane</c> flag reads only
    /// a boolean (anything else is ignored, not an error — a document saved by another program may hold
    /// "true" as a string).</summary>
    private static StandardRule ReadRule(JsonObject r, int index, string fold)
    {
        if (r["match"] is not JsonObject m)
            throw new FormatException($"Rule {index} has no match.");
        var names = new Dictionary<string, IReadOnlyList<string>>();
        var mj = new JsonObject();
        // Names are either an object keyed by language code or a bare array, which counts as
        // English; any other shape yields no names. Keys are trimmed and lower-cased before the
        // two-or-three-letter check, so "EN " passes as "en".
        IEnumerable<(string lang, JsonArray? arr)> pairs = m["names"] switch
        {
            JsonObject o => o.Select(kv => (kv.Key.Trim().ToLowerInvariant(), kv.Value as JsonArray)),
            JsonArray a => [("en", a)],
            _ => [],
        };
        var nj = new JsonObject();
        foreach (var (lang, arr) in pairs)
        {
            // A language whose value is not an array, or whose entries trim to nothing, is dropped
            // silently rather than refused; only a bad language code or a name over 200 characters
            // throws.
            if (arr == null)
                continue;
            if (!Regex.IsMatch(lang, "^[a-z]{2,3}$"))
                throw new FormatException($"Rule {index}: „{lang}” is not a language (en, ro, de…).");
            var lst = arr.Select(w => ((string?)w)?.Trim()).OfType<string>().Where(w => w.Length > 0).Distinct().ToList();
            if (lst.Count == 0)
                continue;
            if (lst.Any(w => w.Length > 200))
                throw new FormatException($"Rule {index}: a name is 200 characters at most.");
            names[lang] = lst;
            nj[lang] = new JsonArray(lst.Select(w => (JsonNode)w).ToArray());
        }
        if (nj.Count > 0)
            mj["names"] = nj;
        string? category = ((string?)m["category"])?.Trim() is { Length: > 0 } mc
            ? (Categories.FirstOrDefault(x => x.Equals(mc, StringComparison.OrdinalIgnoreCase)) ??
               throw new FormatException($"Rule {index}: „{mc}” is not a category ({string.Join(", ", Categories)}).")) : null;
        if (category != null)
            mj["category"] = category;
        // This check runs after empty name lists are dropped, so a rule whose names are all blank
        // and that has no category is refused here.
        if (names.Count == 0 && category == null)
            throw new FormatException($"Rule {index} matches nothing: give it names or a category.");
        // The regular expression tests FOLDED names — the author's material spelt the way the recognition
        // reads it — and keeps its backtracking-free, linear-time matching where the platform has it, so a
        // hostile document cannot stall the reader.
        Regex? re = null;
        if (names.Count > 0)
        {
            // Each name is folded with the standard's fold before compiling, so the pattern and
            // the folded layer name from FoldName meet on the same spelling. Each name is wrapped
            // in its own non-capturing group so a top-level | inside one name cannot merge with
            // its neighbours, e.g. "a|b" and "c" give "(?:a|b)|(?:c)".
            var alts = names.Values.SelectMany(x => x).Select(x => $"(?:{FoldText(x, fold)})");
            try { re = NameExpression(string.Join("|", alts)); }
            catch (ArgumentException e) { throw new FormatException($"Rule {index}: a name is not a valid expression ({e.Message})."); }
        }
        var json = new JsonObject { ["match"] = mj };
        // The three procedure records, each kept as written and decoded on its own; one that decodes
        // to nothing reads as an empty record.
        ViewGraphics? Record(string k)
        {
            if (r[k] is not JsonObject o) return null;
            json[k] = o.DeepClone();
            // A record that is an object but decodes to nothing still counts as present, as an
            // empty ViewGraphics; that is what lets such a rule satisfy the "gives something"
            // check below and be chosen by CutRule or ElevationRule.
            return ViewGraphics.From(o) ?? new ViewGraphics();
        }
        ViewGraphics? sec = Record("section"), pl = Record("plan"), el = Record("elevation");
        // The membrane flag only reads a boolean; anything else is ignored, not an error — a document saved
        // by another program may hold "true" as a string.
        bool? membrane = r["membrane"] is JsonValue bv && bv.TryGetValue<bool>(out bool b) ? b : null;
        if (membrane is { } mb) json["membrane"] = mb;
        // The category this rule puts a matching layer into — case-insensitive like the match's own
        // category, stored as named.
        string? rcat = ((string?)r["category"])?.Trim() is { Length: > 0 } rc
            ? (Categories.FirstOrDefault(x => x.Equals(rc, StringComparison.OrdinalIgnoreCase)) ??
               throw new FormatException($"Rule {index}: „{rc}” is not a category.")) : null;
        if (rcat != null) json["category"] = rcat;
        // A rule that only carries a membrane flag or a category is legal; it never supplies
        // graphics, but it is kept for its other fields.
        if (sec == null && pl == null && el == null && membrane == null && rcat == null)
            throw new FormatException($"Rule {index} gives nothing: a section, plan, elevation, membrane or category.");
        return new StandardRule
        {
            Match = new StandardMatch(names, category), Section = sec, Plan = pl, Elevation = el, Membrane = membrane,
            Category = rcat, Json = json, Re = re,
        };
    }

    /// <summary>The standard as the ribbon's library browser lists it — the metadata, whether it is built in,
    /// the rule count and the pattern names, never the whole rules text.</summary>
    public JsonObject Summary()
    {
        var o = new JsonObject();
        foreach (string k in MetaFields)
            if (Json[k] is { } v)
                o[k] = v.DeepClone();
        o["builtin"] = BuiltIn;
        o["rules"] = Rules.Count;
        o["patterns"] = new JsonArray(Patterns.Select(p => (JsonNode)p.Name).ToArray());
        return o;
    }

    /// <summary>The document this standard is — the editor's starting point, the save's source of truth.</summary>
    public JsonObject ToJson() => (JsonObject)Json.DeepClone();

    /// <summary>Read a built-in standard from the assembly's resources — <paramref name="file"/> names the resource
    /// when it is not the id.</summary>
    private static MaterialStandard Load(string id, string? file = null)
    {
        using Stream stream = typeof(MaterialStandard).Assembly.GetManifestResourceStream(
                                  "Zensaren.Drawing.MaterialStandards." + (file ?? id) + ".json")
                              ?? throw new InvalidOperationException($"The built-in material standard „{id}” is missing.");
        using var reader = new StreamReader(stream);
        return Read(JsonNode.Parse(reader.ReadToEnd()) as JsonObject
                    ?? throw new InvalidOperationException($"„{id}” is not a standard."), true);
    }

    /// <summary>The built-in standards, Zensaren first.</summary>
    public static IReadOnlyList<MaterialStandard> BuiltIns => Shipped.Value;

    /// <summary>The Zensaren 1.0 standard.</summary>
    public static MaterialStandard Zensaren => Zensaren10.Value;

    /// <summary>The current built-in Zensaren standard.</summary>
    public static MaterialStandard ZensarenCurrent => Shipped.Value[0];

    /// <summary>The built-in standard with this id (case-insensitive), or null.</summary>
    public static MaterialStandard? FindBuiltIn(string? id) =>
        id != null ? Shipped.Value.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>The graphics a cut of this kind yields under this standard, and the rule that gave them — the
    /// standard's pens under the rule's section record (and, for a plan, its plan record over both), each settled
    /// at <paramref name="scale"/>; an elevation draws only the elevation record of its rule.</summary>
    public (ViewGraphics? graphics, StandardRule? rule) For(string kind, string name, string? category,
        double? scale = null)
    {
        // The kind is compared exactly: "elevation" and "plan" are special, and any other value is
        // drawn as a section.
        if (kind == "elevation")
        {
            // An elevation draws the elevation record its rule names — else nothing.
            var er = ElevationRule(name, category);
            // Unlike a section or plan, an elevation with no rule gets no pens; it returns nothing
            // at all.
            if (er == null)
                return (null, null);
            return (AtScale(er.Elevation, scale), er);
        }
        var rule = CutRule(name, category);
        // The standard's pens lie underneath and the section record is merged over them; a plan
        // then merges its plan record on top. With no matching rule, a section or plan still gets
        // the pens, or null when the standard has none.
        var g = MaterialGraphics.Merge(PenGraphics, AtScale(rule?.Section, scale));
        if (kind == "plan")
            g = MaterialGraphics.Merge(g, AtScale(rule?.Plan, scale));
        return (g, rule);
    }

    /// <summary>The pens this standard carries as a line record — a standard's pens are its <c>cut</c> and
    /// <c>hatch</c> graphics (no intersections), null when it carries none.</summary>
    private ViewGraphics? PenGraphics => HatchPen is not null || CutPen is not null
        ? new ViewGraphics { HatchColor = HatchPen?.Color, HatchWeight = HatchPen?.Weight,
            HatchLineType = HatchPen?.LineType, CutLine = CutPen }
        : null;

    /// <summary>A procedure record's graphics at a scale — the record merged with the fields of its step at
    /// <paramref name="scale"/> (<see cref="ViewGraphics.StepAt"/>); the record as it is when no step applies.</summary>
    internal static ViewGraphics? AtScale(ViewGraphics? g, double? scale)
    {
        // With no scale step that applies, the record is returned as it is, not copied.
        if (g?.StepAt(scale) is not { } step)
            return g;
        return MaterialGraphics.Merge(g, step.Item1.Fields);
    }

    /// <summary>The first rule with a cut record that picks a cut of this name and category (a rule
    /// naming a category binds no cut of another); a rule naming a category alone matches on the category alone;
    /// a rule with neither matches none.</summary>
    public StandardRule? CutRule(string name, string? category = null)
    {
        var folded = FoldName(name);
        foreach (var r in Rules)
            if (r.SetsCut && Matches(r, folded, category))
                return r;
        return null;
    }

    /// <summary>The first rule with an elevation record that picks a cut of this name and category — other
    /// rules answer a plan or section alone and fall past.</summary>
    public StandardRule? ElevationRule(string name, string? category = null)
    {
        var folded = FoldName(name);
        foreach (var r in Rules)
            if (r.Elevation != null && Matches(r, folded, category))
                return r;
        return null;
    }

    /// <summary>The name a layer is kept under, folded with this standard's own language fold — what its rules'
    /// names are already folded under — so recognition reads a material named in any workspace
    /// language the way the standard reads it.</summary>
    public string FoldName(string name) => FoldText(MaterialGraphics.Normalise(name), Fold);

    private bool Matches(StandardRule r, string folded, string? category)
    {
        // A rule naming a category binds only cuts of that category.
        if (r.Match.Category is { } want && !string.Equals(want, category, StringComparison.OrdinalIgnoreCase))
            return false;
        // A rule with no names matches on its category alone, and the category test above has
        // already passed. A rule with neither never matches, though ReadRule refuses such rules
        // anyway.
        if (r.Re == null)
            return r.Match.Category != null;
        try { return r.Re.IsMatch(folded); }
        catch (RegexMatchTimeoutException) { return false; }   // a hostile document's pattern stalled — never crash the page
    }
}
