using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.PdfRemarks;

namespace Zensaren.Protocol;

/// <summary>
/// Reads PDF review remarks and associates them with what they were issued as. The reading itself
/// is done by <c>CdeRemarks</c>. This side finds the file and the issue manifests beside it.
/// </summary>
public static class CdePdfRemarks
{
    /// <summary>Reads remarks from a host file named by <c>path</c>, or from base64 bytes in <c>data</c>.</summary>
    public static JsonObject Read(Session session, JsonObject p)
    {
        byte[] data;
        string name;
        List<ManifestFile>? issuedFiles;
        // Bytes sent inline take precedence over a path. They have no folder beside them, so no
        // manifests are read and the name falls back to a default.
        if ((string?)p["data"] is string b64)
        {
            try { data = Convert.FromBase64String(b64); } catch (FormatException) { throw new CommandException("The file's bytes are not base64."); }
            name = (string?)p["name"] ?? "file.pdf";
            issuedFiles = null;
        }
        else
        {
            // The path is checked by HostFiles before any file access.
            var path = HostFiles.Check((string?)p["path"] ?? throw new CommandException("The file's path is missing."));
            if (!File.Exists(path)) throw new CommandException($"There is no file at {path}.");
            data = File.ReadAllBytes(path);
            name = Path.GetFileName(path);
            issuedFiles = Manifests(Path.GetDirectoryName(path));
        }
        // An empty file fails here, before the reader is given zero bytes.
        if (data.Length == 0) throw new CommandException("The file is empty.");
        var result = CdeRemarks.FromPdf(session.Model, data, name, issuedFiles, (string?)p["sheetId"]);
        // The path the caller passed goes back as given, not the checked path, and only when a
        // path was supplied.
        if ((string?)p["path"] is string p2)
            result["path"] = p2;
        return result;
    }

    /// <summary>Reads the issue manifests in a folder, meaning the JSON files of format <c>zensaren-issue/1</c>. It keeps each PDF's sheet and revision.</summary>
    public static List<ManifestFile> Manifests(string? folder)
    {
        var list = new List<ManifestFile>();
        // A missing or null folder gives an empty list rather than an error.
        if (folder is null || !Directory.Exists(folder)) return list;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                // Files over about 4 MB are skipped without being parsed.
                if (new FileInfo(file).Length > 4_000_000) continue;
                // Only JSON objects whose format is exactly zensaren-issue/1 count. Other JSON in the
                // folder is ignored.
                if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject root || (string?)root["format"] != "zensaren-issue/1") continue;
                var revision = (string?)root["revision"] ?? "";
                var manifestName = Path.GetFileName(file) ?? "";
                var transmittal = (string?)root["transmittal"];
                foreach (var f in (root["files"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
                {
                    var n = (string?)f["name"];
                    if (n is not { Length: > 0 }) continue;
                    // The files a client read are the PDFs. They are not the model behind them, and
                    // not the cover a transmittal goes out with.
                    if (((string?)f["kind"] ?? "pdf") != "pdf") continue;
                    // The transmittal cover is matched by name, case-insensitively, so it is never
                    // taken as an issued sheet.
                    if (string.Equals(n, transmittal, StringComparison.OrdinalIgnoreCase)) continue;
                    // Each entry carries its manifest's revision, or an empty string when the
                    // manifest names none.
                    list.Add(new ManifestFile(n, (string?)f["sheetId"], revision, manifestName));
                }
            }
            catch (Exception) { }
        }
        return list;
    }

