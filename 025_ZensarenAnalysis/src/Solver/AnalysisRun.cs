using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using static Zensaren.Analysis.Combinations;
using Zensaren.Analysis.Seismic;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;
using Zensaren.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Everything the analysis gives back for the model as it is: the load cases' totals
/// (<see cref="LoadsReport"/>), how they landed on the frame (<see cref="StructuralProblem"/>),
/// the frame's solution and the combinations. Computed by the queries that take an
/// IQueryContext and shared by every tool that asks about this revision: the answers are a
/// pure function of it.
/// </summary>
public sealed partial class AnalysisRun
{
    /// <summary>The number of buckling modes the member lengths are taken from.</summary>
    public const int LengthModes = 6;
    /// <summary>The relative imbalance of reactions against loads above which a case is reported.</summary>
    public const double Balanced = 1e-6;

    /// <summary>One run per (model identity, revision), kept for as long as the host's model
    /// keeps its piece: a <see cref="IModelView"/> is a new object on every mutation (the
    /// revision number alone recycles and would hand out a run that is not this model's),
    /// and a model dropped collects its run with it.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IModelView, Hit> Cache = [];

    public static readonly string[] Quantities = ["deformed", "N", "Vy", "Vz", "T", "My", "Mz"];
    public static readonly string[] Durations = ["permanent", "long", "medium", "short", "instantaneous"];
    public static readonly string[] ShellQuantities = ["nx", "ny", "nxy", "mx", "my", "mxy", "vx", "vy", "w"];
    public static readonly string[] DesignQuantities = Zensaren.Analysis.Design.SurfaceDesign.LayerNames;

    private DesignSets _uls;
    private Dictionary<string, int> _nlIndex;
    private FrameSystem _linear;
    private HashSet<string> _purlins;
    private (string, int)[] _keys;
    private Dictionary<string, List<int>> _bySurface;
    private ShellForces[][] _perCase;
    private Func<Zensaren.Analysis.Design.DesignRun> _designOf;

    /// <summary>
    /// An independent run, revalidated like Of but NOT shared: for a tool (optimization's
    /// candidate trials) that swings a model between revisions of its own and must not leave
    /// other tools' cached runs stale.
    /// </summary>
    public static AnalysisRun Fresh(IQueryContext q) => Compute(q);

    public required LoadsReport Report { get; init; }
    /// <summary>
    /// The structure the loads landed on: built once per revision and shared with the other
    /// analyses rather than rebuilt per consumer.
    /// </summary>
    public required StructuralProblem Problem { get; init; }
    /// <summary>Null when the structure could not be solved.</summary>
    public FrameSolution Solution { get; init; }
    /// <summary>The factored union of the load cases; the seismic combinations apart.</summary>
    public required List<Combination> Combinations { get; init; }
    /// <summary>Refusals, recommendations and guesses, each plainly worded.</summary>
    public required List<string> Notes { get; init; }
    public double TotalMs { get; init; }
    /// <summary>
    /// This is false both when the solve threw and when it returned a solution that is not Ok.
    /// </summary>
    public bool Ok => Solution is { Ok: true };
    private Func<Zensaren.Analysis.Seismic.SeismicRun> _seismicOf;

    public static AnalysisRun Of(IQueryContext q)
    {
        IModelView m = q.Model;
        // A hit counts only when its revision matches the view's current one. A stale entry falls
        // through to a recompute rather than being handed out.
        if (Cache.TryGetValue(m, out Hit hit) && hit.Revision == m.Revision) return hit.Run;
        AnalysisRun r = Compute(q);
        // AddOrUpdate replaces the stale entry for this view. Two callers that miss at the same
        // time may both compute, and the last one stored is kept.
        Cache.AddOrUpdate(m, new Hit(m.Revision, r));
        return r;
    }

