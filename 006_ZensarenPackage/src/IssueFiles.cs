/*
 * Groups an issue store, a collection of kept keys and an index byte array, and derives which kept
 * keys count as written.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Package;

public sealed record IssueFiles (
    PackageIssues Store,
    IReadOnlyCollection<string> Keep,
    byte[] Index)
{
    public IssueFiles? References { get; init; }

    /// <summary>
    /// Each key appears once, in first-seen order; while Store.Unreadable is set, every kept key
    /// passes whatever Has returns.
    /// </summary>
    public IReadOnlyCollection<string> Written =>
        Keep.Where(h => Store.Has(h) || Store.Unreadable is not null).Distinct().ToList();
}
