using Zensaren.Geometry;

namespace Zensaren.RoofPanels;

// =====================================================================
//  The roof's faces.
//
//  Each sloped plane of the roof (neither flat nor vertical) reads as a
//  face with its own frame: x along its eaves, y up the pitch, and a
//  polygon in that frame. Edges are keyed by their shared vertices and
//  classified by the faces that meet along them; valleys trim the faces
//  they bound, and holes (rooflights, dormers) add their own edges.
// =====================================================================

public static class RoofFaces
{
    /// <summary>
    ///   Read the roof's faces and edges from its sloped planes — each a
    ///   facet's boundary ring, in order. Valleys trim the faces either
    ///   side back by <paramref name="valleyGap"/>; a single-face edge
    ///   lying on one of the <paramref name="junctions"/> lines reads as
    ///   a valley, one against a wall or on an abutment as a wall edge.
    ///   <paramref name="planeOf"/> gives each plane's group number, which
    ///   matches the <paramref name="holes"/> to their faces.
    /// </summary>
    public static (List<RoofFace> Faces, List<RoofEdge> Edges) Read(
        IReadOnlyList<IReadOnlyList<Vec3>> planes, double valleyGap,
        IReadOnlyList<(Vec2 A, Vec2 B)>? junctions = null,
        IReadOnlyList<int>? planeOf = null,
        IReadOnlyList<WallFace>? walls = null,
        IReadOnlyList<(Vec2 A, Vec2 B)>? abutments = null,
        double wallLift = 0, IReadOnlyList<RoofHole>? holes = null)
    {
        var faces = new List<RoofFace>();
        // every read vertex, shared as canonical instances so that
        // coincident corners of different planes compare equal
        var verts = new List<Vec3>();
        Vec3 Sv(Vec3 p) {
            // The squared tolerance 4e-12 means points within 2e-6 of each other merge. The first
            // stored match wins, so later corners snap to whichever instance was read first. Edge
            // keys later compare these instances exactly.
            foreach (var v in verts) if (Vec3.DistanceSquared(v, p) < 4e-12) return v;
            verts.Add(p); return p;
        }

        foreach (var (p0, planeIdx) in planes.Select((p, i) => (p, i)))
        {
            var pts = Simplify(p0.Select(Sv).ToList());
            if (pts.Count < 3) continue;

            var n = VecMath.NewellNormal(pts);
            if (n.Length < 1e-9) continue;

            n = n.Normalized();
            // The normal is turned upward, and the ring with it, so the slope test, the frame below
            // and the edges' inward sense can rely on n.Z > 0, whichever way the ring winds.
            if (n.Z < 0) { n = -n; pts.Reverse(); }

            // only sloped planes: flat ones and near-vertical ones are skipped
            if (!(n.Z > 0.05 && n.Z < 0.995)) continue;

            // the eaves are the longest of the lowest edges
            var lowest = pts.Min(p => p.Z);
            // The 0.002 tolerance lets slightly uneven eaves still count as the bottom. An edge
            // qualifies only if both its ends are that low.
            var bottom = Pairs(pts).Where(e => Math.Max(e.A.Z, e.B.Z) <= lowest + 0.002).ToList();
            Vec3 e0, x, y;
            if (bottom.Count > 0)
            {
                var eaves = bottom[0];
                foreach (var e in bottom)
                {
                    if ((e.B - e.A).Length > (eaves.B - eaves.A).Length) eaves = e;
                }
                e0 = eaves.A;
                x = (eaves.B - eaves.A).Normalized();
                // The frame is right-handed with y = n × x. With x following the ring's own eave
                // direction, y rises, as the ring winds anticlockwise about n.
                y = Vec3.Cross(n, x);
            }
            else
            {
                // no level edge at the bottom: take the pitch as the
                // steepest direction up the plane, from its lowest point
                var slope = Vec3.UnitZ - n * n.Z;
                y = slope.Normalized();

                // The frame is kept right-handed, as in the eave case, so x = y × n.
                x = Vec3.Cross(y, n);
                // On ties in height, MinBy takes the first lowest point in ring order.
                e0 = pts.MinBy(p => p.Z);
            }
            if (y.Z <= 0) throw new ArgumentException("A roof plane's slope cannot be told.");

            faces.Add(new RoofFace {
                Id = $"A{faces.Count + 1:00}", Plane = planeOf != null && planeIdx < planeOf.Count ? planeOf[planeIdx] : planeIdx,
                Origin = e0, X = x, Y = y, N = n, World = pts,
                Poly = [.. pts.Select(p => {
                    var d = p - e0;
                    return new Vec2(Vec3.Dot(d, x), Vec3.Dot(d, y));
                })],
            });
        }

        // Target starts as a copy of the outline; valley trims only ever shrink Target, never
        // Poly.
        foreach (var r in faces) r.Target = r.Poly.ToList();
        if (faces.Count == 0) return (faces, new());

        // every read vertex, sorted so that the edge keys come out the
        // same whichever plane reads them
        var verts_ = verts.Distinct()
            .OrderBy(v => v.X).ThenBy(v => v.Y).ThenBy(v => v.Z).ToList();

        // each plane edge is split at every vertex lying on it; the
        // pieces are keyed by their ordered endpoints, in first-seen order
        var byEdge = new Dictionary<(Vec3 A, Vec3 B), List<RoofFace>>();
        var emitted = new List<(Vec3 A, Vec3 B)>();
        foreach (var r in faces)
        {
            foreach (var e in Pairs(r.World))
            {
                Vec3 p = e.A;
                var d = e.B - p;
                var den = Vec3.Dot(d, d);

                // the read vertices lying on this edge, with how far along
                // it each falls
                var on = new List<(double T, Vec3 P)>();
                foreach (var q in verts_)
                {
                    var v = q - p;
                    var t = Vec3.Dot(v, d) / den;
                    // The small slack on t keeps the edge's own endpoints, which sit at t = 0 and
                    // 1. Simplify has already dropped near-zero edges, so den is not zero here.
                    if (t < -1e-6 || t > 1 + 1e-6) continue;

                    var perp = v - d * t;
                    // A vertex within 2e-5 of the edge line splits it. That way a plane edge that
                    // meets several shorter edges of its neighbour yields matching pieces.
                    if (perp.Length < 2e-5) on.Add((t, q));
                }

                on.Sort((l, r) => l.T.CompareTo(r.T));
                for (var i = 0; i + 1 < on.Count; i++)
                {
                    Vec3 a = on[i].P, b = on[i + 1].P;

                    // in the same order from either plane
                    var key = Less(a, b) ? (a, b) : (b, a);

                    if (!byEdge.TryGetValue(key, out var planes_))
                    {
                        byEdge[key] = planes_ = new();
                        emitted.Add(key);
                    }
                    planes_.Add(r);
                }
            }
        }

        var rawEdges = new List<RoofEdge>();
        foreach (var e in emitted)
        {
            Vec3 a = e.Item1, b = e.Item2;
            var o = byEdge[e];
            Vec3 d = b - a;

            var len = d.Length;
            var level = Math.Abs(a.Z - b.Z) < 0.002;

            string type;
            // For a lone face the order of checks decides the type: a junction line wins over a
            // wall or abutment, and both win over eave, top edge and verge.
            if (o.Count == 1)
            {
                var r = o[0];
                var inward = InwardHeight(r, a, b);

                if (junctions != null && OnJunction(a.Xy, b.Xy, junctions))
                {
                    type = "valley";
                    // strict is false here, so a valley that crosses the face is cut as a wedge
                    // rather than rejected.
                    TrimValley(r, a, b, valleyGap, false);
                }
                else if (walls != null && AgainstWall(a + Vec3.UnitZ * wallLift, b + Vec3.UnitZ * wallLift, walls)
                    || abutments != null && OnJunction(a.Xy, b.Xy, abutments))
                {
                    type = level ? "wallTop" : "wallSide";
                }
                else if (level && inward > 1e-5)
                {
                    type = "eave";
                    r.Eave += len;
                    // Eave spans are kept as x ranges in the face's own frame, low end first.
                    double ua = r.Uv(a).X, ub = r.Uv(b).X;
                    r.EaveSpans.Add((Math.Min(ua, ub), Math.Max(ua, ub)));
                }
                else if (level)
                {
                    type = "topEdge";
                }
                else
                {
                    type = "verge";
                }
            }
            else if (o.Count == 2)
            {
                var r = o[0];
                var vr = InwardHeight(r, a, b);

                var s = InwardHeight(o[1], a, b);
                // A negative product means one face climbs away from the edge and the other drops.
                // The -1e-9 margin keeps level-ish cases out of the break branch.
                if (vr * s < -1e-9)
                {
                    // the planes rise in opposite senses across the edge:
                    // a break, concave or convex by their pitches
                    RoofFace up, down;
                    if (vr < 0) { up = o[1]; down = r; }
                    else { up = r; down = o[1]; }

                    // When the plane climbing away is the shallower one (smaller n.Z), the break
                    // is concave; otherwise it is convex.
                    type = up.N.Z < down.N.Z ? "concaveBreak" : "convexBreak";
                }
                else
                {
                    // the farthest point of one plane from the other's
                    // plane tells on which side it lies: above means a
                    // valley, below a ridge when level, else a hip
                    var far = r.World.MaxBy(v => Math.Abs(Vec3.Dot(v - a, o[1].N)));
                    // far is the first point with the largest distance from the other plane. If
                    // that distance is zero, the dot is not positive, so the edge reads as a ridge
                    // or hip.
                    type = Vec3.Dot(far - a, o[1].N) > 0 ? "valley" : (level ? "ridge" : "hip");
                }

                if (type == "valley")
                {
                    // Both faces are trimmed in strict mode, so a shared valley that cuts through
                    // either face throws instead of being wedged.
                    foreach (var f in o) TrimValley(f, a, b, valleyGap, true);
                }
            }
            else throw new ArgumentException("More than two roof planes share an edge.");

            // Plane edges carry no hole id; only hole ring edges do.
            rawEdges.Add(new RoofEdge(type, [.. o.Select(r => r.Id)], a, b, null));
        }

        // holes: each is added to the face that holds it, with edges of
        // its own around it
        if (holes != null)
        {
            foreach (var h in holes) AddHole(faces, rawEdges, h);
        }

        return (faces, rawEdges);
    }

