namespace Zensaren.Protocol;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;

using Platform;
using Platform.Cde;
using Model;
using Package;

// Issuing a package out to the people who need it. Three ways, all reading the files
// the issue keeps in the project file:
//   - `file` takes one named file out of it;
//   - `zip` lays the whole package into one archive;
//   - `publish` writes it into a folder on this computer: the one the user names, or
//    the project folder when none is named. Missing folders are created.
public static class CdeDeliverables
{
    static CdeIssues.Issue Issue(IModelView m, string id)
    {
        var e = m.Get(id ?? "");
        if (e == null || e.Class != "ZensarenIssue") throw new CommandException("There is no such issue.");

        return CdeIssues.Read(e);
    }

    // One named file of an issue, from the package.
    public static (string Name, byte[] Data) File(IModelView m, PackageIssues store, string id, string name)
    {
        var issue = Issue(m, id);
        // Names match ignoring case; the first match wins.
        var f = issue.Files.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new CommandException($"Issue {issue.Number} has no file {name}.");
        if (!f.Stored || !store.Has(f.Sha256))
            throw new CommandException(f.Name + " is not kept in the project file" + (f.Kind == "ifc" ? " (the IFC is kept only when asked)" : "") + ".");

        return (f.Name, store.Get(f.Sha256));
    }

    static (List<(IssuedFile F, byte[] D)> Have, List<string> Missing) Files(CdeIssues.Issue issue, PackageIssues store)
    {
        var have = new List<(IssuedFile, byte[])>();
        var gone = new List<string>();
        foreach (var f in issue.Files)
        {
            if (f.Stored && store.Has(f.Sha256)) have.Add((f, store.Get(f.Sha256)));
            else gone.Add(f.Name);
        }
        return (have, gone);
    }

    // Every file of the issue in one zip, returned as the bytes it wrote.
    public static (string Name, byte[] Data, List<string> Missing) Zip(IModelView m, PackageIssues store, string id)
    {
        var issue = Issue(m, id);
        var (have, gone) = Files(issue, store);
        // Some missing files are allowed and reported; none at all is not.
        if (have.Count == 0) throw new CommandException($"Issue {issue.Number} keeps no file in the project file.");

        using var ms = new MemoryStream();
        // The stream is left open, and the archive is closed before ToArray, so the finished zip
        // is what gets returned.
        using (var a = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (f, data) in have)
            {
                // Each entry stream is closed before the next entry is made, as a zip in Create
                // mode allows one open entry at a time.
                using var e = a.CreateEntry(f.Name, CompressionLevel.Optimal).Open();
                e.Write(data);
            }
        }

        // "A.json" gives "A.zip"; with no JSON file, number 3 at revision P01 gives "Issue 3
        // P01.zip".
        var name = issue.Files.FirstOrDefault(f => f.Kind == "json")?.Name;
        return (name == null ? $"Issue {issue.Number} {issue.Revision}.zip" : Path.ChangeExtension(name, ".zip"), ms.ToArray(), gone);
    }

    // Publish the issue into a folder on this computer. `flat` puts the files straight
    // into the folder, as they are. Otherwise they go into the folder of their container
    // under it, and the folders of all containers are made too. A folder that does not
    // exist is made.
    public static JsonObject Publish(IModelView m, PackageIssues store, string id, string? folder, bool flat)
    {
        var issue = Issue(m, id);
        // The folder to publish into: the one the user picked; failing that, the
        // project folder.
        var root = (string.IsNullOrEmpty(folder) ? Cde.Folder(m) : folder)
            ?? throw new CommandException("Choose a folder, or the project folder first (Manage → Project folder).");
        var path = flat ? root : Path.Combine(root, issue.Container);
        // Only a flat publish may make the chosen folder itself. Otherwise a project folder that
        // is absent is not made afresh here.
        if (!flat && !Directory.Exists(root))
            throw new CommandException("The project folder is not on this computer right now.");

        Directory.CreateDirectory(path);
        // The folders the CDE layout expects.
        if (!flat) foreach (var c in CdeRevisions.Containers)
            Directory.CreateDirectory(Path.Combine(root, c));

        var (have, gone) = Files(issue, store);

        // Each file written is dated to the time the issue was made.
        var writtenAt = DateTime.TryParse(issue.At,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? (DateTime?)t : null;

        // A file already there with the same content is counted, not written again.
        var written = new JsonArray();
        var same = 0;
        foreach (var (f, data) in have)
        {
            var where = Path.Combine(path, f.Name);
            // Sizes are compared first, so a file of another size is rewritten without being read
            // and hashed.
            if (System.IO.File.Exists(where) && new FileInfo(where).Length == data.Length
                && CdeTransmittal.Sha256(System.IO.File.ReadAllBytes(where)) == f.Sha256)
            { same++; continue; }

            System.IO.File.WriteAllBytes(where, data);
            // The written file is kept even when its date cannot be set; it then carries the time
            // of writing.
            if (writtenAt is { } when)
                try { System.IO.File.SetLastWriteTimeUtc(where, when); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            written.Add(f.Name);
        }

        return new JsonObject
        {
            ["path"] = path,
            ["written"] = written,
            ["same"] = same,
            ["missing"] = new JsonArray(gone.Select(x => (JsonNode?)x).ToArray())
        };
    }
}
