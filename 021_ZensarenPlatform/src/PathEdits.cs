using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Trim, extend, split and offset for an element that runs along an axis: a wall, a beam
/// or a strip footing. Each is one command, and it takes a position and scalars; an
/// element edited as a polyline is handed to the module that cuts it.
/// </summary>
public static class PathEdits
{
    public const double MinLength = 0.05;

    public static void Register(IModuleRegistry r)
    {
        r.Command("element.split", "Split element", (ctx, a) => Split(ctx, a));
        r.Command("element.trimExtend", "Trim or extend element",
            (ctx, a) => TrimExtend(ctx, a));
        r.Command("element.offset", "Offset element", (ctx, a) => Offset(ctx, a));
    }

    // The curve's centre, radius, bearing of its start and the sense it turns in.
    private static (Vec2 C, double R, double A0, int T) Circle(PathCurve c) =>
        (c.Centre, c.Radius, Math.Atan2((c.Start - c.Centre).Y, (c.Start - c.Centre).X),
         c.Rise > 0 ? -1 : +1);

    /// <summary>The plan point at an axis length.</summary>
    public static Vec2 OnAxis(PathCurve c, double s)
    {
        if (!c.IsArc) return c.PointAt(s);
        var (o, R, a0, t) = Circle(c);
        // t is -1 for a positive rise and +1 otherwise, so a positive s moves clockwise for a
        // positive rise. For example, s = πR/2 turns the bearing by a quarter turn.
        double a = a0 + t * s / R;
        return o + new Vec2(Math.Cos(a), Math.Sin(a)) * R;
    }

    /// <summary>
    /// The length along the axis for the nearest point of the curve. An arc goes round
    /// the way it sweeps; a point its chord never reaches is measured from whichever end
    /// is nearer, going off the end it is past.
    /// </summary>
    public static double Along(PathCurve c, Vec2 p)
    {
        if (!c.IsArc) return c.Project(p);
        var (o, R, a0, t) = Circle(c);
        double a = t * (Math.Atan2(p.Y - o.Y, p.X - o.X) - a0);
        // Folds the angle into [0, 2π): for example, -0.5 rad becomes about 5.78 rad, so the sweep
        // test below sees a single turn.
        a -= 2 * Math.PI * Math.Floor(a / (2 * Math.PI));
        double sweep = c.Sweep;
        // The 1e-12 slack keeps a point exactly at the far end inside the sweep rather than
        // sending it round to the start.
        if (a <= sweep + 1e-12) return a * R;
        // For a point outside the sweep, this weighs the angular distance past the end against the
        // distance back before the start. For example, with sweep π/2 and a = 3π/2 at R = 1, both
        // are π/2, and the tie goes to the end.
        double pastEnd = (a - sweep) * R, pastStart = (2 * Math.PI - a) * R;
        return pastEnd <= pastStart ? c.Length + pastEnd : -pastStart;
    }

    /// <summary>
    /// The run between two lengths along the axis: its ends and, for an arc, its rise
    /// through the midpoint. An arc that would close round on itself is refused.
    /// </summary>
    public static (Vec2 Start, Vec2 End, double Rise) Stretch(PathCurve c, double s0, double s1)
    {
        var start = OnAxis(c, s0);
        var A = start;
        var end = OnAxis(c, s1);
        if (!c.IsArc) return (A, end, 0);
        // Refuses once the run comes within 1 mm of a full circumference. At that point the start
        // and end coincide and a rise through the midpoint cannot describe the arc.
        if (s1 - s0 >= 2 * Math.PI * c.Radius - 1e-3)
            throw new CommandException("The curved element would close round on itself.");
        // The rise is fitted through the two ends and the axis midpoint, so a sub-run of an arc
        // keeps the parent's radius and centre.
        return (A, end, PathCurve.RiseThrough(A, end, OnAxis(c, (s0 + s1) / 2)));
    }

