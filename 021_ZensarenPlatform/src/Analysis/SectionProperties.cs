using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// A <see cref="SectionShape"/>'s properties about its centroid: closed forms for the solid and
/// tubular round sections and the rectangle, polygon integrals of the outline for the rest.
/// </summary>
public static class SectionProperties
{
    /// <summary>
    /// Where the section a designation names comes from — its standard, its family, and the
    /// radius between its web and its flange — if it is one of the library's named sections.
    /// </summary>
    public static (string Standard, string Family, double Root)? CatalogueOf(string designation)
    {
        var profile = BuiltInProfiles.Find(designation);
        return profile?.Standard is { } standard
            ? (standard, profile.Family ?? profile.Kind, profile.R1)
            : null;
    }
    /// <summary>
    /// A shape's properties about its centroid. Null when the width or depth isn't positive
    /// and finite, a user's outline aside — there is no section to speak of among the holes alone.
    /// </summary>
    public static SectionProps? Of(SectionShape s)
    {
        var p = Core(s);
        if (p is null) return null;
        // the shape's own shear areas (EN 1993-1-1:2005 §6.2.6(3)) where it has them; a shape
        // without them keeps Av2 / Av3 null
        var root = s.Root is { } r && r >= 0 ? r
                 : CatalogueOf(s.Designation) is { } named ? named.Root : 0.0;
        // The shear areas are capped at the whole area, since a formula such as the I's may give
        // more for a stocky section.
        if (ShearAreas(s, p, root) is not { } shear) return p;
        return p with { Av2 = Math.Min(shear.Av2, p.Area), Av3 = Math.Min(shear.Av3, p.Area), AvMethod = shear.Method };
    }

    /// <summary>
    /// The section's shear area along the depth and across it, with the rule it was worked out by.
    /// Null for a shape with no such rule.
    /// </summary>
    private static (double Av2, double Av3, string Method)? ShearAreas(SectionShape s, SectionProps p, double r) =>
        s.Kind switch
        {
            // a rectangle's own area: EN 1993-1-1:2005 §6.2.6(3)(f)
            "rectangle" => (5.0 / 6 * p.Area, 5.0 / 6 * p.Area, "5/6·A (a rectangle)"),
            // a circle's own area
            "circle" or "ellipse" => (0.9 * p.Area, 0.9 * p.Area, "0.9·A (a solid circle)"),
            // a circular hollow section: §6.2.6(3)(g)
            "CHS" => (2 * p.Area / Math.PI, 2 * p.Area / Math.PI, "2A/π, EN 1993-1-1:2005 §6.2.6(3)(g)"),
            // a rectangular hollow section: §6.2.6(3)(f)
            "RHS" => (p.Area * s.Depth / (s.Width + s.Depth), p.Area * s.Width / (s.Width + s.Depth),
                      "A·h/(b + h) and A·b/(b + h), EN 1993-1-1:2005 §6.2.6(3)(f)"),
            // an I or a U: the web's share along the depth, the flanges' across
            "I" => (Math.Max(p.Area - 2 * s.Width * s.Flange + (s.Web + 2 * r) * s.Flange,
                             (s.Depth - 2 * s.Flange) * s.Web),
                    2 * s.Width * s.Flange,
                    "A − 2b·tf + (tw + 2r)·tf, not less than hw·tw; 2b·tf across: EN 1993-1-1:2005 §6.2.6(3)(a)"),
            "U" => (p.Area - 2 * s.Width * s.Flange + (s.Web + r) * s.Flange, 2 * s.Width * s.Flange,
                    "A − 2b·tf + (tw + r)·tf; 2b·tf across: EN 1993-1-1:2005 §6.2.6(3)(b)"),
            // a T: the stem's share along the depth, the flange's across
            "T" => (p.Area - s.Width * s.Flange + (s.Web + 2 * r) * s.Flange / 2, s.Width * s.Flange,
                    "A − b·tf + (tw + 2r)·tf/2; b·tf across: EN 1993-1-1:2005 §6.2.6(3)(c)"),
            // an asymmetric I: the web between the flanges along the depth, both flanges across
            "asymI" => ((s.Depth - s.Flange - (s.Flange2 > 0 ? s.Flange2 : s.Flange)) * s.Web,
                        s.Width * s.Flange + (s.Width2 > 0 ? s.Width2 : s.Width) * (s.Flange2 > 0 ? s.Flange2 : s.Flange),
                        "the web's area along the depth, the flanges' across"),
            // an L: each leg's area along it
            "L" => (s.Depth * s.Web, s.Width * s.Flange, "each leg's area along it"),
            // a C / sigma / Z: the web's area along the depth, the flanges' across
            "SIGMA" or "C" or "Z" => ((s.Depth - 2 * s.Web) * s.Web, 2 * (s.Width - s.Web) * s.Web,
                                      "the web's area along the depth, the flanges' across"),
            _ => null, // a user's own outline, or any other shape
        };

