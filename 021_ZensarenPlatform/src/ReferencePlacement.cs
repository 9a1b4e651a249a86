using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A placer for imported reference elements stored as bodies: moves, copies and lifts them
/// together with the fills they hold.</summary>
public sealed class ReferencePlacement : IElementPlacement, IElementRise
{
    public bool Handles(Entity e) => StoredBodies.Has(e);

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        ctx.Replace(Carried(ctx, e, Of(t), t));
        // what it holds and follows; a member's own fills follow their own copies, and a second
        // rigid copy here would undo them
        foreach (var id in ReferenceFills.Fillers(e).Distinct().Where(id => !moving.Contains(id)).ToList())
            if (ctx.Model.Get(id) is { } f && StoredBodies.Has(f)) ctx.Replace(Carried(ctx, f, Of(t), t));
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // a second copy of one body makes one body a member of two others — the copy gets its
        // own, unless the twins are to mirror each other by it
        var shared = t.Mirrored ? e : Shared(ctx, e); if (!ReferenceEquals(shared, e)) ctx.Replace(shared);
        // Copies in place. The placement is applied once, below, after the holes get their own
        // ids.
        var id = Placement.DeepCopy(ctx, shared, Placement2D.Move(new Vec2(0, 0), 0));
        var copy = ctx.Model.Get(id); var attrs = copy.CloneAttrs();
        // a copy's own holes — their ids, and the openings and the fills that point at them; the
        // deep copy sent the same ids to both copies, and two entities under one id are one
        if (attrs["ifcOpenings"] is JsonArray hs)
            foreach (var h in hs.OfType<JsonObject>())
            {
                h["id"] = ctx.NewId();
                h.Remove("rel");
                var kept = new JsonArray();
                // Only fills that resolve to stored bodies are copied, each placed by the same t.
                // Any other fill is dropped from the copy's hole.
                foreach (var f in ((h["fills"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
                    if ((string?)f["id"] is { } fid && ctx.Model.Get(fid) is { } fe && StoredBodies.Has(fe))
                        kept.Add(new JsonObject { ["id"] = Copy(ctx, fe, t) });
                h["fills"] = kept;
            }
        ctx.Replace(Carried(ctx, copy.With(null, attrs, null), Of(t), t));
        return id;
    }

    /// <summary>The straight lift a rise hands it — no solver, no second component.</summary>
    public bool Lift(ICommandContext ctx, Entity e, double dz)
    {
        // Matrices are 12 numbers: the x, y and z axis columns, then the translation. This one is
        // the identity raised by dz.
        var m = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, dz };
        // No placement is passed, so angles stay. Flat keeps only x and y, so plan points don't
        // move.
        ctx.Replace(Carried(ctx, e, m, null));
        // Unlike Transform, every filler rises, including those moving on their own.
        foreach (var id in ReferenceFills.Fillers(e).Distinct().ToList())
            if (ctx.Model.Get(id) is { } f && StoredBodies.Has(f)) ctx.Replace(Carried(ctx, f, m, null));
        return true;
    }

    /// <summary>Taken off the frame's corner.</summary>
    public static double[] Of(Placement2D t)
    {
        // The origin and the unit steps along x and y give the columns, and z stays (0,0,1). A
        // plain move by (5, 2) gives {1,0,0, 0,1,0, 0,0,1, 5,2,0}.
        var o = t.Point(new Vec2(0, 0)); var ex = t.Point(new Vec2(1, 0)) - o; var ey = t.Point(new Vec2(0, 1)) - o;
        return new double[] { ex.X, ex.Y, 0, ey.X, ey.Y, 0, 0, 0, 1, o.X, o.Y, 0 };
    }

    /// <summary>
    /// Applies m after xf: xf's axes turn by m alone, and its origin moves as a point.
    /// </summary>
    public static double[] Then(double[] xf, double[] m)
    {
        var t = new double[12];
        for (int c = 0; c < 3; c++) { var d = Dir(m, new Vec3(xf[3 * c], xf[3 * c + 1], xf[3 * c + 2])); (t[3 * c], t[3 * c + 1], t[3 * c + 2]) = (d.X, d.Y, d.Z); }
        var o = StoredBodies.Apply(m, new Vec3(xf[9], xf[10], xf[11])); (t[9], t[10], t[11]) = (o.X, o.Y, o.Z);
        return t;
    }

    private static Vec3 Dir(double[] m, Vec3 d) => new(m[0] * d.X + m[3] * d.Y + m[6] * d.Z, m[1] * d.X + m[4] * d.Y + m[7] * d.Z, m[2] * d.X + m[5] * d.Y + m[8] * d.Z);

    /// <summary>True when the matrix turns its frame the other way out.</summary>
    private static bool Mirrors(double[] m) => Vec3.Dot(Vec3.Cross(new Vec3(m[0], m[1], m[2]), new Vec3(m[3], m[4], m[5])), new Vec3(m[6], m[7], m[8])) < 0;

    /// <summary>Moves an inline body into a shared body entity and makes the element an instance of it.</summary>
    private static Entity Shared(ICommandContext ctx, Entity e)
    {
        if (e.Attrs["body"] is not JsonObject inline) return e;
        var body = new Entity(ctx.NewId(), "ZensarenSharedBody", e.Name + " (shared)", new JsonObject { ["body"] = inline.DeepClone() }, null);
        ctx.Add(body);
        var attrs = e.CloneAttrs();
        // The body was already in the element's coordinates, so the instance frame is the
        // identity.
        attrs.Remove("body"); attrs["bodyOf"] = body.Id; attrs["xf"] = StoredBodies.WriteXf([1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0]);
        return e.With(null, attrs, null);
    }

    private static Entity Carried(ICommandContext ctx, Entity e, double[] m, Placement2D t)
    {
        var mirrors = Mirrors(m);
        // a mirrored member takes its definition's geometry inline; otherwise it shares a body first
        if (!mirrors) e = Shared(ctx, e);
        var attrs = e.CloneAttrs();
        var inst = StoredBodies.InstanceOf(e);
        if (inst is (var def, var xf))
        {
            // Mirroring a shared definition would mirror every other instance too, so this member
            // takes its own inline copy under the combined frame and drops its link to the
            // definition.
            if (mirrors)
            {
                var carried = ctx.Model.Get(def)?.Attrs["body"]?.DeepClone() as JsonObject
                              ?? new JsonObject { ["parts"] = new JsonArray() };
                Body(carried, Then(xf, m));
                attrs["body"] = carried; attrs.Remove("bodyOf"); attrs.Remove("xf");
            }
            else attrs["xf"] = StoredBodies.WriteXf(Then(xf, m));
        }
        else Body(attrs["body"], m);
        Body(attrs["bodyUncut"], m); Body(attrs["ifcOpenings"], m);
        if (attrs["layerAxis"] is JsonArray a && a.Count == 3)
        {
            // An axis is a direction, so it turns but doesn't move. A missing component counts as
            // 0.
            var d = Dir(m, new Vec3(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0, Json.Number(a[2]) ?? 0));
            attrs["layerAxis"] = new JsonArray(Math.Round(d.X, 9), Math.Round(d.Y, 9), Math.Round(d.Z, 9));
        }
        if (attrs["plan2d"] is JsonObject p && p["plan"] is JsonArray views)
            foreach (var v in views.OfType<JsonObject>())
            {
                Flat(v["pts"] as JsonArray, m);
                foreach (var hole in (v["loops"] as JsonArray)?.OfType<JsonArray>() ?? Array.Empty<JsonArray>()) Flat(hole, m);
                // Angles turn only on a placement, never on a lift, and only on views that carry
                // an angle or a text. A mirror adds half a turn, and IEEERemainder keeps the
                // result within -180 to 180, so 370 becomes 10.
                if (t is not null && (Json.Number(v["angle"]) is not null || v["text"] is not null))
                {
                    var turned = t.Angle(Json.Number(v["angle"]) is { } deg ? deg * Math.PI / 180 : 0) + (t.Mirrored ? Math.PI : 0);
                    v["angle"] = Math.Round(Math.IEEERemainder(turned * 180 / Math.PI, 360), 3);
                }
            }
        return e.With(null, attrs, null);
    }

    /// <summary>Transforms every stored body part in the tree; a mirroring matrix also flips the
    /// triangles' winding.</summary>
    private static void Body(JsonNode n, double[] m)
    {
        switch (n)
        {
            case JsonArray a: foreach (var c in a) Body(c, m); return;
            case JsonObject o when o["parts"] is JsonArray parts:
                var mirroredBody = Mirrors(m);
                foreach (var part in parts.OfType<JsonObject>())
                {
                    var (pts, tris) = StoredBodies.ReadPart(part);
                    // An incomplete trailing triple is left as it was.
                    for (int i = 0; i + 2 < pts.Length; i += 3)
                    {
                        var q = StoredBodies.Apply(m, new Vec3(pts[i], pts[i + 1], pts[i + 2]));
                        (pts[i], pts[i + 1], pts[i + 2]) = (Math.Round(q.X, 4), Math.Round(q.Y, 4), Math.Round(q.Z, 4));
                    }
                    // A mirror turns triangles inside out; swapping two corners restores the
                    // winding.
                    if (mirroredBody)
                        for (int i = 0; i + 2 < tris.Length; i += 3)
                            (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
                    // The plain v and t arrays are removed, so a part always leaves in v64 and t64
                    // form.
                    var w = StoredBodies.WritePart((string?)part["name"] ?? "Body", (string?)part["color"] ?? "#c9ced6", pts, tris);
                    part.Remove("v"); part.Remove("t");
                    part["v64"] = w["v64"].DeepClone(); part["t64"] = w["t64"].DeepClone();
                }
                return;
            case JsonObject o: foreach (var (_, c) in o) Body(c, m); return;
        }
    }

    /// <summary>Transforms flat x/y pairs in place; there's no depth against it.</summary>
    private static void Flat(JsonArray pts, double[] m)
    {
        if (pts is null) return;
        for (int k = 0; k + 1 < pts.Count; k += 2)
        {
            var q = StoredBodies.Apply(m, new Vec3(Json.Number(pts[k]) ?? 0, Json.Number(pts[k + 1]) ?? 0, 0));
            pts[k] = Math.Round(q.X, 4); pts[k + 1] = Math.Round(q.Y, 4);
        }
    }
}
