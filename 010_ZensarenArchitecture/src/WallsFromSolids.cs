using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Reads walls drawn as ordinary solids. The selected boxes, boards and studs
/// are dealt into walls, and each wall's layers and openings are read from
/// them. The walls are then made with their types, and the solids they were
/// made of are hidden, deleted or kept.
/// </summary>
public static class WallsFromSolids
{
    /// <summary>
    /// Lengths here are in metres, since the reports multiply them by 1000 to give mm. Tol is the
    /// smallest layer thickness kept and the largest deviation left unreported.
    /// </summary>
    const double Tol = 0.001;
    const double VolumeTol = 0.005;
    /// <summary>
    /// This is the largest gap across the wall at which two plates still count as one wall. It is
    /// also the smallest stud spacing counted, and the spacing a frame must exceed to be written.
    /// </summary>
    public const double MaxGap = 0.1;
    /// <summary>
    /// This is the largest cross product of two unit directions that still counts as parallel,
    /// about 0.3° apart.
    /// </summary>
    const double Parallel = 0.005;
    /// <summary>
    /// This is the shortest length a plate may have. Members narrower than this along the wall may
    /// be studs.
    /// </summary>
    const double MinPlate = 0.3;

    /// <summary>
    /// The key of a type's bag of frame requirements: its presence is what
    /// distinguishes a framed type from an unframed one with the same layers.
    /// </summary>
    public const string FrameKey = "wood";

    public const string AirMaterial = "Air gap";
    /// <summary>
    /// The first entry of each list is the default when the argument is absent.
    /// </summary>
    public static readonly string[] GapModes = ["air", "absorb"];
    public static readonly string[] OriginalModes = ["hide", "delete", "keep"];

    /// <summary>
    /// Materials that carry a wall, whatever language they are named in: the
    /// first layer of one is the core.
    /// </summary>
    static readonly Regex Structural = new(
        "concrete|beton|betong|brick|tegel|masonry|block|c[aă]r[aă]mid|zid[aă]rie|\\bclt\\b|kl-tr[aä]|stone|sten\\b|"
        + "timber frame|stomme|regel", RegexOptions.IgnoreCase);

