using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>A project on a remote: its id, its name, the ref a clone opens, and the caller's role in it.</summary>
public sealed record RemoteProject(string Id, string Name, string DefaultRef, string? Role);

/// <summary>One ref of a remote: its name and target, with when and by whom it was last moved where known.</summary>
public sealed record RemoteRef(string Name, string Target, string? UpdatedAt = null, RemoteAuthor? UpdatedBy = null);

/// <summary>A reading of a remote's refs; <c>NotModified</c> when it answered that the etag still holds, with no refs.</summary>
public sealed record RefsResult(bool NotModified, IReadOnlyList<RemoteRef> Refs, string? Etag);

/// <summary>A ref move asked of a remote: from <c>Old</c> (null: a creation) to <c>New</c> (null: a deletion).</summary>
public sealed record RefUpdate(string Name, string? Old, string? New);

/// <summary>A ref move a remote kept but did not take, with the file it is kept in and its author.</summary>
public sealed record DetachedEntry(string File, string Name, string? New, RemoteAuthor Author);

/// <summary>A refusal by a remote: the HTTP status, a code, a message for a person, and the answer's body.</summary>
public sealed class RemoteException(int status, string code, string message, JsonObject? body = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public JsonObject Body { get; } = body ?? [];
}
