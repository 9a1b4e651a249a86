namespace Zensaren.Alignments;

/// <summary>
/// A broken chain.
/// </summary>
public sealed record StationEquation(double At, double Back, double Ahead);

/// <summary>Something a project can refer to by name.</summary>
public sealed record Referent(string Id, string Name, double Station, int? Region, string Kind)
{
    /// <summary>
    /// Kinds lists the three values this type names for Kind; the constructor does not check them.
    /// </summary>
    public static readonly string[] Kinds = ["kmpost", "station", "other"];
}