    private static AnalysisRun Compute(IQueryContext q)
    {
        // The timing covers the loads report, the solve and any second-order sets, so it is the
        // run's full cost.
        var sw = Stopwatch.StartNew();
        var report = LoadsReport.Compute(q);

        // The combinations, the seismic ones kept apart.
        var (combos, comboNotes) = Zensaren.Analysis.Combinations.Of(report, q.Model);
        var combinations = Zensaren.Analysis.Combinations.Static(combos);
        var seismicCombos = combos.Where(c => c.Active && c.Kind == "seismic").ToList();

        var problem = StructuralProblem.Build(q.Model, report);
        var notes = new List<string>(problem.Notes);
        FrameSolution sol = null;
        if (problem.Refused.Count == 0)
        {
            // The cases are attached to the shared problem only when nothing was refused. A
            // refused structure keeps an empty case list and is never solved.
            problem.Problem.Cases.AddRange(problem.Cases.Select(c => c.Loads));
            try
            {
                // Only InvalidOperationException is turned into a note. Any other exception from
                // the solve ends the whole run.
                sol = FrameSolver.Solve(problem.Problem, FactorKind.Sparse);
            }
            catch (InvalidOperationException e)
            {
                // An unstable or inconsistent structure says what's missing instead of
                // crashing the run: the report of the loads stays what it is.
                notes.Add(e.Message);
            }
        }
        // No structure at all: the report is the loads as given.
        if (problem.Refused.Count == 0 && problem.Problem.Elements.Count == 0 && problem.Problem.Shells.Count == 0)
            notes.Add(problem.Model.Shells.Any(x => x.Source.Kind == "wall")
                ? "No bars and no shells: the slabs' loads go straight into the load-bearing walls under them, their reactions."
                : "No bars, no shells and no load-bearing walls: nothing carries the loads.");
        // This note is added even when the structure was refused or has no bars at all, alongside
        // the note above.
        if (problem.Problem.Shells.Count == 0)
            notes.Add("No shells: the bars carry everything; the slabs only carry loads to them (the 45° rule), the load-bearing walls are line supports (every node of theirs held in translation, free to turn).");
        if (problem.Problem.Elements.Count > 0) notes.Add("Bars as Timoshenko beams, their shear areas from the section (EN 1993-1-1 §6.2.6(3) for steel, 5/6·A for a rectangle).");
        if (problem.Model.LevelJoins > 0) notes.Add($"{problem.Model.LevelJoins} beam end{(problem.Model.LevelJoins == 1 ? "" : "s")} of another depth meet{(problem.Model.LevelJoins == 1 ? "s" : "")} a column at its joint: {(problem.Model.LevelJoins == 1 ? "its" : "their")} own level kept, a rigid arm to the joint.");
        if (problem.Model.Frames.Any(f => f.Eccentric))
            notes.Add($"{problem.Model.Frames.Count(f => f.Eccentric)} bars with eccentric ends, joined to their nodes by rigid arms.");
        // These counts rely on the wording of each release's Source. "pinned: " marks the default
        // connection pins and "pinned about" marks the roof members, so changing either text
        // silently drops its note.
        int defaulted = problem.Releases.Values.Count(r => r.Source.StartsWith("pinned: "));
        int purlin = problem.Releases.Values.Count(r => r.Source.StartsWith("pinned about"));
        if (defaulted > 0) notes.Add($"{defaulted} bar end piece{(defaulted == 1 ? "" : "s")} pinned by default (the members a connection joins); analysis.setReleases changes them.");
        if (purlin > 0) notes.Add($"{purlin} timber roof member piece{(purlin == 1 ? "" : "s")} pinned at their ends about their strong axis by default, held across it (S1 has no deck to hold the roof sideways); analysis.setReleases changes them.");
        if (sol is { Springs: > 0 }) notes.Add($"{sol.Springs} node{(sol.Springs == 1 ? "" : "s")} free to turn without moving anything (only pinned ends meet there): held by a spring that takes no force.");
        var susp = sol?.Refused;
        if (susp is not null) notes.Add(susp);

        foreach (var c in problem.Cases)
        {
            // First throws if a solved case has no matching load case in the report. Every case
            // here is expected to come from that report.
            string code = report.Cases.First(x => x.Id == c.Loads.Id).Code;
            // Loads under 1e-6 kN count as fully placed. At most six sources are named, each by
            // its model name when one exists and by its id otherwise, with an ellipsis after them.
            if (c.Unmapped > 1e-6)
                notes.Add($"„{code}”: {R(c.Unmapped, 3)} kN of {c.UnmappedLoads} load{(c.UnmappedLoads == 1 ? "" : "s")} find nothing under them (no bar, slab or wall within reach) and are left out: {string.Join(", ", c.UnmappedSources.Take(6).Select(id => q.Model.Get(id)?.Name ?? id))}{(c.UnmappedSources.Count > 6 ? "…" : "")}.");
            // The roof check allows a 1% gap. For an expected 100 kN, 99.5 kN passes and 98.5 kN
            // is reported. Roofs expecting no load are skipped to avoid comparing against zero.
            if (c.RoofsExpected > 1e-9 && Math.Abs(c.RoofsPlaced - c.RoofsExpected) > 0.01 * c.RoofsExpected)
                notes.Add($"„{code}”: {R(c.RoofsPlaced, 2)} kN placed on the framed roofs' members where their area calls for {R(c.RoofsExpected, 2)} kN: check that the roof's members meet.");
            if (c.ToGround.Length > 1e-6)
                notes.Add($"„{code}”: {R(c.ToGround.Length, 2)} kN of the wind on the façades goes straight to the ground (the strip at their foot), outside the bars' sums.");
            if (c.WallsOwn > 1e-6)
                notes.Add($"„{code}”: the load-bearing walls' own weight ({R(c.WallsOwn, 2)} kN) goes straight to what holds them in S1, outside the bars' sums.");
        }

        // Spread and OnCorners are summed over all cases. The same slab load in three cases counts
        // three times.
        int spread = problem.Cases.Sum(c => c.Spread);
        if (spread > 0) notes.Add($"{spread} stretch{(spread == 1 ? "" : "es")} of line loads on a slab with no bar under {(spread == 1 ? "it" : "them")}: shared by the slab piece's corners as the point loads are, integrated along {(spread == 1 ? "it" : "them")}.");
        int onCorners = problem.Cases.Sum(c => c.OnCorners);
        if (onCorners > 0) notes.Add($"{onCorners} point load{(onCorners == 1 ? "" : "s")} on a slab with no bar under {(onCorners == 1 ? "it" : "them")}: shared by the slab piece's corners (barycentric, bilinear on a quadrilateral), statically consistent.");
        if (problem.Cases.Any(c => c.OnRoofs > 0))
            notes.Add("Area loads on a framed roof: each rafter (or truss top chord; purlins where there are none) takes the load over its tributary width, half way to its neighbours (an edge one to the roof's edge); snow per horizontal projection (q·w·cos α along a sloping bar), other loads per true area.");

        // Balance is only read from a solution that succeeded. A failed solve reports its own
        // refusal above instead.
        if (sol is { Ok: true })
            foreach (var r in sol.Cases.Where(r => r.Balance > Balanced))
                notes.Add($"„{report.Cases.First(x => x.Id == r.Id).Code}”: the reactions do not balance the loads (off by {r.Balance:0.###e+0} of them).");

        // Second-order sets only where the solved structure calls for them; none otherwise.
        List<NonlinearSet> sets = sol is { Ok: true } && CallsForNonlinear(problem)
            ? SolveNonlinear(problem, sol, combinations, notes, q.Cancellation)
            : new List<NonlinearSet>();

        // The combination notes go last, after every note about the structure and its solution.
        notes.AddRange(comboNotes);
        return new AnalysisRun
        {
            Report = report,
            Problem = problem,
            Solution = sol,
            Combinations = combinations,
            SeismicCombinations = seismicCombos,
            Notes = notes,
            NonlinearSets = sets,
            TotalMs = sw.Elapsed.TotalMilliseconds,
        };
    }

