using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Package.Remote;

/// <summary>
/// A commit object of a remote repository's history. A commit names a tree
/// (<see cref="Tree"/>) and its parent commits. Unknown versions load but are
/// not <see cref="Known"/>.
/// </summary>
public sealed record CommitObject(
    string Id, byte[] Bytes, int V, string Tree, IReadOnlyList<string> Parents,
    RemoteAuthor Author, string At, string Message, int? Entities, string? App)
{
    /// <summary>Whether <c>V</c> is the one version understood.</summary>
    public bool Known => V == 1;
}

/// <summary>One file of a <see cref="TagObject"/>'s tagged set.</summary>
public sealed record TagFile(string Name, string Sha256, long Size);

/// <summary>
/// A tag is a claim, by identity, that a set of files is a given revision of
/// a given kind.
/// </summary>
public sealed record TagObject(
    string Id, byte[] Bytes, int V, string Commit, string Kind, int Number,
    string Revision, string Name, IReadOnlyList<TagFile> Files, RemoteAuthor Author, string At);
