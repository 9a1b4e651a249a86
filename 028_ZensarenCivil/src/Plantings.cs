using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Planting elements (a tree, a hedge, a lawn) on a terrain. Which species,
/// their heights and their proportions live in the element's own attributes
/// (<seealso cref="Catalog" />); empty attributes take the defaults. Two kinds
/// of element: a single <c>point</c> plant, or a <c>zone</c> with a
/// <c>contour</c> (polyline or circle) and a <c>density</c> in plants per 100 m²,
/// filled deterministically from a seed — the same model always gives the
/// same plants.
/// </summary>
public static class Plantings
{
    /// <summary>The custom type code.</summary>
    public const string Class = "ZensarenPlanting";

    /// <summary>Density range accepted by the dialogue and the option (plants per 100 m²).</summary>
    public const double MinDensity = 0.1, MaxDensity = 500;

    /// <summary>Hard ceiling on plants per zone.</summary>
    public const int MaxPlants = 5000;

    /// <summary>The mix a planting falls back to when its attributes carry no
    ///  species.</summary>
    public static IReadOnlyList<Species> DefaultMix =>
    [
        Catalog[0] with { Share = 0.4 },
        Catalog[1] with { Share = 0.3 },
        Catalog[6] with { Share = 0.3 },
    ];

    /// <summary>The species of an element — its own mix (attribute species),
    ///  falling back to <seealso cref="DefaultMix" />.</summary>
    public static List<Species> SpeciesOf(Entity e)
    {
        var mix = (e.Attrs["species"] as JsonArray)
            ?.Select(Parse).OfType<Species>().ToList();
        // An absent array, or one where no entry parses, falls back to a fresh copy of the default
        // mix. The caller may change the returned list without touching DefaultMix.
        return mix is { Count: > 0 } ? mix : [.. DefaultMix];
    }

    /// <summary>Reads one mix entry — a <c>{name, type?, height, crown, share,
    ///  ...}</c> object; the catalog fills what the entry omits (type, colour,
    ///  datasheet fields); no usable name yields nothing.</summary>
    public static Species? Parse(JsonNode? n)
    {
        if (n is not JsonObject o || (((string?)o["name"])?.Trim() is not { Length: > 0 } name))
        {
            return null;
        }
        var catalog = Catalog.FirstOrDefault(c => c.Name == name);
        // An unknown or missing type takes the catalogue entry's type, or "tree" when the name is
        // not in the catalogue.
        var type = (string?)o["type"] is "tree" or "bush" or "grass" ? (string)o["type"]! : catalog?.Type ?? "tree";
        string? Text(string key) =>
            ((string?)o[key])?.Trim() is { Length: > 0 } v ? v : null;
        return new Species(
            name, type,
            Math.Max(0.05, Json.Number(o["height"]) ?? catalog?.Height ?? 5),
            Math.Max(MinDensity, Json.Number(o["crown"]) ?? catalog?.Crown ?? 3),
            (string?)o["color"] ?? catalog?.Color ?? "#5a9440",
            Math.Max(0, Json.Number(o["share"]) ?? 1),
            Text("latin") ?? catalog?.Latin, Text("ro") ?? catalog?.Ro,
            Text("family") ?? catalog?.Family);
    }

    /// <summary>The mix in its attribute form — what <seealso cref="SpeciesOf" />
    ///  reads back.</summary>
    public static JsonArray SpeciesJson(IEnumerable<Species> species) =>
        new([.. species.Select(s => (JsonNode?)JsonSerializer.SerializeToNode(s, CivilJson.Default.Species))]);

    /// <summary>True when the element is a zone (it carries a contour) rather
    ///  than a single point plant.</summary>
    public static bool IsZone(Entity e) => e.Attrs["contour"] is JsonArray;

