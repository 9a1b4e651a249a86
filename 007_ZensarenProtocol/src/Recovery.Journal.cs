namespace Zensaren.Protocol;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Platform;

/// Every transaction, straight off the session's feed, into a journal in the user's documents.
/// Read once, on a normal exit, into the work that wasn't deliberately left unsaved: not asked
/// then, simply there to be recovered.
///
/// One model, one stream: the journal knows which project it belongs to (and the hash of what was
/// on disk then), `start` is the whole model (so a journal alone restores), the edits after it carry
/// the same serializable changes the history keeps, and a save starts a fresh journal - the work up
/// to it is behind the file and needs nothing.
public sealed class Recovery : IRecoveryJournal, IDisposable
{
    private readonly IJournalStore _store;
    private readonly Session _session;
    private string _file;
    private IJournalWriter _writer;
    private int _edits;

    /// <summary>
    /// Ten seconds: an empty journal younger than this may belong to a run that is just starting.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    /// The journal storage: the user's documents in the app, anything with these two (or a
    /// test's pair of buffers) for the rest.
    public Recovery(string userDir, Session session)
        : this(new FileJournalStore(Path.Combine(userDir, "recovery")), session) { }

    public Recovery(IJournalStore store, Session session)
    {
        _store = store;
        _session = session;
        session.HistoryChanged += OnHistory;
        Start();
    }

    /// The journal the current session is being written into - what "quit without saving" leaves it to.
    public string CurrentFile => _file;

    private void OnHistory(HistoryEvent e)
    {
        switch (e.Kind)
        {
            case "saved":
                Start();
                return;
            case "start":
                // The fence a restore left: what comes after it is a second run of the same work.
                Start(keep: _edits > 0);
                return;
        }
        // Any other kind that carries a transaction keeps its own op name, so undo and redo style
        // events replay as themselves; kinds without one record only the op and author.
        JsonObject line = e.Kind switch
        {
            // An import is recorded as the import itself: re-reading the IFC on restore is what
            // puts its extensions back where they were in the model, not just the geometry pass.
            "tx" when _session.EditSource is { } ef => ImportLine(e.Transaction, ef),
            "tx" => TxLine(e.Transaction),
            _ when e.Transaction is { } t => TxLine(t, e.Kind),
            _ => new JsonObject
            {
                ["op"] = e.Kind, ["author"] = e.Author,
            },
        };
        Write(line);
        _edits++;
    }

