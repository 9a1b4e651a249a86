using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>Runs a graph's nodes in order, within a time budget.</summary>
public sealed class Evaluator
{
    /// <summary>
    /// The public constructor starts a fresh run, so its clock and its command count begin here.
    /// The empty prefix marks the top graph, and it has no injected pins.
    /// </summary>
    public Evaluator(GraphDoc doc, IModelView model, ModuleCatalog catalog,
                     TrackingContext commands, IQueryContext query, TimeSpan budget)
        : this(doc, model, catalog, commands, query, budget, new Run(), "",
               new Dictionary<(string, string), object?>()) { }

    Evaluator(GraphDoc doc, IModelView model, ModuleCatalog catalog,
              TrackingContext? commands, IQueryContext? query, TimeSpan budget,
              Run run, string prefix, Dictionary<(string, string), object?> injected)
    {
        this.doc = doc;
        this.model = model;
        this.catalog = catalog;
        this.commands = commands;
        this.query = query;
        this.budget = budget;
        _run = run;
        _prefix = prefix;
        _injected = injected;
    }

    /// <summary>The storey everything is drawn into, when there is one.</summary>
    public string? Storey { get; init; }

    /// <summary>What every node gave back, by its path inside the graph.</summary>
    public Dictionary<string, NodeResult> Results => _run.Results;

    /// <summary>What the commands made.</summary>
    public List<string> Made => _run.Made;

    public int Calls => _run.Calls;

    public const string CommandPrefix = "command:";
    public const string QueryPrefix = "query:";

    readonly GraphDoc doc;
    readonly IModelView model;
    readonly ModuleCatalog catalog;
    readonly TrackingContext? commands;
    readonly IQueryContext? query;
    readonly TimeSpan budget;

    // The things that count across a whole run — the numbers, what every node
    // gave back, what the commands made, and the clock the budget is timed
    // on. A nested graph's nodes keep their places, so every count is taken
    // over all of the graph, and one run’s commands share one limit.
    readonly Run _run;
    /// <summary>Where a nested graph’s nodes sit in its parent: "" for the parent itself.</summary>
    readonly string _prefix;
    /// <summary>What a grouped node gets on its input pins, from the parent.</summary>
    readonly Dictionary<(string Node, string Port), object?> _injected;
    Stopwatch _clock => _run.Clock;

    /// <summary>
    /// Every one of a run’s numbers, so that a grouped graph’s nodes — which
    /// are run by their own evaluator — count against the same limits, keep
    /// the same places, and answer the same clock.
    /// </summary>
    sealed class Run
    {
        public readonly Dictionary<string, NodeResult> Results = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Kinds = new(StringComparer.Ordinal);
        public readonly List<string> Made = new();
        /// <summary>
        /// The budget is timed from when the run is created, not from when each node starts. Nested
        /// evaluators share this clock, so time spent inside a group counts against the parent's
        /// budget.
        /// </summary>
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public int Calls;
    }

    /// <summary>RunAll has run as far as it could and cannot go on.</summary>
    sealed class Stop : Exception
    {
        public Stop(NodeResult at) => At = at;
        public NodeResult At { get; }
    }

    NodeResult RunNode(GraphNode node)
    {
        // IsCommand is set before anything can throw, so even a node that fails or stops still
        // reports whether it was a command.
        var result = new NodeResult { IsCommand = node.Kind.StartsWith(CommandPrefix, StringComparison.Ordinal) };
        try
        {
            if (node.IsGroup) { RunGroup(node, result); return result; }

            var (inputs, whole, outs, run) = Prepare(node);

            // A command or a query node can be handed a list; then it is run once
            // for every line of it — even at an input it takes whole, when that
            // list holds lines rather than a single point.
            var nested = node.Kind.StartsWith(CommandPrefix, StringComparison.Ordinal)
                         || node.Kind.StartsWith(QueryPrefix, StringComparison.Ordinal) ? whole : null;
            var (values, ran, failed, firstError) =
                Map(run, inputs, whole, outs.Length, nested);

            for (var i = 0; i < outs.Length; i++) result.Outputs[outs[i]] = values[i];
            result.Items = ran;
            result.Failed = failed;
            // A node fails as a whole only when every line it ran failed. When the lists are
            // empty, ran and failed are both 0, so the node succeeds with empty outputs.
            if (failed > 0 && failed == ran)
                throw new CommandException(firstError);
            // Some of them failed — the graph goes on, and Redo says which.
            if (failed > 0) result.Warning = $"{failed} of {ran} failed: {firstError}";

            // A node may not hand the graph more values than the graph can carry.
            foreach (var (name, value) in result.Outputs)
                if (Values.Size(value) > 20000)
                    throw new CommandException(
                        $"„{name}” holds more than 10000 items.");
        }
        catch (GraphStopped stopped)
        {
            // A graph may not stop in the middle of a change: what is on the
            // canvas then is not what the model is.
            result.Outputs.Clear();
            result.Error = stopped.Message;
            // Stop carries the result up to RunAll, which records it and marks every later node as
            // not reached. It is thrown out of this method rather than returned.
            throw new Stop(result);
        }
        catch (Exception e) when (e is not Stop)
        {
            // Any other error fails only this node. Its outputs are cleared so that no later wire
            // reads a half-made value, and the graph goes on.
            result.Outputs.Clear();
            result.Error = Message(e);
        }
        return result;
    }