    /// <summary>
    /// The properties of the section about its own centroid — and, where the section is not
    /// symmetric, about its principal axes besides; null where the section is gone.
    /// </summary>
    private static SectionProps? Core(SectionShape s)
    {
        if ((s.Width <= 0 || s.Depth <= 0 || !double.IsFinite(s.Width) || !double.IsFinite(s.Depth)) && s.Kind != "outline") return null;
        // the catalogue section's standard, family and root radius, if it is one; the shape's
        // own values override those
        var named = CatalogueOf(s.Designation);
        // The catalogue gives the defaults; a root radius of the shape's own takes over only when
        // it is 0 or more.
        double root = named?.Root ?? 0;
        if (s.Root is { } r && r >= 0) root = r;
        var standard = s.Standard ?? named?.Standard;
        var family = s.Family ?? named?.Family;
        double w = s.Width, d = s.Depth;
        switch (s.Kind)
        {
            case "rectangle":
            {
                var a = Math.Max(w, d);
                var b = Math.Min(w, d);
                // The approximate torsion constant of a solid rectangle with its long side a and
                // short side b; a square gives J ≈ 0.141·a⁴.
                var jx = a * b * b * b * (1.0 / 3 - 0.21 * (b / a) * (1 - Math.Pow(b / a, 4) / 12));        // Roark
                return new SectionProps(w * d, d * w * w * w / 12, w * d * d * d / 12,
                    d * w * w / 6, w * d * d / 6, d * w * w / 4, w * d * d / 4, jx,
                    default, "closed form; J = a·b³·(1/3 − 0.21·(b/a)·(1 − b⁴/(12a⁴))) (Roark)", standard, family, 0) with
                { Perimeter = 2 * (w + d) };
            }
            case "circle":
            {
                // the solid circle; CHS handles the tube
                var dd = w;
                var jz = Math.PI * Math.Pow(dd, 4) / 64;
                return new SectionProps(Math.PI * dd * dd / 4, jz, jz, jz / (dd / 2), jz / (dd / 2),
                    dd * dd * dd / 6, dd * dd * dd / 6, 2 * jz, default,
                    "closed form (exact)", standard, family, 0) with
                    // a solid circle does not warp
                { Iw = 0, IwMethod = "a circle does not warp", Perimeter = Math.PI * dd };
            }
            case "ellipse":
            {
                // semi-axes, a along the width, bb along the depth; the usual closed forms: the area,
                // the principal inertias and J; the perimeter by Ramanujan's approximation
                double a = w / 2, bb = d / 2; // a along z, bb along y
                var iy = Math.PI * a * bb * bb * bb / 4;   // bending about y
                var iz = Math.PI * bb * a * a * a / 4;
                // Ramanujan's first approximation to the perimeter; for a circle (a = bb) it gives
                // exactly 2π·a.
                var girth = Math.PI * (3 * (a + bb) - Math.Sqrt((3 * a + bb) * (a + 3 * bb)));
                var jz = Math.PI * Math.Pow(a, 3) * Math.Pow(bb, 3) / (a * a + bb * bb);
                // The plastic moduli of an ellipse are 4·a²·bb/3 and 4·a·bb²/3; for a circle of
                // diameter D each is D³/6.
                return new SectionProps(Math.PI * a * bb, iz, iy, iz / a, iy / bb, 4 * bb * a * a / 3, 4 * a * bb * bb / 3, jz,
                    default, "closed form (exact); perimeter by Ramanujan", standard, family, 0) with
                { Perimeter = girth };
            }
            case "CHS":
            {
                double dh = s.Web;                                    // the wall thickness
                var od = w;
                // The wall has to be positive and thinner than the radius, or there is no tube.
                if (!(dh > 0) || !(2 * dh < od)) return null;
                var dz = od - 2 * dh;
                var jc = Math.PI * (Math.Pow(od, 4) - Math.Pow(dz, 4)) / 64;
                var mod = (od * od * od - dz * dz * dz) / 6;   // the plastic modulus (D³ − d³)/6
                return new SectionProps(Math.PI / 4 * (od * od - dz * dz), jc, jc, jc / (od / 2), jc / (od / 2), mod, mod, 2 * jc,
                    default, "closed form (exact)", standard, family, 0) with
                    // a closed section's warping is negligible
                { Iw = 0, IwMethod = "closed section: negligible", Perimeter = Math.PI * od };
            }
        }
        var rings = Rings(s, root);
        if (rings is null || rings.Count == 0) return null;
        var (area, smr, spr, _, _) = Integrals(rings);
        if (!(area > 0)) return null;
        // the centroid
        var cy0 = smr / area;
        var cz0 = spr / area;
        // The outline moved to the centroid, so the integrals that follow are about the centroidal
        // axes.
        var about = rings.Select(ring => ring.Select(p => new Vec2(p.X - cz0, p.Y - cy0)).ToList()).ToList();
        // the torsion constant by the shape's own formula (see Torsion)
        var (j, method) = Torsion(s, root);
        var detail = root > 0
            ? $"polygon integrals of the nominal outline with root radius r = {root * 1000:0.#} mm ({standard}); J: {method}"
            : "polygon integrals of the outline (sharp corners); J: " + method;
        // The perimeter counts only the counter-clockwise rings, the outsides; a hole runs
        // clockwise and so has a negative signed area.
        var perimeter = rings.Where(x => Polygon2.SignedArea(x) > 0).Sum(Length);
        var props = About(about, area, j, new Vec2(cz0, cy0), detail, standard, family, root);
        if (s.Kind == "outline")
        {
            // a user's outline: its torsion constant by Saint-Venant's own
            // estimate, J ≈ A⁴ / (40 · Ip)
            j = Math.Pow(area, 4) / (40 * (props.I22 + props.I33));
            detail = "polygon integrals of the outline; J: Saint-Venant's estimate A⁴/(40·Ip), for compact solids only";
            props = props with { J = j, Method = detail };
        }
        // the warping constant (see Warping), then the perimeter (the outside rings only,
        // the holes don't count)
        var (iw, iwMethod) = Warping(s, props);
        props = props with { Iw = iw, IwMethod = iwMethod, Perimeter = perimeter };
        // the same integrals about the principal axes, by rotating the outline by the angle that
        // makes its product of inertia vanish (its perimeter the same)
        var ixy = Product(about);
        // A product of inertia this small against Iy + Iz counts as zero, and the section's own
        // axes are taken as principal; that spares a rotation by a rounding-noise angle.
        if (Math.Abs(ixy) <= 1e-9 * (props.I22 + props.I33)) return props with { Ixy = 0 };
        // The angle that makes the product of inertia vanish: tan 2θ = 2·Ixy/(Iz − Iy).
        var th = 0.5 * Math.Atan2(2 * ixy, props.I33 - props.I22);
        // The angle is folded into (−45°, 45°] so the rotated axes stay nearest the section's own;
        // the 1e-12 margin keeps an exact 45° from jumping across the fold.
        if (th > Math.PI / 4 + 1e-12) th -= Math.PI / 2;
        if (th <= -(Math.PI / 4 + 1e-12)) th += Math.PI / 2;
        var sn = Math.Sin(th);
        var cs = Math.Cos(th);
        return About(about.Select(ring => ring.Select(p => new Vec2(p.X * cs - p.Y * sn, p.X * sn + p.Y * cs)).ToList()).ToList(),
            area, j, new Vec2(cz0, cy0), detail + "; about the principal axes", standard, family, root) with
            { PrincipalDeg = th * 180 / Math.PI, Geometric = props with { Ixy = ixy }, Ixy = ixy, Iw = iw, IwMethod = iwMethod, Perimeter = perimeter };
    }

