using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>List helpers for the graph's nodes: reading a written list, sorting by numbers or texts, and taking the distinct
/// values of a list.</summary>
public static class Lists
{
    /// <summary>Two numbers closer than this are the same number.</summary>
    public const double Same = 1e-09;

    /// <summary>The items of a written list, split at semicolons and line breaks: all numbers (Numbers, any other item is an
    /// error), all texts (Texts), or otherwise numbers when every item is one and texts when not.</summary>
    public static List<object> Typed(string text, string kind)
    {
        var parts = text.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // 10000 items is the cap; a longer list fails rather than being cut.
        if (parts.Length > 10000) throw new CommandException($"A list holds at most {10000} items ({parts.Length} asked).");
        // Every part is parsed once, for both the Numbers and the automatic kind.
        var numbers = parts.Select(Number).ToList();
        return kind switch
        {
            "Texts" => parts.ToList<object>(),
            "Numbers" => numbers.FindIndex(n => !n.HasValue) is int i and >= 0
                ? throw new CommandException($"„{parts[i]}” is not a number.")
                : numbers.Select(n => (object)n!.Value).ToList(),
            _ => numbers.All(n => n.HasValue) ? numbers.Select(n => (object)n!.Value).ToList() : parts.ToList<object>()
        };
    }

    public static double? Number(string s) => Numbers.Parse(s, NumberMode.Strict);

    /// <summary>Sorts items by their keys (themselves when there are none): every key numeric or else all compared as texts,
    /// blank keys last, equal items keeping the order they stood in; also returns their old places, so that a companion list can
    /// be drawn with them.</summary>
    public static (List<object>, List<object>) Sort(List<object> list, List<object>? by, bool descending)
    {
        var keys = by ?? list;
        if (by != null && by.Count != list.Count)
            throw new CommandException($"By has {by.Count} values for {list.Count} items: one each.");
        foreach (var k in keys)
            if (k is Vec3 or Polyline or List<object> or JsonNode)
                throw new CommandException($"{Values.Describe(k)} cannot be sorted: sort by numbers or texts (By).");
        // Blank keys do not stop the numeric mode; one key that is not a number makes all of them
        // compare as texts.
        bool numbers = keys.All(k => k == null || ReadNumber(k).HasValue);
        double?[]? num = numbers ? keys.Select(k => k == null ? null : ReadNumber(k)).ToArray() : null;
        string?[]? txt = numbers ? null : keys.Select(k => k == null ? null : Values.Text(k)).ToArray();
        int sign = descending ? -1 : 1;
        int Order(int i, int j)
        {
            bool a = keys[i] is null, b = keys[j] is null;
            // Blank keys are placed before the sign is applied, so they stay last even when
            // descending.
            if (a || b) return a == b ? 0 : a ? 1 : -1;
            return sign * (num != null ? num[i]!.Value.CompareTo(num[j]!.Value) : Natural(txt![i]!, txt[j]!));
        }
        var idx = Enumerable.Range(0, list.Count).ToArray();
        // Ties fall back to the old index, which keeps equal items in their old order.
        Array.Sort(idx, (i, j) => { int o = Order(i, j); return o != 0 ? o : i.CompareTo(j); });
        // The old places are returned as doubles, like every other number in a list.
        return (idx.Select(i => list[i]).ToList(), idx.Select(i => (object)(double)i).ToList());
    }

    /// <summary>
    /// A bool counts as 1 or 0, and a text counts when it reads as a number.
    /// </summary>
    private static double? ReadNumber(object v) => v switch { double d => d, int i => i, bool b => b ? 1 : 0, string s => Number(s.Trim()), _ => null };

