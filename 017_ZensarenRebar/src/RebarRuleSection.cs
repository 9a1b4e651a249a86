namespace Zensaren.Rebar;

using Zensaren.Model;
using Zensaren.Platform;
using System.Text.Json.Nodes;

/// <summary>
/// The rebar pack's rules, the bending section: the steel grades and
/// diameters the project offers, its default steel, the mandrel as a step
/// function of the diameter, the hooks' tail as a step function of the
/// angle, and the least tail.
/// </summary>
public sealed class RebarRuleSection : IRuleSection, IRuleCheck
{
    public const string SectionKey = "rebar";

    public string Key => SectionKey;

    public string Label => "Reinforcement";

    /// <summary>Zensaren's rules on the calibrated steel sections: the mandrel dials off the
    /// diameter, both hook tails off the angle.</summary>
    public JsonObject Default => new()
    {
        ["steels"] = new JsonArray(RebarShapes.Steels.Select(s => (JsonNode)s).ToArray()),
        ["defaultSteel"] = "SD40",
        ["diameters"] = new JsonArray(RebarShapes.Diameters.Select(d => (JsonNode)Math.Round(d * 1000, 3)).ToArray()),
        ["mandrel"] = new JsonArray(
            new JsonObject { ["upTo"] = 16, ["factor"] = 4 },
            new JsonObject { ["factor"] = 7 }),
        ["hooks"] = new JsonArray(
            new JsonObject { ["upTo"] = 90, ["factor"] = 12 },
            new JsonObject { ["upTo"] = 135, ["factor"] = 10 },
            new JsonObject { ["factor"] = 5 }),
        ["minHook"] = 50,
    };

    /// <summary>One step function: ascending steps, each the factor below its ceiling and the
    /// last the factor above; the fallback where none is given.</summary>
    private static JsonArray Steps(JsonNode? n, JsonArray fallback, string what, double maxUpTo)
    {
        if (n is not JsonArray steps) return (JsonArray)fallback.DeepClone();
        // Neither empty nor over twelve steps: an empty list would leave Factor without a last
        // step to fall back on.
        if (steps.Count == 0 || steps.Count > 12) throw new CommandException($"The {what} is one to twelve steps.");
        var result = new JsonArray();
        double? previous = null;
        for (var i = 0; i < steps.Count; i++)
        {
            // A missing or non-numeric factor fails here as surely as one out of range, so every
            // step that reaches Factor carries a factor above 0.
            if (steps[i] is not JsonObject o || Json.Number(o["factor"]) is not { } factor || factor is not (> 0 and <= 50))
                throw new CommandException($"Each step of the {what} has a factor of Ø above 0 and at most 50.");
            var step = new JsonObject { ["factor"] = factor };
            // The last step keeps no ceiling even if one is written; it is the factor for
            // everything above the step before it.
            if (i < steps.Count - 1)
            {
                if (Json.Number(o["upTo"]) is not { } upTo)
                    throw new CommandException($"Each step of the {what} but the last says up to what.");
                // Ceilings must rise strictly: with mandrel steps 16 then 16, the second step
                // could never be reached.
                if (upTo <= 0 || upTo > maxUpTo || (previous is { } p && upTo <= p))
                    throw new CommandException($"The {what}'s steps go up, each above the one before.");
                step["upTo"] = upTo;
                previous = upTo;
            }
            result.Add(step);
        }
        return result;
    }

