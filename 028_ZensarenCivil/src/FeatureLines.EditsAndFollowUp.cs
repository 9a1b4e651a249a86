using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// A break line: a polyline on a terrain whose corners sit at one level
/// (<c>elevation</c>), at their own pinned elevations, or draped on the ground (a null
/// <c>z</c>, or the <c>drape</c> switch). Locked corners keep their elevation, and a grade
/// leads into each corner after the first. Whenever a line or its ground changes, the
/// terrains it works on and the gradings on them are refreshed. A line is exported to IFC
/// as an annotation curve.
/// </summary>
public static partial class FeatureLines
{
    /// <summary>
    /// Raising the ground lifts a line that does not drape: its level, or its pinned
    /// corners, move by the same amount. A draped line follows the ground by itself, and a
    /// line with no pinned corner has nothing to move.
    /// </summary>
    public sealed partial class Rise : IElementRise
    {
        public bool Lift(ICommandContext ctx, Entity e, double dz)
        {
            var s = SpecOf(e);
            // A draped line is refused first, even when it also has a level or pinned corners.
            if (s.Drape) return false;

            var attrs = e.CloneAttrs();
            // A level takes precedence over per-corner z. When a level is set, only the level
            // moves and the points are left as they are.
            if (s.Elevation is { } level)
            {
                attrs["elevation"] = R(level + dz);
            }
            else
            {
                // False means nothing is written. A line with only null corners would be left
                // unchanged by the shift.
                if (s.Z.All(z => z is null)) return false;
                // Null corners stay null, so they keep draping while the pinned ones rise by dz.
                attrs["points"] = PointsJson(s.Corners, s.Z.Select(z => z is { } v ? v + dz : (double?)null).ToList());
            }

            ctx.Replace(e.With(null, attrs));
            return true;
        }
    }

    /// <summary>
    /// After any edit that changed a terrain, a feature line, a grading or a hardscape,
    /// refresh the terrains involved and then re-classify their gradings.
    /// </summary>
    public sealed class FollowUp : ICommandFollowUp
    {
        public JsonNode? After(ICommandContext ctx, IEdit edit, string command, JsonObject args, JsonNode? result)
        {
            // JsonObject has no value equality, so a terrain's ground is compared by the
            // geometry attributes' JSON text.
            var dirty = new HashSet<string>();
            foreach (var c in edit.EntityChanges)
            {
                // Both sides of a change are read, so a line moved between terrains marks both its
                // old host and its new one.
                foreach (var e in new[] { c.Before, c.After })
                {
                    if (e is not null && Is(e) && e.Str(TerrainKey) is { } lineHost) dirty.Add(lineHost);
                }
                // A terrain is marked only when its ground attributes differ. It is also marked
                // when it was created or deleted, since either side is then null.
                if ((c.After ?? c.Before) is { } lineOrTerrain && Terrains.IsTerrain(lineOrTerrain)
                    && GroundChanged(c.Before, c.After))
                    dirty.Add(lineOrTerrain.Id);

                // A grading's host has its gradings re-derived, after the terrains are
                // refreshed - the ordering the loops below keep.
                foreach (var g in new[] { c.Before, c.After })
                    if (g is not null && Gradings.Is(g) && g.Str(TerrainKey) is { } host) dirty.Add(host);
                
                // The gradings that follow a changed element re-derive on their terrains
                if ((c.After ?? c.Before) is { } line && !Gradings.Is(line))
                    foreach (var g in Gradings.Following(ctx.Model, line.Id)) if (g.Str(TerrainKey) is { } h) dirty.Add(h);
                
                // A hardscape's ring holes the terrain: any change to one refreshes every
                // terrain that carries hardscapes or areas.
                if ((c.After ?? c.Before) is { } hard && Hardscapes.Is(hard))
                    foreach (var t in Terrains.All(ctx.Model))
                        if (Hardscapes.Of(ctx.Model, t.Id).Any() || Areas(t).Count > 0) dirty.Add(t.Id);
            }
            // Adding or removing a void on a terrain changes its ground, so the relating terrain
            // is refreshed too.
            foreach (var c in edit.RelationChanges)
                if ((c.After ?? c.Before) is { Class: "IfcRelVoidsElement" } rel)
                    if (ctx.Model.Get(rel.Relating) is { } parent && Terrains.IsTerrain(parent)) dirty.Add(parent.Id);

            // Returning here leaves the result untouched when nothing needs a refresh.
            if (dirty.Count == 0) return result;

            foreach (var id in dirty)
                if (ctx.Model.Get(id) is { } t && Terrains.IsTerrain(t)) Refresh(ctx, t);
            // Classify last, once every terrain is refreshed
            foreach (var id in dirty)
                foreach (var g in Gradings.Of(ctx.Model, id).ToList()) Gradings.Classify(ctx, g);
            return result;
        }

        private static readonly string[] GroundKeys =
            ["points", "faces", "breaklines", "sculpts", "datum", "boundary", "boundaryArcs"];

        private static bool GroundChanged(Entity? before, Entity? after)
            => before is null || after is null ||
               System.Linq.Enumerable.Any(GroundKeys, k => before.Attrs[k]?.ToJsonString() != after.Attrs[k]?.ToJsonString());
    }

