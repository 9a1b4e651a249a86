using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>Joinery line-work: plan, elevation, section and dressing symbols.</summary>
public static class JoinerySymbols
{
    static JStroke Rect(double x0, double y0, double x1, double y1, string w, bool dashed = false) =>
        new([new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1)], w, true, dashed);

    static JStroke Line(Vec2 a, Vec2 b, string w, bool dashed = false) => new([a, b], w, false, dashed);

    static JStroke Arc(Vec2 c, double r, double from, double to, string w, bool dashed = false) =>
        new(Chords.Arc(c, r, from, to - from), w, false, dashed);

    // An arrow: the shaft and a small head at its end.
    static List<JStroke> Arrow(Vec2 a, Vec2 b, string w)
    {
        // The length is floored at 1e-9 so that an arrow of zero length does not divide by zero.
        var d = b - a; double len = Math.Max(d.Length, 1e-9);
        double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
        // (px, py) is the shaft direction turned a quarter-turn. The head is 0.08 long, or a third
        // of the shaft if that is shorter, so a short arrow keeps a head smaller than itself.
        double px = -uy, py = ux, h = Math.Min(0.08, len / 3);
        return [Line(a, b, w),
                new JStroke(new[] { new Vec2(b.X - ux*h - px*h/2, b.Y - uy*h + py*h/2), b, new Vec2(b.X - ux*h + px*h/2, b.Y - uy*h - py*h/2) }, w, false)];
    }

    static bool HingeLeft(string op) => op.EndsWith("-left");

    /// <summary>The door leaf in plan: sliding, lift-slide, folding, pivoting or swinging.</summary>
    static List<JStroke> DoorLeafPlan(JoinerySpecView s, JoineryPanel p, CellRect r, int level = 2)
    {
        var f = s.Spec.Frame; var fl = s.Spec.Frameless;
        double t = fl?.Glass ?? s.Spec.Sash.LeafThickness;
        // A frameless leaf centres on the glass plane; a framed system on the frame centre-line.
        double y = fl is not null ? f.Offset - fl.Glass / 2 : f.Offset - f.Depth / 2;
        double w = r.X1 - r.X0;
        bool left = HingeLeft(p.Operation);
        // A frameless sliding leaf: its pane on its own plane, with the direction arrow outside it.
        if (fl is not null && p.Operation.StartsWith("door-sliding"))
        {
            var leaf = Frameless.PaneRect(s.Spec, p); double ys = Frameless.Plane(s.Spec, p);
            int dir = left ? -1 : 1;
            return [Rect(leaf.X0, ys - t / 2, leaf.X1, ys + t / 2, "cut"),
                    .. Arrow(new Vec2((leaf.X0 + leaf.X1) / 2 - dir * w / 4, ys - t - 0.08),
                             new Vec2((leaf.X0 + leaf.X1) / 2 + dir * w / 4, ys - t - 0.08), "thin")];
        }
        if (Joinery.LiftSlides(p.Operation))
        {
            // A lift-slide leaf: a cut rectangle from the frame's outer face inboard by the sash
            // depth, with the opening direction arrow below it.
            double plane = f.Offset - f.Depth / 2, inner = f.Offset - f.Depth / 2 + Math.Min(s.Spec.Sash.Depth, f.Depth / 2);
            int dir = left ? -1 : 1;
            return [Rect(r.X0, plane, r.X1, inner, "cut"),        // the leaf
                    .. Arrow(new Vec2((r.X0 + r.X1) / 2 - dir * w / 4, plane - 0.08),
                             new Vec2((r.X0 + r.X1) / 2 + dir * w / 4, plane - 0.08), "thin")]; // opening direction
        }
        if (p.Operation.StartsWith("door-sliding"))
        {
            // The sliding leaf just outside the frame plane.
            int dir = left ? -1 : 1;
            // The leaf is drawn 0.01 clear of the frame face, so its outline does not share a line
            // with the frame.
            return [Rect(r.X0, y - t - 0.01, r.X1, y - 0.01, "cut"),
                    .. Arrow(new Vec2((r.X0 + r.X1) / 2 - dir * w / 4, y - t - 0.08),
                             new Vec2((r.X0 + r.X1) / 2 + dir * w / 4, y - t - 0.08), "thin")];
        }
        // A bi-fold pair folds away from its hinge post into a V.
        if (p.Operation.StartsWith("folding"))
        {
            double hx = left ? r.X0 : r.X1; int dir = left ? 1 : -1;
            // Each of the two leaves is half the opening wide and folds at 60°. The V therefore
            // ends w·cos60° = w/2 along from the hinge, and its knee sits w/2·sin60° out from the
            // frame plane.
            double ang = Math.PI / 3, s0 = w / 2, ca = Math.Cos(ang), sa = Math.Sin(ang);
            var knee = new Vec2(hx + dir * s0 * ca, y - s0 * sa);          // the fold
            return [Line(new Vec2(hx, y), knee, "outline"),
                    Line(knee, new Vec2(hx + dir * 2 * s0 * ca, y), "outline")];
        }
        // A frameless leaf on a floor spring swings about its pivot: the leaf, its arc, and for
        // a double-acting leaf the dashed return arc.
        if (fl is not null && Frameless.OnSpring(s.Spec, p))
        {
            var pivot = new Vec2(Frameless.PivotX(s.Spec, p), f.Offset);
            // The leaf swings on a radius equal to the width less the pivot's inset, and the leaf
            // rectangle reaches fl.Pivot behind the pivot.
            double radius = w - fl.Pivot;
            var pivoted = new List<JStroke>
            {
                level <= 0 ? Line(new Vec2(pivot.X, pivot.Y + fl.Pivot), new Vec2(pivot.X, pivot.Y - radius), "cut")
                           : Rect(pivot.X - t / 2, pivot.Y - radius, pivot.X + t / 2, pivot.Y + fl.Pivot, "cut"),
                left ? Arc(pivot, radius, -Math.PI / 2, 0, "thin")
                     : Arc(pivot, radius, Math.PI, 3 * Math.PI / 2, "thin"),
            };
            if (p.Operation.StartsWith("double-acting"))
                pivoted.Add(left ? Arc(pivot, radius, 0, Math.PI / 2, "thin", true)
                                 : Arc(pivot, radius, Math.PI / 2, Math.PI, "thin", true));
            return pivoted;
        }
        var hinge = new Vec2(left ? r.X0 : r.X1, y);
        int d = left ? 1 : -1;
        var swing = new List<JStroke>
        {
            level <= 0 ? Line(hinge, new Vec2(hinge.X, hinge.Y - w), "cut")
                       : Rect(hinge.X, hinge.Y - w, hinge.X + d * t, hinge.Y, "cut"),
            left ? Arc(hinge, w, -Math.PI / 2, 0, "thin")
                 : Arc(hinge, w, Math.PI, 3 * Math.PI / 2, "thin"),
        };
        // A double-acting door swings both ways — the inward arc, dashed, from the inner face.
        if (p.Operation.StartsWith("double-acting"))
            swing.Add(left ? Arc(new Vec2(hinge.X, fl is not null ? f.Offset + fl.Glass/2 : f.Offset + f.Depth/2), w, 0, Math.PI / 2, "thin", true)
                           : Arc(new Vec2(hinge.X, fl is not null ? f.Offset + fl.Glass/2 : f.Offset + f.Depth/2), w, Math.PI / 2, Math.PI, "thin", true));
        return swing;
    }

    /// <summary>A plan-view swing symbol for a sash: the leaf line against the hinge and
    /// the swing arc, dashed or solid.</summary>
    static List<JStroke> WindowSwingPlan(JoinerySpec s, JoineryPanel p, CellRect r, bool dashed)
    {
        double y = s.Frame.Offset - s.Sash.Depth / 2, w = r.X1 - r.X0;
        bool left = HingeLeft(p.Operation);
        var hinge = new Vec2(left ? r.X0 : r.X1, y);
        return dashed
            ? [Line(hinge, new Vec2(hinge.X, y - w), "thin", true),
               left ? Arc(hinge, w, -Math.PI / 2, 0, "thin", true) : Arc(hinge, w, Math.PI, 3 * Math.PI / 2, "thin", true)]
            : [Line(hinge, new Vec2(hinge.X, y - w), "thin"),
               left ? Arc(hinge, w, -Math.PI / 2, 0, "thin") : Arc(hinge, w, Math.PI, 3 * Math.PI / 2, "thin")];
    }

    /// <summary>Whether a sash swing is drawn in plan, and whether dashed: 'dashed' and
    /// 'solid' force it; 'auto' draws it dashed where the panel starts at or near the floor;
    /// any other mode draws nothing. Only operations that swing in plan qualify.</summary>
    public static (bool Swings, bool Dashed) SashSwing(string mode, double sill, CellRect r, string op) =>
        !Joinery.SashSwingsInPlan(op) ? (false, false) : mode switch
        {
            "dashed" => (true, true),
            "solid" => (true, false),
            "auto" => (sill + r.Z0 <= 0.15 + 1e-9, true),   // a low sill reads as a door-like sash
            _ => (false, false),
        };

    /// <summary>Every plan stroke, in order. <paramref name="windowSwing"/> is
    /// "none" | "dashed" | "solid" | "auto". <paramref name="level"/> is the detail level:
    /// 0 draws the opening as one line, higher levels the cut members.</summary>
    public static List<JStroke> Plan(JoinerySpec s, double? cutZ = null, string windowSwing = "none",
                                     int level = 2, double? sill = null,
                                     string openMode = "auto",   // "open" | "closed" | "auto"
                                     bool sillsApart = false)  // boards beneath an active sill give way to it
    {
        double z = cutZ ?? s.Height / 2;
        var boxes = Joinery.Boxes(s, openMode == "open");
        var list = new List<JStroke>();
        if (level <= 0)                                 // an overview plan: the opening as one line
        {
            var parts = boxes.Where(b => b.Role == "frame" && b.Min.Z <= z && b.Max.Z >= z).ToList();
            // With no frame member at the cut height, the line falls back to the full nominal
            // width.
            var (left, right) = parts.Count == 0 ? (-s.Width / 2, s.Width / 2)
                                                 : (parts.Min(b => b.Min.X), parts.Max(b => b.Max.X));
            // Where a door leaf exists and the plan is not closed, the single line is left out, so
            // the leaf symbols show the opening instead.
            if (openMode == "closed" || !Joinery.Normalised(s).Any(p => Joinery.IsDoorLeaf(p.Operation)))
                list.Add(Line(new Vec2(left, s.Frame.Offset), new Vec2(right, s.Frame.Offset), "thin"));
        }
        else                                            // the members the cut plane crosses
        foreach (var b in boxes.Where(b => b.Min.Z <= z && b.Max.Z >= z))
        {
            if (b.Role is "handle" or "hardware" or "muntin") continue;
            // Leaves are skipped unless the plan is closed, because the later loop draws them as
            // swing or slide symbols. In a closed plan they draw as cut members.
            if (openMode != "closed" && (b.Role == "leaf" || b.Leaf)) continue;    // leaves draw as their own symbols
            // At level 1 and below, sashes and boards are left out, and glass shrinks to a single
            // centre line.
            if (level <= 1 && b.Role is "sash" or "board") continue;
            if (b.Member is { Upright: true } jamb)     // a shaped member: its outline and holes
            {
                foreach (var ring in jamb.Outline.Holes.Prepend(jamb.Outline.Outer))
                    list.Add(new JStroke(ring.Select(q => { var p = jamb.On(b, q); return new Vec2(p.C, p.U); }).ToList(), "cut", true));
                continue;
            }
            foreach (var (a, c2) in JoineryShapes.Spans(b, z, false))
                list.Add(level <= 1 && b.Role == "glass" ? Line(new Vec2(a, (b.Min.Y + b.Max.Y) / 2), new Vec2(c2, (b.Min.Y + b.Max.Y) / 2), "thin") : Rect(a, b.Min.Y, c2, b.Max.Y, b.Role == "glass" ? "thin" : "cut"));
        }
        if (level >= 2)
        foreach (var b in boxes.Where(b => b.Role == "board" && b.Max.Z < z &&
                                           (!sillsApart || !(b.Min.Y < 0 ? s.Details?.SillInside is { On: true } : s.Details?.SillOutside is { On: true }))))
            list.Add(Rect(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y, "outline"));                   // boards below the cut plane, seen from above
        if (level >= 1)
        foreach (var b in boxes.Where(b => b.Underfloor && Math.Abs(b.Max.Z) < 1e-9))          // underfloor parts that stop at the floor
            list.Add(Rect(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y, "thin"));
        // A garage door returns straight after its own plan, with the members drawn so far.
        if (GarageDoors.Of(s)) { list.AddRange(GarageDoors.Plan(s, z, level)); return list; }   // a one-piece curtain — no leaf or swing symbols
        var scope = new JoinerySpecView(s);
        if (openMode != "closed")
            foreach (var p in Joinery.Normalised(s))
            {
                var r = Joinery.PanelRect(s, p);
                // Only panels that the cut height passes through get opening symbols.
                if (r.Z0 > z || r.Z1 < z) continue;
                switch (Joinery.IsDoorLeaf(p.Operation))
                {
                    case true: list.AddRange(DoorLeafPlan(scope, p, r, level)); break;
                    case false:
                        // In an open plan, a window swing set to "none" is raised to solid so the
                        // sash opening still shows.
                        var ws = windowSwing == "none" && openMode == "open" ? "solid" : windowSwing;   // an open plan shows the sash swing
                        var (swings, dashed) = SashSwing(ws, sill ?? s.SillHeight, r, p.Operation);
                        if (swings) list.AddRange(WindowSwingPlan(s, p, r, dashed));
                        break;
                }
            }
        return list;
    }

    /// <summary>The inside and outside sills in plan, with their projection and overhang;
    /// optionally the boards that no active sill covers.</summary>
    public static List<JStroke> SillsPlan(JoinerySpec s, double thickness, bool boards = false)
    {
        // No plan sills are drawn for a frameless system or a projecting bay.
        if (s.Frameless is not null || BayWindows.Projecting(s)) return [];
        var list = new List<JStroke>();
        { var d = s.Details; double F = s.Frame.Offset - s.Frame.Depth / 2, B = s.Frame.Offset + s.Frame.Depth / 2;
          double half = s.Width / 2, e = thickness / 2;
            // one sill's outline: from the frame face past the wall face to the front, widened by the overhang beyond the wall
            JStroke? Simple(double back, double wallFace, double front, double overhang)
            {
                if (Math.Abs(front - back) < 1e-9) return null;
                // The wall face is clamped into the span between back and front in either
                // direction, so a wall face outside the sill never makes the stepped outline run
                // backwards.
                double wall = Math.Sign(front - back) > 0 ? Math.Clamp(wallFace, back, front) : Math.Clamp(wallFace, front, back);
                double o = Math.Max(0, overhang);
                if (o < 1e-9 || Math.Abs(front - wall) < 1e-9)  // no overhang, or nothing beyond the wall face
                    return Rect(-half, Math.Min(back, front), half, Math.Max(back, front), "outline");
                if (Math.Abs(wall - back) < 1e-9)                // wholly beyond the wall face: full width with overhang
                    return Rect(-half - o, Math.Min(back, front), half + o, Math.Max(back, front), "outline");
                // Stepped outline: the sill width up to the wall face, then widened by the
                // overhang on both sides out to the front. For example, half 0.5, overhang 0.05,
                // back 0.1, wall 0.15 and front 0.2 give x = ±0.5 from 0.1 to 0.15 and ±0.55 from
                // 0.15 to 0.2.
                return new JStroke([new Vec2(-half, back), new Vec2(half, back), new Vec2(half, wall), new Vec2(half + o, wall),
                                    new Vec2(half + o, front), new Vec2(-half - o, front), new Vec2(-half - o, wall), new Vec2(-half, wall)], "outline", true);
            }
            var din = d?.SillInside; if (din is { On: true })
            { var u = Simple(F, -e, -e - Math.Max(0, din.Projection), din.Overhang); if (u is not null) list.Add(u); }
            var dout = d?.SillOutside; if (dout is { On: true })
            { var u = Simple(B, e, e + Math.Max(0, dout.Projection), dout.Overhang); if (u is not null) list.Add(u); }
        }
        if (boards && !s.IsDoor)  // boards on the sides without an active sill
            foreach (var b in Joinery.Boxes(s).Where(b => b.Role == "board" && !(b.Min.Y < 0 && s.Details?.SillInside is { On: true } || b.Min.Y >= 0 && s.Details?.SillOutside is { On: true })))
                list.Add(Rect(b.Min.X, b.Min.Y, b.Max.X, b.Max.Y, "outline"));
        return list;
    }

    /// <summary>The door threshold in plan: the detailed threshold's band, or else the
    /// bottom frame member that spans the opening.</summary>
    public static List<JStroke> ThresholdPlan(JoinerySpec s, double thickness)
    {
        if (!s.IsDoor || s.ThresholdInPlan != true) return [];
        var t = s.Details?.Threshold;
        if (t is { On: true })
        {
            var (back, front) = t.Across(s, thickness);
            if (front - back < 1e-9) return [];
            return [new JStroke(ThresholdOutline(s, back, front), "outline", true)];
        }
        if (s.Threshold <= 1e-9) return [];
        // Only frame members that start at the floor, end no higher than the threshold, and are at
        // least as wide as the opening between the two frame widths stand in for the threshold.
        var boxes = Joinery.Boxes(s).Where(b => b.Role == "frame" && b.Min.Z < 1e-9 && b.Max.Z <= s.Threshold + 1e-9 && b.Max.X - b.Min.X > s.Width - s.Frame.Width * 2 - 1e-9).ToList();
        if (boxes.Count == 0) return [];
        return [Rect(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), "outline")];
    }

    /// <summary>One closed plan profile for the threshold band: full width outside the frame depth, stepped in by the frame width within it, mirrored about the centre.</summary>
    static List<Vec2> ThresholdOutline(JoinerySpec s, double y0, double y1)
    {
        double half = s.Width / 2, fw = s.Frameless is null ? Math.Max(0, s.Frame.Width) : 0;
        double zF = s.Frame.Offset - s.Frame.Depth / 2, zB = s.Frame.Offset + s.Frame.Depth / 2;
        // the break points across the band
        var zs = new[] { y0, y1, zF, zB }.Where(y => y >= y0 - 1e-12 && y <= y1 + 1e-12).Distinct().Order().ToList();
        List<Vec2> Simplify(List<Vec2> l)
        {
            var r = new List<Vec2>();
            for (int i = 0; i < l.Count; i++)
            {
                // The neighbours wrap around, so the first and last points are tested against each
                // other as well. A point whose cross product with its neighbours is zero sits on a
                // straight edge and adds nothing to the outline.
                var a = l[(i - 1 + l.Count) % l.Count]; var c = l[(i + 1) % l.Count];   // drop collinear mid-points
                if (Math.Abs((l[i].X - a.X) * (c.Y - l[i].Y) - (l[i].Y - a.Y) * (c.X - l[i].X)) > 1e-12) r.Add(l[i]);
            }
            return r;
        }
        var right = new List<Vec2>();
        for (int i = 0; i + 1 < zs.Count; i++)
        {
            if (zs[i + 1] - zs[i] < 1e-9) continue;
            double zm = (zs[i] + zs[i + 1]) / 2;
            // The midpoint of each strip decides whether the whole strip lies within the frame
            // depth. The frame width is counted only for a framed system, since fw is 0 when
            // frameless. The step is floored at 0 so a frame wider than half the opening cannot
            // cross the centre.
            double x = fw > 1e-9 && zm > zF && zm < zB ? Math.Max(0, half - fw) : half;   // stepped in by the frame width within the frame depth
            foreach (var p in new[] { new Vec2(x, zs[i]), new Vec2(x, zs[i + 1]) })
                if (right.Count == 0 || (right[^1] - p).Length > 1e-9) right.Add(p);
        }
        var pts = new List<Vec2>();
        // The right side runs from front to back and its mirror runs back again, which gives one
        // closed ring. Points that repeat where the two halves meet on the centre line are
        // skipped.
        foreach (var p in right.Concat(right.AsEnumerable().Reverse().Select(q => new Vec2(-q.X, q.Y))))
            if (pts.Count == 0 || (pts[^1] - p).Length >= 1e-9) pts.Add(p);
        return Simplify(pts);
    }

    /// <summary>Elevation opening marks over a panel rect: a cross for fixed, a triangle
    /// for side-hung, lines for top/bottom-hung, axis lines for pivots, arrows for sliders and
    /// a V per leaf for folding. <paramref name="convention"/> is "handle" (the triangle's apex
    /// on the handle side) or "hinge" (apex on the hinge side).</summary>
    public static List<JStroke> OpeningMarks(string op, CellRect r, bool dashed, string convention = "handle", Func<double, double>? top = null)
    {
        var bx = (r.X0 + r.X1) / 2; double zm = (r.Z0 + r.Z1) / 2;
        bool toHandle = convention == "handle";
        // On a shaped pane, points on the head line follow the head curve.
        Vec2 P(double x, double y) => top is not null && Math.Abs(y - r.Z1) < 1e-9 ? new Vec2(x, top(x)) : new Vec2(x, y);
        JStroke ApexSide(bool atLeft) => atLeft  // the apex on the given side
            ? new JStroke([P(r.X1, r.Z1), P(r.X0, zm), P(r.X1, r.Z0)], "thin", false, dashed)
            : new JStroke([P(r.X0, r.Z1), P(r.X1, zm), P(r.X0, r.Z0)], "thin", false, dashed);
        // Under the "handle" convention the apex goes to the side opposite the hinge. Under the
        // "hinge" convention it sits on the hinge side.
        JStroke TriangleSide(bool hingeAtLeft) => ApexSide(toHandle ? !hingeAtLeft : hingeAtLeft);
        var apexDown = new JStroke([P(r.X0, r.Z1), P(bx, r.Z0), P(r.X1, r.Z1)], "thin", false, dashed);
        var apexUp = new JStroke([P(r.X0, r.Z0), P(bx, r.Z1), P(r.X1, r.Z0)], "thin", false, dashed);
        var bottomHung = toHandle ? apexUp : apexDown;   // the bottom-hung mark
        var topHung = toHandle ? apexDown : apexUp; // the top-hung mark
        double w = r.X1 - r.X0, h = r.Z1 - r.Z0;
        return op switch
        {
            "fixed" => toHandle ? [new JStroke([P(r.X0, r.Z0), P(r.X1, r.Z1)], "thin", false),
                                   new JStroke([P(r.X0, r.Z1), P(r.X1, r.Z0)], "thin", false)] : [],
            "side-left" or "swing-left" or "double-acting-left" => [TriangleSide(true)],
            "side-right" or "swing-right" or "double-acting-right" => [TriangleSide(false)],
            "tilt-turn-left" => [TriangleSide(true), bottomHung],
            "tilt-turn-right" => [TriangleSide(false), bottomHung],
            "bottom-hung" => [bottomHung],
            "top-hung" => [topHung],
            "pivot-vertical" =>
            [
                new JStroke([P(bx, r.Z0 - 0.02), new Vec2(bx, (top?.Invoke(bx) ?? r.Z1) + 0.02)], "thin", false, true),
                new JStroke([P(r.X0, r.Z1), P(bx, zm), P(r.X0, r.Z0)], "thin", false, dashed),
                new JStroke([P(r.X1, r.Z1), P(bx, zm), P(r.X1, r.Z0)], "thin", false, dashed),
            ],
            "pivot-horizontal" =>
            [
                new JStroke([P(r.X0 - 0.02, zm), P(r.X1 + 0.02, zm)], "thin", false, true),
                new JStroke([P(r.X0, r.Z0), P(bx, zm), P(r.X1, r.Z0)], "thin", false, dashed),
                new JStroke([P(r.X0, r.Z1), P(bx, zm), P(r.X1, r.Z1)], "thin", false, dashed),
            ],
            "sliding-left" or "door-sliding-left" => Arrow(P(bx + w / 4, zm), P(bx - w / 4, zm), "thin"),
            "door-sliding-right" or "sliding-right" => Arrow(P(bx - w / 4, zm), P(bx + w / 4, zm), "thin"),
            "sliding-vertical" => Arrow(P(bx, zm - h / 4), P(bx, zm + h / 4), "thin"),
            // Lift-and-slide: the slide arrow plus a short lift arrow at the leading edge,
            // an eighth of the pane's height long.
            "lift-slide-left" =>
            [.. Arrow(P(bx + w / 4, zm), P(bx - w / 4, zm), "thin"),
             .. Arrow(P(bx + w / 4, zm - h / 8), P(bx + w / 4, zm), "thin")],
            "lift-slide-right" =>
            [.. Arrow(P(bx - w / 4, zm), P(bx + w / 4, zm), "thin"),
             .. Arrow(P(bx - w / 4, zm - h / 8), P(bx - w / 4, zm), "thin")],
            // Tilt-slide: the slide arrow and the tilt mark.
            "tilt-slide-left" => [.. Arrow(P(bx + w / 4, zm), P(bx - w / 4, zm), "thin"), bottomHung],
            "tilt-slide-right" => [.. Arrow(P(bx - w / 4, zm), P(bx + w / 4, zm), "thin"), bottomHung],
            // Folding: a V per leaf; the handle convention is the hinge one mirrored.
            "folding-left" => !toHandle ? new List<JStroke>
            {
                new JStroke([P(r.X1, r.Z1), P(bx, zm), P(r.X1, r.Z0)], "thin", false, dashed),
                new JStroke([P(bx, r.Z1), P(r.X0, zm), P(bx, r.Z0)], "thin", false, dashed),
            } : OpeningMarks("folding-right", r, dashed, "hinge", top),
            "folding-right" => !toHandle ? new List<JStroke>
            {
                new JStroke([P(r.X0, r.Z1), P(bx, zm), P(r.X0, r.Z0)], "thin", false, dashed),
                new JStroke([P(bx, r.Z1), P(r.X1, zm), P(bx, r.Z0)], "thin", false, dashed),
            } : OpeningMarks("folding-left", r, dashed, "hinge", top),
            _ => [],
        };
    }

    /// <summary>The elevation hardware: hinges, handle and meeting bolts. <paramref name="pair"/> is the leaf's meeting partner —
    /// the passive leaf of a closed pair carries the meeting bolts and no handle.</summary>
    static List<JStroke> Hardware(JoinerySpec s, JoineryPanel p, CellRect r, JoineryPair? pair = null)
    {
        string op = p.Operation;
        var list = new List<JStroke>();
        bool leaf = Joinery.IsDoorLeaf(op);
        // Hinges on the hinge stile: three for a door leaf, two for a sash.
        if (Joinery.SwingsInPlan(op))
        {
            // Each hinge is 0.016 wide and 0.09 tall and sits on the hinge stile, placed inside
            // the edge on either side.
            double x = HingeLeft(op) ? r.X0 : r.X1 - 0.016;
            // The three door hinges sit 0.25 from the foot, 0.2 above mid-height and 0.25 below
            // the head. The two sash hinges sit 0.12 from each end.
            foreach (double z in leaf ? new[] { r.Z0 + 0.25, (r.Z0 + r.Z1) / 2 + 0.2, r.Z1 - 0.25 }
                                   : new[] { r.Z0 + 0.12, r.Z1 - 0.12 - 0.09 })
                list.Add(Rect(x, z, x + 0.016, z + 0.09, "outline"));
        }
        if (op == "bottom-hung" || op.StartsWith("tilt-turn")) // the hinges at the foot
            foreach (double x in new[] { r.X0 + 0.1, r.X1 - 0.1 - 0.09 })
                list.Add(Rect(x, r.Z0, x + 0.09, r.Z0 + 0.016, "outline"));
        if (op == "top-hung")                           // the hinges at the head
            foreach (double x in new[] { r.X0 + 0.1, r.X1 - 0.1 - 0.09 })
                list.Add(Rect(x, r.Z1 - 0.016, x + 0.09, r.Z1, "outline"));
        // The handle sits half a sash width in from the edge opposite the hinge.
        double hh = s.Sash.Width / 2;
        string style = Joinery.HandleStyle(s, op);
        void HandleAt(double x, double z, double dir)
        {
            switch (style)
            {
                case "none": return;
                case "knob":
                    list.Add(Arc(new Vec2(x, z), 0.03, 0, 2*Math.PI, "outline"));
                    list.Add(Arc(new Vec2(x, z), 0.012, 0, 2*Math.PI, "thin"));
                    return;
                case "pull": { double d = leaf ? 0.6 : 0.25; list.Add(Rect(x - 0.0125, z - d / 2, x + 0.0125, z + d / 2, "outline")); return; }
                case "window":                           // window handle: the rose and the grip
                    list.Add(Rect(x - 0.016, z - 0.04, x + 0.016, z + 0.04, "outline"));
                    list.Add(Rect(x - 0.011, z - 0.12, x + 0.011, z + 0.01, "outline"));
                    return;
                default:               // lever: the rose and the lever arm
                    list.Add(Arc(new Vec2(x, z), 0.026, 0, 2*Math.PI, "outline"));
                    // The lever arm reaches 0.13 in the direction of dir, which points away from
                    // the hinge edge; Min and Max keep the rectangle well-formed either way.
                    list.Add(Rect(Math.Min(x, x + dir * 0.13), z - 0.01, Math.Max(x, x + dir * 0.13), z + 0.01, "outline"));
                    return;
            }
        }
        // A closed pair: the passive leaf carries the top and bottom bolts beside the meeting stile, and no handle.
        if (pair is not null && s.Meeting is not null && pair.Passive == p)
        {
            if (s.Meeting.Bolts)
            {
                // The bolts are 0.02 wide and sit on the stile that faces the partner. The 0.032
                // inset from the right edge is 0.012 plus the bolt width, which mirrors the
                // left-hand placement.
                double bx = pair.Left == p ? r.X1 - 0.032 : r.X0 + 0.012;  // on the stile facing the partner
                foreach (double bz in new[] { r.Z0 + 0.03, r.Z1 - 0.23 }) list.Add(Rect(bx, bz, bx + 0.02, bz + 0.2, "outline"));
            }
            return list;
        }
        // The handle height: 1050 above the bottom for a door leaf, kept 200 below its head; mid-height for a sash.
        double hz = leaf ? Math.Min(r.Z0 + 1.05, r.Z1 - 0.20) : (r.Z0 + r.Z1) / 2;
        bool sliding = op.StartsWith("sliding") || op.StartsWith("door-sliding");
        // A lift-slide handle sits half a sash width in from the edge away from the "-left" or
        // "-right" side, and returns before the general side rules below apply.
        if (Joinery.LiftSlides(op)) { HandleAt(op.EndsWith("-left") ? r.X1 - hh : r.X0 + hh, hz, 1); return list; }
        // Sliding operations also end in "-left" or "-right", but they are excluded here and get
        // no handle.
        if (op.EndsWith("-left") && !sliding) HandleAt(r.X1 - hh, hz, -1);
        else if (op.EndsWith("-right") && !sliding) HandleAt(r.X0 + hh, hz, 1);
        else if (op == "bottom-hung") HandleAt((r.X0 + r.X1) / 2, r.Z1 - hh, 1);
        else if (op == "top-hung") HandleAt((r.X0 + r.X1) / 2, r.Z0 + hh, 1);
        return list;
    }

    /// <summary>The outline of a shaped or barred opening: the outer profile, the inner profile (for a ring, or under a shaped head with its springing line) and the profiles of the frame and muntin members.</summary>
    static IEnumerable<JStroke> ShapeLines(JoinerySpec s)
    {
        yield return new JStroke(JoineryShapes.Outline(s, 0, 0), "outline", true);              // the outer profile
        double fw = s.Frame.Width;
        if (JoineryShapes.Ringed(s)) yield return new JStroke(JoineryShapes.Outline(s, fw), "outline", true);   // the inside profile
        else if (JoineryShapes.Headed(s) && !JoineryShapes.ArchedPanes(s))  // the inside of a shaped head, closed at the springing
        {
            // The transom line below the springing is at least 0.02 deep, even where the frame has
            // no transom depth.
            double ys = JoineryShapes.Spring(s), hh = Math.Max(s.Frame.Transom, 0.02);
            var pts = new List<Vec2> { new(s.Width / 2 - fw, ys) };
            pts.AddRange(JoineryShapes.Head(s, fw).Where(p => p.Y > ys + 1e-6));
            pts.Add(new Vec2(-s.Width / 2 + fw, ys));
            yield return new JStroke(pts, "outline", true);
            yield return Line(new Vec2(-s.Width / 2 + fw, ys - hh), new Vec2(s.Width / 2 - fw, ys - hh), "outline");  // the transom below the springing
        }
        foreach (var b in Joinery.Boxes(s)          // profiled frame and muntin members; frame members spanning nearly the whole width stay out
            .Where(b => b.Profile is not null && b.Holes is null && b.Role is "frame" or "muntin" &&
                        (b.Max.X - b.Min.X < s.Width * 0.9 || b.Role == "muntin")))
            yield return new JStroke(b.Profile!, "thin", true);
    }

    /// <summary>The elevation: outline, pane and leaf outlines, opening marks, optional
    /// hardware, meeting-stile lines, frameless fittings and pivot lines. The exterior view
    /// is the interior one mirrored, so the marks stay handed.</summary>
    public static List<JStroke> Elevation(JoinerySpec s, bool exterior = false, string convention = "handle", bool hardware = false)
    {
        List<JStroke> list = JoineryShapes.Shaped(s) || s.Muntins is { } mu && mu.Pattern != "none"
            ? ShapeLines(s).ToList()                  // a shaped or barred opening: its profiles
            : [Rect(-s.Width / 2, 0, s.Width / 2, s.Height, "outline")];
        if (JoineryShapes.Ringed(s))                  // a ring: the profiles alone
        {
            if (!exterior) return list;
            // The exterior view mirrors x, which keeps the handing right when the opening is seen
            // from outside.
            return [.. list.Select(x => x with { Pts = x.Pts.Select(q => new Vec2(-q.X, q.Y)).ToList() })];
        }
        var meetings = Joinery.Meetings(s);           // closed pairs
        foreach (var p in Joinery.Normalised(s))
        {
            var r = Joinery.PanelRect(s, p);
            JStroke PaneOutline(double inset, string w)
            {
                var pts = JoineryShapes.PaneOutline(s, r, inset);
                return pts is null ? Rect(r.X0 + inset, r.Z0 + inset, r.X1 - inset, r.Z1 - inset, w) : new JStroke(pts, w, true);
            }
            list.Add(PaneOutline(0, "outline"));       // the pane outline, following a shaped head
            bool hasLeaf = s.Frameless is null && p.Operation != "fixed" &&
                           (!Joinery.IsDoorLeaf(p.Operation) || Joinery.InfillOf(p) == "glass" || Joinery.LiftSlides(p.Operation));
            double inset = hasLeaf ? s.Sash.Width : 0;
            if (hasLeaf) list.Add(PaneOutline(inset, "thin"));   // the leaf border
            if (Joinery.InfillOf(p) == "solid" && !Joinery.IsDoorLeaf(p.Operation))  // a solid sash infill: an inset border
            {
                // The infill border is 0.06, or a sixth of the smaller inner dimension when that
                // is less, so that it always fits inside the pane.
                double fr = Math.Min(0.06, Math.Min(r.X1 - r.X0 - 2 * inset, r.Z1 - r.Z0 - 2 * inset) / 6);
                list.Add(PaneOutline(inset + fr, "thin"));
            }
            if (GarageDoors.Is(p.Operation)) { list.AddRange(GarageDoors.Elevation(s, exterior)); continue; }  // a one-piece curtain — no opening marks
            // In the exterior view, the opening marks are dashed.
            list.AddRange(OpeningMarks(p.Operation, r, exterior, convention, JoineryShapes.PaneTop(s, r)));
            if (hardware && s.Frameless is null)
                list.AddRange(Hardware(s, p, r, meetings.FirstOrDefault(m => m.Left == p || m.Right == p)));
        }
        if (!exterior)                                 // the interior face of an astragal pair:
            if (s.Meeting is { } mt)                    // the astragal's edges over the meeting stiles
                foreach (var pair in meetings.Where(m => m.Kind == "astragal"))
                {
                    var r = Joinery.PanelRect(s, pair.Right);
                    // The astragal is drawn over the left edge of the right leaf, centred on that
                    // edge, using the width given by WidthOf.
                    list.Add(Rect(r.X0 - mt.WidthOf / 2, r.Z0, r.X0 + mt.WidthOf / 2, r.Z1, "thin"));
                }
        // A frameless system has no casing: its fittings, dashed where below the floor, and the pivot lines.
        if (s.Frameless is not null)
        {
            foreach (var b in Joinery.Boxes(s, false).Where(b => b.Role == "hardware" || (hardware && b.Role == "handle")))
                list.Add(b.Underfloor ? Rect(b.Min.X, b.Min.Z, b.Max.X, b.Max.Z, "thin", true)        // below the floor, hidden
                                      : Rect(b.Min.X, b.Min.Z, b.Max.X, b.Max.Z, "outline"));
            foreach (var p in Joinery.Normalised(s).Where(p => Frameless.OnSpring(s, p)))
            {
                double px = Frameless.PivotX(s, p);
                list.Add(Line(new Vec2(px, 0), new Vec2(px, s.Height), "thin", true));
            }
        }
        if (s.Kind == "window" && s.Board.Exterior > 0 && exterior)
            list.Add(Rect(-s.Width / 2 - 0.03, -0.04, s.Width / 2 + 0.03, 0, "outline"));   // the outside sill under a window
        if (s.IsDoor && exterior)                   // the exterior face: the outer boards
            foreach (var b in Joinery.Boxes(s).Where(b => b.Role == "board" && b.Min.Y > s.Frame.Offset))
                list.Add(Rect(b.Min.X, b.Min.Z, b.Max.X, b.Max.Z, "outline"));
        if (!exterior) return list;
        return [.. list.Select(x => x with { Pts = x.Pts.Select(q => new Vec2(-q.X, q.Y)).ToList() })];
    }

    /// <summary>The window dressings in a view: "plan", "section" (cut at <paramref name="cutX"/>),
    /// "elevation" or "exterior" (mirrored).</summary>
    public static List<JStroke> Dressings(JoinerySpec s, double thickness, string view, double cutX = 0)
    {
        var list = new List<JStroke>();
        var fc = WindowDressings.Of(s, thickness);
        if (view == "plan")
        {
            // The dressing plan is cut at 1.20 m above the floor, which is converted here into a
            // height above the sill.
            foreach (var (role, b0, b1, z0, z1) in Openings.DressingPlan(s, thickness, 1.20 - s.SillHeight))
                list.Add(Rect(b0, z0, b1, z1, role == "heavy" ? "cut" : "thin", role == "overhead"));
            return list;
        }
        foreach (var pc in WindowDressings.Pieces(s, fc))
        {
            foreach (var b in pc.Boxes)
                if (view == "section")                     // the pieces cut by the section plane
                    foreach (var (a, c) in JoineryShapes.Spans(b, cutX, true))
                        list.Add(Rect(b.Min.Y, a, b.Max.Y, c, "cut"));
                else if (view == "elevation" && b.Max.Y > fc.In + 1e-6) continue;   // pieces behind the inner face are hidden
                else if (b.Profile is { } p)
                    foreach (var h in (b.Holes ?? Array.Empty<IReadOnlyList<Vec2>>()).Prepend(p)) list.Add(new JStroke([.. h.Select(q => view == "exterior" ? new Vec2(-q.X, q.Y) : new(q.X, q.Y))], "thin", true));
                else
                    list.Add(view == "exterior"
                        ? Rect(-b.Max.X, b.Min.Z, -b.Min.X, b.Max.Z, "thin")
                        : Rect(b.Min.X, b.Min.Z, b.Max.X, b.Max.Z, "thin"));
            if (pc.Swept is { } sw)
            {
                // The sweep runs from Item1 to Item2 along the wall; its section's points are (y, z).
                if (view == "section" && sw.Item1 <= cutX && sw.Item2 >= cutX)
                    list.Add(new JStroke([.. sw.Points.Select(q => new Vec2(q.X, q.Z))], "cut", true));
                else if (view == "exterior")   // the swept piece's extent
                    list.Add(Rect(-sw.Item2, sw.Points.Min(q => q.Z), -sw.Item1, sw.Points.Max(q => q.Z), "outline"));
            }
        }
        return list;
    }

    /// <summary>The section cut plane's x — the centre of the first column's panel, or 0
    /// when there is none.</summary>
    public static double SectionCut(JoinerySpec s) =>
        Joinery.Normalised(s).FirstOrDefault(p => p.Col == 0) is { } q ? (Joinery.PanelRect(s, q).X0 + Joinery.PanelRect(s, q).X1) / 2 : 0;
    public static List<JStroke> Section(JoinerySpec s, double? cutX = null)
    {
        double x = cutX ?? SectionCut(s);
        var boxes = Joinery.Boxes(s, false);
        // Handles, hardware and muntins are kept out of the cut. Handles and hardware are added
        // afterwards as plain outlines.
        var list = boxes.Where(b => b.Role is not ("handle" or "hardware" or "muntin") && b.Min.X <= x && b.Max.X >= x)
            .SelectMany(b => b.Member is { Upright: false } jamb            // a horizontal shaped member: its outline and holes
                ? jamb.Outline.Holes.Prepend(jamb.Outline.Outer).Select(loop =>
                    { var p = new List<Vec2>(); p.AddRange(loop.Select(q => { var u = jamb.On(b, q); return new Vec2(u.U, u.C); })); return new JStroke(p, "cut", true); })
                : JoineryShapes.Spans(b, x, true).Select(z => Rect(b.Min.Y, z.Item1, b.Max.Y, z.Item2, b.Role == "glass" ? "thin" : "cut")))   // otherwise its spans along the cut
            .ToList();
        foreach (var b in boxes.Where(b => b.Role is "handle" or "hardware"))
            list.Add(Rect(b.Min.Y, b.Min.Z, b.Max.Y, b.Max.Z, "outline"));
        // Bounds takes the min and max over every stroke point, so an empty stroke set has no
        // extent; Enumerable.Min on an empty sequence throws.
        return list;
    }

    public static (Vec2 Min, Vec2 Max) Bounds(IEnumerable<JStroke> strokes)
    {
        var pts = strokes.SelectMany(s => s.Pts).ToList();
        return (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)),
                new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }

    private sealed record JoinerySpecView(JoinerySpec Spec);
}
