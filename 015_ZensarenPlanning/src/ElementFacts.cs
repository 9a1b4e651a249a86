using System;
using System.Collections.Generic;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>
/// The facts the planner reads off one element — the work scope, the load lane, the one group,
/// the layer stack it offers to partial work, the material overrides it has
/// (the base of a <c>material:&lt;id&gt;</c> task part) — all from one column pass, never re-read.
/// </summary>
public sealed record ElementFacts(Entity Element, string? Type, string? Storey, string? Group,
    string? Phase, string? Demolished, IReadOnlyList<LayerFact> Layers,
    IReadOnlySet<string> Materials)
{
    /// <summary>The bit of every layer: the whole stack, the default part of a pack kind.</summary>
    public ulong All => Layers.Count < 64 ? (1UL << Math.Max(1, Layers.Count)) - 1 : ulong.MaxValue;
}
