using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>The set of factors a project works with and how each factor is set inside that set.</summary>
/// <remarks>
/// <para>The sets come from the rules file (<c>Sets</c>). The project stores which set is in use (<c>Set</c>) and its own
/// values (<c>Own*</c>), which take precedence over the set's.</para>
/// </remarks>
public sealed record CombinationSettings
{
    /// <summary>The built-in sets' names.</summary>
    public static readonly string[] SetNames = [En, Cr0];

    /// <summary>The expressions in use: eq. 6.10 as it reads, or eq. 6.10a and 6.10b.</summary>
    public static readonly string[] Expressions = [Expression610, Expression610ab];

    /// <summary>Eq. 6.10 (EN 1990 6.4.3.2).</summary>
    public const string Expression610 = "6.10";

    /// <summary>Eq. 6.10a and 6.10b, the less favourable governing.</summary>
    public const string Expression610ab = "6.10ab";

    /// <summary>ξ: the reduction factor of the permanent unfavourable actions in eq. 6.10b.</summary>
    public const double DefaultXi = 0.85;

    /// <summary>EN 1990 Annex A1, recommended values.</summary>
    public static readonly FactorSet EnSet = new(En, "EN 1990 Annex A1, recommended values", 1.35, 1.0, 1.5, TableFrom(Categories.TableOf));

    /// <summary>CR 0-2012.</summary>
    /// <remarks>
    /// ψ is given for snow, wind and category H; other categories follow the Eurocode.
    /// </remarks>
    public static readonly FactorSet Cr0Set = new(Cr0, "CR 0-2012", 1.35, 1.0, 1.5, TableFrom(c => c switch
    {
        "snow" => new Psi(0.7, 0.5, 0.4),
        "wind" => new Psi(0.7, 0.2, 0.0),
        "H" => new Psi(0.7, 0.0, 0.0),
        _ => Categories.TableOf(c),
    }));

    /// <summary>A set's ψ table, one entry per category that has one.</summary>
    private static IReadOnlyDictionary<string, Psi> TableFrom(Func<string, Psi?> f) =>
        PsiKeys.Select(k => (key: k, psi: f(k))).Where(x => x.psi != null).ToDictionary(x => x.key, x => x.psi!);

    /// <summary>The sets by name.</summary>
    public static FactorSet SetOf(string name) => name == Cr0 ? Cr0Set : EnSet;

    /// <summary>A set of factors: the partial factors for permanent and live loads, ψ per category, the expression and ξ.</summary>
    public sealed record FactorSet(
        string Name,
        string Label,
        double GammaGSup,
        double GammaGInf,
        double GammaQ,
        IReadOnlyDictionary<string, Psi> PsiTable)
    {
        /// <summary>The expression: eq. 6.10 as it reads, or splitting into eq. 6.10a and 6.10b.</summary>
        public string Expression { get; init; } = Expression610;

        /// <summary>ξ; only eq. 6.10b reads it.</summary>
        public double Xi { get; init; } = DefaultXi;

        /// <summary>The snow zones in increasing order of their lower s0k bound; the zone the site reaches replaces the set's snow ψ.</summary>
        public IReadOnlyList<(double From, Psi Psi)> SnowZones { get; init; } = [];

        /// <summary>γd by safety class; a class the set leaves out is not selectable.</summary>
        public IReadOnlyDictionary<string, double> SafetyClasses { get; init; } = new Dictionary<string, double>();

        /// <summary>A category's companion values off this set, null where the set has none.</summary>
        public Psi? Table(string? category) =>
            category != null && PsiTable.TryGetValue(category, out var psi) ? psi : null;

        /// <summary>Whether the two sets carry the same values: the label and the factors, not the name.</summary>
        public bool SameValues(FactorSet o) =>
            Label == o.Label && GammaGSup == o.GammaGSup && GammaGInf == o.GammaGInf && GammaQ == o.GammaQ
            && Expression == o.Expression && Xi == o.Xi
            && PsiTable.Count == o.PsiTable.Count
            && PsiTable.All(x => o.PsiTable.TryGetValue(x.Key, out var psi) && psi == x.Value)
            && SnowZones.SequenceEqual(o.SnowZones)
            && SafetyClasses.Count == o.SafetyClasses.Count
            && SafetyClasses.All(x => o.SafetyClasses.TryGetValue(x.Key, out var f) && f == x.Value);
    }

    /// <summary>The project attribute the project's own factors are stored under.</summary>
    public const string Key = "analysisCombinations";

