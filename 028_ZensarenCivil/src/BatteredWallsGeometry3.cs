using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The quantity take-off: concrete volumes and formwork areas, for the
/// whole wall and for each of its parts.</summary>
public static partial class BatteredWalls
{
    /// <summary>The areas of a solid's faces by what they are, read off the
    /// wall's labelled planes. A face on a warped patch counts once per patch,
    /// at the patch's true area. With <paramref name="others"/> given, what of a
    /// face lies against another of them is left out, and a patch counts only
    /// where one of this solid's faces lies on it.</summary>
    public static Dictionary<string, double> Areas(Built b, Solid s, IReadOnlyList<Solid>? others = null)
    {
        var o = new Dictionary<string, double>();
        var surfaces = b.Pieces.Warps.Select(w => (W: w, Surface: new SplineSurface(w.Patch))).ToList();
        // The highest footing top of any leg sets the footing test for ends and steps.
        double zf = b.Legs.Max(g => g.Zf);
        var fromWarp = new HashSet<Warp>();
        for (int f = 0; f < s.Faces.Length; f++)
        {
            Face face = s.Faces[f];
            Vec3 p = s.Vertices[face.Outer[0]];
            Vec3 n = face.Normal;
            double d = Vec3.Dot(n, p);
            double area = Measure.FaceArea(s, f);
            if (others is not null) area = Math.Max(0, area - Contact(s, f, others));
            if (area < 1e-9) continue;
            // A face matches a labelled plane by normal and offset; the first match wins.
            string? face0 = b.Pieces.Planes.FirstOrDefault(pl => Vec3.Dot(pl.N, n) > 1 - 1e-7 && Math.Abs(pl.D - d) < 1e-6)?.Label;
            if (face0 is null)
            {
                // A face on no plane of the wall's: one on a warped patch, or other.
                var pts = face.Outer.Select(i => s.Vertices[i]).ToList();
                // A face on a patch is not counted here; its patch's true area is added once
                // below.
                Warp? stretch = surfaces.FirstOrDefault(x => pts.All(q => ((ExactSurface)x.Surface).Distance(q) < 1e-6)).W;
                if (stretch is not null) { fromWarp.Add(stretch); continue; }
                face0 = "other";
            }
            // An end or a step wholly at or below the footing's top is footing.
            if (face0 is "end" or "step") { if (face.Outer.All(i => s.Vertices[i].Z <= zf + 1e-6)) face0 = "footing"; }
            o[face0] = o.GetValueOrDefault(face0) + area;
        }
        foreach ((Warp w, SplineSurface _) in surfaces)
        {
            // In a part, only a patch it has a face on is counted.
            if (others is not null && !fromWarp.Contains(w)) continue;
            o[w.Front ? "front" : "back"] = o.GetValueOrDefault(w.Front ? "front" : "back") + TrueArea(w.Patch);
        }
        return o;
    }

    /// <summary>The area of a planar face that lies against a face of another of
    /// the solids: one in the same plane, turned against it.</summary>
    public static double Contact(Solid s, int f, IReadOnlyList<Solid> others)
    {
        Face face = s.Faces[f];
        Vec3 n = face.Normal;
        double d = Vec3.Dot(n, s.Vertices[face.Outer[0]]);
        var (u, v) = VecMath.PlaneBasis(n);
        Vec2 Lift(Vec3 x) => new(Vec3.Dot(x, u), Vec3.Dot(x, v));
        List<List<Vec2>>? ring = null;
        double total = 0;
        foreach (Solid x in others)
        {
            if (ReferenceEquals(x, s)) continue;
            foreach (Face g in x.Faces)
            {
                // Only faces turned opposite this one can lie against it.
                if (Vec3.Dot(g.Normal, n) > -0.999999) continue;
                // The opposite normal means the offsets are equal with opposite signs, hence the
                // sum.
                if (Math.Abs(Vec3.Dot(g.Normal, x.Vertices[g.Outer[0]]) + d) > 1e-5) continue;
                ring ??= Triangles(s, face);
                foreach (List<Vec2> piece in Triangles(x, g))
                    foreach (List<Vec2> r in ring)
                    {
                        IReadOnlyList<Vec2> cut = r;
                        for (int i = 0; i < 3 && cut.Count >= 3; i++)
                        {
                            Vec2 p0 = piece[i], p1 = piece[(i + 1) % 3];
                            // Each of this face's triangles is clipped to the other's triangle,
                            // and the overlap's area is added.
                            cut = Polygon2.ClipHalf(cut, t => Vec2.Cross(p1 - p0, t - p0), 0);
                        }
                        if (cut.Count >= 3) total += Math.Abs(Polygon2.SignedArea(cut));
                    }
            }
        }
        return total;

        List<List<Vec2>> Triangles(Solid sx, Face fg)
            => Triangulator.Face(sx.Vertices, fg.Outer, fg.Holes, fg.Normal, 1e-14).Select(t =>
                Polygon2.EnsureCcw([Lift(sx.Vertices[t.Item1]), Lift(sx.Vertices[t.Item2]), Lift(sx.Vertices[t.Item3])]).ToList()).ToList();
    }

