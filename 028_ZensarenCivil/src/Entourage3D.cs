/*
 * Builds the 3D parts and detailed plan marks of the built-in entourage templates in the local
 * frame of Frame: x runs across a body or along a car, y is depth, z is height above the frame's
 * ground point, and every point reaches world space through f.P, f.D or f.Q. Limb, Torso and
 * Ellipsoid each build a list of point rings that Lofts.Rings joins into one solid, while Box and
 * Across extrude planar outlines with Prism.Extrude. Car and Person pass each solid to the
 * caller's add callback under a part name and colour, and append their detailed marks to the
 * shared plan list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public static partial class Entourage
{
    /// <summary>Un membre : des nœuds <c>[x, z, rayon]</c> dans le plan de face,
    /// chacun entouré d'un anneau perpendiculaire au membre, puis lissés.</summary>
    static Solid? Limb(Frame f, double k, double[] nodes, int sides = 6)
    {
        // Nodes come in triples, so an incomplete trailing triple is dropped by the integer
        // division, and at least two nodes are needed to loft between rings.
        var n = nodes.Length / 3;
        if (n < 2) return null;
        // Node positions lie in the local x–z plane with y at 0 and are multiplied by k, so the
        // template coordinates follow the requested height.
        var pts = Enumerable.Range(0, n)
            .Select(i => new Vec3(nodes[i * 3] * k, 0, nodes[i * 3 + 1] * k)).ToArray();
        var rings = new List<IReadOnlyList<Vec3>>();
        for (var i = 0; i < n; i++)
        {
            // Each ring's direction is the difference between its neighbours, clamped at the ends:
            // the first ring uses node 1 minus node 0, the last uses the final segment, and inner
            // rings follow both adjacent segments so bent joints do not pinch.
            var dir = (pts[Math.Min(n - 1, i + 1)] - pts[Math.Max(0, i - 1)]).Normalized();
            // Coincident neighbouring nodes give a zero direction; falling back to straight down
            // keeps the cross product below from collapsing.
            if (dir == Vec3.Zero) dir = -Vec3.UnitZ;
            var depth = new Vec3(0, 1, 0);
            // Since every node has y = 0, the direction lies in the x–z plane and is perpendicular
            // to local y, so across and depth span a ring plane square to the limb.
            var across = Vec3.Cross(dir, depth).Normalized();
            // The radius has a floor of 4 mm after scaling, so a zero or negative radius in a
            // table still yields a ring with area.
            var r = Math.Max(0.004, nodes[i * 3 + 2] * k);
            rings.Add([.. Enumerable.Range(0, sides).Select(j =>
            {
                var a = 2 * Math.PI * j / sides;
                var p = pts[i] + across * (r * Math.Cos(a)) + depth * (r * Math.Sin(a));
                return f.P(p.X, p.Y, p.Z);
            })]);
        }
        return Lofts.Rings(rings, "limb");
    }

    /// <summary>Un torse : des paires <c>[demi-largeur, hauteur]</c>, chacune un
    /// anneau elliptique dont l'épaisseur est <paramref name="depth"/> fois la
    /// largeur.</summary>
    static Solid? Torso(Frame f, double k, double[] side, double depth = 0.62, double y = 0,
        int sides = 10)
    {
        var rings = new List<IReadOnlyList<Vec3>>();
        // Values are read in pairs, so an odd trailing value is ignored; each pair is one ring,
        // and the tables in Person list them from the top down.
        for (var i = 0; i + 1 < side.Length; i += 2)
        {
            // Both half-axes have a floor of 0.012 before scaling: for the woman's first pair
            // (.012, .845) with depth .70, the depth would be .0084 and is raised to .012, so the
            // top ring is a small circle closing the torso at the neck.
            var hw = Math.Max(0.012, side[i]) * k;
            var hd = Math.Max(0.012, side[i] * depth) * k;
            var z = side[i + 1] * k;
            rings.Add([.. Enumerable.Range(0, sides).Select(j =>
            {
                var a = 2 * Math.PI * j / sides;
                // The y argument moves the ellipse centre in depth; Head uses it to put the
                // long-hair block behind the head.
                return f.P(hw * Math.Cos(a), y * k + hd * Math.Sin(a), z);
            })]);
        }
        return Lofts.Rings(rings, "torso");
    }

    /// <summary>Un ellipsoïde (la tête, les cheveux) en bandes horizontales.</summary>
    static Solid? Ellipsoid(Frame f, double k, double u, double y, double v, double ru,
        double rd, double rv, int sides = 10, int bands = 7)
    {
        var rings = new List<IReadOnlyList<Vec3>>();
        for (var band = 0; band <= bands; band++)
        {
            // The polar angle runs from 0.04π to 0.96π instead of 0 to π, so no band shrinks to a
            // single point at the poles; the default 7 bands give 8 rings, 0.92π/7 apart.
            var t = Math.PI * (0.04 + 0.92 * band / bands);
            var s = Math.Sin(t);
            // Band 0 has cos t near 1 and sits near v − rv at the bottom; the last band sits near
            // v + rv at the top.
            var z = (v - rv * Math.Cos(t)) * k;
            rings.Add([.. Enumerable.Range(0, sides).Select(j =>
            {
                var a = 2 * Math.PI * j / sides;
                // Ring radii shrink with sin t, while u and y move the centre across and in depth;
                // all of these are multiplied by k here, whereas callers of Box pass values
                // already multiplied by k.
                return f.P((u + ru * s * Math.Cos(a)) * k, (y + rd * s * Math.Sin(a)) * k, z);
            })]);
        }
        return Lofts.Rings(rings, "head");
    }

    /// <summary>Une boîte centrée en (<paramref name="x"/>, <paramref name="y"/>,
    /// <paramref name="z"/>) du repère local.</summary>
    static Solid? Box(Frame f, double x, double y, double z, double sx, double sy, double sz)
        => Prism.Extrude(
        [
            f.P(x - sx / 2, y - sy / 2, z - sz / 2),
            f.P(x + sx / 2, y - sy / 2, z - sz / 2),
            f.P(x + sx / 2, y + sy / 2, z - sz / 2),
            f.P(x - sx / 2, y + sy / 2, z - sz / 2)
        ], null, f.D(0, 0, sz), "box");

    /// <summary>Une ellipse au sol, en <paramref name="n"/> points.</summary>
    static List<Vec2> Ellipse(Frame f, double x, double y, double rx, double ry, int n)
        => Enumerable.Range(0, n).Select(i =>
        {
            // Points are evenly spaced by angle around (x, y) and returned as ground points
            // through f.Q.
            var a = 2 * Math.PI * i / n;
            return f.Q(x + rx * Math.Cos(a), y + ry * Math.Sin(a));
        }).ToList();

    /// <summary>Le profil (x, z) coupé sous ou sur la hauteur <paramref name="level"/>.</summary>
    static List<(double X, double Z)> Clip(IReadOnlyList<(double X, double Z)> poly, double level,
        bool below)
        => Polygon2.ClipHalf(poly,
            p => below ? level - p.Z : p.Z - level,
            (a, b, t) => (a.X + (b.X - a.X) * t, level), 0);

    /// <summary>Un profil (x, z) extrudé en travers, sur <paramref name="width"/>.</summary>
    static Solid? Across(Frame f, IReadOnlyList<(double X, double Z)> profile, double width,
        string tag)
    {
        // A profile clipped entirely away comes back with fewer than three points; Across then
        // returns null, which add ignores.
        if (profile.Count < 3) return null;
        // The profile is placed at y = −width/2 and extruded by width along local y, so each slab
        // is centred on the car's long axis.
        return Prism.Extrude([.. profile.Select(p => f.P(p.X, -width / 2, p.Z))], null,
            f.D(0, width, 0), tag);
    }

    /// <summary>Une voiture : caisse, vitrage et toit extrudés d'un profil latéral,
    /// quatre roues, les feux, et les repères <c>detailed</c> du plan (caisse,
    /// pare-brise, toit).</summary>
    static Entourage2d.CarShape Car(Frame f, Kind kind, double height, string body,
        Action<string, string, Solid?> add, List<PlanItem> plan)
    {
        // Only the "suv" key selects the taller profile and its constants; any other key uses the
        // car's.
        var suv = kind.Key == "suv";
        // Profil latéral (x, z) du gabarit, nez vers +x.
        double[] raw = suv
            ? [-1.5, .2, 1.5, .2, 1.55, .55, 1.35, .68, .95, .72, .62, 1, -1.45, 1, -1.55, .7]
            : [-1.55, .18, 1.55, .18, 1.6, .42, 1.45, .55, .75, .6, .35, .95, -.75, .95, -1.15, .62, -1.58, .55];
        // minX and maxX are the x extremes of each raw profile and roofZ its top, the reference
        // points for the scaling below.
        var minX = suv ? -1.55 : -1.58;
        var maxX = suv ? 1.55 : 1.6;
        var roofZ = suv ? 1.0 : .95;
        var beltZ = suv ? .72 : .6;
        // scale puts the roof exactly at the requested height: for the car at its template 1.45 m,
        // scale = 1.45 / 0.95 ≈ 1.526.
        var scale = height / roofZ;
        // The raw span is stretched to kind.Length, then by the same ratio as the height: for the
        // car at 1.45 m, sx = 4.6 / 3.18 ≈ 1.447, and a car set to 2.9 m would be twice as long
        // and twice as wide.
        var sx = kind.Length / (maxX - minX) * (height / kind.Height);
        var width = kind.Width * (height / kind.Height);
        // cx centres the profile on the origin, 0.01 for the car and 0 for the SUV, so the
        // insertion point falls midway between the bumpers.
        var cx = (minX + maxX) / 2;
        var profile = Enumerable.Range(0, raw.Length / 2)
            .Select(i => (X: (raw[i * 2] - cx) * sx, Z: raw[i * 2 + 1] * scale)).ToList();

        // The side profile is cut at the belt line: the lower piece becomes the full-width body
        // and the upper piece is kept as the cabin.
        add("body", body, Across(f, Clip(profile, beltZ * scale, true), width, "body"));
        var cabin = Clip(profile, beltZ * scale, false);
        // The cabin is cut again just below the roof: the band underneath becomes glass at 84% of
        // the width, and the cap above becomes the roof at 88%, filed under "body" so it joins the
        // body part.
        add("glass", Glass, Across(f, Clip(cabin, (roofZ - .05) * scale, true), width * .84, "glass"));
        add("body", body, Across(f, Clip(cabin, (roofZ - .05) * scale, false), width * .88, "roof"));

        // Wheel radius and axle position use the same vertical and horizontal scales as the
        // profile, so wheels stay in proportion when the height changes.
        var wr = (suv ? .24 : .21) * scale;
        var axle = (suv ? .95 : 1) * sx;
        foreach (var x in new[] { -axle, axle })
        {
            foreach (var side in new[] { -1, 1 })
            {
                // Each tyre is lofted between a ring 1 cm outside the body side and one 22 cm
                // inside it; the rim is a thin disc at 55% of the radius at the outer face.
                var outer = side * (width / 2 + .01);
                var inner = side * (width / 2 - .22);
                add("tyres", Tyre, Lofts.Rings([Wheel(x, outer, wr), Wheel(x, inner, wr)], "tyre"));
                add("rims", Rim, Lofts.Rings(
                    [Wheel(x, outer + side * .005, wr * .55), Wheel(x, outer - side * .02, wr * .55)], "rim"));
            }
        }

        // front and back are the profile's extremes after centring and stretching, reused for the
        // lights, the plan outline and CarShape.
        var front = (maxX - cx) * sx;
        var back = (minX - cx) * sx;
        foreach (var side in new[] { -1, 1 })
        {
            // Front lights are pale and rear lights red, each box inset from the side and placed
            // near half of the template roof height.
            add("lights", "#f2e6b0", Box(f, front - .05, side * (width / 2 - .3), .47 * scale, .12, .3, .07 * scale));
            add("lights", "#b03028", Box(f, back + .04, side * (width / 2 - .25), .48 * scale, .1, .25, .07 * scale));
        }

        var half = width / 2;
        // The corner cut is at most 0.3 and at most 35% of the half width: the car's half width of
        // 0.9 gives 0.315, which is capped at 0.3.
        var chamfer = Math.Min(.3, half * .35);
        plan.Add(new PlanItem("symbol", true, new[]
        {
            f.Q(back + chamfer, -half), f.Q(front - chamfer, -half), f.Q(front, -half + chamfer),
            f.Q(front, half - chamfer), f.Q(front - chamfer, half), f.Q(back + chamfer, half),
            f.Q(back, half - chamfer), f.Q(back, -half + chamfer)
        }, 0, 2, null, "detailed"));

        (double From, double To) windscreen = cabin.Count >= 3
            ? (cabin.Min(p => p.X), cabin.Max(p => p.X))
            : (back * .5, front * .3);
        // The windscreen mark spans the cabin's x range, or half of back to 0.3 of front when the
        // cabin clip is empty, at the glass width and narrowing to 92% at its front end.
        var hw = half * .84;
        plan.Add(new PlanItem("symbol", true, new[]
        {
            f.Q(windscreen.From, -hw), f.Q(windscreen.To, -hw * .92),
            f.Q(windscreen.To, hw * .92), f.Q(windscreen.From, hw)
        }, 0, 2, null, "detailed"));

        // The roof clip is recomputed as for the roof solid, and its mark is skipped when that
        // clip is empty.
        var roof = Clip(cabin, (roofZ - .05) * scale, false);
        if (roof.Count >= 3)
        {
            var roofBack = roof.Min(p => p.X);
            var roofFront = roof.Max(p => p.X);
            plan.Add(new PlanItem("symbol", true, new[]
            {
                f.Q(roofBack, -hw * .9), f.Q(roofFront, -hw * .9),
                f.Q(roofFront, hw * .9), f.Q(roofBack, hw * .9)
            }, 0, 2, null, "detailed"));
        }

        // CarShape carries the extents, the profile, its lowest z, the belt line, the height, the
        // wheel radius, the axle offset and the windscreen's front edge, which Entourage2d reads
        // for the plan symbol and silhouettes.
        return new Entourage2d.CarShape(back, front, half, profile, profile.Min(p => p.Z),
            beltZ * scale, height, wr, axle, windscreen.To);

        // Un anneau de roue de 14 points, dans le plan vertical de l'essieu.
        IReadOnlyList<Vec3> Wheel(double x, double y, double r)
            => [.. Enumerable.Range(0, 14).Select(j =>
            {
                // The half-step offset puts vertices at the lowest and highest points (j = 10 and
                // j = 3), so a tyre centred at height wr touches z = 0 exactly.
                var a = 2 * Math.PI * (j + .5) / 14;
                return f.P(x + r * Math.Cos(a), y, wr + r * Math.Sin(a));
            })];
    }

    /// <summary>Un habitant en <em>parties</em>, <b>posé debout sur ses pieds</b> (<c>z
    /// 0</c> au sol) : jambes, chaussures, torse, bras, cou et tête, selon son
    /// genre (<c>woman</c>, <c>child</c>, <c>phone</c>, sinon l'homme qui marche), puis
    /// ses repères <c>detailed</c> au plan.</summary>
    static void Person(Frame f, string kind, double height, string top, string skin,
        Action<string, string, Solid?> add, List<PlanItem> plan)
    {
        // Les cotes sont celles d'un gabarit de 0,993 (sommet de la tête) :
        // k les ramène à la hauteur voulue.
        double k = height / 0.993;
        // With the man's 1.78 m, k ≈ 1.793, so a node at template z .5 sits about 0.90 m above the
        // ground; hair and nu are defaults that each branch may override.
        string hair = "#2b2018";

        // Couleur du bas (pantalon).
        string nu = "#2e3440";

        // Demi-largeur et demi-épaisseur des épaules, pour l'empreinte au sol.
        double halfWidth, halfDepth;

        // Only "woman", "child" and "phone" have their own shapes; "man" and any other key take
        // the default branch, and every branch must set halfWidth and halfDepth for the plan
        // footprint.
        switch (kind)
        {
            case "woman":
                hair = "#5a3a22";
                add("skin", skin, Limb(f, k, [
                    .045, .500, .046,
                    .060, .390, .040,
                    .072, .290, .028,
                    .082, .200, .029,
                    .092, .100, .017
                ]));
                // This shoe is raised by 0.05 template units to meet its leg, whose last node ends
                // at z .100 rather than near the ground.
                Shoe(.094, .05);
                add("skin", skin, Limb(f, k, [
                    -.040, .500, .047,
                    -.042, .390, .041,
                    -.040, .285, .029,
                    -.042, .190, .030,
                    -.040, .045, .018
                ]));
                Shoe(-.04);
                add("skin", skin, Limb(f, k, [
                    .100, .790, .030,
                    .118, .700, .026,
                    .122, .625, .020,
                    .112, .560, .021,
                    .098, .500, .015,
                    .094, .465, .019,
                    .090, .440, .012
                ]));
                add("skin", skin, Limb(f, k, [
                    -.100, .790, .030,
                    -.122, .700, .026,
                    -.135, .625, .020,
                    -.148, .560, .021,
                    -.158, .500, .015,
                    -.162, .465, .019,
                    -.163, .440, .012
                ]));
                // The woman's top reaches down to z .31, below the legs' first node at .50, so it
                // covers the thighs; its depth factor .70 is larger than the .60 to .64 of the
                // other figures.
                add("top", top, Torso(f, k, [
                    .012, .845,
                    .030, .843,
                    .098, .820,
                    .116, .792,
                    .112, .750,
                    .100, .700,
                    .078, .620,
                    .098, .530,
                    .120, .400,
                    .135, .310
                ], .70, 0, 10));
                add("skin", skin, Limb(f, k, [
                    0, .885, .019,
                    0, .835, .021
                ]));
                Head(.930, .045, .062, true); // cheveux longs sur les épaules
                halfWidth = .116;
                halfDepth = .07;
                break;
            case "child":
                hair = "#7a5230";
                nu = "#3a5a8a"; // T-shirt + blue jean
                add("skin", skin, Limb(f, k, [
                    -.055, .440, .055,
                    -.058, .330, .046,
                    -.060, .220, .036,
                    -.060, .130, .038,
                    -.060, .050, .026
                ])); // cuisse-mollet-cheville
                add("skin", skin, Limb(f, k, [
                    .055, .440, .055,
                    .062, .330, .046,
                    .070, .220, .036,
                    .074, .130, .038,
                    .078, .050, .026
                ]));
                Shoe(-.06);
                Shoe(.078);
                add("bottom", nu, Torso(f, k, [
                    .110, .530,
                    .118, .420,
                    .122, .320
                ], .60, 0, 10)); // jean au bassin
                add("skin", skin, Limb(f, k, [
                    .110, .690, .038,
                    .130, .600, .033,
                    .138, .520, .027,
                    .140, .450, .026,
                    .141, .400, .019,
                    .144, .360, .024,
                    .142, .335, .015
                ]));
                add("skin", skin, Limb(f, k, [
                    -.110, .690, .038,
                    -.150, .620, .032,
                    -.190, .580, .027,
                    -.215, .640, .026,
                    -.235, .700, .019,
                    -.245, .740, .025,
                    -.250, .770, .016
                ])); // bras levé
                add("top", top, Torso(f, k, [
                    .012, .760,
                    .035, .758,
                    .110, .735,
                    .130, .680,
                    .112, .645,
                    .110, .560,
                    .115, .500
                ], .62, 0, 10));
                add("skin", skin, Limb(f, k, [
                    0, .800, .025,
                    0, .750, .028
                ]));
                Head(.895, .078, .098);
                halfWidth = .13;
                halfDepth = .075;
                break;
            case "phone":
                hair = "#1e1a16";
                nu = "#4a4038";
                add("bottom", nu, Limb(f, k, [
                    -.048, .530, .050, -.050, .390, .044, -.050, .280, .031,
                    -.052, .190, .032, -.054, .050, .020
                ])); // jambe gauche
                add("bottom", nu, Limb(f, k, [
                    .048, .530, .050, .050, .390, .044, .050, .280, .031,
                    .052, .190, .032, .054, .050, .020
                ])); // jambe droite
                Shoe(-.056);
                Shoe(.056);
                add("top", top, Limb(f, k, [
                    -.110, .790, .034,
                    -.128, .700, .030,
                    -.136, .620, .024,
                    -.142, .550, .025,
                    -.145, .490, .017
                ])); // bras gauche
                add("skin", skin, Limb(f, k, [
                    -.145, .495, .018,
                    -.148, .450, .021,
                    -.146, .425, .013
                ])); // avant-bras-main
                // The bag hangs at x −.175, just outside where the left forearm ends at about
                // −.146 and z .425.
                add("bag", "#6b4a33", Box(f, -.175 * k, 0, .455 * k, .030 * k, .090 * k, .150 * k));
                // The strap uses only 4 sides, making it a thin cord running diagonally from the
                // right shoulder down to the left hip.
                add("bag", "#6b4a33", Limb(f, k, [
                    .060, .840, .009,
                    -.040, .700, .009,
                    -.160, .530, .009
                ], 4)); // bandoulière de l'épaule à la hanche
                add("top", top, Torso(f, k, [
                    .012, .848,
                    .034, .846,
                    .112, .820,
                    .132, .790,
                    .118, .700,
                    .104, .600,
                    .112, .500,
                    .118, .400
                ], .64, 0, 10));
                // The right arm goes down to z .665, then turns back up to .86, folding at the
                // elbow toward the face.
                add("top", top, Limb(f, k, [
                    .110, .790, .034,
                    .138, .710, .030,
                    .146, .665, .026,
                    .110, .760, .025,
                    .070, .860, .019
                ])); // bras droit levé vers le visage
                add("skin", skin, Limb(f, k, [
                    .072, .855, .020,
                    .060, .900, .022,
                    .050, .925, .014
                ])); // avant-bras-main jusqu'au smartphone
                // The phone box sits at x .046 and z .910, beside the end of the right hand at
                // (.050, .925), in the dark tyre tint.
                add("phone", Tyre, Box(f, .046 * k, 0, .910 * k, .012 * k, .030 * k, .070 * k));
                add("skin", skin, Limb(f, k, [
                    0, .885, .021,
                    0, .835, .024
                ]));
                Head(.930, .046, .063);
                halfWidth = .132;
                halfDepth = .08;
                break;
            default:
                // L'homme qui marche : jambe avant, jambe arrière talon levé.
                add("bottom", nu, Limb(f, k, [
                    -.050, .550, .052,
                    -.050, .400, .046,
                    -.046, .285, .032,
                    -.047, .190, .034,
                    -.046, .050, .021
                ])); // jambe avant (gauche)
                add("bottom", nu, Limb(f, k, [
                    .050, .550, .052,
                    .058, .400, .045,
                    .068, .285, .031,
                    .075, .190, .033,
                    .083, .055, .021
                ])); // jambe arrière (droite), talon levé
                Shoe(-.05);
                // The rear shoe is lifted 0.006 because its leg ends at z .055 instead of the
                // front leg's .050.
                Shoe(.088, .006);
                add("bottom", nu, Torso(f, k, [
                    .098, .585,
                    .103, .500,
                    .070, .470
                ], .60, 0, 10)); // bassin
                add("top", top, Limb(f, k, [
                    .110, .790, .034,
                    .124, .700, .030,
                    .130, .615, .024,
                    .134, .550, .025,
                    .136, .485, .017
                ]));
                add("skin", skin, Limb(f, k, [
                    .136, .490, .018,
                    .139, .445, .021,
                    .137, .415, .013
                ]));
                add("top", top, Limb(f, k, [
                    -.110, .790, .034,
                    -.128, .700, .030,
                    -.138, .625, .024,
                    -.118, .585, .025,
                    -.092, .555, .020
                ])); // bras libre balancé
                add("top", top, Torso(f, k, [
                    .012, .848,
                    .032, .846,
                    .112, .820,
                    .132, .790,
                    .116, .700,
                    .097, .610,
                    .100, .555
                ], .60, 0, 10));
                add("skin", skin, Limb(f, k, [
                    0, .885, .021,
                    0, .835, .024
                ]));
                Head(.930, .047, .063);
                halfWidth = .132;
                halfDepth = .08;
                break;
        }

        // Au plan, en vue détaillée : l'empreinte des épaules, la tête et l'axe du regard.
        plan.Add(new PlanItem("symbol", true, Ellipse(f, 0, 0, halfWidth * k, halfDepth * k, 16), 0, 2, null,
            "detailed"));
        // The head is a 12-point circle of radius 0.05·k at the origin, inside the shoulder
        // ellipse.
        plan.Add(new PlanItem("symbol", true, Ellipse(f, 0, 0, .05 * k, .05 * k, 12), 0, 2, null,
            "detailed")); // tête
        // A two-point item, not an ellipse: it starts at the head's edge and runs along local −y
        // to 3 cm beyond the shoulder footprint, the same side the shoes are shifted toward.
        plan.Add(new PlanItem("symbol", false, new[]
        {
            f.Q(0, -.05 * k), f.Q(0, -(halfDepth + .03) * k)
        }, 0, 2, null, "detailed")); // axe du regard

        // A box 0.055 wide, 0.15 long and 0.036 high (times k), centred so its sole sits at lift·k
        // and moved 0.03·k toward −y.
        void Shoe(double u, double lift = 0)
            => add("shoes", Shoes, Box(f, u * k, -.03 * k, (.018 + lift) * k, .055 * k, .15 * k, .036 * k));

        void Head(double cv, double ru, double rv, bool longHair = false)
        {
            // The face ellipsoid is slightly smaller than the hair one and lowered by 6% of rv, so
            // the hair caps it.
            add("skin", skin, Ellipsoid(f, k, 0, 0, cv - rv * .06, ru * .94, ru * .9, rv * .92));
            // The hair ellipsoid is pushed toward +y by 0.22·ru and raised by 8% of rv, so it
            // covers the back and crown while the −y side stays skin.
            add("hair", hair, Ellipsoid(f, k, 0, ru * .22, cv + rv * .08, ru * 1.04, ru * .9, rv));
            // Long hair is a three-ring block set behind the head (y = 0.55·ru), from just above
            // the head's centre down to 1.6·rv below it, onto the shoulders.
            if (longHair)
                add("hair", hair, Torso(f, k, [
                    ru * .9, cv + rv * .3,
                    ru * 1.05, cv - rv * .4,
                    ru * .95, cv - rv * 1.6
                ], .45, ru * .55, 8));
        }
    }
}
