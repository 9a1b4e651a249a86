/*
 * Immutable snapshot of one revision: a time string, note, entity count and manifest.
 */
namespace Zensaren.Package;

public sealed record PackageRevision(string At, string Note, int Entities, PackageManifest Manifest);
