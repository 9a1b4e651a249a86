/*
 * Site features are stored as a kind plus a list of points, optionally with elevations, properties
 * and a stored body. They are drawn as plan outlines or point symbols, and they report area,
 * perimeter or length. Their points and any stored body move together in plan. Coordinates are
 * rounded to four decimals each time they are written.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Site features (parcels, areas, lines, points, buildings) — entities whose attributes
/// carry plan points and optional elevations, and optionally a stored body.</summary>
public static class SiteFeatures
{
    public const string Class = "ZensarenSiteFeature";

    public static readonly string[] Kinds =
        { "parcel", "area", "line", "point", "building" };

    /// <summary>
    /// A feature with no kind attribute is treated as a line.
    /// </summary>
    public static string Kind(Entity e) => e.Str("kind") ?? "line";

    public static List<Vec3> Points(Entity e) => PointLists.Xyz(e.Attrs["pts"]);

    /// <summary>
    /// When z is false the elevation is dropped, leaving [x, y] pairs.
    /// </summary>
    public static JsonArray Json3(IEnumerable<Vec3> pts, bool z) => new(
        pts.Select(p => (JsonNode)(z ? new JsonArray(Math.Round(p.X, 4), Math.Round(p.Y, 4), Math.Round(p.Z, 4))
                                     : new JsonArray(Math.Round(p.X, 4), Math.Round(p.Y, 4)))).ToArray());

    /// <summary>
    /// Lines and any unknown kind share the grey fallback.
    /// </summary>
    public static string Color(string kind) => kind switch
    {
        "parcel" => "#6b4e2e",
        "building" => "#9aa0a6",
        "area" => "#5b8c5a",
        "point" => "#2e6db4",
        _ => "#7a7a7a",
    };

    /// <summary>Adds a feature in a storey and returns the entity. <c>hasZ</c> stores the elevation
    /// of each point. <c>properties</c> are kept as side data when not empty; <c>body</c> is a
    /// stored body kept with the feature.</summary>
    public static Entity Add(ICommandContext ctx, string storeyId, string kind, string name,
        IReadOnlyList<Vec3> pts, bool hasZ, string source,
        JsonObject? properties = null, JsonObject? body = null)
    {
        var attrs = new JsonObject { ["kind"] = kind, ["pts"] = Json3(pts, hasZ), ["source"] = source };
        // An empty properties object is not stored.
        if (properties is { Count: > 0 })
            attrs["properties"] = properties;
        if (body is not null)
            attrs["body"] = body;
        var e = new Entity(ctx.NewId(), Class, name, attrs);
        ctx.Add(e);
        Spatial.Contain(ctx, storeyId, e.Id);
        return e;
    }

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices s)
    {
        var kind = Kind(e);
        var plan2d = Points(e).Select(p => p.Xy).ToList();
        var items = new List<PlanItem>();
        var style = kind == "parcel" ? "heavy" : "symbol";
        // Each point becomes a closed diamond whose tips lie 0.15 from the point.
        if (kind == "point")
            foreach (var p in plan2d)
                items.Add(new PlanItem("symbol", true, new[]
                {
                    p + new Vec2(-0.15, 0), p + new Vec2(0, 0.15), p + new Vec2(0.15, 0), p + new Vec2(0, -0.15),
                }));
        else if (plan2d.Count >= 2)
            items.Add(new PlanItem(style, kind == "parcel" || kind == "area" || kind == "building", plan2d));

        // A building feature may carry a stored body; its plan items come first.
        if (kind == "building" && StoredBodies.Has(e) && StoredBodies.Geometry(e, m, s) is { } body)
            return body with { Plan = (body.Plan ?? Array.Empty<PlanItem>()).Concat(items).ToArray(), Snaps = plan2d };
        if (plan2d.Count >= 3 && (kind == "parcel" || kind == "area"))
            items.Add(new PlanItem("hit", true, plan2d));
        return new ElementGeometry(Array.Empty<GeometryPart>(), items, plan2d);
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var plan = Points(e).Select(p => p.Xy).ToList();
        // Closed kinds count the closing edge. For example, the square (0,0),(2,0),(2,2),(0,2)
        // gives Area 4 and Perimeter 8. Points, and closed kinds with fewer than three points,
        // yield no quantities.
        if ((Kind(e) is "parcel" or "area" or "building") && plan.Count >= 3)
        {
            double per = 0;
            for (var i = 0; i < plan.Count; i++) per += (plan[(i + 1) % plan.Count] - plan[i]).Length;
            yield return new QuantitySet("Zensaren_SiteFeature", new[]
            {
                new Quantity("Area", Math.Abs(Polygon2.SignedArea(plan)), "AREA"),
                new Quantity("Perimeter", per, "LENGTH"),
            });
        }
        else if (Kind(e) == "line" && plan.Count >= 2)
        {
            double len = 0;
            // A line is open, so there is no closing segment.
            for (var i = 1; i < plan.Count; i++) len += (plan[i] - plan[i - 1]).Length;
            yield return new QuantitySet("Zensaren_SiteFeature",
                new[] { new Quantity("Length", len, "LENGTH") });
        }
    }

    public sealed class Placement : IElementPlacement
    {
        public bool Handles(Entity e) => e.Class == Class;

        public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
        {
            var attrs = e.CloneAttrs();
            // Elevation is written back only if at least one stored point already had a third
            // value.
            var hasZ = (e.Attrs["pts"] as JsonArray)?.OfType<JsonArray>().Any(p => p.Count > 2) == true;
            attrs["pts"] = Json3(Points(e).Select(p => { var q = t.Point(p.Xy); return new Vec3(q.X, q.Y, p.Z); }), hasZ);
            if (attrs["body"] is JsonObject body && body["parts"] is JsonArray parts)
                for (var i = 0; i < parts.Count; i++)
                    if (parts[i] is JsonObject part)
                    {
                        var (v, f) = StoredBodies.ReadPart(part);
                        // Part vertices are flat x,y,z triples. Only x and y are transformed, and
                        // z is left as it was.
                        for (var k = 0; k + 2 < v.Length; k += 3)
                        { var q = t.Point(new Vec2(v[k], v[k + 1])); v[k] = Math.Round(q.X, 4); v[k + 1] = Math.Round(q.Y, 4); }
                        // A part missing a name or colour is rewritten with "Body" or "#c9ced6".
                        parts[i] = StoredBodies.WritePart((string?)part["name"] ?? "Body", (string?)part["color"] ?? "#c9ced6", v, f);
                    }
            ctx.Replace(e.With(attrs: attrs));
        }
    }
}