    // add an opening to the face of its plane that holds its centre, and
    // its ring's edges to the raw edges
    private static void AddHole(List<RoofFace> faces, List<RoofEdge> edges, RoofHole h)
    {
        if (h.Ring.Count < 3) return;

        // The centre is the plain average of the ring's points, so for a very irregular ring it
        // may fall outside the ring itself.
        var centre = new Vec3(
            h.Ring.Average(p => p.X), h.Ring.Average(p => p.Y), h.Ring.Average(p => p.Z));
        // The first face of the same group containing that centre takes the hole. If none does,
        // the hole is dropped silently.
        var face = faces.FirstOrDefault(f =>
            f.Plane == h.Plane &&
            Polygon2.Contains(f.Poly.ToList(), f.Uv(centre)));
        if (face == null) return;

        List<Vec2> One(IEnumerable<Vec3> pts)
        {
            var q = pts.Select(face.Uv).ToList();
            // Rings are turned to positive signed area, so every outline and region winds the same
            // way in face coordinates.
            if (Polygon2.SignedArea(q) < 0) q.Reverse();

            return q;
        }

        var hole = new FaceHole(h, One(h.Ring), h.Regions.Select(One).ToList());
        face.Holes.Add(hole);

        var foot = hole.MinV;
        for (var i = 0; i < h.Ring.Count; i++)
        {
            Vec3 a = h.Ring[i], b = h.Ring[(i + 1) % h.Ring.Count];
            if ((b - a).Length < 1e-6) continue;

            var pa = face.Uv(a); var pb = face.Uv(b);
            var level = Math.Abs(pa.Y - pb.Y) < 0.002;
            // A level edge at the hole's lowest v, within 0.002, counts as its foot. Any other
            // level edge counts as a top.
            var atFoot = level && Math.Abs((pa.Y + pb.Y) / 2 - foot) < 0.002;
            var upright = Math.Abs(pa.X - pb.X) < 0.002;
            var type = h.Kind switch {
                "window" => level ? (atFoot ? "windowBottom" : "windowTop") : "windowSide",
                "dormer" => atFoot ? "wallTop" : (upright ? "wallSide" : (level ? "concaveBreak" : "valley")),
                "under" => level ? "wallTop" : "wallSide",
                _ => "valley",
            };

            edges.Add(new RoofEdge(type, [face.Id], a, b, h.Id));
        }
    }

