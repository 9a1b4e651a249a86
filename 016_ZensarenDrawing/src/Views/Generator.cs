using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>The projection generator: model parts in, view drawing out. Given a view spec it hands the parts' solids to HiddenLines and turns what comes back into cut polygons and role-tagged lines, each carrying its part's element and class.</summary>
public static class Generator
{
    /// <summary>the symbol role of a 3-D polyline whose drawn role is derived from its position against the view (cut, overhead, projection or beyond).</summary>
    public const string StickRole = "stick";

    /// <summary>draws one view: cut polygons and their edges, projection, beyond and hidden lines, a plan's overhead and hidden-below lines, symbols and silhouettes. A plan view with Up set is drawn by DrawUp.</summary>
    public static ViewDrawing Draw(IReadOnlyList<DrawPart> parts, ViewSpec v, IReadOnlyList<DrawSymbol>? symbols = null, Func<DrawPart, string>? seamKey = null, IReadOnlyList<DrawSilhouette>? silhouettes = null)
    {
        // The " class:" prefix keeps a class-derived key apart from a material whose name equals a
        // class.
        seamKey ??= p => p.Material ?? " class:" + p.Class; //each part's seam key by default: its material, else its class
        if (v.Kind == "plan" && v.Up)
        {
            return DrawUp(parts, v, seamKey);
        }

        var cutPolys = new List<DPolygon>();
        var driven = new List<DLine>();
        bool plan = v.Kind == "plan";
        double cutZ = v.Frame.Origin.Z;
        var zs = new Dictionary<Solid, (double Lo, double Hi)>(ReferenceEqualityComparer.Instance); //per-solid vertical extent, memoized
        (double Lo, double Hi) Zband(Solid s)
        {
            if (zs.TryGetValue(s, out var e))
            {
                return e;
            }

            if (s.Vertices.Length == 0)
            {
                // A solid with no vertices gets the band (0, 0). It takes part in the height tests
                // as if it sat at height 0.
                return zs[s] = (0.0, 0.0);
            }

            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (var q in s.Vertices)
            {
                lo = Math.Min(lo, q.Z);
                hi = Math.Max(hi, q.Z);
            }

            return zs[s] = (lo, hi);
        }

        var parts2 = parts.Where(p => plan ? p.CutInPlan || !SymbolicInPlan.Contains(p.Class) : !p.BySilhouette) //by-silhouette parts are not swept: their outline arrives through the silhouettes parameter
            .Where(p => //in plan, only the parts that reach the band between the cut plane and the Below depth
            {
                if (!plan)
                {
                    return true;
                }

                var (lo, hi) = Zband(p.Solid);
                // In plan, a part is kept only if it overlaps the band from cutZ - Below up to
                // cutZ. A part starting at or above the cut plane is dropped here and can return
                // only as overhead lines.
                return lo < cutZ - 1e-09 && hi > cutZ - v.Below - 1e-09;
            }).ToList();
        var (lines2, cuts, hidden2) = HiddenLines.Draw(parts2.Select((p, i) => (p.Solid, i)).ToList(), v.Frame, v.Cut, v.Below, v.Hidden, parts2.Select(seamKey).ToList(), v.Span, v.Rise, parts2.Select(p => p.Smooth).ToList());
        foreach (var c in cuts) //each part's section: its polygon and its edges as cut lines
        {
            var p = parts2[c.Owner];
            cutPolys.Add(new DPolygon(c.Loops, p.Element, p.Class, p.Key, p.Material));
            foreach (var loop in c.Loops)
            {
                for (var i = 0; i < loop.Length; i++)
                {
                    driven.Add(new DLine(loop[i], loop[(i + 1) % loop.Length], "cut", p.Element, p.Class, null, null));
                }
            }
        }

        // At this point only cut edges are in the list. Splitting them here means later projection
        // and overhead lines are not scanned.
        driven = SplitAtCorners(driven, cutPolys);
        var near = new Dictionary<Solid, double>(ReferenceEqualityComparer.Instance); //per-solid nearest vertex depth, memoized
        bool DepthBeyond(Solid s, double from) //the solid's nearest vertex lies past the given depth along the frame's direction
        {
            if (!near.TryGetValue(s, out var d))
            {
                d = double.PositiveInfinity;
                foreach (var q in s.Vertices)
                {
                    d = Math.Min(d, v.Frame.Depth(q));
                }

                near[s] = d;
            }

            // For a solid with no vertices the nearest depth stays infinite, so such a solid
            // always counts as beyond.
            return d > from + 1e-4;
        }

        if (!v.CutOnly)
        {
            foreach (var sg in lines2)
            {
                var p = parts2[sg.Owner];
                // Plan and other views measure the beyond level differently. In plan it is a drop
                // below the cut height, compared against the part's top; in other views it is a
                // depth along the frame's direction, compared against the part's nearest vertex.
                bool beyondIt = v.BeyondFrom is {} bf && (plan ? Zband(p.Solid).Hi < cutZ - bf - 1e-4 : DepthBeyond(p.Solid, bf)); //plan: the part's top lies below the beyond level; otherwise: its nearest depth lies past it
                driven.Add(new(sg.A, sg.B, beyondIt ? "beyond" : "projection", p.Element, p.Class));
            }

            foreach (var sg in hidden2)
            {
                var p = parts2[sg.Owner];
                driven.Add(new(sg.A, sg.B, "hidden", p.Element, p.Class));
            }
        }

        if (plan && v.Above > 0) //the parts above the cut, seen looking down, drawn as overhead lines
        {
            var top = parts.Where(p => p.CutInPlan || !SymbolicInPlan.Contains(p.Class))
                .Where(p => { double lo = Zband(p.Solid).Lo; return lo > cutZ + 1e-6 && lo < cutZ + v.Above - 1e-9; }).ToList();
            if (top.Count > 0)
            {
                // This is the same upward-looking frame as the upright view. Overhead lines are
                // flipped back in y below so they overlay the plan.
                var upFrame = new ViewFrame(new Vec3(0, 0, cutZ), new Vec3(1, 0, 0), new Vec3(0, -1, 0), Vec3.UnitZ);
                var (upLines, _, _) = HiddenLines.Draw(top.Select((p, i) => (p.Solid, i)).ToList(), upFrame, false, v.Above, false, top.Select(seamKey).ToList(), smooth: top.Select(p => p.Smooth).ToList());
                foreach (var sg in upLines)
                {
                    var p = top[sg.Owner];
                    // The y is negated to undo the upward frame's mirrored y axis.
                    driven.Add(new(new Vec2(sg.A.X, -sg.A.Y), new Vec2(sg.B.X, -sg.B.Y), "overhead", p.Element, p.Class));
                }
            }
        }

        var cutSpan = Hull(cutPolys.SelectMany(c => c.Loops).SelectMany(l => l));
        var modelSpan = Hull(parts2.SelectMany(p => p.Solid.Vertices).Select(v.Frame.Map));
        // Only x is clipped. The model hull's y extent stays whole.
        if (modelSpan is {} ms && v.Span is {} sp) //the model hull is clipped to the view's horizontal span
        {
            modelSpan = (new Vec2(Math.Max(ms.A.X, sp.Lo), ms.A.Y), new Vec2(Math.Min(ms.B.X, sp.Hi), ms.B.Y));
        }

        // Stray removal runs before the hidden-below lines and symbols are added, so those never
        // count as stray.
        driven = DropStray(driven, cutSpan, modelSpan);
        if (plan && v.Hidden) //parts of the hidden-below classes lying entirely below the Below depth, drawn as hidden lines
        {
            // Hidden-below parts are drawn from parts, not parts2. They must lie wholly at or
            // under cutZ - Below, so they never duplicate the band's own lines.
            var below = parts.Where(p => HiddenBelowInPlan.Contains(p.Class) && Zband(p.Solid).Hi <= cutZ - v.Below + 1e-9).ToList();
            if (below.Count > 0)
            {
                // These lines come from a separate pass with cutting and hidden detection off,
                // reaching 10000 in depth. Parts in the band therefore cannot hide them.
                var (belowLines, _, _) = HiddenLines.Draw(below.Select((p, i) => (p.Solid, i)).ToList(), v.Frame, false, 10000.0, false, below.Select(seamKey).ToList(), smooth: below.Select(p => p.Smooth).ToList());
                foreach (var sg in belowLines)
                {
                    var p = below[sg.Owner];
                    driven.Add(new(sg.A, sg.B, "hidden", p.Element, p.Class));
                }
            }
        }

        if (symbols is not null) //3-D symbols: skipped when wholly outside the view's depth band, a stick's role taken from its position
        {
            foreach (var ss in symbols.Where(s => s.Points3 is not null))
            {
                var p = ss.Points3!;
                // A symbol is skipped only when every point lies on the same far side of the band.
                // A symbol straddling the band is kept whole.
                bool outside = plan
                    ? p.All(q => q.Z > cutZ + v.Above + 1e-9) || p.All(q => q.Z < cutZ - v.Below - 1e-9)
                    : p.All(q => Vec3.Dot(q - v.Frame.Origin, v.Frame.Dir) < -1e-6) || p.All(q => Vec3.Dot(q - v.Frame.Origin, v.Frame.Dir) > v.Below + 1e-6);
                if (outside)
                {
                    continue;
                }

                var pixels = p.Select(v.Frame.Map).ToList();
                string role = ss.Role;
                if (role == StickRole)
                {
                    var depths = p.Select(q => Vec3.Dot(q - v.Frame.Origin, v.Frame.Dir)).ToList();
                    // When the stick's depths reach both sides of the view plane (within 1e-9), it
                    // crosses the plane and draws as cut. This applies only when the view cuts.
                    if (v.Cut && depths.Min() <= 1e-9 && depths.Max() >= -1e-9)
                    {
                        role = "cut";
                    }
                    else if (plan && p.Min((Vec3 q) => q.Z) > cutZ)
                    {
                        role = "overhead";
                    }
                    else
                    {
                        role = "projection";
                    }

                    // Beyond is decided after the first role is chosen, and only for a projection
                    // stick outside plan. Its nearest point must lie past the beyond depth.
                    if (!plan && role == "projection" && v.BeyondFrom is {} bf && depths.Min() > bf + 1e-4)
                    {
                        role = "beyond";
                    }
                }

                // In a cut-only view, every non-cut stroke of a symbol is dropped, whatever its
                // role.
                if (v.CutOnly && role != "cut")
                {
                    continue;
                }

                for (int i = 0; i + 1 < pixels.Count; i++)
                {
                    var a = pixels[i];
                    var b = pixels[i + 1];
                    // When the view has a span, each segment is clipped to it separately. Segments
                    // wholly outside are dropped.
                    if (v.Span is {} span && !ClipX(ref a, ref b, span.Lo, span.Hi))
                    {
                        continue;
                    }

                    driven.Add(new DLine(a, b, role, ss.Element, ss.Class, Own: ss.Own));
                }
            }
        }

        //the plan's 2-D symbols, drawn as given
        if (plan && symbols is not null)
        {
            foreach (var ss in symbols.Where(s => s.Points3 is null))
            {
                int n = ss.Points.Count;
                // A closed symbol runs one step further, so its last point joins back to its
                // first. With n points that gives n segments; an open one gives n - 1.
                for (int i = 0; i + 1 < (ss.Closed ? n + 1 : n); i++)
                {
                    driven.Add(new DLine(ss.Points[i], ss.Points[(i + 1) % n], ss.Role, ss.Element, ss.Class, Own: ss.Own));
                }
            }
        }

        //element silhouettes, on views other than plans
        List<DFill>? silFills = null;
        if (!plan && !v.CutOnly && silhouettes is { Count: > 0 })
        {
            DrawSilhouettes(silhouettes, v, driven, ref silFills);
        }

        return new ViewDrawing(cutPolys, driven, silFills, null);
    }