    /// <summary>
    /// A name that says nothing of the material: a solid, a group or a part,
    /// numbered or not.
    /// </summary>
    static readonly Regex Generic = new(
        "^\\s*(solid|box|mesh|group|component|object|reference|body|part|piece|layer|proxy|element|"
        + "instance|grupp|komponent)?\\s*[#_\\-]?\\s*\\d*\\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// A solid named after a door or a window fills the opening it stands in.
    /// </summary>
    static readonly Regex DoorName = new("door|d[oö]rr|u[sș][aă]\\b|t[uü]r\\b|porte", RegexOptions.IgnoreCase);
    static readonly Regex WindowName = new("window|f[oö]nster|fereastr|fenster|fen[eê]tre", RegexOptions.IgnoreCase);

    public static JsonObject Preview(IModelView m, IServices services, JsonObject a)
    {
        var f = Find(m, services, a);
        var o = Json(f);
        o["frameAvailable"] = true;
        return o;
    }

    /// <summary>
    /// The members of the selection, dealt into the walls they make.
    /// </summary>
    static Found Find(IModelView m, IServices services, JsonObject a)
    {
        // Entries that are not strings are dropped. An empty selection is refused before any
        // reading.
        var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? [];
        if (ids.Count == 0) throw new CommandException("Select the solids that make the wall.");
        var gaps = (string?)a["gaps"] ?? "air";
        if (!GapModes.Contains(gaps)) throw new CommandException("A gap between layers becomes an air layer (air) or goes to its neighbour (absorb).");
        // Framing is on only for a JSON true. A missing value, a non-boolean or false leaves it
        // off.
        var framed = a["frame"] is JsonValue v && v.TryGetValue<bool>(out var f) && f;
        // These are per-wall operator choices, matched to the found walls by position. Walls
        // beyond the list get none.
        var given = (a["walls"] as JsonArray)?.Select(x => x as JsonObject).ToList() ?? [];
        var nested = Groups.Expand(m, ids).Members;
        var left = new List<(Entity Owner, string Why)>();
        var members = new List<Member>();
        foreach (var id in nested)
        {
            var e = m.Get(id);
            if (e == null) continue;
            // An existing wall is skipped unless it carries a stored body, which is read as a
            // solid like any other.
            if (e.Class == "IfcWall" && !StoredBodies.Has(e))
            { left.Add((e, "it is a Zensaren wall already")); continue; }
            // A solid on no storey is dropped silently, without being listed among those left out.
            if (Spatial.StoreyOf(m, e.Id) == null) continue;
            // The member count so far becomes the member's order, so the order follows the
            // selection after group expansion.
            var mb = Read(e, m, services, members.Count);
            if (mb != null) members.Add(mb); else left.Add((e, "it has no body to read"));
        }
        var walls = Cluster(members, left);
        for (var w = 0; w < walls.Count; w++)
        {
            var wall = walls[w];
            // Layering runs before Read, because hole reading needs the layers and their own
            // plates. Measure runs last because it needs the openings.
            var choice = w < given.Count ? given[w] : null;
            Layering(wall, gaps, framed, choice);
            Read(wall);
            Measure(wall);
        }
        return new Found(walls, left);
    }

    /// <summary>
    /// A solid as read: its mesh, its material, the rectangle around its
    /// footprint, its height and its storey.
    /// </summary>
    sealed class Member
    {
        public required Entity E { get; init; }
        public required string Material { get; init; }
        public required bool Named { get; init; }
        public required List<Vec3> V { get; init; }
        public required List<(int A, int B, int C)> T { get; init; }
        public double Volume;
        public Vec2 Dir;
        /// <summary>Its length along Dir, and its width across: a plate is the first being three times the second.</summary>
        public double Length, Width;
        public double Z0, Z1;
        public bool Plate;
        /// <summary>The opening it could fill, when it is one.</summary>
        public string? Fill;
        /// <summary>The storey the solid stands on: a wall is of one storey only.</summary>
        public string? Storey;
        /// <summary>Its place in the selection, which orders the walls and their members.</summary>
        public int Order;
    }

    /// <summary>A member as a wall sees it: its extent along the wall and across it.</summary>
    sealed record Placed(Member M, double S0, double S1, double C0, double C1);

    static Member? Read(Entity e, IModelView m, IServices services, int order)
    {
        ElementGeometry? g = null;
        try
        {
            // A failing geometry producer makes the solid count as having no body, so one bad
            // solid does not stop the rest.
            g = StoredBodies.Has(e)
                ? StoredBodies.Geometry(e, m, services)
                : services.Get<IGeometryProducers>()?.Geometry(e.Class)?.Invoke(e, m, services);
        }
        catch (Exception ex) when (ex is ModelException or InvalidOperationException or ArgumentException or IndexOutOfRangeException or NullReferenceException) { g = null; }
        if (g?.Parts is not { Count: > 0 }) return null;
        var verts = new List<Vec3>();
        var tris = new List<(int A, int B, int C)>();
        string? material = null, part = null;
        foreach (var p in g.Parts)
        {
            var off = verts.Count;
            // Instanced parts are left out of the mesh.
            if (p.Instances == null)
            {
                if (p.Mesh is { } mesh)
                {
                    // Flat coordinate and index arrays are read in threes. A trailing incomplete
                    // group is ignored.
                    for (var i = 0; i + 2 < mesh.V.Length; i += 3)
                        verts.Add(new Vec3(mesh.V[i], mesh.V[i + 1], mesh.V[i + 2]));
                    for (var i = 0; i + 2 < mesh.I.Length; i += 3)
                        tris.Add((mesh.I[i] + off, mesh.I[i + 1] + off, mesh.I[i + 2] + off));
                }
                else
                {
                    verts.AddRange(p.Solid.Vertices);
                    tris.AddRange(Zensaren.Geometry.Measure.Triangles(p.Solid).Select(t => (t.A + off, t.B + off, t.C + off)));
                }
                // The first part carrying a material or a name sets it for the whole solid.
                material ??= p.Material;
                part ??= p.Name;
            }
        }
        // Fewer than four triangles cannot close a volume, so such a body is treated as having
        // none.
        if (tris.Count < 4) return null;
        // A material id resolves to the material's name. An id not found is used as the name
        // itself.
        var named = material != null ? m.Get(material)?.Name ?? material : null;
        var was = named != null;
        if (named == null)
        {
            // With no material, the part's name is tried first, then the element's name without
            // its copy number. A name that says nothing of the material leaves the member unnamed.
            var guess = part is { Length: > 0 } pn && pn != e.Name && !Generic.IsMatch(pn) && pn != "body" ? pn : Clean(e.Name);
            if (guess is { Length: > 0 } kind && !Generic.IsMatch(kind)) { named = kind; was = true; }
        }
        var asc = e.Str("exportAs") ?? e.Class;
        // The exported class decides first, and the element's name only when the class is neither
        // door nor window.
        var fill = asc == "IfcDoor" ? "door" : asc == "IfcWindow" ? "window"
            : DoorName.IsMatch(e.Name) ? "door" : WindowName.IsMatch(e.Name) ? "window" : null;
        var (dir, length, width) = Rectangle(verts.Select(p => new Vec2(p.X, p.Y)).ToList());
        return new Member
        {
            E = e, Material = named ?? "", Named = was, V = verts, T = tris,
            Volume = Math.Abs(SignedVolume(verts, tris)),
            Dir = dir, Length = length, Width = width,
            Z0 = verts.Min(p => p.Z), Z1 = verts.Max(p => p.Z),
            Fill = fill,
            Storey = Spatial.StoreyOf(m, e.Id)?.Id,
            Order = order,
            // A sheet of plasterboard is wall-long in the wall's plane, and far
            // broader than it is thick, so it is a plate: studs, nogs and
            // sheathing are slender in that plane and stay as they are. A solid
            // named after an opening is never a plate.
            Plate = fill == null && length >= MinPlate && length >= 3 * width && (verts.Max(p => p.Z) - verts.Min(p => p.Z)) > 0.01,
        };
    }

    /// <summary>
    /// A name without the number a copy gets appended: #2, _2, (2) or a
    /// trailing 2.
    /// </summary>
    static string? Clean(string name) => Regex.Replace(name.Trim(), "\\s*([#_]\\d+|\\(\\d+\\)|\\s\\d+)$", "").Trim();

    static double SignedVolume(List<Vec3> v, List<(int A, int B, int C)> t)
    {
        if (v.Count == 0) return 0;
        var o = v[0];
        double s = 0;
        // The signed volume is the sum of tetrahedra from v[0] to each triangle. It is exact for a
        // closed mesh, and the caller takes its absolute value so the winding direction does not
        // matter.
        foreach (var (a, b, c) in t) s += Vec3.Dot(v[a] - o, Vec3.Cross(v[b] - o, v[c] - o));
        return s / 6;
    }

    /// <summary>
    /// The smallest rectangle around a footprint: its direction runs along its
    /// longer side, pointing to positive x, with its length and its width.
    /// </summary>
    static (Vec2 Dir, double Length, double Width) Rectangle(List<Vec2> pts)
    {
        var h = Polygon2.ConvexHull(pts);
        // A footprint with fewer than two hull points has no size and gets the x direction.
        if (h.Length < 2) return (new Vec2(1, 0), 0, 0);
        var best = (Dir: new Vec2(1, 0), L: 0.0, W: 0.0, Area: double.MaxValue);
        for (var i = 0; i < h.Length; i++)
        {
            // Each hull edge is tried as a side. The smallest rectangle has one side along a hull
            // edge.
            var e = h[(i + 1) % h.Length] - h[i];
            if (e.Length < 1e-9) continue;
            var d = e.Normalized();
            var p = d.Perp;
            double s0 = double.MaxValue, s1 = double.MinValue, c0 = double.MaxValue, c1 = double.MinValue;
            foreach (var q in h)
            {
                var s = Vec2.Dot(q, d); var c = Vec2.Dot(q, p);
                s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); c0 = Math.Min(c0, c); c1 = Math.Max(c1, c);
            }
            var area = (s1 - s0) * (c1 - c0);
            // Only a clearly smaller area replaces the best, so ties keep the earliest edge.
            if (area < best.Area - 1e-12) best = (d, s1 - s0, c1 - c0, area);
        }
        // After this swap Dir runs along the longer side. For a 0.1 × 2.4 rectangle found
        // edge-first, Dir is turned a quarter and L becomes 2.4.
        if (best.L < best.W) (best.Dir, best.L, best.W) = (best.Dir.Perp, best.W, best.L);
        // Dir is made to point to positive x, or to positive y when it runs along y, so parallel
        // solids get the same direction and the same along-axis sign.
        if (best.Dir.X < -1e-9 || (Math.Abs(best.Dir.X) <= 1e-9 && best.Dir.Y < 0)) best.Dir = new Vec2(-best.Dir.X, -best.Dir.Y);
        return (best.Dir, best.L, best.W);
    }

