using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>The `loads` section: the document's factor sets and the imposed loads.
///
/// The sets are addressed by name. A set the document names like a built-in one is read
/// against that set, so one factor or one category's ψ can be moved while the rest stays;
/// the built-in sets the document does not redefine are always there.</summary>
public sealed class LoadRuleSection : IRuleSection
{
    /// <summary>The section's key in the documents.</summary>
    public const string SectionKey = "loads";

    /// <summary>Most factor sets in one document, and the most zones and classes of one set.</summary>
    private const int MaxSets = 20, MaxZones = 20, MaxClasses = 10;

    public string Key => SectionKey;
    public string Label => "Loads";

    /// <summary>The built-in sets and q_k for each category.</summary>
    public JsonObject Default => new()
    {
        // q_k is the table's number, and what the model uses when there is no document.
        ["sets"] = new JsonObject(BuiltinSets.Select(x => KeyValuePair.Create(x.Key, (JsonNode)ToJson(x.Value)))),
        ["imposed"] = new JsonObject(Categories.All.Select(c => KeyValuePair.Create(c.Key, (JsonNode)c.Qk))),
    };

    /// <summary>One set as the document holds it: every factor written, ψ under its category,
    /// the snow ψ under the snow load's range, and the safety classes (γd) and ξ.</summary>
    public static JsonObject ToJson(CombinationSettings.FactorSet s) => new()
    {
        ["label"] = s.Label, ["gammaGSup"] = s.GammaGSup, ["gammaGInf"] = s.GammaGInf,
        ["gammaQ"] = s.GammaQ, ["expression"] = s.Expression, ["xi"] = s.Xi,
        ["psi"] = new JsonObject(CombinationSettings.PsiKeys.Select(k => KeyValuePair.Create(k, (JsonNode)(s.Table(k) ?? Categories.Fallback).ToJson()))),
        ["snowPsi"] = new JsonArray(s.SnowZones.Select(z => (JsonNode)new JsonObject { ["from"] = z.From, ["psi"] = z.Psi.ToJson() }).ToArray()),
        ["safetyClasses"] = new JsonObject(s.SafetyClasses.Select(x => KeyValuePair.Create(x.Key, (JsonNode)x.Value))),
    };

    /// <summary>A name that reads back as itself: non-empty, unpadded, and at most 32
    /// characters.</summary>
    private static bool GoodName(string? k) => k is { Length: > 0 and <= 32 } && k.Trim() == k;

    public JsonObject Check(JsonNode? section)
    {
        // No section at all gives the built-in sets and the standard q_k.
        if (section is null) return Default;
        if (section is not JsonObject o) throw new CommandException("The loads are an object: {sets, imposed}.");

        var sets = new JsonObject();
        // An empty sets object is treated like a missing one and gives the built-in sets.
        if (o["sets"] is JsonObject st && st.Count > 0)
        {
            if (st.Count > MaxSets) throw new CommandException($"A pack holds at most {MaxSets} factor sets.");
            foreach (var (name, v) in st)
            {
                if (!GoodName(name)) throw new CommandException("A factor set's name is 1 to 32 characters, without spaces at its ends.");
                sets[name] = ToJson(CheckSet(name, v));
            }
        }
        else if (o["sets"] is not null and not JsonObject)
            throw new CommandException("The factor sets are an object: {name: set}.");
        else sets = (JsonObject)Default["sets"]!.DeepClone();

        // The document's imposed loads. A category the document does not list keeps the q_k of
        // the standard; one it writes must be one of the categories of the book.
        var imposed = new JsonObject();
        // The type check comes after the fallback to an empty object. A non-object imposed value
        // still fails on the next line before it is used.
        var src = o["imposed"] as JsonObject ?? [];
        if (o["imposed"] is not null and not JsonObject) throw new CommandException("The imposed loads are an object: {category: qk}.");
        // Unknown categories are rejected before any number is read, so a misspelt key fails and
        // is not silently ignored.
        foreach (var (name, _) in src)
            if (Categories.Of(name) is null) throw new CommandException($"„{name}” is not a category of use: one of {string.Join(", ", Categories.All.Select(c => c.Key))}.");
        foreach (var c in Categories.All)
            imposed[c.Key] = RulePacks.Num(src, new() { [c.Key] = c.Qk }, c.Key, 0, 1000, $"The imposed load of {c.Key} (kN/m²)");

        return new() { ["sets"] = sets, ["imposed"] = imposed };
    }

