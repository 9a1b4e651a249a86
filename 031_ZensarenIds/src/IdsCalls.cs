using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Cde;

namespace Zensaren.Ids;

/// The `ids.*` commands: a project's IDS requirement files.
/// `ids.store` keeps a parsed IDS through the session's write;
/// `ids.read` hands the text back for the editor; `ids.run` exports the model as IFC (IFC4X3_ADD2
/// when the specifications ask only for it) or reads a given IFC file, and runs the checker over it,
/// keeping the run for `ids.results` and for remarks.
public sealed class IdsCalls(Session session, Action<string, int, int> ReportProgress)
{
    /// The last run, kept for `ids.results`, remarks and the report.
    private IdsLast? _idsLast;

    /// The checker's read of the file, or `CommandException` when it is not an IDS.
    private static IdsDocument ReadIds(byte[] bytes)
    {
        try
        {
            return IdsReader.Read(bytes);
        }
        catch (IdsFormatException ex)
        {
            // At most 12 problems are listed, followed by a count of the rest.
            throw new CommandException("Not an IDS 1.0 file. " + string.Join(" ", ex.Problems.Take(12)) +
                (ex.Problems.Count > 12 ? $" (and {ex.Problems.Count - 12} more)" : ""));
        }
    }

    /// The arguments of `ids.store` from the p-block and the bytes (text after a byte order mark),
    /// with the document parsed for the title.
    private static (JsonObject args, IdsDocument doc) StoreArgs(JsonObject p, byte[] bytes, string name)
    {
        // The limit is 4,000,000 bytes, checked before parsing; 4,500,000 bytes reports as 4.5 MB.
        if (bytes.Length > 4000000)
            throw new CommandException($"The IDS file is {bytes.Length / 1e6:0.0} MB: more than the {4} MB an IDS is kept up to.");
        var doc = ReadIds(bytes);
        // A BOM passed through `GetString` becomes U+FEFF, which is then trimmed so the stored
        // text starts at the XML.
        var text = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        return (new JsonObject
        {
            ["file"] = name, ["xml"] = text,
            ["title"] = doc.Info.Title, ["version"] = doc.Info.Version,
            ["specifications"] = doc.Specifications.Count,
            ["id"] = (string?)p["id"], ["author"] = (string?)p["author"],
        }, doc);
    }

    public (object reply, Diff diff) AddMany(JsonObject p, JsonArray files)
    {
        var files_out = new JsonArray();
        foreach (var f in files.OfType<JsonObject>())
        {
            var name = (string?)f["name"] ?? "requirements.ids";
            try
            {
                var (args, _) = StoreArgs(p, Encoding.UTF8.GetBytes((string?)f["text"] ?? ""), name);
                // Dropping `id` makes every file in a batch a new file rather than an update to an
                // existing one.
                args.Remove("id");                                     // a batch always adds
                files_out.Add((JsonNode)args);
            }
            catch (CommandException e) { throw new CommandException(name + ": " + e.Message); }
        }
        // This is reached only when `files` held no objects; a bad file has already thrown with
        // its name prepended.
        if (files_out.Count == 0) throw new CommandException("No IDS file was given.");
        var diff = session.Execute("ids.store", new JsonObject { ["files"] = files_out }, out var result);
        // Any stored change to the IDS files invalidates the cached run, because it no longer
        // matches the files.
        _idsLast = null;
        return (new JsonObject { ["files"] = result?.DeepClone() }, diff);
    }

    public (object reply, Diff diff) Add(JsonObject p, byte[] bytes, string name)
    {
        var (args, doc) = StoreArgs(p, bytes, name);
        var diff = session.Execute("ids.store", args, out var entity);
        _idsLast = null;
        var reply = entity as JsonObject ?? new JsonObject();
        reply["ids"] = doc.ToJson();
        return (reply, diff);
    }

    public (object reply, Diff diff) Read(JsonObject p)
    {
        var e = IdsFile(session.Model, (string?)p["id"]);
        var j = IdsFiles.ToJson(e);
        // The stored text is parsed again, so a file that no longer reads as IDS makes `ids.read`
        // fail.
        j["ids"] = ReadIds(Encoding.UTF8.GetBytes(IdsFiles.Text(e) ?? "")).ToJson();
        return (j, null);
    }

    private static Entity IdsFile(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        return e is null || e.Class != "ZensarenIdsFile" ? throw new CommandException("There is no such IDS file in the project.") : e;
    }

