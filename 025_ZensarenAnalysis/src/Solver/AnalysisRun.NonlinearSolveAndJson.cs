using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// One analysis run: the structural problem, its load combinations, and what the solutions of the
/// two produce for the checks.
/// </summary>
public sealed partial class AnalysisRun
{
    /// <summary>
    /// The combinations solved one by one, non-linearly, spread across the cores, each task with its
    /// own `FactorStore`; every set is built on the calling thread, and the notes say what came of
    /// them. `cancel` stops the lot.
    /// </summary>
    private static List<NonlinearSet> SolveNonlinear(StructuralProblem sp, FrameSolution sol, List<Combinations.Combination> combos,
        List<string> notes, CancellationToken cancel = default)
    {
        var p = sp.Problem;
        // Second order, and the one-way members and supports that lift, need each combination solved
        // on its own; so do the global imperfections (EN 1993-1-1 5.3.2).
        bool nonlinear = sp.Settings.SecondOrder || Nonlinear.HasStates(p);
        var options = new NonlinearOptions(sp.Settings.SecondOrder, 30, 0.0001);
        bool considered = false;

        // One task per combination, or per variant where the imperfections give it four.
        var tasks = new List<(CaseLoads Loads, Func<NonlinearResult, NonlinearSet> Make)>();
        foreach (var c in combos)
        {
            // The combination's live terms: a factor on a case removed since is left out.
            var terms = c.Factors.Select(f => (Index: sol.Cases.FindIndex(x => x.Id == f.Case.Id), Factor: f.Value))
                .Where(x => x.Index >= 0).ToList();
            // The combination's own loads: each live case's loads at its factor.
            CaseLoads CaseLoads(FrameProblem fp, string id)
            {
                var sum = new Zensaren.Analysis.Solver.CaseLoads(id);
                foreach (var (index, factor) in terms)
                {
                    var one = fp.Cases.First(x => x.Id == sol.Cases[index].Id);
                    foreach (var (n, f) in one.Nodal) sum.AddNodal(n, f * factor);
                    foreach (var (n, m) in one.Moments) sum.AddMoment(n, m * factor);
                    sum.Span.AddRange(one.Span.Select(s => (s.Element, s.Load.Scaled(factor))));
                    sum.Surface.AddRange(one.Surface.Select(s => (s.Element, s.Traction * factor)));
                }
                return sum;
            }

            // The global imperfections (EN 1993-1-1 5.3.2) make an ultimate combination's ±X and ±Y
            // variants, from the combination's first-order axial forces on the columns.
            List<ImperfectionSet>? sway = null;
            if (sp.Settings.Imperfections && UserCombinations.Ultimate(c.Kind))
            {
                var axial = new double[p.Elements.Count];
                foreach (var (index, factor) in terms)
                {
                    var member = sol.Cases[index].Elements;
                    // Axial forces add linearly across the terms, e.g. 1.35·(−100) + 1.5·(−40) =
                    // −195 on a column.
                    for (int i = 0; i < axial.Length; i++) axial[i] += factor * Nonlinear.AxialOf(member[i]);
                }
                sway = Imperfections.Variants
                    .Select(v => Imperfections.Of(p, axial, v.Direction, "imp/" + c.Key + "|" + v.Name))
                    .ToList();
                // The variants share the combination's axial forces, so the first one's force
                // stands for all: no compressed column means no variants, and the combination
                // falls back to the plain nonlinear path below.
                if (sway[0].Force <= 0) { sway = null; considered = true; }
            }

            // Without variants a combination gets a task only when something makes it nonlinear; a
            // purely linear combination adds no set here.
            if (sway == null)
            {
                if (nonlinear)
                {
                    var loads = CaseLoads(p, "nl/" + c.Key);
                    tasks.Add((loads, r => new NonlinearSet(c.Key, c.Name, c.Kind, [.. terms], loads, r) { Base = c.Key }));
                }
            }
            else
            {
                // ΣP across the combination's live terms.
                var sum = terms.Aggregate(Vec3.Zero, (q, t) => q + sol.Cases[t.Index].SumLoads * t.Factor);
                for (int v = 0; v < sway!.Count; v++)
                {
                    var (vn, d) = Imperfections.Variants[v];
                    // One load set per variant, with its imperfection's nodal forces.
                    var loads = CaseLoads(p, "nl/" + c.Key + "|" + vn);
                    foreach (var (node, force) in sway[v].Loads.Nodal)
                        loads.AddNodal(node, force);
                    // The horizontal load along the variant's direction, for EN 1993-1-1 5.3.2(4).
                    double h = Math.Abs(Vec3.Dot(sum, d));
                    var imperfection = sway[v];
                    // The variant's imperfection is copied into a local so that each closure holds
                    // its own set rather than reading the list later.
                    tasks.Add((loads, r => new NonlinearSet(c.Key + "|" + vn, c.Name + " + φ(" + vn + ")", c.Kind, [.. terms], loads, r)
                        { Base = c.Key, Variant = vn, Imperfection = imperfection, Neglectable = h >= 0.15 * Math.Abs(sum.Z) }));
                }
            }
        }

        // Each worker builds its own FactorStore through the factory, so no two tasks share
        // factorisation state; the byte estimate sizes the parallelism to the profile and DOF
        // count.
        var results = FemParallel.Map(tasks, () => new FactorStore(),
            ((CaseLoads Loads, Func<NonlinearResult, NonlinearSet> Make) t, FactorStore store) => Nonlinear.Solve(p, t.Loads, options, store),
            FemParallel.BytesFor(sol.Profile, sol.Dofs), cancel);
        // Results come back in task order, so index i pairs each result with the Make closure that
        // was queued for it.
        var sets = tasks.Select((t, i) => t.Make(results[i])).ToList();

        // Shows at most six ids and marks the rest with an ellipsis.
        string List(IEnumerable<int> members) { const int shown = 6; var all = members.ToList(); return string.Join(", ", all.Take(shown)) + (all.Count > shown ? "…" : ""); }

        if (sp.Settings.SecondOrder)
        {
            notes.Add("Second order (P-Δ): each static combination solved with the bars' geometric stiffness of their axial forces, iterated; the cases stay first order. Along a bar the moment keeps its first-order shape between its ends: its own buckling is its check's (EN 1993-1-1 6.3).");
            if (!sp.Settings.Imperfections)
                notes.Add("The global imperfections (EN 1993-1-1 5.3.2) are off: analysis.setOptions {imperfections: true} adds them to each ultimate combination as ±X and ±Y variants, or give them as loads (equivalent horizontal forces φ·NEd).");
            if (p.Shells.Count > 0)
                notes.Add("The shells have no geometric stiffness: second order and buckling are the bars' only.");
            // Only sets that stayed stable are compared, so a blown-up combination cannot report
            // the largest amplification.
            var worst = sets.Where(s => s.Ok).MaxBy(s => s.Result.Amplification);
            // The small margin above 1 keeps round-off in an unamplified result from producing a
            // note.
            if (worst != null && worst.Result.Amplification > 1.000001)
                notes.Add($"Second order amplifies the sway most in „{worst.Name}”: × {worst.Result.Amplification:0.###}.");
        }
        else if (nonlinear)
            notes.Add("Each static combination solved on its own (one-way members, supports that lift): the cases stay linear, every member in, every support seated.");

        // The imperfections' notes: where the horizontal loads reach 0.15 of the vertical ones
        // (EN 1993-1-1 5.3.2(4)) along either axis they could be left out; they stay in, on the safe side.
        var imp = sets.Where(s => s.Imperfection != null).ToList();
        // Sets with an imperfection exist only when variants were built, so this branch and the
        // "none added" note below never both apply.
        if (imp!.Count > 0)
        {
            var imperfection = imp[0].Imperfection!;
            // Per axis, the variant with the largest φ gives the φ and column count m shown; 1/φ
            // turns it into the L/… form.
            string Along(bool x) { char axis = x ? 'X' : 'Y'; var m = imp.Where(s => s.Variant!.EndsWith(axis)).Select(s => s.Imperfection!.Governing).MaxBy(v => v.Item1); return $"{m.Item1:0.##}·L/{1 / m.Item1:0.##} on {m.Item2} column(s)"; }
            notes.Add($"Global sway imperfections (EN 1993-1-1 5.3.2; the same form for concrete, EN 1992-1-1 5.2; timber by EN 1995-1-1 5.4.4): each ultimate combination solved four times, ±X and ±Y, with φ·NEd at the top and −φ·NEd at the foot of each compressed column, NEd of its first-order result; h = {imperfection.H:0.##} m, αh = {imperfection.AlphaH:0.###}, {Along(true)}, {Along(false)}. A combination's results are the envelope of its four.");
            if (sp.Model.Shells.Any(x => x.Source.Kind == "wall") && p.Shells.Count > 0)
                notes.Add("The shell walls' vertical load is not tilted: the imperfections are the bar columns' only (give the walls' as loads where they matter).");
            var negligible = imp.Where(s => s.Neglectable).ToList();
            if (negligible.Count > 0)
                notes.Add($"EN 1993-1-1 5.3.2(4): in {negligible.Select(s => s.Base).Distinct().Count()} ultimate combination{(negligible.Select(s => s.Base).Distinct().Count() == 1 ? "" : "s")} the horizontal loads are at least 0.15 of the vertical ones along {(negligible.Any(s => s.Variant.EndsWith('X')) && negligible.Any(s => s.Variant.EndsWith('Y')) ? "X and Y" : negligible[0].Variant.EndsWith('X') ? "X" : "Y")}: the sway imperfections could be left out there; they are kept, on the safe side.");
        }
        else if (sp.Settings.Imperfections && considered)
            notes.Add("Global imperfections on, but no column (a bar within 10° of the vertical) is in compression: none added.");

        // A combination that went unstable is left out of the envelopes and the checks.
        foreach (var s in sets.Where(s => !s.Ok)) notes.Add($"„{s.Name}”: {s.Result.Message} Left out of the envelopes and the checks.");
        // One that did not converge keeps its last iteration.
        foreach (var s in sets.Where(s => s.Ok && !s.Result.Converged)) notes.Add($"„{s.Name}”: {s.Result.Message} Its last iteration is taken.");

        // Slack and lifted results come only from stable sets; the count is by base combination,
        // so the four variants of one combination count once.
        var slack = sets.Where(s => s.Ok && s.Result.Slack.Count > 0).ToList();
        if (slack.Count > 0)
        {
            var ids = slack.SelectMany(s => s.Result.Slack).Distinct().ToList();
            int combinationsIn = slack.Select(s => s.Base).Distinct().Count();
            notes.Add($"One-way members slack in {combinationsIn} combination{(combinationsIn == 1 ? "" : "s")}: {List(ids)}{(ids.Select(sp.MemberName).Distinct().Count() > 6 ? "…" : "")}.");
        }

        var lifted = sets.Where(s => s.Ok && s.Result.Lifted.Count > 0).ToList();
        if (lifted.Count > 0)
            notes.Add($"Supports lifted in {lifted.Select(s => s.Base).Distinct().Count()} combination{(lifted.Select(s => s.Base).Distinct().Count() == 1 ? "" : "s")}: {lifted.SelectMany(s => s.Result.Lifted).Distinct().Count()} node{(lifted.SelectMany(s => s.Result.Lifted).Distinct().Count() == 1 ? "" : "s")}.");

        return sets;
    }

