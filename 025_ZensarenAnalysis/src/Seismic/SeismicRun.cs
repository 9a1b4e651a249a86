using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Analysis.Solver;
using Zensaren.Platform;

namespace Zensaren.Analysis.Seismic;

/// <summary>Modal response spectrum analysis (EN 1998-1 §4.3.3.3 / P100-1/2013 §4.5.3.6). The mass comes from the gravity
/// loads of the seismic combination. The modes are found by subspace iteration and combined by SRSS or CQC. It also gives
/// the storey shears and drifts and the accidental torsion.</summary>
public sealed class SeismicRun
{
    /// <summary>
    /// The cache is keyed weakly on the model view, so a view that is no longer referenced drops
    /// its entry. The stored revision decides whether a cached run is still valid.
    /// </summary>
    private static readonly ConditionalWeakTable<IModelView, Hit> Cache = new();
    private sealed class Hit(long revision, SeismicRun run)
    {
        public long Revision { get; } = revision;
        public SeismicRun Run { get; } = run;
    }

    public required SeismicSettings Settings { get; init; }
    public required Spectrum Spectrum { get; init; }
    public required AnalysisRun Static { get; init; }
    public FrameProblem Problem { get; private set; } = null!;
    public FrameSystem System { get; private set; } = null!;
    public ModalResult? Modal { get; private set; }
    /// <summary>mass per node, tonnes</summary>
    public double[] NodeMass { get; private set; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>One per mode: the mode shape's displacements as a case result.</summary>
    private CaseResult[] _modes = [];
    private readonly CaseResult[] _torsion = new CaseResult[2];

    public bool Ok => Modal is { Modes.Count: > 0 } && Settings.Given;
    public List<SeismicStorey> Storeys { get; } = [];
    public double[] Base { get; } = new double[2];
    public double[] Equivalent { get; } = new double[2];
    /// <summary>this direction's fundamental period: the period of the mode with the most mass that way</summary>
    public double[] T1 { get; } = new double[2];
    public double Ms { get; private set; }
    /// <summary>neighbouring mode pairs whose periods are within 10 % of one another (CQC's case)</summary>
    public int CloseModes { get; private set; }
    /// <summary>the phases' wall-clock times, in milliseconds</summary>
    public string Timings { get; private set; } = "";
    /// <summary>the static load cases of the seismic combination's gravity loads, each with its ψ2; they also give the mass</summary>
    public List<(int Static, double Psi)> Gravity { get; } = [];
    /// <summary>the gravity combination in words ("1 + 0.5 snow"), for the notes and the result's caption</summary>
    public string GravityName { get; private set; } = "";

    // per mode and direction: Γ·Sd(T)/ω²; and the mode pairs of the modal combination with their weights
    private double[,] _a = new double[0, 2];
    private (int, int, double)[] _pairs = [];

    public static SeismicRun Of(IQueryContext q)
    {
        var m = q.Model;
        // A hit counts only when the revision matches exactly. Any edit to the model bumps the
        // revision, so the whole seismic analysis runs again.
        if (Cache.TryGetValue(m, out var hit) && hit.Revision == m.Revision) return hit.Run;

        var r = Compute(q);
        // one entry per view, replaced when the model's revision changes
        Cache.AddOrUpdate(m, new Hit(m.Revision, r));
        return r;
    }

    private static SeismicRun Compute(IQueryContext q)
    {
        var settings = SeismicSettings.Of(q.Model);
        var run = new SeismicRun { Settings = settings, Spectrum = Spectrum.Of(settings), Static = AnalysisRun.Of(q) };
        run.Work(q.Model);
        return run;
    }

    private void Work(IModelView m)
    {
        var clock = global::System.Diagnostics.Stopwatch.StartNew();
        // Without the seismic parameters, Modal stays null and Ok is false. The JSON exporters
        // rely on that and report only the notes.
        if (!Settings.Given) { Notes.Add("No seismic parameters: give the site's design ground acceleration ag (analysis.setSeismic), as the code's map gives it."); return; }
        if (!Static.Ok) { Notes.Add("The static analysis did not run: analysis.run says why."); return; }

        var sp = Static.Problem;
        var p = sp.Problem;

        // Gravity of the seismic combination: permanent loads at 1.0, variable ones at ψ2, wind at 0.
        var names = new List<string>();
        var report = Static.Report;
        for (var i = 0; i < Static.Solution.Cases.Count; i++)
        {
            // Solution cases are matched to report cases by Id, not by position. A case with no
            // report entry or no loads adds neither mass nor a name.
            var lc = report.Cases.FirstOrDefault(x => x.Id == Static.Solution.Cases[i].Id);
            if (lc is null || report.Empty(lc)) continue;
            double psi;
            if (lc.Permanent) psi = 1.0;
            else if (!lc.Variable || lc.Wind) psi = 0.0;
            else if (lc.Exclusive == "snow" || lc.Category == "snow")
                // snow's own ψ2, else the given one, else the settings'; zero when the case has a wind direction
                psi = lc.WindDirection is not null ? 0 : lc.OwnPsi?.Psi2 ?? lc.GivenPsi?.Psi2 ?? Settings.SnowPsi2Used;
            else psi = lc.Psi.Psi2;
            // Cases with ψ2 = 0 are dropped. They add no mass and do not appear in GravityName.
            if (psi <= 0) continue;
            Gravity.Add((i, psi));
            // A factor of 1 is written as the bare code, and any other factor as "0.5 snow". For
            // example, ψ2 = 0.3 on "Q1" gives "0.3 Q1".
            names.Add(Math.Abs(psi - 1.0) < 1e-9 ? lc.Code : $"{psi:0.##} {lc.Code}");
        }
        GravityName = string.Join(" + ", names);

        // Modal model: the static problem's nodes, members and shells, concrete and masonry at their cracked stiffness,
        // links only to the ground and along sheeting runs.
        var modal = new FrameProblem();
        // The held flags are cloned so that the modal problem's supports cannot change the static
        // problem's array.
        for (var i = 0; i < p.Nodes.Count; i++) modal.AddNode(p.Nodes[i], p.NodeIds[i], p.Held[i] is { } h ? (bool[])h.Clone() : null);
        modal.Elements.AddRange(p.Elements.Select(e => e.Scaled(e.Material switch
        {
            "concrete" => Settings.CrackedConcrete,
            "masonry" => Settings.CrackedMasonry,
            _ => 1.0,
        })));
        modal.Shells.AddRange(p.Shells.Select(e => e.Scaled(e.Material switch
        {
            "concrete" => Settings.CrackedConcrete,
            "masonry" => Settings.CrackedMasonry,
            _ => 1.0,
        })));
        // Only ground links and links whose id starts with "sheeting:" are carried over. All other
        // links of the static problem are absent from the modal model.
        modal.Links.AddRange(p.Links.Where(l => l.Ground || l.Id.StartsWith("sheeting:", StringComparison.Ordinal)));
        if (p.Uplift.Count > 0 || p.Elements.Any(e => e.Only is not null))
            Notes.Add("The modal problem is linear: every one-way member in, every support that may lift seated.");
        if (Settings.CrackedConcrete < 1.0 || Settings.CrackedMasonry < 1.0)
            Notes.Add($"Cracked stiffness: concrete × {Settings.CrackedConcrete:0.##}, masonry × {Settings.CrackedMasonry:0.##} (EN 1998-1 4.3.1(7), P100-1/2013 ch. 8: half the uncracked stiffness unless worked out); steel and timber as they are.");
        var (model, committed) = FrameSystem.Build(modal, FactorKind.Sparse);
        if (model is null)
        {
            Notes.Add(committed?.Mechanism is not null
                ? "The modal model meets a mechanism: analysis.run says where."
                : committed?.Refused ?? "The modal model could not be assembled.");
            return;
        }

        // Node masses: the vertical equivalent nodal loads of the gravity combination over g; only a downward net load
        // is mass (EN 1998-1 4.3.3.3(4)), a node pulled up by the gravity loads is reported and gets none.
        var vertical = new double[p.Nodes.Count];
        foreach (var (ci, psi) in Gravity)
        {
            var lv = sp.Cases.First(c => c.Loads.Id == Static.Solution.Cases[ci].Id).Loads;
            var feq = model.LoadVector(lv);
            // Each node has 6 DOFs, and index n·6+2 is its Z translation. Gravity acts in −Z, so a
            // downward load is negative here.
            for (var n = 0; n < vertical.Length; n++) vertical[n] += psi * feq[n * 6 + 2];
        }
        // Mass in tonnes is the downward load divided by g. For example, a −98.0665 kN net load
        // gives 10 t. An upward net load is clamped to zero.
        NodeMass = vertical.Select(v => Math.Max(0.0, -v) / 9.80665).ToArray();
        // The same 1e-9 threshold used for the uplift note means that only nodes with a truly
        // positive net load are counted.
        var uplift = vertical.Count(v => v > 1e-9);
        if (uplift > 0) Notes.Add($"{uplift} node{(uplift == 1 ? "" : "s")} with an upward net gravity load: no mass there.");

        // Storeys from the model's levels; the last one reaches up to the roof.
        var levels = sp.Model.Storeys.OrderBy(s => s.Num("elevation")).ToList();
        // The roof is the highest node, not the highest level. A level at or just below the roof
        // (within 0.05 m) starts no storey.
        double roof = p.Nodes.Count > 0 ? p.Nodes.Max(x => x.Z) : 0;
        for (var i = 0; i < levels.Count; i++)
        {
            double z = levels[i].Num("elevation");
            if (z > roof - 0.05) break; // the roof line itself is the TOP of the structure, not a storey under it
            // The last storey's top is its own height if one is given, but never below the roof.
            // Without a height it reaches the roof.
            double top = i + 1 < levels.Count ? levels[i + 1].Num("elevation") :
                levels[i].Num("height") is > 0 and var hh ? Math.Max(z + hh, roof) : roof;
            // Each storey is kept at least 0.1 m tall so that h > 0 in the drift and θ divisions.
            top = Math.Max(top, z + 0.1);
            Storeys.Add(new SeismicStorey(levels[i].Id, levels[i].Name, z, top));
        }

        // Rigid diaphragms (P100-1/2013 §4.5.3.3.2, EN 1998-1 §4.3.3.3.3): on a level without a shell floor the nodes are
        // tied in plan to a master node at the level's mass centre.
        if (Settings.Diaphragm == "rigid") Diaphragms(modal, sp);
        // with links in the modal model the system is built again
        var shifted = model;
        FrameSolution? built = null;
        // The system is rebuilt whenever the modal problem has links, which now include the
        // diaphragm penalties. Otherwise the first assembly is reused.
        if (modal.Links.Count > 0) (shifted, built) = FrameSystem.Build(modal, FactorKind.Sparse);
        if (shifted is null)
        {
            Notes.Add(built?.Mechanism is not null
                ? "The modal model meets a mechanism: analysis.run says where."
                : built?.Refused ?? "The modal model could not be assembled.");
            return;
        }
        Problem = modal;
        System = shifted;

        // the diaphragms' master nodes carry no mass
        if (NodeMass.Length < modal.Nodes.Count)
            NodeMass = NodeMass.Concat(new double[modal.Nodes.Count - NodeMass.Length]).ToArray();
        if (NodeMass.Sum() <= 0) { Notes.Add("No mass: the seismic combination's gravity loads are nothing."); return; }

        double tMass = clock.Elapsed.TotalMilliseconds;
        // The arguments after the mode limit are passed to the solver unchanged.
        Modal = global::Zensaren.Analysis.Seismic.Modal.Solve(System, NodeMass, Settings.Modes, 12, 0.9);
        double tModes = clock.Elapsed.TotalMilliseconds;
        var md = Modal;
        if (md.Modes.Count == 0) { Notes.Add("No mode found."); return; }
        if (!md.Converged) Notes.Add($"The subspace iteration did not converge in {md.Iterations} steps: the highest modes are approximate.");
        Notes.Add($"{md.Modes.Count} mode{(md.Modes.Count == 1 ? "" : "s")} by subspace iteration on the sparse Cholesky ({md.Iterations} steps); effective masses {md.Cumulative(0):P1} along X, {md.Cumulative(1):P1} along Y of the mass on the free nodes ({md.TotalMass[0]:0.##} t).");
        if (!md.Reached) Notes.Add($"The modes' limit ({Settings.Modes}) stops before 90 % of the mass along both directions (P100-1/2013 §4.5.3.3.1, EN 1998-1 §4.3.3.3.1): raise it, or check with √n modes as the codes allow.");
        if (md.SupportMass > 0) Notes.Add($"{md.SupportMass:0.##} t of the mass is on the supports (it does not move).");

        _modes = md.Modes.Select(x => System.FromDisplacements($"mode{x.N}", x.Phi)).ToArray();

        double tModeResults = clock.Elapsed.TotalMilliseconds;
        _a = new double[md.Modes.Count, 2];
        for (var k = 0; k < md.Modes.Count; k++)
        for (var d = 0; d < 2; d++)
            _a[k, d] = md.Modes[k].Gamma[d] * Spectrum.Design(md.Modes[k].T) / (md.Modes[k].Omega * md.Modes[k].Omega);
        var pairs = new List<(int, int, double)>();
        for (var i = 0; i < md.Modes.Count; i++)
        {
            // The diagonal terms always get weight 1. With SRSS these are the only terms, so the
            // sum is Σ(v·a)².
            pairs.Add((i, i, 1.0));
            if (Settings.ModalRule != "cqc") continue; // SRSS: no cross terms
            for (var j = i + 1; j < md.Modes.Count; j++)
            {
                double rho = Spectrum.Rho(md.Modes[i].Omega, md.Modes[j].Omega, Settings.Damping);
                // The cross terms are stored once with weight 2ρ, because the double sum over i ≠
                // j is symmetric. Pairs with ρ ≤ 1e-6 are left out because they add nothing.
                if (rho > 1e-6) pairs.Add((i, j, 2 * rho));
            }
        }
        _pairs = [.. pairs];
        // This compares each mode with the next one only, assuming the modes are ordered by
        // period. Pairs with T₍ᵢ₊₁₎ > 0.9·Tᵢ count as close.
        for (var i = 0; i + 1 < md.Modes.Count; i++) if (md.Modes[i + 1].T > 0.9 * md.Modes[i].T) CloseModes++;
        Notes.Add(Settings.ModalRule == "cqc"
            ? $"Modes combined by CQC (Der Kiureghian 1981, ξ = {Settings.Damping:0.###}); {CloseModes} pair{(CloseModes == 1 ? "" : "s")} of neighbouring modes within 10 % of each other's period."
            : $"Modes combined by SRSS; {CloseModes} pair{(CloseModes == 1 ? "" : "s")} of neighbouring modes within 10 % of each other's period{(CloseModes > 0 ? ": CQC would be right for them (EN 1998-1 4.3.3.3.2)" : "")}.");

        // The fundamental period along each direction is the period of the mode with the largest
        // effective mass that way, which is not necessarily mode 1.
        for (var d = 0; d < 2; d++) T1[d] = md.Modes.MaxBy(x => x.Mass[d])!.T;
        // StoreyResults must run before Torsion, because Torsion reads each storey's Force and
        // Width.
        StoreyResults(modal);
        double tStorey = clock.Elapsed.TotalMilliseconds;
        Torsion(modal, System);
        Timings = $"prepare {tMass:0}, modes {tModes - tMass:0}, mode results {tModeResults - tModes:0}, storeys {tStorey - tModeResults:0}, torsion {clock.Elapsed.TotalMilliseconds - tStorey:0}";
        Notes.Add(Settings.DirectionRule == "30%"
            ? "The two horizontal directions by the 30 % rule: E = max(Ex + 0.3 Ey, 0.3 Ex + Ey) (P100-1/2013 §4.5.3.6, EN 1998-1 4.3.3.5.1); no vertical component."
            : "The two horizontal directions by SRSS: E = √(Ex² + Ey²); no vertical component.");
        Notes.Add($"Seismic combination: {GravityName} ± AEd (CR 0-2012, EN 1990 6.4.3.4); the static results of the gravity loads with the uncracked stiffness, the seismic action with the cracked.");
        Notes.Add("Masonry is linear elastic in S3: no tension cut-off, no cracking; the forces are those of the design spectrum (q).");
        // This finds the largest θ over all storeys and both directions. Only this one case
        // decides the second-order note.
        var worst = Storeys.SelectMany(s => new[] { (s, 0), (s, 1) }).Select(x => (x.s, x.Item2, d: Theta(x.s, x.Item2))).MaxBy(x => x.d);
        if (worst.d > 0.1)
            Notes.Add($"P100-1/2013 §4.6.2.2 (EN 1998-1 4.4.2.2): θ = Ptot·dr/(Vtot·h) reaches {worst.d:0.###} on „{worst.s.Name}” along {(worst.Item2 == 0 ? "X" : "Y")}: " +
                (worst.d <= 0.2 ? "the seismic effects × 1/(1 − θ) there (or second order)." : worst.d <= 0.3 ? "a second-order analysis is needed there." : "above 0.3, not allowed: stiffen the structure."));
        Notes.Add($"Indicative: {(Settings.IsP100 ? "P100-1/2013" : "EN 1998-1, the recommended values")}; ag = {Settings.Ag:0.###} g, the site's values yours.");
        Ms = clock.Elapsed.TotalMilliseconds;
    }

    private void Diaphragms(FrameProblem p, StructuralProblem sp)
    {
        // Which nodes carry a shell floor: those keep their plane
        var withFloor = p.Shells.Where(s => sp.Surfaces.TryGetValue(s.Group ?? "", out var k) && k.Item3 == "slab")
            .SelectMany(s => s.Nodes).ToHashSet();
        // the penalty stiffness: the stiffest member's axial or shell stiffness, times a factor
        double emax = 0;
        // Prepare must run before L is read. Member length is floored at 1 mm so that a
        // zero-length member does not divide by zero.
        foreach (var e in p.Elements) { e.Prepare(p.Nodes); emax = Math.Max(emax, e.E * e.A / Math.Max(e.L, 1e-3)); }
        foreach (var e in p.Shells) emax = Math.Max(emax, e.E * e.Thickness);
        // The penalty is 1e4 times the stiffest term. That is stiff enough to tie the nodes in
        // plan without swamping the factorisation.
        const double factor = 1e4;
        var done = 0;
        var skipped = 0;
        foreach (var storey in Storeys)
        {
            double z = storey.Top;
            // This takes the nodes within 0.5 m of the storey top, except those held along both X
            // and Y. Those nodes are already fixed in plan.
            var nodes = Enumerable.Range(0, p.Nodes.Count).Where(n => Math.Abs(p.Nodes[n].Z - z) <= 0.5 && (p.Held[n] is null || !p.Held[n][0] || !p.Held[n][1])).ToList();
            // A level needs at least two free nodes before a tie means anything.
            if (nodes.Count < 2) continue;
            if (nodes.Any(withFloor.Contains)) { skipped++; continue; }
            // No shell floor here: the level's nodes are tied in plan to a master node at its mass centre (the plain
            // centre when the level has no mass); the master keeps its plan translations and its rotation about Z.
            double msum = nodes.Sum(n => NodeMass[n]);
            var c = msum > 0
                ? nodes.Aggregate(Vec3.Zero, (acc, n) => acc + p.Nodes[n] * NodeMass[n]) * (1.0 / msum)
                : nodes.Aggregate(Vec3.Zero, (acc, n) => acc + p.Nodes[n]) * (1.0 / nodes.Count);
            // The master node is free only in X, Y and rotation about Z. It is held in Z and in
            // the rotations about X and Y.
            int master = p.AddNode(c, "diaphragm:" + storey.Id, [false, false, true, true, true, false]);
            foreach (var n in nodes)
            {
                double dx = p.Nodes[n].X - c.X, dy = p.Nodes[n].Y - c.Y;
                var k = new double[144];
                // The link's 12 DOFs are the node's six followed by the master's six. The rows are
                // the rigid-body constraints uₓ(n) − uₓ(m) + dy·θz(m) = 0 and u_y(n) − u_y(m) −
                // dx·θz(m) = 0.
                foreach (var row in new[] { (new[] { (0, 1.0), (6, -1.0), (11, dy) }), (new[] { (1, 1.0), (7, -1.0), (11, -dx) }) })
                    foreach (var (a, va) in row) foreach (var (b, vb) in row) k[a * 12 + b] += factor * emax * va * vb;
                p.Links.Add(new Link([n, master], k, $"diaphragm:{storey.Id}:{n}"));
            }
            done++;
        }
        if (done > 0) Notes.Add($"Rigid diaphragm on {done} level{(done == 1 ? "" : "s")} without a shell floor (a penalty tying each level's nodes in its plane).");
        if (skipped > 0) Notes.Add($"{skipped} level{(skipped == 1 ? " has a shell floor: no diaphragm imposed there" : "s have a shell floor: no diaphragm imposed there")} (the slab gives it).");
    }

    // Modal combination of one quantity along direction d: each mode's value times its Γ·Sd/ω², summed over the
    // combination's mode pairs.
    private double Modal1(double[] v, int d)
    {
        double s = 0;
        // Each term is f·rᵢ·rⱼ, where r = v·a is the mode's peak contribution. This is the SRSS or
        // CQC double sum written over the stored pairs.
        foreach (var (i, j, f) in _pairs) s += f * v[i] * _a[i, d] * v[j] * _a[j, d];
        // Rounding can push a CQC sum slightly below zero, so it is clamped before the square
        // root.
        return Math.Sqrt(Math.Max(s, 0));
    }

    private double Directions(double ex, double ey) => Settings.DirectionRule == "srss"
        ? Math.Sqrt(ex * ex + ey * ey)
        : Math.Max(ex + 0.3 * ey, 0.3 * ex + ey);

    /// <summary>Modal and directional combination of a per-mode result vector, entry by entry, with the accidental
    /// torsion's effect added in absolute value.</summary>
    public double[] Combine(Func<CaseResult, double[]> pick)
    {
        // Every mode result must give a vector of the same length. The length of the first one
        // sets dof, and with no modes the result is empty.
        var v = _modes.Select(pick).ToArray();
        int dof = v.Length != 0 ? v[0].Length : 0;
        // A direction without a torsion case gets null here, and its term below reads as 0.
        var torsion = _torsion.Select(t => t is null ? null! : pick(t)).ToArray();
        var inner = new double[dof];
        var mode = new double[v.Length];
        for (var n = 0; n < dof; n++)
        {
            for (var k = 0; k < v.Length; k++) mode[k] = v[k][n];
            // per direction: the modal combination plus the torsion in absolute value (P100-1/2013 3.5.2.2 (3); EN 1998-1 4.3.2)
            var worst = new[] { 0, 1 }.Select(d => Modal1(mode, d) + Math.Abs(torsion[d]?[n] ?? 0)).ToArray();
            inner[n] = Directions(worst[0], worst[1]);
        }
        return inner;
    }

    /// <summary>One quantity per mode, combined along one direction.</summary>
    private double Along(Func<int, double> modeValue, int d)
    {
        var v = new double[_modes.Length];
        for (var k = 0; k < v.Length; k++) v[k] = modeValue(k);
        return Modal1(v, d);
    }

    /// <summary>The base shears, the storeys' masses, shears, forces and interstorey drifts, each direction combined modally.</summary>
    private void StoreyResults(FrameProblem p)
    {
        var md = Modal!;
        // Only nodes with mass and a free X equation take part. Eq < 0 marks a restrained DOF, so
        // supports and massless nodes are left out.
        var free = Enumerable.Range(0, p.Nodes.Count).Where(n => NodeMass[n] > 0 && System.Eq[n * 6] >= 0).ToList();
        for (var d = 0; d < 2; d++)
        {
            // A mode's inertia force at a node is ω²·m·φ. Summed over the nodes and scaled by
            // Γ·Sd/ω², this gives that mode's base shear.
            Base[d] = Along(k => free.Sum(n => md.Modes[k].Omega * md.Modes[k].Omega * NodeMass[n] * md.Modes[k].Phi[n * 6 + d]), d);
            double m = md.TotalMass[d];
            // λ = 0.85 when T1 ≤ 2·TC and there are more than two storeys (EN 1998-1 §4.3.3.2.2)
            double lam = T1[d] <= 2 * Spectrum.TC && Storeys.Count > 2 ? 0.85 : 1.0;
            Equivalent[d] = Spectrum.Design(T1[d]) * m * lam;
        }
        foreach (var s in Storeys)
        {
            // "above" takes every massed node higher than the storey floor, so the storey's shear
            // includes its own mass and all mass above. "own" stops at the storey's top.
            var above = free.Where(n => p.Nodes[n].Z > s.Z + 0.01).ToList();
            var own = free.Where(n => p.Nodes[n].Z > s.Z + 0.01 && p.Nodes[n].Z <= s.Top + 0.01).ToList();
            s.Mass = own.Sum(n => NodeMass[n]);
            // Ptot for θ is the weight, in kN, of the mass above the floor.
            s.Gravity = above.Sum(n => NodeMass[n]) * 9.80665;
            if (own.Count > 0)
            {
                // Width[0] is the extent in Y, the width across an X excitation. Width[1] is the
                // extent in X.
                s.Width[0] = own.Max(n => p.Nodes[n].Y) - own.Min(n => p.Nodes[n].Y);
                s.Width[1] = own.Max(n => p.Nodes[n].X) - own.Min(n => p.Nodes[n].X);
            }
            var bottom = Level(p, s.Z);
            var top = Level(p, s.Top);
            for (var d = 0; d < 2; d++)
            {
                s.Shear[d] = Along(k => above.Sum(n => md.Modes[k].Omega * md.Modes[k].Omega * NodeMass[n] * md.Modes[k].Phi[n * 6 + d]), d);
                s.Force[d] = Along(k => own.Sum(n => md.Modes[k].Omega * md.Modes[k].Omega * NodeMass[n] * md.Modes[k].Phi[n * 6 + d]), d);
                // the interstorey drift per mode: the top level's mean displacement less the bottom level's
                double avg(List<int> ns, int k) => ns.Count == 0 ? 0 : ns.Average(n => md.Modes[k].Phi[n * 6 + d]);
                // The drift is the mean displacement of the top level less the mean of the bottom
                // level, per mode. The modal combination is applied after the difference, not to
                // each level on its own.
                double heightMode(int k) => avg(top, k) - avg(bottom, k);
                s.Drift[d] = Along(heightMode, d);
                // the largest drift of a single top node against the bottom level's mean
                s.DriftMax[d] = top.Count == 0 ? 0 : top.Max(n => Along(k => md.Modes[k].Phi[n * 6 + d] - avg(bottom, k), d));
            }
        }
    }

    /// <summary>nodes in the same horizontal plane (within 0.5 m); only the best-matching plane's nodes are returned</summary>
    private static List<int> Level(FrameProblem p, double z)
    {
        // This first keeps every node within 0.5 m of z.
        var on = Enumerable.Range(0, p.Nodes.Count).Where(n => Math.Abs(p.Nodes[n].Z - z) <= 0.5).ToList();
        if (on.Count == 0) return on;
        double d0 = on.Min(n => Math.Abs(p.Nodes[n].Z - z));
        // Only the nodes within 5 cm of the closest plane are kept. A nearby level slightly off z
        // is therefore not averaged in.
        return on.Where(n => Math.Abs(p.Nodes[n].Z - z) <= d0 + 0.05).ToList();
    }

    /// <summary>Accidental torsion (P100-1/2013 3.5.2.2; EN 1998-1 4.3.2): in each storey, the storey's seismic force times
    /// the torsion factor of its width across the direction, as a static torque on its masses about the storey's mass
    /// centre; one static case per direction.</summary>
    private void Torsion(FrameProblem p, FrameSystem sys)
    {
        if (Settings.Torsion <= 0 || Storeys.Count == 0) return;
        for (var d = 0; d < 2; d++)
        {
            var lc = new CaseLoads("torsion-" + (d == 0 ? "x" : "y"));
            foreach (var s in Storeys)
            {
                // The storey's nodes are selected the same way as "own" in StoreyResults: massed,
                // free in X, and above the floor up to the top.
                var nodes = Enumerable.Range(0, p.Nodes.Count).Where(n => NodeMass[n] > 0 && sys.Eq[n * 6] >= 0 && p.Nodes[n].Z > s.Z + 0.01 && p.Nodes[n].Z <= s.Top + 0.01).ToList();
                double m = nodes.Sum(n => NodeMass[n]);
                if (m <= 0) continue;
                double cx = nodes.Sum(n => NodeMass[n] * p.Nodes[n].X) / m, cy = nodes.Sum(n => NodeMass[n] * p.Nodes[n].Y) / m;
                double inertia = nodes.Sum(n => NodeMass[n] * ((p.Nodes[n].X - cx) * (p.Nodes[n].X - cx) + (p.Nodes[n].Y - cy) * (p.Nodes[n].Y - cy)));
                // With one node, or all mass at the centre, no torque can be distributed, so the
                // storey is skipped.
                if (inertia <= 1e-12) continue;
                // M = F·e·b. For example, F = 200 kN, e = 0.05 and b = 20 m give a torque of 200
                // kN·m.
                double ecc = s.Force[d] * Settings.Torsion * s.Width[d]; // the torque's magnitude
                foreach (var n in nodes) // each node's share of the torque, by its mass and lever arm
                    lc.AddNodal(n, new Vec3(-(p.Nodes[n].Y - cy), p.Nodes[n].X - cx, 0.0) * (ecc * NodeMass[n] / inertia));
            }
            // Only one sign of the torque is solved. Combine adds its absolute value, which covers
            // the ± case.
            if (lc.Nodal.Count > 0) _torsion[d] = sys.SolveCase(lc);
        }
        if (_torsion.Any(t => t is not null))
            Notes.Add($"Accidental torsion: each storey's seismic force times ±{Settings.Torsion:0.###} of its width across the direction (P100-1/2013 §4.5.2.2, EN 1998-1 §4.3.2), as a static torque on its masses; its effects added in absolute value.");
    }

    /// <summary>The per-mode results.</summary>
    public IReadOnlyList<CaseResult> ModeResults => _modes;

    /// <summary>The accidental-torsion result per direction; null where there is none</summary>
    public IReadOnlyList<CaseResult?> TorsionResults => _torsion;

    public Section MemberAt(int member, CaseResult r, double x)
    {
        var pieces = Static.Problem.PieceMap[member];
        // The member is split into pieces. The first piece whose end X1 is at or past x holds the
        // station, and a station beyond the last end falls to the last piece.
        var piece = pieces.Count == 1 ? pieces[0] : pieces.FirstOrDefault(q => x <= q.X1 + 1e-12) ?? pieces[^1];
        var es = Problem.Elements[piece.Element];
        // Stations are read along the piece, so x is shifted by the piece's start before the
        // lookup. The returned section is then given the member's x.
        var s = Stations.At(es, r.Elements[piece.Element], x - piece.X0);
        return s with { X = x };
    }

    public (double vy, double vz, double twist) MemberDeflection(int member, CaseResult r, double x)
    {
        var pieces = Static.Problem.PieceMap[member];
        var piece = pieces.Count == 1 ? pieces[0] : pieces.FirstOrDefault(q => x <= q.X1 + 1e-12) ?? pieces[^1];
        return Stations.Deflection(Problem.Elements[piece.Element], r.Elements[piece.Element], x - piece.X0);
    }

    /// <summary>One member's section forces (N, Vy, Vz, T, My, Mz) at station x, combined modally.</summary>
    public double[] SectionAt(int member, double x) => Combine(r => {
        var s = MemberAt(member, r, x);
        return [s.N, s.Vy, s.Vz, s.T, s.My, s.Mz];
    });

    /// <summary>The combined shell forces at each key, and the combined displacement along its face's normal.</summary>
    public (ShellForces[] Shell, double[] Face) ShellNodal((string Group, int Node)[] keys, Func<string, Vec3> normal)
    {
        var pb = Problem;
        var inner = Combine(r => {
            var rec = ShellSmoothing.Recovered(pb, r);
            var v = new double[keys.Length * 9];
            for (var i = 0; i < keys.Length; i++)
            {
                var f = rec.GetValueOrDefault(keys[i]);
                // The first 8 of each key's 9 slots are the shell forces, and the 9th is the
                // face-normal displacement. A missing key reads as a default value.
                for (var k = 0; k < 8; k++) v[i * 9 + k] = f[k];
                var n = normal(keys[i].Group);
                var u = keys[i].Node * 6;
                v[i * 9 + 8] = r.U[u] * n.X + r.U[u + 1] * n.Y + r.U[u + 2] * n.Z;
            }
            return v;
        });
        var shells = new ShellForces[keys.Length];
        var faces = new double[keys.Length];
        for (var i = 0; i < keys.Length; i++)
        {
            shells[i] = new ShellForces(inner[i * 9], inner[i * 9 + 1], inner[i * 9 + 2], inner[i * 9 + 3], inner[i * 9 + 4], inner[i * 9 + 5], inner[i * 9 + 6], inner[i * 9 + 7]);
            faces[i] = inner[i * 9 + 8];
        }
        return (shells, faces);
    }

    /// <summary>One node's combined translations and rotations.</summary>
    public double[] NodeAt(int n) => Combine(r => r.U.AsSpan(n * 6, 6).ToArray());

    /// <summary>One node's combined reactions; zero where nothing's held.</summary>
    public double[] ReactionAt(int n) => Combine(r => r.Reactions.TryGetValue(n, out var f) ? f : new double[6]);

    /// <summary>One member's combined member-frame displacements (v_y, v_z, twist) at station x.</summary>
    public double[] DeflectionAt(int member, double x) => Combine(r => {
        var (vy, vz, twist) = MemberDeflection(member, r, x);
        return [vy, vz, twist];
    });

    private static double R(double v, int digits = 6) => Math.Round(v, digits);

    private static JsonArray A(IEnumerable<double> xs, int digits = 6) => new(xs.Select(x => (JsonNode)R(x, digits)).ToArray());

    /// <summary>Analysis.Modal — the modes' periods and masses; notes.</summary>
    public JsonObject ModalJson()
    {
        var obj = new JsonObject { ["ok"] = Ok, ["settings"] = Settings.ToJson(), ["ms"] = R(Ms, 1) };
        if (Modal is { } md)
        {
            var cum = new double[3];
            obj["modes"] = new JsonArray([.. md.Modes.Select(x =>
            {
                // The running sum in cum depends on the modes being enumerated in order exactly
                // once.
                for (var d = 0; d < 3; d++) cum[d] += x.Mass[d];
                return (JsonNode)new JsonObject
                {
                    ["n"] = x.N,
                    ["omega"] = R(x.Omega),
                    ["f"] = R(x.F),
                    ["T"] = R(x.T),
                    ["gamma"] = A(x.Gamma),
                    ["mass"] = A(x.Mass, 4),
                    ["ratio"] = A(Enumerable.Range(0, 3).Select(d => md.TotalMass[d] > 0 ? x.Mass[d] / md.TotalMass[d] : 0.0), 5),
                    ["cumulative"] = A(Enumerable.Range(0, 3).Select(d => md.TotalMass[d] > 0 ? cum[d] / md.TotalMass[d] : 0.0), 5),
                    ["rayleigh"] = R(x.Rayleigh / (x.Omega * x.Omega), 9),
                    ["residual"] = x.Residual,
                };
            })]);
            obj["totalMass"] = A(md.TotalMass, 4);
            obj["supportMass"] = R(md.SupportMass, 4);
            obj["reached"] = md.Reached;
            obj["dofs"] = System?.Neq ?? 0;
        }
        obj["notes"] = new JsonArray([.. Notes.Select(n => (JsonNode)n)]);
        return obj;
    }

    /// <summary>Modal shape of mode n (1-based): each member as 11 displaced points along it, each shell group with its
    /// positions, displaced positions and faces; the displacements scaled to 15 % of the structure's extent unless a
    /// scale is given.</summary>
    public JsonObject ModeShape(int n, double? scaleArg)
    {
        if (!Ok) throw new CommandException(Settings.Given ? "The modal analysis did not run: analysis.modal says why." : "Give the seismic parameters first (analysis.setSeismic).");
        // Mode numbers are 1-based, and n selects the entry n−1 of both Modes and _modes.
        if (n < 1 || n > Modal!.Modes.Count) throw new CommandException($"There is no mode {n}: 1 to {Modal.Modes.Count}.");
        var md = Modal.Modes[n - 1];
        var sr = _modes[n - 1];
        var sp = Static.Problem;
        var p = Problem;
        var pts = sp.Members.SelectMany(e => new[] { e.Pi, e.Pj }).Concat(p.Shells.SelectMany(s => s.Nodes.Select(i => p.Nodes[i]))).ToList();
        // The extent is the diagonal of the bounding box, floored at 1 m so that a tiny model
        // still gets a visible scale.
        var extent = pts.Count == 0 ? 1.0 : Math.Max((new Vec3(pts.Max(x => x.X), pts.Max(x => x.Y), pts.Max(x => x.Z))
            - new Vec3(pts.Min(x => x.X), pts.Min(x => x.Y), pts.Min(x => x.Z))).Length, 1.0);
        double peak = 0;
        for (var i = 0; i < p.Nodes.Count; i++) peak = Math.Max(peak, Math.Sqrt(sr.U[i * 6] * sr.U[i * 6] + sr.U[i * 6 + 1] * sr.U[i * 6 + 1] + sr.U[i * 6 + 2] * sr.U[i * 6 + 2]));
        // The largest translation is scaled to 15 % of the extent. For example, an extent of 20 m
        // and a peak of 0.5 give a scale of 6. A zero mode shape keeps a scale of 1.
        double scale = scaleArg ?? (peak > 1e-15 ? 0.15 * extent / peak : 1.0);

        static double[] V(Vec3 v) => [v.X, v.Y, v.Z];
        var polylines = new JsonArray();
        for (var i = 0; i < sp.Members.Count; i++)
        {
            var es = sp.Members[i];
            var pts2 = new JsonArray();
            for (var k = 0; k <= 10; k++)
            {
                double x = es.L * k / 10.0;
                var deflection = MemberDeflection(i, sr, x);
                pts2.Add(A(V(es.Pi + es.Ex * x + (es.Ex * deflection.vy + es.Ey * deflection.vz + es.Ez * deflection.twist) * scale), 4));
            }
            polylines.Add(new JsonObject { ["frame"] = es.Id, ["sourceId"] = es.SourceId, ["base"] = new JsonArray(A(V(es.Pi), 4), A(V(es.Pj), 4)), ["points"] = pts2 });
        }
        var shells = new JsonArray();
        foreach (var group in p.Shells.GroupBy(s => s.Group ?? ""))
        {
            var nodes = group.SelectMany(s => s.Nodes).Distinct().ToList();
            var local = nodes.Select((node, i) => (node, i)).ToDictionary(t => t.node, t => t.i);
            shells.Add(new JsonObject
            {
                ["id"] = group.Key,
                ["sourceId"] = group.First().SourceId,
                ["positions"] = A(nodes.SelectMany(node => V(p.Nodes[node])), 4),
                ["displaced"] = A(nodes.SelectMany(node => V(p.Nodes[node] + new Vec3(sr.U[node * 6], sr.U[node * 6 + 1], sr.U[node * 6 + 2]) * scale)), 4),
                // four indices per shell into positions/displaced: a shell without four nodes repeats its third
                ["faces"] = new JsonArray(group.SelectMany(s => s.Count == 4 ? s.Nodes.Select(x => local[x]) : s.Nodes.Select(x => local[x]).Append(local[s.Nodes[2]])).Select(x => (JsonNode)x).ToArray()),
            });
        }
        return new JsonObject { ["mode"] = n, ["T"] = R(md.T, 5), ["f"] = R(md.F, 5),
            ["ratio"] = A(Enumerable.Range(0, 3).Select(d => Modal.TotalMass[d] > 0 ? md.Mass[d] / Modal.TotalMass[d] : 0.0), 5),
            ["scale"] = scale, ["max"] = peak, ["polylines"] = polylines, ["shells"] = shells };
    }

    /// <summary>Analysis.Spectrum — the design and elastic curves at 161 periods up to at least 4 s plus the corner periods,
    /// and each mode's period with its design value; in m/s², T in s.</summary>
    public JsonObject SpectrumJson()
    {
        // The curve runs to at least 4 s, TD + 1 s, and 1.2 times the first mode's period. For
        // example, T = 5 s gives 6 s.
        double tmax = Math.Max(4.0, Math.Max(Spectrum.TD + 1.0, Modal?.Modes.FirstOrDefault()?.T is { } t1 ? t1 * 1.2 : 0));
        var points = new JsonArray();
        // The corner periods are added to the 161 evenly spaced points, then de-duplicated and
        // sorted, so the curve's kinks are drawn exactly.
        foreach (var t in Enumerable.Range(0, 161).Select(i => tmax * i / 160.0).Concat([Spectrum.TB, Spectrum.TC, Spectrum.TD]).Distinct().Order())
            points.Add(new JsonObject { ["T"] = R(t, 4), ["Sd"] = R(Spectrum.Design(t), 5), ["Se"] = R(Spectrum.Factor * Spectrum.Se(t), 5) });
        return new JsonObject
        {
            ["code"] = Spectrum.Code, ["ag"] = R(Spectrum.Ag, 5), ["S"] = Spectrum.S, ["TB"] = Spectrum.TB, ["TC"] = Spectrum.TC, ["TD"] = Spectrum.TD,
            ["q"] = Spectrum.Q, ["gamma"] = Settings.Gamma, ["given"] = Settings.Given, ["unit"] = "m/s²",
            ["points"] = points,
            ["modes"] = new JsonArray([.. Modal?.Modes.Select(x => (JsonNode)new JsonObject { ["n"] = x.N, ["T"] = R(x.T, 5), ["Sd"] = R(Spectrum.Design(x.T), 5) })
                ?? new List<JsonNode>()]),
        };
    }

    /// <summary>Analysis.Seismic — the masses, the shears, the base, the drifts and what P100-1/2013 §4.6.2.2 says about their second-order
    /// effects; the notes.</summary>
    public JsonObject SeismicJson()
    {
        var obj = new JsonObject { ["ok"] = Ok, ["settings"] = Settings.ToJson(),
            ["combination"] = Ok ? GravityName + " ± AEd" : null };
        if (Ok)
        {
            double q = Settings.Q;
            obj["base"] = A(Base, 3);
            obj["equivalent"] = A(Equivalent, 3);
            obj["T1"] = A(T1, 5);
            var rows = new JsonArray();
            foreach (var s in Storeys)
            {
                var sls = new double[2];
                var uls = new double[2];
                var theta = new double[2];
                for (var d = 0; d < 2; d++)
                {
                    // The SLS drift is ν·q·d_e. Drift holds the elastic drift from the design
                    // spectrum, which is why it is multiplied by q.
                    sls[d] = Settings.DriftNu * q * s.Drift[d]; // ν · q · d_e
                    // c = 3 − 2.3·T1/TC, clamped to the range 1 to 2. For example, T1 = TC gives
                    // 0.7, which is raised to 1. T1 = 0.5·TC gives 1.85.
                    double c = Math.Clamp(3.0 - 2.3 * T1[d] / Spectrum.TC, 1.0, 2.0); // P100-1/2013: the ULS amplification factor
                    // This factor applies only under P100. Otherwise the ULS drift is q·d_e, and
                    // no ULS limit or check is given.
                    uls[d] = (Settings.IsP100 ? c : 1.0) * q * s.Drift[d];
                    theta[d] = Theta(s, d);
                }
                rows.Add(new JsonObject
                {
                    ["id"] = s.Id,
                    ["name"] = s.Name,
                    ["z"] = R(s.Z, 3),
                    ["h"] = R(s.H, 3),
                    ["mass"] = R(s.Mass, 3),
                    ["shear"] = A(s.Shear, 3),
                    ["force"] = A(s.Force, 3),
                    ["drift"] = A(s.Drift, 7),
                    ["driftMax"] = A(s.DriftMax, 7),
                    ["sls"] = A(sls, 7),
                    ["uls"] = A(uls, 7),
                    ["slsLimit"] = R(Settings.DriftSls * s.H, 6),
                    ["ulsLimit"] = Settings.IsP100 ? R(Settings.DriftUls * s.H, 6) : null,
                    ["slsOk"] = sls.All(x => x <= Settings.DriftSls * s.H + 1e-12),
                    ["ulsOk"] = Settings.IsP100 ? uls.All(x => x <= Settings.DriftUls * s.H + 1e-12) : null,
                    ["gravity"] = R(s.Gravity, 3),
                    ["theta"] = A(theta, 5),
                    ["thetaClass"] = new JsonArray(theta.Select(t => (JsonNode)ThetaClass(t)).ToArray()),
                    ["thetaAmplifier"] = new JsonArray(theta.Select(t => t > 0.1 && t <= 0.2 ? (JsonNode)R(1.0 / (1.0 - t), 5) : null).ToArray()),
                });
            }
            obj["storeys"] = rows;
            obj["closeModes"] = CloseModes;
        }
        obj["notes"] = new JsonArray([.. Notes.Select(n => (JsonNode)n)]);
        return obj;
    }

    /// <summary>θ = Ptot·q·dr/(Vtot·h) (P100-1/2013 §4.6.2.2, EN 1998-1 §4.4.2.2): Ptot the gravity load of the storey and
    /// all above it, Vtot the storey's combined shear, dr its combined drift; zero where there is no shear or height.</summary>
    public double Theta(SeismicStorey s, int d) => s.Shear[d] > 1e-9 && s.H > 1e-9
        ? s.Gravity * Settings.Q * Math.Abs(s.Drift[d]) / (s.Shear[d] * s.H) : 0;

    /// <summary>θ's classes (P100-1/2013 §4.6.2.2, EN 1998-1 4.4.2.2): neglect up to 0.1, × 1/(1−θ) to 0.2, second-order to
    /// 0.3, refused above. One place, for the notes and the drawing.</summary>
    public static string ThetaClass(double t) => t <= 0.1 ? "neglect" : t <= 0.2 ? "amplify" : t <= 0.3 ? "second-order" : "refused";
}
