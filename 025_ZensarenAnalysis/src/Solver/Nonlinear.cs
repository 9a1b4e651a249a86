using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>How a non-linear solve is run.</summary>
/// <param name="SecondOrder">Add the effect of the axial loads to the stiffness.</param>
/// <param name="MaxIterations">Corrections of the states given up on, when they have not settled by then.</param>
/// <param name="Tolerance">How small a change of an axial load, relative to the largest, counts as the same.</param>
public sealed record NonlinearOptions(bool SecondOrder = false, int MaxIterations = 30, double Tolerance = 1e-4);

/// <summary>The outcome of a solve that may take several correcting passes.</summary>
public sealed class NonlinearResult
{
    /// <summary>False when the states could not be settled: the problem mechanises in the states as they are, or, with the axial loads on the stiffness, turns unstable.</summary>
    public bool Ok { get; init; }
    public CaseResult? Result { get; init; }

    /// <summary>The same problem solved first, before any member opened, closed, went slack or was lifted: the reference of an amplification.</summary>
    public CaseResult? FirstOrder { get; init; }
    public int Iterations { get; init; }
    public bool Converged { get; init; }
    public string? Message { get; init; }
    public Mechanism? Mechanism { get; init; }

    /// <summary>The members left slack (index in <see cref="FrameProblem.Elements"/>), the position they end in.</summary>
    public List<int> Slack { get; init; } = [];

    /// <summary>The vertical supports that went up, node at the position they end in (empty when none).</summary>
    public List<int> Lifted { get; init; } = [];

    /// <summary>The displacements of the result against those of the first order reference; 1 when nothing moved.</summary>
    public double Amplification { get; init; } = 1.0;

    /// <summary>The axial load (+ tension) of the final solution, per element.</summary>
    public double[] Axial { get; init; } = [];
    public bool Unstable { get; init; }

    /// <summary>The problem in the states the solution was found in; null when it was not settled.</summary>
    public FrameProblem? States { get; init; }
}

/// <summary>
/// Solving a frame in which the force in a member decides its stiffness: a sag cable with one
/// stiffness under stretch and none against compression, a brace that only works under one sign of
/// the force, a support that only holds while pressed.
///
/// A body at rest is a body at rest for one use of every stiffness it has, until a sign goes its
/// way: the members present are those stretched, the supports that stay in place are those
/// pressing. So the states are settled by repetition -- solve, read the forces, open or close the
/// members and lift or set down the supports whose forces say so, and solve again. The iteration
/// must reach a state it has not reached before: a change found again is cycling between two
/// solutions neither of which holds, which is reported rather than left to run out of steps.
///
/// What the iteration corrects is the forces and the displacements; the reactions of a one way
/// member are zero, by the model.
///
/// Member forces here are read at the two ends of the member.
/// </summary>
public static class Nonlinear
{
    /// <summary>The axial load of an element, +tension, from its end forces.</summary>
    public static double AxialOf(ElementResult r) => (r.Forces[6] - r.Forces[0]) / 2;

    /// <summary>Whether solving the problem takes the states into account at all.</summary>
    public static bool HasStates(FrameProblem p)
    {
        // Without uplift supports or one-way members, a single linear solve already holds.
        return p.Uplift.Count > 0 || p.Elements.Any(e => e.Only != null);
    }

    /// <summary>The problem with the open members left out and the lifted supports freed, every member of its own stiffness there, every force there had pre-stressed in it.</summary>
    public static FrameProblem InStates(FrameProblem p, bool[] active, IReadOnlySet<int> lifted, double[]? axial)
    {
        var q = new FrameProblem { Layouts = p.Layouts };
        for (var i = 0; i < p.Nodes.Count; i++)
        {
            q.AddNode(p.Nodes[i], p.NodeIds[i], lifted.Contains(i) ? null : p.Held[i]);
        }
        for (var m = 0; m < p.Elements.Count; m++)
        {
            var e = p.Elements[m];
            // The pre-stress comes only from active members. A member that is not active is
            // carried with zero force and a flag.
            var na = active[m] && axial is not null ? axial[m] : 0.0;
            q.Elements.Add(active[m] && na == 0 ? e : e.With(na, !active[m])); // a zero pre-stress is none
        }
        q.Shells.AddRange(p.Shells);
        // Ground links are dropped only for supports that are lifted. Links between members stay.
        q.Links.AddRange(p.Links.Where(l => !l.Ground || !l.Nodes.Any(lifted.Contains))); // a lifted support's ground links go with it
        return q;
    }

