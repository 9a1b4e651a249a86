using System.Text.Json.Nodes;
using static Zensaren.Analysis.Combinations;
using Zensaren.Geometry;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Where analysis.run left off: the linear problem and its solution, and the combinations,
/// worked once for the queries that follow.
/// </summary>
public sealed partial class AnalysisRun
{
    /// <summary>
    /// The ultimate static combination with the lowest global stability factor. When no
    /// global mode was found among the modes, its highest mode's factor stands in and Beyond
    /// is set. Combinations whose buckling did not answer are skipped. Null when none answered.
    /// </summary>
    public (Combination C, double Alpha, bool Beyond)? LowestGlobal(int modes = 6, CancellationToken cancel = default)
    {
        (Combination C, double Alpha, bool Beyond)? lowest = null;
        BucklingOfAll(UltimateStatic(), modes, cancel);
        foreach (var c in UltimateStatic())
        {
            var b = BucklingOf(c, modes);
            if (!b.Ok || b.Alpha.Length == 0) continue;
            var beyond = GlobalOf(b).Alpha is null;
            // For example, with modes 2.1, 4.8 and 7.5 all local, 7.5 stands in, so the true
            // global factor is at least that.
            var alpha = GlobalOf(b).Alpha ?? b.Alpha[^1];   // the highest mode: no global one found
            if (lowest is null || alpha < lowest.Value.Alpha) lowest = (c, alpha, beyond);
        }
        return lowest;
    }

    /// <summary>
    /// The heaviest ultimate static combination that did not fail, by its factored vertical
    /// load, with its global stability factor at six modes. When no global mode was found,
    /// the highest mode's factor stands in and Beyond is set. Null when there is none or its
    /// buckling did not answer.
    /// </summary>
    public (Combination C, double Alpha, bool Beyond)? HeaviestGlobal()
    {
        var weight = Solution!.Cases;
        var heaviest = UltimateStatic()
            .Where(x => !Failed(x.Key))
            .MaxBy(x => x.Factors.Sum(f =>
                weight.FirstOrDefault(r => r.Id == f.Case.Id) is { } w
                    ? -f.Value * w.SumLoads.Z : 0d));           // gravity acts along −Z
        if (heaviest is null) return null;
        var b = BucklingOf(heaviest, 6);
        if (!b.Ok || b.Alpha.Length == 0) return null;
        var a = GlobalOf(b).Alpha;
        return a is { } al ? (heaviest, al, false) : (heaviest, b.Alpha[^1], true);   // beyond the modes asked for
    }

    /// <summary>
    /// Works the buckling of the combinations not yet worked at this number of modes, in
    /// parallel, and keeps each under its key. Fewer than two are left to BucklingOf.
    /// </summary>
    private void BucklingOfAll(IEnumerable<Combination> list, int modes, CancellationToken cancel)
    {
        lock (_gate)
        {
            // Keyed by combination and mode count, so the same combination worked at another
            // number of modes is worked again; duplicates in the list are solved once.
            var todo = list.Select(c => (c, key: $"{c.Key}#{modes}")).Where(x => !_buckling.ContainsKey(x.key)).DistinctBy(x => x.key).ToList();
            // With none or one left, the loop that follows asks BucklingOf for each one, which
            // works it there without the parallel pool.
            if (todo.Count < 2) return;           // too few to be worth the threads
            var jobs = todo.Select(x => BucklingJob(x.c, modes)).ToList();
            // The memory budget per job is sized from the solution's profile and degrees of
            // freedom, with zero for both when there is no solution.
            var solved = FemParallel.Map(jobs, j => j(),
                FemParallel.BytesFor(Solution?.Profile ?? 0, Solution?.Dofs ?? 0), cancel);
            // FemParallel.Map is relied on to return results in the order of the jobs, so each
            // result goes back under its own combination's key.
            for (var i = 0; i < todo.Count; i++) _buckling[todo[i].key] = solved[i];
        }
    }