    /// <summary>clips the segment to [x0,x1] in x, in place; false when the segment lies entirely outside</summary>
    static bool ClipX(ref Vec2 a, ref Vec2 b, double x0, double x1)
    {
        if (Math.Max(a.X, b.X) < x0 - 1e-9 || Math.Min(a.X, b.X) > x1 + 1e-9)
        {
            return false;
        }

        var d = b - a;
        // A vertical segment that passed the range test lies inside [x0,x1] within 1e-9, so it is
        // kept whole.
        if (Math.Abs(d.X) < 1e-12)
        {
            return true;
        }

        // These are the line parameters at x0 and x1. They are swapped when the segment runs
        // toward -x.
        double t0 = (x0 - a.X) / d.X, t1 = (x1 - a.X) / d.X;
        if (t0 > t1)
        {
            (t0, t1) = (t1, t0);
        }

        t0 = Math.Max(0, t0);
        t1 = Math.Min(1, t1);
        // A clipped piece shorter than 1e-12 in parameter counts as outside.
        if (t1 - t0 < 1e-12)
        {
            return false;
        }

        (a, b) = (a + d * t0, a + d * t1);
        return true;
    }

    /// <summary>element silhouettes as the view's own strokes: each shape placed at its mapped anchor, its side strokes mirrored to the view's right, or its front strokes when its axis runs across the view; closed strokes with a fill also yield a fill</summary>
    static void DrawSilhouettes(IReadOnlyList<DrawSilhouette> silhouettes, ViewSpec v, List<DLine> lines, ref List<DFill>? fills)
    {
        var fr = v.Frame;
        foreach (var sil in silhouettes)
        {
            double depth = Vec3.Dot(sil.Shape.At - fr.Origin, fr.Dir);
            // Cut views keep only anchors between the view plane and Below. Uncut views also keep
            // anchors in front of the plane.
            if (v.Cut ? depth < 0 || depth > v.Below : depth > v.Below)
            {
                continue;
            }

            string role = v.BeyondFrom is {} bf && depth > bf + 1e-4 ? "beyond" : "projection";
            var at = fr.Map(sil.Shape.At);
            // An anchor outside the horizontal span, or above the rise's top, drops the whole
            // silhouette. Its strokes are not clipped.
            if (v.Span is {} sp && (at.X < sp.Lo || at.X > sp.Hi) || v.Rise is {} hr && at.Y > hr.Hi)
            {
                continue;
            }

            var strokes = sil.Shape.Side;
            double mirror = 1;
            if (!sil.Shape.Facing)
            {
                var a = sil.Shape.Axis!.Value;
                // h is the axis component along the view's right in plan, and u is the component
                // of the axis turned a quarter turn. Whichever is larger picks the side or front
                // strokes.
                double h = a.X * fr.Right.X + a.Y * fr.Right.Y, u = -a.Y * fr.Right.X + a.X * fr.Right.Y;
                if (Math.Abs(h) >= Math.Abs(u))
                {
                    mirror = h < 0 ? -1 : 1; //along the view: mirror to the view's right
                }
                else
                {
                    strokes = sil.Shape.Front; //across the view: the front strokes
                    mirror = u < 0 ? -1 : 1;
                }
            }

            foreach (var st in strokes)
            {
                int n = st.Points.Count;
                if (n < 2)
                {
                    continue;
                }

                var px = new Vec2[n];
                for (int i = 0; i < n; i++)
                {
                    // Only x is mirrored, so strokes never flip upside down.
                    px[i] = new Vec2(at.X + mirror * st.Points[i].X, at.Y + st.Points[i].Y);
                }

                for (int i = 0; i + 1 < (st.Closed ? n + 1 : n); i++)
                {
                    lines.Add(new(px[i], px[(i + 1) % n], role, sil.Element, sil.Class, Own: sil.Own));
                }

                // A fill needs at least three points in a closed stroke. The fill list is created
                // only when the first fill appears.
                if (st.Closed && n >= 3 && sil.Fill is {} col)
                {
                    (fills ??= []).Add(new DFill([px], sil.Element, sil.Class, col));
                }
            }
        }
    }

