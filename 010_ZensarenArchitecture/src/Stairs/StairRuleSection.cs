using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// The stair sections of the rule set. A type's spec decides which set it follows, so
/// rules travel with the project instead of being fixed in code: the built-in sets keep
/// working with none declared, and a declared set is read, checked, and given defaults
/// like every other rule section.
/// </summary>
public sealed class StairRuleSection : IRuleSection, IRuleCheck
{
    public const string SectionKey = "stairs";

    /// <summary>The sets that always exist: the project may declare more, or change these.</summary>
    private static readonly StairRules[] Builtins = [StairRules.Residential, StairRules.Public, StairRules.Entrance, StairRules.Ramp];

    public string Key => SectionKey;
    public string Label => "Stairs";

    private static JsonObject Json(StairRules r)
    {
        // The set name is the section's key, so it is dropped from each entry's body and restored
        // by Read from that key.
        var o = (JsonObject)JsonSerializer.SerializeToNode(r, ArchitectureCatalogJson.Default.StairRules)!;
        o.Remove("set");
        return o;
    }

    public JsonObject Default => new(Builtins.Select(b => KeyValuePair.Create(b.Set, (JsonNode?)Json(b))));

    /// <summary>Reads one set of the section, a missing key taken from <paramref name="d"/>.</summary>
    public static StairRules Read(string set, JsonObject o, StairRules d)
    {
        // Each value goes through the same range check as other rule sections, with the default
        // from d wrapped as a one-key object so a missing key falls back to it.
        double N(string k, double v, double min, double max, string label) =>
            RulePacks.Num(o, new JsonObject { [k] = v }, k, min, max, label);
        var r = new StairRules(
            set,
            N("riserMin", d.RiserMin, .05, .3, "The least riser"),
            N("riserMax", d.RiserMax, .05, .3, "The most riser"),
            N("riserTarget", d.RiserTarget, .05, .3, "The riser aimed at"),
            N("treadMin", d.TreadMin, .1, .6, "The least tread"),
            N("treadMax", d.TreadMax, .1, .6, "The most tread"),
            N("treadTarget", d.TreadTarget, .1, .6, "The tread aimed at"),
            N("stepMin", d.StepMin, .4, .8, "The least step (2 risers + a tread)"),
            N("stepMax", d.StepMax, .4, .8, "The most step"),
            N("minWidth", d.MinWidth, .5, 5, "The least width"),
            (int)N("maxRisers", d.MaxRisers, 1, 60, "The most risers in a flight"),
            N("headroom", d.Headroom, 1.5, 4, "The headroom"),
            N("maxSlope", d.MaxSlope, 0, .5, "The most slope"),
            (int)N("minRisers", d.MinRisers, 1, 20, "The least risers"),
            d.AimTread);
        // Each value is checked only against its range, so an inverted pair can pass there and is
        // refused here.
        if (r.RiserMin > r.RiserMax || r.TreadMin > r.TreadMax || r.StepMin > r.StepMax)
            throw new CommandException($"{set}: a least value is above its most.");
        return r;
    }

    public JsonObject Check(JsonNode? section)
    {
        var given = section as JsonObject ?? new JsonObject();
        var o = new JsonObject();
        // Built-in sets are always written out, filled from their defaults, so a project that
        // declares none or only some still has all four.
        foreach (var b in Builtins)
            o[b.Set] = Json(Read(b.Set, (given[b.Set] as JsonObject) ?? new JsonObject(), b));
        foreach (var (name, node) in given)
        {
            // A key already written is a built-in, handled above; entries that are not objects are
            // dropped.
            if (o[name] is not null || node is not JsonObject jo) continue;
            // Empty names and names over 40 characters are dropped rather than rejected.
            if (name.Length is > 0 and <= 40)
                o[name] = Json(Read(name, jo, StairRules.Residential));
        }
        return o;
    }

    /// <summary>
    /// The rules a set follows: the project's own (falling back to the built-in of the same
    /// name), or the built-in itself when the project declares none.
    /// </summary>
    public static StairRules For(IModelView m, IServices s, string set)
    {
        var (rules, problem) = Lookup(m, s, set);
        // A set that cannot be resolved still yields rules, those of StairRules.Of with the
        // requested name kept, so a query never fails for an unknown or broken set.
        return rules ?? StairRules.Of(set) with { Set = set };
    }