    /// <summary>
    /// Solves a frame whose members are cables or braces or supports are at liberty. The states are
    /// settled by repetition; every state's system is built on the layout of the one before.
    /// </summary>
    public static NonlinearResult Solve(FrameProblem p, CaseLoads loads, NonlinearOptions o, FactorStore? store = null)
    {
        store ??= new FactorStore();
        FrameSystem? held = null;
        try
        {
        var ne = p.Elements.Count;
        var active = Enumerable.Repeat(true, ne).ToArray();
        var lifted = new HashSet<int>();
        double[]? axial = null;
        CaseResult? first = null;
        CaseResult? last = null;
        var solvedActive = (bool[])active.Clone();
        var solvedLifted = new HashSet<int>();

        // Whether an iteration has been seen again: repetition is cycling between two solutions,
        // neither of which holds the members they opened.
        var seen = new HashSet<string>();
        var one = p.Elements.Select((_, k) => k).Where(k => p.Elements[k].Only != null).ToList();
        // The segments of one member open and close together, keyed by Member, or by Id when
        // Member is null.
        var groups = one.GroupBy(k => p.Elements[k].Member ?? p.Elements[k].Id).Select(g => g.ToList()).ToList(); // the straights of one member dependent of each other
        // The starting state is recorded so that a return to all-active, none-lifted is caught as
        // a cycle.
        seen.Add(state());
        // The applied loads give the threshold below which a reaction counts as nought: floating
        // point dust is not read as a support to lift. The axial loads of the iteration are
        // compared relative to the largest of them, which is what a dimensionless tolerance means.
        var scale = Math.Max(1, loads.Sum.Length + loads.Surface.Sum(s => s.Item2.Length));
        FrameLayout? layout = null;

        for (var it = 1; it <= o.MaxIterations; it++)
        {
            var states = InStates(p, active, lifted, o.SecondOrder && axial is not null ? axial : null);
            // The last system is retired into the store before the next build so its factor
            // storage can be reused.
            held?.Retire(store);
            held = null;
            var (sys, msg) = FrameSystem.Build(states, FactorKind.Sparse, layout: layout, store: store);
            if (sys is null)
            {
                if (msg?.Mechanism == null)
                {
                    return new NonlinearResult { Ok = false, Iterations = it, Message = msg?.Refused ?? "The problem could not be assembled." };
                }
                // It mechanises in this state. With the axial loads on, the problem may instead be
                // unstable: then the same states without them do assemble.
                var unstable = false;
                if (o.SecondOrder && axial is not null)
                {
                    // A second build without axial loads tells instability apart from a true
                    // mechanism. That probe is retired straight away.
                    var quite = FrameSystem.Build(InStates(p, active, lifted, null), FactorKind.Sparse, layout: layout, store: store).Item1;
                    if (quite is not null)
                    {
                        unstable = true;
                        quite.Retire(store);
                    }
                }
                var slack = Enumerable.Range(0, ne).Where(k => !active[k]).ToList();
                return new NonlinearResult
                {
                    Ok = false, Iterations = it, Mechanism = msg.Mechanism, Unstable = unstable,
                    Slack = slack, Lifted = lifted.OrderBy(n => n).ToList(),
                    Message = unstable ? "Second order: unstable, the loads are past the critical ones (αcr < 1)."
                        : slack.Count > 0 || lifted.Count > 0 ? "A mechanism once " + Said(slack.Count, "member") + " went slack" + (lifted.Count > 0 ? " and " + Said(lifted.Count, "support") + " lifted" : "") + ": nothing holds node " + states.NodeIds[msg.Mechanism.Node] + $" ({FrameSolver.DofName(msg.Mechanism.Dof)})."
                        : $"A mechanism at node {states.NodeIds[msg.Mechanism.Node]} ({FrameSolver.DofName(msg.Mechanism.Dof)}).",
                };
            }
            layout = sys.Layout;
            held = sys;

            var res = sys.SolveCase(loads);
            // The first successful solve is taken as the first-order reference of the
            // amplification.
            first ??= res;

            // The axial loads of this state: every member's tension.
            var n = new double[ne];
            for (var m = 0; m < ne; m++)
            {
                n[m] = active[m] ? AxialOf(res.Elements[m]) : 0.0;
            }
            var maxN = n.Length == 0 ? 0.0 : n.Max(Math.Abs);

            // The threshold below which a member force counts as nothing: a millionth of the
            // largest force.
            var tol = 1e-6 * maxN + 1e-9;
            var delta = false;

            // Every member opens or closes only under one of the forces it reads, roughly; it is
            // the average of the member's axial load over a straight, and the ambiguity of a
            // single near zero end cancels over the whole of the member.
            solvedActive = (bool[])active.Clone();
            var solved = new HashSet<int>();
            foreach (var k in lifted) { solved.Add(k); }
            solvedLifted = solved;
            foreach (var grp in groups)
            {
                var tension = states.Elements[grp[0]].Only == "tension";
                if (active[grp[0]])
                {
                    var nAvg = grp.Average(k => n[k]);
                    // A tension member opens under net compression and a compression member under
                    // net tension. Forces within tol are not enough to open either.
                    if (tension ? nAvg < -tol : nAvg > tol)
                    {
                        foreach (var k in grp) { active[k] = false; }
                        delta = true;
                    }
                }
                else
                {
                    // Open: whether the displacements of the member's ends would stretch it (or,
                    // for a compression member, shorten it) again.
                    double sum = 0;
                    foreach (var k in grp)
                    {
                        var e = states.Elements[k];
                        var gl = new double[12];
                        Array.Copy(res.U, e.I * 6, gl, 0, 6);
                        Array.Copy(res.U, e.J * 6, gl, 6, 6);
                        var pl = e.ToLocal(gl);
                        // This is the change in length along the local axis, summed over the
                        // segments of the group.
                        sum += pl[6] - pl[0];
                    }
                    if (tension ? sum > 1e-9 : sum < -1e-9) // a cable's chord closes under a stretching
                    {
                        foreach (var k in grp) { active[k] = true; }
                        delta = true;
                    }
                }
            }
            foreach (var e in p.Uplift)
            {
                if (!lifted.Contains(e))
                {
                    // A support presses by its reaction, which leaves floating point's own noise be
                    // where nothing lifts it.
                    if ((res.Reactions.TryGetValue(e, out var pull) ? pull[2] : 0) < -1e-9 * scale)
                    {
                        lifted.Add(e);
                        delta = true;
                    }
                }
                else if (res.U[e * 6 + 2] < -1e-9)
                {
                    lifted.Remove(e);
                    delta = true;
                }
            }

            // The axial loads are the geometric stiffness's, and the confirmation of the loop
            // compares them to the ones they were when the stiffness was built.
            var settled = !o.SecondOrder || (axial is not null && axial.Zip(n).All(x => Math.Abs(x.First - x.Second) <= o.Tolerance * maxN + 1e-6));
            axial = n;
            last = res;

            if (!delta && settled)
            {
                return Done(it, true, null);
            }
            // A cycle is checked only when states changed. If only the axial loads moved, the loop
            // continues until MaxIterations.
            if (delta && !seen.Add(state()))
            {
                return Done(it, false, "The one-way members and supports did not settle: they go back to states already tried.");
            }
        }
        return Done(o.MaxIterations, false, $"Not settled in {o.MaxIterations} iterations.");

        // The states the solve holds now: the members standing and the supports lifted.
        string state() => string.Concat(active.Select(a => a ? '1' : '0')) + "|" + string.Join(",", lifted.OrderBy(n => n));

        NonlinearResult Done(int it, bool converged, string? message)
        {
            var slack = Enumerable.Range(0, ne).Where(k => !solvedActive[k]).ToList();
            return new NonlinearResult
            {
                Ok = true, Result = last, FirstOrder = first, Iterations = it, Converged = converged, Message = message,
                Slack = slack, Lifted = solvedLifted.OrderBy(n => n).ToList(),
                Amplification = Amplification(first!, last!), Axial = axial ?? new double[ne],
                States = InStates(p, solvedActive, solvedLifted, null),
            };
        }
        }
        finally
        {
            held?.Retire(store);
        }
    }

    private static string Said(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

    /// <summary>The ratio of the largest displacement in a solve against the first order reference's.</summary>
    private static double Amplification(CaseResult first, CaseResult last)
    {
        var d0 = Disp(first.U);
        // Below 1e-4 the reference is treated as no movement, which avoids dividing by near zero.
        return d0 > 1e-4 ? Disp(last.U) / d0 : 1.0;
    }

    /// <summary>The largest horizontal displacement of a node, from a displacement vector (6-dof nodes).</summary>
    internal static double Disp(double[] u)
    {
        var d = 0.0;
        // Only dofs 0 and 1 of each node are read, so vertical and rotational motion are ignored.
        for (var i = 0; i + 1 < u.Length; i += 6)
        {
            d = Math.Max(d, Math.Sqrt(u[i] * u[i] + u[i + 1] * u[i + 1]));
        }
        return d;
    }

}