    /// `ids.run`: export the model as IFC for the run — as IFC4X3_ADD2 when the specifications name it
    /// and not IFC4, otherwise as IFC4 — check the named IDS files (or every one) against it, keep
    /// the run for results and remarks, and answer with the compact results. `bytes` come with a
    /// `file=` arg: a filed IFC, checked in place of the export.
    public (object reply, Diff diff) Run(JsonObject p, (byte[] bytes, string name)? given)
    {
        var m = session.Model;
        HashSet<string>? wanted = (p["ids"] as JsonArray) is { } ids ? ids.Select(x => (string?)x).OfType<string>().ToHashSet() : null;
        var docs = IdsFiles.All(m).Where(e => wanted is null || wanted.Contains(e.Id))
            .Select(f => (file: f, doc: ReadIds(Encoding.UTF8.GetBytes(IdsFiles.Text(f) ?? "")))).ToList();
        if (docs.Count == 0)
            throw new CommandException(wanted is null ? "The project has no IDS file: add one first." : "There is no such IDS file in the project.");

        var ct = session.Cancellation;
        var watch = Stopwatch.StartNew();
        StepFile file;
        string source;
        long exportMs;
        if (given is var (filedBytes, filedName))
        {
            ReportProgress("Reading the IFC file", 0, 0);
            file = StepFile.Read(filedBytes);
            source = filedName;
        }
        else
        {
            // A specification pinned to IFC4X3_ADD2 is checked against an export that groups as ADD2.
            var versions = docs.SelectMany(d => d.doc.Specifications)
                .SelectMany(s => s.IfcVersions).ToHashSet(StringComparer.Ordinal);
            // ADD2 is chosen only when no specification asks for IFC4 and at least one asks for
            // IFC4X3_ADD2; a mix of both, or no versions named at all, exports as IFC4.
            var as_schema = !versions.Contains("IFC4") && versions.Contains("IFC4X3_ADD2")
                ? "IFC4X3_ADD2" : "IFC4";
            ReportProgress("Writing the model as IFC", 0, 0);
            var (bytes, _) = IfcExport.Bytes(session, "model.ifc",
                new IfcExportOptions(as_schema, "group", null, "faceset", 0, null, false, null, 0,
                    false, false, false, false, false, true, false, false, false, false, true));
            // Cancellation is checked between the export and parsing, so a long export that was
            // stopped does not go on to be read. A cancel during the checks becomes a
            // `CommandException`.
            ct.ThrowIfCancellationRequested();
            file = StepFile.Read(bytes);
            source = "model";
        }
        exportMs = watch.ElapsedMilliseconds;

        var results = new List<(Entity file, IdsDocument doc, IdsRun run)>();
        try
        {
            foreach (var (f, doc) in docs)
            {
                results.Add((f, doc, IdsChecker.Run(file, doc,
                    source == "model" ? gid => m.Get(gid) is not null : g => m.Get(g) is not null, ct,
                    (done, total) => ReportProgress("Checking " + f.Name, done, total))));
            }
        }
        catch (OperationCanceledException) { throw new CommandException("Stopped: the IDS check did not finish."); }

        // The elapsed time recorded here covers reading or export and the checks together;
        // `exportMs` is the part taken before checking.
        var last = new IdsLast(m.Revision, Spatial.Project(m)?.Id, source, exportMs, watch.ElapsedMilliseconds, results);
        _idsLast = last;
        return (IdsJson(last, limit: 50), null);
    }

    private JsonObject IdsJson(IdsLast last, int limit)
    {
        var (blocking, on_submit) = IdsFiles.Rules(session.Model);
        var failing = last.Runs.Sum(r => r.run.Failing);
        return new JsonObject
        {
            ["source"] = last.Source,
            ["exportMs"] = last.ExportMs,
            ["ms"] = last.Ms,
            ["stale"] = last.Revision != session.Model.Revision || last.Project != Spatial.Project(session.Model)?.Id,
            ["failing"] = failing,
            ["blocks"] = blocking,
            ["onSubmit"] = on_submit,
            ["blocking"] = blocking && failing > 0,
            ["files"] = new JsonArray([.. last.Runs.Select(r => (JsonNode)new JsonObject
            {
                ["id"] = r.file.Id, ["name"] = r.file.Name, ["file"] = r.file.Str("file"),
                ["title"] = r.doc.Info.Title,
                ["schema"] = r.run.Schema, ["objects"] = r.run.Objects, ["ms"] = r.run.Milliseconds,
                ["failing"] = r.run.Failing, ["passing"] = r.run.Passing, ["skipped"] = r.run.Skipped,
                ["specifications"] = new JsonArray(r.run.Specifications.Select(s => (JsonNode)s.ToJson(limit)).ToArray()),
            })]),
        };
    }

    private IdsLast LastIds() => _idsLast ?? throw new CommandException("Run the IDS check first.");

