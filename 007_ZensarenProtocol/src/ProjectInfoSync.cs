using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Zensaren.Package.Remote;
using Zensaren.Platform.Documents;

namespace Zensaren.Protocol;

/// <summary>
/// <see cref="ProjectInfo"/> synchronised with an atrium server. A write carries the record's ETag. When the
/// server answers <c>412</c>, the client re-reads the record and tries again rather than failing.
/// The merge is per key, against what the <i>record</i> was when this copy was last synchronised. A key
/// changed only here is sent by key. One changed only there is taken over. One changed in both wins here.
/// A key that somebody else deleted is restored when this copy edits it.
/// </summary>
public sealed class ProjectInfoSync
{
	/// <summary>How often a write that keeps losing the race is retried before this stops.</summary>
	public const int Retries = 3;

	/// <summary>The feature this speaks of; a server does not carry the record without offering it.</summary>
	public const string Feature = "project.info";

	private readonly HttpRemote _server;
	private readonly string _project;
	private readonly string _info;

	public ProjectInfoSync(HttpRemote server, string project)
	{
		_server = server;
		_project = project;
		_info = "atrium/1.0/projects/" + Uri.EscapeDataString(_project) + "/info";
	}

	private static RemoteException Fail(ApiAnswer a)
		=> new(a.Status, a.Code, a.Message, a.Json as JsonObject);

	/// <summary>The flat field keys that belong to the record: <c>name</c> first, then the fields.</summary>
	public static IEnumerable<string> FieldKeys
		=> new[] {"name"}.Concat(ProjectInfo.Fields.Select(f => f.Item1));

	/// <summary>Whether the server offers the record at all.</summary>
	public async Task<bool> OfferedAsync()
	{
		var a = await _server.ApiAsync(HttpMethod.Get, "atrium/1.0/");
		return a.Ok
			&& a.Json?["features"] is JsonArray f
			&& f.Any(x => (string?)x == Feature);
	}

	private static string? Text(JsonNode? n)
		=> n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;

	private static JsonObject CustomNorm(string key, JsonObject? o)
	{
		var t = Text(o?["type"]);
		// An unknown or missing type falls back to "text". A blank label falls back to the key,
		// and a blank group to "other".
		var type = t is not null && ProjectInfo.CustomTypes.Contains(t) ? t : "text";
		var c = new JsonObject
		{
			["label"] = Text(o?["label"]) ?? key,
			["type"] = type,
			["group"] = Text(o?["group"]) ?? "other",
		};
		if (Text(o?["value"]) is { } v)
			c["value"] = v;
		return c;
	}

	/// <summary>The document's fields and custom rows as flat wire keys, blanks dropped.</summary>
	public static Dictionary<string, JsonNode?> Flat(IReadOnlyDictionary<string, string> fields,
		IEnumerable<ProjectInfo.Custom> custom)
	{
		var f = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
		foreach (var k in FieldKeys)
			if (fields.TryGetValue(k, out var v) && v?.Trim() is { Length: > 0 } t)
				f[k] = JsonValue.Create(t);
		// A custom row is sent with its label, type and group on every write.
		foreach (var cu in custom)
			f["custom." + cu.Key] = CustomNorm(cu.Key, cu.ToJson());
		return f;
	}

	/// <summary>A server's record as the same flat keys; only what this client could hold at all.</summary>
	public static Dictionary<string, JsonNode?> FlatOfRecord(JsonObject? record)
	{
		var flat = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
		var keys = FieldKeys.ToHashSet(StringComparer.Ordinal);
		if (record?["fields"] is not JsonObject fields)
			fields = [];
		foreach (var (k, v) in fields)
			if (keys.Contains(k) && Text(v) is { } s)
				flat[k] = (JsonValue)s;
		if (record?["custom"] is not JsonObject custom)
			custom = [];
		foreach (var (k, v) in custom)
			// A row this client cannot read is kept as a text row rather than dropped.
			flat["custom." + k] = CustomNorm(k, v as JsonObject ?? (Text(v) is { } s ? new JsonObject {["value"] = s} : null));
		return flat;
	}

	private static JsonObject RecordOf(Dictionary<string, JsonNode?> flat)
	{
		var fields = new JsonObject();
		var custom = new JsonObject();
		foreach (var (k, v) in flat)
			if (k.StartsWith("custom.", StringComparison.Ordinal))
				custom[k[7..]] = v?.DeepClone();
			else
				fields[k] = v?.DeepClone();
		return new JsonObject {["fields"] = fields, ["custom"] = custom};
	}