    /// <summary>Runs the buckling of every ultimate static combination that has not failed.</summary>
    public void PrepareLengths(CancellationToken cancel = default) =>
        BucklingOfAll(UltimateStatic().Where(c => !Failed(c.Key)), LengthModes, cancel);

    /// <summary>
    /// The lengths the combination named by <paramref name="setKey"/> is checked with; null
    /// where the key names no ultimate combination of the model or its buckling could not run.
    /// Concurrent reads take one lock, and one buckling run per combination.
    /// </summary>
    public MemberLength[] MemberLengths(string setKey)
    {
        // A key assumes only its kind and load identity: the multiple is not part of the
        // member, so sweeping the load multiples shares one buckling's answer. Seismic
        // combinations get no lengths here.
        string key = setKey.Split('|')[0];
        // Seismic keys return before the lock is taken, so they never wait on or fill the length
        // cache.
        if (key.StartsWith("seismic/", StringComparison.Ordinal)) return null;
        lock (_gate)
        {
            // The cache is keyed by the part before '|'. "uls/3|1.2" and "uls/3|1.5" share one
            // entry, "uls/3".
            if (_lengths.TryGetValue(key, out MemberLength[] hit)) return hit;
            var c = Combinations.FirstOrDefault(x => x.Key == key && UserCombinations.Ultimate(x.Kind));
            // A missing or failed combination is not cached, so every call for it looks it up
            // again and returns null again.
            if (c is null || Failed(c.Key)) return null;
            // This buckling runs inside the lock, so concurrent readers of other combinations wait
            // for it to finish.
            var buckling = BucklingOf(c, LengthModes);
            // Each member's pieces become one array of element indices, in PieceMap order, for the
            // length calculation.
            var pieceSets = Problem.PieceMap.Select(ps => ps.Select(x => x.Element).ToArray()).ToList();
            return _lengths[key] = BucklingLengths.Of(Problem.Problem, pieceSets, buckling);
        }
    }

    /// <summary>Rounded to the given number of decimal digits.</summary>
    private static double R(double v, int digits = 6) => Math.Round(v, digits);

    /// <summary>
    /// These rounding helpers give the JSON output six decimal digits by default.
    /// </summary>
    private static JsonArray V3(Vec3 v, int digits = 6) => [R(v.X, digits), R(v.Y, digits), R(v.Z, digits)];
    /// <summary>
    /// Each value is rounded before it is boxed into a JsonNode, so the whole array shares one
    /// precision.
    /// </summary>
    private static JsonArray Arr(IEnumerable<double> xs, int digits = 6) => new([.. xs.Select(x => (JsonNode)R(x, digits))]);
}
