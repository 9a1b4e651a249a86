namespace Zensaren.Platform;

using Zensaren.Geometry;

/// <summary>
/// Joins two walls in plan. Pure: a wall here is its two end points plus its thickness and its face offsets, a joint
/// concerns two walls at most, and deciding one never loads the whole model. A joined end carries the cut that
/// squares it off against the other wall.
/// </summary>
public static partial class WallJoins
{
    /// <summary>Two points this close are one point, and a direction this small is no direction, in metres.</summary>
    private const double Tiny = 1e-9;

    /// <summary>The sine below which two walls are taken to be running side by side.</summary>
    private const double ParallelSin = 1e-5;

    /// <summary>Refuses what cannot be a wall: non-finite coordinates, no thickness, no length to lie along.</summary>
    private static void Validate(JoinWall w, string label)
    {
        string which = label.Length == 0 ? "The wall" : "Wall " + label;
        double[] figures = [w.Start.X, w.Start.Y, w.End.X, w.End.Y, w.YMin, w.YMax,
            w.StartCut?.Left ?? 0, w.StartCut?.Right ?? 0, w.EndCut?.Left ?? 0, w.EndCut?.Right ?? 0];
        if (figures.Any(n => !double.IsFinite(n)))
            throw new CommandException(which + " has a non-finite coordinate or size.");
        if (!(w.Thickness > 0)) throw new CommandException(which + " needs a positive thickness.");
        if ((w.End - w.Start).Length <= Tiny) throw new CommandException(which + " needs two distinct axis points.");
    }

    /// <summary>
    /// The plan outline of the wall: its four corner points, ymin run then ymax run, whether both ends are cut square,
    /// and the axis length. A missing end cut counts as square.
    /// </summary>
    public static WallOutline Outline(JoinWall w)
    {
        Validate(w, "");
        Vec2 d = w.End - w.Start;
        double length = d.Length;
        EndCut a = w.StartCut ?? EndCut.Square, b = w.EndCut ?? EndCut.Square;
        // Each face's length is the axis length plus its two end reaches; either at or below Tiny
        // means the cuts meet or cross.
        double alongMax = length + a.Right + b.Right, alongMin = length + a.Left + b.Left;
        if (alongMax <= Tiny || alongMin <= Tiny)
            throw new CommandException("The wall is too short for this join: its cut ends would cross.");
        // The ymin face runs first, then the ymax face back.
        Vec2[] corners =
        [
            new(-a.Right, w.YMin),
            new(length + b.Right, w.YMin),
            new(length + b.Left, w.YMax),
            new(-a.Left, w.YMax),
        ];
        // An end is square when its two face reaches agree within Tiny.
        return new WallOutline(corners, Math.Abs(a.Left - a.Right) <= Tiny && Math.Abs(b.Left - b.Right) <= Tiny, length);
    }