    /// <summary>One factor set, every factor optional: what the document wrote is read, what
    /// it left out is what its set says, and so a set can be the built-in one with one factor
    /// moved. The ψ block is a block of its own: a category it names is taken whole, the ones
    /// it does not name are the set's or the standard's.</summary>
    public static CombinationSettings.FactorSet CheckSet(string name, JsonNode? v)
    {
        string what(string x) => $"{name}: " + x;
        if (v is not JsonObject s) throw new CommandException($"The factor set „{name}” is an object.");

        // The set this one is read against: the built-in set of the same name, or else the
        // EN set.
        var base_ = BuiltinSets.TryGetValue(name, out var b) ? b : CombinationSettings.EnSet;
        var d = ToJson(base_);   // the defaults, for every number that was left out

        string label = s["label"] is JsonNode l
            ? l is JsonValue lv && lv.TryGetValue(out string? x) && x.Trim() is { Length: > 0 and <= 120 } t ? t : throw new CommandException(what("the label is 1 to 120 characters."))
            : BuiltinSets.ContainsKey(name) ? base_.Label : name;
        double gSup = RulePacks.Num(s, d, "gammaGSup", 1, 2, what("γG,sup"));
        double gInf = RulePacks.Num(s, d, "gammaGInf", 0, 1.5, what("γG,inf"));
        double gq = RulePacks.Num(s, d, "gammaQ", 1, 2, what("γQ"));
        double xi = RulePacks.Num(s, d, "xi", 0.5, 1, what("ξ"));
        string expr = s["expression"] is JsonNode e
            ? e is JsonValue ev && ev.TryGetValue(out string? ex) && Array.IndexOf(CombinationSettings.Expressions, ex) >= 0 ? ex
              : throw new CommandException(what("the expression is 6.10 or 6.10ab (6.10a and 6.10b)."))
            : base_.Expression;

        // The ψ block: a category it names is taken whole, and the others are the set's (or,
        // for a name it does not index, the standard's).
        var psi = new Dictionary<string, Psi>();
        // psi may be left out, which means no category is overridden. Any value that is not an
        // object fails.
        if (s["psi"] is not (null or JsonObject))
            throw new CommandException(what("ψ is {category: {\"0\": ψ0, \"1\": ψ1, \"2\": ψ2}}."));
        var p = s["psi"] as JsonObject ?? [];
        foreach (var (k, _) in p)
            if (!CombinationSettings.PsiKeys.Contains(k)) throw new CommandException(what($"„{k}” is not a category: one of {string.Join(", ", CombinationSettings.PsiKeys)}."));
        foreach (var k in CombinationSettings.PsiKeys)
            psi[k] = p[k] is { } pe ? ReadPsi(pe, what("ψ of " + k)) : base_.Table(k) ?? Categories.Fallback;

        // The snow zones: each from an s0,k and a ψ triple, kept in ascending order.
        var snow = new List<(double from, Psi psi)>();
        if (s["snowPsi"] is JsonArray sa)
        {
            if (sa.Count > MaxZones) throw new CommandException(what($"at most {MaxZones} snow zones."));
            foreach (var z in sa)
            {
                if (z is not JsonObject so) throw new CommandException(what("a snow zone is {from: s0,k in kN/m², psi}."));
                // A zone that leaves out "from" starts at 0 kN/m².
                double from = RulePacks.Num(so, new() { ["from"] = 0 }, "from", 0, 20, what("a snow zone's s0,k (kN/m²)"));
                // Two zones count as the same start when they differ by less than 1e-9, so 1.0 and
                // 1.0000000001 are rejected together.
                if (snow.Any(x => Math.Abs(x.from - from) < 1e-9)) throw new CommandException(what($"two snow zones start at {from} kN/m²."));
                snow.Add((from, ReadPsi(so["psi"], what("a snow zone's ψ"))));
            }
        }
        else { if (s["snowPsi"] is not null) throw new CommandException(what("the snow zones are a list.")); snow.AddRange(base_.SnowZones); }

        // The safety classes of the set.
        var classes = new Dictionary<string, double>();
        if (s["safetyClasses"] is JsonObject so2)
        {
            if (so2.Count > MaxClasses) throw new CommandException(what($"at most {MaxClasses} safety classes."));
            foreach (var (nm, _) in so2)
            {
                if (!GoodName(nm)) throw new CommandException(what("a safety class's name is 1 to 32 characters."));
                // A class has no default γd, so every class the document names must carry a
                // number.
                classes[nm] = RulePacks.Num(so2, new(), nm, 0.5, 1.5, what("γd of safety class " + nm));
            }
        }
        else { if (s["safetyClasses"] is not null) throw new CommandException(what("the safety classes are an object: {class: γd}.")); foreach (var (nm, g) in base_.SafetyClasses) classes[nm] = g; }

        // The zones are sorted here and not as they are read. Writing them in any order gives the
        // same set.
        return new(name, label, gSup, gInf, gq, psi) { Expression = expr, Xi = xi, SnowZones = snow.OrderBy(z => z.from).ToList(), SafetyClasses = classes };
    }

