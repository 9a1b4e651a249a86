using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The line a section runs along in plan.
///
/// The declared shape is the line the designer drew: a straight chord, a polyline, or a
/// circular arc through three points (start, a point on the arc, end). A section may follow
/// an element instead: a road's centreline, a wall or a beam. `Resolve` gives the polyline
/// the section runs along.
/// </summary>
public static class SectionPaths
{
    /// <summary>Curve in <c>attrs["curve"]</c>: the line is a circular arc, not a chord.</summary>
    public const string ArcCurve = "arc";

    /// <summary>How a jogged section is drawn: "developed" (every piece along its own perpendicular), or unset (projected, in the section's own plane).</summary>
    public const string JoggedKey = "jogged";
    /// <summary>The projected reading: every piece drawn in the section's own plane, length along the line.</summary>
    public const string ProjectedMode = "projected";
    /// <summary>The developed reading: every piece interrogated along a perpendicular of its own.</summary>
    public const string DevelopedMode = "developed";
    /// <summary>How far, in degrees, a piece may turn from the first piece's direction and still be laid in the projected reading.</summary>
    public const double ParallelDegrees = 1.0;
    /// <summary>Attrs: the section's mark is limited by its ends, even on a single piece.</summary>
    public const string LimitEndsKey = "limitEnds";

