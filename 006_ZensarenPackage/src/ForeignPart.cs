// Why: the parts of a project package that Zensaren does not itself claim to
// understand. Copied verbatim with a reader's manifest so that opening and
// saving the same package loses nothing.

namespace Zensaren.Package;

using System;
using System.Collections.Immutable;

/// <summary>
/// One part of a package this reader's model does not claim, copied
/// byte-exact. <paramref name="Modified"/> is the archive entry's own
/// timestamp, which is the only per-part data the package carries; it is
/// kept so the stored time does not jump on every save.
/// </summary>
public sealed record ForeignPart(string Path, byte[] Bytes, DateTimeOffset Modified, string? Module = null)
{
    /// <summary>The hash and length the manifest records for this part.</summary>
    public PackagePart Part => new(Path, ZensarenPackage.Hash(Bytes), Bytes.Length, null);
}