    /// <summary>The project's rules normalised: the steels its bars may be
    /// (trimmed, dropping duplicates and empties), the default among them,
    /// the diameters of 4 to 50 mm, the two step functions with factors up
    /// to 50 and ceilings up to 50 and 180, and the least hook tail up to
    /// 500 mm. Answers Zensaren's defaults for any of it left out.</summary>
    public JsonObject Check(JsonNode? section)
    {
        var defaults = Default;
        var d = section as JsonObject ?? [];
        // Steels of more than 30 characters are dropped silently rather than rejected, so a list
        // holding only those still fails the one-steel check below.
        List<string> steels = d["steels"] is JsonArray a
            ? [.. a.Select(x => ((string?)x)?.Trim()).OfType<string>().Where(s => s.Length is > 0 and <= 30).Distinct()]
            : [.. RebarShapes.Steels];
        if (steels.Count == 0) throw new CommandException("The rules offer one steel at least.");
        // A written default steel is kept as written and must be offered; left out, SD40 is taken
        // if offered, else the first steel.
        var defaultSteel = ((string?)d["defaultSteel"])?.Trim() is { Length: > 0 } s ? s
            : steels.Contains("SD40") ? "SD40" : steels[0];
        if (!steels.Contains(defaultSteel)) throw new CommandException($"The default steel „{defaultSteel}” is not one the rules offer.");
        List<double> diameters = d["diameters"] is JsonArray da
            ? [.. da.Select(x => Json.Number(x) ?? double.NaN)]
            : [.. RebarShapes.Diameters.Select(x => Math.Round(x * 1000, 3))];
        // Diameters are millimetres here, while bars carry metres; the default list is converted
        // by 1000 and rounded to 3 places.
        if (diameters.Count == 0 || diameters.Any(x => x is not (>= 4 and <= 50)))
            throw new CommandException("Each diameter offered is 4 to 50 mm.");
        return new JsonObject
        {
            ["steels"] = new JsonArray([.. steels.Select(s => (JsonNode)s)]),
            ["defaultSteel"] = defaultSteel,
            ["diameters"] = new JsonArray([.. diameters.Distinct().OrderBy(x => x).Select(x => (JsonNode)x)]),
            ["mandrel"] = Steps(d["mandrel"], (JsonArray)defaults["mandrel"]!, "mandrel", 50),
            ["hooks"] = Steps(d["hooks"], (JsonArray)defaults["hooks"]!, "hooks' tails", 180),
            ["minHook"] = RulePacks.Num(d, defaults, "minHook", 0, 500, "The least hook tail (mm)"),
        };
    }

    /// <summary>The project's rules read clean: the bending section as written, Zensaren's where it
    /// is broken.</summary>
    private static JsonObject Rules(IModelView m)
    {
        var section = new RebarRuleSection();
        // Broken rules never stop a calculation: any rejected section yields the whole default
        // section, not a mix of written and default parts.
        try { return section.Check(RulePacks.RawSection(m, SectionKey)); }
        catch (CommandException) { return section.Default; }
    }

    /// <summary>
    /// Returns the factor of the first step whose ceiling x does not exceed. With the default
    /// mandrel, 16 gives 4 and 20 gives 7; the 1e-9 keeps 16.0000000001 on the lower step.
    /// </summary>
    private static double Factor(JsonArray steps, double x)
    {
        // The steps come off Check normalised: ascending, ending in the factor above the last ceiling.
        foreach (var step in steps.OfType<JsonObject>())
            if (Json.Number(step["upTo"]) is not { } upTo || x <= upTo + 1e-9) return Json.Number(step["factor"]) ?? 1;
        return Json.Number(steps.OfType<JsonObject>().Last()["factor"]) ?? 1;
    }

    /// <summary>The mandrel's radius for a diameter under the project's rules, in metres: the
    /// mandrel steps dial the diameter.</summary>
    public static double BendRadius(IModelView m, double d) =>
        (Factor((JsonArray)Rules(m)["mandrel"]!, d * 1000) * d + d) / 2;

    /// <summary>The free tail a hook of a diameter and an angle carries under the project's
    /// rules, in metres: the hook steps dial the angle, the least tail floors it.</summary>
    public static double HookLength(IModelView m, double d, double angle)
    {
        var r = Rules(m);
        // minHook is in millimetres and the result in metres. With the defaults, a 90° hook on 12
        // mm gives max(0.050, 12 × 0.012 = 0.144) = 0.144 m; a 180° hook on 8 mm gives max(0.050,
        // 0.040) = 0.050 m.
        return Math.Max((Json.Number(r["minHook"]) ?? 50) / 1000,
            Factor((JsonArray)r["hooks"]!, angle) * d);
    }

    /// <summary>Whether the project's mandrel steps are Zensaren's own.</summary>
    private static bool ZensarenMandrel(IModelView m) =>
        JsonNode.DeepEquals(Rules(m)["mandrel"], new RebarRuleSection().Default["mandrel"]);

