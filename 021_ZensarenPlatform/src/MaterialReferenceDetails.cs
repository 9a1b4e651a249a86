using System.Text.Json.Nodes;

namespace Zensaren.Platform;

// Standard details that build small models of layered construction, so every joint
// and every layer section can be drawn and traced against its material table. Each
// detail is named for its drawing and lists the plan, section or elevation views to draw.
public static class MaterialReferenceDetails
{
    // Every layer is drawn in plans, not only the core.
    public static void EveryLayerInPlans(Session s) =>
        Run(s, "viewStyle.update", new JsonObject
        {
            ["id"] = "architectural",
            ["layersPlan"] = "all",
        });

    /// <summary>
    /// Every command goes through the session, so later lookups by id or by material name see what
    /// earlier calls created; the result is returned unchecked.
    /// </summary>
    static JsonNode Run(Session s, string command, JsonObject args)
    {
        s.Execute(command, args, out var result);
        return result;
    }

    /// <summary>
    /// Always the first storey, so walls, slabs, roofs and plan views of one detail share a level;
    /// this throws if the model has no storey.
    /// </summary>
    static string Storey(Session s) => Spatial.Storeys(s.Model).First().Id;

    /// <summary>
    /// Layers run in the order given, first to last; the single layer flagged core marks the
    /// structural part the others wrap.
    /// </summary>
    static string Type(Session s, string name, params (string material, double thickness, bool core)[] layers)
    {
        var layerArray = new JsonArray(layers
            .Select(l => (JsonNode)new JsonObject
            {
                ["material"] = l.material,
                ["thickness"] = l.thickness,
                ["core"] = l.core,
            })
            .ToArray());
        // The returned id is cast to string; a result without "id" fails here rather than later.
        return (string)Run(s, "architecture.createWallType", new JsonObject
        {
            ["name"] = name,
            ["layers"] = layerArray,
        })["id"]!;
    }