    private static double Length(IReadOnlyList<Vec2> ring)
    {
        var s = 0.0;
        for (int i = 0; i < ring.Count; i++) s += (ring[(i + 1) % ring.Count] - ring[i]).Length;
        return s;
    }

    /// <summary>
    /// The section's warping constant — by the shape's closed form, or for a C, sigma or Z
    /// the sectorial inertia along its centreline about the shear centre. 0 where the
    /// warping is negligible, null where no method is written for the section.
    /// </summary>
    private static (double? Iw, string Method) Warping(SectionShape s, SectionProps p)
    {
        double b = s.Width, d = s.Depth, t = s.Web, tf = s.Flange;
        switch (s.Kind)
        {
            case "I":
            {
                // Iz times the distance between the flanges' centrelines squared, over 4
                var iw = p.I22 * (d - tf) * (d - tf) / 4;
                return (iw, "Iw = Iz·(h − tf)²/4");
            }
            case "asymI":
            {
                // the flanges' own moments of inertia about the web plane and the distance
                // between their centrelines squared
                var b1 = s.Width2 > 0 ? s.Width2 : b;
                var tf1 = s.Flange2 > 0 ? s.Flange2 : tf;
                var i1 = tf * b * b * b / 12;                          // the top flange
                var i2 = tf1 * b1 * b1 * b1 / 12;
                var hs = d - (tf + tf1) / 2;
                var iw = hs * hs * i1 * i2 / (i1 + i2);
                return (iw, "Iw = hs²·I1·I2/(I1 + I2), the flanges' own inertias");
            }
            case "U":
            {
                double B = b - t / 2, h = d - tf;              // the centreline width and depth
                // the thin-walled channel's closed form
                return (tf * B * B * B * h * h / 12 * (3 * B * tf + 2 * h * t) / (6 * B * tf + h * t),
                    "thin-walled channel Iw = tf·b'³·h'²/12·(3b'tf + 2h'tw)/(6b'tf + h'tw)");
            }
            case "L":
            case "T":
                // the walls meet at a point: the warping is negligible
                return (0.0, "thin-walled: its walls meet at a point (negligible)");
            case "RHS":
            // The closed round and rectangular tubes take no warping constant: a closed wall
            // resists torsion by its shear flow, which dwarfs its warping.
            case "CHS":
                return (0.0, "closed section: negligible");
            case "SIGMA":
            case "C":
            case "Z":
            {
                // the thin open sheet's own warping constant Iw, along the sheet's centreline,
                // about the shear centre
                var cl = Centreline(s);
                if (cl.Count < 2 || t <= 0) return (null, null);
                return (SectorialWarping(cl, t), "sectorial coordinate along the sheet's centreline, about the shear centre");
            }
            default:
                return (null, null);                                        // a user's outline: not worked out
        }
    }

    /// <summary>
    /// A thin-walled open section's warping constant Iw — the sectorial inertia about its
    /// shear centre: the sectorial coordinate along the centreline less its weighted mean,
    /// corrected by the shear centre's position from a 2×2 system with the bending inertias,
    /// by exact segment integration. t is the sheet's thickness, line its centreline polyline.
    /// </summary>
    public static double SectorialWarping(IReadOnlyList<Vec2> line, double t)
    {
        var area = 0.0;
        var cx = 0.0; var cy = 0.0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var len = (line[i + 1] - line[i]).Length;
            area += t * len;
            cx += t * len * (line[i].X + line[i + 1].X) / 2;
            cy += t * len * (line[i].Y + line[i + 1].Y) / 2;
        }
        if (!(area > 0)) return 0;
        var c = new Vec2(cx / area, cy / area);
        var p = line.Select(q => q - c).ToList();             // about the centre
        var n = p.Count;
        var w = new double[n];                                 // ω(0) = 0, the sector area (×2)
        // The sectorial coordinate: each segment adds twice the triangle it sweeps about the
        // centre, so ω is doubled throughout, and Iw comes out in those units.
        for (int i = 0; i + 1 < n; i++) w[i + 1] = w[i] + (p[i].X * p[i + 1].Y - p[i + 1].X * p[i].Y);
        // Subtracting the weighted mean makes ∫ω·t ds vanish, the first condition on the principal
        // sectorial coordinate.
        var mean = Sai(i => w[i], _ => 1) / area;              // the weighted mean, t·|segment| weights
        var wb = w.Select(x => x - mean).ToArray();
        // the bending inertias about the centre (y², x², x·y) and the sectorial products (ω·y, ω·x)
        var iyy = Sai(i => p[i].Y, i => p[i].Y); var izz = Sai(i => p[i].X, i => p[i].X);
        var iyz = Sai(i => p[i].X, i => p[i].Y);
        var wy = Sai(i => wb[i], i => p[i].Y); var wz = Sai(i => wb[i], i => p[i].X);