    /// `ids.results`: the last run, compactly (no `file`), or one file's or one specification's
    /// detail — the cache read alone.
    public (object reply, Diff diff) Results(JsonObject p)
    {
        var last = _idsLast;
        if (last is null) return (new JsonObject { ["files"] = new JsonArray(), ["none"] = true }, null);
        var file = (string?)p["file"];
        if (file is null)
        {
            var limit = Json.Number(p["limit"]);
            // A `limit` of 0 returns specifications without their failure lists; values are
            // clamped to 0..2000, with 50 by default.
            return (IdsJson(last, Math.Clamp((int)(limit ?? 50), 0, 2000)), null);
        }
        // A default tuple has a null `run`, so an unknown file id falls through to the exception.
        var run = last.Runs.FirstOrDefault(r => r.file.Id == file).run
            ?? throw new CommandException("The last run did not check that IDS file.");
        // A missing `spec` picks the specification with index 0.
        var spec_i = (long?)Json.Number(p["spec"]) ?? 0;
        var s = run.Specifications.FirstOrDefault(s => s.Index == spec_i) ?? throw new CommandException("There is no such specification.");
        var offset = Math.Max(0, (int)(Json.Number(p["offset"]) ?? 0));
        // The page size is clamped to 1..2000, with 100 by default. An offset beyond the end
        // yields an empty page but the full total.
        var limit2 = Math.Clamp((int)(Json.Number(p["limit"]) ?? 100), 1, 2000);
        var spec = s.ToJson(limit: 0);                                  // the failures ride below, paged
        spec["failures"] = new JsonArray([.. s.Failures.Skip(offset).Take(limit2).Select(f => (JsonNode)f.ToJson())]);
        spec["offset"] = offset; spec["total"] = s.Failures.Count;
        // Unlike the summary, this staleness compares the revision only and not the project.
        spec["stale"] = !(last.Revision == session.Model.Revision);
        return (spec, null);
    }

    /// <summary>
    /// The remark's Guid is derived from the file id and the specification's identifier, or its
    /// name when the identifier is empty, so a later run over the same specification writes to the
    /// same remark rather than making a new one. Renaming a specification that has no identifier
    /// therefore gives it a new remark.
    /// </summary>
    private static Guid IdsRemarkGuid(string fileId, IdsSpecResult s) =>
        GlobalId.ToGuid(GlobalId.Derive(fileId, "ids-spec:" + (s.Identifier is { Length: > 0 } i ? i : s.Name)));

    /// `ids.makeRemarks`: one remark per failing specification of the last run over the model —
    /// `Guid` derived from the file and the specification, `selection` its failed elements — through
    /// `ids.writeRemarks`. `specs` limits it; `author` tags every one made. The remark's detail lines
    /// are capped, and its element list is limited to what the create accepts.
    public (object reply, Diff diff) MakeRemarks(JsonObject p)
    {
        var last = LastIds();
        if (last.Revision != session.Model.Revision)
            throw new CommandException("The model changed since the IDS check: run it again first.");
        // Remarks select model elements, which ids from a supplied IFC file need not match.
        if (last.Source != "model") throw new CommandException("The last run checked a file, not the model: remarks are made from a run over the model.");
        var wanted = (p["specs"] as JsonArray) is { } list ? list.Select(x => (string?)x).OfType<string>().ToHashSet() : null;
        var remarks = new JsonArray();
        foreach (var (f, doc, run) in last.Runs)
        foreach (var s in run.Specifications.Where(s => s.Fails))
        {
            // Specifications are picked as "fileId:index" strings.
            if (wanted is not null && !wanted.Contains($"{f.Id}:{s.Index}")) continue;
            var detail = new StringBuilder();
            detail.Append($"IDS „{doc.Info.Title}” ({f.Str("file")}), specification „{s.Name}”"); if (s.Identifier is { Length: > 0 }) detail.Append($" [{s.Identifier}]");
            detail.Append(s.Usage == "prohibited" ? $": {s.Applicable} elements it prohibits are in the model." :
                s.Applicable == 0 ? ": required, and nothing in the model is what it applies to." : $": {s.Failed} of {s.Applicable} elements fail.");
            if (s.Description is { Length: > 0 }) detail.Append("\n\n").Append(s.Description);
            if (s.Instructions is { Length: > 0 }) detail.Append("\n\nInstructions: ").Append(s.Instructions);
            if (s.Requirements.Count > 0) detail.Append("\n\nRequirements:\n").Append(string.Join("\n", s.Requirements.Select(r => "- " + r)));
            if (s.Failures.Count > 0)
            {
                detail.Append("\n\nFailures:\n");
                foreach (var x in s.Failures.Take(20)) detail.Append($"- {(x.Name is { Length: > 0 } fn ? fn + " " : "")}({x.Class} {x.GlobalId}): {x.Requirement}: has {x.Actual}, needs {x.Expected}\n");
                // The count of what is not listed adds the failures past the first 20 to the ones
                // the checker dropped. For example, 25 listed and 3 dropped gives "… and 8 more."
                if (s.Failures.Count > 20 || s.Dropped > 0) detail.Append($"… and {s.Failures.Count - 20 + s.Dropped} more.");
            }
            // The element ids are preferred, falling back to the IFC GlobalIds when none map to
            // elements. The selection is taken once and also feeds the camera, so the camera only
            // looks at what the remark selects.
            var selection = (s.FailedElements.Count > 0 ? s.FailedElements : s.FailedGlobalIds).Take(5000);
            remarks.Add(new JsonObject
            {
                ["guid"] = IdsRemarkGuid(f.Id, s).ToString("D"),
                ["title"] = "IDS: " + s.Name,
                ["description"] = detail.ToString().TrimEnd(),
                ["selection"] = new JsonArray([.. selection.Select(x => (JsonNode)x)]),
                ["priority"] = s.Usage == "required" ? "High" : "Normal",
                ["camera"] = CameraOn(selection),
            });
        }
        // When nothing fails, nothing is written and no diff is returned.
        if (remarks.Count == 0) return (new JsonObject { ["made"] = 0, ["updated"] = 0, ["ids"] = new JsonArray() }, null);
        var diff = session.Execute("ids.writeRemarks",
            new JsonObject { ["remarks"] = remarks, ["author"] = (string?)p["author"] }, out var result);
        // Stamping the run with the revision the remark write produced keeps the run usable
        // afterwards: without it, a second `ids.makeRemarks` or `ids.results` would see the model
        // as changed since the check, though only the remarks changed it.
        last.Revision = session.Model.Revision;
        return (result!, diff);
    }

