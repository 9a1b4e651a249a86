using Zensaren.Geometry;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Furniture;

/// <summary>
/// The catalogue of furniture models, read from the embedded register. For each
/// model it holds the sizes, a stretch zone per axis, the slots that give each
/// mesh piece a material role, and the IFC predefined and object types. It also
/// builds a unit's meshes and plan lines at a given size.
/// </summary>
public static class FurnitureModels
{
    public const string Key = "model";

    private static IReadOnlyList<FurnitureModel>? _all;
    private static readonly object Gate = new();
    public static IReadOnlyList<FurnitureModel> All
    {
        get
        {
            // The lock is taken only on first use; inside it ??= makes sure the register is read
            // only once.
            if (_all is not null)
            {
                return _all;
            }
            lock (Gate)
            {
                return _all ??= Read();
            }
        }
    }

    public static FurnitureModel? Find(string? id) =>
        id is null ? null : All.FirstOrDefault(m => m.Id == id) ?? UserModels.Find(id);
    /// <summary>
    /// An unknown or missing model falls back to the first model in the register, so the register
    /// must not be empty.
    /// </summary>
    public static FurnitureModel Of(Spec s) => Find(s.Str(Key)) ?? All[0];

    private static IReadOnlyList<FurnitureModel> Read()
    {
        using var source = typeof(FurnitureModels).Assembly.GetManifestResourceStream("furniture-assets.json")
            ?? throw new InvalidOperationException("The furniture models' register is missing from Zensaren.Furniture.");
        var root = JsonNode.Parse(source)!;
        var models = new List<FurnitureModel>();
        foreach (JsonNode? m in root["models"]!.AsArray())
        {
            var zones = new (double a, double b)?[3];
            for (int a = 0; a < 3; a++)
            {
                // The zones are keyed "x", "y" and "z". Anything but a pair of numbers leaves that
                // axis without a zone, and the axis then scales in proportion.
                JsonArray? z = m!["zones"]?[$"{"xyz"[a]}"] as JsonArray;
                if (z is not null && z.Count == 2)
                {
                    zones[a] = ((double)z[0]!, (double)z[1]!);
                }
            }

            // A model with no "slots" object fails the read, as do missing id, name, group, types,
            // sizes, licence or source.
            var slots = m!["slots"]!.AsObject().ToDictionary(p => p.Key, p => (string)p.Value!);
            models.Add(new FurnitureModel(
                (string)m["id"]!, (string)m["name"]!, (string)m["group"]!,
                (string)m["predefined"]!, (string)m["objectType"]!,
                Natural: Numbers(m["natural"]), Size: Numbers(m["size"]), Min: Numbers(m["min"]),
                Max: Numbers(m["max"]),
                zones, slots,
                Mount: (double)(m["mount"] ?? 0.0),
                Against: (bool)(m["against"] ?? true),
                Seats: (bool)(m["seats"] ?? false),
                Licence: (string)m["licence"]!,
                Source: (string)m["source"]!));
        }
        return models;
    }

    private static double[] Numbers(JsonNode? n) => n!.AsArray().Select(x => (double)x!).ToArray();

    /// <summary>
    /// A distance along one axis of the model's natural size, moved onto the size
    /// asked for. Only what lies between the zone's two marks is stretched; what
    /// lies beyond them is carried along unchanged. With no zone the axis is
    /// scaled in proportion.
    /// </summary>
    public static double Stretch(double u, double natural, double target, (double a, double b)? zone)
    {
        // A model with no natural extent on this axis would divide by zero; its points are
        // returned unmoved.
        if (natural < 1e-9)
        {
            return u;
        }
        if (zone is not var (a, b))
        {
            return u * target / natural;
        }
        // The parts outside the zone keep their natural length, and the joint takes up all the
        // rest of the target. A target smaller than those outer parts makes need negative.
        double lo = a * natural, hi = b * natural, joint = hi - lo, need = target - (natural - joint);
        if (joint < 1e-9)
        {
            // A zone with no width cannot stretch, so every point past it is moved on by the whole
            // difference in size.
            return u <= lo ? u : u + need - joint;
        }
        // Example: natural 2.0 with zone (0.25, 0.75) gives lo 0.5, hi 1.5 and joint 1.0. A target
        // of 3.0 needs 2.0 for the joint. Then u 1.0 maps to 1.5, and u 2.0 maps to 3.0, so the
        // far end lands on the target.
        return u <= lo ? u : u >= hi ? u + need - joint : lo + (u - lo) * need / joint;
    }

