using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Ids;
using Zensaren.Ifc;
using Zensaren.Mesh;
using Zensaren.Mesh.Bos;
using Zensaren.Mesh.Fragments;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Cde;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Protocol;

/// <summary>Maps one method call to the session / modelguard API and produces the framed response.</summary>
public sealed partial class EngineDispatcher
{
    private Session _session;

    private ProjectFiles _files;

    private IRecoveryJournal _recovery;

    private ISupportDesk _support;

    private readonly IReferenceFiles _referenceFiles;

    private readonly ICopyState _copyState;

    private readonly object _progressLock;

    private string? _progressStage;

    private long _progressAt;

    // The cancellable lifetime of the long command that started last; a later command replaces it.
    private CancellationTokenSource? _long;

    // The host's surveying read, kept: a project view sends the same key (the file) and the
    // same options to import what it just surveyed, so the same bytes are not read again.
    // Replaced by the next surveying read.
    private (string Key, byte[] Bytes, StepFile Model, string?)? _surveyed;

    private object? _fragSurveyed;

    private object? _bosSurveyed;

    public const int MaxBase64Bytes = 120_000_000; // base64 inflates 3→4, so ≈ 90 MB

    // The largest computed id set the engine hands over as itself.
    public const int MaxQuantityIds = 5000;
    // The reader role: may reach what changes no project, no file and no host state.
    // "none" is the role of a connection that has not been let in.
    public const string ReaderRole = "reader";
    public const string NoRole = "none";
    private object? _ids;

    private const int MaxJournal = 50_000;

    private readonly object _remoteHttp;

    public const string BrowserSignInScope = "session";

    public EngineDispatcher(Session session, ProjectFiles files, IRecoveryJournal? recovery = null, ISupportDesk? support = null)
    {
        this._session = session;
        this._files = files;
        _recovery = recovery;
        _support = support;
        _referenceFiles = this._session.ReferenceFiles = _files.ReferenceFilesOf(_session);
        _copyState = this._session.CopyState = _files.CopyStateOf(_session);
        _progressLock = new object();
        _callerFrames = [];
        RemoteNow = static () => DateTime.UtcNow;
        PartSize = 20_000;
    }

    public Session Session => _session;

    /// <summary>When true, binary frames omit their JSON header (contract must be self-describing).</summary>
    public bool ContractsOnly { get; init; }

    public TemplateLibrary Templates { get; init; }

    public FurnitureLibrary Furniture { get; init; }

    // Where a long command announces what it is doing (within a stage at most ten times a
    // second, the last step always), so a host's window can say construction has begun rather
    // than show a dead frame; null where the caller has no use for it.
    public Action<JsonObject>? Progress { get; set; }

    private void ReportProgress(string stage, int done, int total)
    {
        var a = Progress;
        if (a is null) return;
        // The stage and time are checked and stamped under one lock so two threads cannot both
        // pass the throttle for the same instant; the callback itself runs outside the lock.
        lock (_progressLock)
        {
            var now = Environment.TickCount64;
            // A stage's intermediate steps are dropped when they come within 100 ms of the last
            // one sent; a new stage or the final step (done >= total) always goes through, so a
            // window never stays on a stale count. With total 0 the call always reports.
            if (stage == _progressStage && done < total && now - _progressAt < 100) return;
            _progressStage = stage;
            _progressAt = now;
        }
        // The handler is read once into a local, so a Progress cleared on another thread between
        // the null check and the call does not throw.
        a(new JsonObject { ["stage"] = stage, ["done"] = done, ["total"] = total });
    }