    /// <summary>0, 1 or 2 points where the two curves cross, in the plan.</summary>
    public static List<Vec2> Cross(Curve a, Curve b)
    {
        if (!a.IsCircle && !b.IsCircle)
        {
            // A cross product near zero means parallel lines, which never meet or lie on each
            // other; either way they return no crossing.
            double d = Vec2.Cross(a.Dir, b.Dir);
            if (Math.Abs(d) < 1e-9) return [];
            // The parameter along a comes from solving a.P + a.Dir·t = b.P + b.Dir·u with 2D cross
            // products.
            return [a.P + a.Dir * (Vec2.Cross(b.P - a.P, b.Dir) / d)];
        }
        if (a.IsCircle && !b.IsCircle) (a, b) = (b, a);    // line first
        if (!a.IsCircle)
        {
            // f is the foot of the perpendicular from the circle centre onto the line. Dir is
            // normalized by Curve.Line and Curve.Of, so the dot product is a length.
            var f = a.P + a.Dir * Vec2.Dot(b.P - a.P, a.Dir);
            double gap = (f - b.P).Length;
            if (gap > b.R + 1e-9) return [];
            // Max(0, …) absorbs tiny negative values when gap exceeds R by less than the 1e-9
            // tolerance.
            double d = Math.Sqrt(Math.Max(0, b.R * b.R - gap * gap));
            if (d < 1e-9) return [f];          // grazing: one meeting, not two
            return [f - a.Dir * d, f + a.Dir * d];
        }
        var (ca, cb) = (a.P, b.P);
        double dist = (cb - ca).Length;
        // Concentric circles, circles too far apart, and one circle inside the other with no
        // contact all return no crossing.
        if (dist < 1e-9 || dist > a.R + b.R + 1e-9 ||
            dist < Math.Abs(a.R - b.R) - 1e-9) return [];
        var n = (cb - ca) * (1 / dist);
        // The distance from centre a to the chord joining the two crossings, from the law of
        // cosines. For example, R = 5 and 5 with centres 6 apart give 3, and then h = 4.
        double along = (dist * dist + a.R * a.R - b.R * b.R) / (2 * dist);
        double h = Math.Sqrt(Math.Max(0, a.R * a.R - along * along));
        var foot = ca + n * along;
        if (h < 1e-9) return [foot];
        return [foot + n.Perp * h, foot - n.Perp * h];
    }

    /// <summary>The element a path command may edit, or a refusal saying why not.</summary>
    private static Entity Editable(ICommandContext ctx, string id)
    {
        IModelView m = ctx.Model;
        var e = m.Get(id ?? "") ?? throw new CommandException("The element is not in the project.");
        if (ctx.Services.Get<IPathElements>()?.IsPath(e.Class) != true)
            throw new CommandException(
                $"„{e.Name}” has no axis to cut: walls, beams and strip footings do.");
        // A missing start or end still goes through the pin check, so the pin module can word the
        // refusal.
        Pins.RefuseEdit(e, e.Attrs["start"] is not JsonArray || e.Attrs["end"] is not JsonArray);
        // Any hook that handles this element can veto the edit, and its message reaches the user
        // unchanged.
        foreach (var h in Hooks(ctx, e))
            if (h.Refuse(m, e) is { } was) throw new CommandException(was);
        return e;
    }

    /// <summary>Tells every module that follows a split or a trim which pieces the
    /// element became.</summary>
    public static void Follow(ICommandContext ctx, Entity was,
        IReadOnlyList<PathPiece> pieces)
    {
        foreach (var f in ctx.Services.All<ISplitFollower>()) f.Parts(ctx, was, pieces);
    }

    /// <summary>The modules with an idea of how a path combines.</summary>
    private static IEnumerable<IPathPieces> Hooks(ICommandContext ctx, Entity e) =>
        ctx.Services.All<IPathPieces>().Where(h => h.Handles(e));

    /// <summary>
    /// Rounding to nine places keeps stored coordinates stable across repeated edits that reproduce
    /// the same point.
    /// </summary>
    private static JsonArray J(Vec2 p) => [Math.Round(p.X, 9), Math.Round(p.Y, 9)];

