using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

   /// <summary>
   /// A site-feature building — a closed outline on the ground — extruded into a solid of its own,
   /// so that a drawing of the neighbourhood shows it as context.
   /// </summary>
   public static class ContextBuildings
   {
       /// <summary>Extrudes a footprint into a watertight solid between <paramref name="baseZ"/> and
       /// <paramref name="topZ"/>: the roof ring, a floor ring under it, and a wall per edge. The
       /// winding is forced counter-clockwise in plan, so the same footprint always stands the same
       /// way out regardless of how its outline was digitised.</summary>
       public static JsonObject Extrude(IReadOnlyList<Vec2> footprint, double baseZ, double topZ, string name)
       {
           var ring = CleanRing(footprint);
           // Fewer than three distinct points, or a height of 0.1 or less, gives no solid, and the
           // method returns null.
           if (ring.Count < 3 || topZ <= baseZ + 0.1) return null;
           // A clockwise footprint is reversed so the roof normal and wall normals point outwards.
           if (Polygon2.SignedArea(ring) < 0) ring.Reverse();
           int n = ring.Count;
           var pts = new List<Vec3>(n * 2);
           // Points 0..n-1 make the floor ring and n..2n-1 the roof ring, so a roof index is its
           // floor index plus n.
           for (int i = 0; i < n; i++) pts.Add(new Vec3(ring[i].X, ring[i].Y, baseZ));
           for (int i = 0; i < n; i++) pts.Add(new Vec3(ring[i].X, ring[i].Y, topZ));
           var tris = new List<(int, int, int)>(n * 4);
           // One triangulation of the footprint serves both caps: the roof as it is, facing up,
           // and the floor with its winding reversed, facing down.
           var top = pts.Skip(n).ToList();
           int[] ring_ = Enumerable.Range(0, n).ToArray();
           foreach (var (a, b, c) in Triangulator.Face(top, ring_, [], new Vec3(0, 0, 1)))
               tris.Add((n + a, n + b, n + c));
           foreach (var (a, b, c) in Triangulator.Face(top, ring_, [], new Vec3(0, 0, 1)))
               tris.Add((a, c, b));
           for (int i = 0; i < n; i++)
           {
               // j wraps to 0, so the last edge closes the ring. Each wall quad is two triangles,
               // wound outward for a counter-clockwise ring.
               int j = (i + 1) % n;
               tris.Add((i, j, n + j));
               tris.Add((i, n + j, n + i));
           }
           if (tris.Count == 0) return null;
           return StoredBodies.Write(
           [
               (name, SiteFeatures.Color("building"), (IReadOnlyList<Vec3>)pts, (IReadOnlyList<(int, int, int)>)tris),
           ]);
       }

       /// <summary>The ground under a footprint: a MINIMUM over the ground under each corner AND the
       /// centroid. A building is held clear above the ground at any spot it rises from — and the
       /// spot under a bank mid-slab is not the spot under its corners, so a corner-only read
       /// buried the middle of such a footprint metres into the cut.</summary>
       public static double GroundUnder(IReadOnlyList<Terrain> terrains, IReadOnlyList<Vec2> footprint, double fallback = 0)
       {
           if (terrains.Count == 0 || footprint.Count == 0) return fallback;
           // The centroid is the plain mean of the corners. For corners (0,0), (4,0), (4,2) and
           // (0,2) it is (2,1).
           double g = double.PositiveInfinity, cx = 0, cy = 0;
           foreach (var p in footprint)
           {
               cx += p.X; cy += p.Y;
               // Terrains with no height at a spot add nothing. If none answers anywhere, g stays
               // infinite and the fallback is used.
               foreach (var t in terrains) if (t.ElevationAt(p.X, p.Y) is { } z && z < g) g = z;
           }
           cx /= footprint.Count; cy /= footprint.Count;
           foreach (var t in terrains) if (t.ElevationAt(cx, cy) is { } z && z < g) g = z;
           return double.IsFinite(g) ? g : fallback;
       }

       /// <summary>The HIGH end of the ground under a footprint, over the same corners-and-centroid
       /// reads <see cref="GroundUnder"/> takes the low end over.</summary>
       public static double HighestGroundUnder(IReadOnlyList<Terrain> terrains, IReadOnlyList<Vec2> footprint, double fallback = 0)
       {
           if (terrains.Count == 0 || footprint.Count == 0) return fallback;
           double h = double.NegativeInfinity, cx = 0, cy = 0;
           foreach (var p in footprint)
           {
               cx += p.X; cy += p.Y;
               foreach (var t in terrains) if (t.ElevationAt(p.X, p.Y) is { } z && z > h) h = z;
           }
           cx /= footprint.Count; cy /= footprint.Count;
           foreach (var t in terrains) if (t.ElevationAt(cx, cy) is { } z && z > h) h = z;
           return double.IsFinite(h) ? h : fallback;
       }

       public static List<Terrain> AllTerrains(IModelView m) =>
           m.OfClass("IfcGeographicElement").Where(Terrains.IsTerrain).Select(Terrains.Of).ToList();

       /// <summary>The outline as it will be used: NaN and the coincident points a cleaned/digitised
       /// chain tends to carry are dropped, so no wall degenerates into a 0.1 mm sliver.</summary>
       private static List<Vec2> CleanRing(IReadOnlyList<Vec2> pts)
       {
           var ring = new List<Vec2>(pts.Count);
           foreach (var p in pts)
           {
               if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) continue;
               // Points within 0.1 mm of the previous kept point are dropped, so repeated vertices
               // give no zero-length edge.
               if (ring.Count > 0 && (p - ring[^1]).Length <= 0.0001) continue;
               ring.Add(p);
           }
           // A closing point that repeats the first is dropped, because the ring closes
           // implicitly.
           if (ring.Count > 1 && (ring[0] - ring[^1]).Length <= 0.0001) ring.RemoveAt(ring.Count - 1);
           return ring;
       }
   }
