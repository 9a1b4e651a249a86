/*
 * Builds the solids of a whole fitting in its own coordinates: x across and centred on 0, y
 * through the wall, and z up from the floor at 0. Frameless, ringed and garage fittings go to
 * their own builders. Every other fitting gets its jambs, head, sill rail and bars, then each
 * normalised panel gets a local list of boxes chosen by its operation. With open set,
 * OpenPanelBoxes moves or turns that panel's list. Boards come last, and the result drops every
 * box that has no volume.
 */
using Zensaren.Geometry;

namespace Zensaren.Architecture;

public static partial class Joinery
{
    /// <summary>The solids of a fitting: its frame and bars, and each panel's sash, glass, bead and grips; with <paramref name="open"/>
    /// a hinged leaf is turned a quarter out of the wall and a sliding one moved aside.</summary>
    public static List<JoineryBox> Boxes(JoinerySpec s, bool open = false)
    {
        // y0 and y1 are the frame's back and front faces, its depth centred on Offset; for
        // example, Offset 0 and Depth 0.07 give y0 = -0.035 and y1 = 0.035.
        var frame = s.Frame;
        var y0 = frame.Offset - frame.Depth / 2;
        var y1 = frame.Offset + frame.Depth / 2;
        // A frameless fitting returns at once with its own boxes and boards along the full outer
        // rectangle; it gets no frame, bars or leaves, and open has no effect on it.
        if (s.Frameless != null)
        {
            var frameless = new List<JoineryBox>();
            frameless.AddRange(Frameless.Boxes(s));
            frameless.AddRange(Boards(s, y0, y1, new CellRect(-s.Width / 2, s.Width / 2, 0, s.Height)));
            return frameless;
        }

        // These early returns skip the open-state handling and the final zero-volume filter at the
        // end of the method.
        if (JoineryShapes.Ringed(s)) return JoineryShapes.RoundBoxes(s, y0, y1);
        if (GarageDoors.Of(s)) return GarageDoors.Boxes(s);
        var outer = new CellRect(-s.Width / 2, s.Width / 2, 0, s.Height);
        var inner = InnerRect(s);
        var headed = JoineryShapes.Headed(s);
        // Without a head the jambs run the full height, and the plain head below closes the top.
        var springZ = headed ? JoineryShapes.Spring(s) : s.Height;
        var members = new List<JoineryBox>();
        // The jambs run from the floor to the spring line under a head, else to the top; then the head and, over a sill, the sill rail.
        members.AddRange(WithSection(new JoineryBox("frame", new(outer.X0, y0, 0), new(inner.X0, y1, springZ)), s.FrameSection, upright: true, inward: 1));
        // The right jamb mirrors the left one, so its section faces inward with -1.
        members.AddRange(WithSection(new JoineryBox("frame", new(inner.X1, y0, 0), new(outer.X1, y1, springZ)), s.FrameSection, upright: true, inward: -1));
        if (headed) members.AddRange(JoineryShapes.HeadBoxes(s, y0, y1));
        else members.AddRange(WithSection(new JoineryBox("frame", new(inner.X0, y0, inner.Z1), new(inner.X1, y1, s.Height)), s.FrameSection, upright: false, inward: -1));
        // The sill rail exists only when the opening starts above the floor: always for a window,
        // and for a door only when its threshold is positive.
        if (inner.Z0 > 1e-6) members.AddRange(WithSection(new JoineryBox("frame", new(inner.X0, y0, 0), new(inner.X1, y1, inner.Z0)), s.FrameSection, upright: false, inward: 1));
        // Rebates, overlaps and drips are drawn only where no section of their own is given.
        bool plainFrame = s.FrameSection == null,
            plainSash = s.SashSection == null;

        // Normalised covers every grid cell exactly once, so each cell's solids are drawn once
        // below.
        var panels = Normalised(s);
        var sash = s.Sash;
        // A sliding leaf's track is the sash depth, capped at half the frame so two tracks fit
        // side by side; with sash depth 0.075 and frame depth 0.07 the track is 0.035, inner
        // y0..y0+0.035 and outer y1-0.035..y1.
        var track = Math.Min(sash.Depth, frame.Depth / 2);
        // Bars takes the track depth so a mullion that a leaf slides past is cut back to keep that
        // track clear.
        members.AddRange(Bars(s, panels, y0, y1, track));
        // Each bottom-row door sash stands on a rail from inner.Z0 up to its cell's bottom, which
        // PanelRect has raised by one frame width.
        foreach (var p in panels.Where(q => RailUnder(s, q)))
        {
            var rect = PanelRect(s, p);
            members.AddRange(WithSection(new JoineryBox("frame", new(rect.X0, y0, inner.Z0), new(rect.X1, y1, rect.Z0)), s.FrameSection, upright: false, inward: 1));
        }

        var profile = s.Profile;
        var meetings = Meetings(s);
        var tracks = HasTracks(s, panels);
        foreach (var p in panels)
        {
            var rect = PanelRect(s, p);
            // Meetings pairs only framed doors' hinged leaves, so every other panel gets no
            // meeting and keeps its full cell.
            var meeting = meetings.FirstOrDefault(m => m.Left == p || m.Right == p);
            var leaf = meeting == null ? null : new LeafMeeting(meeting, p, rect, s.Meeting);
            // A meeting leaf is cut back to the middle of the rebate, and every box below uses
            // that trimmed rectangle.
            if (leaf != null) rect = leaf.Body;
            var solid = InfillOf(p) == "solid";
            // The sash depth is centred on the frame offset; only a sliding window sash moves
            // these two values onto its track.
            var sashBack = frame.Offset - sash.Depth / 2;
            var sashFront = frame.Offset + sash.Depth / 2;
            // A solid infill takes the thicker of leaf and glass thickness; a glazed one is as
            // thick as the glass.
            var leafThickness = solid ? Math.Max(sash.LeafThickness, sash.GlassThickness) : sash.GlassThickness;
            var panelBoxes = new List<JoineryBox>();

            // A null outline means a plain rectangular pane; Surround and Slab then fall back to
            // axis-aligned boxes.
            List<Vec2>? Outline(double inset) => JoineryShapes.PaneOutline(s, rect, inset);

            IEnumerable<JoineryBox> Surround(double outerInset, double innerInset, double ya, double yb, string role)
            {
                // A ring with no width or no depth yields nothing, for example Surround(0, 0,
                // ...).
                if (innerInset - outerInset <= 1e-6 || yb - ya <= 1e-6) return [];
                var outline = Outline(outerInset);
                var hole = Outline(innerInset);
                // Without outlines the ring is four boxes on the rectangle inset by outerInset; a
                // negative outerInset, such as the overlap below, grows the rectangle outward.
                if (outline == null || hole == null) return Ring(Inset(rect, outerInset), innerInset - outerInset, ya, yb, role);
                return [JoineryShapes.Prism(role, outline, ya, yb) with { Holes = [hole] }];
            }

            JoineryBox Slab(string role, double inset, double y, double t) => Outline(inset) is { } outline
                ? JoineryShapes.Prism(role, outline, y - t / 2, y + t / 2)
                : new JoineryBox(role, new(rect.X0 + inset, y - t / 2, rect.Z0 + inset), new(rect.X1 - inset, y + t / 2, rect.Z1 - inset));

            // The lift-and-slide leaf stays on the inner track whether the fitting is a door or
            // not.
            if (LiftSlides(p.Operation))
            {
                // A lift-and-slide leaf runs on the inner track.
                var lo = y0;
                var hi = y0 + track;
                var mid = (lo + hi) / 2;
                panelBoxes.AddRange(Ring(rect, sash.Width, lo, hi, "leaf"));
                // The infill is capped at the track depth so it never leaves the track.
                var glassT = Math.Min(leafThickness, track);
                panelBoxes.Add(new JoineryBox(solid ? "leaf" : "glass", new(rect.X0 + sash.Width, mid - glassT / 2, rect.Z0 + sash.Width),
                    new(rect.X1 - sash.Width, mid + glassT / 2, rect.Z1 - sash.Width)));
                // Only the inner face gets a grip here, on y0 facing backward.
                panelBoxes.AddRange(HandleBoxes(s, rect, p.Operation, lo, -1, true));
            }
            else if (IsDoorLeaf(p.Operation))
            {
                // A door leaf is as thick as LeafThickness, centred on the frame offset, whatever
                // the sash depth.
                var thickness = sash.LeafThickness;
                var ly0 = frame.Offset - thickness / 2;
                var ly1 = frame.Offset + thickness / 2;
                if (!solid)
                {
                    panelBoxes.AddRange(Surround(0, sash.Width, ly0, ly1, "leaf"));
                    panelBoxes.Add(Slab("glass", sash.Width, frame.Offset, sash.GlassThickness));
                    // The glazed leaf's bead is a strip 0.018 deep behind the glass's back face,
                    // reaching from the leaf's edge width in by the profile's bead.
                    if (profile != null)
                        panelBoxes.AddRange(Surround(sash.Width, sash.Width + profile.Bead, frame.Offset - sash.GlassThickness / 2 - 0.018,
                            frame.Offset - sash.GlassThickness / 2, "leaf"));
                }
                else panelBoxes.Add(Slab("leaf", 0, frame.Offset, thickness));

                // The meeting's rebate half, astragal and bolts are added after the leaf body.
                if (leaf != null) panelBoxes.AddRange(leaf.Boxes(s, ly0, ly1));
                // Both faces get a grip, one at ly0 facing back and one at ly1 facing front; in a
                // meeting pair only the active leaf carries them, unless the pair has no meeting
                // setting.
                if (leaf == null || leaf.HasHandle)
                {
                    // HandleRect moves the active leaf's grip clear of the astragal.
                    var grip = leaf?.HandleRect ?? rect;
                    panelBoxes.AddRange(HandleBoxes(s, grip, p.Operation, ly0, -1, true));
                    panelBoxes.AddRange(HandleBoxes(s, grip, p.Operation, ly1, 1, true));
                }
            }
            else if (p.Operation == "fixed")
            {
                // A fixed light in the bottom row of a sliding fitting stands on the outer track.
                var fz = tracks && p.Row == 0 ? y1 - track / 2 : frame.Offset;
                // fz is the centre of the light's thickness, either on the outer track or at the
                // frame offset.
                if (solid) panelBoxes.Add(Slab("leaf", 0, fz, leafThickness));
                else
                {
                    panelBoxes.Add(Slab("glass", 0, fz, sash.GlassThickness));
                    // The muntins take the whole sash depth to size their thickness.
                    panelBoxes.AddRange(Muntins(s, rect, fz, sash.Depth, Outline(0)));
                }

                if (profile != null)
                {
                    // The rebate strip fills from the light's front face to the frame front, and
                    // only when the frame has no section of its own.
                    if (plainFrame && fz + leafThickness / 2 < y1)
                        panelBoxes.AddRange(Surround(0, profile.Rebate, fz + leafThickness / 2, y1, "frame"));
                    // The fixed light's bead sits behind it and counts as frame, so an open
                    // neighbour's movement never carries it along.
                    panelBoxes.AddRange(Surround(0, profile.Bead, fz - leafThickness / 2 - 0.018, fz - leafThickness / 2, "frame"));
                }
            }
            else
            {
                // Only a window's sliding sash counts as sliding here; door operations are handled
                // in the branches above.
                var sliding = !s.IsDoor && p.Operation is "sliding-left" or "sliding-right";
                var y = frame.Offset;
                // A sliding sash takes the outer track's depth when TrackOf is positive and the
                // inner one otherwise; y becomes that track's middle.
                if (sliding)
                {
                    (sashBack, sashFront) = TrackOf(s, panels, p) > 0 ? (y1 - track, y1) : (y0, y0 + track);
                    y = (sashBack + sashFront) / 2;
                }

                // A sash section is drawn only on a rectangular pane; a shaped pane's sash is
                // always a plain Surround.
                if (s.SashSection != null && Outline(0) == null)
                    panelBoxes.AddRange(SectionRing(rect, sash.Width, sashBack, sashFront, "sash", s.SashSection));
                else panelBoxes.AddRange(Surround(0, sash.Width, sashBack, sashFront, "sash"));
                // A sliding solid leaf is capped at the track depth.
                if (solid) panelBoxes.Add(Slab("leaf", sash.Width, y, sliding ? Math.Min(leafThickness, track) : leafThickness));
                else
                {
                    // The glass is capped at the sash depth that was actually chosen, so it stays
                    // inside the sash.
                    panelBoxes.Add(Slab("glass", sash.Width, y, Math.Min(sash.GlassThickness, sashFront - sashBack)));
                    // The muntins lie inside the sash ring, on a pane inset by the sash width.
                    panelBoxes.AddRange(Muntins(s, Inset(rect, sash.Width), y, sashFront - sashBack, Outline(sash.Width)));
                }

                if (profile != null)
                {
                    // The frame rebate fills from the sash front to the frame front; it is left
                    // out for a sliding sash.
                    if (plainFrame && !sliding) panelBoxes.AddRange(Surround(0, profile.Rebate, sashFront, y1, "frame"));
                    // The overlap lip reaches Overlap beyond the cell and min(0.012, sash width /
                    // 3) in, lying 0.006 deep behind the sash back.
                    if (plainSash && !sliding && profile.Overlap > 0)
                        panelBoxes.AddRange(Surround(-profile.Overlap, Math.Min(0.012, sash.Width / 3), sashBack - 0.006, sashBack, "sash"));
                    // The sash bead sits just behind the glass, from the sash's inner edge in by
                    // the profile's bead.
                    panelBoxes.AddRange(Surround(sash.Width, sash.Width + profile.Bead, y - leafThickness / 2 - 0.018, y - leafThickness / 2, "sash"));
                    // The drip is a 12 mm deep bar on the bottom rail's front, 5 to 20 mm above
                    // the cell's foot.
                    if (plainSash && !sliding && profile.Drip)
                        panelBoxes.Add(new JoineryBox("sash", new(rect.X0 + sash.Width, sashFront, rect.Z0 + 0.005), new(rect.X1 - sash.Width, sashFront + 0.012, rect.Z0 + 0.02)));
                }

                // The window grip sits on the back face, or 0.006 further back on the face of the
                // overlap lip when one was drawn.
                panelBoxes.AddRange(HandleBoxes(s, rect, p.Operation,
                    sashBack - (profile != null && plainSash && !sliding && profile.Overlap > 0 ? 0.006 : 0), -1, false));
            }

            // Opening uses the same rectangle as the boxes, which is the trimmed body for a
            // meeting leaf, and the frame's back face as the hinge line.
            members.AddRange(open ? OpenPanelBoxes(panelBoxes, p.Operation, rect, y0) : panelBoxes);
        }

        // The window's sill drip needs a plain frame, a profile with Drip set and a sill above the
        // floor.
        if (plainFrame && profile is { Drip: true } && !s.IsDoor && inner.Z0 > 1e-6)
            // A window's sill drip along the outer face.
            members.Add(new("frame", new(inner.X0, y1, inner.Z0 - 0.012), new(inner.X1, y1 + 0.015, inner.Z0)));
        members.AddRange(Boards(s, y0, y1, outer));
        // Any box whose Min-to-Max extent is 1e-6 or less on any axis is dropped, such as a rail
        // under a cell that already starts at inner.Z0.
        return members.Where(b => b.Max.X - b.Min.X > 1e-6 && b.Max.Y - b.Min.Y > 1e-6 && b.Max.Z - b.Min.Z > 1e-6).ToList();
    }

