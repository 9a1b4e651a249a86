namespace Zensaren.Package;

/// <summary>
/// The result of building a package — manifest plus raw part payloads.
/// </summary>
public sealed record PackageBuild(
    PackageManifest Manifest,
    IReadOnlyList<(PackagePart Part, byte[] Data)> Parts);