    /// <summary>
    /// Joins two walls where they meet: L, T or X where their axes cross, an end-to-end butt where they already run in
    /// line. <paramref name="options"/> sets how far from an end the axes may cross, which wall has priority or runs
    /// through, whether ends may extend to meet, and whether an L is mitred.
    /// </summary>
    /// <exception cref="CommandException">A wall without its own measures, or walls that do not meet.</exception>
    public static WallJoin Compute(JoinWall a, JoinWall b, JoinOptions? options = null)
    {
        options ??= new JoinOptions();
        Validate(a, "a");
        Validate(b, "b");
        // With no tolerance given, the axes may cross up to twice the thicker wall's thickness
        // from an end, for example 0.6 m for walls of 0.2 and 0.3 m.
        double tolerance = options.Tolerance ?? 2 * Math.Max(a.Thickness, b.Thickness);
        if (!(tolerance >= 0) || double.IsInfinity(tolerance))
            throw new CommandException("The join tolerance must be a finite length, zero or more.");
        if (options.Priority is char given && given is not ('a' or 'b'))
            throw new CommandException("The join priority names wall a or wall b.");

        var laidA = new Laid(a);
        var laidB = new Laid(b);
        // Along is a unit vector, so the cross product is the sine of the angle between the walls.
        if (Math.Abs(Vec2.Cross(laidA.Along, laidB.Along)) <= ParallelSin)
        {
            if (options.Through is not null) throw new CommandException("The walls run side by side: one cannot stop in the other.");
            return EndToEnd(laidA, laidB, tolerance, options);
        }

        // The axes are not parallel, so they cross.
        Vec2? meetX = new Line(laidA.Wall.Start, laidA.Along).Meet(new Line(laidB.Wall.Start, laidB.Along));
        // Safe to take the value: the walls were found not parallel, so Meet cannot return null
        // here.
        Vec2 x = meetX!.Value;
        Connection? intoA = laidA.Reach(x, tolerance, options.Extend), intoB = laidB.Reach(x, tolerance, options.Extend);
        // Through stops the wall that is not named; the named one keeps running along its own axis.
        if (options.Through is char t)
            (intoA, intoB) = t == 'a' ? (OnRun(laidA, x), Ending(intoB))
                                      : (Ending(intoA), OnRun(laidB, x));
        if (intoA is null || intoB is null)
            throw new CommandException($"The walls do not meet: where their axes would cross is more than {tolerance:0.###} m from an end.");

        // Without a stated priority the thicker wall holds, and a holds on a tie.
        char priority = options.Priority ?? (b.Thickness > a.Thickness ? 'b' : 'a');
        if (intoA == Connection.AtPath && intoB == Connection.AtPath)
        {
            // An X: neither wall moves; priority names the one that holds.
            bool aKeeps = priority == 'a';
            return new WallJoin(JoinKind.X, JoinStyle.Butt, x, aKeeps ? 'a' : 'b',
                new JoinSide(Connection.AtPath, aKeeps, a), new JoinSide(Connection.AtPath, !aKeeps, b));
        }

        // The wall met along its run, or else the one priority names, holds the joint; the other ends against it.
        bool aStops = intoA == Connection.AtPath || (intoB != Connection.AtPath && priority == 'a');
        Laid keeps = aStops ? laidB : laidA, stops = aStops ? laidA : laidB;
        // The null-forgiving reads hold because the throw above leaves both reaches set; meetEnd
        // is the holding wall's connection, stopEnd the stopping wall's.
        Connection meetEnd = aStops ? intoB!.Value : intoA!.Value, stopEnd = aStops ? intoA!.Value : intoB!.Value;
        char parameter = aStops ? 'a' : 'b';
        JoinKind kind;
        var style = JoinStyle.Butt;
        JoinSide stopSide, keepSide;
        if (stopEnd == Connection.AtPath)
        {
            kind = JoinKind.T;
            stopSide = new(Connection.AtPath, true, stops.Wall);
            // The holding wall's end is cut by the face of the through wall on its own side, so it
            // stops at that face rather than at the axis.
            keepSide = new(meetEnd, false, keeps.CutBy(meetEnd, x, stops.FaceNear(keeps.FarTip(meetEnd))));
        }
        else if (options.Style == JoinStyle.Mitre)
        {
            kind = JoinKind.L;
            style = JoinStyle.Mitre;
            // Both ends are cut on the diagonal from where the inner faces cross to where the outer faces cross.
            Vec2 stopTip = stops.FarTip(stopEnd), keepTip = keeps.FarTip(meetEnd);
            // p is where the inner faces cross and q where the outer faces cross; each wall's
            // inner face is the one nearer the other wall's far end.
            Vec2? p = stops.FaceNear(keepTip).Meet(keeps.FaceNear(stopTip));
            Vec2? q = stops.FaceAwayFrom(keepTip).Meet(keeps.FaceAwayFrom(stopTip));
            // Coincident p and q would give the diagonal no direction to normalise.
            if (p is null || q is null || (q.Value - p.Value).Length <= Tiny)
                throw new CommandException("The corner has no diagonal to mitre on.");
            Line diagonal = new(p.Value, (q.Value - p.Value).Normalized());
            stopSide = new(stopEnd, false, stops.CutBy(stopEnd, x, diagonal));
            keepSide = new(meetEnd, false, keeps.CutBy(meetEnd, x, diagonal));
        }
        else
        {
            kind = JoinKind.L;
            // Square: the holding wall runs to the other's outer face, the other ends at the holding wall's inner face.
            Vec2 stopTip = stops.FarTip(stopEnd), keepTip = keeps.FarTip(meetEnd);
            // The stopping wall is cut by the holding wall's far face, so it runs through the
            // corner, which is why its side is marked as the one that holds.
            stopSide = new(stopEnd, true, stops.CutBy(stopEnd, x, keeps.FaceAwayFrom(stopTip)));
            keepSide = new(meetEnd, false, keeps.CutBy(meetEnd, x, stops.FaceNear(keepTip)));
        }

        return aStops ? new WallJoin(kind, style, x, parameter, stopSide, keepSide)
                      : new WallJoin(kind, style, x, parameter, keepSide, stopSide);

        // The wall runs through the point when it lies on its length, ends included.
        static Connection? OnRun(Laid wall, Vec2 z)
        {
            double along = Vec2.Dot(z - wall.Wall.Start, wall.Along);
            // Tiny widens the run so a point on an end still counts as on it.
            return along >= -Tiny && along <= wall.Length + Tiny ? Connection.AtPath : null;
        }

        // A wall that must stop keeps only an end reach.
        static Connection? Ending(Connection? end) => end == Connection.AtPath ? null : end;
    }

