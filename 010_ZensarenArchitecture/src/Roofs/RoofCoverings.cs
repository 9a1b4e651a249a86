/*
 * Resolves a roof's covering and deck names to material ids and colours, keeps those names in step
 * when a roof is edited, and makes sure matching IfcMaterial entities exist. Follow reconciles the
 * names between the before and after attribute sets. Settle applies Follow to a clone and then
 * calls Ensure to add missing materials through the edit. RoofCoveringUpdate runs Settle on each
 * updated roof. Two project upgrades backfill the covering and deck names on older roofs, seeding
 * material ids through UpgradeId. RoofBuildUps reports a roof's layers from its layer set, its
 * covering over a deck, or its covering over battens and framing.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static class RoofCoverings
{
    public const string Key = "coveringMaterial";

    public const string DeckKey = "deckMaterial";

    public const string DeckDefault = "Reinforced concrete";

    /// <summary>
    /// Only string values count, and they are trimmed, so "" stays empty rather than null; any
    /// other node gives null.
    /// </summary>
    private static string? Text(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : null;

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string CoveringId(JsonObject attrs) => RoofCatalog.CoveringOf((string?)attrs["covering"]).Id;

    /// <summary>
    /// A missing or non-string name falls back to the catalogue covering's id; an explicit empty
    /// name stays empty.
    /// </summary>
    public static string NameOf(Entity roof) => Text(roof.Attrs[Key]) ?? CoveringId(roof.Attrs);

    public static string MaterialOf(Entity roof, IModelView m)
    {
        string n = NameOf(roof);

        // An empty name gives null; otherwise it gives the id of the material with that name, or
        // the name itself when no such material exists yet.
        return n.Length == 0 ? null : Materials.Find(m, n)?.Id ?? n;
    }

    public static string ColorOf(Entity roof, IModelView m, RoofCatalog.Covering covering)
    {
        string n = NameOf(roof);

        // Falls back to the catalogue covering's colour when the name is empty, no material
        // matches, or the material's colour is missing or empty.
        return n is not { Length: > 0 } || Materials.Find(m, n)?.Str("color") is not { Length: > 0 } c ? covering.Color : c;
    }

    public static bool Unframed(JsonObject attrs)
    {
        string s = Text(attrs["shape"]);
        // Flat and barrel shapes, or structure "none", count as unframed; only these roofs get a
        // deck.
        return s is "flat" or "barrel" || Text(attrs["structure"]) is "none";
    }

    public static string DeckNameOf(Entity roof) => Text(roof.Attrs[DeckKey]) ?? DeckDefault;

    public static string DeckMaterialOf(Entity roof, IModelView m)
    {
        string n = DeckNameOf(roof);

        return n.Length == 0 ? null : Materials.Find(m, n)?.Id ?? n;
    }

    public static string DeckColorOf(Entity roof, IModelView m)
    {
        string n = DeckNameOf(roof);
        // An empty deck name gives a fixed colour; a matched material without a colour falls back
        // to Materials.DefaultColor for that name.
        return n is not { Length: > 0 } ? "#c9ced6" : Materials.Find(m, n)?.Str("color") is not { Length: > 0 } c ? Materials.DefaultColor(n) : c;
    }

    public static JsonObject MaterialAttrs(RoofCatalog.Covering covering, string name)
    {
        JsonObject a = new JsonObject { ["color"] = covering.Color, ["texture"] = "none" };
        // When the second item from MaterialGraphics.FromName is true, the material is also marked
        // with membrane false.
        if (MaterialGraphics.FromName(name).Item2)
            a["membrane"] = false;
        return a;
    }

    /// <summary>
    /// A catalogue covering whose id matches the name, ignoring case, wins; otherwise the roof's
    /// covering attribute supplies the colour.
    /// </summary>
    static RoofCatalog.Covering CoveringFor(string name, JsonObject roofAttrs) =>
        RoofCatalog.Coverings.FirstOrDefault(c => Same(c.Id, name)) ?? RoofCatalog.CoveringOf((string?)roofAttrs["covering"]);

    public static void Follow(JsonObject before, JsonObject after)
    {
        string old = CoveringId(before);
        string next = CoveringId(after);
        // A missing name in the new attributes is read as the old name carried over.
        string was = Text(before[Key]), now = Text(after[Key]) ?? was;
        // The name follows a covering change only when the user never chose one: the name is
        // missing, or it is unchanged and equal to the old covering id. Example: covering A→B with
        // name "A" becomes "B"; with a custom name "Clay red" it stays.
        if (!Same(old, next) && (now is null || (Same(now, was) && Same(was ?? old, old))))
            now = next;
        // The key is always written, so a roof with no name gains its covering id even when the
        // covering did not change.
        after[Key] = now ?? next;
        // A roof that is unframed but has no deck name inherits the previous deck name, or the
        // default.
        if (Unframed(after) && Text(after[DeckKey]) is null)
            after[DeckKey] = Text(before[DeckKey]) ?? DeckDefault;
    }

    public static void Ensure(IEdit edit, Entity roof)
    {
        // Layer and deck materials go through Materials.Ensure; the covering material below is
        // built here so it takes the catalogue colour.
        foreach (RoofLayer a in Roof.LayersOf(roof))
            if (a.Material.Length > 0)
                Materials.Ensure(edit, a.Material, null);
        if (Unframed(roof.Attrs))
        {
            string deck = DeckNameOf(roof);
            if (deck is { Length: > 0 })
                Materials.Ensure(edit, deck, null);
        }

        string name = NameOf(roof);
        // Nothing is added for an empty name or when a material of that name already exists.
        if (name.Length == 0 || Materials.Find(edit.Model, name) is not null)
            return;
        edit.Add(new Entity(edit.NewId(), "IfcMaterial", name, MaterialAttrs(CoveringFor(name, roof.Attrs), name), null));
    }

    public static Entity Settle(IEdit edit, Entity before, Entity roof)
    {
        JsonObject attrs = roof.CloneAttrs();
        // With no before entity, the roof is compared with itself, so Follow only fills in missing
        // names.
        Follow(before?.Attrs ?? roof.Attrs, attrs);
        // The same instance is returned when neither name text changed; RoofCoveringUpdate relies
        // on this reference to skip Replace. Ensure still runs either way.
        Entity e = Text(attrs[Key]) == Text(roof.Attrs[Key]) && Text(attrs[DeckKey]) == Text(roof.Attrs[DeckKey]) ? roof : roof.With(null, attrs);

        Ensure(edit, e);
        return e;
    }

    public static string UpgradeId(string roofId, string name, string what = "covering")
    {
        // The MD5 digest serves only as a stable 16-byte hash. The same roof id, kind and
        // lower-cased name always give the same id, so rerunning an upgrade reproduces it.
        byte[] h = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes($"zensaren/roof-{what}/{roofId}/{name.ToLowerInvariant()}"));

        return GlobalId.FromGuid(new Guid(h));
    }
}

/// <summary>A project opened before roofs had decks gains the default one on each unframed roof. Roofs that already
/// wear a deck are untouched.</summary>
public sealed class RoofDeckUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        // With nothing to change, the input lists are returned as they are.
        if (!entities.Any(NeedsDeck))
            return (entities, relations);

        // Existing material names are compared ignoring case, so an existing material of that name
        // is never duplicated.
        HashSet<string> names = entities.Where(e => e.Class == "IfcMaterial").Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<Entity> result = new(entities.Count + 1), added = [];
        foreach (Entity e in entities)
        {
            if (!NeedsDeck(e))
            {
                result.Add(e);
                continue;
            }

            JsonObject attrs = e.CloneAttrs();
            attrs[RoofCoverings.DeckKey] = RoofCoverings.DeckDefault;
            result.Add(e.With(null, attrs));
            // Only the first roof that needs a deck adds the default deck material, and that
            // roof's id seeds the material's id.
            if (names.Add(RoofCoverings.DeckDefault))
                added.Add(new Entity(RoofCoverings.UpgradeId(e.Id, RoofCoverings.DeckDefault, "deck"), "IfcMaterial", RoofCoverings.DeckDefault,
                    new JsonObject { ["color"] = Materials.DefaultColor(RoofCoverings.DeckDefault) }));
        }
        // New materials are appended after all the existing entities, keeping the original order
        // intact.
        result.AddRange(added);
        return (result, relations);
    }

    internal static bool NeedsDeck(Entity e) =>
        e.Class == "IfcRoof" && RoofCoverings.Unframed(e.Attrs) && !e.Attrs.ContainsKey(RoofCoverings.DeckKey);
}

/// <summary>A project opened before roofs named their covering gains one: each distinct covering the roofs wore becomes a material
/// of that name and every roof without a covering name is pointed at it.</summary>
public sealed class RoofCoveringUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        if (!entities.Any(e => e.Class == "IfcRoof" && !e.Attrs.ContainsKey(RoofCoverings.Key)))
            return (entities, relations);

        HashSet<string> names = entities.Where(e => e.Class == "IfcMaterial").Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<Entity> result = new(entities.Count + 4), added = [];
        foreach (Entity e in entities)
        {
            if (!(e.Class == "IfcRoof" && !e.Attrs.ContainsKey(RoofCoverings.Key)))
            {
                result.Add(e);
                continue;
            }

            JsonObject attrs = e.CloneAttrs();
            RoofCatalog.Covering covering = RoofCatalog.CoveringOf(e.Str("covering"));
            attrs[RoofCoverings.Key] = covering.Id;
            result.Add(e.With(null, attrs));
            // One material is added per distinct covering id, seeded by the first roof that wears
            // it.
            if (names.Add(covering.Id))
                added.Add(new Entity(RoofCoverings.UpgradeId(e.Id, covering.Id), "IfcMaterial", covering.Id, RoofCoverings.MaterialAttrs(covering, covering.Id)));
        }
        result.AddRange(added);
        return (result, relations);
    }
}

/// <summary>An updated roof settles its material link and keeps any new name in the catalogue.</summary>
sealed class RoofCoveringUpdate : IElementUpdate
{
    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if (after.Class != "IfcRoof")
            return;
        Entity e = RoofCoverings.Settle(ctx, before, after);
        // The entity is replaced only when Settle actually produced a new one.
        if (!ReferenceEquals(e, after))
            ctx.Replace(e);
    }
}

/// <summary>Roofs build up from their layered set and framing, or from their covering over a deck or over battens and framing.</summary>
public sealed class RoofBuildUps: IElementBuildUps
{
    public static readonly IReadOnlyList<string> CoveringKeys = ["covering", "dormer-roofs"];
    public static readonly IReadOnlyList<string> FramingKeys = ["timber:", "truss:"];
    public static readonly IReadOnlyList<string> DeckKeys = ["deck", "clt:", "clt-spline:"];

    public BuildUp? Of(IModelView m, Entity e)
    {
        if (e.Class != "IfcRoof" || Roof.Resolve(e, m) is not {} r)
            return null;

        if (r.HasLayers)
        {
            List<BuildupLayer> layers = [];
            int i = 0;
            // Layers are walked from last to first, so the last stored layer is reported at index
            // 0 and alone carries the dormer-roofs key.
            for (int k = r.Layers.Count - 1; k >= 0; k--)
            {
                RoofLayer rl = r.Layers[k];
                // The material is null for an empty name or for a name that matches no material.
                string mat = rl.Material.Length == 0 ? null : Materials.Find(m, rl.Material)?.Id;
                string[] keys = k == r.Layers.Count - 1 ? ["layer:" + k, "dormer-roofs"] : ["layer:" + k];
                layers.Add(new BuildupLayer(i++, mat, rl.Thickness, rl.Role == "structure", rl.DisplayName, null, null, keys));
            }
            // Framing sits below the layers at rafter depth. A trusses scheme labels it with top
            // chords, and a missing rafterSection shows as "8x16".
            if (r.Framed)
                layers.Add(new BuildupLayer(i, null, r.Rafter.Depth, true, RoofParts.RoleLabel(r.Scheme == "trusses" ?
                        "topChord" : "rafter") + "s " + (r.Roof.Str("rafterSection") ?? "8x16"), null, null, FramingKeys));
            return new BuildUp(layers, true);
        }

        string name = RoofCoverings.NameOf(e);
        string coverMaterial = name.Length == 0 ? null : Materials.Find(m, name)?.Id;
        // The covering layer is never structural; an empty name shows the catalogue covering id
        // instead.
        BuildupLayer covering = new(0, coverMaterial, r.Covering.Thickness, false, name.Length == 0 ? r.Covering.Id : name, null, null, CoveringKeys);
        if (!r.Framed)
        {
            string deck = RoofCoverings.DeckNameOf(e);
            string deckMaterial = deck is { Length: > 0 } ? Materials.Find(m, deck)?.Id : null;
            // The deck takes the roof's structure depth and is the structural layer; an empty deck
            // name is shown as "Deck".
            List<BuildupLayer> layers = [covering, new BuildupLayer(1, deckMaterial, r.StructureDepth, true, RoofCoverings.DeckNameOf(e) is { Length: > 0 } dn ? dn : "Deck", null, null, DeckKeys)];
            return new BuildUp(layers, true);
        }

        // Framed roofs stack the covering, a fixed 0.04 batten layer with no material or keys,
        // then structural framing.
        return new BuildUp([covering, new BuildupLayer(1, null, 0.04, false, "Battens and counter-battens", null, null, Array.Empty<string>()), 
        new BuildupLayer(2, null, r.Rafter.Depth, true, RoofParts.RoleLabel(r.Scheme == "trusses" ? "topChord" : "rafter") + "s " + (r.Roof.Str("rafterSection") ?? "8x16"), null, null, FramingKeys)], true);
    }
}
