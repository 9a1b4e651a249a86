using System.Collections.Generic;

namespace Zensaren.Platform;

/// <summary>
/// A type entity's representation: its key and its geometry parts. The caller
/// applies it to each occurrence of the type with that occurrence's own placement.
/// </summary>
public sealed record IfcTypeBody(string Key, IReadOnlyList<GeometryPart> Parts);