    /// <summary>Bars by their ids, each once.</summary>
    private JsonArray MembersJson(IEnumerable<int> elements) =>
        new([.. elements.Distinct().Select(k => (JsonNode)Problem.Problem.Elements[k].Id)]);

    /// <summary>Nodes by their ids, each once.</summary>
    private JsonArray NodesJson(IEnumerable<int> nodes) =>
        new([.. nodes.Distinct().Select(n => (JsonNode)Problem.Problem.NodeIds[n])]);

    private JsonObject? NonlinearJson()
    {
        if (NonlinearSets.Count == 0) return null;
        var p = Problem.Problem;
        var combos = new JsonArray();
        // Variants share their combination's Base, so each group becomes one JSON entry whatever
        // the number of variants.
        foreach (var group in NonlinearSets.ToList().GroupBy(s => s.Base))
        {
            var variants = group.ToList();
            var any = variants[0];
            // The governing variant: the imperfection that moves the structure most is reported.
            var first = variants.Where(s => s.Ok).MaxBy(s => s.Result.Amplification) ?? any;
            var blow = variants.FirstOrDefault(s => !s.Ok);
            var entry = new JsonObject
            {
                ["key"] = group.Key,
                ["name"] = any.Variant == null ? any.Name : any.Name[..any.Name.LastIndexOf(" + φ(", StringComparison.Ordinal)],
                ["ok"] = blow == null,
                ["iterations"] = variants.Max(s => s.Result.Iterations),
                ["converged"] = variants.All(s => s.Result.Converged),
                ["amplification"] = R(first.Result.Amplification, 6),
                ["unstable"] = variants.Any(s => s.Result.Unstable),
                ["message"] = (blow ?? variants.FirstOrDefault(s => s.Result.Message != null) ?? any).Result.Message,
                ["slack"] = MembersJson(variants.Where(s => s.Ok).SelectMany(s => s.Result.Slack)),
                ["lifted"] = NodesJson(variants.Where(s => s.Ok).SelectMany(s => s.Result.Lifted))
            };
            // Only combinations solved with imperfections carry the per-variant block.
            if (any.Variant != null)
            {
                entry["governing"] = first.Variant;
                entry["variants"] = new JsonArray(variants.Select(s => (JsonNode)new JsonObject
                {
                    ["variant"] = s.Variant,
                    ["key"] = s.Key,
                    ["name"] = s.Name,
                    ["ok"] = s.Ok,
                    ["iterations"] = s.Result.Iterations,
                    ["converged"] = s.Result.Converged,
                    ["amplification"] = R(s.Result.Amplification, 6),
                    ["phi"] = R(s.Imperfection!.Governing.Item1, 9),
                    ["m"] = s.Imperfection.Governing.Item2,
                    ["force"] = R(s.Imperfection.Force, 6),
                    ["neglectable"] = s.Neglectable,
                    ["message"] = s.Result.Message
                }).ToArray());
            }
            combos.Add(entry);
        }
        return new JsonObject
        {
            ["secondOrder"] = Problem.Settings.SecondOrder,
            ["imperfections"] = ImperfectionsJson(),
            ["combinations"] = combos
        };
    }