    /// <summary>the plan's upright: the parts reaching above the cut plane, up to the Above reach, cut at the cut plane and seen looking up; the result is flipped back to the plan's y</summary>
    static ViewDrawing DrawUp(IReadOnlyList<DrawPart> parts, ViewSpec v, Func<DrawPart, string> seamKey)
    {
        // The reach is the depth passed to HiddenLines. Without an Above value, upward drawing
        // stops 10000 above the cut.
        double cutZ = v.Frame.Origin.Z, reach = v.Above > 0 ? v.Above : 10000.0; //no Above: a fixed reach
        var bld = parts.Where(p => p.CutInPlan || !SymbolicInPlan.Contains(p.Class)).Where(p =>
        {
            // A solid with no vertices has no height band, so it is never drawn.
            if (p.Solid.Vertices.Length == 0)
            {
                return false;
            }

            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (var q in p.Solid.Vertices)
            {
                lo = Math.Min(lo, q.Z);
                hi = Math.Max(hi, q.Z);
            }

            // A part lying wholly below the cut, or starting at or beyond the reach, is left out.
            return hi > cutZ + 1e-9 && lo < cutZ + reach - 1e-9; //the part rises above the cut plane and starts below the reach
        }).ToList();
        // This frame sits at the cut height, looks up along +Z, and has y pointing along -Y. FlipY
        // later turns its output back into the plan's y.
        var f = new ViewFrame(new Vec3(0, 0, cutZ), new Vec3(1, 0, 0), new Vec3(0, -1, 0), Vec3.UnitZ);
        var (lines, cuts, hidden) = HiddenLines.Draw(bld.Select((p, i) => (p.Solid, i)).ToList(), f, true, reach, v.Hidden, bld.Select(seamKey).ToList(), smooth: bld.Select(p => p.Smooth).ToList());
        var cutPolys = new List<DPolygon>();
        var driven = new List<DLine>();
        foreach (var c in cuts)
        {
            var p = bld[c.Owner];
            // FlipY mirrors the loop, which reverses its winding. Reversing the points restores
            // the original orientation.
            var loops = c.Loops.Select(l => l.Select(FlipY).Reverse().ToArray()).ToList();
            cutPolys.Add(new DPolygon(loops, p.Element, p.Class, p.Key, p.Material));
            foreach (var loop in loops)
            {
                for (var i = 0; i < loop.Length; i++)
                {
                    driven.Add(new DLine(loop[i], loop[(i + 1) % loop.Length], "cut", p.Element, p.Class, null, null));
                }
            }
        }

        driven = SplitAtCorners(driven, cutPolys);
        foreach (var sg in lines)
        {
            var p = bld[sg.Owner];
            driven.Add(new(FlipY(sg.A), FlipY(sg.B), "projection", p.Element, p.Class));
        }

        foreach (var sg in hidden)
        {
            var p = bld[sg.Owner];
            driven.Add(new(FlipY(sg.A), FlipY(sg.B), "hidden", p.Element, p.Class));
        }

        return new ViewDrawing(cutPolys, driven);
    }