    /// <summary>Runs every node, in an order that does not depend on where it was put.</summary>
    public Evaluator RunAll()
    {
        var order = doc.Order();
        for (var i = 0; i < order.Count; i++)
        {
            var node = order[i];
            // The kind is recorded before the node runs, so Shapes can look it up for every path,
            // including nodes inside groups and nodes that stopped.
            _run.Kinds[_prefix + node.Id] = node.Kind;
            try
            {
                Results[_prefix + node.Id] = RunNode(node);
            }
            catch (Stop stop)
            {
                Results[_prefix + node.Id] = stop.At;
                // Everything that was written before the graph stopped stands;
                // the nodes after it are marked as not reached.
                foreach (var rest in order.Skip(i + 1))
                    Results[_prefix + rest.Id] = new NodeResult
                    {
                        Error = "Not reached: the graph was stopped before it.",
                        IsCommand = rest.Kind.StartsWith(CommandPrefix, StringComparison.Ordinal),
                    };
                // Inside a group the Stop goes on to the parent's RunNode, so the parent's
                // remaining nodes are also marked as not reached.
                if (_prefix.Length > 0) throw; // a nested graph stopping stops the frame around it
                break;
            }
        }
        return this;
    }

    /// <summary>
    /// Runs what is inside a grouped node: its wires from outside come in at
    /// the pins they are for, and what is at its outputs goes out of it — so
    /// that a group of many nodes is used like a single one.
    /// </summary>
    void RunGroup(GraphNode node, NodeResult result)
    {
        // What this node gets from the graph around it.
        var injected = new Dictionary<(string, string), object?>();
        foreach (var w in doc.Wires.Where(w => w.To == node.Id))
        {
            var from = Results.GetValueOrDefault(_prefix + w.From);
            if (from is null || from.Error is not null)
                throw new CommandException($"The input „{w.In}” has nothing: „{Name(doc.Node(w.From))}” failed.");
            var port = node.Ins.First(p => p.Name == w.In);
            // A group pin maps to a pin of one inner node. The value is keyed by that inner node
            // and its port, not by the group's pin name.
            injected[(port.Node, port.Port)] = from.Outputs.GetValueOrDefault(w.Out);
        }

        // Every inner result is stored under "parentPrefix + groupId/", so several groups can hold
        // nodes with the same id. The trailing slash keeps the StartsWith filter below from
        // matching a sibling whose id begins with the same text.
        var path = _prefix + node.Id + "/";
        new Evaluator(node.Inner, model, catalog, commands, query, budget, _run, path, injected)
        { Storey = Storey }.RunAll();

        // What the group gives out is what a node at its output gave out —
        // even when one of them went wrong, so that something is not lost for
        // the others, and Redo names what went wrong in all of them.
        string? failed = null;
        foreach (var p in node.Outs)
        {
            var out_ = Results.GetValueOrDefault(path + p.Node);
            if (out_ is null || out_.Error is not null) { failed ??= $"„{Name(node.Inner.Node(p.Node))}” inside failed: {out_?.Error}"; continue; }
            result.Outputs[p.Name] = out_.Outputs.GetValueOrDefault(p.Port);
        }
        // A group fails only when it has outputs and none of them produced a value. If some
        // outputs survive, the failure becomes a warning instead.
        if (failed is not null && result.Outputs.Count == 0 && node.Outs.Count > 0) throw new CommandException(failed);

        // Everything that went wrong inside, not only an output that got hit —
        // so that Redo names it.
        var inner = Results.Where(x => x.Key.StartsWith(path, StringComparison.Ordinal)).Select(x => x.Value).ToList();
        var inFailed = inner.Count(r => r.Error is not null);
        if (failed is not null || inFailed > 0)
            result.Warning = failed ?? $"{inFailed} of the {inner.Count} nodes inside failed.";
    }