    /// <summary>The rules of a set, or why the project's own declaration of them does not stand.</summary>
    private static (StairRules? Rules, string? Problem) Lookup(IModelView m, IServices s, string set)
    {
        var builtin = Builtins.FirstOrDefault(b => b.Set == set);
        var given = RulePacks.TrySection(m, s, SectionKey) is { } root && root[set] is JsonObject o ? o : null;
        if (given is not null)
        {
            // A declaration that will not read is reported as a problem instead of silently
            // falling back to the built-in.
            try { return (Read(set, given, (builtin ?? StairRules.Residential) with { Set = set }), null); }
            catch (CommandException e) { return (null, $"the project's set „{set}” cannot be read ({e.Message})"); }
        }
        // An undeclared set follows the built-in of that name; with no built-in either, the set
        // counts as missing.
        return builtin is not null ? (builtin, null) : (null, "the project's rules have no set „" + set + "”");
    }

    /// <summary>A stair whose set the project does not declare, or whose rules it now departs from.</summary>
    public IEnumerable<RuleFinding> Check(IQueryContext q)
    {
        foreach (var t in StairsModule.Types(q.Model))
        {
            if (StairSpec.From(t.Attrs["spec"]) is not { } spec) continue;
            var (rules, problem) = Lookup(q.Model, q.Services, spec.Rules.Set);
            // With no usable rules the type keeps what it stores, so it gets a warning rather than
            // a departure list.
            if (rules is null)
            {
                yield return new("architecture", t.Id, "warning",
                    $"„{t.Name}” ({spec.Rules.Set}): {problem}; it keeps its own rules.");
                continue;
            }
            var departs = Diff(spec.Rules, rules).ToList();
            if (departs.Count > 0)
                yield return new("architecture", t.Id, "warning",
                    $"„{t.Name}” ({spec.Rules.Set}): {string.Join(", ", departs)} differ from the project's rules.");
        }
    }

    /// <summary>How one set of rules differs from another, ignoring what belongs to a type alone.</summary>
    private static IEnumerable<string> Diff(StairRules a, StairRules b)
    {
        var ja = Json(a);
        var jb = Json(b);
        foreach (var (k, v) in jb)
            if (k != "aimTread" && !JsonNode.DeepEquals(ja[k], v))
                yield return $"{k} {ja[k]} (rules {v})";
    }

    public static void Register(IModuleRegistry r)
    {
        var section = new StairRuleSection();
        // One instance serves both as the section and as its check.
        r.Service<IRuleSection>(section);
        r.Service<IRuleCheck>(section);

        r.Query("stairRules", (q, a) => Json(For(q.Model, q.Services, (string)a["set"]!)));

        r.Command("applyStairRules", "Apply rules to stair types", (ctx, a) =>
        {
            // Only the listed types, when there is a list.
            var ids = a["typeIds"] is JsonArray ids0
                ? ids0.Select(x => (string?)x).OfType<string>().ToHashSet()
                : null;
            int changed = 0, skipped = 0;
            // Types are listed first because Replace changes the model while the loop runs.
            foreach (var t in StairsModule.Types(ctx.Model).ToList())
            {
                if (ids is not null && !ids.Contains(t.Id)) continue;
                if (StairSpec.From(t.Attrs["spec"]) is not { } spec) continue;
                var auto = Lookup(ctx.Model, ctx.Services, spec.Rules.Set).Rules;
                if (auto is null) { skipped++; continue; }   // rules missing: keep the type as it is
                // The type's own AimTread is kept, so it never counts as a change on its own.
                var rules = auto with { AimTread = spec.Rules.AimTread };
                // Record equality compares every value, so an unchanged type is not replaced and
                // is not counted.
                if (rules == spec.Rules) continue;   // already on them
                var attrs = t.CloneAttrs();
                attrs["spec"] = (spec with { Rules = rules }).ToJson();
                ctx.Replace(t.With(null, attrs));
                changed++;
            }
            return new JsonObject { ["changed"] = changed, ["skipped"] = skipped };
        });
    }
}