    static string Wall(Session s, double x1, double y1, double x2, double y2, string typeId) =>
        (string)Run(s, "architecture.addWall", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["x1"] = x1,
            ["y1"] = y1,
            ["x2"] = x2,
            ["y2"] = y2,
            ["typeId"] = typeId,
        })["id"]!;

    /// <summary>
    /// Looks a material up by exact name and throws if none matches, so it must run after the
    /// command that brings that material into the model.
    /// </summary>
    static string Material(Session s, string name) =>
        s.Model.OfClass("IfcMaterial").First(m => m.Name == name).Id;

    /// <summary>
    /// Each pair becomes a two-element [x, y] array, the point form the slab and roof commands
    /// take.
    /// </summary>
    static JsonArray Pts(params (double, double)[] p) =>
        new(p.Select(q => (JsonNode)new JsonArray(q.Item1, q.Item2)).ToArray());

    static JsonObject Plan(Session s) => new() { ["kind"] = "plan", ["storeyId"] = Storey(s) };

    static JsonObject Across(string element, double station) => new()
    {
        ["kind"] = "section",
        ["across"] = element,
        ["station"] = station,
    };

    /// <summary>
    /// Depth is written only when given, so a section without it carries no "depth" key at all.
    /// </summary>
    static JsonObject Section(
        (double x, double y) a, (double x, double y) b, double? depth = null)
    {
        var section = new JsonObject
        {
            ["kind"] = "section",
            ["start"] = new JsonArray(a.x, a.y),
            ["end"] = new JsonArray(b.x, b.y),
        };
        if (depth.HasValue)
            section["depth"] = depth;
        return section;
    }

    public sealed record Detail(
        string Name, string Title, List<(string Style, JsonObject Options)> Views);

    // A composite wall at its joints and its openings: every layer and how it turns a
    // corner, ends or runs through a window, and the window's sill, head and jambs.
    public static Detail CompositeWalls(Session s)
    {
        // Total thickness 0.015 + 0.25 + 0.001 + 0.1 + 0.01 = 0.376, with the brick as core.
        var composite = Type(s, "Brick 25 + EPS 10",
            ("Gypsum plaster", 0.015, false),
            ("Brick masonry", 0.25, true),
            ("Vapour barrier", 0.001, false),
            ("EPS insulation", 0.1, false),
            ("Render", 0.01, false));

        // An L corner, a T branch, and a free end. The window sits in the long wall.
        var corner = Wall(s, 0, 0, 4.5, 0, composite);
        // Shares the origin with the long wall, making the L corner.
        Wall(s, 0, 0, 0, 3, composite);
        // Starts at x = 3 along the long wall, making the T branch; its far end at y = 2.5 stays
        // free.
        Wall(s, 3, 0, 3, 2.5, composite);
        // At x = 1.5 the window sits between the corner and the T branch, at the station the
        // section cuts.
        Run(s, "architecture.addWindow", new JsonObject
        {
            ["wallId"] = corner,
            ["x"] = 1.5,
            ["y"] = 0,
        });

        // The section crosses the long wall at 1.5, through the window, so the sill, head and
        // jambs show with the layers.
        return new("composite-walls", "Composite wall: L corner, T, free end, window with sill", new()
        {
            ("plan", Plan(s)),
            ("section", Across(corner, 1.5)),
        });
    }

    // A wall standing on a floor slab, cut across so its core and finishes meet the slab.
    public static Detail WallOnSlab(Session s)
    {
        // The slab type is created before the slab that refers to it by id.
        var slab = SlabType(s, "Floor 25");
        s.Execute("architecture.addSlab", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["points"] = Pts((-2, -2), (3, -2), (3, 2), (-2, 2)),
            ["typeId"] = slab,
        }, out _);

        // Plaster on both sides, the brick the core.
        var dry = Type(s, "Brick 25 plastered",
            ("Gypsum plaster", 0.015, false),
            ("Brick masonry", 0.25, true),
            ("Gypsum plaster", 0.015, false));
        // The wall runs from y = -1.5 to 1.5, inside the slab's -2 to 2 outline, so it stands
        // wholly on the slab.
        var w = Wall(s, 0, -1.5, 0, 1.5, dry);

        // Station 1.5 on a 3 m wall is its midpoint.
        return new("wall-on-slab", "Wall on a floor slab, its core through the finishes", new()
        {
            ("section", Across(w, 1.5)),
        });
    }

    // A floor slab type: tiles, screed, vapour barrier and XPS over a reinforced
    // concrete core.
    static string SlabType(Session s, string name) =>
        (string)Run(s, "architecture.createSlabType", new JsonObject
        {
            ["name"] = name,
            ["layers"] = new JsonArray(
                new JsonObject { ["material"] = "Ceramic tiles", ["thickness"] = 0.01 },
                new JsonObject { ["material"] = "Cement screed", ["thickness"] = 0.05 },
                new JsonObject { ["material"] = "Vapour barrier", ["thickness"] = 0.001 },
                new JsonObject { ["material"] = "XPS insulation", ["thickness"] = 0.05 },
                new JsonObject { ["material"] = "Reinforced concrete", ["thickness"] = 0.15, ["core"] = true }),
        })["id"]!;

    public static Detail Floor(Session s)
    {
        // A separate type name from the wall-on-slab detail, so both details can live in one
        // model.
        var slab = SlabType(s, "Floor 26");
        s.Execute("architecture.addSlab", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["points"] = Pts((0, 0), (3, 0), (3, 2), (0, 2)),
            ["typeId"] = slab,
        }, out _);

        // The cut runs past both edges of the slab, through every layer.
        return new("floor", "Floor slab: tiles, screed, vapour barrier, XPS, concrete", new()
        {
            ("section", Section((1.5, -0.5), (1.5, 2.5), 0.5)),
        });
    }

    // A strip footing, its waterproofing drawn as a membrane.
    public static Detail StripFooting(Session s)
    {
        // Material looks up "Waterproofing" by name, so the footing must exist first to bring that
        // material in.
        var footing = (string)Run(s, "structure.addStripFooting", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["x1"] = 0, ["y1"] = 0, ["x2"] = 3, ["y2"] = 0,
        })["id"]!;
        Run(s, "material.update", new JsonObject
        {
            ["id"] = Material(s, "Waterproofing"),
            ["membrane"] = true,
        });

        return new("strip-footing", "Strip footing with waterproofing, insulation and protection", new()
        {
            ("section", Across(footing, 1.5)),
        });
    }

    // A concrete column and beam in a brick wall.
    public static Detail ColumnAndBeam(Session s)
    {
        var dry = Type(s, "Brick 30 plastered",
            ("Gypsum plaster", 0.015, false),
            ("Brick masonry", 0.3, true),
            ("Gypsum plaster", 0.015, false));
        // The column at x = 2.5 is the midpoint of this 5 m wall, and the beam runs its full
        // length.
        var wall = Wall(s, 0, 0, 5, 0, dry);
        Run(s, "structure.addColumn", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["x"] = 2.5,
            ["y"] = 0,
        });
        Run(s, "structure.addBeam", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["x1"] = 0, ["y1"] = 0, ["x2"] = 5, ["y2"] = 0,
        });

        // The section at 1.2 crosses the wall clear of the column, through the beam above.
        return new("column-beam", "Concrete column and beam in a brick wall", new()
        {
            ("plan", Plan(s)),
            ("section", Across(wall, 1.2)),
        });
    }

    // The roof, cut across to show its tile covering.
    public static Detail Roof(Session s)
    {
        Run(s, "architecture.addRoof", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["points"] = Pts((0, 0), (6, 0), (6, 4), (0, 4)),
            ["style"] = "fr_provence",
        });

        // The cut at x = 3 runs from y = -1 to 5, past both eaves of the 4 m deep roof.
        return new("roof", "Roof with its tile covering", new()
        {
            ("section", Section((3, -1), (3, 5), 1.0)),
        });
    }

    // A facade: a facing brick, timber and metal-clad wall carried through as an
    // elevation. A composite of every finish at once.
    public static Detail Facade(Session s)
    {
        // All three types share the plaster and brick core and differ only in the outer layer, so
        // the elevation compares just the finishes.
        var brick = Type(s, "Facing brick",
            ("Gypsum plaster", 0.015, false), ("Brick masonry", 0.25, true),
            ("Facing brick", 0.115, false));
        var timber = Type(s, "Timber clad",
            ("Gypsum plaster", 0.015, false), ("Brick masonry", 0.25, true),
            ("Timber cladding", 0.02, false));
        var metal = Type(s, "Metal clad",
            ("Gypsum plaster", 0.015, false), ("Brick masonry", 0.25, true),
            ("Metal cladding", 0.01, false));
        // Three bays side by side, each wall running right to left, and a roof over them.
        Wall(s, 3, 0, 0, 0, brick);
        // Each bay is 3 m and runs right to left, ending where the next begins, so the three join
        // end to end along y = 0.
        Wall(s, 6, 0, 3, 0, timber);
        Wall(s, 9, 0, 6, 0, metal);
        Run(s, "architecture.addRoof", new JsonObject
        {
            ["storeyId"] = Storey(s),
            ["points"] = Pts((0, 0), (9, 0), (9, 5), (0, 5)),
            ["style"] = "fr_provence",
        });

        return new("facade", "Facade: facing brick, timber and metal cladding, roof tiles", new()
        {
            ("elevation", new JsonObject { ["kind"] = "elevation", ["direction"] = "south" }),
        });
    }

    // The scales the layer annotations read at.
    public static readonly int[] Scales = [20, 50, 100];

    /// <summary>
    /// The names match each Detail's own Name, so a detail can be picked by key before it is built.
    /// </summary>
    public static readonly (string, Func<Session, Detail>)[] All =
    [
        ("composite-walls", CompositeWalls),
        ("wall-on-slab", WallOnSlab),
        ("floor", Floor),
        ("strip-footing", StripFooting),
        ("column-beam", ColumnAndBeam),
        ("roof", Roof),
        ("facade", Facade),
    ];
}
