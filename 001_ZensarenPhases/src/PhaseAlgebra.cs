/*
 * Immutable records describing a project phase, a phase filter and a display override.
 */
using System.Collections.Generic;

namespace Zensaren.Phases;

public sealed record ProjectPhase(string Id, string Name, string Kind);
/// <summary>
/// Record equality compares States by reference, not by its entries.
/// </summary>
public sealed record PhaseFilter(string Id, string Name, IReadOnlyDictionary<string, string> States);
public sealed record PhaseOverride(string Color, double Opacity);