    /// <summary>does the segment a→b lie against one of the walls, within its span and below its top</summary>
    public static bool AgainstWall(Vec3 a, Vec3 b, IReadOnlyList<WallFace> walls)
    {
        foreach (var w in walls)
        {
            var ta = a - w.Origin; var tb = b - w.Origin;
            var da = Vec3.Dot(ta, w.Tangent); var db_ = Vec3.Dot(tb, w.Tangent);
            var off = Math.Max(Math.Abs(Vec3.Dot(ta, w.Normal)), Math.Abs(Vec3.Dot(tb, w.Normal)));

            if (off > 0.035) continue;
            // A wall matches only if the segment lies within 0.035 of the wall's plane and within
            // its span, give or take 0.05.
            if (Math.Min(da, db_) < w.Lo - 0.05 || Math.Max(da, db_) > w.Hi + 0.05) continue;

            var z = Math.Min(a.Z, b.Z);
            // The segment must not start more than 0.025 below the wall's base, and its top must
            // stay 0.06 short of the wall's top.
            if (z < w.Z0 - 0.025 || Math.Max(a.Z, b.Z) >= w.Z1 - 0.06) continue;

            return true;
        }
        return false;
    }

    // trim a face back from a valley line by the gap
    private static void TrimValley(RoofFace r, Vec3 a, Vec3 b, double gap, bool strict)
    {
        var first = r.Uv(a); var second = r.Uv(b);
        var edge = second - first;

        var left = new Vec2(-edge.Y, edge.X) * (1 / edge.Length);
        var c = new Vec2(r.Poly.Average(v => v.X), r.Poly.Average(v => v.Y));
        // left is set to point into the face, taken toward its vertex centroid.
        if (Vec2.Dot(c - first, left) < 0) left = -left;

        // the whole face lies on one side of the valley line: clip the
        // target back from that line by the gap
        if (r.Poly.Min(v => Vec2.Dot(v - first, left)) >= -1e-5)
        {
            // Target is clipped to the side at least gap beyond the valley line on the face's
            // side.
            r.Target = Clip.Trim(r.Target, left, Vec2.Dot(first, left) + gap);
            return;
        }
        if (strict) throw new ArgumentException("A valley crosses a roof plane where the layout cannot follow it.");

        // otherwise cut a wedge of the gap's width along the line, on the
        // side of the face, and keep the largest piece left
        var mid = (first + second) * 0.5;
        // For a face that straddles the line, left is re-aimed using a tiny probe next to the
        // edge's midpoint.
        if (!Polygon2.Contains(r.Poly, mid + left * 0.0001)) left = -left;
        var back = edge * (1 / edge.Length) * gap;

        // The wedge overshoots both ends by gap, so no sliver is left at the valley's ends.
        var wedge = new[] { first - back, second + back, second + back + left * gap, first - back + left * gap };
        var rest = PlanTrim.Difference(r.Target, [wedge]).Item1;

        // Of the pieces left, the largest by area is kept. If nothing is left, Target stays as it
        // was.
        if (rest.Count > 0) r.Target = rest.MaxBy(Clip.Area)!;
    }

