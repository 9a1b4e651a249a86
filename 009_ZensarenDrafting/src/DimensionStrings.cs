using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using static Zensaren.Platform.Args;

namespace Zensaren.Drafting;

/// <summary>
/// Reshapes the dimension entities of one run.
///
/// <list type="bullet">
///   <item><description><see cref="Joined"/> — offer the whole chain as ONE
///     dimension.</description></item>
///   <item><description><see cref="Split"/> — one dimension per adjacent
///     pair of stations.</description></item>
/// </list>
///
/// Both are pure: pieces in, attributes out.
/// </summary>
public static class DimensionStrings
{
    /// <summary>Points are the same iff they coincide to within this
    /// distance.</summary>
    public const double Same = 1e-6;

    /// <summary>Two directions are parallel iff the absolute cross of them
    /// is at most this.</summary>
    const double Parallel = 1e-4;

    /// <summary>
    /// One piece of a run: the entity, its readings, and the offset of each
    /// of those readings — everything composition needs, parsed once.
    /// </summary>
    public sealed record Piece(
        Zensaren.Model.Entity Dim,
        List<(Vec2 P, DimEndRef Ref)> Stations,
        List<string> Texts,
        List<Vec2?> Offsets)
    {
        /// <summary>The same run walked the other way: readings reversed,
        /// and each station keeps the reference IT carried — turning a join
        /// does not change what a point refers to.</summary>
        public Piece Reversed() => this with
        {
            Stations = Stations.AsEnumerable().Reverse().ToList(),
            Texts = this.Texts.AsEnumerable().Reverse().ToList(),
            Offsets = Offsets.AsEnumerable().Reverse().ToList(),
        };
    }

    public static Piece PieceOf(Zensaren.Model.Entity dim)
    {
        var st = Dimensions.Stations(dim);
        return new Piece(dim, st, Dimensions.TextsOf(dim.Attrs, st.Count - 1),
            Dimensions.OffsetsOf(dim.Attrs, st.Count - 1));
    }

    /// <summary>
    /// Append <paramref name="next"/>'s tail after <paramref name="stations"/>
    /// — the one seam of a chain reading. The end reference keeps the one
    /// already there and only falls back to <paramref name="next"/>'s first
    /// reference when it has none.
    /// </summary>
    static void Append(List<(Vec2 P, DimEndRef Ref)> stations, List<string> texts,
        List<Vec2?> offsets, Piece next)
    {
        var end = stations[^1];
        // The seam station keeps its own reference and takes next's first reference only when it
        // has none, so a reference already set on the chain is never overwritten.
        stations[^1] = (end.P, end.Ref ?? next.Stations[0].Ref);
        // next's first station coincides with the current end, so it is skipped; texts and offsets
        // are not, since they count gaps. For example, joining 3 stations with 2 stations gives 4
        // stations and 3 readings.
        stations.AddRange(next.Stations.Skip(1));
        texts.AddRange(next.Texts);
        offsets.AddRange(next.Offsets);
    }

    static bool Near(Vec2 a, Vec2 b, double tol) => (a - b).Length <= tol;

    /// <summary>
    /// One chain out of pieces given in any order and with any orientation,
    /// or <c>null</c> when they do not amount to one.
    /// </summary>
    public static (List<(Vec2 P, DimEndRef Ref)> Stations, List<string> Texts, List<Vec2?> Offsets)?
        Chain(IReadOnlyList<Piece> pieces, double tol = Same)
    {
        if (pieces.Count == 0) return null;
        var stations = pieces[0].Stations.ToList();
        var texts = pieces[0].Texts.ToList();
        var offsets = pieces[0].Offsets.ToList();
        // Each pass of the while loop must absorb exactly one remaining piece or the whole chain
        // fails, so pieces that branch or leave a gap give null rather than a partial chain.
        var rest = pieces.Skip(1).ToList();
        while (rest.Count > 0)
        {
            var hit = false;
            for (var i = 0; i < rest.Count && !hit; i++)
            {
                var p = rest[i];
                Piece? next =
                    Near(p.Stations[0].P, stations[^1].P, tol) ? p
                    : Near(p.Stations[^1].P, stations[^1].P, tol) ? p.Reversed()
                    : null;
                if (next is not null)
                {
                    Append(stations, texts, offsets, next);
                    rest.RemoveAt(i);
                    hit = true;
                    // hit is now true, so this continue also ends the for loop and restarts the
                    // scan over the shortened rest.
                    continue;
                }
                // …or grown at the head.
                var prev =
                    Near(p.Stations[^1].P, stations[0].P, tol) ? p
                    : Near(p.Stations[0].P, stations[0].P, tol) ? p.Reversed()
                    : null;
                if (prev is null) continue;
                // Growing at the head builds a new list starting from prev and appends the current
                // chain to it. This keeps the order of stations, texts and offsets aligned. Only
                // the lists of the wrapped Piece are read by Append, so its Dim does not matter.
                var bigger = prev.Stations.ToList();
                var t2 = prev.Texts.ToList();
                var o2 = prev.Offsets.ToList();
                Append(bigger, t2, o2, new Piece(pieces[0].Dim, stations, texts, offsets));
                stations = bigger;
                offsets = o2;
                texts = t2;
                rest.RemoveAt(i);
                hit = true;
            }
            if (!hit) return null;
        }
        return (stations, texts, offsets);
    }

