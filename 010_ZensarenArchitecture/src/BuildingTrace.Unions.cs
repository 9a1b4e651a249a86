/*
 * Disjoint-set forest over integer ids that can grow one at a time: Find walks to a set's root
 * while halving the path, and Union links one root under the other.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Architecture;

public static partial class BuildingTrace
{
    sealed class UnionFind(int n)
    {
        readonly List<int> _p = [.. Enumerable.Range(0, n)];
        public int Count => _p.Count;
        /// <summary>
        /// A new id equals the old count and starts as its own one-member set.
        /// </summary>
        public void Add() => _p.Add(_p.Count);

        public int Find(int x)
        {
            while (_p[x] != x) x = _p[x] = _p[_p[x]];
            return x;
        }

        public void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            // With no rank kept, a's root always goes under b's.
            if (a != b) _p[a] = b;
        }
    }
}
