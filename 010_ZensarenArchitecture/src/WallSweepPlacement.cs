using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A wall-sweep itself moving with the wall it lives on.</summary>
/// <remarks>
///   The placement carries the middle of the sweep's span; the span is then
///   re-chainaged on whichever wall hosts the moved point, and the side is
///   re-read against the face the sweep's line now stands on. A sweep landing
///   on another wall also moves its void relation and, where needed, its storey.
/// </remarks>
internal sealed class WallSweepPlacement : IHostedPlacement
{
    public bool Handles(IModelView m, Entity e) =>
        e.Class == "ZensarenWallSweep" && WallSweeps.HostOf(m, e) is not null;

    public IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements,
        Placement2D t, bool copy)
    {
        // Chainages are rounded to six places so repeated moves do not pile up floating-point
        // noise.
        double R(double z) => Math.Round(z, 6);
        var made = new List<string>();
        foreach (var data in elements)
        {
            var m = ctx.Model;
            if (m.Get(data.Id) is not { } e) continue;
            if (WallSweeps.HostOf(m, e) is not { } host) continue;

            var track = new List<string>();
            if (WallSweeps.ReachOf(e, host, m, ctx.Services, track) is not { } reach) continue;

            // The along-the-wall displacement comes from the placement's own
            // curve, read at the span's middle rather than its start: where the
            // curve rotates, a vector is not the same everywhere, but the middle
            // point is.
            var s0 = reach.S0;
            var s1 = reach.S1;
            var mid = (s0 + s1) / 2;
            var frame = Openings.FrameOf(m, host, mid);
            var onLine = frame.Start + frame.Dir * mid;
            var onFace = onLine + frame.Left * WallSweeps.FaceY(m, host, WallSweeps.Side(e));
            var moved = t.Point(onLine);

            // Any mirror or turn keeps the sweep on its own wall, because a point moved that way
            // says nothing about which neighbour it should hop to.
            var rotates = t.Mirrored || Math.Abs(t.Turn) > 1e-12;
            var target = !rotates && !HostedOpenings.Inside(m, host, moved)
                ? HostedOpenings.WallAt(m, host, moved) ?? host
                : host;
            var axis = Openings.AlongOf(target, moved);

            var attrs = e.CloneAttrs();
            var height = e.Num("height");
            if (target.Id == host.Id)
            {
                // Staying in place: the span shifts by how far the placement
                // carried it along this same wall, and the chainage lines up
                // with the moved span's new middle.
                var along = axis - mid;
                // A sub-nanometre shift is treated as none and leaves start and end exactly as
                // stored.
                if (Math.Abs(along) > 1e-9)
                {
                    // Both ends are clamped at zero separately, so a span pushed past the wall's
                    // start is shortened rather than kept at its length.
                    attrs["start"] = R(Math.Max(0, s0 + along));
                    attrs["end"] = R(Math.Max(0, s1 + along));
                }
                // Mirrored or turned: relabel the line against the face it
                // now stands on.
                if (rotates)
                    attrs["side"] = WallSweeps.SideOf(host, t.Point(onFace));
            }
            else
            {
                // Moving to the other wall: re-chainage the record around
                // wherever the now-mapped reach's middle sits, keep its
                // extent, and re-read the side against whichever face the
                // line now stands on, in the wall's own frame.
                var half = (s1 - s0) / 2;
                // Only the start is clamped, so a span of 2 centred at 0.4 becomes 0 to 1.4 and is
                // shortened rather than shifted.
                attrs["start"] = R(Math.Max(0, axis - half));
                attrs["end"] = R(axis + half);
                attrs["side"] = WallSweeps.SideOf(target, t.Point(onFace));
                // Measured from the base, the height keeps its level across
                // walls whose bases differ.
                if (!e.Bool("fromTop"))
                    height += WallSweeps.Base(m, host) - WallSweeps.Base(m, target);
            }
            // Applied after any base correction; a top-measured height counts down from the wall's
            // top, so a rise of 0.5 lowers it by 0.5.
            height += e.Bool("fromTop") ? -t.Rise : t.Rise;
            // Height is only written when it really changed, so a plain slide leaves the stored
            // value and its rounding untouched.
            if (Math.Abs(height - e.Num("height")) > 1e-9)
                attrs["height"] = Math.Round(height, 4);

            // A copy, or a sweep landed on another wall, drops its type link
            // and own mark.
            if (copy || target.Id != host.Id)
            {
                attrs.Remove("typeSweep");
                attrs.Remove("own");
            }

            if (copy)
            {
                made.Add(WallSweeps.Make(ctx, target, attrs).Id);
                continue;
            }
            if (target.Id == host.Id)
            {
                // Only an in-place move keeps its own mark; copies and hops have already dropped
                // it.
                WallSweeps.MarkOwn(attrs, e);
                ctx.Replace(e.With(attrs: attrs));
                continue;
            }
            // The record now cuts the other wall: release its type on the old
            // one, lift it off the old one's void and hang it on the new one's,
            // and move it into the new wall's storey where that differs.
            var kind = e.Str("typeSweep");
            if (kind is not null) WallSweepTypes.MarkOff(ctx, host, kind);
            // The void relation is removed before the new one is added, so the sweep never cuts
            // both walls at once.
            ctx.Unrelate("IfcRelVoidsElement", e.Id);
            ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", target.Id, [e.Id]));
            if (Spatial.StoreyOf(m, target.Id) is { } level &&
                Spatial.StoreyOf(m, e.Id)?.Id != level.Id)
                Spatial.Contain(ctx, level.Id, e.Id);
            ctx.Replace(e.With(attrs: attrs));
        }
        return made;
    }
}