    /// <returns>The job that works one combination's buckling when asked.</returns>
    private Func<BucklingResult> BucklingJob(Combination c, int modes)
    {
        // A failed combination takes its failed set, so the job below reports that failure rather
        // than falling back to the linear load.
        var set = Failed(c.Key)                               // gave up somewhere
            ? NonlinearSets.First(s => s.Base == c.Key && !s.Ok)
            : NonlinearFor(c);
        if (set is { Ok: true, Result.States: { } states })
        {
            var axial = set.Result.Axial;

            // Only the states and axial forces are captured; the system is built inside the job,
            // so that cost runs on the worker thread.
            return () =>
            {
                var (sys, so) = FrameSystem.Build(states, FactorKind.Sparse);
                return sys is not null ? Buckling.Solve(sys, axial, modes, 120, Balanced)
                    : new BucklingResult(false, [], [], 0, false, false, so?.Refused ?? "A mechanism in its last states.");
            };
        }
        if (set is { Ok: false })
        {
            // failed without states to work on (a mechanism, say)
            var why = set.Result!.Message;
            return () => new BucklingResult(false, [], [], 0, false, true, why);
        }
        // The linear system is built once per run and shared by every combination without a
        // nonlinear set; a mechanism here throws instead of returning a result.
        if (_linear is null)
        {
            var (sys, so) = FrameSystem.Build(Problem.Problem!, FactorKind.Sparse);
            _linear = sys ?? throw new CommandException(so?.Refused ?? "The analysis met a mechanism: analysis.run says where.");
        }
        // Captured into a local so the job keeps this system even if the field changes, since the
        // job runs only after this method has returned.
        var linear = _linear;   // held by this run since now: the job runs after this method returns
        // Axial forces come from the linear combination of the load cases, one per element, in the
        // order of the elements.
        var axialLinear = Combine(Terms(c)).Elements.Select(Nonlinear.AxialOf).ToArray();    // linear load's bars
        return () => Buckling.Solve(linear, axialLinear, modes, 120, Balanced);
    }

    /// <summary>
    /// The member a mode is its own buckling of: the one holding more than half of the mode's
    /// shares, its elements counted together. None when no member holds more than half.
    /// </summary>
    private (string Id, string Name, double Share)? LocalOf(BucklingResult b, int mode)
    {
        if (mode >= b.Shares.Length) return null;
        var p = Problem.Problem!;
        // The shares are per element; an element cut from a member counts for that member.
        var by = b.Shares[mode].Select((v, i) => (v, i)).GroupBy(x => p.Elements[x.i].SourceId ?? p.Elements[x.i].Id)
            .Select(g => (id: g.Key, sum: g.Sum(x => x.v), i: g.First().i)).MaxBy(x => x.sum);
        // Strictly more than half: a member holding exactly 0.5 does not make the mode local.
        return by.sum > 0.5 ? (by.id, p.Elements[by.i].Name, by.sum) : null;
    }

    /// <summary>
    /// The purlins: the roof members tagged "purlin" in the model, gathered once.
    /// </summary>
    private HashSet<string> Purlins()
        => _purlins ??= [.. Problem.Model.Roofs.SelectMany(r => r.Members?.Where(kv => kv.Value == "purlin").Select(kv => kv.Key) ?? [])];

    /// <returns>The global mode's alpha and its number (the first mode no single member
    /// holds), or no mode found.</returns>
    private (double? Alpha, int Mode) GlobalOf(BucklingResult b)
    {
        // Modes are one-based in the result: 0 is kept to mean no global mode, as in the default
        // returned below.
        for (var i = 0; i < b.Alpha.Length; i++) if (LocalOf(b, i) is null) return (b.Alpha[i], i + 1);
        return default;
    }

    /// <returns>The factor the class is judged at: the global mode's, else the highest
    /// mode's (mode 0) when no global mode was found; none when there are no modes.</returns>
    private (double? Judged, int Mode) Judged(BucklingResult b)
    {
        var (a, n) = GlobalOf(b);
        if (a is not null) return (a, n);
        return (b.Alpha.Length == 0 ? null : b.Alpha[^1], 0);
    }

    /// <summary>The ultimate combinations.</summary>
    private List<Combination> UltimateStatic()
        => Combinations.Where(c => UserCombinations.Ultimate(c.Kind)).ToList();

