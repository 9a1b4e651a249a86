/*
 * Carries a fetch result: an unchanged flag, counts of commits, trees, blobs and tags, and notes.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Zensaren.Package.Remote;

public sealed record FetchOutcome(bool Unchanged, int Commits, int Trees, int Blobs, int Tags)
{
    /// <summary>
    /// Starts as an empty mutable list unless an initializer replaces it.
    /// </summary>
    public List<string> Notes { get; init; } = [];
};
