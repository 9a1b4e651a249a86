namespace Zensaren.Platform;

using System.IO.Compression;

using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>An envelope body the writer can use for a swept body's geometry, with an
/// optional bottom and depth.</summary>
public sealed record IfcEnvelope(Solid Body, double? Bottom = null, double? Depth = null);
