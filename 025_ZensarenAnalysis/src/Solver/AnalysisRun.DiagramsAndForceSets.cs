using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using static Zensaren.Analysis.Combinations;
using Zensaren.Analysis.Design;
using Zensaren.Analysis.Seismic;
using Zensaren.Analysis.Solver;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis.Solver;

/// A solved frame with its load combinations: diagrams, design force sets per member, and
/// results numbered as the solved cases followed by the converged non-linear sets.
public sealed partial class AnalysisRun
{
    /// A scaled, sampled rendering for the web UI: the envelope of the selected combinations
    /// (or one result) for a quantity over the chosen members, or the deflected shape. Each
    /// member is a polyline sampled along its own axis (20 pieces, with force breaks and
    /// extremes added for forces).
    public JsonObject Diagram(Ask ask, string? quantityArg, double? scaleArg)
    {
        var selection = Select(ask);
        var quantity = quantityArg ?? throw new CommandException(
            $"Say the quantity: {string.Join(", ", Quantities)}.");
        if (!Quantities.Contains(quantity))
            throw new CommandException($"„{quantity}” is not a quantity: one of {string.Join(", ", Quantities)}.");
        var problem = Problem.Problem;
        var members = ElementsFor(ask.ElementId);
        var states = States(selection);
        var envelope = selection.Kind == "envelope";
        var scene = Problem.Members.SelectMany(e => new[] { e.Pi, e.Pj })
            .Concat(problem.Shells.SelectMany(shell => shell.Corners))
            .ToList();
        // The scene size is the bounding-box diagonal of member ends and shell corners, never
        // below 1, so a tiny or empty model still gets a usable scale.
        var size = scene.Count == 0 ? 1.0 : Math.Max((new Vec3(scene.Max(x => x.X), scene.Max(x => x.Y), scene.Max(x => x.Z))
            - new Vec3(scene.Min(x => x.X), scene.Min(x => x.Y), scene.Min(x => x.Z))).Length, 1.0);
        var polylines = new JsonArray();

        if (quantity == "deformed")
        {
            const int parts = 20;
            var max = 0.0;
            // Keyed by (state, member) so that each combination of an envelope produces its own
            // deformed polyline.
            var deflections = new Dictionary<(int, int), List<(double, double, double, double)>>();
            for (var s = 0; s < states.Count; s++)
                foreach (var m in members)
                {
                    var e = Problem.Members[m];
                    var list = new List<(double, double, double, double)>();
                    for (var k = 0; k <= parts; k++)
                    {
                        var x = e.L * k / parts;
                        var (ux, uy, uz) = MemberDeflection(m, states[s], x);
                        list.Add((x, ux, uy, uz));
                        max = Math.Max(max, Math.Sqrt(ux * ux + uy * uy + uz * uz));
                    }
                    deflections[(s, m)] = list;
                }
            // An explicit scale wins. Otherwise the largest deflection is drawn at 5 % of the
            // scene size, e.g. size 20 m and max 0.01 m give a factor of 100; with no deflection
            // the factor stays 1.
            var scale = scaleArg ?? (max > 1e-15 ? 0.05 * size / max : 1.0);
            foreach (var ((s, m), path) in deflections)
            {
                var e = Problem.Members[m];
                var node = new JsonObject
                {
                    ["frame"] = e.Id, ["sourceId"] = e.SourceId,
                    ["base"] = new JsonArray(V3(e.Pi, 6), V3(e.Pj, 6)),
                    ["points"] = new JsonArray(path.Select(p =>
                        V3(e.Pi + e.Ex * p.Item1 + (e.Ex * p.Item2 + e.Ey * p.Item3 + e.Ez * p.Item4) * scale, 6)).ToArray()),
                    ["values"] = Arr(path.Select(p => Math.Sqrt(p.Item2 * p.Item2 + p.Item3 * p.Item3 + p.Item4 * p.Item4)), 9),
                };
                // Only envelopes tag the combination; a single result has one state and needs no
                // label.
                if (envelope) node["combination"] = selection.Sets[s].Set;
                polylines.Add(node);
            }
            return new JsonObject { ["kind"] = selection.Kind, ["key"] = selection.Key,
                ["quantity"] = quantity, ["unit"] = "m", ["scale"] = scale, ["max"] = R(max, 9),
                ["polylines"] = polylines };
        }

        var section = Section.IndexOf(quantity);
        var unit = section is >= 0 and <= 2 ? "kN" : "kN·m";
        var samples = new Dictionary<int, (List<double> X, List<double> Min, List<double> Max)>();
        var peak = 0.0;
        foreach (var m in members)
        {
            var e = Problem.Members[m];
            var xs = new List<double>();
            for (var k = 0; k <= 20; k++) xs.Add(e.L * k / 20.0);
            foreach (var s in states)
            {
                // Force discontinuities: sampled just before and just after, so the diagram
                // shows both values rather than one between them.
                foreach (var b in MemberBreaks(m, s.Elements))
                {
                    // Both sides of a break are clamped into [0, L], so a break at an end yields
                    // the end itself once; the Distinct below then drops the duplicate.
                    xs.Add(Math.Max(0.0, b - Balanced));
                    xs.Add(Math.Min(e.L, b + Balanced));
                }
                foreach (var x in MemberExtremes(m, s))
                {
                    xs.Add(x.XMax);
                    xs.Add(x.XMin);
                }
            }
            // Grid points, breaks and extremes from every state are merged into one sorted,
            // duplicate-free abscissa list, so min and max are taken at the same x across all
            // states.
            xs = xs.Distinct().OrderBy(x => x).ToList();
            var mins = new List<double>();
            var maxs = new List<double>();
            foreach (var x in xs)
            {
                // Every x is evaluated in every selected state; with one state, min and max
                // coincide and only the max line is emitted.
                var v = states.Select(s => MemberAt(m, s, x)[section]).ToList();
                mins.Add(v.Min()); maxs.Add(v.Max());
                peak = Math.Max(peak, Math.Max(Math.Abs(v.Min()), Math.Abs(v.Max())));
            }
            samples[m] = (xs, mins, maxs);
        }
        // An explicit scale wins. Otherwise the largest absolute force is drawn at a tenth of the
        // scene size, e.g. size 20 m and peak 50 kN give 0.04 m per kN; a zero diagram keeps
        // factor 1 to avoid dividing by zero.
        var factor = scaleArg ?? (peak > 1e-12 ? 0.1 * size / peak : 1.0);
        foreach (var m in members)
        {
            var e = Problem.Members[m];
            // The offset direction is chosen per force component: index 5 is drawn along −Ey, 2
            // and 4 along Ez, the rest along Ey. Only 0–2 are reported in kN, the others in kN·m.
            var d = section switch { 5 => -e.Ey, 2 or 4 => e.Ez, _ => e.Ey };
            var (xs, mins, maxs) = samples[m];
            void line(List<double> values, string? which)
            {
                var node = new JsonObject
                {
                    ["frame"] = e.Id, ["sourceId"] = e.SourceId, ["base"] = new JsonArray(V3(e.Pi, 6), V3(e.Pj, 6)),
                    ["xs"] = Arr(xs, 6), ["values"] = Arr(values, 9),
                    ["points"] = new JsonArray(xs.Zip(values, (x, v) =>
                        V3(e.Pi + e.Ex * x + d * v * factor, 6)).ToArray()),
                };
                if (which is not null) node["which"] = which;
                polylines.Add(node);
            }
            // An envelope draws two polylines per member; a single result draws one unlabelled
            // line from the max list.
            if (envelope) { line(maxs, "max"); line(mins, "min"); }
            else line(maxs, null);
        }
        return new JsonObject { ["kind"] = selection.Kind, ["key"] = selection.Key, ["quantity"] = quantity,
            ["unit"] = unit, ["scale"] = factor, ["max"] = R(peak, 6), ["polylines"] = polylines };
    }

