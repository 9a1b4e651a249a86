using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.References;
using Zensaren.Platform.Documents;
using Zensaren.Drawing;
using Zensaren.Drawing.Documents;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Package;

namespace Zensaren.Protocol;

/// <summary>
/// cde.issue: check what holds the issue back, build every file (sheets as PDF and — behind a
/// flag — DXF, documents as PDF and optionally DOCX, the model as IFC, the reference files),
/// write the transmittal slip beside them, and record the issue so the project holds what went
/// out, which files and whose bytes. With a project folder, every file is also written under
/// the issue's container.
/// </summary>
public static class CdeIssue
{
    private struct Collected
    {
        public Package.PackageIssues store;
        public string? into;
        public List<IssuedFile> files;
        public List<CdeTransmittal.Row> rows;
        public bool keepModel;
    }

    /// <summary>
    /// The core of cde.issue; a null writer falls back to DocumentExport.Write.
    /// Returns the result object and the command's recorded diff; the caller narrates both.
    /// </summary>
    public static (JsonObject result, Diff? diff) Run(Session session, PackageIssues store,
        JsonObject p, int? version = null, DocumentExport.Writer? writeDocument = null)
    {
        Collected c;
        c.store = store;
        IModelView m = session.Model;
        IQueryContext q = session.Reader;
        // The project folder is a host-only concept: in the browser nothing is written. An
        // explicit non-empty `folder` wins over the one from cde.setProject; `toFolder: false`
        // writes none.
#pragma warning disable CA1416 // the package API is host-only; the runtime guard is the IsBrowser check
        string? outputRoot = OperatingSystem.IsBrowser() || p["toFolder"] is JsonValue jv
            && jv.TryGetValue(out bool toFolder) && !toFolder ? null
            : (string)p["folder"]! is { Length: > 0 } named ? HostFiles.Check(named)
            : Cde.Folder(m);
#pragma warning restore CA1416

        List<Entity> sheets = Cde.SheetsOf(m, p["sheets"]);
        bool wantsModel = Flag(p, "model");
        List<Entity> documents = p["documents"] is JsonArray ? Cde.DocumentsOf(m, p["documents"]) : [];
        List<Entity> references = Cde.ReferencesOf(m, p["references"], p["referenceFolders"]);
        if (sheets.Count == 0 && !wantsModel && documents.Count == 0 && references.Count == 0)
            throw new CommandException("Choose at least one sheet, a document, a reference document, or the model.");

        JsonObject names = Cde.Names(m, p);
        string revision = (string)names["revision"]!;
        string status = (string)names["status"]!;
        if (!CdeRevisions.IsRevision(revision))
            throw new CommandException("A revision is P01, P02… (preliminary) or C01, C02… (contractual).");
        if (!CdeRevisions.IsStatus(status))
            throw new CommandException("A status code is S0–S7, A1–A9, B1–B9 or CR.");
        string container = (string?)p["container"] is { Length: > 0 } chosen
            ? chosen : CdeRevisions.ContainerFor(status);
        if (!CdeRevisions.Containers.Contains(container))
            throw new CommandException("The container is one of " + string.Join(", ", CdeRevisions.Containers) + ".");
        int transmittal = (int)names["number"]!;
        string? of = (string?)names["of"];
        if (of is not null) CdeIssues.CheckRevision(m, of, revision);
        string subject = (string?)p["name"] is { Length: > 0 } asked ? asked.Trim()
            : of is null ? $"Issue {transmittal}" : CdeIssues.SeriesOf(m, of).Name;
        string? note = ((string?)p["note"])?.Trim();
        c.keepModel = Flag(p, "keepModel");

        // The checks cover sheets only; documents, references and the model are not checked here.
        List<CdeFinding> findings = CdeChecks.Run(q, sheets, revision);
        // Blocking findings stop the issue before any file is written; the message lists at most
        // three, followed by an ellipsis when there are more.
        if (findings.Any(static f => f.Blocking))
            throw new CommandException("The checks found what must be fixed first: "
                + string.Join(" ", findings.Where(static f => f.Blocking).Take(3).Select(static f => f.Message))
                + (findings.Count(static f => f.Blocking) > 3 ? " …" : ""));

        // Stays null when there is no output root or the folders cannot be created; Add then
        // writes nothing to disk, and the issue still goes on.
        c.into = null;
        string? folderProblem = null;
        if (outputRoot is not null)
        {
            try
            {
                Directory.CreateDirectory(outputRoot);
                // One folder per container; the issue's files go into the folder of its own container.
                foreach (string box in CdeRevisions.Containers) Directory.CreateDirectory(Path.Combine(outputRoot, box));
                c.into = Path.Combine(outputRoot, container);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                folderProblem = "The project folder could not be written (" + ex.Message
                    + "): the issue is kept in the project file; publish it to the folder later.";
            }
        }

        c.files = [];
        c.rows = [];
        bool wantDxf = Flag(p, "dxf");

        // --- sheets, exactly as printed -----------------------------------------------------
        Sheets.Issuing issuing = new(revision, status, subject, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

        Dictionary<string, string> stems = (names["sheets"] as JsonArray ?? []).OfType<JsonObject>()
            .ToDictionary(static o => (string)o["id"]!, static o => (string)o["name"]!);
        foreach (Entity sheet in sheets)
        {
            // Throws if Cde.Names did not return a name for this sheet; every chosen sheet is
            // expected to have one.
            string stem = stems[sheet.Id];
            // The drawing hash is shared by the sheet's PDF and DXF, so both record the same
            // drawing state.
            string hash = Sheets.DrawingHash(q, sheet);
            Add(CdeNaming.WithRevision(stem, status, revision, "pdf"),
                Sheets.Pdf(q, [sheet], issuing), "pdf", sheet, hash, ref c);
            if (wantDxf)
                Add(CdeNaming.WithRevision(stem, status, revision, "dxf"),
                    Sheets.Dxf(q, sheet, issuing), "dxf", sheet, hash, ref c);
        }
        // The set PDF has no sheet and no drawing hash, so its row carries no sheet number.
        if (sheets.Count > 1 && Flag(p, "set"))     // one PDF for the whole issue — like a stapled drawing set
            Add((string)names["set"]!, Sheets.Pdf(q, sheets, issuing), "pdf", null, null, ref c);

        // --- documents, under the issue's revision and status --------------------------------
        DocumentExport.Writer writeDoc = writeDocument ?? DocumentExport.Write;
        CdeNaming naming = CdeHooks.Naming?.Invoke(CdeNaming.Of(m)) ?? CdeNaming.Of(m);
        bool docx = Flag(p, "documentsDocx");
        JsonObject? picturesOf = p["documentImages"] as JsonObject;
        foreach (Entity document in documents)
        {
            JsonObject attrs = document.CloneAttrs();
            // These are set on a copy of the attributes, so the document entity in the model keeps
            // its own revision and status.
            attrs["revision"] = revision;                     // the sheet block holds the issue it went out in
            attrs["status"] = status;
            var (filled, _) = DocumentFill.Fill(q, document.With(attrs: attrs));
            string stem = Cde.DocumentName(m, naming, document);
            c.rows.Add(new CdeTransmittal.Row(Add(CdeNaming.WithRevision(stem, status, revision, "pdf"),
                writeDoc(filled, "pdf", null), "document", null, null, document.Id, null, null, ref c), null, document.Name));
            if (docx)
                c.rows.Add(new CdeTransmittal.Row(Add(CdeNaming.WithRevision(stem, status, revision, "docx"),
                    writeDoc(filled, "docx", DocumentExport.Pictures(picturesOf?[document.Id])), "document",
                    null, null, document.Id, null, null, ref c), null, document.Name));
        }

        // --- references, the originals, byte for byte ----------------------------------------
        // Each attachment gets its own row under a file name not yet used in the issue. A
        // reference the project no longer holds is said in the result — the issue is never
        // failed over it.
        List<string> skipped = [];
        JsonObject? bytesOf = p["referenceData"] as JsonObject;
        long keepLimit = References.KeepLimit(m);
        // Seeded with every name already issued, compared without case, so a reference file can
        // never take the name of a sheet or document file even on a case-insensitive file system.
        HashSet<string> used = new(c.files.Select(static f => f.Name), StringComparer.OrdinalIgnoreCase);
        foreach (Entity reference in references)
        {
            foreach (ReferenceFile file in References.Files(reference))
            {
                // Reading keeps a copy the hash still agrees with; the offered bytes are the
                // fallback, taken only when their hash matches.
                byte[]? bytes = null;
                // A CommandException from reading only means the project holds no copy; the
                // offered bytes are tried next.
                try { bytes = References.Bytes(q, reference, file.Name).Data; }
                catch (CommandException) { }
                if (bytes is null && (string?)bytesOf?[file.Sha256] is string base64)
                {
                    try { bytes = Convert.FromBase64String(base64); } catch (FormatException) { bytes = null; }
                    // Offered bytes that do not hash to the recorded Sha256 are dropped, so a
                    // reference is never issued with content other than what the project recorded.
                    if (bytes is not null && CdeTransmittal.Sha256(bytes) != file.Sha256) bytes = null;
                }
                if (bytes is null)
                {
                    skipped.Add(reference.Name + ": " + file.Name + " is not held here (larger than the project keeps, and not in the project folder): it was left out of the issue.");
                    continue;
                }
                string fileName = Cde.ReferenceFileName(file.Name, used);
                // A reference is kept in the project only up to KeepLimit bytes; larger ones go to
                // the folder alone. For example, with a limit of 10 MB a 12 MB file gets inProject
                // false.
                c.rows.Add(new CdeTransmittal.Row(Add(fileName, bytes, "reference", null, null, null, reference.Id,
                    bytes.Length <= keepLimit, ref c), reference.Str("number"), reference.Name));
            }
        }

        if (wantsModel)
            using (MemoryStream model = new())
            {
                JsonValue? derivedLoadBearing = p["derivedLoadBearing"] as JsonValue;
                // Leaving DerivedLoadBearing unset, null or non-boolean turns it on; only an
                // explicit false turns it off.
                IfcExport.Write(session, model, (string)names["model"]!,
                    new IfcExportOptions(
                        Schema: (string?)p["schema"] ?? "IFC4",
                        Detail: (string?)p["detail"] ?? "group",
                        Phase: (string?)p["phase"],
                        DerivedLoadBearing: derivedLoadBearing is null
                            || !derivedLoadBearing.TryGetValue(out bool loadBearing) || loadBearing));
                // Goes to the project only when keepModel is set; otherwise the IFC is hashed and
                // kept in the folder alone.
                Add((string)names["model"]!, model.ToArray(), "ifc", null, null, ref c);
            }

        // --- what is going out: the transmittal slip as PDF, CSV and manifest ------------------
        CdeNaming stamping = CdeHooks.Naming?.Invoke(CdeNaming.Of(m)) ?? CdeNaming.Of(m);
        CdeTransmittal.Header header = new(Sheets.ProjectName(q), subject, transmittal,
            DrawingDates.Format(DraftingResources.Book(m), DateTime.Now), revision, status, container, note, stamping.Originator);
        string slipStem = stamping.ForTransmittal(transmittal);
        string slipName = CdeNaming.WithRevision(slipStem, status, revision, "pdf");
        // The slip PDF is built from c.rows as they stand here, so it lists the files already
        // added but not itself, the CSV or the manifest.
        Add(slipName, CdeTransmittal.Pdf(header, c.rows), "pdf", null, null, null, null, null, ref c);
        Add(CdeNaming.WithRevision(slipStem, status, revision, "csv"),
            Encoding.UTF8.GetBytes(CdeTransmittal.Csv(header, c.rows)), "csv", null, null, null, null, null, ref c);
        // The manifest is written without a byte order mark, so JSON readers that reject a BOM
        // still parse it; the CSV goes through Encoding.UTF8.GetBytes.
        Add(CdeNaming.WithRevision(slipStem, status, revision, "json"), new UTF8Encoding(false).GetBytes(CdeTransmittal.Manifest(
            header, c.rows, slipName)), "json", null, null, null, null, null, ref c);

        // --- record the issue ------------------------------------------------------------------
        JsonObject request = new()
        {
            ["name"] = subject,
            ["revision"] = revision,
            ["status"] = status,
            ["container"] = container,
            ["folder"] = c.into is not null ? outputRoot : null,
            ["note"] = note,
            ["files"] = new JsonArray(c.files.Select(static f => (JsonNode)f.ToJson()).ToArray()),
        };
        if (version is { } versionNumber) request["version"] = versionNumber;
        if (of is not null) request["of"] = of;
        // Recording goes through a session command so the issue appears in the returned diff;
        // everything before this changes no model state.
        Diff diff = session.Execute("cde.recordIssue", request, out JsonNode? recorded);
        // A command that returns no object still yields a result with the path and warnings.
        JsonObject result = recorded as JsonObject ?? [];
        result["path"] = c.into;
        if (folderProblem is not null) result["folderProblem"] = folderProblem;
        result["warnings"] = new JsonArray(findings.Where(static f => !f.Blocking)
            .Select(static f => (JsonNode)f.ToJson()).ToArray());
        if (skipped.Count > 0) result["skipped"] = new JsonArray(skipped.Select(static x => (JsonNode)x).ToArray());
        return (result, diff);
    }

    /// <summary>
    /// Reads a flag as true only when the key holds a JSON boolean true; a missing key, null, a
    /// string "true" or a number all count as false.
    /// </summary>
    private static bool Flag(JsonObject p, string key)
        => p[key] is JsonValue value && value.TryGetValue(out bool on) && on;

    /// <summary>
    /// Every file of the issue passes through here, so the order of calls is the order of c.files
    /// and of the recorded issue.
    /// </summary>
    private static IssuedFile Add(string fileName, byte[] bytes, string kind,
        Entity? sheet, string? hash, string? documentId, string? referenceId,
        bool? keep, ref Collected c)
    {
        // A file's bytes go into the project file's attachments unless `keep` says otherwise —
        // the IFC only when keepModel asks for it. The hash is the bytes' whether they stay here
        // or only in the folder.
        bool inProject = keep ?? (kind != "ifc" || c.keepModel);
        // Put stores the bytes in the project's attachments and returns their hash; a file kept
        // only in the folder is hashed without being stored, so both cases record a hash of the
        // same kind.
        string sha = inProject ? c.store.Put(bytes) : CdeTransmittal.Sha256(bytes);
        // A file of the same name already in the container folder is overwritten; with no usable
        // folder, nothing is written to disk.
        if (c.into is not null) File.WriteAllBytes(Path.Combine(c.into, fileName), bytes);
        IssuedFile kept = new(fileName, kind, sheet?.Id, sha, bytes.Length, hash, inProject, documentId, referenceId);
        c.files.Add(kept);
        return kept;
    }

    private static void Add(string fileName, byte[] bytes, string kind, Entity? sheet, string? hash, ref Collected c)
        => c.rows.Add(new CdeTransmittal.Row(Add(fileName, bytes, kind, sheet, hash, null, null, null, ref c),
            sheet?.Str("number"), sheet?.Name));
}
