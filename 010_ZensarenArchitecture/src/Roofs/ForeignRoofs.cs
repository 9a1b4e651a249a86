using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>The roofs the recognizers bring in: a flat deck under a covering, read either from two or more stacked level slabs or from one level slab whose layer set we read as the deck and the covering over it.</summary>
public static class ForeignRoofs
{
    /// <summary>Vertical slack when reading a roof: a slab is a level band even when a foreign one is cut a millimetre off, and the whole is stacked even when a junction was rounded.</summary>
    const double Tol = 0.005;

    /// <summary>How thin and how thick the deck under the covering may be.</summary>
    const double MinDeck = 0.01, MaxDeck = 1.5;

    /// <summary>How thin and how thick the covering may be.</summary>
    const double MinCovering = 0.002, MaxCovering = 0.5;

    /// <summary>One horizontal slab of a stack: its footprint, its hole count (a slab with a hole in it is not a roof, and we say so), where it starts, how thick, what it is made of.</summary>
    sealed record Band(IReadOnlyList<Vec2> Outline, int Holes, double Bottom, double Thickness, string? Material);

    /// <summary>Makes a flat roof of a foreign element whose bands read as a deck under a covering; the top band is the covering, the others together the deck.</summary>
    public static string? Recognize(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        Entity? story = edit.Model.Get(e.StoreyId);
        if (story is null) { ctx.Skip("a roof without a storey"); return null; }
        List<Band>? bands = Bands(e);
        // A single band has nothing to serve as the covering, so two are the fewest that read as a
        // roof.
        if (bands is null || bands.Count < 2) { ctx.Skip("a roof that is not a flat deck under a covering (two stacked slabs, or a layer set)"); return null; }
        Band top = bands[^1];
        List<Band> under = bands.Take(bands.Count - 1).ToList();
        // The under bands are ordered from the bottom up, so this is the lowest one, the one the
        // stack check measures the others against.
        Band widest = under[0];
        double deck = under.Sum(b => b.Thickness);
        // Checked over all bands, the covering too, so a hole in any slab turns the whole element
        // away.
        if (bands.Any(b => b.Holes > 0)) { ctx.Skip("a flat roof with holes in its slabs"); return null; }
        if (deck is < MinDeck or > MaxDeck || top.Thickness is < MinCovering or > MaxCovering) { ctx.Skip("a roof whose deck or covering is not as thick as one"); return null; }
        IReadOnlyList<Vec2> footprint = Polygon2.EnsureCcw(widest.Outline.ToList());
        // The deck takes the material of its thickest band; a blank covering name counts as none,
        // so the covering is chosen by thickness alone.
        string? c = top.Material?.Trim(), coveringName = c is { Length: > 0 } ? c : null, m = under.MaxBy(b => b.Thickness)!.Material?.Trim();
        string deckName = m is { Length: > 0 } ? m : "Reinforced concrete", covering = CoveringFor(coveringName, top.Thickness).Id;
        JsonObject attrs = Roof.Attrs(RoofCatalog.StyleOf("modern_minimalist") ?? RoofCatalog.Styles[0], footprint);
        attrs["shape"] = "flat"; attrs["overhang"] = 0; attrs["gableOverhang"] = 0;
        attrs["covering"] = covering; attrs["coveringMaterial"] = coveringName ?? covering; attrs["coveringThickness"] = Math.Round(top.Thickness, 4);
        attrs["deckMaterial"] = deckName; attrs["deckThickness"] = Math.Round(deck, 4);
        // The eave offset is the deck's bottom less the storey's top: a deck bottom at 3.20 in a
        // storey at 0.00 that is 3.00 high gives 0.20.
        attrs["eaveOffset"] = Math.Round(widest.Bottom - (story.Num("elevation") + WallTop.StoreyHeight(story)), 6);
        // The style only chose the defaults above; its key is dropped, so the roof keeps the
        // attributes set here.
        attrs.Remove("style");
        if (under.Count > 1) ctx.Notes.Add("a foreign roof's layers under its covering came in as one deck, of the thickest one's material");
        // The foreign GlobalId is kept when it is valid and not yet in use; otherwise a new id is
        // made, so two elements sharing one never clash.
        string id = GlobalId.IsValid(e.GlobalId) && edit.Model.Get(e.GlobalId) is null ? e.GlobalId! : edit.NewId();
        Entity entity = RoofCoverings.Settle(edit, null, new Entity(id, "IfcRoof", e.Name ?? $"Roof {Numbering.Next(edit.Model.OfClass("IfcRoof"))}", attrs, e.PredefinedType is { Length: > 0 } ? e.PredefinedType : "FLAT_ROOF"));
        edit.Add(entity);
        Spatial.Contain(edit, story.Id, entity.Id); ctx.Made.Add(entity.Id);
        return entity.Id;
    }

