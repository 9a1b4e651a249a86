using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// A part's sketches: each a set of shapes and constraints on its own plane, edited by commands or on a
/// drawing view of its own. The bodies are drawn from the sketches' closed loops; every edit changes the
/// type's def, and the instances follow.
/// </summary>
public static class PartSketches
{
    /// <summary>On a sketch's drawing view: the part's id, the type's id and the sketch's id.</summary>
    public const string Key = "partSketchOf";

    /// <summary>On each drawn shape: the id of the sketch's shape it draws.</summary>
    public const string ShapeKey = "partShape";

    /// <summary>On a sketch's drawing view: the drawn constraint's id → the sketch constraint's id it was drawn from.</summary>
    private const string ConstraintsKey = "partConstraints";

    /// <summary>Another module's command: catalogued, or refused.</summary>
    private static CommandEntry Catalogued(ICommandContext ctx, string name) =>
        (ctx.Services as ModuleCatalog)?.Command(name)
            ?? throw new CommandException($"Editing a part's sketch needs {name}, not in this product.");

    /// <summary>The def of the part whose sketch a view draws; null if the view is not a sketch's.</summary>
    internal static JsonObject? BoardPart(IModelView m, string viewId)
    {
        // A view with no stamp, or one whose type is gone, answers null.
        if (m.Get(viewId) is { } e && e.Attrs[Key] is JsonObject b
            && m.Get((string?)b["typeId"] ?? "") is { } t)
            return Parts.DefOf(t);
        return null;
    }

    /// <summary>The sketches a def carries; none if it has none.</summary>
    public static JsonArray SketchesOf(JsonObject def) =>
        def["sketches"] as JsonArray ?? [];

