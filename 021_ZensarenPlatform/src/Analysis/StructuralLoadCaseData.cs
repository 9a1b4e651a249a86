namespace Zensaren.Platform.Analysis;

/// <summary>
/// Geometry/context-free structural load case descriptor.
/// </summary>
public sealed record StructuralLoadCaseData(
	string Id,
	string Code,
	string Name,
	string ActionType,
	string ActionSource,
	bool SelfWeight);