    /// <summary>The attributes of a piece between two axis lengths; newStart and newEnd
    /// say which of its ends are new.</summary>
    private static JsonObject PieceAttrs(
        ICommandContext ctx, Entity e, double s0, double s1,
        bool newStart, bool newEnd)
    {
        var c = PathCurve.Of(e);
        var (A, B, rise) = Stretch(c, s0, s1);
        var a = e.CloneAttrs();
        a["start"] = J(A);
        a["end"] = J(B);
        if (Math.Abs(rise) > 1e-9) a["arc"] = Math.Round(rise, 9);
        else a.Remove("arc");
        // An angle measured from the far end is wrong for what is left at the near end;
        // one measured from the near end is wrong for the remainder at the far.
        if (newStart || Math.Abs(s0) > 1e-9) a.Remove("startAngle");
        if (newEnd || Math.Abs(s1 - c.Length) > 1e-9) a.Remove("endAngle");
        // Settings kept for an end do not carry over to an end that is new.
        foreach (var key in EndObjects)
            if (a[key] is JsonObject end)
            {
                if (newStart) end.Remove("start");
                if (newEnd) end.Remove("end");
                // The object is dropped once both ends' settings are gone, so no empty object is
                // left behind.
                if (end.Count == 0) a.Remove(key);
            }
        // Hooks run after the generic edits, so they can override the cleared end settings.
        foreach (var h in Hooks(ctx, e)) h.Piece(ctx.Model, e, a, s0, s1, newStart, newEnd);
        return a;
    }

    /// <summary>The attributes that hold settings for each end.</summary>
    static readonly string[] EndObjects = ["autoJoin", "steelEnds"];

    /// <summary>
    /// The other ends of the relations an element was tied by. The placement command
    /// carries the relationships the copy owes its source — a door copied into the other
    /// wall comes out filling *that* opening — and taking a piece off an
    /// element is the same duty again, for what stays and for what is new, each of which
    /// is the other's origin to whatever wanted it.
    /// </summary>
    public static void CopyRelations(ICommandContext ctx, Entity from, Entity to)
    {
        IModelView m = ctx.Model;
        // Only relations where the source is among the related side are carried. Relations the
        // source is relating are left on the source.
        foreach (var r in m.RelationsOf(from.Id).Where(r => r.Related.Contains(from.Id)).ToList())
        {
            // A type the guide gave nothing to say about could not have been written by
            // the command it duplicated: carried over unread, it would arrive
            // carrying whatever its now-empty record read as.
            switch (r.Class)
            {
                case "IfcRelContainedInSpatialStructure":      // → the same branch
                case "IfcRelDefinesByType":
                    // The copy goes under the same container or type through a new relation of the
                    // same class.
                    ctx.Relate(r.Class, r.Relating, to.Id); break;
                case "IfcRelAssociatesMaterial":
                    var jma = m.Get(r.Relating);
                    if (jma == null) break;
                    if (jma.Class == "IfcMaterialLayerSetUsage")
                    {
                        // The offset is where the material begins: a
                        // finish on the retained part starts at the retained part's near
                        // face, and the two parts do not share that geometry.
                        var set = new Entity(ctx.NewId(), jma.Class, jma.Name,
                            jma.CloneAttrs(), jma.PredefinedType);
                        ctx.Add(set);
                        foreach (var inner in m.RelationsOf(jma.Id)
                                     .Where(x => x.Related.Contains(jma.Id)).ToList())
                            ctx.Relate(inner.Class, inner.Relating, set.Id);
                        ctx.AddRelation(new Relation(ctx.NewId(),
                            "IfcRelAssociatesMaterial", set.Id, [to.Id]));
                    }
                    else
                        // A plain material has no offset: every part has it, which is
                        // what it meant for the one.
                        ctx.AddRelation(new Relation(ctx.NewId(),
                            "IfcRelAssociatesMaterial", jma.Id, [to.Id]));
                    break;
                case "IfcRelAssignsToGroup" or "IfcRelAggregates":
                    var src = ctx.Model.GetRelation(r.Id);
                    // Skips the copy if it is already a member, so running this twice does not
                    // list it twice.
                    if (src == null || src.Related.Contains(to.Id)) break;
                    // The copy is appended to the existing group or aggregate rather than given a
                    // new one, so it stays a member of the same whole.
                    ctx.ReplaceRelation(src with { Related = [.. src.Related, to.Id] });
                    break;
            }
        }
    }

    /// <summary>A new element like the given one, with the relationships it had.</summary>
    public static Entity AddLike(ICommandContext ctx, Entity like, JsonObject attrs)
    {
        // Import and pin markers describe the source record, not a new element.
        attrs.Remove("imported");
        attrs.Remove("ifc");
        attrs.Remove("pinned");                // a copy is movable, even one of a pinned thing
        var e = new Entity(ctx.NewId(), like.Class, like.Name, attrs, like.PredefinedType);
        ctx.Add(e);
        CopyRelations(ctx, like, e);
        // The stored entity is re-read because CopyRelations may have changed the model after Add.
        return ctx.Model.Get(e.Id)!;
    }