    /// <summary>Case-insensitive comparison where a run of digits counts by the number it stands for (3 before 12); when nothing
    /// else tells them apart, the shorter remainder comes first, then the exact spelling.</summary>
    public static int Natural(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are dropped, so "007" and "7" are the same number. The exact
                // spelling only tells them apart at the end. A run of zeros becomes empty and
                // sorts before any other number.
                string na = a[si..i].TrimStart('0'), nb = b[sj..j].TrimStart('0');
                // After trimming, a longer run of digits is the larger number. Comparing lengths
                // first avoids overflow on long runs.
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                int byNumber = string.CompareOrdinal(na, nb);
                if (byNumber != 0) return byNumber;
            }
            else
            {
                int si = i, sj = j;
                while (i < a.Length && !char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && !char.IsAsciiDigit(b[j])) j++;
                int byName = string.Compare(a[si..i], b[sj..j], StringComparison.InvariantCultureIgnoreCase);
                if (byName != 0) return byName;
            }
        }
        // When one text is a prefix of the other, the shorter remainder comes first: "a" before
        // "a1".
        int left = a.Length - i;
        int byRest = left.CompareTo(b.Length - j);
        return byRest != 0 ? byRest : string.CompareOrdinal(a, b);
    }

    /// <summary>Takes the distinct values of a list: the first of values equal (a number or a point within Same, a text by exact
    /// spelling, an absent item with an absent item), also the counts of the items each distinct value stands for.</summary>
    public static (List<object>, List<object>) Unique(List<object> list)
    {
        var kept = new List<object>();
        var count = new List<int>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var v in list)
        {
            int at = -1;
            // Own key first, so an exact match wins over a neighbour. The first stored key that
            // matches decides which kept value is counted.
            foreach (var k in Keys(v))
                if (seen.TryGetValue(k, out at)) break; else at = -1;
            if (at >= 0) count[at]++;
            else
            {
                // Only the value's own key is stored, never its neighbours. A later value still
                // finds it because its own neighbour keys are looked up. For example, 1.4e-9 is
                // stored as step 1 and 1.6e-9 as step 2, but 1.6e-9 also tries step 1 and so
                // counts with the first.
                seen[Keys(v).First()] = kept.Count;
                kept.Add(v);
                count.Add(1);
            }
        }
        return (kept, count.Select(t => (object)(double)t).ToList());
    }

    /// <summary>A value's keys, its own first: a number rounded to steps of Same (plus its neighbouring steps), a point each
    /// component rounded (plus the neighbours a step away), the rest by kind and text.</summary>
    private static IEnumerable<string> Keys(object v)
    {
        switch (v)
        {
            case double d:
                double r = Steps(d);
                yield return "n" + Invariant(r);
                // The neighbouring steps make two numbers within Same match even when rounding
                // puts them one step apart. Numbers up to two steps apart can match the same way.
                yield return "n" + Invariant(r - 1);
                yield return "n" + Invariant(r + 1);
                yield break;
            case Vec3 p:
                double x = Steps(p.X), y = Steps(p.Y), z = Steps(p.Z);
                yield return $"p{Invariant(x)},{Invariant(y)},{Invariant(z)}";
                // There are 26 neighbours, every point one step away on any mix of axes.
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                    if (dx != 0 || dy != 0 || dz != 0) yield return $"p{Invariant(x + dx)},{Invariant(y + dy)},{Invariant(z + dz)}";
                yield break;
            case null: yield return "0"; yield break;
            case string s: yield return "t" + s; yield break;
            case bool b: yield return b ? "b1" : "b0"; yield break;
            default:
                // Any other value is keyed by its JSON text, so equal structures count as the same
                // value.
                yield return "j" + Values.ToArg(v)?.ToJsonString();
                yield break;
        }
    }

    internal static double Steps(double x) => Math.Round(x / Same);
    /// <summary>
    /// "R" with the invariant culture gives the same text for the same number, whatever the
    /// machine's culture.
    /// </summary>
    internal static string Invariant(double s) => s.ToString("R", CultureInfo.InvariantCulture); // same number as text
}

