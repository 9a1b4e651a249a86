using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>The retaining wall's pieces joined into one body, cut at its
/// joints and shaped ends, and, where asked for, split into parts.</summary>
public static partial class BatteredWalls
{
    /// <summary>Whether the wall is to come back as an assembly of parts.</summary>
    public static bool AsAssembly(Entity e) => e.Str("ifcMapping") == "assembly";

    /// <summary>Which part a leg is, and its name.</summary>
    public static (string Key, string Name) PartOf(Leg g, int count) =>
        ($"leg:{g.Index}", g.Name ?? (count >= 3 && (g.Index == 0 || g.Index == count - 1) ? "Wing"
            : count >= 3 ? "Face wall" : $"Segment {g.Index + 1}"));

    /// <summary>The whole wall: its pieces joined and cut, with any note on what
    /// could not be done.</summary>
    public static Built Build(Entity e, IModelView m, ISolidBooleans? booleans)
    {
        (List<Leg> legs, List<Corner> corners, List<string> notes) = Resolve(m, e);
        Pieces o = Make(legs, corners);
        // The wall is cut at its joints, at its shaped free ends and where a
        // tunnel portal opens in it.
        List<Solid> made = [.. o.Stem, .. o.Footing];
        CorridorSpec spec = CorridorSpec.Of(e);
        // Each joint cutter is a box its joint width wide, reaching a metre past every side of the
        // leg's profile, key included.
        List<Solid> cutters = [.. JointPlaces(e, legs).Select(j => Loft(j.Leg, [j.S - spec.JointWidth / 2, j.S + spec.JointWidth / 2],
            _ => Box(j.Leg.Fa - 1, j.Leg.Fb + 1, (j.Leg.KeyA is not null ? j.Leg.KeyBottom : j.Leg.Bottom) - 1,
                Math.Max(j.Leg.Z0, j.Leg.Z1) + 1))).OfType<Solid>()];
        cutters.AddRange(EndCutters(legs));
        cutters.AddRange(Tunnels.PortalCutters(m, e));
        Solid? body = null;
        if (booleans is not null)
            try { body = booleans.UnionLess(made, cutters, "retaining"); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // When the cut fails, the pieces are still joined without the joints and ends, and
                // a note says so.
                try { body = booleans.Union(made, "retaining"); notes.Add($"The joints and the ends could not be cut: {ex.Message}"); }
                catch (Exception ex2) when (ex2 is InvalidOperationException or ArgumentException)
                { notes.Add($"The wall's pieces could not be joined: {ex2.Message}"); }
            }
        else
        {
            notes.Add("The wall's pieces are laid side by side: this build has no booleans to join them.");
            if (legs.Any(g => g.Shaped(false) || g.Shaped(true)))
                notes.Add("The wall's free ends are left square: this build has no booleans to cut them.");
        }
        // Without a union the pieces are combined as they stand.
        body ??= made.Count > 0 ? Paths.Combine(made, "retaining") : null;
        var built = new Built { Legs = legs, Corners = corners, Pieces = o, Solid = body, Booleans = booleans, Notes = notes };
        // The body is tied to its built wall, so quantities can find it without building again.
        if (body is not null) Made.AddOrUpdate(body, built);

        // When asked, the wall also comes back one solid per part: the same
        // pieces, cut as the whole is and also by what lies outside the part.
        if (AsAssembly(e) && legs.Count > 1 && booleans is not null)
            try
            {
                foreach ((Leg g, List<Solid> join, Func<Vec3, bool> holds) in Regions(legs, corners))
                {
                    // Each part is the whole body with what lies outside it also cut away.
                    Solid? solid = booleans.UnionLess(made, [.. cutters, .. join], "retaining");
                    if (solid is null || solid.Faces.Length == 0) continue;
                    (string key, string name) = PartOf(g, legs.Count);
                    built.Parts.Add(new Part(g.Index, key, name, solid) { Holds = holds });
                }
                built.Parts.Sort((a, b) => a.Leg.CompareTo(b.Leg));
                foreach (Part p in built.Parts) Made.AddOrUpdate(p.Solid, built);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            // The wall itself is whole above; only the split failed.
            { built.Parts.Clear(); notes.Add($"The wall could not be split into its parts: {ex.Message}"); }
        return built;
    }

    /// <summary>Each part, with the solids that cut away what lies outside it and
    /// the test of whether a point is its own. The last leg is a wing from just
    /// past its start to half-way along the leg before it; with three legs or
    /// more the first leg is a wing likewise. Every other leg holds what the
    /// wings leave, split from a neighbour that is not a wing at their corner's
    /// bisector.</summary>
    static List<(Leg Leg, List<Solid> Cutters, Func<Vec3, bool> Holds)> Regions(
        List<Leg> legs, List<Corner> corners)
    {
        int n = legs.Count;
        double big = legs.Sum(g => g.L) + legs.Max(g => g.Width) * 4 + 50;
        double zLow = legs.Min(g => g.KeyA is not null ? g.KeyBottom : g.Bottom) - 5;
        double zHigh = legs.Max(g => Math.Max(g.Z0, g.Z1)) + 5;
        var regions = new List<(Leg, List<Solid>, Func<Vec3, bool>)>();
        var wings = new List<(Leg Leg, (Vec3 N, double D) Inner, (Vec3 N, double D) Outer)>();
        // A block far larger than the wall, clipped to the given half-spaces.
        Solid? Block(IEnumerable<(Vec3 N, double D)> planes)
        {
            Solid? b = Loft(legs[0], [-big, big], _ => Box(-big, big, zLow, zHigh));
            foreach ((Vec3 q, double d) in planes) b = Clip(b, q, d);
            return b;
        }
        Leg last = legs[^1], beforeLast = legs[^2];
        // The last wing starts just past the last leg's trim and reaches back to half-way along
        // the leg before.
        wings.Add((last, Beyond(last, Math.Min(last.L, last.S0 + JointPast)), Beyond(beforeLast, beforeLast.L / 2)));
        if (n >= 3)
            wings.Add((legs[0], Within(legs[0], Math.Max(0, legs[0].S1 - JointPast)), Within(legs[1], legs[1].L / 2)));
        foreach (var w in wings)
        {
            // The second block starts a metre inside the inner plane so it overlaps the first and
            // leaves no gap.
            List<Solid> cutters = new[] { Block([Flip(w.Inner)]), Block([(w.Inner.N, w.Inner.D + 1), Flip(w.Outer)]) }
                .OfType<Solid>().ToList();
            Func<Vec3, bool> holds = p => Inside(p, w.Inner) && Inside(p, w.Outer);
            regions.Add((w.Leg, cutters, holds));
        }
        List<Solid> wingBlocks = wings.Select(w => Block([w.Inner, w.Outer])).OfType<Solid>().ToList();
        bool InWing(Vec3 p) => wings.Any(w => Inside(p, w.Inner) && Inside(p, w.Outer));
        List<Leg> rest = legs.Where(g => !wings.Any(w => ReferenceEquals(w.Leg, g))).ToList();
        foreach (Leg g in rest)
        {
            var cutters = new List<Solid>(wingBlocks);
            var planes = new List<(Vec3 N, double D)>();
            // A neighbour is split off at the bisector only when it is not a wing itself; a wing's
            // own blocks already cut it away.
            if (g.StartCorner && rest.Contains(legs[g.Index - 1]))
            { Vec3 q = -(legs[g.Index - 1].D3 + g.D3).Normalized(); planes.Add((q, Vec3.Dot(q, g.A.At(0)))); }
            if (g.EndCorner && rest.Contains(legs[g.Index + 1]))
            { Vec3 q = (g.D3 + legs[g.Index + 1].D3).Normalized(); planes.Add((q, Vec3.Dot(q, g.B.At(0)))); }
            foreach (var plane in planes)
                if (Block([Flip(plane)]) is { } x) cutters.Add(x);
            Func<Vec3, bool> holds = p => !InWing(p) && planes.All(h => Inside(p, h));
            regions.Add((g, cutters, holds));
        }
        return regions;
    }

    /// <summary>The half-space past station <paramref name="x"/> of a leg.</summary>
    internal static (Vec3 N, double D) Beyond(Leg g, double x) => (-g.D3, -(Vec3.Dot(g.D3, g.A.At(0)) + x));

    /// <summary>The half-space short of station <paramref name="x"/> of a leg.</summary>
    internal static (Vec3 N, double D) Within(Leg g, double x) => (g.D3, Vec3.Dot(g.D3, g.A.At(0)) + x);

    internal static (Vec3 N, double D) Flip((Vec3 N, double D) h) => (-h.N, -h.D);

    /// <summary>
    /// Points on the plane count as inside, within 1e-9.
    /// </summary>
    internal static bool Inside(Vec3 p, (Vec3 N, double D) h) => Vec3.Dot(h.N, p) <= h.D + 1e-9;

    /// <summary>The built wall of a solid this feature made, whole or a part.</summary>
    public static Built? Of(Solid s) => Made.TryGetValue(s, out Built? b) ? b : null;

    /// <summary>Each joint of the wall's corridor that falls on a leg, as the leg
    /// and the station along it.</summary>
    static List<(Leg Leg, double S)> JointPlaces(Entity e, List<Leg> legs)
    {
        CorridorSpec ss = CorridorSpec.Of(e);
        Chain ch = new(Chain.Clean(RetainingWalls.Path(e), null).Item1, ss.StationStart);
        var at = new List<(Leg Leg, double S)>();
        foreach (double s in Corridors.Joints(ch, ss))
        {
            int i = ch.SegmentAt(s);
            // Joints off every leg are left out.
            if (i >= 0 && i < legs.Count) at.Add((legs[i], s - ch.StationOf(i)));
        }
        return at;
    }
}