    /// <summary>
    /// The catalog as the web catalog reads it, with the swatches and the looks -
    /// which swatch goes with which role for each look.
    /// </summary>
    public static JsonObject Catalog() => new()
    {
        ["models"] = new JsonArray(All.Select(m => (JsonNode)new JsonObject
        {
            ["id"] = m.Id,
            ["name"] = m.Name,
            ["group"] = m.Group,
            ["predefined"] = m.Predefined,
            ["objectType"] = m.ObjectType,
            ["size"] = Arr(m.Size),
            ["min"] = Arr(m.Min),
            ["max"] = Arr(m.Max),
            ["mount"] = m.Mount,
            ["against"] = m.Against,
            ["roles"] = new JsonArray(m.Roles.Select(r => (JsonNode)r).ToArray()),
            ["zones"] = new JsonArray(m.Zones.Select(z => z is { } v ? Arr([v.a, v.b]) : null).ToArray()),
            ["thumbnail"] = $"furniture-models/{m.Id}.png",
            ["licence"] = m.Licence,
            ["source"] = m.Source
        }).ToArray()),
        ["swatches"] = new JsonObject(new List<KeyValuePair<string, JsonNode?>>(
            Swatches.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, new JsonArray(p.Value.Select(n => (JsonNode)new JsonObject
            {
                ["name"] = n, ["color"] = FurnitureKinds.ColorOf(n)
            }).ToArray()))))),
        ["looks"] = new JsonArray(Looks.Select(l => (JsonNode)new JsonObject
        {
            ["key"] = l.key,
            ["label"] = l.label,
            ["materials"] = new JsonObject(new List<KeyValuePair<string, JsonNode?>>(
                l.roles.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, JsonValue.Create(p.Value)))))
        }).ToArray())
    };

    private static JsonArray Arr(double[] v) => new(v.Select(x => (JsonNode)x).ToArray());

    // Built bodies, keyed by model and size; cleared once it grows past its limit.
    private static readonly Dictionary<string, Body> Bodies = new();

    /// <summary>
    /// Draws a furniture unit: its model's parts as meshes, lifted by the unit's
    /// mount height, its plan outline and the lines between its seats. Where the
    /// model cannot be read, a warning and a rectangle stand in its place.
    /// </summary>
    public static void Build(Builder b, Spec s)
    {
        FurnitureModel m = Of(s);
        var (w, d, h) = SizeOf(s, m);
        // The unit may be mounted above the floor, never below it.
        double mount = Math.Max(0.0, s.Num("mount", m.Mount));
        Body? body = Stretched(m, w, d, h);
        if (body is null)
        {
            // The model could not be read: say so, and mark the footprint.
            b.Warnings.Add($"The model \u201E{m.Name}\u201D could not be read.");
            // The rectangle is centred on the unit's origin, as the built meshes are.
            b.PlanRect("symbol", -w / 2, w / 2, -d / 2, d / 2, 0);
            return;
        }

        foreach ((string kind, Vec3[] verts, (int a, int b, int c)[] tris) in body.Parts)
        {
            // Only Z is lifted, so the plan lines and seat lines stay as built.
            b.Mesh(kind, verts.Select(v => v with { Z = v.Z + mount }).ToList(), tris);
        }

        // A unit mounted at or near 1.2 m and above is drawn as overhead in plan.
        string lineType = mount + 0.05 >= 1.2 ? "overhead" : "symbol";
        foreach (Vec2[] line in body.Plan)
        {
            b.Line(lineType, line.Select(p => (p.X, p.Y)).ToArray());
        }
        // The lines between the seats, in the same line type.
        foreach (Vec2[] line in body.Seats)
        {
            b.LineFrom(1, lineType, line.Select(p => (p.X, p.Y)));
        }
    }

    /// <summary>
    /// The size a model is asked for, held by the model to its own range.
    /// </summary>
    public static (double W, double D, double H) SizeOf(Spec s, FurnitureModel m) => (
        m.Clamp(0, s.W),
        m.Clamp(1, s.D),
        m.Clamp(2, s.H));

    public static Body? Stretched(FurnitureModel m, double w, double d, double h)
    {
        // The sizes are rounded to five decimals in the invariant culture, so the key is the same
        // whatever the culture. Sizes that differ only beyond the fifth decimal share one body.
        string key = $"{m.Id}|{w.ToString("0.#####", CultureInfo.InvariantCulture)}|{d.ToString("0.#####", CultureInfo.InvariantCulture)}|{h.ToString("0.#####", CultureInfo.InvariantCulture)}";
        lock (Bodies)
        {
            if (Bodies.TryGetValue(key, out Body? hit))
            {
                return hit;
            }
        }

        // The lock is released while the body is made, so two callers may build the same key at
        // once; the later one's entry stays.
        Body? made = Make(m, w, d, h);
        lock (Bodies)
        {
            // The whole cache is dropped rather than trimmed, which keeps it at no more than 257
            // entries.
            if (Bodies.Count > 256)
            {
                Bodies.Clear();
            }
            Bodies[key] = made!;
        }
        return made;
    }

    private static Body? Make(FurnitureModel m, double w, double d, double h)
    {
        ModelMesh? mesh = ModelMeshes.Get(m.Id);
        if (mesh is null)
        {
            return null;
        }

        // The pieces are gathered by role through the model's slots; a piece
        // with no slot goes with the body.
        double[] target = [w, d, h];
        var parts = new List<(string kind, Vec3[] verts, (int a, int b, int c)[] tris)>();
        // The parts come out in the role order, and a role with no triangles is left out.
        foreach (string role in FurnitureKinds.RoleOrder)
        {
            var verts = new List<Vec3>();
            var tris = new List<(int a, int b, int c)>();
            foreach ((string kind, Vec3[] pv, (int a, int b, int c)[] pt) in mesh.Pieces.Where(p => m.Slots.GetValueOrDefault(p.kind, "body") == role))
            {
                // Each piece's triangle indices are shifted by the vertices already gathered,
                // because the pieces of one role share one vertex list.
                int at = verts.Count;
                verts.AddRange(pv.Select(At));
                tris.AddRange(pt.Select(t => (t.a + at, t.b + at, t.c + at)));

                // A mesh point, moved to the mesh's minimum corner and scaled,
                // stretched along each axis onto the size asked for and centred
                // in plan.
                Vec3 At(Vec3 p)
                {
                    // Each axis is scaled on its own, so the mesh's scale may differ per axis.
                    var each = new[] { (p.X - mesh.Min.X) * mesh.Scale[0], (p.Y - mesh.Min.Y) * mesh.Scale[1], (p.Z - mesh.Min.Z) * mesh.Scale[2] };
                    return new Vec3(
                        FurnitureModels.Stretch(each[0], m.Natural[0], target[0], m.Zones[0]) - w / 2,
                        FurnitureModels.Stretch(each[1], m.Natural[1], target[1], m.Zones[1]) - d / 2,
                        FurnitureModels.Stretch(each[2], m.Natural[2], target[2], m.Zones[2]));
                }
            }
            if (tris.Count > 0)
            {
                parts.Add((role, [.. verts], [.. tris]));
            }
        }

        return new Body([.. parts], PlanOf(parts, h), SeatsOf(m, w, d));
    }

    /// <summary>
    /// A furniture unit's footprint: the hidden-line outline of its parts seen
    /// from above, joined into polylines.
    /// </summary>
    private static List<Vec2[]> PlanOf(List<(string kind, Vec3[] verts, (int a, int b, int c)[] tris)> parts, double h)
    {
        // Each part as its own solid, tagged with its index.
        List<(Solid, int)> us = [.. parts.Select((p, i) => (Block: MeshSolid(p.verts, p.tris), i)).Where(x => x.Block != null).Select(x => (x.Block!, x.i))];

        // Seen from a metre above the unit's height: X to the right, Y up, looking down -Z.
        var frame = new ViewFrame(new Vec3(0, 0, h + 1), new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, -1));
        // Segments shorter than 4 mm are dropped as noise from the hidden-line view before
        // joining.
        return Chain(HiddenLines.Draw(us, frame).edges.Where(l => (l.B - l.A).Length > 0.004)
            .Select(l => (l.A, l.B)).ToList());
    }

    /// <summary>
    /// The lines that divide a seating model into its seats, in the unit's own
    /// frame, about one every 0.65 m, from the front edge to the back. None where
    /// the model has no seats or no width zone; with no depth zone the back is a
    /// quarter of the depth from the rear.
    /// </summary>
    private static List<Vec2[]> SeatsOf(FurnitureModel m, double w, double d)
    {
        if (!m.Seats || m.Zones[0] is not var (zl, zr))
        {
            return [];
        }
        // The outer parts of the width keep their natural size, so the seats lie only across the
        // stretched span.
        double x0 = zl * m.Natural[0] - w / 2, x1 = w / 2 - (1 - zr) * m.Natural[0];
        // The front edge is -d/2 and the back is measured from +d/2, less the part behind the
        // depth zone.
        double back = m.Zones[1] is var (_, zb) ? d / 2 - (1 - zb) * m.Natural[1] : d / 2 - 0.25 * d;

        // Example: with a natural width of 2.0, a zone of (0.1, 0.9) and a width of 2.0, x0 is
        // -0.8 and x1 is 0.8. A span of 1.6 / 0.65 rounds to 2 seats, which gives one line at x =
        // 0.
        int n = Math.Max(1, (int)Math.Round((x1 - x0) / 0.65));
        // There are n - 1 dividers between n seats, so a single seat gives none. The lower bound
        // of 1 keeps the count from going negative.
        return Enumerable.Range(1, n - 1)
            .Select(i => { double x = x0 + (x1 - x0) * i / n; return new[] { new Vec2(x, -d / 2), new Vec2(x, back) }; })
            .ToList();
    }

    /// <summary>
    /// A mesh as a Solid, for the plan's hidden-line view. Where the mesh is too
    /// small or cannot be built into a solid, its non-degenerate triangles are
    /// taken as the faces as they are.
    /// </summary>
    public static Solid? MeshSolid(IReadOnlyList<Vec3> verts, IReadOnlyList<(int a, int b, int c)> tris)
    {
        if (tris.Count == 0)
        {
            return null;
        }
        // Fewer than four triangles cannot close a solid, so they go straight to loose faces.
        if (tris.Count >= 4)
        {
            Solid? block = SolidFromMesh.Build(verts, tris, "furniture");
            if (block != null)
            {
                return block;
            }
        }
        var faces = new List<Face>();
        foreach ((int a, int b, int c) in tris)
        {
            Vec3 n = Vec3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            // Triangles with no area have no normal and are left out.
            if (n.Length >= 1e-14)
            {
                faces.Add(new Face([a, b, c], [], n.Normalized(), null));
            }
        }
        return faces.Count == 0 ? null : new Solid([.. verts], [.. faces], "furniture");
    }

    /// <summary>Segments joined end to end at their shared points: the same footprint, read as the polylines a plan carries.</summary>
    private static List<Vec2[]> Chain(List<(Vec2 A, Vec2 B)> segs)
    {
        // Keyed by point, rounded to 10 um, so a lookup finds the segments that meet at an end.
        static (long x, long y) Key(Vec2 p) => ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5));
        var at = new Dictionary<(long, long), List<int>>();
        for (int j = 0; j < segs.Count; j++)
        {
            foreach (Vec2 p in new[] { segs[j].A, segs[j].B })
            {
                if (!at.TryGetValue(Key(p), out List<int>? list))
                {
                    at[Key(p)] = list = [];
                }
                list.Add(j);
            }
        }
        var used = new bool[segs.Count];
        var lines = new List<Vec2[]>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i])
            {
                continue;
            }
            used[i] = true;
            var line = new LinkedList<Vec2>([segs[i].A, segs[i].B]);
            // The chain grows from the seed segment both ways, so a polyline is not cut where its
            // seed happens to lie mid-way.
            Extend(line, true);
            Extend(line, false);
            lines.Add(Straighten([.. line]));
        }
        return lines;

        void Extend(LinkedList<Vec2> l, bool atEnd)
        {
            while (true)
            {
                Vec2 end = atEnd ? l.Last!.Value : l.First!.Value;
                // The first segment not yet used at this end, or -1 where none is left. This makes
                // the walk stop at a branch that is used up or at an open end.
                int j = at[Key(end)].FirstOrDefault(k => !used[k], -1);
                if (j < 0)
                {
                    return;
                }
                used[j] = true;
                // The end is matched by its rounded key, not by exact equality, so points that
                // differ by less than 10 um still join.
                Vec2 next = Key(segs[j].A) == Key(end) ? segs[j].B : segs[j].A;
                if (atEnd) l.AddLast(next); else l.AddFirst(next);
            }
        }
    }

    /// <summary>A polyline with the points dropped that lie on the straight line between their neighbours.</summary>
    private static Vec2[] Straighten(Vec2[] p)
    {
        if (p.Length < 3)
        {
            return p;
        }
        var kept = new List<Vec2> { p[0] };
        for (int i = 1; i < p.Length - 1; i++)
        {
            // The test is against the last kept point, not the one before, so a long run of nearly
            // straight points collapses to its two ends.
            Vec2 a = kept[^1], b = p[i], c = p[i + 1];
            // The tolerance grows with the chord's length, with a floor of 1e-6 so that points
            // that coincide do not divide the test by nothing.
            if (Math.Abs(Vec2.Cross(b - a, c - a)) > 1e-7 * Math.Max(1e-6, (c - a).Length))
            {
                kept.Add(b);
            }
        }
        kept.Add(p[^1]);
        return [.. kept];
    }

    /// <summary>The material roles of a unit: its model's where the unit is a model, otherwise its kind's.</summary>
    public static IReadOnlyList<string> RolesOf(Spec s) => s.Kind.Key == Key ? Of(s).Roles : s.Kind.Roles;

    /// <summary>One built model's parts: each part's triangles, in this unit's own frame, with its plan lines and seat lines.</summary>
    public sealed record Body(IReadOnlyList<(string kind, Vec3[] verts, (int a, int b, int c)[] tris)> Parts, IReadOnlyList<Vec2[]> Plan, IReadOnlyList<Vec2[]> Seats);

    /// <summary>The material roles a model's parts can take.</summary>
    public static readonly string[] Roles = ["upholstery", "accent", "body", "top", "legs", "metal", "glass", "shade", "foliage", "pot"];

    /// <summary>
    /// The named swatches each role can take; their colours come from
    /// FurnitureKinds.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Swatches =
        new Dictionary<string, string[]>
        {
            ["upholstery"] = ["Upholstery fabric grey", "Fabric charcoal", "Linen beige", "Bouclé off-white", "Velvet sage", "Velvet terracotta", "Velvet navy", "Leather cognac"],
            ["accent"] = ["Fabric charcoal", "Linen beige", "Velvet terracotta", "Velvet sage", "Velvet navy"],
            ["body"] = ["Oak veneer", "Walnut veneer", "Black-stained ash", "Lacquered MDF white", "Lacquered MDF anthracite"],
            ["top"] = ["Oak solid wood", "Walnut veneer", "Black-stained ash", "Lacquered MDF white", "Marble white"],
            ["legs"] = ["Oak solid wood", "Walnut veneer", "Black powder-coated steel", "Brushed steel", "Brass"],
            ["metal"] = ["Brushed steel", "Black powder-coated steel", "Brass"],
            ["glass"] = ["Black glass", "Clear glass"],
            ["shade"] = ["Lamp shade linen", "Opal glass", "Black powder-coated steel", "Brass"],
            ["foliage"] = ["Plant foliage", "Olive foliage"],
            ["pot"] = ["Terracotta", "Concrete grey", "Ceramic white", "Black powder-coated steel"],
        };

    /// <summary>
    /// The furnishings' own looks - ready combinations of swatches, a swatch per
    /// role, offered in the catalogue.
    /// </summary>
    public static readonly IReadOnlyList<(string key, string label, IReadOnlyDictionary<string, string> roles)> Looks = new (string, string, IReadOnlyDictionary<string, string>)[]
    {
        ("nordic", "Nordic", new Dictionary<string, string> { ["upholstery"] = "Linen beige", ["accent"] = "Fabric charcoal", ["body"] = "Oak veneer", ["top"] = "Oak solid wood", ["legs"] = "Oak solid wood", ["metal"] = "Brushed steel", ["shade"] = "Lamp shade linen", ["pot"] = "Ceramic white" }),
        ("dark", "Dark", new Dictionary<string, string> { ["upholstery"] = "Fabric charcoal", ["accent"] = "Linen beige", ["body"] = "Black-stained ash", ["top"] = "Black-stained ash", ["legs"] = "Black powder-coated steel", ["metal"] = "Black powder-coated steel", ["glass"] = "Black glass", ["shade"] = "Black powder-coated steel", ["pot"] = "Concrete grey" }),
        ("warm", "Warm", new Dictionary<string, string> { ["upholstery"] = "Velvet terracotta", ["accent"] = "Linen beige", ["body"] = "Walnut veneer", ["top"] = "Walnut veneer", ["legs"] = "Walnut veneer", ["metal"] = "Brass", ["shade"] = "Opal glass", ["pot"] = "Terracotta" }),
        ("soft", "Soft", new Dictionary<string, string> { ["upholstery"] = "Bouclé off-white", ["accent"] = "Velvet sage", ["body"] = "Oak veneer", ["top"] = "Marble white", ["legs"] = "Brass", ["metal"] = "Brass", ["glass"] = "Clear glass", ["shade"] = "Opal glass", ["pot"] = "Ceramic white" }),
    };
}