        // the shear centre's offsets, the 2×2 system solved by hand
        var det = -iyy * izz + iyz * iyz;
        var qy = 0.0; var qz = 0.0;
        if (Math.Abs(det) > 1e-30)
        {
            qy = (-wy * izz + iyz * wz) / det;
            qz = (iyy * wz - iyz * wy) / det;
        }
        // Shifting the pole to the shear centre adds a term linear in y and z to ω; after it, ∫ω·y
        // and ∫ω·z both vanish.
        var wp = Enumerable.Range(0, n).Select(i => wb[i] - qy * p[i].Y + qz * p[i].X).ToArray();
        // A sum of squares cannot be negative except by rounding, so the floor at 0 holds a tiny
        // negative result at zero.
        return Math.Max(0, Sai(i => wp[i], i => wp[i]));

        // ∫ f·g ds along the polyline, f and g linear on each segment, weighted by t
        double Sai(Func<int, double> f, Func<int, double> g)
        {
            var s = 0.0;
            for (int i = 0; i + 1 < n; i++)
            {
                var len = (p[i + 1] - p[i]).Length;
                // The exact integral of the product of two linear functions over a segment:
                // len/6·(2f₀g₀ + f₀g₁ + f₁g₀ + 2f₁g₁), each term weighted by the sheet's thickness
                // t.
                s += t * len / 6 * (2 * f(i) * g(i) + f(i) * g(i + 1) + f(i + 1) * g(i) + 2 * f(i + 1) * g(i + 1));
            }
            return s;
        }
    }

    /// <summary>
    /// A section's own outline as rings: the circle, the ellipse, the circular tube and the
    /// rectangle drawn directly, every other shape by its outline with its root radius (the
    /// shape's own, else the catalogue's). Null where the dimensions make no section.
    /// </summary>
    public static List<List<Vec2>>? RingsOf(SectionShape s, bool chords = false)
    {
        // A user's outline carries no width or depth of its own, so only the other shapes need
        // them positive.
        if (!(s.Width > 0 && s.Depth > 0) && s.Kind != "outline") return null;
        switch (s.Kind)
        {
            case "circle":
                return new List<List<Vec2>> { Circle(s.Width / 2, s.Width / 2) };
            case "ellipse":
                return new List<List<Vec2>> { Circle(s.Width / 2, s.Depth / 2) };
            case "CHS":
                if (!(s.Web > 0 && 2 * s.Web < s.Width)) return null;
                return new List<List<Vec2>> { Circle(s.Width / 2, s.Width / 2), Circle(s.Width / 2 - s.Web, s.Width / 2 - s.Web, true) };
            case "rectangle":
            {
                double hw = s.Width / 2, hd = s.Depth / 2;
                return new List<List<Vec2>> { new List<Vec2> { new(-hw, -hd), new(hw, -hd), new(hw, hd), new(-hw, hd) } };
            }
            default:
            {
                var root = s.Root ?? CatalogueOf(s.Designation)?.Root ?? 0.0;
                return Rings(s, root, chords);
            }
        }
    }

    // the property block about the origin of the rings given, the centroid's coordinates
    // carried along
    private static SectionProps About(List<List<Vec2>> rings, double area, double j, Vec2 centroid, string method, string? standard, string? family, double r)
    {
        var (_, _, _, yy, xx) = Integrals(rings);
        // extent for the section modulus — the lateral, the vertical
        var ez = rings.SelectMany(x => x).Max(p => Math.Abs(p.Y));
        var ey = rings.SelectMany(x => x).Max(p => Math.Abs(p.X));
        // the plastic modulus about each axis, by the bisection of the area
        return new SectionProps(area, xx, yy, xx / ey, yy / ez,
            Plastic(rings, area, alongY: false), Plastic(rings, area, alongY: true),
            j, centroid, method, standard, family, r);
    }

    private static double Product(IEnumerable<IReadOnlyList<Vec2>> rings)
    {
        var s = 0.0;
        foreach (var ring in rings)
            for (int k = 0; k < ring.Count; k++)
            {
                var (p, q) = (ring[k], ring[(k + 1) % ring.Count]);
                var cross = p.X * q.Y - q.X * p.Y;
                // The product of inertia ∫yz dA by the same edge sums; its divisor is 24.
                s += (p.X * q.Y + 2 * p.X * p.Y + 2 * q.X * q.Y + q.X * p.Y) * cross;
            }
        return s / 24;
    }

    /// <summary>
    /// The shape's outline as rings (the outside counter-clockwise, a hole clockwise), its inside
    /// corners rounded to the root radius r and its flange toes to the toe radius; null where the
    /// dimensions make no section.
    /// </summary>
    private static List<List<Vec2>>? Rings(SectionShape s, double r, bool chords = false)
    {
        double cx = s.Width / 2, cy = s.Depth / 2, web = s.Web, fl = s.Flange;

        List<Vec2> ring;
        var holes = new List<List<Vec2>>();
        // a tapered flange's slope (0 for parallel flanges)
        var slope = s.Slope is > 0 and < 0.5 ? s.Slope : 0;
        IReadOnlyList<IReadOnlyList<Vec2>>? outline;
        switch (s.Kind)
        {
            case "I":
            {
                var ht = cx / 2;                                // halfway out along the flange
                // A tapered flange is measured at the quarter width, halfway out along one flange;
                // it thickens towards the web and thins towards the toe by the slope times the
                // distance.
                var y1 = fl + slope * (ht - web / 2);           // a tapered flange: its thickness at the web
                var y2 = fl - slope * (cx - ht);                // and at the toe
                ring = new List<Vec2> { new(-cx, -cy), new(cx, -cy), new(cx, -cy + y2), new(web / 2, -cy + y1), new(web / 2, cy - y1),
                                          new(cx, cy - y2), new(cx, cy), new(-cx, cy), new(-cx, cy - y2), new(-web / 2, cy - y1), new(-web / 2, -cy + y1), new(-cx, -cy + y2) };
                break;
            }
            case "asymI":
            {
                // the web centred like an I's; the bottom flange by Width2 / Flange2,
                // the top by Width / Flange
                double aw1 = (s.Width2 > 0 ? s.Width2 : s.Width) / 2, ft1 = s.Flange2 > 0 ? s.Flange2 : fl;
                if (!(web > 0 && fl > 0 && ft1 > 0 && fl + ft1 < s.Depth)) return null;
                ring = new List<Vec2> { new(-aw1, -cy), new(aw1, -cy), new(aw1, -cy + ft1), new(web / 2, -cy + ft1), new(web / 2, cy - fl),
                                          new(cx, cy - fl), new(cx, cy), new(-cx, cy), new(-cx, cy - fl), new(-web / 2, cy - fl), new(-web / 2, -cy + ft1), new(-aw1, -cy + ft1) };
                break;
            }
            case "U":
            {
                // The flange's nominal thickness is taken halfway across the whole width, or at
                // the web's face when the web is wider.
                var x1 = -cx + Math.Max(s.Width / 2, web);      // where the flange is nominal
                var y1 = fl + slope * (x1 - (-cx + web));       // a tapered flange: its thickness at the web
                var y2 = fl - slope * (cx - x1);                // and at the toe
                ring = new List<Vec2> { new(-cx, -cy), new(cx, -cy), new(cx, -cy + y2), new(-cx + web, -cy + y1), new(-cx + web, cy - y1), new(cx, cy - y2),
                                          new(cx, cy), new(-cx, cy) };
                break;
            }
            case "outline":
                // a user's outline: its rings of three points or more
                outline = s.Rings;
                if (outline is null || outline.Count <= 0) return null;
                return outline.Where(x => x.Count >= 3).Select(x => x.ToList()).ToList();
            case "T":
            {
                ring = new List<Vec2> { new(-web / 2, -cy), new(web / 2, -cy), new(web / 2, cy - fl), new(cx, cy - fl), new(cx, cy),
                                          new(-cx, cy), new(-cx, cy - fl), new(-web / 2, cy - fl) };
                break;
            }
            case "L":
            {
                ring = new List<Vec2> { new(-cx, -cy), new(cx, -cy), new(cx, -cy + fl), new(-cx + web, -cy + fl), new(-cx + web, cy), new(-cx, cy) };
                break;
            }

            // a rectangular hollow section (EN 10210-1 / EN 10219-1): the outer and the
            // inner faces
            case "RHS":
            {
                double t = web;
                if (!(t > 0) || !(t < cx) || !(t < cy)) return null;
                ring = new List<Vec2> { new(-cx, -cy), new(cx, -cy), new(cx, cy), new(-cx, cy) };
                var hole = new List<Vec2> { new(-cx + t, -cy + t), new(-cx + t, cy - t), new(cx - t, cy - t), new(cx - t, -cy + t) };
                // with a radius, the outside's corners rounded by r, the inside's by the toe
                // radius or else r − t
                if (r > 0) { ring = Round(ring, (_, _) => r, chords); hole = Round(hole, (_, _) => s.Toe ?? Math.Max(r - t, 0), chords); }
                return new List<List<Vec2>> { ring, hole };
            }
            case "SIGMA" or "C" or "Z":
            {
                // the sheet about its centreline, the web thickness wide
                var ctl = Centreline(s);
                if (ctl.Count < 2 || !(web > 0)) return null;
                return new List<List<Vec2>> { EnsureCcw(Sheet(ctl, web)) };
            }
            default:
                return null;
        }

        if (s.Kind is "I" or "U" or "T" or "L") { if (!(web > 0 && fl > 0)) return null; }

        // The ring must be counter-clockwise before rounding, so the sign of each turn tells an
        // inside corner from an outside one.
        ring = EnsureCcw(ring);                             // the positive-sign convention, CCW order
        // the root fillets (radius r) at the inside corners, the toe radius r2 at the flange toes
        var toes = s.Kind switch
        {
            "I" or "asymI" => new[] { 2, 5, 8, 11 },
            "U" => new[] { 2, 5 },
            "T" => new[] { 3, 6 },
            "L" => new[] { 2, 4 },
            _ => Array.Empty<int>()
        };
        // Without a toe radius of its own an angle's toes take half the root radius; other shapes
        // keep sharp toes.
        double r2 = s.Toe ?? (s.Kind == "L" ? r / 2 : 0.0);
        // A negative turn is an inside corner, in the counter-clockwise ring, and takes the root
        // radius; the listed toe corners take the toe radius, the rest stay sharp.
        if (r > 0 || r2 > 0) ring = Round(ring, (i, turn) => turn < 0 ? r : toes.Contains(i) ? r2 : 0, chords);

        var rings = new List<List<Vec2>> { ring };
        rings.AddRange(holes);
        return rings;
    }

    /// <summary>
    /// An outline's corners rounded to the radius radiusFor names for the corner's turn
    /// (its sign and size): an arc between the tangent points on the adjoining runs, 16
    /// segments per right angle.
    /// </summary>
    private static List<Vec2> Round(List<Vec2> ring, Func<double, double> radiusFor) =>
        Round(ring, (_, turn) => radiusFor(turn));

    /// <summary>
    /// The same, the radius by the corner's position too; with chords, the arc's segment count
    /// by <see cref="Chords.Count"/>.
    /// </summary>
    private static List<Vec2> Round(List<Vec2> ring, Func<int, double, double> radiusFor, bool chords = false)
    {
        var s = new List<Vec2>();
        int n = ring.Count;
        var radii = Enumerable.Range(0, n).Select(i => radiusFor(i, Turn(i))).ToArray();
        for (int i = 0; i < n; i++)
        {
            var prev = ring[(i - 1 + n) % n];
            var p = ring[i];
            var next = ring[(i + 1) % n];
            var lead = (p - prev).Normalized();             // the unit direction in
            var toCenter = lead;                            // reuse
            var r = radii[i];
            // The tangent length from the corner to where the arc starts: r·tan(θ/2) for a turn θ;
            // a right angle at r = 10 gives 10.
            var t = r * Math.Tan(Math.Abs(Turn(i)) / 2);    // the tangent length

            // the fillet must fit its adjoining runs, half of a run whose other corner is rounded too
            var keep = Math.Min((p - prev).Length * (radii[(i - 1 + n) % n] > 0 ? 0.5 : 1),
                                (next - p).Length * (radii[(i + 1) % n] > 0 ? 0.5 : 1));
            if (r <= 0 || Math.Abs(Turn(i)) < 1e-9 || t > keep + 1e-12) { s.Add(p); continue; }
            var a0 = p - toCenter * t;                    // runs from here
            var sign = Math.Sign(Turn(i));
            // The arc's centre lies a radius off the incoming run, to the left for a left turn and
            // to the right for a right one.
            var c = a0 + toCenter.Perp * (sign * r);
            var s0 = Math.Atan2(a0.Y - c.Y, a0.X - c.X);
            int steps = chords
                ? Chords.Count(r, Turn(i), 2, 15 * Math.PI / 180)
                : Math.Max(2, (int)Math.Ceiling(Math.Abs(Turn(i)) / (Math.PI / 2) * 16));
            for (int k = 0; k <= steps; k++)
            {
                var ang = s0 + Turn(i) * k / steps;
                s.Add(new Vec2(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang)));
            }
        }
        return s;

        double Turn(int j)
        {
            var a = (ring[j] - ring[(j - 1 + n) % n]).Normalized();
            var b = (ring[(j + 1) % n] - ring[j]).Normalized();
            return Math.Atan2(Vec2.Cross(a, b), Vec2.Dot(a, b));
        }
    }

    /// <summary>
    /// A C / sigma / Z section's centreline: the sheet's mid-thickness polyline through its
    /// lips (where they are longer than half the thickness), flanges and web, with a sigma's
    /// web folded in. Coordinates about the section's centre.
    /// </summary>
    private static List<Vec2> Centreline(SectionShape s)
    {
        double hw = s.Web / 2;                                 // half the sheet's thickness
        double ht = s.Width / 2 - hw;                         // the web's and the lips' centrelines, off the centre
        double hf = s.Depth / 2 - hw;                         // the flanges' centrelines, off the centre
        // a lip's end, where the lip is longer than half the thickness; the flanges run to the
        // lips' centreline then, to the full half-width otherwise
        double? lipEnd = s.Lip > hw ? s.Depth / 2 - s.Lip : null;
        double flangeEnd = lipEnd is null ? s.Width / 2 : ht;
        var ring = new List<Vec2>();
        switch (s.Kind)
        {
            case "C":
            case "SIGMA":
            {
                if (lipEnd is { } gc) ring.Add(new Vec2(ht, -gc)); // the bottom lip's end
                ring.AddRange(new[] { new Vec2(flangeEnd, -hf), new Vec2(-ht, -hf) });
                if (s.Kind == "SIGMA")                          // the web folded in
                {
                    // The sigma's web is folded in by a quarter of the width, between a quarter of
                    // the depth above and below the centre.
                    double lip = s.Width / 4;
                    ring.AddRange(new[] { new Vec2(-ht, -s.Depth / 4 - lip / 2), new Vec2(-ht + lip, -s.Depth / 4 + lip / 2),
                                          new Vec2(-ht + lip, s.Depth / 4 - lip / 2), new Vec2(-ht, s.Depth / 4 + lip / 2) });
                }
                ring.AddRange(new[] { new Vec2(-ht, hf), new Vec2(flangeEnd, hf) });
                if (lipEnd is { })
                    ring.Add(new Vec2(ht, lipEnd.Value)); // the top lip's end
                break;
            }
            case "Z":
            {
                // the web on the centre line, the flanges to either side
                if (lipEnd is { } gz) ring.Add(new Vec2(-ht, -gz)); // the bottom lip's end
                ring.AddRange(new[] { new Vec2(-flangeEnd, -hf), new Vec2(0, -hf), new Vec2(0, hf), new Vec2(flangeEnd, hf) });
                if (lipEnd is { })
                    ring.Add(new Vec2(ht, lipEnd.Value)); // the top lip's end
                break;
            }
        }
        return ring;
    }

    /// <summary>
    /// A sheet of thickness t about its centreline polyline: the two faces offset t/2 to either
    /// side, mitred at the corners, joined into one ring.
    /// </summary>
    private static List<Vec2> Sheet(IReadOnlyList<Vec2> line, double t)
    {
        List<Vec2> Side(double off)
        {
            var c = new List<Vec2>();
            for (int i = 0; i < line.Count; i++)
            {
                // a mitred joint between the sheet's two faces: the centreline's interior
                // corners offset along their mitred normal, the ends perpendicular
                var dirIn = i > 0 ? (line[i] - line[i - 1]).Normalized() : (line[1] - line[0]).Normalized();
                var dirOut = i < line.Count - 1 ? (line[i + 1] - line[i]).Normalized() : dirIn;
                var n = (dirIn.Perp + dirOut.Perp).Normalized();
                // Dividing by the cosine between the mitred normal and the segment's own normal
                // keeps the faces t/2 off both runs; the 1e-6 floor bounds the spike at a near
                // reversal.
                c.Add(line[i] + n * (off / Math.Max(Vec2.Dot(n, dirIn.Perp), 1e-6)));
            }
            return c;
        }
        var back = Side(-t / 2);
        // The far face is reversed so the two faces join into one closed ring round the sheet.
        back.Reverse();
        var ring = Side(t / 2);
        ring.AddRange(back);
        return ring;
    }

    private static List<Vec2> EnsureCcw(List<Vec2> ring) =>
        Polygon2.SignedArea(ring) < 0 ? ((IEnumerable<Vec2>)ring).Reverse().ToList() : ring;

    /// <summary>The integrals of 1, y, z, y² and z² over the region — the Green theorem sums.</summary>
    private static (double A, double Smr, double Spr, double I, double J) Integrals(IEnumerable<IReadOnlyList<Vec2>> rings)
    {
        double a = 0, smr = 0, spr = 0, iy = 0, iz = 0;
        foreach (var ring in rings)
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                var cross = p.X * q.Y - q.X * p.Y;
                a += cross;
                smr += (p.Y + q.Y) * cross;
                spr += (p.X + q.X) * cross;
                // The Green theorem sums: each edge adds its cross product times a polynomial in
                // its ends; a clockwise hole gives negative cross products and so subtracts its
                // own area and moments.
                iy += (p.Y * p.Y + p.Y * q.Y + q.Y * q.Y) * cross;
                iz += (p.X * p.X + p.X * q.X + q.X * q.X) * cross;
            }
        // The divisors turn the sums into the integrals: the area over 2, the first moments over
        // 6, the second moments over 12.
        return (a / 2, smr / 6, spr / 6, iy / 12, iz / 12);
    }

    /// <summary>
    /// The plastic modulus about one of the axes: the plane that splits the area in two
    /// halves, found by bisection, and the first moments of both halves about it — the plane
    /// level in y when `alongY`, level in z otherwise.
    /// </summary>
    private static double Plastic(List<List<Vec2>> rings, double area, bool alongY)
    {
        // With alongY the plane is level in y and gives the modulus about the section's horizontal
        // axis; otherwise it is level in x.
        double C(Vec2 p) => alongY ? p.Y : p.X;
        var cs = rings.SelectMany(x => x).Select(C).ToList();
        double lo = cs.Min(), hi = cs.Max();
        // bisect the plane between the outline's extremes (80 halvings out to the floats' edge)
        for (int k = 0; k < 80; k++)
        {
            double d = (lo + hi) / 2;
            // The area above the level d grows as d falls, so the level moves towards the half
            // that holds too little: after 80 halvings the bracket is narrower than any double can
            // tell apart.
            if (Above(d).A < area / 2) lo = d; else hi = d;
        }
        double d0 = (lo + hi) / 2;
        var (_, smr, spr, _, _) = Integrals(rings);
        // the area and the first moment on the clipped side of the plane
        var (aa, saa) = Above(d0);
        // ... by the integrals of the clipped rings
        (double A, double S) Above(double c)
        {
            var a = 0.0;
            var sa = 0.0;
            foreach (var ring in rings)
            {
                var clipped = Clip(ring, C, c);
                if (clipped.Count < 3) continue;
                var (ai, smri, spri, _, _) = Integrals(new[] { clipped });
                a += ai;
                sa += alongY ? smri : spri;
            }
            return (a, sa);
        }
        var sb = alongY ? smr : spr;
        var an = area - aa;
        var sn = sb - saa;
        // The first moment of each half about the equal-area plane, added with the sign that makes
        // both positive: the lower side's S − d0·A, then the upper side's d0·A − S.
        return sn - d0 * an - (saa - d0 * aa);
    }

    /// <summary>The part of a ring on one side of the level c of the coordinate, by Polygon2.ClipHalf.</summary>
    private static List<Vec2> Clip(IReadOnlyList<Vec2> ring, Func<Vec2, double> coord, double c) =>
        Polygon2.ClipHalf(ring, p => c - coord(p), 0);

    /// <summary>
    /// The torsion constant J — the shape's closed formula where it has one (the rolled I with
    /// its root radius, the rectangular hollow section by EN 10210-2), the thin-walled sum
    /// Σ b·t³/3 for the other open sections, 0 for a user's outline.
    /// </summary>
    private static (double J, string Method) Torsion(SectionShape s, double r)
    {
        double b = s.Width, d = s.Depth, t = s.Web, tf = s.Flange;
        switch (s.Kind)
        {
            case "I":
            {
                // the rolled-I formula: It = 2/3·(b − 0.63·tf)·tf³ + 1/3·(h − 2tf)·tw³ + 2·α·D⁴,
                // D the diameter of the circle inscribed at the root
                var a = ((r + t / 2) * (r + t / 2) + (r + tf) * (r + tf) - r * r) / (2 * r + tf);
                // The factor α on that circle, from the web and flange thicknesses and the radius;
                // at r = 0 it reduces to 0.145·tw/tf.
                var u = t / tf * (0.145 + 0.1 * r / tf);
                return (2.0 / 3 * (b - 0.63 * tf) * Math.Pow(tf, 3) + 1.0 / 3 * (d - 2 * tf) * Math.Pow(t, 3) + 2 * u * Math.Pow(a, 4),
                    "rolled I formula It = 2/3·(b − 0.63·tf)·tf³ + 1/3·(h − 2tf)·tw³ + 2·α·D⁴ (with its root radius)");
            }
            case "RHS":
            {
                // the rectangular hollow section's formula — EN 10210-2 Annex B
                double tc = t;
                // The centreline's corner radius is the mean of the outer radius r and the inner r
                // − t, the inner held at 0 or more; with r = 10 and t = 4 that is (10 + 6)/2 = 8.
                double rk = r > 0 ? (r + Math.Max(r - tc, 0)) / 2 : 0;       // the centreline's corner radius
                // The centreline box (b − t)·(d − t) less the four square corners cut back to
                // arcs, each rk² less a quarter circle: together rk²·(4 − π).
                double ah = (b - tc) * (d - tc) - rk * rk * (4 - Math.PI);      // the area the centreline encloses
                double u = 2 * (b - tc + (d - tc)) - 2 * rk * (4 - Math.PI);   // and its length
                // K is the closed cell's shear-flow term 2·Ah·t/u; It then adds the open-wall part
                // t³·u/3 to 2·K·Ah.
                double k = 2 * ah * tc / u;
                double it = tc * tc * tc * u / 3 + 2 * k * ah;
                return (it, "EN 10210-2 Annex B, It = t³·h/3 + 2·K·Ah");
            }
            case "U":
            {
                // the flanges' and the web's t³-terms, the fillets left out
                return (2.0 / 3 * (b - t / 2) * Math.Pow(tf, 3) + 1.0 / 3 * (d - tf) * Math.Pow(t, 3),
                        "thin-walled open section Σ b·t³/3 (fillets left out)");
            }
            case "asymI":
            {
                double bb = s.Width2 > 0 ? s.Width2 : b, tf1 = s.Flange2 > 0 ? s.Flange2 : tf, h = d - (tf + tf1) / 2;
                return ((b * Math.Pow(tf, 3) + bb * Math.Pow(tf1, 3) + h * Math.Pow(t, 3)) / 3,
                        "thin-walled open section Σ b·t³/3 (fillets left out)");
            }
            case "outline":
                return (0, ""); // a user's own outline: worked out by the caller
            case "T":
                return (1.0 / 3 * b * Math.Pow(tf, 3) + 1.0 / 3 * (d - tf / 2) * Math.Pow(t, 3),
                        "thin-walled open section Σ b·t³/3 (fillets left out)");
            case "L":
                return (1.0 / 3 * (b - t / 2) * Math.Pow(tf, 3) + 1.0 / 3 * (d - tf / 2) * Math.Pow(t, 3),
                        "thin-walled open section Σ b·t³/3 (fillets left out)");
            default:
            {
                // the thin-walled open sheets (C, Sigma, Z): the walls summed along the
                // centreline
                var line = Centreline(s);
                double len = 0;
                for (int i = 1; i < line.Count; i++) len += (line[i] - line[i - 1]).Length;
                return (len * Math.Pow(t, 3) / 3, "thin-walled open section L·t³/3 along the sheet's centreline");
            }
        }
    }

    /// <summary>
    /// An ellipse of semi-axes a along x and c along y (a circle where they are equal) as a
    /// polygon of the point count <see cref="Chords.Circle"/> gives for the larger; a hole's
    /// ring runs clockwise.
    /// </summary>
    internal static List<Vec2> Circle(double a, double c, bool hole = false)
    {
        int n = Chords.Circle(Math.Max(a, c));
        var out_ = Enumerable.Range(0, n)
            .Select(k => new Vec2(a * Math.Cos(2 * Math.PI * k / n), c * Math.Sin(2 * Math.PI * k / n))).ToList();
        // The hole runs the other way, so the Green sums subtract it.
        if (hole) out_.Reverse(); // a hole's ring runs clockwise, the outside's counter-clockwise
        return out_;
    }
}
