namespace Zensaren.Platform;

/// <summary>
/// Atomic publish: stream to a unique <c>*.saving</c> sibling, flush to
/// disk, then rename over the target. Readers only ever see a complete
/// file. The temp name is unique per call - two writers never share a
/// temp path.
/// <para>If <paramref name="write"/> throws, the partial temp is deleted
/// and the target is left untouched.</para>
/// </summary>
public static class AtomicFile
{
    /// <summary>Unique sibling temp name ("&lt;path&gt;.&lt;guid&gt;.saving"):
    /// two writers get different temp paths, so neither can overwrite or
    /// delete the other's in-flight file.</summary>
    private static string TempOf(string path) =>
        path + "." + Guid.NewGuid().ToString("N")[..8] + ".saving";

    public static void Write(string path, Action<Stream> write)
    {
        // Eight hex characters of a new guid give each call its own temp path.
        var tmp = TempOf(path);
        try
        {
            // CreateNew: O_CREAT|O_EXCL. With the guid name this never
            // fires in practice; kept as defense against a same-name
            // sibling slipping through.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(fs);
                // The data is forced to disk before the rename; otherwise a crash could publish a
                // name that points at unwritten data.
                fs.Flush(flushToDisk: true);    // fsync before publish
            }
            // The rename happens only after the stream is closed and flushed, so the target is
            // replaced only by a fully written file.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best-effort temp cleanup; a cleanup failure must never
            // mask the original publish failure, so swallow IO errors only.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception c) when (c is IOException or UnauthorizedAccessException) { }
            // The original exception is rethrown even when the temp file was deleted.
            throw;                  // target untouched
        }
    }

    public static void Write(string path, byte[] bytes) =>
        Write(path, s => s.Write(bytes));

    public static void Write(string path, ArraySegment<byte> bytes) =>
        Write(path, s => s.Write(bytes));

    /// <summary>
    /// GetBytes emits no byte order mark, so the file holds only the encoded text.
    /// </summary>
    public static void WriteText(string path, string text) =>
        Write(path, System.Text.Encoding.UTF8.GetBytes(text));
}
