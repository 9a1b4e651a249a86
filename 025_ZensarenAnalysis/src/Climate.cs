using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// The building's climate: snow on the ground and wind, after CR 1-1-3/2012 and CR 1-1-4/2012.
/// The maps are the civil engineer's: he reads s₀,k off CR 1-1-3's map and qb off CR 1-1-4's map
/// and writes them in. Until he does, there is no snow site or wind site.
///
/// The climate lives in the model's project under the "climate" attribute: the site's ground snow
/// load and its wind pressure, plus the load-map region they were taken from (`climate.region`).
public static class Climate
{
    public const string Key = "climate";
    /// Which region of the load map the climate was taken from. It counts only while the climate
    /// still holds that region's values (see RegionOf).
    public const string RegionKey = "region";
    /// What the climate is alongside: the numbers are indicative until he writes in s₀,k and qb.
    public const string Indicative = "indicative: CR 1-1-3/2012 and CR 1-1-4/2012 (EN 1991-1-3, EN 1991-1-4, their recommended values); the site's s0,k and qb are yours";

    /// +x, -x, +y, -y: the direction the wind blows.
    public static readonly string[] Directions = ["+x", "-x", "+y", "-y"];
    /// The two extremes of the roof's cpe, each taken in a wind case of its own.
    public static readonly string[] RoofSets = ["min", "max"];

    /// The terrain categories' recommended values: z₀ (m) and z_min (m), and what each is
    /// (table 4.1 — mirrored off CR, not computed).
    public static readonly IReadOnlyDictionary<string, (double Z0, double ZMin, string Label)> Terrains =
        new Dictionary<string, (double, double, string)>
        {
            // The order here is the order the panel lists the categories in.
            ["0"] = (0.003, 1, "Sea or coastal area exposed to the open sea"),
            ["I"] = (0.01, 1, "Lakes, or flat land without obstacles"),
            ["II"] = (0.05, 2, "Low vegetation, isolated obstacles 20 heights apart"),
            ["III"] = (0.3, 5, "Regular cover of vegetation or buildings, villages, suburbs"),
            ["IV"] = (1.0, 10, "At least 15 % covered by buildings over 15 m high"),
        };

    /// <summary>
    /// Any direction other than the three named, including a typo, maps to -y.
    /// </summary>
    public static Vec2 Vector(string direction) => direction switch
    {
        "+x" => new Vec2(1, 0),
        "-x" => new Vec2(-1, 0),
        "+y" => new Vec2(0, 1),
        _ => new Vec2(0, -1),
    };

    /// <summary>
    /// Gives labels such as "+X", which go into case codes ("S+X", "W+X/s"); a change here renames
    /// new cases.
    /// </summary>
    public static string Label(string direction) => direction.ToUpperInvariant();

    public static SnowSite? Snow(IModelView m)
    {
        var c = (Spatial.Project(m)?.Attrs[Key]) as JsonObject;
        // Snow is absent until s0k is a number. The coefficients left unset default to 1, which
        // leaves s0k unscaled.
        if (c?["snow"] is not JsonObject s || Json.Number(s["s0k"]) is not { } s0k) return null;
        return new SnowSite(s0k, Json.Number(s["ce"]) ?? 1, Json.Number(s["ct"]) ?? 1, Json.Number(s["importance"]) ?? 1);
    }

    public static WindSite? Wind(IModelView m)
    {
        var c = (Spatial.Project(m)?.Attrs[Key]) as JsonObject;
        if (c?["wind"] is not JsonObject w || Json.Number(w["qb"]) is not { } qb) return null;
        var terrain = (string?)w["terrain"];
        // A missing or unknown terrain falls back to category II rather than failing, so a
        // hand-edited project still reads.
        return new WindSite(qb, terrain != null && Terrains.ContainsKey(terrain) ? terrain : "II", Json.Number(w["importance"]) ?? 1);
    }

    // ------------------------------------------------------------------ write the climate
    private static double Read(JsonObject o, string key, double fallback, double min, double max, string what)
    {
        // A missing or null key takes the fallback; a present value that is not a finite number in
        // range throws. So 0 is kept, while NaN or text is refused.
        if (!o.ContainsKey(key) || o[key] == null) return fallback;
        if (Json.Number(o[key]) is { } v && double.IsFinite(v) && v >= min && v <= max) return v;
        throw new CommandException($"{what} is a number from {min} to {max}.");
    }

