using Zensaren.Model;

namespace Zensaren.Clash;

/// <summary>The facts of one clash entity that a set rule reads.</summary>
public sealed record ClashFacts(Entity Entity, string ClassLabel, string? Type, string? Storey,
    IReadOnlyList<string> Materials, string? Link);
