using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Zensaren.Model;

/// <summary>
/// IFC GlobalIds: a GUID's 128 bits written as 22 digits of the IFC base-64 alphabet, most
/// significant first, so the first digit is always 0 to 3.
/// </summary>
public static class GlobalId
{
    /// <summary>The number of characters in a GlobalId.</summary>
    public const int Length = 22;

    const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

    /// <summary>A new random GlobalId.</summary>
    public static string New() => FromGuid(Guid.NewGuid());

    /// <summary>The GlobalId of a GUID, read in its canonical (text) byte order.</summary>
    public static string FromGuid(Guid guid)
    {
        var n = new BigInteger(guid.ToByteArray(bigEndian: true), isUnsigned: true, isBigEndian: true);
        var chars = new char[Length];
        for (var i = Length - 1; i >= 0; i--)
        {
            chars[i] = Chars[(int)(n % 64)];
            n /= 64;
        }
        return new string(chars);
    }

    /// <summary>The GUID a GlobalId stands for; throws on a text that is not one.</summary>
    public static Guid ToGuid(string id)
    {
        if (!IsValid(id)) throw new FormatException($"„{id}” is not a GlobalId.");
        var n = BigInteger.Zero;
        foreach (var c in id) n = n * 64 + Chars.IndexOf(c);
        var bytes = n.ToByteArray(isUnsigned: true, isBigEndian: true);
        // Leading zero bytes are dropped by BigInteger, so they are padded back to 16.
        var full = new byte[16];
        bytes.CopyTo(full, 16 - bytes.Length);
        return new Guid(full, bigEndian: true);
    }

    /// <summary>Whether the text is 22 digits of the alphabet with a first digit of 0 to 3.</summary>
    public static bool IsValid(string? id) =>
        id is { Length: Length } && id[0] is >= '0' and <= '3' && id.All(c => Chars.Contains(c));

    /// <summary>The same seed and key always give the same id: the MD5 of "seed/key" read as a GUID.</summary>
    public static string Derive(string seed, string key) =>
        FromGuid(new Guid(MD5.HashData(Encoding.UTF8.GetBytes(seed + "/" + key))));
}
