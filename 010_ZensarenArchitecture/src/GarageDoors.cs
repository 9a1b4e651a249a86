/*
 * Works out the geometry, drawings, checks and exchange names for garage doors built from joinery
 * specs. A spec counts as a garage door when one of its panels carries an operation from
 * Operations, and G supplies a default garage record when the spec has none. Problem validates a
 * spec. SectionCount, HeadroomOf, BackroomOf and SideroomOf derive sizes unless the record
 * overrides them, and Curtain and Plane place the moving leaf. Boxes, Plan and Elevation build on
 * those helpers to produce solids and strokes, and Operation and FromIfc map kinds to and from IFC
 * names. No method here calls Problem itself, so callers that need a valid spec check it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture
{
    /// <summary>
    /// Garage doors: sectional overhead, roller, up-and-over and side-sliding
    /// sectional. Their checks, derived sizes, solids, drawings and the
    /// operations they are exchanged with.
    /// </summary>
    public static class GarageDoors
    {
        /// <summary>
        /// Target height of one sectional panel, used by SectionCount. A 2.1 m curtain gives 2.1 /
        /// 0.61 = 3.44, so it gets 4 panels.
        /// </summary>
        public const double PanelHeight = 0.61;
        /// <summary>
        /// Vertical spacing of the slat ribs on a roller curtain's solid.
        /// </summary>
        public const double SlatPitch = 0.075;
        /// <summary>
        /// Depth of a sectional leaf in Plane. It is also reused as the width of the wicket reveal
        /// strips and as the half-height of the arrowheads.
        /// </summary>
        public const double SectionalThickness = 0.04;
        /// <summary>
        /// A roller curtain's depth, centred on the frame's offset.
        /// </summary>
        public const double RollerThickness = 0.012;
        /// <summary>
        /// How far handles stand out from a face, and the gap RollBox leaves past the frame offset.
        /// </summary>
        public const double PanelThickness = 0.03;
        /// <summary>
        /// Cross-section of a guide track. TrackHeight also sets the smallest allowed bend radius,
        /// the roller bottom bar's height and a canopy door's default headroom.
        /// </summary>
        public const double TrackWidth = 0.035, TrackHeight = 0.05;
        // The bend of a standard track, and of a low-headroom one
        public const double Radius = 0.3, LowRadius = 0.1;

        /// <summary>
        /// KindOf returns whichever panel operation matches first, so the order of the panels
        /// decides the kind, not the order of this array.
        /// </summary>
        public static readonly string[] Operations = { "sectional-overhead", "roller", "up-and-over", "sectional-side-left", "sectional-side-right" };
        /// <summary>
        /// The four arrays below are checked by Problem against every spec, whatever its kind.
        /// </summary>
        public static readonly string[] Finishes = { "ribbed", "flat", "v-groove", "glazed-top" };
        public static readonly string[] Tracks = { "standard", "low-headroom", "high-lift" };
        public static readonly string[] WicketSides = { "left", "centre", "right" };
        public static readonly string[] BoxSides = { "inside", "outside" };
        public static readonly string[] Mechanisms = { "canopy", "retractable" };

        // ------------------------------------------------------------------ kind

        public static bool Is(string operation) => Operations.Contains(operation);

        /// <summary>
        /// Returns null for a spec that is not a door, or for a door whose panels carry no garage
        /// operation.
        /// </summary>
        public static string KindOf(JoinerySpec s)
        {
            if (!s.IsDoor) return null;
            return s.Panels.Select(p => p.Operation).FirstOrDefault(Is);
        }

        /// <summary>
        /// True only when KindOf finds a garage operation.
        /// </summary>
        public static bool Of(JoinerySpec s) => KindOf(s) != null;

        /// <summary>
        /// Builds a new record on each call. Its default strings all appear in Finishes,
        /// WicketSides, Tracks, BoxSides and Mechanisms, so a spec without a garage record can fail
        /// Problem only on layout or size.
        /// </summary>
        private static JoineryGarage G(JoinerySpec s)
            => s.Garage ?? new JoineryGarage(null, "ribbed", false, 0.9, "left", "standard", null, null, null, 0.6, "inside", "canopy", true);

        /// <summary>
        /// Only the overhead kind counts here. The two side-sliding kinds are matched separately by
        /// Side through their common prefix.
        /// </summary>
        private static bool Sectional(string kind) => kind == "sectional-overhead";
        private static bool Side(string kind) => kind.StartsWith("sectional-side", StringComparison.Ordinal);

        // -------------------------------------------------------- each decision

        public static string Problem(JoinerySpec s)
        {
            // Returns the first broken rule as a message, or null when every rule holds. The order
            // runs: layout, shape, outer size, allowed values, optional overrides, curtain room
            // and finally the wicket.
            string kind = KindOf(s);
            JoineryGarage g = G(s);
            // A garage door's solids and drawings are built from Curtain alone, so the spec must
            // be a single cell holding a single panel.
            if (s.Columns.Length != 1 || s.Rows.Length != 1 || s.Panels.Length != 1)
                return "A garage door fills its whole opening: one column, one row and its one panel.";
            if (s.Frameless != null || s.Bay != null || JoineryShapes.Shaped(s))
                return "A garage door is a framed rectangle: no frameless glass, no bay, no shaped head.";
            // Bounds are in metres and include their ends. For example, 0.6 m wide or 7.0 m high
            // both pass.
            if (s.Width < 0.6 || s.Width > 12.0 || s.Height < 1.5 || s.Height > 7.0)
                return "A garage door is 0.6 to 12 m wide and 1.5 to 7 m high.";
            if (!Finishes.Contains(g.Finish))
                return $"„{g.Finish}” is not a garage door's finish ({string.Join(", ", Finishes)}).";
            // These membership checks ignore the kind, so an unknown track name fails even on a
            // roller door.
            if (!Tracks.Contains(g.Track)) return $"„{g.Track}” is not a sectional door's track ({string.Join(", ", Tracks)}).";
            if (!BoxSides.Contains(g.Box)) return "A roller door's box is inside or outside its curtain.";
            if (!Mechanisms.Contains(g.Mechanism)) return "An up-and-over door is a canopy or a retractable one.";
            if (!WicketSides.Contains(g.WicketSide)) return "A wicket door stands on the left, in the centre or on the right.";

            // A null override means the value is derived elsewhere, so only a given value is
            // range-checked. Section counts outside 2 to 16 are rejected here, which matches the
            // clamp SectionCount applies to derived counts.
            if (g.Sections is int n && (n < 2 || n > 16)) return "A sectional door has 2 to 16 panels.";
            // IsFinite rejects NaN and infinities before the range comparison, because NaN would
            // slip past both the lower and the upper bound.
            if (g.Headroom is double h && (!double.IsFinite(h) || h < 0 || h > 4)) return "The headroom is 0 to 4 m.";
            if (g.Backroom is double b && (!double.IsFinite(b) || b < 0 || b > 15)) return "The backroom is 0 to 15 m.";
            if (g.Sideroom is double r && (!double.IsFinite(r) || r < 0 || r > 2)) return "The sideroom is 0 to 2 m.";
            // Lift is checked only for a high-lift track. A door 2.1 m high needs a lift above 0
            // and below 4.2 m.
            if (g.Track == "high-lift" && (!double.IsFinite(g.Lift) || g.Lift <= 0 || g.Lift >= s.Height * 2))
                return "A high-lift track rises over 0 m, and less than twice the door's height.";

            // Curtain depends on the kind and the frame. The sectional kinds widen past the
            // reveal, so this minimum of 0.4 by 0.8 m applies to the leaf, not to the opening.
            CellRect rect = Curtain(s);
            if (rect.X1 - rect.X0 < 0.4 || rect.Z1 - rect.Z0 < 0.8)
                return "The frame leaves no room for the door.";
            // Wicket rules apply only to the overhead sectional kind, which is the only kind for
            // which WicketRect returns a rectangle.
            if (Sectional(kind) && g.Wicket)
            {
                if (!double.IsFinite(g.WicketWidth) || g.WicketWidth < 0.6 || g.WicketWidth > 1.2)
                    return "A wicket door is 600 to 1200 mm wide.";
                // WicketRect keeps the wicket Radius (0.3 m) clear of the edges, hence the extra
                // 0.6. A 0.9 m wicket needs a curtain at least 1.5 m wide.
                if (rect.X1 - rect.X0 < g.WicketWidth + 0.6) return "The door is too narrow for its wicket door.";
                // WicketRect starts 0.1 m above the curtain's bottom and ends 0.2 m below its top,
                // so a 1.9 m curtain leaves a 1.6 m wicket opening.
                if (rect.Z1 - rect.Z0 < 1.9) return "A wicket door needs a door 1.9 m high at least.";
            }
            return null;
        }

        // --------------------------------------------------------------- sizes

        public static int SectionCount(JoinerySpec s)
        {
            // An explicit count wins and is returned unclamped. Otherwise side-sliding kinds
            // divide the width into about 0.55 m panels, and all other kinds divide the height by
            // PanelHeight. The 1e-9 stops an exact multiple, such as 2.44 / 0.61, from rounding up
            // to one panel too many. A 5.0 m side curtain gives ceil(9.09) = 10 panels.
            CellRect c = Curtain(s);
            if (G(s).Sections is int n) return n;
            return Side(KindOf(s) ?? "")
                ? Math.Clamp((int)Math.Ceiling((c.X1 - c.X0) / 0.55 - 1e-9), 2, 16)
                : Math.Clamp((int)Math.Ceiling((c.Z1 - c.Z0) / PanelHeight - 1e-9), 2, 16);
        }

        // The vertical run of track above the curtain
        public static double HeadroomOf(JoinerySpec s)
        {
            JoineryGarage g = G(s);
            // Without an override, a sectional door uses 0.15 m for low-headroom, lift + 0.3 for
            // high-lift and 0.3 otherwise. A roller uses 0.3 + 6% of the door height, rounded to
            // the centimetre, so 2.1 m gives 0.426, which rounds to 0.43. An up-and-over door uses
            // 0.1 when retractable and 0.05 for a canopy, and the side kinds use 0.1.
            if (g.Headroom is double h) return h;
            return KindOf(s) switch
            {
                "sectional-overhead" => (g.Track == "low-headroom" ? 0.15 : g.Track == "high-lift" ? g.Lift + Radius : Radius),
                "roller" => Math.Round(Radius + 0.06 * s.Height, 2),
                "up-and-over" => g.Mechanism == "retractable" ? LowRadius : TrackHeight,
                _ => LowRadius,
            };
        }

        // The horizontal run of track behind the curtain
        public static double BackroomOf(JoinerySpec s)
        {
            JoineryGarage g = G(s);
            // Uses the spec's full height, not the curtain's. A sectional door adds 0.5 m to that
            // height, or to max(height − lift, 0.5) on a high-lift track, so 2.1 m with a 0.6 lift
            // gives 2.0. A roller matches its headroom because RollBox is square, a canopy takes
            // two thirds of the height (2.1 gives 1.4), and side kinds take the curtain width plus
            // the sideroom.
            if (g.Backroom is double b) return b;
            CellRect c = Curtain(s);
            double height = s.Height;
            return KindOf(s) switch
            {
                "sectional-overhead" => Math.Round((g.Track == "high-lift" ? Math.Max(height - g.Lift, 0.5) : height) + 0.5, 3),
                "roller" => HeadroomOf(s),
                "up-and-over" => Math.Round(g.Mechanism == "retractable" ? height + 0.2 : height * 2.0 / 3.0, 3),
                _ => Math.Round((c.X1 - c.X0) + SideroomOf(s), 3),
            };
        }

        // The vertical strip kept clear beside the reveal, for the hardware
        public static double SideroomOf(JoinerySpec s)
        {
            // An override wins. Otherwise each kind has a fixed default, and the side kinds' 0.3
            // also becomes their plan bend radius in SideSliding and Plan.
            if (G(s).Sideroom is double r) return r;
            return KindOf(s) switch
            {
                "sectional-overhead" => LowRadius,
                "roller" => 0.08,
                "up-and-over" => TrackHeight,
                _ => Radius,
            };
        }

        // -------------------------------------------------------------- planes

        // The curtain's own rectangle. The sectional kinds reach past the
        // reveal by half the frame; an up-and-over leaf stays just inside it.
        public static CellRect Curtain(JoinerySpec s)
        {
            // The sectional kinds grow by half the frame width at the left, the right and the top,
            // but keep the room's bottom. An inner X0 of −1.2 with a 0.1 m frame becomes −1.25. An
            // up-and-over leaf is inset 5 mm at the sides and top and 10 mm at the bottom. A
            // roller, or a spec of no garage kind, keeps the inner rectangle.
            CellRect room = Joinery.InnerRect(s);
            double box = s.Frame.Width / 2;
            return KindOf(s) switch
            {
                "sectional-overhead" or "sectional-side-left" or "sectional-side-right"
                    => new CellRect(room.X0 - box, room.X1 + box, room.Z0, room.Z1 + box),
                "up-and-over" => new CellRect(room.X0 + 0.005, room.X1 - 0.005, room.Z0 + 0.01, room.Z1 - 0.005),
                _ => room,
            };
        }

        // The curtain's outside and inside faces. A roller curtain and an
        // up-and-over leaf sit on the frame's centre plane; a sectional leaf
        // stands against the frame's outer face.
        public static (double OutsideY, double InsideY) Plane(JoinerySpec s)
        {
            // The first value is always the smaller y. With offset 0 and depth 0.1, a sectional
            // leaf spans −0.09 to −0.05, flush against the frame face at −0.05, while a roller
            // spans −0.006 to 0.006 and an up-and-over leaf spans −0.015 to 0.015.
            JoineryFrame f = s.Frame;
            double inside = f.Offset - f.Depth / 2;
            return KindOf(s) switch
            {
                "roller" => (f.Offset - RollerThickness / 2, f.Offset + RollerThickness / 2),
                "up-and-over" => (f.Offset - 0.015, f.Offset + 0.015),
                _ => (inside - SectionalThickness, inside),
            };
        }

        /// <summary>
        /// The frame face at the smaller y. Backroom runs are measured from this face towards still
        /// smaller y, as Inside − BackroomOf.
        /// </summary>
        private static double Inside(JoinerySpec s) => s.Frame.Offset - s.Frame.Depth / 2;

        // ----------------------------------------------------------- geometry

        // The panels, from the bottom row up
        public static List<(double Bottom, double Top)> SectionBands(JoinerySpec s)
        {
            // The bands are equal in height and listed bottom first, so index 0 is the bottom
            // panel. A 2.2 m curtain in 4 panels gives bands 0.55 m high.
            CellRect r = Curtain(s);
            int n = SectionCount(s);
            double each = (r.Z1 - r.Z0) / n;
            return Enumerable.Range(0, n).Select(i => (r.Z0 + i * each, r.Z0 + (i + 1) * each)).ToList();
        }

        public static List<(double Left, double Right)> SideBands(JoinerySpec s)
        {
            // The bands are equal in width and listed left to right.
            CellRect r = Curtain(s);
            int n = SectionCount(s);
            double each = (r.X1 - r.X0) / n;
            return Enumerable.Range(0, n).Select(i => (r.X0 + i * each, r.X0 + (i + 1) * each)).ToList();
        }

        // A wicket door's opening, where the sectional panel at its place is cut
        public static CellRect? WicketRect(JoinerySpec s)
        {
            // Left and right wickets sit Radius in from that curtain edge, and a centred one
            // straddles the curtain's middle. On a curtain from −1.25 to 1.25, a 0.9 m centred
            // wicket spans −0.45 to 0.45.
            JoineryGarage g = G(s);
            if (!g.Wicket || KindOf(s) != "sectional-overhead") return null;
            CellRect r = Curtain(s);
            double left = g.WicketSide switch
            {
                "centre" => -g.WicketWidth / 2 + (r.X0 + r.X1) / 2,
                "right" => r.X1 - Radius - g.WicketWidth,
                _ => r.X0 + Radius,
            };
            // The top is capped at 2.05 m above the curtain bottom on tall doors, and at 0.2 m
            // under the curtain top on short ones.
            return new CellRect(left, left + g.WicketWidth, r.Z0 + LowRadius, Math.Min(r.Z1 - 0.2, r.Z0 + 2.05));
        }

        // The guide track's top, its bend radius, the top of its vertical leg
        // and its centre-line in plan
        public static (double Top, double Radius, double Vertical, double YCentre) TrackLine(JoinerySpec s)
        {
            // Top equals the door height plus headroom, less 0.06. The bend radius is clamped so
            // it is never below TrackHeight and never reaches closer than Radius to the floor. For
            // a 2.1 m door on a standard track, top is 2.34, the radius is 0.3 and the vertical
            // leg ends at 2.04. The centre line lies half a track width plus 5 mm beyond the
            // leaf's outer face.
            JoineryGarage g = G(s);
            double plane = Plane(s).OutsideY;
            double top = s.Height + HeadroomOf(s) - 0.06;
            double rad = g.Track == "low-headroom" ? LowRadius : Radius;
            rad = Math.Max(TrackHeight, Math.Min(rad, top - Radius));
            return (top, rad, top - rad, plane - TrackWidth / 2 - 0.005);
        }

        // -------------------------------------------------------------- solids

        // One axis-aligned solid, named by its role
        private static JoineryBox B(string role, double x0, double x1, double y0, double y1, double z0, double z1)
            => new(role, new Vec3(Math.Min(x0, x1), Math.Min(y0, y1), Math.Min(z0, z1)), new Vec3(Math.Max(x0, x1), Math.Max(y0, y1), Math.Max(z0, z1)), null, null);

        // The frame's sides and head, a sill where the opening stands clear of
        // the floor, and then the door of its kind
        public static List<JoineryBox> Boxes(JoinerySpec s)
        {
            // The two jambs run from the frame's outer edges ±Width/2 to the room's sides, the
            // head runs from the room's top to the full height, and all of them use the frame's
            // full depth around its offset.
            JoineryFrame f = s.Frame;
            double outY = f.Offset - f.Depth / 2, inY = f.Offset + f.Depth / 2;
            CellRect room = Joinery.InnerRect(s);
            var boxes = new List<JoineryBox>
            {
                B("frame", -s.Width / 2, room.X0, outY, inY, 0, s.Height),
                B("frame", room.X1, s.Width / 2, outY, inY, 0, s.Height),
                B("frame", room.X0, room.X1, outY, inY, room.Z1, s.Height),
            };
            // A sill is added only when the opening stands more than 1e-6 above the floor. When it
            // does not, the zero-height box is skipped rather than added.
            if (room.Z0 > 1e-6) boxes.Add(B("frame", room.X0, room.X1, outY, inY, 0, room.Z0));
            // Side-sliding kinds, and any spec of no garage kind, fall to SideSliding.
            switch (KindOf(s))
            {
                case "sectional-overhead": Sectional(s, boxes); break;
                case "roller": Roller(s, boxes); break;
                case "up-and-over": UpAndOver(s, boxes); break;
                default: SideSliding(s, boxes); break;
            }
            // Drops every box that is thinner than 1e-6 along any axis, such as a jamb when the
            // room reaches the frame's edge.
            return boxes.Where(b => b.Max.X - b.Min.X > 1e-6 && b.Max.Y - b.Min.Y > 1e-6 && b.Max.Z - b.Min.Z > 1e-6).ToList();
        }

        // The relief on one leaf face: ribs, or V-grooved boards, across or
        // along it
        private static IEnumerable<JoineryBox> Face(string finish, double x0, double x1, double z0, double z1, double yOut, bool across)
        {
            // Across mode gives vertical ribs about 0.1 m apart, always at least one. A 2.5 m leaf
            // gets round(25) = 25 divisions and so 24 ribs, each 20 mm wide and 5 mm proud. Along
            // mode always gives three horizontal ribs at the quarter heights.
            if (finish == "ribbed")
            {
                int ribs = Math.Max(2, (int)Math.Round((across ? x1 - x0 : z1 - z0) / LowRadius));
                if (across)
                    for (int i = 1; i < ribs; i++)
                    {
                        double x = x0 + (x1 - x0) * i / ribs;
                        yield return B("leaf", x - 0.01, x + 0.01, yOut, yOut + 0.005, z0 + 0.02, z1 - 0.02);
                    }
                else
                    for (int i = 1; i <= 3; i++)
                    {
                        double z = z0 + (z1 - z0) * i / 4;
                        yield return B("leaf", x0 + 0.02, x1 - 0.02, yOut, yOut + 0.005, z - 0.01, z + 0.01);
                    }
            }
            else if (finish == "v-groove")
            {
                // V-groove boards cover the whole face, standing 4 mm proud. Each inner board edge
                // is trimmed by 2 mm, which leaves 4 mm grooves between boards. Flat and
                // glazed-top finishes yield nothing here.
                if (across)
                {
                    int n = Math.Max(1, (int)Math.Round((x1 - x0) / LowRadius));
                    for (int i = 0; i < n; i++)
                        yield return B("leaf", x0 + (x1 - x0) * i / n + (i > 0 ? 0.002 : 0), x0 + (x1 - x0) * (i + 1) / n - (i < n - 1 ? 0.002 : 0), yOut, yOut + 0.004, z0, z1);
                }
                else
                {
                    int n = Math.Max(1, (int)Math.Round((z1 - z0) / LowRadius));
                    for (int i = 0; i < n; i++)
                        yield return B("leaf", x0, x1, yOut, yOut + 0.004, z0 + (z1 - z0) * i / n + (i > 0 ? 0.002 : 0), z0 + (z1 - z0) * (i + 1) / n - (i < n - 1 ? 0.002 : 0));
                }
            }
        }

        // A panel's glazing, as the gap between its two rails and its mullions
        private static IEnumerable<JoineryBox> Windows(double x0, double x1, double z0, double z1, double ya, double yb)
        {
            // Splits the width into roughly 0.7 m panes, with at least 2, and n + 1 mullions 0.1 m
            // wide. A 2.5 m panel gets n = 4 panes of (2.5 − 0.5) / 4 = 0.5 m, and the last
            // mullion ends exactly at x1.
            int n = Math.Max(2, (int)Math.Round((x1 - x0) / 0.7));
            double pane = (x1 - x0 - (n + 1) * LowRadius) / n;
            // Falls back to one solid leaf when the panes would be narrower than a mullion, or
            // when the 80 mm rails top and bottom would leave under 0.1 m of glass.
            if (pane < LowRadius || z1 - z0 < 0.26)
            {
                yield return B("leaf", x0, x1, ya, yb, z0, z1);
                yield break;
            }
            yield return B("leaf", x0, x1, ya, yb, z0, z0 + 0.08);
            yield return B("leaf", x0, x1, ya, yb, z1 - 0.08, z1);
            // The glass is 20 mm thick and centred in the leaf's depth. Rails and mullions take
            // the full depth from ya to yb.
            double mid = (ya + yb) / 2;
            for (int i = 0; i <= n; i++)
            {
                double x = x0 + i * (pane + LowRadius);
                yield return B("leaf", x, x + LowRadius, ya, yb, z0 + 0.08, z1 - 0.08);
                if (i < n) yield return B("glass", x + LowRadius, x + LowRadius + pane, mid - 0.01, mid + 0.01, z0 + 0.08, z1 - 0.08);
            }
        }

        /// <summary>
        /// Each band becomes its own leaf. Only the top band is glazed on a glazed-top door, and
        /// the other bands take along-mode relief, meaning horizontal ribs.
        /// </summary>
        private static void Sectional(JoinerySpec s, List<JoineryBox> o)
        {
            JoineryGarage g = G(s);
            CellRect r = Curtain(s);
            var (outY, inY) = Plane(s);
            var bands = SectionBands(s);

            for (int k = 0; k < bands.Count; k++)
            {
                // Trims 2 mm off each inner joint so neighbouring panels leave a 4 mm gap, while
                // the curtain's outer bottom and top stay exact.
                double z0 = bands[k].Bottom + (k > 0 ? 0.002 : 0), z1 = bands[k].Top - (k < bands.Count - 1 ? 0.002 : 0);
                bool last = k == bands.Count - 1;
                if (g.Finish == "glazed-top" && last)
                    o.AddRange(Windows(r.X0, r.X1, z0, z1, outY, inY));
                else
                {
                    // A V-groove leaf stops 4 mm short of its inner face, and Face's 4 mm boards
                    // then bring the surface back to that face.
                    o.Add(B("leaf", r.X0, r.X1, outY, g.Finish == "v-groove" ? inY - 0.004 : inY, z0, z1));
                    o.AddRange(Face(g.Finish, r.X0, r.X1, z0, z1, g.Finish == "v-groove" ? inY - 0.004 : inY, false));
                }
            }

            // The wicket door's leaf, and its little reveal, where it stands
            if (WicketRect(s) is CellRect w)
            {
                // The reveal sits on the leaf's inner face, pushed out 5 mm when ribbed so it
                // clears the ribs. It consists of four 40 mm strips, 8 mm deep, around the wicket.
                double yf = inY + (g.Finish == "ribbed" ? 0.005 : 0);
                o.Add(B("frame", w.X0, w.X0 + SectionalThickness, yf, yf + 0.008, w.Z0, w.Z1));
                o.Add(B("frame", w.X1 - SectionalThickness, w.X1, yf, yf + 0.008, w.Z0, w.Z1));
                o.Add(B("frame", w.X0 + SectionalThickness, w.X1 - SectionalThickness, yf, yf + 0.008, w.Z0, w.Z0 + SectionalThickness));
                o.Add(B("frame", w.X0 + SectionalThickness, w.X1 - SectionalThickness, yf, yf + 0.008, w.Z1 - SectionalThickness, w.Z1));
                // Handles are placed on the wicket through Joinery.HandleBoxes: one call at the
                // leaf's outer face with −1, and one at the reveal's far face with +1.
                o.AddRange(Joinery.HandleBoxes(s, w, "swing-left", outY, -1, true));
                o.AddRange(Joinery.HandleBoxes(s, w, "swing-left", yf + 0.008, +1, true));
            }
            else
            {
                // Without a wicket door, a bar handle on the bottom panel
                double zh = bands[0].Bottom + Math.Min(Radius, (bands[0].Top - bands[0].Bottom) / 2);
                // The handle stands Radius above the bottom, or at the middle of the bottom band
                // if that is lower. It is 140 mm wide and 30 mm tall and stands PanelThickness out
                // from the outer face.
                double xh = (r.X0 + r.X1) / 2;
                o.Add(B("handle", xh - 0.07, xh + 0.07, outY - PanelThickness, outY, zh - 0.015, zh + 0.015));
            }

            // With Tracks off, no hardware is added at all.
            if (!g.Tracks) return;
            var (top, rad, vertical, yTrack) = TrackLine(s);
            // The horizontal run ends at the further (smaller y) of the backroom limit and a point
            // just past the bend. With Inside −0.05 and backroom 2.6, it ends at −2.65 instead of
            // −0.46.
            double iX = Math.Min(Inside(s) - BackroomOf(s), yTrack - rad - TrackHeight);
            // One track at each curtain edge. Each has a vertical leg from the floor to the bend,
            // the bend, and a horizontal leg at the top running from the bend back to iX.
            foreach (var (x0, x1) in new[] { (r.X0, r.X0 + TrackWidth), (r.X1 - TrackWidth, r.X1) })
            {
                o.Add(B("hardware", x0, x1, yTrack - TrackWidth / 2, yTrack + TrackWidth / 2, 0, vertical));
                o.AddRange(Bend(x0, x1, yTrack, vertical, rad));
                o.Add(B("hardware", x0, x1, iX, yTrack - rad, top - TrackHeight / 2, top + TrackHeight / 2));
            }
            // A 40 mm cross bar joins the two tracks' back ends.
            o.Add(B("hardware", r.X0 + TrackWidth, r.X1 - TrackWidth, iX, iX + SectionalThickness, top - 0.02, top + 0.02));
        }

        // One quarter-curve of a guide track's bend, as four planar blocks
        private static IEnumerable<JoineryBox> Bend(double xa, double xb, double yt, double zv, double rad)
        {
            // Approximates a quarter circle centred at (yt − rad, zv) with four chord blocks, each
            // padded by half a track width. The curve starts at (yt, zv), where the vertical leg
            // ends, and reaches (yt − rad, zv + rad), where TrackLine's horizontal leg begins.
            const int parts = 4;
            double half = TrackWidth / 2;
            for (int k = 0; k < parts; k++)
            {
                double a = Math.PI / 2 * k / parts, b = Math.PI / 2 * (k + 1) / parts;
                double yA = yt - rad + rad * Math.Cos(a), zA = zv + rad * Math.Sin(a), yB = yt - rad + rad * Math.Cos(b), zB = zv + rad * Math.Sin(b);
                yield return B("hardware", xa, xb, Math.Min(yA, yB) - half, Math.Max(yA, yB) + half, Math.Min(zA, zB) - half, Math.Max(zA, zB) + half);
            }
        }

        // The curtain box above and beyond the opening it winds from
        public static (double Y0, double Y1, double Z0, double Z1) RollBox(JoinerySpec s)
        {
            // The box is square in section, with both its height and its depth equal to the
            // headroom, and it sits from the door height upwards. An outside box starts 30 mm
            // below the frame offset and runs towards larger y; an inside one ends 30 mm past it
            // and runs towards smaller y. With headroom 0.43 and offset 0, an outside box spans y
            // −0.03 to 0.40.
            double head = HeadroomOf(s);
            double offset = s.Frame.Offset;
            return G(s).Box == "outside"
                ? (offset - PanelThickness, offset - PanelThickness + head, s.Height, s.Height + head)
                : (offset + PanelThickness - head, offset + PanelThickness, s.Height, s.Height + head);
        }

        private static void Roller(JoinerySpec s, List<JoineryBox> o)
        {
            // The sheet extends 10 mm past each side. It starts above the bottom bar and reaches a
            // frame width above the curtain top, into the box.
            CellRect r = Curtain(s);
            var (outY, inY) = Plane(s);

            // The curtain itself, a sheet of slats hung flat against its plane
            o.Add(B("leaf", r.X0 - 0.01, r.X1 + 0.01, outY, inY, r.Z0 + TrackHeight, r.Z1 + s.Frame.Width));
            // Ribs 12 mm tall and 4 mm proud sit every 75 mm above the bar. None is placed within
            // 10 mm of the curtain top.
            for (double z = r.Z0 + TrackHeight + SlatPitch; z < r.Z1 - 0.01; z += SlatPitch)
                o.Add(B("leaf", r.X0, r.X1, inY, inY + 0.004, z - 0.006, z + 0.006));

            // The bottom bar the curtain's last panel hangs on
            o.Add(B("hardware", r.X0, r.X1, outY - 0.01, inY + 0.01, r.Z0, r.Z0 + TrackHeight));

            // The drum's box, above and beyond the opening
            var (yt0, yt1, z0, z1) = RollBox(s);
            // The box spans the frame's full width, not just the curtain's.
            o.Add(B("frame", -s.Width / 2, s.Width / 2, yt0, yt1, z0, z1));
        }

        private static void UpAndOver(JoinerySpec s, List<JoineryBox> o)
        {
            // An up-and-over door is a single leaf with across-mode relief, meaning vertical ribs.
            JoineryGarage g = G(s);
            CellRect r = Curtain(s);
            var (outY, inY) = Plane(s);

            if (g.Finish == "glazed-top")
            {
                // The glazed strip takes the top quarter of the leaf, capped at 0.4 m: a 2.0 m
                // leaf glazes 0.4 m and a 1.2 m leaf glazes 0.3 m.
                double lintel = Math.Min(0.4, (r.Z1 - r.Z0) / 4);
                o.Add(B("leaf", r.X0, r.X1, outY, inY, r.Z0, r.Z1 - lintel));
                o.AddRange(Windows(r.X0, r.X1, r.Z1 - lintel, r.Z1, outY, inY));
            }
            else
            {
                o.Add(B("leaf", r.X0, r.X1, outY, g.Finish == "v-groove" ? inY - 0.004 : inY, r.Z0, r.Z1));
                o.AddRange(Face(g.Finish, r.X0, r.X1, r.Z0, r.Z1, g.Finish == "v-groove" ? inY - 0.004 : inY, true));
            }
            // Both handles are centred on x = 0, the centre line of the frame laid out from
            // −Width/2 to Width/2. Their height is 1.0 m above the curtain bottom, or half the
            // curtain height on short doors.
            double z = r.Z0 + Math.Min(1.0, (r.Z1 - r.Z0) / 2);
            o.Add(B("handle", -0.07, +0.07, outY - PanelThickness, outY, z - 0.015, z + 0.015));
            // A pull handle on the inside face, reached from within
            o.Add(B("handle", -0.07, +0.07, inY, inY + PanelThickness, z - 0.015, z + 0.015));

            // With Tracks off, no hardware is added at all.
            if (!g.Tracks) return;
            double iX = Inside(s);
            if (g.Mechanism == "retractable")
            {
                // A retractable door gets two horizontal tracks at its head. Each runs from iX −
                // BackroomOf to the leaf's outer face, and their top lies at least 0.06 m above
                // the door, or at the headroom less 0.02.
                double top = s.Height + Math.Max(0.06, HeadroomOf(s) - 0.02);
                foreach (var (x0, x1) in new[] { (r.X0, r.X0 + TrackWidth), (r.X1 - TrackWidth, r.X1) })
                    o.Add(B("hardware", x0, x1, iX - BackroomOf(s), outY, top - TrackWidth, top));
            }
            else
            {
                // A canopy door instead gets a 30 mm hinge pair at each side. An arm reaching 0.35
                // m out from the outer face sits at 55% of the curtain height, and a strut rises
                // to it from 0.1 m above the curtain bottom.
                foreach (var (x0, x1) in new[] { (r.X0, r.X0 + PanelThickness), (r.X1 - PanelThickness, r.X1) })
                {
                    double zHinge = r.Z0 + (r.Z1 - r.Z0) * 0.55;
                    o.Add(B("hardware", x0, x1, outY - 0.35, outY, zHinge - 0.02, zHinge + 0.02));
                    o.Add(B("hardware", x0, x1, outY - TrackHeight, outY - 0.02, r.Z0 + LowRadius, zHinge - 0.02));
                }
            }
        }

        private static void SideSliding(JoinerySpec s, List<JoineryBox> o)
        {
            // The leaves are vertical bands, each at full curtain height. Glazed-top glazes the
            // top strip of every band, and other finishes get horizontal ribs.
            JoineryGarage g = G(s);
            CellRect r = Curtain(s);
            var (outY, inY) = Plane(s);
            var bands = SideBands(s);

            for (int k = 0; k < bands.Count; k++)
            {
                double x0 = bands[k].Left + (k > 0 ? 0.002 : 0), x1 = bands[k].Right - (k < bands.Count - 1 ? 0.002 : 0);
                if (g.Finish == "glazed-top")
                {
                    double lintel = Math.Min(0.4, (r.Z1 - r.Z0) / 4);
                    o.Add(B("leaf", x0, x1, outY, inY, r.Z0, r.Z1 - lintel));
                    o.AddRange(Windows(x0, x1, r.Z1 - lintel, r.Z1, outY, inY));
                }
                else
                {
                    o.Add(B("leaf", x0, x1, outY, g.Finish == "v-groove" ? inY - 0.004 : inY, r.Z0, r.Z1));
                    o.AddRange(Face(g.Finish, x0, x1, r.Z0, r.Z1, g.Finish == "v-groove" ? inY - 0.004 : inY, false));
                }
            }
            // The handle goes near the edge opposite the end where the head track bends back: the
            // right edge for side-left and the left edge for side-right. It sits at a fixed 0.95
            // to 1.15 m above z = 0, whatever the sill height.
            bool left = KindOf(s) == "sectional-side-left";
            double xh = left ? r.X1 - 0.12 : r.X0 + 0.12;
            o.Add(B("handle", xh - 0.015, xh + 0.015, outY - PanelThickness, outY, 0.95, 1.15));
            if (!g.Tracks) return;

            // One guide track along the head, and a bend at one end turning it
            // back along the wall
            double yTrack = outY - TrackWidth / 2 - 0.005;
            // The bend radius follows the sideroom but is never less than TrackHeight.
            double rad = Math.Max(TrackHeight, SideroomOf(s));
            double xEnd = left ? r.X0 : r.X1, sg = left ? -1 : 1;
            o.Add(B("hardware", r.X0, r.X1, yTrack - TrackWidth / 2, yTrack + TrackWidth / 2, r.Z1, r.Z1 + TrackHeight));
            // A plan bend of four chord blocks at head height, running from (xEnd, yTrack) to
            // (xEnd + sg·rad, yTrack − rad). The zA and zB values are plan y positions.
            for (int k = 0; k < 4; k++)
            {
                double xA = xEnd + sg * rad * Math.Sin(Math.PI / 2 * k / 4), zA = yTrack - rad + rad * Math.Cos(Math.PI / 2 * k / 4);
                double xB = xEnd + sg * rad * Math.Sin(Math.PI / 2 * (k + 1) / 4), zB = yTrack - rad + rad * Math.Cos(Math.PI / 2 * (k + 1) / 4);
                o.Add(B("hardware", Math.Min(xA, xB) - TrackWidth / 2, Math.Max(xA, xB) + TrackWidth / 2, Math.Min(zA, zB) - TrackWidth / 2, Math.Max(zA, zB) + TrackWidth / 2, r.Z1, r.Z1 + TrackHeight));
            }
            // The run back along the wall starts where the bend ends and reaches the backroom
            // limit, or at least TrackHeight past the bend.
            double xv = xEnd + sg * rad;
            o.Add(B("hardware", xv - TrackWidth / 2, xv + TrackWidth / 2, Math.Min(Inside(s) - BackroomOf(s), yTrack - rad - TrackHeight), yTrack - rad, r.Z1, r.Z1 + TrackHeight));
        }

        // ------------------------------------------------------------- drawing

        private static JStroke Rect(double x0, double y0, double x1, double y1, string w, bool dashed = false)
            => new(new[] { new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1) }, w, true, dashed);

        /// <summary>
        /// An open two-point stroke, unlike Rect, which closes its four corners.
        /// </summary>
        private static JStroke Line(Vec2 a, Vec2 b, string w, bool dashed = false) => new(new[] { a, b }, w, false, dashed);

        // The plan: the curtain cut and, dashed, its tracks and the room it
        // takes when open
        public static List<JStroke> Plan(JoinerySpec s, double z, int level)
        {
            // Level 0 or below draws the curtain as a single centre line, and higher levels draw
            // its thickness. The track cross-sections for a sectional door appear only from level
            // 2.
            var list = new List<JStroke>();
            string kind = KindOf(s);
            JoineryGarage g = G(s);
            CellRect r = Curtain(s);
            var (outY, inY) = Plane(s);

            // The curtain, as one line at low detail and as its thickness above
            double mid = (outY + inY) / 2;
            if (level <= 0)
                list.Add(Line(new Vec2(r.X0, mid), new Vec2(r.X1, mid), "cut"));
            else
                list.Add(Rect(r.X0, outY, r.X1, inY, "cut"));

            // iX is the backroom limit measured from the frame face, and height is the curtain's
            // own height, not the door's.
            double iX = Inside(s) - BackroomOf(s), height = r.Z1 - r.Z0;
            switch (kind)
            {
                case "sectional-overhead":
                    // Matches Sectional's solids: dashed track lines run from the leaf face back
                    // to the same end point as the horizontal track, and a dashed rectangle shows
                    // the raised leaf, min(height, outY − back) deep.
                    var (_, bendRadius, _, yCentre) = TrackLine(s);
                    double back = Math.Min(iX, yCentre - bendRadius - TrackHeight);
                    if (level >= 2 && g.Tracks)
                        foreach (double x0 in new[] { r.X0, r.X1 - TrackWidth })
                            list.Add(Rect(x0, yCentre - TrackWidth / 2, x0 + TrackWidth, yCentre + TrackWidth / 2, "outline"));
                    foreach (double x in new[] { r.X0 + TrackWidth / 2, r.X1 - TrackWidth / 2 })
                        list.Add(Line(new Vec2(x, outY), new Vec2(x, back), "thin", true));
                    list.Add(Line(new Vec2(r.X0, back), new Vec2(r.X1, back), "thin", true));
                    list.Add(Rect(r.X0, outY - Math.Min(height, outY - back), r.X1, outY, "thin", true));
                    break;
                case "roller":
                    // The third and fourth tuple values, the box's z range, are not needed in
                    // plan.
                    var (bY0, bY1, _, _) = RollBox(s);
                    list.Add(Rect(-s.Width / 2, bY0, s.Width / 2, bY1, "thin", true));
                    break;
                case "up-and-over":
                    // A retractable leaf is drawn lying its full height deep behind the outer
                    // face, with lines to iX. A canopy leaf is drawn spanning two thirds of the
                    // height on one side of the curtain's mid-plane and one third on the other, so
                    // a 2.0 m leaf spans mid − 1.333 to mid + 0.667.
                    if (g.Mechanism == "retractable")
                    {
                        list.Add(Rect(r.X0, outY - height, r.X1, outY, "thin", true));
                        foreach (double x in new[] { r.X0 + TrackWidth / 2, r.X1 - TrackWidth / 2 })
                            list.Add(Line(new Vec2(x, outY), new Vec2(x, iX), "thin", true));
                    }
                    else
                        list.Add(Rect(r.X0, mid - height * 2 / 3, r.X1, mid + height / 3, "thin", true));
                    break;
                default:
                    // The head track, its bend at one end and the run back along
                    // the wall, with the stacked panels beside it
                    bool rollUp = kind == "sectional-side-left";
                    // The sign sg sends the bend towards the left edge for side-left and towards
                    // the right edge for side-right.
                    double sg = rollUp ? -1 : 1;
                    double yTrack = outY - TrackWidth / 2 - 0.005, rad = Math.Max(TrackHeight, SideroomOf(s));
                    double xEnd = rollUp ? r.X0 : r.X1;
                    double yBackTrack = Math.Min(iX, yTrack - rad - TrackHeight);
                    // Nine points from 0 to 90°, the same quarter circle that SideSliding
                    // approximates with four blocks.
                    List<Vec2> arc = Enumerable.Range(0, 9)
                        .Select(i => { double a = Math.PI / 2 * i / 8; return new Vec2(xEnd + sg * rad * Math.Sin(a), yTrack - rad + rad * Math.Cos(a)); })
                        .ToList();
                    // A single dashed polyline from the far edge along the head, through the bend,
                    // and back to the same end as the solid wall track.
                    list.Add(new JStroke(new[] { new Vec2(rollUp ? r.X1 : r.X0, yTrack) }.Concat(arc).Append(new Vec2(xEnd + sg * rad, yBackTrack)).ToArray(), "thin", false, true));
                    double xv = xEnd + sg * rad;
                    // The stacked panels are drawn as a SectionalThickness-wide strip beside the
                    // wall run, as deep as the curtain is wide, but no further than the back run
                    // reaches.
                    list.Add(Rect(xv, Math.Max(yBackTrack, yTrack - rad - (r.X1 - r.X0)), xv + sg * SectionalThickness, yTrack - rad, "thin", true));
                    // An arrow outside the door, the way it runs open
                    double xHandleCentre = (r.X0 + r.X1) / 2, halfLength = (r.X1 - r.X0) / 4, yFace = outY - 0.12;
                    // The arrow's shaft spans half the curtain width around its centre, 0.12 m in
                    // front of the outer face. The head's arms reach 0.08 m back from the tip,
                    // ±SectionalThickness to either side.
                    Vec2 tip = new(xHandleCentre + sg * halfLength, yFace);
                    list.Add(Line(new Vec2(xHandleCentre - sg * halfLength, yFace), tip, "thin"));
                    list.Add(new JStroke(new[] { new Vec2(tip.X - sg * 0.08, yFace + SectionalThickness), tip, new Vec2(tip.X - sg * 0.08, yFace - SectionalThickness) }, "thin", false, false));
                    break;
            }
            return list;
        }

        public static List<JStroke> Elevation(JoinerySpec s, bool exterior)
        {
            // The exterior flag affects only whether a roller's box is drawn dashed.
            var list = new List<JStroke>();
            string kind = KindOf(s);
            JoineryGarage g = G(s);
            CellRect r = Curtain(s);
            // Mirrors Face: a ribbed across face gets lines about 0.1 m apart, a ribbed along face
            // uses a gap of a quarter of its height, which always gives the three lines Face
            // builds as ribs, and a V-groove face gets joints about 0.1 m apart.
            void FaceLines(double x0, double x1, double z0, double z1, bool across)
            {
                if (g.Finish == "ribbed" || g.Finish == "v-groove")
                {
                    double gap = g.Finish == "ribbed" ? (across ? LowRadius : (z1 - z0) / 4) : LowRadius;
                    if (across)
                        for (int n = Math.Max(2, (int)Math.Round((x1 - x0) / gap)), i = 1; i < n; i++)
                        {
                            double x = x0 + (x1 - x0) * i / n;
                            list.Add(Line(new Vec2(x, z0), new Vec2(x, z1), "thin"));
                        }
                    else
                        for (int n = Math.Max(2, (int)Math.Round((z1 - z0) / gap)), i = 1; i < n; i++)
                        {
                            double z = z0 + (z1 - z0) * i / n;
                            list.Add(Line(new Vec2(x0, z), new Vec2(x1, z), "thin"));
                        }
                }
            }
            // Reuses Windows with a dummy depth of 0 to 1 and keeps only the glass boxes, so the
            // drawn panes match the solids' layout.
            void WindowLines(double x0, double x1, double z0, double z1)
            {
                foreach (var w in Windows(x0, x1, z0, z1, 0, 1).Where(b => b.Role == "glass"))
                    list.Add(Rect(w.Min.X, w.Min.Z, w.Max.X, w.Max.Z, "thin"));
            }

            switch (kind)
            {
                // Each panel joint above the bottom band is drawn as an outline line.
                case "sectional-overhead":
                    var bands = SectionBands(s);
                    for (int k = 0; k < bands.Count; k++)
                    {
                        if (k > 0) list.Add(Line(new Vec2(r.X0, bands[k].Bottom), new Vec2(r.X1, bands[k].Bottom), "outline"));
                        if (g.Finish == "glazed-top" && k == bands.Count - 1) WindowLines(r.X0, r.X1, bands[k].Bottom, bands[k].Top);
                        else FaceLines(r.X0, r.X1, bands[k].Bottom, bands[k].Top, false);
                    }
                    if (WicketRect(s) is CellRect w)
                        list.Add(Rect(w.X0, w.Z0, w.X1, w.Z1, "outline"));
                    break;
                case "roller":
                    // Lines are drawn every 150 mm, twice the solid's slat pitch, above the bottom
                    // bar. The bar's top edge is drawn as an outline.
                    for (double z = r.Z0 + TrackHeight + 0.15; z < r.Z1 - 0.01; z += 0.15)
                        list.Add(Line(new Vec2(r.X0, z), new Vec2(r.X1, z), "thin"));
                    list.Add(Line(new Vec2(r.X0, r.Z0 + TrackHeight), new Vec2(r.X1, r.Z0 + TrackHeight), "outline"));
                    // Takes the box's z range, the third and fourth values of RollBox.
                    var (_, _, bY0, bY1) = RollBox(s);
                    // The box is dashed exactly when exterior equals (Box == "inside"): an
                    // exterior view of an inside box, or an interior view of an outside box.
                    list.Add(Rect(-s.Width / 2, bY0, s.Width / 2, bY1, "thin", exterior == (g.Box == "inside")));
                    break;
                case "up-and-over":
                    // Uses the same glazed strip as UpAndOver, min(0.4, height / 4) at the top,
                    // with no relief lines below it.
                    if (g.Finish == "glazed-top")
                    {
                        double lintel = Math.Min(0.4, (r.Z1 - r.Z0) / 4);
                        WindowLines(r.X0, r.X1, r.Z1 - lintel, r.Z1);
                    }
                    else FaceLines(r.X0, r.X1, r.Z0, r.Z1, true);
                    break;
                default:
                    // Each joint between side bands is drawn as an outline line. The arrow across
                    // mid-height uses the same shape and direction as the plan's arrow.
                    var sbands = SideBands(s);
                    for (int k = 1; k < sbands.Count; k++)
                        list.Add(Line(new Vec2(sbands[k].Left, r.Z0), new Vec2(sbands[k].Left, r.Z1), "outline"));
                    bool rollUp = kind == "sectional-side-left";
                    int sgo = rollUp ? -1 : 1;
                    // An arrow across the door's middle, the way it runs open
                    double xHandle = (r.X0 + r.X1) / 2, zHandle = (r.Z0 + r.Z1) / 2;
                    double halfHandle = (r.X1 - r.X0) / 4, zTip = zHandle;
                    Vec2 tip = new(xHandle + sgo * halfHandle, zTip);
                    list.Add(Line(new Vec2(xHandle - sgo * halfHandle, zTip), tip, "thin"));
                    list.Add(new JStroke(new[] { new Vec2(tip.X - sgo * 0.08, zTip + SectionalThickness), tip, new Vec2(tip.X - sgo * 0.08, zTip - SectionalThickness) }, "thin", false, false));
                    break;
            }
            return list;
        }

        // ------------------------------------------------------------ quantities

        // The IFC operation a garage door is exported with
        public static (string Operation, string? UserDefined, string OperationType) Operation(string op)
            => op switch
            {
                "roller" => ("ROLLINGUP", null, "ROLLINGUP"),
                "sectional-overhead" => ("USERDEFINED", "SECTIONAL_OVERHEAD", "LIFTING_HORIZONTAL"),
                "up-and-over" => ("USERDEFINED", "UP_AND_OVER", "LIFTING_HORIZONTAL"),
                "sectional-side-left" => ("USERDEFINED", "SECTIONAL_SIDE_LEFT", "USERDEFINED"),
                _ => ("USERDEFINED", "SECTIONAL_SIDE_RIGHT", "USERDEFINED"),
            };

        // The operation each panel is exported with
        public static string PanelOperation(string op)
            => op switch
            {
                "roller" => "ROLLINGUP",
                "sectional-side-left" or "sectional-side-right" => "SLIDING",
                _ => "USERDEFINED",
            };

        // The garage door kind an imported IFC operation stands for
        public static string? FromIfc(string operation, string? userDefined)
            => operation switch
            {
                "ROLLINGUP" => "roller",
                "LIFTING_HORIZONTAL" => "sectional-overhead",

                _ => (userDefined ?? "").Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_') switch
                {
                    "SECTIONAL_OVERHEAD" or "OVERHEAD_SECTIONAL" or "SECTIONAL" => "sectional-overhead",
                    "UP_AND_OVER_CANOPY" or "UP_AND_OVER" or "TILTING" or "UP_AND_OVER_RETRACTABLE" => "up-and-over",
                    "SECTIONAL_SIDE_LEFT" => "sectional-side-left",
                    "SECTIONAL_SIDE_RIGHT" => "sectional-side-right",
                    "ROLLINGUP" or "ROLLER" or "ROLLER_SHUTTER" => "roller",
                    _ => null,
                },
            };

        /// <summary>
        /// Preset door sizes in metres, grouped by Name. Every preset lies within Problem's range
        /// of 0.6 to 12 m wide and 1.5 to 7 m high.
        /// </summary>
        public static readonly (string Name, double Width, double Height)[] Sizes =
        {
            ("AU", 2.4, 2.1), ("AU", 2.7, 2.1), ("AU", 3.0, 2.1), ("AU", 4.8, 2.1), ("AU", 5.4, 2.1),
            ("EU", 2.375, 2.0), ("EU", 2.5, 2.125), ("EU", 3.0, 2.125), ("EU", 5.0, 2.125),
        };

        /// <summary>
        /// Readable kind names. Any other operation string comes back unchanged.
        /// </summary>
        public static string Label(string op)
            => op switch
            {
                "sectional-overhead" => "sectional overhead",
                "roller" => "roller",
                "up-and-over" => "up-and-over",
                "sectional-side-left" => "side-sliding sectional, to the left",
                "sectional-side-right" => "side-sliding sectional, to the right",
                _ => op,
            };

        /// <summary>
        /// Converts metres into the text used for the millimetre figures in Describe.
        /// </summary>
        private static string Mm(double m) => Numbers.Mm(m);

        /// <summary>
        /// Joins the parts with ", " in a fixed order: panel count for sectional and side kinds,
        /// finish unless roller, track for overhead, box for roller, mechanism for up-and-over, the
        /// wicket when WicketRect finds one, and then all three room sizes, which are always
        /// present.
        /// </summary>
        public static string Describe(JoinerySpec s)
        {
            JoineryGarage g = G(s);
            var parts = new List<string>();
            if (Sectional(KindOf(s)) || Side(KindOf(s))) parts.Add($"{SectionCount(s)} panels");
            if (KindOf(s) != "roller")
                parts.Add(g.Finish switch { "glazed-top" => "glazed top", "v-groove" => "V-groove", var f => f });
            if (Sectional(KindOf(s))) parts.Add(g.Track switch { "low-headroom" => "low-headroom track", "high-lift" => "high-lift track (+" + Mm(g.Lift) + " mm)", _ => "standard track" });
            if (KindOf(s) == "roller") parts.Add(g.Box == "outside" ? "box outside" : "box inside");
            if (KindOf(s) == "up-and-over") parts.Add(g.Mechanism);
            if (WicketRect(s) != null) parts.Add($"wicket door {Mm(g.WicketWidth)} mm");
            parts.Add($"headroom {Mm(HeadroomOf(s))} mm");
            parts.Add($"backroom {Mm(BackroomOf(s))} mm");
            parts.Add($"sideroom {Mm(SideroomOf(s))} mm");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// The area comes from the curtain, not the reveal, so a sectional door 2.5 m by 2.15 m
        /// reports 5.375 m² even though the opening is smaller. The panel count is given only for
        /// the sectional and side kinds, and lengths are in metres.
        /// </summary>
        public static IEnumerable<(string Name, double Value, string Type)> Quantities(JoinerySpec s)
        {
            CellRect r = Curtain(s);
            string kind = KindOf(s);
            yield return ("CurtainArea", (r.X1 - r.X0) * (r.Z1 - r.Z0), "AREA");
            if (Sectional(kind) || Side(kind)) yield return ("Panels", SectionCount(s), "COUNT");
            yield return ("Headroom", HeadroomOf(s), "LENGTH");
            yield return ("Backroom", BackroomOf(s), "LENGTH");
            yield return ("Sideroom", SideroomOf(s), "LENGTH");
        }
    }
}