    public static readonly string[] Faces = ["axis", "near", "far"];

    /// <summary>Whose end of a join a relationship is named after.</summary>
    private static string? Mine(Relation r, string id) =>
        (string?)r.Attrs?[r.Relating == id ? "relatingConnection" : "relatedConnection"];

    /// <summary>
    /// Where the element a relationship names meets a curve, along it — where that one
    /// actually crosses it, when it does, and otherwise whichever of its ends lies
    /// nearest the curve.
    /// </summary>
    private static double MeetAlong(IModelView m, PathCurve c, Relation r, string id)
    {
        var other = m.Get(Joins.Other(r, id));
        // A join to something without an axis counts as meeting at length 0, which places it at
        // the start.
        if (other == null || other.Attrs["start"] is not JsonArray) return 0;
        var b = PathCurve.Of(other);
        // Where the two axes actually cross, if they do: the place the relationship
        // meets, whatever Along makes of it off the ends (remark 56).
        var hits = new List<Vec2> { b.Start, b.End };
        try { hits.AddRange(Cross(Curve.Of(c), Curve.Of(b))); }
        catch (CommandException) { }
        var at = hits.MinBy(p => c.Distance(p));
        return Along(c, at);
    }

    /// <summary>An element that is edited as a polyline rather than along an axis, with
    /// the module that cuts it.</summary>
    private static (Entity, IPolylinePieces)? Polyline(ICommandContext ctx, JsonObject a)
    {
        var e = ctx.Model.Get((string?)a["id"] ?? "");
        // Only elements that are not path elements but have a polyline module are handed off;
        // everything else goes through the axis checks.
        if (e != null && ctx.Services.Get<IPathElements>()?.IsPath(e.Class) != true &&
            PolylineEdits.Hook(ctx, e) is { } hook)
            return (e, hook);
        return null;
    }

    public static JsonObject Split(ICommandContext ctx, JsonObject a)
    {
        if (Polyline(ctx, a) is { } poly) return PolylineEdits.Split(ctx, a, poly.Item1, poly.Item2);
        IModelView m = ctx.Model;
        var e = Editable(ctx, (string?)a["id"]);
        var c = PathCurve.Of(e);
        double length = c.Length;
        Vec2? pick = Args.TryPoint(a["at"]);
        double s;
        if (a["with"] != null || a["line"] != null || a["arc"] != null)
        {
            // Split where a cutter crosses: the crossing nearest the picked point, or
            // nearest the middle when none was picked.
            var cutter = Boundary(ctx, a, e, "with", null);
            var met = Cross(Curve.Of(c), cutter).Select(p => Along(c, p))
                .Where(x => x > 1e-6 && x < length - 1e-6).ToList();
            if (met.Count == 0)
                throw new CommandException($"That does not cross „{e.Name}”.");
            s = pick is { } at
                ? met.MinBy(x => Math.Abs(x - Along(c, at)))
                : met.MinBy(x => Math.Abs(x - length / 2));
        }
        else
            s = Along(c, pick ?? throw new CommandException("Where? A point on the element."));
        // Both pieces must be at least MinLength long. For example, a 3 m wall can be split only
        // between 0.05 m and 2.95 m.
        if (s < MinLength || s > length - MinLength)
            throw new CommandException(
                $"Split „{e.Name}” at least {1000 * MinLength:0} mm from its ends: each part needs a length.");
        // The joins made at the far part go with it to the new element.
        var moved = Joins.Of(m, e.Id).Where(r => Mine(r, e.Id) switch
        {
            "ATSTART" => false,
            "ATEND" => true,
            _ => MeetAlong(m, c, r, e.Id) > s,
        }).ToList();
        // The first piece keeps the original start and id; the second piece gets the new start.
        var first = PieceAttrs(ctx, e, 0, s, false, true);
        var rest = PieceAttrs(ctx, e, s, length, true, false);
        ctx.Replace(e.With(attrs: first));
        var second = AddLike(ctx, e, rest);
        foreach (var r in moved)
        {
            // The relation is re-read because AddLike may have changed it, and removed relations
            // are skipped.
            var now = ctx.Model.GetRelation(r.Id);
            if (now == null) continue;
            ctx.ReplaceRelation(now with
            {
                Relating = now.Relating == e.Id ? second.Id : now.Relating,
                Related = [.. now.Related.Select(x => x == e.Id ? second.Id : x)],
            });
        }
        foreach (var h in Hooks(ctx, e))
            h.Rehost(ctx, e, [new PathPiece(e.Id, 0, s), new PathPiece(second.Id, s, length)]);
        Follow(ctx, e, [new PathPiece(e.Id, 0, s), new PathPiece(second.Id, s, length)]);
        if (ctx.Services.Get<IPathElements>() is { } pe)
        {
            // The filter keeps joins along the path, not at an end, out of the refresh for the
            // piece that owns them.
            Joins.Refresh(ctx, pe, [e.Id, second.Id],
                r => Mine(r, r.Relating == second.Id || r.Related.Contains(second.Id)
                    ? second.Id : e.Id) != "ATPATH");
            // The two parts meet each other where the cut was.
            try { Joins.Join(ctx, pe, ctx.Model.Get(e.Id)!, ctx.Model.Get(second.Id)!); }
            catch (CommandException) { }
        }
        return new JsonObject
        {
            ["ids"] = new JsonArray(e.Id, second.Id),
            ["at"] = J(OnAxis(c, s)),
        };
    }