    private void Start(bool keep = false)
    {
        // A restart drops the previous journal unless told to keep it: after a save the work is in
        // the file, and a restore fence with no edits behind it holds nothing to recover.
        Close(delete: !keep);
        (_file, _writer) = _store.Create(
            $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.jsonl");
        _edits = 0;
        string path = _session.Path;
        JsonObject start = new()
        {
            ["op"] = "start",
            ["at"] = DateTimeOffset.UtcNow,
            ["product"] = _session.Product.Id,
            ["path"] = path,
        };
        // With a project on disk the journal stores its hash and relies on the file; without one
        // the whole model is written into start, so the journal alone can rebuild it.
        string hash = path != null ? _store.ProjectHash(path) : null;
        if (hash != null) start["sha256"] = hash;
        else
        {
            // Path is cleared here too, so a project path whose hash could not be taken is not
            // later mistaken for a restorable file.
            start["path"] = null;
            start["base"] = new JsonObject
            {
                ["entities"] = new JsonArray(_session.Model.Entities
                    .Select(e => (JsonNode)EntityJson(e)).ToArray()),
                ["relations"]
                    = System.Text.Json.JsonSerializer.SerializeToNode(_session.Model.Relations.ToList(), ModelJson.Default.ListRelation),
                ["classes"] = System.Text.Json.JsonSerializer.SerializeToNode(
                    _session.Model.Entities.Select(e => e.Class).Distinct().ToDictionary(c => c, _session.ModuleOf), ModelJson.Default.DictionaryStringString),
            };
        }
        Write(start);
    }

    private void Write(JsonObject line)
        => _writer?.WriteLine(line.ToJsonString(Json.Options));

    private void Close(bool delete)
    {
        _writer?.Dispose();
        _writer = null;
        if (delete && _file != null)
        {
            _store.Delete(_file);
        }
        _file = null;
    }

    public void Dispose()
    {
        _session.HistoryChanged -= OnHistory;
        // Work made this run stays recoverable: a later wake can still offer it up.
        Close(delete: _edits == 0 || !_session.History.Dirty);
    }

    // ------------------------------------------------------- the scan

    /// <summary>
    /// Journals left behind by other runs of the program.
    /// A journal still being written is never offered, and neither is one that holds no work
    /// (a start and nothing after it) once it is ten seconds old.
    /// </summary>
    public IReadOnlyList<RecoverableWork> List()
    {
        List<RecoverableWork> found = [];
        foreach (string name in _store.Journals())
        {
            // Our own journal and any another process still holds are skipped, so a live session
            // is never offered as lost work.
            if (name == _file || _store.InUse(name))
            {
                continue;
            }
            try
            {
                List<string> lines = [.. _store.ReadLines(name).Where(l => l.Length > 0)];
                JsonObject start = lines.Count > 0 ? JsonNode.Parse(lines[0]) as JsonObject : null;
                List<JsonObject> edits = [];
                foreach (string l in lines.Skip(1))
                {
                    try
                    {
                        if (JsonNode.Parse(l) is JsonObject o) edits.Add(o);
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // As in Restore: the interrupted last write ends the journal there.
                        break;
                    }
                }
                // A start with no edits after it, or an unparsable start, is not offered; it is
                // deleted only once past Grace, so a run that has just created its journal keeps
                // it.
                if (start == null || edits.Count == 0)
                {
                    // An abandoned run's journal must not be kept if unused.
                    if (DateTime.UtcNow - _store.LastWrite(name) > Grace)
                    {
                        _store.Delete(name);
                    }
                    continue;
                }
                // The label shown is the last plain transaction's; imports and other ops do not
                // supply one, so it is null when there are none.
                found.Add(new RecoverableWork(
                    name,
                    (string)start["path"],
                    start["at"]?.GetValue<DateTimeOffset>() ?? _store.LastWrite(name),
                    edits.Count,
                    (string)edits.LastOrDefault(e => (string)e["op"] == "tx")?["label"]));
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException
                or FormatException or InvalidOperationException)
            {
                // Unreadable: listed, untitled, so it can be discarded rather than reappearing forever.
                found.Add(new RecoverableWork(name, null, _store.LastWrite(name), 0, null));
            }
        }
        // Newest first, by the start's time or, failing that, the file's last write.
        return [.. found.OrderByDescending(w => w.At)];
    }

    public Diff Restore(string file)
    {
        if (!_store.Holds(file))
            throw new CommandException("Not a recovery journal.");
        List<string> lines = [.. _store.ReadLines(file).Where(l => l.Length > 0)];
        List<JsonObject> ls = [];
        foreach (string l in lines)
        {
            try
            {
                if (JsonNode.Parse(l) is JsonObject o) ls.Add(o);
            }
            catch (System.Text.Json.JsonException)
            {
                // A line that fails to parse ends the replay there; everything after it is dropped
                // too, so a half-written last line loses only itself.
                break;  // the write the crash interrupted: it was never applied
            }
        }
        if (ls.Count == 0 || (string)ls[0]["op"] != "start")
        {
            throw new InvalidDataException("The journal has no start.");
        }
        JsonObject start = ls[0];
        string path = (string)start["path"];
        // Reset before any throw below, so a failed restore never reports the previous restore's
        // source.
        RestoredFrom = null;
        IReadOnlyList<Entity> entities;
        IReadOnlyList<Relation> relations;
        IReadOnlyDictionary<string, string> classes;
        if (path != null)
        {
            // The same precondition as a revert: the run is only restorable from the file it
            // was working from. A docked work-in-progress copy is restored into the file it
            // belongs to, then run back as a session over that file: saving happens against
            // the original.
            string expected = (string)start["sha256"];
            string actual = _store.ProjectHash(path);
            // When the project is gone, a stored copy matching the recorded hash can stand in for
            // it; with no hash there is no copy to look for.
            string local = actual == null && expected != null ? _store.Base(expected) : null;
            if (actual == null && local == null)
            {
                throw new CommandException($"The project the work was done on is gone: {path}.");
            }
            // The hash check only applies when both sides exist: a stored copy or a journal
            // without a hash skips it.
            if (actual != null && expected != null && actual != expected)
            {
                throw new CommandException($"{Path.GetFileName(path)} changed since: the unsaved work no longer fits it.");
            }
            PackageContent c = _store.ReadProject(local ?? path);
            entities = c.Entities;
            relations = c.Relations;
            classes = c.Classes;
            RestoredFrom = local;
        }
        else
        {
            JsonObject b = start["base"] as JsonObject
                           ?? throw new InvalidDataException("The journal has no starting model.");
            JsonArray es = b["entities"] as JsonArray ?? [];
            entities = es.Select(n => ReadEntity(n.AsObject())).ToList();
            relations = System.Text.Json.JsonSerializer.Deserialize(
                b["relations"], ModelJson.Default.ListRelation) ?? [];
            classes = System.Text.Json.JsonSerializer.Deserialize(
                b["classes"], ModelJson.Default.DictionaryStringString);
        }

        // The start line is the model, not an event; only lines after it are replayed.
        IReadOnlyList<HistoryEvent> events = [.. ls.Skip(1).Select(ReadEvent)];
        Diff diff = _session.Recover(entities, relations, path, classes, events);
        // Back under watch as the same journal: a crash now leaves the recovered work recoverable.
        Close(delete: _edits == 0);
        _file = file;
        _writer = _store.Append(file);
        // Counting the replayed events makes Dispose keep this journal even if nothing new is done
        // this run.
        _edits = events.Count;
        return diff;
    }

    /// What the restore re-opened (the work-in-progress copy the journal was docked to), when
    /// the project it belongs to was gone.
    public string RestoredFrom { get; private set; }

    public void Discard(string file)
    {
        if (!_store.Holds(file))
        {
            throw new CommandException("Not a recovery journal.");
        }
        // A journal being written, here or by another process, cannot be discarded.
        if (file == _file || _store.InUse(file))
        {
            throw new CommandException("That journal is in use.");
        }
        _store.Delete(file);
    }

    private static JsonObject EntityJson(Entity e) => new()
    {
        ["id"] = e.Id,
        ["class"] = e.Class,
        ["name"] = e.Name,
        ["predefinedType"] = e.PredefinedType,
        ["attrs"] = e.CloneAttrs(),
    };

    private static Entity ReadEntity(JsonObject o) => new(
        (string)o["id"],
        (string)o["class"],
        (string)o["name"] ?? "",
        (o["attrs"] as JsonObject)?.DeepClone() as JsonObject ?? [],
        (string)o["predefinedType"]);

    private static JsonObject TxLine(Transaction t, string op = "tx") => new()
    {
        ["op"] = op,
        ["label"] = t.Label,
        ["at"] = t.At,
        ["seq"] = t.Seq,
        ["author"] = t.Author == "me" ? null : t.Author,
        ["reverts"] = t.Reverts,
        ["redoes"] = t.Redoes,
        ["entities"] = new JsonArray(t.Entities.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id,
            ["order"] = c.Order,
            ["before"] = c.Before is null ? null : EntityJson(c.Before),
            ["after"] = c.After is null ? null : EntityJson(c.After),
        }).ToArray()),
        ["relations"] = new JsonArray(t.Relations.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id,
            ["order"] = c.Order,
            ["before"] = c.Before == null ? null : System.Text.Json.JsonSerializer.SerializeToNode(c.Before, ModelJson.Default.Relation),
            ["after"] = c.After == null ? null : System.Text.Json.JsonSerializer.SerializeToNode(c.After, ModelJson.Default.Relation),
        }).ToArray()),
    };

    /// <summary>
    /// The import, recorded to be re-made on restore: the file, the options that were in force,
    /// and - where the reading was not its deterministic default - the seed it was taken under.
    /// </summary>
    private static JsonObject ImportLine(Transaction t, JsonObject source) => new()
    {
        ["op"] = "import",
        ["label"] = t.Label,
        ["at"] = t.At,
        ["seq"] = t.Seq,
        ["author"] = t.Author == "me" ? null : t.Author,
        ["source"] = source.DeepClone(),
    };

    private static void Reimport(Session s, JsonObject source)
    {
        string path = (string)source["import"] ?? throw new InvalidDataException("An import without its file.");
        if (!File.Exists(path))
        {
            throw new CommandException($"The file that was imported is gone: {path}.");
        }
        byte[] bytes = File.ReadAllBytes(path);
        string hash = Hashes.Sha256Hex(bytes);
        string expected = (string)source["sha256"];
        if (expected != null && expected != hash)
        {
            throw new CommandException($"{Path.GetFileName(path)} changed since it was imported: the unsaved work cannot be brought back.");
        }
        string mode = (string)source["mode"] ?? "auto";
        // Link and editable are replayed as the auto reading mode; the difference is carried by
        // Link versus Run and the Editable flag.
        IfcImportOptions options = EngineDispatcher.Rules(new IfcImportOptions(
            Mode: mode == "link" || mode == "editable" ? "auto" : mode,
            Kinds: Kinds(source["kinds"]),
            Storeys: Kinds(source["storeys"]),
            Plan2d: source["plan2d"]?.GetValue<bool>() ?? true,
            Only2d: source["only2d"]?.GetValue<bool>() ?? true,
            Group: source["group"]?.GetValue<bool>() ?? false,
            Editable: mode == "editable"),
            source["rules"] as JsonObject);
        Diff d = default;
        // Replaying under the recorded seed (0 when none) reproduces the ids the first import
        // produced, so later edits still address the same entities.
        using (s.SeededIds(source["seed"]?.GetValue<long>() ?? 0))
        {
            if (mode == "link")
            {
                IfcImport.Link(s, bytes, Path.GetFileName(path), path, options, out d);
            }
            else
            {
                IfcImport.Run(s, bytes, Path.GetFileName(path), options with { Source = path }, out d);
            }
        }
    }

    /// <summary>
    /// Null entries in the array become empty strings rather than being dropped.
    /// </summary>
    internal static IReadOnlySet<string> Kinds(JsonNode n)
        => n is JsonArray a ? a.Select(x => (string)x ?? "").ToHashSet() : null;

    private static HistoryEvent ReadEvent(JsonObject o)
    {
        string op = (string)o["op"] ?? "";
        if (op == "import")
        {
            JsonObject source = o["source"] as JsonObject ?? throw new InvalidDataException("An import without its source.");
            return new HistoryEvent("replay", null, (string)o["author"], s => Reimport(s, source));
        }
        // Ops other than tx that carry no entities, such as bare author events, come back without
        // a transaction.
        if (op != "tx" && o["entities"] == null)
        {
            return new HistoryEvent(op, null, (string)o["author"]);
        }
        JsonArray ents = o["entities"] as JsonArray ?? [];
        List<Change<Entity>> ec = [.. ents.Select(n => n.AsObject()).Select(c =>
        {
            Entity before = c["before"] is JsonObject b ? ReadEntity(b) : null;
            Entity after = c["after"] is JsonObject a ? ReadEntity(a) : null;
            return new Change<Entity>((string)c["id"], before, after, (int)c["order"]);
        })];
        JsonArray rels = o["relations"] as JsonArray ?? [];
        List<Change<Relation>> rc = [.. rels.Select(n => n.AsObject()).Select(c => new Change<Relation>(
            (string)c["id"],
            System.Text.Json.JsonSerializer.Deserialize<Relation>(c["before"], ModelJson.Default.Relation),
            System.Text.Json.JsonSerializer.Deserialize<Relation>(c["after"], ModelJson.Default.Relation),
            (int)c["order"]))];
        // Missing seq falls back to 0, missing time to now, missing author to "me".
        Transaction tx = new((long?)o["seq"] ?? 0, (string)o["label"] ?? "", ec, rc,
            o["at"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.UtcNow,
            (string)o["author"] ?? "me", (long?)o["reverts"], (long?)o["redoes"]);
        return new HistoryEvent(op, tx);
    }
}