    // does this segment lie along one of these footprint lines
    private static bool OnJunction(Vec2 a, Vec2 b, IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        var mid = (a + b) * 0.5; var d = b - a;
        if (d.Length < 1e-6) return false;

        foreach (var (lineA, lineB) in lines)
        {
            var lo = lineA; var le = lineB - lineA; var ll = le.Length;
            if (ll < 1e-6) continue;

            var ld = le * (1 / ll);
            // The segment must be parallel to the line within a sine of 1e-3.
            if (Math.Abs(Vec2.Cross(ld, d.Normalized())) > 1e-3) continue;
            // Its midpoint must lie within 2e-4 of the line.
            if (Math.Abs(Vec2.Cross(ld, mid - lo)) > 2e-4) continue;

            var t = Vec2.Dot(mid - lo, ld);
            // The midpoint must fall strictly inside the line, 1e-4 from either end.
            if (t > 1e-4 && t < ll - 1e-4) return true;
        }
        return false;
    }

    private static IEnumerable<(Vec3 A, Vec3 B)> Pairs(IReadOnlyList<Vec3> p)
    {
        for (int i = 0; i < p.Count; i++) yield return (p[i], p[(i + 1) % p.Count]);
    }

    private static bool Less(Vec3 a, Vec3 b)
        => a.X != b.X ? a.X < b.X : (a.Y != b.Y ? a.Y < b.Y : a.Z < b.Z);

