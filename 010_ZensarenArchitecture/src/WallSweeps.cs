using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// An extrusion run along a wall: a rail, a coping, a board fixed against its
/// face (<c>mode</c>: "add", a <c>MOLDING</c> exported as a covering) or a
/// reveal cut into it (<c>mode</c>: "cut", a <c>RECESS</c>). It is related to
/// its wall as a void, and its section is a profile.
/// </summary>
public static class WallSweeps
{
    public const string Class = "ZensarenWallSweep";

    public static readonly string[] Modes = { "add", "cut" };
    public static readonly string[] Sides = { "left", "right" };
    public static readonly string[] ReturnModes = { "none", "start", "end", "both" };

    /// <summary>
    /// The fields a sweep takes from its wall type; one that a change sets apart
    /// from the type becomes the element's own.
    /// </summary>
    public static readonly string[] Inherited =
    {
        "mode", "side", "height", "fromTop", "offset", "gaps", "flip", "setbackStart",
        "setbackEnd", "returns", "returnsAtOpenings", "material", "profileId", "profile",
        "start", "end",
    };

    /// <summary>
    /// The key a field is marked own under: <c>profileId</c> counts as
    /// <c>profile</c>.
    /// </summary>
    public static string OwnKey(string field) =>
        field == "profileId" ? "profile" : field;

    /// <summary>What this element's own choices are, as stored.</summary>
    public static HashSet<string> OwnOf(JsonObject attrs)
    {
        // Entries of "own" that are not strings are dropped.
        return attrs["own"] is JsonArray own
            ? new HashSet<string>(own.Select(x => (string?)x).OfType<string>())
            : new HashSet<string>();
    }

    /// <summary>
    /// A sweep added to a wall: its profile, its side (given, or the side a
    /// picked point lies on), its height (given, from the point's z, or a
    /// default), its options and, when it is added rather than cut, its material.
    /// </summary>
    static Entity Add(IEdit ctx, Entity wall, string mode, ProfileShape shape, string profileId, JsonObject a)
    {
        var attrs = new JsonObject
        {
            ["mode"] = mode,
        };
        Profiles.Assign(attrs, shape, profileId);
        // A point along the wall's run (with the height it is at): the sweep runs
        // on the side that point is seen from, which is how a sweep is drawn.
        var p = a["point"] as JsonArray;
        // A point needs x and y to choose a side; a third value also gives the height.
        var pt = p is { Count: >= 2 } ? p : null;
        attrs["side"] = (string?)a["side"] is "left" or "right" ? (string)a["side"]! :
            pt != null ? SideOf(wall, Args.PointOf(pt)) :
            "right";
        var fromTop = a["fromTop"] is JsonValue jv && jv.TryGetValue<bool>(out var ft) && ft;
        // An explicit height wins. Otherwise a point's z is measured from the base, or down from
        // the top when fromTop is set: base 0, wall height 3 and z 2.7 give 0.3. Failing both, a
        // recess sits at 1 and a sweep at 0.3.
        var height = Json.Number(a["height"])
            ?? (pt != null && pt.Count >= 3 && Json.Number(pt[2]) is { } at
                ? fromTop ? Base(ctx.Model, wall) + Walls.HeightOf(ctx.Model, wall) - at :
                    at - Base(ctx.Model, wall)
                : mode == "cut" ? 1 : 0.3);
        attrs["height"] = Math.Round(height, 4);
        if (fromTop) attrs["fromTop"] = true;
        ReadOptions(attrs, a);
        if (mode == "add")
            attrs["material"] = (MaterialFrom(ctx, a) ?? DefaultMaterial(ctx)).Id;
        return Make(ctx, wall, attrs);
    }

    /// <summary>
    /// A sweep put on the wall: the export class, the numbered element, the void
    /// relation to its wall and its place in the wall's storey.
    /// </summary>
    internal static Entity Make(IEdit ctx, Entity wall, JsonObject attrs)
    {
        // Any mode but "cut", including a missing one, is made as an added sweep.
        var mode = attrs["mode"]?.ToString() == "cut" ? "cut" : "add";
        SetExport(attrs, mode);
        var name = mode == "cut" ? "Reveal" : "Wall sweep";
        var sweep = new Entity(ctx.NewId(), Class, $"{name} {NextNumber(ctx.Model, name)}", attrs,
            mode == "cut" ? "RECESS" : "MOLDING");
        ctx.Add(sweep);
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", wall.Id, new[] { sweep.Id }));
        var storey = Spatial.StoreyOf(ctx.Model, wall.Id);
        if (storey != null)
            Spatial.Contain(ctx, storey.Id, sweep.Id);
        return sweep;
    }