    public static JsonObject TrimExtend(ICommandContext ctx, JsonObject a)
    {
        if (Polyline(ctx, a) is { } poly) return PolylineEdits.TrimExtend(ctx, a, poly.Item1, poly.Item2);
        IModelView m = ctx.Model;
        var e = Editable(ctx, (string?)a["id"]);
        var c = PathCurve.Of(e);
        double L = c.Length;
        // 1. The point to keep near — and where the trimmed part ends up.
        Vec2 at = Args.TryPoint(a["at"]) ?? OnAxis(c, L / 2);
        // Clamped so a pick off either end still names that end as the part to keep.
        double kept = Math.Clamp(Along(c, at), 0, L);
        // 2. The boundary: to the wall's faces, to a line, or to an arc.
        var bnd = Boundary(ctx, a, e, "boundary", at);
        // 3. Every meeting of the boundary with the axis, as axis lengths. Nothing to
        // trim to is refused rather than turned into a half the user did not have.
        var met = Cross(Curve.Of(c), bnd).Select(p => Along(c, p)).ToList();
        if (met.Count == 0)
            throw new CommandException(
                $"„{e.Name}” never meets the boundary, carried on as it runs.");
        // 4. What is cut off: from the right end for an extend, away from the kept
        //    part for a trim.
        var from = met.OrderBy(x => x < 0 ? -x : x > L ? x - L : 0)
                      .ThenBy(x => Math.Abs(x - kept)).First();
        (double s0, double s1) =
            from <= 1e-9 ? (from, L) :
            from >= L - 1e-9 ? (0, from) :
            kept <= from ? (0, from) : (from, L);
        // 5. Refused things: a run the boundary leaves as it was, and a run left
        //    shorter than the shortest element a wall can be.
        if (Math.Abs(s0) < 1e-9 && Math.Abs(s1 - L) < 1e-9)
            throw new CommandException($"„{e.Name}” already ends at the boundary.");
        if (s1 - s0 < MinLength)
            throw new CommandException(
                $"„{e.Name}” would be left shorter than {1000 * MinLength:0} mm: pick it on the part to keep.");
        // 6. Joins made with the axis that went (or came) at that end are redone
        //    afterwards, against whatever now sits there; so are the hosted things
        //    that left with the cut (remarks 52–55).
        bool gone0 = Math.Abs(s0) > 1e-9;
        foreach (var r in Joins.Of(m, e.Id).ToList())
        {
            bool cut = Mine(r, e.Id) switch
            {
                // Remark 28: the piece's own words, where it has them; the position
                // only where it has none.
                "ATSTART" => gone0, "ATEND" => !gone0,
                _ => MeetAlong(m, c, r, e.Id) is var u && (u < s0 - 1e-6 || u > s1 + 1e-6),
            };
            if (cut) ctx.RemoveRelation(r.Id);
        }
        ctx.Replace(e.With(attrs: PieceAttrs(ctx, e, s0, s1, false, false)));
        foreach (var h in Hooks(ctx, e)) h.Rehost(ctx, e, [new PathPiece(e.Id, s0, s1)]);
        Follow(ctx, e, [new PathPiece(e.Id, s0, s1)]);
        if (ctx.Services.Get<IPathElements>() is { } pe)
        {
            Joins.Refresh(ctx, pe, [e.Id]);
            // Remark 25: an element of the same kind that served as the boundary, at its
            // axis, rejoins the part that is left.
            if ((string?)a["boundary"] is { } bid && ((string?)a["face"] ?? "axis") == "axis" &&
                ctx.Model.Get(bid) is { } other && other.Class == e.Class)
            {
                try { Joins.Join(ctx, pe, ctx.Model.Get(e.Id)!, other); }
                catch (CommandException) { }
            }
        }
        return new JsonObject { ["id"] = e.Id };
    }

