/*
 * Turns a straight stair flight into a furnishable under-stair element. The add and update
 * commands and the preview query take a specification from SpecFrom, which reads a shipped preset,
 * a project style or an explicit spec. They take the side, flight and bounds from Placement, then
 * check the result with Space before anything is saved or shown. Geometry and Quantities go
 * through Build, which calls Space to find the usable stretch of the flight and its soffit line,
 * then Lay to place boxes that Builder clips under that soffit. The project keeps its styles as a
 * JSON array on the project entity; saving, renaming and deleting a style rewrite that array, and
 * saving or deleting also rewrites the spaces that refer to the style.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Spatial;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// Furnishes the space under a stair: a chosen stair yields an under-stair element
/// (a closet, a bookcase, a desk, a bench, a play house or a dog bed) whose geometry is fitted under the slope.
/// </summary>
public static class UnderStairs
{
    /// <summary>The element class of an under-stair space.</summary>
    public const string Class = "ZensarenUnderStair";

    /// <summary>Project attribute key for the under-stair styles this project keeps.</summary>
    public const string StylesKey = "underStairStyles";

    /// <summary>Prefix of the id of a style the project keeps.</summary>
    public const string OwnPrefix = "own:";

    /// <summary>
    /// A 10 mm gap. Space lowers the soffit line by it and Preview adds it back; several pieces
    /// also use it as a small offset or half-width.
    /// </summary>
    private const double Clearance = 0.01;

    /// <summary>Lowest headroom and shortest run counted as usable.</summary>
    private const double LowEnd = 0.3;

    /// <summary>
    /// The argument keys that Placement copies onto an element; they match the field names
    /// registered for the class below.
    /// </summary>
    private readonly static string[] PlacementKeys = ["side", "flight", "start", "end", "depth"];

    /// <summary>Registers the under-stair class, its geometry, quantities, catalogue and commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        // The Min and Max given here describe the fields; Space clamps flight, start, end and
        // depth again on its own when it reads them.
        r.Class(new ClassDescriptor(Class, "Under-stair space",
        [
            new FieldDescriptor("side", "Open side", "choice", Choices: ["auto", "left", "right"]),
            new FieldDescriptor("flight", "Under flight", "number", Min: 1, Max: 3),
            new FieldDescriptor("start", "Starts at", "length", Min: 0, Max: 20),
            new FieldDescriptor("end", "Ends at", "length", Min: 0, Max: 20),
            new FieldDescriptor("depth", "Depth", "length", Min: 0.2, Max: 5),
        ], Kind: "element", Color: "#c99a5b"));
        // The third argument of the geometry callback is not used: the layout depends only on the
        // element and the model.
        r.Geometry(Class, (e, m, _) => Geometry(e, m));
        r.Quantities(Class, Quantities);
        r.Service<IScheduleSource>(new UnderStairSchedule());

        // The catalogue gives each shipped preset's id, label, summary and full spec, plus the
        // lists of front kinds and features a spec may name.
        r.Catalog("underStair", new JsonObject
        {
            ["presets"] = new JsonArray(UnderStairSpec.Presets.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Id, ["label"] = p.Spec.Name, ["description"] = p.Summary, ["spec"] = p.Spec.ToJson(),
            }).ToArray()),
            ["fronts"] = new JsonArray(UnderStairSpec.FrontKinds.Select(x => (JsonNode)x).ToArray()),
            ["features"] = new JsonArray(UnderStairSpec.Features.Select(x => (JsonNode)x).ToArray()),
        });

        // Adds a space under the stair named by stairId. With neither a style nor a spec in the
        // arguments, the default spec is used and the first preset's id is recorded as its style.
        r.Command("addUnderStair", "Space under the stair", (ctx, a) =>
        {
            var stair = RequireStair(ctx.Model, (string?)a["stairId"]);
            var (spec, style) = SpecFrom(ctx.Model, a) ?? (UnderStairSpec.Default(), UnderStairSpec.Presets[0].Id);
            // Materials the spec names are put into the model before the entity is built and
            // checked.
            EnsureMaterials(ctx, spec);
            JsonObject attrs = new()
            {
                ["host"] = stair.Id, ["hostRelation"] = "Under stair", ["spec"] = spec.ToJson(),
                ["exportAs"] = "IfcElementAssembly", ["objectType"] = "Under-stair space",
            };
            // SpecFrom gives no style when an explicit spec departs from the preset or is given
            // alone, so such a space carries no style attribute.
            if (style is not null) attrs["style"] = style;
            Placement(a, attrs);
            // The name is the spec's name, a space and the next number over the existing
            // under-stair spaces; updateUnderStair relies on that "name + space" prefix to rename.
            var e = new Entity(ctx.NewId(), Class, $"{spec.Name} {Numbering.Next(ctx.Model.OfClass(Class))}", attrs, "USERDEFINED");
            // Space is run on the unsaved entity, so a flight that cannot be furnished throws here
            // and nothing is added.
            if (Space(ctx.Model, stair, e).Problem is { } why) throw new CommandException(why);
            ctx.Add(e);
            // The space goes into the same storey as its stair; a stair with no storey leaves it
            // uncontained.
            var storey = Spatial.StoreyOf(ctx.Model, stair.Id);
            if (storey is not null) Contain(ctx, storey.Id, e.Id);
            return new JsonObject { ["id"] = e.Id };
        });

        // Starts from a copy of the stored attributes. Spec and style change only when the
        // arguments carry a style or a spec, and placement keys that are absent keep their stored
        // values.
        r.Command("updateUnderStair", "Change the space under the stair", (ctx, a) =>
        {
            var old = Require(ctx.Model, (string?)a["id"]);
            JsonObject attrs = old.CloneAttrs();
            var name = old.Name;
            if (SpecFrom(ctx.Model, a) is var (spec, style))
            {
                EnsureMaterials(ctx, spec);
                // The name follows a spec change only while it still begins with the old spec's
                // name and a space. For example, "Closet 3" with old spec "Closet" and new spec
                // "Desk" becomes "Desk 3"; a name the user changed is kept.
                if (SpecOf(old) is { } previous && old.Name.StartsWith(previous.Name + " ", StringComparison.Ordinal)) name = spec.Name + old.Name[previous.Name.Length..];
                attrs["spec"] = spec.ToJson();
                // A spec that no longer matches a style drops the stored style, so later style
                // saves and deletes leave this space alone.
                if (style is not null) attrs["style"] = style; else attrs.Remove("style");
            }
            Placement(a, attrs);
            var e = old.With(name, attrs);
            // The host stair comes from the stored attribute, so an update cannot move a space to
            // another stair.
            var stair = RequireStair(ctx.Model, old.Str("host"));
            if (Space(ctx.Model, stair, e).Problem is { } why) throw new CommandException(why);
            ctx.Replace(e);
            return null;
        });

        r.Query("underStairPreview", (q, a) =>
        {
            // The preview changes nothing in the model. With an id it starts from that space,
            // otherwise from an empty draft, and stairId overrides the draft's host.
            var old = ((string?)a["id"]) is { } id ? Require(q.Model, id) : null;
            var stair = RequireStair(q.Model, (string?)a["stairId"] ?? old?.Str("host"));
            JsonObject attrs = old?.CloneAttrs() ?? [];
            // The spec comes from the arguments, then from the stored space, then from the
            // default; the style is not needed for a preview.
            var (spec, _) = SpecFrom(q.Model, a) ?? (old is null ? (UnderStairSpec.Default(), null) : (SpecOf(old) ?? UnderStairSpec.Default(), null));
            attrs["spec"] = spec.ToJson();
            Placement(a, attrs);
            // A draft with no id is called "draft"; only its attributes matter to Space and Lay.
            var draft = new Entity(old?.Id ?? "draft", Class, old?.Name ?? spec.Name, attrs);
            return Preview(q.Model, stair, draft, spec);
        });

        r.Command("saveUnderStairStyle", "Save under-stair style", (ctx, a) =>
        {
            // Saves the spec as a project style. With a styleId the style must already exist and
            // is overwritten; without one, a style with the same label, ignoring case, is
            // overwritten, or a new one is created.
            var spec = UnderStairSpec.From(a["spec"]) ?? throw new CommandException("The under-stair style cannot be read.");
            var label = ((string?)a["name"] ?? "").Trim();
            if (label.Length == 0) throw new CommandException("An under-stair style needs a name.");
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var list = Styles(ctx.Model);
            var given = (string?)a["styleId"];
            var existing = list.FirstOrDefault(s => given is not null ? (string?)s["id"] == given : string.Equals((string?)s["label"], label, StringComparison.OrdinalIgnoreCase));
            if (given is not null && existing is null) throw new CommandException("The project has no such under-stair style.");
            // New style ids are OwnPrefix followed by a fresh model id, which keeps them apart
            // from shipped preset ids.
            var sid = (string?)existing?["id"] ?? OwnPrefix + ctx.NewId();
            // The saved spec takes the style's label as its name, so spaces named after it read
            // the same.
            spec = spec with { Name = label };
            JsonObject style = new() { ["id"] = sid, ["label"] = label, ["spec"] = spec.ToJson() };
            // Entries other than the saved one are deep-cloned: they still belong to the project's
            // current array, and a JsonNode can have only one parent.
            var updated = list.Select(s => (string?)s["id"] == sid ? (JsonNode?)style : s.DeepClone()).ToList();
            if (existing is null) updated.Add(style);
            JsonObject attrs = project.CloneAttrs();
            attrs[StylesKey] = new JsonArray([.. updated]);
            ctx.Replace(project.With(null, attrs));
            // The space it was saved from and the spaces that use this style follow its new definition.
            EnsureMaterials(ctx, spec);
            var from = (string?)a["id"];
            // The space the style was saved from (its "id" argument) and every space already on
            // this style get the new spec and the style id. The matches are collected into a list
            // before any of them is replaced.
            foreach (var x in ctx.Model.OfClass(Class).Where(x => x.Id == from || x.Str("style") == sid).ToList())
            {
                JsonObject elementAttrs = x.CloneAttrs();
                elementAttrs["spec"] = spec.ToJson();
                elementAttrs["style"] = sid;
                ctx.Replace(x.With(null, elementAttrs));
            }
            return new JsonObject { ["styleId"] = sid };
        });

        r.Command("renameUnderStairStyle", "Rename under-stair style", (ctx, a) =>
        {
            // Renaming changes the style's label and, when its stored spec can be read, the spec's
            // name. Spaces using the style keep their own stored spec and name.
            var label = ((string?)a["name"] ?? "").Trim();
            if (label.Length == 0) throw new CommandException("An under-stair style needs a name.");
            var id = (string?)a["styleId"];
            // EditStyles passes deep copies, so setting fields on the found entry edits the list
            // that is saved back.
            EditStyles(ctx, list =>
            {
                var x = list.FirstOrDefault(x => (string?)x["id"] == id) ?? throw new CommandException("The project has no such under-stair style.");
                x["label"] = label;
                if (UnderStairSpec.From(x["spec"]) is { } s) x["spec"] = (s with { Name = label }).ToJson();
                return list;
            });
            return null;
        });

        r.Command("deleteUnderStairStyle", "Delete under-stair style", (ctx, a) =>
        {
            // An unknown id throws. Removing the last style removes the project attribute
            // altogether, through EditStyles.
            var id = (string?)a["styleId"];
            EditStyles(ctx, list =>
            {
                if (!list.Any(x => (string?)x["id"] == id)) throw new CommandException("The project has no such under-stair style.");
                return list.Where(x => (string?)x["id"] != id).ToList();
            });
            // Every space that pointed at it keeps its own specification.
            foreach (var x in ctx.Model.OfClass(Class).Where(x => x.Str("style") == id).ToList())
            {
                // Dropping only the style attribute leaves the space's own spec in place, so its
                // geometry does not change.
                JsonObject attrs = x.CloneAttrs();
                attrs.Remove("style");
                ctx.Replace(x.With(null, attrs));
            }
            return null;
        });
    }

    /// <summary>Records the chosen side, flight and bounds, keeping what is not present.</summary>
    private static void Placement(JsonObject a, JsonObject attrs)
    {
        // Keys absent from the arguments keep their stored values. A present side other than
        // "left" or "right", such as "auto" or null, removes the attribute, which Space treats as
        // automatic. A numeric key that does not read as a number, for example null, is removed,
        // which clears that bound.
        foreach (var key in PlacementKeys)
        {
            if (!a.ContainsKey(key)) continue;
            if (key == "side")
            {
                if ((string?)a[key] is "left" or "right") attrs[key] = (string)a[key]!; else attrs.Remove(key);
            }
            else if (Json.Number(a[key]) is { } n) attrs[key] = n; else attrs.Remove(key);
        }
    }

    /// <summary>The specification a command carries and the style it still refers to: a shipped preset or a
    /// project style by its id, with an explicit specification laid over it.</summary>
    private static (UnderStairSpec Spec, string? Style)? SpecFrom(IModelView m, JsonObject a)
    {
        // A named style is looked up first among the shipped presets, then among the project's
        // styles; a style that is found but whose spec cannot be read counts as missing and
        // throws.
        if ((string?)a["style"] is { } style)
        {
            var preset = UnderStairSpec.Preset(style) ?? (Styles(m).FirstOrDefault(s => (string?)s["id"] == style) is { } p ? UnderStairSpec.From(p["spec"]) : null)
                ?? throw new CommandException("There is no under-stair style „" + style + "”.");
            // An explicit spec is merged field by field over the style's JSON. The record equality
            // of the spec type decides whether the result still counts as that style. If the
            // merged JSON cannot be read, the style's own spec is returned unchanged.
            if (a["spec"] is JsonObject o && UnderStairSpec.From(Merge(preset.ToJson(), o)) is { } custom)
                return (custom, custom == preset ? style : null);
            return (preset, style);
        }
        // With no style, a spec alone gives a null style, and a spec that cannot be read throws.
        // With neither, the result is null, so each caller applies its own fallback.
        return a["spec"] is JsonObject s2
            ? (UnderStairSpec.From(s2) ?? throw new CommandException("The under-stair space's specification cannot be read."), null)
            : null;
    }

    /// <summary>Lays the fields of <paramref name="b"/> over those of <paramref name="a"/>.</summary>
    private static JsonObject Merge(JsonObject a, JsonObject b)
    {
        // Changes and returns a; callers pass a fresh object from ToJson. Values from b are
        // deep-cloned because each node can belong to only one parent.
        foreach (var (k, v) in b) a[k] = v?.DeepClone();
        return a;
    }

    /// <summary>The under-stair styles the project keeps.</summary>
    public static List<JsonObject> Styles(IModelView m) => Spatial.Project(m)?.Attrs[StylesKey] is JsonArray a
        ? [.. a.OfType<JsonObject>()] : [];

    /// <summary>Edits and saves the project's under-stair style list, removing its attribute when empty.</summary>
    private static void EditStyles(ICommandContext ctx, Func<List<JsonObject>, List<JsonObject>> edit)
    {
        // The edit receives deep copies of the stored styles; the list it returns replaces the
        // project's attribute.
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var updated = edit([.. Styles(ctx.Model).Select(s => (JsonObject)s.DeepClone())]);
        JsonObject attrs = project.CloneAttrs();
        // An empty result removes the attribute rather than storing an empty array.
        if (updated.Count > 0) attrs[StylesKey] = new JsonArray([.. updated]); else attrs.Remove(StylesKey);
        ctx.Replace(project.With(null, attrs));
    }

    /// <summary>The materials the specification names that the model lacks are added, with a colour
    /// from the built-in table.</summary>
    private static void EnsureMaterials(ICommandContext ctx, UnderStairSpec spec)
    {
        // A material missing from the colour table is ensured with a null colour.
        foreach (var name in spec.Materials())
            Materials.Ensure(ctx, name, UnderStairSpec.Colors.TryGetValue(name, out var color) ? color : null);
    }

    /// <summary>
    /// Null when the stored spec is missing or cannot be read; callers then fall back to the
    /// default spec.
    /// </summary>
    public static UnderStairSpec? SpecOf(Entity e) => UnderStairSpec.From(e.Attrs["spec"]);

    /// <summary>
    /// A null id is looked up as an empty string, and a found entity of another class is refused
    /// with the same message.
    /// </summary>
    private static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: Class } e ? e : throw new CommandException("No under-stair space „" + id + "”.");

    /// <summary>A stair to furnish under: a ramp is refused.</summary>
    private static Entity RequireStair(IModelView m, string? id) => m.Get(id ?? "") switch
    {
        { Class: "IfcStair" } e => e,
        { Class: "IfcRamp" } => throw new CommandException("A ramp has no space under it to furnish: choose a stair."),
        _ => throw new CommandException("No stair „" + id + "”."),
    };

    /// <summary>The under-stair spaces of a stair.</summary>
    public static IEnumerable<Entity> Of(IModelView m, string? stairId) =>
        m.OfClass(Class).Where(e => e.Str("host") == stairId);

    /// <summary>One part of the furnishings, by its key.</summary>
    public sealed class Part(string key, string name, string role)
    {
        public string Key { get; } = key;
        public string Name { get; } = name;
        public string Role { get; } = role;

        /// <summary>Boxes in flight coordinates, each extruded across this much of the depth.</summary>
        public List<(List<(double S, double Z)> Outline, double D0, double D1)> Pieces { get; } = [];

        /// <summary>How many pieces this part counts.</summary>
        public int Count { get; set; }
    }

    /// <summary>The furnished space: boxes in flight coordinates, grouped by part, with remarks.</summary>
    public sealed record Layout(UnderSpace Space, UnderStairSpec Spec, List<Part> Parts, List<string> Notes);

    /// <summary>
    /// Collects boxes per part key for one UnderSpace, clipping each under that space's soffit
    /// line.
    /// </summary>
    private sealed class Builder
    {
        private readonly UnderSpace sp;
        public readonly Dictionary<string, Part> Parts = [];

        public Builder(UnderSpace sp) { this.sp = sp; }

        /// <summary>
        /// The first call for a key creates the part; later calls return it and ignore the name and
        /// role given.
        /// </summary>
        public Part PartOf(string key, string name, string role) =>
            Parts.TryGetValue(key, out var p) ? p : Parts[key] = new Part(key, name, role);

        /// <summary>Adds a box: a cross-section (in (S, z) corners) spanning lateral distance
        /// <c>[d0, d1]</c>, cut down to the soffit minus <c>gap</c> so the part stays under the slope.
        /// A piece shorter than <c>minLength</c> is left out.</summary>
        public bool Box(string key, string name, string role, double s0, double s1, double d0, double d1,
            double z0, double z1, double gap = 0, double minLength = 0, bool count = true)
        {
            // Boxes thinner than 0.1 mm in any direction are dropped and report false.
            if (s1 - s0 < 1e-4 || d1 - d0 < 1e-4 || z1 - z0 < 1e-4) return false;
            var pieces = Clip([(s0, z0), (s1, z0), (s1, z1), (s0, z1)], gap);
            // The length test is applied after clipping: a shelf that the slope cuts down to less
            // than minLength along S is dropped.
            if (minLength > 0) pieces = [.. pieces.Where(p => p.Max(q => q.S) - p.Min(q => q.S) >= minLength)];
            if (pieces.Count == 0) return false;
            var part = PartOf(key, name, role);
            foreach (var p in pieces) part.Pieces.Add((p, d0, d1));
            // FrontPanel passes count: false and counts the whole panel itself once.
            if (count) part.Count++;
            return true;
        }

        /// <summary>Cuts the rectangle at each crease of the soffit, then each piece under the soffit above it.</summary>
        private List<List<(double S, double Z)>> Clip(List<(double S, double Z)> poly, double gap)
        {
            var parts = new List<List<(double, double)>>();
            var cur = poly;
            // Each crease of the soffit.
            List<double> joints = [.. sp.Soffit.Skip(1).SkipLast(1).Select(p => p.S)];
            List<List<(double, double)>> pieces = [];
            // At each crease, the part with S ≤ x is split off and the part with S ≥ x carries on,
            // so each piece lies under a single soffit segment.
            foreach (var x in joints) { pieces.Add(Half(cur, p => x - p.S)); cur = Half(cur, p => p.S - x); }
            pieces.Add(cur);
            foreach (var piece in pieces)
            {
                if (piece.Count < 3) continue;
                // The mean S of the piece's vertices picks the segment to clip against.
                var s = piece.Average(p => p.Item1);
                // The soffit segment over the middle of this piece.
                var i = 0; while (i < sp.Soffit.Count - 2 && s > sp.Soffit[i + 1].S) i++;
                var (s0, c0) = sp.Soffit[i]; var (s1, c1) = sp.Soffit[Math.Min(i + 1, sp.Soffit.Count - 1)];
                var slope = Math.Abs(s1 - s0) < 1e-12 ? 0 : (c1 - c0) / (s1 - s0);
                // Keeps the part at or below the segment's line lowered by gap.
                var clipped = Half(piece, p => (c0 + (p.Item1 - s0) * slope) - gap - p.Item2);
                // Pieces with fewer than three points or an area under 1e-7 m² are dropped as
                // slivers.
                if (clipped.Count >= 3 && Math.Abs(Area(clipped)) > 1e-7) parts.Add(clipped);
            }
            return parts;
        }

        private static double Area(List<(double, double)> p) =>
            Polygon2.SignedArea([.. p.Select(q => new Vec2(q.Item1, q.Item2))]);

        /// <summary>The part of the polygon where <paramref name="f"/> is non-negative, cutting the crossing edges.</summary>
        private static List<(double, double)> Half(List<(double, double)> poly, Func<(double S, double Z), double> f) =>
            Polygon2.ClipHalf<(double, double)>(poly, f,
                (p, q, t) => (p.Item1 + ((q.Item1 - p.Item1) * t), p.Item2 + ((q.Item2 - p.Item2) * t)), 1e-12);
    }

    /// <summary>Where the space is and its chosen depth, or why the slope leaves none.</summary>
    public static (UnderSpace? Space, string? Problem) Space(IModelView m, Entity stair, Entity e)
    {
        // Resolve yields the resolved stair, its placement and its style settings; a null result
        // is reported as a stair with no storey.
        if (StairBuilder.Resolve(m, stair) is not (var r, var placement, var ss))
            return (null, "The stair stands on no storey.");
        if (r.Arc is not null || r.Flights.Count == 0)
            return (null, "Only a stair with straight flights has a space under it to furnish.");
        if (ss.Construction.Kind == "solid") return (null, "The stair is solid down to the floor: there is no space under it.");
        // The stored flight is 1-based. It is rounded and clamped to the flights there are: 2.6
        // becomes 3, index 2, and 7 on a two-flight stair becomes index 1.
        var fl = Math.Clamp((int)Math.Round(e.NumOrNull("flight") ?? 1) - 1, 0, r.Flights.Count - 1);
        var flight = r.Flights[fl];
        var (n, h, b) = (flight.Risers, r.RiserHeight, r.Tread);
        if (n < 2) return (null, "The flight has no treads to go under.");
        // With 16 risers and a 0.28 m tread, the run is 15 × 0.28 = 4.2 m.
        var run = (n - 1) * b;                                   // The usable run: the last riser leaves no room.
        var field = ss.Finish.TreadThickness;
        var waist = ss.Construction.Waist;
        // The underside of the tread line above S, relative to the flight's base: the pitch line
        // h·s/b less the finish and the waist. With h 0.175 and b 0.28, F(2.8) is 1.75 − field −
        // waist.
        double F(double s) => (h * s / b) - field - waist;
        List<(double S, double Z)>? crease;
        switch (ss.Construction.Kind)
        {
            case "treads":
                crease = [(0, F(0)), (run, F(run))];
                break;
            case "stringers":
                // 0.25 scaled by the hypotenuse over the tread, that is by one over the cosine of
                // the pitch.
                var big = 0.25 * Math.Sqrt((h * h) + (b * b)) / b;
                var foot = (big * b / h) - (b * 0.5);
                // The stringer's lower edge is the line from (foot, 0) to (run, sh). At each end
                // the crease takes whichever of that line and the waist line is lower.
                var (sr, sh) = (run, (n * h) - field - big);
                // The lower edge of the stringers, where it comes below the waist-line.
                double Stringer(double d) => 0 + ((d - foot) * (sh - 0) / (sr - foot));
                crease = [(0, Math.Min(F(0), Stringer(0))), (run, Math.Min(F(run), Stringer(run)))];
                break;
            default:
                // A waist slab: flat under the first stretch, then along its soffit.
                var soffit = waist * Math.Sqrt((h * h) + (b * b)) / b;
                // The flat stretch runs until the slope has risen by that depth, but stops at
                // least Clearance short of the run so the crease stays inside it.
                var wall = Math.Min(soffit * b / h, Math.Max(run - Clearance, 0));
                crease = [(0, -field), (wall, -field), (run, ((n - 1) * h) - soffit - field)];
                break;
        }
        // Heights become absolute by adding the flight's base, and are lowered by Clearance so
        // that nothing touches the stair.
        var soffitV = crease.Select(((double S, double Z) v) => (v.S, Z: v.Z + flight.Z0 - Clearance)).ToList();
        var width = r.WidthOf(flight);

        // Which side the space is open to.
        var sign = e.Str("side") switch { "left" => 1, "right" => -1, _ => placement.TurnLeft ? -1 : 1 };
        if (e.Str("side") is not ("left" or "right") && r.Flights.Count == 1) sign = -1;
        // With no depth, the full flight width is used; a depth of 1.5 on a 1.0 m flight gives
        // 1.0, and anything under 0.2 gives 0.2.
        var span = Math.Clamp(e.NumOrNull("depth") ?? width, 0.2, width);

        // The space is first built over the whole run, 0 to run, so that Where can search all of
        // it.
        var space = new UnderSpace(placement, flight, fl, sign, width, span, 0, run, run, soffitV, r);

        double s0;
        if (e.NumOrNull("start") is { } cs) s0 = Math.Clamp(cs, 0, run);
        else s0 = space.Where(LowEnd, 0, run) ?? run;            // The first point high enough to use.
        var s1 = e.NumOrNull("end") is { } ce ? Math.Clamp(ce, 0, run) : run;
        // The message's 300 mm is LowEnd; an end set before the start also fails here.
        if (s1 - s0 < LowEnd) return (null, "The space under the flight is too low or too short to furnish (less than 300 mm).");
        return (space with { S0 = s0, S1 = s1 }, null);
    }

    /// <summary>Everything under the chosen specification, fitted under the slope.</summary>
    public static Layout Lay(UnderSpace sp, UnderStairSpec spec)
    {
        // T is the board thickness used for every panel, divider and shelf.
        var T = spec.Thickness;
        var (s0, s1) = (sp.S0, sp.S1);
        var b = new Builder(sp);
        List<string> notes = [];
        // A divider is a full-depth board centred on s with a height of 10, which Box cuts down to
        // the soffit.
        void Divider(double s) => b.Box("nook-panel", "Panels", "carcass", s - T / 2, s + T / 2, 0, sp.Depth, 0, 10);

        // The end panel, unless the space is left wholly open.
        if (spec.Front != "open" || spec.Bookcase || spec.Feature != "none")
            b.Box("nook-panel", "Panels", "carcass", s1 - T, s1, 0, sp.Depth, 0, 10);

        // A bookcase built on the slope fills the far end of the nook.
        var far = s1;
        // The bookcase needs 0.2 m of space before it. With s1 3.0 and a 0.8 m bookcase, its near
        // side is at 2.2, so s0 must be at most 2.0.
        if (spec.Bookcase && far - spec.BookcaseWidth >= s0 + 0.2)
        {
            var near = far - spec.BookcaseWidth;
            var right = far - T;
            Divider(near);
            b.Box("nook-bookcase", "Bookcase", "carcass", near + (T / 2), right, 0.02, sp.Depth, 0.06, 0.06 + T);
            // Shelves repeat at ShelfSpacing while they stay 0.12 m below the soffit at the
            // bookcase's high side. Box then drops any shelf the slope cuts to under 0.15 m.
            for (var z = 0.06 + spec.ShelfSpacing; z + T < sp.Top(right) - 0.12; z += spec.ShelfSpacing)
                b.Box("nook-bookcase", "Bookcase", "carcass", near + (T / 2), right, 0.02, sp.Depth, z, z + T, 0.05, 0.15);
            // Everything placed after this stays on the low side of the bookcase.
            far = near;
        }
        else if (spec.Bookcase) notes.Add("The bookcase does not fit: the space is too short.");

        // The furnishing or the opening next to it.
        List<(double, double, double, double)> openings = [];
        var feature = spec.Feature;
        var end = far;
        var usable = far;
        if (feature != "none")
        {
            // Half a board short of a bookcase divider, a whole board short of the end panel.
            var right = far - (far < s1 - 1e-9 ? T / 2 : T);
            var near = Math.Max(s0, far - spec.FeatureWidth);
            usable = near;
            // The headroom each furnishing needs at its low end; doors and openings get 0 and are
            // fitted in their own case below.
            double height = feature switch
            {
                "desk" => spec.DeskHeight + 0.5,
                "bench" => spec.BenchHeight + 0.45,
                "mudroom" => spec.BenchHeight + 0.4,
                _ => 0,                                          // An opening is fitted on its own below.
            };
            // Under low slopes, the furnishing stands where there is room for it, or leaves the space.
            var top = height > 0 ? sp.Where(height, near, right) : near;
            var name = feature switch
            {
                "desk" => "The desk",
                "bench" => "The bench",
                "mudroom" => "The mudroom bench",
                "playhouse" => "The playhouse door",
                _ => "The dog's opening",
            };
            // Openings need their width plus 0.1 m; desks and benches need 0.5 m.
            var need = feature is "playhouse" or "dogbed" ? spec.OpeningWidth + 0.1 : 0.5;
            if (top is not { } start || right - start < need)
            {
                notes.Add($"{name} does not fit under the slope here: it is left out.");
                feature = "none";
            }
            else
            {
                // The furnishing starts where the headroom allows, not at its nominal width.
                near = start;
                switch (feature)
                {
                    case "desk":
                    {
                        // The desk top reaches at most 0.6 m out from the back, at Depth; on a 0.9
                        // m deep space it spans 0.3 to 0.9.
                        var drop = Math.Max(0.05, sp.Depth - 0.6);
                        b.Box("nook-desk", "Desk", "carcass", near, right, drop, sp.Depth, spec.DeskHeight - 0.03, spec.DeskHeight);
                        var shelfZ = spec.DeskHeight + 0.55;     // Above the desk, under the slope.
                        // high is false when the slope leaves no shelf at least 0.2 m long; the
                        // light then hangs from the soffit instead.
                        var high = b.Box("nook-shelves", "Shelves", "carcass", near, right, Math.Max(0.05, sp.Depth - 0.25), sp.Depth, shelfZ, shelfZ + T, 0.05, 0.2);
                        if (spec.Light)
                        {
                            var at = (near + right) / 2;                      // Under the shelves when there are any.
                            // Under shelves that leave 5 cm of room, the light sits at shelf
                            // level; otherwise it goes just below the soffit at the desk's middle,
                            // at most 2.2 m up.
                            var z = high && sp.Top(at) > shelfZ + T + 0.05 ? shelfZ : Math.Min(sp.Top(at) - 0.02, 2.2);
                            b.Box("nook-light", "Light", "light", at - 0.2, at + 0.2, Math.Max(0.05, sp.Depth - 0.24), Math.Max(0.1, sp.Depth - 0.18), z - 0.03, z, Clearance);
                        }
                        break;
                    }
                    case "bench":
                    {
                        // With a cushion, the board sits 8 cm lower so that the cushion brings the
                        // seat back to BenchHeight.
                        var seat = spec.BenchHeight - (spec.Cushion ? 0.08 : 0);   // What the seat cushion adds on top.
                        b.Box("nook-bench", "Bench", "carcass", near, right, T, sp.Depth, 0, seat);
                        var cut = (right - near) / 2;                       // A drawer under each half of the seat.
                        // The drawer fronts fill the front board's depth, from 0 to T, with 3 mm
                        // gaps at each side.
                        for (var i = 0; i < 2; i++) b.Box("nook-drawers", "Drawers", "front", near + (i * cut) + 0.003, near + ((i + 1) * cut) - 0.003, 0, T, 0.05, seat - 0.02);
                        if (spec.Cushion)
                        {
                            b.Box("nook-cushion", "Cushions", "fabric", near, right, 0.02, sp.Depth, seat, spec.BenchHeight);
                            var d = Math.Min(0.5, cut - 0.08);
                            // The back cushions are at most 0.5 m wide and need d > 0.2, so each
                            // half of the seat must be longer than 0.28 m.
                            for (var i = 0; i < 2 && d > 0.2; i++)
                            {
                                // Back cushions against the wall behind.
                                var cx = near + (cut * (i + 0.5));
                                b.Box("nook-cushion", "Cushions", "fabric", cx - (d / 2), cx + (d / 2), sp.Depth - 0.14, sp.Depth, spec.BenchHeight, spec.BenchHeight + 0.4, 0.02);
                            }
                        }
                        if (spec.Light)
                        {
                            // Three quarters of the way along the bench: the middle plus half of a
                            // half.
                            var ci = ((near + right) / 2) + (cut / 2);
                            b.Box("nook-light", "Light", "light", ci - 0.08, ci + 0.08, sp.Depth - 0.2, sp.Depth - 0.04, sp.Top(ci) - 0.06, sp.Top(ci) - Clearance);
                        }
                        break;
                    }
                    case "mudroom":                                  // A mudroom bench: cubbies, hooks.
                    {
                        var topM = spec.BenchHeight - (spec.Cushion ? 0.05 : 0);
                        // The seat board's top is topM, the same height less the cushion
                        // allowance.
                        b.Box("nook-bench", "Bench", "carcass", near, right, 0, sp.Depth, spec.BenchHeight - (spec.Cushion ? 0.05 : 0) - T, topM);    // The seat board over the cubbies.
                        var shelf = topM - T;
                        // Roughly one cubby per 0.35 m: 1.2 m gives 3 cubbies and 4 uprights. The
                        // end uprights are clamped inside the bench.
                        var lockers = Math.Max(1, (int)Math.Round((right - near) / 0.35));
                        for (var i = 0; i <= lockers; i++)
                        {
                            var d = Math.Clamp(near + (i * (right - near) / lockers), near + (T / 2), right - (T / 2));
                            b.Box("nook-cubbies", "Cubbies", "carcass", d - (T / 2), d + (T / 2), 0, sp.Depth, 0, shelf);
                        }
                        b.Box("nook-cubbies", "Cubbies", "carcass", near, right, 0, sp.Depth, 0, 0.05);   // Skirt at the floor.
                        // A middle shelf is added only when the cubbies are over 0.35 m tall.
                        if (shelf > 0.35) b.Box("nook-cubbies", "Cubbies", "carcass", near, right, 0, sp.Depth, shelf / 2, (shelf / 2) + T);     // A middle shelf.
                        if (spec.Cushion) b.Box("nook-cushion", "Cushions", "fabric", near, right, 0.02, sp.Depth, shelf + T, spec.BenchHeight);
                        // The hook rail starts where the headroom reaches HookHeight + 0.15 and
                        // must be longer than one hook spacing.
                        if (sp.Where(spec.HookHeight + 0.15, near, right) is { } rail && right - rail > spec.HookSpacing)
                        {
                            b.Box("nook-panel", "Panels", "carcass", rail, right, sp.Depth - 0.02, sp.Depth, spec.HookHeight - 0.06, spec.HookHeight + 0.06); // A rail where they will hang.
                            // The first hook is half a spacing in from the rail's start, and the
                            // last stays 5 cm short of the bench's high end.
                            for (var d = rail + (spec.HookSpacing / 2); d < right - 0.05; d += spec.HookSpacing)
                                b.Box("nook-hooks", "Coat hooks", "metal", d - Clearance, d + Clearance, sp.Depth - 0.1, sp.Depth - 0.02, spec.HookHeight - 0.03, spec.HookHeight + 0.03);
                        }
                        else notes.Add("The coat hooks do not fit under the slope here: they are left out.");
                        break;
                    }
                    case "playhouse":
                    case "dogbed":
                    {
                        // The opening sits 0.1 m short of the high side. Its height is checked at
                        // its low edge lo, since the soffit rises with S.
                        var hi = right - 0.1;
                        var lo = Math.Max(near + 0.05, hi - spec.OpeningWidth);
                        var tall = Math.Min(spec.OpeningHeight, sp.Top(lo) - 0.15);
                        // Under 0.3 m, no opening is recorded, so the front built below stays
                        // whole.
                        if (tall < LowEnd)
                        {
                            notes.Add($"{name} does not fit under the slope here: it is left out.");
                            break;
                        }
                        if (tall < spec.OpeningHeight - 1e-6)
                            notes.Add($"{name} is lowered to {Math.Round(tall * 1000)} mm to fit under the slope.");
                        // In openings the last two values are heights, not depths: FrontPanel
                        // reads them as the bottom and top of the gap.
                        openings.Add((lo, hi, 0, tall));
                        if (feature == "playhouse")
                        {
                            // A small door, a play mat and a window beside the door.
                            b.Box("nook-door:play", "Play door", "front", lo + 0.003, hi - 0.003, 0, T, Clearance, tall - 0.003);
                            var handle = Math.Min(0.6, tall / 2);
                            b.Box("nook-handles", "Handles", "metal", hi - 0.07, hi - 0.05, -0.03, 0, handle - 0.04, handle + 0.04);
                            b.Box("nook-cushion", "Play mat", "fabric", near, right, T + 0.05, sp.Depth - 0.02, 0, 0.04);
                            // A 0.35 m window, 0.5 to 0.85 m high, needs 1 m of headroom somewhere
                            // before the door and must end 0.1 m short of it. It is centred in
                            // that room but starts no earlier than the first high-enough point.
                            if (spec.Window && sp.Where(1, spec.Front == "panel" ? s0 : usable, lo - 0.45) is { } w && w + 0.35 <= lo - 0.1)
                            {
                                var wa = Math.Max(w, ((w + lo - 0.1) / 2) - 0.175);
                                openings.Add((wa, wa + 0.35, 0.5, 0.85));
                            }
                            else if (spec.Window) notes.Add("The window does not fit beside the door: it is left out.");
                        }
                        else
                        {
                            // Two jambs and a head, framing the opening just in front of the face,
                            // at depth −0.012 to 0.
                            b.Box("nook-trim", "Trim boards", "front", lo - 0.05, lo, -0.012, 0, 0, tall + 0.05, 0.005);
                            b.Box("nook-trim", "Trim boards", "front", hi, hi + 0.05, -0.012, 0, 0, tall + 0.05, 0.005);
                            b.Box("nook-trim", "Trim boards", "front", lo - 0.05, hi + 0.05, -0.012, 0, tall, tall + 0.05, 0.005);
                            b.Box("nook-bed", "Dog bed", "fabric", Math.Max(near, lo - 0.1), Math.Min(right, hi + 0.1), T + 0.05, Math.Min(sp.Depth - 0.02, T + 0.05 + 0.8), 0, 0.18);
                        }
                        break;
                    }
                }
                // Beside a desk or bench the front ends at the furnishing, which gets a divider
                // unless it starts within 5 cm of s0.
                if (feature is "desk" or "bench" or "mudroom") { end = near; if (near > s0 + 0.05) Divider(near - (T / 2)); }
            }
        }

        // What is left is closed by the front.
        var sCarc = end - (feature != "none" ? T : 0);
        if (feature is "playhouse" or "dogbed")
        {
            // A panel front runs on to far and has the openings cut out of it below. Any other
            // front gets a cut panel only over the feature, a divider, and its own front up to a
            // board before it.
            if (spec.Front == "panel") sCarc = far;
            else
            {
                FrontPanel(b, usable, far, T, openings);
                if (usable > s0 + 0.05) Divider(usable - (T / 2));
                sCarc = usable - T;
            }
        }

        // A front shorter than 5 cm is left out.
        if (sCarc - s0 > 0.05)
        {
            switch (spec.Front)
            {
                case "doors":
                {
                    // Doors across the run; where it is too low for one, a panel.
                    var width = sCarc - s0;
                    // Equal doors no wider than DoorWidth: 1.5 m at 0.6 gives ceil(2.5) = 3 doors
                    // of 0.5 m. The 1e-6 keeps exact multiples such as 1.2 at 0.6 from gaining a
                    // door.
                    var n = Math.Max(1, (int)Math.Ceiling(width / spec.DoorWidth - 1e-6));
                    var pw = width / n;
                    var door = 0;
                    for (var i = 0; i < n; i++)
                    {
                        var (a, c) = (s0 + (i * pw), s0 + ((i + 1) * pw));
                        // A door whose high edge has under 0.35 m of headroom becomes a panel, and
                        // door numbering counts real doors only.
                        if (sp.Top(c) < 0.35) { b.Box("nook-panel", "Panels", "carcass", a, c, 0, T, 0, 10); continue; }
                        door++;
                        b.Box($"nook-door:{door}", $"Door {door}", "front", a + 0.002, c - 0.002, 0, T, Clearance, 10, 0.003);
                        // The handle is at most at 1.05 m and 0.15 m below the soffit at the
                        // door's high edge; it is left out when that puts it under 0.18 m.
                        var zt = Math.Min(1.05, sp.Top(c) - 0.15);
                        if (zt - 0.08 > 0.1) b.Box("nook-handles", "Handles", "metal", c - 0.065, c - 0.05, -0.03, 0, zt - 0.08, zt + 0.08);
                    }
                    // Shelves stand behind the doors, from T + 0.02 back, while below the soffit
                    // at the front's high end.
                    if (spec.Shelves) for (var z = spec.ShelfSpacing; z < sp.Top(sCarc); z += spec.ShelfSpacing)
                        b.Box("nook-shelves", "Shelves", "carcass", s0, sCarc, T + 0.02, sp.Depth, z, z + T, 0.03, 0.15);
                    break;
                }
                case "panel":
                    // A panel front; openings is empty here unless a playhouse or dog opening was
                    // placed.
                    FrontPanel(b, s0, sCarc, T, openings);
                    break;
            }
        }

        // Part order for output. The suffix after a colon is ignored, and keys of the same kind
        // are then ordered by the full key.
        string[] order = ["nook-panel", "nook-door", "nook-trim", "nook-handles", "nook-shelves",
            "nook-bookcase", "nook-desk", "nook-light", "nook-bench", "nook-drawers", "nook-cubbies", "nook-cushion", "nook-hooks", "nook-bed"];
        var parts = b.Parts.Values.OrderBy(p => Array.IndexOf(order, p.Key.Split(':')[0])).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
        return new Layout(sp, spec, parts, notes);
    }

    /// <summary>A front panel from <paramref name="a"/> to <paramref name="c"/> with the openings left out of it,
    /// counted as one piece.</summary>
    private static void FrontPanel(Builder b, double a, double c, double T, List<(double S0, double S1, double D0, double D1)> openings)
    {
        // The panel is cut into strips at each opening edge inside (a, c). For a = 1, c = 2 and an
        // opening from 1.4 to 1.8 up to 0.9, the strips are 1–1.4 full, 1.4–1.8 from 0.9 up, and
        // 1.8–2 full.
        SortedSet<double> cuts = [a, c];
        foreach (var (s0, s1, _, _) in openings) { if (s0 > a && s0 < c) cuts.Add(s0); if (s1 > a && s1 < c) cuts.Add(s1); }
        var xs = cuts.ToList();
        var any = false;
        for (var i = 0; i + 1 < xs.Count; i++)
        {
            double x0 = xs[i], x1 = xs[i + 1], top = 0;
            // Within a strip, each opening that covers it, lowest first, leaves panel below its
            // bottom, and the next piece starts above its top.
            foreach (var h in openings.Where(o => o.S0 <= x0 + 1e-9 && o.S1 >= x1 - 1e-9).OrderBy(o => o.D0))
            {
                // The panel below this opening, then on above it.
                if (h.D0 > top + 1e-6) any |= b.Box("nook-panel", "Panels", "carcass", x0, x1, 0, T, top, h.D0, count: false);
                top = Math.Max(top, h.D1);
            }
            any |= b.Box("nook-panel", "Panels", "carcass", x0, x1, 0, T, top, 10, count: false);
        }
        // The whole panel counts as one piece, and only if some strip survived clipping.
        if (any) b.PartOf("nook-panel", "Panels", "carcass").Count++;
    }

    /// <summary>The space and the furnishings, fitted under the slope, from the host and the specification.</summary>
    public static (Layout? Layout, string? Problem) Build(IModelView m, Entity e)
    {
        // A missing host, or a host that is no longer an IfcStair, is reported as a stair that is
        // gone.
        if (e.Str("host") is not { } id || m.Get(id) is not { Class: "IfcStair" } stair)
            return (null, "The stair of this under-stair space is gone.");
        var (sp, problem) = Space(m, stair, e);
        // A stored spec that cannot be read lays out the default spec.
        return sp is null ? (null, problem) : (Lay(sp, SpecOf(e) ?? UnderStairSpec.Default()), null);
    }

    /// <summary>The material and colour of a part, by its role.</summary>
    private static (string? Material, string Color) Look(IModelView m, UnderStairSpec spec, string role) => role switch
    {
        "carcass" => (MaterialId(m, spec.Carcass), Materials.ColorOf(m, MaterialId(m, spec.Carcass))),
        "front" => (MaterialId(m, spec.Fronts), Materials.ColorOf(m, MaterialId(m, spec.Fronts))),
        "fabric" => (MaterialId(m, spec.Fabric), Materials.ColorOf(m, MaterialId(m, spec.Fabric))),
        "light" => (null, "#ffe7a3"),
        _ => (null, "#3d3d3d"),
    };

    /// <summary>
    /// Null when the model has no material of that name; for carcass, front and fabric roles, Look
    /// passes this id on to Materials.ColorOf.
    /// </summary>
    private static string? MaterialId(IModelView m, string name) => Materials.Find(m, name)?.Id;

    /// <summary>The solids of an under-stair space, one part per kind of piece, with the layout's notes.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        // When the space cannot be built, the element has no solids and carries the problem as its
        // only note.
        var (layout, problem) = Build(m, e);
        if (layout is null) return new ElementGeometry([], null, null, [problem ?? "The space under the stair cannot be built."]);
        var sp = layout.Space;
        List<GeometryPart> parts = [];
        foreach (var p in layout.Parts)
        {
            List<Solid> solids = [];
            foreach (var piece in p.Pieces)
            {
                // World maps flight coordinates (S, D, Z) to the model, and the extrusion vector
                // is the world step from D0 to D1.
                var corners = piece.Outline.Select(q => sp.World(q.S, piece.D0, q.Z)).ToList();
                var direction = sp.World(0, piece.D1, 0) - sp.World(0, piece.D0, 0);
                // Pieces for which Oriented returns nothing are skipped.
                if (StairBuilder.Oriented(corners, direction, p.Key) is { } solid) solids.Add(solid);
            }
            // A part whose pieces all fail gives no geometry part.
            if (solids.Count == 0) continue;
            var (material, color) = Look(m, layout.Spec, p.Role);
            parts.Add(new GeometryPart(p.Name, color, Openings.Combine(solids, p.Key), material, p.Key));
        }
        // The footprint corners run around the outline: the front pair, then the back pair in reverse.
        Vec2[] footprint = [sp.Plan(sp.S0, 0), sp.Plan(sp.S1, 0), sp.Plan(sp.S1, sp.Depth), sp.Plan(sp.S0, sp.Depth)];
        // The footprint is the floor rectangle from S0 to S1 and 0 to Depth; notes are passed only
        // when there are any.
        return new ElementGeometry(parts, [], footprint, layout.Notes.Count > 0 ? layout.Notes : null);
    }

    /// <summary>Quantity takeoff: gross volume (slab integral), net floor area, dimensions, part counts.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        // No quantities are reported when the space cannot be built.
        if (Build(m, e) is not (Layout layout, _)) yield break;
        var sp = layout.Space;
        var len = sp.S1 - sp.S0;
        const double step = 0.05;
        var n = Math.Max(1, (int)Math.Ceiling(len / step));
        // A midpoint sum over 5 cm strips: 1.0 m of run gives 20 strips, each taking the headroom
        // at its centre. Negative headroom counts as zero.
        double volume = Enumerable.Range(0, n).Sum(i => Math.Max(0, sp.Top(sp.S0 + ((i + 0.5) * len / n))) * len / n);
        yield return new QuantitySet("Zensaren_UnderStairQuantities", [
            new Quantity("Length", len, "LENGTH"),
            new Quantity("Depth", sp.Depth, "LENGTH"),
            new Quantity("Height", sp.Top(sp.S1), "LENGTH", "Height at the high end"),
            new Quantity("FloorArea", len * sp.Depth, "AREA", "Floor area"),
            new Quantity("GrossVolume", volume * sp.Depth, "VOLUME", "Volume"),
        ]);
        // One count set per part, keyed by its full key.
        foreach (var p in layout.Parts)
            yield return new QuantitySet("Zensaren_UnderStairPart", [new Quantity("Count", p.Count, "COUNT", "Pieces")], p.Key, p.Name);
    }

    /// <summary>Points as a flat array of rounded coordinates.</summary>
    private static JsonArray Pts(IEnumerable<(double S, double Z)> pts) =>
        new JsonArray([.. pts.SelectMany(p => new JsonNode?[] { Math.Round(p.S, 4), Math.Round(p.Z, 4) })]);

    /// <summary>The preview of a space: the flight in elevation and plan and every piece, the deepest first,
    /// with the space's bounds, its parts and the notes.</summary>
    private static JsonObject Preview(IModelView m, Entity stair, Entity draft, UnderStairSpec spec)
    {
        // The flight count falls back to 1 when the stair cannot be resolved, so a client can
        // still offer a flight.
        var (sp, problem) = Space(m, stair, draft);
        JsonObject res = new() { ["spec"] = spec.ToJson(), ["flights"] = StairBuilder.Resolve(m, stair) is (var r, _, _) ? r.Flights.Count : 1 };
        // An unfittable space returns only the spec, the flight count and the problem.
        if (sp is null) { res["problem"] = problem; return res; }
        var layout = Lay(sp, spec);
        var fl = sp.Flight;
        // The stair profile from the flight's base: up each riser, along each tread but the last,
        // then back down the soffit with Clearance added back, giving a closed outline.
        List<(double S, double Z)> elev = [(0, fl.Z0)];
        for (var i = 1; i <= fl.Risers; i++)
        {
            elev.Add(((i - 1) * sp.Stair.Tread, fl.Z0 + (i * sp.Stair.RiserHeight)));            // Up the riser
            if (i < fl.Risers) elev.Add((i * sp.Stair.Tread, fl.Z0 + (i * sp.Stair.RiserHeight)));   // Along the tread
        }
        elev.AddRange(sp.Soffit.AsEnumerable().Reverse().Select(p => (p.S, p.Top + Clearance)));     // The soffit, back down
        JsonArray elevation = [new JsonObject { ["role"] = "stair", ["pts"] = Pts(elev) }];
        // The flight in plan, in (S, D): run by width.
        JsonArray plan = [new JsonObject { ["role"] = "stair", ["pts"] =
            Pts([(0, 0), (sp.Run, 0), (sp.Run, sp.Width), (0, sp.Width)]) }];
        // Pieces are listed with the deepest D0 first, so the ones nearer the front come later.
        foreach (var (p, piece) in layout.Parts.SelectMany(p => p.Pieces.Select(x => (p, piece: x))).OrderByDescending(x => x.piece.D0))
        {
            elevation.Add(new JsonObject { ["role"] = p.Role, ["key"] = p.Key, ["pts"] = Pts(piece.Outline.Select(q => (q.S, q.Z))) });
            // In plan a piece is the S extent of its clipped outline by its D range.
            var d0 = piece.Outline.Min(q => q.S);
            var d1 = piece.Outline.Max(q => q.S);
            plan.Add(new JsonObject { ["role"] = p.Role, ["key"] = p.Key,
                ["pts"] = Pts([(d0, piece.D0), (d1, piece.D0), (d1, piece.D1), (d0, piece.D1)]) });
        }
        res["elevation"] = elevation;
        res["plan"] = plan;
        // Heights are the soffit heights at each end; side is read back from the sign, and flight
        // is 1-based again.
        res["space"] = new JsonObject
        {
            ["start"] = Math.Round(sp.S0, 4), ["end"] = Math.Round(sp.S1, 4), ["run"] = Math.Round(sp.Run, 4),
            ["depth"] = Math.Round(sp.Depth, 4), ["width"] = Math.Round(sp.Width, 4),
            ["low"] = Math.Round(sp.Top(sp.S0), 4), ["high"] = Math.Round(sp.Top(sp.S1), 4),
            ["side"] = sp.Sign > 0 ? "left" : "right", ["flight"] = sp.Index + 1,
        };
        res["parts"] = new JsonArray([.. layout.Parts.Select(p => (JsonNode)new JsonObject
        {
            ["key"] = p.Key, ["name"] = p.Name, ["role"] = p.Role, ["count"] = p.Count,
        })]);
        res["notes"] = new JsonArray([.. layout.Notes.Select(x => (JsonNode)x)]);
        return res;
    }
}