    /// <summary>What an error says: the reason, without the type's name when it is one of ours.</summary>
    static string Message(Exception e)
        => e is CommandException or Zensaren.Model.ModelException or ExprException
            ? e.Message
            : $"{e.GetType().Name}: {e.Message}";

    (Dictionary<string, object?> Inputs, HashSet<string> Whole, string[] Outputs, Func<Dictionary<string, object?>, object?[]> Run)
        Prepare(GraphNode node)
    {
        // What the wires bring.
        var inputs = new Dictionary<string, object?>(StringComparer.Ordinal);
        // This is a copy, so adding to it for builtin settings and list arguments never changes
        // node.Whole.
        var whole = new HashSet<string>(node.Whole, StringComparer.Ordinal);
        foreach (var w in doc.Wires.Where(w => w.To == node.Id))
        {
            var from = Results.GetValueOrDefault(_prefix + w.From);
            if (from is not null && from.Error is null)
                { inputs[w.In] = from.Outputs.GetValueOrDefault(w.Out); continue; }
            throw new CommandException($"The input „{w.In}” has nothing: „{Name(doc.Node(w.From))}” failed.");
        }
        // What a group hands the graph inside it — but only to the pin it is
        // for, so that several nodes can take one pin of the same name.
        foreach (var ((gid, port), value) in _injected)
            if (gid == node.Id) inputs[port] = value;

        var builtin = Builtins.Of(node.Kind);
        if (builtin is not null)
        {
            foreach (var p in builtin.Inputs)
            {
                // A setting is always taken whole, so a list given to it is never spread over
                // lines.
                if (p.Whole || p.Setting) whole.Add(p.Name);
                if (!inputs.ContainsKey(p.Name))
                    inputs[p.Name] = (node.Values[p.Name] ?? p.Default) is { } constant ? Values.FromConstant(constant) : null;
            }
            var call = builtin.Run;
            return (inputs, whole, builtin.Outputs.Select(o => o.Name).ToArray(),
                    i => Timed(() => call(new NodeCall(node, i, model, Storey, query))));
        }

        // What has no definition is still said as what it says — a typo, or a
        // node some other edition has — rather than as something it is not.
        foreach (var (key, value) in node.Values)
            if (!inputs.ContainsKey(key)) inputs[key] = Values.FromConstant(value);
        // List-style arguments, such as ids or any name ending in "Ids", are gathered whole. This
        // is why a list of ids reaches a command once instead of once per id.
        foreach (var key in inputs.Keys) if (ListArgument(key)) whole.Add(key);

        if (node.Kind.StartsWith(CommandPrefix, StringComparison.Ordinal))
        {
            var name = node.Kind[CommandPrefix.Length..];
            // The same refusal the run makes, here, where a command may be run at all —
            // by its name, so that what decides is what the command is.
            if (GraphLimits.Refused(name) is { } refused) throw new CommandException(refused);
            var entry = catalog.Command(name)
                        ?? throw new CommandException($"This edition has no command „{name}”.");
            // This check comes after the catalog lookup, so an unknown command reports that it is
            // unknown even where commands cannot run.
            if (commands is null) throw new CommandException("Commands run in a preview or when the graph is baked.");
            return (inputs, whole, ["ids", "result"], i => Timed(() => RunCommand(entry, i)));
        }
        if (node.Kind.StartsWith(QueryPrefix, StringComparison.Ordinal))
        {
            var name = node.Kind[QueryPrefix.Length..];
            var handler = catalog.Query(name) ?? throw new CommandException($"This edition has no query „{name}”.");
            return (inputs, whole, ["result"], i => Timed(() => [Values.FromJson(handler(query!, Args(i)))]));
        }

        throw new CommandException($"„{node.Kind}” is not a node this edition knows.");
    }

