using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Profile as an entity: a cross-section drawn on the profile plane — local +u
/// runs across the member, local +v is height above its local base. One
/// <c>ZensarenProfile</c> is the truth, shared by every element that links to it.
/// A profile is made three ways: by name from the <b>catalogue</b> (standard
/// bands, grooves, kerbs and footings), <b>inline</b> from points, or
/// <b>drafted</b> from a closed polyline drawn in a plan.
/// An element's profile lives on <c>profile</c>, each of a beam's sweeps holds
/// its own; a <c>profileId</c> reference wins over the inline copy.
/// </summary>
public static class Profiles
{
    public const string Class = "ZensarenProfile";
    public const string Key = "profile";
    public const string IdKey = "profileId";

    /// What a profile is used for; anything else is stored as a sweep.
    public static readonly string[] Uses = ["sweep", "reveal", "footing", "kerb", "channel"];

    private static ProfileVertex V(double u, double v, double b = 0) => new(u, v, b);

    /// The stepped footings' outline: up the right-hand side step by step, then
    /// down the mirrored left-hand side in reverse, starting and ending at y=0,
    /// so the closing edge is the level underside.
    private static List<ProfileVertex> Steps(Func<string, double> p, int n)
    {
        var up = new List<ProfileVertex>();
        double y = 0;
        for (var i = 1; i <= n; i++)
        {
            var half = p($"width{i}") / 2;
            up.Add(V(half, y));                    // foot of the i-th step's side
            y += p($"height{i}");
            up.Add(V(half, y));                    // its top
        }
        // The mirrored half reverses the right side so the vertices run round the outline in
        // order; its bulges are zeroed. With two steps of width 1.0 and 0.6, heights 0.35 each:
        // (0.5,0) (0.5,0.35) (0.3,0.35) (0.3,0.7), then (-0.3,0.7) (-0.3,0.35) (-0.5,0.35)
        // (-0.5,0).
        return [.. up, .. up.AsEnumerable().Reverse().Select(v => V(-v.U, v.V, 0))];
    }

