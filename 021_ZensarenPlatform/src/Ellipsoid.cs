using System;

namespace Zensaren.Platform;

/// <summary>The reference ellipsoid of a geodetic datum.</summary>
public sealed record Ellipsoid(string Name, double A, double InvF)
{
    /// <summary>World Geodetic System 1984 — the ellipsoid GPS navigates on.</summary>
    public static readonly Ellipsoid Wgs84 = new("WGS 84", 6378137.0, 298.257223563);

    /// <summary>GRS 1980, its twin for every practical purpose here.</summary>
    public static readonly Ellipsoid Grs80 = new("GRS 1980", 6378137.0, 298.257222101);

    /// <summary>Krassowsky 1940.</summary>
    public static readonly Ellipsoid Krassowsky = new("Krassowsky 1940", 6378245.0, 298.3);

    /// <summary>
    /// For WGS 84, F is about 0.0033528 and E2 about 0.00669438.
    /// </summary>
    public double F => 1.0 / InvF;
    public double E2 => F * (2.0 - F);
    public double E => Math.Sqrt(E2);

    /// <summary>
    /// Latitude and longitude are in radians, height in metres above the ellipsoid.
    /// </summary>
    public (double X, double Y, double Z) ToCartesian(double lat, double lon, double h = 0)
    {
        var sinLat = Math.Sin(lat);
        // Prime vertical radius of curvature; it equals A at the equator and grows toward the
        // poles.
        var n = A / Math.Sqrt(1.0 - E2 * sinLat * sinLat);
        return ((n + h) * Math.Cos(lat) * Math.Cos(lon),
                (n + h) * Math.Cos(lat) * Math.Sin(lon),
                (n * (1.0 - E2) + h) * sinLat);
    }

    public (double Lat, double Lon, double H) FromCartesian(double x, double y, double z)
    {
        var p = Math.Sqrt(x * x + y * y);
        var lon = Math.Atan2(y, x);
        // Starting guess taken as if the point lay on the surface.
        var lat = Math.Atan2(z, p * (1.0 - E2));
        var n = A;
        // Usually settles well within ten passes; if it never does, the tenth estimate is
        // returned.
        for (var i = 0; i < 10; i++)
        {
            var s = Math.Sin(lat);
            n = A / Math.Sqrt(1.0 - E2 * s * s);
            var next = Math.Atan2(z + E2 * n * s, p);
            if (Math.Abs(next - lat) < 1e-14) { lat = next; break; }
            lat = next;
        }
        // Height by projecting onto the normal, which stays sound at the poles as well.
        var sl = Math.Sin(lat);
        return (lat, lon, p * Math.Cos(lat) + z * sl - A * Math.Sqrt(1.0 - E2 * sl * sl));
    }
}
