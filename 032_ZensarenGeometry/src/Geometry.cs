namespace Zensaren.Geometry;

public enum DiagnosticSeverity { Error, Warning }

/// <summary>
/// Shared tolerances for geometric comparisons.
/// </summary>
public static class Tolerance
{
  /// <summary>
  /// Lengths closer than this count as equal.
  /// </summary>
  public const double Distance = 1e-6;

  /// <summary>Off-plane distance below which a sketch is planar.</summary>
  public const double Planar = 1e-5;

  /// <summary>Areas at or below this count as zero.</summary>
  public const double Area = 1e-12;
}
