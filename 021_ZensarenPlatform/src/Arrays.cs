using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// An array: a class of non-geometric elements that remembers one copy
/// and how to make the rest, so it can be redone, followed along a path, stacked in levels, and
/// exploded — one operation for a row, a grid, a polar array and an array along a path.
/// The copying itself is <see cref="ElementTransform"/>'s; this is what an array IS in the model,
/// and how a path's shape becomes real arithmetic.
/// </summary>
public static class Arrays
{
    /// <summary>The element class the array module registers; arrays are its ordinary elements.</summary>
    public const string Class = "ZensarenArray";

    /// <summary>
    /// How many items an array may have — its first one among them. One constant, so the grid's
    /// product check and the counted rules agree on the number.
    /// </summary>
    public const int Most = 1000;

    /// <summary>A pose: turned (radians) then moved (metres), the shape every copy is made by.</summary>
    public readonly record struct Pose(double X, double Y, double Turn, double Z)
    {
        public static readonly Pose Identity = new(0, 0, 0, 0);

        public static Pose Of(JsonNode? n)
        {
            // Anything other than an array of at least four entries is read as no pose at all. A
            // missing number inside the array reads as 0.
            if (n is not JsonArray a || a.Count < 4) return Identity;
            return new(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0,
                (Json.Number(a[2]) ?? 0) * Math.PI / 180, Json.Number(a[3]) ?? 0);
        }

        /// <summary>
        /// Stored in degrees and rounded to 9 places, so a round trip through Of leaves values
        /// unchanged within Same's tolerances.
        /// </summary>
        public JsonArray ToJson() => [Math.Round(X, 9), Math.Round(Y, 9), Math.Round(Turn * 180 / Math.PI, 9), Math.Round(Z, 9)];

        public Vec2 Apply(Vec2 p) => Rot(p, Turn) + new Vec2(X, Y);

        /// <summary>
        /// Turns are compared modulo a full turn, so 0 and 2π count as the same pose.
        /// </summary>
        public bool Same(Pose o) => Math.Abs(X - o.X) < 1e-7 && Math.Abs(Y - o.Y) < 1e-7 && Math.Abs(Z - o.Z) < 1e-7
            && Math.Abs(Math.IEEERemainder(Turn - o.Turn, 2 * Math.PI)) < 1e-9;

        /// <summary>The rigid motion that takes a body that stands on <paramref name="from"/> onto one that stands on <paramref name="to"/>.</summary>
        public static Placement2D Between(Pose from, Pose to)
        {
            double da = to.Turn - from.Turn;
            Vec2 f = new(from.X, from.Y), t = new(to.X, to.Y);
            // The point is taken relative to the old origin, turned by the difference in angle,
            // and set at the new origin. With from = (1, 0, 0), to = (3, 0, 90°), the point (2, 0)
            // lands at (3, 1).
            return new Placement2D(p => Rot(p - f, da) + t, da, false, 0, 0);
        }
    }

    /// <summary>One copy in the array: every element of it and the pose it stands at.</summary>
    public sealed record Item(List<string> Ids, Pose At, int[]? Cell = null); // which cell of a grid this copy stands in, when the array is a grid

    /// <summary>What an array is varied by — its own attributes, with default values over the fields the old ones had.</summary>
    public sealed class Rule
    {
        public string Kind = "row";          // "row" along a line, "grid" of several lines, "polar" round a point or "path" along a line
        public int Count;                    // how many copies stand along the line or round the centre, the first among them
        public Vec3 Step;                    // each next copy this far from the last, when N stands in a row
        public Vec3? Fit;                    // row: the whole span from the first copy to the last, divided over the count instead
        public double Angle = 360;           // polar: how far round (degrees, signed)
        public Vec2 Center;                  //        the point it turns about
        public string? Along;                // path: the element the copies stand along, whose line they follow
        public List<Vec2>? Points;           //       or the points they follow there and then
        public double? Spacing;              //        distances between the copies along the path, instead of Count spaced evenly
        public bool Tangent = true;          // turn every copy to the line, instead of them all lying the same way
        public double Start, End, Offset;    // where along the path to start and end; and how far over to the side the copies stand
        public bool Flip;                    // turn every copy half a turn about its own spin
        public Vec2 Base;                    // the plan point that stands on the path's line
        public double? RefAngle;             // the tangent it was made for
        public bool HasBase;
        // Along a path, what the copies stand on: "ground" — the terrain under each copy — or "line" — the
        // path's own height, the terrain where the path has none. Every copy is raised by Rise over it,
        // measured from BaseZ, the height the first copy stood at.
        public string? Level;                // along a path: "ground" — stand on the terrain — or "line" — on the path's own line
        public double Rise;                  //               how many metres over that to stand, every copy alike
        public double? BaseZ;                // the height the first copy stood at, found when there was none stored

        // ── multi-level arrays ──────────────────────────────────────────────
        // A grid is kind "grid": Count across on each row, Rows rows of it, Levels storeys of those.
        // A copy answers to column, row and level; levelStep says how far each level is over the one below.
        public int Rows = 1, Levels = 1;
        public Vec3 RowStep, LevelStep;      // the steps from one row and one level to the next; a single line never states them
        /// <summary>Per item, its (column, row, level) — null for a single line, where column is the index.</summary>
        public List<int[]>? Cells;

