using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
    private static (double Area, double Length, double Width, double Height) Measure2(Entity e, IModelView m)
    {
        if (Thick.Is(e.Str("operation")))
        {
            var p = m.Get(e.Str("profile") ?? ""); var s = p is null ? null : Drafting.Cad.Drafts.ShapeOf(p);
            if (s is null) return default;
            // A missing thickness defaults to 0.2 and a missing height to 3; height is taken as
            // its absolute value, so area is thickness times height, e.g. 0.2 × 3 = 0.6.
            var th = e.NumOrNull("thickness") ?? 0.2;
            var t = Thick.Build(s, th, e.Str("justify") ?? Thick.DefaultJustify(e.Str("operation")));
            if (t.Problem is null) return (th * Math.Abs(e.NumOrNull("height") ?? 3), t.Length, th, Math.Abs(e.NumOrNull("height") ?? 3));
            // A thick solid whose build reports a problem measures as all zeros.
            return default;
        }
        if (e.Str("operation") == "boxSlab") return (0, 0, 0, SlabThickness(e, m));
        var prof = m.Get(e.Str("profile") ?? "");
        // A primitive's width is the larger of its width and twice its radius, so a radius of 0.5
        // with width 0.8 gives 1.
        if (e.Str("operation") == "primitive") return (0, e.Num("height"), Math.Max(e.Num("width"), 2 * e.Num("radius")), e.Num("height"));
        if (e.Str("operation") == SubDOperation) return (0, 0, 0, e.Num("thickness"));
        var loop = prof is null ? null : Sketches.OutlineOf(m, prof)?.Loop;
        if (loop is null) return default;
        var holes = Sketches.Holes(m, prof!, ProfileIds(m));
        // Area is the outline less its holes, each taken unsigned, e.g. a 4 × 3 loop with a 1 × 1
        // hole gives 12 − 1 = 11.
        var area = Math.Abs(Polygon2.SignedArea(loop)) - holes.Sum(h => Math.Abs(Polygon2.SignedArea(h.Item2)));
        var width = loop.Max(p => p.X) - loop.Min(p => p.X); var depth = loop.Max(p => p.Y) - loop.Min(p => p.Y);
        return e.Str("operation") switch
        {
            "extrude" => (area, Math.Abs(e.Num("depth")), width, depth),
            // A sweep is reckoned along its guide, not by how wide the profile is across it.
            "sweep" when m.Get(e.Str("guide") ?? "") is { } gd && Drafting.Cad.Drafts.ShapeOf(gd) is { } s =>
                (area, Drafting.Cad.Geo.Polylines(s, 0)[0].Zip(Drafting.Cad.Geo.Polylines(s, 0)[0].Skip(1), (a, b) => (b - a).Length).Sum(), width, depth),
            _ => (area, 0, width, depth),
        };
    }

    // The relations that interfere (an element with another), between what they touch. The relation's type is the operation.
    private static IEnumerable<Relation> Rels(IModelView m) => m.Relations.Where(x => x.Class == "IfcRelInterferesElements");
    /// <summary>
    /// A relation with no interference type is treated as a subtraction.
    /// </summary>
    private static string TypeOf(Relation r) => (string?)r.Attrs?["interferenceType"] ?? "Subtract";

    /// <summary>Its own material: the id it points at when that is a material, else the id of the material its text names, else that text.</summary>
    internal static string? OwnMaterial(IModelView m, Entity e)
    {
        var own = e.Str("material");
        // An empty or absent material gives null, so the caller falls back to the type's material.
        return own is not { Length: > 0 } ? null : (m.Get(own) is { Class: "IfcMaterial" } ? own : Materials.Find(m, own)?.Id ?? own);
    }

    /// <summary>What a solid is made of: the element's own material, else that of the type it was drawn off.</summary>
    public static string? MaterialOf(Entity e, IModelView m)
    {
        var mat = OwnMaterial(m, e);
        if (mat is not null) return mat;
        // Only a relating type of the type class is looked at; any other relation gives null.
        return m.RelatingOf(e.Id, "IfcRelDefinesByType") is { Class: TypeClass } t ? OwnMaterial(m, t) : null;
    }

    /// <summary>A solid marked as a void in its attributes, and so not itself part of the building.</summary>
    public static bool IsVoid(Entity e) =>
        e.Str("operation") is not null && (e.Attrs["void"] as JsonValue)?.TryGetValue(out bool v) is true && v;

    public ElementGeometry? Apply(Entity e, ElementGeometry g, IModelView m, IServices services)
    {
        if (e.Class == "IfcAnnotation") // an annotation's lines are dropped where a face has taken them in
        {
            // Null means leave the annotation as it is; lines are only cleared when there are some
            // and a face has taken them in.
            return g.Lines is { Count: > 0 } && ConsumedOnFace(e, m) ? g with { Lines = System.Array.Empty<IReadOnlyList<Vec3>>() } : null;
        }
        // The interference relations this element takes part in.
        var inter = m.RelationsOf(e.Id).Where(x => x.Class == "IfcRelInterferesElements").ToList();
        // A void is checked before interference so it is emptied even when it takes part in none.
        if (IsVoid(e)) return g with { Parts = System.Array.Empty<GeometryPart>(), Plan = null! }; // not part of the building
        if (inter.Count == 0) return null;
        // An operand is hidden unless the element it serves shows its operands.
        var host = inter.FirstOrDefault(x => TypeOf(x) == "Roof");
        // A missing or non-boolean "showOperands" counts as false, so an operand is hidden by
        // default.
        if (host is not null && m.Get(host.Relating) is { } hostE
            && ((hostE.Attrs["showOperands"] as JsonValue)?.TryGetValue(out bool show) != true || !show))
            return g with { Parts = System.Array.Empty<GeometryPart>(), Plan = null! };
        var ops = inter.Where(x => TypeOf(x) is "Subtract" or "Union" or "Intersection").ToList();
        // With no operations or no parts the geometry is left as it came, signalled by null.
        if (ops.Count == 0 || g.Parts.Count == 0) return null; // nothing to do
        var booleans = services.Get<ISolidBooleans>();
        // Without the boolean service the geometry is returned unchanged with a diagnostic, not an
        // error.
        if (booleans is null) return g with { Diagnostics = (g.Diagnostics ?? System.Array.Empty<string>()).Concat(new[] { "Booleans need the boolean library (manifold), missing here." }).ToArray() };
        var producers = services.Get<IGeometryProducers>();
        // Each interfering element is taken as its own bodies where it makes some, and otherwise as its own shape.
        Solid?[] toolOf(Entity? t) => t is not null && producers?.Geometry(t.Class) is { } make ? [.. make(t, m, services).Parts.Select(p => p.Solid)] : [];
        var parts = g.Parts.ToList();
        var fails = new List<string>();
        // Relations are applied in ordinal id order so the same model always gives the same
        // result, whatever order the view returns them in.
        foreach (var r in ops.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            // Each side of one relation is cut by the other: the related element by the relating
            // one, and the relating element by the related one.
            var tools = toolOf(e.Id != r.Relating ? m.Get(r.Relating) : m.Get(r.Related[0])).OfType<Solid>().ToList();
            if (tools.Count == 0) continue;
            try
            {
                switch (TypeOf(r))
                {
                    case "Union": // the two together: a column drawn in, a beam through a column
                        // The tools are taken as they face, outward, as the intersection takes
                        // them; parts are then merged into the first part and keyed "body", so
                        // after a union there is only ever one part.
                        var uni = booleans.Union(parts.Select(p => p.Solid).Concat(tools).ToArray(), "studio");
                        if (uni is not null) parts = [parts[0] with { Solid = uni, Key = "body" }];
                        break;
                    case "Intersection": // only what is in both
                        // Several own parts are joined into one solid first, as the intersection
                        // takes two single solids.
                        var ownPart = parts.Count == 1 ? parts[0].Solid : booleans.Union(parts.Select(p => p.Solid).ToArray(), "studio");
                        var other = tools.Count == 1 ? tools[0] : booleans.Union(tools, "studio");
                        // Where the tool lies flush with this solid, it is first set just proud of it.
                        if (ownPart is not null && other is not null) other = Flush.Proud(other, ownPart);
                        var cut = ownPart is not null && other is not null ? booleans.Intersection(ownPart, other, "studio") : null;
                        // An intersection that gives nothing leaves no parts at all, which later
                        // relations then skip over.
                        parts = cut is null ? [] : [parts[0] with { Solid = cut, Key = "body" }];
                        break;
                    // A subtract here only drops parts whose solid is empty; the `null!` entries
                    // are removed by the filter on the same line.
                    default: parts = parts.OfType<GeometryPart>().Select(p => p.Solid.Faces.Length == 0 ? null! : p).Where(p => p is not null).ToList(); break;
                }
            }
            catch (System.InvalidOperationException ex) { fails.Add("The boolean could not be done: " + ex.Message); }
        }
        var r2 = g with { Parts = parts };
        return fails.Count == 0 ? r2 : r2 with { Diagnostics = (g.Diagnostics ?? System.Array.Empty<string>()).Concat(fails).ToArray() };
    }

    // The solid-by-solid edits: their queries, and their Commands.
    private static void RegisterEdits(IModuleRegistry r)
    {
        r.Query("studio.faceAt", (q, a) =>
        {
            if (Pick(q, a) is { } pick && BrepPick.Face(pick.Bodies, pick.Point, pick.Normal) is { } f)
                return FaceJson(q.Model, f, pick.Point);
            return null;
        });
        r.Command("pushPull", "Push/pull", PushPull);
        r.Command("setPush", "Push/pull distance", SetPush);
        r.Command("addFeature", "Add a step", AddFeature);
        r.Command("updateFeature", "Change a step", UpdateFeature);
        r.Command("removeFeature", "Remove a step", (ctx, a) =>
        {
            var (e, list, i) = Step(ctx.Model, a); list.RemoveAt(i); WriteFeatures(ctx, e, list); return null;
        });
        r.Command("moveFeature", "Move a step", (ctx, a) =>
        {
            // Without a "to" the step stays where it is; an index outside the list is refused
            // before anything is removed.
            var (e, list, i) = Step(ctx.Model, a); int to = (int?)Zensaren.Model.Json.Number(a["to"]) ?? i;
            if (to < 0 || to >= list.Count) throw new CommandException("There is no place there in the list.");
            var it = list[i]; list.RemoveAt(i); list.Insert(to, it); WriteFeatures(ctx, e, list); return null;
        });
        r.Command("split", "Split", Split);
        r.Command("setUpTo", "Extrude up to", (ctx, a) =>
        {
            var e = Solid(ctx.Model, (string)a["id"]!);
            if (e.Str("operation") != "extrude") throw new CommandException("Only an extrusion runs up to a face.");
            var attrs = e.CloneAttrs();
            // An "upTo" that is not an object clears the target rather than leaving the old one.
            if (a["upTo"] is JsonObject u) attrs["upTo"] = UpTo(ctx, u);
            else attrs.Remove("upTo");
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
        r.Command("place", "Place", (ctx, a) =>
        {
            var e = Solid(ctx.Model, (string)a["id"]!);
            // Only solids not drawn from a sketch may be placed directly.
            if (e.Str("operation") is not ("primitive" or "body" or SubDOperation))
                throw new CommandException("A solid drawn from a sketch moves with its sketch.");
            var attrs = e.CloneAttrs();
            if (Features.P(a["at"]) is { } p) { attrs["at"] = Features.J(p); }
            else if (a["at"] is JsonArray pa && pa.Count == 2 && Features.P(e.Attrs["at"]) is { } old)
            {
                // With just two numbers the point keeps its old height, and any number missing
                // keeps the old value on that axis.
                attrs["at"] = Features.J(new Vec3(Zensaren.Model.Json.Number(pa[0]) ?? old.X, Zensaren.Model.Json.Number(pa[1]) ?? old.Y, old.Z));
            }
            if (Zensaren.Model.Json.Number(a["rotation"]) is { } rot) attrs["rotation"] = rot;
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
        r.Command("fromElement", "Make a Studio solid", FromElement);
    }

    /// <summary>The face as JSON; where a region lies on it at the picked point, with that region's outline and holes.</summary>
    private static JsonNode FaceJson(IModelView m, BrepFace f, Vec3 p)
    {
        var j = f.ToJson().AsObject();
        if (RegionOnFace(m, f, p) is { } r) { j["outline"] = PointArray(r.Outline); j["holes"] = new JsonArray(r.Holes.Select(h => (JsonNode)PointArray(h)).ToArray()); j["region"] = true; }
        return j;
    }

    private static (Entity E, List<Solid> Bodies, Vec3 Point, Vec3 Normal)? Pick(IQueryContext q, JsonObject a)
    {
        if (q.Model.Get((string)a["id"] ?? "") is not { } e
            || Features.P(a["point"]) is not { } p || Features.P(a["normal"]) is not { } n || n.Length < 1e-9) return null;
        var bodies = q.Geometry(e.Id)?.Parts.Select(x => x.Solid).ToList() ?? [];
        // An element with no geometry parts cannot be picked.
        return bodies.Count == 0 ? null : (e, bodies, p, n.Normalized());
    }

    private static (Entity E, List<Solid> Bodies, Vec3 Point, Vec3 Normal) RequirePick(ICommandContext ctx, JsonObject a, string what) =>
        Pick(ctx.Query, a) ?? throw new CommandException("Pick " + what + " on an element in 3D.");
}
