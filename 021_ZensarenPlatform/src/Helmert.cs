using System;

namespace Zensaren.Platform;

/// <summary>A seven-parameter Helmert datum shift: three metres, three arcseconds, one ppm.</summary>
public sealed record Helmert(double Tx, double Ty, double Tz, double Rx, double Ry, double Rz, double Ds)
{
    /// <summary>
    /// One arcsecond in radians: pi over 180 times 3600.
    /// </summary>
    private const double Sec = Math.PI / 648000.0;

    /// <summary>Geocentric source to geocentric target.</summary>
    public (double X, double Y, double Z) Forward(double x, double y, double z)
    {
        double Rxr = Rx * Sec, Ryr = Ry * Sec, Rzr = Rz * Sec;
        // Ds is in parts per million, so 1.5 gives a scale of 1.0000015.
        var m = 1.0 + Ds * 1e-6;
        return (Tx + m * (x + Rzr * y - Ryr * z),
                Ty + m * (-Rzr * x + y + Rxr * z),
                Tz + m * (Ryr * x - Rxr * y + z));
    }

    /// <summary>Its inverse, by fixed point — the construction is a near-orthogonal one.</summary>
    public (double X, double Y, double Z) Inverse(double x, double y, double z)
    {
        // Start from the shift alone, ignoring rotation and scale.
        var (u, v, w) = (x - Tx, y - Ty, z - Tz);
        // Each pass corrects by the forward residual; with arcsecond rotations and ppm scale, four
        // passes settle far below a millimetre.
        for (var i = 0; i < 4; i++)
        {
            var (fx, fy, fz) = Forward(u, v, w);
            (u, v, w) = (u + (x - fx), v + (y - fy), w + (z - fz));
        }
        return (u, v, w);
    }
}
