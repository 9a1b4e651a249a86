/// <summary>
/// Axis-aligned bounding boxes over a flat list of triangles, so that the
/// crossing test can walk down to the triangles it could possibly hit
/// instead of comparing every pair.  Built once, in the constructor, over
/// a copy of the triangles.
/// </summary>
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

public sealed class TriangleTree
{
    readonly Tri[] _tris;
    readonly int[] _order;
    Vec3[] _min;
    Vec3[] _max;
    int[] _first;
    int[] _count;
    int[] _right;
    int _nodes;
    public TriangleTree(IReadOnlyList<Tri> triangles)
    {
        _tris = triangles.ToArray();
        _order = Enumerable.Range(0, _tris.Length).ToArray();
        // A first guess at the node count; Build doubles the arrays when it runs past this.
        int cap = Math.Max(1, 2 * (_tris.Length / LeafSize + 1));
        _min = new Vec3[cap];
        _max = new Vec3[cap];
        _first = new int[cap];
        _count = new int[cap];
        _right = new int[cap];
        if (_tris.Length > 0) Build(0, _tris.Length);
    }

    public const int LeafSize = 8;

    public int Count => _tris.Length;

    /// <summary>The corner pair of the whole tree's bounds; zeroes when
    /// there are no triangles at all.</summary>
    public (Vec3 Min, Vec3 Max) Bounds => _nodes > 0 ? (_min[0], _max[0]) : (Vec3.Zero, Vec3.Zero);

    int Build(int start, int count)
    {
        // Nodes are numbered in the order they are built, so the root is always node 0.
        int node = _nodes++;
        if (node >= _min.Length)
        {
            int n = _min.Length * 2;
            Array.Resize(ref _min, n);
            Array.Resize(ref _max, n);
            Array.Resize(ref _first, n);
            Array.Resize(ref _count, n);
            Array.Resize(ref _right, n);
        }
        Vec3 lo = new(double.MaxValue, double.MaxValue, double.MaxValue);
        Vec3 hi = -lo;
        Vec3 cLo = lo, cHi = hi;
        for (int i = start; i < start + count; i++)
        {
            lo = Collisions.Min(lo, _tris[i].Min);
            hi = Collisions.Max(hi, _tris[i].Max);
            Vec3 c = (_tris[i].Min + _tris[i].Max) * 0.5;
            cLo = Collisions.Min(cLo, c);
            cHi = Collisions.Max(cHi, c);
        }

        _min[node] = lo;
        _max[node] = hi;
        Vec3 span = cHi - cLo;
        // Centres lying close to one point cannot be split along any axis, so they stay as one
        // leaf whatever their number.
        if (count <= LeafSize || Vec3.Dot(span, span) < 1e-12)
        {
            _first[node] = start;
            _count[node] = count;
        }
        else
        {
            int axis = span.X >= span.Y && span.X >= span.Z ? 0
                : span.Y >= span.Z ? 1 : 2;
            // Sorting the range on box-centre sums along the widest axis and halving it keeps each
            // child's triangles next to each other in _tris.
            Array.Sort(_tris, _order, start, count,
                Comparer<Tri>.Create((a, b) => Key(a, axis).CompareTo(Key(b, axis))));
            int half = count / 2;
            // A count of zero marks an inner node; _first then holds the left child, not a
            // triangle index.
            _count[node] = 0;
            int left = Build(start, half);
            int right = Build(start + half, count - half);
            _first[node] = left;
            _right[node] = right;
        }
        return node;
    }

    internal static double Key(in Tri t, int axis)
    {
        return axis switch
        {
            1 => t.Min.Y + t.Max.Y,
            0 => t.Min.X + t.Max.X,
            _ => t.Min.Z + t.Max.Z,
        };
    }