        /// <summary>From an array command's own attributes, defaulting from the old ones.</summary>
        public static Rule Of(IModelView m, IServices? services, JsonObject a)
        {
            var r = new Rule { _m = m, _services = services, Kind = (string?)a["kind"] ?? "row" };
            if (r.Kind is not ("row" or "grid" or "polar" or "path")) throw new CommandException($"„{r.Kind}” is not a row, a grid, a polar array or one along a path.");
            r.Count = (int)Math.Round(Json.Number(a["count"]) ?? 0);
            if (r.Kind == "row")
            {
                r.Fit = V3(a["fit"]);
                if (r.Count < 2 || r.Count > Most)
                    throw new CommandException($"An array has 2 to {Most} items, the first among them.");
                // With a fit, the span is split over the gaps: a fit of 10 m over 5 copies gives
                // 2.5 m steps. A stated step is used only when there is no fit.
                r.Step = r.Fit is { } fit ? fit * (1.0 / (r.Count - 1)) : V3(a["step"]) ?? default;
                // A step that is not finite, or whose components sum to almost zero in absolute
                // value, is refused, since every copy would stand on the first.
                if (!double.IsFinite(r.Step.X + r.Step.Y + r.Step.Z) || Math.Abs(r.Step.X) + Math.Abs(r.Step.Y) + Math.Abs(r.Step.Z) < 1e-9)
                    throw new CommandException("An array in a row needs its step (step x, y or z): the distance from one copy to the next. A polar array is kind \"polar\" with its angle and centre (forum 90).");
            }
            else if (r.Kind == "grid")
            {
                // COUNT is copies along one line; ROWS is how many lines that is, LEVELS how many such
                // storeys — read as numbers, floored at what a grid is, and capped at the item ceiling.
                r.Rows = (int)Math.Round(Json.Number(a["rows"]) ?? 1);
                r.Levels = (int)Math.Round(Json.Number(a["levels"]) ?? 1);
                if (r.Count < 1 || r.Rows < 1 || r.Levels < 1)
                    throw new CommandException("A grid has at least one column, one row and one level.");
                // Multiplied as long, so large factors cannot overflow before the range check.
                long n = (long)r.Count * r.Rows * r.Levels;
                if (n < 2 || n > 1000)
                    throw new CommandException($"An array has 2 to {Most} items, the first among them: {r.Count} × {r.Rows} × {r.Levels} is {n}.");
                r.Step = V3(a["step"]) ?? default;
                r.RowStep = V3(a["rowStep"]) ?? default;
                r.LevelStep = V3(a["levelStep"]) ?? default;
                static bool Nothing(Vec3 v) => !double.IsFinite(v.X + v.Y + v.Z) || Math.Abs(v.X) + Math.Abs(v.Y) + Math.Abs(v.Z) < 1e-9;
                // A step is required only along an axis that has more than one copy. For example,
                // a 1 × 3 grid needs only a row step.
                if (r.Count > 1 && Nothing(r.Step)) throw new CommandException("A grid of more than one column needs its step from one column to the next (step x, y or z).");
                if (r.Rows > 1 && Nothing(r.RowStep)) throw new CommandException("A grid of more than one row needs its step from one row to the next (row step x or y).");
                if (r.Levels > 1 && Nothing(r.LevelStep)) throw new CommandException("A grid of more than one level needs its height from one level to the next (level step z).");
            }
            else if (r.Kind == "polar")
            {
                if (r.Count < 2 || r.Count > Most)
                    throw new CommandException($"An array has 2 to {Most} items, the first among them.");
                r.Angle = Json.Number(a["angle"]) ?? 360;
                // 360° is a full round — allowed: the first copy is not doubled over the last.
                if (!double.IsFinite(r.Angle) || Math.Abs(r.Angle) < 1e-9 || Math.Abs(r.Angle) > 360)
                    throw new CommandException("A polar array's angle filled is up to 360°, not 0 (negative: clockwise).");
                r.Center = Args.Point(a["center"], "centre");
            }
            else
            {
                // An empty string counts as no element to follow.
                r.Along = ((string?)a["along"]) is { Length: > 0 } al ? al : null;
                r.Points = (a["points"] as JsonArray)?.Select(p => Args.TryPoint(p) ?? throw new CommandException("A path's points are [[x, y], …].")).ToList();
                if (r.Along == null && r.Points == null)
                    throw new CommandException("An array along a path needs its path: an element to follow, or points.");
                // Spacing must be a positive distance; anything else stated is refused rather than
                // quietly becoming "as many as the path allows".
                r.Spacing = Json.Number(a["spacing"]) is > 0 and var s ? s : null;
                     if (a["spacing"] != null && r.Spacing == null)
                     throw new CommandException("The spacing along a path must be more than nothing.");
                if (r.Spacing == null && (r.Count < 2 || r.Count > Most))
                    throw new CommandException($"An array has 2 to {Most} items, the first among them.");
                // With a spacing, a count of 0 means as many as fit. Any other count must lie
                // within the item limit.
                if (r.Spacing != null && r.Count != 0 && (r.Count < 2 || r.Count > Most))
                    throw new CommandException($"An array has 2 to {Most} items, the first among them.");
                // Negative end distances are floored at 0.
                r.Start = Math.Max(0, Json.Number(a["start"]) ?? 0);
                r.End = Math.Max(0, Json.Number(a["end"]) ?? 0);
                r.Offset = Json.Number(a["offset"]) ?? 0;
                // Only "fixed" keeps every copy lying the same way. Any other value, or none,
                // turns them to the path.
                r.Tangent = (string?)a["orient"] != "fixed";
                r.Flip = (a["flip"] as JsonValue)?.TryGetValue<bool>(out var fl) is true && fl;
                r.RefAngle = Json.Number(a["refAngle"]) is { } ra ? ra * Math.PI / 180 : null;
                if (!double.IsFinite(r.Offset + r.Start + r.End))
                    throw new CommandException("A path's offset and ends must be numbers.");
                // "none" means the same as no level.
                r.Level = ((string?)a["level"]) is { } lv && lv != "none" ? lv : null;
                if (r.Level is not (null or "ground" or "line"))
                    throw new CommandException("Along a path the copies stand as the original does, on the ground (ground) or on the path's line (line).");
                r.Rise = Json.Number(a["rise"]) ?? 0;
                r.BaseZ = Json.Number(a["baseZ"]);
            }
            // A base is taken only where a valid plan point is stated.
            if (Args.TryPoint(a["base"]) is { } rb) { r.Base = rb; r.HasBase = true; }
            return r;
        }

