using System;
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Solar position for a place and instant, by the low-precision solar algorithm.</summary>
public static class Sun
{
    private static double Rad(double d) => d * Math.PI / 180;
    private static double Deg(double r) => r * 180 / Math.PI;

    public static SunPosition At(DateTime utc, double lat, double lon)
    {
        // Julian centuries since J2000: an OLE date of 0 is Julian day 2415018.5, and J2000 is
        // Julian day 2451545.0.
        var jc = (utc.ToOADate() + 2415018.5 - 2451545.0) / 36525.0;
        // The mean longitude can grow past 360 over the centuries, so it is wrapped. It stays
        // negative before J2000, which the sine terms tolerate.
        var l0 = (280.46646 + jc * (36000.76983 + jc * 0.0003032)) % 360;
        var anomaly = 357.52911 + jc * (35999.05029 - 0.0001537 * jc);
        var e = 0.016708634 - jc * (0.000042037 + 0.0000001267 * jc);
        var centre = Math.Sin(Rad(anomaly)) * (1.914602 - jc * (0.004817 + 0.000014 * jc))
                   + Math.Sin(Rad(2 * anomaly)) * (0.019993 - 0.000101 * jc) + Math.Sin(Rad(3 * anomaly)) * 0.000289;
        var trueLon = l0 + centre;
        var omega = 125.04 - 1934.136 * jc;
        var lambda = trueLon - 0.00569 - 0.00478 * Math.Sin(Rad(omega));
        var obliquity = 23 + (26 + (21.448 - jc * (46.815 + jc * (0.00059 - jc * 0.001813))) / 60) / 60
                      + 0.00256 * Math.Cos(Rad(omega));
        var decl = Math.Asin(Math.Sin(Rad(obliquity)) * Math.Sin(Rad(lambda)));
        var y = Math.Pow(Math.Tan(Rad(obliquity / 2)), 2);
        var eot = 4 * Deg(y * Math.Sin(2 * Rad(l0)) - 2 * e * Math.Sin(Rad(anomaly))
                + 4 * e * y * Math.Sin(Rad(anomaly)) * Math.Cos(2 * Rad(l0))
                - 0.5 * y * y * Math.Sin(4 * Rad(l0)) - 1.25 * e * e * Math.Sin(2 * Rad(anomaly)));
        // True solar time in minutes: four minutes per degree of longitude, with east taken as
        // positive. For example, at 26.1° east this adds 104.4 minutes.
        var east = utc.TimeOfDay.TotalMinutes + eot + 4 * lon;
        east = ((east % 1440) + 1440) % 1440;              // minutes since midnight, negative lon included
        var angle = east / 4;
        var hour = (angle < 0 ? angle + 180 : angle - 180) * Math.PI / 180;  // hour angle in radians
        var latR = Rad(lat);
        var cosZenith = Math.Sin(latR) * Math.Sin(decl) + Math.Cos(latR) * Math.Cos(decl) * Math.Cos(hour);
        var zenith = Math.Acos(Math.Clamp(cosZenith, -1, 1));
        var sinAz = Math.Cos(latR) * Math.Sin(zenith);
        double azimuth;
        // The sun is at the zenith or the site is at a pole, so there is no defined bearing. Fall
        // back to due south in the northern hemisphere and due north otherwise.
        if (Math.Abs(sinAz) < 1e-9) azimuth = lat > 0 ? 180 : 0;
        else
        {
            // Rounding can push the ratio just outside [-1, 1], which would make Acos return NaN.
            var cosAz = Math.Clamp((Math.Sin(latR) * Math.Cos(zenith) - Math.Sin(decl)) / sinAz, -1, 1);
            // Azimuth is measured clockwise from north, in the range [0, 360).
            azimuth = hour > 0 ? (Deg(Math.Acos(cosAz)) + 180) % 360 : (540 - Deg(Math.Acos(cosAz))) % 360;
        }
        var altitude = 90 - Deg(zenith);
        altitude += Refraction(altitude);                   // light bends: the disc is seen above its true place
        return new SunPosition(azimuth, altitude);
    }

    /// <summary>Atmospheric refraction in degrees for a given altitude: a piecewise curve for high, low and
    /// below-horizon suns, zero near the zenith.</summary>
    private static double Refraction(double alt)
    {
        if (alt > 85) return 0;                            // none once the sun is near the zenith: avoid the tangent's singularity
        var tanAlt = Math.Tan(Rad(alt));
        // Refraction is in arcseconds, in three bands: above 5°, from -0.575° to 5°, and below
        // that.
        var R = alt > 5 ? 58.1 / tanAlt - 0.07 / Math.Pow(tanAlt, 3) + 8.6e-5 / Math.Pow(tanAlt, 5)
              : alt > -0.575 ? 1735 + alt * (-518.2 + alt * (103.4 + alt * (-12.79 + alt * 0.711)))
              : -20.774 / tanAlt;
        // Convert arcseconds to degrees. For example, 1735″ at the horizon is about 0.48°.
        return R / 3600;
    }