    /// <summary>Points ([[x, y]]) → a JSON array for attrs.</summary>
    public static JsonArray PointsJson(IEnumerable<Vec2> pts) => new(
        pts.Select(p => (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 6), Math.Round(p.Y, 6))).ToArray());

    public static List<Vec2> Clean(IEnumerable<Vec2> pts)
    {
        var o = new List<Vec2>();
        foreach (var p in pts)
            if (o.Count == 0 || (p - o[^1]).Length > 1e-6) o.Add(p);
        return o;
    }

    /// <summary>The line a section view keeps in attrs: its pts, else its start and end.
    /// Empty where it has neither.</summary>
    public static List<Vec2> Points(Entity view)
    {
        // A pts array with fewer than two entries is ignored and the start and end are read
        // instead.
        if (view.Attrs["pts"] is JsonArray pa && pa.Count >= 2)
            return Clean(pa.Select(Args.PointOf));
        if (view.Attrs["start"] is JsonArray st && view.Attrs["end"] is JsonArray en)
            return Clean([Args.PointOf(st), Args.PointOf(en)]);
        return [];
    }

    /// <summary>A circular arc through its start, a point on it, and its end: the line
    /// bows where the designer drew it to bow.</summary>
    public static bool IsArc(Entity view) => view.Str("curve") == ArcCurve;

    /// <summary>The element a section follows, or null.</summary>
    public static string? Along(Entity view) => view.Str("along");

    /// <summary>Is this more than a straight chord: an arc, a section on an element, or a
    /// polyline with corners?</summary>
    public static bool Developed(Entity view) => IsArc(view) || Along(view) != null || Points(view).Count > 2;

    /// <summary>The polyline a section's attrs say it runs along: its fixed points, or — for
    /// a section that follows an element — that element's line (a road's centreline). Null
    /// plus a reason where there is no line.</summary>
    public static (List<Vec2>? Pts, double Station0, string? Reason) Resolve(IModelView m, IServices? services, Entity view)
    {
        if (AcrossSections.Is(view))
        {
            var across = AcrossSections.Line(m, services, view);
            return across == null
                ? (null, 0, "A horizontal cut has no line in plan.")
                : (across, 0, null);
        }
        var along = Along(view);
        // A named host that is missing from the model, or that has no path, falls through to the
        // section's own points rather than failing.
        if (along != null && m.Get(along) is { } host)
        {
            // The centreline, whatever the host is: a road has one, so does a wall, a beam,
            // or a line the designer draws themselves. `IPathElements` names those (and
            // `ISectionPaths.PathOf` extension providers) in plan.
            var path = PathOfElement(m, services, host);
            if (path != null)
                return path.Points.Count < 2
                    ? (null, 0, "The element the section follows has no line.")
                    : (Clean(path.Points), path.Station0, null);
        }
        var pts = Points(view);
        // Only the first three points are used for an arc; any further points are ignored.
        if (IsArc(view) && pts.Count >= 3)
            pts = SampleArc(pts[0], pts[1], pts[2]);
        return pts.Count < 2
            ? (null, 0, "A section needs its line.")
            : (pts, 0, null);
    }

    /// <summary>The line an element a section follows is drawn along, in plan: any provider
    /// that names its path (a road's coordinate chain…), or what the vocabulary reads as a
    /// path with its start and end.</summary>
    public static FollowedPath? PathOfElement(IModelView m, IServices? services, Entity e)
    {
        // Any provider names its path; the first that does is the element's line.
        if (services != null)
            foreach (var p in services.All<ISectionPaths>())
                if (p.PathOf(m, e) is { } fromProvider) return fromProvider;
        if (services?.Get<IPathElements>()?.IsPath(e.Class) is true
            && e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray)
        {
            // A path's declared attrs: the line between start and end, drawn in plan, along
            // its arc where it has one.
            var p = PathCurve.Of(e);
            var pts = p.IsArc
                ? p.Line(0, p.Length, 0)
                : [p.Start, p.End];
            return new FollowedPath(pts, 0);
        }
        return null;
    }

    /// <summary>The pieces of a path: every segment in plan, with the station along the
    /// path where it begins.</summary>
    public static List<SectionPaths.Piece> Pieces(IReadOnlyList<Vec2> path)
    {
        var o = new List<SectionPaths.Piece>();
        var station = 0.0;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            // A segment too short to read is no piece, and the station does not count it.
            var len = (path[i + 1] - path[i]).Length;
            // The station advances only by pieces that are kept, so stations stay continuous
            // across dropped zero-length segments.
            if (len >= 1e-9) { o.Add(new SectionPaths.Piece(path[i], path[i + 1], len, station)); station += len; }
        }
        return o;
    }

    /// <summary>Is this view <i>jogged</i>: a polyline with corners, not arc-declared, not
    /// on a host element and not across.</summary>
    public static bool IsJogged(Entity view)
        => !IsArc(view) && Along(view) == null && !AcrossSections.Is(view) && Points(view).Count > 2;

    /// <summary>Is a jogged section drawn in the projected mode: every piece laid in the
    /// section's own plane? That is the default; "developed" turns it off.</summary>
    public static bool Projects(Entity view)
        => IsJogged(view) && view.Str(JoggedKey) != DevelopedMode;

    /// <summary>Is the section's mark limited by its ends, as its attrs ask?</summary>
    public static bool LimitsEnds(Entity view) => view.Bool(LimitEndsKey);

    /// <summary>The pieces a view cuts, and whether they are limited: more than one piece,
    /// or the ends limited in its attrs. A projected jog lays its pieces in its own plane
    /// where it can.</summary>
    public static (List<Piece> Pieces, bool Limited) Cuts(Entity view, IReadOnlyList<Vec2> path)
    {
        // The raw runs first: more than one of them, or limited ends, limit the view.
        var pieces = Pieces(path);
        // A single piece is only limited when its attrs ask, so a plain straight chord keeps its
        // unlimited mark.
        var limited = pieces.Count > 1 || LimitsEnds(view);
        if (limited && Projects(view))
        {
            // Every piece drawn in the one plane the section is; where the pieces do not
            // run along one line in order, the raw pieces stay.
            if (ProjectedPieces(pieces) is { } laid) return (laid, true);
        }
        return (pieces, limited);
    }

    /// <summary>The projected lay of a section's pieces: those that run forward along the
    /// first piece's direction (within <see cref="ParallelDegrees"/>), laid one after another
    /// on that line at their distance along it. Null where nothing is laid or where a run
    /// laps back on another.</summary>
    public static List<Piece>? ProjectedPieces(IReadOnlyList<Piece> raw)
    {
        if (raw.Count == 0) return null;
        var origin = raw[0].A;
        var u = (raw[0].B - raw[0].A) * (1.0 / raw[0].Length);
        var n = u.Perp;
        // A piece runs along the line where it points forward and turns from it by no
        // more than `ParallelDegrees`.
        var sinTol = Math.Sin(ParallelDegrees * Math.PI / 180);
        // Distances along the first piece's direction from its start; every laid piece is placed
        // by these, so the origin is the first raw piece's start even if that piece is later
        // dropped.
        Func<Vec2, double> distanceAlong = (p) => Vec2.Dot(p - origin, u);
        Func<Piece, bool> runsAlong = (p) =>
        {
            var d = (p.B - p.A) * (1.0 / p.Length);
            // The cross product of two unit vectors is the sine of the angle between them, so this
            // accepts pieces turned by at most ParallelDegrees; the positive dot product rejects
            // pieces that run backwards.
            return Vec2.Dot(d, u) > 0 && Math.Abs(d.X * u.Y - d.Y * u.X) <= sinTol;
        };
        // Pieces that turn away (the jog's connecting legs) are dropped here, so they are never
        // laid and their length is not counted.
        var runs = raw.Where(runsAlong).ToList();
        var o = new List<Piece>(runs.Count);
        var s = 0.0;
        for (var i = 0; i < runs.Count; i++)
        {
            var piece = runs[i];
            // A corner's lay point: the middle between where this run ends and the next
            // begins, else the end of the last run.
            var end = i + 1 < runs.Count
                ? (distanceAlong(piece.B) + distanceAlong(runs[i + 1].A)) / 2
                : distanceAlong(piece.B);
            // The next run begins before this one ends: it laps back, and nothing is laid.
            if (i + 1 < runs.Count && distanceAlong(runs[i + 1].A) < distanceAlong(piece.B) - 1e-6) return null;
            // A lay point behind what is laid already: nothing is laid.
            if (end < s - 1e-6) return null;
            // A run that adds nothing beyond what is laid already gives no piece, but still moves
            // `s` forward below.
            if (end - s > 1e-9)
            {
                // Each laid piece keeps its own offset across the line, measured at its midpoint,
                // so parallel runs stay apart in plan while lying along the first direction.
                var h = Vec2.Dot((piece.A + piece.B) * 0.5 - origin, n);
                o.Add(new Piece(origin + u * s + n * h, origin + u * end + n * h, end - s, s));
            }
            // `s` stays the furthest run laid so far.
            s = Math.Max(s, end);
        }
        return o.Count == 0 ? null : o;
    }

    /// <summary>The length of the line a section runs along, or 0 where it has no line.</summary>
    public static double Length(IReadOnlyList<Vec2> path) => Polyline2.Length(path);

    public static List<Vec2> SampleArc(Vec2 a, Vec2 b, Vec2 c)
    {
        // The arc from start to end through the middle point, sampled at its stations;
        // three points that make no arc stay as they are.
        var rise = PathCurve.RiseThrough(a, c, b);
        var arc = new PathCurve(a, c, rise);
        // Collinear or repeated points have no rise, so they stay as a cornered polyline, cleaned
        // of duplicates.
        if (!arc.IsArc) return Clean([a, b, c]);
        return Clean(arc.Stations(0, arc.Length).Select(arc.PointAt));
    }

    /// <summary>Change a section view's line. Any of the declared forms may be given
    /// (start + end, pts, curve "arc", along (another element, or "" to stop following one),
    /// stations (drawn tick spacing; 0 for none), jogged ("projected", the default, or
    /// "developed"), limitEnds): they replace what it had, measured in the model's own units.
    /// The result must keep an actual line.</summary>
    public static void Set(
        IModelView m, IServices? services, JsonObject attrs, JsonObject a, bool create)
    {
        List<Vec2>? pts = null;
        if (a["pts"] is JsonArray pa)
        {
            pts = Clean(pa.Select(n => n is JsonArray na && na.Count >= 2 && Json.Number(na[0]) is { } x2 && Json.Number(na[1]) is { } y2
                ? new Vec2(x2, y2) : throw new CommandException("A section's points are [[x, y], …].")));
        }
        else if (a["start"] != null || a["end"] != null || create)
        {
            // A start or end not given in this change is taken from what the attrs already hold,
            // so one end can be moved alone.
            var s = a["start"] ?? attrs["start"];
            var e = a["end"] ?? attrs["end"];
            if (s is JsonArray && e is JsonArray)
                pts = Clean([Args.PointOf(s), Args.PointOf(e)]);
            else if (create && a["along"] == null)
                throw new CommandException("A section needs its line: start and end, or pts.");
        }
        if (a.ContainsKey("curve"))
        {
            // Any value other than "arc", including null, clears the curve.
            if ((string?)a["curve"] == ArcCurve) attrs["curve"] = ArcCurve;
            else attrs.Remove("curve");
        }
        if (a.ContainsKey("along"))
        {
            // What the section runs along next: a road (its centreline), a wall, a beam
            // already made, or a line the designer draws themselves — anything that names a
            // path in plan (a road's coordinate chain, a wall's or beam's start and end);
            // "" stops following.
            if ((string?)a["along"] is { Length: > 0 } named)
            {
                var host = m.Get(named) ?? throw new CommandException("There is no such element to follow.");
                var path = PathOfElement(m, services, host)
                    ?? throw new CommandException($"A section cannot follow {host.Name}: it has no line in plan " +
                        "(a road, a wall, a beam, a drafted line or polyline can be followed).");
                attrs["along"] = named;
                // Following an element replaces the line with the element's, so an arc declared
                // earlier no longer applies.
                attrs.Remove("curve");
                pts = Clean(path.Points);
            }
            else attrs.Remove("along");
        }
        if (a.ContainsKey(JoggedKey))
        {
            var v = (string?)a[JoggedKey];
            if (v != null && v != ProjectedMode && v != DevelopedMode)
                throw new CommandException($"A jogged section is drawn \"{ProjectedMode}\" or \"{DevelopedMode}\".");
            // Projected is the default, so it is stored by removing the key; only "developed" is
            // written.
            if (v == DevelopedMode) attrs[JoggedKey] = v; else attrs.Remove(JoggedKey);
        }
        if (a.ContainsKey(LimitEndsKey))
        {
            // Anything but a JSON true, including false, a string or null, clears the flag.
            if (a[LimitEndsKey] is JsonValue jv && jv.TryGetValue<bool>(out var lv) && lv)
                attrs[LimitEndsKey] = true;
            else attrs.Remove(LimitEndsKey);
        }
        if (a.ContainsKey("stations"))
        {
            // Zero is kept and means no ticks; a negative or a non-numeric value removes the
            // spacing, which means no ticks unless the section follows an element.
            if (Json.Number(a["stations"]) is { } v && v >= 0) attrs["stations"] = v;
            else attrs.Remove("stations");
        }
        if (pts != null)
        {
            if (pts.Count < 2) throw new CommandException("A section needs two different points.");
            // This runs after curve and along are applied, so the check sees the curve state this
            // change leaves behind.
            if (attrs["curve"] != null && pts.Count != 3)
                throw new CommandException("A curved section goes through three points: its start, a point on the arc, its end.");
            attrs["pts"] = PointsJson(pts);
            // The endpoints also as start and end, for what reads the line by them.
            attrs["start"] = new JsonArray((JsonNode)Math.Round(pts[0].X, 6), Math.Round(pts[0].Y, 6));
            attrs["end"] = new JsonArray((JsonNode)Math.Round(pts[^1].X, 6), Math.Round(pts[^1].Y, 6));
        }
        // This holds even when no points were given, so a change can never leave a section without
        // a line.
        if (attrs["start"] == null || attrs["end"] == null)
            throw new CommandException("A section needs its line.");
    }

    /// <summary>The view turned end for end: its pts reversed (an arc's start and end
    /// exchanged, the point on the arc kept), its start and end exchanged, and its heads
    /// exchanged.</summary>
    public static Entity Flipped(Entity view)
    {
        // The points are cloned the way the attrs already hold them, so nothing but their
        // order changes.
        var attrs = view.CloneAttrs();
        if (attrs["pts"] is JsonArray pa)
        {
            var rev = pa.Select(n => n?.DeepClone()).ToList();
            // The middle point of an arc stays in the middle; swapping its ends reverses the arc's
            // direction.
            if (IsArc(view) && rev.Count == 3) (rev[0], rev[2]) = (rev[2], rev[0]);
            else rev.Reverse();
            attrs["pts"] = new JsonArray([.. rev]);
        }
        if (attrs["start"] is JsonArray s && attrs["end"] is JsonArray e)
            (attrs["start"], attrs["end"]) = (e.DeepClone(), s.DeepClone());
        // The heads exchange ends: A's at B, B's at A. A missing head stays missing at its
        // new end.
        var ha = attrs["headA"]?.DeepClone();
        var hb = attrs["headB"]?.DeepClone();
        // Both are removed first so that a head present at only one end does not stay behind at
        // that end.
        attrs.Remove("headA"); attrs.Remove("headB");
        if (hb != null) attrs["headA"] = hb;
        if (ha != null) attrs["headB"] = ha;
        return view.With(attrs: attrs);
    }

    /// <summary>The spacing of a section's tick marks: the declared one where it is
    /// positive, else for a section along an element a tenth of the scale (at least 1),
    /// and null where there are none.</summary>
    public static double? Stations(Entity view, double scale)
        => view.NumOrNull("stations") is { } given ? given > 0 ? given : null
            : Along(view) == null ? null
            : Math.Max(1.0, scale / 10);

    /// <summary>A station the way a roadway's station system reads it: whole thousands,
    /// then a plus, then the rest in three digits — <c>12+450</c>; a negative one takes a
    /// minus sign.</summary>
    public static string Station(double s)
    {
        // A negative station is formatted from its absolute value and only the sign is prefixed,
        // so −1250 reads −1+250 rather than a negative remainder.
        var sign = s < 0 ? "−" : "";
        s = Math.Abs(s);
        // The small nudge keeps a value like 2999.9999999 from dividing to just under 3 and
        // flooring to 2; 12450 gives whole 12 and rest 450.
        var whole = (int)Math.Floor(s / 1000.0 + 1e-9);
        var rest = s - whole * 1000;
        // A remainder within 1e-6 of a whole number is padded to three digits (450 → "450", 5 →
        // "005"); otherwise up to two decimals are kept, so 5.25 reads "005.25".
        var restText = Math.Abs(rest - Math.Round(rest)) < 1e-6
            ? ((int)Math.Round(rest)).ToString("000", System.Globalization.CultureInfo.InvariantCulture)
            : rest.ToString("000.##", System.Globalization.CultureInfo.InvariantCulture);
        return $"{sign}{whole}+{restText}";
    }

    /// <summary>A piece of a section's path: its two ends in plan, its length, and the
    /// station along the path where it begins.</summary>
    public sealed record Piece(Vec2 A, Vec2 B, double Length, double Station);
}