    /// <summary>Plants per 100 m² — validated, so a bad value fails at
    ///  the touched element instead of drawing nonsense.</summary>
    public static double Density(double d)
    {
        // Written as negated comparisons so that NaN, which fails every comparison, is rejected
        // along with out-of-range values.
        if (!(d >= MinDensity) || !(d <= MaxDensity))
        {
            throw new CommandException(
                $"A planting has {MinDensity.ToString(CultureInfo.InvariantCulture)} to {MaxDensity:0} plants per 100 m².");
        }
        return d;
    }

    /// <summary>Deterministic seed of a plant from its zone's seed and its
    ///  index: a plant stays the same across rebuilds.</summary>
    private static int SeedOf(int zone, int index) => zone * 7919 + index * 104729 + 17;
    private static int StableHash(string s)
    {
        uint h = 2166136261;
        foreach (var c in s)
        {
            // This is FNV-1a over the UTF-16 code units. It is used instead of string.GetHashCode,
            // which .NET randomizes per process, so the same id gives the same seed on every run.
            // The multiplication wraps on overflow.
            h = (h ^ c) * 16777619;
        }
        return (int)h;
    }

    /// <summary>The terrain the element stands on — its storey's.</summary>
    internal static Terrain? TerrainFor(IModelView m, Entity e)
    {
        // Picks the first terrain on the same storey. An element and a terrain that both have no
        // storey also match, because both ids compare as null.
        var terrain = m.OfClass("IfcGeographicElement")
            .FirstOrDefault(t => t.PredefinedType == "TERRAIN"
                && m.StoreyOf(t.Id)?.Id == m.StoreyOf(e.Id)?.Id);
        return terrain is null ? null : Terrains.Of(terrain);
    }

    /// <summary>
    /// Every plant of a planting — the single point plant, or a zone's plants,
    /// each standing on the terrain (or the element's elevation without one).
    /// A zone's plants are drawn from the seed's random stream uniformly over
    /// its bounding box until the count reaches the density; those falling
    /// outside the polygon or closer than 0.4 of the smaller crown to an
    /// accepted plant are rejected, so the same seed fills the same zone the
    /// same way.
    /// </summary>
    public static List<Plant> Plants(IModelView m, Entity e)
    {
        var terrain = TerrainFor(m, e);
        var fallback = m.Elevation(e);
        var species = SpeciesOf(e);
        // A missing seed attribute counts as 1, and a fractional seed is rounded.
        var seed = (int)Math.Round(e.Num("seed", 1));
        var random = new SiteGeometry.Random(seed);
        var plants = new List<Plant>();

        double Home(Vec2 at) => terrain?.ElevationAt(at.X, at.Y) ?? fallback;

        if (!IsZone(e))
        {
            var at = Args.Point(e.Attrs["at"], "the plant");
            // SpeciesOf never returns an empty list, so species[0] always exists. A point plant
            // keeps scale 1.
            plants.Add(new Plant(
                species[0], at, Home(at), 1,
                // A point plant without a seed attribute takes its seed from
                // its id, so it stays the same across rebuilds.
                e.Attrs["seed"] is not null
                    ? SeedOf(seed, 0)
                    : SeedOf(StableHash(e.Id), 0)));
            return plants;
        }

        var ring = Terrains.Contour(e, "contour");
        // A contour with fewer than three points encloses nothing, so the zone gets no plants.
        if (ring.Count < 3)
        {
            return plants;
        }
        var area = Math.Abs(Polygon2.SignedArea(ring));
        // Here the density is clamped to 0..MaxDensity rather than validated, so a negative value
        // yields no plants. Example: density 3 over 200 m² gives round(6) = 6 plants, and the
        // result never exceeds MaxPlants.
        var target = (int)Math.Clamp(
            Math.Round(Math.Clamp(e.Num("density", 3), 0, MaxDensity) * area / 100), 0, MaxPlants);
        var total = species.Sum(s => s.Share);
        var x0 = ring.Min(p => p.X); var x1 = ring.Max(p => p.X);
        var y0 = ring.Min(p => p.Y); var y1 = ring.Max(p => p.Y);

        // Dart-throw scatter: the grid cell is fixed by the largest non-grass
        // crown (× 0.4), and the density decides how many darts land.
        var cell = Math.Max(0.001, (species.Where(s => s.Type != "grass").Select(s => s.Crown * 0.4)).DefaultIfEmpty(1).Max());
        var grid = new Dictionary<(long, long), List<Plant>>();
        int tries = 0;
        // The number of tries is capped at 50 per wanted plant plus 100. A narrow or crowded zone
        // can therefore end with fewer plants than the density asks for. Because tries is
        // post-incremented, the cap is checked before each draw.
        while (plants.Count < target && tries++ < target * 50 + 100)
        {
            // The draw order (x, y, species pick, scale) is part of the reproducibility rule.
            // Reordering or adding a draw changes the layout of every existing zone. Points
            // rejected as outside the contour still consume their two draws.
            var at = new Vec2(
                x0 + random.Next() * (x1 - x0), y0 + random.Next() * (y1 - y0));
            if (!Polygon2.Contains(ring, at))
            {
                continue;
            }
            // Species by weighted share.
            var pick = random.Next() * total;
            var s = species[^1];
            foreach (var cand in species)
            {
                pick -= cand.Share;
                if (pick <= 0) { s = cand; break; }
            }
            if (Crowded(at, s, cell, x0, y0, grid))
            {
                continue;
            }
            // The seed uses the count of accepted plants, so a plant's seed follows its place in
            // the accepted order, not the try number.
            var plant = new Plant(s, at, Home(at), 0.8 + random.Next() * 0.4, SeedOf(seed, plants.Count));
            plants.Add(plant);
            var key = Cell(at, cell, x0, y0);
            if (!grid.TryGetValue(key, out var bucket))
            {
                grid[key] = bucket = [];
            }
            bucket.Add(plant);
        }
        return plants;
    }