    /// <summary>Which arguments are a list, whatever the node calls them.</summary>
    public static bool ListArgument(string name)
        => name is "ids" or "points" or "pts" or "shapes" || (name.Length > 3 && name.EndsWith("Ids", StringComparison.Ordinal));

    static string Name(GraphNode n)
        => n.Label ?? Builtins.Of(n.Kind)?.Label ?? n.Kind.Split(':')[^1];

    /// <summary>Runs a node’s job, and stops a graph that would run on too long.</summary>
    object?[] Timed(Func<object?[]> f)
    {
        // The budget is checked only before a call starts. A call that is already running is not
        // interrupted, so a run can go over the budget by the length of one call.
        if (_clock.Elapsed > budget)
            throw new GraphStopped($"The graph took longer than {budget.TotalSeconds:0} s: stopped here.");
        return f();
    }

    /// <summary>A node's inputs, in the JSON a command or a query is given.</summary>
    static JsonObject Args(Dictionary<string, object?> inputs)
    {
        var args = new JsonObject();
        foreach (var (name, value) in inputs)
        {
            // Null inputs are left out of the JSON altogether rather than sent as null.
            if (value is null) continue;
            if (GraphLimits.PathKeys.Contains(name))
                throw new CommandException("A graph does not pass a file's path („" + name + "”).");
            // A point is two arguments of a command: x and y, each followed by what comes after "pt:".
            if (name.StartsWith("pt:", StringComparison.Ordinal))
            { var p = Values.Point(value, name); var k = name[3..]; args["x" + k] = p.X; args["y" + k] = p.Y; }
            else args[name] = Values.ToArg(value);
        }
        return args;
    }

    /// <summary>
    /// Runs a command once with a node's inputs, and gives back the ids of
    /// what it made and what it answered.
    /// </summary>
    object?[] RunCommand(CommandEntry entry, Dictionary<string, object?> inputs)
    {
        // A graph's commands are counted over the whole run, so that a graph
        // cannot run commands without end.
        if (++_run.Calls > 2000)
            throw new GraphStopped("A graph runs at most 2000 commands at once: stopped here.");
        var ctx = commands!;
        var args = Args(inputs);
        // A node that sends something to a storey lands it where someone asking
        // in the workspace’s dialog would: in the storey the workspace is drawn
        // at. A storey the node names itself is left as it was.
        if (Storey is not null && !args.ContainsKey("storeyId")
            && ctx.Model.Get(Storey) is { Class: "IfcBuildingStorey" })
            args["storeyId"] = Storey;
        // Begin and Take bracket this one command, so only what it and the Driven follow-up wrote
        // is counted as made.
        ctx.Begin();
        var result = entry.Handler(ctx, args);
        Driven.After(ctx, ctx, entry.Name);  // what the workspaces can make is built here, as it would be for the person
        // What a command handler gives back is not a receipt: what it made is
        // what the handlers have said by writing it to the model — and that is
        // all that can be counted, or needs telling to a script.
        var made = ctx.Take().Distinct().Where(id => ctx.Model.Get(id) is not null).ToList();

        // When some of what was made can be drawn, only those are handed on;
        // otherwise everything that was made.
        var producers = catalog.Get<IGeometryProducers>();
        // If the catalog has no geometry producers, solids stays empty and every made id is handed
        // on.
        var solids = made.Where(id => producers?.Geometry(ctx.Model.Get(id)!.Class) is not null).ToList();
        var shown = solids.Count > 0 ? solids : made;
        _run.Made.AddRange(shown);              // what the graph made, over all of its nodes
        return [shown.Cast<object?>().ToList(), Values.FromJson(result)];
    }