    /// <summary>The element's bands from the bottom up: one per part when it has two or more level parts that stack, else one per layer of its single level prism when the layers add up to its height.</summary>
    static List<Band>? Bands(ForeignElement e)
    {
        if (e.Parts is { Count: >= 2 } parts)
        {
            List<Band> bands = new();
            foreach (ForeignPart p in parts)
            {
                ShapePrism? pr = ForeignElements.OnePrismOrNull(p.Prisms, x => x.Vertical);
                if (pr is null || pr.Height < 0.0001 || !Level(pr)) return null;
                // The lower of BaseZ and BaseZ plus the sweep is the bottom, so a prism swept
                // downward yields the same band as one swept up.
                bands.Add(new Band(Footprints.Plan(pr.Outer), pr.Holes.Count, Math.Min(pr.BaseZ, pr.BaseZ + pr.Sweep.Z), pr.Height, p.Material));
            }
            // Parts may come in any order; bottom-up order is what Stacked and the
            // top-band-is-covering rule rely on.
            bands = bands.OrderBy(b => b.Bottom).ToList();
            if (!Stacked(bands)) return null;
            return bands;
        }
        IReadOnlyList<(string, double, bool)>? layers = e.Layers;
        if (layers is { Count: >= 2 })
        {
            ShapePrism? prism = ForeignElements.OnePrismOrNull(e.Prisms, x => x.Vertical);
            // The slack grows with the layer count, since each layer's rounding adds up: three
            // layers may miss the prism's height by up to 15 mm.
            if (prism is not null && Level(prism) && Math.Abs(layers.Sum(l => l.Item2) - prism.Height) < Tol * layers.Count)
            {
                // With Item1 of the usage set the layers are listed top-down, so they are reversed
                // to keep the bottom-up order.
                List<(string, double, bool)> read = e.Usage is { Item1: true } ? layers.AsEnumerable().Reverse().ToList() : layers.ToList();
                IReadOnlyList<Vec2> outline = Footprints.Plan(prism.Outer);
                double z = Math.Min(prism.BaseZ, prism.BaseZ + prism.Sweep.Z);
                List<Band> laid = new();
                foreach ((string name, double thickness, bool _) in read) { laid.Add(new Band(outline, prism.Holes.Count, z, thickness, name)); z += thickness; }
                return laid;
            }
        }
        return null;
    }

    /// <summary>Level: the highest and the lowest point of the slab's outline are within the slack of each other.</summary>
    static bool Level(ShapePrism p) => p.Outer.Max(q => q.Z) - p.Outer.Min(q => q.Z) <= Tol;

    /// <summary>Stacked: each band starts where the one under it ends, has about the lowest one's area, and lies within the lowest one's grown footprint.</summary>
    static bool Stacked(List<Band> bands)
    {
        double area = Math.Abs(Polygon2.SignedArea(bands[0].Outline));
        // MinDeck doubles here as the least footprint area, 0.01 square units.
        if (area < MinDeck || bands.Any(b => b.Outline.Count < 3)) return false;
        for (int i = 1; i < bands.Count; i++)
        {
            if (Math.Abs(bands[i].Bottom - (bands[i - 1].Bottom + bands[i - 1].Thickness)) > Tol) return false;
            // The area may differ from the lowest band's by at most a tenth: on 100 m² a band of
            // 89 m² fails.
            if (Math.Abs(Math.Abs(Polygon2.SignedArea(bands[i].Outline)) - area) > 0.1 * area) return false;
            if (!bands[i].Outline.All(p => Polygon2.Contains(Grown(bands[0].Outline), p))) return false;
        }
        return true;
    }

    /// <summary>The footprint scaled about its centre by 8 % and each corner pushed out a further five centimetres.</summary>
    static IReadOnlyList<Vec2> Grown(IReadOnlyList<Vec2> outline)
    {
        Vec2 c = new(outline.Average(p => p.X), outline.Average(p => p.Y));
        // A corner at the centre has no direction to push along and only scales.
        return outline.Select(p => c + (p - c) * 1.08 + ((p - c).Length > 1e-9 ? (p - c).Normalized() * 0.05 : default)).ToList();
    }

    /// <summary>What the foreign covering reads as, by the words in its material name; a covering that names none is a green roof when thicker than 10 cm and a bitumen membrane otherwise.</summary>
    static RoofCatalog.Covering CoveringFor(string? name, double thickness)
    {
        string n = (name ?? "").ToLowerInvariant();
        // The green terms are tried first and "concrete tile" before "tile", since a later,
        // broader word would claim those names.
        string? match = n.Contains("green") || n.Contains("vegeta") || n.Contains("substrat") ? "Green roof"
            : n.Contains("metal") || n.Contains("steel") || n.Contains("tabl") || n.Contains("zinc") || n.Contains("alumin") ? "Metal sheet"
            : n.Contains("slate") || n.Contains("ardez") ? "Slate"
            : n.Contains("shingle") || n.Contains("șindril") || n.Contains("sindril") ? "Bitumen shingle"
            : n.Contains("concrete tile") ? "Concrete tile"
            : n.Contains("tile") || n.Contains("țigl") || n.Contains("tigl") ? "Clay tile"
            : n.Contains("thatch") || n.Contains("stuf") ? "Thatch" : null;
        return RoofCatalog.CoveringOf(match is not null ? match : thickness > .1 ? "Green roof" : "Bitumen membrane");
    }
}
