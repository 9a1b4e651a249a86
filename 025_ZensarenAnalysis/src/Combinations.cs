using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;

// The combinations for the ultimate and the serviceability limit states, derived from the
// load cases of the model: the permanent cases Gk with γG, the variable cases Qk with γQ and their ψ.
//   uls: γd·γG,sup·Gk + γd·γQ·Qk,lead + Σ γd·γQ·ψ0·Qk,others (or 6.10a and 6.10b with ξ);
//        the permanent loads alone; the wind uplift with γG,inf on the permanent loads.
//   slsc, slsf, slsq.
// The factors (γG, γQ, ψ, γd) come from the project's combination settings.
public static class Combinations
{
    public sealed record Factor(LoadCase Case, double Value);

    public sealed record Combination(string Key, string Kind, string Name,
        System.Collections.Generic.IReadOnlyList<Factor> Factors)
    {
        public string Source { get; init; } = "generated";
        public string? Id { get; init; }
        public bool Enabled { get; init; } = true;
        public System.Collections.Generic.IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Only the exact string "user" counts; Source defaults to "generated".
        /// </summary>
        public bool User => Source == "user";
        public string Formula => string.Join(" + ", Factors.Select(Term));
        public bool Active => Enabled && Missing.Count == 0;
    }

    public const double GammaG = 1.35, GammaQ = 1.5, GammaGFavourable = 1.0;

    // The combinations of the static analysis: the active ones, without the seismic ones.
    public static List<Combination> Static(IEnumerable<Combination> all) => all
        .Where(c => c.Active && c.Kind != "seismic").ToList();

    private static double R(double v) => Math.Round(v, 4);
    /// <summary>
    /// Rounded to 4 places with invariant culture, so 1.35 prints as "1.35" and 1.0 as "1",
    /// whatever the thread culture.
    /// </summary>
    private static string N(double v) => R(v).ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// A factor of 1 (within 1e-9) prints as the bare code, e.g. "G1 + 1.5 Q1".
    /// </summary>
    private static string Term(Factor f) => Math.Abs(f.Value - 1) < 1e-9
        ? f.Case.Code
        : R(f.Value).ToString("0.####", CultureInfo.InvariantCulture) + " " + f.Case.Code;

    private static Combination Make(string key, string kind, IEnumerable<Factor> factors)
    {
        // Zero factors are dropped and the rest rounded to 4 places, so the name, the formula and
        // the export agree; a combination can end up with no factors and is removed later.
        var kept = factors.Where(f => Math.Abs(f.Value) > 1e-12).Select(f => f with { Value = R(f.Value) }).ToList();
        return new Combination(key, kind, string.Join(" + ", kept.Select(Term)), kept);
    }

    public static (List<Combination>, List<string>) Of(LoadsReport report, IModelView m)
    {
        var settings = CombinationSettings.Of(m);
        var (all, notes) = Generated(report, settings);
        // Switching off works by key, so a generated combination stays off only as long as its key
        // comes out the same.
        all = all.Select(c => settings.Disabled.Contains(c.Key) ? c with { Enabled = false } : c).ToList();
        // ToDictionary throws if two cases share an Id.
        var byId = report.Cases.ToDictionary(c => c.Id);
        foreach (var u in UserCombinations.All(m))
        {
            // Factors that name a vanished case are kept as ids in Missing and left out of
            // Factors; this makes the combination inactive even when it is enabled.
            var missing = u.Factors.Where(f => !byId.ContainsKey(f.CaseId)).Select(f => f.CaseId).ToList();
            var factors = u.Factors.Where(f => byId.ContainsKey(f.CaseId))
                .Select(f => new Factor(byId[f.CaseId], R(f.Factor))).ToList();
            all.Add(new Combination(u.Key, u.Kind, u.Name, factors)
            { Source = "user", Id = u.Id, Enabled = !settings.Disabled.Contains(u.Key), Missing = missing });
            // Only one note per user combination: a missing case takes precedence over the notes
            // about kind.
            if (missing.Count > 0)
                notes.Add($"„{u.Name}” names {(missing.Count == 1 ? "a load case that is" : $"{missing.Count} load cases that are")} gone: left out of the results until its factors are set again.");
            else if (u.Kind == "seismic")
                notes.Add($"„{u.Name}” is a seismic combination: its factors ± AEd, in the seismic and ULS envelopes once the seismic parameters are given.");
            else if (u.Kind == "accidental")
                notes.Add($"„{u.Name}” is an accidental combination: checked as an ultimate one, with the persistent situation's γM (on the safe side).");
        }
        // Counted over generated and user combinations together, after both have been given their
        // Enabled state.
        var off = all.Count(c => !c.Enabled);
        if (off > 0)
            notes.Add($"{off} combination{(off == 1 ? "" : "s")} switched off: left out of the results, the envelopes, the checks and the export.");
        return (all, notes);
    }

