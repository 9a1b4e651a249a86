using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>One horizontal run of a Lintel, in terms of its host wall: a rectangle in the x-y
/// plane plus the z band the member sits in.</summary>
public sealed record LintelPiece(Lintel Lintel, int Piece, Vec2 Origin, Vec2 Dir, double X0, double X1, double Y0, double Y1, double Z0, double Z1, bool AtStart, bool AtEnd)
{
    /// <summary>
    /// Local frame: x runs along Dir and y along its perpendicular, both measured from Origin.
    /// </summary>
    Vec2 P(double x, double y) => Origin + Dir * x + Dir.Perp * y;
    public Vec2[] Plan => [P(X0, Y0), P(X1, Y0), P(X1, Y1), P(X0, Y1)];

    /// <summary>The member's own box, for the cross-wall clash tests.</summary>
    public Solid Box() => Prism.ExtrudeFootprint(Plan, Z0, Z1 - Z0, "lintel");
}

/// <summary>How two <see cref="Lintel" />s that meet at a wall joint resolve. Each run is
/// extended along its own axis until it reaches the other wall's core faces; where the extended
/// runs overlap, the longer lintel keeps the overlap and the shorter is cut by the other run.</summary>
public static class LintelJoins
{
    const double Eps = 1e-4;

    /// <summary>Cuts and extensions for every Lintel member of <paramref name="wall" />: one record per
    /// own piece, possibly extended along its own axis, together with the boxes of the other walls'
    /// pieces that cut it. <paramref name="own" /> must be <see cref="Walls.LintelPieces" /> of the same wall.</summary>
    /// <param name="intoCore">The z band and box of every piece that cuts one of this wall's runs.</param>
    public static List<Resolved> Resolve(Entity wall, IReadOnlyList<LintelPiece> own, IModelView m, IServices services, out List<(double S0, double S1, Solid Box)> intoCore)
    {
        intoCore = new();
        var list = own.Select(p => new Resolved(p, new())).ToList();
        // With no pieces or no path service nothing is extended or cut, and each piece comes back
        // as it stands.
        if (own.Count == 0 || services?.Get<IPathElements>() is null) return list;

        foreach (var j in Joins.Of(m, wall.Id))
        {
            var other = m.Get(Joins.Other(j, wall.Id));
            if (other is null || other.Class != "IfcWall") continue;
            var theirs = Walls.LintelPieces(other, m, services);
            if (theirs.Count == 0) continue;

            var theirFaces = CoreFaces(m, other);
            var myFaces = CoreFaces(m, wall);
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i].Piece;
                // Each run is extended along its own axis to the far wall's core faces, and the
                // other wall's runs to this wall's, before the two are tested for overlap.
                var ext1 = Extend(p, theirFaces);
                foreach (var th in theirs)
                {
                    var ext2 = Extend(th, myFaces);
                    if (!Meet(ext1, ext2)) continue;

                    // The 1e-6 tolerance keeps two spans of near-equal length from flipping winner
                    // on rounding, and the ordinal id order makes the tie result the same from
                    // both walls.
                    if (p.Lintel.Length > th.Lintel.Length + 1e-6
                        || (Math.Abs(p.Lintel.Length - th.Lintel.Length) <= 1e-6 && string.CompareOrdinal(wall.Id, other.Id) < 0))
                    {
                        // Longer span wins; equal spans go to the wall whose id sorts first.
                        list[i] = list[i] with { Piece = p with { X0 = Math.Min(p.X0, ext1.X0), X1 = Math.Max(p.X1, ext1.X1) } };
                        // Updating p as well as the list entry lets later pieces of the other wall
                        // see the widened run, and the Min/Max keeps the run from ever shrinking.
                        p = p with { X0 = Math.Min(p.X0, ext1.X0), X1 = Math.Max(p.X1, ext1.X1) };
                    }
                    else
                    {
                        // The cutter is the other run as extended into this wall, so the cut
                        // reaches across the core rather than stopping at the other wall's
                        // opening.
                        var box = ext2.Box();
                        if (box is not null)
                        {
                            list[i].CutBy.Add(box);
                            intoCore.Add((ext2.Z0, ext2.Z1, box));
                        }
                    }
                }
            }
        }
        return list;
    }

    /// <summary>A point on each of the two faces of a wall's core band and the wall's unit
    /// direction, or null for a wall of no length.</summary>
    static (Vec2 A, Vec2 B, Vec2 F)? CoreFaces(IModelView m, Entity wall)
    {
        var a = Walls.Start(wall); var b = Walls.End(wall);
        if ((b - a).Length < 1e-9) return null;
        // FirstOrDefault takes the first core layer of the section, so a wall with several core
        // layers uses only that one band.
        var core = Walls.Section(m, wall).FirstOrDefault(b => b.Core);
        var d = (b - a).Normalized();
        return (a + d.Perp * core.From, a + d.Perp * core.To, d);
    }

    /// <summary>Extends a lintel run along its own axis just far enough to reach across the core
    /// faces of the wall it meets. Only the end nearer those faces extends, and only when that end
    /// is flagged free by <see cref="LintelPiece.AtStart" /> or <see cref="LintelPiece.AtEnd" />;
    /// a run parallel to the faces, or with no faces given, is left as it is.</summary>
    public static LintelPiece Extend(LintelPiece p, (Vec2 A, Vec2 B, Vec2 F)? faces)
    {
        if (faces is not { } f || !(p.AtStart || p.AtEnd)) return p;
        // den is the sine of the angle between the run and the wall; below 1e-6 the intersection
        // would blow up, so the run is treated as parallel.
        double den = Vec2.Cross(p.Dir, f.F);
        if (Math.Abs(den) < 1e-6) return p;                                  // parallel

        // Each of the two long edges (Y0 and Y1) is crossed with both core face lines, which gives
        // four x positions along the run. Taking their extreme reaches the far face even when the
        // walls meet at a slant.
        var ys = new[] { p.Y0, p.Y1 }.SelectMany(y => new[] { f.A, f.B }.Select(s => Vec2.Cross(s - (p.Origin + p.Dir.Perp * y), f.F) / den)).ToList();
        double near = ys.Average();
        // Nearness is judged from the mean of the four face crossings, so the end whose X lies
        // closer to the wall's core extends; a tie goes to the end at X1.
        bool far = Math.Abs(near - p.X1) <= Math.Abs(near - p.X0);
        if (far && p.AtEnd) return p with { X1 = Math.Max(p.X1, ys.Max()) };
        if (!far && p.AtStart) return p with { X0 = Math.Min(p.X0, ys.Min()) };
        return p;
    }

    /// <summary>Whether two member runs overlap both in their z bands and in plan, the plan test
    /// being a separating-axis test on their rectangles.</summary>
    public static bool Meet(LintelPiece a, LintelPiece b) => Math.Min(a.Z1, b.Z1) - Math.Max(a.Z0, b.Z0) > Eps
        && new[] { a.Plan, b.Plan }.SelectMany(pl => pl.Select((v, i) => pl[(i + 1) % pl.Length] - v)).Where(e => e.Length >= 1e-12)
            .All(e => { var n = e.Normalized().Perp; var pa = a.Plan.Select(v => Vec2.Dot(v, n)); var pb = b.Plan.Select(v => Vec2.Dot(v, n)); return Math.Min(pa.Max(), pb.Max()) - Math.Max(pa.Min(), pb.Min()) > Eps; });

    public sealed record Resolved(LintelPiece Piece, List<Solid> CutBy);
}
