/*
 * Registers the commands that create and edit saved views under the Views name. "New" builds one
 * attribute object, clean, from the arguments according to the view's kind. It then adds the view
 * and, where this applies, the site key symbols, and moves a storey's drawings onto it. Most edit
 * commands fetch the entity by its "id" argument, check its class and kind, and throw a
 * CommandException on a mismatch. They then change a copy made with CloneAttrs and hand a new
 * entity to ctx.Replace. Handlers return a JSON object carrying ids or values, or null.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The saved views of a project: plans, sections, elevations, reference planes and 3D views.
/// </summary>
public static partial class Views
{
    /// <summary>
    /// Registers the commands that create and edit views.
    /// </summary>
    internal static void RegisterCommands()
    {
        Command.On(nameof(Views), "New", (ctx, a) =>
        {
            // Without a scale of its own, a view takes the drafting book's default for its kind.
            var kind = (string?)a["kind"] ?? "plan";
            // When the drafting book also has no default for the kind, the scale falls back to
            // 100.
            var clean = new JsonObject { ["kind"] = kind, ["scale"] = Zensaren.Model.Json.Number(a["scale"])
                ?? Zensaren.Drawing.Standards.DefaultScaleOf(DraftingResources.Book(ctx.Model), kind) ?? 100 };
            // A discipline is kept only when it is a non-empty string.
            if ((string?)a["discipline"] is { Length: > 0 } d) clean["discipline"] = d;

            var name = (string?)a["name"];
            if (kind == "plan")
            {
                // A "site" argument turns the plan into a site or location view, and it must be
                // one of SitePlans.Purposes.
                var purpose = (string?)a["site"];
                if (purpose != null)
                {
                    if (!SitePlans.Purposes.Contains(purpose))
                        throw new CommandException("A site view is a site plan (situation) or a location plan (location).");
                    // A non-empty storeyId must name a storey; without one, the host comes from
                    // SitePlans.Host, and the command fails if the project has no storey.
                    var host = (string?)a["storeyId"] is { Length: > 0 } sid ? Spatial.Require(ctx.Model, sid, "IfcBuildingStorey")
                        : SitePlans.Host(ctx.Model) ?? throw new CommandException("The project has no storey.");
                    // A site view is made for its purpose; what is set here fills only what it leaves open.
                    var (site, siteName) = SitePlans.New(purpose, host.Id, Zensaren.Model.Json.Number(a["scale"]), name);
                    // Each value is deep-cloned because a JsonNode can have only one parent, and
                    // keys that the site view already sets keep its values.
                    foreach (var (key, value) in clean)
                        if (!site.ContainsKey(key)) site[key] = value?.DeepClone();
                    // From here the site view's attributes, and the name SitePlans.New returned,
                    // replace the ones built so far.
                    clean = site;
                    name = siteName;
                }
                else
                {
                    // An ordinary plan needs a storey and records its id.
                    var storey = Spatial.Require(ctx.Model, (string?)a["storeyId"], "IfcBuildingStorey");
                    clean["storeyId"] = storey.Id;
                    // The cut height defaults to DefaultCut, though a foundation plan overrides it
                    // below.
                    clean["cutHeight"] = Zensaren.Model.Json.Number(a["cutHeight"]) ?? DefaultCut;
                    // A foundation plan cuts half a metre below the floor and shows the storey beneath.
                    if (a["foundation"] is JsonValue jf && jf.TryGetValue<bool>(out var fp) && fp)
                    {
                        clean["foundation"] = true;
                        clean["cutHeight"] = -0.5;
                        // All three range edges are measured from the plan's own storey: 0 for the
                        // first and -3 for the other two.
                        clean["viewRange"] = new ViewRange(new RangeEdge("self", 0), new RangeEdge("self", -3), new RangeEdge("self", -3)).ToJson();
                        // The storey shown is the highest one strictly below this floor, with 1e-6
                        // keeping storeys at the same level out. With storeys at 0, 3 and 6 and
                        // the plan on 3, the 0 storey is shown; on the lowest storey nothing is
                        // set.
                        var sole = storey.Num("elevation", 0);
                        if (Spatial.Storeys(ctx.Model).Where(x => x.Num("elevation", 0) < sole - 1e-6)
                            .OrderByDescending(x => x.Num("elevation", 0)).FirstOrDefault() is { } below)
                            clean["storeys"] = new StoreyDisplay("some", new HashSet<string> { below.Id }, false).ToJson();
                    }
                    // An ordinary plan without a given name takes its storey's name.
                    name ??= storey.Name;
                    // An orientation is stored only when the argument is an object and
                    // OrientationArg turns it into a node.
                    if (a["orientation"] is JsonObject o && OrientationArg(o["angle"], o[FollowUcs]) is JsonNode oa)
                        clean["orientation"] = oa;
                }
            }
            else if (kind == "section")
            {
                // A section across an element is placed by the element.
                if (a["across"] != null)
                {
                    if (a["scale"] == null) clean["scale"] = 20; // Across sections default to 1:20.
                    // AcrossSections.Set fills clean from the arguments, and the name it returns
                    // becomes the view's name.
                    name = AcrossSections.Set(ctx, clean, a);
                }
                else
                {
                    // A section stops at its ends unless asked otherwise.
                    if (!a.ContainsKey("limitEnds")) clean["limitEnds"] = true;
                    // Here SectionPaths.Set gets true as its last argument, where SetSection
                    // passes false.
                    SectionPaths.Set(ctx.Model, ctx.Services, clean, a, true);
                    if (Zensaren.Model.Json.Number(a["depth"]) is { } xd) clean["depth"] = xd;
                    // A default name counts the sections already saved, so with two present the
                    // new one is "Section 3".
                    name ??= $"Section {ctx.Model.OfClass(Class).Count(v => v.Str("kind") == "section") + 1}";
                }
            }
            else if (kind == "elevation")
            {
                // The direction defaults to south and must be one of Directions.
                var direction = (string?)a["direction"] ?? "south";
                if (!Directions.Contains(direction))
                    throw new CommandException("An elevation looks north, south, east or west.");
                clean["direction"] = direction;
                // The first letter is capitalised, so "east" gives "East elevation".
                name ??= $"{char.ToUpperInvariant(direction[0])}{direction.Substring(1)} elevation";
            }
            else if (kind == "plane")
            {
                // Without a given scale a reference plane uses 50, replacing the book default
                // chosen above.
                clean["scale"] = Zensaren.Model.Json.Number(a["scale"]) ?? 50;
                // The keys from PlaneFrom overwrite any of the same name in clean.
                foreach (var (key, value) in PlaneFrom(ctx, a))
                    clean[key] = value?.DeepClone();
                if (Zensaren.Model.Json.Number(a["depth"]) is { } dp) clean["depth"] = dp;
                name ??= $"Plane {ctx.Model.OfClass(Class).Count(v => v.Str("kind") == "plane") + 1}";
            }
            else if (kind == "3d")
            {
                // A 3D view has no scale.
                clean.Remove("scale");
                // A camera is set only when given, and a section box only when it is a JSON
                // object.
                if (a["camera"] != null) clean["camera"] = Camera(a["camera"]);
                if (a["sectionBox"] is JsonObject) clean["sectionBox"] = SectionBox(a["sectionBox"]);
                name ??= $"3D view {ctx.Model.OfClass(Class).Count(v => v.Str("kind") == "3d") + 1}";
            }
            else
                throw new CommandException("A view is a plan, a section, an elevation, a reference plane or a 3D view.");

            // A layers override this view keeps on itself.
            if (a["layers"] != null)
                clean["styleOverrides"] = new JsonObject { ["layers"] = ViewStyles.LayersOf(a["layers"]) };

            // The first plan of a storey takes over the storey's drawings.
            var hostStorey = kind == "plan" && clean["site"] == null && !clean.ContainsKey("foundation")
                && (string?)clean["storeyId"] is { } s && StoreyPlans.Of(ctx.Model, s) is null ? s : null;

            // By this point every kind has set a name. hostStorey is worked out before the view is
            // added, and only for an ordinary plan whose storey has no plan yet.
            var view = new Zensaren.Model.Entity(ctx.NewId(), Class, name!, clean);
            ctx.Add(view);
            // A site view's key of symbols is made beside it: they are drawn on it, so they go with it.
            if (SitePlans.Of(view) != null && ctx.Describe("IfcAnnotation") is not null)
                foreach (var e in DrawingKeys.SiteKeys(ctx.NewId, view.Id))
                    ctx.Add(e);
            // The storey's drawings are moved only after the view exists in the model.
            if (hostStorey != null) StoreyPlans.Rehome(ctx, hostStorey, view.Id);
            return new JsonObject { ["id"] = view.Id };
        });

        Command.On(nameof(Views), "SetAcross", (ctx, a) =>
        {
            // Only a section placed across an element can be edited here.
            var v = ctx.Model.Get((string?)a["id"] ?? "") is { } sa && sa.Class == Class && AcrossSections.Is(sa)
                ? sa : throw new CommandException("Not a section across an element.");
            var clean = v.CloneAttrs();
            // Re-placing with the current element alone yields the default name for the current
            // placement, before any change.
            var name = AcrossSections.Set(ctx, clean, new JsonObject { ["across"] = v.Str("across") });
            // Station and margins change only when given; a default name follows the new placement.
            var rest = new JsonObject();
            // Only the keys actually given are passed on; a key given as null is passed as null.
            foreach (var k in new[] { "station", "marginA", "marginB" })
                if (a.ContainsKey(k)) rest[k] = a[k]?.DeepClone();
            var reset = AcrossSections.Set(ctx, clean, rest);
            // A view still carrying the old default name gets the new one, while a name the user
            // changed is kept.
            ctx.Replace(v.With(v.Name == name ? reset : v.Name, clean));
            return null;
        });

        // The whole edit is done by SitePlans.Set.
        Command.On(nameof(Views), "SetSite", (ctx, a) => { SitePlans.Set(ctx, a); return null; });

        Command.On(nameof(Views), "FixPlane", (ctx, a) =>
        {
            var view = ctx.Model.Get((string?)a["id"] ?? "") is { } v && v.Class == Class
                ? v : throw new CommandException("Not a view.");
            // The depth is optional, and the returned values default to 0 when the plane lacks
            // them.
            var plane = FixElevationPlane(ctx, view, Zensaren.Model.Json.Number(a["depth"]));
            return new JsonObject { ["originX"] = plane.Num("originX", 0), ["planeDepth"] = plane.Num("planeDepth", 0) };
        });

        Command.On(nameof(Views), "SetPlane", (ctx, a) =>
        {
            var plane = ctx.Model.Get((string?)a["id"] ?? "") is { } p && p.Class == Class && p.Str("kind") == "plane"
                ? p : throw new CommandException("Not a reference plane.");
            // The target is "by" plus the plane's normal times "along". For example, by (1,0,0)
            // with normal (0,1,0) and along 2 gives (1,2,0).
            var to = ParseVec3(a["by"]) + RefPlanes.Of(plane).Normal * (Zensaren.Model.Json.Number(a["along"]) ?? 0);
            // A pivot is used only when "about" is an array.
            var pivot = a["about"] is JsonArray ? (Vec3?)ParseVec3(a["about"]) : null;
            var clean = plane.CloneAttrs();
            // The turn defaults to 0, and the keys from RefPlanes.Moved overwrite the copied
            // attributes.
            foreach (var kv in RefPlanes.Moved(plane, to, Zensaren.Model.Json.Number(a["turn"]) ?? 0, pivot))
                clean[kv.Key] = kv.Value?.DeepClone();
            ctx.Replace(plane.With(null, clean));
            return null;
        });

        Command.On(nameof(Views), "SetCamera", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? "";
            // The id "3d" is refused before any lookup.
            if (id == "3d") throw new CommandException("The project's 3D view keeps no camera: save it as a 3D view of its own first.");
            var v = ctx.Model.Get(id) is { } vv && vv.Class == Class && vv.Str("kind") == "3d" ? vv : throw new CommandException("Not a 3D view.");
            var clean = v.CloneAttrs();
            clean["camera"] = Camera(a["camera"]);
            ctx.Replace(v.With(null, clean));
            return null;
        });

        Command.On(nameof(Views), "SetSectionBox", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? "";
            if (id == "3d") throw new CommandException("The project's 3D view keeps no section box: save it as a 3D view of its own first.");
            var v = ctx.Model.Get(id) is { } vv && vv.Class == Class && vv.Str("kind") == "3d" ? vv : throw new CommandException("Not a 3D view.");
            var clean = v.CloneAttrs();
            // Leaving out "box", or giving anything but an object, removes the section box.
            if (a["box"] is JsonObject) clean["sectionBox"] = SectionBox(a["box"]);
            else clean.Remove("sectionBox");
            ctx.Replace(v.With(null, clean));
            return null;
        });

        // A duplicate takes the view's annotations only when asked to.
        Command.On(nameof(Views), "Duplicate", (ctx, a) =>
        {
            var id = (string?)a["id"] ?? throw new CommandException("Which view?");
            // Annotations are copied only when withDetailing is the boolean true; any other value
            // counts as false.
            var (v, copies) = Duplicate(ctx, id, (string?)a["name"], (string?)a["discipline"], a["withDetailing"] is JsonValue x && x.TryGetValue<bool>(out var y) && y);
            // The reply carries the new view's id and whatever Duplicate returned as copies.
            return new JsonObject { ["id"] = v.Id, ["annotations"] = copies };
        });

        Command.On(nameof(Views), "SetSection", (ctx, a) =>
        {
            var v = ctx.Model.Get((string?)a["id"] ?? "") is { } sv && sv.Class == Class && sv.Str("kind") == "section"
                ? sv : throw new CommandException("Not a section.");
            var clean = v.CloneAttrs();
            // Here SectionPaths.Set gets false as its last argument, where New passes true.
            SectionPaths.Set(ctx.Model, ctx.Services, clean, a, false);
            // The moved section is kept on the model where it can be.
            var moved = SectionViewAnchor.KeepOnModel(ctx, v, v.With(null, clean));
            ctx.Replace(moved);

            return null;
        });

        Command.On(nameof(Views), "Flip", (ctx, a) =>
        {
            var v = ctx.Model.Get((string?)a["id"] ?? "") is { } sv && sv.Class == Class && sv.Str("kind") == "section"
                ? sv : throw new CommandException("Not a section.");
            // Pins.Refuse runs before the other checks, so a pinned view is refused first.
            Pins.Refuse([v]);
            // A shop drawing's view looks the way its element does, so it is not flipped.
            if (ElementViews.Is(v))
                throw new CommandException("„" + v.Name + "” is a shop drawing's view: it looks the way its element does.");
            if (AcrossSections.Is(v))
            {
                var clean = v.CloneAttrs();
                // A section across an element is flipped by toggling its "flip" attribute through
                // AcrossSections.Set.
                AcrossSections.Set(ctx, clean, new JsonObject { ["flip"] = !v.Bool("flip") });
                ctx.Replace(v.With(null, clean));
                return null;
            }
            // A section that follows an element is refused and has to stop following it first.
            if (SectionPaths.Along(v) is not null)
                throw new CommandException("„" + v.Name + "” follows its element and looks the way the element runs: stop following it first.");
            // Any other section is replaced by the result of SectionPaths.Flipped.
            ctx.Replace(SectionPaths.Flipped(v));
            return null;
        });
    }
}
