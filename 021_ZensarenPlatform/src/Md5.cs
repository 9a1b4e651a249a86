/*
 * Computes the MD5 digest of a byte span in managed code. HashData pads the input into 64-byte
 * blocks ending in the bit length, folds each block through 64 steps into four running words, and
 * writes those words out little-endian. S supplies each step's rotation and K its additive
 * constant.
 */
using System;
using System.Linq;

namespace Zensaren.Platform;

/// <summary>
/// MD5 (RFC 1321), implemented here rather than borrowed from
/// <c>System.Security.Cryptography</c>: it does not depend on the host's crypto
/// provider (FIPS mode refuses MD5), and one implementation produces one
/// answer across .NET and .NET Framework. It is an integrity check, not a
/// security boundary.
/// </summary>
public static class Md5
{
    /// <summary>The MD5 of <paramref name="data"/>, sixteen bytes.</summary>
    public static byte[] HashData(ReadOnlySpan<byte> data)
    {
        // Padding needs one 0x80 byte and eight length bytes, rounded up to whole 64-byte blocks:
        // 55 bytes fit in 64, 56 bytes need 128, and empty input gives one block.
        int length = ((data.Length + 8) / 64 + 1) * 64;
        byte[] m = new byte[length];
        data.CopyTo(m);
        m[data.Length] = 0x80;
        // The bit count fills the last eight bytes little-endian; the reverse below keeps that
        // order on big-endian hosts.
        BitConverter.TryWriteBytes(m.AsSpan(length - 8), (ulong)data.Length * 8);
        if (!BitConverter.IsLittleEndian)
            m.AsSpan(length - 8).Reverse();

        uint a0 = 0x67452301, b0 = 0xefcdab89, c0 = 0x98badcfe, d0 = 0x10325476;
        var x = new uint[16];
        for (int i = 0; i < length; i += 64)
        {
            // Each block is read as sixteen little-endian words.
            for (int j = 0; j < 16; j++)
                x[j] = (uint)(m[i + j * 4] | m[i + j * 4 + 1] << 8
                    | m[i + j * 4 + 2] << 16 | m[i + j * 4 + 3] << 24);

            uint a = a0, b = b0, c = c0, d = d0;
            for (int j = 0; j < 64; j++)
            {
                uint f;
                int g;
                // Each group of sixteen steps uses its own mixing function and word order g.
                switch (j / 16)
                {
                    case 0: f = (b & c) | (~b & d); g = j; break;
                    case 1: f = (d & b) | (~d & c); g = (5 * j + 1) % 16; break;
                    case 2: f = b ^ c ^ d; g = (3 * j + 5) % 16; break;
                    default: f = c ^ (b | ~d); g = 7 * j % 16; break;
                }
                f += a + K[j] + x[g];
                a = d;
                d = c;
                c = b;
                // Rotate left by S[j]; the other registers shift one place each step.
                b += f << S[j] | f >> 32 - S[j];
            }
            // Each block's result adds onto the running state, so each block depends on all before
            // it.
            a0 += a;
            b0 += b;
            c0 += c;
            d0 += d;
        }

        var hash = new byte[16];
        BitConverter.TryWriteBytes(hash.AsSpan(0), a0);
        BitConverter.TryWriteBytes(hash.AsSpan(4), b0);
        BitConverter.TryWriteBytes(hash.AsSpan(8), c0);
        BitConverter.TryWriteBytes(hash.AsSpan(12), d0);
        // The digest is the four words in little-endian byte order on any host.
        if (!BitConverter.IsLittleEndian)
            for (int i = 0; i < 16; i += 4)
                hash.AsSpan(i, 4).Reverse();
        return hash;
    }

    static readonly int[] S =
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21,
    };

    /// <summary>
    /// K[i] is the integer part of |sin(i+1)| times 2^32.
    /// </summary>
    static readonly uint[] K = Enumerable.Range(0, 64)
        .Select(i => (uint)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0))
        .ToArray();
}