    public static JsonObject Offset(ICommandContext ctx, JsonObject a)
    {
        if (Polyline(ctx, a) is { } poly) return PolylineEdits.Offset(ctx, a, poly.Item1, poly.Item2);
        IModelView m = ctx.Model;
        var e = m.Get((string?)a["id"] ?? "") ??
                throw new CommandException("The element is not in the project.");
        if (ctx.Services.Get<IPathElements>()?.IsPath(e.Class) != true ||
            e.Attrs["start"] is not JsonArray || e.Attrs["end"] is not JsonArray)
            throw new CommandException(
                $"„{e.Name}” has no axis to offset: walls, beams and strip footings do.");
        var c = PathCurve.Of(e);
        var side = Args.TryPoint(a["side"]) ??
            throw new CommandException("Which side? A point on it.");
        // A straight projection is used even for an arc. For an arc, only the sign of the side is
        // used.
        double s = Math.Clamp(c.Project(side), 0, c.Length);
        var u = side - c.PointAt(s);
        var n = c.TangentAt(s).Perp;
        double off = Vec2.Dot(u, n);                       // + the +normal side
        if (Math.Abs(off) < 1e-9)
            throw new CommandException("Pick a point off the axis: the side the copy goes.");
        int sgn = Math.Sign(off);
        bool through = a["through"] is JsonValue v && v.TryGetValue(out bool th) && th;
        string from = (string?)a["from"] ?? "axis";
        if (from is not ("axis" or "face"))
            throw new CommandException("Measured from the axis, or between the faces.");
        // The element's width between its two faces.
        double tw = ctx.Services.Get<IPathElements>()?.FrameOf(e, m) is { } f ? f.YMax - f.YMin : 0;
        double gap;
        if (through) gap = Math.Abs(off);                  // to and through the clicked point
        else
        {
            // A distance is required: a missing one is refused, not taken as zero.
            double d = Zensaren.Model.Json.Number(a["distance"]) ??
                throw new CommandException("Offset by how much?");
            if (!double.IsFinite(d) || d <= 1e-9)
                throw new CommandException("The offset distance must be positive.");
            // Measured between faces, the axis gap adds one full width. For example, 0.5 m between
            // 0.2 m walls puts the axes 0.7 m apart.
            gap = from == "face" ? d + tw : d;
        }
        // A copy within a width of the axis would overlap it: refused here with the
        // distance that would do (remark 100).
        if (gap < tw - 1e-9)
            throw new CommandException(
                $"The copy would overlap „{e.Name}”: offset it at least {1000 * tw:0} mm from the axis.");
        double want2 = sgn * gap;

        if (!c.IsArc)
        {
            string id = Placement.Copy(ctx, e, Placement2D.Move(n * want2));
            return new JsonObject { ["id"] = id };
        }
        // Arc: the copy runs on the offset curve, its ends and rise taken from it.
        var made = Placement.Copy(ctx, e, Placement2D.Move(new Vec2(0, 0)));
        var cp = ctx.Model.Get(made)!;
        var start = c.At(0, want2);
        var end = c.At(c.Length, want2);
        var mid = c.At(c.Length / 2, want2);
        var from2 = start;
        double rise = PathCurve.RiseThrough(from2, end, mid);
        var attrs = cp.CloneAttrs();
        attrs["start"] = J(from2); attrs["end"] = J(end);
        attrs["arc"] = Math.Round(rise, 9);
        ctx.Replace(cp.With(attrs: attrs));
        // An opening remembers its place in a frame whose unit is the axis:
        // an offset copy that did not take this factor would keep one frame under a
        // curve of another length.
        double scale = new PathCurve(from2, end, rise).Length / c.Length;
        foreach (var v2 in ctx.Model.RelatedOf(made, "IfcRelVoidsElement").ToList())
        {
            var va = v2.CloneAttrs();
            bool any = false;
            foreach (var k in new[] { "along", "start", "end" })
                if (Json.Number(va[k]) is { } x && va[k] is JsonValue)
                { va[k] = Math.Round(x * scale, 9); any = true; }
            if (any) ctx.Replace(v2.With(attrs: va));
        }
        return new JsonObject { ["id"] = made };
    }