    /// <summary>splits each cut line at every cut polygon corner lying on it (within tol, away from its ends); other lines pass unchanged.</summary>
    public static List<DLine> SplitAtCorners(List<DLine> lines, IReadOnlyList<DPolygon> cuts, double tol = 1e-6)
    {
        // Corners are bucketed by floor(coordinate / 0.5). For example, (1.2, -0.3) falls in
        // bucket (2, -1).
        var cuts0 = new Dictionary<(long X, long Y), List<Vec2>>(); //corners by their 0.5 grid bucket, so each line tests only the corners near it
        foreach (var c in cuts)
        {
            foreach (var loop in c.Loops)
            {
                foreach (var q in loop)
                {
                    var b = CutKey(q);
                    if (!cuts0.TryGetValue(b, out var l))
                    {
                        l = cuts0[b] = [];
                    }

                    l.Add(q);
                }
            }
        }

        if (cuts0.Count == 0)
        {
            // With no cut corners at all, the input list itself is returned, not a copy.
            return lines;
        }

        var outLines = new List<DLine>(lines.Count);
        var at = new List<double>();
        foreach (var l in lines)
        {
            var d = l.B - l.A;
            double len2 = d.X * d.X + d.Y * d.Y;
            // Only cut lines are split. A cut line shorter than tol is also passed through, which
            // avoids dividing by a near-zero length.
            if (l.Role != "cut" || len2 < tol * tol)
            {
                outLines.Add(l);
                continue;
            }

            at.Clear();
            // The line's bounding box is widened by tol on each side, so a corner just off the box
            // edge still lands in a tested bucket.
            var (bx0, by0) = CutKey(new Vec2(Math.Min(l.A.X, l.B.X) - tol, Math.Min(l.A.Y, l.B.Y) - tol));
            var (bx1, by1) = CutKey(new Vec2(Math.Max(l.A.X, l.B.X) + tol, Math.Max(l.A.Y, l.B.Y) + tol));
            double plen = Math.Sqrt(len2);
            for (long bx = bx0; bx <= bx1; bx++)
            {
                //the line's y range over this bucket column narrows the buckets tested in y
                double y0, y1;
                if (Math.Abs(d.X) < 1e-12)
                {
                    y0 = Math.Min(l.A.Y, l.B.Y);
                    y1 = Math.Max(l.A.Y, l.B.Y);
                }
                else
                {
                    // These are the line parameters where it enters and leaves this bucket column,
                    // with the column's x edges widened by tol. Clamping to [0,1] keeps the y
                    // range within the segment itself.
                    double ta = Math.Clamp((bx * 0.5 - tol - l.A.X) / d.X, 0, 1), tb = Math.Clamp(((bx + 1) * 0.5 + tol - l.A.X) / d.X, 0, 1);
                    y0 = Math.Min(l.A.Y + d.Y * ta, l.A.Y + d.Y * tb);
                    y1 = Math.Max(l.A.Y + d.Y * ta, l.A.Y + d.Y * tb);
                }

                // The y buckets tested run from the line's y range over this column, widened by
                // tol, and are kept inside the line's overall box. A long diagonal line therefore
                // visits about one bucket row per column instead of the whole box.
                for (long by = Math.Max(by0, (long)Math.Floor((y0 - tol) / 0.5)), byEnd = Math.Min(by1, (long)Math.Floor((y1 + tol) / 0.5)); by <= byEnd; by++)
                {
                    if (!cuts0.TryGetValue((bx, by), out var ps))
                    {
                        continue;
                    }

                    foreach (var p in ps)
                    {
                        var ap = p - l.A;
                        double pt = (ap.X * d.X + ap.Y * d.Y) / len2;
                        // A corner within tol of either end is not a split point. Splitting there
                        // would leave a piece shorter than tol.
                        if (pt * plen <= tol || (1 - pt) * plen <= tol)
                        {
                            continue; //coincides with an end of the line
                        }

                        // The cross product divided by the length gives the perpendicular
                        // distance. Only corners within tol of the line split it.
                        if (Math.Abs(ap.X * d.Y - ap.Y * d.X) / plen <= tol) //the corner's distance off the line
                        {
                            at.Add(pt);
                        }
                    }
                }
            }

            if (at.Count == 0)
            {
                outLines.Add(l);
                continue;
            }

            // Split parameters may arrive in any bucket order and may repeat when corners are
            // shared, so they are sorted first.
            at.Sort();
            double f0 = 0.0;
            foreach (double f in at)
            {
                // A split point within tol of the previous one is skipped. Duplicate corners and
                // near-coincident corners then yield no zero-length pieces.
                if ((f - f0) * plen <= tol)
                {
                    continue;
                }

                outLines.Add(l with { A = l.A + d * f0, B = l.A + d * f });
                f0 = f;
            }

            // The last piece runs from the last split point to the original end B, so the pieces
            // always cover the whole line.
            outLines.Add(l with { A = l.A + d * f0 });
        }

        return outLines;
    }

