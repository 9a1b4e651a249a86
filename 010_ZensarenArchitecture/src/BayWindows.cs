using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Projecting windows: a bay (canted sides at an angle), a box (square sides) or a bow (facets on
/// an arc) standing out of the wall's outer face. Everything is laid out in the opening's frame:
/// x along the wall from the opening's centre, y across it from the wall's centre line (out
/// positive), z up from the window's sill. The faces are windows of their own, cut from the
/// type's columns where it has one per face; the bay adds a seat, an outside sill, a base and a
/// head of its own.
/// </summary>
public static class BayWindows
{
    public static readonly string[] Kinds = ["bay", "bow", "box"];
    public static readonly string[] SideKinds = ["glass", "solid"];
    public static readonly string[] BaseKinds = ["none", "slab", "corbelled", "plinth"];
    public static readonly string[] HeadKinds = ["hipped", "flat", "none"];

    /// <summary>Whether the window stands out of its wall as a bay, a bow or a box.</summary>
    public static bool Projecting(JoinerySpec s) => s.Bay is { } b && Kinds.Contains(b.Kind);

    /// <summary>What the editor offers: the kinds, sides, bases and heads, and a bay's defaults.</summary>
    public static JsonNode Catalog() => new JsonObject
    {
        ["kinds"] = new JsonArray([.. Kinds.Select(k => (JsonNode)k)]),
        ["sides"] = new JsonArray([.. SideKinds.Select(k => (JsonNode)k)]),
        ["bases"] = new JsonArray([.. BaseKinds.Select(k => (JsonNode)k)]),
        ["heads"] = new JsonArray([.. HeadKinds.Select(k => (JsonNode)k)]),
        ["default"] = JsonSerializer.SerializeToNode(new JoineryBay(Seat: new BaySeat(), Base: new BayBase(), Head: new BayHead(), Sill: new BaySill()),
            ArchitectureJson.Default.JoineryBay),
    };

    /// <summary>Why the bay cannot be built, or null; the faces are then checked as the window
    /// they unfold to.</summary>
    public static string? Problem(JoinerySpec s)
    {
        var b = s.Bay!;
        bool Positive(double v) => double.IsFinite(v) && v > 0;
        if (!Positive(s.Width) || !Positive(s.Height)) return "Width and height must be positive.";
        if (!Positive(b.Projection) || b.Projection > 2) return "A bay stands out over 0 and up to 2 m.";
        if (b.Kind == "bay")
        {
            if (!(b.Angle >= 15 && b.Angle <= 90)) return "A bay's sides leave the wall at 15° to 90°.";
            if (s.Width - 2 * Run(b) < 0.2) return "The bay's sides meet before its front: less projection or steeper sides.";
        }
        if (!SideKinds.Contains(b.Sides)) return "A bay's sides are glass or solid.";
        if (b.Base is { } ba && !BaseKinds.Contains(ba.Kind)) return $"A bay's base is {string.Join(", ", BaseKinds)}.";
        if (b.Head is { } hd)
        {
            if (!HeadKinds.Contains(hd.Kind)) return $"A bay's head is {string.Join(", ", HeadKinds)}.";
            if (!(hd.Pitch >= 0 && hd.Pitch <= 60)) return "A bay's roof pitch is 0° to 60°.";
        }
        return Joinery.Problem(Developed(s));
    }

    /// <summary>How far a canted side runs along the wall.</summary>
    static double Run(JoineryBay b) => b.Kind != "bay" || b.Angle >= 90 ? 0 : b.Projection / Math.Tan(b.Angle * Math.PI / 180);

    /// <summary>The schedule's word for the bay: its kind, how far it stands out, and its sides.</summary>
    public static string Describe(JoinerySpec s)
    {
        var b = s.Bay!;
        var mm = Math.Round(b.Projection * 1000).ToString(CultureInfo.InvariantCulture);
        var what = b.Kind switch { "bow" => "Bow", "box" => "Box", _ => "Bay" };
        return b.Kind switch
        {
            "bay" => $"{what} {mm} mm, {b.Angle.ToString("0.#", CultureInfo.InvariantCulture)}°",
            "bow" => $"{what} {mm} mm, {FaceCount(s)} lights",
            _ => $"{what} {mm} mm",
        } + (b.Sides == "solid" && b.Kind != "bow" ? ", solid sides" : "");
    }

    static int FaceCount(JoinerySpec s) => s.Bay!.Kind == "bow" ? Math.Max(3, s.Columns.Length) : 3;

    /// <summary>The bay's line in plan, from the left jamb at the wall's face <paramref name="h"/>
    /// round to the right one: the faces' centre lines.</summary>
    public static List<Vec2> Line(JoinerySpec s, double h)
    {
        var b = s.Bay!;
        double w = s.Width / 2, p = b.Projection;
        if (b.Kind == "bow")
        {
            // An arc through both jambs with the projection as its rise, cut into equal facets.
            var r = (w * w + p * p) / (2 * p);
            var centre = new Vec2(0, h + p - r);
            var half = Math.Atan2(w, r - p);
            var n = FaceCount(s);
            return [.. Enumerable.Range(0, n + 1).Select(i => -half + 2 * half * i / n)
                .Select(a => centre + new Vec2(Math.Sin(a), Math.Cos(a)) * r)];
        }
        var d = Run(b);
        return [new(-w, h), new(-w + d, h + p), new(w - d, h + p), new(w, h)];
    }

    /// <summary>The bay's faces along its line, each with the window it holds; a solid side holds none.</summary>
    public static List<BayFace> Faces(JoinerySpec s, double h)
    {
        var line = Line(s, h);
        var n = line.Count - 1;
        var faces = new List<BayFace>();
        for (var k = 0; k < n; k++)
        {
            var along = line[k + 1] - line[k];
            var length = along.Length;
            var u = along * (1 / length);
            var solid = s.Bay!.Kind != "bow" && s.Bay.Sides == "solid" && (k == 0 || k == n - 1);
            faces.Add(new BayFace(FaceSpec(s, k, n, length), (line[k] + line[k + 1]) * 0.5, u, u.Perp, length, solid));
        }
        return faces;
    }

    /// <summary>One face's window: the type's column of that face where it has one column a face,
    /// else a fixed light; framed on the face's line, with no boards or dressings of its own.</summary>
    static JoinerySpec FaceSpec(JoinerySpec s, int k, int n, double length)
    {
        JoineryPanel[] own = s.Columns.Length == n
            ? [.. Joinery.Normalised(s).Where(p => p.Col == k && p.ColSpan == 1).Select(p => p with { Col = 0 })]
            : [];
        return s with
        {
            Width = length, Columns = [1.0], Panels = own, Mullions = null, Bay = null,
            Board = new JoineryBoard(0, 0), Frame = s.Frame with { Offset = 0 }, Details = null, Shape = null, Position = null,
        };
    }

    /// <summary>The bay unfolded into one flat window: its glazed faces side by side, one column each.</summary>
    public static JoinerySpec Developed(JoinerySpec s)
    {
        if (!Projecting(s)) return s;
        var glazed = Faces(s, 0).Where(f => !f.Solid).ToList();
        return s with
        {
            Bay = null, Width = glazed.Sum(f => f.Length), Columns = [.. glazed.Select(f => f.Length)], Mullions = null,
            Panels = [.. glazed.SelectMany((f, i) => Joinery.Normalised(f.Spec).Select(p => p with { Col = i }))],
        };
    }

    /// <summary>Makes the materials the bay names that the model does not have yet.</summary>
    public static void EnsureMaterials(IEdit edit, JoinerySpec spec)
    {
        if (!Projecting(spec)) return;
        var b = spec.Bay!;
        foreach (var name in new[] { b.SideMaterial, b.Seat?.Material, b.Base?.Material, b.Head?.Material, b.Head?.FlashingMaterial, b.Sill?.Material })
            if (name?.Trim() is { Length: > 0 } n && Materials.Find(edit.Model, n) is null) Materials.Ensure(edit, n);
    }

    /// <summary>
    /// Every piece of the bay for a wall <paramref name="t"/> thick whose base lies
    /// <paramref name="baseZ"/> below the sill: the faces' joinery (or a solid side), the seat
    /// inside, the outside sill, the base under it and the head over it.
    /// </summary>
    public static IEnumerable<BayPiece> Pieces(JoinerySpec s, double t, double baseZ)
    {
        var b = s.Bay!;
        var h = t / 2;
        var fd = s.Frame.Depth;
        var faces = Faces(s, h);
        var line = Line(s, h);
        for (var k = 0; k < faces.Count; k++)
        {
            var f = faces[k];
            if (f.Solid)
                yield return new BayPiece("side", "Side", "bay:side", b.SideMaterial,
                    new JoineryBox("side", new Vec3(-f.Length / 2, -fd / 2, 0), new Vec3(f.Length / 2, fd / 2, s.Height)), k);
            else
                foreach (var box in Joinery.Boxes(f.Spec))
                    yield return new BayPiece(box.Role, box.Role, box.Role, null, box, k);
        }
        // The seat fills the bay inside the frames, back to the wall's inner face.
        if (b.Seat is { On: true } seat)
        {
            var inner = Polyline2.Offset(line, -fd / 2);
            yield return new BayPiece("seat", "Seat", "bay:seat", seat.Material,
                Footprint: [new(-s.Width / 2, -h), .. inner, new(s.Width / 2, -h)], Z0: -seat.Thickness, Z1: 0);
        }
        var under = 0.0;
        if (b.Sill is { On: true } sill)
        {
            var from = Polyline2.Offset(line, fd / 2);
            var to = Polyline2.Offset(line, fd / 2 + sill.Projection);
            yield return new BayPiece("sill", "Sill", "bay:sill", sill.Material,
                Footprint: [.. from, .. to.AsEnumerable().Reverse()], Z0: -sill.Thickness, Z1: 0);
            under = sill.Thickness;
        }
        if (b.Seat is { On: true } s2) under = Math.Max(under, s2.Thickness);
        if (b.Base is { } ba && ba.Kind != "none")
        {
            var top = -under;
            var foot = AgainstWall(Polyline2.Offset(line, fd / 2 + ba.Overhang), h);
            yield return new BayPiece("base", "Base", "bay:base", ba.Material,
                Footprint: foot, Z0: ba.Kind == "plinth" ? Math.Min(baseZ, top - ba.Thickness) : top - ba.Thickness, Z1: top);
            if (ba.Kind == "corbelled" && ba.Brackets > 0)
            {
                var z = top - ba.Thickness;
                var reach = 0.8 * b.Projection;
                var drop = Math.Min(0.4, 0.6 * b.Projection);
                // Spread across the front, or across the opening where the front is narrow.
                var front = line[^2].X - line[1].X;
                var span = 0.6 * (front > 0.2 ? front : s.Width);
                for (var i = 0; i < ba.Brackets; i++)
                {
                    var x = ba.Brackets == 1 ? 0 : -span / 2 + span * i / (ba.Brackets - 1);
                    yield return new BayPiece("corbels", "Corbels", "bay:corbels", ba.Material,
                        Profile: [new(x - 0.05, h, z), new(x - 0.05, h + reach, z), new(x - 0.05, h, z - drop)], Sweep: new Vec3(0.1, 0, 0));
                }
            }
        }
        if (b.Head is { } hd && hd.Kind != "none")
        {
            var eaves = Polyline2.Offset(line, fd / 2 + hd.Overhang);
            double z0 = s.Height, ze = s.Height + hd.Thickness;
            var ridge = ze;
            if (hd.Kind == "flat")
                yield return new BayPiece("head", "Roof", "bay:head", hd.Material, Footprint: AgainstWall(eaves, h), Z0: z0, Z1: ze);
            else
            {
                var (faces3, top) = Hipped(eaves, h, z0, ze, Math.Tan(hd.Pitch * Math.PI / 180));
                ridge = top;
                yield return new BayPiece("head", "Roof", "bay:head", hd.Material, Faces: faces3);
            }
            if (hd.Flashing)
            {
                double x0 = eaves[0].X, x1 = eaves[^1].X;
                yield return new BayPiece("flashing", "Flashing", "bay:flashing", hd.FlashingMaterial,
                    Footprint: [new(x0, h), new(x1, h), new(x1, h + 0.005), new(x0, h + 0.005)], Z0: ridge, Z1: ridge + 0.15);
            }
        }
    }

    /// <summary>A run out from the wall closed back along the wall's face.</summary>
    static List<Vec2> AgainstWall(List<Vec2> run, double h)
    {
        var ring = new List<Vec2> { new(run[0].X, h) };
        ring.AddRange(run);
        ring.Add(new Vec2(run[^1].X, h));
        return Polyline2.Dedupe(ring, true);
    }

    /// <summary>
    /// A hipped head over the eaves: each eave vertex's hip runs up its corner's bisector to the
    /// wall, the roof planes rising at <paramref name="rise"/> from their eaves. Returns the
    /// solid's faces and the highest point it reaches on the wall.
    /// </summary>
    static (List<IReadOnlyList<Vec3>> Faces, double Top) Hipped(List<Vec2> e, double h, double z0, double ze, double rise)
    {
        var m = e.Count - 1;
        var r = new Vec2[m + 1];
        static Vec2 Inward(Vec2 a, Vec2 b) { var d = (b - a).Normalized(); return new Vec2(d.Y, -d.X); }
        r[0] = new Vec2(e[0].X, h);
        r[m] = new Vec2(e[m].X, h);
        for (var i = 1; i < m; i++)
        {
            var dir = (Inward(e[i - 1], e[i]) + Inward(e[i], e[i + 1])).Normalized();
            r[i] = dir.Y < -1e-9 ? e[i] + dir * ((h - e[i].Y) / dir.Y) : new Vec2(e[i].X, h);
        }
        // Hips that would cross before the wall meet half-way.
        for (var i = 1; i <= m; i++)
            if (r[i].X < r[i - 1].X) r[i] = r[i - 1] = new Vec2((r[i].X + r[i - 1].X) / 2, h);
        static double Dist(Vec2 p, Vec2 a, Vec2 b) => Math.Abs(Vec2.Cross(b - a, p - a)) / Math.Max((b - a).Length, 1e-12);
        var zr = new double[m + 1];
        zr[0] = ze + rise * Dist(r[0], e[0], e[1]);
        for (var i = 1; i <= m; i++) zr[i] = ze + rise * Dist(r[i], e[i - 1], e[i]);
        Vec3 E(int i, double z) => e[i].At(z);
        Vec3 R(int i, double z) => r[i].At(z);
        var faces = new List<IReadOnlyList<Vec3>>();
        // the underside, the wall side and the two ends
        faces.Add([.. Enumerable.Range(0, m + 1).Select(i => E(i, z0)), .. Enumerable.Range(0, m + 1).Reverse().Select(i => R(i, z0))]);
        faces.Add([.. Enumerable.Range(0, m + 1).Select(i => R(i, z0)), .. Enumerable.Range(0, m + 1).Reverse().Select(i => R(i, zr[i]))]);
        faces.Add([E(0, z0), R(0, z0), R(0, zr[0]), E(0, ze)]);
        faces.Add([E(m, z0), E(m, ze), R(m, zr[m]), R(m, z0)]);
        for (var i = 0; i < m; i++)
        {
            faces.Add([E(i, z0), E(i + 1, z0), E(i + 1, ze), E(i, ze)]);
            faces.Add([E(i, ze), E(i + 1, ze), R(i + 1, zr[i + 1])]);
            faces.Add([E(i, ze), R(i + 1, zr[i + 1]), R(i, zr[i])]);
        }
        return (faces, zr.Max());
    }

    /// <summary>One piece as a solid through <paramref name="map"/> (from the opening's frame into
    /// the model): a face's box turned onto its face, a footprint, a swept profile or its faces.</summary>
    public static Solid? Make(BayPiece p, List<BayFace> faces, Func<double, double, double, Vec3> map)
    {
        if (p.Box is { } box && p.Face >= 0 && p.Face < faces.Count)
        {
            var f = faces[p.Face];
            return Openings.Box(box, (x, y, z) => { var q = f.At(x, y); return map(q.X, q.Y, z); });
        }
        if (p.Footprint is { Count: >= 3 } foot)
            return Prism.Extrude([.. foot.Select(q => map(q.X, q.Y, p.Z0))], null, map(0, 0, p.Z1) - map(0, 0, p.Z0), p.Key);
        if (p.Profile is { Count: >= 3 } profile)
            return Prism.Extrude([.. profile.Select(q => map(q.X, q.Y, q.Z))], null, map(p.Sweep.X, p.Sweep.Y, p.Sweep.Z) - map(0, 0, 0), p.Key);
        if (p.Faces is { Count: > 0 } loops)
        {
            var verts = new List<Vec3>();
            var inputs = new List<(int[] Loop, Vec3 Mid)>();
            foreach (var loop in loops)
            {
                var mapped = loop.Select(q => map(q.X, q.Y, q.Z)).ToList();
                inputs.Add(([.. mapped.Select(v => { verts.Add(v); return verts.Count - 1; })],
                    mapped.Aggregate(Vec3.Zero, (a, v) => a + v) * (1.0 / mapped.Count)));
            }
            var centre = verts.Aggregate(Vec3.Zero, (a, v) => a + v) * (1.0 / verts.Count);
            // Every face is turned away from the solid's middle.
            return SolidBuilder.Make(verts, inputs.Select(x => new FaceInput(x.Loop, null, x.Mid - centre)), p.Key);
        }
        return null;
    }

    /// <summary>The bay's solids in its own frame, for the previews.</summary>
    static List<(BayPiece Piece, Solid Solid)> Solids(JoinerySpec s, double wall)
    {
        var faces = Faces(s, wall / 2);
        return [.. Pieces(s, wall, -s.SillHeight).Select(p => (p, Make(p, faces, (x, y, z) => new Vec3(x, y, z))))
            .Where(x => x.Item2 is not null).Select(x => (x.p, x.Item2!))];
    }

    /// <summary>The preview's boxes: each piece's extent in the opening's frame.</summary>
    public static List<JoineryBox> PreviewBoxes(JoinerySpec s, double wall) =>
        [.. Solids(s, wall).Where(x => x.Solid.Vertices.Length > 0).Select(x => new JoineryBox(x.Piece.Role,
            new Vec3(x.Solid.Vertices.Min(v => v.X), x.Solid.Vertices.Min(v => v.Y), x.Solid.Vertices.Min(v => v.Z)),
            new Vec3(x.Solid.Vertices.Max(v => v.X), x.Solid.Vertices.Max(v => v.Y), x.Solid.Vertices.Max(v => v.Z))))];

    /// <summary>The bay seen from inside (or, mirrored, from outside): each glazed face's own
    /// elevation squeezed onto the wall's plane, and the outlines of the other pieces.</summary>
    public static List<JStroke> Elevation(JoinerySpec s, double wall, bool exterior, string convention, bool hardware)
    {
        var faces = Faces(s, wall / 2);
        var list = new List<JStroke>();
        foreach (var f in faces.Where(f => !f.Solid))
            foreach (var st in JoinerySymbols.Elevation(f.Spec, false, convention, hardware))
                list.Add(st with { Pts = [.. st.Pts.Select(q => new Vec2(f.At(q.X, 0).X, q.Y))] });
        foreach (var (piece, solid) in Solids(s, wall).Where(x => x.Piece.Key.StartsWith("bay:", StringComparison.Ordinal)))
            if (Polygon2.ConvexHull(solid.Vertices.Select(v => new Vec2(v.X, v.Z))) is { Length: >= 3 } hull)
                list.Add(new JStroke(hull, "outline", true));
        return exterior ? [.. list.Select(x => x with { Pts = [.. x.Pts.Select(q => new Vec2(-q.X, q.Y))] })] : list;
    }

    /// <summary>The bay in plan: the wall's jambs, each face's plan at mid-height on its face, and
    /// the outlines of the other pieces, the head's dashed.</summary>
    public static List<JStroke> PlanStrokes(JoinerySpec s, double wall)
    {
        var h = wall / 2;
        var w = s.Width / 2;
        var list = new List<JStroke>
        {
            new([new(-w - 0.3, -h), new(-w, -h), new(-w, h), new(-w - 0.3, h)], "cut"),
            new([new(w + 0.3, -h), new(w, -h), new(w, h), new(w + 0.3, h)], "cut"),
        };
        foreach (var f in Faces(s, h).Where(f => !f.Solid))
            foreach (var st in JoinerySymbols.Plan(f.Spec))
                list.Add(st with { Pts = [.. st.Pts.Select(q => f.At(q.X, q.Y))] });
        foreach (var (piece, solid) in Solids(s, wall).Where(x => x.Piece.Key.StartsWith("bay:", StringComparison.Ordinal)))
            if (Polygon2.ConvexHull(solid.Vertices.Select(v => v.Xy)) is { Length: >= 3 } hull)
                list.Add(new JStroke(hull, piece.Key == "bay:side" ? "cut" : "thin", true, piece.Key is "bay:head" or "bay:flashing"));
        return list;
    }

    /// <summary>The bay cut across its middle: the wall above and below the opening and every
    /// piece the cut goes through, in (y, z).</summary>
    public static List<JStroke> Section(JoinerySpec s, double wall)
    {
        var h = wall / 2;
        var list = new List<JStroke>
        {
            new([new(-h, -s.SillHeight), new(-h, 0), new(h, 0), new(h, -s.SillHeight)], "cut"),
            new([new(-h, s.Height + 0.5), new(-h, s.Height), new(h, s.Height), new(h, s.Height + 0.5)], "cut"),
        };
        foreach (var (piece, solid) in Solids(s, wall))
        {
            var cut = new List<Vec2>();
            foreach (var face in solid.Faces)
                for (var i = 0; i < face.Outer.Length; i++)
                {
                    var a = solid.Vertices[face.Outer[i]];
                    var b = solid.Vertices[face.Outer[(i + 1) % face.Outer.Length]];
                    // Half-open, so an edge lying in the cut adds nothing and nothing divides by zero.
                    if (a.X <= 0 && b.X > 0 || b.X <= 0 && a.X > 0)
                    {
                        var k = -a.X / (b.X - a.X);
                        cut.Add(new Vec2(a.Y + (b.Y - a.Y) * k, a.Z + (b.Z - a.Z) * k));
                    }
                }
            if (Polygon2.ConvexHull(cut) is { Length: >= 3 } hull)
                list.Add(new JStroke(hull, piece.Role == "glass" ? "thin" : "cut", true));
        }
        return list;
    }

    /// <summary>The bay's plan pieces at a cut <paramref name="cutOverSill"/> above the sill: each
    /// glazed face's plan at the cut, the other pieces the cut goes through, and those above it dashed.</summary>
    public static IEnumerable<(string Kind, bool Closed, IReadOnlyList<Vec2> Points)> Plan(JoinerySpec s, double t, double baseZ, double cutOverSill)
    {
        var faces = Faces(s, t / 2);
        foreach (var f in faces.Where(f => !f.Solid))
            foreach (var st in JoinerySymbols.Plan(f.Spec, cutOverSill))
                yield return (st.Weight == "cut" ? "heavy" : st.Dashed ? "dashed" : "symbol", st.Closed, [.. st.Pts.Select(q => f.At(q.X, q.Y))]);
        foreach (var p in Pieces(s, t, baseZ).Where(p => p.Key.StartsWith("bay:", StringComparison.Ordinal)))
        {
            if (Make(p, faces, (x, y, z) => new Vec3(x, y, z)) is not { Vertices.Length: > 0 } solid) continue;
            double lo = solid.Vertices.Min(v => v.Z), hi = solid.Vertices.Max(v => v.Z);
            if (hi < cutOverSill && p.Key != "bay:base") continue;
            if (Polygon2.ConvexHull(solid.Vertices.Select(v => v.Xy)) is { Length: >= 3 } hull)
                yield return (lo > cutOverSill ? "overhead" : lo <= cutOverSill && hi >= cutOverSill ? "heavy" : "symbol", true, hull);
        }
    }

    /// <summary>What a bay in a wall <paramref name="t"/> thick measures, as name, value and kind.</summary>
    public static IEnumerable<(string, double, string)> Quantities(JoinerySpec s, double t)
    {
        var b = s.Bay!;
        var faces = Faces(s, t / 2);
        var line = Line(s, t / 2);
        yield return ("BayProjection", b.Projection, "LENGTH");
        yield return ("BayDevelopedWidth", faces.Sum(f => f.Length), "LENGTH");
        yield return ("BayGlazedArea", faces.Where(f => !f.Solid).Sum(f => f.Length) * s.Height, "AREA");
        if (faces.Any(f => f.Solid)) yield return ("BaySideArea", faces.Where(f => f.Solid).Sum(f => f.Length) * s.Height, "AREA");
        yield return ("BayFloorArea", Math.Abs(Polygon2.SignedArea(line)), "AREA");
        if (b.Sill is { On: true } sill)
            yield return ("BaySillLength", Polyline2.Length(Polyline2.Offset(line, s.Frame.Depth / 2 + sill.Projection / 2)), "LENGTH");
        if (b.Head is { } hd && hd.Kind != "none")
        {
            var plan = Math.Abs(Polygon2.SignedArea(AgainstWall(Polyline2.Offset(line, s.Frame.Depth / 2 + hd.Overhang), t / 2)));
            yield return ("BayRoofArea", hd.Kind == "flat" ? plan : plan / Math.Cos(hd.Pitch * Math.PI / 180), "AREA");
        }
    }
}