    // drop near-repeats and straight midpoints so the planes read cleanly
    private static List<Vec3> Simplify(List<Vec3> pts)
    {
        var cleanly = new List<Vec3>();
        foreach (var p in pts)
        {
            if (cleanly.Count == 0 || (cleanly[^1] - p).Length > 1e-8) cleanly.Add(p);
        }
        // A ring given closed, with its first point repeated at the end, loses that repeat.
        if (cleanly.Count > 1 && (cleanly[0] - cleanly[^1]).Length <= 1e-8) cleanly.RemoveAt(cleanly.Count - 1);
        if (cleanly.Count > 3)
        {
            var any = true;
            while (any && cleanly.Count > 3)
            {
                any = false;
                for (int i = 0; i < cleanly.Count; i++)
                {
                    var pp = cleanly[(i - 1 + cleanly.Count) % cleanly.Count];
                    var c = cleanly[i];
                    var nn = cleanly[(i + 1) % cleanly.Count];
                    
                    var cross = Vec3.Cross(c - pp, nn - pp);
                    // Collinear points are dropped one at a time and the scan restarts, stopping
                    // at three points so a triangle always survives.
                    if (cross.Length < 1e-5) { cleanly.RemoveAt(i); any = true; break; }
                }
            }
        }
        return cleanly;
    }

    // how steeply the face rises inward from the edge a→b, per unit of
    // edge length: positive where the face climbs away from the edge
    public static double InwardHeight(RoofFace r, Vec3 a, Vec3 b)
    {
        // the perpendicular to the edge within the face's plane
        var dir = b - a;
        var inward = Vec3.Cross(r.N, dir);

        // an edge along one of the face's own boundary edges takes its
        // sense from that boundary edge's direction
        for (var i = 0; i < r.World.Count; i++)
        {
            Vec3 p = r.World[i], q = r.World[(i + 1) % r.World.Count];

            var edge = q - p;
            // Only boundary edges that both endpoints lie on, within 2e-4, are considered.
            if (Vec3.Cross(edge, a - p).Length >= 2e-4 || Vec3.Cross(edge, b - p).Length >= 2e-4) continue;

            var mid = (a + b) * 0.5 - p;
            var t = Vec3.Dot(mid, edge) / Vec3.Dot(edge, edge);
            // The sign follows whether a→b runs with or against the ring's edge. The result is the
            // rise per unit length, for example inward.Z = 2 over a length of 4 gives 0.5.
            if (t > -1e-5 && t < 1 + 1e-5) return inward.Z * Math.Sign(Vec3.Dot(dir, edge)) / dir.Length;
        }

        // otherwise the sense is that of the face's point farthest from
        // the edge along the perpendicular
        var farthest = r.World.Select(p => Vec3.Dot(p - a, inward)).MaxBy(v => Math.Abs(v));

        return inward.Z * Math.Sign(farthest) / dir.Length;
    }
}