    /// <summary>One drawn plant — its species, position, datum height, scale
    ///  (a zone's plants vary) and seed.</summary>
    public sealed record Plant(Species Species, Vec2 At, double Z, double Scale, int Seed = 1);

    /// <summary>The element's geometry: one solid part per species (plus a
    ///  trunk part per species in maquette mode), a plan symbol per plant,
    ///  silhouettes and, for a zone, the contour as a plan symbol.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, bool maquette = false)
    {
        var plants = Plants(m, e);
        var parts = new List<GeometryPart>();
        var plan = new List<PlanItem>();
        List<Silhouette>? silhouettes = [];
        var species = SpeciesOf(e);
        for (var k = 0; k < species.Count; k++)
        {
            var sp = species[k];
            var body = new List<Solid>();
            // Maquette: trunks go in one extra part of their own.
            var trunks = maquette ? new List<Solid>() : null;
            foreach (var pl in plants.Where(p => p.Species.Name == sp.Name))
            {
                var h = sp.Height * pl.Scale;
                var r = sp.Crown / 2 * pl.Scale;
                if (trunks is not null)
                {
                    // In maquette mode the species body and its trunks are collected separately,
                    // so the trunks can take their own neutral colour as an extra part.
                    var (world, plant) = PlantMaquette.Body(sp, pl.At, pl.Z, h, r, pl.Seed);
                    body.AddRange(world);
                    trunks.AddRange(plant);
                }
                else
                {
                    body.AddRange(Body(sp, pl.At, pl.Z, h, r));
                }
                // The plan drawing shows the plants the 3D body shows.
                plan.AddRange(Entourage2d.PlantPlan(sp, pl.At, r, pl.Seed));
                silhouettes.AddRange(
                    Entourage2d.PlantSilhouettes(sp, new Vec3(pl.At.X, pl.At.Y, pl.Z), h, r));
            }
            if (body.Count > 0)
            {
                parts.Add(new GeometryPart(
                    sp.Name, maquette ? "#e6e3dc" : sp.Color, Paths.Combine(body, "planting"),
                    null, $"species:{k}"));
            }
            if (trunks is { Count: > 0 })
            {
                parts.Add(new GeometryPart(
                    sp.Name + " (trunks)", "#aea698", Paths.Combine(trunks, "planting"), null,
                    $"species:{k}:trunk"));
            }
        }
        if (IsZone(e))
        {
            // The zone is no net text: ONE mark along its contour.
            plan.Add(new PlanItem("symbol", true, Terrains.Contour(e, "contour"), 0, 2));
        }
        // No part means no plant was placed. The plan (possibly just the contour) is still
        // returned, together with the message.
        if (parts.Count == 0)
        {
            return new ElementGeometry([], plan, null,
                ["No plant fits: enlarge the zone or raise the density."]);
        }
        // The reference points are the contour for a zone, or the single plant's position for a
        // point plant. That plant exists here because parts is non-empty.
        return new ElementGeometry(
            parts, plan,
            IsZone(e) ? Terrains.Contour(e, "contour") : [plants[0].At],
            null, null, null, null, silhouettes)
        {
            VegetationShape = true,
        };
    }

