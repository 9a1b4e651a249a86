using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>
/// Record equality also compares Connection, so two callers with the same author and role differ
/// when they arrived on different connections.
/// </summary>
public sealed record Caller(string Author, string Role)
{
    // Who is making the request. `me` is the local user; any other author is remote.
    public static readonly Caller Local = new("me", "owner");
    /// <summary>
    /// Exact, case-sensitive match on Author alone; Role plays no part, so any caller named "me"
    /// counts as local.
    /// </summary>
    public bool Remote => Author is not "me";

    // The connection the request arrived on, if any; null when the call is not tied to one.
    public object? Connection { get; init; }
}

// A satisfied request. An unsatisfied one says why in words a caller (or an LLM) can act on.
public sealed record Reply(JsonNode? Id, object? Result, string? Error = null, IReadOnlyList<string>? Warnings = null);

// One change to the model as it happened.
public sealed record DiffEvent(string Event, Diff Data);