        private IModelView? _m;              // what a followed element is looked up in
        private IServices? _services;        // what can give an element a path to follow

        private static Vec3? V3(JsonNode? n) => n is not JsonArray a ? null
            : new Vec3(Json.Number(a.ElementAtOrDefault(0)) ?? 0, Json.Number(a.ElementAtOrDefault(1)) ?? 0,
                       Json.Number(a.ElementAtOrDefault(2)) ?? 0);

        /// <summary>The path the copies follow: a named element's line, or the points as given.</summary>
        public ArrayPath? Path()
        {
            if (Kind != "path") return null;
            if (Along != null)
            {
                var e = _m?.Get(Along) ?? throw new CommandException("The path the array follows is not in the model.");
                // Reached only when the element was found, which also required the model to be
                // present.
                return Arrays.Follow(_m!, _services, e)
                    ?? throw new CommandException($"An array cannot follow „{e.Name}”: it has no line in plan (a road, a wall, a beam, a drafted line, polyline or arc can be followed).");
            }
            // Rule.Of refuses a path rule with neither an element nor points, so Points is set
            // here.
            return ArrayPath.Polyline(Points!);
        }

        /// <summary>Where every item stands, as a pose from the first.</summary>
        public List<Pose> Poses(IModelView m, out ArrayPath? path)
        {
            path = null;
            var poses = new List<Pose>();
            switch (Kind)
            {
                case "row":
                    for (int i = 0; i < Count; i++)
                        poses.Add(new Pose(Step.X * i, Step.Y * i, 0, Step.Z * i));
                    // A row or grid without a stated base keeps the origin as its base.
                    Base = HasBase ? Base : default;
                    break;

                case "grid":
                    // Every cell from its own column, row and level. Column is the innermost index,
                    // so a grid reduces to a row exactly; rows then levels, the order the items walk in.
                    Cells = [];
                    for (int n = 0; n < Levels; n++)
                        for (int j = 0; j < Rows; j++)
                            for (int i = 0; i < Count; i++)
                            {
                                var t = Step * i + RowStep * j + LevelStep * n;
                                poses.Add(new Pose(t.X, t.Y, 0, t.Z));
                                Cells.Add([i, j, n]);
                            }
                    Base = HasBase ? Base : default;
                    break;

                case "polar":
                    // Over a full round (360°) the first copy is not doubled over the last: the
                    // angle is divided over the count, the copies standing evenly round the circle.
                    double stepDeg = Math.Abs(Math.Abs(Angle) - 360) < 1e-9 ? Angle / Count : Angle / (Count - 1);
                    double st = stepDeg * Math.PI / 180;
                    for (int i = 0; i < Count; i++)
                    {
                        var a = st * i;
                        // Turning about the centre is a turn about the origin followed by a shift
                        // of Center - Rot(Center, a). With the centre at (10, 0) and a = 90°, Rot
                        // gives (0, 10), so the pose moves by (10, -10).
                        var at = Center - Rot(Center, a); // the body, turned a about the centre, lands at Rot(body)+at
                        poses.Add(new Pose(at.X, at.Y, a, 0));
                    }
                    // A polar array without a stated base takes its centre as the base.
                    Base = HasBase ? Base : Center;
                    break;

                default:
                    var src = Path()!;
                    path = src;
                    double len = src.Length;
                    // The usable stretch runs from Start to length minus End. If the two overlap
                    // by more than the tolerance, there is nowhere to place copies.
                    double ends = Start, span = len - End;
                    if (span < ends - 1e-9)
                        throw new CommandException($"The path is {len:0.###} m long: its start and end distances leave nothing to put the copies along.");

                    // Where each copy stands along the path. With a pitch, copies that pitch apart —
                    // as many as the count states, or as many as fit where none is stated.
                    // Without one, the count spread evenly; on a closed path with no ends set they spread
                    // over the whole of it, the first and last one step apart rather than doubled.
                    double pathLength = Math.Max(0, span - ends);
                    var ds = new List<double>();
                    if (Spacing is { } pitch)
                    {
                        // A stated count of 2 or more is honoured. Without one, as many copies fit
                        // as the pitch allows, counting the first: 10 m at 2.5 m gives 5 copies.
                        // The 1e-9 keeps an exact fit from losing its last copy to rounding.
                        int n = Count >= 2 ? Count : (int)Math.Floor(pathLength / pitch + 1e-9) + 1;
                        if (n > Most) throw new CommandException($"At {pitch:0.###} m along {pathLength:0.###} m there would be more than {Most} items.");
                        if (n < 2) throw new CommandException($"At {pitch:0.###} m apart only one fits along {pathLength:0.###} m of the path.");
                        // A stated count must fit within the usable length. The 1e-6 tolerance
                        // lets a span that matches exactly pass.
                        if (pitch * (n - 1) > pathLength + 1e-6) throw new CommandException($"{n} items {pitch:0.###} m apart need {pitch * (n - 1):0.###} m; the path has {pathLength:0.###} m for them.");
                        for (int i = 0; i < n; i++) ds.Add(ends + pitch * i);
                    }
                    else
                    {
                        bool closed = src.Closed && Start < 1e-9 && End < 1e-9;
                        // On a closed path with no ends trimmed, dividing by Count instead of
                        // Count - 1 keeps the last copy one step short of the first. For example,
                        // 4 copies on a 40 m loop stand at 0, 10, 20 and 30 m.
                        for (int i = 0; i < Count; i++) ds.Add(ends + pathLength * i / (closed ? Count : Count - 1));
                    }

                    // What the copies are turned to: the path itself, at the first of them — unless a
                    // reference angle was given, which is what the array keeps so a re-derived path
                    // turns the copies to match.
                    double Dir(double d) { var tg = src.At(d).Item2; return Math.Atan2(tg.Y, tg.X); }
                    // Once stored, the reference angle is reused on every recompute. That way a
                    // path that turns after the array was made turns the copies by the change
                    // only, not from zero.
                    double refAngle = RefAngle ?? (Tangent ? Dir(ds[0]) : 0);
                    // Written back so Write stores it in degrees, and the next Rule.Of reads the
                    // same angle.
                    RefAngle = refAngle;

                    // Where a copy's origin stands: on the path's line, moved Offset to the side.
                    Vec2 Q(double d) { var (pt, tg) = src.At(d); return pt + tg.Perp * Offset; }

                    Vec2 q0 = Q(ds[0]);
                    // The first copy's line point becomes the base only when none was stated or
                    // stored. Later recomputes keep the point the array was made with.
                    if (!HasBase) { Base = q0; HasBase = true; }

                    var ground = Level != null ? _services?.Get<IGround>() : null;
                    foreach (double d in ds)
                    {
                        double rot = (Tangent ? Dir(d) - refAngle : 0) + (Flip ? Math.PI : 0);
                        // The base point is turned along with the copy, so subtracting its turned
                        // position puts the base on the line point Q(d) once the pose is applied.
                        // For example, with Base (1, 0), a half turn and Q = (5, 5), the pose
                        // moves by (6, 5).
                        Vec2 q = Q(d) - Rot(Base, rot); // before the turn: the full placement lands it at Rot(body)+q on the line, the turn about its origin
                        double dz = 0;
                        if (Level != null)
                        {
                            // On the line: the path's own height, where it declared one; otherwise, and
                            // on the ground, the terrain's height under the copy's origin — plus the rise,
                            // measured from the height the first copy stood at.
                            Vec2 origin = Q(d);
                            // A path height is consulted only for "line". If the path declares no
                            // height there, or the level is "ground", the terrain under the origin
                            // is used instead.
                            double? z = (Level == "line" ? src.Height?.Invoke(d) : null)
                                ?? ground?.ElevationAt(m, origin.X, origin.Y);
                            // The stored BaseZ is subtracted, so the first copy, which already
                            // stands at BaseZ, moves by only the difference. Where no height can
                            // be found, dz stays 0 and the copy keeps its height.
                            if (z != null) dz = z.Value + Rise - (BaseZ ?? 0);
                        }
                        poses.Add(new Pose(q.X, q.Y, rot, dz));
                    }
                    break;
            }
            return poses;
        }