    /// <summary>The PDFs in the project folder's Shared and Published folders that were issued from this model. Each comes with its sheet and revision. It also tells whether the file changed since it was issued and since its remarks were last read.</summary>
    public static JsonArray Scan(Session session, JsonObject p)
    {
        var model = session.Model;
        // A folder given in the arguments overrides the model's project folder. Only the given one
        // passes through HostFiles.Check.
        var folder = (string?)p["folder"] is { Length: > 0 } given ? HostFiles.Check(given) : Cde.Folder(model) ?? throw new CommandException("Choose the project folder first (Manage → Project folder).");
        if (!Directory.Exists(folder)) throw new CommandException("The project folder is not on this computer right now.");
        var issues = CdeIssues.All(model);
        // Newest read per PDF, across every document that has been read.
        var read = CdeRemarks.Of(model, null).Select(e => (((string?)(e.Attrs["source"] as JsonObject)?["file"] ?? "").ToLowerInvariant(),
            (string?)(e.Attrs["source"] as JsonObject)?["read"] ?? ""))
            .Where(x => x.Item1.Length > 0)
            .GroupBy(x => x.Item1, x => x.Item2)
            .ToDictionary(g => g.Key, g => g.Max());
        var files = new JsonArray();
        foreach (var container in new[] { "Shared", "Published" })
        {
            var folderPath = Path.Combine(folder, container);
            if (!Directory.Exists(folderPath)) continue;
            var manifests = Manifests(folderPath);
            foreach (var path in Directory.EnumerateFiles(folderPath, "*.pdf").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(path);
                // The issue register is searched newest-last, so the latest issue that lists this
                // PDF wins. Manifests on disk are only a fallback.
                var issue = issues.AsEnumerable().Reverse().FirstOrDefault(i => i.Files.Any(f => f.Kind == "pdf" && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)));
                // The file list is not filtered by kind here. If an earlier non-PDF entry shares
                // the name, it is the one taken.
                var issued = issue?.Files.First(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                var known = issued == null ? manifests.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) : null;
                if (issued == null && known == null) continue;
                var sheetId = issued?.SheetId ?? known?.SheetId;
                // A file with no sheet id stands for a whole drawing set rather than a single
                // sheet.
                bool set = issued != null && issued.SheetId == null || known != null && known.SheetId == null;
                // A file with neither a sheet nor a set mark is skipped.
                if (sheetId == null && !set) continue;
                // An issued set counts only when it is the set this model's drawing list names.
                // The issue register may also list other sets.
                if (issued != null && issued.SheetId == null)
                {
                    var singleSheet = (string?)Cde.Names(model, new JsonObject { ["revision"] = issue!.Revision, ["status"] = issue.Status })["set"];
                    if (singleSheet != null && !string.Equals(singleSheet, name, StringComparison.OrdinalIgnoreCase)) continue;
                }
                // A sheet id that no longer resolves to a ZensarenSheet leaves the sheet fields null,
                // but the file is still listed.
                var w = sheetId != null && model.Get(sheetId) is Entity { Class: "ZensarenSheet" } s ? s : null;
                var mod = File.GetLastWriteTimeUtc(path);
                // Issue times are read as UTC. An unparsable time counts as unknown, which marks
                // the file as newer.
                var at = issue != null && DateTime.TryParse(issue.At, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var a) ? a : (DateTime?)null;
                var last = read.GetValueOrDefault(name.ToLowerInvariant());
                var read2 = last != null && DateTime.TryParse(last, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var r) ? r : default(DateTime?);
                // "Newer" allows one minute of slack after the issue time, so a copy written just
                // after issuing is not flagged. "Unread" also needs the file to be newer than its
                // latest remark read.
                files.Add(new JsonObject
                {
                    ["path"] = path, ["name"] = name, ["container"] = container, ["sheetId"] = w?.Id, ["sheetNumber"] = w?.Str("number"), ["sheetName"] = w?.Name, ["set"] = set,
                    ["revision"] = issue?.Revision ?? known?.Revision, ["issue"] = issue?.Name, ["modified"] = mod.ToString("o", CultureInfo.InvariantCulture),
                    ["newer"] = at == null || mod > at.Value.AddMinutes(1), ["read"] = last,
                    ["unread"] = (at == null || mod > at.Value.AddMinutes(1)) && (read2 == null || mod > read2.Value)
                });
            }
        }
        return files;
    }
}