    /// <summary>The set in use, by name.</summary>
    public string Set { get; init; } = En;

    /// <summary>The project's own upper partial factor for permanent actions, if any.</summary>
    public double? OwnGammaGSup { get; init; }

    /// <summary>The project's own lower partial factor for permanent actions, if any.</summary>
    public double? OwnGammaGInf { get; init; }

    /// <summary>The project's own partial factor for live loads, if any.</summary>
    public double? OwnGammaQ { get; init; }

    /// <summary>The project's own ψ by category.</summary>
    public IReadOnlyDictionary<string, Psi> OwnPsi { get; init; } = new Dictionary<string, Psi>();

    /// <summary>The project's own expression, if any.</summary>
    public string? OwnExpression { get; init; }

    /// <summary>The project's own ξ, if any.</summary>
    public double? OwnXi { get; init; }

    /// <summary>The project's safety class, if any.</summary>
    public string? SafetyClass { get; init; }

    /// <summary>The categories whose actions are left out of the combinations.</summary>
    public IReadOnlySet<string> Disabled { get; init; } = new HashSet<string>();

    /// <summary>Whether the project stores settings of its own.</summary>
    public bool Stored { get; init; }

    /// <summary>The sets of factors as they stand: the built-in ones off the rules file and the project's own changes.</summary>
    public IReadOnlyDictionary<string, FactorSet> Sets { get; init; } = LoadRuleSection.BuiltinSets;

    /// <summary>The name as the project named it, when the rules file has no such set.</summary>
    public string? MissingSet { get; init; }

    /// <summary>The Eurocode's recommended set.</summary>
    public const string En = "en";
    /// <summary>The CR 0-2012 set.</summary>
    public const string Cr0 = "cr0";

    /// <summary>The site's ground snow s0k in kN/m² from the model's climate, if given; it picks the snow zone.</summary>
    public double? SnowS0k { get; init; }

    /// <summary>The set's factors, the Eurocode recommended for a name no set carries.</summary>
    public FactorSet Factors => Sets.TryGetValue(Set, out var s) ? s : SetOf(Set);

    /// <summary>Whether the running set is still its definition in the rules file.</summary>
    public bool BuiltinFactors => LoadRuleSection.BuiltinSets.TryGetValue(Set, out var builtin) && Factors.SameValues(builtin);

    /// <summary>The project's own upper partial factor, else the set's.</summary>
    public double GammaGSup => OwnGammaGSup ?? Factors.GammaGSup;

    /// <summary>The project's own lower partial factor, else the set's.</summary>
    public double GammaGInf => OwnGammaGInf ?? Factors.GammaGInf;

    /// <summary>The project's own partial factor for live loads, else the set's.</summary>
    public double GammaQ => OwnGammaQ ?? Factors.GammaQ;

    /// <summary>The expression in use: the project's own, else the set's.</summary>
    public string Expression => OwnExpression ?? Factors.Expression;

    /// <summary>ξ: the project's own, else the set's.</summary>
    public double Xi => OwnXi ?? Factors.Xi;

    /// <summary>Whether the expression is split into 6.10a and 6.10b.</summary>
    public bool Split => Expression == Expression610ab;

    /// <summary>γd for this project's settings: the named class's factor, else 1.</summary>
    public double GammaD => SafetyClass != null && Factors.SafetyClasses.TryGetValue(SafetyClass, out var f) ? f : 1.0;

    /// <summary>The snow zone the site's s0k reaches: the last one whose lower bound it meets.</summary>
    public (double From, Psi Psi)? SnowZone
    {
        get
        {
            // Without a site s0k no zone is reached, and snow keeps the set's own ψ.
            if (SnowS0k is not { } sk) return null;
            // The 1e-9 slack lets an s0k that lands on a zone's lower bound, give or take
            // rounding, still reach that zone. The zones must be in increasing order of From,
            // because the last zone reached wins. For example, with zones from 0, 1.5 and 2.5 and
            // an s0k of 2.0, the zones reached are 0 and 1.5, so 1.5 is taken.
            var reached = Factors.SnowZones.Where(z => sk >= z.From - 1e-9).ToList();
            return reached.Count > 0 ? reached[^1] : null;
        }
    }

    /// <summary>The set's ψ for a category, the snow zone's for snow where one is reached.</summary>
    public Psi? SetPsi(string? category) =>
        category == "snow" && SnowZone is { } z ? z.Psi : Factors.Table(category);