    public static JsonObject WriteSnow(JsonObject a)
    {
        // s0k is checked first because Read would otherwise fall back to 0 and quietly store a
        // snow-free site.
        if (!a.ContainsKey("s0k") || a["s0k"] == null)
            throw new CommandException("Give the site's ground snow load s0,k (kN/m²), as CR 1-1-3's map gives it.");
        return new JsonObject
        {
            ["s0k"] = Read(a, "s0k", 0, 0, 20, "The ground snow load s0,k (kN/m²)"),
            ["ce"] = Read(a, "ce", 1, 0.5, 2, "The exposure coefficient Ce"),
            ["ct"] = Read(a, "ct", 1, 0.1, 1.5, "The thermal coefficient Ct"),
            ["importance"] = Read(a, "importance", 1, 0.5, 2, "The importance factor γIs"),
        };
    }

    public static JsonObject WriteWind(JsonObject a)
    {
        var terrain = (string?)a["terrain"] ?? "II";
        // This check runs before qb is looked at, so a bad terrain is reported even when qb is
        // also missing.
        if (!Terrains.ContainsKey(terrain))
            throw new CommandException("The terrain category is 0, I, II, III or IV.");
        if (!a.ContainsKey("qb") || a["qb"] == null)
            throw new CommandException("Give the site's reference wind pressure qb (kN/m²), as CR 1-1-4's map gives it.");
        return new JsonObject
        {
            ["qb"] = Read(a, "qb", 0, 0, 10, "The reference wind pressure qb (kN/m²)"),
            ["terrain"] = terrain,
            ["importance"] = Read(a, "importance", 1, 0.5, 2, "The importance factor γIw"),
        };
    }

    // ------------------------------------------------------------------ the cases
    /// Writes in every load case the climate ⟨snow/wind⟩ is taken for and the project does not
    /// already carry: snow vertically and snow drifted towards each of the four directions; wind
    /// from each of the four directions, on each of the two extremes of the roof's cpe. Where the
    /// project holds a plain variable case of the same category that derives nothing, that case is
    /// brought to derive instead of a new one being made. Returns the ids of the cases added or
    /// brought.
    public static List<string> EnsureCases(ICommandContext ctx, bool snow, bool wind)
    {
        // The default cases come first, so anything EnsureDefaults adds is in the model before the
        // search for siblings and is reported among the ids returned.
        var added = LoadCases.EnsureDefaults(ctx);
        // The null direction stands for vertical snow and goes first, so a plain snow case is
        // brought to derive it before any drifted case is made.
        if (snow) foreach (var dir in new string?[] { null }.Concat(Directions))
        {
            // Re-read on every pass, because the previous pass may have added or brought a case; a
            // stale list would let two passes take the same sibling or pick the same code.
            var existing = LoadCases.All(ctx.Model);
            var want = LoadCases.Taking(existing, "snow", "snow", dir);
            if (want != null) continue;
            // Only the vertical snow case may take over an existing snow case; drifted cases are
            // always made new. Unlike wind, the snow sibling is brought even if it carries user
            // loads.
            var sibling = dir is null
                ? existing.FirstOrDefault(c => c.Variable && c.Category == "snow" && c.Derives.Count == 0)
                : null;
            if (sibling != null && ctx.Model.Get(sibling.Id) is { } twin)
            {
                var brought = twin.CloneAttrs();
                brought["derives"] = new JsonArray("snow");
                ctx.Replace(twin.With(attrs: brought));
                added.Add(twin.Id);
                continue;
            }
            var id = LoadCases.Make(ctx, LoadCases.Unique(existing, dir is null ? "S" : "S" + Label(dir)),
                dir is null ? "Snow" : "Snow, drifted by wind towards " + Label(dir), "snow", "snow", dir);
            added.Add(id);
        }
        if (wind) foreach (var dir in Directions) foreach (var set in RoofSets)
        {
            var existing = LoadCases.All(ctx.Model);
            // dir is never null inside this loop, since it only ranges over Directions; the
            // null-forgiving mark only quiets the nullable check.
            if (LoadCases.Taking(existing, "wind", "wind", dir!, set) != null) continue;
            var name = "W" + Label(dir!) + "/" + (set == "min" ? "s" : "p");
            var label = "Wind towards " + Label(dir!) + ", roof " + (set == "min" ? "suction" : "pressure");
            // A wind case that derives nothing and carries no user loads of its own is brought to
            // derive wind in this direction and roof set.
            var bring = existing.FirstOrDefault(c => c.Variable && c.Category == "wind" && c.Derives.Count == 0
                && !LoadCases.UserLoadsOf(ctx.Model, c.Id).Any());
            if (bring != null && ctx.Model.Get(bring.Id) is { } old)
            {
                var brought = old.CloneAttrs();
                brought["derives"] = new JsonArray("wind");
                brought["windDirection"] = dir;
                brought["roofCpe"] = set;
                // The brought case's own code is left out of the uniqueness check, so it may keep
                // or take the name without clashing with itself.
                brought["code"] = LoadCases.Unique(existing.Where(c => c.Id != old.Id).ToList(), name);
                ctx.Replace(old.With(label, brought));
                added.Add(old.Id);
                continue;
            }
            var id = LoadCases.Make(ctx, LoadCases.Unique(existing, name), label, "wind", "wind", dir, set);
            added.Add(id);
        }
        return added;
    }

