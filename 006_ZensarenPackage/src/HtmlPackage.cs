/*
 * Writes a web page with an optional package appended after a separator line, and recognizes such
 * files from their bytes. The page comes first; when a package writer is given, the separator line
 * follows and the callback writes the package bytes to the same stream. On reading, IsPage looks
 * for an HTML start after an optional byte order mark and whitespace. IsZensarenPage also requires
 * the meta name marker near the start. HasPackage then opens the whole buffer as a zip and
 * requires a manifest.json entry, and Check turns those two failures into distinct exceptions.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace Zensaren.Package;

public static class HtmlPackage
{
    public const string Suffix = ".html";
    public const string MetaName = "zensaren-package";
    /// <summary>
    /// The plaintext element makes a browser treat everything after it as text rather than markup,
    /// and hidden keeps those trailing package bytes out of view.
    /// </summary>
    public const string Tail = "<plaintext hidden>";
    /// <summary>
    /// Only this many leading bytes are searched for the meta marker.
    /// </summary>
    private const int HeadBytes = 8192;
    public static readonly string Meta = $"<meta name=\"{MetaName}\" content=\"zensaren-project 3\">";

    public static void Write(Stream output, string page, Action<Stream>? package)
    {
        output.Write(Encoding.UTF8.GetBytes(page));
        if (package is null) return;
        // The separator sits on its own line, so the package starts directly after a newline.
        output.Write(Encoding.UTF8.GetBytes("\n" + Tail + "\n"));
        package(output);
    }

    public static bool IsPage(ReadOnlySpan<byte> bytes)
    {
        // A UTF-8 byte order mark is three bytes (EF BB BF) and is skipped before the whitespace.
        int start = bytes.StartsWith("\uFEFF"u8) ? 3 : 0;
        while (start < bytes.Length && bytes[start] is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ') start++;
        ReadOnlySpan<byte> at = bytes[start..];
        // The comparison lowercases the input, so "<!DOCTYPE HTML" and "<HTML" also match.
        return StartsWithIgnoringCase(at, "<!doctype html"u8) || StartsWithIgnoringCase(at, "<html"u8);
    }

    public static bool IsPage(string path)
    {
        using FileStream stream = File.OpenRead(path);
        byte[] head = new byte[64];
        // A file shorter than 64 bytes gives a shorter span instead of throwing.
        int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return IsPage(head.AsSpan(0, read));
    }

    /// <summary>
    /// Matches only the name attribute, not its content, within the first 8192 bytes of the buffer,
    /// byte order mark included.
    /// </summary>
    public static bool IsZensarenPage(ReadOnlySpan<byte> bytes)
        => IsPage(bytes) && bytes[..Math.Min(bytes.Length, HeadBytes)].IndexOf(Encoding.UTF8.GetBytes($"name=\"{MetaName}\"")) >= 0;

    public static bool HasPackage(byte[] bytes)
    {
        if (!IsZensarenPage(bytes)) return false;
        // A buffer that cannot be read as a zip counts as having no package rather than
        // propagating the exception.
        try
        {
            using ZipArchive zip = new(new MemoryStream(bytes, writable: false), ZipArchiveMode.Read);
            return zip.GetEntry("manifest.json") is not null;
        }
        catch (InvalidDataException) { return false; }
    }

    public static void Check(byte[] bytes)
    {
        // The tests run in order, so an unmarked page gets the first message, and a marked page
        // without a readable manifest gets the second.
        if (!IsZensarenPage(bytes))
            throw new InvalidDataException("This web page was not written by Zensaren: only a page Zensaren exported (File → Zensaren for the browser) opens as a project.");
        if (!HasPackage(bytes))
            throw new InvalidDataException("This Zensaren page was exported without its project: it shows the model in a browser but cannot be opened. Export it again with the project included.");
    }

    private static bool StartsWithIgnoringCase(ReadOnlySpan<byte> s, ReadOnlySpan<byte> prefix)
    {
        if (s.Length < prefix.Length) return false;
        // Each input byte is lowercased through char, so prefix must already be lowercase ASCII;
        // for example 'D' (68) becomes 'd' (100).
        for (int i = 0; i < prefix.Length; i++) if (char.ToLowerInvariant((char)s[i]) != prefix[i]) return false;
        return true;
    }
}
