using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The outline of a block of walls, traced along their core faces: neighbouring faces are
/// joined where they cross, and a curved face carries its rise over the chord between its
/// corners.
/// </summary>
public static partial class BuildingTrace
{
    /// <summary>How far another wall's core face may stand off from an axis point and still
    /// be its end: half a wall's width worst case, plus the tolerance on a drawn join (m).</summary>
    public const double GapReach = 1.5;

    /// <summary>
    /// Shared tolerance, in metres like GapReach.
    /// </summary>
    const double Tol = 0.01;

    /// <summary>
    /// Formats a point to three decimals, so 1.23456 prints as 1.235.
    /// </summary>
    static string Pt(Vec2 p) => $"({System.Math.Round(p.X, 3)}, {System.Math.Round(p.Y, 3)})";

    /// <summary>The node a half-edge leaves from and its heading there: along the chord for
    /// a virtual edge, along the wall's axis otherwise.</summary>
    static (int Node, Vec2 Dir) Leave(Edge e, bool fwd, List<W> walls)
    {
        // A virtual edge has no wall curve, so its heading comes from the straight chord between
        // its ends.
        if (e.Wall < 0)
            return fwd ? (e.N0, (e.P1 - e.P0).Normalized()) : (e.N1, (e.P0 - e.P1).Normalized());
        PathCurve c = walls[e.Wall].C;
        // Walking an edge backwards leaves from N1 and heads against the curve's tangent, hence
        // the negation.
        return fwd ? (e.N0, c.TangentAt(e.S0)) : (e.N1, c.TangentAt(e.S1) * -1.0);
    }

    /// <summary>The corners and arc rises of a ring of half-edges, each seen as the face it
    /// runs along.</summary>
    static (List<Vec2> Corners, double[] Rises) Offset(List<(Edge Edge, bool Fwd)> outside, List<W> walls)
    {
        List<Face> faces = outside.Select(h => FaceOf(h.Edge, h.Fwd, walls)).ToList();
        int n = faces.Count;

        // A corner is where a face meets the one before it; faces that do not cross are
        // bridged by a straight link, or share their midpoint where they already touch.
        var corners = new List<List<Vec2>>();
        for (int i = 0; i < n; i++)
        {
            // The ring wraps: face 0 meets the last face, so corner i always sits between faces
            // i-1 and i.
            Face prev = faces[(i + n - 1) % n], next = faces[i];
            Vec2 mid = (prev.To + next.From) * 0.5;
            Vec2? meet = Meet(prev, next, mid);
            // A bridged pair adds two corners for one index, so corners is a list of lists rather
            // than points.
            if (meet.HasValue) corners.Add([meet.Value]);
            else if ((prev.To - next.From).Length < 1e-6) corners.Add([mid]);
            else corners.Add([prev.To, next.From]);
        }

        var pts = new List<Vec2>();
        var rises = new List<double>();
        for (int i = 0; i < n; i++)
        {
            List<Vec2> at = corners[i];
            for (int k = 0; k < at.Count; k++)
            {
                pts.Add(at[k]);
                // Only the last point of a corner group starts the face's own run; the points
                // before it open the straight link, which never bows.
                if (k < at.Count - 1) rises.Add(0);
                else rises.Add(faces[i].Arc ? Rise(faces[i], at[k], corners[(i + 1) % n][0]) : 0);
            }
        }
        // Corners and rises stay index-aligned throughout: rise i belongs to the link leaving
        // corner i.
        return Clean(pts, rises);
    }

    /// <summary>A wall's entity and axis curve, with the bounds of its core band.</summary>
    sealed class W
    {
        /// <summary>
        /// Walls are addressed by index in the graph and in edges, so this list's order must not
        /// change once edges exist.
        /// </summary>
        public readonly Entity E;
        public readonly PathCurve C;
        public readonly double CoreLo, CoreHi, Half;
        public W(Entity e, PathCurve c, double lo, double hi, double half)
        {
            E = e; C = c; CoreLo = lo; CoreHi = hi; Half = half;
        }
    }
}
