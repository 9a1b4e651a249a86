using System.Collections.Generic;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// Bundle descriptor for load-related platform requests.
/// </summary>
public sealed record StructuralLoadsData(
	IReadOnlyList<StructuralLoadCaseData> Cases,
	IReadOnlyList<StructuralActionData> Actions,
	IReadOnlyList<StructuralCombinationData> Combinations);
