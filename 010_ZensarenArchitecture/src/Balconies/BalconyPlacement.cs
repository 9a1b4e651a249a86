namespace Zensaren.Architecture.Balconies;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Moving a balcony reprojects its position onto the host wall's own geometry instead of
/// carrying the stored run along with it.
/// </summary>
internal sealed class BalconyPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class == BalconyModule.Class;

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        Placement.Own(ctx, e, t, moving);
        // The entity is fetched again so Settle sees the position Own just wrote, not the stale
        // argument.
        Settle(ctx, ctx.Model.Get(e.Id), moving);
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        string id = Placement.DeepCopy(ctx, e, t);
        Entity b = ctx.Model.Get(id);
        // A copy with no placement has nothing settled to it; one that moved settles like any move.
        if (t.Point(new Vec2(0, 0)).Length >= 1e-9 ||
            (t.Point(new Vec2(1, 0)) - new Vec2(1, 0)).Length >= 1e-9 || t.Mirrored == true)
        {
            var attrs = b.CloneAttrs();
            attrs.Remove("balconyId");      // the copies are a new element, settled afresh
            // An empty moving set means the host never counts as moving, so the copy is always
            // reprojected against it.
            Settle(ctx, b.With(attrs: attrs), new HashSet<string>());
        }
        return id;
    }

    // -------------------------------------------------------------------------------- the host

    /// <summary>
    /// A balcony that moved without its host wall has its run reprojected onto the wall; one
    /// that was moved off the wall loses its host.
    /// </summary>
    private static void Settle(ICommandContext ctx, Entity b, IReadOnlySet<string> moving)
    {
        var model = ctx.Model;
        Entity? host = model.Get(b.Str("wallId") ?? "");
        if (host != null && host.Class == "IfcWall" && !moving.Contains(host.Id) &&
            Args.TryPoint(b.Attrs["at"]) is { } p)
        {
            var attrs = b.CloneAttrs();
            double along = Openings.AlongOf(host, p);
            Openings.WallFrame f = Openings.FrameOf(model, host, along);
            // Across is the perpendicular distance from the point to the wall's reference line at
            // that along position.
            double across = Math.Abs(Vec2.Dot(p - (f.Start + f.Dir * along), f.Left));
            // Along may overshoot either end by 1e-6; across may exceed the larger wall half-depth
            // by 0.5 before the balcony counts as moved off.
            if (along >= -1e-6 && along <= PathCurve.Of(host).Length + 1e-6 &&
                across <= Math.Max(Math.Abs(f.YMin), Math.Abs(f.YMax)) + 0.5)
            {
                // Rounding to four decimals keeps repeated moves from accumulating float noise in
                // the stored run.
                attrs["along"] = Math.Round(along, 4);
            }
            else
            {
                // Off the wall, both the host and its run are dropped together so no orphan along
                // remains.
                attrs.Remove("wallId");
                attrs.Remove("along");
            }
            b = b.With(attrs: attrs);
        }
        BalconyModule.Settle(ctx, b);
    }
}

/// <summary>Re-settles the balconies whose host wall moved without them.</summary>
internal sealed class BalconyFollowers : ITransformFollowers
{
    public object? Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected) => null;

    public void After(ICommandContext ctx, object? state, Placement2D t, Placement2D plan,
                      IReadOnlySet<string> moving, IReadOnlySet<string> selected,
                      IReadOnlyDictionary<string, string> copies)
    {
        // ToList snapshots the query because Settle changes the model while iterating.
        foreach (Entity b in ctx.Model.OfClass(BalconyModule.Class)
                                   .Where(b => !moving.Contains(b.Id) &&
                                               b.Str("wallId") is { } h && moving.Contains(h))
                                   .ToList())
        {
            BalconyModule.Settle(ctx, b);
        }
    }
}

/// <summary>
/// After a storey copy, drops the derived geometry of balconies that weren't copied and settles
/// the copied balconies.
/// </summary>
internal sealed class BalconyCopies : IStoreyCopy
{
    public void Copied(ICommandContext ctx, StoreyCopyStep step)
    {
        var model = ctx.Model;
        // The new ids of this copy step decide which balcony references still have their balcony.
        var fresh = step.Map.Values.ToHashSet();

        // Derived openings and walls that name a balcony which didn't come along go.
        foreach ((string _, string ne) in step.Map)
        {
            Entity? e = model.Get(ne);
            if (e == null || e.Str("balconyId") is not { } bid ||
                fresh.Contains(bid) || e.Class is not ("IfcOpeningElement" or "IfcWall"))
            {
                continue;
            }
            // Derived items are removed only when bid names an existing balcony; other balconyId
            // values are left alone.
            if (model.Get(bid)?.Class == BalconyModule.Class) ctx.Remove(e.Id);
        }

        // The copied balconies settle against the copied storey's walls.
        foreach ((string _, string ne) in step.Map)
        {
            Entity? e = model.Get(ne);
            if (e?.Class == BalconyModule.Class) BalconyModule.Settle(ctx, e);
        }
    }
}