        /// <summary>Written onto the array, what an update or recompute reads it from.</summary>
        public void Write(JsonObject attrs)
        {
            // Only path arrays store their base and reference angle, since those are worked out
            // while the poses are made.
            if (Kind == "path")
            {
                attrs["base"] = new JsonArray(Math.Round(Base.X, 9), Math.Round(Base.Y, 9));
                if (RefAngle is { } ra) attrs["refAngle"] = Math.Round(ra * 180 / Math.PI, 9);
            }
        }
    }

    private static Vec2 Rot(Vec2 p, double a) => new(p.X * Math.Cos(a) - p.Y * Math.Sin(a), p.X * Math.Sin(a) + p.Y * Math.Cos(a));

    public static bool Is(Entity? e) => e?.Class == Class;
    public static IEnumerable<Entity> All(IModelView m) => m.OfClass(Class);

    /// <summary>The array's copies as written on it: each copy's elements, its pose and its grid cell.</summary>
    public static List<Item> Items(Entity array)
    {
        var a = array.Attrs["items"] as JsonArray;
        return a?.OfType<JsonObject>().Select(o => new Item(
            (o["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [],
            Pose.Of(o["at"]),
            o["cell"] is JsonArray c && c.Count == 3 ? c.Select(x => (int)Math.Round(Json.Number(x) ?? 0)).ToArray() : null)).ToList() ?? [];
    }

    /// <summary>The attributes an array's rule is read from; an update's own keys override the array's.</summary>
    private static readonly string[] RuleKeys = ["kind", "count", "step", "fit", "angle", "center", "along", "points",
        "spacing", "start", "end", "offset", "orient", "flip", "base", "refAngle", "rows", "rowStep", "levels", "levelStep", "level", "rise", "baseZ"];

    /// <summary>What this array's copies are made of.</summary>
    private static JsonArray ItemsJson(IEnumerable<Item> items) => new JsonArray(items.Select(i =>
    {
        var o = new JsonObject
        {
            ["ids"] = new JsonArray(i.Ids.Select(x => (JsonNode)x).ToArray()), ["at"] = i.At.ToJson(),
        };
        if (i.Cell != null) o["cell"] = new JsonArray(i.Cell.Select(x => (JsonNode)x).ToArray());
        return (JsonNode)o;
    }).ToArray());

    /// <summary>Which array an element is an item of, and the index among the array's items — null when it is not one at all.</summary>
    public static (Entity Array, int Index)? Of(IModelView m, string id)
    {
        foreach (var a in All(m))
        {
            var items = Items(a);
            for (int i = 0; i < items.Count; i++)
                if (items[i].Ids.Contains(id)) return (a, i);
        }
        return null;
    }

    /// <summary>The array commands this module adds, called from its <see cref="IModule.Register"/>.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new(Class, "Array", Array.Empty<FieldDescriptor>(), Color: "#8a94a6", Kind: "resource", Template: false));
        r.Service<IDrivenElements>(new Watch());

        r.Command("array.make", "Array", Make);
        r.Command("array.update", "Change array", (ctx, a) =>
        {
            var arr = Get(ctx.Model, a);
            var attrs = arr.CloneAttrs();
            foreach (var k in RuleKeys)
                if (a.ContainsKey(k))
                {
                    // A key sent as null removes that attribute, so its default applies. Any other
                    // value replaces the array's own.
                    if (a[k] == null) attrs.Remove(k); else attrs[k] = a[k]!.DeepClone();
                }
            // A path stated one way replaces one the array had the other way: an element to follow
            // and points never stand together.
            if (a.ContainsKey("along") || a.ContainsKey("points"))
            {
                // When both are stated, "along" wins. A path given the other way is cleared so
                // Rule.Of does not see two paths.
                if (a.ContainsKey("along") && a["along"] != null) attrs.Remove("points");
                else if (a.ContainsKey("points") && a["points"] != null) attrs.Remove("along");
            }
            var rule = Rule.Of(ctx.Model, ctx.Services, attrs);
            return Place(ctx, arr, attrs, rule);
        });

        r.Command("array.explode", "Explode array", (ctx, a) =>
        {
            var arr = Get(ctx.Model, a);
            // Only ids that still exist are returned. Removing the array leaves its elements in
            // the model as ordinary elements.
            var ids = Items(arr).SelectMany(i => i.Ids).Where(id => ctx.Model.Get(id) != null).ToList();
            ctx.Remove(arr.Id);
            return new JsonObject { ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()) };
        });

        // What an element is to the arrays: the array itself, the array it is a copy in, or nothing.
        r.Query("array.of", (q, a) =>
        {
            var m = q.Model; var id = (string?)a["id"] ?? throw new CommandException("Which element?");
            // The array itself is described without an index. A copy is described through its
            // array, with its item index.
            if (Is(m.Get(id))) return Describe(m.Get(id)!);
            return Of(m, id) is (var arr, var index) ? Describe(arr, index) : null;
        });

        // Where the copies of an array with the rule attributes WOULD stand, without making or
        // changing one: the same Rule.Of(...).Poses the commands use; nothing is written here.
        r.Query("array.preview", (q, a) =>
        {
            var m = q.Model;
            // From an array's own attributes with the rule given over them; alone, the
            // rule given over its own defaults.
            JsonObject attrs;
            // An id is used only when it names an array. Any other id falls through to the rule
            // given alone.
            if ((string?)a["id"] is { } id && m.Get(id) is { Class: Class } e)
            {
                attrs = e.CloneAttrs();
                foreach (var k in RuleKeys)
                    if (a.ContainsKey(k)) { if (a[k] == null) attrs.Remove(k); else attrs[k] = a[k]!.DeepClone(); }
            }
            else attrs = RuleAttrs(a);
            var rule = Rule.Of(m, q.Services, attrs);
            var poses = rule.Poses(m, out var path);
            var o = new JsonObject
            {
                ["count"] = poses.Count,
                ["places"] = new JsonArray(poses.Select(p => (JsonNode)new JsonObject
                {
                    // Each place is the base point carried by its pose, which is where the
                    // original's base would land.
                    ["x"] = Math.Round(p.Apply(rule.Base).X, 6), ["y"] = Math.Round(p.Apply(rule.Base).Y, 6),
                    ["angle"] = Math.Round((p.Turn + (rule.RefAngle ?? 0)) * 180 / Math.PI, 6), // the original's, what an item's "angle" reads as
                }).ToArray()),
            };
            if (path != null) // the line the copies follow, and how long it is
            {
                o["path"] = SectionPaths.PointsJson(path.Drawn);
                o["length"] = Math.Round(path.Length, 6);
            }
            return o;
        });
    }