/// <summary>The preview: the graph's result in the model as it stands. A graph with commands runs them against a copy of the
/// model inside an edit that is taken back, so nothing changes in the model; what they would make is reported as drawn bodies
/// together with the evaluated nodes. A graph without commands is evaluated against the model directly.</summary>
public static class Preview
{
    /// <summary>The model's own copy each preview with commands runs against, rebuilt when the model's revision has changed;
    /// every preview's edit on it is taken back.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Zensaren.Model.IModelView, Copy> Copies = new();
    private sealed class Copy { public History? History; public long Revision = -1; public readonly ModelStore Store = new(); }

    private sealed class GiveBack : Exception { }

    /// <summary>The preview of a graph's result: its nodes' results, the drawn bodies its commands would make, its calls and the
    /// time it took in milliseconds. With a storey the graph is evaluated at that storey.</summary>
    public static JsonObject Of(IQueryContext q, GraphDoc doc, string? storey = null)
    {
        var catalog = q.Services as ModuleCatalog ?? throw new CommandException("No commands to preview here.");
        var stopwatch = System.Diagnostics.Stopwatch.StartNew(); // perf line: ms in the result below
        JsonObject? result = null;
        // Without command nodes nothing is made, so the graph runs against the model itself
        // without a copy.
        if (!doc.All().Any(x => x.Node.Kind.StartsWith("command:", StringComparison.Ordinal)))
        {
            var ev = new Evaluator(doc, q.Model, catalog, null, q, GraphLimits.PreviewTime) { Storey = storey }.RunAll();
            result = Result(ev, null, catalog);
        }
        else
        {
            var copy = Copies.GetValue(q.Model, _ => new Copy());
            // Copies are shared between previews of the same model, and one preview's edit must
            // not mix with another's.
            lock (copy)
            {
                // The copy is loaded again only when the model's revision has moved, so repeated
                // previews of an unchanged model reuse it.
                if (copy.Revision != q.Model.Revision)
                {
                    (copy.History = new History(copy.Store)).Load(q.Model.Entities, q.Model.Relations);
                    copy.Revision = q.Model.Revision;
                }
                try
                {
                    // The edit is always ended by GiveBack, so History takes it back and the copy
                    // stays equal to the model.
                    copy.History!.Execute("Preview", edit =>
                {
                    var query = new ModelQuery(edit.Model, catalog);
                    var tracking = new TrackingContext(edit, catalog, query);
                    var ev = new Evaluator(doc, edit.Model, catalog, tracking, query, GraphLimits.PreviewTime) { Storey = storey }.RunAll();
                    // settled the way baking settles; a graph that will not settle is told as its command nodes' warning
                    try { TypeDefaults.Settle(edit); Components.Settle(tracking, edit); }
                    catch (Exception ex) when (ex is not GiveBack) { Warn(ev, "What the graph makes does not settle as baking will (" + ex.Message + "): baking it may fail."); }
                    // The result is read inside the edit, while the made entities still exist.
                    result = Result(ev, edit, catalog);
                    throw new GiveBack(); // the changes are taken back
                }, "me");
                }
#pragma warning disable CA1031
                catch (GiveBack) { }
#pragma warning restore CA1031
            }
        }
        // The time covers the whole preview, including building the result.
        result!["ms"] = (int)stopwatch.ElapsedMilliseconds;
        return result!;
    }

    /// <summary>Adds a warning to every command node that ran without an error.</summary>
    private static void Warn(Evaluator ev, string message)
    {
        foreach (var r in ev.Results.Values.Where(r => r.IsCommand && r.Error == null))
            r.Warning = r.Warning == null ? message : r.Warning + " " + message;
    }

    /// <summary>The preview as it is reported: the nodes' results, the drawn bodies and the calls.</summary>
    private static JsonObject Result(Evaluator es, IEdit? edit, ModuleCatalog catalog)
    {
        var ghost = Ghost(es, edit, catalog);
        var nodes = new JsonObject();
        foreach (var (id, r) in es.Results)
            nodes[id] = r.ToJson();
        return new JsonObject { ["nodes"] = nodes, ["ghost"] = ghost, ["calls"] = es.Calls };
    }