    static Vec2? Along(Piece p) => Dimensions.Along(
        p.Dim.Attrs, p.Stations[0].P, p.Stations[^1].P);

    static Vec2 P(JsonNode n) => PointOf(n);

    /// <summary>
    /// The whole chain as ONE dimension.
    /// <c>null</c> when the run is not joinable: pieces of another view,
    /// pieces that do not fit together, or that lie off the line the first
    /// piece claims.
    /// </summary>
    public static JsonObject? Joined(IReadOnlyList<Piece> pieces, double tol = Same)
    {
        // The first piece fixes the direction every other piece is tested against; without one,
        // nothing can be joined.
        if (pieces.Count == 0 || Along(pieces[0]) is not { } along) return null;
        var dim = pieces[0].Dim;
        var perp = along.Perp;
        var at = P(dim.Attrs["at"]);
        foreach (var p in pieces)
        {
            if (p.Dim.Str("viewId") != dim.Str("viewId")) return null;
            if (Along(p) is not { } a || Math.Abs(Vec2.Cross(along, a)) > Parallel) return null;
            // A dim may carry its OWN line — joining runs where only some do
            // would mix the lines of two dims.
            if ((p.Dim.Attrs["dir"] is JsonArray) != (dim.Attrs["dir"] is JsonArray)) return null;
            // The anchor of each piece may drift along the line but not across it. Its
            // perpendicular distance from the first anchor must stay within the larger of Parallel
            // and tol.
            if (Math.Abs(Vec2.Dot(P(p.Dim.Attrs["at"]) - at, perp)) >
                Math.Max(Parallel, tol)) return null;
        }
        if (Chain(pieces, tol) is not { } chain) return null;
        var (stations, texts, offsets) = chain;
        var j = dim.CloneAttrs();
        Dimensions.Write(j, stations, texts);
        Dimensions.WriteOffsets(j, offsets);
        // dir is written only when the joined stations alone would yield a line that is not
        // parallel to the run's direction. Otherwise the derived line is left as it is.
        if (j["dir"] is not JsonArray && Dimensions.Along(j,
                stations[0].P, stations[^1].P) is { } end &&
            Math.Abs(Vec2.Cross(along, end)) > Parallel)
        {
            j["dir"] = new JsonArray(along.X, along.Y);
        }
        return j;
    }