    /// <summary>
    /// Buckling of the ultimate static combinations (every one, or the named one): each one's
    /// stability factors and modes, the member a mode is local to, the global factor with its
    /// class and amplifier, and the lowest over all of them, with notes on what was assumed.
    /// </summary>
    public JsonObject BucklingJson(string? combination, int modes, CancellationToken cancel = default)
    {
        if (!Ok) throw new CommandException(Solution?.Mechanism is not null
            ? "The analysis met a mechanism: analysis.run says where." : "The analysis did not run: analysis.run says why.");
        // The mode count is held between 1 and 12 whatever the caller asks for.
        modes = Math.Clamp(modes, 1, 12);
        var list = combination is not null
            ? [Combinations.FirstOrDefault(c => c.Key == combination) ?? throw new CommandException($"There is no static combination „{combination}”.")]
            : UltimateStatic();
        var combos = new JsonArray();
        (string Key, double Alpha)? lowest = null;
        BucklingOfAll(list, modes, cancel);     // the models one by one is what takes the time
        foreach (var c in list)
        {
            var b = BucklingOf(c, modes);
            var (_, n) = GlobalOf(b);
            var judged = Judged(b).Judged;
            if (judged is { } j && (lowest is null || j < lowest.Value.Alpha)) lowest = (c.Key, j);
            combos.Add(new JsonObject
            {
                ["key"] = c.Key, ["name"] = c.Name, ["ok"] = b.Ok, ["alpha"] = Arr(b.Alpha, 6), ["modes"] = new JsonArray([.. b.Alpha.Select((a, i) => (JsonNode)new JsonObject
                {
                    ["alpha"] = R(a, 6),
                    ["local"] = LocalOf(b, i) is var l && l is not null
                        ? new JsonObject { ["sourceId"] = l.Value.Id, ["name"] = l.Value.Name,
                            ["share"] = R(l.Value.Share, 4), ["purlin"] = l.Value.Id is not null && Purlins().Contains(l.Value.Id) }
                        : null,
                })]),
                ["global"] = n > 0 ? R(b.Alpha[n - 1], 6) : null,
                ["globalAbove"] = n == 0 && b.Alpha.Length > 0 ? R(b.Alpha[^1], 6) : null,    // not found among those asked for
                ["class"] = b.Ok ? ClassOf(judged) : "unstable",
                ["amplifier"] = judged is { } al && al > 1 ? R(1d / (1d - 1d / al), 6) : null,    // EN 1993-1-1 5.2.2(5B): the sway effects times this
                ["compressed"] = b.Compressed,
                ["converged"] = b.Converged,
                ["message"] = b.Message,
            });
        }
        var notes = new JsonArray(
            (JsonNode)"Linear buckling of the bars (the shells have no geometric stiffness): (K + αcr·Kg(NEd)) φ = 0, NEd of each ultimate combination; αcr ≥ 10: first order will do, 3 to 10: second order or the sway effects × 1/(1 − 1/αcr), below 3: second order (EN 1993-1-1 5.2.1(3), 5.2.2(5B)).",
            "Only the compressed bars' geometric stiffness is taken (the tension's stiffening left out, on the safe side). A mode one member holds more than half of is that member's own buckling (its check's, EN 1993-1-1 6.3): the class is the frame's first other mode's.");
        // This note is added only when some set carries a variant, that is, when the global
        // imperfections were on.
        if (NonlinearSets.Any(s => s.Variant is not null))
            notes.Add("With the global imperfections on, a combination's buckling is worked out on its +X variant (its states and axial forces): the imperfections' forces are small and horizontal.");
        if (Problem.Problem!.Elements.Any(e => e.Material == "concrete"))
            notes.Add("Concrete bars at their uncracked stiffness: EN 1992-1-1 5.8.2(6) asks for second-order effects over 10 %, judged with the cracked stiffness.");
        return new JsonObject
        {
            ["ok"] = true,
            ["combinations"] = combos,
            ["lowest"] = lowest is null ? null : new JsonObject { ["key"] = lowest.Value.Key, ["alpha"] = R(lowest.Value.Alpha, 6), ["class"] = ClassOf(lowest.Value.Alpha) },
            ["notes"] = notes,
        };
    }

    /// <summary>
    /// The class of a stability factor: 10 and over the first order will do, 3 to 10 the sway
    /// effects amplified, 1 to 3 second order, below 1 unstable (EN 1993-1-1 5.2.1(3),
    /// 5.2.2(5B)) — one definition, kept by every function that adds such a column.
    /// </summary>
    /// <returns>"none" when the stability factor was not found.</returns>
    public static string ClassOf(double? alpha) => alpha is not { } a ? "none" : a >= 10 ? "first-order" : a >= 3 ? "amplify" : a >= 1 ? "second-order" : "unstable";
}
