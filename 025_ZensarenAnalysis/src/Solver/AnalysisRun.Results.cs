using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform;
using static Zensaren.Analysis.Combinations;
using Zensaren.Analysis.Seismic;
using LoadCase = Zensaren.Analysis.LoadCase;

namespace Zensaren.Analysis.Solver;

public sealed partial class AnalysisRun
{
    // ===== Resolving the question =====================================

    /// <summary>One set of states and where it came from; an envelope when there is more than one.</summary>
    /// <param name="Seismic">The spectral response that was folded into each state, when there was one.</param>
    private sealed record Selection(string Kind, string Key, string Name, List<(string Set, string Name, List<(int Case, double Factor)> Terms)> Sets, SeismicRun? Seismic = null);

    private Selection Select(Ask ask)
    {
        // Results need a finished solution; a found mechanism gets its own message.
        if (!Ok)
            throw new CommandException(Solution?.Mechanism is null
                ? "The analysis did not run: analysis.run says why."
                : "The analysis met a mechanism: analysis.run says where.");

        if (ask.Case is { } id)
        {
            // The id is matched first and the code only after, so an id wins when a code equals
            // another case's id.
            var c = Report.Cases.FirstOrDefault(x => x.Id == id) ?? Report.Cases.FirstOrDefault(x => x.Code == id)
                ?? throw new CommandException($"There is no load case „{id}”.");
            // A lone case is one set with factor 1.
            return new("case", c.Id, c.Code, [(c.Id, c.Code, [(CaseCount(c.Id), 1)])]);
        }

        if (ask.Combination is { } key)
        {
            var seismic = SeismicCombinations.FirstOrDefault(x => x.Key == key);
            if (seismic is not null)
            {
                // The seismic combination keeps only the response sets whose solution lies under
                // its own id.
                var (run, response) = SeismicSets(required: true)!.Value;
                var own = response.Where(x => x.Key.StartsWith($"seismic/{seismic.Id}/")).ToList();
                return new("envelope", seismic.Key, seismic.Name, [.. own]) { Seismic = run };
            }
            var c = Combinations.FirstOrDefault(x => x.Key == key) ?? throw new CommandException($"There is no combination „{key}”.");
            // A combination whose nonlinear run failed throws that run's final message instead of
            // giving results.
            if (Failed(c.Key))
            {
                var final = NonlinearSets.First(x => x.Base == c.Key && !x.Ok).Result;
                throw new CommandException($"„{c.Name}”: {final.Message}");
            }
            var sets = SetsOf(c);
            // A combination with several sets is reported as an envelope.
            return new(sets.Count > 1 ? "envelope" : "combination", c.Key, c.Name, sets);
        }

        var kind = ask.Envelope ?? throw new CommandException("Say a case, a combination or an envelope (uls, sls).");
        if (kind == "seismic")
        {
            var (run, sets) = SeismicSets(required: true)!.Value;
            return new("envelope", kind, "Seismic combination", sets) { Seismic = run };
        }
        var combos = kind switch
        {
            "uls" => Combinations.Where(x => UserCombinations.Ultimate(x.Kind)).ToList(),
            "sls" => Combinations.Where(x => x.Kind.StartsWith("sls")).ToList(),
            _ => throw new CommandException("An envelope is „uls”, „sls” or „seismic”."),
        };
        // An empty envelope throws rather than return no states.
        if (combos.Count == 0)
            throw new CommandException($"There are no {kind.ToUpperInvariant()} combinations.");

        var all = combos.SelectMany(SetsOf).ToList();
        // The spectral sets belong to the ULS envelope, too.
        if (kind == "uls" && SeismicSets(required: false) is (var uls, var sls))
        {
            all.AddRange(sls);
            return new("envelope", kind, "ULS envelope", all) { Seismic = uls };
        }
        return new("envelope", kind, kind == "uls" ? "ULS envelope" : "SLS envelope", all);
    }

    private int CaseCount(string id) => Solution.Cases.FindIndex(x => x.Id == id);

    /// <summary>One state per set, each folded from its factored cases.</summary>
    /// <remarks>
    /// A seismic set's state carries a <see cref="Spectral"/> response and a <see cref="AnalysisRun.State.Sign"/>:
    /// the sign the set wears among its combinations of load.
    /// </remarks>
    private List<State> States(Selection sel)
    {
        var states = sel.Sets.Select(x => Combine(x.Terms)).ToList();
        if (sel.Seismic is { } sr)
        {
            var resp = new Spectral(sr);
            for (int i = 0; i < states.Count; i++)
            {
                double sign = SeismicSign(sel.Sets[i].Set);
                // A zero sign leaves the state without its seismic part, so only sets that wear a
                // sign get the spectral response added.
                if (sign != 0) { states[i].Seismic = resp; states[i].Sign = sign; }
            }
        }
        return states;
    }