    /// <summary>A ψ triple {"0","1","2"}: ψ0, ψ1 and ψ2, each between 0 and 1.</summary>
    private static Psi ReadPsi(JsonNode? n, string what)
    {
        if (n is not JsonObject o) throw new CommandException(what + " is {\"0\": ψ0, \"1\": ψ1, \"2\": ψ2}.");
        double[] p = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // The keys are the strings "0", "1" and "2", and each must be present. Missing,
            // non-numeric, infinite or out-of-range values all fail.
            if (Json.Number(o[i.ToString()]) is not double v || !double.IsFinite(v) || v < 0 || v > 1)
                throw new CommandException(what + ": ψ0, ψ1 and ψ2 are numbers between 0 and 1.");
            p[i] = v;
        }
        return new(p[0], p[1], p[2]);
    }

    private sealed record Read(IReadOnlyDictionary<string, CombinationSettings.FactorSet> Sets, IReadOnlyDictionary<string, double> Imposed, bool Own);

    /// <summary>The two standard sets, addressed by name.</summary>
    public static readonly IReadOnlyDictionary<string, CombinationSettings.FactorSet> BuiltinSets =
        new Dictionary<string, CombinationSettings.FactorSet> { ["en"] = CombinationSettings.EnSet, ["cr0"] = CombinationSettings.Cr0Set };

    private static readonly ConditionalWeakTable<JsonObject, Read> Cache = new();
    private static readonly Read Builtin = new(BuiltinSets, Categories.All.ToDictionary(c => c.Key, c => c.Qk), false);

    /// <summary>The document's factor sets, with the built-in two added where the document has
    /// no set of their name; the same subtree answers from the same reading.</summary>
    public static IReadOnlyDictionary<string, CombinationSettings.FactorSet> Sets(IModelView m)
    {
        var r = Of(m);
        // When the document has no section, or its section fails the check, the shared built-in
        // dictionary is returned without a copy.
        if (!r.Own) return BuiltinSets;
        var d = new Dictionary<string, CombinationSettings.FactorSet>(r.Sets);
        // A document's set of the same name is kept, so "en" or "cr0" written in the document
        // replaces the built-in one.
        foreach (var (k, s) in BuiltinSets) d.TryAdd(k, s);
        return d;
    }

    /// <summary>One imposed load (kN/m²) by category key; null for a key that is not a
    /// category.</summary>
    public static double? Imposed(IModelView m, string key) => Of(m).Imposed.TryGetValue(key, out double q) ? q : null;

    private static Read Of(IModelView m)
    {
        // The reading is cached against the raw section object, so it is kept only while that
        // subtree lives. A document that changes its section gets a new object and is read again.
        // One that checks once and fails stays on the built-in model until its subtree is
        // replaced.
        if (RulePacks.RawSection(m, SectionKey) is { } raw) return Cache.GetValue(raw, r =>
        {
            try
            {
                // A document that does not check carries the standard's load model, the same as
                // no document at all.
                var x = Instance.Check(r);
                // Each set is read twice: once by Check into JSON, and again here from that JSON
                // back into a FactorSet. A set Check wrote out in full comes back unchanged, so
                // the second read sees only numbers that already passed.
                var sets = ((JsonObject)x["sets"]!).ToDictionary(p => p.Key, p => CheckSet(p.Key, p.Value));
                var imp = ((JsonObject)x["imposed"]!).ToDictionary(p => p.Key, p => Json.Number(p.Value) ?? 0);
                return new Read(sets, imp, true);
            }
            catch (CommandException) { return Builtin; }
        });
        return Builtin;
    }

    public static readonly LoadRuleSection Instance = new();
}
