/*
 * Describes numbered package versions, each carrying its revisions, and an index that lists them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Package;

public sealed record PackageVersion (
    int Number,
    string Name,
    string Note,
    string At,
    string UpdatedAt,
    int Entities,
    PackageManifest Manifest,
    IReadOnlyList<PackageRevision> Revisions)
{
    /// <summary>
    /// Adds up the Size of every manifest part, so an empty Parts list gives 0.
    /// </summary>
    public long Size => Manifest.Parts.Sum(p => p.Size);
}

public sealed record PackageVersionIndex (IReadOnlyList<PackageVersion> Versions);