    /// <summary>Completes a creating bend's dimensions under the project's rules, in place: the
    /// rules' default steel, the hook tails at the length the project's hooks dial off the angle,
    /// and where the project's mandrel is not Zensaren's own the bend radius too. A field the call
    /// sets stands; without a rules section nothing changes.</summary>
    public static void Complete(IModelView m, JsonObject a, double diameter, string shape)
    {
        // A project with no rebar section keeps the call's values untouched, even where defaults
        // would differ.
        if (RulePacks.RawSection(m, SectionKey) == null) return;
        var rules = Rules(m);
        // SD40 is not written out because a bar without a steel is read as SD40 (as the check
        // below does).
        if (a["steel"] == null && (string?)rules["defaultSteel"] is { } steel && steel != "SD40")
            a["steel"] = steel;
        if (a["hooks"] is JsonObject hooks)
            foreach (var end in (string[])["start", "end"])
                if (hooks[end] is JsonObject h && h["length"] == null
                    && Json.Number(h["angle"]) is { } angle && angle > 0)
                    h["length"] = Math.Round(HookLength(m, diameter, angle), 6);
        // A shape's own hooks, where the call sets none, take their tails from the project's rules.
        if (RebarShapes.IsShape(shape) && RebarShapes.Def(shape).BornHooks?.Invoke(diameter) is { } born)
        {
            var (bs, be) = born;
            var hooks2 = a["hooks"] as JsonObject ?? [];
            var changed = false;
            foreach (var (end, hook) in new (string, Hook?)[] { ("start", bs), ("end", be) })
            {
                // An end the call already set, even without a length, is left to the call.
                if (hook == null || hooks2.ContainsKey(end)) continue;
                var resolved = HookLength(m, diameter, hook.Angle);
                // The shape's own tail already matches the rules, so nothing is written and the
                // bar stays as the shape defines it.
                if (Math.Abs(resolved - hook.Length) < 1e-9) continue;
                hooks2[end] = (hook with { Length = Math.Round(resolved, 6) }).ToJson();
                changed = true;
            }
            if (changed) a["hooks"] = hooks2;
        }
        // Under the default mandrel no radius is stored; polylines never take one.
        if (shape != "polyline" && a["bendRadius"] == null && !ZensarenMandrel(m))
            a["bendRadius"] = Math.Round(BendRadius(m, diameter), 6);
    }

    /// <summary>A bar of a steel the project's rules do not offer, or of a diameter they do not:
    /// info, never an error.</summary>
    public IEnumerable<RuleFinding> Check(IQueryContext q)
    {
        var r = Rules(q.Model);
        // Steel names match without regard to case here, while Check kept and compared them
        // case-sensitively.
        var steels = new HashSet<string>(r["steels"] is JsonArray sj ? sj.Select(x => (string?)x).OfType<string>() : [], StringComparer.OrdinalIgnoreCase);
        var diameters = (r["diameters"] is JsonArray dj ? dj : []).Select(x => Json.Number(x) ?? 0).ToList();
        foreach (var b in q.Model.OfClass("ZensarenRebar"))
        {
            // A bar without a steel counts as SD40, as Complete assumes.
            var steel = b.Str("steel") ?? "SD40";
            if (!steels.Contains(steel))
                yield return new RuleFinding(SectionKey, b.Id, "info",
                    $"„{b.Name}” is of {steel}, a steel the project's rules do not offer.");
            // Rounded to 3 places in millimetres to match the rules' list; a bar with no diameter
            // gives 0 and is not reported.
            var d = Math.Round(b.Num("diameter", 0) * 1000, 3);
            if (d > 0 && !diameters.Any(x => Math.Abs(x - d) < 1e-6))
                yield return new RuleFinding(SectionKey, b.Id, "info", $"„{b.Name}” is Ø{d:0.#}, a diameter the project's rules do not offer.");
        }
    }

    public static void Register(IModuleRegistry r)
    {
        var section = new RebarRuleSection();
        // One instance serves both the section editor and the model check.
        r.Service<IRuleSection>(section);
        r.Service<IRuleCheck>(section);
        r.Query("rules", (q, _) => Rules(q.Model));
    }
}
