using System.Security.Cryptography;
using System.Text;

namespace Zensaren.Model;

/// <summary>Content digests: SHA-256 written as 64 lowercase hex digits.</summary>
public static class Hashes
{
    /// <summary>The SHA-256 of exact bytes.</summary>
    public static string Sha256Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>The SHA-256 of a text's UTF-8 bytes.</summary>
    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    /// <summary>The SHA-256 of what is left in a stream.</summary>
    public static string Sha256Hex(Stream stream) => Convert.ToHexStringLower(SHA256.HashData(stream));

    /// <summary>The digest a project's script is stored with: the SHA-256 of its code's UTF-8 bytes.</summary>
    public static string Script(string code) => Sha256Hex(code);
}
