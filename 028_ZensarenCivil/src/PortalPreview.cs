using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Civil;

/// <summary>
/// Preview of a portal type. A scratch portal is laid out at the origin, facing +Y, with its stored
/// outline moved so that it is centred on its centroid. The ground is then sampled across the last
/// edge of the portal's path, out to a margin plus the toe and heel on either side of that edge.
/// </summary>
internal sealed class PortalPreview : Zensaren.Platform.ITypePreview
{
    public bool Handles(string typeClass) => typeClass == "ZensarenPortal";

    public Zensaren.Platform.TypePreviewSample Build(Zensaren.Platform.TypePreviewScratch s,
        System.Text.Json.Nodes.JsonObject type, System.Text.Json.Nodes.JsonObject sample)
    {
        var spec = (System.Text.Json.Nodes.JsonObject)type.DeepClone();
        Zensaren.Geometry.Vec2 start = new(0, 0), direction = new(0, 1);

        if (spec["path"] is System.Text.Json.Nodes.JsonArray boundary)
        {
            var points = Zensaren.Platform.Args.StoredPoints(boundary);
            // With fewer than two usable points the path is sent on unchanged.
            if (points != null && points.Count >= 2)
            {
                // Centroid is the plain mean of the stored vertices, not the area centroid. A
                // closing vertex that repeats the first one weights that corner twice.
                Zensaren.Geometry.Vec2 centroid
                    = points.Aggregate(new Zensaren.Geometry.Vec2(0, 0), static (a, p) => a + p) * (1.0 / points.Count);
                spec["path"] = new System.Text.Json.Nodes.JsonArray(points.Select(p
                    => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(
                        (System.Text.Json.Nodes.JsonNode)(p.X - centroid.X),
                        (System.Text.Json.Nodes.JsonNode)(p.Y - centroid.Y))).ToArray());
            }
        }

        // Placement comes only from the body's origin and direction, so any stored values are
        // dropped from the copied spec.
        spec.Remove("origin");
        spec.Remove("direction");
        var body = new System.Text.Json.Nodes.JsonObject { ["spec"] = spec };
        body["origin"] = new System.Text.Json.Nodes.JsonArray(
            (System.Text.Json.Nodes.JsonNode)start.X, (System.Text.Json.Nodes.JsonNode)start.Y);
        body["direction"] = new System.Text.Json.Nodes.JsonArray(
            (System.Text.Json.Nodes.JsonNode)direction.X, (System.Text.Json.Nodes.JsonNode)direction.Y);
        body["storeyId"] = s.Storey;

        string id = s.Run("civil.addPortal", body)?["id"]?.GetValue<string>()
            ?? throw new Zensaren.Platform.CommandException("The portal could not be laid out.");

        var path = RetainingWalls.Path(s.Model.Get(id));
        // Needs at least two path points; the sample runs perpendicular to the last edge, through
        // its midpoint.
        var p0 = path[^2];
        var p1 = path[^1];
        var middle = (p0 + p1) * 0.5;
        var along = (p1 - p0).Normalized();
        var side = along.Perp;
        // Half-width of the sampled strip, measured from the edge midpoint: a 4 m margin plus toe
        // plus heel. With toe 1.5 and heel 2.5 the strip runs 8 m each way, 16 m in all.
        double half = 4.0 + Portals.Evaluate(spec, s.Model)["toe"] + Portals.Evaluate(spec, s.Model)["heel"];
        return new Zensaren.Platform.TypePreviewSample(
            [id], middle - side * half, middle + side * half, 1.0);
    }
}
