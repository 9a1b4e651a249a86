using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>Writes the model to an IFC file without a viewer; see <see cref="IfcExportOptions"/> for how it's shaped.</summary>
    public static IfcExportResult Write(Session session, string path, IfcExportOptions? options = null)
    {
        // The IFC name written into the file header is the file name alone, so the folder path
        // never reaches the file's contents.
        var (bytes, result) = Bytes(session, Path.GetFileName(path), options);
        // The bytes are built whole before anything touches disk, so a failure in building leaves
        // any existing file at the path as it was.
        AtomicFile.Write(path, bytes);
        // Bonsai's drawing styles, written beside the file when asked, with the files' names in a note.
        if (options?.BonsaiStyles == true)
        {
            // The styles come from the session's model, not from the written file, so they are
            // built after the IFC bytes succeed.
            var sheet = BonsaiStyles.Of(session.Model);
            var (css, patterns) = BonsaiStyles.FileNames(path);
            // GetDirectoryName returns null for a root path; the fallback then writes the style
            // files into the working folder.
            var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
            AtomicFile.WriteText(Path.Combine(folder, css), sheet.Css);
            AtomicFile.WriteText(Path.Combine(folder, patterns), sheet.Patterns);
            // The summary is a record, so the note is added by copying it with a new list that
            // holds the old notes and then this one.
            result = result with { Notes = [.. result.Notes, $"Bonsai drawing styles: {css} and {patterns} beside it."] };
        }
        // The path is set last so the caller's summary always names the file as given, even when
        // styles were written.
        return result with { Path = path };
    }

    /// <summary>
    /// The model as an IFC file on a stream — the writing <see cref="Write"/> does, without
    /// the atomic file.
    /// </summary>
    public static IfcExportResult Write(Session session, Stream output, string name, IfcExportOptions? options = null)
    {
        // A null options argument means defaults; the name given here is both the header name and
        // the summary's name.
        var w = new Writer(session, options ?? new IfcExportOptions()) { IfcName = name };
        w.Run();
        // The view definition follows the schema: IFC4X3 files get ReferenceView, IFC4 files
        // ReferenceView_V1.2.
        w.File.Write(output, name, w.Options.Ifc43 ? "ViewDefinition [ReferenceView]" : "ViewDefinition [ReferenceView_V1.2]", w.Options.SchemaName);
        return new(name, w.Options.SchemaName, w.Elements, w.PartCount, w.StoreyCount, w.Notes);
    }

    /// <summary>The written bytes and the summary, together for the caller that publishes them.</summary>
    public static (byte[] Bytes, IfcExportResult Result) Bytes(Session session, string name, IfcExportOptions? options = null)
    {
        // Each call builds a fresh writer, so no state carries over between exports of the same
        // session.
        var w = new Writer(session, options ?? new IfcExportOptions()) { IfcName = name };
        w.Run();
        // Same header choice as the stream overload; the two must stay in step, or the disk and
        // stream files would differ.
        return (w.File.ToArray(name, w.Options.Ifc43 ? "ViewDefinition [ReferenceView]" : "ViewDefinition [ReferenceView_V1.2]", w.Options.SchemaName),
            new(name, w.Options.SchemaName, w.Elements, w.PartCount, w.StoreyCount, w.Notes));
    }
}
