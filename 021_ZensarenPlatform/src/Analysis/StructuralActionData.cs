using System;
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// Geometry-backed structural load descriptor. Numeric runtime values use
/// provider base units: N, N/m, N/m², and N·m.
/// </summary>
public sealed record StructuralActionData(
	string Id,
	string Name,
	string CaseId,
	string Kind,
	IReadOnlyList<Vec3> Points,
	Vec3 Direction,
	double Value,
	string SourceId,
	bool Derived,
	string? Key = null)
{
	/// <summary>
	/// Defaults to an empty list rather than null, so an action with no holes can be iterated
	/// without a null check.
	/// </summary>
	public IReadOnlyList<IReadOnlyList<Vec3>> Holes { get; init; } = Array.Empty<IReadOnlyList<Vec3>>();
	/// <summary>
	/// Null means the projection setting was left unspecified.
	/// </summary>
	public bool? Projected { get; init; }
}