    /// <summary>
    /// Two walls already in line: an end-to-end butt where their ends meet within <paramref name="tolerance"/>, or
    /// farther apart when the options let ends extend; otherwise a refusal.
    /// </summary>
    private static WallJoin EndToEnd(Laid la, Laid lb, double tolerance, JoinOptions options)
    {
        // b's ends mapped onto a's axis: the side of a's middle they lie on picks the two ends that meet.
        double fromStart = Vec2.Dot(lb.Wall.Start - la.Wall.Start, la.Along), fromEnd = Vec2.Dot(lb.Wall.End - la.Wall.Start, la.Along);
        double lo = Math.Min(fromStart, fromEnd), hi = Math.Max(fromStart, fromEnd);
        bool nearEndA = (lo + hi) / 2 >= la.Length / 2;
        // Gap is the clear distance between the facing ends, negative when the walls overlap.
        // Example: a is 4 m long and b spans 4.3 to 7 along a's axis, so b lies past a's middle
        // and the gap is 0.3 m.
        double gap = nearEndA ? lo - la.Length : -hi;
        var endA = nearEndA ? Connection.AtEnd : Connection.AtStart;
        // When b runs the same way as a it meets a's end with its start; when it runs the other
        // way its end faces a's end.
        var endB = (nearEndA == (fromStart <= fromEnd)) ? Connection.AtStart : Connection.AtEnd;
        Vec2 nearA = la.Tip(endA), nearB = lb.Tip(endB);
        // The allowed sideways miss grows with the longer wall, since a direction that is parallel
        // to within ParallelSin still drifts over its length.
        if (Math.Abs(la.Lateral(nearB)) > Tiny + ParallelSin * Math.Max(la.Length, lb.Length))
            throw new CommandException("The walls are parallel but not in line: a join needs their axes to meet.");
        // Extend only excuses a gap; an overlap beyond the tolerance is always refused.
        if ((gap > tolerance && !options.Extend) || gap < -tolerance)
            throw new CommandException($"The walls are in line but their ends are not within {tolerance:0.###} m of each other.");
        // Both ends are moved to the midpoint between the facing ends and squared, so neither wall
        // is favoured.
        Vec2 mid = (nearA + nearB) * 0.5;
        return new WallJoin(JoinKind.Butt, JoinStyle.Butt, mid, options.Priority ?? 'a',
            new JoinSide(endA, false, la.Moved(endA, mid, EndCut.Square)),
            new JoinSide(endB, false, lb.Moved(endB, mid, EndCut.Square)));
    }

    /// <summary>An infinite line through <paramref name="Point"/> running along unit <see cref="Dir"/>.</summary>
    private readonly record struct Line(Vec2 Point, Vec2 Dir)
    {
        /// <summary>Where two lines cross, or null when they run parallel.</summary>
        public Vec2? Meet(Line other)
        {
            double d = Vec2.Cross(Dir, other.Dir);
            // Tiny is compared against the sine here, as both directions are unit vectors.
            return Math.Abs(d) < Tiny ? null : Point + Dir * (Vec2.Cross(other.Point - Point, other.Dir) / d);
        }
    }

    /// <summary>A wall with its axis as a direction and its length, the common ground the join works in.</summary>
    private sealed partial class Laid
    {
        public readonly JoinWall Wall;
        public readonly Vec2 Along;
        public readonly double Length;
        public Laid(JoinWall wall) { Wall = wall; Vec2 d = wall.End - wall.Start; Length = d.Length; Along = d.Normalized(); }