    /// <summary>The part's sketch by id, null if there is none or no id is given.</summary>
    public static JsonObject? Find(JsonObject def, string? id) =>
        id == null ? null : SketchesOf(def).OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == id);

    /// <summary>The sketch's shapes: its id on each ("" if it has none).</summary>
    internal static List<(string, Shape)> ShapesOf(JsonObject sketch) =>
        (sketch["shapes"] as JsonArray ?? [])
            .OfType<JsonObject>().Select(o => ((string?)o["id"] ?? "", Shape.From(o)))
            .Where(x => x.Item2 != null).Select(x => (x.Item1, x.Item2!)).ToList();

    /// <summary>The sketch's constraints, in order.</summary>
    internal static List<JsonObject> ConstraintsOf(JsonObject sketch) =>
        (sketch["constraints"] as JsonArray ?? []).OfType<JsonObject>().ToList();

    /// <summary>A shape by its id, as stored: {id, type, …}.</summary>
    private static JsonObject ShapeJson(string id, Shape s)
    {
        var o = new JsonObject { ["id"] = id };
        // The id goes first, and any id in the shape's own JSON would overwrite it.
        foreach (var (k, v) in s.ToJson()) o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>An id a sketch keeps: a letter first, then letters, digits, '-' or '_', 32 at most.</summary>
    private static bool GoodId(string id) =>
        id.Length is > 0 and <= 32 && char.IsLetter(id[0]) && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>An id minted past every id of the prefix already used.</summary>
    private static string Next(IEnumerable<string> used, string prefix)
    {
        // Only ids of the form prefix-plus-plain-digits count. Signs, spaces, other prefixes, the
        // bare prefix and numbers past int all count as 0. With {p1, p3, q7, p, p-2} and "p", the
        // max is 3 and "p4" is returned. Nothing used gives "p1".
        var max = used.Select(u =>
            u.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(u.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : 0).DefaultIfEmpty(0).Max();
        // The id is one past the highest, not the first gap. From {p1, p5} the next id is p6.
        return prefix + (max + 1).ToString();
    }

    /// <summary>How close two ends must be to meet.</summary>
    public const double Join = 1e-6;

    /// <summary>A circle's corners: enough for its bore to print as a circle.</summary>
    private static List<Vec2> CircleRing(Circle c)
    {
        var n = Chords.Circle(c.R);
        return [.. Enumerable.Range(0, n)
            .Select(k => c.C + new Vec2(System.Math.Cos(2 * System.Math.PI * k / n), System.Math.Sin(2 * System.Math.PI * k / n)) * c.R)];
    }

    /// <summary>An arc's corners, end to end: enough for its bore to print as an arc.</summary>
    private static List<Vec2> ArcPoints(Arc a)
    {
        var sweep = a.Sweep;
        var n = Chords.Count(a.R, sweep);
        var pts = new List<Vec2> { a.At(a.Start) };
        // n segments give n + 1 points. The ends come straight from Start and End, so chained arcs
        // meet exactly.
        for (var i = 1; i < n; i++) pts.Add(a.At(a.Start + sweep * i / n));
        pts.Add(a.At(a.End));
        return pts;
    }

    /// <summary>Two points that meet, within <see cref="Join"/>.</summary>
    private static bool Near(Vec2 p, Vec2 q) =>
        System.Math.Abs(p.X - q.X) <= Join && System.Math.Abs(p.Y - q.Y) <= Join;

    /// <summary>One profile's corners; its vertexes follow those, its sides are between them.</summary>
    internal sealed record Loop(List<string> Ids, List<Vec2> Ring);

    /// <summary>
    /// A sketch's closed loops: every loop drawn as a closed polyline or a circle, and every other run of
    /// pieces head to tail — a square drawn as lines chains as a square — closed within
    /// <see cref="Join"/>. Open shapes are in none of them.
    /// </summary>
    internal static List<Loop> Loops(IReadOnlyList<(string Id, Shape Shape)> shapes)
    {
        var result = new List<(int, Loop)>();
        // the pieces are in no loop yet: they chain into the next ones, in the order they are drawn.
        var pieces = new List<(int I, string Id, List<Vec2> Ends)>();
        for (var i = 0; i < shapes.Count; i++)
        {
            var (id, s) = shapes[i];
            switch (s)
            {
                case Polyline { Closed: true } p:
                    // A closed polyline with fewer than three points is in no loop, and is not a
                    // piece either.
                    if (p.Pts.Count >= 3) result.Add((i, new Loop([id], [.. p.Pts])));
                    break;
                case Circle c:
                    result.Add((i, new Loop([id], CircleRing(c))));
                    break;
                // Lines of near-zero length are left out, so they cannot close a chain on their
                // own.
                case Line { A: var a, B: var b } when !Near(a, b):
                    pieces.Add((i, id, [a, b]));
                    break;
                // Arcs with almost no sweep are left out for the same reason.
                case Arc a when a.Sweep > 1e-9:
                    pieces.Add((i, id, ArcPoints(a)));
                    break;
                case Polyline p when p.Pts.Count >= 2:
                    // open: a piece of a chain.
                    pieces.Add((i, id, [.. p.Pts]));
                    break;
            }
        }
        var used = new bool[pieces.Count];
        for (var start = 0; start < pieces.Count; start++)
        {
            if (used[start]) continue;
            var taken = new List<int> { start };
            var ring = new List<Vec2>(pieces[start].Ends);
            var closed = false;
            while (true)
            {
                // a loop is not one of two facing lines: three corners and more.
                if (ring.Count > 3 && Near(ring[^1], ring[0])) { closed = true; break; }
                var tail = ring[^1];
                var next = -1;
                var reversed = false;
                for (var k = 0; k < pieces.Count && next < 0; k++)
                {
                    // A piece is used at most once in a chain it is building. It is marked used
                    // for good only when that chain closes.
                    if (used[k] || taken.Contains(k)) continue;
                    // The scan stops at the first piece with an end on the tail. A piece whose
                    // head meets the tail is taken as it is; one whose last point meets the tail
                    // is reversed.
                    if (Near(pieces[k].Ends[0], tail)) { next = k; continue; }
                    if (Near(pieces[k].Ends[^1], tail)) { next = k; reversed = true; }
                }
                if (next < 0) break;
                taken.Add(next);
                // head to tail: the piece's other end is this far on.
                var e = reversed ? Enumerable.Reverse(pieces[next].Ends).ToList() : pieces[next].Ends;
                // Skip(1) drops the point shared with the tail, so a corner is not listed twice.
                ring.AddRange(e.Skip(1));
            }
            // An open chain marks nothing used, so its pieces can still start or join a later
            // chain.
            if (!closed) continue;
            foreach (var k in taken) used[k] = true;
            // The closing point repeats the first one within Join, so it is removed. Each corner
            // then appears once in the ring.
            ring.RemoveAt(ring.Count - 1);
            // A chained loop sorts by the earliest drawing index among its pieces. Loops therefore
            // come back in drawing order, mixed with the closed polylines and circles.
            result.Add((taken.Min(k => pieces[k].I), new Loop([.. taken.Select(k => pieces[k].Id)], ring)));
        }
        return result.OrderBy(x => x.Item1).Select(x => x.Item2).ToList();
    }

    /// <summary>The loop an id is part of; with no id, the first loop. Null if it is in no loop.</summary>
    internal static Loop? LoopOf(List<Loop> loops, string? id) =>
        id == null ? loops.FirstOrDefault() : loops.FirstOrDefault(l => l.Ids.Contains(id));

    /// <summary>
    /// A described sketch marked for the editor: the names of the bodies drawn on it, and on each shape
    /// whether it is in a closed loop (<c>inLoop</c>) and in a body's profile (<c>inProfile</c>).
    /// </summary>
    internal static void Annotate(JsonObject def, JsonObject sketch, JsonObject described)
    {
        var id = (string?)sketch["id"];
        var named = new List<(string Name, JsonObject Body)>();
        var i = 0;
        foreach (var b in (def["bodies"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // The index counts every body, not only this sketch's, so unnamed bodies get the same
            // "Body i" names as elsewhere.
            var name = Parts.BodyName(b, ++i);
            if ((string?)b["sketch"] == id) named.Add((name, b));
        }
        described["bodies"] = new JsonArray([.. named.Select(n => (JsonNode?)n.Name)]);
        // The loops are computed from the described, solved shapes, so inLoop reflects the sketch
        // as it now solves.
        var loops = Loops(ShapesOf(described));
        var loop = loops.SelectMany(l => l.Ids).ToHashSet();
        var pts = new HashSet<string>();
        foreach (var (_, body) in named)
        {
            // A body with no outline shape takes the first loop, as its profile does.
            if (LoopOf(loops, (string?)body["shape"]) is { } l) pts.UnionWith(l.Ids);
            foreach (var h in (body["holes"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>())
                if (LoopOf(loops, h) is { } hl) pts.UnionWith(hl.Ids);
        }
        foreach (var s in (described["shapes"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // A shape with no id can match no loop entry of its own, so both flags come out false.
            var sid = (string?)s["id"] ?? "";
            s["inProfile"] = pts.Contains(sid);
            s["inLoop"] = loop.Contains(sid);
        }
    }

    /// <summary>A body's outline loop and its hole loops among the shapes; refused, by what, if one is not a closed loop or is used twice.</summary>
    private static (Loop Outline, List<Loop> Holes) ProfileLoops(IReadOnlyList<(string, Shape)> shapes, string? outline, IEnumerable<string> holes, string what)
    {
        var loops = Loops(shapes);
        // With no outline named, the first loop in drawing order is the outline.
        var found = LoopOf(loops, outline) ?? throw new CommandException(outline == null
            ? what + " has no closed outline: draw a closed polyline, a circle, or lines and arcs meeting end to end."
            : what + ": „" + outline + "” is not a closed polyline, a circle, or in a closed chain of lines and arcs.");
        var result = new List<Loop>();
        foreach (var h in holes)
        {
            var hole = LoopOf(loops, h) ?? throw new CommandException($"{what}: the hole „{h}” is not a closed polyline, a circle, or in a closed chain of lines and arcs.");
            // A hole may not be the outline's loop. Two hole ids in one loop are refused as well,
            // so each loop is cut at most once.
            if (hole == found || result.Contains(hole)) throw new CommandException($"{what}: the hole „{h}” is the outline or another hole.");
            result.Add(hole);
        }
        return (found, result);
    }

    /// <summary>
    /// A body's profile: the outline and the holes as the solved shapes give them, and the plane's name and
    /// offset the sketch is drawn on.
    /// </summary>
    internal static (string Plane, JsonArray? Offset, List<Vec2> Outline, List<List<Vec2>> Holes)
        Profile(JsonObject def, JsonObject body, IReadOnlyDictionary<string, double> values, string name)
    {
        var sketch = Find(def, (string?)body["sketch"]) ?? throw new CommandException($"{name}'s sketch is gone.");
        var solved = Solve(sketch, values);
        // A shape missing from the solve keeps its stored form, so the profile still has every
        // shape.
        var shapes = ShapesOf(sketch).Select(s => (s.Item1, solved.TryGetValue(s.Item1, out var r) ? r : s.Item2)).ToList();
        var (outline, holes) = ProfileLoops(shapes, (string?)body["shape"],
            (body["holes"] as JsonArray ?? []).Select(h => (string?)h).OfType<string>(), name);
        // A sketch with no plane is on "xy". The offset is passed on as stored, possibly as
        // formulas.
        return ((string?)sketch["plane"] ?? "xy", sketch["offset"] as JsonArray, outline.Ring, [.. holes.Select(h => h.Ring)]);
    }

    /// <summary>
    /// A def's sketches checked and normalised: ids kept or minted, planes known, shapes and constraints
    /// valid, the constraints solved and the shapes written as solved; the first fault refuses all.
    /// </summary>
    internal static JsonArray Check(JsonNode? n, IReadOnlyDictionary<string, double> defaults)
    {
        var added = new JsonArray();
        var sketchIds = new HashSet<string>(StringComparer.Ordinal);
        var given = (n as JsonArray ?? []).OfType<JsonObject>().Select(x => ((string?)x["id"])?.Trim()).OfType<string>().ToList();
        var index = 0;
        foreach (var node in n as JsonArray ?? [])
        {
            index++;
            if (node is not JsonObject s) throw new CommandException("Each sketch is {id, plane, shapes, constraints}.");
            // given holds every id written in the input, so a minted id cannot collide with an
            // explicit id that comes later in the array.
            var id = ((string?)s["id"])?.Trim() is { Length: > 0 } i ? i : Next(given.Concat(sketchIds), "s");
            if (!GoodId(id)) throw new CommandException($"A sketch's id is letters and digits („{id}”).");
            if (!sketchIds.Add(id)) throw new CommandException($"The sketch „{id}” is there twice.");
            var plane = (string?)s["plane"] ?? "xy";
            if (!Parts.Planes.Contains(plane)) throw new CommandException($"A sketch's plane is {string.Join(", ", Parts.Planes)}.");
            var name = ((string?)s["name"])?.Trim() is { Length: > 0 } nn ? nn : $"Sketch {index}";
            // fixedIds serves the same purpose for shapes: a minted "p" id skips every id written
            // anywhere in this sketch.
            var fixedIds = (s["shapes"] as JsonArray ?? []).OfType<JsonObject>().Select(x => ((string?)x["id"])?.Trim()).OfType<string>().ToList();
            var list = new List<(string, Shape)>();
            foreach (var shapeNode in s["shapes"] as JsonArray ?? [])
            {
                var shape = Shape.From(shapeNode) ?? throw new CommandException($"„{name}”: a shape is a line, a polyline, a circle or an arc.");
                var candidate = ((string?)shapeNode!["id"])?.Trim();
                var shapeId = candidate is { Length: > 0 } sh ? sh
                    : Next(fixedIds.Concat(list.Select(x => x.Item1)), "p");
                if (!GoodId(shapeId)) throw new CommandException($"„{name}”: a shape's id is letters and digits („{shapeId}”).");
                if (list.Any(x => x.Item1 == shapeId)) throw new CommandException($"„{name}”: the shape „{shapeId}” is there twice.");
                list.Add((shapeId, shape));
            }
            // The conversion cannot meet a duplicate key, because duplicates were refused above.
            var by = list.ToDictionary(x => x.Item1, x => x.Item2);
            var cs = new List<JsonObject>();
            // pinned does the same for constraints: every written id is reserved before any "c" id
            // is minted.
            var pinned = (s["constraints"] as JsonArray ?? []).OfType<JsonObject>().Select(c => ((string?)c["id"])?.Trim()).OfType<string>().ToList();
            foreach (var constraintNode in s["constraints"] as JsonArray ?? [])
            {
                if (constraintNode is not JsonObject cc) throw new CommandException("„" + name + "”: each constraint is {kind, refs, …}.");
                // Only kind, refs and the listed optional fields are carried over. Other fields on
                // the input constraint are dropped, and the id is set after the check.
                var c = new JsonObject { ["kind"] = (string?)cc["kind"], ["refs"] = (cc["refs"] as JsonArray)?.DeepClone() };
                foreach (var field in new[] { "value", "formula", "driving", "place" }) if (cc[field] is { } v) c[field] = v.DeepClone();
                try { SketchConstraints.CheckLocal(by, c, defaults); }
                catch (CommandException e) { throw new CommandException($"„{name}”: {e.Message}"); }
                var cid = ((string?)cc["id"])?.Trim() is { Length: > 0 } ci ? ci
                    : Next(pinned.Concat(cs.Select(z => (string)z["id"]!)), "c");
                if (cs.Any(z => (string?)z["id"] == cid)) throw new CommandException($"„{name}”: the constraint „{cid}” is there twice.");
                var o = new JsonObject { ["id"] = cid };
                foreach (var (k, v) in c) o[k] = v?.DeepClone();
                cs.Add(o);
            }
            var solved = new Dictionary<string, Shape>();
            // A sketch with no shapes is not solved, and its shapes stay empty.
            if (list.Count > 0)
            {
                var r = SketchConstraints.SolveLocal(list, cs, defaults, null);
                if (r.Error != null) throw new CommandException($"„{name}”: {r.Error}");
                solved = r.Shapes();
            }
            var o0 = new JsonObject { ["id"] = id, ["name"] = name, ["plane"] = plane };
            // Each offset entry is evaluated only to refuse a bad formula now. The array is stored
            // as written, formulas and all.
            if (s["offset"] is JsonArray oa && oa.Count == 3) { foreach (var x in oa) Parts.Eval(x, defaults, $"„{name}”'s offset"); o0["offset"] = oa.DeepClone(); }
            else if (s["offset"] != null) throw new CommandException($"„{name}”'s offset is [x, y, z], numbers or formulas.");
            // A shape the solve does not return is written as it was given.
            o0["shapes"] = new JsonArray([.. list.Select(x => (JsonNode?)ShapeJson(x.Item1, solved.TryGetValue(x.Item1, out var sv) ? sv : x.Item2))]);
            o0["constraints"] = new JsonArray([.. cs.Select(c => (JsonNode?)c)]);
            added.Add(o0);
        }
        return added;
    }

    /// <summary>A body's profile is one of the sketch's closed loops: its outline, its holes.</summary>
    internal static JsonObject CheckBody(JsonObject b, JsonArray sketches)
    {
        var sid = (string?)b["sketch"];
        var sketch = sketches.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == sid)
            ?? throw new CommandException("A body's sketch „" + sid + "” is not among the part's sketches.");
        var refused = new List<string>();
        foreach (var h in b["holes"] as JsonArray ?? [])
            refused.Add((string?)h ?? throw new CommandException("A body's holes name shapes of its sketch."));
        var shapes = ShapesOf(sketch);
        var name = (string?)b["name"] is { Length: > 0 } nn ? "„" + nn + "”" : "A body";
        var (profile, _) = ProfileLoops(shapes, (string?)b["shape"], refused, name);
        // With no outline named, the body is pinned to the first shape of the loop chosen, so a
        // later edit to the sketch does not quietly move its outline.
        var outline = (string?)b["shape"] ?? profile.Ids[0];
        var holes = new JsonArray([.. refused.Select(h => (JsonNode?)h)]);
        var o = (JsonObject)b.DeepClone();
        // Bodies drawn from sketches keep no corner points or plane of their own; the sketch
        // supplies both.
        o.Remove("points");
        o.Remove("plane");
        o["shape"] = outline;
        // An empty holes list is removed, not stored as [].
        if (holes.Count > 0) o["holes"] = holes; else o.Remove("holes");
        // The depth is checked last, after the profile, so a profile fault is reported before a
        // missing depth.
        if (o["depth"] is not { }) throw new CommandException("A body needs its depth.");
        return o;
    }

    // ── solving ─────────────────────────────────────────────────────────────

    /// <summary>
    /// A sketch's shapes as its constraints solve them, values eval'd against the given parameters. Memoised
    /// on the sketch and keyed by the values its formulas name — every body drawn on the same sketch
    /// re-solves it.
    /// </summary>
    public static IReadOnlyDictionary<string, Shape> Solve(JsonObject sketch, IReadOnlyDictionary<string, double> values)
    {
        // The memo is tied to this JsonObject instance. A cloned def gets a fresh cache, and the
        // entry goes away with the object.
        var cache = Caches.GetValue(sketch, _ => new Cache());
        string key;
        (Dictionary<string, Shape>? Shapes, string? Error) result;
        lock (cache)
        {
            cache.Names ??= NamesOf(sketch);
            // The key lists only the parameters the formulas name, sorted ignoring case, with
            // values in round-trip form. With d = 10 and w = 2.5 the key is "d=10;w=2.5". A name
            // with no value shows as "?". Parameters no formula uses never split the cache.
            key = string.Join(";", cache.Names.Select(n =>
                n + "=" + (values.TryGetValue(n, out var v) ? v.ToString("R", CultureInfo.InvariantCulture) : "?")));
            // Failures are memoised too: a cached error is thrown again without solving.
            if (cache.By.TryGetValue(key, out var hit)) return hit.Shapes ?? throw new CommandException(hit.Error!);
        }
        var name = (string?)sketch["name"] ?? (string?)sketch["id"];
        // The solve runs outside the lock, so two threads that miss together may both solve. Only
        // the first result is stored and counted.
        try
        {
            var s = SketchConstraints.SolveLocal(ShapesOf(sketch), ConstraintsOf(sketch), values);
            result = s.Error == null ? (s.Shapes(), null) : (null, $"„{name}”: {s.Error}");
        }
        catch (CommandException e)
        {
            result = (null, $"„{name}”: {e.Message}");
        }
        lock (cache)
        {
            // The eviction is first in, first out. A cache hit does not move its key, so the bound
            // forgets the oldest key stored, not the least used.
            if (!cache.By.ContainsKey(key))
            {
                cache.By[key] = result;
                cache.Order.Enqueue(key);
                // Solves counts only outcomes stored. A duplicate solve lost to the race does not
                // count.
                cache.Solves++;
                while (cache.Order.Count > CacheSize) cache.By.Remove(cache.Order.Dequeue());
            }
        }
        return result.Shapes ?? throw new CommandException(result.Error!);
    }

    /// <summary>How many real solves the sketch has run.</summary>
    public static int SolveCount(JsonObject sketch) =>
        Caches.TryGetValue(sketch, out var cache) ? cache.Solves : 0;

    /// <summary>The parameter names a sketch's constraint formulas use, distinct and in order.</summary>
    private static string[] NamesOf(JsonObject sketch) =>
        [.. ConstraintsOf(sketch).Select(c => (string?)c["formula"]).OfType<string>()
            .SelectMany(Expr.Names).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Solved-memo bound per sketch; past it the oldest parameter set forgets its shapes.</summary>
    private const int CacheSize = 256;

    /// <summary>The memo, per sketch object.</summary>
    private static readonly ConditionalWeakTable<JsonObject, Cache> Caches = new();

    private sealed class Cache
    {
        public string[]? Names;
        public int Solves;
        /// <summary>Key → the solve's outcome: the shapes or none, and the error's text.</summary>
        public readonly Dictionary<string, (Dictionary<string, Shape>? Shapes, string? Error)> By = [];
        /// <summary>The keys, oldest first: the bound's eviction order.</summary>
        public readonly Queue<string> Order = new();
    }

    /// <summary>
    /// A sketch described for the editor: its shapes as solved, each constraint resolved with its measured
    /// value, and the solve's status; an invalid sketch says its problem.
    /// </summary>
    internal static JsonObject Describe(JsonObject sketch, IReadOnlyDictionary<string, double> values)
    {
        var described = new JsonObject();
        var refs = ConstraintsOf(sketch);
        // A sketch with no shapes is reported solved, with zero degrees of freedom, without
        // calling the solver.
        if (ShapesOf(sketch).Count == 0)
        {
            described["shapes"] = new JsonArray(); described["constraints"] = new JsonArray();
            described["constraintCount"] = 0;
            described["status"] = "solved"; described["dof"] = 0;
            described["freeShapes"] = new JsonArray(); described["redundant"] = new JsonArray(); described["conflicting"] = new JsonArray();
            return described;
        }
        SketchConstraints.LocalSolve r;
        try
        {
            r = SketchConstraints.SolveLocal(ShapesOf(sketch), refs, values);
        }
        catch (CommandException e)
        {
            described["shapes"] = sketch["shapes"]?.DeepClone() ?? new JsonArray();
            described["constraints"] = sketch["constraints"]?.DeepClone() ?? new JsonArray();
            described["constraintCount"] = refs.Count; described["status"] = "invalid";
            described["problem"] = e.Message;
            return described;
        }
        var shapes = r.Shapes();
        described["shapes"] = new JsonArray([.. ShapesOf(sketch).Select(s => (JsonNode?)ShapeJson(s.Item1, shapes.TryGetValue(s.Item1, out var sv) ? sv : s.Item2))]);
        described["constraints"] = new JsonArray([.. refs.Select(c => (JsonNode?)SketchConstraints.ResolveLocal(c, shapes, values,
            r.S.Stored.IndexOf(c) is var m and >= 0 && r.Error == null ? (double?)r.Measured(m) : null))]);
        described["constraintCount"] = refs.Count;
        foreach (var (k, v) in r.Status()) described[k] = v?.DeepClone();
        return described;
    }

    // ── the part ────────────────────────────────────────────────────────────

    /// <summary>The part's type and a copy of its def: the id given is the type's or an instance's.</summary>
    internal static (Entity Type, JsonObject Def)
        PartOf(IModelView m, string? id)
    {
        var part = m.Get(id ?? "") ?? throw new CommandException("There is no such part.");
        var type = Parts.IsInstance(part) ? Parts.TypeOf(m, part) ?? throw new CommandException("Its part is gone.")
            : Parts.Require(m, part.Id, true);
        var def = (JsonObject)(Parts.DefOf(type) ?? throw new CommandException(
            $"„{type.Name}” is a solid type with no part definition.")).DeepClone();
        return (type, def);
    }

    /// <summary>
    /// Writing a part's def: the def checked, and refused if an instance's values would no longer build it —
    /// nothing is changed then; otherwise the type's def is replaced (one commit).
    /// </summary>
    internal static JsonObject Commit(ICommandContext ctx, Entity type, JsonObject def)
    {
        var d = Parts.Check(def);
        // Only instances that carry their own values are rebuilt here. The throw comes before
        // Replace, so a failing instance leaves the type's def untouched.
        foreach (var instance in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(Parts.IsInstance))
        {
            if (instance.Attrs["values"] is not JsonObject values || values.Count == 0) continue;
            try { Parts.Bodies(d, Parts.Values(d, values)); }
            catch (CommandException e)
            {
                var set = string.Join(", ", values.Select(kv => $"{kv.Key} = {kv.Value}"));
                throw new CommandException($"„{instance.Name}” ({set}) would not build: {e.Message} Nothing was changed.");
            }
        }
        var attrs = type.CloneAttrs();
        attrs["def"] = d;
        ctx.Replace(type.With(null, attrs, null));
        return d;
    }

    /// <summary>The part and its sketch a command names; refused if either is unknown.</summary>
    private static (Entity Type, JsonObject Def, JsonObject Sketch) Target(ICommandContext ctx, JsonObject a)
    {
        var (part, def) = PartOf(ctx.Model, (string?)a["partId"]);
        var sid = (string?)a["sketchId"];
        return (part, def, Find(def, sid) ?? throw new CommandException($"„{part.Name}” has no sketch „{sid}”."));
    }

    // ── constraints ─────────────────────────────────────────────────────────

    /// <summary>A constraint item: its kind, refs, value, formula, driving flag and place, copied.</summary>
    private static JsonObject Item(JsonObject a) => new Dictionary<string, JsonNode?>
    {
        ["kind"] = (string?)a["kind"],
        ["refs"] = (a["refs"] as JsonArray)?.DeepClone(),
        ["value"] = a["value"]?.DeepClone(),
        ["formula"] = (string?)a["formula"],
        ["driving"] = (a["driving"] as JsonValue)?.TryGetValue<bool>(out var d) == true ? (JsonNode?)d : null,
        ["place"] = (a["place"] as JsonObject)?.DeepClone(),
    }.Aggregate(new JsonObject(), (o, kv) => { o[kv.Key] = kv.Value; return o; });

    /// <summary>The item with its empty fields removed.</summary>
    private static JsonObject Clean(JsonObject c)
    {
        // The keys are collected before removing, since the object cannot change while it is
        // enumerated.
        foreach (var k in c.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList()) c.Remove(k);
        return c;
    }

    /// <summary>
    /// Adding constraints: the payload itself as one, or a list under <c>constraints</c>; each is checked
    /// against the sketch's shapes, and a malformed one refuses the lot. The new ids are returned.
    /// </summary>
    public static JsonNode? AddConstraint(ICommandContext ctx, JsonObject a)
    {
        var (view, def, sketch) = Target(ctx, a);
        var list = a["constraints"] as JsonArray;
        var given = list?.Select(x => x as JsonObject
            ?? throw new CommandException("Each constraint is {kind, refs, …}.")).Select(Item).ToList()
            ?? [Item(a)];
        if (given.Count == 0) throw new CommandException("Which constraints?");
        var shapes = ShapesOf(sketch).ToDictionary(s => s.Item1, s => s.Item2);
        var defaults = Parts.Values(def);
        // The array is created in the def copy only, so a refused item leaves the model as it was.
        var constraints = (sketch["constraints"] as JsonArray ?? (JsonArray)(sketch["constraints"] = new JsonArray()));
        var ids = new List<string>();
        foreach (var item in given)
        {
            var c = Clean(item);
            // Items are checked one at a time. An error on a later item throws before Commit, so
            // none of the items are kept.
            SketchConstraints.CheckLocal(shapes, c, defaults);
            // Ids are taken from the array, which already holds the items added in this loop. Two
            // items get c(n+1) and c(n+2).
            var cid = Next(constraints.OfType<JsonObject>().Select(x => (string?)x["id"]).OfType<string>(), "c");
            var added = new JsonObject { ["id"] = cid };
            foreach (var (k, v) in c) added[k] = v?.DeepClone();
            constraints.Add(added);
            ids.Add(cid);
        }
        Commit(ctx, view, def);
        // A single payload answers {id}; a list answers {ids} in the order given.
        return list == null ? new JsonObject { ["id"] = ids[0] } : new JsonObject { ["ids"] = new JsonArray([.. ids.Select(x => (JsonNode?)x)]) };
    }

    /// <summary>
    /// A constraint with some of its facts changed: a driving value or formula, its place, its driving flag.
    /// The constraint is rechecked as edited: a formula that parses, one whose terms are the part's own.
    /// </summary>
    public static JsonNode? UpdateConstraint(ICommandContext ctx, JsonObject a)
    {
        var (view, def, sketch) = Target(ctx, a);
        var id = (string?)a["id"];
        var constraints = sketch["constraints"] as JsonArray ?? [];
        var index = constraints.OfType<JsonObject>().ToList().FindIndex(c => (string?)c["id"] == id);
        if (index < 0) throw new CommandException("There is no such constraint.");
        var c = (JsonObject)constraints[index]!.DeepClone();
        // a fact given as null clears it: "value": null is no value any more.
        if (a.ContainsKey("value"))
        {
            c.Remove("value");
            if (a["value"] is { } v) { c["value"] = v.DeepClone(); c.Remove("formula"); }
        }
        if (a.ContainsKey("formula"))
        {
            c.Remove("formula");
            if (a["formula"] is { } f) { c["formula"] = f.DeepClone(); c.Remove("value"); }
        }
        // Unlike value and formula, driving given as null is ignored, not cleared.
        if (a["driving"] is { } d) c["driving"] = d.DeepClone();
        if (a.ContainsKey("place"))
        {
            c.Remove("place");
            if (a["place"] is { } p) c["place"] = p.DeepClone();
        }
        // The check runs on the edited copy against the shapes as stored. A refusal throws before
        // the array slot is replaced.
        SketchConstraints.CheckLocal(ShapesOf(sketch).ToDictionary(s => s.Item1, s => s.Item2), c, Parts.Values(def));
        constraints[index] = c;
        Commit(ctx, view, def);
        return null;
    }

    /// <summary>Removing constraints: the ids given.</summary>
    public static JsonNode? RemoveConstraint(ICommandContext ctx, JsonObject a)
    {
        var (view, def, sketch) = Target(ctx, a);
        var ids = Zensaren.Platform.Args.Ids(a);
        if (ids.Count == 0) throw new CommandException("Which constraints?");
        var constraints = sketch["constraints"] as JsonArray ?? [];
        foreach (var id in ids)
        {
            // Ids are removed one by one. An id listed twice is not found the second time, so the
            // whole removal is refused.
            var i = constraints.OfType<JsonObject>().ToList().FindIndex(c => (string?)c["id"] == id);
            if (i < 0) throw new CommandException("There is no such constraint.");
            constraints.RemoveAt(i);
        }
        Commit(ctx, view, def);
        return null;
    }

    /// <summary>
    /// The sketch's shapes replaced by the given ones (an id kept, or minted), and new constraints among
    /// them: a ref names a shape by its id, or <c>{"new": k}</c> for the k-th shape given without one. A
    /// standing constraint the new shapes break is dropped and sent back in <c>dropped</c>; a new one that
    /// does not hold is refused and sent back in <c>refused</c>. If the standing constraints cannot be
    /// solved over the new shapes, nothing is changed.
    /// </summary>
    public static JsonNode? SetShapes(ICommandContext ctx, JsonObject a)
    {
        var (view, def, sketch) = Target(ctx, a);
        var solved = ShapesOf(sketch).ToDictionary(s => s.Item1, s => s.Item2);
        var items = a["shapes"] as JsonArray ?? throw new CommandException("Which shapes: {shapes: [{id?, type, …}]}?");
        // Every written id is reserved first, so minted "p" ids never take one given later in the
        // list.
        var shapeIds = items.OfType<JsonObject>().Select(s => ((string?)s["id"])?.Trim()).OfType<string>().ToList();
        var shapes = new List<(string, Shape)>();
        var fresh = new List<string>();
        foreach (var item in items)
        {
            var s = Shape.From(item) ?? throw new CommandException("A shape is a line, a polyline, a circle or an arc.");
            var id = string.IsNullOrWhiteSpace((string?)item!["id"]) ? null : ((string?)item["id"])!.Trim();
            var shid = id != null ? id
                : Next(shapeIds.Concat(solved.Keys).Concat(shapes.Select(x => x.Item1)), "p");
            if (!GoodId(shid)) throw new CommandException($"A shape's id is letters and digits („{shid}”).");
            if (shapes.Any(x => x.Item1 == shid)) throw new CommandException($"The shape „{shid}” is there twice.");
            shapes.Add((shid, s));
            if (id == null) fresh.Add(shid);
        }
        var all = shapes.ToDictionary(s => s.Item1, s => s.Item2);
        var defaults = Parts.Values(def);

        // the standing constraints the new shapes still hold; the rest are answered in the result.
        var standing = new List<JsonObject>();
        var dropped = new List<JsonNode?>();
        foreach (var c in ConstraintsOf(sketch))
        {
            // A standing constraint is kept only if it is still valid over the new shapes.
            // Otherwise its id, kind and reason go back under dropped.
            var refused = SketchConstraints.InvalidLocal(all, c, defaults);
            if (refused == null) standing.Add((JsonObject)c.DeepClone());
            else dropped.Add(new JsonObject { ["id"] = (string?)c["id"], ["kind"] = (string?)c["kind"], ["reason"] = refused });
        }
        // the new constraints, each checked against the new shapes.
        var checks = new List<(int, string?, string)>();
        var adding = new List<(int I, JsonObject O)>();
        var cs = a["constraints"] as JsonArray ?? [];
        // New ids avoid only the kept constraints' ids. A dropped constraint's id can be minted
        // again.
        var usedIds = standing.Select(c => (string?)c["id"]).OfType<string>().ToList();
        for (var ci = 0; ci < cs.Count; ci++)
        {
            if (cs[ci] is not JsonObject o) { checks.Add((ci, null, "A constraint is {kind, refs, …}.")); continue; }
            try
            {
                var ok = Recorded(o, fresh);
                SketchConstraints.CheckLocal(all, ok, defaults);
                var id = Next(usedIds, "c");
                usedIds.Add(id);
                var withId = new JsonObject { ["id"] = id };
                foreach (var (k, v) in ok) withId[k] = v?.DeepClone();
                adding.Add((ci, withId));
            }
            catch (CommandException hh) { checks.Add((ci, (string?)o["kind"], hh.Message)); }
        }
        // The kept constraints must solve on their own first; a failure here changes nothing.
        var solve = SketchConstraints.SolveLocal(shapes, standing, defaults, solved);
        if (solve.Error != null) throw new CommandException(solve.Error + " Nothing was changed.");
        // all new constraints together, else each on its own over those accepted so far.
        var accepted = new List<JsonObject>();
        if (adding.Count > 0)
        {
            // All new constraints are tried together first. Only if that fails is each tried in
            // order over the standing ones plus those already accepted, so an early constraint can
            // crowd out a later one.
            var fine = SketchConstraints.SolveLocal(shapes, standing.Concat(adding.Select(x => x.O)).ToList(), defaults, solved);
            if (fine.Error == null) { solve = fine; accepted.AddRange(adding.Select(x => x.O)); }
            else foreach (var (ci, o) in adding)
                {
                    var alone = SketchConstraints.SolveLocal(shapes, standing.Concat(accepted).Append(o).ToList(), defaults, solved);
                    if (alone.Error == null) { solve = alone; accepted.Add(o); }
                    else checks.Add((ci, (string?)o["kind"], alone.Error!));
                }
        }
        var set = solve.Shapes();
        sketch["shapes"] = new JsonArray([.. shapes.Select(s => (JsonNode?)ShapeJson(s.Item1, set.TryGetValue(s.Item1, out var sv) ? sv : s.Item2))]);
        sketch["constraints"] = new JsonArray([.. standing.Concat(accepted).Select(c => (JsonNode?)c)]);
        Commit(ctx, view, def);
        var result = new JsonObject
        {
            ["ids"] = new JsonArray([.. shapes.Select(s => (JsonNode)s.Item1)]),
            ["constraints"] = new JsonArray([.. accepted.Select(c => (JsonNode?)(string?)c["id"])]),
        };
        if (dropped.Count > 0) result["dropped"] = new JsonArray([.. dropped]);
        // Refusals from the check and from the solve are merged and sorted by their index in the
        // input.
        if (checks.Count > 0) result["refused"] = new JsonArray([.. checks.OrderBy(x => x.Item1)
            .Select(x => (JsonNode)new JsonObject { ["index"] = x.Item1, ["kind"] = x.Item2, ["reason"] = x.Item3 })]);
        return result;
    }

    /// <summary>A constraint over a drawn set: refs to drawn shapes keep their ids, refs to new shapes get the k-th new id.</summary>
    private static JsonObject Recorded(JsonObject item, IReadOnlyList<string> fresh)
    {
        var refs = new JsonArray();
        foreach (var r in item["refs"] as JsonArray ?? new JsonArray())
        {
            if (r is not JsonObject rf) throw new CommandException("A reference is {shape, part} or {new, part}.");
            // A ref with no part means the whole shape.
            var part = (string?)rf["part"] ?? "whole";
            if (rf["new"] is { } n)
            {
                // "new" must be a whole number within the fresh shapes. With two shapes given
                // without ids, {"new": 1} names the second; 2, -1 or 0.5 is refused.
                var i = Zensaren.Model.Json.Number(n) is double k && k == System.Math.Floor(k) ? (int)k : -1;
                if (i < 0 || i >= fresh.Count) throw new CommandException($"No new shape {n.ToJsonString()} was drawn.");
                refs.Add(new JsonObject { ["shape"] = fresh[i], ["part"] = part });
            }
            else refs.Add(new JsonObject { ["shape"] = (string?)rf["shape"], ["part"] = part });
        }
        var o = Item(item);
        o["refs"] = refs;
        return Clean(o);
    }

    // ── constraining a part ─────────────────────────────────────────────────

    /// <summary>
    /// A part's corner-drawn bodies as sketches (see <see cref="Constrain"/>), committed; refused if every
    /// body is drawn from a sketch already.
    /// </summary>
    public static JsonNode? ConstrainPart(ICommandContext ctx, JsonObject a)
    {
        var (part, def) = PartOf(ctx.Model, (string?)a["id"]);
        var (d, ids) = Constrain(def);
        if (ids.Count == 0) throw new CommandException($"„{part.Name}” has no body of formula corners left: its bodies are drawn from sketches already.");
        Commit(ctx, part, d);
        return new JsonObject { ["sketches"] = new JsonArray([.. ids.Select(x => (JsonNode?)x)]) };
    }

    /// <summary>
    /// A def's corner-drawn bodies as sketches: each such body's corners and holes become closed polylines in
    /// a new sketch on the body's plane and offset, each corner held by driving distance constraints (its
    /// number or formula); the body then names the sketch and its outline. The new sketch ids are returned;
    /// committing is left to the caller.
    /// </summary>
    public static (JsonObject Def, List<string> Ids) Constrain(JsonObject def)
    {
        var values = Parts.Values(def);
        var d = (JsonObject)def.DeepClone();
        var sketches = (d["sketches"] as JsonArray) ?? (JsonArray)(d["sketches"] = new JsonArray());
        // an id to mint is the first one free: the part's other sketches keep theirs.
        var used = sketches.OfType<JsonObject>().Select(s => (string?)s["id"]).OfType<string>().ToList();
        var converted = new List<string>();
        var n = 0;
        foreach (var o in (d["bodies"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var name = Parts.BodyName(o, ++n);
            // The body count n runs over every body, including skipped ones, so names match
            // BodyName's numbering. Only bodies with corner points and no sketch are converted.
            if (o["sketch"] != null || o["points"] is not JsonArray old) continue;
            var sketchId = Next(used, "s");
            used.Add(sketchId);
            var shapes = new JsonArray();
            var cs = new JsonArray();
            // Constraint ids start at c1 in each new sketch. Each corner gets a distanceX and a
            // distanceY, so a four-corner outline gives c1 to c8.
            var ci = 0;
            void Shape(string shapeId, JsonArray corners)
            {
                var points = corners.OfType<JsonArray>().Select(p => new Vec2(
                    Parts.Eval(p[0], values, name + "'s corners"), Parts.Eval(p[1], values, name + "'s corners"))).ToList();
                shapes.Add(ShapeJson(shapeId, new Polyline(points, true)));
                var pi = 0;
                foreach (var p in corners.OfType<JsonArray>())
                {
                    foreach (var (i, kind) in new[] { (0, "distanceX"), (1, "distanceY") })
                    {
                        var c = new JsonObject
                        {
                            ["id"] = $"c{++ci}",
                            ["kind"] = kind,
                            ["refs"] = new JsonArray(new JsonObject { ["shape"] = shapeId, ["part"] = $"vertex:{pi}" }),
                        };
                        // A number stays a value and a non-blank string stays a formula. Anything
                        // else is evaluated now and stored as its number.
                        if (p[i] is JsonValue v && v.TryGetValue<double>(out var dv)) c["value"] = dv;
                        else if (p[i] is JsonValue lv && lv.TryGetValue<string>(out var f) && f.Trim().Length > 0) c["formula"] = f.Trim();
                        else c["value"] = Parts.Eval(p[i], values, name + "'s corners");
                        c["driving"] = true;
                        cs.Add(c);
                    }
                    pi++;
                }
            }
            // the corners become the outline; each hole of three corners or more its own shape.
            Shape("outline", old);
            var holeIds = new JsonArray();
            var hn = 0;
            foreach (var hc in (o["holes"] as JsonArray ?? []).OfType<JsonArray>())
                if (hc.Count >= 3)
                {
                    var id = $"hole{++hn}";
                    Shape(id, hc);
                    holeIds.Add(id);
                }
            // the sketch on the body's own plane and offset: the body keeps its place.
            var nd = new JsonObject { ["id"] = sketchId, ["name"] = name, ["plane"] = (string?)o["plane"] ?? "xy" };
            if (o["offset"] is JsonArray of && of.Count == 3) nd["offset"] = of.DeepClone();
            nd["shapes"] = shapes;
            nd["constraints"] = cs;
            sketches!.Add(nd);
            // The plane, offset and holes move to the sketch and its shapes, so the body no longer
            // carries them itself.
            foreach (var k in new[] { "points", "plane", "offset", "holes" }) o.Remove(k);
            o["sketch"] = sketchId;
            o["shape"] = "outline";
            if (holeIds.Count > 0) o["holes"] = holeIds;
            converted.Add(sketchId);
        }
        return (d, converted);
    }

    // ── the sketch's drawing ────────────────────────────────────────────────

    /// <summary>The sketch's drawing view, if there is one: a sketch edit is one at a time.</summary>
    public static Entity? BoardOf(IModelView m, string typeId, string sketchId) =>
        m.OfClass("ZensarenView").FirstOrDefault(v => v.Attrs[Key] is JsonObject b
            && (string?)b["typeId"] == typeId && (string?)b["sketchId"] == sketchId);

    /// <summary>The view a command names, and its stamp; refused if it is not a sketch's.</summary>
    private static (Entity View, JsonObject Board) Board(IModelView m, JsonObject a)
    {
        var view = Views.Find(m, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
        return view.Attrs[Key] is JsonObject b ? (view, b)
            : throw new CommandException("That view is not a part's sketch.");
    }

    /// <summary>
    /// Opening a sketch on its drawing: a plane view on the sketch's frame, its every shape drawn there
    /// under its sketch id, its constraints drawn among them, and an instance hidden under it. An open
    /// drawing is returned as it is.
    /// </summary>
    public static JsonNode? EditSketch(ICommandContext ctx, JsonObject a)
    {
        var (part, def) = PartOf(ctx.Model, (string?)a["partId"]);
        var sid = (string?)a["sketchId"];
        var sketch = Find(def, sid) ?? throw new CommandException($"„{part.Name}” has no sketch „{sid}”.");
        // An open drawing is reused as is. Its constraint count is reported as 0 because none are
        // added again.
        if (BoardOf(ctx.Model, part.Id, sid!) is { } open)
            return new JsonObject
            {
                ["viewId"] = open.Id,
                ["ids"] = new JsonArray([.. Drafts.On(ctx.Model, open.Id).Select(d => (JsonNode)d.Id)]),
                ["constraints"] = 0,
            };
        // An instance's own frame is used when the id names an instance; a type id gives no
        // instance.
        var inst = ctx.Model.Get((string?)a["partId"] ?? "") is { } found && Parts.IsInstance(found) ? found : null;
        var (orig, u, v) = Parts.SketchFrame(ctx.Model, inst, def, sketch);
        var carrier = new JsonObject
        {
            ["kind"] = "plane",
            ["scale"] = 20,
        };
        // the reference planes pass through the sketch's frame.
        foreach (var (key, node) in RefPlanes.Attrs(orig, Vec3.Cross(u, v), u)) carrier[key] = node?.DeepClone();
        carrier[Key] = new JsonObject
        {
            ["partId"] = inst?.Id ?? part.Id,
            ["typeId"] = part.Id,
            ["sketchId"] = sid,
        };
        // The instance is hidden so the drawing is not covered by the solid it draws.
        if (inst != null) carrier["hiddenElements"] = new JsonArray((JsonNode)inst.Id);
        var board = new Entity(ctx.NewId(), "ZensarenView", "Sketch: " + part.Name + ", " + ((string?)sketch["name"] ?? sid), carrier, null);
        ctx.Add(board);
        var placed = new Dictionary<string, string>();
        var marked = new List<string>();
        foreach (var (shapeId, shape) in ShapesOf(sketch))
        {
            var d = Drafts.Add(ctx, board.Id, "0", shape);
            var attrs = d.CloneAttrs();
            attrs[ShapeKey] = shapeId;
            ctx.Replace(d.With(null, attrs, null));
            placed[shapeId] = d.Id;
            marked.Add(d.Id);
        }
        // the constraints ride with the shapes, on the drawing, readable back.
        var fresh = new JsonArray();
        var kept = new List<string>();
        foreach (var c in ConstraintsOf(sketch))
        {
            var refs = c["refs"] as JsonArray ?? [];
            // A ref with no shape is looked up as "", which is never placed, so such a constraint
            // is skipped as well.
            if (refs.OfType<JsonObject>().Any(x => !placed.ContainsKey((string?)x["shape"] ?? "")))
                continue;   // a constraint on a shape not drawn is not drawn either
            var o = new JsonObject { ["kind"] = (string?)c["kind"], ["viewId"] = board.Id };
            o["refs"] = new JsonArray([.. refs.OfType<JsonObject>().Select(x => (JsonNode)new JsonObject { ["shape"] = placed[(string?)x["shape"]!], ["part"] = (string?)x["part"] })]);
            foreach (var k in new[] { "value", "formula", "driving", "place" })
                if (c[k] is { } value) o[k] = value.DeepClone();
            fresh.Add(o);
            kept.Add((string?)c["id"] ?? "");
        }
        // they are applied as one set, through the drawing's own constraint command.
        if (fresh.Count > 0)
        {
            var created = Catalogued(ctx, "studio.addConstraint").Handler(ctx, new JsonObject { ["constraints"] = fresh }) as JsonObject;
            var ids = (created?["ids"] as JsonArray ?? []).Select(x => (string?)x).ToList();
            var byPlaced = new JsonObject();
            // each returned id sits where its constraint sat.
            for (var i = 0; i < ids.Count && i < kept.Count; i++) if (ids[i] is { } idR) byPlaced[idR] = kept[i];
            var boardView = ctx.Model.Get(board.Id)!;
            var boardAttrs = boardView.CloneAttrs();
            boardAttrs[ConstraintsKey] = byPlaced;
            ctx.Replace(boardView.With(null, boardAttrs, null));
        }
        return new JsonObject { ["viewId"] = board.Id, ["ids"] = new JsonArray([.. marked.Select(x => (JsonNode)x)]), ["constraints"] = fresh.Count };
    }

    /// <summary>
    /// Closing a sketch: its drawing's shapes and the constraints drawn on them become the sketch's — a
    /// shape keeps its sketch id, a constraint the id it was drawn from, others get new ones — the lot
    /// solved; if that cannot be solved nothing is changed. The drawing goes, the part shows again.
    /// </summary>
    public static JsonNode? FinishSketch(ICommandContext ctx, JsonObject a)
    {
        var (board, boardDef) = Board(ctx.Model, a);
        var type = ctx.Model.Get((string?)boardDef["typeId"] ?? "")
            ?? throw new CommandException("The part whose sketch this is is gone.");
        var def = (JsonObject)(Parts.DefOf(type) ?? throw new CommandException(
            $"„{type.Name}” has no part definition.")).DeepClone();
        var sid = (string?)boardDef["sketchId"];
        var sketch = Find(def, sid) ?? throw new CommandException($"„{type.Name}” has no sketch „{sid}” any more.");

        // the sketch's shapes, in order, each under its id on this view — kept, or minted on the spot.
        var drawn = Drafts.On(ctx.Model, board.Id).ToList();
        var read = new List<(Entity E, Shape S)>();
        foreach (var d in drawn)
        {
            var s = Drafts.ShapeOf(d);
            // Ellipses and unreadable drafts refuse the whole finish before anything is written.
            if (s is null or Ellipse) throw new CommandException($"A part's sketch takes lines, polylines, circles and arcs: „{d.Name}” is not one. Delete it, or draw it with those, then Finish.");
            if (d.Str("role") == "draft" || d.Str("layer") == "CONSTRUCTION") throw new CommandException($"A part's sketch has no construction lines: „{d.Name}” is one. Delete it, or draw it as a line, then Finish.");
            read.Add((d, s));
        }
        var ids = new Dictionary<string, string>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (e, _) in read)
        {
            var saved = e.Str(ShapeKey);
            // A saved id is kept only by the first drawing that carries it. A copied shape
            // carrying the same id gets a fresh one.
            if (saved != null && GoodId(saved) && used.Add(saved)) ids[e.Id] = saved;
        }
        // Minting comes after every kept id is reserved, so a fresh id never takes one a later
        // shape keeps.
        foreach (var (e, _) in read)
            if (!ids.ContainsKey(e.Id))
            {
                var fresh = Next(used, "p");
                used.Add(fresh);
                ids[e.Id] = fresh;
            }
        var shapes = read.Select(x => (ids[x.E.Id], x.S)).ToList();

        // the drawing's constraints on those shapes, in the sketch's ids: each keeps the id it was drawn from, else gets a new one.
        var byPlaced = board.Attrs[ConstraintsKey] as JsonObject;
        var constraints = new List<JsonObject>();
        var cids = new HashSet<string>(StringComparer.Ordinal);
        var unnamed = new List<JsonObject>();
        foreach (var c in SketchConstraints.ListOf(SketchConstraints.CarrierOf(ctx.Model, board.Id)))
        {
            var refs = (c["refs"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            // A constraint touching a draft not on this view is left out.
            if (refs.Any(x => !ids.ContainsKey((string?)x["shape"] ?? ""))) continue;
            var o = new JsonObject { ["kind"] = (string?)c["kind"] };
            o["refs"] = new JsonArray([.. refs.Select(x => (JsonNode)new JsonObject { ["shape"] = ids[(string?)x["shape"]!], ["part"] = (string?)x["part"] })]);
            foreach (var k in new[] { "value", "formula", "driving", "place" })
                if (c[k] is { } v) o[k] = v.DeepClone();
            var cid = (string?)byPlaced?[(string?)c["id"] ?? ""];
            // The mapped sketch id is reused when it is well formed and not yet taken. Otherwise
            // the constraint is numbered after all kept ones.
            if (cid != null && GoodId(cid) && cids.Add(cid))
            {
                var item = new JsonObject { ["id"] = cid };
                foreach (var (k, v) in o) item[k] = v?.DeepClone();
                constraints.Add(item);
            }
            else unnamed.Add(o);
        }
        foreach (var o in unnamed)
        {
            var cid = Next(cids, "c");
            cids.Add(cid);
            var item = new JsonObject { ["id"] = cid };
            foreach (var (k, v) in o) item[k] = v?.DeepClone();
            constraints.Add(item);
        }
        var defaults = Parts.Values(def);
        // With no shapes left, no solve is run. The sketch is emptied but keeps the constraints
        // read, and with no shapes none pass the filter above.
        if (shapes.Count > 0)
        {
            var solve = SketchConstraints.SolveLocal(shapes, constraints, defaults, null);
            if (solve.Error != null) throw new CommandException(solve.Error + " Nothing was changed: the sketch stays open.");
            var solved = solve.Shapes();
            sketch["shapes"] = new JsonArray([.. shapes.Select(s => (JsonNode)ShapeJson(s.Item1, solved.TryGetValue(s.Item1, out var sv) ? sv : s.Item2))]);
        }
        else sketch["shapes"] = new JsonArray();
        sketch["constraints"] = new JsonArray([.. constraints.Select(c => (JsonNode)c)]);
        // Commit comes before the drawing is dropped. A build failure throws with the drawing
        // still open.
        Commit(ctx, type, def);
        // the drawing goes; the part is shown again.
        DropBoard(ctx, board);
        return new JsonObject { ["partId"] = (string?)boardDef["partId"], ["sketchId"] = sid,
            ["ids"] = new JsonArray([.. shapes.Select(s => (JsonNode)s.Item1)]) };
    }

    /// <summary>The closing of a sketch with nothing changed: the drawing goes; the part is shown again.</summary>
    public static JsonNode? CancelSketch(ICommandContext ctx, JsonObject a)
    {
        var board = Board(ctx.Model, a).View;
        DropBoard(ctx, board);
        return null;
    }

    /// <summary>A sketch's drawing gone: its drawn shapes, its constraint carrier and the view.</summary>
    private static void DropBoard(ICommandContext ctx, Entity view)
    {
        // The list is materialised before removing, because removal changes the model being
        // enumerated.
        foreach (var d in Drafts.On(ctx.Model, view.Id).ToList()) ctx.Remove(d.Id);
        if (SketchConstraints.CarrierOf(ctx.Model, view.Id) is { } c) ctx.Remove(c.Id);
        ctx.Remove(view.Id);
    }

    /// <summary>The drawing's commands, and the query for a sketch's open drawing.</summary>
    private static void RegisterBoard(IModuleRegistry r)
    {
        r.Command("editPartSketch", "Edit part sketch", EditSketch);
        r.Command("finishPartSketch", "Finish sketch", FinishSketch);
        r.Command("cancelPartSketch", "Cancel sketch", CancelSketch);
        r.Query("partSketchView", (q, a) =>
        {
            try
            {
                var (part, _) = PartOf(q.Model, (string?)a["partId"]);
                return new JsonObject { ["viewId"] = BoardOf(q.Model, part.Id, (string?)a["sketchId"] ?? "")?.Id };
            }
            catch (CommandException)
            {
                // An unknown part answers null instead of an error.
                return new JsonObject { ["viewId"] = null };
            }
        });
    }

    // ── the commands ────────────────────────────────────────────────────────

    /// <summary>A new, empty sketch on one of the part's planes; its id minted.</summary>
    public static JsonNode? AddSketch(ICommandContext ctx, JsonObject a)
    {
        var (part, def) = PartOf(ctx.Model, (string?)a["partId"]);
        var plane = (string?)a["plane"] ?? "xy";
        if (!Parts.Planes.Contains(plane)) throw new CommandException($"A sketch's plane is {string.Join(", ", Parts.Planes)}.");
        var sketches = (def["sketches"] as JsonArray) ?? (JsonArray)(def["sketches"] = new JsonArray());
        var id = Next(sketches.OfType<JsonObject>().Select(s => (string?)s["id"]).OfType<string>(), "s");
        var name = ((string?)a["name"])?.Trim();
        var added = new JsonObject
        {
            ["id"] = id,
            ["name"] = name is { Length: > 0 } n ? n : $"Sketch {sketches.Count + 1}",
            ["plane"] = plane,
        };
        if (a["offset"] is { } o)
        {
            if (o is not JsonArray oa || oa.Count != 3) throw new CommandException("A sketch's offset is [x, y, z], numbers or formulas.");
            added["offset"] = oa.DeepClone();
        }
        added["shapes"] = new JsonArray();
        added["constraints"] = new JsonArray();
        sketches.Add(added);
        Commit(ctx, part, def);
        return new JsonObject { ["id"] = id };
    }

    /// <summary>A sketch's name; an id is not a name.</summary>
    public static JsonNode? RenameSketch(ICommandContext ctx, JsonObject a)
    {
        var (part, def, sketch) = Target(ctx, a);
        sketch["name"] = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : throw new CommandException("A sketch needs a name.");
        Commit(ctx, part, def);
        return null;
    }

    /// <summary>A sketch gone, if no body is drawn on it.</summary>
    public static JsonNode? RemoveSketch(ICommandContext ctx, JsonObject a)
    {
        var (part, def, sketch) = Target(ctx, a);
        var sid = (string?)sketch["id"];
        // The check uses the def copy, so bodies added in the same def are counted.
        var lying = Bodies(def).Where(b => (string?)b.Item2["sketch"] == sid).Select(b => b.Item1).ToList();
        if (lying.Count > 0) throw new CommandException($"„{(string?)sketch["name"]}” is the outline of {string.Join(", ", lying.Select(u => $"„{u}”"))}: remove those bodies or draw them from another sketch first.");
        var sketches = (JsonArray)def["sketches"]!;
        sketches.Remove(sketch);
        // An empty list is removed instead of kept as [].
        if (sketches.Count == 0) def.Remove("sketches");
        Commit(ctx, part, def);
        return null;
    }

    /// <summary>A def's bodies with their names: name, else Body i.</summary>
    private static List<(string, JsonObject)> Bodies(JsonObject def) =>
        ((def["bodies"] as JsonArray) ?? []).OfType<JsonObject>().Select((b, i) => (Parts.BodyName(b, i + 1), b)).ToList();

    /// <summary>A depth or condition: a number, a formula or a yes/no, its formula checked against the part's parameters.</summary>
    private static JsonNode? Formula(JsonNode? n, IReadOnlyDictionary<string, double> defaults, string what)
    {
        // true and false become 1 and 0. A non-blank string is a formula, and only finite numbers
        // are accepted.
        JsonValue v = n is JsonValue { } j && j.TryGetValue<bool>(out var b) ? JsonValue.Create(b ? 1 : 0)!
            : n is JsonValue { } t && t.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? JsonValue.Create(s.Trim())!
            : n is JsonValue { } w && Zensaren.Model.Json.Number(w) is { } num && double.IsFinite(num) ? JsonValue.Create(num)!
            : throw new CommandException(what + " is a number or a formula of the part's parameters.");
        // The result is discarded: evaluating here only refuses bad syntax or unknown names before
        // storing.
        Parts.Eval(v, defaults, what);   // its syntax and its names, now
        return v;
    }

    /// <summary>A body's holes as written: shape ids of its sketch.</summary>
    private static JsonArray? HoleIds(JsonNode? n) => n switch
    {
        null => null,
        JsonArray a => new JsonArray([.. a.Select(h => (JsonNode)((string?)h ?? throw new CommandException("A body's holes name shapes of its sketch.")))]),
        _ => throw new CommandException("A body's holes are [shape ids]."),
    };

    /// <summary>A new body drawn on the sketch: its name given if free, else the first free Body n.</summary>
    public static JsonNode? AddBody(ICommandContext ctx, JsonObject a)
    {
        var (part, def, sketch) = Target(ctx, a);
        var defaults = Parts.Values(def);
        var taken = Bodies(def).Select(b => b.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = ((string?)a["name"])?.Trim();
        name = name is { Length: > 0 } n ? n : null;
        if (name != null && taken.Contains(name)) throw new CommandException($"The part has a body „{name}” already.");
        // Numbering starts at the count plus one and skips taken names, ignoring case. With "Body
        // 1" and "Body 3" taken, it tries Body 3 and then settles on Body 4.
        if (name == null) { for (var k = taken.Count + 1; name == null; k++) if (!taken.Contains($"Body {k}")) name = $"Body {k}"; }
        var b = new JsonObject { ["name"] = name, ["sketch"] = (string?)sketch["id"] };
        if ((string?)a["shape"] is { } sh && sh.Trim() is { Length: > 0 } st) b["shape"] = st;
        if (HoleIds(a["holes"]) is { Count: > 0 } h) b["holes"] = h;
        b["depth"] = Formula(a["depth"], defaults, $"„{name}”'s depth");
        if (a["when"] != null) b["when"] = Formula(a["when"], defaults, $"„{name}”'s condition");
        var bodies = (def["bodies"] as JsonArray) ?? (JsonArray)(def["bodies"] = new JsonArray());
        bodies.Add(b);
        Commit(ctx, part, def);
        return new JsonObject { ["name"] = name };
    }

    /// <summary>The part and the body a command names, by the body's name.</summary>
    private static (Entity Type, JsonObject Def, JsonObject Body, string Name) BodyTarget(ICommandContext ctx, JsonObject a)
    {
        var (part, def) = PartOf(ctx.Model, (string?)a["partId"]);
        var name = (string?)a["name"];
        var body = Bodies(def).FirstOrDefault(b => string.Equals(b.Item1, name, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null body, which is how a missing name is detected.
        return body.Item2 == null ? throw new CommandException($"„{part.Name}” has no body „{name}”.") : (part, def, body.Item2, body.Item1);
    }

    /// <summary>
    /// A body changed: its name, depth, condition, and — for a body drawn on a sketch — the sketch, its
    /// outline shape and its holes; a field absent is as it is. A corner-drawn body changes only its depth,
    /// condition and name.
    /// </summary>
    public static JsonNode? UpdateBody(ICommandContext ctx, JsonObject a)
    {
        var (part, def, body, name) = BodyTarget(ctx, a);
        var defaults = Parts.Values(def);
        var newName = ((string?)a["newName"])?.Trim();
        // The new name is taken before depth and condition, so their messages name the body by it.
        if (newName is { Length: > 0 } nn && nn != name)
        {
            if (Bodies(def).Any(b => !ReferenceEquals(b.Item2, body) && string.Equals(b.Item1, nn, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException($"The part has a body „{nn}” already.");
            body["name"] = name = nn;
        }
        if (a["depth"] != null) body["depth"] = Formula(a["depth"], defaults, $"„{name}”'s depth");
        if (a.ContainsKey("when"))
        {
            if (a["when"] == null) body.Remove("when"); else body["when"] = Formula(a["when"], defaults, $"„{name}”'s condition");
        }
        // Corner-drawn bodies refuse sketch fields even when the values given are null.
        if ((a.ContainsKey("shape") || a.ContainsKey("holes") || a["sketchId"] != null) && body["sketch"] == null)
            throw new CommandException($"„{name}” is drawn by its corners: only its depth, condition and name change here.");
        if ((string?)a["sketchId"] is { } sid2 && sid2 != (string?)body["sketch"])
        {
            if (Find(def, sid2) == null) throw new CommandException($"„{part.Name}” has no sketch „{sid2}”.");
            body["sketch"] = sid2;
            // These removals come before shape and holes are applied, so the same call can switch
            // sketch and set both.
            body.Remove("shape");    // another sketch's outline must not linger
            body.Remove("holes");    // nor another sketch's holes
        }
        if (a.ContainsKey("shape"))
        {
            if ((string?)a["shape"] is { } sh && sh.Trim() is { Length: > 0 } st) body["shape"] = st;
            else body.Remove("shape");
        }
        if (a.ContainsKey("holes"))
        {
            if (HoleIds(a["holes"]) is { Count: > 0 } h) body["holes"] = h;
            else body.Remove("holes");
        }
        Commit(ctx, part, def);
        return new JsonObject { ["name"] = name };
    }

    /// <summary>A body gone: every kept one's own name fixed first, and the last body cannot go.</summary>
    public static JsonNode? RemoveBody(ICommandContext ctx, JsonObject a)
    {
        var (part, def, body, name) = BodyTarget(ctx, a);
        var bodies = (JsonArray)def["bodies"]!;
        if (bodies.Count <= 1) throw new CommandException($"„{name}” is the part's last body: a part has one body at least.");
        // Unnamed bodies are named by position. Fixing their names first keeps them from
        // renumbering, so an unnamed third body does not become "Body 2" when an earlier one goes.
        foreach (var (u, b) in Bodies(def))
            if (!ReferenceEquals(b, body)) { if ((string?)b["name"] is not { Length: > 0 }) b["name"] = u; }
        bodies.Remove(body);
        Commit(ctx, part, def);
        return null;
    }

    /// <summary>The sketch commands and queries.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("constrainPart", "Constrain part", ConstrainPart);
        r.Command("partSketchAddConstraint", "Constraint", AddConstraint);
        r.Command("partSketchUpdateConstraint", "Change constraint", UpdateConstraint);
        r.Command("partSketchRemoveConstraint", "Remove constraint", RemoveConstraint);
        r.Command("partSketchSetShapes", "Edit part sketch", SetShapes);
        RegisterEdit(r);
        RegisterBoard(r);
    }

    /// <summary>The part instance's values merged over the type's parameter defaults; values without an instance, the defaults alone.</summary>
    private static Dictionary<string, double> ValuesFor(IModelView m, string? partId, JsonObject def)
    {
        var part = m.Get(partId ?? "");
        return part == null || !Parts.IsInstance(part) ? Parts.Values(def)
            : Parts.Values(def, part.Attrs["values"] as JsonObject);
    }

    /// <summary>Shapes with their solved facts.</summary>
    private static JsonArray ShapesJson(IReadOnlyList<(string, Shape)> order, IReadOnlyDictionary<string, Shape> solved) =>
        new([.. order.Select(s => (JsonNode?)ShapeJson(s.Item1, solved.TryGetValue(s.Item1, out var r) ? r : s.Item2))]);

    /// <summary>A drag's arguments checked: the shape, the point grabbed on it, and where to.</summary>
    private static (string Shape, string Part, Vec2 To) DragArgs(JsonObject sketch, JsonObject a)
    {
        var shape = (string?)a["shape"];
        // A missing shape gives a default tuple whose Shape is null, so it is refused.
        if (ShapesOf(sketch).FirstOrDefault(s => s.Item1 == shape).Item2 is not { } sh)
            throw new CommandException($"The sketch has no shape „{shape}”.");
        // Only point refs can be dragged; the classifier's normalised part name is used.
        var part = SketchConstraints.Classify(sh, (string?)a["part"] ?? "") is { Item1: SketchConstraints.RefKind.Point } k
            ? k.Item2
            : throw new CommandException("Drag a point: start, end, center or vertex:i.");
        var to = Zensaren.Platform.Args.TryPoint(a["to"]) ?? throw new CommandException("Where to: [u, v] on the sketch's plane.");
        return (shape!, part, to);
    }

    /// <summary>The shapes a drag would settle to: no write.</summary>
    public static JsonNode? DragPreview(IQueryContext q, JsonObject a)
    {
        var m = q.Model;
        var (part, def) = PartOf(m, (string?)a["partId"]);
        var sketch = Find(def, (string?)a["sketchId"]) ?? throw new CommandException($"„{part.Name}” has no sketch „{(string?)a["sketchId"]}”.");
        var (shape, pt, to) = DragArgs(sketch, a);
        var order = ShapesOf(sketch);
        // With no values option given, the instance's values are used, which fall back to the
        // defaults when the id is a type.
        var values = (string?)a["values"] switch
        {
            "instance" or null => ValuesFor(m, (string?)a["partId"], def),
            "defaults" => Parts.Values(def),
            var v => throw new CommandException($"values is „instance” or „defaults”, not „{v}”."),
        };
        var r = SketchConstraints.DragLocal(order, ConstraintsOf(sketch), values, shape, pt, to);
        return r.Error is { } cant
            ? new JsonObject { ["ok"] = false, ["reason"] = cant, ["shapes"] = new JsonArray() }
            : new JsonObject { ["ok"] = true, ["shapes"] = ShapesJson(order, r.Shapes()) };
    }

    /// <summary>The drag written: the shapes as the drag settles them.</summary>
    public static JsonNode? Drag(ICommandContext ctx, JsonObject a)
    {
        var (part, def, sketch) = Target(ctx, a);
        var (shape, pt, to) = DragArgs(sketch, a);
        var order = ShapesOf(sketch);
        var r = SketchConstraints.DragLocal(order, ConstraintsOf(sketch), Parts.Values(def), shape, pt, to);
        // A failed drag throws before the shapes are written.
        if (r.Error != null) throw new CommandException(r.Error + " Nothing was changed.");
        sketch["shapes"] = ShapesJson(order, r.Shapes());
        Commit(ctx, part, def);
        // The shapes are returned as a copy, so the caller cannot alter the committed def.
        return new JsonObject { ["ok"] = true, ["shapes"] = sketch["shapes"]!.DeepClone() };
    }

    /// <summary>The drag, and the sketch and body commands.</summary>
    private static void RegisterEdit(IModuleRegistry r)
    {
        r.Query("partSketchDragPreview", DragPreview);
        r.Command("partSketchDrag", "Drag in part sketch", Drag);
        r.Command("addPartSketch", "New part sketch", AddSketch);
        r.Command("renamePartSketch", "Rename part sketch", RenameSketch);
        r.Command("removePartSketch", "Remove part sketch", RemoveSketch);
        r.Command("addPartBody", "New body", AddBody);
        r.Command("updatePartBody", "Change body", UpdateBody);
        r.Command("removePartBody", "Remove body", RemoveBody);
    }
}