    /// <summary>European summer time: from the last Sunday of March to the last Sunday of October, each change at
    /// one o'clock universal time.</summary>
    public static bool EuropeanSummer(DateTime utc)
    {
        static DateTime LastSunday(int y, int month)
        {
            var d = new DateTime(y, month, DateTime.DaysInMonth(y, month), 1, 0, 0, DateTimeKind.Utc);
            while (d.DayOfWeek != DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }
        // Both bounds fall at 01:00 UTC. The start is inclusive and the end is exclusive.
        return utc >= LastSunday(utc.Year, 3) && utc < LastSunday(utc.Year, 10);
    }

    /// <summary>A date and a clock time in a place's own zone, as an instant the solar routine can take.</summary>
    public static DateTime Utc(DateOnly date, double hours, double offset, bool summer) =>
        date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddHours(hours - offset) is { } t
            && summer && EuropeanSummer(t.AddHours(-1)) ? t.AddHours(-1) : t;

    /// <summary>The unit vector toward the sun in the model's coordinates, turned by the base point's north angle.</summary>
    public static Vec3 Direction(IModelView m, SunPosition s)
    {
        var north = Rad(Location.Base(m).NorthAngle ?? 0);
        // With a north angle of 0, north is +Y and east is +X. A positive angle turns both
        // counterclockwise.
        var toNorth = new Vec2(-Math.Sin(north), Math.Cos(north));
        var toEast = new Vec2(Math.Cos(north), Math.Sin(north));
        var az = Rad(s.Azimuth);
        // An azimuth of 0 points north and 90 points east.
        var flat = toNorth * Math.Cos(az) + toEast * Math.Sin(az);
        var alt = Rad(s.Altitude);
        // Z is up. The horizontal part is scaled by cos(altitude), so the vector keeps unit
        // length.
        return new Vec3(flat.X * Math.Cos(alt), flat.Y * Math.Cos(alt), Math.Sin(alt));
    }

    /// <summary>Where, in longitude and latitude, a model stands, and whether that is known.
    /// The geodetic reference at the survey point if the model has one; otherwise the figures on the base point.
    /// Failing both, Bucharest, flagged as not known so a caller can say it guessed.</summary>
    public static (double X, double Y, bool Known) Place(IModelView m)
    {
        // Without a survey point, the default location is passed in.
        if (GeoRef.LonLat(m, Location.Survey(m)?.At ?? default) is { } g) return (g.Lon, g.Lat, true);
        var p = Location.Base(m);
        // The tuple is ordered longitude first, then latitude, matching X and Y.
        return p is { Latitude: { } lat, Longitude: { } lon } ? (lon, lat, true) : (26.1025, 44.4268, false);
    }

    /// <summary>The civil zone estimated from longitude: fifteen degrees an hour.</summary>
    public static double ZoneOf(double lon) => Math.Round(lon / 15);

    /// <summary>A coarse bounding box of Europe.</summary>
    public static bool InEurope(double lon, double lat) => lon > -25 && lon < 45 && lat > 34 && lat < 72;

    public static void Register(IModuleRegistry r) => r.Query("sun.at", (q, a) =>
    {
        var m = q.Model;
        // A missing or malformed date falls back to today's UTC date.
        var date = DateOnly.TryParseExact((string?)a["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateOnly.FromDateTime(DateTime.UtcNow);
        // The time is in decimal hours of local clock time and defaults to noon.
        var t = Json.Number(a["time"]) ?? 12;
        var (lon, lat, known) = Place(m);
        // Without an explicit offset, it is estimated from longitude. For example, 26.1° east
        // gives +2.
        var offset = Json.Number(a["utcOffset"]) ?? ZoneOf(lon);
        // Only a JSON boolean overrides summer time. Anything else falls back to whether the site
        // lies in the Europe box.
        var summer = (a["summerTime"] as JsonValue) is { } b && b.TryGetValue<bool>(out var s) ? s : InEurope(lon, lat);
        var p = At(Utc(date, t, offset, summer), lat, lon);
        var v = Direction(m, p);
        return new JsonObject { ["azimuth"] = p.Azimuth, ["altitude"] = p.Altitude, ["dir"] = new JsonArray(v.X, v.Y, v.Z),
                                ["lon"] = lon, ["lat"] = lat, ["placeKnown"] = known,
                                ["utcOffset"] = offset, ["summerTime"] = summer };
    });
}