    /// Whether the climate still holds the region's snow load and wind pressure. A value the
    /// region does not give does not constrain the climate.
    public static bool StillOf(IModelView m, JsonObject climate, string region)
    {
        var r = ClimateRuleSection.Find(m, region);
        // An unknown region never counts as holding, so RegionOf reports no region instead of a
        // stale one.
        if (r == null) return false;
        return Number(r.Sk, climate["snow"]?["s0k"]) && Number(r.Qb, climate["wind"]?["qb"]);
    }
    /// <summary>
    /// A region that gives no value passes. A climate that lacks the value the region gives fails.
    /// Values within 1e-9 count as equal, so a number that went through JSON still matches.
    /// </summary>
    internal static bool Number(double? want, JsonNode? have) =>
        want is not { } ok || (Json.Number(have) is { } v && Math.Abs(v - ok) < 1e-9);

    /// The region of the load map the building is in, if the climate still rests on it.
    public static string? RegionOf(IModelView m) =>
        (Spatial.Project(m)?.Attrs[Key]) is JsonObject c && (string?)c[RegionKey] is { } region && StillOf(m, c, region) ? region : null;
    /// Everything the panel shows about snow and wind: the region the building is in and its
    /// label, the regions to choose from, the snow and wind sites, and the terrain categories
    /// (z₀, z_min and what each is).
    public static JsonObject ToJson(IModelView m)
    {
        var snow = Snow(m);
        var wind = Wind(m);
        return new JsonObject
        {
            [RegionKey] = RegionOf(m),
            ["regionLabel"] = ClimateRuleSection.RegionLabel(m),
            ["regions"] = new JsonArray(ClimateRuleSection.Regions(m).Select(r =>
            {
                var o = r.ToJson();
                // Also echoed as qbDerived, so the panel can tell the region's qb apart from the
                // one the climate holds.
                if (r.Qb is { } qb) o["qbDerived"] = qb;
                return (JsonNode)o;
            }).ToArray()),
            ["snow"] = snow == null ? null : new JsonObject
            {
                ["s0k"] = snow.S0k, ["ce"] = snow.Ce, ["ct"] = snow.Ct,
                ["importance"] = snow.Importance,
            },
            ["wind"] = wind == null ? null : new JsonObject { ["qb"] = wind.Qb, ["terrain"] = wind.Terrain, ["importance"] = wind.Importance },
            ["terrains"] = new JsonArray(Terrains.Select(t => (JsonNode)new JsonObject
            {
                ["key"] = t.Key, ["z0"] = t.Value.Z0, ["zmin"] = t.Value.ZMin, ["label"] = t.Value.Label,
            }).ToArray()),
        };
    }
}