    /// <summary>The displacement at a node of the state, the seismic part included.</summary>
    private double NodeU(State s, int n, int d)
    {
        double u = s.U[n * 6 + d];
        // Node displacements are stored six to a node, so degree d of node 3 sits at index 18 + d.
        return u + (s.Seismic is { } sp ? s.Sign * sp.Node(n)[d] : 0);
    }

    /// <summary>The end actions of a node, the part of its seismic response included.</summary>
    private double[] ReactionOf(State s, int n)
    {
        // The stored reactions are cloned so adding the seismic part never alters the state's own
        // array.
        var r = s.Reactions.TryGetValue(n, out var own) ? (double[])own.Clone() : new double[6];
        // Only a node with a held degree takes a seismic reaction; other nodes keep their static
        // end actions.
        if (s.Seismic is Spectral sp && Problem.Problem.Held[n] is not null)
        {
            var add = sp.Reaction(n);
            for (int d = 0; d < 6; d++) r[d] += s.Sign * add[d];
        }
        return r;
    }

    /// <summary>One bar's action at a section, the seismic part included.</summary>
    private Section MemberAt(int member, State s, double x)
    {
        var sec = MemberAt(member, s.Elements, x);
        if (s.Seismic?.Section(member, x) is not { } add) return sec;
        return new Section(sec.X, sec.N + s.Sign * add[0], sec.Vy + s.Sign * add[1], sec.Vz + s.Sign * add[2], sec.T + s.Sign * add[3], sec.My + s.Sign * add[4], sec.Mz + s.Sign * add[5]);
    }

    /// <summary>The actions at enough stations to draw the curve, the seismic part included.</summary>
    private List<Section> MemberAlong(int member, State s)
    {
        if (s.Seismic is null) return MemberAlong(member, s.Elements);
        double length = Problem.Members[member].L;
        // Eleven stations at tenths of the length, ends included; for a 5 m bar they fall every
        // 0.5 m.
        return [.. Enumerable.Range(0, 11).Select(i => MemberAt(member, s, length * i / 10))];
    }

    /// <summary>
    /// The channels' extremes over a bar, sampled at even stations and at the pieces' own extremes, the seismic part included.
    /// </summary>
    private Extreme[] MemberExtremes(int member, State s)
    {
        if (s.Seismic is null) return MemberExtremes(member, s.Elements);
        double length = Problem.Members[member].L;
        // With a seismic part the pieces' own extremes no longer hold, so the bar is sampled at 21
        // even stations plus the static extremes' stations; a 6 m bar gives stations every 0.3 m,
        // and Distinct drops stations that coincide.
        var xs = Enumerable.Range(0, 21).Select(i => length * i / 20).Concat(MemberExtremes(member, s.Elements).SelectMany(x => new[] { x.XMax, x.XMin })).Distinct().ToList();
        var secs = xs.Select(x => MemberAt(member, s, x)).ToList();
        return [.. Enumerable.Range(0, 6).Select(q =>
        {
            // MaxBy and MinBy keep the first section on a tie, so an extreme reported at a station
            // is the earliest one along the bar.
            var hi = secs.MaxBy(x => x[q])!;
            var lo = secs.MinBy(x => x[q])!;
            return new Extreme(hi.X, hi[q], lo.X, lo[q]);
        })];
    }

    /// <summary>The displacement of a bar at a station, the seismic part included.</summary>
    private (double, double, double) MemberDeflection(int member, State s, double x)
    {
        var d = MemberDeflection(member, s.Elements, x);
        if (s.Seismic?.Deflection(member, x) is not { } v) return d;
        return (d.Item1 + s.Sign * v[0], d.Item2 + s.Sign * v[1], d.Item3 + s.Sign * v[2]);
    }

    /// <summary>The state a list of factored cases gives.</summary>
    private State Combine(List<(int Case, double Factor)> terms)
    {
        var fp = Problem.Problem;
        var u = new double[fp.Nodes.Count * 6];
        var reactions = new Dictionary<int, double[]>();
        foreach (var (c, f) in terms)
        {
            var one = CaseAt(c);
            // Each case's displacements and reactions are scaled by its factor and summed; a node
            // absent from every case gets no reaction entry.
            for (int i = 0; i < u.Length; i++) u[i] += one.U[i] * f;
            foreach (var (n, r) in one.Reactions)
            {
                // A node's reaction array is made the first time any case reports it, so nodes
                // only some cases hold still sum correctly.
                if (!reactions.TryGetValue(n, out var to)) reactions[n] = to = new double[6];
                for (int i = 0; i < 6; i++) to[i] += r[i] * f;
            }
        }
        var elements = new ElementResult[fp.Elements.Count];
        for (int e = 0; e < elements.Length; e++)
            elements[e] = ElementResult.Combine(terms.Select(t => (CaseAt(t.Case).Elements[e], t.Factor)));
        return new State { U = u, Reactions = reactions, Elements = elements };
    }

