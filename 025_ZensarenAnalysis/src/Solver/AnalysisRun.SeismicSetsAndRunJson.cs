/*
 * wires an analysis run to a query context so that its seismic run is built only on demand, turns
 * that run into the signed seismic load sets, and serializes the run's results as one JSON object.
 * SeismicSets reads the factory that For stores, so a run made only by Of has no seismic sets.
 * Each set is a list of (solution case index, factor) terms, and Terms draws these from the
 * nonlinear sets or from the solved cases. RunJson reads Problem, Solution, Report and Notes, and
 * adds its optional sections only when their source has something to show.
 */
using System.Text.Json.Nodes;
using Zensaren.Analysis.Seismic;
using static Zensaren.Analysis.Combinations;
using Zensaren.Platform;

namespace Zensaren.Analysis.Solver;

public sealed partial class AnalysisRun
{
    public static AnalysisRun For(IQueryContext q)
    {
        var r = Of(q);
        // the factory is stored, not called: SeismicRun.Of runs only when SeismicSets asks for it,
        // on each such call.
        r._seismicOf = () => SeismicRun.Of(q);
        return r;
    }

    /// <summary>the sign of a seismic combination key: <c>+1</c> or <c>-1</c> by its ending,
    /// <c>0</c> for any other key</summary>
    internal static double SeismicSign(string key) =>
        key.StartsWith("seismic/")
            ? key.EndsWith("/+") ? +1
            : key.EndsWith("/-") ? -1 : 0
            : 0;

    /// <summary>the earthquake's sets: the gravity's own, <c>G + AEd</c> and <c>G − AEd</c>, and each
    /// seismic combination under both signs. Without a seismic run there are none: <c>null</c>, or an
    /// error when they are <paramref name="required"/>.</summary>
    private (SeismicRun Run, List<(string Key, string Name, List<(int, double)> Terms)> Sets)?
        SeismicSets(bool required)
    {
        // a null factory means the run was not made through For; this is not a failed analysis.
        if (_seismicOf is null)
        {
            if (required)
            {
                throw new CommandException("The seismic results are asked through the analysis queries.");
            }

            return null;
        }

        var r = _seismicOf();
        if (!r.Ok)
        {
            if (required)
            {
                // the message depends on whether seismic settings were given, which separates a
                // failed modal analysis from missing parameters.
                throw new CommandException(r.Settings.Given
                    ? "The seismic analysis did not run: analysis.modal says why."
                    : "Give the seismic parameters first (analysis.setSeismic).");
            }

            return null;
        }

        // the two gravity sets each get their own copy of r.Gravity. By contrast, each
        // combination's "+" and "−" sets below share a single terms list, so changing one changes
        // the other.
        var sets = new List<(string Key, string Name, List<(int, double)> Terms)>
        {
            ("seismic/+", r.GravityName + " + AEd", r.Gravity.ToList()),
            ("seismic/-", r.GravityName + " − AEd", r.Gravity.ToList()),
        };
        foreach (var c in SeismicCombinations)
        {
            var terms = Terms(c);
            sets.Add(("seismic/" + c.Id + "/+", c.Name + ": " + c.Formula + " + AEd", terms));
            sets.Add(("seismic/" + c.Id + "/-", c.Name + ": " + c.Formula + " − AEd", terms));
        }

        return (r, sets);
    }

    /// <summary>a seismic combination as a linear set: its nonlinear set when it has one, its own
    /// factors otherwise (only the cases the solution holds)</summary>
    private List<(int, double)> Terms(Combination c) =>
        NonlinearSets.Count > 0 && NonlinearIndex().TryGetValue(c.Key, out var mine)
            ? [(mine, 1.0)]
            : c.Factors.Select(f => (Solution!.Cases.FindIndex(x => x.Id == f.Case.Id), f.Value))
                .Where(x => x.Item1 >= 0).ToList();

