/*
 * Each Term pairs a case number with its factor, and Ok is read from Result rather than stored
 * separately.
 */
namespace Zensaren.Analysis.Solver;

/// <summary>One combination of loads with its solved result.</summary>
public sealed record NonlinearSet(string Key, string Name, string Kind, System.Collections.Generic.List<(int Case, double Factor)> Terms, CaseLoads Loads, NonlinearResult Result)
{
    public bool Ok => Result.Ok;

    /// <summary>
    /// Required, so every construction must set Base in its object initializer.
    /// </summary>
    public required string Base { get; init; }

    public string? Variant { get; init; }

    public ImperfectionSet? Imperfection { get; init; }

    public bool Neglectable { get; init; }
}