    /// <summary>
    /// A member measured from an origin: along a direction, and across it.
    /// </summary>
    static Placed Place(Member m, Vec2 o, Vec2 u)
    {
        var n = u.Perp;
        double s0 = double.MaxValue, s1 = double.MinValue, c0 = double.MaxValue, c1 = double.MinValue;
        foreach (var p in m.V)
        {
            var d = new Vec2(p.X, p.Y) - o;
            var s = Vec2.Dot(d, u); var c = Vec2.Dot(d, n);
            s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); c0 = Math.Min(c0, c); c1 = Math.Max(c1, c);
        }
        return new Placed(m, s0, s1, c0, c1);
    }

    /// <summary>
    /// The length two spans overlap by; negative when they lie apart.
    /// </summary>
    static double Overlap(double a0, double a1, double b0, double b1) => Math.Min(a1, b1) - Math.Max(a0, b0);

    /// <summary>
    /// The members that are one wall, one wall each: plates parallel, of one
    /// storey, overlapping by half the shorter along and in height, and no more
    /// than a few inches apart across; every other member joins the wall it
    /// stands within. A member of no wall found is said in the result, not
    /// taken into one.
    /// </summary>
    static List<Wall> Cluster(List<Member> members, List<(Entity Owner, string Why)> left)
    {
        var plates = members.Where(x => x.Plate).ToList();
        var parent = Enumerable.Range(0, plates.Count).ToArray();
        // This is union-find with path compression over plate indices.
        int Index(int i) => parent[i] == i ? i : parent[i] = Index(parent[i]);
        for (var i = 0; i < plates.Count; i++)
        for (var j = i + 1; j < plates.Count; j++)
        {
            var A = plates[i]; var B = plates[j];
            // Sign is ignored, because the directions are already canonical and nearly opposite
            // ones still count as parallel.
            if (Math.Abs(Vec2.Cross(A.Dir, B.Dir)) > Parallel) continue;
            if (A.Storey != B.Storey) continue;
            var o = new Vec2(A.V[0].X, A.V[0].Y);
            var a = Place(A, o, A.Dir); var b = Place(B, o, A.Dir);
            // Both spans are measured on A's axis from A's first vertex. For plates 2.4 and 1.0
            // long, they need at least 0.5 overlap.
            if (Overlap(a.S0, a.S1, b.S0, b.S1) < 0.5 * Math.Min(a.S1 - a.S0, b.S1 - b.S0)) continue;
            if (Overlap(A.Z0, A.Z1, B.Z0, B.Z1) < 0.5 * Math.Min(A.Z1 - A.Z0, B.Z1 - B.Z0)) continue;
            // The largest of the two separations is the gap across the wall. A negative value
            // means they overlap across it.
            if (Math.Max(b.C0 - a.C1, a.C0 - b.C1) > MaxGap) continue;
            // The joining is transitive, so a chain of touching plates makes one wall even where
            // its ends are not within MaxGap of each other.
            parent[Index(i)] = Index(j);
        }
        var walls = new List<Wall>();
        // Walls are ordered by their earliest-selected plate, which is the order the "walls"
        // choices are matched against.
        foreach (var g in Enumerable.Range(0, plates.Count).GroupBy(Index).OrderBy(x => x.Min(i => plates[i].Order)))
        {
            var ms = g.Select(i => plates[i]).ToList();
            var longest = ms.MaxBy(p => p.Length)!;
            // The longest plate gives the wall its axis and origin. Every member is placed on that
            // axis.
            var o = new Vec2(longest.V[0].X, longest.V[0].Y);
            walls.Add(new Wall { O = o, U = longest.Dir, Storey = longest.Storey,
                Members = ms.OrderBy(p => p.Order).Select(p => Place(p, o, longest.Dir)).ToList() });
        }
        // Every other member joins the first wall of its storey that it stands
        // within, along, across and in height; a filling may stand further out.
        foreach (var m in members.Where(x => !x.Plate).OrderBy(x => x.Order))
        {
            Wall? into = null;
            foreach (var w in walls)
            {
                if (m.Storey != w.Storey) continue;
                var p = Place(m, w.O, w.U);
                var span = w.Members.Min(q => q.S0);
                var end = w.Members.Max(q => q.S1);
                var a = w.Members.Min(q => q.C0);
                var b = w.Members.Max(q => q.C1);
                var tol = m.Fill != null ? 0.15 : MaxGap;
                var z0 = w.Members.Min(q => q.M.Z0);
                var z1 = w.Members.Max(q => q.M.Z1);
                // A member must lie within the wall's length, with 5 cm to spare at each end, and
                // within its depth give or take tol. It must also share some height with it.
                if (p.S0 >= span - 0.05 && p.S1 <= end + 0.05 && p.C1 >= a - tol && p.C0 <= b + tol
                    && Overlap(m.Z0, m.Z1, z0, z1) > 0) { into = w; w.Members.Add(p); break; }
            }
            if (into == null) left.Add((m.E, m.Fill != null ? $"a {m.Fill} standing in no wall found" : "it stands in no wall found (no wall-long solid beside it)"));
        }
        return walls;
    }

    /// <summary>
    /// The layers of a wall: plates overlapping by half across the wall are one
    /// layer, named after the material carrying the most volume and as thick as
    /// that material's plates. A layer its plates cover for half the wall is
    /// solid, and the other members standing in it are its studs; the gaps
    /// between layers become air or go to a neighbour, and the core is the
    /// operator's choice, a structural layer, the studded one or the thickest.
    /// </summary>
    static void Layering(Wall w, string gaps, bool frame, JsonObject? choice)
    {
        var layers = new List<Layer>();
        // Plates are taken largest first, so a layer's extent starts from its biggest plate.
        foreach (var p in w.Members.Where(p => p.M.Plate).OrderByDescending(p => p.M.Volume))
        {
            // A plate joins the first layer it overlaps by half of the thinner across the wall.
            // The -1e-6 lets an exact half overlap count.
            var l = layers.FirstOrDefault(l => Overlap(l.C0, l.C1, p.C0, p.C1) >= 0.5 * Math.Min(l.C1 - l.C0, p.C1 - p.C0) - 1e-6);
            if (l == null) layers.Add(l = new Layer { C0 = p.C0, C1 = p.C1 });
            l.Members.Add(p);
        }
        // A non-plate member joins the layer it overlaps most across the wall;
        // one overlapping none starts a framing layer, which widens to take in
        // the members that follow.
        foreach (var p in w.Members.Where(p => !p.M.Plate && p.M.Fill == null))
        {
            // Openings' fillings are left out here. They are matched to openings in Read.
            var l = layers.Where(l => Overlap(l.C0, l.C1, p.C0, p.C1) > 0.5 * Math.Min(l.C1 - l.C0, p.C1 - p.C0))
                .MaxBy(l => Overlap(l.C0, l.C1, p.C0, p.C1));
            if (l == null) { layers.Add(l = new Layer { C0 = p.C0, C1 = p.C1, Kind = "framing" }); }
            else if (l.Kind == "framing") { l.C0 = Math.Min(l.C0, p.C0); l.C1 = Math.Max(l.C1, p.C1); }
            l.Members.Add(p);
        }
        // A wall always has at least one plate, since it was built from plates, so these Min and
        // Max calls have input.
        var span = w.Members.Where(p => p.M.Plate).Min(p => p.S0);
        var end = w.Members.Where(p => p.M.Plate).Max(p => p.S1);
        foreach (var l in layers)
        {
            var plates = l.Members.Where(p => p.M.Plate).ToList();
            if (plates.Count > 0)
            {
                // The material carrying the most volume names the layer. Its plates alone set the
                // layer's faces, so studs or other materials do not widen it.
                var top = plates.GroupBy(p => p.M.Material).MaxBy(g => g.Sum(p => p.M.Volume))!;
                l.Material = top.Key; l.Named = top.First().M.Named;
                l.C0 = top.Min(p => p.C0); l.C1 = top.Max(p => p.C1);
                var bay = Covered(top.Select(p => (p.S0, p.S1)));
                // A layer its plates cover for half the wall's length or more
                // is solid; a shorter one is framing.
                l.Kind = bay >= 0.5 * (end - span) ? "solid" : "framing";
            }
            else
            {
                var top = l.Members.GroupBy(p => p.M.Material).MaxBy(g => g.Sum(p => p.M.Volume))!;
                l.Material = top.Key; l.Named = top.First().M.Named;
            }
            // Only a solid layer has members of another material inside it, such as studs or
            // insulation.
            l.Inside = l.Kind == "solid" ? l.Members.Where(p => p.M.Material != l.Material).ToList() : [];
            if (l.Inside.Count > 0)
            {
                l.InsideMaterial = l.Inside.GroupBy(p => p.M.Material).MaxBy(g => g.Count())!.Key;
                var height = l.Members.Max(p => p.M.Z1) - l.Members.Min(p => p.M.Z0);
                // A stud stands at least 60 % of the layer's height and is narrower along the wall
                // than a plate can be.
                var studs = l.Inside.Where(p => p.M.Z1 - p.M.Z0 >= 0.6 * height && p.S1 - p.S0 < MinPlate).OrderBy(p => p.S0).ToList();
                if (studs.Count > 0) l.StudWidth = Median(studs.Select(p => p.S1 - p.S0));
                // Spacing is the median centre-to-centre distance of neighbouring studs. Pairs no
                // more than MaxGap apart, such as doubled studs, are left out.
                if (studs.Count > 1) l.Spacing = Median(studs.Zip(studs.Skip(1))
                    .Select(z => (z.Second.S0 + z.Second.S1 - z.First.S0 - z.First.S1) / 2).Where(d => d > MaxGap));
            }
        }
        // Layers are ordered by their middle across the wall, from the side the wall's normal
        // points away from.
        layers = layers.OrderBy(l => (l.C0 + l.C1) / 2).ToList();
        foreach (var l in layers) l.Thickness = l.C1 - l.C0;
        // An air gap is what lies between two layers a gap apart, when gaps
        // become air. Otherwise the gap, or the overlap of two layers, goes to
        // the thicker of the two.
        var withAir = new List<Layer>();
        for (var i = 0; i < layers.Count; i++)
        {
            if (i > 0)
            {
                var a = layers[i - 1]; var b = layers[i]; var gap = b.C0 - a.C1;
                // A gap becomes air only when it rounds to at least 1 mm. A gap of 0.0008 rounds
                // to 0.001 and becomes air, while 0.0004 goes to the thicker neighbour.
                if (gap > 0.0005 && gaps == "air" && Math.Round(gap, 3) >= Tol)
                    withAir.Add(new Layer { Material = AirMaterial, Named = true, Kind = "air", C0 = a.C1, C1 = b.C0, Thickness = gap });
                else if (Math.Abs(gap) > 1e-9)
                {
                    var keep = a.Thickness >= b.Thickness ? a : b;
                    // A negative gap is an overlap, and it is taken off the thicker layer, so the
                    // total thickness still spans from the first face to the last.
                    keep.Thickness += gap;
                    if (gap < -0.0005) w.Notes.Add($"{Label(a)} and {Label(b)} overlap by {-gap * 1000:0.#} mm: taken off {Label(keep)}.");
                }
            }
            withAir.Add(layers[i]);
        }
        // Thicknesses are rounded to the mm and never fall below Tol, so no layer has zero
        // thickness.
        foreach (var l in withAir) l.Thickness = Math.Max(Tol, Math.Round(l.Thickness, 3));
        var names = choice?["materials"] as JsonArray;
        if (names != null) for (var i = 0; i < Math.Min(names.Count, withAir.Count); i++)
            if ((string?)names[i] is { } text && text.Trim().Length > 0) { withAir[i].Source ??= withAir[i].Material; withAir[i].Material = text.Trim(); withAir[i].Named = true; }
        // Layers with no name get a numbered placeholder, so every layer has a material name.
        for (var i = 0; i < withAir.Count; i++) if (withAir[i].Material.Length == 0) { withAir[i].Source = ""; withAir[i].Material = $"Material {i + 1}"; }
        w.Layers = withAir;
        var studded = withAir.FindIndex(l => l.Inside.Count > 0 && l.StudWidth != null);
        w.Frame = frame && studded >= 0;
        // A chosen core is taken only if it is an integer index of a layer that is not air.
        // Otherwise the core is picked from the layers.
        var core = choice?["core"] is JsonValue cv && cv.TryGetValue<int>(out var ci) && ci >= 0 && ci < withAir.Count && withAir[ci].Kind != "air" ? ci
            : -1;
        w.Core = core >= 0 ? core
            : !w.Frame ? (withAir.FindIndex(l => l.Kind != "air" && Structural.IsMatch(l.Material)) is var s && s >= 0 ? s
                : studded >= 0 ? studded : withAir.Select((l, i) => (l, i)).Where(x => x.l.Kind != "air").MaxBy(x => x.l.Thickness).i)
            : studded;
        // A chosen core other than the studded layer turns framing off, because the frame is
        // written for the core layer.
        if (w.Frame && w.Core != studded) w.Frame = false;
        w.Name = (string?)choice?["name"] is { Length: > 0 } n ? n.Trim() : null;
        // The layers laid out one after another from the first one's face.
        var c = withAir[0].C0;
        // Each layer's Rc is its place in the drawn build-up. For layers 0.013, 0.095 and 0.013
        // starting at C = 0.2, the middle one spans 0.213 to 0.308, whatever the solids' own faces
        // are.
        foreach (var l in withAir) { l.Rc0 = c; l.Rc1 = c += l.Thickness; }
        var core0 = withAir[w.Core];
        var cm = core0.Own.ToList();
        // The core's own plates set the wall's length and height. A core with no plates, such as a
        // framing or renamed layer, falls back to all its members.
        var rep = cm.Count > 0 ? cm : core0.Members;
        (w.S0, w.S1) = (rep.Min(p => p.S0), rep.Max(p => p.S1));
        (w.Z0, w.Z1) = (rep.Min(p => p.M.Z0), rep.Max(p => p.M.Z1));
    }

    static string Label(Layer l) => $"„{l.Material}”";

    /// <summary>
    /// The length the spans cover, taking the overlap back.
    /// </summary>
    static double Covered(IEnumerable<(double A, double B)> spans)
    {
        double sum = 0, reach = double.MinValue;
        // Spans are walked in order of start, and only the part beyond the furthest reach so far
        // is counted. For (0,2) and (1,3) the result is 3, not 4.
        foreach (var (a, b) in spans.OrderBy(x => x.A))
        {
            var from = Math.Max(a, reach);
            if (b > from) sum += b - from;
            reach = Math.Max(reach, b);
        }
        return sum;
    }

    static double Median(IEnumerable<double> xs)
    {
        var v = xs.OrderBy(x => x).ToList();
        // An empty input gives 0. An even count gives the mean of the two middle values.
        return v.Count == 0 ? 0
            : v.Count % 2 == 1 ? v[v.Count / 2]
            : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>
    /// The openings through a wall: a hole every solid layer over it has alike
    /// becomes an opening, as small as the smallest of them; a hole in some of
    /// those layers only is noted and the wall left whole there. A member named
    /// after an opening fills the opening it stands in.
    /// </summary>
    static void Read(Wall w)
    {
        foreach (var l in w.Layers.Where(l => l.Kind == "solid"))
            l.Holes = Holes(w, l.Own.ToList());
        var bays = w.Layers.Where(l => l.Kind == "solid").ToList();
        var holes = bays.SelectMany(l => l.Holes).ToList();
        var seen = new List<Hole>();
        foreach (var h in holes)
        {
            // Holes matching one already seen are the same opening seen from another layer.
            if (seen.Any(x => Same(x, h))) continue;
            seen.Add(h);
            // Only layers whose own plates run over the whole hole's length, within 2 mm, are
            // asked whether they have the hole.
            var layers = bays.Where(l => Covered(l.Own.Select(p => (Math.Max(p.S0, h.S0), Math.Min(p.S1, h.S1)))) >= h.S1 - h.S0 - 0.002).ToList();
            var found = layers.Select(l => (l, hole: l.Holes.FirstOrDefault(x => Same(x, h)))).ToList();
            // If any layer over the hole lacks it, no opening is made there. Only the layers that
            // have it are reported.
            if (found.Any(x => x.hole == null))
            {
                var at = found.Where(x => x.hole != null).Select(x => Label(x.l));
                w.Notes.Add($"An opening {(h.S1 - h.S0) * 1000:0} × {(h.Head - h.Sill) * 1000:0} mm in {string.Join(", ", at)} only: the wall is left whole there.");
                foreach (var lh in found.Where(x => x.hole != null))
                    w.Differences.Add(new Difference(lh.l.Own.First().M.E.Id, lh.l.Own.First().M.E.Name, $"its opening at {(h.S0 - w.S0) * 1000:0} mm is in no other layer", (h.S1 - h.S0) * 1000));
            }
            else
            {
                var hs = found.Select(x => x.hole!).ToList();
                // The opening is where all the layers' holes coincide. For holes 0.90 and 0.92
                // wide it is the narrower one, and the wider hole is reported as a difference.
                var op = new Opening(hs.Max(x => x.S0), hs.Min(x => x.S1), hs.Max(x => x.Sill), hs.Min(x => x.Head), null, "opening");
                foreach (var (l, hole) in found)
                    if (new[] { op.S0 - hole!.S0, hole.S1 - op.S1, op.Sill - hole.Sill, hole.Head - op.Head }.Max() is var d1 && d1 > Tol)
                        w.Differences.Add(new Difference(l.Own.First().M.E.Id, l.Own.First().M.E.Name, $"its opening is {d1 * 1000:0.#} mm larger than the wall's", d1 * 1000));
                w.Openings.Add(op);
            }
        }
        var fills = w.Members.Where(p => p.M.Fill != null).ToList();
        for (var u = 0; u < w.Openings.Count; u++)
        {
            var o = w.Openings[u];
            var hit = fills.FirstOrDefault(p =>
            {
                var c = (p.S0 + p.S1) / 2;
                // A filling takes the first opening that its centre stands within, with 15 cm to
                // spare on every side. Each filling fills at most one opening.
                return c > o.S0 - 0.15 && c < o.S1 + 0.15 && (p.M.Z0 + p.M.Z1) / 2 > o.Sill - 0.15 && (p.M.Z0 + p.M.Z1) / 2 < o.Head + 0.15;
            });
            if (hit == null) continue;
            fills.Remove(hit); w.Openings[u] = o with { Fill = hit.M, Kind = hit.M.Fill! };
        }
        foreach (var p in fills) w.Notes.Add($"„{p.M.E.Name}\u201d stands in no opening found through the wall: it stays as it is.");
        // Fillings matched to no opening leave the wall, so they are not superseded with it.
        w.Members.RemoveAll(p => fills.Contains(p));
    }

    /// <summary>
    /// Two holes are the same when they overlap by more than half of the smaller, both along the
    /// wall and in height.
    /// </summary>
    static bool Same(Hole a, Hole b) => Overlap(a.S0, a.S1, b.S0, b.S1) > 0.5 * Math.Min(a.S1 - a.S0, b.S1 - b.S0)
                                     && Overlap(a.Sill, a.Head, b.Sill, b.Head) > 0.5 * Math.Min(a.Head - a.Sill, b.Head - b.Sill);

    /// <summary>
    /// The holes through a layer's own solids, read off their level faces: an
    /// underside as deep as the layer is a head, and the highest upper side
    /// below it its sill, or else the layer's base.
    /// </summary>
    static List<Hole> Holes(Wall w, List<Placed> own)
    {
        if (own.Count == 0) return [];
        var z0 = own.Min(p => p.M.Z0); var z1 = own.Max(p => p.M.Z1);
        var (c0, c1) = (own.Min(p => p.C0), own.Max(p => p.C1));
        double S(Vec3 q) => Vec2.Dot(new Vec2(q.X, q.Y) - w.O, w.U);
        double C(Vec3 q) => Vec2.Dot(new Vec2(q.X, q.Y) - w.O, w.N);
        var faces = new List<(double Z, double A, double B, double C0, double C1, bool Out)>();
        foreach (var p in own)
        {
            var verts = p.M.V;
            foreach (var (ai, bi, ci) in p.M.T)
            {
                var n = Vec3.Cross(verts[bi] - verts[ai], verts[ci] - verts[ai]);
                var len = n.Length;
                // Only level triangles are kept: a normal within about 2.6° of vertical.
                if (len < 1e-12 || Math.Abs(n.Z / len) < 0.999) continue;
                var z = (verts[ai].Z + verts[bi].Z + verts[ci].Z) / 3;
                // The layer's own bottom and top faces are left out, so only faces inside its
                // height can bound a hole.
                if (z <= z0 + 0.002 || z >= z1 - 0.002) continue;
                var s = new[] { S(verts[ai]), S(verts[bi]), S(verts[ci]) };
                var cc = new[] { C(verts[ai]), C(verts[bi]), C(verts[ci]) };
                // Heights are rounded to 0.1 mm so that the faces of one level group together.
                faces.Add((Math.Round(z, 4), s.Min(), s.Max(), cc.Min(), cc.Max(), n.Z < 0));
            }
        }
        // A downward face as deep as 90 % of the layer and longer than 5 cm is a hole's head.
        var across = Merge(faces.Where(f => f.Out).ToList()).Where(h => h.C1 - h.C0 >= 0.9 * (c1 - c0) && h.S1 - h.S0 > 0.05).ToList();
        var down = Merge(faces.Where(f => !f.Out).ToList()).Where(h => h.C1 - h.C0 >= 0.9 * (c1 - c0)).ToList();
        var holes = new List<Hole>();
        foreach (var h in across)
        {
            // The sill is the highest upward face below the head that covers half its length.
            // Without one the hole reaches the layer's base, as a door's does.
            var lo = down.Where(s => s.Z < h.Z - 0.002 && Overlap(s.S0, s.S1, h.S0, h.S1) > 0.5 * (h.S1 - h.S0)).Select(s => s.Z).DefaultIfEmpty(z0).Max();
            holes.Add(new Hole(h.S0, h.S1, lo, h.Z));
        }
        return holes;
    }

    /// <summary>
    /// Level faces at one height merged into runs along the wall, each as deep
    /// across it as its faces together.
    /// </summary>
    static List<(double Z, double S0, double S1, double C0, double C1)> Merge(IEnumerable<(double Z, double A, double B, double C0, double C1, bool Out)> faces) =>
        faces.GroupBy(f => f.Z).SelectMany(g =>
        {
            var runs = new List<(double Z, double S0, double S1, double C0, double C1)>();
            foreach (var f in g.OrderBy(x => x.A))
            {
                // Faces less than 2 mm apart along the wall join one run, so a face split into
                // triangles reads as one.
                if (runs.Count > 0 && f.A <= runs[^1].S1 + 0.002)
                {
                    var last = runs[^1];
                    runs[^1] = (last.Z, last.S0, Math.Max(last.S1, f.B), Math.Min(last.C0, f.C0), Math.Max(last.C1, f.C1));
                }
                else runs.Add((f.Z, f.A, f.B, f.C0, f.C1));
            }
            return runs;
        }).ToList();

    /// <summary>A hole in a layer: its span along the wall, and its sill and head.</summary>
    sealed record Hole(double S0, double S1, double Sill, double Head);

    /// <summary>
    /// How far each member lies off the wall to be drawn: its faces off its
    /// layer's, its base and top off the wall's, and the ends of a layer's only
    /// member too; and a solid layer whose volume is not the drawn one, the
    /// openings aside.
    /// </summary>
    static void Measure(Wall w)
    {
        // This is the openings' total area in the wall's plane, taken off the drawn volume.
        var opened = w.Openings.Sum(o => (o.S1 - o.S0) * (o.Head - o.Sill));
        foreach (var l in w.Layers.Where(l => l.Kind != "air"))
        {
            var own = l.Kind == "solid" ? l.Own.ToList() : l.Members;
            foreach (var p in own)
            {
                var dz = new[] { p.C0 - l.Rc0, p.C1 - l.Rc1, p.M.Z0 - w.Z0, p.M.Z1 - w.Z1 };
                // A solid layer made of a single plate also has its ends compared with the wall's.
                // With several plates the ends are the joints between them.
                var ds = l.Kind == "solid" && own.Count == 1
                    ? dz.Concat([p.S0 - w.S0, p.S1 - w.S1])
                    : dz;
                var m = ds.MaxBy(Math.Abs)!;
                // The largest deviation names the side. When two are equal, the earlier case in
                // this order wins.
                var what = m switch { _ when Math.Abs(m) <= Tol => null!, _ when m == p.C0 - l.Rc0 => "its face",
                    _ when m == p.C1 - l.Rc1 => "its other face", _ when m == p.M.Z0 - w.Z0 => "its base",
                    _ when m == p.M.Z1 - w.Z1 => "its top", _ when m == p.S0 - w.S0 => "its start", _ => "its end" };
                if (m is var v && Math.Abs(v) > Tol)
                    w.Differences.Add(new Difference(p.M.E.Id, p.M.E.Name, $"{what} is {Math.Abs(v) * 1000:0.#} mm off the wall's", Math.Abs(v) * 1000));
            }
            if (l.Kind != "solid") continue;
            // The drawn volume is length × height minus openings, times thickness. For a 4 × 2.5
            // wall with 2 m² of openings and 0.1 thickness, that is 0.8 m³.
            var drawn = ((w.S1 - w.S0) * (w.Z1 - w.Z0) - opened) * l.Thickness;
            var measured = l.Members.Sum(p => p.M.Volume);
            // A difference above 0.5 % is reported on the layer's biggest plate, unless that plate
            // already has one.
            if (drawn > 1e-9 && Math.Abs(measured - drawn) / drawn > 0.005 && own.Count > 0)
            {
                var p = own.MaxBy(x => x.M.Volume)!;
                if (!w.Differences.Any(x => x.Id == p.M.E.Id))
                    w.Differences.Add(new Difference(p.M.E.Id, p.M.E.Name, $"the layer's volume is {(measured > drawn ? "+" : "")}{(measured - drawn) / drawn * 100:0.#} % the wall's", Math.Abs(measured - drawn) / (l.Thickness * (w.Z1 - w.Z0)) * 1000));
            }
        }
    }

    /// <summary>
    /// Makes the walls the selection holds, with their types and openings, and
    /// deals with the solids they were made of.
    /// </summary>
    public static JsonObject Make(ICommandContext ctx, JsonObject a, IPathElements paths)
    {
        var mode = (string?)a["originals"] ?? "hide";
        if (!OriginalModes.Contains(mode)) throw new CommandException("The solids are kept hidden (hide), deleted (delete) or kept (keep).");
        var found = Find(ctx.Model, ctx.Services, a);
        // With no wall found, the first solid left out and its reason are given.
        if (found.Walls.Count == 0) throw new CommandException(found.Left.Count > 0
            ? $"No wall found in the selection: {found.Left[0].Owner.Name}: {found.Left[0].Why}."
            : "No wall found in the selection: select the solids of its layers.");
        var made = Json(found);
        var items = new JsonArray();
        var types = new Dictionary<string, Entity>();
        var fillTypes = new Dictionary<string, Entity>();
        var ids = new List<string>();
        for (var k = 0; k < found.Walls.Count; k++)
        {
            var w = found.Walls[k];
            var wall = MakeWall(ctx, w, types);
            ids.Add(wall.Id);
            var opens = new JsonArray();
            foreach (var o in w.Openings)
            {
                var op = MakeOpening(ctx, wall, w, o, fillTypes);
                if (op != null) opens.Add(op);
            }
            var first = w.Members[0].M.E;
            var result = Groups.Of(ctx.Model, first.Id);
            if (result != null) EditRelations.RelateAll(ctx, "IfcRelAssignsToGroup", result.Id, [wall.Id]);
            // The solids the wall was made of, and those filling its openings.
            var ends = w.Members.Select(p => p.M.E.Id).Concat(w.Openings.Where(x => x.Fill != null).Select(x => x.Fill!.E.Id)).Distinct().ToList();
            Originals(ctx, ends, wall.Id, mode);
            items.Add(new JsonObject { ["id"] = wall.Id, ["typeId"] = Walls.TypeOf(ctx.Model, wall.Id)?.Id, ["openings"] = opens });
        }
        // Joined once they are all made, so that each meets the others.
        foreach (var id in ids) Joins.Auto(ctx, paths, id);
        made["made"] = items;
        return made;
    }

    /// <summary>
    /// A wall of a type with its layers, shared by walls alike, laid on the
    /// solids so that its layers begin where theirs do.
    /// </summary>
    static Entity MakeWall(ICommandContext ctx, Wall w, Dictionary<string, Entity> types)
    {
        var specs = w.Layers.Select((l, i) => new LayerSpec(l.Material, l.Thickness, i == w.Core)).ToList();
        // The key covers layers, core and, when framed, the stud section and spacing, so walls
        // alike share one type within a run.
        var key = string.Join("|", specs.Select(s => $"{s.Material}:{s.Thickness}:{s.Core}")) + (w.Frame ? $"|frame:{FrameSection(w)}:{w.Layers[w.Core].Spacing:0.###}" : "");
        if (!types.TryGetValue(key, out var type))
        {
            // A wall type of the same name, layers and framing is reused.
            var name = w.Name ?? WallTypes.DefaultName(specs);
            // An existing type is reused only if its name matches regardless of case, and its
            // layers, core and presence of a frame all match.
            type = ctx.Model.OfClass("IfcWallType").FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
                && string.Join("|", LayerSets.LayersOf(ctx.Model, t.Id).Select(l => $"{ctx.Model.Get(l.Material)?.Name}:{l.Thickness}:{l.Core}"))
                   == string.Join("|", specs.Select(s => $"{s.Material}:{s.Thickness}:{s.Core}")) && (t.Attrs[FrameKey] != null) == w.Frame)
                ?? WallTypes.Create(ctx, name, specs, null, null, ForeignElements.NoLintel.ToJson());
            // A reused or new type lacking a frame bag gets one, in place, when the wall is
            // framed.
            if (w.Frame && type.Attrs[FrameKey] == null)
            {
                var attrs = type.CloneAttrs();
                var frame = new JsonObject { ["construction"] = "timberFrame", ["studSection"] = FrameSection(w) };
                if (w.Layers[w.Core].Spacing is { } sp && sp > MaxGap) frame["spacing"] = Math.Round(sp, 3);
                attrs[FrameKey] = frame;
                ctx.Replace(type = type.With(attrs: attrs));
            }
            types[key] = type;
        }
        // The wall's storey is used when found. Otherwise it is the highest storey at or below its
        // base, or else the first storey.
        var storey = w.Storey is { } s && ctx.Model.Get(s) is { } found ? found
            : Spatial.Storeys(ctx.Model).Where(s => s.Num("elevation", 0) <= w.Z0 + Tol).MaxBy(s => s.Num("elevation", 0))
              ?? Spatial.Storeys(ctx.Model).First();
        var core = w.CoreMiddle;
        // The axis runs through the middle of the core at the core's place across the wall.
        var a = w.O + w.U * w.S0 + w.N * core;
        var b = w.O + w.U * w.S1 + w.N * core;
        var made = Walls.AddUnjoined(ctx, storey.Id, a, b, Math.Round(w.Z1 - w.Z0, 4),
            Math.Round(w.Z0 - storey.Num("elevation", 0), 4), type);
        made = ctx.Model.Get(made.Id)!;
        // Flipped when its first layer lies on the other side of the core than
        // the solids' first layer does.
        var band = Walls.Section(ctx.Model, made).First(x => x.Index == 0);
        // The wall is flipped when its first layer falls on the other side of its axis from the
        // solids' first layer.
        if ((band.From + band.To) / 2 > 0 != (w.Layers[0].Rc0 + w.Layers[0].Rc1) / 2 - core > 0) Walls.Flip(ctx, made, "y");
        made = ctx.Model.Get(made.Id)!;
        // its layers begin where the solids' ones begin, not where its own skins do.
        var near = Walls.Section(ctx.Model, made).Min(x => x.From);
        // The wall is shifted across so that its nearest face lands on the solids' first face.
        var drop = w.Layers[0].Rc0 - (core + near);
        if (Math.Abs(drop) > 1e-6)
        {
            var attrs = made.CloneAttrs();
            var p0 = a + w.N * drop; var p1 = b + w.N * drop;
            attrs["start"] = new JsonArray(p0.X, p0.Y); attrs["end"] = new JsonArray(p1.X, p1.Y);
            ctx.Replace(made = made.With(attrs: attrs));
        }
        return ctx.Model.Get(made.Id)!;
    }

    static string FrameSection(Wall w) => FrameSection(w.Layers[w.Core]);
    /// <summary>
    /// A missing stud width defaults to 45 mm. A stud 0.045 wide in a 0.095 layer reads "45x95 mm".
    /// </summary>
    static string FrameSection(Layer l) => $"{Math.Round((l.StudWidth ?? 0.045) * 1000):0}x{Math.Round(l.Thickness * 1000):0} mm";

    /// <summary>
    /// An opening with a member filling it becomes a door or a window of its
    /// size, of a type shared by those alike; one without is a bare opening.
    /// One that cannot be made is noted.
    /// </summary>
    static string? MakeOpening(ICommandContext ctx, Entity wall, Wall w, Opening op, Dictionary<string, Entity> fillTypes)
    {
        var along = Math.Round((op.S0 + op.S1) / 2 - w.S0, 4);
        var width = Math.Round(op.S1 - op.S0, 4);
        var height = Math.Round(op.Head - op.Sill, 4);
        try
        {
            if (op.Fill == null)
                return Openings.AddBare(ctx, wall, along, Math.Round(op.Sill - w.Z0, 4), width, height).Id;
            var door = op.Kind == "door";
            // Fillings of one kind, size and sill share a type within a run.
            var key = $"{op.Kind}:{width}:{height}:{Math.Round(op.Sill - w.Z0, 4)}";
            if (!fillTypes.TryGetValue(key, out var type))
            {
                var name = $"{(door ? "Door" : "Window")} {width * 1000:0}×{height * 1000:0}";
                var spec = (door ? JoinerySpec.DefaultDoor(name) : JoinerySpec.DefaultWindow(name)) with
                {
                    Width = width, Height = height, SillHeight = door ? 0 : Math.Round(op.Sill - w.Z0, 4),
                    Details = new JoineryDetails(new JoineryReveal("none", null, 0.015), null, null, null, null, null, null, null, null, null, null, null),
                    Lintel = ForeignElements.NoLintel, Board = new JoineryBoard(0, 0), Threshold = 0,
                };
                fillTypes[key] = type = Openings.CreateType(ctx, spec);
            }
            return Openings.AddFill(ctx, wall, type, along, Math.Round(op.Sill - w.Z0, 4)).Id;
        }
        catch (CommandException ex) { w.Notes.Add($"An opening at {along * 1000:0} mm was not made: {ex.Message}"); return null; }
    }

    /// <summary>
    /// The solids the wall was made of: kept as they are, hidden behind the
    /// wall, or deleted together with any group they leave empty.
    /// </summary>
    static void Originals(ICommandContext ctx, List<string> ids, string wallId, string mode)
    {
        // A supersededBy mark hides a solid and links it to its wall so that Show can find it.
        if (mode == "keep") return;
        var groups = new HashSet<string>();
        foreach (var id in ids)
        {
            if (ctx.Model.Get(id) is not { } e) continue;
            if (mode == "delete")
            {
                if (Groups.Of(ctx.Model, id) is { } g) groups.Add(g.Id);
                // Groups are collected before removal, since the solid's group cannot be looked up
                // afterwards.
                ctx.Remove(id);
            }
            else
            {
                var attrs = e.CloneAttrs();
                attrs["supersededBy"] = wallId;
                ctx.Replace(e.With(attrs: attrs));
            }
        }
        // Groups are dropped only after every solid has been removed, so a group is judged empty
        // once.
        if (groups.Count > 0) Groups.DropEmpty(ctx, groups);
    }

    /// <summary>
    /// Shows the solids of a wall again, as if the wall had not been made of them.
    /// </summary>
    public static JsonObject Show(ICommandContext ctx, JsonObject a)
    {
        var id = (string?)a["id"] ?? throw new CommandException("Select the wall made of the solids.");
        // Either the wall or one of its superseded solids may be selected. A solid leads to its
        // wall.
        var wall = ctx.Model.Get(id)?.Str("supersededBy") ?? id;
        var n = 0;
        foreach (var e in ctx.Model.Entities.Where(e => e.Str("supersededBy") == wall).ToList())
        {
            var attrs = e.CloneAttrs(); attrs.Remove("supersededBy");
            ctx.Replace(e.With(attrs: attrs));
            n++;
        }
        // Solids deleted or kept, rather than hidden, leave nothing to show, and that is refused.
        if (n == 0) throw new CommandException("This wall keeps no solids it was made of.");
        return new JsonObject { ["shown"] = n };
    }

    static JsonObject Json(Found f) => new()
    {
        ["walls"] = new JsonArray([.. f.Walls.Select((w, i) => (JsonNode)new JsonObject
        {
            ["index"] = i,
            ["name"] = w.Name ?? WallTypes.DefaultName([.. w.Layers.Select((l, j) => new LayerSpec(l.Material, l.Thickness, j == w.Core))]),
            ["length"] = Math.Round(w.S1 - w.S0, 4),
            ["height"] = Math.Round(w.Z1 - w.Z0, 4),
            ["base"] = Math.Round(w.Z0, 4),
            ["thickness"] = Math.Round(w.Layers.Sum(l => l.Thickness), 4),
            ["core"] = w.Core,
            ["frame"] = w.Frame,
            ["frameSection"] = w.Layers.FirstOrDefault(l => l.StudWidth != null) is { } s ? FrameSection(s) : null,
            ["layers"] = new JsonArray([.. w.Layers.Select((l, j) => (JsonNode)new JsonObject
            {
                ["material"] = l.Material, ["named"] = l.Named, ["thickness"] = l.Thickness, ["kind"] = l.Kind,
                ["core"] = j == w.Core,
                ["members"] = new JsonArray([.. l.Members.Select(p => (JsonNode)p.M.E.Id)]),
                ["inside"] = l.Inside.Count, ["insideMaterial"] = l.InsideMaterial,
                ["studWidth"] = l.StudWidth is { } sw ? Math.Round(sw, 4) : null,
                ["spacing"] = l.Spacing is { } sp ? Math.Round(sp, 3) : null,
            })]),
            ["openings"] = new JsonArray([.. w.Openings.Select(o => (JsonNode)new JsonObject
            {
                ["along"] = Math.Round((o.S0 + o.S1) / 2 - w.S0, 4), ["sill"] = Math.Round(o.Sill - w.Z0, 4),
                ["width"] = Math.Round(o.S1 - o.S0, 4), ["height"] = Math.Round(o.Head - o.Sill, 4),
                ["kind"] = o.Kind, ["fill"] = o.Fill?.E.Id,
            })]),
            ["differences"] = new JsonArray([.. w.Differences.Select(d => (JsonNode)new JsonObject
            {
                ["id"] = d.Id, ["name"] = d.Name, ["what"] = d.What, ["mm"] = Math.Round(d.Mm, 1),
            })]),
            ["notes"] = new JsonArray([.. w.Notes.Select(n => (JsonNode)n)]),
            ["members"] = w.Members.Count,
        })]),
        ["left"] = new JsonArray([.. f.Left.Select(x => (JsonNode)new JsonObject { ["id"] = x.Owner.Id, ["name"] = x.Owner.Name, ["why"] = x.Why })]),
    };

    /// <summary>A layer of a wall: its members, its material and its place across the wall.</summary>
    sealed class Layer
    {
        public double C0, C1;
        public string Material = "";
        /// <summary>The material its members were read with, when a chosen name or a placeholder replaced it.</summary>
        public string? Source;
        public bool Named;
        public string Kind = "solid";
        public List<Placed> Members = [];
        public List<Placed> Inside = [];
        public string? InsideMaterial;
        public double Thickness;
        public double? StudWidth, Spacing;
        public double Rc0, Rc1;
        public List<Hole> Holes = [];
        /// <summary>Its plates of its own material.</summary>
        public IEnumerable<Placed> Own => Members.Where(p => p.M.Plate && p.M.Material == (Source ?? Material));
    }

    sealed record Opening(double S0, double S1, double Sill, double Head, Member? Fill, string Kind);

    sealed record Difference(string Id, string Name, string What, double Mm);

    /// <summary>A wall found: its origin and direction, its members, layers and openings.</summary>
    sealed class Wall
    {
        public required Vec2 O;
        public required Vec2 U;
        public double S0, S1, Z0, Z1;
        public int Core;
        public string? Storey;
        public string? Name;
        public bool Frame;
        public Vec2 N => U.Perp;
        public double CoreMiddle => (Layers[Core].Rc0 + Layers[Core].Rc1) / 2;
        public List<Placed> Members = [];
        public List<Layer> Layers = [];
        public List<Opening> Openings = [];
        public List<Difference> Differences = [];
        public List<string> Notes = [];
    }

    sealed record Found(List<Wall> Walls, List<(Entity Owner, string Why)> Left);
}
