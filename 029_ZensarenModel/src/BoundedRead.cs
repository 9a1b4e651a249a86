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

    /// <summary>
    /// Everything up to the stream's end, at most <paramref name="ceiling"/> bytes; a stream that holds
    /// more is refused with an <see cref="InvalidDataException"/> naming <paramref name="what"/>.
    /// </summary>
    public static byte[] ToEnd(Stream stream, long ceiling, string what)
    {
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (output.Length + read > ceiling) throw new InvalidDataException($"{what} is too large to read.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
