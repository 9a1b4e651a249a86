namespace Zensaren.Alignments;

/// <summary>Why an alignment cannot be built (<see cref="PiProblem"/>).</summary>
/// <param name="problem">The kind.</param>
/// <param name="pi">The point it is about (0-based).</param>
/// <param name="degrees">The angle of that point, in degrees (0 when there is none).</param>
public sealed class PiAlignmentException(PiProblem problem, int pi, double degrees, string message)
    : ArgumentException(message)
{
    /// <summary>The kind.</summary>
    public PiProblem Problem { get; } = problem;

    /// <summary>The point it is about (0-based).</summary>
    public int Pi { get; } = pi;

    /// <summary>The angle of that point, in degrees (0 when there is none).</summary>
    public double Degrees { get; } = degrees;
}
