/*
 * Helper types that hold state for IfcModel's meshing routines. Curved-surface faces are unrolled
 * into flat (U, V) coordinates, clipped there, and written back to a MeshBuilder. Each vertex
 * added to the mesh also gets its (U, V) pair appended to a parallel plane list. Other helpers
 * read poly loops into mesh indices, remap index lists, transform profiles and sample circles and
 * ellipses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Zensaren.Geometry;

namespace Zensaren.Ifc;

public sealed partial class IfcModel
{
    private struct MappedRef
    {
        public IfcModel Owner;
        public string master;
    }

    private struct AxisRay
    {
        public Vec3 origin;
        public Vec3 dir;
    }

    private struct BodyFlags
    {
        public IfcModel Owner;
        public bool plan;
        public bool body;
    }

    private struct ProductInfo
    {
        public StepEntity Entity;
        public IfcModel Model;
        public string name;
        public string material;
        public string source;
        public Dictionary<string, string> extra;
    }

    private struct FootprintContext
    {
        public IfcModel Owner;
        public List<List<Vec2>> loops;
    }

    private sealed partial class RadialMapper
    {
        /// <summary>
        /// Turns each point into (U = angle × radius, V = height along frame.Z, Depth = distance
        /// from the axis, original point). Each angle is unwrapped to lie within π of the previous
        /// one, so a loop crossing the ±π seam keeps going rather than jumping. For example, a
        /// previous angle of 3.0 and a raw angle of −3.0 gives about 3.28.
        /// </summary>
        internal List<Flat> ToFlats(List<Vec3> l)
        {
            double? last = null;
            return l.Select(p =>
            {
                var a = IfcModel.Radial(p, frame);
                var th = Math.Atan2(Vec3.Dot(a, frame.Y), Vec3.Dot(a, frame.X));
                // A point on the axis has no defined angle, so it takes the previous point's
                // angle.
                if (a.Length < 1e-9 && last is { } prev) th = prev;
                if (last is { } l0) while (th - l0 > Math.PI) th -= 2 * Math.PI;
                if (last is { } l1) while (th - l1 < -Math.PI) th += 2 * Math.PI;
                last = th;
                return new Flat(th * radius, Vec3.Dot(p - frame.O, frame.Z), a.Length, p);
            }).ToList();
        }

        /// <summary>
        /// A stored original point is returned unchanged; otherwise U/radius gives the angle, V the
        /// height and Depth the distance from the axis.
        /// </summary>
        internal Vec3 ToPoint(Flat f)
        {
            if (f.At is { } p) return p;
            var t = f.U / radius;
            return frame.O + frame.Z * f.V + (frame.X * Math.Cos(t) + frame.Y * Math.Sin(t)) * f.Depth;
        }
    }

    private sealed class UClipper
    {
        public double StartU;
        public RadialMapper Mapper;

        /// <summary>
        /// Clips twice: once at StartU and once at the strip's upper edge, which is StartU + step
        /// capped at umax.
        /// </summary>
        internal List<Flat> ClipToSpan(List<Flat> l)
            => IfcModel.Clip(IfcModel.Clip(l, StartU, true), Math.Min(StartU + Mapper.step, Mapper.umax), false);
    }

    private sealed class FlatIndexer
    {
        public List<Vec3> plane;
        public int Base;
        public UClipper Span;
        public Func<Flat, int>? ToIndex;
        public Func<int, int>? FirstShift;
        public Func<int, int>? BaseShift;
        public Func<int[], int[]>? ShiftAll;

        /// <summary>
        /// ToIndex is cached on first use. Every flat then adds one plane entry and one mesh Add
        /// call, so plane stays in step with the vertices added here.
        /// </summary>
        internal int[] ToIndices(List<Flat> l)
            => l.Select(ToIndex ??= AddFlat).ToArray();

        internal int AddFlat(Flat f)
        {
            plane.Add(new Vec3(f.U, f.V, 0));
            return Span.Mapper.meshBuilder.Add(Span.Mapper.ToPoint(f));
        }

        /// <summary>
        /// Makes an index relative to Base.
        /// </summary>
        internal int RebaseIndex(int i) => i - Base;

        internal int[] RebaseIndices(int[] h) => h.Select(BaseShift ??= RebaseOne).ToArray();

        internal int RebaseOne(int i) => i - Base;
    }

    private sealed class DoublyContext
    {
        public Affine3 frame;
        public bool sphere;
        public double major;
        public double reach;
        public double minor;
        public MeshBuilder Mesh;

        /// <summary>
        /// Azimuth around frame.Z, measured from frame.X toward frame.Y.
        /// </summary>
        internal double AngleU(Vec3 p)
        {
            var d = p - frame.O;
            return Math.Atan2(Vec3.Dot(d, frame.Y), Vec3.Dot(d, frame.X));
        }

        /// <summary>
        /// For a sphere this is latitude from the axis distance. For a torus it is the angle around
        /// the tube centre, which lies major units from the axis.
        /// </summary>
        internal double AngleV(Vec3 p)
        {
            var v = Vec3.Dot(p - frame.O, frame.Z);
            var r = IfcModel.Radial(p, frame).Length;
            return sphere ? Math.Atan2(v, r) : Math.Atan2(v, r - major);
        }

        /// <summary>
        /// Inverse of the flat mapping: u/reach gives the azimuth and v/minor the second angle. For
        /// a sphere at phi = 0, R = major and the height is 0.
        /// </summary>
        internal Vec3 PointAt(double u, double v)
        {
            var th = u / reach;
            var phi = v / minor;
            var R = sphere ? major * Math.Cos(phi) : major + minor * Math.Cos(phi);
            return frame.O + (frame.X * Math.Cos(th) + frame.Y * Math.Sin(th)) * R + frame.Z * (minor * Math.Sin(phi));
        }

        /// <summary>
        /// Like RadialMapper.ToFlats, but both angles are unwrapped against their previous values.
        /// Every flat gets Depth 0.
        /// </summary>
        internal List<Flat> ToFlats(List<Vec3> l)
        {
            var o = new List<Flat>();
            double? th = null, last = null;
            for (var i = 0; i < l.Count; i++)
            {
                var p = l[i];
                // The pole tolerance scales with reach but never drops below 1e-9.
                var pole = IfcModel.Radial(p, frame).Length < 1e-9 * Math.Max(1, reach);
                var v = AngleV(p);
                if (last is { } lv) v = IfcModel.UnwrapAngle(v, lv);
                last = v;
                if (pole)
                {
                    // At a pole the azimuth is undefined. The previous azimuth (or the next
                    // point's, for the first point) and the next point's azimuth each get a flat,
                    // which stretches the pole into an edge in flat space. The modulo makes the
                    // last point look at the first.
                    var a = th ?? AngleU(l[(i + 1) % l.Count]);
                    var b = IfcModel.UnwrapAngle(AngleU(l[(i + 1) % l.Count]), a);
                    o.Add(new Flat(a * reach, v * minor, 0, p));
                    if (Math.Abs(b - a) > 1e-9) o.Add(new Flat(b * reach, v * minor, 0, p));
                    th = b;
                }
                else
                {
                    var uu = AngleU(p);
                    if (th is { } pp) uu = IfcModel.UnwrapAngle(uu, pp);
                    th = uu;
                    o.Add(new Flat(uu * reach, v * minor, 0, p));
                }
            }

            return o;
        }
    }

    private sealed class DoublyCell
    {
        public double MinU;
        public double MaxU;
        public double MinV;
        public double MaxV;
        public List<Vec3> plane;
        public int Base;
        public DoublyContext Surface;
        public Func<Flat, double>? ClipMinU;
        public Func<Flat, double>? ClipMaxU;
        public Func<Flat, double>? ClipMinV;
        public Func<Flat, double>? ClipMaxV;
        public Func<Flat, int>? ToIndex;
        public Func<int, int>? FirstShift;
        public Func<int, int>? BaseShift;
        public Func<int[], int[]>? ShiftAll;

        /// <summary>
        /// Applies four half-plane clips in turn, one per cell edge. Each distance function is
        /// positive inside the cell, and crossing points come from InterpolateFlat.
        /// </summary>
        internal List<Flat> ClipToBounds(List<Flat> l)
            => Polygon2.ClipHalf(Polygon2.ClipHalf(Polygon2.ClipHalf(Polygon2.ClipHalf(l, ClipMinU ??= DistFromMinU, IfcModel.InterpolateFlat, 0d), ClipMaxU ??= DistFromMaxU, IfcModel.InterpolateFlat, 0d), ClipMinV ??= DistFromMinV, IfcModel.InterpolateFlat, 0d), ClipMaxV ??= DistFromMaxV, IfcModel.InterpolateFlat, 0d);

        internal double DistFromMinU(Flat f) => f.U - MinU;

        internal double DistFromMaxU(Flat f) => MaxU - f.U;

        internal double DistFromMinV(Flat f) => f.V - MinV;

        internal double DistFromMaxV(Flat f) => MaxV - f.V;

        internal int[] ToIndices(List<Flat> l)
            => l.Select(ToIndex ??= AddVertex).ToArray();

        internal int AddVertex(Flat f)
        {
            plane.Add(new Vec3(f.U, f.V, 0));
            // A stored original point is reused when present; only new clip points are evaluated
            // on the surface.
            return Surface.Mesh.Add(f.At ?? Surface.PointAt(f.U, f.V));
        }

        internal int RebaseIndex(int i) => i - Base;

        internal int[] RebaseIndices(int[] h) => h.Select(BaseShift ??= RebaseOne).ToArray();

        internal int RebaseOne(int i) => i - Base;
    }

    private sealed class BoundLoopReader2
    {
        public IfcModel Owner;
        public Dictionary<int, int> index;
        public MeshBuilder Mesh;

        internal int[] ReadLoop(StepEntity bound)
        {
            // Only IFCPOLYLOOP loops yield indices; any other loop type gives an empty array. A
            // second attribute of "F" reverses the loop order.
            var loop = Owner.File.Get(bound[0]);
            var ix = (loop?.Type == "IFCPOLYLOOP" ? IfcModel.Refs(loop[0]).ToArray() : []).Select(AddPointIndex).ToArray();
            return (bound[1] as StepEnum)?.Value == "F" ? [.. ix.Reverse()] : ix;
        }

        /// <summary>
        /// Caches mesh indices by STEP point id, so a point shared by several faces becomes a
        /// single mesh vertex.
        /// </summary>
        internal int AddPointIndex(int p)
            => index.TryGetValue(p, out var i) ? i : index[p] = Mesh.Add(Owner.Point(new StepRef(p)));
    }

    private sealed class IndexRemapper
    {
        public int[] PointMap;
        public MeshBuilder Mesh;
        public Func<object, int[]>? ReadIndices;

        /// <summary>
        /// Entries for which Vertex returns a negative value are dropped.
        /// </summary>
        internal int[] ResolveVertices(int[] ix) => ix.Select(i => IfcModel.Vertex(i, PointMap, Mesh.Vertices.Count)).Where(i => i >= 0).ToArray();

        internal int[] ResolveIndices(object i) => ResolveVertices(IfcModel.Indices(i));
    }

    private sealed class ProfileContext
    {
        public IfcModel Model;
        public StepEntity Entity;
        public int depth;

        internal List<Vec3> ApplyAxis2(List<Vec3> pts)
        {
            var xf = Model.Axis2(Entity[2]);
            return pts.Select(xf.Apply).ToList();
        }

        /// <summary>
        /// Multiplies the numeric attribute by the model's _len factor.
        /// </summary>
        internal double ReadLength(int i) => IfcModel.Num(Entity[i]) * Model._len;

        /// <summary>
        /// Passes depth + 1 so nested profile reads are counted.
        /// </summary>
        internal IEnumerable<(List<Vec3> Outer, List<List<Vec3>> Holes)> ReadProfile(StepEntity x)
            => Model.Profile(x, depth + 1);
    }

    private sealed class DerivedProfileOperator
    {
        public Affine3 Transform;
        public Func<List<Vec3>, List<Vec3>>? TransformLoop;

        /// <summary>
        /// Applies the same transform to the outer loop and to every hole.
        /// </summary>
        internal (List<Vec3> Outer, List<List<Vec3>> Holes) TransformProfile(
            (List<Vec3> Outer, List<List<Vec3>> Holes) a)
            => (a.Outer.Select(Transform.Apply).ToList(), a.Holes.Select(TransformLoop ??= TransformPoints).ToList());

        internal List<Vec3> TransformPoints(List<Vec3> h) => h.Select(Transform.Apply).ToList();
    }

    private sealed class IndexedCurveContext
    {
        public List<Vec3> Points;
        public Func<int, bool>? IsValid;
        public Func<int, Vec3>? PointAt;

        /// <summary>
        /// Indices are 1-based: the valid range is 1 to Count, and GetPoint subtracts 1.
        /// </summary>
        internal bool IsValidIndex(int i) => i >= 1 && i <= Points.Count;

        internal Vec3 GetPoint(int i) => Points[i - 1];
    }

    private sealed class CircleData
    {
        public Affine3 Placement2;
        public double Radius;
        public int Segments;

        /// <summary>
        /// Point k lies at angle 2πk/Segments before placement. For example, Segments = 4 and k = 1
        /// gives (0, Radius, 0).
        /// </summary>
        internal Vec3 SamplePoint(int k)
            => Placement2.Apply(new Vec3(Radius * Math.Cos(2 * Math.PI * k / Segments), Radius * Math.Sin(2 * Math.PI * k / Segments), 0));
    }

    private sealed class EllipseData
    {
        public Affine3 Placement3;
        public double RadiusX;
        public int Segments;
        public double RadiusY;

        /// <summary>
        /// Same as the circle sampling, but with separate radii along X and Y.
        /// </summary>
        internal Vec3 SamplePoint(int k)
            => Placement3.Apply(new Vec3(RadiusX * Math.Cos(2 * Math.PI * k / Segments), RadiusY * Math.Sin(2 * Math.PI * k / Segments), 0));
    }
}