        /// <summary>The axis, from the start along the wall.</summary>
        public Line Axis => new(Wall.Start, Along);
        /// <summary>The unit normal to the wall's left, a quarter turn anticlockwise from <see cref="Along"/>.</summary>
        public Vec2 Left => Along.Perp;
        /// <summary>The point at <paramref name="end"/>.</summary>
        public Vec2 Tip(Connection end) => end == Connection.AtStart ? Wall.Start : Wall.End;
        /// <summary>The point at the other end.</summary>
        public Vec2 FarTip(Connection end) => end == Connection.AtStart ? Wall.End : Wall.Start;
        /// <summary>The offset of <paramref name="p"/> from the axis, positive towards the wall's left.</summary>
        public double Lateral(Vec2 p) => Vec2.Dot(p - Wall.Start, Left);
        /// <summary>The line of one face, at <paramref name="y"/> along the wall's left.</summary>
        public Line Face(double y) => new(Wall.Start + Left * y, Along);
        /// <summary>The face nearer to the side <paramref name="p"/> lies on.</summary>
        public Line FaceNear(Vec2 p) => Face(Lateral(p) >= 0 ? Wall.YMax : Wall.YMin);
        /// <summary>The face nearer the other side.</summary>
        public Line FaceAwayFrom(Vec2 p) => Face(Lateral(p) >= 0 ? Wall.YMin : Wall.YMax);

        /// <summary>The end <paramref name="x"/> lies within <paramref name="tolerance"/> of, the run where it lies
        /// inside the wall, the end it lies beyond when extending, or null.</summary>
        public Connection? Reach(Vec2 x, double tolerance, bool extend = false)
        {
            double fromStart = (x - Wall.Start).Length, fromEnd = (x - Wall.End).Length;
            // Nearness to an end is checked first, so a crossing just inside the wall near an end
            // is an end join rather than a run.
            if (Math.Min(fromStart, fromEnd) <= tolerance) return fromStart <= fromEnd ? Connection.AtStart : Connection.AtEnd;
            double along = Vec2.Dot(x - Wall.Start, Along);
            // The bounds are strict: a point exactly at an end but outside the tolerance is not on
            // the run.
            if (along > 0 && along < Length) return Connection.AtPath;
            // With extend the wall can reach a crossing any distance past either end, and also one
            // sideways of the run when the axis projection falls outside it.
            return extend ? (along <= 0 ? Connection.AtStart : Connection.AtEnd) : null;
        }

        /// <summary>The wall with its <paramref name="end"/> moved to <paramref name="joint"/> and cut by
        /// <paramref name="cutter"/>: each face's reach past the joint, along the end's outward direction, to where it
        /// meets the cutter.</summary>
        public JoinWall CutBy(Connection end, Vec2 joint, Line cutter)
        {
            Vec2 outward = end == Connection.AtEnd ? Along : -Along;
            double Reach(double y)
            {
                Line line = new(joint + Left * y, Along);
                Vec2? far = line.Meet(cutter);
                if (far is null) throw new CommandException("The cut runs along the wall; it cannot end it.");
                // Positive reach means the face runs past the joint in the end's outward
                // direction; negative means it stops short.
                return Vec2.Dot(far.Value - line.Point, outward);
            }
            // EndCut takes the ymax reach first as Left and the ymin reach as Right, matching how
            // Outline places them.
            return Moved(end, joint, new(Reach(Wall.YMax), Reach(Wall.YMin)));
        }

        /// <summary>The wall with its <paramref name="end"/> at <paramref name="joint"/> with cut <paramref name="cut"/>.</summary>
        public JoinWall Moved(Connection end, Vec2 joint, EndCut cut)
        {
            JoinWall moved = end == Connection.AtStart ? Wall with { Start = joint, StartCut = cut } : Wall with { End = joint, EndCut = cut };
            // Outline is called for its check only; it throws when the cut ends would cross.
            Outline(moved); // refuses a wall whose cut ends would cross
            return moved;
        }
    }
}

/// <summary>
/// One opening cut into a wall: its opening, fill and wall ids, its storey (null where there is none), the outline
/// corners, its left and right points, and its width, height and sill height.
/// </summary>
public sealed record WallOpening(
    string OpeningId, string FillId, string WallId, string? StoreyId, IReadOnlyList<Vec3> Corners,
    Vec3 Left, Vec3 Right, double Width, double Height, double Sill);