    /// <summary>
    /// A straight line through P along Dir, or a circle about P with radius R (R is 0
    /// for a line): the geometry every crossing above is built from.
    /// </summary>
    public readonly record struct Curve(Vec2 P, Vec2 Dir, double R)
    {
        /// <summary>Whether it is a circle rather than a straight line.</summary>
        public bool IsCircle => R > 0;

        public static Curve Line(Vec2 a, Vec2 b) => new(a, (b - a).Normalized(), 0);
        public static Curve Round(Vec2 c, double r) => new(c, default, r);

        public static Curve Of(PathCurve c, double y = 0)
        {
            if (!c.IsArc)
            {
                var d = (c.End - c.Start).Normalized();
                return new Curve(c.Start + d.Perp * y, d, 0);
            }
            var (o, R, _, t) = Circle(c);
            // Offsetting toward the centre shrinks the radius. For example, R = 3 offset by 3
            // inward would leave nothing and is refused.
            double r = R - t * y;
            if (r <= 1e-6)
                throw new CommandException("That face of the curved element turns round nothing.");
            return Round(o, r);
        }
    }

    /// <summary>What a boundary is: a wall's or finish's axis or one of its faces — picked
    /// by click or named by id, the same thing — or a straight line or an arc the user
    /// drafted in the plan.</summary>
    public static Curve BoundaryOf(ICommandContext ctx, JsonObject a, Entity e, string key, Vec2 keep) =>
        Boundary(ctx, a, e, key, keep);

    private static Curve Boundary(ICommandContext ctx, JsonObject a, Entity e, string key, Vec2? keep)
    {
        if (a["line"] is JsonArray ln && ln.Count >= 2)
        {
            var p = Args.PointOf(ln[0]); var q = Args.PointOf(ln[1]);
            if ((q - p).Length < 1e-9)
                throw new CommandException("The line has no length.");
            return Curve.Line(p, q);
        }
        if (a["arc"] is JsonObject ar)
        {
            // A missing or non-positive radius is refused.
            double r2 = Json.Number(ar["r"]) ?? 0;
            // Written as a negation so NaN is refused too.
            if (!(r2 > 1e-9)) throw new CommandException("The arc has no radius.");
            return Curve.Round(Args.PointOf(ar["c"]), r2);
        }
        var id = (string?)a[key] ?? throw new CommandException("To what? Pick an element, or a drafted line or arc.");
        if (id == e.Id) throw new CommandException("Pick another element as the boundary.");
        var f = ctx.Model.Get(id) ??
            throw new CommandException("The boundary is not in the project.");
        if (f.Attrs["start"] is not JsonArray || f.Attrs["end"] is not JsonArray)
            throw new CommandException(
                $"„{f.Name}” has no axis to trim to: pick a wall, a beam, a strip footing, or a drafted line.");
        var o = PathCurve.Of(f);
        string face = (string?)a["face"] ?? "axis";
        if (!Faces.Contains(face)) throw new CommandException("To its axis, or to its near or far face.");
        if (face == "axis") return Curve.Of(o);
        var w = ctx.Services.Get<IPathElements>()?.FrameOf(f, ctx.Model) ??
            throw new CommandException($"„{f.Name}” has no faces to trim to: take its axis.");
        // The near face is the one the keep-point rests against, not the one the
        // axis meets first (remark 68): a point past the axis but on the near side
        // trims to the far face unless it says otherwise.
        var pt = keep ?? OnAxis(PathCurve.Of(e), PathCurve.Of(e).Length / 2);
        var foot = o.PointAt(Math.Clamp(o.Project(pt), 0, o.Length));
        // The sign of the cross product tells which side of the boundary axis the keep point lies.
        bool cur = Vec2.Cross(o.TangentAt(Math.Clamp(o.Project(pt), 0, o.Length)), pt - foot) > 0;
        // The face on the keep point's side is YMax or YMin depending on that sign; "far" takes
        // the other one.
        double gap = face == "near" == cur ? w.YMax : w.YMin;
        return Curve.Of(o, gap);
    }
}
