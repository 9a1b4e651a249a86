using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Cut priorities (per scope): after a part is modelled, every active, in-scope cutter has a solid.
/// This applies them — a part overlapping a cutter is cut away by its solid. Geometry only, so it
/// needs the boolean library (manifold) registered as a service; without it, parts pass through as
/// they are and a problem is reported.
/// </summary>
public static class CutPriorities
{
    public static List<GeometryPart> Apply(Entity e, IModelView m, IServices? services, List<GeometryPart> parts, List<string> problems)
    {
        // Empty input is returned as is, before any service lookup.
        if (parts.Count == 0) return parts;
        ICutters? cutters = services?.Get<ICutters>();
        if (cutters is null) return parts;

        // One box covering every part, to ask about cutters with.
        List<(Vec3 Min, Vec3 Max)?> own = parts.Select(p => Measure.Bounds(p.Solid)).ToList();
        List<(Vec3 Min, Vec3 Max)> bounds = [.. own.Where(b => b.HasValue).Select(b => b!.Value)];
        if (bounds.Count == 0) return parts;
        (Vec3 Min, Vec3 Max) first = (
            new Vec3(bounds.Min(b => b.Min.X), bounds.Min(b => b.Min.Y), bounds.Min(b => b.Min.Z)),
            new Vec3(bounds.Max(b => b.Max.X), bounds.Max(b => b.Max.Y), bounds.Max(b => b.Max.Z)));
        // One query for the union box of all parts; each part then filters the returned cutters by
        // its own box.
        IReadOnlyList<Solid> everything = cutters.For(e, m, first);
        if (everything.Count == 0) return parts;

        // Services is non-null here, since a non-null cutters came from it.
        ISolidBooleans? booleans = services!.Get<ISolidBooleans>();
        // The problem is only reported when some cutter applies, so scopes without cutters stay
        // quiet.
        if (booleans is null)
        {
            problems.Add("Cut priorities need the boolean library (manifold), missing here.");
            return parts;
        }

        List<(Vec3 Min, Vec3 Max)?> boxes = everything.Select(Measure.Bounds).ToList();
        List<GeometryPart> result = [];
        for (int i = 0; i < parts.Count; i++)
        {
            GeometryPart part = parts[i];
            // Only the cutters whose box overlaps this part's box.
            if (own[i] is not { } box) { result.Add(part); continue; }
            List<Solid> nearby = [.. everything.Where((_, k) => boxes[k] is var b && b.HasValue && Meets(b.Value, box))];
            if (nearby.Count == 0) { result.Add(part); continue; }
            try
            {
                // Each cutter is pushed slightly proud of the part first, so flush faces cut
                // cleanly instead of leaving slivers.
                Solid? cut = booleans.Difference(part.Solid, [.. nearby.Select(t => Flush.Proud(t, part.Solid, 0.0001, 1e-6))], part.Solid.Tag);
                // A part cut away completely is dropped from the result without a problem.
                if (cut is null) continue;  // gone entirely
                result.Add(part with { Solid = cut, Pieces = CutPieces(part.Pieces, nearby, booleans, (t, s) => Flush.Proud(t, s, 0.0001, 1e-6)) });
            }
            catch (InvalidOperationException ex)
            {
                // On a failed cut the part is kept uncut, so output never loses a part through an
                // error.
                problems.Add($"{part.Name}: could not be cut ({ex.Message}).");
                result.Add(part);
            }
        }
        return result;
    }

    /// <summary>Cut the overlapping cutters out of each piece too, so the pieces keep the same outer
    /// shape the combined part now has. Null when a cut fails or at most one piece is left.</summary>
    public static List<PartPiece>? CutPieces(IReadOnlyList<PartPiece>? pieces, IReadOnlyList<Solid> tools,
        ISolidBooleans booleans, Func<Solid, Solid, Solid>? prepare = null)
    {
        if (pieces is null) return null;
        List<(Vec3 Min, Vec3 Max)?> boxes = tools.Select(Measure.Bounds).ToList();
        List<PartPiece> result = [];
        try
        {
            foreach (PartPiece pc in pieces)
            {
                // Pieces without a measurable box are dropped, not kept.
                if (Measure.Bounds(pc.Solid) is not (Vec3 a0, Vec3 a1)) continue;
                List<Solid> nearby = [.. tools
                    .Where((_, k) => boxes[k] is var b && b.HasValue && Meets(b.Value, (a0, a1)))
                    .Select(t => prepare?.Invoke(t, pc.Solid) ?? t)];
                if (nearby.Count == 0) { result.Add(pc); continue; }
                Solid? cut = booleans.Difference(pc.Solid, nearby, pc.Solid.Tag);
                // Pieces cut to nothing or to no faces are dropped.
                if (cut is not null && cut.Faces.Length > 0) result.Add(pc with { Solid = cut });
            }
        }
        catch (InvalidOperationException) { return null; }
        // A single remaining piece is the part itself, so pieces are only kept when two or more
        // remain.
        return result.Count <= 1 ? null : result;
    }

    /// <summary>
    /// Boxes must overlap by more than 1e-6 on every axis; merely touching boxes do not meet.
    /// </summary>
    private static bool Meets((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b)
        => a.Min.X < b.Max.X - 1e-6 && a.Max.X > b.Min.X + 1e-6
        && a.Min.Y < b.Max.Y - 1e-6 && a.Max.Y > b.Min.Y + 1e-6
        && a.Min.Z < b.Max.Z - 1e-6 && a.Max.Z > b.Min.Z + 1e-6;
}