    // The generated ones; `Of` adds the user's combinations and switches off, by key,
    // those the engineer switched off.
    private static (List<Combination>, List<string>) Generated(LoadsReport report, CombinationSettings settings)
    {
        var gSup = settings.GammaGSup;
        var gInf = settings.GammaGInf;
        var gQ = settings.GammaQ;
        var notes = new List<string>();
        var all = new List<LoadCase>();
        foreach (var c in report.Cases)
            if (report.Empty(c)) notes.Add($"„{c.Code}” holds nothing: left out of the combinations.");
            else all.Add(c);
        var g = all.Where(c => c.Permanent).ToList();
        var q = all.Where(c => c.Variable).ToList();
        foreach (var c in all.Where(c => !c.Permanent && !c.Variable))
            notes.Add($"„{c.Code}” is an accidental action: the accidental combination is not made yet.");
        foreach (var c in q.Where(c => c.OwnPsi is null && Categories.TableOf(c.Category) is null))
            notes.Add($"„{c.Code}” has no category: its ψ are category A's (0.7, 0.5, 0.3).");

        // The groups of variable cases that cannot meet: one case of each group takes part.
        var slots = new List<List<LoadCase>>();
        foreach (var c in q)
        {
            var e = c.Exclusive;
            // A slot is found by the Exclusive value of its first case; a case with no Exclusive
            // always gets a slot of its own, so it appears in every option.
            var slot = e is null ? null : slots.FirstOrDefault(s => s[0].Exclusive == e);
            if (slot is null) slots.Add([c]); else slot.Add(c);
        }
        // Only cases in slots of two or more are alternatives; these alone go into key suffixes
        // and trigger the note about alternatives.
        var multi = slots.Where(s => s.Count > 1).SelectMany(s => s).ToHashSet();
        var o = new List<Combination>();
        // Applied to every unfavourable ULS factor; γG,inf in the uplift combination is left
        // without it.
        var gd = settings.GammaD;                  // γd over the unfavourable actions (1 with none)

        // One per lead variable case, over the combinations of the others.
        if (settings.Split)
        {
            // 6.10a has no lead: the permanent loads at γd·γG,sup and every variable case at
            // γd·γQ·ψ0. It is made only if there is some variable case.
            if (q.Count > 0)
                foreach (var others in Options(null))
                    Add("uls/6.10a", "uls", null, others,
                        gd * gSup, 0, c => gd * gQ * c.Psi.Psi0);        // EN 6.10a
            foreach (var lead in q)
                foreach (var others in Options(lead))
                    Add("uls/" + lead.Id, "uls", lead, others,
                        gd * settings.Xi * gSup,                         // EN 6.10b, ξ with γG
                        gd * gQ, c => gd * gQ * c.Psi.Psi0);
        }
        else
        {
            foreach (var lead in q)
                foreach (var others in Options(lead))
                    Add("uls/" + lead.Id, "uls", lead, others,
                        gd * gSup, gd * gQ, c => gd * gQ * c.Psi.Psi0);
        }

        // The permanent loads alone: a separate combination, at γd·γG,sup.
        if (g.Count > 0)
            o.Add(Make("uls/permanent", "uls", g.Select(c => new Factor(c, gd * gSup))));

        // The wind uplift at the ultimate limit state: the permanent loads at γG,inf, the wind
        // at γd·γQ; one per wind case whose roof Cpe is not the maximum.
        var windOnly = q.Where(c => c.Wind && c.RoofCpe != "max").ToList();
        // The key carries the case id only when there are several uplift cases, so a single one
        // keeps the stable key "uls/wind-uplift". γG,inf is not multiplied by γd, since the
        // permanent loads are favourable here.
        foreach (var w in windOnly)
            o.Add(Make(windOnly.Count == 1 ? "uls/wind-uplift" : "uls/wind-uplift/" + w.Id,
                "uls", g.Select(c => new Factor(c, gInf)).Append(new Factor(w, gd * gQ))));

        // SLS: the characteristic one (lead 1, others ψ0), the frequent one (lead ψ1, others ψ2),
        // the quasi-permanent one (ψ2); the permanent loads at 1.
        foreach (var lead in q)
            foreach (var others in Options(lead))
                Add("slsc/" + lead.Id, "sls-characteristic", lead, others, 1, 1,
                    c => c.Psi.Psi0);
        foreach (var lead in q)
            foreach (var others in Options(lead))
                Add("slsf/" + lead.Id, "sls-frequent", lead, others, 1, lead.Psi.Psi1,
                    c => c.Psi.Psi2);
        // Made once, with no lead; the variable cases all take ψ2.
        if (g.Count > 0 || q.Count > 0)
            foreach (var others in Options(null))
                Add("slsq", "sls-quasi", null, others, 1, 0, c => c.Psi.Psi2);
        // Removes combinations left empty by the zero filter, for example slsq when every ψ2 and
        // the permanent loads are absent.
        o.RemoveAll(c => c.Factors.Count == 0);
        if (multi.Count > 0)
            notes.Add($"The arrangements of the snow and the directions of the wind are alternatives: each combination takes one of them ({o.Count} combinations).");
        var projectOwn = settings.OwnGammaGSup is not null || settings.OwnGammaGInf is not null
            || settings.OwnGammaQ is not null || settings.OwnPsi.Count > 0;
        if (settings.MissingSet is not null)
            notes.Add($"The rules in use have no set of factors „{settings.MissingSet}”: the combinations take {settings.Factors.Label}.");
        if (settings.Set == "en" && !projectOwn && settings.BuiltinFactors)
            notes.Add("Indicative: EN 1990 Annex A1, the recommended values (γG 1.35, γQ 1.5, ψ by Table A1.1, snow for sites up to 1000 m).");
        else if (settings.Set == "cr0" && !projectOwn && settings.BuiltinFactors)
            notes.Add("Indicative: CR 0-2012 (γG 1.35, γQ 1.5 by its Table 7.2, ψ by its Table 7.1: snow 0.7, 0.5, 0.4; wind 0.7, 0.2, 0).");
        else if (!projectOwn)
            notes.Add($"Indicative: {settings.Factors.Label}, the rules' values: γG,sup {N(gSup)}, γG,inf {N(gInf)}, γQ {N(gQ)}; yours to check against the edition in force.");
        else
            notes.Add($"Indicative: {settings.Factors.Label}, with the project's own factors: γG,sup {N(gSup)}, γG,inf {N(gInf)}, γQ {N(gQ)}.");
        if (settings.SafetyClass is not null)
            notes.Add(settings.Factors.SafetyClasses.ContainsKey(settings.SafetyClass)
                ? $"Safety class {settings.SafetyClass}: γd {N(gd)} on the unfavourable actions of the ultimate combinations (the favourable permanent ones keep γG,inf)."
                : "The set has no safety class „" + settings.SafetyClass + "”: γd 1.");
        if (settings.SnowZone is {} z)
            notes.Add($"ψ of snow by the site's s0,k {N(settings.SnowS0k.GetValueOrDefault())} kN/m² (the set's zone from {N(z.Item1)}): {N(z.Item2.Psi0)}, {N(z.Item2.Psi1)}, {N(z.Item2.Psi2)}.");
        else if (settings.Factors.SnowZones.Count > 0 && settings.SnowS0k is null)
            notes.Add("The set gives ψ of snow by the site's s0,k: with no snow given for the site, its table's value is taken.");
        if (settings.Split)
            notes.Add(settings.Set == "cr0"
                ? $"Expressions 6.10a and 6.10b (EN 1990), ξ = {N(settings.Xi)}: the project's choice; CR 0-2012 itself has only its expression 6.9 (EN's 6.10)."
                : $"Expressions 6.10a and 6.10b (EN 1990), ξ = {N(settings.Xi)}, instead of 6.10.");
        notes.Add("Not made yet: snow with the imposed load on roofs (EN 1991-1-1 3.3.2); the seismic combination comes with the seismic parameters (its own envelope).");
        return (o, notes);

        // The candidate combinations: one case of each slot, except the slot that holds the `lead`.
        IEnumerable<HashSet<LoadCase>> Options(LoadCase? lead) =>
            slots.Aggregate((IEnumerable<HashSet<LoadCase>>)new List<HashSet<LoadCase>> { new() }, (acc, slot) =>
                lead is not null && slot.Contains(lead)
                    ? acc
                    : acc.SelectMany(x => slot.Select(c => new HashSet<LoadCase>(x) { c })).ToList()).ToList();

        void Add(string key, string kind, LoadCase? lead, HashSet<LoadCase> others,
            double gp, double fl, Func<LoadCase, double> fo)
        {
            var factors = g.Select(c => new Factor(c, gp))
                .Concat(q.Where(c => c == lead || others.Contains(c))
                    .Select(c => new Factor(c, c == lead ? fl : fo(c))));
            // The key suffix names only the alternatives that actually carry a factor, so two
            // options that differ only by a case with zero factor (say ψ2 = 0 for wind) end up
            // with the same key and the second is dropped by the check below.
            var suffix = string.Concat(q.Where(c => c != lead && others.Contains(c) && multi.Contains(c) && Math.Abs(fo(c)) > 1e-12)
                .Select(c => "+" + c.Id));
            var full = key + suffix;
            // First key wins: a duplicate set of factors is not added twice, and keys stay unique,
            // which lets `Of` switch combinations off by key.
            if (o.Any(x => x.Key == full)) return;
            o.Add(Make(full, kind, factors));
        }
    }

    public static JsonObject ToJson(Combination c)
    {
        var j = new JsonObject
        {
            ["key"] = c.Key, ["kind"] = c.Kind, ["name"] = c.Name,
            ["factors"] = new JsonArray(c.Factors.Select(f => (JsonNode)new JsonObject
            {
                ["caseId"] = f.Case.Id, ["code"] = f.Case.Code, ["factor"] = f.Value,
            }).ToArray()),
            ["formula"] = c.Formula,
            ["source"] = c.Source,  // "generated" or "user"
            ["enabled"] = c.Enabled,
        };
        // Id and missing are written only when present, so a generated combination carries
        // neither.
        if (c.Id is not null) j["id"] = c.Id;
        if (c.Missing.Count > 0) j["missing"] = new JsonArray(c.Missing.Select(x => (JsonNode)x).ToArray());
        return j;
    }

    // The platform's form of a combination: its key, kind, name and factors by case id.
    public static StructuralCombinationData ToData(Combination c) => new(
        c.Key, c.Kind, c.Name,
        c.Factors.Select(f => (f.Case.Id, f.Value)).ToList());
}
