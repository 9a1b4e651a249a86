/*
 * Defines the contract for a remote store: getting ready, reading the project and refs, updating
 * refs, finding missing objects, moving objects singly or in batches, paging commits and recording
 * viewers. It also holds records that read server answers and capability limits. ApiAnswer takes
 * its error code and message from the JSON body and falls back to the HTTP status when the body
 * lacks them. RemoteCapabilities.From gives each missing limit a fixed default.
 */
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

public interface IRemote : IDisposable
{
    string Kind { get; }
    Task ReadyAsync();

    int MaxBatch { get; }

    Task<RemoteProject> ProjectAsync();

    Task<RefsResult> RefsAsync(string etag);

    Task<RefsResult> UpdateRefsAsync(IReadOnlyList<RefUpdate> updates);

    Task<IReadOnlyList<string>> MissingAsync(IReadOnlyList<string> ids);

    Task PutAsync(string id, byte[] bytes, ObjectKind kind);

    Task<byte[]> GetAsync(string id);

    Task<IReadOnlyDictionary<string, byte[]>> GetManyAsync(IReadOnlyList<string> ids);

    Task<IReadOnlyList<(string Id, byte[] Bytes)>> CommitsAsync(string from, IReadOnlyList<string> stop);

    bool Viewers { get; }

    Task PutViewerAsync(string commit, string ifc, long size, string schema);

    IReadOnlyList<DetachedEntry> Detached();

    List<string> Notes { get; }
}

/// <summary>What an object of a remote is; a viewer is the record of which model file shows a commit.</summary>
public enum ObjectKind { Blob, Tree, Commit, Tag, Viewer }

public enum PullKind { UpToDate, FastForward, Ahead, Diverged }

public sealed record ApiAnswer(int Status, JsonNode Json, string ETag, byte[] Bytes)
{
    /// <summary>
    /// Any 2xx status counts as success. For example, 204 is Ok but 304 is not.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;

    /// <summary>
    /// A string "code" field in the body wins. Only without one is the status mapped, so 412 gives
    /// "changed" and 500 gives "error".
    /// </summary>
    public string Code =>
        Json is JsonObject o && o["code"] is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : Status switch
            {
                401 => "unauthorized",
                403 => "forbidden",
                404 => "not_found",
                409 => "conflict",
                412 => "changed",
                _ => "error",
            };

    /// <summary>
    /// Without a string "message" field, the status is used, as in "The server answered 404."
    /// </summary>
    public string Message =>
        Json is JsonObject o && o["message"] is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : $"The server answered {Status}.";
}

public sealed record RemoteCapabilities(
    string Version,
    long MaxObject,
    long Chunk,
    int MaxBatch,
    long MaxPack,
    int MaxCommitsPage,
    IReadOnlyList<string> Features,
    string Foundation)
{
    public static RemoteCapabilities From(JsonObject o)
    {
        // A missing or non-object "limits" becomes an empty object, so each limit reads null and
        // takes its default.
        var limits = o["limits"] as JsonObject ?? new JsonObject();
        // The defaults are maxObject 2 GiB, chunk 16 MiB and maxPack 4 GiB. Null feature entries
        // are dropped by OfType.
        return new RemoteCapabilities(
            (string?)o["version"] ?? "1.0",
            (long?)limits["maxObject"] ?? 2_147_483_648L,
            (long?)limits["chunk"] ?? 16 * 1024 * 1024,
            (int?)limits["maxBatch"] ?? 10_000,
            (long?)limits["maxPack"] ?? 4_294_967_296L,
            (int?)limits["maxCommitsPage"] ?? 1000,
            (o["features"] as JsonArray)?.Select(x => (string)x!).OfType<string>().ToList() ?? [],
            (string?)o["auth"]?["foundation"] ?? "/foundation/1.1");
    }

    /// <summary>
    /// The match is ordinal, so case and exact spelling both count.
    /// </summary>
    public bool Has(string feature) => Features.Contains(feature, StringComparer.Ordinal);
}