    private static Entity Get(IModelView m, JsonObject a)
    {
        var id = (string?)a["id"];
        // An unknown or missing id is refused before any attempt to match it to an array.
        if (id == null || m.Get(id) is not { } e) throw new CommandException("Which array?");
        if (!Is(e))
        {
            // A copy handed over stands for the array it is an item of.
            if (Of(m, id) is not (var arr, _)) throw new CommandException($"„{e.Name}” is not in an array.");
            return arr;
        }
        return e;
    }

    /// <summary>The rule attributes given, for a query that only REPORTS what an array built those ways would be.</summary>
    private static JsonObject RuleAttrs(JsonObject a)
    {
        var o = new JsonObject();
        foreach (var k in RuleKeys) if (a[k] is { } v) o[k] = v.DeepClone();
        // A rule without a kind is a row, matching Rule.Of's default.
        o["kind"] ??= "row";
        return o;
    }

    /// <summary>An array as a query reports it: its attributes, its items and, for a copy, the copy's index.</summary>
    private static JsonObject Describe(Entity array, int? index = null)
    {
        var o = array.CloneAttrs();
        var items = Items(array);
        o["id"] = array.Id;
        o["name"] = array.Name;
        o["items"] = items.Count;
        o["ids"] = new JsonArray(items.SelectMany(i => i.Ids).Select(x => (JsonNode)x).ToArray());
        if (index is { } at) o["index"] = at;
        return o;
    }