    // Abort what is running, so a fit can fail fast rather than at the next frame. Cancelling
    // a source whose lifetime already ended (a command that finished meanwhile) is legal.
    public void CancelLong()
    {
        try { _long?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>IFC bytes for this call: either uploaded (<c>data</c>, base64) or a path to an existing file.</summary>
    private (byte[] Bytes, string Name, string? Path, string? Key) IfcBytes(JsonObject p)
    {
        if ((string?)p["data"] is { } data)
        {
            var uploaded = Convert.FromBase64String(data);
            var uploadedName = (string?)p["name"] ?? "file.ifc";
            // The key for uploaded bytes is the name, length and a hash of the contents, e.g.
            // "data:wall.ifc:48213:<hash>"; different uploads of the same name and size get
            // different keys.
            return (uploaded, uploadedName, null, $"data:{uploadedName}:{uploaded.Length}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(uploaded))}");
        }
        var path = HostFiles.Check((string?)p["path"]
            ?? throw new CommandException("The file's path is missing."));
        var file = new FileInfo(path);
        if (!file.Exists) throw new CommandException("There is no file at " + path + ".");
        var bytes = File.ReadAllBytes(path);
        // The key for a file on disk joins path, size and last write time, so a file changed since
        // its survey gets a new key and is read again.
        return (bytes, file.Name, path, $"{path}:{file.Length}:{file.LastWriteTimeUtc.Ticks}");
    }

    /// <summary>
    /// Unzip an uploaded .ifczip's bytes; every other file passes through unchanged, so a
    /// caller applies this to any IFC it reads without asking what it was handed. A corrupt
    /// archive is a CommandException, not a process death.
    /// </summary>
    private (byte[] Bytes, string Name, string? Path, string? Key) IfcModelBytes(JsonObject p)
    {
        var (bytes, name, path, key) = IfcBytes(p);
        // Only an upload named .ifczip is unzipped; a path is returned as read, whatever its
        // extension.
        if (path is not null || !name.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase))
            return (bytes, name, path, key); // a file on disk is the file itself
        // A corrupt archive surfaces as InvalidDataException or IOException; both become a
        // CommandException that answers the caller instead of ending the process.
        try { return (IfcOptimize.Unzipped(bytes), name, path, key); }
        catch (Exception x) when (x is InvalidDataException or IOException)
        {
            throw new CommandException(name + " is not an .ifczip Zensaren reads: " + x.Message);
        }
    }

    /// <summary>A reading's template levels: named, placed and measured levels, in the order
    ///       they are given, or null when it names none. A level is a name, an elevation and
    ///       a positive height; anything less and the template is refused rather than half read.</summary>
    public static List<(string Name, double Elevation, double Height)>? TemplateStoreys(JsonNode? n)
    {
        // An absent, non-array or empty list means the reading names no levels.
        if (n is not JsonArray array || array.Count == 0) return null;
        var result = new List<(string Name, double Elevation, double Height)>();
        foreach (var item in array)
        {
            var name = (string?)item?["name"];
            if (!string.IsNullOrWhiteSpace(name) && item?["elevation"] is JsonValue e
                && e.TryGetValue<double>(out var at) && item["height"] is JsonValue h
                && h.TryGetValue<double>(out var height) && height > 0)
                result.Add((name.Trim(), at, height));
            else return null;
        }
        return result;
    }

    /// <summary>A reading's category selection, or null to keep every category the source
    ///       may carry.</summary>
    private static IReadOnlySet<string>? Chosen(JsonNode? n)
        => n is JsonArray array ? array.Select(x => (string?)x ?? "").ToHashSet() : null;

    /// <summary>A reading's own rules (<c>r</c>) laid over the given options: what the reading
    ///       leaves unsaid keeps the options' value.</summary>
    public static IfcImportOptions Rules(IfcImportOptions o, JsonObject? r)
    {
        if (r is null) return o;
        var read = o with
        {
            Dedupe = BoolOr(r["dedupe"], o.Dedupe),
            Flat = BoolOr(r["flat"], o.Flat),
            FarAway = r["far"] is null ? o.FarAway : Zensaren.Model.Json.Number(r["far"]) is > 0 and var far ? far : null,
            Duplicates = BoolOr(r["duplicates"], o.Duplicates),
            Pseudo = BoolOr(r["pseudo"], o.Pseudo),
            // Clamped, so the engine bounds what it accepts, whoever writes the file.
            Simplify = Math.Clamp(Zensaren.Model.Json.Number(r["simplify"]) ?? o.Simplify, 0, 0.1),
            Numbers = BoolOr(r["numbers"], o.Numbers),
            SkipSets = r["skipSets"] is JsonArray sk ? sk.Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToHashSet() : o.SkipSets,
        };
        // The fidelity gate: what the saving must keep. A reading that did not say keeps the
        // options' own fidelity.
        read = read with { Fidelity = (r["fidelity"] is not null || r["fidelityMm"] is not null || r["fidelityVolume"] is not null)
            ? new FidelityOptions(
                FidelityOptions.ModeOf((string?)r["fidelity"] ?? o.Gate.Mode),
                Zensaren.Model.Json.Number(r["fidelityMm"]) is > 0 and var pos ? pos : o.Gate.Mm,
                Zensaren.Model.Json.Number(r["fidelityVolume"]) is > 0 and var pct ? pct / 100 : o.Gate.Volume)
            : o.Fidelity };
        return read;
    }

    /// <summary>The size of one part a diff is split into.</summary>
    public int PartSize { get; init; }

    /// <summary>A diff split into parts of at most <see cref="PartSize"/>.</summary>
    public IReadOnlyList<Diff> Parts(Diff diff) => _session.Parts(diff, PartSize);

    // Frames produced for the current call, handed over once by TakeCallerFrames.
    private readonly List<byte[]> _callerFrames;
    public IReadOnlyList<byte[]> TakeCallerFrames()
    {
        // A copy is handed out before clearing, so the caller's list survives the next call's
        // frames.
        var frames = _callerFrames.ToList();
        _callerFrames.Clear();
        return frames;
    }

    public (byte[] Frame, Diff Diff) Handle(string text) => Handle(text, Caller.Local);
    /// <summary>
    /// Blocks on the async path; a caller on a single-threaded synchronization context must not use
    /// this overload.
    /// </summary>
    public (byte[] Frame, Diff Diff) Handle(string text, Caller caller) => HandleAsync(text, caller).GetAwaiter().GetResult();

    private static bool Unreachable(Exception ex)
    {
        // Matches by type name up the base chain, so the check needs no reference to
        // System.Net.Http and also catches its subclasses.
        for (var t = ex.GetType(); t is not null; t = t.BaseType)
            if (t.FullName == "System.Net.Http.HttpRequestException") return true;
        return false;
    }

    public Task<(byte[] Frame, Diff Diff)> HandleAsync(string text) => HandleAsync(text, Caller.Local);
    public async Task<(byte[] Frame, Diff Diff)> HandleAsync(string text, Caller caller)
    {
        try
        {
            var command = Command.Parse(text);
            if (command is RequestCommand request)
            {
                // A request ends any remote session state before the host call runs.
                _session.FinishRemote();
                await OnHostCall(request, caller).ConfigureAwait(false);
                // After the host call returns, the caller still gets an error reply; the request
                // is always answered as a port the shell must answer itself.
                return (BinaryFrame.Encode(ErrorBody.Reply(request.Id, new JsonObject
                {
                    ["code"] = "host_call_required",
                    ["message"] = "The method „" + request.Method + "” is a host port; a native shell answers its own port.",
                }), ContractsOnly), null);
            }
            var (body, diff) = await OnCommand(command, caller).ConfigureAwait(false);
            return (BinaryFrame.Encode(body, ContractsOnly), diff);
        }
        catch (Exception exception)
        {
            var (code, message, _) = ProtocolError.From(exception);
            // The id is taken from the raw text, since parsing may be what failed, so the error
            // still reaches the right request.
            var id = ExtractId(text);
            return (BinaryFrame.Encode(ErrorBody.Reply(id, new JsonObject { ["code"] = code, ["message"] = message }), ContractsOnly), null);
        }
    }

    /// <summary>The framed event for a diff; for another author, the diff carries that author's state.</summary>
    public byte[] DiffFrame(Diff diff) => BinaryFrame.Encode(new DiffEvent("diff", diff), ContractsOnly);
    public byte[] DiffFrame(Diff diff, string author) =>
        author == "me"
            ? DiffFrame(diff)
            : DiffFrame(diff with { State = _session.StateFor(author) });

    /// <summary>Writes the bytes under their own name in a temporary folder, so the file opened has a name.</summary>
    private static JsonObject CopyToOpen(string folder, string name, byte[] bytes)
    {
        var directory = Path.Combine(Path.GetTempPath(), folder);
        Directory.CreateDirectory(directory);
        // The name is reduced to its file part and stemmed, so a name with folders in it cannot
        // write outside the temporary folder.
        var path = Path.Combine(directory, FileNames.Stem(Path.GetFileName(name), "file", "_"));
        AtomicFile.Write(path, bytes);
        return new JsonObject { ["path"] = path, ["bytes"] = bytes.Length };
    }

    // The gate on what a shared session's caller may reach: null answers yes, a sentence
    // answers no, and an unknown method meets the same refusal as a known one the caller
    // may not run.
    //   reader, viewer — screens, selections, enquiries, exports: nothing that changes a project.
    //   editor, owner  — also edits, undo and imports of the files they send.
    public static string? AllowedRemote(string method, JsonObject p, string role)
    {
        // A file on the host's computer is the host's: a path named anywhere in the request
        // refuses for every role.
        if (NamesHostFile(p)) return "A guest cannot reach files on the host's computer.";
        // Any role not in this list, including NoRole, is refused before the method is looked at.
        if (role is not ("editor" or "owner" or "viewer" or ReaderRole))
            return "This connection has not been let in.";
        var editor = role is "editor" or "owner";
        // A query whose name starts with a host-only prefix is refused even though doc.query is
        // open to every role below.
        if (method == "doc.query" && (string?)p["name"] is { } q
            && HostOnlyQueries.Any(x => q.StartsWith(x, StringComparison.Ordinal)))
            return "Only the host can do that.";
        switch (method)
        {
            // What any caller may reach, regardless of role.
            case "session.info" or "doc.snapshot" or "session.catalogue"
                or "pointcloud.splats"
                or "project.exportIfc" or "doc.query" or "view.caps" or "view.fine"
                or "quantities.of" or "quantities.many" or "pointcloud.tiles"
                or "project.versions" or "project.htmlPlan"
                or "project.compareVersions"
                or "export.pdf" or "export.dxf"
                or "export.publish" or "project.exportStep"
                or "project.exportMesh" or "project.exportHtml" or "project.exportSurvey":
                return null;
            case "doc.execute":
                if (HostOnly(p)) return "Only the host can do that.";
                // A viewer may run a site command; the reader role may not, as a reader changes
                // nothing.
                if (!editor && role is not ReaderRole
                    && (string?)p["command"] is { } c && SiteCommands.Contains(c)) return null;
                return editor ? null : "You joined to look: ask the host to let you edit.";

            // Host and editors — writes to the shared model.
            case "project.convertToNative" or "doc.undo" or "doc.redo":
                return editor ? null : "You joined to look: ask the host to let you edit.";
            case "project.importIfc" or "project.importBos" or "project.importBcf" or "project.importFragments" or "project.importMesh":
                if (!editor) return "You joined to look: ask the host to let you edit.";
                // A guest's import brings its own file.
                return p["data"] is JsonValue ? null : "A guest imports a file from their own computer.";

            // Open to every role.
            case "project.exportBcf":
                return null;

            // Everything else, and in particular a method this table never heard of.
            default:
                return "Only the host can do that.";
        }
    }

    /// <summary>Whether the call runs a command, or a batch step, that only the host may run.</summary>
    private static bool HostOnly(JsonObject p)
    {
        if (IsHostOnlyCommand((string?)p["command"])) return true;
        // A batch is refused when any one of its steps is host-only, so wrapping a command in
        // edit.batch does not bypass the check.
        if ((string?)p["command"] == "edit.batch" && p["args"]?["steps"] is JsonArray steps)
            return steps.Any(s => s is JsonObject o && IsHostOnlyCommand((string?)o["command"]));
        return false;
    }

    private static bool NamesHostFile(JsonNode? node, bool underPathKey = false, int depth = 0)
    {
        // Nesting deeper than 64 counts as naming a file, so a deeply nested request is refused
        // instead of overflowing the stack.
        if (depth > 64) return true;
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o)
                    if (NamesHostFile(value, PathKeys.Contains(key), depth + 1))
                        return true;
                return false;
            case JsonArray a:
                foreach (var item in a) if (NamesHostFile(item, underPathKey, depth + 1)) return true;
                return false;
            case JsonValue v when underPathKey:
                // Only a non-blank string counts; numbers, booleans and whitespace under a path
                // key do not.
                return v.TryGetValue<string>(out var text) && text.Trim().Length > 0;
            default:
                return false;
        }
    }

    /// <summary>The path given for an export, refused while it is a file this model reads or
    /// records: a live link, the source an import was taken from, or the project's own path.
    /// Paths are compared fully resolved; case counts on Linux only.</summary>
    private string RefuseOverRead(string path)
    {
        static string Full(string i) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(i));
        // Case matters on Linux only, since Windows and macOS file systems are usually
        // case-insensitive.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var target = Full(path);
        // Links, import sources and the project's own path are all compared; null and empty
        // entries are skipped.
        var read = _session.Model.OfClass("ZensarenLink").Select(l => l.Str("path"))
            .Concat(_session.Model.OfClass("IfcGroup").Select(g => g.Str("source")))
            .Append(_session.Path)
            .OfType<string>().Where(x => x.Length > 0);
        foreach (var other in read)
        {
            string full;
            try { full = Full(other); }
            catch (Exception x) when (x is ArgumentException or NotSupportedException or PathTooLongException)
            { continue; /* a file that cannot be named overwrites nothing */ }
            if (string.Equals(full, target, comparison))
                throw new CommandException(Path.GetFileName(path)
                    + " is a file this project reads (a link, or the file it was imported from): an export never writes over it. Choose another name.");
        }
        return path;
    }

    /// <summary>Extra clip planes in world coordinates (max 12).</summary>
    private static List<ClipPlane> ClipPlanes(JsonNode? n)
    {
        var planes = new List<ClipPlane>();
        if (n is not JsonArray a) return planes;
        foreach (var item in a)
        {
            // At most 12 planes are kept; later ones are ignored, not refused.
            if (planes.Count >= 12) break;
            if (item is not JsonObject o) continue;
            JsonArray? nr = o["normal"] as JsonArray;
            if (nr is not { Count: 3 }) continue;
            // A missing or non-finite normal component reads as 0, so a plane with a bad axis
            // still enters with that axis zeroed.
            double Axis(int i) => nr[i] is JsonValue v && v.TryGetValue<double>(out var x) && double.IsFinite(x) ? x : 0;
            // A plane without a finite constant is skipped.
            if (o["constant"] is JsonValue c && c.TryGetValue<double>(out var k) && double.IsFinite(k))
                planes.Add(new ClipPlane(new Vec3(Axis(0), Axis(1), Axis(2)), k));
        }
        return planes;
    }

    /// <summary>Exports the project as a single HTML page, delivered as a file, with the sizes
    /// of what it holds added to the answer.</summary>
    private (object Body, Diff Diff) ExportHtml(JsonObject p, Func<ArraySegment<byte>, string, JsonObject> deliver)
    {
        var options = HtmlExportOptions.From(p);
        ReportProgress("Writing the page", 0, 0);
        var (bytes, sizes) = HtmlExport.Write(_session, _files, options, HtmlGlb.Glb);
        var result = deliver(bytes, HtmlExport.FileName(_session));
        result["sizes"] = sizes;
        return (result, null);
    }

    /// <summary>The plan of the project page, without producing its bytes; the 3D model's size
    /// is left out when <c>model3d</c> is false.</summary>
    private (object Body, Diff Diff) HtmlPlan(JsonObject p)
    {
        // The 3D size is left out only when model3d is an explicit false; absent or non-boolean
        // keeps it.
        var model3d = (p["model3d"] as JsonValue)?.TryGetValue<bool>(out var f3) == true && !f3
            ? null : (Func<Session, string, long>?)HtmlGlb.GlbSize;
        return (HtmlExport.Plan(_session, _files, model3d, (string?)p["viewId"]), null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object? Body, Diff? Diff) IdsCall(string method, JsonObject p, Func<ArraySegment<byte>, string, JsonObject> deliver)
    {
        // The requirement-check state is created on first use and kept across calls, so results of
        // one run stay for later results and reports.
        var ids = _ids as IdsCalls ?? new IdsCalls(_session, ReportProgress);
        _ids = ids;
        switch (method)
        {
            case "ids.add":
                {
                    if (p["files"] is JsonArray files) return ids.AddMany(p, files);
                    // A set given as text is read as UTF-8.
                    if ((string?)p["text"] is { } text)
                        return ids.Add(p, System.Text.Encoding.UTF8.GetBytes(text), (string?)p["name"] ?? "requirements.ids");
                    var (bytes, name, _, _) = IfcBytes(p);
                    return ids.Add(p, bytes, (string?)p["name"] ?? name);
                }
            case "ids.read": return ids.Read(p);
            case "ids.run":
                {
                    (byte[]? Bytes, string? Label)? files = null;
                    // A model file is read only when data or a non-empty path is given; otherwise
                    // null is passed to Run.
                    if (p["data"] is JsonValue || (string?)p["path"] is { Length: > 0 })
                    {
                        var (bytes, name, _, _) = IfcBytes(p);
                        files = (bytes, name);
                    }
                    return ids.Run(p, files);
                }
            case "ids.results": return ids.Results(p);
            case "ids.makeRemarks": return ids.MakeRemarks(p);
            case "ids.report": return ids.Report(p, deliver);
            default: throw new CommandException("Unknown method „" + method + "”.");
        }
    }

    /// <summary>
    /// The options of a .frag import: the chosen kinds and storeys, one group per source unless
    /// the caller says otherwise, and whether the objects arrive editable.
    /// </summary>
    private static FragImportOptions ImportOptions(JsonObject p)
    {
        var kinds = Chosen(p["kinds"]); // absent keeps every category
        var storeys = Chosen(p["storeys"]);
        // A request without `group` keeps one group per source.
        var group = p["group"] is JsonValue g && g.TryGetValue<bool>(out var gv) ? gv : true;
        var editable = (string?)p["mode"] == "editable" || p["editable"] is JsonValue e && e.TryGetValue<bool>(out var ev) && ev;
        // The "editable" mode implies "auto" as well.
        var auto = (string?)p["mode"] is "auto" or "editable";
        return new FragImportOptions(kinds, storeys, group, editable, auto, null);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object? Body, Diff? Diff) ExportMesh(JsonObject p, Func<ArraySegment<byte>, string, JsonObject> deliver)
    {
        var mesh = MeshExportOptions.From(p);
        if (p["kinds"] is JsonArray || p["storeys"] is JsonArray)
        {
            // What the caller's selection leaves out is hidden from the export.
            var survey = (JsonObject)p.DeepClone(); survey["entourage"] = true;
            mesh = mesh with { Hidden = ModelSurvey.Excluded(_session, survey) };
        }
        var (bytes, result) = MeshExport.Write(_session, mesh);
        var project = _session.Path is { } folder ? Path.GetFileNameWithoutExtension(folder) : "project";
        var name = project + "." + mesh.Extension;
        // The export's own report is added to what deliver answered, replacing any key of
        // the same name.
        var sent = deliver(bytes, name);
        // Values are deep-cloned because a JsonNode can belong to only one parent.
        foreach (var (k, v) in result.ToJson()) sent[k] = v?.DeepClone();
        return (sent, null);
    }

    /// <summary>Reads a .frag file and answers its survey; the model read is kept, so a later
    /// import of the same file does not read it again.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object? Body, Diff? Diff) FragSurvey(JsonObject p)
    {
        var (bytes, name, _, key) = IfcBytes(p);
        ReportProgress("Reading the file", 0, 0);
        var model = FragImport.Read(bytes, name);
        // Replaces any earlier .frag survey; only the last surveyed file can be reused.
        _fragSurveyed = new FragSurveyed(key, model);
        return (Zensaren.Mesh.Fragments.FragSurvey.Of(model, name, bytes.Length), null);
    }

    /// <summary>Imports a .frag file into the open model, taking the surveyed model when it was
    /// read from the same file.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object? Body, Diff? Diff) ImportFragments(JsonObject p)
    {
        ReportProgress("Reading the file", 0, 0);
        var (bytes, name, _, key) = IfcBytes(p);
        var opts = ImportOptions(p);
        // The surveyed model is reused only when the keys match, so a file changed on disk since
        // its survey is read afresh.
        var model = _fragSurveyed is FragSurveyed s && s.Key == key
            ? s.Model : FragImport.Read(bytes, name);
        // Cleared after one import, whether reused or not, so the kept model is never imported
        // twice.
        _fragSurveyed = null;
        var result = FragImport.Run(_session, model, name, out var diff, opts);
        return (result.ToJson(), diff);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (object? Body, Diff? Diff) BosSurvey(JsonObject p)
    {
        var (bytes, name, _, key) = IfcBytes(p);
        ReportProgress("Reading the file", 0, 0);
        var model = BosImport.Read(bytes, name);
        // Replaces any earlier .bos survey, keyed as for .frag.
        _bosSurveyed = new BosSurveyed(key, model);
        return (Zensaren.Mesh.Bos.BosSurvey.Of(model, name, bytes.Length), null);
    }
}
