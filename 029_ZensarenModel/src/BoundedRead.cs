namespace Zensaren.Model;

/// <summary>Reads of a stream whose length is known beforehand, refusing one that is shorter or longer.</summary>
public static class BoundedRead
{
    /// <summary>
    /// Exactly <paramref name="length"/> bytes, and nothing after them; <paramref name="what"/> names the
    /// source in the message of an <see cref="InvalidDataException"/>.
    /// </summary>
    public static byte[] Exactly(Stream stream, long length, string what)
    {
        if (length < 0 || length > Array.MaxLength) throw new InvalidDataException($"{what} is too large to read.");
        var bytes = new byte[length];
        if (stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false) != bytes.Length)
            throw new InvalidDataException($"{what} is shorter than it says.");
        if (stream.ReadByte() >= 0) throw new InvalidDataException($"{what} is longer than it says.");
        return bytes;
    }
}
