/*
 * Maps each engine method name to the call that serves it and returns a pair: the result for the
 * caller and the model diff the call made, if any. Files a call produces go back through Deliver,
 * which writes them to a path, opens a copy, or puts the bytes in the frame's buffer. Survey and
 * ImportIfc share the _surveyed field: a survey keeps its read model, and the next IFC import of
 * the same file takes it instead of reading again, then clears it. HandoverReport pages through a
 * linked server's journal to build an xlsx, and ExtractId recovers a message id from text that
 * does not parse.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Ifc;
using Zensaren.Mesh;
using Zensaren.Model;
using Zensaren.Package.Remote;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.Remarks;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
    /// <summary>The engine's method table: one method and its parameters, to the call that serves it.
    /// The remote and history methods go through <see cref="CallAsync"/>.</summary>
    private (object? Result, Diff? Diff) Dispatch(string method, JsonObject p)
    {
        // Closes over this call's parameters, so every case hands its file over according to the
        // caller's own path and open values.
        JsonObject Deliver(ArraySegment<byte> bytes, string name) => this.Deliver(p, bytes, name);
        // The session's reader, used by the PDF, DXF and publish cases below.
        var q = _session.Reader;
        switch (method)
        {
            case "session.info": return (_session.Info(), null);
            case "session.catalogue": return (CommandCatalogue.For(_session), null);

            case "doc.execute":
            {
                var command = (string?)p["command"] ?? throw new CommandException("Which command?");
                // Execute gives back both the diff and the command's result through its out
                // parameter, so both go into the pair.
                var diff = _session.Execute(command, p["args"] as JsonObject ?? [], out var result);
                return (result, diff);
            }
            case "doc.query":
                // A missing or non-object args becomes an empty object, so queries without
                // arguments are accepted.
                return (_session.Query((string?)p["name"] ?? throw new CommandException("Which query?"), p["args"] as JsonObject ?? []), null);
            case "doc.undo": return (null, _session.Undo());
            case "doc.redo": return (null, _session.Redo());
            // A script's step: the edits between begin and commit undo as one.
            case "doc.begin": return (new JsonObject { ["nested"] = _session.Begin((string?)p["label"]) }, null);
            case "doc.commit": return (null, _session.Commit());
            case "doc.rollback": return (null, _session.Rollback());
            case "doc.snapshot": return (_session.Snapshot(), null);

            case "view.caps":
                // Unset values fall back to a lift of 0.0005, a scale of 50, all layers and the
                // three flags off.
                return (_session.Caps(ClipPlanes(p["planes"]), Json.Number(p["lift"]) ?? 0.0005, BoolOr(p["drawing"], false),
                    Json.Number(p["scale"]) ?? 50, (string?)p["layers"] ?? "all", BoolOr(p["fine"], false), BoolOr(p["maquette"], false)), null);
            case "view.fine":
                return (_session.FineBodies((string?)p["viewId"], Strings(p["ids"])), null);

            case "quantities.of":
                return (_session.Quantities((string?)p["id"] ?? throw new CommandException("Which element?")), null);
            case "quantities.many":
            {
                // A missing or non-array ids is refused. The limit is checked before Distinct, so
                // duplicates count towards it, while each distinct id appears once as a key of the
                // answer.
                var ids = Strings(p["ids"]) ?? throw new CommandException("Which elements?");
                if (ids.Count > MaxQuantityIds) throw new CommandException($"At most {MaxQuantityIds} elements at a time.");
                var all = new JsonObject();
                foreach (var id in ids.Distinct())
                    all[id] = JsonSerializer.SerializeToNode(_session.Quantities(id), ProtocolJson.Default.IReadOnlyListQuantitySet);
                return (all, null);
            }

            case "pointcloud.tiles":
                // A missing id is passed on as an empty string, and missing names as an empty
                // list.
                return (PointCloudLinks.Tiles(_session.Model, Links.Require(_session.Model, (string?)p["id"] ?? ""), Strings(p["names"]) ?? []), null);
            case "pointcloud.splats":
                // Start and shDegree default to 0, while budget and shBytes default to
                // long.MaxValue when absent; the numbers are cast, so fractions are dropped.
                return (PointCloudLinks.Splats(_session.Model, Links.Require(_session.Model, (string?)p["id"] ?? ""),
                    (long)(Json.Number(p["start"]) ?? 0), (long?)Json.Number(p["budget"]) ?? long.MaxValue, (int)(Json.Number(p["shDegree"]) ?? 0),
                    (long?)Json.Number(p["shBytes"]) ?? long.MaxValue), null);

            // ---- the project and its file
            case "project.new":
            {
                // The file state is reset before either branch, even when the template lookup that
                // follows is refused.
                _files.Reset();
                // Only a non-empty template name takes the template path; an empty string falls
                // through to a new project from the plain and storeys options.
                if ((string?)p["template"] is { Length: > 0 } template)
                    return (null, TemplateLibrary.NewProject(_session, (Templates ?? throw new CommandException("This engine keeps no templates.")).Bytes(template)));
                return (null, _session.New(BoolOr(p["plain"], false), TemplateStoreys(p["storeys"])));
            }
            case "project.open":
            {
                // Inline data wins over a path when both are given; inline data without a name
                // opens as "project.zensaren", and a path goes through HostFiles.Check first.
                var opened = (string?)p["data"] is not null
                    ? _files.OpenBytes(_session, (string?)p["name"] ?? "project.zensaren", DecodeBytes(p["data"]))
                    : _files.Open(_session, HostFiles.Check((string?)p["path"] ?? throw new CommandException("The file's path is missing.")));
                // The notes are those the open just left in LastNotes, and the open's diff goes
                // back as the call's diff.
                return (new JsonObject { ["path"] = _session.Path, ["notes"] = new JsonArray([.. _files.LastNotes.Select(n => (JsonNode)n)]) }, opened);
            }
            case "project.save":
            {
                if (BoolOr(p["bytes"], false))
                {
                    // Without a name, the file stem of the export name gets the .zensaren ending:
                    // if FileName gives "House.html", the package is "House.zensaren".
                    var name = (string?)p["name"] ?? Path.GetFileNameWithoutExtension(HtmlExport.FileName(_session)) + ".zensaren";
                    var (bytes, saved) = _files.SaveBytes(_session, name);
                    return (Deliver(bytes, name), saved);
                }
                // An empty path counts as none, so the session saves to its own path.
                var path = (string?)p["path"] is { Length: > 0 } to ? HostFiles.Check(to) : null;
                // The object initialiser runs before Save, so with no path given the reported path
                // is the session's path as it was before the save.
                return (new JsonObject { ["path"] = path ?? _session.Path }, _files.Save(_session, path));
            }
            case "project.versions": return (_files.VersionList(_session), null);
            case "project.compareVersions": return (_files.CompareVersions(_session, p["a"], p["b"]), null);
            case "project.saveVersion":
                // The version calls return their own result-and-diff pair, passed through
                // unchanged.
                return _files.SaveVersion(_session, (string?)p["name"] ?? "", (string?)p["note"] ?? "", BoolOr(p["bytes"], false));
            case "project.updateVersion":
                return _files.UpdateVersion(_session, Number(p), (string?)p["name"], (string?)p["note"], BoolOr(p["replace"], false), BoolOr(p["bytes"], false));
            case "project.deleteVersion":
                return _files.DeleteVersion(_session, Number(p), BoolOr(p["bytes"], false));
            case "project.restoreVersion":
                // The revision is optional and passed as null when absent.
                return (null, _files.RestoreVersion(_session, Number(p), (int?)Json.Number(p["revision"])));
            case "project.exportVersion":
            {
                var (name, bytes) = _files.ExportVersion(_session, Number(p), (int?)Json.Number(p["revision"]));
                return (Deliver(bytes, name), null);
            }

            // ---- the work a crash left, templates, links, and what other files bring
            case "recovery.list":
                // Serialised through the protocol's generated JSON context, not by reflection.
                return (JsonSerializer.SerializeToNode(Journal.List(), ProtocolJson.Default.IReadOnlyListRecoverableWork), null);
            case "recovery.restore":
            {
                // Restore runs first, so Journal.RestoredFrom is read only after it; Recovered is
                // then told where the restored work came from.
                var restored = Journal.Restore((string?)p["file"] ?? throw new CommandException("Which journal?"));
                _files.Recovered(_session, Journal.RestoredFrom);
                return (null, restored);
            }
            case "recovery.discard":
                // Discarding changes nothing in the model, so neither a result nor a diff goes
                // back.
                Journal.Discard((string?)p["file"] ?? throw new CommandException("Which journal?"));
                return (null, null);
            case "project.templates": return (Library.List(), null);
            case "project.saveTemplate":
                // Library refuses when the engine was started without templates; a missing name is
                // passed as an empty string.
                return (new JsonObject { ["id"] = Library.Keep((string?)p["name"] ?? "", TemplateLibrary.Make(_session, p["furniture"] as JsonArray), BoolOr(p["overwrite"], false)) }, null);
            case "project.importTemplate":
            {
                var (bytes, name, _, _) = IfcBytes(p);
                return (new JsonObject { ["id"] = Library.Import(_session, Path.GetFileNameWithoutExtension(name), bytes, BoolOr(p["overwrite"], false)) }, null);
            }
            case "project.renameTemplate":
                return (new JsonObject { ["id"] = Library.Rename((string?)p["id"] ?? "", (string?)p["name"] ?? "") }, null);
            case "project.deleteTemplate":
                Library.Delete((string?)p["id"] ?? "");
                return (null, null);
            case "project.link":
            {
                var (bytes, name, path, _) = IfcBytes(p);
                // The optional id is passed through; the link's diff comes back through the out
                // parameter.
                var result = HotLinks.Link(_session, bytes, name, path, HotLinks.Placing.Of(p), out var linked, (string?)p["id"]);
                return (result.ToJson(), linked);
            }
            case "project.readTypes":
            {
                var (bytes, name, _, _) = IfcBytes(p);
                return (ProjectTypes.Preview(_session, bytes, name), null);
            }
            case "project.optimizeIfc":
            {
                var path = HostFiles.Check((string?)p["path"] ?? throw new CommandException("The file's path is missing."));
                var options = IfcOptimizeOptions.FromJson(p["options"] as JsonObject);
                // A suffix that CleanSuffix turns into null is refused; an empty or missing folder
                // is passed as an empty string.
                var target = IfcOptimize.Target(path, IfcOptimize.CleanSuffix((string?)p["suffix"]) ?? throw new CommandException("Give the copy an ending a file name can hold."),
                    (string?)p["folder"] is { Length: > 0 } folder ? HostFiles.Check(folder) : "", options.Zip);
                // The run reports progress and stops on the session's cancellation; the written
                // copy's path is added to its report.
                var report = IfcOptimize.RunFile(path, target, options, ReportProgress, _session.Cancellation).ToJson();
                report["path"] = target;
                return (report, null);
            }
            case "cde.scanPdfRemarks": return (CdePdfRemarks.Scan(_session, p), null);
            case "cde.readPdfRemarks": return (CdePdfRemarks.Read(_session, p), null);

            // ---- imports
            case "project.survey": return Survey(p);
            case "project.importIfc": return ImportIfc(p);
            case "project.importFragments": return ImportFragments(p);
            case "project.importBos": return ImportBos(p);
            case "project.importMesh": return ImportMesh(p);
            case "project.importBcf":
            {
                var (bytes, name, _, _) = IfcBytes(p);
                // The BCF is read before the edit starts, so a file that does not read throws
                // before any edit is opened.
                var file = BcfReader.Read(bytes);
                Remarks.ImportResult? read = null;
                // read is set inside the edit's callback and read back once Edit returns.
                var diff = _session.Edit("Import " + name, e => read = Remarks.Import(e, file));
                return (read!.ToJson(), diff);
            }
            case "project.convertToNative":
            {
                // Every link, or the one named, becomes part of the project; each link is its own step.
                var links = (string?)p["id"] is { } one ? [one] : Links.All(_session.Model).Select(l => l.Id).ToList();
                // With no id and no links in the model, the call is refused instead of returning
                // an empty result.
                if (links.Count == 0) throw new CommandException("The project has no link to convert.");
                Diff? last = null; var converted = 0;
                foreach (var id in links)
                {
                    // Each conversion after the first pushes the previous diff as a caller frame,
                    // so only the last is the call's own diff: with three links, the first two
                    // diffs become frames and the third is returned.
                    if (last is not null) _callerFrames.Add(DiffFrame(last));
                    last = _session.Execute("link.convert", new JsonObject { ["id"] = id }, out var r);
                    // A result without a converted count adds 0 to the total.
                    converted += (int?)r?["converted"] ?? 0;
                }
                return (new JsonObject { ["converted"] = converted }, last);
            }

            // ---- exports
            case "project.exportIfc":
            {
                // Defaults are IFC4, group detail and brep geometry; the exclusion set is worked
                // out only when kinds, storeys or hidden is given as an array.
                var options = new IfcExportOptions((string?)p["schema"] ?? "IFC4", (string?)p["detail"] ?? "group", (string?)p["phase"],
                    (string?)p["geometry"] ?? "brep", Exclude: p["kinds"] is JsonArray || p["storeys"] is JsonArray || p["hidden"] is JsonArray ? ModelSurvey.Excluded(_session, p) : null,
                    Voids: BoolOr(p["voids"], false));
                var name = Safe((string?)p["name"] ?? Path.GetFileNameWithoutExtension(HtmlExport.FileName(_session))) + ".ifc";
                ReportProgress("Writing the IFC", 0, 0);
                var (bytes, result) = IfcExport.Bytes(_session, name, options);
                var sent = Deliver(bytes, name);
                // Each field of the export result except path is copied over; the values are
                // deep-cloned because a JSON node can have only one parent.
                foreach (var (k, v) in result.ToJson()) if (k != "path") sent[k] = v?.DeepClone();
                return (sent, null);
            }
            case "project.exportStep":
            {
                var name = Safe((string?)p["name"] ?? Path.GetFileNameWithoutExtension(HtmlExport.FileName(_session))) + ".step";
                // Hidden elements follow the same rule as the IFC export: only computed when one
                // of the three filters is an array.
                var hidden = p["kinds"] is JsonArray || p["storeys"] is JsonArray || p["hidden"] is JsonArray ? ModelSurvey.Excluded(_session, p) : null;
                var (bytes, result) = StepExport.Bytes(_session, name, new StepExportOptions(Strings(p["ids"]), hidden));
                var sent = Deliver(bytes, name);
                foreach (var (k, v) in result.ToJson()) if (k != "path") sent[k] = v?.DeepClone();
                return (sent, null);
            }
            case "project.exportSurvey": return (ModelSurvey.Of(_session), null);
            case "project.exportMesh": return ExportMesh(p, Deliver);
            case "project.exportHtml": return ExportHtml(p, Deliver);
            case "project.htmlPlan": return HtmlPlan(p);
            case "project.exportBcf":
            {
                var bytes = BcfWriter.Write(Remarks.Export(_session.Model, p));
                return (Deliver(bytes, Path.GetFileNameWithoutExtension(HtmlExport.FileName(_session)) + ".bcf"), null);
            }
            case "export.pdf":
            {
                var sheets = PublishSets.SheetsOf(_session.Model, Strings(p["sheets"]) ?? []);
                var views = PublishSets.ViewsOf(_session.Model, Strings(p["views"]) ?? []);
                // At least one sheet or view must remain after the ids are looked up in the model.
                if (sheets.Count + views.Count == 0) throw new CommandException("Choose at least one sheet or view.");
                ReportProgress("Writing the PDF", 0, 0);
                // Only sheets go to Sheets.Pdf and only views to ViewPages.Pdf; a mix goes through
                // PublishSets.Files, and the first file it makes is taken.
                var bytes = views.Count == 0 ? Sheets.Pdf(q, sheets) : sheets.Count == 0 ? ViewPages.Pdf(q, views)
                    : PublishSets.Files(q, sheets, views, new PublishSets.Formats(false, true, false), "drawings")[0].Bytes;
                // More than one sheet or view takes the project's file stem; a single sheet or
                // view names the file after itself.
                var stem = sheets.Count + views.Count > 1 ? Path.GetFileNameWithoutExtension(HtmlExport.FileName(_session))
                    : sheets.Count == 1 ? PublishSets.StemOf(sheets[0]) : PublishSets.FileStem(views[0].Name);
                return (Deliver(bytes, stem + ".pdf"), null);
            }
            case "export.dxf":
            {
                var id = (string?)p["id"] ?? throw new CommandException("Which sheet or view?");
                // An id naming an element of class ZensarenSheet exports that sheet; any other id
                // is looked up as a view, whose coordinates default to internal.
                if (_session.Model.Get(id) is { Class: "ZensarenSheet" } sheet)
                    return (Deliver(Sheets.Dxf(q, sheet), PublishSets.StemOf(sheet) + ".dxf"), null);
                var view = Views.Find(_session.Model, id) ?? throw new CommandException("There is no such sheet or view.");
                return (Deliver(Views.Dxf(q, view, (string?)p["coords"] ?? "internal"), PublishSets.FileStem(view.Name) + ".dxf"), null);
            }
            case "export.publish":
            {
                // A saved set, or the sheets, views and formats the call names.
                var set = (string?)p["set"] is { } sid
                    ? PublishSets.All(_session.Model).FirstOrDefault(s => s.Id == sid) ?? throw new CommandException("There is no such publish set.")
                    : new PublishSets.Set("", (string?)p["name"] ?? "drawings", Strings(p["sheets"]) ?? [], Strings(p["views"]) ?? [], PublishSets.Formats.Of(p["formats"]));
                ReportProgress("Publishing", 0, 0);
                // A saved set is found by id and refused when missing; otherwise an unsaved set is
                // made from the call's own sheets, views, formats and name.
                var files = PublishSets.Files(q, PublishSets.SheetsOf(_session.Model, set.Sheets), PublishSets.ViewsOf(_session.Model, set.Views), set.Formats, set.Name);
                // With a folder, each file is written there atomically and the answer lists their
                // names; without one, all the files go back as a single zip.
                if ((string?)p["folder"] is { Length: > 0 } folder)
                {
                    Directory.CreateDirectory(HostFiles.Check(folder));
                    foreach (var f in files) AtomicFile.Write(RefuseOverRead(Path.Combine(folder, f.Name)), f.Bytes);
                    return (new JsonObject { ["folder"] = folder, ["files"] = new JsonArray([.. files.Select(f => (JsonNode)f.Name)]) }, null);
                }
                return (Deliver(PublishSets.Zip(files), PublishSets.FileStem(set.Name) + ".zip"), null);
            }

            // ---- requirements (IDS)
            case "ids.add" or "ids.read" or "ids.run" or "ids.results" or "ids.makeRemarks" or "ids.report":
                // The six IDS methods share one handler that tells them apart by the method name.
                return IdsCall(method, p, Deliver);

            // ---- issuing to the project folder (CDE)
            case "cde.issue":
                // The CDE issue returns its own result-and-diff pair.
                return CdeIssue.Run(_session, _files.Issues(_session), p);
            case "cde.file":
            {
                var (name, bytes) = CdeDeliverables.File(_session.Model, _files.Issues(_session), (string?)p["id"] ?? "", (string?)p["name"] ?? "");
                return (Deliver(bytes, name), null);
            }
            case "cde.zip":
            {
                var (name, bytes, missing) = CdeDeliverables.Zip(_session.Model, _files.Issues(_session), (string?)p["id"] ?? "");
                var sent = Deliver(bytes, name);
                // The zip is delivered even when files are missing; their names are listed
                // alongside.
                sent["missing"] = new JsonArray([.. missing.Select(m => (JsonNode)m)]);
                return (sent, null);
            }
            case "cde.publish":
                return (CdeDeliverables.Publish(_session.Model, _files.Issues(_session), (string?)p["id"] ?? "", (string?)p["folder"], BoolOr(p["flat"], false)), null);

            default:
                // Any method not in the table is refused with its name quoted back.
                throw new CommandException("Unknown method „" + method + "”.");
        }
    }

    /// <summary>The recovery journal and the template library the engine's start gave, or a refusal where it gave none.</summary>
    private IRecoveryJournal Journal => _recovery ?? throw new CommandException("This engine keeps no recovery journal.");
    /// <summary>
    /// Refuses when the engine was started without a template library.
    /// </summary>
    private TemplateLibrary Library => Templates ?? throw new CommandException("This engine keeps no templates.");

    /// <summary>A file the call made, handed over: written where <c>path</c> says, copied to a
    /// named file to open with <c>open</c>, or else its bytes in the frame's buffer.</summary>
    private JsonObject Deliver(JsonObject p, ArraySegment<byte> bytes, string name)
    {
        // A non-empty path wins over open, and open wins over returning the bytes; the path is
        // checked and written atomically.
        if ((string?)p["path"] is { Length: > 0 } path)
        {
            AtomicFile.Write(RefuseOverRead(HostFiles.Check(path)), bytes);
            return new JsonObject { ["name"] = Path.GetFileName(path), ["path"] = path, ["bytes"] = bytes.Count };
        }
        // The bytes are copied to an array for CopyToOpen under the zensaren-open name.
        if (BoolOr(p["open"], false)) return CopyToOpen("zensaren-open", name, bytes.ToArray());
        // The bytes stay in the frame's buffer as FrameBytes, with the name and count alongside.
        return new JsonObject { ["name"] = name, ["bytes"] = bytes.Count, ["data"] = JsonValue.Create(new FrameBytes(bytes), ProtocolJson.Default.FrameBytes) };
    }

    /// <summary>The strings of an array, or null when there is no array.</summary>
    private static List<string>? Strings(JsonNode? n) => (n as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList();

    /// <summary>
    /// A missing number is refused as an unnamed version.
    /// </summary>
    private static int Number(JsonObject p) => (int?)Json.Number(p["number"]) ?? throw new CommandException("Which version?");

    /// <summary>Reads a file to import and answers what it holds, keeping the read for the import
    /// that follows: a .frag, a .bos, or else an IFC.</summary>
    private (object? Body, Diff? Diff) Survey(JsonObject p)
    {
        // The name falls back to the path and then to an empty string; endings are matched
        // ignoring case, so "Plan.FRAG" goes to the fragments survey.
        var name = (string?)p["name"] ?? (string?)p["path"] ?? "";
        if (name.EndsWith(".frag", StringComparison.OrdinalIgnoreCase)) return FragSurvey(p);
        if (name.EndsWith(".bos", StringComparison.OrdinalIgnoreCase)) return BosSurvey(p);
        var (bytes, file, path, key) = IfcModelBytes(p);
        ReportProgress("Reading the file", 0, 0);
        var model = StepFile.Read(bytes);
        // The read is kept under the file's key so that a following IfcImport of the same file can
        // reuse the model.
        _surveyed = (key!, bytes, model, path);
        return (IfcSurvey.Summarize(model, file, bytes.Length), null);
    }

    /// <summary>Imports an IFC into the open model, or links it (<c>mode: "link"</c>), taking the
    /// surveyed read when it was of the same file. The import is journalled as itself.</summary>
    private (object? Body, Diff? Diff) ImportIfc(JsonObject p)
    {
        ReportProgress("Reading the file", 0, 0);
        var (bytes, name, path, key) = IfcModelBytes(p);
        var mode = (string?)p["mode"] ?? "auto";
        // Link and editable modes are passed to the import options as auto; editable also sets
        // Editable.
        var options = Rules(new IfcImportOptions(mode is "link" or "editable" ? "auto" : mode, Chosen(p["kinds"]), Chosen(p["storeys"]),
            Group: BoolOr(p["group"], false), Editable: mode == "editable"), p["rules"] as JsonObject);
        // The surveyed model is reused only when the key matches; it is cleared either way, so one
        // survey serves at most one import.
        var model = _surveyed is { } s && s.Key == key ? s.Model : StepFile.Read(bytes);
        _surveyed = null;
        // Ids come from a seed of this import's own, recorded so that a recovery makes the same ones.
        var seed = Random.Shared.NextInt64(1, long.MaxValue);
        // Only an import from a path is recorded as the edit's source, with its hash, options and
        // seed; the finally block clears it even when the import throws.
        _session.EditSource = path is null ? null : new JsonObject
        {
            ["import"] = path, ["sha256"] = Hashes.Sha256Hex(bytes), ["mode"] = mode, ["kinds"] = p["kinds"]?.DeepClone(),
            ["storeys"] = p["storeys"]?.DeepClone(), ["group"] = options.Group, ["rules"] = p["rules"]?.DeepClone(), ["seed"] = seed,
        };
        try
        {
            // The seeded ids hold only for the duration of this import.
            using (_session.SeededIds(seed))
            {
                // Link and the other modes both set linked through the out variable, so the diff
                // goes back whichever branch ran.
                var result = mode == "link"
                    ? IfcImport.Link(_session, model, name, path ?? name, options, out var linked)
                    : IfcImport.Run(_session, model, name, options with { Source = path }, out linked);
                return (result.ToJson(), linked);
            }
        }
        finally { _session.EditSource = null; }
    }

    /// <summary>The handover report of the exchange with the project's CDE server, as an xlsx: the
    /// issues held here, the server's journal (when a server is linked) and the documents'
    /// <c>diff</c> between two issues, as the caller read it from the server.</summary>
    private async Task<(object, Diff?)> HandoverReport(JsonObject p, RemoteTokens tokens, DateTime now)
    {
        var h = _files.History(_session);
        var entry = IssueRemote(h, p);
        // The people map is keyed by lowercased author, and Name falls back to the author as given
        // when no entry matches.
        var people = (entry is null ? null : h.Issues.GetValueOrDefault(entry.Name))?["people"] as JsonObject;
        string Name(string who) => (string?)people?[who.ToLowerInvariant()] ?? who;
        List<CdeHandoverReport.JournalRow>? journal = null;
        if (entry is not null)
        {
            // The remote is cast to HttpRemote for its raw ApiAsync calls and disposed when the
            // report is done.
            using var remote = (HttpRemote)await OpenRemote(entry, AuthorOf(p), tokens);
            ReportProgress("Reading the journal", 0, 0);
            journal = [];
            long after = 0;
            // Pages of up to 1000 events, for at most 1000 pages; after moves to the page's last
            // value, and the loop stops when more is false or missing.
            for (var page = 0; page < 1000; page++)
            {
                var a = await remote.ApiAsync(HttpMethod.Get, $"atrium/1.0/projects/{Uri.EscapeDataString(entry.Project)}/events?after={after}&limit=1000");
                // A 404 is a server without a journal of this project; any other refusal is the server's own.
                if (!a.Ok) throw new RemoteException(a.Status, (string?)a.Json?["code"] ?? "http_" + a.Status,
                    a.Status == 404 ? "The server keeps no journal of this project." : (string?)a.Json?["message"] ?? "The server answered " + a.Status + ".", a.Json as JsonObject);
                // Events without a topicGuid are skipped; an event's authorName wins over the
                // people map.
                foreach (var e in (a.Json?["events"] as JsonArray ?? []).OfType<JsonObject>())
                    if ((string?)e["topicGuid"] is { } guid)
                        journal.Add(new((long?)e["seq"] ?? 0, (string?)e["date"] ?? "", (string?)e["authorName"] ?? Name((string?)e["author"] ?? ""),
                            (string?)e["type"] ?? "", guid, (string?)e["title"], (string?)e["old"], (string?)e["new"]));
                // When a page has no last value, after stays where it was and the next request
                // asks from the same point.
                after = (long?)a.Json?["last"] ?? after;
                if (!BoolOr(a.Json?["more"], false)) break;
            }
        }
        var diff = p["diff"] as JsonObject;
        var header = new CdeHandoverReport.Header(Sheets.ProjectName(_session.Reader), entry?.Url, RemoteObjects.Stamp(now),
            (string?)p["by"], IssueName(diff?["from"]), IssueName(diff?["to"]));
        // With no linked server the journal stays null, and with no diff object no diff rows are
        // made.
        var bytes = CdeHandoverReport.Write(header, Remarks.All(_session.Model), Name, journal!, diff is null ? null! : DiffRows(diff));
        // The xlsx comes back as base64 in the result, with the journal's event count, which is
        // null when no server was read.
        var result = new JsonObject
        {
            ["name"] = Safe(Sheets.ProjectName(_session.Reader)) + " handover.xlsx", ["size"] = bytes.Length,
            ["data"] = Convert.ToBase64String(bytes), ["journal"] = journal?.Count,
        };
        Tokens(result, tokens);
        return (result, null);
    }

    /// <summary>The id of a message, read from its raw text when the text does not parse.</summary>
    private static JsonNode? ExtractId(string text)
    {
        // A full parse is tried first; the id is deep-cloned so it can be detached from the parsed
        // message.
        try { return (JsonNode.Parse(text) as JsonObject)?["id"]?.DeepClone(); }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        // The fallback takes the first "id" key whose value is an integer or a JSON string with
        // escapes: in a truncated text such as {"id": 42, "meth the id is 42.
        var m = Regex.Match(text, "\"id\"\\s*:\\s*(-?[0-9]+|\"(?:[^\"\\\\]|\\\\.)*\")");
        try { return m.Success ? JsonNode.Parse(m.Groups[1].Value) : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>A host port asked of the engine: this engine has no shell to hand it to, so it is only noted.</summary>
    private Task OnHostCall(RequestCommand request, Caller caller)
    {
        // The request is only written to standard error; nothing is answered to the caller.
        Console.Error.WriteLine($"[engine] host port {request.Method} asked by {caller.Author}");
        return Task.CompletedTask;
    }
}