    /// The standard catalogue outlines — dimensions in metres, each parameter
    /// with its default.
    public static readonly IReadOnlyList<CatalogueProfile> Catalogue =
    [
        new("rectangle", "Rectangle", "sweep",
            [("depth", "Depth", 0.05), ("height", "Height", 0.10)],
            p => [V(0, 0), V(p("depth"), 0), V(p("depth"), p("height")), V(0, p("height"))]),
        new("chamfered", "Chamfered band", "sweep",
            [("depth", "Depth", 0.06), ("height", "Height", 0.12), ("chamfer", "Chamfer", 0.03)],
            p =>
            {
                // The chamfer is held to 95% of the smaller side, so the cut can never swallow a
                // whole edge and fold the outline. Depth 0.06 and height 0.12 allow at most 0.057.
                var c = Math.Min(p("chamfer"), Math.Min(p("depth"), p("height")) * 0.95);
                return [V(0, 0), V(p("depth"), 0), V(p("depth"), p("height") - c), V(p("depth") - c, p("height")), V(0, p("height"))];
            }),
        new("cornice", "Cornice", "sweep",
            [("depth", "Depth", 0.15), ("height", "Height", 0.20)],
            p =>
            {
                var d = p("depth"); var h = p("height");
                return [V(0, 0), V(0.2 * d, 0), V(0.2 * d, 0.15 * h, -0.4), V(d, 0.8 * h), V(d, h), V(0, h)];
            }),
        new("halfRound", "Half-round", "sweep",
            [("radius", "Radius", 0.04)],
            p => [V(0, 0, 1), V(0, 2 * p("radius"))]),
        new("sillNose", "Sill nose", "sweep",
            [("depth", "Depth", 0.06), ("height", "Height", 0.04)],
            p =>
            {
                // The height is capped at twice the depth so that depth − h/2 stays at or above
                // zero and the nose's corner never crosses to negative u. Depth 0.06 lets the
                // height reach 0.12.
                var h = Math.Min(p("height"), 2 * p("depth"));
                return [V(0, 0), V(p("depth") - h / 2, 0, 1), V(p("depth") - h / 2, h), V(0, h)];
            }),
        new("drip", "Band with drip", "sweep",
            [("depth", "Depth", 0.08), ("height", "Height", 0.05), ("groove", "Drip groove", 0.01)],
            p =>
            {
                // The groove is held to a third of the depth and half the height, so that its
                // notch, running from d − 2.5g to d − 1.5g and rising 0.8g, stays inside the band.
                // Depth 0.08 with height 0.05 allows up to about 0.0267.
                var d = p("depth"); var h = p("height"); var g = Math.Min(p("groove"), Math.Min(d / 3, h / 2));
                return [V(0, 0), V(d - 2.5 * g, 0), V(d - 2.5 * g, 0.8 * g), V(d - 1.5 * g, 0.8 * g), V(d - 1.5 * g, 0), V(d, 0), V(d, h), V(0, h)];
            }),
        new("vGroove", "V-groove", "reveal",
            [("depth", "Depth", 0.015), ("width", "Width", 0.03)],
            p => [V(0, 0), V(p("depth"), p("width") / 2), V(0, p("width"))]),
        new("groove", "Rectangular groove", "reveal",
            [("depth", "Depth", 0.02), ("width", "Width", 0.03)],
            p => [V(0, 0), V(p("depth"), 0), V(p("depth"), p("width")), V(0, p("width"))]),
        new("roundGroove", "Round groove", "reveal",
            [("radius", "Radius", 0.015)],
            p => [V(0, 2 * p("radius"), -1), V(0, 0)]),
        new("kerbUpright", "Upright kerb", "kerb",
            [("height", "Height above the paving", 0.12), ("width", "Width", 0.15), ("depth", "Depth below the paving", 0.25)],
            p => [V(0, -p("depth")), V(p("width"), -p("depth")), V(p("width"), p("height")), V(0, p("height"))]),
        new("kerbBevelled", "Bevelled kerb", "kerb",
            [("height", "Height above the paving", 0.12), ("width", "Width", 0.15), ("depth", "Depth below the paving", 0.25)],
            p =>
            {
                // The 0.03 bevel is held to half the smaller of width and height. When it falls
                // below a micrometre, the plain four-cornered outline is used instead, so that no
                // zero-length edge is made.
                var bevel = Math.Min(0.03, Math.Min(p("width"), p("height")) * 0.5);
                return bevel < 1 / 1e6
                    ? [V(0, -p("depth")), V(p("width"), -p("depth")), V(p("width"), p("height")), V(0, p("height"))]
                    : [V(0, -p("depth")), V(p("width"), -p("depth")), V(p("width"), p("height")),
                       V(bevel, p("height")), V(0, p("height") - bevel)];
            }),
        new("kerbRounded", "Rounded kerb", "kerb",
            [("height", "Height above the paving", 0.12), ("width", "Width", 0.15), ("depth", "Depth below the paving", 0.25)],
            p =>
            {
                // The rounding works the same way as the bevel. The bulge tan(π/8) is the bulge of
                // a quarter-circle arc, since a bulge is the tangent of a quarter of the arc's
                // angle.
                var arc = Math.Min(0.03, Math.Min(p("width"), p("height")) * 0.5);
                return arc < 1 / 1e6
                    ? [V(0, -p("depth")), V(p("width"), -p("depth")), V(p("width"), p("height")), V(0, p("height"))]
                    : [V(0, -p("depth")), V(p("width"), -p("depth")), V(p("width"), p("height")),
                       V(arc, p("height"), Math.Tan(Math.PI / 8)), V(0, p("height") - arc)];
            }),
        new("footingRect", "Rectangular footing", "footing",
            [("width", "Width", 0.6), ("height", "Height", 0.4)],
            p => [V(-p("width") / 2, 0), V(p("width") / 2, 0), V(p("width") / 2, p("height")), V(-p("width") / 2, p("height"))]),
        new("stepped2", "Stepped footing, 2 steps", "footing",
            [("width1", "Bottom step width", 1.0), ("height1", "Bottom step height", 0.35),
             ("width2", "Top step width", 0.6), ("height2", "Top step height", 0.35)],
            p => Steps(p, 2)),
        new("stepped3", "Stepped footing, 3 steps", "footing",
            [("width1", "Bottom step width", 1.2), ("height1", "Bottom step height", 0.30),
             ("width2", "Middle step width", 0.85), ("height2", "Middle step height", 0.30),
             ("width3", "Top step width", 0.5), ("height3", "Top step height", 0.30)],
            p => Steps(p, 3)),
        new("trapezoid", "Sloped top footing", "footing",
            [("width", "Bottom width", 1.0), ("edge", "Edge height", 0.25),
             ("height", "Height", 0.5), ("top", "Top width", 0.4)],
            p =>
            {
                var hw = p("width") / 2;
                // The top width is capped at the bottom width so that the sloped sides never lean
                // outward.
                var tw = Math.Min(p("top"), p("width")) / 2;
                var h = p("height");
                var edge = Math.Min(p("edge"), h);   // the edge never rises above the top
                return [V(-hw, 0), V(hw, 0), V(hw, edge), V(tw, h), V(-tw, h), V(-hw, edge)];
            }),
        new("eccentric", "Eccentric footing (L)", "footing",
            [("width", "Footing width", 0.8), ("height", "Footing height", 0.4),
             ("stem", "Stem thickness", 0.3), ("stemHeight", "Stem height", 1.0)],
            p =>
            {
                // The footing is made at least as wide as the stem. The left end then sits at −(hw
                // − st), which keeps the stem's right face flush with the footing's end at +st.
                // With width 0.8 and stem 0.3, the base runs from −0.65 to 0.15.
                var hw = Math.Max(p("width"), p("stem"));
                var baseHeight = p("height");
                var st = p("stem") / 2;          // the stem centred on the origin, flush with the footing's end
                var up = p("stemHeight");
                return [V(-(hw - st), 0), V(st, 0), V(st, baseHeight + up), V(-st, baseHeight + up),
                        V(-st, baseHeight), V(-(hw - st), baseHeight)];
            }),
        new("withStem", "Footing with stem", "footing",
            [("width", "Footing width", 0.8), ("height", "Footing height", 0.4),
             ("stem", "Stem thickness", 0.3), ("stemHeight", "Stem height", 1.0)],
            p =>
            {
                var hw = p("width") / 2;
                var baseHeight = p("height");
                // The stem is capped at the footing width so it cannot overhang the footing.
                var hs = Math.Min(p("stem"), p("width")) / 2;   // the wall down the middle
                var up = p("stemHeight");
                return [V(-hw, 0), V(hw, 0), V(hw, baseHeight), V(hs, baseHeight), V(hs, baseHeight + up),
                        V(-hs, baseHeight + up), V(-hs, baseHeight), V(-hw, baseHeight)];
            }),
    ];

