using System.Collections.Generic;

namespace Zensaren.Alignments;

/// <summary>
/// A road center line: a run of horizontal segments with an optional vertical profile,
/// optional cant (superelevation) layer, an absolute start station and any station equations.
/// </summary>
public sealed record Alignment(
    IReadOnlyList<HorizontalSegment> Horizontal,
    IReadOnlyList<VerticalSegment> Vertical = null,
    CantLayer Cant = null,
    double StartStation = 0,
    IReadOnlyList<StationEquation> Equations = null )
{
    /// <summary>Main-line curvature 1/R (R = 0 → 0): positive = left turn.</summary>
    public static double CurvatureOf( double radius ) => radius == 0 ? 0 : 1 / radius;

    /// <summary>Total main-line length along the horizontal segments.</summary>
    public double Length
    {
        // Sums segment lengths in list order with no station equations applied; an empty list
        // gives 0, and a negative segment length would shorten the total.
        get { double s = 0; foreach ( var h in Horizontal ) s += h.Length; return s; }
    }

    /// <summary>Station mapping anchored at <see cref="StartStation"/> with these equations.</summary>
    public Stationing Stationing => new( StartStation, Length, Equations );

    /// <summary>Chainage for presentation: equations applied when equations
    /// exist, else the raw distance; anchored stations are offset by <see cref="StartStation"/>.</summary>
    public double Equated( double station ) =>
        Equations is { Count: > 0 }
            ? Stationing.StationOf( station - StartStation ).Station
            : station;

    /// <summary>The station display in km (m ÷ 1000) for a distance along the
    /// alignment — the railway-style presentation alongside the meter stationing.</summary>
    public string Km( double station ) => Stationing.FormatKm( Equated( station ) );
}