    /// The duration class of a load case: permanent, instantaneous for wind, earthquake and
    /// non-variable cases, the given class for snow, long for category E1, else medium.
    public static string DurationOf(LoadCase c, string snow = "short")
    {
        if (c.Permanent) return "permanent";
        if (c.Wind) return "instantaneous";
        // Cases that are neither permanent nor variable count as instantaneous, like earthquake.
        if (c.ActionSource == "EARTHQUAKE_E" || !c.Variable) return "instantaneous";
        // Snow is recognised by any of three markers and takes the supplied class, short by
        // default.
        if (c.Takes("snow") || c.Category == "snow" || c.ActionSource == "SNOW_S") return snow;
        return c.Category == "E1" ? "long" : "medium";
    }

    /// The design set per ultimate combination, built once: selection, states, duration
    /// classes and seismic flags are the same for every member.
    DesignSets Uls()
    {
        // The lock makes concurrent callers build the cache once; the null check must stay inside
        // it.
        lock (_gate)
        {
        if (_uls is not null) return _uls;
        var sel = Select(new(null, null, "uls", null, null));
        var states = States(sel);
        var levels = new List<string>();
        var seismic = new List<bool>();
        foreach (var (set, _, terms) in sel.Sets)
        {
            // Seismic sets are always instantaneous, whatever the duration classes of their cases.
            var quake = set.StartsWith("seismic/");
            seismic.Add(quake);
            if (quake)
            {
                levels.Add("instantaneous");
                continue;
            }
            // The set takes the longest class among its non-zero terms, by position in Durations.
            // A set whose terms are all zero stays at index 0.
            var level = 0;
            // Non-linear terms are expanded first so that the durations come from real load cases.
            foreach (var (i, f) in Underlying(terms))
            {
                if (Math.Abs(f) < 1e-12) continue;
                // Throws if a solved case id has no counterpart in the report cases.
                var case_ = Report.Cases.First(x => x.Id == Solution!.Cases[i].Id);
                level = Math.Max(level, Array.IndexOf(Durations, DurationOf(case_, SnowDuration)));
            }
            levels.Add(Durations[level]);
        }
        return _uls = new DesignSets(sel.Sets, states, levels, seismic);
        }
    }