    // ===== Members: one bar of the frame, from the frame and its pieces ===============

    /// <summary>Every bar whose id or source id is the one asked for; all of them when none is asked.</summary>
    private List<int> ElementsFor(string? id)
    {
        var bars = Problem.Members;
        if (id is null) return [.. Enumerable.Range(0, bars.Count)];
        var found = Enumerable.Range(0, bars.Count).Where(k => bars[k].Id == id || bars[k].SourceId == id).ToList();
        if (found.Count == 0) throw new CommandException("That element is not a bar of the analysis.");
        return found;
    }

    /// <summary>The piece a point of a member falls on — at the seam between two pieces, the earlier one — and where it starts.</summary>
    private (FrameElement Element, int Piece, double At) PieceAt(int member, double x)
    {
        var pieces = Problem.PieceMap[member];
        // At a seam x equals one piece's X1 and the next piece's X0; the 1e-12 tolerance keeps the
        // earlier piece, and a point past every end falls to the last piece, so x - at can exceed
        // that piece's length only by rounding.
        var hit = pieces.Count == 1 ? pieces[0]
            : pieces.FirstOrDefault(q => x <= q.X1 + 1e-12) ?? pieces[^1];
        return (Problem.Problem.Elements[hit.Element], hit.Element, hit.X0);
    }

    private Section MemberAt(int member, ElementResult[] els, double x)
    {
        var (el, i, at) = PieceAt(member, x);
        // The section is taken in the piece's own coordinate, then its X is set back to the
        // member's station.
        var s = Stations.At(el, els[i], x - at);
        return s with { X = x };
    }

    private List<Section> MemberAlong(int member, ElementResult[] els)
    {
        double length = Problem.Members[member].L;
        return [.. Enumerable.Range(0, 11).Select(i => MemberAt(member, els, length * i / 10))];
    }

    private Extreme[] MemberExtremes(int member, ElementResult[] els)
    {
        Extreme[]? joined = null;
        foreach (var pc in Problem.PieceMap[member])
        {
            var ex = Stations.Extremes(Problem.Problem.Elements[pc.Element], els[pc.Element]);
            // The first piece seeds every channel, with its stations shifted by where the piece
            // starts; later pieces replace a channel only when strictly larger or smaller, so a
            // tie keeps the earlier piece.
            if (joined is null) { joined = [.. ex.Select(x => x with { XMax = x.XMax + pc.X0, XMin = x.XMin + pc.X0 })]; continue; }
            for (int i = 0; i < 6; i++)
            {
                if (ex[i].Max > joined[i].Max) joined[i] = joined[i] with { Max = ex[i].Max, XMax = ex[i].XMax + pc.X0 };
                if (ex[i].Min < joined[i].Min) joined[i] = joined[i] with { Min = ex[i].Min, XMin = ex[i].XMin + pc.X0 };
            }
        }
        // A member with no pieces would leave this null; every member is taken to map to at least
        // one piece.
        return joined!;
    }

    private List<double> MemberBreaks(int member, ElementResult[] els) =>
        [.. Problem.PieceMap[member].SelectMany(pc => Stations.Breaks(Problem.Problem.Elements[pc.Element], els[pc.Element]).Select(b => b + pc.X0)).Distinct().Order()];

    /// <summary>The displacement of a bar at a station, for one load case.</summary>
    public (double V, double Tz, double My) MemberDeflection(int member, int caseIndex, double x) =>
        MemberDeflection(member, Solution.Cases[caseIndex].Elements, x);

    private (double V, double Tz, double My) MemberDeflection(int member, ElementResult[] els, double x)
    {
        var (el, i, at) = PieceAt(member, x);
        return Stations.Deflection(el, els[i], x - at);
    }

    private double[] MemberEnds(int member, ElementResult[] els)
    {
        var pieces = Problem.PieceMap[member];
        // The bar's ends are the first six local displacements of its first piece and the last six
        // of its last piece, so inner seams never show.
        return [.. els[pieces[0].Element].ULocal.Take(6), .. els[pieces[^1].Element].ULocal.Skip(6).Take(6)];
    }

    /// <summary>The results of a case, a combination or an envelope, as the caller asks for them.</summary>
    public static JsonObject Results(IQueryContext q, JsonObject a)
        => For(q).Results(new Ask((string?)a["case"], (string?)a["combination"], (string?)a["envelope"], (string?)a["elementId"], (string?)a["shellId"]));
}