    /// <summary>drops stray projection, beyond, hidden and overhead lines longer than 1.5 times the larger of the cut hull's and the model hull's diagonal; with no hull at all the lines pass unchanged</summary>
    public static List<DLine> DropStray(List<DLine> lines, (Vec2 A, Vec2 B)? cut, (Vec2 A, Vec2 B)? model)
    {
        double cutLen = cut is {} c ? (c.B - c.A).Length : 0;
        double modelLen = model is {} m ? (m.B - m.A).Length : 0;
        double hardSpan = Math.Max(cutLen, modelLen);
        // The negated test also catches NaN. With no usable hull, nothing is dropped.
        if (!(hardSpan > 1e-9))
        {
            return lines;
        }

        double limit = 1.5 * hardSpan;
        // Cut lines and symbol roles other than these four are never dropped, whatever their
        // length.
        return [.. lines.Where(l => l.Role is not ("projection" or "beyond" or "hidden" or "overhead") || (l.B - l.A).Length <= limit)];
    }

    /// <summary>classes drawn symbolically in plan: not cut unless the part says so</summary>
    public static readonly HashSet<string> SymbolicInPlan = new()
    {
        "IfcDoor", "IfcWindow", "IfcRoof", "IfcGeographicElement", "IfcStair", "IfcRamp", "IfcPavement", "ZensarenPlanting", "ZensarenEntourage", "ZensarenFeatureLine",
        "IfcFurniture", "IfcShadingDevice", "IfcTransportElement", "ZensarenTrack", "ZensarenPlatform", "ZensarenTurnout", "ZensarenCrossing", "ZensarenLevelCrossing", "IfcVirtualElement", "ZensarenTunnelLining",
    };

    /// <summary>classes drawn as hidden lines in plan when they lie entirely below the view's depth</summary>
    public static readonly HashSet<string> HiddenBelowInPlan = new() { "IfcFooting", "IfcPile" };

    /// <summary>the axis-aligned bounding box of the points, or null when there are none</summary>
    internal static (Vec2 A, Vec2 B)? Hull(IEnumerable<Vec2> ps)
    {
        // The points are materialized once, because four passes are made over them.
        var list = ps.ToList();
        if (list.Count == 0)
        {
            return null;
        }

        return (new Vec2(list.Min(p => p.X), list.Min(p => p.Y)), new Vec2(list.Max(p => p.X), list.Max(p => p.Y)));
    }

    internal static Vec2 FlipY(Vec2 p) => new(p.X, -p.Y);

    /// <summary>the point's bucket on the 0.5 grid</summary>
    internal static (long X, long Y) CutKey(Vec2 p) => ((long)Math.Floor(p.X / 0.5), (long)Math.Floor(p.Y / 0.5));
}