    /// <summary>What an array's rule follows: the module that declared it wins, the single-element fallback after.</summary>
    public static ArrayPath? Follow(IModelView m, IServices? services, Entity e)
    {
        if (services != null)
            foreach (var p in services.All<IArrayPaths>())
                if (p.PathOf(m, e) is { } path) return path;
        // A path element's own curve, when it has its start and end.
        if (services?.Get<IPathElements>() is { } pv && pv.IsPath(e.Class) && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray)
        {
            var curve = PathCurve.Of(e);
            if (curve.Length > 1e-9) return ArrayPath.Curve(curve);
        }
        // The single-element fallback: the element's own line, where it has at least two clean points.
        var fol = SectionPaths.PathOfElement(m, services, e);
        return fol?.Points is { Count: >= 2 } pts && SectionPaths.Clean(fol.Points).Count >= 2
            ? ArrayPath.Polyline(fol.Points) : null;
    }

    /// <summary>
    /// Makes an array of the ids given — every selected element and everything they mean, since an
    /// array is made of whole things: select a wall and array it and you array the wall.
    /// </summary>
    public static JsonObject Make(ICommandContext ctx, JsonObject a)
    {
        var seed = Args.Ids(a).Distinct().Where(id => ctx.Model.Get(id) != null).ToList();
        if (seed.Count == 0) throw new CommandException("Select what to array.");
        var rule = RuleAttrs(a);
        // Parsing first means an invalid rule throws before the array entity exists, so nothing
        // half-made remains.
        var r = Rule.Of(ctx.Model, ctx.Services, rule); // parse it BEFORE creating anything: a bad path point must leave no array behind

        // The array itself is an element — non-geometric — created the ordinary way.
        var arr = new Entity(ctx.NewId(), Class, NextName(ctx.Model), rule);
        ctx.Add(arr);

        // The selection's roots are the array's first item, standing where they are.
        var keep = Roots(ctx.Model, seed);
        // The first item stands at the identity pose, and every other pose is measured from it.
        var first = new Item(keep, Pose.Identity);
        rule = arr.CloneAttrs();
        rule["items"] = ItemsJson([first]);
        ctx.Replace(arr.With(attrs: rule));

        // Place reads the array as just replaced, with its first item recorded, so all items but
        // the first are stamped as new.
        var res = Place(ctx, ctx.Model.Get(arr.Id)!, rule, r);
        // Skipping the first item reports only the new copies, not the elements the user selected.
        var copies = Items(ctx.Model.Get(arr.Id)!).Skip(1).SelectMany(i => i.Ids)
            .Select(x => (JsonNode)x).ToArray();
        return new JsonObject { ["ids"] = new JsonArray(copies), ["array"] = arr.Id, ["count"] = res["count"]?.DeepClone() };
    }

    /// <summary>The next free name — "Array <n>", taken past every array there already is, so two in one model can never share one.</summary>
    private static string NextName(IModelView m)
    {
        // Starting from the count plus one and stepping past taken names means the result never
        // matches an existing array's name, even after deletions leave gaps.
        int n = All(m).Count() + 1;
        while (All(m).Any(x => x.Name == $"Array {n}")) n++;
        return $"Array {n}";
    }

