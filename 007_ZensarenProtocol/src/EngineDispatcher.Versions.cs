using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Package.Remote;
using Zensaren.Platform;
using Zensaren.Platform.Cde.References;
using Zensaren.Platform.Cde.Remarks;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
	// pull — fetches the remote's branch and moves the project onto it. Work that is not committed
	// stops it. When the histories went different ways, the caller decides: keep the local commits
	// as a branch on the remote, or leave them on a branch in the file.
	private async Task<(object, Diff)> Pull(JsonObject p, RemoteAuthor me, RemoteTokens tokens, DateTime now, bool asBytes)
	{
		// The pull works on a clone of the history; the stored history is replaced only through
		// KeepHistory or WriteHistory, so a throw anywhere below leaves the project's history
		// untouched.
		var h = this._files.History(this._session).Clone();
		var e = TheRemote(h, p);
		// With no head commit there is nothing to compare against, so an empty project can pull.
		// Compared makes the project show the name and info last committed for a server, so local
		// edits to those kept apart do not count as uncommitted.
		if (h.HeadCommit != null && h.Uncommitted(Compared(h), IssuesApart(h)))
			throw new CommandException("The project has changes that are not committed: commit first, then pull.");

		using var remote = await this.OpenRemote(e, me, tokens);
		FetchOutcome f = await RemoteOps.FetchAsync(remote, h, e.Name, me, now);
		(PullKind kind, var local, var theirs) = RemoteOps.Stand(h, e.Name);
		var o = new JsonObject { ["notes"] = new JsonArray([.. f.Notes.Select(n => (JsonNode)n)]) };
		Tokens(o, tokens);
		switch (kind)
		{
			case PullKind.UpToDate or PullKind.Ahead:
				this._files.KeepHistory(this._session, h);
				o["pulled"] = false;
				o["kind"] = kind == PullKind.Ahead ? "ahead" : "upToDate";
				o["message"] = kind == PullKind.Ahead
					? "The project is ahead of the remote: nothing to pull (push)."
					: "The project is up to date.";
				o["status"] = Status(h);
				return (o, null);
			case PullKind.Diverged:
				string resolve = (string)p["resolve"];
				if (resolve is not ("branch" or "discard"))
				{
					this._files.KeepHistory(this._session, h);
					o["pulled"] = false;
					o["kind"] = "diverged";
					o["message"] = "Your commits and the remote's went different ways: keep your work as a branch"
						+ " on the remote, or discard your commits (they stay in the file).";
					o["status"] = Status(h);
					return (o, null);
				}
				// Either answer keeps your commits intact: they are moved, never rewritten. "branch"
				// pushes them to the remote under a name of their own. "discard" leaves them in the
				// file on a branch of their own, free to come back to later.
				string wip = RefNames.Wip(me.Name, now, n => h.Refs.ContainsKey(n) || (h.Seen.GetValueOrDefault(e.Name)?.Refs.ContainsKey(n) ?? false));
				if (resolve == "branch")
				{
					// The ref exists only long enough to push it; it is removed once the remote
					// has it, so the file does not keep a second name for the same commit.
					h.Refs[wip] = local;
					PushOutcome kept = await RemoteOps.PushAsync(remote, h, e.Name, [(wip, wip)], now);
					// A refused push stops the pull before the head moves, so nothing is lost.
					if (!kept.Pushed) throw new CommandException("Your work could not be kept as a branch on the remote: " + kept.Moved + " moved.");
					h.Refs.Remove(wip);
					o["branch"] = wip["refs/heads/".Length..];
				}
				else
				{
					// Under "discard" the local commits stay reachable from the new branch, which
					// is what lets the head move to theirs below without losing them.
					h.Move(wip, local, me, "discard", now);
					o["branch"] = wip["refs/heads/".Length..];
				}
				break;
		}
		// every case left lands on theirs
		CommitObject committed = h.Commit(theirs);
		// A commit whose format this build does not know cannot be read safely, so the pull stops
		// before the model is edited.
		if (!committed.Known) throw new CommandException("The remote's commit was made by a newer Zensaren: update Zensaren to pull it.");
		PackageContent content;
		try { content = h.Content(committed.Tree); }
		catch (InvalidDataException x) { throw new CommandException(x.Message); }
		(var entities, var relations) = this._session.Upgraded(content.Entities, content.Relations);
		// the issues are kept apart: someone else's issues are not taken over just because their commit
		// is fetched, the ones here stay. The project keeps its reference settings here, and its name
		// and info as well where those are kept apart for the remote.
		if (IssuesApart(h) is not null)
		{
			var kept = new List<Entity>();
			// Remarks and references in the pulled commit are dropped and the ones open here are
			// kept, so syncing issues stays the only way those change.
			kept.AddRange(entities.Where(x => x.Class != "ZensarenRemark" && x.Class != "ZensarenReference"));
			kept.AddRange(this._session.Model.OfClass("ZensarenRemark"));
			kept.AddRange(this._session.Model.OfClass("ZensarenReference"));
			entities = kept;
			// Name and info are kept from here only when this remote has project info kept apart;
			// otherwise the pulled ones win and only the reference settings stay local.
			var infoApart = h.ProjectInfo.ContainsKey(e.Name);
			Entity here = Spatial.Project(this._session.Model);
			if (here is not null)
			{
				var withHere = new List<Entity>();
				withHere.AddRange(entities.Select(x => x.Id != here.Id ? x
					: infoApart ? x.With(here.Name, KeepProjectInfo(KeepReferenceSettings(x.CloneAttrs(), here), here))
					: x.With(null, KeepReferenceSettings(x.CloneAttrs(), here))));
				entities = withHere;
			}
		}
		// Read from the pulled content, not the filtered entities, so the committed name and info
		// recorded for each server are the ones in theirs.
		Entity project = content.Entities.FirstOrDefault(x => x.Class == "IfcProject");
		Diff changed = this._session.Edit("Pull", edit =>
		{
			ModelCompare.Apply(edit, entities, relations);
			this._session.AdoptClasses(content.Classes);
		});
		// The head moves only after the model edit succeeded, so the head and the model agree.
		h.Move(h.Head, theirs, me, "pull", now);
		KeepCommittedInfo(h, project);
		(JsonObject record, Diff saved) = this._files.WriteHistory(this._session, h, ProjectPackage.Build(this._session), asBytes, o);
		record["pulled"] = true;
		// Anything that did not return early is either a resolved divergence or a fast forward.
		record["kind"] = kind == PullKind.Diverged ? "resolved" : "fastForward";
		record["commit"] = CommitJson(committed, h);
		record["status"] = Status(this._files.History(this._session));
		// When the write produced its own diff, its version and state replace the edit's so the
		// caller sees the saved state.
		return (record, saved == null ? changed : Merge(changed, saved));
	}

	private static JsonObject KeepReferenceSettings(JsonObject attrs, Entity here)
	{
		JsonNode settings = here.Attrs["references"];
		// A missing setting here is removed rather than left as pulled, so the local value wins in
		// both directions.
		if (settings != null) attrs["references"] = settings.DeepClone(); else attrs.Remove("references");
		return attrs;
	}

	// After a pull, the project info kept for each server records the name and info the project
	// has in the pulled commit.
	private static void KeepCommittedInfo(PackageHistory h, Entity project)
	{
		if (project is null) return;
		foreach (RemoteEntry r in h.Remotes.Where(r => r.Kind == "server"))
		{
			// Only servers that already keep project info are updated; none is added here.
			if (h.ProjectInfo.GetValueOrDefault(r.Name) is not JsonObject state) continue;
			state["committed"] = new JsonObject { ["name"] = project.Name, ["info"] = project.Attrs["info"]?.DeepClone() };
		}
	}

	// What uncommitted changes are checked against: with a server remote, the project shows the
	// name and info last committed for it, whatever is open on this machine.
	private PackageManifest Compared(PackageHistory h)
	{
		IModelView model = Kept(h, this._session.Model);
		JsonObject committed = h.Remotes.Where(r => r.Kind == "server")
			.Select(r => h.ProjectInfo.GetValueOrDefault(r.Name)?["committed"] as JsonObject).FirstOrDefault(x => x is not null);
		Entity project = committed is null ? null : Spatial.Project(model);
		if (project is null) return ProjectPackage.Build(this._session, model).Manifest;
		JsonObject attrs = project.CloneAttrs();
		if (committed["info"] is JsonObject c) attrs["info"] = c.DeepClone(); else attrs.Remove("info");
		// A committed record without a name falls back to the name open here.
		var shown = new Entity(project.Id, project.Class, (string)committed["name"] ?? project.Name, attrs, project.PredefinedType);
		return ProjectPackage.Build(this._session, new OneEntityView(model, shown)).Manifest;
	}

	private static JsonObject KeepProjectInfo(JsonObject attrs, Entity here)
	{
		JsonNode info = here.Attrs["info"];
		if (info != null) attrs["info"] = info.DeepClone(); else attrs.Remove("info");
		return attrs;
	}

	private static Diff Merge(Diff edit, Diff saved)
		=> edit with { Version = saved.Version, State = saved.State };

	// clone — a folder or a remote server, brought into a project file, its history and all: every
	// commit of the project on it, and its refs whatever they are named.
	private async Task<(object, Diff)> Clone(JsonObject p, RemoteAuthor me, RemoteTokens tokens, DateTime now)
	{
		string kind = (string)p["kind"] ?? throw new CommandException("A folder or a server?");
		string url = (string)p["url"] ?? throw new CommandException("Which remote?");
		string project = (string)p["project"] ?? throw new CommandException("Which project?");
		var entry = new RemoteEntry("origin", kind,
			kind == "folder" ? FolderRemote.UrlOf(FolderRemote.PathOf(url)) : HttpRemote.CheckRoot(url).ToString().TrimEnd('/'),
			project);
		string file = (string)p["path"];
		string path = file is { Length: > 0 }
			? HostFiles.Check(file.EndsWith(".zensaren", StringComparison.OrdinalIgnoreCase) ? file : file + ".zensaren") : null;
		// A clone never overwrites a file.
		if (path is not null && File.Exists(path))
			throw new CommandException(Path.GetFileName(path) + " exists already: a clone goes into a new file.");

		var h = PackageHistory.Empty();
		string tip;
		using (var remote = await this.OpenRemote(entry, me, tokens))
			tip = await RemoteOps.CloneAsync(remote, h, entry, me, now);
		// A remote project with no commit has no tree to open.
		if (tip == null) throw new CommandException("The remote's project has no commit yet: nothing to clone.");
		byte[] bytes;
		try { bytes = h.Package(tip); }
		catch (InvalidDataException x) { throw new CommandException(x.Message); }

		// The open project is dropped only after the remote and package were read, so a failed
		// clone leaves it open.
		this._files.Reset();
		Diff edit;
		JsonObject result;
		if (path is not null)
		{
			// Written atomically so an interrupted clone leaves no half file.
			AtomicFile.Write(path, bytes);
			edit = this._files.Open(this._session, path);
			this._files.KeepHistory(this._session, h);
			// Saving right away stores the fetched history in the new file.
			Diff saved = this._files.Save(this._session, null);
			if (saved is not null) edit = Merge(edit, saved);
		}
		else
		{
			// Without a path the clone lives only in memory, named after the remote's project.
			edit = this._files.OpenBytes(this._session, entry.Project + ".zensaren", bytes);
			this._files.KeepHistory(this._session, h);
		}
		result = new JsonObject { ["path"] = path, ["status"] = Status(this._files.History(this._session)) };
		Tokens(result, tokens);
		return (result, edit);
	}

	// With a server remote, issues (remarks and references) are synced apart from commits, so their
	// parts of the package are left out when looking for uncommitted changes.
	private static Func<string, bool> IssuesApart(PackageHistory h)
		=> h.Remotes.Any(r => r.Kind == "server") ? IsIssuePart : null;

	// The model as a commit keeps it: with issues kept apart, without its remarks and references, so
	// every other part counts its entities' order ranks without them, as a clone (which has none) does.
	private static IModelView Kept(PackageHistory h, IModelView model)
		=> IssuesApart(h) is null ? model
			: new ModelSnapshot(model.Entities.Where(e => e.Class is not ("ZensarenRemark" or "ZensarenReference")), model.Relations);

	/// <summary>
	/// Matches model parts under a ZensarenRemark or ZensarenReference folder, for example
	/// "model/x/ZensarenRemark/y".
	/// </summary>
	private static bool IsIssuePart(string path)
		=> path.StartsWith("model/", StringComparison.Ordinal)
			&& (path.Contains("/ZensarenRemark/", StringComparison.Ordinal)
				|| path.Contains("/ZensarenReference/", StringComparison.Ordinal));

	private static RemoteEntry IssueRemote(PackageHistory h, JsonObject p)
	{
		var name = (string)p["remote"];
		// With no remote named, the first server remote is used.
		return h.Remotes.FirstOrDefault(r => r.Kind == "server" && (name is null || r.Name == name));
	}

	// What the project knows of its server's issues, from the state kept at the last sync: the
	// account and its rights, the topics known there, and how many topics the next sync would send.
	// No server is asked.
	private JsonObject IssueInfo(PackageHistory h, RemoteEntry e)
	{
		var r = new JsonObject { ["linked"] = e is not null };
		if (e is null) return r;
		r["server"] = e.Url;
		r["project"] = e.Project;
		JsonObject state = h.Issues.GetValueOrDefault(e.Name);
		// State kept for another project on the same remote is ignored, so a relinked project
		// starts with no known topics.
		if (state is not null && (string)state["project"] == e.Project)
		{
			foreach (string f in new[] { "account", "name", "role", "isAdmin", "rules", "people", "extensions", "syncedAt", "last" })
				r[f] = state[f]?.DeepClone();
			var known = state["topics"] as JsonObject ?? new JsonObject();
			r["known"] = new JsonArray([.. known.Select(kv => (JsonNode)kv.Key)]);
			var local = Remarks.All(this._session.Model).ToDictionary(t => t.Guid.ToString("D"));
			var pending = 0;
			foreach ((string guid, BcfTopic topic) in local)
			{
				// A topic never synced, or synced without a base, counts as pending.
				if (known[guid] is not JsonObject s || s["base"] is not JsonObject b) { pending++; continue; }
				JsonObject fields = IssueSync.FieldsOf(topic);
				var comments = new HashSet<string>((s["comments"] as JsonArray ?? new JsonArray()).Select(x => (string)x));
				var viewpoints = new HashSet<string>((s["viewpoints"] as JsonArray ?? new JsonArray()).Select(x => (string)x));
				// A topic is pending once if any field differs from its base or it has a comment
				// or viewpoint the server has not seen; for example, one new comment on an
				// unchanged topic adds one.
				if (IssueSync.Fields.Any(f => !IssueSync.SameValue(fields[f], b[f]))
					|| topic.Comments.Any(c => !comments.Contains(c.Guid.ToString("D")))
					|| topic.Viewpoints.Any(v => !viewpoints.Contains(v.Guid.ToString("D")))) pending++;
			}
			// Topics known to the server but gone here also count, as the sync would send their
			// removal.
			pending += known.Count(kv => !local.ContainsKey(kv.Key));
			r["pending"] = pending;
		}
		return r;
	}

	// Issues pass between a project and its CDE server by live calls, apart from commits. Topics the
	// sync brings back change the project's remarks; the sync state is kept in the history.
	private async Task<(object, Diff)> SyncIssues(JsonObject p, RemoteAuthor me, RemoteTokens tokens, DateTime now, bool asBytes)
	{
		var h = this._files.History(this._session).Clone();
		RemoteEntry e = IssueRemote(h, p)
			?? throw new CommandException("Issues are synced with a server: connect one in File → Collaborate….");
		IssueSync.Outcome outcome;
		// The cast holds because IssueRemote returns only server remotes.
		using (HttpRemote remote = (HttpRemote)await this.OpenRemote(e, me, tokens))
		{
			ReportProgress("Syncing issues", 0, 0);
			var sync = new IssueSync(remote, e.Project);
			outcome = await sync.RunAsync(Remarks.All(this._session.Model),
				h.Issues.GetValueOrDefault(e.Name), e.Url, now);
		}
		// The state is stored even when no topic came back, so the next sync starts from it.
		h.Issues[e.Name] = outcome.State;
		Diff edit = null;
		if (outcome.Topics.Count > 0)
		{
			edit = this._session.Edit("Sync issues", change =>
			{
				foreach ((Guid guid, BcfTopic topic) in outcome.Topics)
				{
					string id = Remarks.IdOf(guid);
					Entity existing = change.Model.Get(id);
					// A null topic means removal; an entity of another class with the same id is
					// never removed or replaced.
					if (topic is null)
					{
						if (existing is not null && existing.Class == "ZensarenRemark") change.Remove(id);
					}
					else if (existing is not null && existing.Class == "ZensarenRemark")
						change.Replace(Remarks.ToEntity(topic));
					else if (existing is null)
						change.Add(Remarks.ToEntity(topic));
				}
			});
		}
		var result = new JsonObject { ["report"] = outcome.Report };
		Tokens(result, tokens);
		// Written to the file only when bytes are asked for; otherwise the history is kept in
		// memory.
		if (asBytes)
		{
			(JsonObject record, Diff saved) = this._files.WriteHistory(this._session, h, ProjectPackage.Build(this._session), true, result);
			record["info"] = IssueInfo(this._files.History(this._session), e);
			record["status"] = Status(this._files.History(this._session));
			return (record, edit == null ? saved : saved == null ? edit : Merge(edit, saved));
		}
		this._files.KeepHistory(this._session, h);
		result["info"] = IssueInfo(h, e);
		result["status"] = Status(h);
		return (result, edit);
	}

	// The bytes of a reference file the payload no longer has: from the reference store, else from
	// its copy beside the project or its recorded source, used only when the SHA-256 matches.
	private byte[] HeldReferenceBytes(Entity e, ReferenceFile f)
	{
		IReferenceFiles store = _session.ReferenceFiles;
		// The store is checked first, so a file already held is not read from disk.
		if (store.Has(f.Sha256))
			return store.Get(f.Sha256);
		IEnumerable<string> candidates = new[] { ReferenceDisk.CopyPath(_session.Model, e.Str("folder"), f.Name), f.Source }
			.OfType<string>();
		foreach (var path in candidates)
		{
			try
			{
				if (!File.Exists(path)) continue;
				byte[] file = File.ReadAllBytes(path);
				// A file with other content under the same path is ignored rather than taken.
				if (Hashes.Sha256Hex(file) == f.Sha256)
					return file;
			}
			catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
			{
				// not readable: try the next one
			}
		}
		// Null when no candidate matched the recorded SHA-256.
		return null;
	}
}