    public List<ForceSet> MemberForces(int member)
    {
        var uls = Uls();
        var L = Problem.Members[member].L;
        var sets = new List<ForceSet>();
        for (var s = 0; s < uls.States.Count; s++)
        {
            var state = uls.States[s];
            var raw = Enumerable.Range(0, 21).Select(k => L * k / 20.0).ToList();
            foreach (var e in MemberExtremes(member, state.Elements)) { raw.Add(e.XMax); raw.Add(e.XMin); }
            // Extremes are clamped into [0, L] before de-duplication, so sample points never fall
            // outside the member.
            var points = raw.Select(x => Math.Clamp(x, 0.0, L)).Distinct().Order().ToList();
            sets.Add(new ForceSet(uls.Sets[s].Set, uls.Sets[s].Name,
                points.Select(x => MemberAt(member, state, x)).ToList(), L)
            { Duration = uls.Durations[s], Seismic = uls.Seismic[s] });
        }
        return sets;
    }

    /// Deflection per case at 21 points along the member, measured from the line between
    /// the deflected ends and signed by its larger component.
    public Dictionary<string, double[]> MemberCaseDeflections(int member)
    {
        var e = Problem.Members[member];
        var o = new Dictionary<string, double[]>();
        for (var c = 0; c < Solution!.Cases.Count; c++)
        {
            var r = Solution.Cases[c].Elements;
            var ends = MemberEnds(member, r);
            var line = new double[21];
            for (var k = 0; k <= 20; k++)
            {
                var x = e.L * k / 20.0;
                var (_, dy, dz) = MemberDeflection(member, r, x);
                var t = x / e.L;
                // Ends 1,2 and 7,8 are the end displacements in y and z; the chord between them is
                // subtracted, leaving deflection relative to the deflected member ends, which is
                // zero at both ends.
                var cy = dy - (ends[1] + (ends[7] - ends[1]) * t);
                var cz = dz - (ends[2] + (ends[8] - ends[2]) * t);
                var m = Math.Sqrt(cy * cy + cz * cz);
                // The magnitude takes the sign of the larger component, z on a tie; a pure chord
                // displacement gives 0.
                line[k] = m * (Math.Abs(cz) >= Math.Abs(cy) ? Math.Sign(cz) : Math.Sign(cy));
            }
            o[Solution.Cases[c].Id] = line;
        }
        return o;
    }

    public (List<(string Set, string Name, List<(int, double)>)> Sets, List<string> Durations, List<bool> Seismic, SeismicRun? Seismic_)
        UlsTerms()
    {
        var sel = Uls();
        return (sel.Sets, sel.Durations, sel.Seismic, sel.States.FirstOrDefault(s => s.Seismic is not null)?.Seismic?.Run);
    }

