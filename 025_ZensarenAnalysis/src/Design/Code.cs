using System.Text.Json.Serialization;
using Zensaren.Platform.Persistence.Json;


namespace Zensaren.Analysis.Design;

/// <summary>The outcome of the design checks for one member.</summary>
[ZaltanorCodec(note: "Schema spécifique de calcul — exclu du catalogue générique pour l'instant.")]
public sealed record MemberDesign(
    int Index, string Id, string SourceId, string Name, string Material, string Grade, string Kind,
    string StoreyId, List<Check> Checks, Required Need, List<string> Notes)
{
    /// <summary>The buckling lengths actually used, with their origin and the combination
    /// they come from; null if none were set.</summary>
    public LengthsInfo? Lengths { get; init; }

    /// <summary>
    /// The most critical check — the one with the highest utilisation —,
    /// computed checks first, or null if there is none.
    /// </summary>
    [JsonIgnore]
    public Check? Governing
    {
        // Recomputed on every read and excluded from JSON, so it always follows the current
        // contents of Checks.
        get
        {
            // Only checks marked Done compete first, so a pending check with a larger ratio cannot
            // outrank a computed one. MaxBy returns null on an empty sequence, so no checks, or
            // none done, leaves Critical null rather than throwing.
            var Critical = this.Checks.Where(C => C.Done).MaxBy(C => C.Utilisation);
            // When no check is done, the highest ratio among all checks is returned so the member
            // still reports something; it is null only when Checks is empty. This differs from
            // SurfaceDesign, whose Governing considers computed checks only.
            return Critical ?? this.Checks.MaxBy(C => C.Utilisation);
        }
    }

    /// <summary>The utilisation ratio of the governing check, 0 if there is none.</summary>
    [JsonIgnore]
    public double Utilisation => this.Governing?.Utilisation ?? 0.0;
}

/// <summary>
/// The buckling lengths used for a member, with their origin and the reference to the
/// combination they come from.
/// </summary>
[ZaltanorCodec(note: "Exclu du catalogue générique pour l'instant.")]
public sealed record LengthsInfo(
    double KLy, double KLz, string HowY, string HowZ, bool FromAlpha, bool Informative,
    SetLengths? Set,
    string Combination, string CombinationName);


/// <summary>
/// The checks of one surface, with its nodes and its layers.
/// </summary>
[ZaltanorCodec(note: "Exclu du catalogue générique pour l'instant.")]
public sealed record SurfaceDesign(
    string Group, string SourceId, string Name, string Kind, string Material, string StoreyId,
    int[] Nodes, double[][] Layers, List<Check> Checks, List<string> Notes)
{
    /// <summary>The names of the layers, in order.</summary>
    public static readonly string[] LayerNames = { "asxBottom", "asyBottom", "asxTop", "asyTop" };

    /// <summary>
    /// The computed check with the highest utilisation, or null if there is none.
    /// </summary>
    [JsonIgnore]
    public Check? Governing => this.Checks.Where(C => C.Done).MaxBy(C => C.Utilisation);


    /// <summary>The utilisation ratio of the governing check, 0 if there is none.</summary>
    [JsonIgnore]
    public double Utilisation => this.Governing?.Utilisation ?? 0.0;
}