    /// <summary>
    /// Runs a node once per line of the lists it was given — shorter lists
    /// repeat their last line — and counts how many lines ran and failed,
    /// keeping the first error.
    /// </summary>
    static (object?[] Values, int Ran, int Failed, string? FirstError) Map(
        Func<Dictionary<string, object?>, object?[]> run, Dictionary<string, object?> inputs,
        HashSet<string> whole, int outputs, HashSet<string>? nested = null)
    {
        // Only the names that hold a real list of values are handled once per
        // line — a string is one name, and so is a list of points.
        var many = inputs.Where(kv => kv.Value is List<object?> l
                   && (!whole.Contains(kv.Key)
                       || (nested?.Contains(kv.Key) == true && l.Count > 0
                           && l.All(x => (x is List<object?> a && !PointLike(a))
                                          || (x is Polyline && PointsArgument(kv.Key)))))) // lines, read one by one at a gathered input
                   .Select(kv => kv.Key).ToList();
        // A node with no spread input runs exactly once and counts as one line.
        if (many.Count == 0) return (Fit(run(inputs), outputs), 1, 0, null);
        // The longest list decides how many lines are run; shorter lists repeat
        // their last value, so a single value can be read against a thousand
        // lines. An empty list runs nothing at all.
        var n = many.Max(k => ((List<object?>)inputs[k]!).Count);
        // A single empty list empties the whole node, even when other lists are long.
        if (many.Any(k => ((List<object?>)inputs[k]!).Count == 0)) n = 0;
        var columns = Enumerable.Range(0, outputs).Select(_ => new List<object?>(n)).ToArray();
        var ran = 0; var failed = 0; string? firstError = null;
        for (var i = 0; i < n; i++)
        {
            var step = new Dictionary<string, object?>(inputs, StringComparer.Ordinal);
            foreach (var k in many)
            {
                var list = (List<object?>)inputs[k]!;
                // For example, with lists of 3 and 1 items, step 2 reads the first list's third
                // item and the second list's only item.
                step[k] = list[Math.Min(i, list.Count - 1)];   // the last one repeats
            }
            // GraphStopped is rethrown rather than counted as a failed line, so the time and call
            // limits stop the whole graph.
            try
            {
                // Each step is mapped again, so a list of lines at a gathered command or query
                // input is unpacked one more level. The counts from every level add up.
                var (step_values, ran_here, failed_here, error_here) = Map(run, step, whole, outputs, nested);
                for (var o = 0; o < outputs; o++) columns[o].Add(step_values[o]);
                ran += ran_here; failed += failed_here; firstError ??= error_here;
            }
            catch (GraphStopped) { throw; }
            catch (Exception e)
            {
                // A failed line still adds a null to every column, so the outputs stay aligned
                // line for line with the inputs.
                for (var o = 0; o < outputs; o++) columns[o].Add(null);
                ran++; failed++; firstError ??= Message(e);
            }
        }
        return (columns.Cast<object?>().ToArray(), ran, failed, firstError);
    }

    static bool PointsArgument(string name) => name is "points" or "pts";

    /// <summary>A list of two or three numbers: a point.</summary>
    static bool PointLike(List<object?> l)
        => l.Count is 2 or 3 && l.All(x => x is double);

    static object?[] Fit(object?[] v, int n)
        => v.Length == n ? v : v.Concat(Enumerable.Repeat<object?>(null, Math.Max(0, n - v.Length))).Take(n).ToArray();

    /// <summary>
    /// What is drawn over the graph: every point and every line a geometry
    /// node gave out, inside groups too, until the numbers reach a limit.
    /// Once the run is done.
    /// </summary>
    public (List<Vec3> Points, List<Polyline> Lines) Shapes(int most)
    {
        var points = new List<Vec3>();
        var lines = new List<Polyline>();
        var used = 0;
        foreach (var (id, r) in Results)
        {
            if (r.Error is not null) continue;
            // A group's kind has no builtin, so def is null and the group is skipped. Its inner
            // geometry nodes are still collected under their own paths.
            var def = Builtins.Of(_run.Kinds.GetValueOrDefault(id) ?? "");  // a group builds no shape of its own
            if (def?.Group != "Geometry") continue;
            foreach (var value in r.Outputs.Values) Collect(value);
        }
        return (points, lines);

        void Collect(object? v)
        {
            // The limit is checked before each item is added, so the total can pass "most" by one
            // item. For example, with most 10, four points bring used to 12, and the fifth is
            // refused.
            if (used > most) return;
            switch (v)
            {
                case Vec3 p:
                    points.Add(p); used += 3; break;   // x, y and z
                case Polyline l:
                    // A line costs three per vertex. A 4-point polyline adds 12.
                    lines.Add(l); used += l.Points.Count * 3; break;
                case List<object?> list:
                    foreach (var x in list) Collect(x); break;
            }
        }
    }
}
