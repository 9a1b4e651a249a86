using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Geometry
{
  // Measurements of a solid, computed from the same value-typed B-rep the viewer receives. Every
  // measurement below is deterministic arithmetic over the kernel's own data structures
  // (Triangulator, VecMath, Vec3).
  public static class Measure
  {
    // The triangles of every face, from the kernel's own triangulator: outer ring with each hole
    // punched out.
    public static System.Collections.Generic.IEnumerable<(int A, int B, int C)> Triangles(Solid s)
      => s.Faces.SelectMany(f => Triangulator.Face(s.Vertices, f.Outer, f.Holes, f.Normal));

    // Net planar area of one face: the Newell measure of the outer ring MINUS every hole's, never
    // below zero.
    public static double FaceArea(Solid s, int faceIndex)
    {
      // Throws when faceIndex is outside the face array; there is no range check here.
      var f = s.Faces[faceIndex];
      // Each ring's Newell vector length is its enclosed area, so the sign of the ring's winding
      // does not matter.
      double net(int[] ring) => VecMath.NewellNormal(ring.Select(i => s.Vertices[i]).ToArray()).Length;
      // The clamp keeps holes whose total area exceeds the outer ring from giving a negative area.
      return System.Math.Max(0, net(f.Outer) - f.Holes.Sum(net));
    }

    // Surface area = sum of every face's net area.
    public static double SurfaceArea(Solid s)
      => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Range(0, s.Faces.Length), i => FaceArea(s, i));

    // Volume via summed signed tetrahedra from a shared apex: exact for ANY closed triangulated
    // (convex OR concave) solid, and the sign carries orientation (negative = inverted normals).
    public static double SignedVolume(Solid s)
    {
      if (s.Vertices.Length == 0)
      {
        return 0;
      }

      // Any apex gives the same sum for a closed surface, and a vertex on the solid keeps the
      // terms small. For example, with a unit cube the six faces' tetrahedra sum to 6, giving 1.
      var origin = s.Vertices[0];
      double six = 0;
      foreach (var (a, b, c) in Triangles(s))
      {
        // Each term is six times the signed volume of the tetrahedron formed by the apex and one
        // triangle.
        six += Vec3.Dot(s.Vertices[a] - origin, Vec3.Cross(s.Vertices[b] - origin, s.Vertices[c] - origin));
      }

      // Six triangle-tetrahedron terms make one parallelepiped, so dividing by 6 turns the sum
      // into a volume.
      return six / 6.0;
    }

    public static double Volume(Solid s) => System.Math.Abs(SignedVolume(s));

    // Axis-aligned bounds over every vertex (null for the empty solid).
    public static (Vec3 Min, Vec3 Max)? Bounds(Solid s)
    {
      if (s.Vertices.Length == 0)
      {
        return null;
      }
      var min = new Vec3(s.Vertices.Min(p => p.X), s.Vertices.Min(p => p.Y), s.Vertices.Min(p => p.Z));
      var max = new Vec3(s.Vertices.Max(p => p.X), s.Vertices.Max(p => p.Y), s.Vertices.Max(p => p.Z));
      return (min, max);
    }

    // Combined bounds across a whole model (null when no solid carries vertices).
    public static (Vec3 Min, Vec3 Max)? Bounds(System.Collections.Generic.IEnumerable<Solid> solids)
    {
      (Vec3 Min, Vec3 Max)? acc = null;
      foreach (var s in solids)
      {
        // Solids with no vertices add nothing, so an empty solid never widens the bounds to the
        // origin.
        if (Bounds(s) is { } b)
        {
          acc = acc is { } a
            ? (new Vec3(System.Math.Min(a.Min.X, b.Min.X), System.Math.Min(a.Min.Y, b.Min.Y), System.Math.Min(a.Min.Z, b.Min.Z)),
               new Vec3(System.Math.Max(a.Max.X, b.Max.X), System.Math.Max(a.Max.Y, b.Max.Y), System.Math.Max(a.Max.Z, b.Max.Z)))
            : b;
        }
      }

      return acc;
    }

    // Planarity residual of a face: max |(v - v0) . n| over every ring vertex, holes INCLUDED.
    public static double FacePlanarity(Solid s, int faceIndex)
    {
      var face = s.Faces[faceIndex];
      // Distances are taken from the first outer vertex along the stored normal. A normal that is
      // not unit length scales the result.
      var v0 = s.Vertices[face.Outer[0]];
      double worst = 0;
      foreach (var ring in new[] { face.Outer }.Concat(face.Holes))
      {
        foreach (var i in ring)
        {
          worst = System.Math.Max(worst, System.Math.Abs(Vec3.Dot(s.Vertices[i] - v0, face.Normal)));
        }
      }

      return worst;
    }
  }
}
