using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The modelling surface a sketch stands on. A sketch lives ON one view: its closed 2D
/// shape is drawn with the CAD layer on that view, and the view's closed outlines give the
/// extrusion profile and its enclosed openings. The working plane comes from kit
/// <c>Views.PlaneOf</c>, tagged with the storey that hosts the view.
/// </summary>
public static class Sketches
{
    /// <summary>The Studio per-mode working plane for the view — resolution lives in kit
    /// <c>Views.PlaneOf</c>. Here we add only the hosting storey: a plan view's own
    /// <c>storeyId</c>, otherwise the highest storey at or below the plane origin (or the
    /// first storey when none is).</summary>
    public static SketchPlane PlaneOf(IModelView m, Entity view, IServices services = null, double? atX = null)
    {
        WorkPlane p = Views.PlaneOf(m, services, view, atX);
        // When the kit resolves no plane, there is no sketch plane either.
        if (p == null) return null;
        // Plan views, and views with no kind, take the storey from their own storeyId, which may
        // resolve to null. Other views take the last storey whose elevation is at or below the
        // plane origin, within Eps. For example, storeys at 0, 3 and 6 with origin Z 4.5 give the
        // storey at 3. When no storey qualifies, the first storey is used.
        string storey = view.Str("kind") is "" or null or "plan"
            ? m.Get(view.Str("storeyId") ?? "")?.Id
            : (Spatial.Storeys(m).LastOrDefault(s => s.Num("elevation") <= p.Origin.Z + 1e-6) ?? Spatial.Storeys(m).FirstOrDefault())?.Id;
        return new SketchPlane(p.Origin, p.Right, p.Up, p.Normal, storey);
    }

    /// <summary>The midpoint X of a view-plan CAD shape's bounds. None
    /// only for a null shape.</summary>
    public static double? MidX(Shape s)
    {
        if (s == null) return null;
        var (lo, hi) = Geo.Bounds(s);
        return (lo.X + hi.X) / 2;
    }

    /// <summary>A drawn shape's CLOSED vertex ring — the extrusion profile — or <c>null</c>
    /// when it isn't a closed outline (an open/un-drawn path stays an unfinished sketch).
    /// A closed polyline with at least three vertices is returned as is; a CIRCLE comes back
    /// from <c>Geo.Polylines(…, 0)</c> with its last vertex dropped.</summary>
    public static IReadOnlyList<Vec2> Loop(Shape s)
    {
        switch (s)
        {
            // Three is the smallest vertex count that can enclose an area.
            case Polyline p when p.Closed && p.Pts.Count >= 3: return p.Pts;
            // The circle's polyline repeats its first point at the end, so the last vertex is
            // dropped to leave an open vertex ring.
            case Circle c: return Geo.Polylines(c, 0)[0].SkipLast(1).ToList();
            default: return null;
        }
    }

    /// <summary>The view's CLOSED draft outlines (member ids, vertex ring) — the SINGLE source
    /// BOTH the extrusion profile (<see cref="OutlineOf"/>) and the enclosed-opening pass
    /// (<see cref="HoleOutlines"/>) read. A shape that is itself closed (closed polyline or a
    /// drawn CIRCLE) is one outline; otherwise open Line/Arc/Polyline shapes are JOINED into
    /// closed loops (kit <c>Joins.Chains</c>, tolerance 1e-6), so a rectangle traced as four
    /// separate bars meeting end-to-end still reads enclosed. Drafts with role <c>draft</c>
    /// or a hatch are skipped.</summary>
    public static List<Outline> Closed(IModelView m, string viewId)
    {
        var closedOutlines = new List<Outline>();
        var open = new List<(string Id, List<Vec2> Pts)>();
        foreach (Entity d in Drafts.On(m, viewId))
        {
            if (d.Str("role") == "draft" || d.Attrs["hatch"] != null) continue; // skip drawing ACCENTS
            Shape s = Drafts.ShapeOf(d);
            var closed = Loop(s);
            if (closed != null) closedOutlines.Add(new Outline([d.Id], closed)); // already a closed ring
            else if (s is Line or Arc || (s is Polyline { Closed: false }))
                open.Add((d.Id, Geo.Polylines(s, 0)[0])); // be jointable
        }
        // Joining needs at least two open pieces, so a single loose line or arc never forms an
        // outline here.
        if (open.Count < 2) return closedOutlines; // nothing to join
        foreach (var ch in Zensaren.Drafting.Cad.Joins.Chains(open.Select(x => (IReadOnlyList<Vec2>)x.Pts).ToList(), 1e-06))
        {
            if (!ch.Closed) continue; // an OPEN run isn't an outline
            var ring = ch.Pts.ToList();
            // A closed chain may repeat its start point at the end; that duplicate is removed so
            // the ring holds each vertex once. A ring that falls below three vertices afterwards
            // is discarded.
            if (ring.Count > 1 && (ring[^1] - ring[0]).Length < 1e-06) ring.RemoveAt(ring.Count - 1);
            if (ring.Count >= 3) closedOutlines.Add(new Outline(ch.Members.Select(i => open[i].Id).ToList(), ring));
        }
        return closedOutlines;
    }