    /// <summary>The volume and formwork figures of one solid, from its areas by
    /// what they are.</summary>
    static List<Quantity> Measures(Dictionary<string, double> areas, double concrete) => [
        new("ConcreteVolume", concrete, "VOLUME", "Concrete"),
        new("GrossVolume", concrete, "VOLUME"), new("NetVolume", concrete, "VOLUME"),
        new("FormworkArea", (double)(areas.GetValueOrDefault("front") + areas.GetValueOrDefault("back") + areas.GetValueOrDefault("end") + areas.GetValueOrDefault("step") + areas.GetValueOrDefault("other") + areas.GetValueOrDefault("footing")), "AREA", "Formwork"),
        new("FormworkFront", (double)areas.GetValueOrDefault("front"), "AREA", "Formwork, front face"),
        new("FormworkBack", (double)areas.GetValueOrDefault("back"), "AREA", "Formwork, back face"),
        new("FormworkEnds", (double)(areas.GetValueOrDefault("end") + areas.GetValueOrDefault("step") + areas.GetValueOrDefault("other")), "AREA", "Formwork, ends"),
        new("FormworkFooting", (double)areas.GetValueOrDefault("footing"), "AREA", "Formwork, footing"),
        new("CrownArea", (double)areas.GetValueOrDefault("crown"), "AREA", "Crown")];

    /// <summary>The retaining wall's quantity sets: the whole wall's figures and,
    /// where it was split into several solids, a set for each, measured off that
    /// solid's own faces.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        GeometryPart? wall = g.Parts.FirstOrDefault(p => p.Key == "wall")
            ?? g.Parts.FirstOrDefault(p => p.Key?.StartsWith("leg:", StringComparison.Ordinal) == true);
        if (wall is null) yield break;
        // A solid not made here is rebuilt without booleans.
        Built b = Of(wall.Solid) ?? Build(e, m, null);
        Solid solid = b.Solid ?? wall.Solid;
        double length = b.Legs.Sum(x => x.L);
        // The body's mesh volume is corrected to the warped pieces' exact volume.
        double concrete = Measure.Volume(solid) + b.Correction;
        double stem = b.StemVolume();
        Dictionary<string, double> areas = Areas(b, solid);
        int joints = JointPlaces(e, b.Legs).Count;
        string? concreteIfc = e.Str("material") is { } mtl && m.Get(mtl) is { Class: "IfcMaterial" } ? mtl : null;
        double maxHeight = b.Legs.Max(x => Math.Max(x.Z0, x.Z1) - x.Bottom);
        List<Quantity> units = [
            new Quantity("Length", length, "LENGTH"),
            new Quantity("MaxHeight", maxHeight, "LENGTH", "Height, footing included"),
            ..Measures(areas, concrete).Take(3),
            new Quantity("StemVolume", stem, "VOLUME", "Stem"),
            new Quantity("FootingVolume", Math.Max(0, concrete - stem), "VOLUME", "Footing"),
            ..Measures(areas, concrete).Skip(3),
            new Quantity("Joints", joints, "COUNT", "Joints")];
        // The wall's parts, when there are more than one: each measured on its
        // own, what it shares with another part left out.
        List<Part> subs = [.. b.Parts.Where(p => g.Parts.Any(x => x.Solid == p.Solid))];
        var sets = new List<QuantitySet>();
        if (subs.Count > 1)
        {
            List<Solid> set = [.. subs.Select(p => p.Solid)];
            double stemVolume = 0, wingVolume = 0, stemArea = 0, wingArea = 0;
            foreach (Part x in subs)
            {
                Leg leg = b.Legs[x.Leg];
                // Faces one part shares with another are left out of its formwork.
                List<Quantity> q = Measures(Areas(b, x.Solid, set), Measure.Volume(x.Solid) + b.CorrectionOf(x));
                double volume = q.First(v => v.Name == "ConcreteVolume").Value, area = q.First(v => v.Name == "FormworkArea").Value;
                // A leg with a corner at each end is face wall, the others wings.
                if (leg.StartCorner && leg.EndCorner) { stemVolume += volume; stemArea += area; }
                else { wingVolume += volume; wingArea += area; }
                sets.Add(new QuantitySet("Zensaren_RetainingWallQuantities",
                    [new Quantity("Length", leg.L, "LENGTH"), .. q], x.Key, x.Name, concreteIfc));
            }
            units.Add(new Quantity("FaceWallVolume", stemVolume, "VOLUME", "Concrete, face wall"));
            units.Add(new Quantity("WingsVolume", wingVolume, "VOLUME", "Concrete, wings"));
            units.Add(new Quantity("FaceWallFormwork", stemArea, "AREA", "Formwork, face wall"));
            units.Add(new Quantity("WingsFormwork", wingArea, "AREA", "Formwork, wings"));
        }
        yield return new QuantitySet("Zensaren_RetainingWallQuantities", units, null, null, concreteIfc);
        foreach (QuantitySet q in sets) yield return q;
    }
}