    /// <summary>
    /// Arranges the array's items to match its rule: the items still there are moved to where the
    /// new rule has them, the missing ones are stamped from one that is there, the surplus is
    /// deleted, and the rule is written onto the array. Returns what it did, for the command's answer.
    /// </summary>
    private static JsonObject Place(ICommandContext ctx, Entity array, JsonObject attrs, Rule rule)
    {
        // A level's height is measured once, from the first copy's lowest point, and stored — so the
        // copies keep standing where they stood over the ground.
        if (rule.Level is { } lv && rule.BaseZ == null)
        {
            var firstItem = Items(array).FirstOrDefault();
            rule.BaseZ = firstItem is { } it0
                ? Bottom(ctx, it0.Ids) - it0.At.Z
                : 0;
            attrs["baseZ"] = Math.Round(rule.BaseZ.Value, 9);
        }
        // Without a level the height reference has no meaning. Dropping it means switching a level
        // back on measures it afresh.
        if (rule.Level == null) attrs.Remove("baseZ");
        var poses = rule.Poses(ctx.Model, out var path);
        rule.Write(attrs);
        // The key of the followed path, so a later change to that path is noticed.
        if (path != null && rule.Along != null) attrs["pathKey"] = path.Key;
        else attrs.Remove("pathKey");
        // What still stands, in the same order — an item whose elements were all deleted stays as
        // an empty item, so the items keep their places.
        var existing = Items(array).Select(i => i with { Ids = i.Ids.Where(id => ctx.Model.Get(id) != null).ToList() }).ToList();
        int moved = 0, added = 0, removed = 0;
        var carried = new List<ElementTransform.Result>(); // everything the arrangement carries

        // What each item of the new rule stands as. In a grid whose items all know their cell, an
        // item keeps its cell, the first to claim a cell wins it, and the rest are surplus. Otherwise
        // the i-th old item stands at the i-th new pose, and what is past the new count is surplus.
        var target = new List<Item?>();
        List<Item> surplus;
        var cells = rule.Cells;
        // Copies are matched by cell only when every surviving item has one. A single item without
        // a cell (for example, one written by a row) falls back to matching by index.
        if (cells is not null && existing.All(i => i.Cell is not null))
        {
            // A cell's key: column, row and level.
            static string K(int[] c) => $"{c[0]},{c[1]},{c[2]}";
            var byCell = new Dictionary<string, Item>();
            var extra = new List<Item>();
            // When two items claim the same cell, the first in item order keeps it and the later
            // one becomes surplus.
            foreach (var it in existing) if (!byCell.TryAdd(K(it.Cell!), it)) extra.Add(it);
            // A cell the old layout lacked gets null here, and is stamped from an existing copy
            // further on.
            foreach (var c in cells) target.Add(byCell.Remove(K(c), out var it) ? it : null);
            surplus = [.. byCell.Values, .. extra]; // an old item with no cell any more, or a second claim on one
        }
        else
        {
            // By index: the i-th old item takes the i-th new pose, so lowering the count removes
            // items from the end.
            target.AddRange(existing.Take(poses.Count));
            while (target.Count < poses.Count) target.Add(null);
            surplus = existing.Skip(poses.Count).ToList();
        }

        // The surplus is REMOVED through element.delete, so the step records it and undo replays it.
        var gone = surplus.SelectMany(i => i.Ids).Where(id => ctx.Model.Get(id) != null).ToList();
        // Surplus is deleted before anything moves or is stamped, so copies landing on vacated
        // places do not meet elements that are about to go.
        if (gone.Count > 0) { Delete(ctx, gone); removed = gone.Count; }

        for (int i = 0; i < target.Count; i++)
        {
            var it = target[i];
            if (it != null)
            {
                // An item whose elements are all gone, or one already at its pose, only has its
                // pose rewritten. No move is run, so nothing is recorded for it.
                if (it.Ids.Count == 0 || it.At.Same(poses[i])) target[i] = it with { At = poses[i] }; // nothing to move: the pose is only recorded
                // An item that holds a pin marker, itself or within a group, is not moved.
                else if (!it.Ids.Any(id => Pins.Is(ctx.Model.Get(id))
                                           || Groups.Expand(ctx.Model, [id]).Item1.Any(x => Pins.Is(ctx.Model.Get(x)))))
                {
                    Carry(ctx, it.Ids, it.At, poses[i], false, carried);
                    target[i] = it with { At = poses[i] };
                    moved++;
                }
            }
        }

        // What is missing is stamped from the first item that still has elements. When
        // nothing is left to copy from, the command refuses rather than inventing copies.
        if (target.Any(x => x == null))
        {
            // The source is the first target with elements, which may be a moved item. Its
            // recorded pose is already the new one, so Between starts from where it now stands.
            var from = target.FirstOrDefault(i => i is { Ids.Count: > 0 })
                ?? throw new CommandException("Nothing of the array is left to copy.");
            for (int i = 0; i < target.Count; i++)
                if (target[i] is not { } _)
                {
                    // Copy mode returns the roots of the new elements. The source's own ids are
                    // never reused for a stamped item.
                    var fresh = Carry(ctx, from.Ids, from.At, poses[i], true, carried); // never the given ids themselves
                    target[i] = new Item(fresh, poses[i]);
                    added++;
                }
        }

        // The settled layout, in the order the rule has its copies, each with its grid cell.
        var settled = target.Select((x, i) => x! with { Cell = cells?[i] }).ToList();

        // Whatever was carried is joined to what it meets on arrival — except the array's own
        // elements and the path it follows.
        if (carried.Count > 0)
        {
            // Neighbours are expanded through groups, so a copy is never joined to a part of
            // another copy or of itself.
            var neighbors = Groups.Expand(ctx.Model, settled.SelectMany(i => i.Ids)).Item1.ToHashSet();
            if (rule.Along != null) neighbors.Add(rule.Along);
            foreach (var res in carried)
                ElementTransform.JoinWhatMeets(ctx, res, neighbors);
        }

        attrs["items"] = ItemsJson(settled);
        // The count is written back for rows, polar arrays and counted paths. A path with spacing
        // and no count keeps it unset, so it is still worked out from the pitch after the path
        // changes.
        if (!(rule.Kind == "path" && rule.Spacing.HasValue && rule.Count < 2)
            && rule.Kind != "grid") // count is copies along ONE line; a grid's own extent is rows × levels
            attrs["count"] = poses.Count; // the handles and the inspector read this
        ctx.Replace(ctx.Model.Get(array.Id)!.With(attrs: attrs));
        return new JsonObject { ["count"] = poses.Count, ["moved"] = moved, ["added"] = added, ["removed"] = removed };
    }

    /// <summary>Where the group's geometry stands lowest, in the model's up.</summary>
    private static double Bottom(ICommandContext ctx, IEnumerable<string> ids)
    {
        double? z = null;
        foreach (var id in Groups.Expand(ctx.Model, ids).Item1)
            foreach (var p in ctx.Query.Geometry(id)?.Parts ?? [])
                if (p.Bounds() is (var lo, _)) z = Math.Min(z ?? lo.Z, lo.Z);
        return z ?? 0;
    }

    /// <summary>The selection's roots only: an element selected together with the group it belongs to is the group alone.</summary>
    private static List<string> Roots(IModelView m, IEnumerable<string> ids)
    {
        var u = ids.Distinct().ToList();
        var set = u.ToHashSet();
        // An id is dropped only when its direct group is in the selection as well. The group then
        // carries it.
        return u.Where(id => Groups.Of(m, id) is not { } g || !set.Contains(g.Id)).ToList();
    }

