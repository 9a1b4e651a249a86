using System.Collections.Generic;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>A BCF file - its version, and its topics.</summary>
public sealed record BcfFile (string Version, IReadOnlyList<BcfTopic> Topics);
