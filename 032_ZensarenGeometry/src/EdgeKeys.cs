using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Geometry
{
  // The kernel's edge-identity primitive: an undirected vertex PAIR packed into one int64, with a
  // mixed-hash comparer for edge dictionaries. Pure value arithmetic; ordinal equality only.
  public static class EdgeKeys
  {
    /// <summary>
    /// Casting b through uint stops sign extension from overwriting the high half. For example,
    /// Pack(1, 2) = 0x0000000100000002.
    /// </summary>
    public static long Pack(int a, int b) => ((long)a << 32) | (uint)b;

    /// <summary>
    /// Ordering the two ends makes (a, b) and (b, a) share one key.
    /// </summary>
    public static long Undirected(int a, int b) => a < b ? Pack(a, b) : Pack(b, a);

    /// <summary>
    /// Reverses Pack exactly, negative ends included.
    /// </summary>
    public static (int A, int B) Ends(long e) => ((int)(e >> 32), (int)e);

    public static readonly IEqualityComparer<long> Comparer = new Mixed();

    private sealed class Mixed : IEqualityComparer<long>
    {
      public bool Equals(long a, long b) => a == b;

      // golden-ratio multiply + xor-fold: dense sequential (a,b) pairs spread uniformly.
      public int GetHashCode(long e)
      {
        // Multiplying spreads the low bits across the word, then the xor folds both halves into
        // the 32-bit hash.
        ulong h = (ulong)e * 0x9E3779B97F4A7C15UL;
        return (int)(h >> 32) ^ (int)h;
      }
    }
  }
}
