using System.Text.Json.Nodes;
using PdfRemarksModule = Zensaren.Platform.Cde.PdfRemarks.CdeRemarks;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// The CDE (ISO 19650): the project folder, the naming convention on the project, the
/// documents of the project, the checks, and the records of what was issued.
/// Revision numbers are read off the issues recorded (CdeIssues); no counter is kept.
///
/// Everything here registers under the key "cde". The folder and the convention are
/// data on the project; an issue is an entity.
public static class Cde
{
    public const string Key = "cde";

    // ---- Settings ----

    public static JsonObject Settings(IModelView m) =>
        Spatial.Project(m)?.Attrs[Key] as JsonObject ?? new JsonObject();

    public static string? Folder(IModelView m)
    {
        var f = (string?)Settings(m)["folder"];
        // An empty string is treated the same as no folder.
        return string.IsNullOrEmpty(f) ? null : f;
    }

    private static void Write(ICommandContext ctx, Action<JsonObject> change)
    {
        var project = Spatial.Project(ctx.Model)
            ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        // The stored object is deep-cloned before the change runs, so the change never edits the
        // node the current project still holds, and the project is replaced as a whole.
        var cde = (attrs[Key] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        change(cde);
        attrs[Key] = cde;
        ctx.Replace(project.With(attrs: attrs));
    }

    private static bool Exists(string? folder)
    {
        // The check is false for a null folder, and any exception from the file system also gives
        // false.
        try { return folder != null && Directory.Exists(folder); }
        catch { return false; }
    }

    /// <summary>
    /// A missing key, or a value that is not a JSON boolean, counts as false.
    /// </summary>
    private static bool Flag(JsonObject a, string key) =>
        (a[key] as JsonValue)?.TryGetValue<bool>(out var v) == true && v;

    // ---- Sheets ----

    /// The sheets to work with: the ids, if given; otherwise all.
    public static List<Entity> SheetsOf(IModelView m, JsonNode? ids)
    {
        var all = m.OfClass("ZensarenSheet").ToList();
        if (ids is not JsonArray a) return all;
        return a.OfType<JsonNode>().Select(x => (string?)x).OfType<string>()
            .Select(id => all.FirstOrDefault(s => s.Id == id)
                ?? throw new CommandException("There is no such sheet.")).ToList();
    }

    // ---- Documents ----

    public static List<Entity> DocumentsOf(IModelView m, JsonNode? ids)
    {
        var all = Documents.Documents.All(m).ToList();
        if (ids is not JsonArray a) return all;
        return a.Select(x => (string?)x).OfType<string>()
            .Select(id => all.FirstOrDefault(d => d.Id == id)
                ?? throw new CommandException("There is no such document.")).ToList();
    }

    /// A document's name: its type and its place among the project's documents of
    /// that type.
    public static string DocumentName(IModelView m, CdeNaming naming, Entity doc)
    {
        var type = Documents.Documents.IsoType(doc);
        // The number is the document's 1-based place among documents of the same type, in the
        // order Documents.All gives. Removing an earlier document of that type renumbers the later
        // ones.
        var number = Documents.Documents.All(m)
            .Where(d => Documents.Documents.IsoType(d) == type)
            .Select(d => d.Id).ToList().IndexOf(doc.Id) + 1;
        // IndexOf gives -1 for a document not in the list, which would make 0 here, so the number
        // is never less than 1.
        return naming.ForDocument(type, Math.Max(number, 1));
    }

    // ---- Commands ----

    /// The naming: stored on the project, as the hooks may adjust it.
    public static CdeNaming Naming(IModelView m) =>
        (CdeHooks.Naming?.Invoke(CdeNaming.Of(m)) ?? CdeNaming.Of(m));

    /// What issuing these sheets and documents gives: one filename per sheet, each
    /// document at its own code, the model's name, the set, and the transmittal.
    public static JsonObject Names(IModelView m, JsonObject a)
    {
        var naming = Naming(m);
        // With "of", the revision and the number continue that issue's series, and an unknown id
        // is refused. Without it, the next project revision and a new number are used.
        var of = (string?)a["of"] is { Length: > 0 } o
            ? CdeIssues.SeriesOf(m, o) ?? throw new CommandException(
                "There is no such issue to issue a new revision of.")
            : null;
        var revision = (string?)a["revision"] is { Length: > 0 } r ? r
            : CdeRevisions.Next(of?.LastRevision ?? CdeIssues.LastRevision(m));
        // The status is "S2" when none is given.
        var status = (string?)a["status"] is { Length: > 0 } s ? s : "S2";
        var number = of?.Number ?? CdeIssues.NextNumber(m);
        var all = CdeIssues.AllSeries(m);
        var chosen = SheetsOf(m, a["sheets"]).Select(x => x.Id);
        // A missing "documents" means no documents, whereas a missing "sheets" means every sheet,
        // because SheetsOf returns all sheets when it gets no array.
        var chosenDocs = a["documents"] is JsonArray     // absent: none
            ? DocumentsOf(m, a["documents"]).Select(x => x.Id) : [];
        var match = CdeIssues.Matching(m, chosen, chosenDocs,
            (a["model"] as JsonValue)?.TryGetValue<bool>(out var model) == true && model);
        var result = new JsonObject
        {
            ["revision"] = revision,
            ["status"] = status,
            ["number"] = number,
            ["of"] = of?.IssueId,
            ["series"] = new JsonArray(all.Select(x => x.ToJson()).ToArray()),
            ["match"] = match?.ToJson(),
            ["sheets"] = new JsonArray(SheetsOf(m, a["sheets"]).Select(sheet =>
            {
                var n = naming.For(m, sheet);
                return (JsonNode)new JsonObject
                {
                    ["id"] = sheet.Id,
                    ["number"] = sheet.Str("number"),
                    ["title"] = sheet.Name,
                    ["name"] = n,
                    ["file"] = CdeNaming.WithRevision(n, status, revision, "pdf"),
                    ["problems"] = new JsonArray(naming.Validate(n).Select(p => (JsonNode)p).ToArray()),
                };
            }).ToArray()),
            ["documents"] = new JsonArray(DocumentsOf(m, a["documents"]).Select(doc =>
            {
                var n = DocumentName(m, naming, doc);
                return (JsonNode)new JsonObject
                {
                    ["id"] = doc.Id,
                    ["title"] = doc.Name,
                    ["name"] = n,
                    ["file"] = CdeNaming.WithRevision(n, status, revision, "pdf"),
                    ["problems"] = new JsonArray(naming.Validate(n).Select(p => (JsonNode)p).ToArray()),
                };
            }).ToArray()),
            ["model"] = CdeNaming.WithRevision(naming.ForModel(), status, revision, "ifc"),
            ["set"] = CdeNaming.WithRevision(naming.ForSet(), status, revision, "pdf"),
            ["transmittal"] = CdeNaming.WithRevision(naming.ForTransmittal(number), status, revision, "pdf"),
        };
        // The references' copies are named only where references or reference folders
        // are asked for.
        if (a["references"] is JsonArray || a["referenceFolders"] is JsonArray)
            result["references"] = ReferenceNames(m, a, result);
        return result;
    }

    /// The copies' own names, one for each file no sheet or document has taken: their
    /// own names where they are free, otherwise with a number within them —
    /// invoices.pdf as invoices (2).pdf. The DXF and DOCX siblings of the sheets and
    /// documents, where asked for, count as taken too.
    private static JsonArray ReferenceNames(IModelView m, JsonObject a, JsonObject names)
    {
        // The taken names are compared ignoring case, so "Plan.pdf" and "plan.PDF" clash and the
        // copy gets a number.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sheets = names["sheets"] as JsonArray ?? [];
        var sheetItems = sheets.OfType<JsonObject>().ToList();
        foreach (var s in sheetItems)
        {
            used.Add((string)s["file"]!);
            if (Flag(a, "dxf")) used.Add(Path.ChangeExtension((string)s["file"]!, ".dxf"));
        }
        // The set, issued where there is more than one sheet, takes its own name.
        if (sheetItems.Count > 1 && Flag(a, "set")) used.Add((string)names["set"]!);
        // Document files count as taken only when documents were asked for explicitly.
        if (a["documents"] is JsonArray)
        {
            var documents = names["documents"] as JsonArray ?? [];
            foreach (var d in documents.OfType<JsonObject>())
            {
                used.Add((string)d["file"]!);
                if (Flag(a, "documentsDocx")) used.Add(Path.ChangeExtension((string)d["file"]!, ".docx"));
            }
        }
        return new JsonArray(ReferencesOf(m, a["references"], a["referenceFolders"]).Select(e => (JsonNode)new JsonObject
        {
            ["id"] = e.Id,
            ["title"] = e.Name,
            ["number"] = e.Str("number"),
            ["files"] = new JsonArray(References.References.Files(e).Select(f => (JsonNode)new JsonObject
            {
                ["name"] = f.Name,
                ["file"] = ReferenceFileName(f.Name, used),
            }).ToArray()),
        }).ToArray());
    }

    /// A copy's own name, unique among those used: its own name where free, or the
    /// next that is — invoices (2).pdf, then (3).
    public static string ReferenceFileName(string name, ISet<string> used)
    {
        var file = name;
        // The name is tried as it is first; when the set already holds it, the number is put
        // before the extension, so "plan.pdf" becomes "plan (2).pdf", then "plan (3).pdf". Each
        // name that is taken is added to the set, so names later in the same issue are checked
        // against it too.
        for (var n = 2; !used.Add(file); n++)
            file = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
        return file;
    }

    /// The references to issue, those with files: the records named, and those filed in
    /// the folders named or below them that are neither superseded nor withdrawn. A
    /// named id that is no reference, or a folder not in the tree, is refused.
    public static List<Entity> ReferencesOf(IModelView m, JsonNode? ids, JsonNode? folders)
    {
        var named = new HashSet<string>(StringComparer.Ordinal);
        if (ids is JsonArray id)
            foreach (var x in id.OfType<JsonNode>().Select(x => (string?)x).OfType<string>())
            {
                var e = m.Get(x);
                // The ids must all be valid before anything is returned; one that is unknown or of
                // another class stops the whole query.
                if (e is null || e.Class != "ZensarenReference")
                    throw new CommandException("There is no such reference document.");
                named.Add(x);
            }
        // The folders: each must sit in the tree, and its descendants count with it.
        var index = References.References.Index(References.References.Folders(m));
        var inFolders = new HashSet<string>(StringComparer.Ordinal);
        if (folders is JsonArray fs)
            foreach (var fid in fs.OfType<JsonNode>().Select(x => (string?)x).OfType<string>())
            {
                if (!index.ContainsKey(fid))
                    throw new CommandException("There is no folder " + fid + " in the project's tree.");
                inFolders.Add(fid);
                // Every folder is checked against each named folder, so the work grows with the
                // folder count times the number of named folders.
                foreach (var f in index.Values)
                {
                    // This walks up from each folder through its parents, so folders at any depth
                    // below the named one count with it. It stops at a parent missing from the
                    // index, because the lookup gives null there.
                    for (var p = f.Parent; p != null; p = index.GetValueOrDefault(p)?.Parent)
                        if (p == fid) { inFolders.Add(f.Id); break; }
                }
            }
        var today = Documents.ReferenceDocumentFields.Today();
        // A reference is kept only if it has files. A named reference passes whatever its status;
        // one reached through a folder is dropped when it is superseded or withdrawn as of today.
        return Documents.ReferenceDocumentFields.Ordered(m, index)
            .Where(e => References.References.Files(e).Count > 0
                && (named.Contains(e.Id)
                    || (inFolders.Contains(e.Str("folder") ?? "")
                        && References.References.StatusOf(e, today) is not ("superseded" or "withdrawn"))))
            .ToList();
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor("ZensarenIssue", "Issue", [], "#888888", "resource", false));
        PdfRemarksModule.Register(r);
        IdsFiles.Register(r);
        References.References.Register(r);

        r.Command("cde.setFolder", "Project folder", (ctx, a) =>
        {
            var path = ((string?)a["path"])?.Trim();
            // The path is checked before anything is written, so a path that is refused leaves the
            // settings unchanged.
            if (!string.IsNullOrEmpty(path)) HostFiles.Check(path);    // refused if it can't be used
            Write(ctx, cde =>
            {
                // An empty or blank path removes the folder setting.
                if (!string.IsNullOrEmpty(path)) cde["folder"] = path; else cde.Remove("folder");
            });
            return new JsonObject { ["folder"] = !string.IsNullOrEmpty(path) ? path : null, ["exists"] = Exists(path) };
        });

        r.Command("cde.setNaming", "Naming convention", (ctx, a) =>
        {
            var naming = CdeNaming.Of(ctx.Model).With(a);
            Write(ctx, cde =>
            {
                cde["naming"] = naming.ToJson();
                // When "requiredProps" is absent, the stored list is left as it is. When it is
                // present but not an array, the list is removed. When it is an array, its entries
                // are trimmed, non-strings and blanks are dropped and duplicates removed.
                if (a.ContainsKey("requiredProps"))
                    if (a["requiredProps"] is JsonArray req)
                        cde["requiredProps"] = new JsonArray(req.OfType<JsonNode>()
                            .Select(x => x is JsonValue v && v.TryGetValue<string>(out var str) ? str : null).OfType<string>()
                            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct()
                            .Select(x => (JsonNode)x).ToArray());
                    else cde.Remove("requiredProps");
            });
            return naming.ToJson();
        });

        r.Command("cde.recordIssue", "Issue", (ctx, a) =>
        {
            var files = (a["files"] as JsonArray ?? [])
                .Select(f => IssuedFile.From(f!)).Where(f => f != null).Select(f => f!).ToList();
            // Entries that IssuedFile.From cannot read are dropped before this count, so a list
            // made only of those is refused as well.
            if (files.Count == 0) throw new CommandException("An issue has at least one file.");
            var issue = CdeIssues.Record(ctx, (string?)a["name"] ?? "", (string?)a["revision"] ?? "",
                (string?)a["status"] ?? "", (string?)a["container"] ?? "", (string?)a["folder"],
                (string?)a["note"], files,
                (a["version"] as JsonValue)?.TryGetValue<int>(out var v) == true ? v : null,
                (string?)a["of"]);
            return CdeIssues.Read(issue).ToJson();
        });

        // Sets an issue's version, or clears it where none is given.
        r.Command("cde.setIssueVersion", "Issue version", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not Entity e || e.Class != "ZensarenIssue")
                throw new CommandException("There is no such issue.");
            var attrs = e.CloneAttrs();
            // A version that is not an integer clears it, the same as leaving it out.
            if ((a["version"] as JsonValue)?.TryGetValue<int>(out var v) == true)
                attrs["version"] = v;
            else attrs.Remove("version");
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        // The issue's stored files go, of the kinds named or all; its record stays
        // (CdeIssues.DropStored).
        r.Command("cde.dropIssueFiles", "Delete stored files", (ctx, a) => new JsonObject
        {
            ["dropped"] = CdeIssues.DropStored(ctx, (string?)a["id"] ?? "",
                (a["kinds"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet()),
        });

        r.Command("cde.deleteIssue", "Delete issue", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not Entity e || e.Class != "ZensarenIssue")
                throw new CommandException("There is no such issue.");
            ctx.Remove(e.Id);
            return null;
        });

        // ---- Queries ----

        r.Query("cde.settings", (q, _) =>
        {
            var m = q.Model;
            var n = CdeNaming.Of(m);
            var folder = Folder(m);
            return new JsonObject
            {
                ["folder"] = folder,
                ["exists"] = Exists(folder),
                ["containers"] = new JsonArray(CdeRevisions.Containers.Select(c => (JsonNode)c).ToArray()),
                ["naming"] = n.ToJson(),
                ["example"] = Naming(m).ForModel(),
                ["requiredProps"] = new JsonArray(CdeChecks.Required(m)
                    .Select(x => (JsonNode)x.Name).ToArray()),
                ["roles"] = new JsonArray(CdeNaming.Roles
                    .Select(x => (JsonNode)new JsonObject { ["code"] = x.Item1, ["label"] = x.Item2 }).ToArray()),
                ["statuses"] = new JsonArray(CdeRevisions.Statuses
                    .Select(x => (JsonNode)new JsonObject
                    {
                        ["code"] = x.Item1, ["label"] = x.Item2,
                        ["container"] = CdeRevisions.ContainerFor(x.Item1),
                    }).ToArray()),
                ["lastRevision"] = CdeIssues.LastRevision(m),
                ["nextRevision"] = CdeRevisions.Next(CdeIssues.LastRevision(m)),
                ["nextNumber"] = CdeIssues.NextNumber(m),
            };
        });

        r.Query("cde.naming", (q, a) => Names(q.Model, a));

        r.Query("cde.check", (q, a) =>
        {
            // Checks against the sheets named, or every sheet when none are, at the
            // revision named, if any.
            var revision = (string?)a["revision"];
            return CdeChecks.ToJson(q, CdeChecks.Run(q, SheetsOf(q.Model, a["sheets"]),
                revision is { Length: > 0 } rev ? rev : null));
        });

        r.Query("cde.issues", (q, _) =>
            new JsonArray(CdeIssues.All(q.Model).Select(i => i.ToJson()).ToArray()));

        // The size of the stored files, each blob counted once, the blobs' count, and
        // each issue's own and shared size.
        r.Query("cde.storage", (q, _) =>
        {
            var blobs = new HashSet<string>();
            long size = 0;
            var issues = new JsonArray();
            foreach (var i in CdeIssues.All(q.Model))
            {
                long own = 0, kept = 0;
                var files = 0;
                foreach (var f in i.Files.Where(f => f.Stored))
                {
                    files++;
                    // A blob whose hash an earlier issue already holds counts as shared here and
                    // adds nothing to the total, so the total counts each blob once, and which
                    // issue owns a blob depends on the order CdeIssues.All returns them. Two
                    // issues each holding a 10-byte file with the same hash give the first own 10
                    // and the second shared 10, with a total of 10.
                    if (!blobs.Add(f.Sha256)) kept += f.Size;
                    else { own += f.Size; size += f.Size; }
                }
                issues.Add(new JsonObject
                {
                    ["id"] = i.Id, ["number"] = i.Number, ["files"] = files,
                    ["size"] = own, ["shared"] = kept,
                });
            }
            return new JsonObject { ["size"] = size, ["blobs"] = blobs.Count, ["issues"] = issues };
        });
    }
}