    /// <summary>The project's own ψ for a category, if any.</summary>
    public Psi? GivenPsi(string? category) =>
        category != null && OwnPsi.TryGetValue(category, out var psi) ? psi : null;

    /// <summary>The categories that carry ψ: the use categories, snow and wind.</summary>
    public static IEnumerable<string> PsiKeys => Categories.All.Select(c => c.Key).Append("snow").Append("wind");

    /// <summary>The running set's values, the project's own edits over the rules file's,
    /// and the climate's snow intensity.</summary>
    public static CombinationSettings Of(IModelView m)
    {
        // The sets come from the rules file, with the project's edits applied, so Factors reads
        // them rather than the built-in constants.
        var sets = LoadRuleSection.Sets(m);
        var s0k = Climate.Snow(m)?.S0k;
        // A project with no stored object gets the defaults: the en set, no overrides, and Stored
        // left false.
        var own = Spatial.Project(m)?.Attrs[Key] as JsonObject;
        if (own == null) return new CombinationSettings { Sets = sets, SnowS0k = s0k };

        var psi = new Dictionary<string, Psi>();
        // Reading is lenient. An entry with an unknown category or a missing or non-numeric ψ is
        // skipped rather than raised as an error.
        if (own["psi"] is JsonObject vs)
            foreach (var (category, node) in vs)
                if (PsiKeys.Contains(category) && node is JsonObject o
                    && Json.Number(o["0"]) is { } p0 && Json.Number(o["1"]) is { } p1 && Json.Number(o["2"]) is { } p2)
                    psi[category] = new Psi(p0, p1, p2);

        // A set name the rules file no longer has falls back to en, and the name is kept in
        // MissingSet so the user interface can report it.
        var set = (string?)own["set"];
        return new CombinationSettings
        {
            Set = set != null && sets.ContainsKey(set) ? set : En,
            MissingSet = set != null && !sets.ContainsKey(set) ? set : null,
            Sets = sets,
            SnowS0k = s0k,
            OwnGammaGSup = Num(own, "gammaGSup", 1, 2),
            OwnGammaGInf = Num(own, "gammaGInf", 0, 1.5),
            OwnGammaQ = Num(own, "gammaQ", 1, 2),
            OwnPsi = psi,
            OwnExpression = (string?)own["expression"] is { } e && Expressions.Contains(e) ? e : null,
            OwnXi = Num(own, "xi", 0.5, 1),
            SafetyClass = (string?)own["safetyClass"] is { } c && c.Length > 0 ? c : null,
            Disabled = own["disabled"] is JsonArray d ? d.Select(x => (string?)x).OfType<string>().ToHashSet() : [],
            Stored = true,
        };
    }

    /// <summary>A number from the store within its range, NaN and infinities gone.</summary>
    static double? Num(JsonObject o, string key, double min, double max) =>
        Json.Number(o[key]) is { } v && double.IsFinite(v) && v >= min && v <= max ? v : null;

    /// <summary>The factor as the protocol shows one: up to three decimals.</summary>
    static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One line. The set and, where the values are the project's own, that it is on its own account.</summary>
    public string Describe() =>
        $"{Factors.Label}: γG,sup {N(GammaGSup)}, γG,inf {N(GammaGInf)}, γQ {N(GammaQ)}"
        + (OwnGammaGSup == null && OwnGammaGInf == null && OwnGammaQ == null && OwnPsi.Count == 0 ? "" : " (some the project's own)")
        + (Split ? $"; 6.10a and 6.10b, ξ {N(Xi)}" : "");