    /// <summary>
    /// Carries the roots — and everything they are made of — from one pose to another, by
    /// <see cref="ElementTransform"/>: moved, or copied when <paramref name="copy"/> is set. Returns
    /// the roots of the copies it made, or the ids given when it only moved them.
    /// </summary>
    private static List<string> Carry(ICommandContext ctx, List<string> ids, Pose from, Pose to, bool copy,
        List<ElementTransform.Result>? carried = null)
    {
        var cmd = new JsonObject
        {
            ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()),
            ["op"] = copy ? "copy" : "move",
            ["up"] = to.Z - from.Z, // a level's rise rides along with the plan move
        };
        var res = ElementTransform.Run(ctx, cmd, Pose.Between(from, to), null);
        carried?.Add(res);
        // A move keeps the same elements, so the ids given are still the item's.
        if (!copy) return ids;
        // Copies are cut back to their roots so that a copied group is stored as the group alone,
        // the same way Make stores the first item.
        return Roots(ctx.Model, res.Made.Select(x => (string?)x).OfType<string>());
    }

    /// <summary>Removes the elements an arrangement is rid of, through element.delete — so their hosted openings and closing panels go with them, in the same recorded step.</summary>
    private static void Delete(ICommandContext ctx, List<string> ids) =>
        (((ctx.Services as ModuleCatalog)?.Command("element.delete")) ?? throw new CommandException("Nothing can delete here."))
            .Handler(ctx, new JsonObject { ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()) });

    /// <summary>
    /// Keeps arrays in step with edits made elsewhere: drops the elements that are gone, removes an
    /// array that has none left, re-follows a path that changed or vanished, and re-settles copies
    /// that no longer stand at their height.
    /// </summary>
    private sealed class Watch : IDrivenElements
    {
        public bool Drives(IModelView m, Entity e) => false;
        public void Before(ICommandContext ctx, DrivenEdit edit, DrivenOutcome outcome) { }
        public void After(ICommandContext ctx, IEdit edit, string command)
        {
            // The array's own commands have already settled it.
            if (command is "array.update" or "array.explode") return;
            foreach (var arr in All(ctx.Model).ToList())
            {
                var items = Items(arr);
                // Every item keeps its surviving elements.
                var alive = items.Select(i => i with { Ids = i.Ids.Where(id => ctx.Model.Get(id) != null).ToList() }).ToList();
                // An array whose every item is empty is removed outright rather than kept with no
                // elements.
                if (alive.All(i => i.Ids.Count == 0)) { ctx.Remove(arr.Id); continue; } // every element gone → the array is gone, not a zero-item husk
                var attrs = arr.CloneAttrs();
                // Zip compares items pairwise by position. Dropping dead ids never changes the
                // number of items, so the pairs line up.
                bool shrank = alive.Zip(items).Any(p => p.First.Ids.Count != p.Second.Ids.Count);
                if (shrank) attrs["items"] = ItemsJson(alive);
                // The path is checked before the height. A changed path re-places everything,
                // which already settles heights, so the loop continues.
                if (arr.Str("along") is { } a)
                {
                    var now = ctx.Model.Get(a) is { } src ? Follow(ctx.Model, ctx.Services, src) : null;
                    if (now == null)
                    {
                        // The followed element is gone or has no line any more: the array follows the
                        // points its path key recorded.
                        var v = (string?)attrs["pathKey"];
                        attrs.Remove("along"); attrs.Remove("pathKey");
                        attrs["points"] = v is { Length: > 0 }
                            ? new JsonArray(v.Split(';').Select(p => p.Split(',')).Select(xy => (JsonNode)new JsonArray(double.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture))).ToArray())
                            : new JsonArray();
                        // The array is only rewritten here, not re-placed. The copies stay where
                        // they stand until the next update.
                        ctx.Replace(arr.With(attrs: attrs));
                        continue;
                    }
                    // The key is compared as a string. Any change to the followed line produces a
                    // new key and a full re-placement.
                    if (now.Key != (string?)attrs["pathKey"]) // the path changed: the copies are placed along it again
                    {
                        // Written first so that any shrunken items list is what Place reads from
                        // the model.
                        ctx.Replace(arr.With(attrs: attrs));
                        var cnow = ctx.Model.Get(arr.Id)!;
                        Arrays.Place(ctx, cnow, cnow.CloneAttrs(), Arrays.Rule.Of(ctx.Model, ctx.Services, cnow.CloneAttrs()));
                        continue;
                    }
                }
                // Copies standing on the ground or on the path's line are settled again where their
                // height no longer matches the one the rule gives them.
                if (arr.Str("level") is ("ground" or "line") && attrs["baseZ"] != null)
                {
                    try
                    {
                        var ps = Arrays.Rule.Of(ctx.Model, ctx.Services, attrs).Poses(ctx.Model, out _);
                        var existing = Items(arr);
                        // A re-settle happens only when the pose count still matches the items and
                        // a non-empty item's height differs by more than 1e-7. Empty items are not
                        // compared.
                        if (ps.Count == existing.Count && existing.Zip(ps).Any(x => x.First.Ids.Count > 0 && Math.Abs(x.First.At.Z - x.Second.Z) > 1e-7))
                        {
                            ctx.Replace(arr.With(attrs: attrs));
                            var cur = ctx.Model.Get(arr.Id)!;
                            Arrays.Place(ctx, cur, cur.CloneAttrs(), Arrays.Rule.Of(ctx.Model, ctx.Services, cur.CloneAttrs()));
                            continue;
                        }
                    }
                    catch (CommandException) { /* the rule no longer fits: the array stays as it is */ }
                }
                if (shrank)
                    ctx.Replace(arr.With(attrs: attrs));
            }
        }
    }
}
