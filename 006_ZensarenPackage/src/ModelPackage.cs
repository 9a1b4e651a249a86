/*
 * Declares the records that describe a package and its loaded result. A manifest carries a format,
 * version, app and product, modules with schema versions, parts with a SHA-256 text and size, a
 * class map and optional foreign parts. The loaded content pairs entities, relations, classes and
 * a JSON document with that manifest. A separate report collects warnings and counts while
 * writing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Zensaren.Model;

namespace Zensaren.Package;

public sealed record PackagePart(string Path, string Sha256, long Size, string? Module = null);
public sealed record PackageManifest(
    string Format, int Version, string App, string Product,
    IReadOnlyList<PackageModule> Modules,
    IReadOnlyList<PackagePart> Parts,
    IReadOnlyDictionary<string, string> Classes,
    IReadOnlyList<PackagePart>? Foreign = null);
public sealed record PackageModule(string Id, int SchemaVersion);
public sealed record ModuleText(string Path, string Text, string Module);
public sealed record PackageContent(
    IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations,
    IReadOnlyDictionary<string, string> Classes, JsonObject Document, PackageManifest Manifest);

public sealed class PackageWriteReport
{
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Issues and References map text keys to counts, compared ordinally and case-sensitively.
    /// </summary>
    public Dictionary<string, long> Issues { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> References { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to null and, unlike the collections, can be replaced.
    /// </summary>
    public string? Refuse { get; set; }
}