    /// <summary>The settings as the webview holds them: the set in use, the set's factors and the project's own over them, the category roles, and every set with whether it is built in.</summary>
    public JsonObject ToJson()
    {
        // Every ψ key always gets an entry. The project's own value comes first, then the snow
        // zone or the set, and then Categories.Fallback.
        var json = new JsonObject
        {
            ["set"] = Set,
            ["gammaGSup"] = GammaGSup,
            ["gammaGInf"] = GammaGInf,
            ["gammaQ"] = GammaQ,
            ["own"] = new JsonObject
            {
                ["gammaGSup"] = OwnGammaGSup,
                ["gammaGInf"] = OwnGammaGInf,
                ["gammaQ"] = OwnGammaQ,
                ["xi"] = OwnXi,
                ["expression"] = OwnExpression,
                ["psi"] = new JsonObject(OwnPsi.Select(x => new KeyValuePair<string, JsonNode?>(x.Key, x.Value.ToJson()))),
            },
            ["psi"] = new JsonObject(PsiKeys.Select(k => new KeyValuePair<string, JsonNode?>(k, (GivenPsi(k) ?? SetPsi(k) ?? Categories.Fallback).ToJson()))),
            ["expression"] = Expression,
            ["xi"] = Xi,
            ["disabled"] = new JsonArray(Disabled.Order(StringComparer.Ordinal).Select(k => (JsonNode?)k).ToArray()),
            ["sets"] = new JsonObject(Sets.Select(x => KeyValuePair.Create<string, JsonNode?>(x.Key, Ws(x.Value)))),
            ["safetyClass"] = SafetyClass,
            ["gammaD"] = GammaD,
        };
        if (MissingSet != null) json["missingSet"] = MissingSet;   // a project on a set its rules file no longer knows
        // snowZone is present only when a zone is reached, and its ψ is already the one used for
        // snow.
        if (SnowZone is { } z)
            json["snowZone"] = new JsonObject { ["from"] = z.From, ["s0k"] = SnowS0k, ["psi"] = z.Psi.ToJson() };
        return json;
    }

    /// <summary>A set as the webview reads it: the factors and the safety classes, the label, and whether it is built in.</summary>
    internal static JsonObject Ws(FactorSet s)
    {
        var json = LoadRuleSection.ToJson(s);
        json["name"] = s.Name;
        // builtin compares values with the rules-file definition, so a set that keeps a built-in
        // name but has edited factors is not reported as built in.
        json["builtin"] = LoadRuleSection.BuiltinSets.TryGetValue(s.Name, out var b) && s.SameValues(b);
        return json;
    }

    // ----- writing -----

    /// <summary>A copy of the project's own settings as stored, empty if it has none.</summary>
    static JsonObject Own(ICommandContext ctx, out Entity project)
    {
        project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        // The copy keeps edits off the entity's current attributes until Store replaces the
        // project.
        return (project.Attrs[Key] as JsonObject)?.DeepClone() as JsonObject ?? [];
    }

    /// <summary>Stores the project's own settings; empty settings remove the attribute.</summary>
    static void Store(ICommandContext ctx, Entity project, JsonObject own)
    {
        // The project is replaced with new attributes rather than changed in place, so the command
        // context sees one replacement.
        var attrs = project.CloneAttrs();
        attrs.Remove(Key);
        // When the object is empty the key is removed entirely, so the project reads back as not
        // Stored.
        if (own.Count > 0) attrs[Key] = own;
        ctx.Replace(project.With(attrs: attrs));
    }