    /// The SLS characteristic (rare) sets: every term of the set at full value, no ψ, no
    /// duration subset — the rare combination carries all the variable actions at once.
    public List<(string Key, string Name, List<(int Case, double Factor)>)> CharacteristicTerms() =>
        Combinations.Where(c => c.Kind == "sls-characteristic")
            .Select(c => (c.Key, c.Name, c.Factors.Select(f => (CaseIndex(f.Case.Id), f.Value)).Where(x => x.Item1 >= 0).ToList()))
            .ToList();

    public (string Key, int Case)[] ShellKeys() => Keys();

    public List<ShellForces[]> UlsShellNodal() =>
        SetsNodal(Select(new(null, null, "uls", null, null))).Select(x => x.Forces).ToList();

    /// Result index per converged non-linear set, numbered after the solved cases.
    Dictionary<string, int> NonlinearIndex()
    {
        // Cached on first use; the numbering assumes NonlinearSets no longer changes afterwards.
        if (_nlIndex is not null) return _nlIndex;
        var index = new Dictionary<string, int>();
        // Numbering starts after the solved cases, and only converged sets take a number, so the
        // indices stay gap-free and match CaseAt and ResultCount.
        var i = Solution?.Cases.Count ?? 0;
        foreach (var s in NonlinearSets)
            if (s.Ok) index[s.Key] = i++;
        return _nlIndex = index;
    }

    public int ResultCount => (Solution?.Cases.Count ?? 0) + NonlinearSets.Count(s => s.Ok);

    public CaseResult CaseAt(int i)
    {
        var solved = Solution!.Cases;
        if (i < solved.Count) return solved[i];
        var j = i - solved.Count;
        foreach (var s in NonlinearSets)
            if (s.Ok && j-- == 0) return s.Result!.Result;
        throw new ArgumentOutOfRangeException(nameof(i));
    }

    /// The loads behind result `i`, by result (not by where the case list happens to line
    /// up: the solved cases and the nonlinear sets are numbered apart).
    public CaseLoads LoadsOf(int i)
    {
        var solved = Solution!.Cases;
        if (i < solved.Count)
            return Problem.Problem.Cases.First(c => c.Id == solved[i].Id);
        var j = i - solved.Count;
        foreach (var s in NonlinearSets)
            if (s.Ok && j-- == 0) return s.Loads;
        throw new ArgumentOutOfRangeException(nameof(i));
    }

    /// Resolve combination terms over case numbers (which for combinations include the
    /// nonlinear sets, appended after the cases in the solution) into underlying case factors:
    /// a nonlinear term expands into its case's factors.
    public List<(int Case, double Factor)> Underlying(List<(int, double)> terms)
    {
        var n = Solution!.Cases.Count;
        // The list is returned as is, not copied, when every term is already a solved case.
        if (terms.All(t => t.Item1 < n)) return terms;
        var r = new List<(int, double)>();
        foreach (var (i, f) in terms)
            if (i < n) r.Add((i, f));
            else { var s = NonlinearSets.Where(x => x.Ok).ElementAt(i - n); r.AddRange(s.Terms.Select(t => (t.Item1, t.Item2 * f))); }
        return r;
    }

    bool Failed(string key) => NonlinearSets.Any(s => s.Base == key && !s.Ok);

    NonlinearSet? NonlinearFor(Combination c) => NonlinearSets.FirstOrDefault(s => s.Base == c.Key);

    /// The analysis set(s) a combination contributes: its converged non-linear variants if
    /// there are any (one per run), else its own key and terms.
    List<(string Set, string Name, List<(int, double)>)> SetsOf(Combination c)
    {
        if (NonlinearSets.Count > 0)
        {
            var index = NonlinearIndex();
            var variants = NonlinearSets.Where(s => s.Base == c.Key && s.Variant is not null && s.Ok).ToList();
            if (variants.Count > 0)
                return variants.Select(s => (s.Key, s.Name, new List<(int, double)> { (index[s.Key], 1.0) })).ToList();
        }
        // Without converged variants, including when a run failed, the combination falls back to
        // its own linear terms.
        return [(c.Key, c.Name, Terms(c))];
    }

    /// Whether a problem needs the non-linear run at all: second-order, imperfections, or
    /// non-linear states in the problem.
    public static bool CallsForNonlinear(StructuralProblem sp) =>
        sp.Settings.SecondOrder || sp.Settings.Imperfections || Nonlinear.HasStates(sp.Problem);

    static string Signed(string variant) => variant.Replace('-', '−');
}