    /// <summary>The global imperfections' settlement (EN 1993-1-1 5.3.2): φ0 = 1/200, h and αh, the
    /// governing φ per axis with its m, and the combinations where they could be left out
    /// (5.3.2(4)). Null when no combination took them.</summary>
    private JsonObject? ImperfectionsJson()
    {
        // The list is copied before filtering, so this walk runs over a snapshot of NonlinearSets.
        var imp = NonlinearSets.ToList().Where(s => s.Imperfection != null).ToList();
        if (imp.Count == 0) return null;
        var any = imp[0].Imperfection!;
        JsonObject? Along(char axis)
        {
            // Same rule as the notes: per axis the largest φ over the variants on that axis, with
            // its m.
            var m = imp.Where(s => s.Variant!.EndsWith(axis)).Select(s => s.Imperfection!.Governing).MaxBy(v => v.Item1);
            return new JsonObject { ["phi"] = R(m.Item1, 9), ["m"] = m.Item2 };
        }

        return new JsonObject
        {
            ["phi0"] = 1.0 / 200,
            ["h"] = R(any.H, 6),
            ["alphaH"] = R(any.AlphaH, 6),
            ["x"] = Along('X'),
            ["y"] = Along('Y'),
            ["timber"] = imp.Any(s => s.Imperfection!.Timber),
            ["neglectable"] = new JsonArray(imp.Where(s => s.Neglectable).GroupBy(s => (s.Base, s.Variant![1])).Select(x => (JsonNode)new JsonObject
            {
                ["key"] = x.Key.Item1,
                ["name"] = x.First().Name[..x.First().Name.LastIndexOf(" + φ(", StringComparison.Ordinal)],
                ["direction"] = x.Key.Item2.ToString()
            }).ToArray())
        };
    }