    public JsonObject RunJson()
    {
        // problem is the inner problem, which holds nodes, elements and shells by index. Problem
        // is the outer one, with members, cases, surfaces and refused frames.
        var problem = Problem.Problem;
        // nodes counts the distinct end nodes of members, so a node no member reaches is not
        // counted. Without a solution, dofs, solveMs and profile fall back to 0.
        var j = new JsonObject
        {
            ["ok"] = Ok,
            ["dofs"] = Solution?.Dofs ?? 0,
            ["elements"] = Problem.Members.Count,
            ["nodes"] = Problem.Members.SelectMany(e => new[] { e.I, e.J }).Distinct().Count(),
            ["settings"] = Problem.Settings.ToJson(),
            ["solveMs"] = R(Solution?.SolveMs ?? 0, 2),
            ["totalMs"] = R(TotalMs, 2),
            ["profile"] = Solution?.Profile ?? 0,
        };
        var cases = new JsonArray();
        foreach (var c in Report.Cases)
        {
            // a report case is matched by Id to a problem case and a solution case, and either can
            // be missing. sumLoads takes the solved sum first, then the problem's load sum, then a
            // zero vector. Without a solution, sumReactions, balance and balanced are null.
            // toGround appears only above 1e-9, and it is null whenever mc is null, because the
            // lifted comparison is then false.
            var mc = Problem.Cases.FirstOrDefault(x => x.Loads.Id == c.Id);
            var res = Solution?.Cases.FirstOrDefault(x => x.Id == c.Id);
            cases.Add(new JsonObject
            {
                ["id"] = c.Id,
                ["code"] = c.Code,
                ["sumLoads"] = V3(res?.SumLoads ?? mc?.Loads.Sum ?? default, 6),
                ["sumReactions"] = res is not null ? V3(res.SumReactions, 6) : null,
                ["balance"] = res?.Balance,
                ["balanced"] = res is not null ? res.Balance <= Balanced : (bool?)null,
                ["unmapped"] = R(mc?.Unmapped ?? 0, 6),
                ["toGround"] = mc?.ToGround.Length > 1e-9 ? V3(mc.ToGround, 6) : null,
            });
        }

        j["cases"] = cases;

        // the shells: the surfaces meshed into the solve, the four- and three-node elements made of
        // them, and per surface the elements it put in
        var perGroup = problem.Shells.GroupBy(s => s.Group ?? "")
            .ToDictionary(g => g.Key, g => g.Count());
        // perGroup counts shell elements per group, with a null group taken as "". A surface
        // matches by its key, so a surface with no elements gets 0 from GetValueOrDefault.
        if (Problem.ShellInfo is { } si)
        {
            j["shells"] = new JsonObject
            {
                ["surfaces"] = si.Surfaces,
                ["elements"] = si.Elements,
                ["quads"] = si.Quads,
                ["triangles"] = si.Triangles,
                ["nodes"] = si.Nodes,
                ["meshSize"] = si.MeshSize,
                ["list"] = new JsonArray(Problem.Surfaces.OrderBy(x => x.Value.Item2, StringComparer.Ordinal)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        // the list is sorted by surface name with ordinal comparison, so the order
                        // does not depend on culture.
                        ["id"] = x.Key, ["sourceId"] = x.Value.Item1, ["name"] = x.Value.Item2,
                        ["kind"] = x.Value.Item3, ["elements"] = perGroup.GetValueOrDefault(x.Key),
                    }).ToArray()),
            };
        }

        // the combinations: key, kind and name
        j["combinations"] = new JsonArray(Combinations.Select(c => (JsonNode)new JsonObject
            { ["key"] = c.Key, ["kind"] = c.Kind, ["name"] = c.Name }).ToArray());

        // the nonlinear, supports and sheeting sections are left out entirely when their builders
        // return null.
        if (NonlinearJson() is { } nl)
        {
            j["nonlinear"] = nl;
        }

        if (SupportsJson() is { } sp)
        {
            j["supports"] = sp;
        }

        if (SheetingJson() is { } shg)
        {
            j["sheeting"] = shg;
        }

        // mech.Node, mech.Elements and mech.Moving are indices into problem's arrays, and they are
        // mapped to ids and positions here. The message names at most six distinct element names.
        // With no elements, it says that no bar reaches the node.
        if (Solution?.Mechanism is { } mech)
        {
            var pos = problem.Nodes[mech.Node];
            j["mechanism"] = new JsonObject
            {
                ["node"] = problem.NodeIds[mech.Node],
                ["at"] = V3(pos, 6),
                ["dof"] = FrameSolver.DofName(mech.Dof),
                ["elements"] = new JsonArray(mech.Elements
                    .Select(k => (JsonNode)problem.Elements[k].Id).ToArray()),
                // the same, named in the structural language: the structures the inert bars come from
                ["sources"] = new JsonArray(mech.Elements.Select(k => problem.Elements[k].SourceId)
                    .Distinct().Select(x => (JsonNode)x).ToArray()),
                ["names"] = new JsonArray(mech.Elements.Select(k => problem.Elements[k].Name)
                    .Distinct().Select(x => (JsonNode)x).ToArray()),
                ["moving"] = new JsonArray(mech.Moving.Select(n => (JsonNode)new JsonObject
                    { ["node"] = problem.NodeIds[n], ["at"] = V3(problem.Nodes[n], 6) }).ToArray()),
                ["movingElements"] = new JsonArray(mech.MovingElements
                    .Select(k => (JsonNode)problem.Elements[k].Id).ToArray()),
                ["movingNames"] = new JsonArray(mech.MovingElements
                    .Select(k => problem.Elements[k].Name).Distinct().Select(x => (JsonNode)x).ToArray()),
                ["message"] = $"A mechanism at node {problem.NodeIds[mech.Node]} " +
                              $"({R(pos.X, 3)}, {R(pos.Y, 3)}, {R(pos.Z, 3)}), {FrameSolver.DofName(mech.Dof)}: nothing holds it" +
                              (mech.Elements.Count > 0
                                  ? " (" + string.Join(", ", mech.Elements.Select(k => problem.Elements[k].Name).Distinct().Take(6)) + ")."
                                  : " (no bar reaches it)."),
            };
        }

        // refused appears only when at least one frame was refused.
        if (Problem.Refused.Count > 0)
        {
            j["refused"] = new JsonArray(Problem.Refused.Select(r => (JsonNode)new JsonObject
            {
                ["id"] = r.Frame.Id, ["sourceId"] = r.Frame.Source.SourceId, ["name"] = r.Frame.Source.Name,
                ["reason"] = r.Reason
            }).ToArray());
        }

        // notes is always written, as an empty array when there are none.
        j["notes"] = new JsonArray(Notes.Select(n => (JsonNode)n).ToArray());
        return j;
    }
}