	private static bool Same(JsonNode? a, JsonNode? b) => a != null && b != null
		? JsonNode.DeepEquals(a, b)
		: a == null && b == null;

	private async Task<(JsonObject Record, string ETag)> Read()
	{
		var a = await _server.ApiAsync(HttpMethod.Get, _info);
		if (a.Ok && a.Json is JsonObject o)
			return (o, a.ETag ?? (string)o["etag"]!);
		throw Fail(a);
	}

	/// <summary>What running a tick does: the record as it ends up, and what happened.</summary>
	public sealed record Outcome(
		JsonObject? Fields,
		List<ProjectInfo.Custom>? Custom,
		JsonObject State,
		JsonObject Report);

	/// <summary>
	/// One synchronisation tick. Returns what the local document should become, or null when nothing of it
	/// changed. It also returns what should be remembered as having been synchronised, and what happened,
	/// which the document does not keep. When a field is refused, what the server holds for it is kept and
	/// its value here goes back. A field that kept losing the race keeps its value here for the next tick.
	/// </summary>
	public async Task<Outcome> RunAsync(IReadOnlyDictionary<string, string> fields,
		IReadOnlyList<ProjectInfo.Custom> custom, JsonObject? previous, string serverUrl, DateTime now)
	{
		if (!await OfferedAsync())
			return new Outcome(null, null, previous?.DeepClone() as JsonObject ?? [], new JsonObject
			{
				["offered"] = false,
				["changedHere"] = 0,
				["sent"] = 0,
				["refused"] = new JsonArray(),
			});

		// A previous state from another project or server (host compared case-insensitively) is
		// not a base for this merge, so the tick runs as a first sync.
		var fresh = previous is null || (string?)previous["project"] != _project
			|| !string.Equals((string?)previous["server"], serverUrl, StringComparison.OrdinalIgnoreCase);
		var local = Flat(fields, custom);
		var baseFlat = fresh ? null : FlatOfRecord(previous!["base"] as JsonObject);
		var (record, etag) = await Read();
		var there = FlatOfRecord(record);
		var by = (string?)record["modifiedByName"];

		// What this copy changed since it last knew the record: set, or taken away.
		var keys = new SortedSet<string>(local.Keys, StringComparer.Ordinal);
		keys.UnionWith(there.Keys);
		if (baseFlat is not null)
			keys.UnionWith(baseFlat.Keys);
		// Without a base, only what is here and not on the server counts as changed here.
		var changed = baseFlat is not null
			? keys.Where(k => !Same(local.GetValueOrDefault(k), baseFlat.GetValueOrDefault(k))).ToList()
			: keys.Where(k => local.ContainsKey(k) && !there.ContainsKey(k)).ToList();

		var refused = new JsonArray();
		var sent = 0;
		var conflicts = 0;
		var pending = new List<string>();
		for (var attempt = 0; changed.Count > 0; attempt++)
		{
			var f = new JsonObject();
			var c = new JsonObject();
			var keysNow = new List<string>();
			foreach (var k in changed)
			{
				var v = local.GetValueOrDefault(k);
				// A changed key whose value already matches the server is skipped. After a 412
				// re-read, keys the other writer happened to set the same way drop out of the
				// wave.
				if (Same(v, there.GetValueOrDefault(k)))
					continue;
				keysNow.Add(k);
				if (k.StartsWith("custom.", StringComparison.Ordinal))
				{
					c[k[7..]] = v?.DeepClone();
				}
				else
				{
					f[k] = v?.DeepClone();
				}
			}
			// Every changed key already matches the server, so no write is needed. With nothing
			// changed, the loop does not run at all.
			if (keysNow.Count == 0)
				break;
			var body = new JsonObject();
			if (f.Count > 0)
				body["fields"] = f;
			if (c.Count > 0)
				body["custom"] = c;
			var w = await _server.ApiAsync(HttpMethod.Patch, _info, body, etag);
			if (w.Ok && w.Json is JsonObject o)
			{
				record = o;
				// A write answer without an ETag keeps the one sent. That still matches the record
				// just written.
				etag = w.ETag ?? (string?)o["etag"] ?? etag;
				there = FlatOfRecord(record);
				sent += keysNow.Count;
				break;
			}
			// On a lost race the wave is rebuilt from the re-read record. Retries = 3 allows four
			// writes in all, attempts 0 to 3, before the keys are left pending.
			if (w.Status == 412)
			{
				conflicts++;
				(record, etag) = await Read();
				there = FlatOfRecord(record);
				if (attempt >= Retries)
				{
					refused.Add(new JsonObject
					{
						["code"] = "changed",
						["message"] = "The project information kept changing on the server: sync again.",
					});
					// Pending keys keep their local value in the target, and the base is taken
					// from the server. The next tick therefore still sees them as changed here.
					pending.AddRange(keysNow);
					break;
				}
				continue;
			}
			// An authentication refusal ends the whole tick as an exception, rather than being
			// reported as a refused key.
			if (w.Status == 401)
				throw Fail(w);
			// A rename only the owners may make is refused on its own; the rest of the wave is sent again
			// without it.
			if (w.Status == 403 && w.Code == "owners_rename" && keysNow.Contains("name"))
			{
				refused.Add(new JsonObject
				{
					["code"] = w.Code,
					["message"] = w.Message,
					["keys"] = new JsonArray("name"),
				});
				// Removing "name" from changed keeps it out of the rebuilt wave. The target still
				// holds the server's name, so the local rename is undone.
				changed.Remove("name");
				continue;
			}
			// Any other refusal covers the whole wave. The keys are not retried, and the document
			// takes the server's values for them.
			refused.Add(new JsonObject
			{
				["code"] = w.Code,
				["message"] = w.Message,
				["keys"] = new JsonArray(keysNow.Select(k => (JsonNode?)k).ToArray()),
			});
			break;
		}

		// The document becomes what the server holds, except for keys that kept losing the race: those keep
		// the edit made here, so it is sent again next time.
		var target = new Dictionary<string, JsonNode?>(there, StringComparer.Ordinal);
		foreach (var k in pending)
			if (local.TryGetValue(k, out var v))
				target[k] = v?.DeepClone();
			else
				target.Remove(k);
		JsonObject? fieldsBack = null;
		var changedHere = 0;
		foreach (var k in FieldKeys)
		{
			var v = target.GetValueOrDefault(k);
			if (!Same(v, local.GetValueOrDefault(k)))
			{
				fieldsBack ??= new JsonObject();
				fieldsBack[k] = v?.DeepClone();
				changedHere++;
			}
		}

		List<ProjectInfo.Custom>? customBack = null;
		var customTargetKeys = target.Keys.Where(k => k.StartsWith("custom.", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
		var customLocalKeys = local.Keys.Where(k => k.StartsWith("custom.", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
		// Counts custom rows that differ between target and document, whether added, removed or
		// altered. The whole custom list is rebuilt only when this is non-zero.
		var customDiff = customTargetKeys.Union(customLocalKeys).Count(k => !Same(target.GetValueOrDefault(k), local.GetValueOrDefault(k)));
		if (customDiff > 0)
		{
			changedHere += customDiff;
			customBack = [];
			var recordCustom = record["custom"] as JsonObject ?? [];
			// The document's order: rows already there keep their places, the names that came back go on the end.
			var ord = recordCustom.Select(kv => "custom." + kv.Key).ToList();
			foreach (var cu in custom)
				if (target.TryGetValue("custom." + cu.Key, out var n))
					customBack.Add(CustomOf(cu.Key, n!));
			// Distinct stops a row named both in the record and in the target from being added
			// twice. The Any check skips rows already kept from the document.
			foreach (var k in ord.Concat(customTargetKeys.Order(StringComparer.Ordinal)).Distinct())
				if (customTargetKeys.Contains(k) && !customBack.Any(c => "custom." + c.Key == k))
					customBack.Add(CustomOf(k[7..], target[k]!));
		}

		var next = new JsonObject
		{
			["server"] = serverUrl,
			["project"] = _project,
			["etag"] = etag,
			["syncedAt"] = now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
			["base"] = RecordOf(there),
		};
		var state = new JsonObject
		{
			["offered"] = true,
			["first"] = fresh,
			["changedHere"] = changedHere,
			["sent"] = sent,
			["conflicts"] = conflicts,
			["refused"] = refused,
			["by"] = changedHere > 0 ? by : null,
			["openProposals"] = (int?)record["openProposals"] ?? 0,
		};
		return new Outcome(fieldsBack, customBack, next, state);
	}

	internal static ProjectInfo.Custom CustomOf(string key, JsonNode n)
		=> new(key, Text(n["label"]) ?? key, Text(n["type"]) ?? "text",
			Text(n["group"]) ?? "other", Text(n["value"]));
}