    /// <summary>The settlement over the sheeting diaphragm, or null when the plan resolved none: its
    /// members, nodes and spans, and what was skipped.</summary>
    private JsonObject? SheetingJson()
    {
        var s = Problem.SheetingHold;
        if (s == null) return null;
        return new JsonObject
        {
            ["members"] = s.Members,
            ["nodes"] = s.Nodes,
            ["spans"] = s.Spans,
            ["skipped"] = new JsonArray(s.Skipped.Select(x => (JsonNode)x).ToArray())
        };
    }

    /// <summary>The settlement over the supports, or null when there are none: the supports and their
    /// nodes, the Winkler elements, the slabs and their nodes, and the compression-only supports.</summary>
    private JsonObject? SupportsJson()
    {
        var s = Problem.Springs;
        if (s == null) return null;
        return new JsonObject
        {
            ["supports"] = s.Supports,
            ["nodes"] = s.Nodes,
            ["winkler"] = s.Winkler,
            ["slabs"] = s.Slabs,
            ["slabNodes"] = s.SlabNodes,
            ["compressionOnly"] = s.CompressionOnly
        };
    }

    /// <summary>A combination's buckling modes, computed once per combination and mode count and kept.</summary>
    public BucklingResult BucklingOf(Combinations.Combination c, int modes = 3)
    {
        // The lock covers both the lookup and the computation, so concurrent callers never compute
        // the same key twice, at the cost of serialising all buckling runs.
        lock (_gate)
        {
            // The mode count is part of the key: the same combination asked for a different number
            // of modes is solved again.
            string key = $"{c.Key}#{modes}";
            if (_buckling.TryGetValue(key, out var cached)) return cached;
            // The job is built and run at once, and its result is stored before it is returned.
            return _buckling[key] = BucklingJob(c, modes)();
        }
    }
}