    /// <summary>
    /// Respell the linear dimensions of the given entities.
    ///
    /// The dimensions of one chain are cut into runs of touching pieces; a
    /// whole run is replaced by ONE anchor — the joined dim, or the split
    /// form when it will not join — and every other piece of it drops out.
    /// <paramref name="relations"/> follow the drop — a related set that
    /// empties leaves with its relating entity.
    /// </summary>
    public static (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        if (!entities.Any(IsReshapeable))
            return (entities, relations);
        // The dimensions of each chain, in chain order.
        var groups = entities.Where(e => IsReshapeable(e) && e.Str("chain") is not null)
            .GroupBy(e => e.Str("chain")!)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Num("chainIx")).ToList());
        var gone = new HashSet<string>();
        var replace = new Dictionary<string, Entity>();
        foreach (var (_, mark) in groups)
        {
            var runs = new List<List<Piece>>();
            foreach (var e in mark)
            {
                var piece = PieceOf(e);
                // A piece continues the current run only when its first station meets the last
                // station of the run's last piece. Any gap starts a new run.
                if (runs.Count > 0 && Near(runs[^1][^1].Stations[^1].P, piece.Stations[0].P, Same))
                {
                    runs[^1].Add(piece);
                    continue;
                }
                runs.Add([piece]);
            }
            foreach (var run in runs)
            {
                // When the run will not join, the split form is used, so every run still yields
                // exactly one anchor.
                var dim = Joined(run) ?? Fallback(run);
                // The anchor keeps the identity of the run's first dim; the rest of the run is
                // dropped.
                replace[run[0].Dim.Id] = run[0].Dim.With(null, dim, null);
                foreach (var p in run.Skip(1)) gone.Add(p.Dim.Id);
            }
        }
        var outEnts = new List<Entity>(entities.Count);
        foreach (var e in entities)
        {
            if (gone.Contains(e.Id)) continue;
            if (replace.TryGetValue(e.Id, out var j)) { outEnts.Add(j); continue; }
            // Every other linear dimension is rewritten to the same storage.
            if (IsReshapeable(e))
            {
                var p = PieceOf(e);
                var ps = e.CloneAttrs();
                Dimensions.Write(ps, p.Stations, p.Texts);
                outEnts.Add(e.With(null, ps, null));
            }
            else outEnts.Add(e);
        }
        // With nothing dropped, the relations are returned untouched.
        if (gone.Count == 0) return (outEnts, relations);
        var outRels = new List<Relation>();
        foreach (var r in relations)
        {
            // A relation whose relating entity was dropped goes with it.
            if (gone.Contains(r.Relating)) continue;
            var related = r.Related.Where(x => !gone.Contains(x)).ToList();
            if (related.Count == 0) continue;
            // The original relation object is kept when none of its related ids was removed.
            outRels.Add(related.Count == r.Related.Count ? r : r with { Related = related });
        }
        return (outEnts, outRels);
    }

    /// <summary>
    /// What cannot be said joined is still said split: the pieces in order,
    /// each keeping its own readings, sharing one along.
    /// </summary>
    static JsonObject Fallback(List<Piece> run)
    {
        // Pieces are appended in run order without reorientation. The run was built from
        // end-to-start contact, so no reversal is needed.
        var stations = run[0].Stations.ToList();
        var texts = run[0].Texts.ToList();
        var offsets = run[0].Offsets.ToList();
        foreach (var p in run.Skip(1)) Append(stations, texts, offsets, p);
        var b = run[0].Dim.CloneAttrs();
        Dimensions.Write(b, stations, texts);
        Dimensions.WriteOffsets(b, offsets);
        // dir is pinned only when the dim has none and the first piece yields a direction.
        if (b["dir"] is not JsonArray && Along(run[0]) is { } along)
            b["dir"] = new JsonArray(along.X, along.Y);
        return b;
    }

    /// <summary>
    /// One new dim per adjacent pair of stations, each keeping its own
    /// stations, reading and offset.
    /// </summary>
    public static List<JsonObject> Split(Entity dim)
    {
        var p = PieceOf(dim);
        var along = Along(p);
        var parts = new List<JsonObject>();
        // n stations give n-1 parts, so a dim with fewer than two stations gives an empty list.
        for (var i = 0; i + 1 < p.Stations.Count; i++)
        {
            var b = dim.CloneAttrs();
            // Text values from the whole dim are removed before writing, so each part carries only
            // its own reading.
            b.Remove("texts");
            b.Remove("text");
            Dimensions.Write(b, [p.Stations[i], p.Stations[i + 1]], [p.Texts[i]]);
            Dimensions.WriteOffsets(b, [p.Offsets[i]]);
            // A part whose own line would leave the run's line is pinned to
            // the run's direction.
            if (b["dir"] is not JsonArray && along is { } a)
            {
                var d2 = Dimensions.Along(b, p.Stations[i].P, p.Stations[i + 1].P);
                if (d2 is { } da && Math.Abs(Vec2.Cross(a, da)) > Parallel)
                    b["dir"] = new JsonArray(a.X, a.Y);
            }
            parts.Add(b);
        }
        return parts;
    }

    /// <summary>
    /// Dims with a pts array count only when they also carry a chain key.
    /// </summary>
    internal static bool IsReshapeable(Entity e) =>
        Dimensions.IsLinear(e) && (e.Attrs["pts"] is not JsonArray || e.Attrs["chain"] != null);
}