    /// <summary>A leaf drawn open: a hinged one turned a quarter about its hinge edge at the frame's back face, a sliding one moved
    /// most of its width aside; the frame stays.</summary>
    private static IEnumerable<JoineryBox> OpenPanelBoxes(IEnumerable<JoineryBox> panel, string op, CellRect r, double y0)
    {
        // Only these side-hinged operations turn; hung, pivot, folding, fixed and garage panels
        // come back unchanged.
        bool hinged = op is "swing-left" or "swing-right" or "double-acting-left" or "double-acting-right"
            or "side-left" or "tilt-turn-left" or "side-right" or "tilt-turn-right";
        // Sliding covers window sashes, door sliders, and lift- and tilt-slide leaves.
        bool sliding = op is "sliding-left" or "sliding-right" or "door-sliding-left" or "door-sliding-right" || LiftSlides(op);
        if (!hinged && !sliding) return panel;
        // The hand is taken from the suffix: a "-left" leaf hinges at, or slides toward, the
        // cell's left edge.
        var left = op.EndsWith("-left", StringComparison.Ordinal);
        if (sliding)
        {
            // A sliding leaf moves 85% of its cell width; a 1.0 wide left-hand leaf moves by dx =
            // -0.85.
            var dx = (r.X1 - r.X0) * .85 * (left ? -1 : 1);
            // Frame-role boxes such as rebates and beads stay where they are.
            return panel.Select(b => b.Role == "frame" ? b : b with {Min = new(b.Min.X + dx, b.Min.Y, b.Min.Z), Max = new(b.Max.X + dx, b.Max.Y, b.Max.Z)});
        }

        // The hinge line is the cell's left or right edge on the frame's back face y0.
        var hx = left ? r.X0 : r.X1;
        var hy = y0;
        // Turn rotates a plan point a quarter turn about the hinge: with a left hinge at (0, 0),
        // the point (0.8, 0.03) goes to (0.03, -0.8), so the leaf now lies behind the wall along
        // -y.
        Vec2 Turn(double x, double y) => left ? new Vec2(hx + (y - hy), hy - (x - hx)) : new(hx - (y - hy), hy + (x - hx));
        return panel.Select(b =>
        {
            if (b.Role == "frame") return b;
            // Two opposite corners are enough because a quarter turn maps an axis-aligned box onto
            // another; min and max rebuild it, and z is unchanged.
            var p = Turn(b.Min.X, b.Min.Y);
            var q = Turn(b.Max.X, b.Max.Y);
            return b with {Min = new(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), b.Min.Z), Max = new(Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), b.Max.Z)};
        });
    }
}