    /// <summary>The drawn bodies: the meshes and plan lines of every entity the edit made or changed, with its storey, then the
    /// points and lines the graph collected. Counted up to a cap so a preview never grows too big to draw; a cut drawing is marked,
    /// and bodies whose mesh cannot be made are counted and told as a warning.</summary>
    private static JsonObject Ghost(Evaluator es, IEdit? edit, ModuleCatalog catalog)
    {
        var parts = new JsonArray();
        var plan = new JsonArray();
        int vertices = 0;
        bool cut = false;
        int broken = 0;
        if (edit is not null)
            foreach (var c in edit.EntityChanges)
            {
                if (c.After is not { } e) continue;
                // The cap is checked before each entity, so the last entity drawn can push the
                // total somewhat past it.
                if (vertices > 2000000) { cut = true; break; } // at most two million numbers drawn
                var el = ModelQuery.Build(e, edit.Model, catalog);
                if (el is null) continue;
                string? storey = Spatial.StoreyOf(edit.Model, e.Id)?.Id;
                foreach (var part in el.Parts) // a part whose mesh cannot be made is counted, not failing the whole preview
                {
                    TriMesh mesh;
                    try { mesh = part.Tessellate(); }
                    catch (Exception) { broken++; continue; }
                    if (mesh.Positions.Length == 0) continue;
                    // Both triangle positions and edge numbers count toward the cap.
                    vertices += mesh.Positions.Length + mesh.Edges.Length;
                    parts.Add(new JsonObject { ["element"] = e.Id, ["class"] = e.Class, ["storey"] = storey, ["color"] = part.Color,
                        ["positions"] = Floats(mesh.Positions), ["indices"] = new JsonArray(mesh.Indices.Select(i => (JsonNode?)i).ToArray()),
                        ["edges"] = Floats(mesh.Edges) });
                }
                foreach (var item in el.Plan ?? [])
                    if (item.Points.Count >= 2)
                    {
                        // Plan points carry two numbers each, X and Y.
                        vertices += item.Points.Count * 2;
                        plan.Add(new JsonObject { ["storey"] = storey, ["closed"] = item.Closed,
                            ["points"] = new JsonArray(item.Points.SelectMany(v => new JsonNode?[] { Math.Round(v.X, 4), Math.Round(v.Y, 4) }).ToArray()) });
                    }
            }
        // The graph's own points and lines get only what remains of the cap after the bodies.
        // Math.Max keeps that from going below zero when the bodies went over.
        var (points, polylines) = es.Shapes(Math.Max(0, 2000000 - vertices));
        var lines = new JsonArray(polylines.Select(l => (JsonNode?)new JsonObject { ["closed"] = l.Closed,
            ["points"] = new JsonArray(l.Points.SelectMany(p => new JsonNode?[] { Math.Round(p.X, 4), Math.Round(p.Y, 4), Math.Round(p.Z, 4) }).ToArray()) }).ToArray());
        var result = new JsonObject { ["parts"] = parts, ["plan"] = plan,
            ["points"] = new JsonArray(points.SelectMany(p => new JsonNode?[] { Math.Round(p.X, 4), Math.Round(p.Y, 4), Math.Round(p.Z, 4) }).ToArray()),
            ["lines"] = lines };
        if (cut) result["cut"] = true;
        if (broken > 0)
        {
            result["broken"] = broken;
            Warn(es, broken == 1 ? "One body it makes cannot be drawn: check it after baking." : $"{broken} bodies it makes cannot be drawn: check them after baking.");
        }
        return result;
    }

    /// <summary>
    /// Rounding to 4 places keeps the JSON short.
    /// </summary>
    private static JsonArray Floats(float[] v) => new(v.Select(x => (JsonNode?)Math.Round(x, 4)).ToArray());
}
