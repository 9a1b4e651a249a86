/*
 * Runs the per-element design checks over a finished structural analysis and keeps one result per
 * model view and revision. `Of` either returns the cached run or builds a new one, and `Compute`
 * then fills the lists in a fixed order: bars first, then surfaces (walls, and concrete slabs and
 * walls). A `CommandException` in either pass becomes a note and does not stop the other pass.
 * Material lookups, the whole-member lengths and the shell stiffness matrices are memoised in
 * instance fields that both passes share. The JSON methods only read the finished `Members`,
 * `Surfaces`, `Walls` and `Notes` lists, filtering them by material, storey or id.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using static Zensaren.Analysis.Combinations;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Analysis.Seismic;
using Zensaren.Analysis.Solver;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Design;

/// <summary>The per-element checks of the analysis, once per document revision — what `analysis.checks`
/// (and `analysis.reinforcement`) read, without taking the analysis again. One bar (member) or slab is
/// one item: its governing combination, utilisation, the listed checks, and — per material — the
/// reinforcement a concrete one needs and the one provided (its bar run's type when it has one).
///
/// Indicative: every section and bar is read one way of the Eurocode's n.d.p. — the engineer's pick
/// to sign.</summary>
public sealed class DesignRun
{
    /// <summary>
    /// The note a steel bar gets when its section has properties but its material has no fy. That
    /// bar is still listed, with an empty check list.
    /// </summary>
    public const string NoFy = "No fy: add Yield strength fy (MPa) in Manage → Materials → Data, or name its grade in the material's name (S235, S355): not checked.";
    /// <summary>
    /// The note a rectangular concrete bar gets when its material has no fck. Like the steel case,
    /// the bar is listed with no checks.
    /// </summary>
    public const string NoFck = "No fck: add Compressive strength (MPa) in Manage → Materials → Data, or name its class in the material's name (C25/30): not checked.";

    /// <summary>
    /// Weakly keyed by the model view object, so an entry lives only while that view is reachable.
    /// Each entry stores the revision it was computed at, so a later edit of the same view is
    /// detected and the checks are rebuilt.
    /// </summary>
    private static readonly ConditionalWeakTable<IModelView, Hit> Cache = new();

    /// <summary>
    /// Serves the cached run while the view's revision is unchanged. Otherwise it takes the
    /// analysis for the query, computes every check, and stores the result under the view. Callers
    /// on the same revision share one instance and its lists.
    /// </summary>
    public static DesignRun Of(IQueryContext q)
    {
        var m = q.Model;
        // The view being known is not enough: an entry from an older revision falls through to a
        // full recompute.
        if (Cache.TryGetValue(m, out var hit) && hit.Revision == m.Revision) return hit.Run;
        var R = new DesignRun { Run = AnalysisRun.For(q) };
        R.Compute(q.Model);
        // AddOrUpdate rather than Add, because a stale entry for this same view may already be in
        // the table.
        Cache.AddOrUpdate(m, new Hit(m.Revision, R));
        return R;
    }

    /// <summary>The analysis run the checks read.</summary>
    public required AnalysisRun Run { get; init; }

    /// <summary>True when the structure ran, there are ULS combinations, and there is something to check.</summary>
    public bool Ok { get; private set; }

    /// <summary>Milliseconds — the cost of these checks over the analysis itself.</summary>
    public double Ms { get; private set; }

    /// <summary>
    /// Filled only by `Compute`. All four stay empty except `Notes` when the analysis failed or had
    /// no ULS combination.
    /// </summary>
    public List<MemberDesign> Members { get; } = [];
    public List<SurfaceDesign> Surfaces { get; } = [];
    public List<WallDesign> Walls { get; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>
    /// Set once `Run.PrepareLengths` has been called. The model-wide αcr preparation then runs at
    /// most once, on the first bar that asks for αcr lengths, and not at all when none does.
    /// </summary>
    private bool _prepared;
    /// <summary>
    /// Built lazily: the summed length of all analysis bars that share a source element. For
    /// example, a column split into bars of 3.0 m and 0.5 m gives 3.5 m for both of them;
    /// `AlphaLengths` receives this value as the whole length.
    /// </summary>
    private Dictionary<string, double>? _whole;
    /// <summary>
    /// Material resolutions keyed by material id, shared by the bar and surface passes so that each
    /// id is resolved only once per run.
    /// </summary>
    private readonly Dictionary<string, (StructuralMaterial Material, Entity Entity)?> _materials = [];

    /// <summary>The element stiffness matrices of the shell problem, once per surface: the wall cuts'
    /// forces re-read every surface's stiffness at every result case.</summary>
    private readonly Dictionary<(FrameProblem, int), double[]> _k = new(ReferenceEqualityComparerTuple.Instance);

    /// <summary>
    /// A null id gives null, and every caller skips that element. Otherwise the material entity and
    /// its structural reading are resolved on first use and returned from the dictionary
    /// afterwards.
    /// </summary>
    private (StructuralMaterial, Entity)? MaterialOf(IModelView m, string? id)
    {
        if (id is null) return null;
        if (_materials.TryGetValue(id, out var hit)) return hit;
        var e = StructuralMaterials.EntityOf(m, id);
        return _materials[id] = (StructuralMaterials.Of(m, e), e);
    }

    /// <summary>
    /// Ends with a single note and `Ok` false when the analysis failed or has no ULS combination.
    /// Otherwise it sets `Ok`, reads the project settings, runs the bar pass and then the shell
    /// pass, and times only its own work.
    /// </summary>
    private void Compute(IModelView m)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var run = Run;
        if (!run.Ok) { Notes.Add("The analysis did not run: analysis.run says why."); return; }
        // Only ultimate combinations are checked here. A model that has only serviceability
        // combinations therefore has nothing to do.
        if (!run.Combinations.Any(c => UserCombinations.Ultimate(c.Kind)))
        { Notes.Add("There are no ULS combinations: nothing to check."); return; }
        Ok = true;
        Notes.Add("Indicative checks (docs/plan-fem.md §12): the Eurocodes' recommended values (kept by the Romanian annexes where Zensaren could read them) and CR 6-2013; the signed design remains the engineer's.");
        var project = DesignSettings.Project(m);
        // This must come before `Bars`: the timber branch reads `Run.SnowDuration` when it appends
        // its kmod note.
        Run.SnowDuration = DesignSettings.Choice(project, "snowDuration", DesignSettings.SnowDurations);
        // Only `CommandException` is caught, and its message becomes a note, so shells are still
        // checked after a bar failure. Any other exception propagates out of `Of`.
        try { Bars(m, project); }
        catch (CommandException e) { Notes.Add(e.Message); }
        try { Shells(m, project); }
        catch (CommandException e) { Notes.Add(e.Message); }
        Ms = clock.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// How one end of a bar behaves for buckling. `factor` reads it to pick k, and the cantilever
    /// test reads it to detect a free end.
    /// </summary>
    private enum End { Free, Fixed, Pinned, Joined }

    /// <summary>One bar: its checks, governing combination, and its reinforcement need and provision.</summary>
    private void Bars(IModelView m, System.Text.Json.Nodes.JsonObject project)
    {
        // One string passed by ref to the shear-modulus lookup of every steel bar, so whatever one
        // call records carries over to the next bar.
        string? shearNote = null;
        var sp = Run.Problem;
        var p = sp.Problem;
        var members = sp.Members;
        // How many bars meet at each node: only a single bar's clear end can be a buckling system's end.
        var at = new Dictionary<int, int>();
        // Each bar adds one to both of its end nodes. A node where a column meets a beam counts 2,
        // so neither bar's end there is Free.
        foreach (var e in members) { at[e.I] = at.GetValueOrDefault(e.I) + 1; at[e.J] = at.GetValueOrDefault(e.J) + 1; }
        // An end on any shell node counts as Joined, so a bar that ends on a wall or slab is never
        // treated as a cantilever end.
        var shellNodes = p.Shells.SelectMany(s => s.Nodes).ToHashSet();
        // The slabs' nodes: a beam they join at both ends is laterally restrained by them.
        var slabNodes = sp.Model.Shells.Where(s => s.Source.Kind == "slab").SelectMany(s => s.Nodes).ToHashSet();
        // A bar's end: a support is Fixed when it holds all three rotations, else Pinned; a released end
        // is Pinned; a node another bar or a surface also meets is Joined; else the bar's end is Free.
        End end(int node, bool released)
        {
            if (released) return End.Pinned;
            // The release is tested before the support, so an end released about that rotation
            // stays Pinned even on a fully fixed support. A support that holds only translations
            // is Pinned.
            if (p.Held[node] is { } held) return held[3] && held[4] && held[5] ? End.Fixed : End.Pinned;
            return at.GetValueOrDefault(node) > 1 || shellNodes.Contains(node) ? End.Joined : End.Free;
        }
        // The buckling factor about one axis (rotation 5: strong, 4: weak) from the bar's two ends.
        (double K, string How) factor(FrameElement e, int r)
        {
            // The same rotation index picks both the release and the axis: 5 gives the strong-axis
            // factor, 4 the weak-axis factor.
            var a = end(e.I, e.ReleaseI[r]);
            var b = end(e.J, e.ReleaseJ[r]);
            // Free is tested first, so a bar with one free end takes k = 2.0 even when its other
            // end is fixed. Worked example: a fixed base with a joined head gives 0.85, and two
            // joined ends give 1.0.
            if (a == End.Free || b == End.Free) return (2, "a cantilever (one end free): k = 2.0");
            if (a == End.Fixed && b == End.Fixed) return (0.7, "fixed at both ends: k = 0.7");
            if (a == End.Fixed || b == End.Fixed) return (0.85, "fixed at one end: k = 0.85");
            return (1, "k = 1.0 (ends joined or pinned)");
        }
        // The project's service class, defaulting to 1. A timber element can override it with its
        // own setting.
        var service = (int)DesignSettings.Num(project, "serviceClass").GetValueOrDefault(1);
        var values = Values(project);
        var notices = new HashSet<string>();
        var alphaCount = 0;
        // The loop index ties together `members`, `sp.Frames` and `Run.MemberForces(o)`, so the
        // three lists are read in parallel. The shorter of the first two bounds the loop.
        for (var o = 0; o < members.Count && o < sp.Frames.Count; o++)
        {
            var e = members[o];
            var frame = sp.Frames[o];
            var fm = frame.Source;
            var own = DesignSettings.Element(m, fm.SourceId);
            var material = MaterialOf(m, fm.MaterialId);
            var notes = new List<string>();
            var storey = fm.StoreyId ?? Spatial.StoreyOf(m, fm.SourceId)?.Id;
            // A bar whose material cannot be resolved is skipped silently: it is neither listed
            // nor named in the summary note.
            if (material is not { } mm) continue;
            var mat = mm.Item1;
            var matKind = mat.Kind;
            // Any other material kind is collected by name for the one summary note after the
            // loop, and the bar is left out of `Members`.
            if (matKind is not ("steel" or "concrete" or "timber"))
            {
                notices.Add($"{fm.Name} ({mat.Name})");
                continue;
            }
            var sets = Run.MemberForces(o);
            var l = e.L;
            var dir = (e.Pj - e.Pi).Normalized();
            // A bar is vertical when its axis lies within 45° of Z, that is |dz| > √0.5 ≈ 0.707.
            var vertical = Math.Abs(dir.Z) > Math.Sqrt(0.5);
            var (ky, kyH) = factor(e, 5);
            var (kz, kzH) = factor(e, 4);
            // A given buckling factor is the user's to take at face value.
            if (DesignSettings.Num(own, "ky") is { } kyGiven) { kyH = "k given"; ky = kyGiven; }
            if (DesignSettings.Num(own, "kz") is { } kzGiven) { kzH = "k given"; kz = kzGiven; }
            // Worked example: k = 0.85 and L = 3.2 m give lcrY = 2.72 m unless the element gives
            // `lcrY` itself.
            var lcrY = DesignSettings.Num(own, "lcrY") ?? ky * l;
            var lcrZ = DesignSettings.Num(own, "lcrZ") ?? kz * l;
            // The test uses no releases, so only geometry decides: an end that no other bar,
            // surface or support meets makes the bar a cantilever.
            var cantilever = end(e.I, false) == End.Free || end(e.J, false) == End.Free;
            // The frame's node ids are tested here, not the element's. A non-vertical bar whose
            // two ends both lie on slab nodes counts as restrained by the slab.
            var orthogonal = !vertical && slabNodes.Contains(frame.I) && slabNodes.Contains(frame.J);
            // The lateral-torsional length is the element's given value, else 0 under a slab, else
            // the whole bar length.
            var llt = DesignSettings.Num(own, "llt") ?? (orthogonal ? 0 : l);
            var ds = $"Buckling lengths: strong axis {Checks.F(lcrY, "0.##")} m ({kyH}), weak axis {Checks.F(lcrZ, "0.##")} m ({kzH}); a braced frame assumed (a sway frame's k > 1 is the user's to give).";
            var alpha = DesignSettings.FromAlpha(project, own) && (matKind is "steel" or "timber" or "concrete");
            IReadOnlyDictionary<string, SetLengths>? lengths = null;
            if (alpha)
            {
                // The αcr search runs once for the whole model; the whole-member length groups the bars
                // by their frame's source element.
                if (!_prepared) { Run.PrepareLengths(); _prepared = true; }
                _whole ??= members.Select((x, i) => (Element: x, Index: i))
                    .GroupBy(t => sp.Frames[t.Index].Source.SourceId)
                    .ToDictionary(g => g.Key, g => g.Sum(t => t.Element.L));
                // A bar whose source id is missing from the map falls back to its own length.
                lengths = AlphaLengths(o, e, l, _whole.GetValueOrDefault(fm.SourceId, l), ky, kz, kyH, kzH, own, sets);
                // This counts the bars that asked for αcr lengths; `AlphaNote` quotes the count
                // afterwards.
                alphaCount++;
            }
            if (orthogonal && DesignSettings.Num(own, "llt") is null)
                notes.Add("Laterally restrained by the slab it carries: no lateral torsional buckling.");
            SectionShape shape = fm.Section.Shape;
            Required? required = null;
            List<Check> checks;
            switch (matKind)
            {
                case "steel":
                {
                    var props = SectionProperties.Of(shape);
                    // The order matters. Properties present without fy gives the specific `NoFy`
                    // note; missing properties or a missing E gives the general note. Both leave
                    // the check list empty.
                    if (props is not null && mat.Fy is null) { notes.Add(NoFy); checks = []; break; }
                    if (props is null || mat.Fy is not { } fy || mat.E is not { } ew)
                    { notes.Add("No fy or no section properties: not checked."); checks = []; break; }
                    // The γM factors fall back to 1.0, 1.0 and 1.25 when the project sets none.
                    // `BySet` carries the per-combination αcr lengths, or null when αcr was not
                    // asked for.
                    var steel = new SteelMember(shape, props, fy.Value, ew.Value, l, lcrY, lcrZ, llt)
                    {
                        G = StructuralMaterials.ShearModulus(mat, ew.Value, ref shearNote),
                        LengthsSource = ds,
                        Method = DesignSettings.Choice(project, "steelInteraction", DesignSettings.SteelMethods),
                        GammaM0 = DesignSettings.Num(project, "gammaM0") ?? 1,
                        GammaM1 = DesignSettings.Num(project, "gammaM1") ?? 1,
                        GammaM2 = DesignSettings.Num(project, "gammaM2") ?? 1.25,
                        BySet = lengths,
                    };
                    checks = SteelDesign.Check(steel, sets);
                    break;
                }
                case "concrete":
                {
                    // Only rectangular concrete sections are checked. Any other shape gets a note
                    // naming its kind and an empty check list.
                    if (shape.Kind != "rectangle")
                    {
                        notes.Add($"A „{shape.Kind}” concrete section: only rectangles are checked.");
                        checks = [];
                        break;
                    }
                    if (mat.Fc is not { } fc) { notes.Add(NoFck); checks = []; break; }
                    // The project's concrete values with fck taken from this material; `Values`
                    // never sets fck from the project.
                    var v = values with { Fck = fc.Value };
                    // A bar counts as a column either by its kind or by being vertical, so an
                    // inclined bar of kind column is still one.
                    var column = fm.Kind == "column" || vertical;
                    // Gives the structural system's label and its K factor for this beam.
                    var (system, kSystem) = SystemOf(own, o, e, cantilever, members);
                    var rc = new ConcreteMember(shape.Width, shape.Depth, l, column, v, lcrY, lcrZ, kSystem, system);
                    rc.LengthsSource = ds;
                    // The provided stirrups are always passed on. Bar area is passed only for
                    // columns, so a beam's type-level bars are ignored.
                    var (stirrups, bars) = Provided(m, fm.SourceId, l);
                    rc = rc with
                    {
                        ProvidedStirrups = stirrups,
                        ProvidedBars = column ? bars : null,
                    };
                    (checks, required) = ConcreteMembers.Check(rc, sets);
                    break;
                }
                default:
                {
                    if (shape.Kind != "rectangle")
                    {
                        notes.Add($"A „{shape.Kind}” timber section: only rectangles are checked.");
                        checks = [];
                        break;
                    }
                    // The strength class comes from the material's grade text. Without one the bar
                    // is listed but not checked.
                    var timberClass = TimberDesign.Find(mat.Grade);
                    if (timberClass is null) { notes.Add("No strength class (C24, GL24h…) in the material's name: not checked."); checks = []; break; }
                    // The element's own service class wins over the project's. It also selects
                    // kdef for the final deflections below.
                    var serviceClass = (int)(DesignSettings.Num(own, "serviceClass") ?? service);
                    var lltGiven = DesignSettings.Num(own, "llt");
                    // Under a restraining slab with no given llt the length is 0. Otherwise
                    // whatever was given is passed through, which may be null.
                    var timber = new TimberMember(shape.Width, shape.Depth, l, timberClass, serviceClass, lcrY, lcrZ,
                        orthogonal && lltGiven is null ? 0d : lltGiven)
                    { LengthsSource = ds, Cantilever = cantilever, BySet = lengths };
                    // The deflection limits: the element's own, else the project's, else EN 1995-1-1's defaults.
                    timber.InstLimit = DesignSettings.Num(own, "timberInst") ?? DesignSettings.Num(project, "timberInst") ?? 300;
                    // The final-deflection limit follows the same element, project, default order
                    // as the instantaneous one above.
                    timber.FinLimit = DesignSettings.Num(own, "timberFin") ?? DesignSettings.Num(project, "timberFin") ?? 250;
                    checks = TimberDesign.Check(timber, sets);
                    // kmod by the snow action's duration (EN 1995-1-1 Table 2.2): a project choice.
                    var snow = Run.SnowDuration;
                    // The snow-duration sentence is appended only to checks whose note mentions
                    // kmod; every other check passes through unchanged.
                    checks = checks.Select(c => c.Note is null || !c.Note.Contains("kmod") ? c : c with
                    {
                        Note = c.Note + " Snow taken as a " + snow + "-term action (EN 1995-1-1 Table 2.2; the project's choice, analysis.setDesign snowDuration).",
                    }).ToList();
                    // Keeps the note already added about slab restraint consistent: without a
                    // given llt, a slab-restrained bar has no lateral-torsional check at all.
                    if (orthogonal && lltGiven is null)
                        checks.RemoveAll(x => x.Key == "timber.ltb");
                    // The deflection check is always appended. It is built from every
                    // characteristic combination's deflections, using the kdef of the chosen
                    // service class.
                    checks.Add(TimberDesign.Deflection(timber, TimberDeflections(o, TimberDesign.Kdef(serviceClass))));
                    break;
                }
            }
            var isConcrete = matKind == "concrete";
            // The combination whose lengths are shown is the buckling check's own when there is
            // one. Otherwise it is the non-seismic set with the largest compression, or the first
            // set when all are seismic, or null when there are no sets.
            var showKey = checks.FirstOrDefault(c => c.Key is "steel.buckling" or "timber.buckling")?.Combination
                ?? (sets.Count > 0 ? sets.Where(x => !x.Seismic).DefaultIfEmpty(sets[0]).MaxBy(x => x.Compression)!.Key : null);
            // The αcr lengths of that combination, or null when αcr was not asked for or gives
            // none for it.
            var shown = lengths is not null && showKey is not null && lengths.TryGetValue(showKey, out var sl) ? sl : null;
            // A concrete bar only reports its αcr lengths; its checks above were built with k·L.
            if (isConcrete && shown is not null && (shown.Y.FromAlpha ?? shown.Z.FromAlpha) is not null)
                notes.Add($"From αcr (shown only, not used): l0 {(shown.Y.FromAlpha is { } ay ? Checks.F(ay, "0.##") + " m" : "–")} about the strong axis, {(shown.Z.FromAlpha is { } az ? Checks.F(az, "0.##") + " m" : "–")} about the weak one, under „{sets.First(x => x.Key == showKey).Name}”: the analysis' EI is uncracked, and EN 1992-1-1 5.8.3.2 gives l0 by its own formulae (the checks keep k·L).");
            // The label reads "given" whenever an lcr was given, whatever k says. A concrete bar's
            // shown αcr set is rewrapped by `Informed` so that its used length stays k·L.
            Members.Add(new MemberDesign(o, e.Id, fm.SourceId, fm.Name, matKind, mat.Grade, fm.Kind,
                storey, checks, required, notes)
            {
                Lengths = new LengthsInfo(lcrY, lcrZ,
                    DesignSettings.Num(own, "lcrY") is not null ? "given" : kyH,
                    DesignSettings.Num(own, "lcrZ") is not null ? "given" : kzH,
                    lengths is not null, isConcrete && lengths is not null,
                    isConcrete ? (shown is null ? null : new SetLengths(Informed(shown.Y, lcrY), Informed(shown.Z, lcrZ), shown.Text)) : shown,
                    shown is not null ? showKey : null,
                    shown is not null ? sets.First(x => x.Key == showKey).Name : null),
            });
        }
        // This must follow the loop, because its wording depends on the `Lengths` already stored
        // on `Members`.
        Sway(sp);
        if (alphaCount > 0) AlphaNote(alphaCount);
        // The second-order note is added only when at least one steel bar was listed.
        if (Members.Any(x => x.Material == "steel")) SecondOrderNote();
        // At most eight unchecked names are listed; an ellipsis marks the rest.
        if (notices.Count > 0) Notes.Add($"Not checked (a material Zensaren has no rules for): {string.Join(", ", notices.Take(8))}{(notices.Count > 8 ? "…" : "")}.");
    }

    // A concrete member's αcr reading is shown only: its checks keep k·L.
    private static UsedLength Informed(UsedLength u, double kL) => new(kL, "k",
        "EN 1992-1-1 5.8.3.2: l0 by its own rules; the αcr one shown only", u.FromAlpha, u.Alpha, u.Mode);

    // Per ULS set, each axis's buckling length from that combination's αcr reading of this member;
    // the seismic sets have none of their own.
    private Dictionary<string, SetLengths> AlphaLengths(int k, FrameElement e, double l,
        double whole, double ky, double kz, string hy, string hz, System.Text.Json.Nodes.JsonObject own, List<ForceSet> sets)
    {
        // A length from αcr shows the rule's own text, a given one shows "given", and any other
        // source is prefixed "k·L:".
        static string Said(UsedLength u) => u.Source switch { "alpha" => u.How, "given" => "given", _ => "k·L: " + u.How };
        var lcrY = DesignSettings.Num(own, "lcrY");
        var lcrZ = DesignSettings.Num(own, "lcrZ");
        var secondOrder = Run.Problem.Settings.SecondOrder;
        var result = new Dictionary<string, SetLengths>();
        foreach (var set in sets)
        {
            // Seismic sets read no αcr row. A row shorter than the member index also leaves `mine`
            // null, and the combination is then said to have no buckling of its own.
            var row = set.Seismic ? null : Run.MemberLengths(set.Key);
            var mine = row is not null && k < row.Length ? row[k] : null;
            var why = set.Seismic ? "the seismic bounds have no buckling of their own"
                : mine is null ? "the combination has no buckling of its own" : mine.Why;
            // Both axes go through the same rule, with the whole-member length, k·L, any given
            // length, this combination's αcr reading and the second-order flag.
            var sy = BucklingLengthRule.Choose(whole, ky * l, lcrY, mine?.Y, secondOrder, why);
            var sz = BucklingLengthRule.Choose(whole, kz * l, lcrZ, mine?.Z, secondOrder, why);
            var text = $"Buckling lengths (from αcr asked, docs/plan-fem.md §14.24): strong axis {Checks.F(sy.Lcr, "0.##")} m ({Said(sy)}), weak axis {Checks.F(sz.Lcr, "0.##")} m ({Said(sz)}); k·L {Checks.F(ky * l, "0.##")} m ({hy}) and {Checks.F(kz * l, "0.##")} m ({hz}).";
            result[set.Key] = new SetLengths(sy, sz, text);
        }
        // One entry per set key, seismic sets included, so a lookup by the governing combination's
        // key finds its lengths.
        return result;
    }

    /// <summary>
    /// Gives one of two notes. With P-Δ on, the members keep k·L, with a reminder about
    /// imperfections when those are off. Otherwise the note explains how the αcr lengths were
    /// found.
    /// </summary>
    private void AlphaNote(int count)
    {
        var settings = Run.Problem.Settings;
        if (settings.SecondOrder)
        {
            Notes.Add($"Buckling lengths from αcr asked ({count} member{(count == 1 ? "" : "s")}), but second order (P-Δ) is on: the sway effects are in the forces, so the members keep their non-sway lengths k·L (EN 1993-1-1 5.2.2(3)b){(settings.Imperfections ? "" : "; turn the global imperfections on (analysis.setOptions imperfections) for 5.2.2(3)b to hold")}.");
            return;
        }
        Notes.Add($"Buckling lengths from αcr ({count} member{(count == 1 ? "" : "s")}; EN 1993-1-1 5.2.2(3)c, 5.2.2(8)): Lcr = π √(EI/(αcr NEd)) of each ultimate combination's lowest global buckling mode that bends the member about that axis (its mean squared slope at least {Checks.F(0.1, "0.##")} of the frame's, its compression at least {Checks.F(0.05, "0.##")} of the most compressed member's that the mode bends), never under k·L; the sway effects are in the members' checks, the forces stay first order: the beams' and the connections' sway moments are not amplified by them (5.2.2(5B) or P-Δ for that). Concrete members show theirs only.");
    }

    // A frame with columns and neither a wall nor a diagonal brace along X or Y looks unbraced that way.
    private void Sway(StructuralProblem sp)
    {
        // Runs only when the model has at least one near-vertical bar, meaning |dz| > 0.97, within
        // about 14° of vertical.
        var directions = sp.Members.Select(e => (e.Pj - e.Pi).Normalized()).ToList();
        if (!directions.Any(d => Math.Abs(d.Z) > 0.97)) return;
        var open = new List<string>();
        void Axis(string name, Vec3 v)
        {
            // A wall counts for an axis when its plan line, taken from first to last point, lies
            // within 45° of that axis.
            var inPlane = sp.Model.Shells.Any(s => s.Source.Kind == "wall" && s.Source.Line is { Count: >= 2 } line
                && Math.Abs(Vec2.Dot((line[line.Count - 1] - line[0]).Normalized(), new Vec2(v.X, v.Y))) > Math.Cos(Math.PI / 4));
            // A brace is an inclined bar, with 0.2 < |dz| < 0.97, whose unnormalised plan
            // projection has a component above 0.5 along the axis. Example: a bar at 45° in the XZ
            // plane has (0.707, 0, 0.707) and braces X but not Y.
            var diagonal = directions.Any(d => Math.Abs(d.Z) > 0.2 && Math.Abs(d.Z) < 0.97
                && Math.Abs(Vec3.Dot(new Vec3(d.X, d.Y, 0), v)) > 0.5);
            if (inPlane || diagonal) return;
            open.Add(name);
        }
        Axis("X", new Vec3(1, 0, 0));
        Axis("Y", new Vec3(0, 1, 0));
        // The wording depends on whether any member took non-informative αcr lengths, which would
        // already include the sway modes.
        if (open.Count > 0)
            Notes.Add(Members.Any(x => x.Lengths?.FromAlpha == true && !x.Lengths.Informative)
                ? $"No wall or bracing along {string.Join(" and ", open)}: the frame looks unbraced (sway) that way; the members with their lengths from αcr take the sway modes (§14.24), the others assume a braced frame (k > 1 theirs to give, analysis.setDesign)."
                : $"No wall or bracing along {string.Join(" and ", open)}: the frame looks unbraced (sway) that way. The buckling lengths assume a braced frame; give the columns' own (k > 1, analysis.setDesign ky / kz or lcrY / lcrZ).");
    }

    // The second-order hint: with P-Δ on, what the steel forces hold; else the heaviest combination's
    // αcr from analysis.buckling, below 10 (EN 1993-1-1 5.2.1(3)) a notice that second order must be taken.
    private void SecondOrderNote()
    {
        // With P-Δ on, only the imperfections setting changes the wording, and no αcr is looked
        // up.
        if (Run.Problem.Settings.SecondOrder)
        {
            Notes.Add(Run.Problem.Settings.Imperfections
                ? "Second order (P-Δ) on, with the global sway imperfections (EN 1993-1-1 5.3.2, ±X and ±Y): the steel members' forces are second order; their own buckling (6.3.1) stays with their buckling lengths."
                : "Second order (P-Δ) on: the steel members' forces are second order; their own buckling (EN 1993-1-1 6.3.1) stays with their buckling lengths; the global imperfections (5.3.2) are off (analysis.setOptions imperfections).");
            return;
        }
        (Combination, double, bool)? heaviest;
        // A failing buckling lookup just leaves the note out; it does not fail the whole run.
        try { heaviest = Run.HeaviestGlobal(); } catch (CommandException) { return; }
        // No note at αcr ≥ 10. Example: αcr = 6.4 under one combination produces the notice, while
        // 12 produces nothing.
        if (heaviest is not { } h || h.Item2 >= 10) return;
        var (c, a, atLeast) = h;
        Notes.Add($"EN 1993-1-1 5.2.1(3): αcr {(atLeast ? "≥ " : "= ")}{a:0.##} under „{c.Name}”, below 10: second-order effects must be taken (analysis.setOptions secondOrder, or the sway effects × 1/(1 − 1/αcr) when αcr ≥ 3); analysis.buckling gives every combination's.");
    }

    // The concrete and reinforcement values: the project's, else the defaults.
    private static ConcreteValues Values(System.Text.Json.Nodes.JsonObject project)
    {
        // The defaults in SI units. Each value in the with block keeps its default when the
        // project sets none. Fck is left out here because the callers set it from the material.
        var d = new ConcreteValues(25e6, 500e6, 0.03, 0.016, 0.008, 1.5, 1.15, 1);
        return d with
        {
            Fyk = DesignSettings.Num(project, "fyk") ?? d.Fyk,
            Cover = DesignSettings.Num(project, "cover") ?? d.Cover,
            Bar = DesignSettings.Num(project, "bar") ?? d.Bar,
            Stirrup = DesignSettings.Num(project, "stirrup") ?? d.Stirrup,
            GammaC = DesignSettings.Num(project, "gammaC") ?? d.GammaC,
            GammaS = DesignSettings.Num(project, "gammaS") ?? d.GammaS,
            AlphaCc = DesignSettings.Num(project, "alphaCc") ?? d.AlphaCc,
        };
    }

    // A concrete beam's structural system (EN 1992-1-1 7.4.2 Table 7.4N's K): the user's, a cantilever,
    // else by how many of its ends continue collinearly into another bar.
    private static (string, double) SystemOf(System.Text.Json.Nodes.JsonObject? own, int k, FrameElement e, bool cantilever, List<FrameElement> members)
    {
        // A system name stored on the element wins, and it is mapped through `SystemNamed`. A
        // cantilever is tested next.
        var given = (string?)own?["system"];
        if (given is not null) return SystemNamed(given);
        if (cantilever) return SystemNamed("cantilever");
        var dir = (e.Pj - e.Pi).Normalized();
        // An end continues when it is not released about rotation 5 and another bar meets that
        // node nearly collinear, with |cos| > 0.9, within about 26°.
        bool continues(int node, bool released) => !released && members
            .Where((x, i) => i != k && (x.I == node || x.J == node))
            .Any(x => Math.Abs(Vec3.Dot((x.Pj - x.Pi).Normalized(), dir)) > 0.9);
        // Worked example: continuous at both ends gives interior, K 1.5; at one end gives end
        // span, K 1.3; at neither gives simply supported, K 1.
        var count = (continues(e.I, e.ReleaseI[5]) ? 1 : 0) + (continues(e.J, e.ReleaseJ[5]) ? 1 : 0);
        return SystemNamed(count == 2 ? "interior" : count == 1 ? "end" : "simple");
    }

    /// <summary>
    /// Any string not listed, including an unknown user value, falls to simply supported with K 1.
    /// </summary>
    internal static (string, double) SystemNamed(string s) => s switch
    {
        "cantilever" => ("cantilever", 0.4),
        "end" => ("end span of a continuous beam", 1.3),
        "interior" => ("interior span", 1.5),
        "flat" => ("flat slab", 1.2),
        _ => ("simply supported", 1),
    };

    // The reinforcement its type provides: the stirrup zones along the bar and a column's bar area.
    private static (IReadOnlyList<StirrupZone>?, double?) Provided(IModelView m, string sourceId, double l)
    {
        // Provision is read from the element's type, found through its type relation. An element
        // without a type provides nothing.
        var type = m.RelatingOf(sourceId, "IfcRelDefinesByType");
        if (type is null) return (null, null);
        IReadOnlyList<StirrupZone>? stirrups = null;
        double? bars = null;
        if (type.Attrs["stirrups"] is System.Text.Json.Nodes.JsonObject s && StirrupLayout.From(s) is { Enabled: true } layout)
            stirrups = layout.Along(l).Where(z => z.Item3 > 0).Select(z => new StirrupZone(z.Item1, z.Item2, layout.AswS(z.Item3))).ToList();
        if (type.Attrs["bars"] is System.Text.Json.Nodes.JsonObject b && ColumnBarLayout.From(b) is { Enabled: true } barLayout)
            bars = barLayout.Area;
        // An empty zone list becomes null, so "no stirrups" has a single representation.
        return (stirrups is { Count: > 0 } ? stirrups : null, bars);
    }

    // Every characteristic combination's instantaneous and final deflections along the member
    // (EN 1995-1-1 2.3.2.2: the creep share kdef·ψ2 of each case).
    private List<(string, string, double[], double[])> TimberDeflections(int member, double kdef)
    {
        // Each combination gives two 21-point lines along the member. inst sums factor·w; fin adds
        // kdef·ψ2·w to each term, with ψ2 taken as 1 for permanent cases. Example: kdef 0.6, ψ2
        // 0.3, factor 1, w 10 mm gives inst 10 and fin 11.8.
        var byCase = Run.MemberCaseDeflections(member);
        var result = new List<(string, string, double[], double[])>();
        var cases = Run.Solution.Cases;
        foreach (var (key, name, terms) in Run.CharacteristicTerms())
        {
            var inst = new double[21];
            var fin = new double[21];
            foreach (var (index, factor) in terms)
            {
                var id = cases[index].Id;
                var loadCase = Run.Report.Cases.First(c => c.Id == id);
                // A permanent case creeps fully; a variable case creeps only by its
                // quasi-permanent share ψ2.
                var psi2 = loadCase.Permanent ? 1 : loadCase.Psi.Psi2;
                var w = byCase[id];
                for (var i = 0; i < 21; i++)
                {
                    inst[i] += factor * w[i];
                    fin[i] += factor * w[i] + kdef * psi2 * w[i];
                }
            }
            result.Add((key, name, inst, fin));
        }
        return result;
    }

    /// <summary>
    /// Splits shell elements into groups by their group name, where a missing group becomes "", and
    /// visits surfaces by ordinal name so the output order is stable.
    /// </summary>
    private void Shells(IModelView m, System.Text.Json.Nodes.JsonObject project)
    {
        var sp = Run.Problem;
        var p = sp.Problem;
        if (p.Shells.Count == 0) return;
        var byGroup = p.Shells.Select((s, i) => (s, i)).GroupBy(x => x.s.Group ?? "").ToDictionary(g => g.Key, g => g.Select(x => x.i).ToList());
        var values = Values(project);
        // The ULS sets, a parallel list of seismic flags, and the seismic run.
        var (sets, _, seismic, srun) = Run.UlsTerms();
        var keys = Run.ShellKeys();
        // Fetched once, on the first concrete surface, so a model without one never computes it.
        List<ShellForces[]>? nodal = null; // per set, indexed like the shell keys
        // All nodes of every slab's elements. A wall whose head cut touches one of them takes ρ =
        // 0.75.
        var slabTop = sp.Surfaces.Where(s => s.Value.Item3 == "slab").SelectMany(s => byGroup.GetValueOrDefault(s.Key) ?? [])
            .SelectMany(i => p.Shells[i].Nodes).ToHashSet();
        var seismicSettings = SeismicSettings.Of(m);
        foreach (var (g, info) in sp.Surfaces.OrderBy(x => x.Value.Item2, StringComparer.Ordinal))
        {
            // A surface with no shell elements in its group is skipped entirely.
            if (!byGroup.TryGetValue(g, out var shells)) continue;
            var surface = sp.Model.Shells.FirstOrDefault(s => s.Source.SourceId == info.Item1);
            if (MaterialOf(m, surface?.Source.MaterialId) is not { } mm) continue;
            var storey = surface?.Source.StoreyId ?? Spatial.StoreyOf(m, info.Item1)?.Id;
            // Every wall gets its own reading (checked when masonry); a concrete surface its reinforcement.
            if (info.Item3 == "wall") Walls.Add(Wall(m, project, g, info.Item1, info.Item2, mm, storey,
                shells, sets, seismic, srun, slabTop, seismicSettings));
            // A surface that is not concrete, or lacks fck, gets no reinforcement reading; a wall
            // is already recorded above.
            if (mm.Item1.Kind != "concrete" || mm.Item1.Fc is not { } fc) continue;
            nodal ??= Run.UlsShellNodal();
            Surfaces.Add(Reinforcement(g, info, values with { Fck = fc.Value }, storey,
                shells, keys, nodal, sets));
        }
    }

    // A shell's element stiffness, once per problem and shell.
    private double[] Stiffness(FrameProblem p, int s)
        => _k.TryGetValue((p, s), out var k) ? k : _k[(p, s)] = p.Shells[s].GlobalStiffness();

    // A wall's cuts at its foot, middle and head, each cut's forces at every result case summed per ULS
    // set, the seismic response added on top of the seismic sets; a masonry wall is then checked at them
    // (CR 6-2013), and the sets kept are the governing ones.
    private WallDesign Wall(IModelView m, System.Text.Json.Nodes.JsonObject project, string g, string sourceId,
        string name, (StructuralMaterial Material, Entity Entity) mm, string? storey,
        List<int> shells, List<(string, string, List<(int, double)>)> sets, List<bool> seismic,
        SeismicRun? srun, HashSet<int> slabTop, SeismicSettings settings)
    {
        // Four steps: cut the wall, sum each cut's forces per result case into every ULS set, add
        // the seismic envelope, then check masonry and keep only the governing sets.
        var p = Run.Problem.Problem;
        var first = p.Shells[shells[0]];
        // The first element's local x stands for the whole wall's direction and cut orientation.
        var lx = first.Ex;
        var cuts = WallForces.Cuts(p, shells, lx);
        var notes = new List<string>();
        // The wall's direction in plan: X, Y, or neither.
        var direction = Math.Abs(lx.X) >= Math.Cos(Math.PI / 6) ? "X" : Math.Abs(lx.Y) >= Math.Cos(Math.PI / 6) ? "Y" : "–";
        var allZ = shells.SelectMany(s => p.Shells[s].Nodes).Select(n => p.Nodes[n].Z).ToList();
        // Height is the span of all its nodes' Z values, not a storey height.
        var height = allZ.Max() - allZ.Min();
        // A wall with no foot cut gets length 0, and the masonry check then does not run.
        var length = cuts.FirstOrDefault(c => c.Where == "foot")?.Length ?? 0;
        // F[v][c] holds cut c's forces under result case v. The surface loads of each case are
        // summed per shell so that `WallForces.Of` can use them.
        WallSection[][] F = new WallSection[Run.ResultCount][];
        for (var v = 0; v < F.Length; v++)
        {
            var loads = Run.LoadsOf(v).Surface.GroupBy(x => x.Item1).ToDictionary(x => x.Key, x => x.Aggregate(Vec3.Zero, (a, b) => a + b.Item2));
            var u = Run.CaseAt(v).U;
            F[v] = cuts.Select(c => WallForces.Of(p, c, u, s => loads.GetValueOrDefault(s), s => Stiffness(p, s))).ToArray();
        }
        // The seismic response at each cut, combined over the modes.
        WallSection[]? sF = null;
        // The seismic envelope is computed only when a seismic problem exists and at least one set
        // is seismic. It is combined over the modes for each cut.
        if (srun?.Problem is { } sp2 && seismic.Any(x => x))
            sF = cuts.Select(c => WallSection.Of(srun.Combine(r => WallForces.Of(sp2, c, r.U, null, s => Stiffness(sp2, s)).ToArray()))).ToArray();
        var sets2 = new List<WallForceSet>();
        for (var si = 0; si < sets.Count; si++)
        {
            var sums = new WallSection[cuts.Count];
            foreach (var (v, coefficient) in sets[si].Item3)
                for (var ci = 0; ci < cuts.Count; ci++) sums[ci] += F[v][ci] * coefficient;
            if (seismic[si] && sF is not null)
            {
                // A key ending in '-' takes the seismic N with a minus sign, and the other
                // components add as magnitudes. Example: static N −200 with seismic 30 gives −170
                // for '+' and −230 for '-'; static M −40 with seismic 25 gives 65.
                var sign = sets[si].Item1.EndsWith('-') ? -1 : 1;
                for (var ci = 0; ci < cuts.Count; ci++)
                {
                    var a = sums[ci];
                    var b = sF[ci];
                    sums[ci] = new(a.N + sign * b.N, Math.Abs(a.V) + b.V, Math.Abs(a.M) + b.M, Math.Abs(a.MOut) + b.MOut, Math.Abs(a.VOut) + b.VOut);
                }
            }
            WallSection? At(string w) { var i = cuts.FindIndex(c => c.Where == w); return i < 0 ? null : sums[i]; }
            // A set is kept only when a foot cut exists; the middle and head cuts may be null.
            if (At("foot") is { } foot) sets2.Add(new WallForceSet(sets[si].Item1, sets[si].Item2, seismic[si], foot, At("middle"), At("head")));
        }
        MasonryWall? wall = null;
        var checks = new List<Check>();
        // Masonry is checked only with at least one set and a non-zero cut length. A masonry wall
        // failing either condition gets the note in the else branch.
        if (mm.Material.Kind == "masonry" && sets2.Count > 0 && length > 1e-6)
        {
            // The masonry group from the material's name and category, else clay units of group 1.
            var by = Masonry.GroupOf((mm.Entity.Name + " " + MaterialFields.Of(mm.Entity).Category).ToLowerInvariant()) ?? Masonry.Find("clay1");
            var z = Masonry.Of(MaterialFields.Of(mm.Entity), by, notes);
            var group = z.Of ?? by;
            var fk = group.Fm;
            // fvk0 in MPa: the project's value converted from Pa, else 0.15 for aac, 0.3 when fk ≥
            // 10 MPa, else 0.2.
            var fvk0 = DesignSettings.Num(project, "fvk0") is { } f ? f / 1e6 : group.Key == "aac" ? 0.15 : fk >= 10 ? 0.3 : 0.2;
            var gammaM = DesignSettings.Num(project, "gammaM") ?? 2.2;
            // The seismic γ drops only where ag ≤ 0.12. Example: γM 2.2 with no project override
            // gives 1.65; a missing ag or a larger one keeps γM.
            var gammaD = settings.Ag is { } ag && ag <= 0.12
                ? Math.Min(gammaM, DesignSettings.Num(project, "gammaMSeismic") ?? 1.65)
                : gammaM;
            // A slab on the wall's head restrains it: ρ = 0.75, else 1.0.
            var rho = (cuts.FirstOrDefault(c => c.Where == "head")?.Nodes ?? []).Any(slabTop.Contains) ? 0.75 : 1.0;
            // Strengths and stiffness are passed in MPa, so the Pa values are divided by 1e6.
            wall = new MasonryWall(length, first.Thickness, height, rho, z.Fk!.Value / 1e6, z.E!.Value / 1e6, z.Fb, fvk0, gammaM, gammaD);
            checks = MasonryDesign.Check(wall, sets2);
            notes.Add($"fk = {Checks.F(wall.Fk, "0.##")} MPa, E = {Checks.F(wall.E, "0")} MPa, fvk0 = {Checks.F(fvk0, "0.##")} MPa (CR 6 Table 4.5, indicative), γM = {Checks.F(gammaM, "0.##")}{(gammaD != gammaM ? " (" + Checks.F(gammaD, "0.##") + " seismic, ag ≤ 0.12 g: CR 6 2.4.2.3.1(2), analysis.setDesign gammaMSeismic)" : "")}.");
        }
        else if (mm.Material.Kind == "masonry") notes.Add("No cut through the wall's mesh: not checked.");
        // Keeps the sets with the largest foot N, |V| and |M|, plus every combination a check
        // names. `WallJson` picks the same three maxima, so its shown sets are always among those
        // kept.
        var keep = new HashSet<string>();
        if (sets2.Count > 0)
        {
            keep.Add(sets2.MaxBy(x => x.Foot.N)!.Key);
            keep.Add(sets2.MaxBy(x => Math.Abs(x.Foot.V))!.Key);
            keep.Add(sets2.MaxBy(x => Math.Abs(x.Foot.M))!.Key);
            foreach (var c in checks) if (c.Combination is not null) keep.Add(c.Combination);
        }
        return new WallDesign(g, sourceId, name, mm.Material.Kind, storey, direction, length, first.Thickness,
            height, sets2.Where(x => keep.Contains(x.Key)).ToList(), checks, wall, notes);
    }

    // A concrete surface's reinforcement per node and layer: Wood–Armer moments on a slab (with its shear
    // off the supports), n/2 ± m/z on a wall (with its compression), each floored by its minimum.
    private SurfaceDesign Reinforcement(string g, (string SourceId, string Name, string Kind, Vec3 Local) info,
        ConcreteValues c, string? storey, List<int> shells, (string Group, int Node)[] keys, List<ShellForces[]> nodal,
        List<(string Key, string Name, List<(int, double)> Terms)> sets)
    {
        // Each node's demand is enveloped over all sets per layer and then floored. Alongside, it
        // tracks the worst slab-shear or wall-compression ratio and the node and set where it
        // occurs.
        var p = Run.Problem.Problem;
        var d = p.Shells[shells[0]].Thickness;
        // The positions in `keys` that belong to this group. `nodal[s]` is indexed like `keys`, so
        // these positions read it directly.
        var mine = Enumerable.Range(0, keys.Length).Where(i => keys[i].Group == g).ToArray();
        var ids = mine.Select(i => keys[i].Node).ToArray();
        // Layers in order: x bottom, y bottom, x top, y top, matching the labels of the check
        // built below.
        var layers = Enumerable.Range(0, 4).Select(_ => new double[mine.Length]).ToArray();
        // The x layers use the outer lever arm; the y layers sit one bar further in.
        var z = d - c.Edge; var ze = d - c.Edge - c.Bar;
        var slab = info.Kind == "slab";
        // Example for a wall 0.2 m thick: 0.001·d = 2e-4 m²/m, which is 2 cm²/m.
        var minimum = slab ? ConcreteDesign.MinAs(1, z, c) : 0.001 * d;
        var limit = c.Fyd;
        double shear = 0; int secCol = -1, secSet = -1;
        double comp = 0; int compCol = -1, compSet = -1;
        // The supports: the bars' ends and the other surfaces' nodes — a slab hands its shear to them.
        var webs = p.Elements.SelectMany(e => new[] { e.I, e.J })
            .Concat(p.Shells.Where(x => x.Group != g).SelectMany(x => x.Nodes)).ToHashSet();
        for (var i = 0; i < mine.Length; i++)
        {
            for (var s = 0; s < nodal.Count; s++)
            {
                var sh = nodal[s][mine[i]];
                double[] need;
                if (slab)
                {
                    // The moments are negated before the Wood–Armer split. The four results feed
                    // layers 0 to 3 in the order above.
                    var (mA, mB, mC, mD) = ConcreteDesign.WoodArmer(-sh.Mx, -sh.My, -sh.Mxy);
                    need = [ConcreteDesign.Bending(mA, 1, z, c.Edge, c).Item1, ConcreteDesign.Bending(mB, 1, ze, c.Edge, c).Item1, ConcreteDesign.Bending(mC, 1, z, c.Edge, c).Item1, ConcreteDesign.Bending(mD, 1, ze, c.Edge, c).Item1];
                    // EN 1992-1-1 6.2.2: v = √(vx²+vy²) on a metre's strip against VRd,c.
                    var vv = Math.Sqrt(sh.Qx * sh.Qx + sh.Qy * sh.Qy);
                    // VRd,c uses the larger of the minimum and the x-direction demand as the
                    // tension steel.
                    var vrd = ConcreteDesign.VRdc(1, z, Math.Max(minimum, Math.Max(need[0], need[2])), c).Item1;
                    // Only nodes off the supports compete, and the highest vEd/VRd,c with its node
                    // and set is remembered.
                    if (!webs.Contains(ids[i]) && vv / vrd > shear) { shear = vv / vrd; secCol = i; secSet = s; }
                }
                else
                {
                    // The lever arm is at least half the thickness. Example: d 0.25 and edge 0.04
                    // give max(0.125, 0.17) = 0.17 m.
                    var w = Math.Max(0.5 * d, d - 2 * c.Edge);
                    // Per face n/2 ∓ m/w, divided by fyd and floored at 0. Example: n 200 kN/m and
                    // m 10 kNm/m with w 0.17 give 100 − 58.8 and 100 + 58.8 kN/m on the two faces.
                    need = [Math.Max(0, sh.Nx / 2 - sh.Mx / w) / limit, Math.Max(0, sh.Ny / 2 - sh.My / w) / limit, Math.Max(0, sh.Nx / 2 + sh.Mx / w) / limit, Math.Max(0, sh.Ny / 2 + sh.My / w) / limit];
                    // The elastic compression n/t + 6m/t² against fcd.
                    var sigma = Math.Max(-sh.Ny / d + 6 * Math.Abs(sh.My) / (d * d), -sh.Nx / d + 6 * Math.Abs(sh.Mx) / (d * d));
                    if (sigma / c.Fcd > comp) { comp = sigma / c.Fcd; compCol = i; compSet = s; }
                }
                // The envelope over all sets: each layer keeps its largest need seen so far.
                for (var k = 0; k < 4; k++) layers[k][i] = Math.Max(layers[k][i], need[k]);
            }
            for (var k = 0; k < 4; k++)
                layers[k][i] = Math.Max(layers[k][i], slab ? minimum : k % 2 == 1 ? minimum : Math.Max(0.25 * minimum, 0.0005 * d));
        }
        var checks = new List<Check>();
        // A group with no nodes reports 0 for every layer.
        var bars = layers.Select(x => x.Length == 0 ? 0 : x.Max()).ToArray();
        // Utilisation is the larger sum per direction over 0.04 Ac. Example: d 0.2 gives 80 cm²/m;
        // x bars of 6 + 4 give 0.125.
        var required = 0.04 * d;
        checks.Add(new Check("concrete.shellBars", slab ? "Slab reinforcement (Wood–Armer)" : "Wall reinforcement (simplified)",
            slab ? "SR EN 1992-1-1 6.1, 9.3.1.1" : "SR EN 1992-1-1 9.6",
            Math.Max(bars[0] + bars[2], bars[1] + bars[3]) / required,
            [new("as,x bottom", bars[0] * 1e4, "cm²/m"), new("as,y bottom", bars[1] * 1e4, "cm²/m"),
             new("as,x top", bars[2] * 1e4, "cm²/m"), new("as,y top", bars[3] * 1e4, "cm²/m"), new("as,min", minimum * 1e4, "cm²/m")],
            slab ? "Wood–Armer's moments at each node (the patch-recovered values), the rectangular block on a metre's strip; utilisation: the bars needed over 0.04 Ac." : "Each face's bars from n/2 ± m/z (n tension positive, z the bars' lever arm); bottom: the face away from the wall's normal; minimum 9.6.2 / 9.6.3.", true));
        // The set index is clamped to the last set before its key and name are read.
        if (slab && secCol >= 0)
            checks.Add(new("concrete.slabShear", "Slab shear without shear reinforcement", "SR EN 1992-1-1 6.2.2", shear,
                [new("vEd/VRd,c", shear, "")], "v = √(vx² + vy²) on a metre's strip, off the supports' lines (where the slab hands its shear to them); punching (6.4) not checked.", true)
            { Combination = sets[Math.Min(secSet, sets.Count - 1)].Key, CombinationName = sets[Math.Min(secSet, sets.Count - 1)].Name, X = 0 });
        if (!slab && compCol >= 0)
            checks.Add(new("concrete.wallCompression", "Wall compression", "SR EN 1992-1-1 6.1", comp,
                [new("σc/fcd", comp, "")], "Elastic stress n/t + 6m/t² against fcd; the wall's slenderness not taken.", true)
            { Combination = sets[Math.Min(compSet, sets.Count - 1)].Key, CombinationName = sets[Math.Min(compSet, sets.Count - 1)].Name });
        // The node ids and the enveloped layers stay aligned by position, so `LayerAt` can look a
        // node up by its index.
        return new SurfaceDesign(g, info.SourceId, info.Name, info.Kind, "concrete", storey, ids, layers, checks, []);
    }

    /// <summary>
    /// No governing check gives an empty object, so the key is always present in the JSON.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject Gov(Check? c) => c is null ? new() : new()
    {
        ["key"] = c.Key, ["name"] = c.Name, ["clause"] = c.Clause,
        ["combination"] = c.Combination, ["combinationName"] = c.CombinationName,
        ["utilisation"] = Math.Round(c.Utilisation, 4),
    };

    private static System.Text.Json.Nodes.JsonArray Strings(IEnumerable<string> xs)
        => new([.. xs.Select(x => (System.Text.Json.Nodes.JsonNode?)x)]);

    /// <summary>
    /// The ok flag tolerates 1.000000001 so that a rounding excess just above 1 still passes. Walls
    /// appear only when masonry, so any other material filter excludes every wall.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ChecksJson(string? material, string? storeyId) => new()
    {
        ["ok"] = Ok,
        ["indicative"] = true,
        ["ms"] = Math.Round(Ms, 1),
        ["members"] = new System.Text.Json.Nodes.JsonArray([.. Members
            .Where(x => (material is null || x.Material == material) && (storeyId is null || x.StoreyId == storeyId))
            .Select(x => new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = x.Id, ["sourceId"] = x.SourceId, ["name"] = x.Name,
                ["material"] = x.Material, ["grade"] = x.Grade, ["kind"] = x.Kind, ["storeyId"] = x.StoreyId,
                ["utilisation"] = Math.Round(x.Utilisation, 4), ["ok"] = x.Utilisation <= 1.000000001,
                ["done"] = x.Checks.Any(c => c.Done),
                ["governing"] = Gov(x.Governing), ["lengths"] = LengthsJson(x.Lengths),
            })]),
        ["surfaces"] = new System.Text.Json.Nodes.JsonArray([.. Surfaces
            .Where(x => (material is null || x.Material == material) && (storeyId is null || x.StoreyId == storeyId))
            .Select(x => new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = x.Group, ["sourceId"] = x.SourceId, ["name"] = x.Name, ["kind"] = x.Kind, ["material"] = x.Material, ["storeyId"] = x.StoreyId,
                ["utilisation"] = Math.Round(x.Utilisation, 4), ["ok"] = x.Utilisation <= 1.000000001,
                ["governing"] = Gov(x.Governing),
                ["reinforcement"] = new System.Text.Json.Nodes.JsonObject(SurfaceDesign.LayerNames.Select((n, i) => KeyValuePair.Create<string, System.Text.Json.Nodes.JsonNode?>(n, Math.Round((x.Layers[i].Length > 0 ? x.Layers[i].Max() : 0) * 1e4, 3)))),
            })]),
        ["walls"] = new System.Text.Json.Nodes.JsonArray([.. Walls
            .Where(x => x.Material == "masonry" && (material is null || material == "masonry") && (storeyId is null || storeyId == x.StoreyId))
            .Select(x => new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = x.Group, ["sourceId"] = x.SourceId, ["name"] = x.Name, ["material"] = x.Material, ["storeyId"] = x.StoreyId,
                ["utilisation"] = Math.Round(x.Utilisation, 4), ["ok"] = x.Utilisation <= 1.000000001, ["governing"] = Gov(x.Governing)
            })]),
        ["notes"] = Strings(Notes),
    };

    /// <summary>
    /// Matches by element id or by source id, so a source split into several bars returns all of
    /// them. It throws when nothing matches.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject CheckJson(string id)
    {
        var m = Members.Where(x => x.Id == id || x.SourceId == id).ToList();
        var s = Surfaces.Where(x => x.Group == id || x.SourceId == id).ToList();
        var w0 = Walls.Where(x => x.Group == id || x.SourceId == id).ToList();
        if (m.Count == 0 && s.Count == 0 && w0.Count == 0) throw new CommandException("That element is not checked (not a bar, slab or wall of the analysis, or of a material without rules).");
        return new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = id,
            ["indicative"] = true,
            ["members"] = new System.Text.Json.Nodes.JsonArray([.. m.Select(x => new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = x.Id, ["name"] = x.Name, ["material"] = x.Material, ["grade"] = x.Grade, ["kind"] = x.Kind,
                ["utilisation"] = Math.Round(x.Utilisation, 4),
                ["governing"] = Gov(x.Governing),
                ["checks"] = new System.Text.Json.Nodes.JsonArray([.. x.Checks.Select(c => c.ToJson())]),
                ["notes"] = Strings(x.Notes),
                ["reinforcement"] = x.Need is null ? null : NeedJson(x.Need),
                ["lengths"] = LengthsJson(x.Lengths),
            })]),
            ["surfaces"] = new System.Text.Json.Nodes.JsonArray([.. s.Select(x => new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = x.Group, ["name"] = x.Name, ["kind"] = x.Kind, ["utilisation"] = Math.Round(x.Utilisation, 4),
                ["governing"] = Gov(x.Governing),
                ["checks"] = new System.Text.Json.Nodes.JsonArray([.. x.Checks.Select(c => c.ToJson())]),
            })]),
            ["walls"] = new System.Text.Json.Nodes.JsonArray([.. w0.Select(x => WallJson(x, true))]),
        };
    }

    private static System.Text.Json.Nodes.JsonObject? LengthsJson(LengthsInfo? x) => x is null ? null : new()
    {
        ["fromAlpha"] = x.FromAlpha,
        ["informative"] = x.Informative,
        ["combination"] = x.Combination,
        ["combinationName"] = x.CombinationName,
        ["y"] = AxisJson(x.KLy, x.HowY, x.Set?.Y),
        ["z"] = AxisJson(x.KLz, x.HowZ, x.Set?.Z),
    };

    /// <summary>
    /// Null and non-finite values both become null, which keeps NaN and infinity out of the JSON.
    /// </summary>
    internal static double? Round3(double? v) => v is { } a && double.IsFinite(a) ? Math.Round(a, 3) : null;

    /// <summary>
    /// Without an αcr reading the used length is k·L, and its source is "given" or "k" according to
    /// the label.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject AxisJson(double kL, string how, UsedLength? u) => u is null
        ? new()
        {
            ["used"] = Round3(kL),
            ["source"] = how == "given" ? "given" : "k",
            ["how"] = how,
            ["kL"] = Round3(kL),
        }
        : new()
        {
            ["used"] = Round3(u.Lcr),
            ["source"] = u.Source,
            ["how"] = u.How,
            ["kL"] = Round3(kL),
            ["alpha"] = Round3(u.FromAlpha),
            ["alphaCr"] = Round3(u.Alpha),
            ["mode"] = u.Mode,
        };

    /// <summary>
    /// The areas are stored in m² and m²/m; ×1e4 converts them to cm² and cm²/m.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject NeedJson(Required n) => new()
    {
        ["bottom"] = Math.Round(n.Bottom * 1e4, 3),
        ["top"] = Math.Round(n.Top * 1e4, 3),
        ["total"] = Math.Round(n.Total * 1e4, 3),
        ["stirrups"] = Math.Round(n.Stirrups * 1e4, 3),
        ["side"] = Math.Round(n.Side * 1e4, 3),
        ["unit"] = "cm² (stirrups cm²/m)",
    };

    private static System.Text.Json.Nodes.JsonObject SectionJson(WallSection s) => new()
    {
        ["N"] = Math.Round(s.N, 3), ["V"] = Math.Round(s.V, 3), ["M"] = Math.Round(s.M, 3), ["mOut"] = Math.Round(s.MOut, 4), ["vOut"] = Math.Round(s.VOut, 3),
    };

    /// <summary>
    /// `MasonryAt` gives null when the wall has no check of that key. The detail flag adds the
    /// checks, the per-set cut forces and the notes.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject WallJson(WallDesign x, bool detail)
    {
        // A masonry check's shown value of that name.
        double? MasonryAt(string key, string value)
            => x.Checks.FirstOrDefault(c => c.Key == key) is { } check ? check.Values.FirstOrDefault(s => s.Name == value).Value : null;
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = x.Group, ["sourceId"] = x.SourceId, ["name"] = x.Name, ["material"] = x.Material, ["storeyId"] = x.StoreyId,
            ["direction"] = x.Direction, ["length"] = Math.Round(x.Length, 3), ["thickness"] = Math.Round(x.Thickness, 3),
            ["height"] = Math.Round(x.Height, 3),
            ["utilisation"] = Math.Round(x.Utilisation, 4), ["governing"] = Gov(x.Governing),
        };
        if (x.Sets.Count > 0)
        {
            // The shown: the heaviest foot N, the heaviest foot V, the heaviest foot M, its set's values.
            var n = x.Sets.MaxBy(s => s.Foot.N)!;
            var v = x.Sets.MaxBy(s => Math.Abs(s.Foot.V))!;
            var m = x.Sets.MaxBy(s => Math.Abs(s.Foot.M))!;
            o["N"] = new System.Text.Json.Nodes.JsonObject { ["value"] = Math.Round(n.Foot.N, 3), ["combination"] = n.Key, ["combinationName"] = n.Name };
            o["V"] = new System.Text.Json.Nodes.JsonObject { ["value"] = Math.Round(Math.Abs(v.Foot.V), 3), ["combination"] = v.Key, ["combinationName"] = v.Name };
            o["M"] = new System.Text.Json.Nodes.JsonObject { ["value"] = Math.Round(Math.Abs(m.Foot.M), 3), ["combination"] = m.Key, ["combinationName"] = m.Name };
            o["mOut"] = Math.Round(x.Sets.Max(s => Math.Abs(s.Foot.MOut)), 4);
        }
        o["NRd"] = MasonryAt("masonry.vertical.foot", "NRd");
        o["NRdMiddle"] = MasonryAt("masonry.vertical.middle", "NRd");
        o["VRd"] = MasonryAt("masonry.shear", "VRd");
        o["MRd"] = MasonryAt("masonry.bending", "MRd");
        o["utilisations"] = new System.Text.Json.Nodes.JsonObject(x.Checks.Select(c => KeyValuePair.Create<string, System.Text.Json.Nodes.JsonNode?>(c.Key, Math.Round(c.Utilisation, 4))));
        if (detail)
        {
            o["checks"] = new System.Text.Json.Nodes.JsonArray([.. x.Checks.Select(c => c.ToJson())]);
            o["sets"] = new System.Text.Json.Nodes.JsonArray([.. x.Sets.Select(s => new System.Text.Json.Nodes.JsonObject
            {
                ["key"] = s.Key, ["name"] = s.Name, ["seismic"] = s.Seismic,
                ["foot"] = SectionJson(s.Foot),
                ["middle"] = s.Middle is { } mid ? SectionJson(mid) : null,
                ["head"] = s.Head is { } head ? SectionJson(head) : null,
            })]);
            o["notes"] = Strings(x.Notes);
        }
        return o;
    }

    /// <summary>
    /// Walls are grouped by storey in the model's storey order; storeys not found, including "",
    /// sort first. Per X and Y the sums cover masonry walls only.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject WallsJson(IModelView m)
    {
        var story = new System.Text.Json.Nodes.JsonArray();
        var order = Spatial.Storeys(m).Select(s => s.Id).ToList();
        foreach (var s in Walls.GroupBy(w => w.StoreyId ?? "").OrderBy(g => order.IndexOf(g.Key)))
        {
            var walls = s.OrderBy(w => w.Direction).ThenBy(w => w.Name, StringComparer.Ordinal).ToList();
            var sums = new System.Text.Json.Nodes.JsonObject();
            foreach (var d in new[] { "X", "Y" })
            {
                var aligned = walls.Where(w => w.Direction == d && w.Material == "masonry").ToList();
                sums[d] = new System.Text.Json.Nodes.JsonObject
                {
                    ["walls"] = aligned.Count,
                    ["V"] = Math.Round(aligned.Sum(w => w.Sets.Count > 0 ? w.Sets.Max(s => Math.Abs(s.Foot.V)) : 0), 3),
                    ["VRd"] = Math.Round(aligned.Sum(w => w.Checks.FirstOrDefault(c => c.Key == "masonry.shear") is { } c ? c.Values.FirstOrDefault(v => v.Name == "VRd").Value : 0), 3),
                    ["area"] = Math.Round(aligned.Sum(w => w.Length * w.Thickness), 4),
                };
            }
            story.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = s.Key, ["name"] = m.Get(s.Key)?.Name ?? "",
                ["walls"] = new System.Text.Json.Nodes.JsonArray([.. walls.Select(w => (System.Text.Json.Nodes.JsonNode?)WallJson(w, false))]),
                ["sums"] = sums,
            });
        }
        return new System.Text.Json.Nodes.JsonObject { ["ok"] = Ok, ["indicative"] = true, ["storeys"] = story, ["notes"] = Strings(Notes) };
    }

    /// <summary>
    /// A null id returns every element but leaves out the per-node lists, which appear only for a
    /// specific id.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ReinforcementJson(string? id)
    {
        var p = Run.Problem.Problem;
        // One match rule for every reinforcement query: the requested element's own id, or its source's.
        bool want(string? a, string b) => id is null || id == a || id == b;
        return new System.Text.Json.Nodes.JsonObject
        {
            ["indicative"] = true,
            ["unit"] = "cm² (bars), cm²/m (stirrups, surfaces)",
            ["members"] = new System.Text.Json.Nodes.JsonArray([.. Members.Where(x => x.Need is not null && want(x.Id, x.SourceId)).Select(x =>
                new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = x.Id, ["sourceId"] = x.SourceId, ["name"] = x.Name, ["kind"] = x.Kind,
                    ["required"] = NeedJson(x.Need!),
                    ["provided"] = x.Checks.FirstOrDefault(c => c.Key is "concrete.stirrupsProvided" or "concrete.barsProvided")?.ToJson(),
                })]),
            ["surfaces"] = new System.Text.Json.Nodes.JsonArray([.. Surfaces.Where(x => want(x.Group, x.SourceId)).Select(x =>
            {
                var o = new System.Text.Json.Nodes.JsonObject { ["id"] = x.Group, ["sourceId"] = x.SourceId, ["name"] = x.Name, ["kind"] = x.Kind };
                for (var i = 0; i < 4; i++) o[SurfaceDesign.LayerNames[i]] = Math.Round((x.Layers[i].Length > 0 ? x.Layers[i].Max() : 0) * 1e4, 3);
                if (id is not null) o["nodes"] = new System.Text.Json.Nodes.JsonArray([.. x.Nodes.Select((n, j) => new System.Text.Json.Nodes.JsonObject { ["at"] = new System.Text.Json.Nodes.JsonArray(Math.Round(p.Nodes[n].X, 4), Math.Round(p.Nodes[n].Y, 4), Math.Round(p.Nodes[n].Z, 4)), ["as"] = new System.Text.Json.Nodes.JsonArray([.. Enumerable.Range(0, 4).Select(i => (System.Text.Json.Nodes.JsonNode?)Math.Round(x.Layers[i][j] * 1e4, 3))]) })]);
                return o;
            })]),
        };
    }

    /// <summary>
    /// Gives null for an unknown layer name, group or node. Otherwise it returns the node's area in
    /// cm²/m.
    /// </summary>
    public double? LayerAt(string group, int node, string layer)
    {
        var i = Array.IndexOf(SurfaceDesign.LayerNames, layer);
        if (i < 0) return null;
        var s = Surfaces.FirstOrDefault(x => x.Group == group);
        if (s is null) return null;
        var k = Array.IndexOf(s.Nodes, node);
        return k < 0 ? null : s.Layers[i][k] * 1e4;
    }

    /// <summary>
    /// One cache entry: the revision it was built at and the run built for it.
    /// </summary>
    private sealed class Hit(long revision, DesignRun run)
    {
        public long Revision { get; } = revision;
        public DesignRun Run { get; } = run;
    }

    /// <summary>
    /// Compares the problem by reference and hashes by identity, so a problem whose own equality is
    /// overridden still keys its own stiffness matrices.
    /// </summary>
    private sealed class ReferenceEqualityComparerTuple : IEqualityComparer<(FrameProblem, int)>
    {
        public static readonly ReferenceEqualityComparerTuple Instance = new();

        public bool Equals((FrameProblem, int) a, (FrameProblem, int) b)
            => ReferenceEquals(a.Item1, b.Item1) && a.Item2 == b.Item2;

        public int GetHashCode((FrameProblem, int) x)
            => HashCode.Combine(RuntimeHelpers.GetHashCode(x.Item1), x.Item2);
    }
}