    /// A catalogue id's entry (null when the id is not one).
    public static CatalogueProfile? CatalogueEntry(string? id) =>
        Catalogue.FirstOrDefault(c => c.Id == id);

    /// The sweep profile of an element on this view — local to its path.
    public static ProfileShape? Of(IModelView m, Entity owner)
    {
        // When a profileId is present, it wins only if it names a profile entity with a readable
        // outline. Otherwise the inline copy under "profile" is read.
        var id = owner.Str(IdKey);
        if (id is not null)
        {
            var p = m.Get(id);
            if (p is not null && p.Class == Class && Read(p) is { } shape)
                return shape;
        }
        return ProfileShape.From(owner.Attrs[Key], null);
    }

    /// A profile entity's own outline.
    public static ProfileShape? Read(Entity profile) =>
        ProfileShape.From(profile.Attrs[Key], profile.Name);

    /// Points <c>attrs</c> at a shared profile: the outline (for reading, and for
    /// the extrusion) plus the reference that keeps the link.
    public static void Assign(JsonObject attrs, ProfileShape shape, string? id)
    {
        attrs[Key] = shape.ToJson();
        if (id is not null) attrs[IdKey] = id; else attrs.Remove(IdKey);
    }

    /// A create/update command's profile argument, whichever way it was sent: a
    /// <c>profileId</c> (an existing profile entity), a <c>catalog</c> id (an
    /// existing or a newly made library entity; its params are the form's
    /// values), or inline points. Null when the command carried none.
    public static (ProfileShape Shape, string? Id)? FromArgs(ICommandContext ctx, JsonObject a)
    {
        if ((string?)a[IdKey] is { Length: > 0 } id)
        {
            var e = Spatial.Require(ctx.Model, id, Class);
            // A referenced profile without an outline is an error here, whereas Of falls back to
            // the inline copy.
            return (Read(e) ?? throw new CommandException($"„{e.Name}” has no outline."), e.Id);
        }
        if ((string?)a["catalog"] is { Length: > 0 } cat)
        {
            var e = Ensure(ctx, cat, a["params"] as JsonObject);
            // Ensure only returns entities whose outline points came from a catalogue shape, so
            // Read is taken to succeed.
            return (Read(e)!, e.Id);
        }
        return a[Key] is JsonObject o
            ? (ProfileShape.From(o, null) ?? throw new CommandException("The profile needs three points at least, enclosing an area."), null)
            : null;
    }

