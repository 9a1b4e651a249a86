using System.Collections.Generic;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// Load combination descriptor referencing user/consumer-owned identifiers.
/// </summary>
public sealed record StructuralCombinationData(
	string Key,
	string Kind,
	string Name,
	IReadOnlyList<(string CaseId, double Factor)> Factors);
