/*
 * Holds one member's rectangular section, length, column flag, concrete values and effective
 * lengths, with optional provided link zones and bars.
 */
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Analysis.Design;

public sealed record ConcreteMember(
  double B, double H, double L, bool Column, ConcreteValues C,
  double L0Y, double L0Z, double SystemK = 1.0, string System = "simply supported")
{
  public IReadOnlyList<StirrupZone>? ProvidedStirrups { get; init; }
  public double? ProvidedBars { get; init; }
  public string LengthsSource { get; set; } = "";

  public double Ac => B * H;
}

public sealed record StirrupZone(double From, double To, double AswS);