    /// <summary>The draft's extrusion-profile outline: its own closed shape when it has one,
    /// otherwise the first closed outline on its view (see <see cref="Closed"/>) that the
    /// draft is a member of, or <c>null</c>.</summary>
    public static Outline OutlineOf(IModelView m, Entity draft)
    {
        var own = Loop(Drafts.ShapeOf(draft));
        if (own != null) return new Outline([draft.Id], own);
        var closed = Closed(m, draft.Str("viewId") ?? "");
        // A draft with no closed shape of its own takes the first joined outline it belongs to,
        // which keeps the drawn loop and the profile tied to the same shape.
        return closed.FirstOrDefault(x => x.Ids.Contains(draft.Id)); // draw & profile key off the SAME tracing shape
    }

    /// <summary>A profile's enclosed openings as (first member id, vertex ring) — the same
    /// outlines <see cref="HoleOutlines"/> finds.</summary>
    public static List<(string Id, IReadOnlyList<Vec2> Loop)> Holes(IModelView m, Entity profile, IReadOnlyCollection<string> profiles)
        => HoleOutlines(m, profile, profiles).Select(h => (h.Ids[0], h.Loop)).ToList();

    /// <summary>The closed outlines on the profile's view that lie inside the profile's own
    /// outline and are not themselves one of the given profiles. An outline that lies inside
    /// a larger candidate is left out, so only the outermost enclosed rings are returned.
    /// Empty when the profile has no closed outline.</summary>
    public static List<Outline> HoleOutlines(IModelView m, Entity profile, IReadOnlyCollection<string> profiles)
    {
        var outlines = Closed(m, profile.Str("viewId") ?? "");
        var outer = outlines.FirstOrDefault(x => x.Ids.Contains(profile.Id)); // host-domain sketch ⇒ adopt its ENCLOSED children
        // When the profile has no closed outline there are no openings.
        if (outer == null) return [];
        // A candidate must lie wholly inside the outer outline, tested vertex by vertex. Any
        // outline sharing a member with the given profiles is excluded, so another profile is
        // never made into an opening.
        var candidates = outlines.Where(x => x != outer
            && !x.Ids.Any(profiles.Contains)
            && x.Loop.All(p => Polygon2.Contains(outer.Loop, p))).ToList();
        // Keeps only the outermost holes: a candidate is dropped when a strictly larger candidate
        // contains all its vertices. Two rings of equal area never drop each other, so duplicates
        // both stay.
        return candidates.Where(c => !candidates.Any(o => o != c
            && Math.Abs(Polygon2.SignedArea(o.Loop)) > Math.Abs(Polygon2.SignedArea(c.Loop)) // strictly LARGER encloser
            && c.Loop.All(p => Polygon2.Contains(o.Loop, p)))).ToList();                     // …that encloses it
    }

    /// <summary>One drawn closed outline: every member entity id plus its vertex ring.</summary>
    public sealed record Outline(IReadOnlyList<string> Ids, IReadOnlyList<Vec2> Loop);
}
