/*
 * Cuts one longitudinal bar into two bars that overlap along a lap. Stations turns the command
 * arguments into a lap [from, to] measured along the bar's path: an explicit range, a station with
 * a lap length, or a picked point. Pieces then builds the two shapes: a first piece from the bar's
 * start to `to` and a second from `from` to the bar's end. Preview reports those stations and
 * piece lengths, or an error, without touching the model. Split replaces the original entity with
 * the first piece and adds the second as a new entity with a fresh mark, giving each piece the
 * hook on its own end.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// Cutting a shape into two bars that overlap where they are cut
public static class RebarSplit
{
    /// <summary>
    /// Shortest lap that Refusal accepts, in the same length units as the path.
    /// </summary>
    public const double MinLap = 1e-2;
    /// <summary>
    /// Only these shapes have a path that can be cut, and any other shape is refused.
    /// </summary>
    static readonly string[] Longitudinal = ["straight", "L", "U", "polyline"];

    public static bool IsLongitudinal(string shape) => Longitudinal.Contains(shape);

    /// A lap follows the bar's path, so that must be a path.
    public static List<Vec2> PathOf(RebarSpec s)
    {
        if (!IsLongitudinal(s.Shape))
            throw new CommandException("Only a longitudinal bar is split.");

        var def = RebarShapes.Def(s.Shape);
        // Free-vertex shapes use their stored vertices when at least two exist; otherwise the
        // vertices are generated from the shape's parameters.
        IReadOnlyList<Vec2> verts = def.FreeVertices && s.Vertices is { Count: >= 2 } ? s.Vertices : def.Vertices(s.Params);
        var pts = new List<Vec2>(verts);

        // With fewer than two points there is no segment to measure or cut.
        if (pts.Count < 2)
            throw new CommandException("Only a longitudinal bar is split.");
        return pts;
    }

    public static double LengthOf(IReadOnlyList<Vec2> pts)
    {
        double sum = 0;
        // Sums the segment lengths, so an empty or one-point path has length 0; for example,
        // (0,0),(3,4),(3,10) gives 5 + 6 = 11.
        for (var i = 0; i + 1 < pts.Count; i++)
            sum += (pts[i + 1] - pts[i]).Length;
        return sum;
    }

    /// Where the nearest point on a path is, as a length from its start.
    public static double StationOf(IReadOnlyList<Vec2> pts, Vec2 local)
    {
        // Projects the point onto each segment and keeps the station of the closest foot; because
        // the test is strict, a tie keeps the earlier segment.
        double station = 0, best = double.MaxValue, run = 0;

        for (var i = 0; i + 1 < pts.Count; i++)
        {
            Vec2 p = pts[i], d = pts[i + 1] - p;
            double w = Vec2.Dot(d, d);
            // A zero-length segment gets t = 0 to avoid dividing by zero, and the clamp keeps the
            // foot on the segment.
            double t = w < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(local - p, d) / w, 0, 1);
            double distance = (p + d * t - local).Length;

            if (distance < best)
            {
                best = distance;
                // The station is the length before this segment plus the fraction along it; for
                // path (0,0),(4,0),(4,3) and point (5,1), the second segment wins at distance 1
                // with t = 1/3, giving 4 + 1 = 5.
                station = run + t * Math.Sqrt(w);
            }
            run += Math.Sqrt(w);
        }
        return station;
    }

    public static Vec2 PointAt(IReadOnlyList<Vec2> pts, double station)
    {
        double run = 0;

        for (var i = 0; i + 1 < pts.Count; i++)
        {
            double seg = (pts[i + 1] - pts[i]).Length;

            // Takes the first segment whose end reaches the station, or the last segment
            // regardless, so stations past either end extrapolate along the first or last segment.
            if (station <= run + seg || i + 2 == pts.Count)
                return seg < 1e-12 ? pts[i] : pts[i] + ((pts[i + 1] - pts[i]) * ((station - run) / seg));
            run += seg;
        }
        // Reached only when the path has a single point.
        return pts[^1];
    }

    public static List<Vec2> Between(IReadOnlyList<Vec2> pts, double s0, double s1)
    {
        // The result is the point at s0, then every vertex lying strictly inside (s0, s1), then
        // the point at s1.
        var list = new List<Vec2> { PointAt(pts, s0) };
        double run = 0;

        for (var i = 1; i < pts.Count; i++)
        {
            run += (pts[i] - pts[i - 1]).Length;

            // run is now the station of pts[i]; vertices within LengthEps of either cut are
            // dropped so no near-duplicate point sits beside a cut point.
            if (run > s0 + Args.LengthEps && run < s1 - Args.LengthEps)
                list.Add(pts[i]);
        }
        list.Add(PointAt(pts, s1));
        return list;
    }

    /// <summary>
    /// Returns null when the cut is allowed; the lap must be at least MinLap, and then each piece
    /// must keep at least Eps, so with length 6 a lap from 0 to 1 is refused as too close to the
    /// end.
    /// </summary>
    public static string? Refusal(double length, double from, double to) =>
        to - from < MinLap - Args.LengthEps ? "The lap needs a length."
        : from < Args.Eps || to > length - Args.Eps ? "The cut is too close to the end." : null;

    public static (double From, double To) Stations(RebarSpec s, Vec2 at, IReadOnlyList<Vec2> pts, RebarSettings st, JsonObject a)
    {
        double total = LengthOf(pts);

        // The forms are tried in this order: from/to, then station, then point; the first form
        // present wins.
        if (a["from"] is not null || a["to"] is not null)
        {
            if (Json.Number(a["from"]) is not double f || Json.Number(a["to"]) is not double t)
                throw new CommandException("The lap goes from one station to another, both from the bar's start.");
            // Only the extent is checked here; a reversed or too-short range is left to Refusal in
            // Pieces.
            if (f < -Args.LengthEps || t > total + Args.LengthEps)
                throw new CommandException("The cut is outside the bar.");
            return (f, t);
        }
        if (a["station"] is not null)
        {
            if (Json.Number(a["station"]) is not double station)
                throw new CommandException("The station is a length from the bar's start.");

            // The negated form also rejects NaN.
            RejectOutside(station);
            return FromStation(station);
        }
        if (a["point"] is not null)
        {
            Vec2 local = RebarShapes.Local(s, at, Args.Point(a["point"], "where to cut"));
            double at1 = StationOf(pts, local);

            RejectOutside(at1);
            return FromStation(at1);
        }
        throw new CommandException("Say where the lap goes: from and to along the bar, a station and a lap, or a point on it.");

        void RejectOutside(double at2)
        {
            if (!(at2 >= -Args.LengthEps && at2 <= total + Args.LengthEps))
                throw new CommandException("The cut is outside the bar.");
        }

        (double, double) FromStation(double station)
        {
            // Station of point2 when it is given, projected onto the path like the main point.
            double? other = a["point2"] is null ? null : StationOf(pts, RebarShapes.Local(s, at, Args.Point(a["point2"], "the lap's other end")));
            double? given = Json.Number(a["lap"]);

            // With point2 and no lap, the lap spans the two stations in whichever order they fall.
            if (other is not null && given is null)
                return (Math.Min(station, other.Value), Math.Max(station, other.Value));

            // An explicit lap overrides the settings' lap for this diameter; when point2 is also
            // given, it only picks the direction.
            double reach = given ?? st.LapOf(s.Diameter);
            bool after = other is not null ? other.Value > station : (string?)a["side"] == "after";

            // The lap lies before the station unless point2 lies beyond it or side is "after"; for
            // example, station 2 and lap 0.5 with no side gives (1.5, 2).
            return after ? (station, station + reach) : (station - reach, station);
        }
    }

    /// The two shapes on each side of the cut, or why there can't be.
    static (RebarSpec First, RebarSpec Second, Vec2 SecondAt)? Pieces(RebarSpec s, double from, double to, out string? refusal)
    {
        List<Vec2> path = PathOf(s);
        double length = LengthOf(path);

        if ((refusal = Refusal(length, from, to)) is not null)
            return null;
        // The first piece ends at `to` and the second starts at `from`, so the two overlap over
        // exactly [from, to].
        double end = to, start = from;

        if (s.Shape == "straight")
        {
            // A straight bar keeps its shape, with only its length changed: for length 6 and a lap
            // from 2.5 to 3.5, both pieces are 3.5 long. The hooks at the cut are cleared.
            RebarSpec first = s with { Params = new Dictionary<string, double>(s.Params) { ["length"] = Math.Round(end, 6) }, End = new Hook(0.0, 0.0, false) },
                second = s with { Params = new Dictionary<string, double>(s.Params) { ["length"] = Math.Round(length - start, 6) }, Start = new Hook(0.0, 0.0, false) };
            return (first, second, new Vec2(start, 0.0));
        }

        // Every other shape becomes a polyline that keeps the original bend radius.
        double radius = RebarShapes.RadiusOf(s);
        var p = new Dictionary<string, double> { ["bendRadius"] = Math.Round(radius, 6) };

        List<Vec2> a = Between(path, 0, end), b = Between(path, start, length);
        // The second piece's vertices are shifted so they start at the origin, and that origin is
        // returned so the piece can be placed back where it was.
        Vec2 origin = b[0];

        var first2 = s with
        {
            Shape = "polyline",
            Params = p,
            Vertices = [.. a.Select(v => new Vec2(Math.Round(v.X, 6), Math.Round(v.Y, 6)))],
            End = new Hook(0.0, 0.0, false)
        };
        var second2 = s with
        {
            Shape = "polyline",
            Params = p,
            Vertices = [.. b.Select(v => new Vec2(Math.Round(v.X - origin.X, 6), Math.Round(v.Y - origin.Y, 6)))],
            Start = new Hook(0.0, 0.0, false),
        };

        return (first2, second2, origin);
    }

    public static JsonObject Preview(RebarSettings st, Entity e, JsonObject a)
    {
        RebarSpec s = Rebars.SpecOf(e);
        var o = new JsonObject();

        if (!IsLongitudinal(s.Shape))
        {
            o["error"] = "Only a longitudinal bar is split.";
            return o;
        }
        List<Vec2> pts = PathOf(s);
        o["length"] = Math.Round(LengthOf(pts), 6);

        double first, second;
        try
        {
            (first, second) = Stations(s, Rebars.At(e), pts, st, a);
        }
        catch (CommandException x)
        {
            o["error"] = x.Message;
            return o;
        }
        o["from"] = Math.Round(first, 6);
        o["to"] = Math.Round(second, 6);
        o["lap"] = Math.Round(second - first, 6);

        // Pieces repeats the Refusal check, so a range that passed Stations can still end up as an
        // error here.
        if (Pieces(s, first, second, out string? refusal) is not (var a1, var a2, _))
        {
            o["error"] = refusal;
            return o;
        }
        o["first"] = Math.Round(RebarShapes.Length(a1), 6);
        o["second"] = Math.Round(RebarShapes.Length(a2), 6);
        return o;
    }

    public static JsonObject Split(ICommandContext ctx, Entity e, JsonObject a)
    {
        RebarSettings st = RebarSettings.Of(ctx.Model);
        RebarSpec s = Rebars.SpecOf(e);

        if (!IsLongitudinal(s.Shape))
            throw new CommandException("Only a longitudinal bar is split.");

        Vec2 at = Rebars.At(e);
        List<Vec2> pts = PathOf(s);
        (double first, double second) = Stations(s, at, pts, st, a);

        // refusal is non-null here because Pieces returns null only after setting it.
        if (Pieces(s, first, second, out string? refusal) is not (var a1, var a2, var secondAt))
            throw new CommandException(refusal!);

        // The first piece stays the old bar and keeps its start hook
        JsonObject attrs = e.CloneAttrs();
        WriteShape(attrs, a1);

        // The original hooks are read once and then divided: the start hook stays on the first
        // piece and the end hook moves to the second.
        JsonObject? hooks = e.Attrs["hooks"] as JsonObject;
        attrs.Remove("hooks");
        if (hooks?["start"] is JsonObject head)
            attrs["hooks"] = new JsonObject { ["start"] = head.DeepClone() };
        // A straight bar keeps its name; a shape that became a polyline is renamed with the new
        // shape's label and the bar's mark.
        string same = a1.Shape == s.Shape ? e.Name : RebarShapes.Def(a1.Shape).Label + " " + Rebars.Mark(e);

        ctx.Replace(e.With(same, attrs));

        JsonObject tail = e.CloneAttrs();

        WriteShape(tail, a2);
        // The second piece is placed at the world position of its local origin on the original
        // bar.
        tail["at"] = Rebars.J(RebarShapes.Place(s, at, secondAt));
        tail.Remove("hooks");

        if (hooks?["end"] is JsonObject end)
            tail["hooks"] = new JsonObject { ["end"] = end.DeepClone() };

        // The first bar keeps its position number, the new one gets a fresh one
        int mark = Rebars.NextMark(ctx.Model, Rebars.Partition(e), RebarMarks.PrefixOf(RebarSettings.Of(ctx.Model), e));
        tail["mark"] = mark;
        tail["lapOffset"] = Math.Round(s.Diameter, 6);

        // Drag positions copied from the original label are removed so they don't carry over to
        // the new bar; a label with nothing left is removed entirely.
        if (tail["label"] is JsonObject tag)
        {
            foreach (string? drag in new[] { "at", "elbow", "offset" })
                tag.Remove(drag);

            if (tag.Count == 0)
                tail.Remove("label");
        }
        var second2 = new Entity(ctx.NewId(), "ZensarenRebar", RebarShapes.Def(a2.Shape).Label + " " + mark, tail);

        ctx.Add(second2);
        return new JsonObject { ["first"] = e.Id, ["second"] = second2.Id, ["lap"] = Math.Round(second - first, 6), ["from"] = Math.Round(first, 6), ["to"] = Math.Round(second, 6) };
    }

    static void WriteShape(JsonObject attrs, RebarSpec piece)
    {
        attrs["shape"] = piece.Shape;
        // Params are rewritten in full from the piece, so no key from the old shape survives.
        attrs["params"] = new JsonObject(piece.Params.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));

        // Vertices are removed for a straight piece so that stale polyline vertices don't stay
        // with it.
        if (piece.Vertices is not null)
            attrs["vertices"] = new JsonArray([.. piece.Vertices.Select(Rebars.J)]);
        else
            attrs.Remove("vertices");
    }
}
