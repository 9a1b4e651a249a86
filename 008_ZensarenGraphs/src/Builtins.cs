/*
 * Defines the built-in node kinds as one static registry of NodeDef records. Each record pairs a
 * kind, a label, a category, input ports, output ports and an evaluation function. That function
 * reads its inputs through the context `c` and returns an array with one value per output port, in
 * port order. Control kinds are named by InputPort, and CheckInput vets the values given to them.
 * Of looks kinds up through ByKind, which is built from All when the type initialises. Failures
 * surface as CommandException with a message for the user, and nodes that build lists pass their
 * length through Limit against MaxItems first.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Graphs;

/// <summary>The built-in node kinds: inputs, lists, arithmetic, points and polylines, texts, and what the
/// model's elements hold.</summary>
public static class Builtins
{
    // --- constructors
    private static Port In(string name, string label, string type = "any", JsonNode? def = null) => new(name, label, type, false, false, def);
    /// <summary>
    /// Like In but with the fourth Port flag set and no default; its type defaults to "list" rather
    /// than "any".
    /// </summary>
    private static Port Whole(string name, string label, string type = "list") => new(name, label, type, true, false, null);
    /// <summary>
    /// The only helper that sets the fifth Port flag and that can carry a list of choices, which
    /// the registry uses for its fixed option lists (units, operators, type classes).
    /// </summary>
    private static Port Set(string name, string label, string type, JsonNode? def = null, string[]? choices = null) => new(name, label, type, false, true, def, choices);
    /// <summary>
    /// Output ports never carry a default, so the last argument is always null.
    /// </summary>
    private static Port Out(string name, string label, string type = "any") => new(name, label, type, false, false, null);

    /// <summary>The port holding a control's value — "value" (a pull-down's chosen text, a number box's) and
    /// "ids" (a toolbar button's picked elements); null for a kind which is not a control.</summary>
    public static string? InputPort(string kind) => kind switch
    {
        "number" or "choice" or "storey" or "integer" or "text" or "bool" or "type" => "value",
        "pick" => "ids",
        _ => null,
    };

    /// <summary>Refuses what a control's value is not of its kind — a finite number, a whole number, a text,
    /// a yes-or-no, a list of element ids.</summary>
    public static void CheckInput(string kind, JsonNode? value, string name)
    {
        // Each kind accepts only a JSON value of its own shape; any unknown kind falls to false
        // and is refused. For "integer", 3.0000000001 passes because it lies within 1e-9 of 3,
        // while 3.5 fails. An empty array passes for "pick", since All holds on no items.
        bool ok = kind switch
        {
            "number" => value is JsonValue && Json.Number(value) is double d && double.IsFinite(d),
            "integer" => value is JsonValue && Json.Number(value) is double d && Math.Abs(d - Math.Round(d)) < 1e-9,
            "bool" => value is JsonValue j && j.TryGetValue(out bool _),
            "choice" or "storey" or "text" or "type" => value is JsonValue t && t.TryGetValue(out string? _),
            "pick" => value is JsonArray a && a.All(x => x is JsonValue v && v.TryGetValue(out string? _)),
            _ => false,
        };
        // The name in the message is the caller's label for the control, so the user sees which
        // input was refused.
        if (!ok) throw new CommandException($"„{name}” does not take that value.");
    }

    /// <summary>A maths node of two numbers.</summary>
    private static NodeDef Binary(string kind, string label, Func<double, double, double> f) => new(
        kind, label, "Maths",
        [In("a", "A", "number", 0D), In("b", "B", "number", 0D)], [Out("value", "Value", "number")],
        c => One(f(c.Num("a"), c.Num("b"))));

    /// <summary>
    /// Wraps a single result as the one-element array that every single-output node must return.
    /// </summary>
    private static object?[] One(object? v) => [v];

    /// <summary>The classes a tool's Type can take, for the Type node's pull-down.</summary>
    private static readonly string[] TypeClasses =
    [
        "IfcWallType", "IfcSlabType", "IfcColumnType", "IfcBeamType", "IfcFootingType",
        "IfcDoorType", "IfcWindowType", "IfcStairType", "IfcRampType",
    ];

    // ================================================================ Registry

    /// <summary>Every built-in kind, in the order they are listed.</summary>
    public static readonly IReadOnlyList<NodeDef> All = new NodeDef[]
    {
        // -------------------------------------------------------------- Inputs — constants
        new("number", "Number", "Inputs", [Set("value", "Value", "number", 0D), Set("unit", "Unit", "text", "none", ["none", "length", "angle"])], [Out("value", "Value", "number")], c => One(c.Num("value")), "A number; lengths in metres, angles in degrees."),
        new("integer", "Whole number", "Inputs", [Set("value", "Value", "integer", 1D)], [Out("value", "Value", "integer")], c => One((double)c.Int("value"))),
        new("text", "Text", "Inputs", [Set("value", "Value", "text", "")], [Out("value", "Text", "text")], c => One(c.Text("value"))),
        new("bool", "Yes or no", "Inputs", [Set("value", "Value", "bool", false)], [Out("value", "Value", "bool")], c => One(Values.Bool(c["value"]))),
        new("choice", "Choice", "Inputs", [Set("options", "Options", "text", "A, B"), Set("value", "Value", "text", "A")], [Out("value", "Chosen", "text")],
            c => { var opts = c.Text("options").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                // Options are split on commas, trimmed, and empties dropped. With "A, B", a value
                // of "C" gives "A", the first option. When no option survives, the result is the
                // empty text.
                var v = c.Text("value"); return One(opts.Contains(v) ? v : opts.FirstOrDefault() ?? ""); }),
        new("pick", "Elements picked", "Inputs", [Set("ids", "Elements", "element", new JsonArray())], [Out("ids", "Elements", "element")],
            c => One(Values.List(c["ids"]).Select(Values.Text).Where(id => c.Model.Get(id) is not null).Cast<object>().ToList()),
            "The elements picked in the model when the node was set; those deleted since are left out."),
        new("storey", "Storey", "Inputs", [Set("value", "Storey", "storey", "")], [Out("value", "Storey", "storey")],
            c => { var id = c.Text("value"); var e = c.Model.Get(id);
                // A chosen id is kept only while it still names an element of class
                // IfcBuildingStorey.
                if (e is { Class: "IfcBuildingStorey" }) return One(id);
                // Otherwise the context's storey is used, but again only if it still resolves to a
                // storey.
                if (c.Storey is not null && c.Model.Get(c.Storey) is { Class: "IfcBuildingStorey" }) return One(c.Storey);
                // The last fallback is the first storey Spatial.Storeys yields, and a project
                // without storeys is an error.
                var first = Platform.Spatial.Storeys(c.Model).FirstOrDefault()?.Id; return first is null ? throw new CommandException("The project has no storey.") : One(first); },
            "A storey of the project; none chosen: the view's."),
        new("type", "A type", "Inputs", [Set("class", "Class", "text", "IfcWallType", TypeClasses), Set("value", "Type", "type", "")],
            [Out("value", "Type", "element")],
            c => { var cls = c.Text("class"); var id = c.Text("value"); var e = c.Model.Get(id);
                // The chosen id is kept only if its class matches the selected class, so switching
                // the class discards a type of another class.
                if (e is not null && e.Class == cls) return One(id);
                // Falls back to the first type of the class when names are compared
                // case-insensitively in the current culture.
                var first = c.Model.OfClass(cls).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault()?.Id;
                return first is null ? throw new CommandException($"The project has no type of the class {cls}.") : One(first); },
            "A type of the project (a wall type, a slab type…) for a tool's Type; none chosen: the first of its class by name."),

        // -------------------------------------------------------------- Lists
        new("range", "Range", "Lists", [In("start", "Start", "number", 0D), In("end", "End", "number", 10D), In("step", "Step", "number", 1D)], [Out("list", "Numbers", "number")],
            c => { var start = c.Num("start"); var end = c.Num("end", 10D); var step = Math.Abs(c.Num("step", 1D));
                // The step is taken as absolute, so direction comes only from start and end. A
                // zero step is refused before it can be divided by.
                if (step < 1e-9) throw new CommandException("A range's step cannot be nothing.");
                // The count includes both ends. Start 0, end 10, step 3 gives floor(3.333)+1 = 4
                // numbers. The 1e-9 keeps an end reached only up to rounding, such as 0 to 1 by
                // 0.1, from being dropped.
                var n = (int)Math.Floor(Math.Abs(end - start) / step + 1e-9) + 1; Limit(n);
                // Counting down works by sign: start 10, end 0, step 3 gives 10, 7, 4, 1.
                var dir = end >= start ? 1 : -1; return One(Enumerable.Range(0, n).Select(i => (object)(start + dir * i * step)).ToList()); },
            "From start to end (both in), a step apart."),
        new("series", "Series", "Lists", [In("start", "Start", "number", 0D), In("step", "Step", "number", 1D), In("count", "Count", "integer", 5D)], [Out("list", "Numbers", "number")],
            c => { var n = c.Int("count", 5); if (n < 0) throw new CommandException("A series cannot have fewer than none."); Limit(n);
                // Unlike range, the step here keeps its sign and may be zero, which repeats the
                // start count times.
                var start = c.Num("start"); var step = c.Num("step", 1D);
                // Start 2, step 0.5, count 3 gives 2, 2.5, 3.
                return One(Enumerable.Range(0, n).Select(i => (object)(start + i * step)).ToList()); }),
        new("count", "Count", "Lists", [Whole("list", "List")], [Out("count", "Count", "integer")], c => One((double)Values.List(c["list"]).Count)),
        new("item", "Item", "Lists", [Whole("list", "List"), In("index", "Index", "integer", 0D)], [Out("item", "Item", "any")],
            c => { var l = Values.List(c["list"]); if (l.Count == 0) throw new CommandException("The list is empty.");
                // A negative index is shifted once by the length. On three items, -1 becomes 2,
                // the last item, while -5 becomes -2 and is refused below.
                var i = c.Int("index"); if (i < 0) i += l.Count;
                // The message quotes the index as given, not the shifted one.
                return i < 0 || i >= l.Count ? throw new CommandException($"The list has {l.Count} items: no item {c.Int("index")}.") : One(l[i]); },
            "An item by its place, from 0; a negative index counts from the end."),
        new("reverse", "Reverse", "Lists", [Whole("list", "List")], [Out("list", "List", "list")],
            c => One(Values.List(c["list"]).AsEnumerable().Reverse().ToList())),
        new("flatten", "Flatten", "Lists", [Whole("list", "List")], [Out("list", "List", "list")], c => One(Flat(Values.List(c["list"])).ToList())),
        new("sum", "Sum", "Lists", [Whole("list", "Numbers", "number")], [Out("sum", "Sum", "number")],
            c => One(Flat(Values.List(c["list"])).Sum(x => Values.Number(x, "Numbers")))),
        new("minmax", "Smallest and largest", "Lists", [Whole("list", "Numbers", "number")], [Out("min", "Smallest", "number"), Out("max", "Largest", "number")],
            c => { var v = Flat(Values.List(c["list"])).Select(x => Values.Number(x, "Numbers")).ToList();
                // Nested lists are flattened first, and every item must read as a number, so one
                // text item fails the whole node.
                return v.Count == 0 ? throw new CommandException("The list is empty.") : [v.Min(), v.Max()]; }),
        new("filter", "Filter", "Lists", [Whole("list", "List"), Whole("keep", "Keep", "bool")], [Out("list", "Kept", "list"), Out("rest", "Left out", "list")],
            c => { var l = Values.List(c["list"]); var keep = Values.List(c["keep"]);
                // With no Keep values at all, the whole list goes to the first output and the
                // second stays empty.
                if (keep.Count == 0) return [l, new List<object?>()];
                var ok = new List<object?>(); var rest = new List<object?>();
                // An index past Keep's end reads its last value. With four items and Keep [yes,
                // no], item 0 is kept and items 1 to 3 are left out. Extra Keep values beyond the
                // list are ignored.
                for (int i = 0; i < l.Count; i++) (Values.Bool(keep[Math.Min(i, keep.Count - 1)]) ? ok : rest).Add(l[i]);
                return [ok, rest]; }, "The items whose Keep is yes; Keep shorter than the list repeats its last."),
        new("list", "List", "Lists", [Set("items", "Items", "text", "1; 2; 3"), Set("kind", "Kind", "text", "Auto", ["Auto", "Numbers", "Texts"])],
            [Out("list", "List", "list")], c => One(Lists.Typed(c.Text("items"), c.Text("kind"))),
            "A list typed by hand, its items between semicolons or on lines of their own (a decimal comma is fine); Auto: numbers when every item is one, else texts."),
        new("joinLists", "Join lists", "Lists",
            [Whole("a", "A", "list"), Whole("b", "B", "list"), Whole("c", "C", "list"), Whole("d", "D", "list")],
            [Out("list", "List", "list")],
            c => { var r = new List<object?>(); foreach (var p in new[] { "a", "b", "c", "d" }) r.AddRange(Values.List(c[p]));
                // The length is checked after all four inputs are joined, so four inputs each
                // under the cap can still exceed it together.
                Limit(r.Count); return One(r); },
            "The lists one after the other; a single value counts as a list of one (to gather values into a list), an input left empty is left out."),
        new("sort", "Sort", "Lists",
            [Whole("list", "List", "list"), Whole("by", "By", "list"), Set("descending", "Descending", "bool", false)],
            [Out("list", "Sorted", "list"), Out("order", "Order", "integer")],
            c => { var l = Values.List(c["list"]); var by = c["by"] is { } b ? Values.List(b) : null;
                // When By is not connected it is passed as null, and Lists.Sort then orders the
                // list by its own values.
                var (sorted, order) = Lists.Sort(l, by, Values.Bool(c["descending"])); return [sorted, order]; },
            "Numbers by size, texts alphabetically (the numbers in them by size: W2 before W10); By: by another list's values, place for place (elements by their height). Equal keys keep their order; nothing goes last. Order: where each item was, from 0."),
        new("slice", "Part of a list", "Lists",
            [Whole("list", "List", "list"), In("start", "Start", "integer", 0D), In("count", "Count", "integer")],
            [Out("list", "Items", "list")],
            c => { var l = Values.List(c["list"]); var start = c.Int("start");
                // A negative start counts from the end and is clamped at 0. On five items, -3
                // gives 2, and -10 gives 0.
                if (start < 0) start = Math.Max(0, start + l.Count);
                // A start past the end is clamped to the length, which yields an empty part rather
                // than an error.
                start = Math.Min(start, l.Count);
                // A missing count means everything from start to the end.
                int count = c["count"] is null ? l.Count - start : c.Int("count");
                if (count < 0) throw new CommandException("A part of a list cannot have fewer than no items.");
                // The count is capped at what remains. On five items, start 3 with count 10
                // returns the last 2.
                return One(l.GetRange(start, Math.Min(count, l.Count - start))); },
            "Count items from Start (from 0; a negative start counts from the end); no count: to the end. The first 3: start 0, count 3; the last 3: start -3."),
        new("unique", "Unique", "Lists", [Whole("list", "List")], [Out("list", "Values", "list"), Out("times", "How many", "integer")],
            c => { var (unique, times) = Lists.Unique(Values.List(c["list"])); return [unique, times]; },
            "Each value once, in the order first seen, and how many times it was there; numbers a billionth apart or less are the same."),
        new("cross", "Every with every", "Lists",
            [Whole("a", "A", "list"), Whole("b", "B", "list")],
            [Out("a", "A", "any"), Out("b", "B", "any"), Out("count", "Pairs", "integer")],
            c => { var a = Values.List(c["a"]); var b = Values.List(c["b"]);
                // The product is taken in long so that two large lists cannot wrap round int
                // before the cap is checked.
                long n = (long)a.Count * b.Count;
                // The check comes before allocating the output lists.
                if (n > MaxItems) throw new CommandException($"Every with every makes {n} pairs: at most {MaxItems}.");
                // The cast to int is within range, since n is at most MaxItems here.
                var ca = new List<object?>((int)n); var cb = new List<object?>((int)n);
                // A = [1, 2] with B = [x, y, z] gives A out 1,1,1,2,2,2 and B out x,y,z,x,y,z, so
                // the two outputs line up pair by pair.
                foreach (var x in a) foreach (var y in b) { ca.Add(x); cb.Add(y); }
                // The pair count is returned as a double, like the count node's result, because
                // numeric outputs here are doubles.
                return [ca, cb, (double)n]; },
            "Every pair of an item of A and an item of B: each of A's repeated, B's over again, so that the next node, fed both, runs on every pair."),

        // -------------------------------------------------------------- Maths
        Binary("add", "Add", (a, b) => a + b),
        Binary("subtract", "Subtract", (a, b) => a - b),
        Binary("multiply", "Multiply", (a, b) => a * b),
        Binary("divide", "Divide", (a, b) => Math.Abs(b) < 1e-12 ? throw new CommandException("Division by zero.") : a / b),
        new("formula", "Formula", "Maths", [Set("formula", "Formula", "text", "a + b"), In("a", "a", "number"), In("b", "b", "number"), In("c", "c", "number"), In("d", "d", "number")],
            [Out("value", "Value", "number")],
            c => { var (v, err) = Expr.TryEval(c.Text("formula"), n => n is "a" or "b" or "c" or "d" && c[n] is { } p ? Values.Number(p, n) : (double?)null);
                // The resolver gives a value only for a, b, c or d with something connected. Any
                // other name, or an empty input, yields null for Expr.TryEval to handle. A null
                // result raises Expr's own message, or a general one if it gave none.
                return One(v ?? throw new CommandException(err ?? "The formula does not read.")); },
            "A formula of a, b, c and d (+ - * / ^, min, max, round, sqrt, sin, cos, if…; angles in degrees)."),
        new("round", "Round off", "Maths", [In("value", "Value", "number"), In("step", "To the nearest", "number", 1D)], [Out("value", "Value", "number")],
            c => { var step = Math.Abs(c.Num("step", 1D)); var v = c.Num("value");
                // A step near zero leaves the value unrounded. 7.3 to the nearest 0.5 gives
                // Math.Round(14.6) × 0.5 = 7.5.
                return One(step < 1e-12 ? v : Math.Round(v / step) * step); }),
        new("compare", "Compare", "Maths", [In("a", "A", "number"), Set("op", "Is", "text", "<", ["<", "<=", "=", "!=", ">=", ">"]), In("b", "B", "number")],
            [Out("result", "Holds", "bool")],
            c => { var a = c.Num("a"); var b = c.Num("b"); var op = c.Text("op");
                // "=", "!=", "<=" and ">=" allow a 1e-9 tolerance, while "<" and ">" are strict.
                // So 1 against 1 + 1e-12 holds for "<" and for "=" at once.
                return One(op switch { "<" => a < b, "<=" => a <= b + 1e-9, "=" => Math.Abs(a - b) < 1e-9, "!=" => Math.Abs(a - b) >= 1e-9,
                    ">=" => a >= b - 1e-9, ">" => a > b, _ => throw new CommandException($"„{op}” is not a comparison.") }); }),

        // -------------------------------------------------------------- Geometry
        new("point", "Point", "Geometry", [In("x", "X", "number", 0D), In("y", "Y", "number", 0D), In("z", "Z", "number", 0D)], [Out("point", "Point", "point")],
            c => One(new Vec3(c.Num("x"), c.Num("y"), c.Num("z")))),
        new("xyz", "Point's coordinates", "Geometry", [In("point", "Point", "point")], [Out("x", "X", "number"), Out("y", "Y", "number"), Out("z", "Z", "number")],
            c => { var p = c.Pt("point"); return [p.X, p.Y, p.Z]; }),
        new("move", "Move point", "Geometry", [In("point", "Point", "point"), In("dx", "Along X", "number", 0D), In("dy", "Along Y", "number", 0D), In("dz", "Up", "number", 0D)],
            [Out("point", "Point", "point")],
            c => One(c.Pt("point") + new Vec3(c.Num("dx"), c.Num("dy"), c.Num("dz")))),
        new("distance", "Distance", "Geometry", [In("a", "A", "point"), In("b", "B", "point")], [Out("distance", "Distance", "number")],
            c => One((c.Pt("b") - c.Pt("a")).Length)),
        new("divideLine", "Divide line", "Geometry", [In("a", "Start", "point"), In("b", "End", "point"), In("count", "Parts", "integer", 4D)],
            [Out("points", "Points", "point")],
            c => { var n = c.Int("count", 4); if (n < 1) throw new CommandException("A line is divided into one part or more.");
                // n parts give n + 1 points, so the limit is checked on n + 1.
                Limit(n + 1);
                // From (0,0,0) to (4,0,0) in 4 parts, i/n runs 0, 0.25 … 1, giving x = 0, 1, 2, 3,
                // 4.
                var a = c.Pt("a"); var b = c.Pt("b"); return One(Enumerable.Range(0, n + 1).Select(i => (object)(a + (b - a) * (i / (double)n))).ToList()); },
            "The points dividing a line into equal parts, both ends included."),
        new("grid", "Grid of points", "Geometry",
            [In("origin", "Origin", "point"), In("nx", "Along X", "integer", 3D), In("ny", "Along Y", "integer", 3D), In("dx", "X spacing", "number", 1D), In("dy", "Y spacing", "number", 1D)],
            [Out("points", "Points", "point")],
            c => { var nx = c.Int("nx", 3); var ny = c.Int("ny", 3);
                // One point or more each way is required before the product is checked against the
                // cap.
                if (nx < 1 || ny < 1) throw new CommandException("A grid has one point or more each way.");
                Limit(nx * ny);
                // A missing origin falls back to default(Vec3) instead of requiring a point.
                var o = c["origin"] is null ? default(Vec3) : c.Pt("origin"); var dx = c.Num("dx", 1D); var dy = c.Num("dy", 1D);
                var r = new List<object?>(nx * ny);
                // The outer loop runs over rows along Y, so X varies fastest. With nx = 2 and ny =
                // 2, the order is (0,0), (1,0), (0,1), (1,1), each scaled by the spacing.
                for (int j = 0; j < ny; j++)
                    for (int i = 0; i < nx; i++) r.Add(o + new Vec3(i * dx, j * dy, 0));
                return One(r); }, "Row by row, from the origin."),
        new("circle", "Points on a circle", "Geometry",
            [In("center", "Centre", "point"), In("radius", "Radius", "number", 5D), In("count", "Count", "integer", 8D), In("start", "Start angle", "number", 0D)],
            [Out("points", "Points", "point")],
            c => { var n = c.Int("count", 8); if (n < 1) throw new CommandException("A circle has one point or more.");
                Limit(n);
                var o = c["center"] is null ? default(Vec3) : c.Pt("center"); var r = c.Num("radius", 5D);
                // The start angle arrives in degrees and is turned into radians once.
                var a0 = c.Num("start", 0D) * Math.PI / 180;
                // Point i lies at the start angle plus 2πi/n. Radius 5 with count 4 and start 0
                // gives (5,0), (0,5), (-5,0), (0,-5), up to rounding.
                return One(Enumerable.Range(0, n).Select(i => (object)(o + new Vec3(r * Math.Cos(a0 + Math.PI * 2 * i / n), r * Math.Sin(a0 + Math.PI * 2 * i / n), 0))).ToList()); },
            "Count points evenly round a circle, anticlockwise from the start angle (degrees, 0 along X)."),
        new("rotate", "Rotate", "Geometry", [In("geometry", "Points or polyline", "any"), In("center", "Centre", "point"), In("angle", "Angle", "number", 0D)],
            [Out("geometry", "Rotated", "any")],
            c => { var o = c["center"] is null ? default(Vec3) : c.Pt("center");
                // Cosine and sine are computed once and shared by every point, through the closure
                // below.
                var a = c.Num("angle", 0D) * Math.PI / 180; var cos = Math.Cos(a); var sin = Math.Sin(a);
                return One(Transform(c["geometry"], "Rotate", p => { var dx = p.X - o.X; var dy = p.Y - o.Y;
                    // The turn is about the vertical through the centre, and Z is kept. At 90°
                    // about the origin, (1,0) maps to (0,1).
                    return new Vec3(o.X + dx * cos - dy * sin, o.Y + dx * sin + dy * cos, p.Z); })); },
            "Points or polylines turned about the vertical through the centre (none: the origin) by the angle in degrees, anticlockwise; a list of angles gives one copy for each."),
        new("scale", "Scale", "Geometry", [In("geometry", "Points or polyline", "any"), In("center", "Centre", "point"), In("factor", "Factor", "number", 1D), In("zfactor", "Z factor", "number")],
            [Out("geometry", "Scaled", "any")],
            c => { var o = c["center"] is null ? default(Vec3) : c.Pt("center"); var k = c.Num("factor", 1D); var kz = c.Num("zfactor", k);
                // Without a Z factor, kz equals the factor, so heights scale with plan sizes.
                return One(Transform(c["geometry"], "Scale", p => new Vec3(o.X + (p.X - o.X) * k, o.Y + (p.Y - o.Y) * k, o.Z + (p.Z - o.Z) * kz))); },
            "Points or polylines made larger or smaller about the centre (none: the origin): 2 doubles them, 0.5 halves them; Z factor, if given, scales the heights apart."),
        new("center", "Centre", "Geometry", [Whole("geometry", "Points or polyline", "any")], [Out("point", "Centre", "point")],
            c => { var pts = Flat(Values.List(c["geometry"])).SelectMany(x => x is Polyline pl ? (IReadOnlyList<Vec3>)pl.Points : [Values.Point(x, "Points or polyline")]).ToList();
                // Polylines contribute all their vertices, and every other item must read as a
                // point.
                if (pts.Count == 0) throw new CommandException("Centre takes points or a polyline.");
                // The result is the middle of the axis-aligned box, not the average of the points.
                // Points at x = 0, 1 and 10 give x = 5, not 3.67.
                return One(new Vec3((pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, (pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2, (pts.Min(p => p.Z) + pts.Max(p => p.Z)) / 2)); },
            "The middle of the box round the points or polylines given (all of them together): a rectangle's centre."),
        new("line", "Line", "Geometry", [In("a", "Start", "point"), In("b", "End", "point")], [Out("line", "Line", "geometry")],
            c => One(new Polyline([c.Pt("a"), c.Pt("b")], false))),
        new("polyline", "Polyline", "Geometry", [Whole("points", "Points", "point"), Set("closed", "Closed", "bool", false)], [Out("line", "Polyline", "geometry")],
            c => { var pts = Flat(Values.List(c["points"])).Select(p => Values.Point(p, "Points")).ToList();
                // Nested lists are flattened first, and every item must be a point.
                if (pts.Count < 2) throw new CommandException("A polyline needs two points or more.");
                return One(new Polyline(pts, Values.Bool(c["closed"]))); }),
        new("rectangle", "Rectangle", "Geometry", [In("origin", "Corner", "point"), In("width", "Width", "number", 4D), In("depth", "Depth", "number", 3D)],
            [Out("line", "Outline", "geometry"), Out("corners", "Corners", "point")],
            c => { var a = c["origin"] is null ? default(Vec3) : c.Pt("origin"); var w = c.Num("width", 4D); var d = c.Num("depth", 3D);
                // With positive width and depth the corners run anticlockwise: corner, +X, +X+Y,
                // +Y.
                var pts = new List<Vec3> { a, a + new Vec3(w, 0, 0), a + new Vec3(w, d, 0), a + new Vec3(0, d, 0) };
                // Two outputs: the closed outline and the same four corners as a list.
                return [new Polyline(pts, true), pts.Cast<object?>().ToList()]; }),
        new("corners", "Corners", "Geometry", [In("line", "Polyline", "geometry")], [Out("points", "Points", "point"), Out("starts", "Segment starts", "point"), Out("ends", "Segment ends", "point")],
            c => { if (c["line"] is not Polyline pl) throw new CommandException("Corners takes a line or a polyline.");
                // A closed polyline has as many segments as points, an open one one fewer.
                var n = pl.Points.Count; var k = pl.Closed ? n : n - 1;
                // The modulo wraps the last segment of a closed polyline back to the first point.
                // Four closed points give segments 0–1, 1–2, 2–3 and 3–0.
                return [pl.Points.Cast<object?>().ToList(), Enumerable.Range(0, k).Select(i => (object)pl.Points[i]).ToList(), Enumerable.Range(0, k).Select(i => (object)pl.Points[(i + 1) % n]).ToList()]; },
            "A polyline's points, and the starts and ends of its segments (to draw a wall on each)."),

        // -------------------------------------------------------------- Text
        new("join", "Join texts", "Text", [In("a", "A", "text", ""), In("b", "B", "text", ""), Set("separator", "Between", "text", "")], [Out("text", "Text", "text")],
            c => One(c.Text("a") + c.Text("separator") + c.Text("b"))),
        new("format", "Number as text", "Text", [In("value", "Number", "number"), Set("format", "Format", "text", "0.00")], [Out("text", "Text", "text")],
            c => One(Expr.Format(c.Num("value"), c.Text("format")))),

        // -------------------------------------------------------------- Model
        new("ofClass", "Elements of a class", "Model", [In("class", "IFC class", "text", "IfcWall")], [Out("ids", "Elements", "element")],
            c => { var l = c.Model.OfClass(c.Text("class").Trim()).Select(e => (object)e.Id).ToList(); Limit(l.Count); return One(l); },
            "Every element of a class (IfcWall, IfcSlab…) in the model as it is."),
        new("storeys", "Storeys", "Model", [], [Out("ids", "Storeys", "storey"), Out("elevations", "Storey levels", "number")],
            c => { var s = Platform.Spatial.Storeys(c.Model).ToList(); return [s.Select(e => (object)e.Id).ToList(), s.Select(e => (object)e.Num("elevation")).ToList()]; }),
        new("property", "Property", "Model", [In("id", "Element", "element"), In("key", "Property", "text", "name")],
            [Out("value", "Value", "any")],
            c => { var id = c.Text("id"); var e = c.Model.Get(id) ?? throw new CommandException($"The model has no element {id}."); var key = c.Text("key").Trim();
                // The keys "name", "class" and "id" are matched before Attrs is consulted, so an
                // attribute stored under one of these keys cannot be reached here.
                object? v = key switch { "name" => e.Name, "class" => e.Class, "id" => e.Id,
                    _ => e.Attrs[key] is { } j ? Values.FromJson(j) : throw new CommandException($"„{e.Name}” has no property „{key}”.") };
                // A missing key in Attrs is an error, not a null output.
                return One(v); }, "An element's attribute by its key (height, thickness…), or its name, class or id."),
        new("axis", "Axis", "Model", [In("id", "Element", "element")], [Out("line", "Axis", "geometry"), Out("start", "Start", "point"), Out("end", "End", "point")], References.Axis,
            "The axis of a wall (curved too), a beam, a footing, a railing or each axis of a grid, as a polyline; its start and end."),
        new("outline", "Outline", "Model", [In("id", "Element", "element")], [Out("line", "Outline", "geometry"), Out("points", "Corners", "point")], References.Outline,
            "The closed outline of a floor, a room, a roof or a site zone, at its level, and its corners."),
        new("location", "Location", "Model", [In("id", "Element", "element")], [Out("point", "Point", "point"), Out("rotation", "Rotation", "number")], References.Location,
            "Where a column, a pad footing, furniture, a door or a window stands, and its turn in degrees."),
        new("box", "Bounding box", "Model", [In("id", "Element", "element")],
            [Out("min", "Lowest corner", "point"), Out("max", "Highest corner", "point"), Out("center", "Centre", "point"), Out("x", "Size along X", "number"), Out("y", "Size along Y", "number"), Out("z", "Height", "number")],
            References.Box, "The box round any element's body, as the model builds it."),
        new("drafted", "Drafting geometry", "Model", [In("id", "Element", "element")],
            [Out("line", "Line", "geometry"), Out("points", "Points", "point"), Out("start", "Start", "point"), Out("end", "End", "point"), Out("center", "Centre", "point")],
            References.Drafted,
            "A drafted line, polyline, rectangle, arc or circle (or a DXF's linework) in the model, on its view's level; arcs as points. Pick them in a plan with Elements picked."),
        new("watch", "Watch", "Outputs", [Whole("value", "Value", "any")], [Out("value", "Value", "any")], c => One(c["value"]), "Shows what it is given."),
    };

    /// <summary>
    /// Static initialisers run in textual order, so this must stay after All, which it reads.
    /// ToDictionary throws on a repeated kind, so every kind in All must be unique or the type
    /// fails to initialise.
    /// </summary>
    private static readonly Dictionary<string, NodeDef> ByKind = All.ToDictionary(d => d.Kind);

    /// <summary>The most items a list may hold.</summary>
    private const int MaxItems = 10000;

    /// <summary>Refuses a list too long to work with.</summary>
    private static void Limit(int n) { if (n > MaxItems) throw new CommandException($"A list holds at most {MaxItems} items ({n} asked)."); }

    /// <summary>The items of a list, nested lists flattened into them.</summary>
    private static IEnumerable<object?> Flat(IEnumerable<object?> l) => l.SelectMany(x => x is List<object?> inner ? Flat(inner) : (IEnumerable<object?>)[x]);

    /// <summary>A kind's definition, null if unknown.</summary>
    public static NodeDef? Of(string kind) => ByKind.GetValueOrDefault(kind);

    // ---------------------------------------------------- geometry transforms

    /// <summary>Each point (or polyline) of the geometry, made by the function — closed stays closed; a list
    /// of two or three numbers counts as a point.</summary>
    private static object? Transform(object? v, string node, Func<Vec3, Vec3> f) => v switch
    {
        Vec3 p => f(p),
        Polyline pl => new Polyline(pl.Points.Select(f).ToList(), pl.Closed),
        List<object?> l when l.Count is 2 or 3 && l.All(x => x is double) => f(Values.Point(l, node)),
        List<object?> l => l.Select(x => Transform(x, node, f)).ToList(),
        null => throw new CommandException($"{node}: points or a polyline are missing."),
        _ => throw new CommandException($"{node} takes points or polylines, not {Values.Describe(v)}."),
    };
}