    /// A perspective placed to see the failed elements: back along the plan's southeast elevation,
    /// above the middle of their bounds, the whole set inside the field of view. Answers beside the
    /// remark's own selection, for a viewer to apply where it fits them.
    private JsonObject CameraOn(IEnumerable<string> ids)
    {
        // Only the first 300 ids are measured, which bounds the cost of building the camera for
        // large failure sets.
        var gs = ids.Take(300).Select(session.Geometry).OfType<ElementGeometry>();
        var box = Measure.Bounds(gs.SelectMany(g => g.Parts.Select(p => p.Solid)));
        static JsonArray P(Vec3 v) => new([(double)Math.Round(v.X, 4), (double)Math.Round(v.Y, 4), (double)Math.Round(v.Z, 4)]);
        // With no geometry among the ids, a 10 × 10 × 3 box around the origin stands in for the
        // bounds.
        var (min, max) = box ?? (new Vec3(-5, -5, 0), new Vec3(5, 5, 3));
        var center = (min + max) * 0.5;
        // The radius is the diagonal of the bounds with a floor of 3, so a single small element is
        // still framed from a sensible distance. The eye sits 1.2 radii from the centre, along (1,
        // -1, 0.8) normalized.
        var radius = Math.Max(3.0, (max - min).Length);
        var eye = center + new Vec3(1, -1, 0.8).Normalized() * (radius * 1.2);
        var back = (center - eye).Normalized();
        // Crossing twice gives an up vector that is perpendicular to the view direction and leans
        // toward +Z. This holds because the direction always has a horizontal part and is never
        // vertical.
        var upv = Zensaren.Geometry.Vec3.Cross(Zensaren.Geometry.Vec3.Cross(back, new Vec3(0, 0, 1)), back).Normalized();
        return new JsonObject { ["perspective"] = true, ["viewPoint"] = P(eye), ["direction"] = P(back),
            ["up"] = P(upv), ["fieldOfView"] = 60.0, ["viewToWorldScale"] = radius };
    }

    /// `ids.report`: the last run as an XLSX, named after the project, handed to `deliver`.
    public (object reply, Diff diff) Report(JsonObject p, Func<ArraySegment<byte>, string, JsonObject> deliver)
    {
        var last = LastIds();
        var project = Spatial.Project(session.Model)?.Name ?? "Project";
        var made = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
        var bytes = IdsReport.Xlsx(project, made, [.. last.Runs.Select(r =>
            new IdsReport.Checked(r.doc.Info.Title, r.file.Str("file") ?? r.file.Name, r.run))]);
        var stem = FileNames.Stem(project, "project", "_");
        return (deliver(bytes, stem + "-ids.xlsx"), null);
    }

    internal static JsonArray V3(Vec3 v) => new([(double)Math.Round(v.X, 4), (double)Math.Round(v.Y, 4), (double)Math.Round(v.Z, 4)]);

    private sealed class IdsLast(long Revision, string? Project, string Source, long ExportMs, long Ms, List<(Entity file, IdsDocument doc, IdsRun run)> Runs)
    { public long Revision { get; set; } = Revision;
      public string? Project { get; } = Project; public string Source { get; } = Source;
      public long ExportMs { get; } = ExportMs; public long Ms { get; } = Ms; public List<(Entity file, IdsDocument doc, IdsRun run)> Runs { get; } = Runs; }
}
