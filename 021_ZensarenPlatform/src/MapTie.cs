/*
 * Holds one map tie as an immutable record whose ten values are set once, by the constructor or an
 * object initializer, and then only read. Values are stored as given, with no checks, so null
 * strings or NaN coordinates pass through unchanged. Deconstruct returns them in constructor order
 * for positional unpacking.
 */
namespace Zensaren.Platform;

/// <summary>
/// A map tie: a named point with known global coordinates in a coordinate reference system.
/// </summary>
public sealed record MapTie
{
    /// <summary>
    /// Record equality and hashing compare these fields, so two ties are equal only when all ten
    /// values match.
    /// </summary>
    private readonly string name;
    private readonly Crs known;
    private readonly string zone;
    private readonly double eastings;
    private readonly double northings;
    private readonly double height;
    private readonly double xAxisAbscissa;
    private readonly double xAxisOrdinate;
    private readonly bool derived;
    private readonly bool utm;
    public MapTie(string Name, Crs Known, string Zone, double Eastings, double Northings, double Height, double XAxisAbscissa, double XAxisOrdinate, bool Derived, bool Utm)
    {
        name = Name;
        known = Known;
        zone = Zone;
        eastings = Eastings;
        northings = Northings;
        height = Height;
        xAxisAbscissa = XAxisAbscissa;
        xAxisOrdinate = XAxisOrdinate;
        derived = Derived;
        utm = Utm;
    }
    /// <summary>
    /// Init accessors let a with-expression copy a tie and swap chosen values. They may assign
    /// readonly fields because init runs only during construction.
    /// </summary>
    public string Name { get => name; init => name = value; }
    public Crs Known { get => known; init => known = value; }
    public string Zone { get => zone; init => zone = value; }
    public double Eastings { get => eastings; init => eastings = value; }
    public double Northings { get => northings; init => northings = value; }
    public double Height { get => height; init => height = value; }
    public double XAxisAbscissa { get => xAxisAbscissa; init => xAxisAbscissa = value; }
    public double XAxisOrdinate { get => xAxisOrdinate; init => xAxisOrdinate = value; }
    public bool Derived { get => derived; init => derived = value; }
    public bool Utm { get => utm; init => utm = value; }

    /// <summary>
    /// Outputs follow constructor order, so tuple-style unpacking needs ten targets in this
    /// sequence.
    /// </summary>
    public void Deconstruct(out string Name, out Crs Known, out string Zone, out double Eastings, out double Northings, out double Height, out double XAxisAbscissa, out double XAxisOrdinate, out bool Derived, out bool Utm)
    {
        Name = this.Name;
        Known = this.Known;
        Zone = this.Zone;
        Eastings = this.Eastings;
        Northings = this.Northings;
        Height = this.Height;
        XAxisAbscissa = this.XAxisAbscissa;
        XAxisOrdinate = this.XAxisOrdinate;
        Derived = this.Derived;
        Utm = this.Utm;
    }
}