    private sealed class IfcCurves : IIfcAnnotationCurves
    {
        public IfcAnnotationCurve? CurveOf(IModelView m, Entity e)
        {
            if (!Is(e)) return null;
            var (xyz, _, warnings) = Resolve(m, e);
            // A line with resolve warnings, or fewer than two resolved points, is not exported.
            if (warnings.Count > 0 || xyz.Count < 2) return null;
            // A line at one level is a contour; any other line is user-defined.
            return new IfcAnnotationCurve(
                [xyz],
                SpecOf(e).Elevation is not null ? "CONTOURLINE" : "USERDEFINED",
                "FeatureLine");
        }
    }

    /// <summary>
    /// Edits a feature line: its attributes, the terrain it is on (<c>terrainId</c>, or
    /// the one it already has) and its name, checked against that terrain.
    /// </summary>
    private static JsonNode? Edit(ICommandContext ctx, JsonObject a)
    {
        var e = Require(ctx.Model, (string)a["id"]!);
        var attrs = e.CloneAttrs();
        var terrainId = (string?)a["terrainId"];
        // Without `terrainId`, the line stays on its current terrain. The name and attributes are
        // checked against whichever terrain is chosen.
        var terrain = terrainId is not null ? Terrains.Require(ctx.Model, terrainId) : TerrainOf(ctx.Model, e);
        attrs[TerrainKey] = terrain.Id;
        Write(attrs, a, e);
        Check(attrs, terrain);
        var name = ((string?)a["name"])?.Trim();
        // A blank or whitespace-only name passes null, as Rise and SetCorners also do.
        ctx.Replace(e.With(string.IsNullOrEmpty(name) ? null : name, attrs));
        return null;
    }

    /// <summary>
    /// Sets the elevation of some corners of a feature line, by index: a number
    /// (<c>z</c>), a change against the ground there (<c>dz</c>), or <c>ground: true</c>
    /// to drape them again. A locked corner refuses the edit.
    /// </summary>
    private static JsonNode SetCorners(ICommandContext ctx, JsonObject a)
    {
        var model = ctx.Model;
        var id = (string)a["id"]!;
        var e = Require(model, id);
        var s = SpecOf(e);

        // Indices into the line's corners, from 0. Without `indices`, the single
        // `index` is taken.
        var count = s.Corners.Count;
        // Bad entries in `indices` become -1 and are filtered out with any out-of-range index, and
        // duplicates are dropped. If nothing valid is left, the edit fails below. `index` is read
        // only when `indices` is absent.
        var indices = (a["indices"] as JsonArray)?
            .Select(v => Json.Number(v) is { } n ? (int)n : -1)
            .Where(i => i >= 0 && i < count).Distinct().ToList()
            ?? (Json.Number(a["index"]) is { } d0 && d0 >= 0 && d0 < count
                ? [(int)d0]
                : (List<int>)[]);
        if (indices.Count == 0)
            throw new CommandException(
                $"Which corners? The line has {count}, from 0.");

        // Refuses the whole edit on one locked corner, before anything is written.
        if (indices.FirstOrDefault(s.LockedAt, -1) is { } locked && locked >= 0)
            throw new CommandException(LockedMessage(locked));

        // The corners' current elevations, read against the ground: a change (dz) is
        // added to these.
        var ground = GroundOf(ctx.Model, e);
        // These elevations are read before any edit. For example, with a ground height of 12.5 at
        // a corner and dz = -0.3, the corner is set to 12.2.
        var existing = CornerZ(s, ground);

        // The new elevations start from the line's current form. A level line gives every corner
        // that level and a draped line gives every corner null, so editing some corners turns the
        // line into per-corner elevations. The attributes removed below match this.
        List<double?> z = s.Elevation is { } level
            ? [.. s.Corners.Select(_ => (double?)level)]
            : s.Drape
                ? [.. s.Corners.Select(_ => (double?)null)]
                : [.. s.Z];
        var grades = s.Grades.ToArray();
        var toGround = a["ground"] is JsonValue gv && gv.TryGetValue<bool>(out var onGround) && onGround;
        var zv = Json.Number(a["z"]);
        var dz = Json.Number(a["dz"]);
        if (!toGround && zv is null && dz is null)
            throw new CommandException("Give the elevation (z), a change (dz), or ground: true.");

        foreach (var i in indices)
        {
            // The first of ground, z and dz that is given wins. A dz edit needs the ground under
            // the corner: a corner whose current elevation can't be read throws and stops the
            // whole edit. Corners earlier in the list may already have been set in the local copy,
            // but nothing has been written yet.
            if (toGround) z[i] = null; // dropped onto ground: drape again
            else if (zv is { } z0) z[i] = z0;
            else if (existing[i] is { } zg) z[i] = zg + dz!.Value;
            else throw new CommandException(Off(i, s.Corners[i]));
            // The grade leading into an edited corner no longer holds.
            if (i > 0) grades[i - 1] = null;
        }

        var attrs = e.CloneAttrs();
        attrs.Remove("elevation"); // the corners' own elevations replace the level
        attrs.Remove("drape");
        attrs["points"] = PointsJson(s.Corners, z);
        WriteGrades(attrs, grades);
        // The check runs before Replace, so a failure leaves the line unchanged.
        Check(attrs, TerrainOf(ctx.Model, e));
        ctx.Replace(e.With(null, attrs));

        // Report the edited corners' elevations as they now read
        var after = CornerZ(SpecOf(attrs), GroundOf(ctx.Model, e));
        var zz = new JsonArray();
        foreach (var i in indices)
            zz.Add(after[i] is { } zi ? (JsonNode)Math.Round(zi, 6) : null);
        return new JsonObject { ["z"] = zz };
    }
}
