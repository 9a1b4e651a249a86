/*
 * Builds the JSON reply to a results request for one selection: node displacements, support
 * reactions, per-member diagrams, extremes and deflection, then model-wide maxima. The selection
 * becomes a list of states. On an envelope each table reports per-component minima and maxima
 * across those states; otherwise each table uses only the first state. The focus list decides
 * which members appear and, through their end nodes, which nodes and reactions appear. Shell
 * results come from ShellResults and are merged in after the frames, and the static Diagram turns
 * query arguments into an Ask for the instance Diagram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// One model's results, as the <c>results</c> message asks for them.
/// </summary>
public sealed partial class AnalysisRun
{
    /// The results tables for the selection the ask names — a case, a
    /// combination, or the envelope — together with the model's maxima.
    public JsonObject Results(Ask ask)
    {
        Selection sel = Select(ask);
        FrameProblem problem = Problem.Problem;
        List<FrameElement> members = Problem.Members;
        /// <c>elementId</c> narrows the rows and the maxima. A
        /// <c>shellId</c> alone asks for the shells instead of the members.
        bool shells = ask.ShellId != null && ask.ElementId == null;
        // When only shells are asked for, the focus is empty, so no frame rows and no frame maxima
        // are produced.
        List<int> focus = shells ? new() : ElementsFor(ask.ElementId);
        JsonObject o = new JsonObject
        {
            ["kind"] = sel.Kind,
            ["key"] = sel.Key,
            ["name"] = sel.Name,
            ["units"] = new JsonObject { ["length"] = "m", ["rotation"] = "rad", ["force"] = "kN", ["moment"] = "kN·m" },
        };
        // Only nodes at member ends are listed: every member's ends with no elementId, only the
        // focused members' ends with one, and none for a shell-only ask.
        IEnumerable<int> membered = shells ? Array.Empty<int>()
                : (ask.ElementId == null ? members.SelectMany(e => new[] { e.I, e.J })
                    : focus.SelectMany(i => new[] { members[i].I, members[i].J }));
        // Distinct and sorted, so a node shared by several members appears once, in ascending
        // index order.
        List<int> byNode = membered.Distinct().OrderBy(n => n).ToList();
        List<State> states = States(sel);
        bool env = sel.Kind == "envelope";
        if (env)
        {
            // Names the combinations in the order of sel.Sets, so a reader can see what the
            // envelope spans.
            o["combinations"] = new JsonArray(sel.Sets.Select(s => (JsonNode)s.Name).ToArray());
        }

        JsonArray nodes = new();
        (string id, double mag)? top = null;
        foreach (int n in byNode)
        {
            // One six-entry vector per state; the magnitude below uses only the first three
            // entries, for example (0.003, 0.004, 0) gives 0.005.
            List<double[]> values = states.Select(s => Enumerable.Range(0, 6).Select(d => NodeU(s, n, d)).ToArray()).ToList();
            foreach (double[] x in values)
            {
                double m = Math.Sqrt((x[0] * x[0]) + (x[1] * x[1]) + (x[2] * x[2]));
                // A strict comparison keeps the first node to reach the largest magnitude, so on a
                // tie the lower node index wins.
                if (top == null || m > top.Value.mag)
                {
                    top = (problem.NodeIds[n], m);
                }
            }
            JsonObject row = new JsonObject { ["id"] = problem.NodeIds[n], ["at"] = V3(problem.Nodes[n], 6) };
            if (env)
            {
                // Each component is reduced on its own, so the min vector can mix values from
                // different states.
                row["min"] = Arr(Enumerable.Range(0, 6).Select(d => values.Min(x => x[d])), 9);
                row["max"] = Arr(Enumerable.Range(0, 6).Select(d => values.Max(x => x[d])), 9);
            }
            else
            {
                // Outside an envelope only the first state is reported.
                row["d"] = Arr(values[0], 9);
            }
            nodes.Add(row);
        }
        o["nodes"] = nodes;

        HashSet<int> kept = byNode.ToHashSet();
        JsonArray reactions = new();
        // The union of supported nodes over all states, in ascending order, so a support present
        // in only some states is still listed.
        foreach (int n in states.SelectMany(s => s.Reactions.Keys).Distinct().OrderBy(n => n))
        {
            // With no filter every support is kept; with a filter only supports at the listed
            // nodes, so a shell-only ask yields no reactions.
            if ((ask.ElementId == null && ask.ShellId == null) || kept.Contains(n))
            {
                List<double[]> values = states.Select(s => ReactionOf(s, n)).ToList();
                JsonObject row = new JsonObject { ["node"] = problem.NodeIds[n], ["at"] = V3(problem.Nodes[n], 6) };
                if (env)
                {
                    row["min"] = Arr(Enumerable.Range(0, 6).Select(d => values.Min(x => x[d])), 6);
                    row["max"] = Arr(Enumerable.Range(0, 6).Select(d => values.Max(x => x[d])), 6);
                }
                else
                {
                    row["f"] = Arr(values[0], 6);
                }
                reactions.Add(row);
            }
        }
        o["reactions"] = reactions;

        JsonArray frames = new();
        (string id, double x, double v)?[] gov = new (string, double, double)?[6];
        (string id, double x, double v)?[] gup = new (string, double, double)?[6];
        (string id, double x, double v)? topDef = null;

        foreach (int k in focus)
        {
            FrameElement m = members[k];
            JsonObject row = new JsonObject
            {
                ["id"] = m.Id,
                ["sourceId"] = m.SourceId,
                ["name"] = m.Name,
                ["length"] = R(m.L),
            };
            /// The diagrams along the member at eleven stations. On an
            /// envelope each station carries its quantity's range across
            /// the states.
            List<List<Section>> along = states.Select(s => MemberAlong(k, s)).ToList();
            JsonArray stations = new();
            // Eleven stations, i from 0 to 10, so each MemberAlong list needs at least eleven
            // sections; x is read from the first state.
            for (int i = 0; i <= 10; i++)
            {
                JsonObject at = new JsonObject { ["x"] = R(along[0][i].X) };
                for (int q = 0; q < 6; q++)
                {
                    // On an envelope each quantity becomes a [min, max] pair taken across states
                    // at the same station.
                    at[Section.Names[q]] = env
                        ? new JsonArray(R(along.Min(st => st[i][q])), R(along.Max(st => st[i][q])))
                        : R(along[0][i][q]);
                }
                stations.Add(at);
            }
            row["stations"] = stations;

            JsonObject extrema = new JsonObject();
            List<Extreme[]> runs = states.Select(s => MemberExtremes(k, s)).ToList();
            for (int q = 0; q < 6; q++)
            {
                // The maximum and the minimum may come from different states, and each keeps the
                // position where it occurred.
                Extreme hi = runs.MaxBy(x => x[q].Max)![q];
                Extreme lo = runs.MinBy(x => x[q].Min)![q];
                extrema[Section.Names[q]] = new JsonObject
                {
                    ["max"] = R(hi.Max), ["xMax"] = R(hi.XMax),
                    ["min"] = R(lo.Min), ["xMin"] = R(lo.XMin),
                };
                // gov holds the largest maximum and gup the smallest minimum over all focused
                // members; strict comparisons keep the earlier member on a tie.
                if (gov[q] == null || hi.Max > gov[q]!.Value.v)
                {
                    gov[q] = (m.Id, hi.XMax, hi.Max);
                }
                if (gup[q] == null || lo.Min < gup[q]!.Value.v)
                {
                    gup[q] = (m.Id, lo.XMin, lo.Min);
                }
            }
            row["extremes"] = extrema;

            /// How far the profile pulls away from the straight between its
            /// ends, the largest over all the states.
            double dx = 0;
            double dy = 0;
            foreach (State state in states)
            {
                // Twenty-one points at steps of L/20, so a 5 m member is sampled every 0.25 m.
                for (int i = 0; i <= 20; i++)
                {
                    double xi = m.L * i / 20;
                    (_, double uy, double uz) = MemberDeflection(k, state, xi);
                    double ya, za, yb, zb;
                    if (state.Seismic != null)
                    {
                        /// A seismic profile runs between its ends' own
                        /// displacements.
                        (_, ya, za) = MemberDeflection(k, state, 0);
                        (_, yb, zb) = MemberDeflection(k, state, m.L);
                    }
                    else
                    {
                        // For other states the chord ends come from entries 1, 2 and 7, 8 of the
                        // member's end vector.
                        double[] e = MemberEnds(k, state.Elements);
                        ya = e[1]; za = e[2];
                        yb = e[7]; zb = e[8];
                    }
                    double ry = xi / m.L;
                    // Subtracts the straight line between the ends: with ya = 0.01, yb = 0.03 and
                    // uy = 0.025 at midspan, the chord gives 0.02 and gy is 0.005.
                    double gy = uy - (ya + (yb - ya) * ry);
                    double gz = uz - (za + (zb - za) * ry);
                    double dev = Math.Sqrt((gy * gy) + (gz * gz));
                    // Starting from zero with a strict test, a member that never leaves its chord
                    // reports 0 at x = 0.
                    if (dev > dy)
                    {
                        dy = dev;
                        dx = xi;
                    }
                }
            }
            row["deflection"] = new JsonObject { ["max"] = R(dy, 9), ["x"] = R(dx) };
            // Keeps the member with the largest chord deviation for the model-wide deflection
            // maximum.
            if (topDef == null || dy > topDef.Value.v)
            {
                topDef = (m.Id, dx, dy);
            }
            frames.Add(row);
        }
        o["frames"] = frames;

        JsonObject maxima = new JsonObject();
        // With no listed nodes no displacement maximum is written.
        if (top is (string tn, double tv))
        {
            maxima["displacement"] = new JsonObject { ["node"] = tn, ["value"] = R(tv, 9) };
        }
        if (topDef is (string dn, double dp, double dv))
        {
            maxima["deflection"] = new JsonObject { ["frame"] = dn, ["x"] = R(dp), ["value"] = R(dv, 9) };
        }
        for (int q = 0; q < 6; q++)
        {
            // gov and gup are filled in the same loop, so both are set exactly when at least one
            // member was focused.
            if (gov[q] is { } hi1 && gup[q] is { } lo1)
            {
                maxima[Section.Names[q]] = new JsonObject
                {
                    ["max"] = new JsonObject { ["frame"] = hi1.id, ["x"] = R(hi1.x), ["value"] = R(hi1.v) },
                    ["min"] = new JsonObject { ["frame"] = lo1.id, ["x"] = R(lo1.x), ["value"] = R(lo1.v) },
                };
            }
        }
        /// The shell results, and the maxima they add.
        if (problem.Shells.Count > 0 && (ask.ElementId == null || ask.ShellId != null))
        {
            (JsonArray shellsMembers, List<(string unit, JsonNode members)> maximaList) acc = ShellResults(sel, ask.ShellId);
            // Shell results are added only when the model has shells and either no elementId was
            // given or a shellId was.
            JsonArray shellsMembers = acc.shellsMembers;
            List<(string unit, JsonNode members)> act = acc.maximaList;
            o["shells"] = shellsMembers;
            foreach ((string unit, JsonNode value) in act)
            {
                // Shell maxima are stored under their own keys and replace any frame maximum of
                // the same name.
                maxima[unit] = value;
            }
        }
        o["maxima"] = maxima;
        return o;
    }

    /// <summary>
    /// Answers a diagram query: the selection named by the arguments, the
    /// quantity, and a scale when one is given as a finite number.
    /// </summary>
    public static JsonObject Diagram(IQueryContext q, JsonObject a)
    {
        AnalysisRun s = For(q);
        // The fifth argument is null, so a diagram query never asks for shells.
        AnalysisRun.Ask ask = new AnalysisRun.Ask((string)a["case"], (string)a["combination"], (string)a["envelope"], (string)a["elementId"], null);
        string quantity = (string)a["quantity"];
        JsonNode? v = a["scale"];
        double n;
        // The scale is null when absent, not a number by Json.Number, NaN or infinite; a numeric 2
        // passes through as 2.0.
        double? scale = v == null || Zensaren.Model.Json.Number(v) is not double w || !double.IsFinite(n = w) ? null : n;
        return s.Diagram(ask, quantity, scale);
    }
}