    /// <summary>The project's factors as given: the set, γG,sup, γG,inf, γQ, ξ, the expression, the safety class and ψ by category; null puts back the set's.</summary>
    public static void Write(ICommandContext ctx, JsonObject a)
    {
        // At least one recognised key is required. Other keys in the request are ignored.
        if (!new[] { "set", "gammaGSup", "gammaGInf", "gammaQ", "psi", "expression", "xi", "safetyClass" }.Any(a.ContainsKey))
            throw new CommandException("Say the set, a partial factor, ψ, the expression, ξ or the safety class.");

        var own = Own(ctx, out var project);
        var sets = LoadRuleSection.Sets(ctx.Model);

        // The set is handled before the safety class, so a request that changes both checks the
        // class against the newly chosen set.
        if (a.ContainsKey("set"))
        {
            // A null value clears the override, and the stored set's value applies again.
            if (a["set"] == null) own.Remove("set");
            else if ((string?)a["set"] is { } s && sets.ContainsKey(s)) own["set"] = s;
            else throw new CommandException("The set of factors is one of " + string.Join(", ", sets.Keys) + ".");
        }
        if (a.ContainsKey("safetyClass"))
        {
            var set = (string?)own["set"];
            // The class is checked against the set now stored in the project. If the project
            // stores none, or names one the rules file lacks, the rules file's en set is used, and
            // then the built-in Eurocode set.
            var safetySet = set != null && sets.TryGetValue(set, out var s) ? s : sets.TryGetValue(En, out var es) ? es : EnSet;
            if (a["safetyClass"] == null) own.Remove("safetyClass");
            else if ((string?)a["safetyClass"] is { } c && safetySet.SafetyClasses.ContainsKey(c)) own["safetyClass"] = c;
            else throw new CommandException(safetySet.SafetyClasses.Count == 0
                ? "The set „" + safetySet.Label + "” has no safety classes: give them γd in the rules' Loads to choose one."
                : "The safety class is one of " + string.Join(", ", safetySet.SafetyClasses.Keys) + ".");
        }

        // These ranges must match the bounds Of passes to Num. Otherwise a value accepted here
        // would be read back as absent. For example, γQ 2.5 is rejected here and would be ignored
        // on reading.
        foreach (var (key, min, max, name) in Ranges)
            if (a.ContainsKey(key))
            {
                if (a[key] == null) own.Remove(key);
                else if (Json.Number(a[key]) is { } v && double.IsFinite(v) && v >= min && v <= max) own[key] = v;
                else throw new CommandException($"{name} is a number from {N(min)} to {N(max)}.");
            }
        if (a.ContainsKey("expression"))
            if (a["expression"] == null) own.Remove("expression");
            else if ((string?)a["expression"] is { } e && Expressions.Contains(e)) own["expression"] = e;
            else throw new CommandException("The expression is 6.10 or 6.10ab (6.10a and 6.10b).");

        if (a.ContainsKey("psi"))
        {
            if (a["psi"] == null) own.Remove("psi");
            else if (a["psi"] is JsonObject vs)
            {
                var known = PsiKeys;
                var prior = own["psi"] as JsonObject;
                // A JsonNode can have only one parent, so the stored entries are copied before
                // being reattached. Categories not named in this request keep their earlier
                // values.
                var entries = prior != null ? (JsonObject)prior.DeepClone() : [];
                foreach (var (category, node) in vs)
                {
                    if (known.Contains(category) == false)
                        throw new CommandException($"„{category}” is not a category: one of {string.Join(", ", known)}.");
                    // A null entry drops that category's own ψ, so the set's value shows again.
                    if (node == null) { entries.Remove(category); continue; }
                    if (node is not JsonObject o) throw new CommandException("ψ is {\"0\": ψ0, \"1\": ψ1, \"2\": ψ2}.");
                    var p = new JsonObject();
                    // ψ0, ψ1 and ψ2 must all be given and lie in 0 to 1 inclusive. A single bad
                    // value fails the whole request before anything is stored.
                    foreach (var k in new[] { "0", "1", "2" })
                        if (Json.Number(o[k]) is not { } v || v is not (>= 0 and <= 1))
                            throw new CommandException("ψ0, ψ1 and ψ2 are numbers between 0 and 1.");
                        else p[k] = v;
                    entries[category] = p;
                }
                // An empty ψ object is not kept, so that clearing every category can let Store
                // drop the attribute altogether.
                own.Remove("psi");
                if (entries.Count > 0) own["psi"] = entries;
            }
            else throw new CommandException("ψ is {category: {\"0\": ψ0, \"1\": ψ1, \"2\": ψ2}}.");
        }
        // Every change in the request is stored in one replacement of the project, so a request
        // that throws part way stores nothing.
        Store(ctx, project, own);
    }

    /// <summary>Put a category's action back on or off its account.</summary>
    public static void Enable(ICommandContext ctx, string key, bool enabled)
    {
        var own = Own(ctx, out var project);
        // Non-string entries are dropped from the list.
        var disabled = own["disabled"] is JsonArray d ? d.Select(x => (string?)x).OfType<string>().ToList() : [];
        // The key is removed first, so disabling it twice never duplicates it, and enabling a key
        // that was not disabled changes nothing.
        disabled.Remove(key);
        if (!enabled) disabled.Add(key);
        own.Remove("disabled");
        // An empty list is not kept, which lets Store drop the attribute when nothing else is
        // left.
        if (disabled.Count > 0) own["disabled"] = new JsonArray(disabled.Select(k => (JsonNode?)k).ToArray());
        Store(ctx, project, own);
    }

    /// <summary>Sets up a new project's combination settings.</summary>
    public sealed class NewProject : INewProject
    {
        /// <summary>New projects start under the CR 0-2012 set.</summary>
        public void Start(JsonObject projectAttrs) => projectAttrs[Key] = new JsonObject { ["set"] = Cr0 };
    }

    /// <summary>
    /// Both bounds are inclusive, as in Num.
    /// </summary>
    static readonly (string key, double min, double max, string name)[] Ranges =
    [
        ("gammaGSup", 1, 2, "γG,sup"),
        ("gammaGInf", 0, 1.5, "γG,inf"),
        ("gammaQ", 1, 2, "γQ"),
        ("xi", 0.5, 1, "ξ"),
    ];
}
