/*
 * Reads and writes the project's location settings, kept as a JSON object under the project's
 * "location" attribute, and draws them on plan views. The readers parse that object leniently, so
 * missing numbers default to zero. Survey uses the stored survey point when there is one;
 * otherwise it derives a point from the base point's latitude and longitude through GeoRef.
 * Georeference and the project.location command edit a clone of the attrs and location, then hand
 * the result to ctx.Replace. Register wires the command, two queries and the crs catalogue, and
 * Marks yields the drawn marks when the location is shown.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Project location: where the model sits — base and survey points, both rotations, and the presentation.</summary>
public static class Location
{
    /// <summary>
    /// When there is no project, or the entry is not an object, this returns a fresh empty object,
    /// so readers can index without null checks; anything written to that object is not kept.
    /// </summary>
    private static JsonObject Of(IModelView m)
        => Spatial.Project(m)?.Attrs["location"] as JsonObject ?? [];

    public static Point Base(IModelView m)
    {
        // The base point reads its plan position, elevation and north angle, with 0 for any
        // missing value.
        var b = Of(m)["base"] as JsonObject;
        var lat = Zensaren.Model.Json.Number(b?["latitude"]);
        var lon = Zensaren.Model.Json.Number(b?["longitude"]);
        // Latitude and longitude are kept only as a finite pair; for example, latitude 48.2 with
        // no longitude leaves both null.
        var geo = lat is { } la && lon is { } lo && double.IsFinite(la) && double.IsFinite(lo);
        return new(new(Zensaren.Model.Json.Number(b?["x"]) ?? 0, Zensaren.Model.Json.Number(b?["y"]) ?? 0), Zensaren.Model.Json.Number(b?["elevation"]) ?? 0,
            NorthAngle: Zensaren.Model.Json.Number(b?["northAngle"]) ?? 0, Latitude: geo ? lat : null, Longitude: geo ? lon : null);
    }

    /// <summary>
    /// The stored survey point wins; FromPlace is only a fallback and needs a geographic base point
    /// and a projected coordinate system.
    /// </summary>
    public static Point? Survey(IModelView m) => SetSurvey(m) ?? FromPlace(m);

    /// <summary>The stated survey point — what `Survey` resolves without falling through to the place.</summary>
    public static Point? SetSurvey(IModelView m)
    {
        // A survey entry that is not an object counts as absent; a stored one always gets easting
        // and northing, which default to 0.
        if (Of(m)["survey"] is not JsonObject s) return null;
        return new Point(new(Zensaren.Model.Json.Number(s["x"]) ?? 0, Zensaren.Model.Json.Number(s["y"]) ?? 0), Zensaren.Model.Json.Number(s["elevation"]) ?? 0,
            Zensaren.Model.Json.Number(s["easting"]) ?? 0, Zensaren.Model.Json.Number(s["northing"]) ?? 0);
    }

    /// <summary>The model placed where it belongs, from the base point and the project's coordinate system — no survey point needed.</summary>
    private static Point? FromPlace(IModelView m)
    {
        var b = Base(m);
        // Without both latitude and longitude on the base point, the place cannot be derived.
        if (b.Latitude is not { } lat || b.Longitude is not { } lon) return null;
        var crs = Crs(m);
        // This pattern fails both for a coordinate system GeoRef does not know and for a
        // geographic one, so the easting and northing are always projected values.
        if (crs is null || GeoRef.Get(crs) is not { Geographic: false }) return null;
        // Longitude goes first and latitude second, matching the order FromWgs84 takes.
        var (easting, northing) = GeoRef.FromWgs84(crs, lon, lat);
        if (!double.IsFinite(easting) || !double.IsFinite(northing)) return null;
        // The derived survey point sits exactly on the base point's plan position and elevation.
        return new Point(b.At, b.Elevation, easting, northing);
    }

    /// <summary>The georeferencing coordinate system — the location's own, else the project's.</summary>
    public static string? Crs(IModelView m)
        => ((string?)Of(m)["crs"]) is { Length: > 0 } own ? own : ((string?)Spatial.Project(m)?.Attrs["crs"]) is { Length: > 0 } inherited ? inherited : null;

    /// <summary>State where the model's origin is on the earth.</summary>
    public static void Georeference(ICommandContext ctx, string crs, double easting, double northing)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        var location = (attrs["location"] as JsonObject)?.DeepClone().AsObject() ?? [];
        // An existing survey point is left untouched, so a later call with other values does not
        // move it; a new one ties plan origin (0,0) to the given easting and northing at elevation
        // 0.
        if (location["survey"] is not JsonObject)
            location["survey"] = new JsonObject { ["x"] = 0, ["y"] = 0, ["easting"] = easting, ["northing"] = northing, ["elevation"] = 0 };
        // A coordinate system already stored wins; otherwise GeoRef's canonical Id is stored, and
        // an unknown crs leaves it unset.
        if ((string?)location["crs"] is not { Length: > 0 } && GeoRef.Get(crs) is { } c) location["crs"] = c.Id;
        attrs["location"] = location;
        ctx.Replace(project.With(null, attrs, null));
    }

    /// <summary>Whether the model's location is drawn — `show` in its attrs.</summary>
    public static bool Shown(IModelView m)
        => Of(m)["show"] is JsonValue v && v.TryGetValue<bool>(out var show) && show;

    /// <summary>The model's UCS, when there is one — `null` at the world coordinate system.</summary>
    public static (Vec2 At, double Angle)? Ucs(IModelView m)
        => Of(m)["ucs"] is not JsonObject u ? null
            : ((Vec2 At, double Angle)?)(new(Zensaren.Model.Json.Number(u["x"]) ?? 0, Zensaren.Model.Json.Number(u["y"]) ?? 0), Zensaren.Model.Json.Number(u["angle"]) ?? 0);

    /// <summary>The location command, its queries, and the catalogue of coordinate systems.</summary>
    public static void Register(IModuleRegistry r)
    {
        // The command updates only the keys present in its arguments; any CommandException aborts
        // it before Replace, so no partial change is stored.
        r.Command("project.location", "Project location", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            var location = (attrs["location"] as JsonObject)?.DeepClone().AsObject() ?? [];
            foreach (var kind in new[] { "base", "survey" })
                if (a.ContainsKey(kind))
                {
                    // A present key holding an object is merged field by field into the existing
                    // point; a present key with any other value, such as null, removes the point.
                    if (a[kind] is JsonObject o)
                    {
                        var p = location[kind] as JsonObject ?? [];
                        foreach (var (name, node) in o)
                        {
                            // The "is" pattern binds to name alone, so this branch covers only the
                            // base point's latitude and longitude.
                            if (kind == "base" && name is "latitude" or "longitude")
                            {
                                // A null latitude or longitude clears that field, which also makes
                                // Base drop the geographic pair.
                                if (node is null) { p.Remove(name); continue; }
                                var v = Zensaren.Model.Json.Number(node);
                                // For example, latitude 95 or longitude -181 is refused.
                                if (v is not { } d || !double.IsFinite(d) || Math.Abs(d) > (name == "latitude" ? 90 : 180))
                                    throw new CommandException(name == "latitude" ? "A latitude is between -90° and 90°." : "A longitude is between -180° and 180°.");
                                p[name] = d;
                            }
                            else if (Zensaren.Model.Json.Number(node) is { } n) p[name] = n;
                        }
                        // A copy is stored because p may still belong to location, and
                        // System.Text.Json refuses to attach a node that already has a parent.
                        location[kind] = p.DeepClone();
                    }
                    else location.Remove(kind);
                }
            // Show changes only when the argument is a boolean.
            if (a["show"] is JsonValue sv && sv.TryGetValue<bool>(out var show)) location["show"] = show;
            if (a.ContainsKey("ucs"))
            {
                if (a["ucs"] is JsonObject u)
                {
                    double x = Zensaren.Model.Json.Number(u["x"]) ?? 0, y = Zensaren.Model.Json.Number(u["y"]) ?? 0, angle = Zensaren.Model.Json.Number(u["angle"]) ?? 0;
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(angle)) throw new CommandException("The UCS needs finite numbers.");
                    // The angle wraps into -180..180, so 370 becomes 10 and 190 becomes -170.
                    angle = Math.IEEERemainder(angle, 360);
                    // A UCS equal to the world system is removed, so Ucs returns null; for
                    // example, x 0, y 0 and angle 360 clears it.
                    if (Math.Abs(x) < 1e-12 && Math.Abs(y) < 1e-12 && Math.Abs(angle) < 1e-9) location.Remove("ucs");
                    else location["ucs"] = new JsonObject { ["x"] = x, ["y"] = y, ["angle"] = angle };
                }
                else location.Remove("ucs");
            }
            if (a.ContainsKey("crs"))
            {
                // Any known key is stored as GeoRef's canonical Id; an unknown one throws and
                // lists the offered systems, and an empty value removes the entry.
                if ((string?)a["crs"] is { Length: > 0 } key)
                    location["crs"] = GeoRef.Get(key)?.Id ?? throw new CommandException($"Zensaren does not know the coordinate system {key}: {string.Join(", ", GeoRef.Offered)}.");
                else location.Remove("crs");
            }
            attrs["location"] = location;
            ctx.Replace(project.With(null, attrs, null));
            return null;
        });
        r.Query("project.location", (q, _) =>
        {
            // The caller gets a deep copy, so changing the reply cannot change the model.
            JsonNode n = (JsonNode?)Of(q.Model).DeepClone() ?? new JsonObject();
            // Without a survey point of the model's own, the one placed from the base point is reported as `tie`.
            if (SetSurvey(q.Model) is null && Survey(q.Model) is { } s)
                ((JsonObject)n)["tie"] = new JsonObject
                {
                    ["x"] = s.At.X, ["y"] = s.At.Y, ["easting"] = s.Easting, ["northing"] = s.Northing, ["elevation"] = s.Elevation,
                };
            return n;
        });
        r.Query("project.geo", (q, a) =>
        {
            var m = q.Model;
            // A place (easting/northing, or a plan position x/y) in: where it lies — on the plan and the map.
            // Without one it is the internal origin.
            var at = Zensaren.Model.Json.Number(a["e"]) is { } e && Zensaren.Model.Json.Number(a["n"]) is { } n
                ? GeoRef.ToPlan(m, e, n)
                : new Vec2(Zensaren.Model.Json.Number(a["x"]) ?? 0, Zensaren.Model.Json.Number(a["y"]) ?? 0);
            // The map reading is computed even when the model is not georeferenced; the
            // "georeferenced" flag tells the caller which case applies.
            var (easting, northing) = GeoRef.ToMap(m, at);
            var o = new JsonObject
            {
                ["x"] = at.X, ["y"] = at.Y, ["e"] = easting, ["n"] = northing, ["crs"] = Crs(m), ["georeferenced"] = GeoRef.Georeferenced(m),
            };
            // Longitude and latitude are added only when GeoRef can produce them for this model.
            if (GeoRef.LonLat(m, at) is { } ge) { o["lon"] = ge.Lon; o["lat"] = ge.Lat; }
            return o;
        });
        // Each offered id is listed with its display name, in the order GeoRef offers them.
        r.Catalog("crs", new JsonArray(GeoRef.Offered
            .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["name"] = GeoRef.Get(id).Name }).ToArray()));
    }

    /// <summary>A surveyed point on the plan: where it lands and what it reads.</summary>
    public sealed record Point(Vec2 At, double Elevation, double? Easting = null, double? Northing = null,
        double? NorthAngle = null, double? Latitude = null, double? Longitude = null);

    /// <summary>The location of one view — the base point, the survey point, and the north mark.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Only plan views draw location marks, and only while the location's "show" flag is true.
        if (c.Kind != "plan" || !Shown(c.Model)) yield break;
        var text = Standards.ResolveText(c.Book, new JsonObject());
        // Every mark is scaled from this size so the marks keep the same printed size at any view
        // scale.
        var size = 3 * c.Mm;
        // The model's internal origin, with its axes.
        var origin = new ViewMark(null);
        // The origin mark has a red x-axis arrow and a green y-axis arrow, each 3 × size long with
        // a closed arrowhead.
        var o = new Vec2(0, 0);
        var e = size * 3;
        origin.Line(o, new(e, 0), layer: "LOCATION", width: Pens.Default.Seen, color: "#c0392b");
        origin.Polyline([new(e, 0), new(e - size * 0.7, size * 0.35), new(e - size * 0.7, -size * 0.35)], closed: true, layer: "LOCATION", width: Pens.Default.Seen, color: "#c0392b");
        origin.Line(o, new(0, e), layer: "LOCATION", width: Pens.Default.Seen, color: "#27ae60");
        origin.Polyline([new(0, e), new(size * 0.35, e - size * 0.7), new(-size * 0.35, e - size * 0.7)], closed: true, layer: "LOCATION", width: Pens.Default.Seen, color: "#27ae60");
        origin.Text(new(new(size * 0.4, -size * 0.4), "Internal origin", text.Height * 0.7, 0, "start", "top", false, "sans", false), "#2e6db4");
        origin.Snaps.Add(o);
        yield return origin;
        var b = Base(c.Model);
        var mark = new ViewMark(null);
        // The base point is a circle of radius size crossed by lines reaching 1.4 × size from its
        // centre.
        mark.Polyline(ViewMark.Circle(b.At, size), closed: true, layer: "LOCATION", width: Pens.Default.Seen, color: "#2e6db4");
        mark.Line(b.At - new Vec2(size * 1.4, 0), b.At + new Vec2(size * 1.4, 0), layer: "LOCATION", width: Pens.Default.Hidden, color: "#2e6db4");
        mark.Line(b.At - new Vec2(0, size * 1.4), b.At + new Vec2(0, size * 1.4), layer: "LOCATION", width: Pens.Default.Hidden, color: "#2e6db4");
        mark.Text(new(b.At + new Vec2(size * 1.6, size * 0.4), "Base point " + LevelDatum.Plain(b.Elevation, c.Book),
            text.Height * 0.8, 0, "start", "bottom", false, "sans", false), "#2e6db4");
        var line = 1;
        if (Survey(c.Model) != null)
        {
            // The base point's easting and northing come from GeoRef.ToMap at its plan position,
            // not from stored fields.
            var (easting, northing) = GeoRef.ToMap(c.Model, b.At);
            mark.Text(new(b.At + new Vec2(size * 1.6, size * 0.4 - text.Height * 1.1 * line++),
                $"E {cox(easting)} N {cox(northing)}", text.Height * .7, 0, "start", "bottom", false, "sans", false), "#2e6db4");
        }
        var north = b.NorthAngle ?? 0;
        // A zero north angle draws no arrow and no true-north label.
        if (Math.Abs(north) > 1e-9)
        {
            var r = north * Math.PI / 180;
            // Up is (0,1) turned anticlockwise by the north angle; at 90° it is (-1,0), and right
            // is up turned clockwise, here (0,1).
            var up = new Vec2(-Math.Sin(r), Math.Cos(r));
            var right = new Vec2(up.Y, -up.X);
            // The arrow runs from size to 4 × size along up, ending in an arrowhead 0.8 × size
            // long.
            var tip = b.At + up * (size * 4);
            mark.Line(b.At + up * size, tip, layer: "LOCATION", width: Pens.Default.Seen, color: "#2e6db4");
            mark.Polyline([tip, tip - up * (size * 0.8) + right * (size * 0.35), tip - up * (size * 0.8) - right * (size * 0.35)], closed: true,
                layer: "LOCATION", width: Pens.Default.Seen, color: "#2e6db4");
            mark.Text(new(tip + up * (size * 0.3), "N", text.Height * 0.8, 0, "middle", "bottom", false, "sans", false), "#2e6db4");
            mark.Text(new(b.At + new Vec2(size * 1.6, size * .4 - text.Height * 1.1 * line), "True north " + north.ToString("0.##", CultureInfo.InvariantCulture) + "°",
                text.Height * .7, 0, "start", "bottom", false, "sans", false), "#2e6db4");
        }
        mark.Snaps.Add(b.At);
        yield return mark;
        // With no stored or derived survey point, the survey mark is skipped.
        if (Survey(c.Model) is not { } s) yield break;
        var sm = new ViewMark(null);
        // The survey point is drawn as a triangle whose apex is 1.2 × size above the point.
        sm.Polyline([s.At + new Vec2(0, size * 1.2), s.At + new Vec2(-size, -size * 0.6), s.At + new Vec2(size, -size * 0.6)],
            closed: true, layer: "LOCATION", width: Pens.Default.Seen, color: "#2e6db4");
        sm.Text(new(s.At + new Vec2(size * 1.6, size * 0.4),
            $"Survey point E {cox(s.Easting)} N {cox(s.Northing)} {LevelDatum.Plain(s.Elevation, c.Book)}",
            text.Height * 0.8, 0, "start", "bottom", false, "sans", false), "#2e6db4");
        sm.Snaps.Add(s.At);
        yield return sm;
    }

    /// <summary>
    /// This always prints three decimals with a dot, and a missing value prints as 0.000; for
    /// example, 1234.5 becomes "1234.500".
    /// </summary>
    internal static string cox(double? v) => (v ?? 0).ToString("0.000", CultureInfo.InvariantCulture);
}
