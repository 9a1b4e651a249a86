/*
 * Immutable record grouping a target entity, a string map, an optional string and two flags.
 */
using System.Collections.Generic;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Inserted stays false unless set in an object initializer or with-expression.
/// </summary>
public sealed record StoreyCopyStep(
    Entity Target,
    IReadOnlyDictionary<string, string> Map,
    string? Keep,
    bool Hosted,
    bool Relations
) { public bool Inserted { get; init; } }