    /// <summary>The triangles whose boxes overlap another box, each shifted
    /// by <paramref name="shift"/>, added to <paramref name="output"/>.
    /// Iterative with an explicit stack.</summary>
    public void Query(Vec3 min, Vec3 max, Vec3 shift, List<Tri> output)
    {
        if (_nodes == 0) return;
        // The stack has a fixed size of 128; when it is full, a node's children are not pushed and
        // that branch is skipped.
        Span<int> stack = stackalloc int[128];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            int node = stack[--top];
            if (!Collisions.Overlap(_min[node], _max[node], min, max)) continue;
            if (_count[node] > 0)
            {
                for (int i = _first[node]; i < _first[node] + _count[node]; i++)
                    if (Collisions.Overlap(_tris[i].Min, _tris[i].Max, min, max))
                        output.Add(_tris[i].Shifted(shift));
            }
            else if (top + 2 <= stack.Length)
            {
                stack[top++] = _first[node];
                stack[top++] = _right[node];
            }
        }
    }

    /// <summary>Whether a point is inside the mesh this tree is built
    /// over; see <see cref="Collisions.Inside"/> for the rule and the
    /// ways round it is asked.</summary>
    public bool Inside(Vec3 point)
    {
        int agree = 0;
        for (int axis = 0; axis < 3; axis++)
        {
            if (axis == 2 && agree != 1) break;
            bool solid = (Crossings(point, Collisions.InsideRay(axis)) & 1) == 1;
            if (solid) agree++;
        }
        return agree >= 2;
    }

    int Crossings(Vec3 origin, Vec3 direction)
    {
        if (_nodes == 0) return 0;
        int hits = 0;
        // A zero direction component gives an infinity here, which the slab test accepts.
        Vec3 inv = new(1 / direction.X, 1 / direction.Y, 1 / direction.Z);
        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.Count > 0)
        {
            int node = stack.Pop();
            if (!RayMeetsBox(origin, inv, _min[node], _max[node])) continue;
            if (_count[node] > 0)
            {
                for (int i = _first[node]; i < _first[node] + _count[node]; i++)
                    if (Collisions.RayHits(origin, direction, _tris[i])) hits++;
            }
            else
            {
                stack.Push(_first[node]);
                stack.Push(_right[node]);
            }
        }
        return hits;
    }

    /// <summary>The nearest crossing of a ray with anything in this tree,
    /// no farther than <paramref name="far"/>, or null; triangles whose
    /// index <paramref name="skip"/> answers true for are passed over.</summary>
    public double? Cast(Vec3 origin, Vec3 direction, double far = double.MaxValue,
        Func<int, bool>? skip = null)
    {
        if (_nodes == 0) return null;
        Vec3 inv = new(1 / direction.X, 1 / direction.Y, 1 / direction.Z);
        double? best = null;
        var stack = new Stack<int>();
        stack.Push(0);
        while (stack.Count > 0)
        {
            int node = stack.Pop();
            // Once a hit is found, boxes beyond it are cut off, so only boxes that might hold
            // something nearer are opened.
            if (!RayMeetsBox(origin, inv, _min[node], _max[node], best ?? far)) continue;
            if (_count[node] > 0)
            {
                for (int i = _first[node]; i < _first[node] + _count[node]; i++)
                {
                    if (skip != null && skip(_order[i])) continue;
                    // Nearer hits win; with the less-or-equal test, an equally near later one also
                    // replaces it.
                    if (Collisions.RayDistance(origin, direction, _tris[i]) is { } d && d <= (best ?? far))
                        best = d;
                }
            }
            else
            {
                stack.Push(_first[node]);
                stack.Push(_right[node]);
            }
        }
        return best;
    }

    /// <summary>Slab test, kept simple: a ray with a zero direction on
    /// some axis relies on IEEE infinities doing the right clamping,
    /// which the comparisons below tolerate.  The far edge is capped
    /// where a trace has already met something: no box can matter past
    /// that point.</summary>
    static bool RayMeetsBox(Vec3 o, Vec3 inv, Vec3 min, Vec3 max, double far = double.MaxValue)
    {
        double
            t1 = (min.X - o.X) * inv.X, t2 = (max.X - o.X) * inv.X,
            t3 = (min.Y - o.Y) * inv.Y, t4 = (max.Y - o.Y) * inv.Y,
            t5 = (min.Z - o.Z) * inv.Z, t6 = (max.Z - o.Z) * inv.Z;
        double near = Math.Max(Math.Max(Math.Min(t1, t2), Math.Min(t3, t4)), Math.Min(t5, t6));
        double edge = Math.Min(Math.Min(Math.Max(t1, t2), Math.Max(t3, t4)), Math.Max(t5, t6));
        // The box counts only if the ray's way through it reaches ahead of the origin and starts
        // no later than far.
        return edge >= Math.Max(near, 0) && near <= far;
    }
}