    /// The library entity made from catalogue <c>catId</c> with these (defaulted)
    /// values, created on the first ask and reused after: an agent's "a
    /// kerb 12 × 15 × 25" re-asked is the same member, not a second copy.
    /// Throws <see cref="CommandException"/> for an unknown catalogue id.
    public static Entity Ensure(ICommandContext ctx, string catalogId, JsonObject? values)
    {
        var entry = CatalogueEntry(catalogId)
            ?? throw new CommandException($"The catalogue has no profile „{catalogId}”.");
        var shape = entry.Shape(values, null);
        var points = shape.ToJson();
        // A catalogue profile is reused when both its catalogue id and its exact point list match.
        // Two forms that differ only in a value which does not change the outline therefore share
        // one entity.
        foreach (var e in ctx.Model.OfClass(Class))
        {
            if ((e.Attrs["catalog"] as JsonObject)?["id"]?.ToString() == catalogId
                && JsonNode.DeepEquals(e.Attrs[Key]?["points"], points["points"]))
                return e;
        }
        return Create(ctx, NameFor(entry, values), shape, entry.Use, catalogId, values);
    }

    /// <summary>
    /// The name is built from each parameter in millimetres, rounded, and uses the default wherever
    /// a value is missing or not positive. A kerb sent as 0.12, 0.15, 0.25 is named "Upright kerb
    /// 120×150×250".
    /// </summary>
    private static string NameFor(CatalogueProfile c, JsonObject? values) =>
        $"{c.Label} {string.Join("×", c.Params.Select(p =>
            ((Json.Number(values?[p.Key]) is > 0 and var v ? v : p.Default) * 1_000.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture)))}";

    /// Creates a profile library entity.
    public static Entity Create(ICommandContext ctx, string name, ProfileShape shape, string use,
        string? catalogId = null, JsonObject? values = null)
    {
        // An unknown use is stored as "sweep". The name is written into the stored outline as well
        // as onto the entity.
        var attrs = new JsonObject { [Key] = (shape with { Name = name }).ToJson(), ["use"] = Uses.Contains(use) ? use : "sweep" };
        if (catalogId is not null)
            attrs["catalog"] = new JsonObject { ["id"] = catalogId, ["params"] = values?.DeepClone() ?? new JsonObject() };
        // A blank name becomes "Profile", and any other name is trimmed. The stored outline keeps
        // the name as it was given.
        var e = new Entity(ctx.NewId(), Class, string.IsNullOrWhiteSpace(name) ? "Profile" : name.Trim(), attrs);
        ctx.Add(e);
        return e;
    }

    /// A profile changed: refresh every element anchored on it — the inline copy
    /// they ride with (keeping the link), and every beam sweep that references it.
    private static void Propagate(ICommandContext ctx, Entity profile)
    {
        var shape = Read(profile);
        if (shape is null) return;
        // The link stays on the element; only its inline outline is refreshed.
        foreach (var e in ctx.Model.Entities.Where(x => x.Str(IdKey) == profile.Id).ToList())
        {
            var attrs = e.CloneAttrs();
            attrs[Key] = shape.ToJson();
            ctx.Replace(e.With(null, attrs));
        }
        // Beam sweeps hold their own profileId inside the "sweeps" array. The element-level pass
        // cannot reach them, so each matching sweep's outline is rewritten here.
        foreach (var e in ctx.Model.Entities
            .Where(x => x.Attrs["sweeps"] is JsonArray a
                && a.OfType<JsonObject>().Any(o => (string?)o[IdKey] == profile.Id))
            .ToList())
        {
            var attrs = e.CloneAttrs();
            foreach (var o in ((JsonArray)attrs["sweeps"]!).OfType<JsonObject>().Where(o => (string?)o[IdKey] == profile.Id))
                o[Key] = shape.ToJson();
            ctx.Replace(e.With(null, attrs));
        }
    }

    /// Drawn-in-place: the closed polyline a drafting annotation was drawn with,
    /// its bulges kept, moved so that its anchor is the profile's origin.
    public static ProfileShape FromDrafting(IModelView m, string annotationId, string use, string? name)
    {
        var a = m.Get(annotationId);
        if (a is null || a.Class != "IfcAnnotation" || a.PredefinedType != "DRAFT")
            throw new CommandException("Not a drafted shape: select a closed polyline drawn with Drafting.");
        var shape = a.Attrs["shape"] as JsonObject;
        // A closed flag that is missing, not a boolean, or false is rejected the same way as a
        // shape that is not a polyline.
        if (shape is null || (string?)shape["type"] != "polyline" || shape["closed"] is not JsonValue c || !c.TryGetValue<bool>(out var closed) || !closed)
            throw new CommandException("Not a closed outline: draw the profile as a closed polyline or a rectangle.");
        var pts = Args.StoredPoints(shape["pts"]);
        // Bulges that are missing or not numbers count as 0. A bulge list shorter than the points
        // leaves the remaining edges straight.
        var bulges = shape["bulges"] is JsonArray b ? b.Select(x => Json.Number(x) ?? 0).ToList() : null;
        if (pts.Count < 3) throw new CommandException("The outline needs three points at least.");
        // Footings are anchored at their bottom centre, everything else at the
        // bottom-left corner.
        var minX = pts.Min(p => p.X); var maxX = pts.Max(p => p.X); var minY = pts.Min(p => p.Y);
        // Footings take the bottom centre as their anchor, so that u = 0 lies on the member's
        // axis, as in the catalogue footings. Every other use takes the bottom-left corner.
        var anchor = use == "footing" ? new Vec2((minX + maxX) / 2, minY) : new Vec2(minX, minY);
        var verts = pts.Select((p, i) => new ProfileVertex(p.X - anchor.X, p.Y - anchor.Y, bulges is not null && i < bulges.Count ? bulges[i] : 0)).ToList();
        var result = new ProfileShape(name ?? a.Name, verts, default);
        // The outline must still have three points and enclose more than 1e-8 square units once
        // bulges are applied, which shuts out collinear or doubled-back polylines.
        if (result.Outline().Count < 3 || result.Area < 1e-8)
            throw new CommandException("The outline encloses no area.");
        return result;
    }

    /// <summary>
    /// Each profile name's trailing digits are read, and the result is one more than the largest.
    /// Names with no trailing number count as 0, so an empty model gives "Profile 1".
    /// </summary>
    private static int NextNumber(IModelView m) =>
        1 + m.OfClass(Class).Select(e =>
        {
            var i = e.Name.Length;
            while (i > 0 && char.IsAsciiDigit(e.Name[i - 1])) i--;
            // int.TryParse fails on runs of digits too long to fit an int, and those names then
            // count as 0.
            return i < e.Name.Length && int.TryParse(e.Name.AsSpan(i), out var n) ? n : 0;
        }).DefaultIfEmpty().Max();

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Profile", [
            new FieldDescriptor("use", "Use", "choice", Choices: Uses),
        ], Color: "#9a8f80", Kind: "resource"));

        // The catalogue: every entry with its parameters, their defaults and the
        // outline those defaults give.
        r.Catalog("profileCatalogue", new JsonArray(Catalogue.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id, ["label"] = c.Label, ["use"] = c.Use,
            ["params"] = new JsonArray(c.Params.Select(p => (JsonNode)new JsonObject
            {
                ["key"] = p.Key, ["label"] = p.Label, ["default"] = p.Default,
            }).ToArray()),
            ["shape"] = c.Shape(null, null).ToJson(),
        }).ToArray()));

        r.Command("profile.create", "New profile", (ctx, a) =>
        {
            // A use that is unknown or missing is left null here, so each branch can fall back to
            // its own default: the catalogue entry's use, or "sweep".
            var use = (string?)a["use"] is { } u && Uses.Contains(u) ? u : null;
            var name = (string?)a["name"];
            Entity made;
            if ((string?)a["catalog"] is { Length: > 0 } catId)
            {
                var entry = CatalogueEntry(catId) ?? throw new CommandException($"The catalogue has no profile „{catId}”.");
                made = Create(ctx, string.IsNullOrWhiteSpace(name) ? NameFor(entry, a["params"] as JsonObject) : name,
                    entry.Shape(a["params"] as JsonObject, null), use ?? entry.Use, catId, a["params"] as JsonObject);
            }
            else if ((string?)a["annotationId"] is { Length: > 0 } aid)
            {
                var shape = FromDrafting(ctx.Model, aid, use ?? "sweep", name);
                // An explicit name wins. Otherwise FromDrafting's shape takes the annotation's
                // name, but the entity is given the next free number, and Create writes that
                // number into the outline.
                made = Create(ctx, string.IsNullOrWhiteSpace(name) ? $"Profile {NextNumber(ctx.Model)}" : name, shape, use ?? "sweep");
            }
            else
            {
                var shape = ProfileShape.From(a[Key], null) ?? throw new CommandException("The profile needs three points at least, enclosing an area.");
                made = Create(ctx, string.IsNullOrWhiteSpace(name) ? $"Profile {NextNumber(ctx.Model)}" : name, shape, use ?? "sweep");
            }
            return new JsonObject { ["id"] = made.Id };
        });

        // Editing a profile is editing every element whose profile it is — inline
        // copies updated, sweeps refreshed — all in this command.
        r.Command("profile.update", "Change profile", (ctx, a) =>
        {
            var e = Spatial.Require(ctx.Model, (string?)a["id"], Class);
            var attrs = e.CloneAttrs();
            var name = (string?)a["name"] is { } n && !string.IsNullOrWhiteSpace(n) ? n.Trim() : e.Name;
            if ((string?)a["use"] is { } u && Uses.Contains(u)) attrs["use"] = u;
            // Parameters re-derive from the catalogue entry it came from; points
            // replace the shape (and break the link — the outline is truth then).
            if (a["params"] is JsonObject values && (attrs["catalog"] as JsonObject)?["id"]?.ToString() is { } catId
                && CatalogueEntry(catId) is { } entry)
            {
                attrs[Key] = entry.Shape(values, name).ToJson();
                // The stored params are replaced by the values sent in this call, not merged with
                // the earlier ones.
                attrs["catalog"] = new JsonObject { ["id"] = catId, ["params"] = values.DeepClone() };
            }
            else if (a[Key] is JsonObject shape)
            {
                attrs[Key] = (ProfileShape.From(shape, null) ?? throw new CommandException("The profile needs three points at least, enclosing an area.")).ToJson();
                attrs.Remove("catalog");           // hand-made now
            }
            // The outline's own name is kept in step with the entity name even when the shape is
            // left unchanged.
            if (attrs[Key] is JsonObject p) p["name"] = name;
            ctx.Replace(e.With(name, attrs));
            // The profile is fetched again after Replace, so the propagation reads the updated
            // outline and not the stale entity.
            Propagate(ctx, ctx.Model.Get(e.Id)!);
            return null;
        });

        // An outline: given an element, ITS profile; given a profile entity, its
        // own; otherwise a catalogue entry with the given values, or raw points.
        r.Query("profile.outline", (q, a) =>
        {
            // An id takes priority: a profile gives its own outline and any other entity gives its
            // profile. An id that names nothing falls through to catalog, and then to raw points.
            var shape = (string?)a["id"] is { } id && q.Model.Get(id) is { } m
                ? (m.Class == Class ? Read(m) : Of(q.Model, m))
                : CatalogueEntry((string?)a["catalog"]) is { } entry
                    ? entry.Shape(a["params"] as JsonObject, null)
                : ProfileShape.From(a[Key], null);
            if (shape is null) return null;
            return new JsonObject
            {
                ["outline"] = new JsonArray(shape.Outline().Select(p => (JsonNode)new JsonArray(Math.Round(p.X, 6), Math.Round(p.Y, 6))).ToArray()),
                ["area"] = shape.Area,
                [Key] = shape.ToJson(),
            };
        });
    }
}
