/*
 * Holds one storey's elevation range plus mutable mass, gravity and two-element result arrays
 * whose contents callers fill in place.
 */
namespace Zensaren.Analysis.Seismic;

public sealed record SeismicStorey( string Id, string Name, double Z, double Top )
{
    /// <summary>
    /// Computed on each read, e.g. Z 3.0 and Top 6.5 give 3.5.
    /// </summary>
    public double H => Top - Z;
    public double Mass { get; set; }
    public double[] Shear { get; } = [ 0.0, 0.0 ];
    public double[] Force { get; } = [ 0.0, 0.0 ];
    public double[] Drift { get; } = [ 0.0, 0.0 ];
    public double[] DriftMax { get; } = [ 0.0, 0.0 ];
    public double[] Width { get; } = [ 0.0, 0.0 ];
    public double Gravity { get; set; }
}
