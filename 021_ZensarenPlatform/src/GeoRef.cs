namespace Zensaren.Platform;

/// <summary>
/// The coordinate reference systems a model may be referenced in, and the conversion between them.
/// Everything geographic is built on this file, and nothing inside it depends on the document, so the
/// same mathematics can be exercised against published fixtures on any machine.
///
/// The closed EPSG parameter sets are enumerated in exactly one place, <see cref="Get"/>; UTM codes are
/// decomposed from the code itself.
///
/// Where a model has a base place but no survey, the zone is derived — the UTM zone the place falls in,
/// indexed by longitude, with the hemisphere from the latitude — rather than guessed from one number.
/// </summary>
public static class GeoRef
{
    public const string Wgs84 = "EPSG:4326";
    public const string Stereo70 = "EPSG:3844";                 // Pulkovo 1942(58) / Stereo 70
    public const string WebMercator = "EPSG:3857";
    public const string Lambert93 = "EPSG:2154";                 // RGF93 v1

    private const double Lat0 = 0.8028514559173915;              // 46° N, Stereo 70 origin
    private const double Lon0 = 0.4363323129985824;              // 25° E
    private const double K0 = 0.99975;
    private const double Fe = 500000;
    private const double Fn = 500000;
    /// <summary>
    /// This is the distance in model units from the origin beyond which a point counts as map
    /// coordinates rather than a drawing.
    /// </summary>
    public const double MapLike = 20000;

