using System.Collections.Generic;

namespace Zensaren.Platform;

/// <summary>
/// A named set of IfcStandardProperty values.
/// </summary>
public sealed record IfcStandardSet(string Name, IReadOnlyList<IfcStandardProperty> Properties);