    /// <summary>The next number after this class' elements of this series are named.</summary>
    internal static int NextNumber(IModelView m, string prefix) =>
        1 + m.OfClass(Class)
            .Where(e => e.Name.StartsWith(prefix + " ", StringComparison.Ordinal))
            .Select(e => int.TryParse(e.Name.AsSpan(prefix.Length + 1), out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// The class the element is exported as: an added sweep as an IfcCovering, a
    /// cut one with no class of its own.
    /// </summary>
    internal static void SetExport(JsonObject attrs, string mode)
    {
        if (mode == "cut")
            attrs.Remove("exportAs");
        else
            attrs["exportAs"] = "IfcCovering";
    }

    /// <summary>
    /// The material an added sweep is made of when none is chosen: the model's
    /// "Plaster", made as a finish if there is none yet.
    /// </summary>
    internal static Entity DefaultMaterial(IEdit ctx)
    {
        var plaster = Materials.Find(ctx.Model, "Plaster");
        if (plaster != null) return plaster;

        // A newly made plaster is marked as a finish and replaced in the model; one found already
        // is returned unchanged.
        var made = Materials.Ensure(ctx, "Plaster", "#e8e2d6");
        var attrs = made.CloneAttrs();
        attrs["category"] = "Finish";
        var material = made.With(null, attrs);
        ctx.Replace(material);
        return material;
    }

    /// <summary>The wall the sweep is hosted in.</summary>
    public static Entity? HostOf(IModelView m, Entity sweep)
    {
        var wall = m.RelatingOf(sweep.Id, "IfcRelVoidsElement");
        // Only a wall host counts; a void relation to anything else gives null.
        return wall != null && wall.Class == "IfcWall" ? wall : null;
    }

    /// <summary>-1 on the wall's right side, 1 on its left.</summary>
    internal static int Side(Entity s) => s.Str("side") == "right" ? -1 : 1;

    /// <summary>The wall's base level.</summary>
    internal static double Base(IModelView m, Entity wall) => Spatial.Base(m, wall);

    /// <summary>
    /// Which side of the wall a point lies on: "left" or "right", seen along the
    /// wall's own axis. On an arc the point is clamped to the arc, so a point
    /// anywhere along the wall gives its side.
    /// </summary>
    internal static string SideOf(Entity wall, Vec2 p)
    {
        var a = PathCurve.Of(wall);
        Vec2 d;
        double n;
        if (a.IsArc)
        {
            // Clamping keeps the foot point on the arc, so a point beyond either end measures
            // against that end's tangent.
            var s = System.Math.Clamp(a.Project(p), 0, a.Length);
            d = p - a.PointAt(s);
            var t = a.TangentAt(s);
            n = Vec2.Dot(d, t.Perp);
        }
        else
        {
            var s = Walls.Start(wall);
            d = p - s;
            var tan = (Walls.End(wall) - s).Normalized();
            n = Vec2.Dot(d, tan.Perp);
        }
        // A point exactly on the axis counts as left.
        return n < 0 ? "right" : "left";
    }

    /// <summary>The level a sweep runs at: its height over the wall's base, or under its top.</summary>
    public static double Level(IModelView m, Entity sweep, Entity wall)
    {
        var height = sweep.Num("height", 0);
        return Base(m, wall) + (sweep.Bool("fromTop") ? Walls.HeightOf(m, wall) - height : height);
    }

    /// <summary>
    /// The profile's corners as they lie across its run: X out from the wall,
    /// Y up the wall. A recess cuts into the wall, so its outline is mirrored;
    /// <c>flip</c> hangs the profile upside down. <c>offset</c> moves the
    /// outline across the run.
    /// </summary>
    static List<Vec2> Across(Entity sweep, ProfileShape shape)
    {
        var cut = sweep.Str("mode") == "cut";
        var off = sweep.Num("offset", 0);
        var flip = sweep.Bool("flip");
        return shape.Outline().Select(q => new Vec2(
            (cut ? -q.X : q.X) + off,
            flip ? -q.Y : q.Y)).ToList();
    }

    /// <summary>
    /// The wall face a sweep stands on, across the wall: the lowest edge of the
    /// wall's section on the right side, the highest on the left.
    /// </summary>
    internal static double FaceY(IModelView m, Entity wall, int side)
    {
        var bands = Walls.Section(m, wall);
        // The right side (side <= 0) stands on the section's lowest edge and the left on its
        // highest, matching Side's -1 and 1.
        return side <= 0 ? bands.Min(b => b.From) : bands.Max(b => b.To);
    }

    /// <summary>
    /// Where a sweep begins and ends as lengths along its wall, the normals of
    /// the end planes where it meets a partner's sweep, and whether each end is
    /// free (no join, no partner and no limit set).
    /// </summary>
    public sealed record Reach(double S0, double S1, Vec2? N0, Vec2? N1, bool Free0, bool Free1);

    /// <summary>
    /// The reach of a sweep on its wall: the wall's ends as its joins cut them at
    /// the sweep's face, mitred to a partner's sweep where one meets it, and held
    /// within the sweep's own start and end.
    /// </summary>
    public static Reach? ReachOf(Entity sweep, Entity wall, IModelView m, IServices? services, List<string> problems)
    {
        // With no profile there is no reach, and Runs reports the problem.
        if (Profiles.Of(m, sweep) == null) return null;
        var side = Side(sweep);
        var y = FaceY(m, wall, side);
        var bands = Walls.Section(m, wall);
        var yMin = bands.Min(b => b.From);
        var yMax = bands.Max(b => b.To);

        // Interpolates the end cut linearly across the wall's section, from cut.Right at the
        // lowest edge (yMin) to cut.Left at the highest (yMax). For example, with yMin -0.1, yMax
        // 0.1, Right 0.2 and Left 0, a face at y 0 gets 0.1. A section of no thickness would
        // divide by zero, so it takes cut.Right.
        double At(EndCut cut, double across) =>
            yMax - yMin < 1e-12 ? cut.Right : cut.Right + (cut.Left - cut.Right) * (across - yMin) / (yMax - yMin);

        var paths = services?.Get<IPathElements>();
        var joined = paths != null
            ? Joins.EndsOf(m, wall, paths, problems)
            : new (Vec2, EndCut)?[2];
        var ends = Joins.WithOwnEnds(joined, wall, Walls.Frame(wall, m));
        var curve = PathCurve.Of(wall);
        var start = Walls.Start(wall);
        var dir = (Walls.End(wall) - start).Normalized();
        var left = dir.Perp;

        double s0, s1;
        if (curve.IsArc)
        {
            var (at0, at1) = curve.Ends(ends[0], ends[1], yMin, yMax);
            s0 = at0(y);
            s1 = at1(y);
        }
        else
        {
            // The end cut pushes the start back and the end forward along the run, so a sweep on a
            // joined face reaches as far as that face does. An end with no join falls back to the
            // wall's own length, 0 or curve.Length.
            s0 = ends[0] is { } a ? Vec2.Dot(a.Item1 - start, dir) - At(a.Item2, y) : 0;
            s1 = ends[1] is { } b ? Vec2.Dot(b.Item1 - start, dir) + At(b.Item2, y) : curve.Length;
        }

        Vec2? n0 = null;
        Vec2? n1 = null;
        var level = Level(m, sweep, wall);
        if (!curve.IsArc && paths != null)
        {
            // A partner's mitre is looked for only where no explicit start or end is set; an
            // explicit limit wins and needs no mitre.
            if (sweep.NumOrNull("start") == null
                && Partner(m, sweep, wall, 0, paths, start, dir, left, y, side, level) is { } p0)
            {
                s0 = Vec2.Dot(p0.Point - start, dir);
                // The partner's face normal is turned by this sweep's side, so the end plane faces
                // the same way whichever face the sweep runs on.
                n0 = p0.Normal * side;
            }
            if (sweep.NumOrNull("end") == null
                && Partner(m, sweep, wall, 1, paths, start, dir, left, y, side, level) is { } p1)
            {
                s1 = Vec2.Dot(p1.Point - start, dir);
                n1 = p1.Normal * side;
            }
        }

        // These are kept before the start and end limits apply. An end counts as free only while a
        // limit has not moved it; a clamped end stops short of the wall's end and so gets no
        // return.
        var joinedS0 = s0;
        var joinedS1 = s1;
        if (sweep.NumOrNull("start") is { } from)
        {
            s0 = Math.Max(s0, from);
            n0 = null;
        }
        if (sweep.NumOrNull("end") is { } to)
        {
            s1 = Math.Min(s1, to);
            n1 = null;
        }
        // An end is free only with no wall join, no partner mitre and no limit moving it. Only a
        // free end may take a return.
        return new Reach(s0, s1, n0, n1,
            !joined[0].HasValue && n0 == null && Math.Abs(s0 - joinedS0) < 1e-9,
            !joined[1].HasValue && n1 == null && Math.Abs(s1 - joinedS1) < 1e-9);
    }

    /// <summary>
    /// The ends a returns setting adds the return at, as far as the settings are
    /// concerned: no returns on a void, and none at all for a sweep whose
    /// profile's outline goes past the wall's face into the wall.
    /// </summary>
    static (bool Start, bool End) Returns(Entity sweep, ProfileShape shape)
    {
        if (sweep.Str("mode") == "cut") return (false, false);
        // An outline that goes into the wall has nothing to hold a return.
        if (Across(sweep, shape).Min(q => q.X) < -1e-6) return (false, false);
        // With no returns setting, both ends take returns.
        var returns = sweep.Str("returns") ?? "both";
        bool start = returns is "start" or "both", end = returns is "end" or "both";
        return (start, end);
    }

    /// <summary>
    /// Whether a point lies inside some other straight wall of the model, within
    /// the height band from <paramref name="z0"/> to <paramref name="z1"/>: a
    /// return there would run into that wall.
    /// </summary>
    static bool AgainstWall(IModelView m, Entity wall, Vec2 p, double z0, double z1)
    {
        foreach (var other in m.OfClass("IfcWall"))
            if (other.Id != wall.Id)
            {
                var arc = PathCurve.Of(other);
                if (arc.IsArc) continue;
                var s0 = Walls.Start(other);
                var d = Walls.End(other) - s0;
                var len = d.Length;
                // A wall of no length has no direction to measure along and is skipped.
                if (len < 1e-6) continue;
                var tan = d * (1 / len);
                var along = Vec2.Dot(p - s0, tan);
                var across = Vec2.Dot(p - s0, tan.Perp);
                if (along < 0 || along > len) continue;
                var bands = Walls.Section(m, other);
                if (across < bands.Min(b => b.From) || across > bands.Max(b => b.To)) continue;
                var base0 = Base(m, other);
                // The other wall blocks only where its height band overlaps the return's band by
                // more than the tolerance; merely touching does not count.
                if (base0 < z1 - 1e-6 && base0 + Walls.HeightOf(m, other) > z0 + 1e-6)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// The straight runs a sweep is cut into along its wall: its reach less the
    /// setbacks, broken at the openings its band crosses (unless gaps are off).
    /// Free ends get returns where the settings allow and no other wall stands.
    /// </summary>
    public static List<Run> Runs(Entity sweep, Entity wall, IModelView m, IServices? services, List<string> problems)
    {
        var runs = new List<Run>();
        var shape = Profiles.Of(m, sweep);
        var reach = shape != null ? ReachOf(sweep, wall, m, services, problems) : null;
        if (shape == null || reach == null) { problems.Add("The sweep has no profile."); return runs; }
        var side = Side(sweep);
        var y = FaceY(m, wall, side);

        var arc = PathCurve.Of(wall);
        var start = Walls.Start(wall);
        var wallTan = (Walls.End(wall) - start).Normalized();
        var normal = wallTan.Perp;

        var s0 = reach.S0;
        var s1 = reach.S1;
        var n0 = reach.N0;
        var n1 = reach.N1;

        var (returnStart, returnEnd) = Returns(sweep, shape);
        var returnAtStart = returnStart && reach.Free0;
        var returnAtEnd = returnEnd && reach.Free1;
        if ((returnAtStart || returnAtEnd) && !arc.IsArc)
        {
            // No return where another wall stands just past the end.
            var profile = Across(sweep, shape);
            var runLevel = Level(m, sweep, wall);
            var z0 = runLevel + profile.Min(q => q.Y);
            var z1 = runLevel + profile.Max(q => q.Y);
            // The test point lies 0.01 past the run's end on the sweep's face, where a return
            // would stand.
            if (returnAtStart && AgainstWall(m, wall, start + wallTan * (s0 - 0.01) + normal * y, z0, z1))
                returnAtStart = false;
            if (returnAtEnd && AgainstWall(m, wall, start + wallTan * (s1 + 0.01) + normal * y, z0, z1))
                returnAtEnd = false;
        }

        var setbackStart = sweep.Num("setbackStart", 0);
        // A setback leaves the end off any join, so the mitre normal and the return there are
        // dropped.
        if (setbackStart > 0)
        {
            s0 += setbackStart;
            n0 = null;
            returnAtStart = false;
        }
        var setbackEnd = sweep.Num("setbackEnd", 0);
        if (setbackEnd > 0)
        {
            s1 -= setbackEnd;
            n1 = null;
            returnAtEnd = false;
        }
        // Under 5 mm of run, after setbacks, is treated as nothing left.
        if (s1 - s0 < 0.005)
        {
            problems.Add("The sweep has no length left on its wall.");
            return runs;
        }

        var level = Level(m, sweep, wall);
        var gaps = new List<(double A, double B)>();
        // Gaps are on unless "gaps" holds a JSON false; a missing or non-boolean value leaves them
        // on.
        var gapsOn = sweep.Attrs["gaps"] is not JsonValue jg || !jg.TryGetValue<bool>(out var gv) || gv;
        if (gapsOn)
        {
            var across = Across(sweep, shape);
            // The profile's band is taken relative to the wall's base, the frame the openings'
            // sill and height are compared in. Only openings overlapping that band break the run.
            var faceLow = level + across.Min(q => q.Y) - Base(m, wall);
            var faceHigh = level + across.Max(q => q.Y) - Base(m, wall);
            foreach (var opening in Openings.PlacedOn(m, wall.Id))
                if (opening.Sill < faceHigh - 1e-6 && opening.Sill + opening.Height > faceLow + 1e-6)
                    gaps.Add((opening.Along - opening.Width / 2, opening.Along + opening.Width / 2));
        }
        // The runs between the openings.
        var halves = new List<(double A, double B)>();
        // A sweep along the run cuts the openings out in order. For example, s0 0, s1 5 and a gap
        // from 1 to 2 give pieces 0–1 and 2–5. Overlapping gaps merge through the Max, and pieces
        // under 5 mm are dropped.
        var at = s0;
        foreach (var g in gaps.OrderBy(g => g.A))
        {
            if (g.B <= at || g.A >= s1) continue;
            if (g.A - at > 0.005) halves.Add((at, Math.Min(g.A, s1)));
            at = Math.Max(at, g.B);
        }
        if (s1 - at > 0.005) halves.Add((at, s1));
        var wantReturns = sweep.Bool("returnsAtOpenings") && sweep.Str("mode") != "cut";
        foreach (var (hs0, hs1) in halves)
        {
            var line = arc.IsArc
                ? arc.Line(hs0, hs1, y)
                : new List<Vec2>
                {
                    start + wallTan * hs0 + normal * y,
                    start + wallTan * hs1 + normal * y,
                };
            // Only a piece touching the run's own ends keeps that end's mitre normal and return.
            // Ends made by openings take returnsAtOpenings instead, which a recess never gets.
            bool atTheStart = Math.Abs(hs0 - s0) < 1e-9, atTheEnd = Math.Abs(hs1 - s1) < 1e-9;
            runs.Add(new Run(line, hs0, hs1, atTheStart ? n0 : null, atTheEnd ? n1 : null,
                atTheStart ? returnAtStart : wantReturns, atTheEnd ? returnAtEnd : wantReturns));
        }
        return runs;
    }

    /// <summary>
    /// Where a run's end meets the sweep of a wall mitred to this one at that
    /// end: a sweep of the same mode, offset, profile, level and flip on the
    /// joined straight wall. Gives the point where the two sweeps' faces meet and
    /// the joined sweep's face normal, if the two turn the same way there.
    /// </summary>
    static (Vec2 Point, Vec2 Normal)? Partner(IModelView m, Entity sweep, Entity wall, int end,
        IPathElements paths, Vec2 start, Vec2 dir, Vec2 left, double yFace, int side, double level)
    {
        var shape = Profiles.Of(m, sweep);
        if (shape == null) return null;
        var drawing = shape.ToJson();
        string? note = null;

        foreach (var relation in Joins.Of(m, wall.Id))
        {
            var join = Joins.Compute(m, relation, paths, out note);
            if (join is not { Style: JoinStyle.Mitre }) continue;
            // Which end of this wall the join is at.
            var own = relation.Relating == wall.Id ? join.A : join.B;
            int theirEnd = own.Connection switch { Connection.AtStart => 0, Connection.AtEnd => 1, _ => -1 };
            if (theirEnd != end) continue;

            var other = m.Get(Joins.Other(relation, wall.Id));
            if (other == null || other.Class != "IfcWall" || PathCurve.Of(other).IsArc) continue;
            var s0 = Walls.Start(other);
            var e0 = Walls.End(other);
            var tan = (e0 - s0).Normalized();
            // Parallel walls have no crossing; skipping them also keeps the division below from
            // being by zero.
            if (Math.Abs(Vec2.Cross(dir, tan)) < 1e-6) continue;

            foreach (var candidate in m.RelatedOf(other.Id, "IfcRelVoidsElement"))
            {
                if (candidate.Class != Class || candidate.Id == sweep.Id
                    || candidate.Str("mode") != sweep.Str("mode")
                    || Math.Abs(candidate.Num("offset", 0) - sweep.Num("offset", 0)) > 1e-6) continue;

                var otherShape = Profiles.Of(m, candidate);
                if (otherShape == null) continue;
                var otherDrawing = otherShape.ToJson();
                if (!JsonNode.DeepEquals(otherDrawing["points"], drawing["points"])
                    || !JsonNode.DeepEquals(otherDrawing["insertion"], drawing["insertion"])) continue;
                if (Math.Abs(Level(m, candidate, other) - level) > 1e-4) continue;
                if (candidate.Bool("flip") != sweep.Bool("flip")) continue;

                var otherSide = Side(candidate);

                // Where this run's face line crosses the other wall's face the
                // other sweep stands on.
                var otherFace = FaceY(m, other, otherSide);
                var otherPoint = s0 + tan.Perp * otherFace;
                var point = start + left * yFace;
                // Intersects this face line (point + dir·t) with the other sweep's face line
                // through otherPoint along tan.
                var t = Vec2.Cross(otherPoint - point, tan) / Vec2.Cross(dir, tan);
                var meeting = point + dir * t;

                // The meeting point has to be near this wall's own end.
                var ownEnd = end == 0 ? Walls.Start(wall) : Walls.End(wall);
                // A crossing farther than twice the two face offsets plus 0.5 from this wall's end
                // belongs to some other corner and is ignored.
                var radius = Math.Abs(yFace) + Math.Abs(otherFace) + 0.5;
                if ((meeting - ownEnd).Length > 2 * radius) continue;

                // Both sweeps have to turn the same way at the corner.
                var leftNormal = left * side;
                var pullOff = tan.Perp * otherSide;
                // This points from the meeting toward the farther end of the other wall, that is,
                // along the run of the other sweep away from the corner.
                var across = (((s0 - meeting).Length > (e0 - meeting).Length
                        ? s0 : e0) - meeting).Normalized();
                var dir2 = end == 1 ? dir : -dir;
                // Near-perpendicular dot products (under 0.1) give no reliable turn, so such a
                // corner is skipped, as are corners where the two sweeps turn opposite ways.
                if (Math.Abs(Vec2.Dot(leftNormal, across)) < 0.1) continue;
                if (Math.Abs(Vec2.Dot(pullOff, -dir2)) < 0.1) continue;
                if (Math.Sign(Vec2.Dot(leftNormal, across)) != Math.Sign(Vec2.Dot(pullOff, -dir2))) continue;

                return (meeting, pullOff);
            }
        }
        return null;
    }

    /// <summary>
    /// The sweep's bodies: one per run of the wall, each the profile's outline
    /// swept along the run and skinned into a closed solid.
    /// </summary>
    public static List<Solid> Bodies(Entity sweep, IModelView m, IServices? services,
        List<string> problems, out List<Run> runs)
    {
        runs = new List<Run>();
        var bodies = new List<Solid>();
        var wall = HostOf(m, sweep);
        if (wall == null) { problems.Add("The sweep's wall is gone."); return bodies; }
        var shape = Profiles.Of(m, sweep);
        if (shape == null) { problems.Add("The sweep has no profile."); return bodies; }
        runs = Runs(sweep, wall, m, services, problems);
        var side = Side(sweep);
        // The profile across the run, on the sweep's side.
        var across = Across(sweep, shape).Select(q => new Vec2(q.X * side, q.Y)).ToList();
        var level = Level(m, sweep, wall);
        var kind = sweep.Str("mode") == "cut" ? "reveal" : "sweep";
        foreach (var run in runs)
        {
            // A run's end with a return is cut square to the run.
            var tan0 = (run.Line[1] - run.Line[0]).Normalized();
            var line = run.Line;
            var last = line[^1];
            var tan1 = (last - line[^2]).Normalized();
            // A return end is cut square to the run, facing outward along it and turned by the
            // side, in place of any mitre normal.
            var n0 = run.ReturnAtStart ? -tan0 * side : run.StartNormal;
            var n1 = run.ReturnAtEnd ? tan1 * side : run.EndNormal;
            var rings = ProfileSweeps.Rings(run.Line, across, level, n0, n1);
            // A run the sweep helper cannot build rings for adds no body.
            if (rings == null) continue;
            // A return closes the end back onto the wall's face.
            if (run.ReturnAtStart) rings.Insert(0, rings[0].Select((v, k) => v - (tan0.Perp * across[k].X).At(0)).ToArray());
            if (run.ReturnAtEnd) rings.Add(rings[^1].Select((v, k) => v - (tan1.Perp * across[k].X).At(0)).ToArray());
            bodies.Add(ProfileSweeps.Solid(rings, kind));
        }
        return bodies;
    }

    /// <summary>The geometry: the bodies, the plan, and the diagnostics.</summary>
    public static ElementGeometry? Geometry(Entity sweep, IModelView m, IServices? services)
    {
        var problems = new List<string>();
        var bodies = Bodies(sweep, m, services, problems, out var runs);
        var plan = runs.Select(r => new PlanItem("hit", false, r.Line, 0, 2)).ToList();
        var points = runs.SelectMany(r => new[] { r.Line[0], r.Line[^1] }).ToList();
        if (sweep.Str("mode") == "cut")
        {
            // A reveal shows no body of its own, only its edges.
            var cover = new List<IReadOnlyList<Vec3>>();
            if (HostOf(m, sweep) is { } wall && Profiles.Of(m, sweep) is { } shape)
            {
                var side = Side(sweep);
                var across = Across(sweep, shape).Select(q => new Vec2(q.X * side, q.Y)).ToList();
                foreach (var run in runs)
                {
                    var rings = ProfileSweeps.Rings(run.Line, across, Level(m, sweep, wall),
                        run.StartNormal, run.EndNormal);
                    if (rings == null) continue;
                    // Both end rings, closed, and each corner of the profile along the run.
                    cover.Add([.. rings[0], rings[0][0]]);
                    cover.Add([.. rings[^1], rings[^1][0]]);
                    for (int k = 0; k < across.Count; k++)
                        cover.Add(rings.Select(r => r[k]).ToList());
                }
            }
            // A reveal gives no parts; its solid is cut from the wall by the geometry filter.
            return new ElementGeometry(
                Array.Empty<GeometryPart>(), plan, points,
                problems.Count > 0 ? problems : null, null, cover, "#6b5d4a", null);
        }

        var material = sweep.Str("material");
        return new ElementGeometry(
            bodies.Count == 0 ? Array.Empty<GeometryPart>() : new[]
            {
                new GeometryPart("Sweep", Materials.ColorOf(m, material),
                    Openings.Combine(bodies, "sweep"), material, "sweep"),
            },
            plan, points,
            problems.Count > 0 ? problems : null, null, null, null, null);
    }

    /// <summary>The length platform computes for a sweep: the plan runs' total.</summary>
    public static double LengthOf(ElementGeometry? g) =>
        g?.Plan?.Where(p => p.Kind == "hit").Sum(p => p.Points.Zip(p.Points.Skip(1), (a, b) => (b - a).Length).Sum()) ?? 0;

    /// <summary>
    /// The quantities of a sweep: its length, its pieces, its profile's area and
    /// its volume (for a reveal, what it takes out of the wall).
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity sweep, ElementGeometry g, IModelView m)
    {
        if (g?.Plan == null) yield break;
        var length = LengthOf(g);
        var area = Profiles.Of(m, sweep)?.Area ?? 0;
        var pieces = g.Plan.Count(p => p.Kind == "hit");
        var cut = sweep.Str("mode") == "cut";
        // A reveal has no parts to measure, so its volume is the profile area times the run
        // length. An added sweep sums its solids.
        var volume = cut ? area * length : g.Parts.Sum(p => Measure.Volume(p.Solid));
        yield return new QuantitySet("Zensaren_WallSweepQuantities", new[]
        {
            new Quantity("Length", length, "LENGTH", "Length"),
            new Quantity("Pieces", pieces, "COUNT", "Pieces"),
            new Quantity("CrossSectionArea", area, "AREA", "Profile area"),
            new Quantity(cut ? "RemovedVolume" : "Volume", volume, "VOLUME",
                cut ? "Volume removed" : "Volume"),
        });
    }

    /// <summary>The body a recess takes out of the host: the sweep's runs.</summary>
    public static Solid? RecessBody(Entity sweep, IModelView m, IServices? services)
    {
        if (sweep.Str("mode") != "cut") return null;
        var bodies = Bodies(sweep, m, services, new(), out _);
        return bodies.Count == 0 ? null : Openings.Combine(bodies, "reveal");
    }

    sealed class SweepUpdate : IElementUpdate
    {
        public void Updated(ICommandContext ctx, Entity before, Entity after)
        {
            // Runs only for sweeps still in the model, and rereads the current entity rather than
            // the one passed in.
            if (after.Class != Class || ctx.Model.Get(after.Id) is not { } current) return;

            var attrs = current.CloneAttrs();
            MarkOwn(attrs, before);

            // What the mark names follows the mode: a recess is a RECESS, a
            // covering a MOLDING; a mode gone back to add gets a material.
            var predefined = current.PredefinedType;
            if (before.Str("mode") != current.Str("mode"))
            {
                var mode = current.Str("mode") == "cut" ? "cut" : "add";
                SetExport(attrs, mode);
                // An added sweep always carries a material; one already set is kept.
                if (mode == "add" && attrs["material"] == null)
                    attrs["material"] = DefaultMaterial(ctx).Id;
                predefined = mode == "cut" ? "RECESS" : "MOLDING";
            }

            // Replaces only when the attributes or the predefined type actually changed.
            if (!JsonNode.DeepEquals(attrs, current.Attrs) || predefined != current.PredefinedType)
                ctx.Replace(new Entity(current.Id, current.Class, current.Name, attrs, predefined));
        }
    }

    /// <summary>
    /// On a sweep that follows a type, marks the inherited fields this change
    /// sets apart from what it was as the element's own.
    /// </summary>
    public static void MarkOwn(JsonObject attrs, Entity before)
    {
        // A sweep not made from a type has no inherited fields to mark.
        if (before.Str("typeSweep") == null) return;
        var own = OwnOf(attrs);
        foreach (var field in Inherited)
            if (!JsonNode.DeepEquals(before.Attrs[field], attrs[field]))
                own.Add(OwnKey(field));
        // An empty list of own fields is removed rather than stored.
        if (own.Count == 0) attrs.Remove("own");
        else attrs["own"] = new JsonArray(own.Order(StringComparer.Ordinal).Select(x => (JsonNode)x).ToArray());
    }

    /// <summary>A JSON boolean, or null when the node holds none.</summary>
    internal static bool? BoolOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// The optional settings a command gives, written into the attributes; a
    /// value that is the default is removed rather than stored.
    /// </summary>
    public static void ReadOptions(JsonObject attrs, JsonObject a)
    {
        if (Json.Number(a["offset"]) is { } offset)
        {
            // Offsets are held within -1 to 1, the range the field declares; zero removes the
            // value.
            if (offset != 0) attrs["offset"] = Math.Clamp(offset, -1, 1);
            else attrs.Remove("offset");
        }
        // Start and end are never stored below 0.
        if (Json.Number(a["start"]) is { } ss) attrs["start"] = Math.Max(0, ss);
        if (Json.Number(a["end"]) is { } se) attrs["end"] = Math.Max(0, se);
        if (BoolOf(a["gaps"]) is { } gaps)
        {
            // Only the non-default false is stored for gaps; true removes the value.
            if (!gaps) attrs["gaps"] = false;
            else attrs.Remove("gaps");
        }
        if (BoolOf(a["flip"]) is { } flip)
        {
            if (flip) attrs["flip"] = true;
            else attrs.Remove("flip");
        }
        // A setback is kept only when positive, and at most 50.
        foreach (var key in new[] { "setbackStart", "setbackEnd" })
            if (Json.Number(a[key]) is { } back)
            {
                if (back > 0) attrs[key] = Math.Min(back, 50);
                else attrs.Remove(key);
            }
        // The returns setting has to name one of the return modes.
        if ((string?)a["returns"] is { } returns)
        {
            // An unknown returns mode fails the command rather than being stored.
            if (!ReturnModes.Contains(returns)) throw new CommandException("Returns are none, start, end or both.");
            attrs["returns"] = returns;
        }
        if (BoolOf(a["returnsAtOpenings"]) is { } atOpenings)
        {
            if (atOpenings) attrs["returnsAtOpenings"] = true;
            else attrs.Remove("returnsAtOpenings");
        }
    }

    /// <summary>What a client names a material as: its referenced id, or just its name.</summary>
    internal static Entity? MaterialFrom(IEdit ctx, JsonObject a)
    {
        // An id must name an existing material; a name is looked up and made if absent.
        if ((string?)a["materialId"] is { Length: > 0 } id)
            return Spatial.Require(ctx.Model, id, "IfcMaterial");
        if ((string?)a["material"] is { Length: > 0 } name)
            return Materials.Find(ctx.Model, name) ?? Materials.Ensure(ctx, name);
        return null;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Wall sweep",
            new[]
            {
                new FieldDescriptor("mode", "Kind (add: a sweep, cut: a reveal)", "choice", null, null, Modes),
                new FieldDescriptor("side", "Face", "choice", null, null, Sides),
                new FieldDescriptor("height", "Height", "length", -50, 50),
                new FieldDescriptor("fromTop", "Height from the wall's top", "bool"),
                new FieldDescriptor("offset", "Offset from the face", "length", -1.0, 1.0),
                new FieldDescriptor("start", "Starts at (along the wall)", "length", 0.0),
                new FieldDescriptor("end", "Ends at (along the wall)", "length", 0.0),
                new FieldDescriptor("gaps", "Stops at openings", "bool"),
                new FieldDescriptor("flip", "Profile upside down", "bool"),
                new FieldDescriptor("setbackStart", "Set back from the start", "length", 0.0, 50.0),
                new FieldDescriptor("setbackEnd", "Set back from the end", "length", 0.0, 50.0),
                new FieldDescriptor("returns", "Returns at free ends", "choice", null, null, ReturnModes),
                new FieldDescriptor("returnsAtOpenings", "Returns at openings", "bool"),
            }, "#c2b8a3", "element"));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        r.Service<IGeometryFilter>(new Cuts());
        r.Service<IElementUpdate>(new SweepUpdate());
        r.Service<IIfcRecesses>(new Recesses());
        r.Service<IHostedPlacement>(new WallSweepPlacement());
        r.Service<IScheduleSource>(new WallSweepSchedule());
        WallSweepTypes.Register(r);

        // Added on a wall (wallIds for several at once), with the profile it is
        // given or one ensured for it (a groove for a recess, a rectangle for a
        // sweep). mode, side (or a picked point), fromTop, offset (-1..1), gaps,
        // start, end, height (0.3 for a sweep, 1 for a recess by default),
        // material (a name or a materialId), setbackStart/setbackEnd (up to 50)
        // and returns (never for a recess).
        r.Command("addWallSweep", "Wall sweep",
            (ctx, a) =>
            {
                var walls = a["wallIds"] is JsonArray list
                    ? list.Select(x => (string?)x).OfType<string>().ToList()
                    : new List<string> { (string?)a["wallId"] ?? throw new CommandException("Which wall?") };
                // An empty wallIds list is refused, which also keeps made[0] below from failing.
                if (walls.Count == 0) throw new CommandException("Select walls first, or pick one.");

                var mode = (string?)a["mode"] == "cut" ? "cut" : "add";
                (ProfileShape, string) shape;
                if (Profiles.FromArgs(ctx, a) is { } given)
                    shape = given;
                else
                {
                    // With no profile given, a groove is ensured for a recess and a rectangle for
                    // a sweep.
                    var profile = Profiles.Ensure(ctx, mode == "cut" ? "groove" : "rectangle", null);
                    shape = (Profiles.Read(profile), profile.Id);
                }

                var made = new JsonArray();
                foreach (var wallId in walls)
                {
                    var wall = Spatial.Require(ctx.Model, wallId, "IfcWall");
                    made.Add(Add(ctx, wall, mode, shape.Item1, shape.Item2, a).Id);
                }
                return new JsonObject { ["id"] = made[0]!.GetValue<string>(), ["ids"] = made };
            });

        // Changes sweeps (ids): a new profile, a material, the other face
        // (side: "flip"); reset drops what they set apart from their type, off
        // takes them off their type.
        r.Command("updateWallSweep", "Change wall sweep", (ctx, a) =>
        {
            var shape = Profiles.FromArgs(ctx, a);
            // Reset and off count only as JSON true; off is checked before reset.
            var reset = a["reset"] is JsonValue jr && jr.TryGetValue<bool>(out var rv) && rv;
            var off = a["off"] is JsonValue jo && jo.TryGetValue<bool>(out var o) && o;

            foreach (var id in Args.Ids(a))
            {
                var sweep = Spatial.Require(ctx.Model, id, Class);
                if (off)
                {
                    // A sweep of the wall's own has no type to be taken off.
                    if (!WallSweepTypes.SwitchOff(ctx, sweep))
                        throw new CommandException($"„{sweep.Name}" + "” is the wall's own: delete it instead.");
                    continue;
                }

                if (reset)
                {
                    // Back to the type's Choices: the element's own choices are
                    // forgotten and the wall's type sweeps rebuilt.
                    if (sweep.Str("typeSweep") == null)
                        throw new CommandException($"„{sweep.Name}" + "” is the wall's own, not its type's.");
                    var cleared = sweep.CloneAttrs();
                    cleared.Remove("own");
                    ctx.Replace(sweep.With(null, cleared));
                    // The wall's type sweeps are rebuilt after the own marks are cleared, so the
                    // element takes the type's values again.
                    if (HostOf(ctx.Model, sweep) is { } onReset) WallSweepTypes.Rebuild(ctx, onReset);
                    continue;
                }

                var attrs = sweep.CloneAttrs();
                if (shape.HasValue) Profiles.Assign(attrs, shape.Value.Item1, shape.Value.Item2);
                if (MaterialFrom(ctx, a) is { } material) attrs["material"] = material.Id;
                // "flip" moves the sweep to the wall's other face.
                if ((string?)a["side"] == "flip")
                    attrs["side"] = Side(sweep) > 0 ? "right" : "left";
                // Marking runs against the stored sweep, so only fields this command changed
                // become own.
                MarkOwn(attrs, sweep);
                ctx.Replace(sweep.With(null, attrs));
            }
            return null;
        });
    }

    /// <summary>Cuts the reveals hosted in a wall out of the wall's bodies.</summary>
    private sealed class Cuts : IGeometryFilter
    {
        /// <summary>
        /// The wall's parts less the bodies of its reveals; null where there is
        /// nothing to cut.
        /// </summary>
        public ElementGeometry Apply(Entity entity, ElementGeometry geometry, IModelView model, IServices services)
        {
            // Returning null leaves the geometry untouched.
            if (entity.Class != "IfcWall" || geometry.Parts.Count == 0) return null;

            var reveals = model.RelatedOf(entity.Id, "IfcRelVoidsElement")
                .Where(x => x.Class == Class && x.Str("mode") == "cut").ToList();
            if (reveals.Count == 0) return null;
            // With cutting of openings turned off, reveals are not cut either.
            if (services.Get<GeometryOptions>() is { CutOpenings: false }) return null;

            var bodies = reveals.SelectMany(r => Bodies(r, model, services, new List<string>(), out _)).ToList();
            if (bodies.Count == 0) return null;

            // Without a boolean service the wall stays uncut and carries a diagnostic.
            if (services.Get<ISolidBooleans>() is not { } booleans)
                return geometry with
                {
                    Diagnostics = [.. geometry.Diagnostics ?? [], "Reveals need the boolean library (manifold), missing here."],
                };

            var parts = new List<GeometryPart>();
            foreach (var part in geometry.Parts)
            {
                // The cutters crossing the part's box, as the openings are.
                var box = Measure.Bounds(part.Solid);
                // Only cutters whose boxes overlap the part's box are used; a part with no box is
                // never cut.
                var crossing = box == null ? new List<Solid>() : bodies.Where(c =>
                {
                    var b = Measure.Bounds(c);
                    return b != null
                        && box.Value.Item1.X <= b.Value.Item2.X && b.Value.Item1.X <= box.Value.Item2.X
                        && box.Value.Item1.Y <= b.Value.Item2.Y && b.Value.Item1.Y <= box.Value.Item2.Y
                        && box.Value.Item1.Z <= b.Value.Item2.Z && b.Value.Item1.Z <= box.Value.Item2.Z;
                }).ToList();
                if (crossing.Count == 0) { parts.Add(part); continue; }

                try
                {
                    // A null result keeps the part as it was. A result of no volume drops the
                    // part, as the reveals took all of it.
                    var cutter = booleans.Difference(part.Solid, crossing, part.Solid.Tag);
                    if (cutter == null)
                        parts.Add(part);
                    else if (Measure.Volume(cutter) > 1e-9)
                        parts.Add(part with { Solid = cutter });
                }
                catch (InvalidOperationException) { parts.Add(part); }
            }
            return geometry with { Parts = parts };
        }
    }

    public sealed record Run(IReadOnlyList<Vec2> Line, double S0, double S1, Vec2? StartNormal, Vec2? EndNormal,
        bool ReturnAtStart = false, bool ReturnAtEnd = false);

    public sealed class Recesses : IIfcRecesses
    {
        public Solid? RecessOf(IModelView model, IServices services, Entity element)
        {
            // A reveal's body is the recess it makes in its wall; an added sweep
            // makes none.
            return element.Class == Class ? RecessBody(element, model, services) : null;
        }
    }
}