    public static Crs? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var c = Code(id);
        return c switch
        {
            4326 => new(Wgs84, "WGS 84", "WGS 84", "Geographic", true),
            _ when c is >= 32601 and <= 32660 => new($"EPSG:{c}", $"WGS 84 / UTM zone {c - 32600}N", "WGS 84", "Transverse Mercator", false),
            _ when c is >= 32701 and <= 32760 => new($"EPSG:{c}", $"WGS 84 / UTM zone {c - 32700}S", "WGS 84", "Transverse Mercator", false),
            3844 => new(Stereo70, "Pulkovo 1942(58) / Stereo 70", "Pulkovo 1942(58)", "Oblique Stereographic", false),
            2154 => new(Lambert93,          "RGF93 v1 / Lambert-93", "RGF93 v1", "Lambert Conic Conformal (2SP)", false),
            3857 => new(WebMercator,        "WGS 84 / Pseudo-Mercator", "WGS 84", "Popular Visualisation Pseudo Mercator", false),
            _ => null
        };
    }

    private static int Code(string id)
    {
        // Only the digits after the last ':' or '/' count, so "EPSG:3844", "3844" and
        // "urn:ogc:def:crs:EPSG::3844" all give 3844. Text that does not parse gives 0, which
        // matches no case.
        var s = id.Trim(); int i = s.LastIndexOfAny([':', '/']); if (i >= 0) s = s[(i + 1)..];
        return int.TryParse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var c) ? c : 0;
    }

    // ---- forward / inverse ------------------------------------------------

    public static (double Lon, double Lat) ToWgs84(string crs, double x, double y)
    {
        var c = Code(crs);
        if (c is >= 32601 and <= 32760)
        {
            var (zone, south) = c <= 32700 ? (c - 32600, false) : (c - 32700, true);
            // The central meridian is zone * 6 - 183 degrees, so zone 35 gives 27° E. Southern
            // zones add a false northing of 10,000,000 m so that northings stay positive.
            var (phi, lam) = TmInverse(Ellipsoid.Wgs84, Rad(zone * 6 - 183), 0.9996, 500000, south ? 10000000 : 0, x, y);
            return (Deg(lam), Deg(phi));
        }
        switch (c)
        {
            case 4326: return (x, y);
            case 2154:
                var (phi, lam) = LccInverse(Ellipsoid.Grs80, Lambert93Params, x, y);
                return (Deg(lam), Deg(phi));
            case 3857:
                // This is spherical Mercator on the WGS 84 semi-major axis. It is inverted
                // directly, with no ellipsoidal iteration.
                return (x / Ellipsoid.Wgs84.A * 180 / Math.PI,
                        (2 * Math.Atan(Math.Exp(y / Ellipsoid.Wgs84.A)) - Math.PI / 2) * 180 / Math.PI);
            case 3844:
                var (ph, la) = StereoInverse(x, y);
                // Height is taken as 0 on both sides, so only the horizontal position goes through
                // the Helmert shift.
                var (X, Y, Z) = Ellipsoid.Krassowsky.ToCartesian(ph, la, 0);
                // Forward goes from Pulkovo 1942(58) to WGS 84; FromWgs84 uses Inverse for the way
                // back.
                var (Xg, Yg, Zg) = Stereo70Shift.Forward(X, Y, Z);
                var g = Ellipsoid.Wgs84.FromCartesian(Xg, Yg, Zg);
                return (Deg(g.Lon), Deg(g.Lat));
            default: throw new ArgumentException($"Zensaren does not know the coordinate system {crs}.");
        }
    }

    public static (double X, double Y) FromWgs84(string crs, double lon, double lat)
    {
        var c = Code(crs);
        if (c is >= 32601 and <= 32760)
        {
            var (zone, south) = c <= 32700 ? (c - 32600, false) : (c - 32700, true);
            return TmForward(Ellipsoid.Wgs84, Rad(zone * 6 - 183), 0.9996, 500000, south ? 10000000 : 0, Rad(lat), Rad(lon));
        }
        switch (c)
        {
            case 4326: return (lon, lat);
            case 2154: return LccForward(Ellipsoid.Grs80, Lambert93Params, Rad(lat), Rad(lon));
            case 3857:
                return (Rad(lon) * Ellipsoid.Wgs84.A,
                        Math.Log(Math.Tan(Math.PI / 4 + Rad(lat) / 2)) * Ellipsoid.Wgs84.A);
            case 3844:
                var (X, Y, Z) = Ellipsoid.Wgs84.ToCartesian(Rad(lat), Rad(lon), 0);
                var (Xk, Yk, Zk) = Stereo70Shift.Inverse(X, Y, Z);
                var k = Ellipsoid.Krassowsky.FromCartesian(Xk, Yk, Zk);
                return StereoForward(k.Lat, k.Lon);
            default: throw new ArgumentException($"Zensaren does not know the coordinate system {crs}.");
        }
    }

    /// <summary>The seven-parameter Helmert shift between Pulkovo 1942(58) on the Krassowsky ellipsoid
    /// and WGS 84, applied in geocentric coordinates.</summary>
    private static readonly Helmert Stereo70Shift = new(2.329, -147.042, -92.080, 0.309, -0.325, -0.497, 5.69);

    /// <summary>Between two systems, through WGS 84; the same system passes through unchanged.</summary>
    public static (double X, double Y) Convert(string from, string to, double x, double y)
    {
        // Systems are compared by code, not by text, so "EPSG:2154" and "2154" pass straight
        // through. Two unparseable ids both give 0 and also pass through unchanged, without
        // throwing.
        if (Code(from) == Code(to)) return (x, y);
        var (lon, lat) = ToWgs84(from, x, y);
        return FromWgs84(to, lon, lat);
    }

    private static double Rad(double d) => d * Math.PI / 180;
    private static double Deg(double r) => r * 180 / Math.PI;

    // ---- Oblique Stereographic (EPSG:3844 Stereo 70) ---------------------
    // Oblique Stereographic (Stereo 70): conformal sphere, k0 = 0.999750 at the grid origin,
    // datum Pulkovo 1942(58).

    private static readonly Gauss G = GaussOf(Ellipsoid.Krassowsky.E, Lat0);

    private static Gauss GaussOf(double e, double phi0)
    {
        double e2 = e * e, s = Math.Sin(phi0), c2 = Math.Pow(Math.Cos(phi0), 2);
        double Rm = Math.Sqrt(1 - e2) / (1 - e2 * s * s); // radius of the conformal sphere
        double CC = Math.Sqrt(1 + e2 * c2 * c2 / (1 - e2));
        double chi0 = Math.Asin(s / CC);
        double HalfEC = 0.5 * CC * e;
        double Kc = Math.Tan(0.5 * chi0 + Math.PI / 4) / (Math.Pow(Math.Tan(0.5 * phi0 + Math.PI / 4), CC) * Srat(e * s, HalfEC));
        return new(CC, Kc, HalfEC, e, chi0, Rm);
    }

    private static double Srat(double esinp, double exp) => Math.Pow((1 - esinp) / (1 + esinp), exp);

    private static (double X, double Y) StereoForward(double lat, double lon)
    {
        double a = Ellipsoid.Krassowsky.A;
        double chi = 2 * Math.Atan(G.K * Math.Pow(Math.Tan(0.5 * lat + Math.PI / 4), G.C) * Srat(G.E * Math.Sin(lat), G.RatExp)) - Math.PI / 2;
        double lam = G.C * (lon - Lon0);
        double sChi = Math.Sin(chi), cChi = Math.Cos(chi), cLam = Math.Cos(lam);
        double s0 = Math.Sin(G.Chi0), c0 = Math.Cos(G.Chi0);
        // This is the stereographic scale at the point. It equals K0 * R at the origin and grows
        // away from it.
        double k = 2 * K0 * G.R / (1 + s0 * sChi + c0 * cChi * cLam);
        return (Fe + a * k * cChi * Math.Sin(lam), Fn + a * k * (c0 * sChi - s0 * cChi * cLam));
    }

    private static (double Lat, double Lon) StereoInverse(double e, double n)
    {
        double a = Ellipsoid.Krassowsky.A;
        // Grid offsets are scaled to the unit sphere by removing the semi-major axis and the
        // origin scale K0.
        double x = (e - Fe) / a / K0, y = (n - Fn) / a / K0;
        double s0 = Math.Sin(G.Chi0), c0 = Math.Cos(G.Chi0);
        double rho = Math.Sqrt(x * x + y * y);
        double chi, lam;
        // At the grid origin rho is zero and the direction Atan2 would use is undefined, so the
        // origin's conformal latitude is taken with no longitude offset.
        if (rho > 1e-15)
        {
            double c = 2 * Math.Atan2(rho, 2 * G.R);
            double sc = Math.Sin(c), cc = Math.Cos(c);
            chi = Math.Asin(cc * s0 + y * sc * c0 / rho);
            lam = Math.Atan2(x * sc, rho * c0 * cc - y * s0 * sc);
        }
        else (chi, lam) = (G.Chi0, 0);
        double t = Math.Pow(Math.Tan(0.5 * chi + Math.PI / 4) / G.K, 1 / G.C), phi = chi;
        // This recovers geodetic from conformal latitude by fixed-point iteration, starting from
        // chi. Each pass stops once the change is under 1e-14 rad, with at most 20 passes. The
        // test runs before the assignment, so the converged value is kept.
        for (int i = 0; i < 20; i++)
        {
            // The exponent -0.5 * E here differs from the forward RatExp; this is the inverse of
            // the Gauss mapping.
            double next = 2 * Math.Atan(t * Srat(G.E * Math.Sin(phi), -0.5 * G.E)) - Math.PI / 2;
            bool done = Math.Abs(next - phi) < 1e-14;
            phi = next;
            if (done) break;
        }
        return (phi, lam / G.C + Lon0);
    }

    // ---- Lambert Conic Conformal 2SP (EPSG:2154 Lambert-93) --------------

    private static readonly Lcc Lambert93Params = new(46.5, 3, 44, 49, 700000, 6600000);

    private static double LccM(double e, double phi) => Math.Cos(phi) / Math.Sqrt(1 - e * e * Math.Pow(Math.Sin(phi), 2));
    private static double LccT(double e, double phi) => Math.Tan(Math.PI / 4 - phi / 2) / Math.Pow((1 - e * Math.Sin(phi)) / (1 + e * Math.Sin(phi)), e / 2);
    private static (double N, double C, double Rho0) LccConstants(Ellipsoid el, Lcc p)
    {
        double e = el.E;
        double m1 = LccM(e, Rad(p.Lat1)), m2 = LccM(e, Rad(p.Lat2));
        double t1 = LccT(e, Rad(p.Lat1)), t2 = LccT(e, Rad(p.Lat2)), t0 = LccT(e, Rad(p.Lat0));
        double n = (Math.Log(m1) - Math.Log(m2)) / (Math.Log(t1) - Math.Log(t2));
        double c = m1 / (n * Math.Pow(t1, n));
        return (n, c, el.A * c * Math.Pow(t0, n));
    }
    private static (double X, double Y) LccForward(Ellipsoid el, Lcc p, double lat, double lon)
    {
        var (n, c, rho0) = LccConstants(el, p);
        double rho = el.A * c * Math.Pow(LccT(el.E, lat), n), theta = n * (lon - Rad(p.Lon0));

        return (p.Fe + rho * Math.Sin(theta), p.Fn + rho0 - rho * Math.Cos(theta));
    }
    private static (double Lat, double Lon) LccInverse(Ellipsoid el, Lcc p, double x, double y)
    {
        var (n, c, rho0) = LccConstants(el, p);
        double dx = x - p.Fe, dy = rho0 - (y - p.Fn);
        // Taking the sign of n lets the same formulas serve cones opening either way. For
        // Lambert-93, n is positive.
        double rho = Math.Sign(n) * Math.Sqrt(dx * dx + dy * dy);
        double theta = Math.Atan2(Math.Sign(n) * dx, Math.Sign(n) * dy);
        // The starting latitude is the spherical value. The loop below corrects it for
        // eccentricity.
        double t = Math.Pow(rho / (el.A * c), 1 / n), e = el.E, phi = Math.PI / 2 - 2 * Math.Atan(t);
        // Twelve passes always run, with no convergence test. At Lambert-93 latitudes the fixed
        // point settles well within that.
        for (int i = 0; i < 12; i++)
        {
            double es = e * Math.Sin(phi);
            phi = Math.PI / 2 - 2 * Math.Atan(t * Math.Pow((1 - es) / (1 + es), e / 2));
        }
        return (phi, theta / n + Rad(p.Lon0));
    }

    // ---- Transverse Mercator (UTM zones) ----------------------------------
    // Krueger series for a transverse Mercator on an ellipsoid, third flattening n, order 6 terms.

    private static (double[] Alpha, double[] Beta, double A) TmSeries(Ellipsoid el)
    {
        double n = el.F / (2 - el.F), n2 = n * n, n3 = n2 * n, n4 = n2 * n2, n5 = n2 * n3, n6 = n3 * n3;
        var alpha = new[]
        {
            n / 2 - 2 * n2 / 3 + 5 * n3 / 16 + 41 * n4 / 180 - 127 * n5 / 288 + 7891 * n6 / 37800,
            13 * n2 / 48 - 3 * n3 / 5 + 557 * n4 / 1440 + 281 * n5 / 630 - 1983433 * n6 / 1935360,
            61 * n3 / 240 - 103 * n4 / 140 + 15061 * n5 / 26880 + 167603 * n6 / 181440,
            49561 * n4 / 161280 - 179 * n5 / 168 + 6601661 * n6 / 7257600,
            34729 * n5 / 80640 - 3418889 * n6 / 1995840,
            212378941 * n6 / 319334400
        };
        var beta = new[]
        {
            n / 2 - 2 * n2 / 3 + 37 * n3 / 96 - n4 / 360 - 81 * n5 / 512 + 96199 * n6 / 604800,
            n2 / 48 + n3 / 15 - 437 * n4 / 1440 + 46 * n5 / 105 - 1118711 * n6 / 3870720,
            17 * n3 / 480 - 37 * n4 / 840 - 209 * n5 / 4480 + 5569 * n6 / 90720,
            4397 * n4 / 161280 - 11 * n5 / 504 - 830251 * n6 / 7257600,
            4583 * n5 / 161280 - 108847 * n6 / 3991680,
            20648693 * n6 / 638668800
        };
        double a = el.A / (1 + n) * (1 + n2 / 4 + n4 / 64 + n6 / 256);
        return (alpha, beta, a);
    }

    private static (double X, double Y) TmForward(Ellipsoid el, double lon0, double k0, double fe, double fn, double lat, double lon)
    {
        var (alpha, _, a) = TmSeries(el);
        double e = el.E, l = lon - lon0;
        // This is the tangent of the conformal latitude, the form the Krueger series expects.
        double t = Math.Sinh(Math.Atanh(Math.Sin(lat)) - e * Math.Atanh(e * Math.Sin(lat)));
        double xi = Math.Atan2(t, Math.Cos(l)), eta = Math.Atanh(Math.Sin(l) / Math.Sqrt(1 + t * t));
        double x = xi, y = eta;
        for (int j = 1; j <= 6; j++)
        {
            x += alpha[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            y += alpha[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }
        // In the Krueger series, xi runs along the meridian and eta across it, so northing comes
        // from x and easting from y.
        return (fe + k0 * a * y, fn + k0 * a * x);
    }

    private static (double Lat, double Lon) TmInverse(Ellipsoid el, double lon0, double k0, double fe, double fn, double x, double y)
    {
        var (_, beta, a) = TmSeries(el);
        double e = el.E;
        // The inverse takes xi from northing and eta from easting, mirroring the swap in
        // TmForward.
        double xi = (y - fn) / (k0 * a), eta = (x - fe) / (k0 * a);
        double xi1 = xi, eta1 = eta;
        for (int j = 1; j <= 6; j++) { xi1 -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta); eta1 -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta); }
        double t = Math.Sin(xi1) / Math.Sqrt(Math.Pow(Math.Sinh(eta1), 2) + Math.Pow(Math.Cos(xi1), 2));
        double l = Math.Atan2(Math.Sinh(eta1), Math.Cos(xi1));
        double tn = t;
        for (int i = 0; i < 10; i++)
        {
            double s = Math.Sinh(e * Math.Atanh(e * tn / Math.Sqrt(1 + tn * tn)));
            double tn1 = tn * Math.Sqrt(1 + s * s) - s * Math.Sqrt(1 + tn * tn);
            // This is a Newton step on the tangent of the latitude. It stops once the step is
            // under 1e-15, with at most 10 passes.
            double f = (t - tn1) / Math.Sqrt(1 + tn1 * tn1) * (1 + (1 - el.E2) * tn * tn) / ((1 - el.E2) * Math.Sqrt(1 + tn * tn));
            tn += f;
            if (Math.Abs(f) < 1e-15) break;
        }
        return (Math.Atan(tn), l + lon0);
    }

    // ---- the survey and the map it aligns with ---------------------------

    /// <summary>The coordinate system the model is referenced in; absent when it names none.</summary>
    public static string? ProjectCrs(Zensaren.Model.IModelView m) => Location.Crs(m);

    /// <summary>Whether the model places itself at all, that is, whether it carries a survey.</summary>
    public static bool Georeferenced(Zensaren.Model.IModelView m) => Location.Survey(m) is not null;

    /// <summary>Whether any point lies far enough from the origin (<see cref="MapLike"/>) to be map
    /// coordinates rather than a plain drawing.</summary>
    public static bool LooksLikeMap(IEnumerable<(double X, double Y)> pts) => pts.Any(p => Math.Abs(p.X) >= MapLike || Math.Abs(p.Y) >= MapLike);

    /// <summary>Best guess from the data alone, for a source which declares no CRS, from the mean of its
    /// points: geographic degrees first, then the Stereo 70, UTM 35N and Lambert-93 bands in turn.</summary>
    public static string? Guess(IReadOnlyList<(double X, double Y)> pts)
    {
        // LINQ Average throws on an empty list, so at least one point is needed.
        double mx = pts.Average(p => p.X), my = pts.Average(p => p.Y);
        // The first band that matches wins. Degree ranges are tested first, because every
        // projected band below lies outside ±180/±90.
        if (Math.Abs(mx) <= 180 && Math.Abs(my) <= 90) return Wgs84;
        if (mx is > 100e3 and < 900e3 && my is > 150e3 and < 800e3) return Stereo70;
        // Only UTM 35N is guessed among the UTM zones. Its northings of 4–6 million keep it apart
        // from the Stereo 70 band above.
        if (mx is > 160e3 and < 840e3 && my is > 4e6 and < 6e6) return "EPSG:32635";
        // Northings of 6–7.2 million separate Lambert-93 from UTM in the north.
        if (mx is > 100e3 and < 1.3e6 && my is > 6e6 and < 7.2e6) return Lambert93;
        return null;
    }

    /// <summary>Easting/Northing over the map, from any planar point: the survey's one place, turned and
    /// shifted. With no survey, the plan serves plainly.</summary>
    public static (double E, double N) ToMap(Zensaren.Model.IModelView m, Zensaren.Geometry.Vec2 p)
    {
        // With no survey, the offsets are zero and the anchor is the default point, so the map
        // point is just the plan point turned about the origin.
        var s = Location.Survey(m) ?? new(default, 0, 0, 0, null, null, null);
        // This rotates the offset from the survey point by the north angle, then adds the survey's
        // easting and northing.
        var (c, si) = Turn(m); var d = p - s.At;
        return (s.Easting.GetValueOrDefault() + c * d.X - si * d.Y, s.Northing.GetValueOrDefault() + si * d.X + c * d.Y);
    }

    /// <summary>The inverse, for placing things — spots, places, a made point — over a surveyed plan.</summary>
    public static Zensaren.Geometry.Vec2 ToPlan(Zensaren.Model.IModelView m, double e, double n)
    {
        var s = Location.Survey(m) ?? new(default, 0, 0, 0, null, null, null);
        var (c, si) = Turn(m);
        double dx = e - s.Easting.GetValueOrDefault(), dy = n - s.Northing.GetValueOrDefault();
        // The transpose of the rotation in ToMap undoes it, so ToPlan(ToMap(p)) gives back p.
        return s.At + new Zensaren.Geometry.Vec2(c * dx + si * dy, -si * dx + c * dy);
    }

    /// <summary>The turn of the plan against grid north, from the base's north angle.</summary>
    private static (double C, double S) Turn(Zensaren.Model.IModelView m)
    {
        double a = (Location.Base(m).NorthAngle ?? 0) * Math.PI / 180;
        // The sine is negated, so a positive north angle turns the plan clockwise onto the grid.
        return (Math.Cos(a), -Math.Sin(a));   // map grid bearing = plan bearing minus this
    }

    /// <summary>How the survey places the model: its own tie, else one derived from the base's latitude
    /// and longitude in the UTM zone the place falls in. Null when neither places it.</summary>
    public static MapTie? Tie(Zensaren.Model.IModelView m)
    {
        var b = Location.Base(m);
        string? crs = Location.Crs(m);
        var s = Location.Survey(m);
        bool derived = false;
        // A zone is derived only when there is no survey and the base has both latitude and
        // longitude.
        if (s is null && b?.Latitude is { } lat0 && b.Longitude is { } lon0)
        {
            crs = $"EPSG:{UtmCode(lon0, lat0)}";   // the UTM belt the place falls in
            var (e0, n0) = FromWgs84(crs, lon0, lat0);
            // The derived tie puts the base point at the base's own UTM position.
            s = new(b.At, b.Elevation, e0, n0, null, null, null);
            derived = true;
        }
        if (s is null) return null;

        var (c, si) = Turn(m);
        // This gives the grid coordinates of the plan origin, that is, the survey easting less the
        // turned anchor point. The same applies to gy.
        double gx = s.Easting.GetValueOrDefault() - (c * s.At.X - si * s.At.Y);
        double gy = s.Northing.GetValueOrDefault() - (si * s.At.X + c * s.At.Y);
        var crsDef = crs is null ? null : Get(crs);
        int code = crs is null ? 0 : Code(crs);
        string? zone = code is >= 32601 and <= 32660 ? $"{code - 32600}N" :
                       code is >= 32701 and <= 32760 ? $"{code - 32700}S" : null;
        // The id falls back to the raw CRS text, then to "Site grid" when there is no CRS at all.
        return new(crsDef?.Id ?? crs ?? "Site grid", crsDef, zone, gx, gy, b.Elevation, c, si,
            Location.SetSurvey(m) is null, derived);
    }

    public static int UtmCode(double lon, double lat)
    {
        // The WGS 84 / UTM zone the place falls in; the latitude chooses the hemisphere.
        int zone = Math.Clamp((int)Math.Floor((lon + 180) / 6) + 1, 1, 60);
        // Latitude 0 counts as north, so the equator maps to 326xx.
        return (lat < 0 ? 32700 : 32600) + zone;
    }

    /// <summary>The place of the base, in degrees: its own latitude and longitude, else where the survey
    /// places its point; null when the model is not placed at all.</summary>
    public static (double Lat, double Lon)? BasePlace(Zensaren.Model.IModelView m)
    {
        var b = Location.Base(m);
        if (b?.Latitude is { } lat && b.Longitude is { } lon) return (lat, lon);
        if (LonLat(m, b.At) is { } place) return (place.Lat, place.Lon);
        return null;
    }

    /// <summary>A plan point's longitude and latitude, where the survey places it: its CRS and its tie.
    /// Only a projection with a definition is converted (see <see cref="Get"/>).</summary>
    public static (double Lon, double Lat)? LonLat(Zensaren.Model.IModelView m, Zensaren.Geometry.Vec2 p)
    {
        var crs = ProjectCrs(m);
        // Only a CRS that Get defines is converted; anything else returns null here rather than
        // reaching the throw in ToWgs84.
        if (crs is null || !Georeferenced(m) || Get(crs) is null) return null;
        var (east, north) = ToMap(m, p);
        return ToWgs84(crs, east, north);
    }

    public static readonly string[] Offered = ["EPSG:3844", "EPSG:2154", "EPSG:32634", "EPSG:32635", "EPSG:32632", "EPSG:32633", "EPSG:4326", "EPSG:3857"];

    private sealed record Gauss(double C, double K, double RatExp, double E, double Chi0, double R);

    public readonly record struct Lcc(double Lat0, double Lon0, double Lat1, double Lat2, double Fe, double Fn);
}