    /// <summary>A 2D symbol as plan items, moved to the plant's position.</summary>
    public static IEnumerable<PlanItem> Symbol(string family, Vec2 at, double r, int seed) =>
        PlantSymbols.Symbol(family, r, seed).Select(s => new PlanItem(
            // An opaque trunk disc is a fill in black.
            s.Fill ? "fill" : "symbol", s.Closed || s.Fill,
            s.Points.Select(q => q + at).ToArray(),
            s.Detail ? 1 : 0, 2,
            s.Fill ? new LineStyleSpec(null, "#000000") : null));

    /// <summary>Whether another accepted non-grass plant is closer than 0.4 of
    ///  the smaller crown: too close reads as fused masses.</summary>
    private static bool Crowded(Vec2 p, Species s, double cell, double x0, double y0, Dictionary<(long, long), List<Plant>> grid)
    {
        if (s.Type == "grass")
        {
            return false; // ground cover tolerates being close
        }
        var key = Cell(p, cell, x0, y0);
        long cx = key.Item1, cy = key.Item2;
        for (long dx = -1; dx <= 1; dx++)
        for (long dy = -1; dy <= 1; dy++)
        {
            if (!grid.TryGetValue((cx + dx, cy + dy), out var bucket))
            {
                continue;
            }
            // Grass plants sit in the grid but never count as neighbours, matching the early
            // return for grass above.
            if (bucket.Any(q => q.Species.Type != "grass"
                && (q.At - p).Length < Math.Min(q.Species.Crown, s.Crown) * 0.4))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>The grid cell of a point, counted from the zone's corner.</summary>
    private static (long, long) Cell(Vec2 p, double cell, double x0, double y0) =>
        ((long)Math.Floor((p.X - x0) / cell), (long)Math.Floor((p.Y - y0) / cell));

    /// <summary>A species as solid geometry at a point: trunk (when drawn
    /// with one) and crown, by the species' kind and datasheet form.</summary>
    public static List<Solid> Body(Species sp, Vec2 at, double z, double h, double r)
    {
        var body = new List<Solid>();
        void Add(Solid? s) { if (s is not null) body.Add(s); }
        // The trunk radius is 8% of the crown radius but never less than 0.06. For example, r = 2
        // gives 0.16.
        var trunkR = Math.Max(0.06, r * 0.08);
        switch (sp.Type)
        {
            case "tree" when sp.DrawnAs == "fir":
            case "tree" when sp.DrawnAs == "pine":
            {
                // A tall narrow cone (fir) or a high crown (pine) on a trunk.
                Add(Prism.Cylinder(at, z, trunkR, h * (sp.DrawnAs == "pine" ? 0.62 : 0.15),
                    6, "trunk"));
                var canopy = sp.DrawnAs == "pine"
                    ? new (double Z, double R)[]
                      { (h * 0.55, r * 0.35), (h * 0.66, r * 0.9), (h * 0.8, r),
                        (h * 0.93, r * 0.7), (h, r * 0.15) }
                    : new (double Z, double R)[]
                      { (h * 0.1, r * 0.55), (h * 0.16, r),
                        (h * 0.55, r * 0.55), (h, r * 0.03) };
                Add(Lathe(at, z, canopy, 8, "crown"));
                break;
            }
            case "tree":
            {
                // A broad tree: a trunk rising into the crown, then a dome
                // over it. Fruit trees have a lower bole.
                var bole = h * (sp.DrawnAs == "fruit" ? 0.30 : 0.35);
                // The trunk runs a quarter of the way into the crown so that no gap shows beneath
                // the dome. For example, h = 10 (not fruit) gives a bole of 3.5 and a trunk of 3.5
                // + 6.5 × 0.25 = 5.125.
                Add(Prism.Cylinder(at, z, trunkR, bole + (h - bole) * 0.25, 6, "trunk"));
                Add(Dome(at, z + bole, h - bole, r, 8, "crown"));
                break;
            }
            case "bush":
                // A hedge/shrub clump.
                Add(Dome(at, z, h, r, 8, "bush"));
                break;
            default:
                // Lawn and ground covers: a low flat turf plate.
                Add(Prism.Cylinder(at, z, r, Math.Max(0.02, h), 6, "grass"));
                break;
        }
        return body;
    }

    /// <summary>Rotates a (z, radius) profile around a vertical axis.</summary>
    private static Solid? Lathe(Vec2 at, double z,
        IReadOnlyList<(double Z, double R)> profile, int sides, string tag) =>
        Lofts.Rings([
            .. profile.Select(p => (IReadOnlyList<Vec3>)
                [.. Enumerable.Range(0, sides)
                    .Select(k => new Vec3(
                            at.X + Math.Max(0.01, p.R) * Math.Cos(2 * Math.PI * k / sides),
                            at.Y + Math.Max(0.01, p.R) * Math.Sin(2 * Math.PI * k / sides),
                            z + p.Z))]),
        ], tag);

    /// <summary>A hemisphere-ish dome rising from z — sketchy stand-in for a
    ///  broadleaf crown.</summary>
    private static Solid? Dome(Vec2 at, double z, double height, double r, int sides, string tag) =>
        Lathe(at, z,
            [.. new double[] { 0, 0.2, 0.45, 0.7, 0.88, 1.0 }
                .Select(t => (height * t,
                    r * Math.Max(t == 0 ? 0.4 : 0.03, Math.Sqrt(Math.Max(0, 1 - Math.Pow(2 * t - 1, 2)))))),],
            sides, tag);

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        // No geometry yields no quantities at all.
        if (g is null)
        {
            yield break;
        }
        var plants = Plants(m, e);
        var species = SpeciesOf(e);
        // A point plant has no area, so only the count goes into the overall set.
        var area = IsZone(e) ? Math.Abs(Polygon2.SignedArea(Terrains.Contour(e, "contour"))) : 0;
        var overall = new List<Quantity> { new("Count", plants.Count, "COUNT", "Plants") };
        if (area > 0)
        {
            overall.Add(new Quantity("Area", area, "AREA", "Planted area"));
        }
        yield return new QuantitySet("Zensaren_PlantingQuantities", overall);
        for (var k = 0; k < species.Count; k++)
        {
            var sp = species[k];
            // Plants are matched to their species by name, the same way the geometry groups them
            // into parts.
            var count = plants.Count(p => p.Species.Name == sp.Name);
            // Species in the mix that received no plants get no per-species set.
            if (count == 0)
            {
                continue;
            }
            yield return new QuantitySet("Zensaren_PlantingQuantities", [
                new Quantity("Count", count, "COUNT"),
                new Quantity("Height", sp.Height, "LENGTH"),
                new Quantity("Crown", sp.Crown, "LENGTH"),
            ], $"species:{k}", sp.Name);
        }
    }

    /// <summary>The species catalogue — the mix a new planting opens with and
    ///  the dropdown's choices: one name per species, with its Latin name,
    ///  local name and drawn family.</summary>
    public static readonly IReadOnlyList<Species> Catalog =
    [
        new("Lime (Tilia)", "tree", 9, 6, "#4f8a3a", 1, "Tilia cordata", "Tei", "broadleaf"),
        new("Birch (Betula)", "tree", 11, 4.5, "#7fb35a", 1, "Betula pendula", "Mesteacăn", "broadleaf"),
        new("Maple (Acer)", "tree", 10, 7, "#5a9440", 1, "Acer platanoides", "Arțar", "broadleaf"),
        new("Pine (Pinus)", "tree", 10, 4, "#3f6b3a", 1, "Pinus", "Pin", "pine"),
        new("Fruit tree", "tree", 4.5, 4, "#6ca04e", 1, null, "Pom fructifer", "fruit"),
        new("Thuja", "bush", 2.5, 1.0, "#2f6b45", 1, "Thuja occidentalis", "Tuia", "hedge"),
        new("Lilac (Syringa)", "bush", 3.0, 2.5, "#5c8a4e", 1, "Syringa vulgaris", "Liliac", "shrub"),
        new("Boxwood (Buxus)", "bush", 0.8, 0.8, "#3d7a3f", 1, "Buxus sempervirens", "Cimișir", "hedge"),
        new("Lawn", "grass", 0.05, 0.3, "#7fb04f", 1, null, "Gazon", "ground"),
        new("Apple", "tree", 5, 5, "#6aa24c", 1, "Malus domestica", "Măr", "fruit"),
        new("Pear", "tree", 8, 5, "#5f9a48", 1, "Pyrus communis", "Păr", "fruit"),
        new("Plum", "tree", 6, 5, "#5b8f4a", 1, "Prunus domestica", "Prun", "fruit"),
        new("Sweet cherry", "tree", 10, 7, "#64a050", 1, "Prunus avium", "Cireș", "fruit"),
        new("Sour cherry", "tree", 4, 4, "#6aa856", 1, "Prunus cerasus", "Vișin", "fruit"),
        new("Apricot", "tree", 6, 5, "#72a852", 1, "Prunus armeniaca", "Cais", "fruit"),
        new("Walnut", "tree", 15, 12, "#4d8238", 1, "Juglans regia", "Nuc", "broadleaf"),
        new("Quince", "tree", 4, 4, "#7aa85a", 1, "Cydonia oblonga", "Gutui", "fruit"),
        new("Silver fir", "tree", 30, 7, "#2f5e3a", 1, "Abies alba", "Brad", "fir"),
        new("Norway spruce", "tree", 30, 7, "#2b5835", 1, "Picea abies", "Molid", "fir"),
        new("Scots pine", "tree", 20, 7, "#3f6b3a", 1, "Pinus sylvestris", "Pin silvestru", "pine"),
        new("Black pine", "tree", 20, 8, "#33573a", 1, "Pinus nigra", "Pin negru", "pine"),
        new("Hazel", "bush", 4, 4, "#5f9448", 1, "Corylus avellana", "Alun", "shrub"),
        new("Cornelian cherry", "bush", 5, 4, "#62954a", 1, "Cornus mas", "Corn", "shrub"),
        new("Elder", "bush", 4, 4, "#5a8c46", 1, "Sambucus nigra", "Soc", "shrub"),
        new("Dog rose", "bush", 2.5, 2.5, "#6b9a4e", 1, "Rosa canina", "Măceș", "shrub"),
        new("Sea buckthorn", "bush", 3, 3, "#8aa86a", 1, "Hippophae rhamnoides", "Cătină", "shrub"),
        new("Redcurrant", "bush", 1.5, 1.5, "#6a9a50", 1, "Ribes rubrum", "Coacăz", "shrub"),
    ];
}
