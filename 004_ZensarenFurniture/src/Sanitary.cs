using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture
{

    // Sanitary fixtures: toilets, wash basins, vanities, showers, baths, kitchen sinks, and small
    // accessories (towel rails, grab bars, mirrors, paper holders). They are furniture placed on a
    // wall / on the floor / on a counter, and they know how to plumb themselves: each one publishes
    // water-supply and waste PORTS the joinery can pipe together.

    public static class Sanitary
    {

        /// <summary>One bathroom accessory: its key, label, default size and mounting height.</summary>
        public sealed record AccessoryItem(string Key, string Label, double Width, double Depth, double Height, double Mount);

        /// <summary>An accessory's items, in menu order.</summary>
        public static readonly IReadOnlyList<AccessoryItem> Items = new[]
        {
            new AccessoryItem("towelRail",    "Towel rail",          0.6, 0.08, 0.05, 1.1),
            new AccessoryItem("grabBar",      "Grab bar",            0.6, 0.08, 0.05, 0.8),
            new AccessoryItem("mirror",       "Mirror",              0.6, 0.02, 0.8, 1.1),
            new AccessoryItem("paperHolder",  "Toilet roll holder", 0.15, 0.12, 0.12, 0.65),
        };

        /// <summary>Every supported kind, with its sizes, knobs and roles.</summary>
        public static readonly IReadOnlyList<FurnitureKind> Kinds = new[]
        {
            new FurnitureKind("toilet", "WC", Group, "TOILETPAN", null, 0.36, 0.54, 0.4,
                new[] { C("mount", "Mounting", "wallHung", "floor"), C("cistern", "Cistern", "concealed", "closeCoupled") },
                D(("mount", "wallHung"), ("cistern", "concealed")),
                new[] { Ceramic, Seat, Fittings })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("Wall-hung", ("width", 0.36), ("depth", 0.54), ("height", 0.4), ("mount", "wallHung"), ("cistern", "concealed")),
                    S("Compact", ("width", 0.35), ("depth", 0.48), ("height", 0.4), ("mount", "wallHung"), ("cistern", "concealed")),
                    S("Accessible", ("width", 0.38), ("depth", 0.7), ("height", 0.48), ("mount", "wallHung"), ("cistern", "concealed")),
                    S("Floor-standing", ("width", 0.36), ("depth", 0.56), ("height", 0.4), ("mount", "floor"), ("cistern", "concealed")),
                    S("Floor-standing, close-coupled", ("width", 0.37), ("depth", 0.65), ("height", 0.4), ("mount", "floor"), ("cistern", "closeCoupled")),
                },
            },
            new FurnitureKind("bidet", "Bidet", Group, "BIDET", null, 0.36, 0.54, 0.4,
                new[] { C("mount", "Mounting", "wallHung", "floor"), B("tap", "Tap") },
                D(("mount", "wallHung"), ("tap", true)),
                new[] { Ceramic, Fittings })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("Wall-hung", ("width", 0.36), ("depth", 0.54), ("height", 0.4), ("mount", "wallHung")),
                    S("Compact", ("width", 0.35), ("depth", 0.48), ("height", 0.4), ("mount", "wallHung")),
                    S("Floor-standing", ("width", 0.36), ("depth", 0.56), ("height", 0.4), ("mount", "floor")),
                },
            },
            new FurnitureKind("washbasin", "Wash basin", Group, "WASHHANDBASIN", null, 0.6, 0.46, 0.85,
                new[] { C("shape", "Shape", "rectangular", "oval"), C("mount", "Mounting", "wall", "pedestal", "semiPedestal"), C("tap", "Tap", "deck", "wall", "none") },
                D(("shape", "rectangular"), ("mount", "wall"), ("tap", "deck")),
                new[] { Ceramic, Fittings })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("Hand-rinse basin", ("width", 0.45), ("depth", 0.3), ("height", 0.85)),
                    S("", ("width", 0.55), ("depth", 0.45), ("height", 0.85)),
                    S("", ("width", 0.6), ("depth", 0.46), ("height", 0.85)),
                    S("", ("width", 0.65), ("depth", 0.48), ("height", 0.85)),
                    S("Accessible", ("width", 0.6), ("depth", 0.55), ("height", 0.8), ("mount", "wall")),
                },
            },
            new FurnitureKind("vanity", "Vanity unit", Group, "WASHHANDBASIN", null, 0.8, 0.48, 0.85,
                new[] { C("base", "Base", "wallHung", "floor"), N("drawers", "Drawers", 1, 3), B("tap", "Tap") },
                D(("base", "wallHung"), ("drawers", 2), ("tap", true)),
                new[] { Ceramic, "body", "fronts", Fittings })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("", ("width", 0.6), ("depth", 0.46), ("height", 0.85)),
                    S("", ("width", 0.8), ("depth", 0.48), ("height", 0.85)),
                    S("", ("width", 1.0), ("depth", 0.48), ("height", 0.85)),
                    S("", ("width", 1.2), ("depth", 0.48), ("height", 0.85)),
                },
            },
            new FurnitureKind("shower", "Shower", Group, "SHOWER", null, 0.9, 0.9, 2.0,
                new[] { C("shape", "Tray", "rectangular", "quadrant"), L("trayHeight", "Tray height", 0.02, 0.25), C("enclosure", "Enclosure", "none", "door", "sliding", "walkIn") },
                D(("shape", "rectangular"), ("trayHeight", 0.04), ("enclosure", "door")),
                new[] { Ceramic, Fittings, Screen })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("", ("width", 0.8), ("depth", 0.8), ("height", 2.0), ("shape", "rectangular")),
                    S("", ("width", 0.9), ("depth", 0.9), ("height", 2.0), ("shape", "rectangular")),
                    S("", ("width", 1.2), ("depth", 0.8), ("height", 2.0), ("shape", "rectangular"), ("enclosure", "sliding")),
                    S("Quadrant", ("width", 0.9), ("depth", 0.9), ("height", 2.0), ("shape", "quadrant"), ("enclosure", "door")),
                    S("Walk-in", ("width", 1.4), ("depth", 0.9), ("height", 2.0), ("shape", "rectangular"), ("enclosure", "walkIn"), ("trayHeight", 0.03)),
                },
            },
            new FurnitureKind("bath", "Bath", Group, "BATH", null, 1.7, 0.75, 0.55,
                new[] { B("panel", "Front panel"), C("tap", "Tap", "deck", "wall", "none") },
                D(("panel", true), ("tap", "deck")),
                new[] { Ceramic, Fittings })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("", ("width", 1.5), ("depth", 0.7), ("height", 0.55)),
                    S("", ("width", 1.6), ("depth", 0.7), ("height", 0.55)),
                    S("", ("width", 1.7), ("depth", 0.75), ("height", 0.55)),
                    S("", ("width", 1.8), ("depth", 0.8), ("height", 0.58)),
                },
            },
            new FurnitureKind("kitchenSink", "Kitchen sink", Group, "SINK", null, 0.86, 0.5, 0.9,
                new[] { N("bowls", "Bowls", 1, 2), C("drainer", "Drainer", "none", "left", "right"), B("tap", "Tap") },
                D(("bowls", 1), ("drainer", "right"), ("tap", true)),
                new[] { Steel, Fittings })
            {
                IfcClass = SanitaryClass,
                Sizes = new[]
                {
                    S("Single bowl", ("width", 0.6), ("depth", 0.5), ("height", 0.9), ("bowls", 1), ("drainer", "none")),
                    S("Single bowl and drainer", ("width", 0.86), ("depth", 0.5), ("height", 0.9), ("bowls", 1), ("drainer", "right")),
                    S("Double bowl and drainer", ("width", 1.16), ("depth", 0.5), ("height", 0.9), ("bowls", 2), ("drainer", "right")),
                },
            },
            new FurnitureKind(AccessoryKey, "Bathroom accessory", Group, "USERDEFINED", Items[0].Label, Items[0].Width, Items[0].Depth, Items[0].Height,
                new[] { C("item", "Item", Items.Select(i => i.Key).ToArray()), L("mount", "Hung at (its underside)", 0, 2.4) },
                D(("item", Items[0].Key), ("mount", Items[0].Mount)),
                new[] { Fittings, MirrorRole })
            {
                Sizes = new[]
                {
                    S("Towel rail", ("item", "towelRail"), ("width", 0.6), ("depth", 0.08), ("height", 0.05), ("mount", 1.1)),
                    S("Grab bar", ("item", "grabBar"), ("width", 0.6), ("depth", 0.08), ("height", 0.05), ("mount", 0.8)),
                    S("Grab bar", ("item", "grabBar"), ("width", 0.9), ("depth", 0.08), ("height", 0.05), ("mount", 0.8)),
                    S("Mirror", ("item", "mirror"), ("width", 0.6), ("depth", 0.02), ("height", 0.8), ("mount", 1.1)),
                    S("Toilet roll holder", ("item", "paperHolder"), ("width", 0.15), ("depth", 0.12), ("height", 0.12), ("mount", 0.65)),
                },
            },
        };

        public const string Group = "Sanitary";

        // The IFC class, and the accessory's kind key.
        public const string SanitaryClass = "IfcSanitaryTerminal";
        public const string AccessoryKey = "bathAccessory";

        // Service names a port belongs to.
        public const string ColdWater = "coldWater";
        public const string HotWater = "hotWater";
        public const string Drainage = "drainage";

        // Roles a shape can play.
        private const string Sym = "symbol";
        private const string Ceramic = "ceramic";
        private const string Seat = "seat";
        private const string Fittings = "fittings";
        private const string Screen = "screen";
        private const string Steel = "steel";
        private const string MirrorRole = "mirror";

        // The pipe-entry points. Both the model's port recipe and the solid's tap fittings read
        // these, so the upstands can never drift onto their own numbers.
        private const double BathTapEnd = 0.25;     // the bath's wall tap, in from its head end
        // Port directions.
        private static readonly Vec3 Back = new(0, 1, 0);
        private static readonly Vec3 Down = new(0, 0, -1);

        // ------------------------------------------------------------------ the kind catalogue

        private static KindParam L(string k, string l, double min = 0, double max = 3) => new(k, l, "length", min, max);
        private static KindParam N(string k, string l, double min, double max) => new(k, l, "number", min, max);
        private static KindParam C(string k, string l, params string[] c) => new(k, l, "choice", null, null, c);
        private static KindParam B(string k, string l) => new(k, l, "bool");

        private static JsonObject D(params (string, JsonNode)[] v)
        {
            var o = new JsonObject();
            foreach (var (k, n) in v) o[k] = n;
            return o;
        }

        private static KindSize S(string label, params (string, JsonNode)[] v) => new(label, D(v));

        /// <summary>The accessory a spec names, defaulting to the first.</summary>
        public static AccessoryItem Item(Spec s)
            => Items.FirstOrDefault(i => i.Key == s.Str("item", "")) ?? Items[0];

        /// <summary>Is this a sanitary kind?</summary>
        public static bool Is(FurnitureKind k) => k.Group == Group;

        /// <summary>The predefined type + object type an IFC class gets for this spec. An accessory
        /// keeps its own label, since every one of them is a generic "bathroom accessory".</summary>
        public static (string Predefined, string ObjectType) Ifc(Spec s)
            => s.Kind.Key == AccessoryKey
                ? ("USERDEFINED", Item(s).Label)
                : (s.Kind.Predefined, s.Kind.ObjectType);

        /// <summary>Fill an accessory's size and label from its item, for the sizes the menu doesn't
        /// pin. A size the user gave explicitly always wins.</summary>
        public static void StartItem(JsonObject spec, JsonObject given)
        {
            // Without an item key in the given input, the spec is left as it is.
            if ((string)given["item"] is not string key) return;
            // An unknown key is rejected with the list of valid keys.
            var it = Items.FirstOrDefault(i => i.Key == key) ?? throw new CommandException($"An accessory is one of {string.Join(", ", Items.Select(i => i.Key))}.");
            // Re-selecting the current item changes nothing, so earlier size edits are kept.
            if ((string)spec["item"] == it.Key) return;
            spec["item"] = it.Key;
            if (given["width"] is null) spec["width"] = it.Width;
            if (given["depth"] is null) spec["depth"] = it.Depth;
            if (given["height"] is null) spec["height"] = it.Height;
            // Towel rails hang high; grab bars sit lower.
            if (given["mount"] is null) spec["mount"] = it.Mount;
        }

        // ------------------------------------------------------------------ shape helpers
        //
        // Plan outlines are lists of object-local (x, y) points, implicitly closed; negative y is
        // the front.

        private static List<(double X, double Y)> Pts(IEnumerable<Vec2> v) => v.Select(p => (p.X, p.Y)).ToList();

        /// <summary>An ellipse outline as object-local plan points. `Chords.EllipseArc` ends on
        /// its start point, so that seam point is dropped: outlines are implicitly closed.</summary>
        private static List<(double X, double Y)> Ellipse(double cx, double cy, double a, double b)
        {
            // The ellipse is traced with its longer semi-axis as the reference vector, so the axis
            // ratio passed is never above 1. For example, a = 0.24 and b = 0.14 gives a ratio of
            // 0.583 along x.
            var full = a >= b
                ? Chords.EllipseArc(new Vec2(cx, cy), new Vec2(a, 0), b / a, 0, Math.Tau, 12)
                : Chords.EllipseArc(new Vec2(cx, cy), new Vec2(0, b), a / b, 0, Math.Tau, 12);
            full.RemoveAt(full.Count - 1);
            return Pts(full);
        }

        private static List<(double X, double Y)> Disc(double cx, double cy, double r) => Pts(Chords.Ring(new Vec2(cx, cy), r));

        /// <summary>A rectangle with rounded corners, runs anticlockwise.</summary>
        private static List<(double X, double Y)> Rounded(double x0, double x1, double y0, double y1, double r)
        {
            // The radius is clamped to just under half the shorter side, so opposite corner arcs
            // can never meet or overlap. For example, a 0.1 × 0.06 rectangle asked for r = 0.04
            // gets r = 0.0299.
            r = Math.Max(0, Math.Min(r, Math.Min(x1 - x0, y1 - y0) / 2 - 1e-4));
            // Below 0.1 mm the corners would collapse to points, so a plain four-point rectangle
            // is returned instead, still anticlockwise.
            if (r < 1e-4) return new() { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };

            var o = new List<(double X, double Y)>();
            (double cx, double cy, double a)[] corners = { (x1 - r, y0 + r, -Math.PI / 2), (x1 - r, y1 - r, 0), (x0 + r, y1 - r, Math.PI / 2), (x0 + r, y0 + r, Math.PI) };
            foreach (var (cx, cy, a) in corners)
                foreach (var p in Chords.Arc(new Vec2(cx, cy), r, a, Math.PI / 2, 2))
                    o.Add((p.X, p.Y));
            return o;
        }

        /// <summary>An egg: a rectangle whose front corners are rounded by a half-ellipse. `split`
        /// is the back edge of that front lobe (negative Y is the front).</summary>
        private static List<(double X, double Y)> Egg(double w, double front, double back, double split)
        {
            var o = new List<(double X, double Y)> { (-w / 2, back) };
            // The arc starts at angle π, on the left at (-w/2, split), and sweeps π through the
            // front to the right side. The ratio scales the x semi-axis to the front lobe's depth.
            // For example, w = 0.36, front = -0.27 and split = 0.054 gives a y semi-axis of 0.324
            // and a ratio of 1.8.
            foreach (var p in Chords.EllipseArc(new Vec2(0, split), new Vec2(w / 2, 0), (split - front) / (w / 2), Math.PI, Math.PI, 12))
                o.Add((p.X, p.Y));
            o.Add((w / 2, back));
            return o;
        }

        /// <summary>A shower quadrant wedge with its corner at the back-left (x0, y1), bulging
        /// toward the front-right; it runs clockwise (negative area).</summary>
        private static List<(double X, double Y)> Quadrant(double x0, double y1, double w, double d)
        {
            var o = new List<(double X, double Y)> { (x0, y1) };
            // A sweep from 0 to -π/2 runs from (x0 + w, y1) round to (x0, y1 - d), which is why
            // the wedge is clockwise.
            foreach (var p in Chords.EllipseArc(new Vec2(x0, y1), new Vec2(w, 0), d / w, 0, -Math.PI / 2, 6))
                o.Add((p.X, p.Y));
            return o;
        }

        /// <summary>Scale a contour about its bounding box's centre, so its extents grow by `by`
        /// on every side.</summary>
        private static List<(double X, double Y)> Grow(List<(double X, double Y)> pts, double by)
        {
            var minx = pts.Min(p => p.X); var maxx = pts.Max(p => p.X);
            var miny = pts.Min(p => p.Y); var maxy = pts.Max(p => p.Y);
            var cx = (minx + maxx) / 2; var cy = (miny + maxy) / 2;
            // Each factor turns a fixed grow distance into a scale about the centre. For example,
            // a half-extent of 0.2 grown by 0.015 gives k = 1.075. A flat extent (under 1e-6)
            // keeps k = 1 rather than divide by zero.
            var kx = (maxx - minx) / 2 > 1e-6 ? ((maxx - minx) / 2 + by) / ((maxx - minx) / 2) : 1;
            var ky = (maxy - miny) / 2 > 1e-6 ? ((maxy - miny) / 2 + by) / ((maxy - miny) / 2) : 1;
            return pts.Select(p => (cx + (p.X - cx) * kx, cy + (p.Y - cy) * ky)).ToList();
        }

        private static void Bowl(Builder b, string role, List<(double X, double Y)> opening, double z0, double z1, double wall)
        {
            // The outer contour is the opening grown by the wall thickness, so the walls are
            // `wall` thick on every side of the bounding box.
            var outer = Grow(opening, wall);
            // The walls start above the base slab so the two prisms stack without overlapping.
            b.PlanPrism(role, outer, new[] { opening }, z0 + wall, z1);
            b.PlanPrism(role, outer, z0, z0 + wall);
        }

        /// <summary>A round bar along x, its centre at (y, z).</summary>
        private static void Bar(Builder b, string role, double x0, double x1, double y, double z, double r)
        {
            // The ring lies in the (y, z) plane, so sweeping it along x gives a round bar.
            var o = Chords.Ring(new Vec2(y, z), r, false);
            b.SweepX(role, x0, x1, o.Select(p => (p.X, p.Y)).ToList());
        }

        private static void Round(Builder b, string role, double cx, double cy, double r, double z0, double z1)
            => b.PlanPrism(role, Disc(cx, cy, r), z0, z1);

        /// <summary>Assemble a fixture's own shapes.</summary>
        public static void Build(Builder b, Spec s)
        {
            // A kind key not listed here draws nothing.
            switch (s.Kind.Key)
            {
                case "toilet": Toilet(b, s); break;
                case "bidet": Bidet(b, s); break;
                case "washbasin": Washbasin(b, s); break;
                case "vanity": Vanity(b, s); break;
                case "shower": Shower(b, s); break;
                case "bath": Bath(b, s); break;
                case "kitchenSink": KitchenSink(b, s); break;
                case AccessoryKey: Accessory(b, s); break;
            }
        }

        // ---------------------------------------------------------- pan fixtures

        /// <summary>Where a pan's rounded front gives way to its straight back. Toilet and bidet
        /// share it.</summary>
        private static double PanSplit(double d) => d / 2 - Math.Min(0.22, d * 0.4);

        /// <summary>The opening under a pan's dished bowl, back to the pan's split.</summary>
        private static List<(double X, double Y)> PanOpening(double w, double d, double backAt)
            => Ellipse(0, (-d / 2 + 0.035 + Math.Max(-d / 2 + 0.035 + 0.1, backAt)) / 2,
                      Math.Max(0.05, w / 2 - 0.05), (Math.Max(-d / 2 + 0.035 + 0.1, backAt) - (-d / 2 + 0.035)) / 2);

        private static void Toilet(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            var floor = s.Str("mount", "") == "floor";
            var close = s.Str("cistern", "") == "closeCoupled";

            var split = PanSplit(d);
            var pan = Egg(w, -d / 2, d / 2, split);
            // The bowl opening reaches 0.03 behind the lobe's split.
            var opening = PanOpening(w, d, split + 0.03);
            var top = h - 0.03;
            var seatTop = h - 0.2;
            // A wall-hung pan's puck starts off the floor; a floor-mounted pan rests on the floor.
            var skirt = floor ? 0 : h - 0.34;

            // The narrower puck under the pan.
            b.PlanPrism(Ceramic, Egg(w * 0.62, -d / 2 + 0.08, d / 2, split + 0.02), skirt, seatTop);
            b.PlanPrism(Ceramic, pan, seatTop, seatTop + 0.02);
            b.PlanPrism(Ceramic, pan, new[] { opening }, seatTop + 0.02, top);

            // A close-coupled seat stops short of the 0.17 m deep cistern block at the back.
            var seatBack = close ? d / 2 - 0.18 : d / 2 - 0.05;
            var seat = Egg(w - 0.01, -d / 2 + 0.005, seatBack, Math.Min(split, seatBack - 0.02));
            b.PlanPrism(Seat, seat, new[] { opening }, top, h);

            // A close-coupled cistern with its flush button, or the flush plate on the wall.
            if (close)
            {
                // The cistern rises 0.4 above the pan's top, and the flush button sits on its top
                // face.
                b.Block(Ceramic, -w / 2, w / 2, d / 2 - 0.17, d / 2, top, h + 0.4, 0.02);
                b.Block(Fittings, -0.03, 0.03, d / 2 - 0.1, d / 2 - 0.07, h + 0.4, h + 0.415, 0);
            }
            else { b.Block(Fittings, -0.12, 0.12, d / 2 - 0.012, d / 2, 0.98, 1.15, 0.005); }

            b.Loop(Sym, pan);
            b.Loop(Sym, opening);
            // The cistern's plan, or the flush plate's line.
            if (close) b.PlanRect(Sym, -w / 2, w / 2, d / 2 - 0.17, d / 2, 0.02);
            else b.Line(Sym, (-0.12, d / 2 - 0.012), (0.12, d / 2 - 0.012));
        }

        private static void Bidet(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            var floor = s.Str("mount", "") == "floor";
            var split = PanSplit(d);
            var pan = Egg(w, -d / 2, d / 2, split);
            // A bidet's bowl stops 0.15 short of the back, leaving room for the tap.
            var opening = PanOpening(w, d, d / 2 - 0.15);
            var top = h - 0.17;
            var skirt = floor ? 0 : h - 0.32;       // see `Toilet`

            b.PlanPrism(Ceramic, Egg(w * 0.62, -d / 2 + 0.08, d / 2, split + 0.02), skirt, top);
            b.PlanPrism(Ceramic, pan, top, top + 0.02);
            b.PlanPrism(Ceramic, pan, new[] { opening }, top + 0.02, h);

            var tapY = d / 2 - 0.09;
            if (s.Bool("tap"))
            {
                Round(b, Fittings, 0, tapY, 0.025, h, h + 0.1);
                b.Block(Fittings, -0.012, 0.012, tapY - 0.11, tapY, h + 0.075, h + 0.095, 0.005);
            }

            b.Loop(Sym, pan);
            b.Loop(Sym, opening);
            // The waste disc sits at the mean y of the opening's points, which is the ellipse
            // centre because the points are evenly spread round it.
            b.Loop(Sym, Disc(0, opening.Average(p => p.Y), 0.018));
            if (s.Bool("tap")) b.Loop(Sym, Disc(0, tapY, 0.025));
        }

        // ---------------------------------------------------------- the basin family

        /// <summary>A basin's oval opening, kept off the rim. `deck` is the depth of the tap deck
        /// left at the back.</summary>
        private static List<(double X, double Y)> BasinOpening(double w, double d, double deck)
        {
            // For example, w = 0.6, d = 0.46 and deck = 0.13 give front = -0.18 and back = 0.1, so
            // the ellipse has centre y -0.04 with semi-axes 0.24 and 0.14.
            var front = -d / 2 + 0.05; var back = d / 2 - deck;
            // The semi-axes never drop below 0.08 and 0.06, so even a very small size still gets
            // an opening.
            return Ellipse(0, (front + back) / 2, Math.Max(0.08, w / 2 - 0.06), Math.Max(0.06, (back - front) / 2));
        }

        /// <summary>A deck- or wall-mounted tap at `x`: a body and a spout. `deckY` is the deck's
        /// centreline, `back` the wall line; `rim` the basin's top.</summary>
        private static void Tap(Builder b, string tap, double x, double back, double deckY, double rim)
        {
            if (tap == "deck")
            {
                Round(b, Fittings, x, deckY, 0.025, rim, rim + 0.13);
                b.Block(Fittings, x - 0.012, x + 0.012, deckY - 0.13, deckY, rim + 0.1, rim + 0.122, 0.005);
                b.Loop(Sym, Disc(x, deckY, 0.025));
            }
            else if (tap == "wall")
            {
                b.Block(Fittings, x - 0.035, x + 0.035, back - 0.012, back, rim + 0.13, rim + 0.2, 0.005);
                b.Block(Fittings, x - 0.012, x + 0.012, back - 0.17, back - 0.012, rim + 0.15, rim + 0.172, 0.005);
                b.Line(Sym, (x, back), (x, back - 0.17));
            }
        }

        private static void Washbasin(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            var pill = s.Str("shape", "") == "oval";
            var outline = pill ? Egg(w, -d / 2, d / 2, d / 2 - Math.Min(0.12, d * 0.3)) : Rounded(-w / 2, w / 2, -d / 2, d / 2, 0.04);
            // The tap deck is at most 0.13 deep, or 30% of the depth on shallow basins.
            var deck = Math.Min(0.13, d * 0.3);
            var opening = BasinOpening(w, d, deck);
            var top = h - 0.17;
            // The bowl walls are 0.015 thick around the opening.
            var rim = Grow(opening, 0.015);

            b.PlanPrism(Ceramic, rim, top, top + 0.02);
            b.PlanPrism(Ceramic, rim, new[] { opening }, top + 0.02, h - 0.03);

            // The top slab, with the bowl opening through it.
            b.PlanPrism(Ceramic, outline, new[] { opening }, h - 0.03, h);

            // A pedestal to the floor, or a semi-pedestal, under the back of the bowl.
            var pedTopY = Math.Min(d / 2 - 0.1, opening.Max(p => p.Y));
            if (s.Str("mount", "") == "pedestal")
                b.PlanPrism(Ceramic, Ellipse(0, pedTopY, 0.09, 0.08), 0, top);
            else if (s.Str("mount", "") == "semiPedestal")
                b.PlanPrism(Ceramic, Ellipse(0, pedTopY, 0.09, 0.08), top - 0.3, top);

            // The tap is centred on the deck, halfway between the opening's back and the wall.
            Tap(b, s.Str("tap", ""), 0, d / 2, d / 2 - deck / 2, h);

            b.Loop(Sym, outline);
            b.Loop(Sym, opening);
            b.Loop(Sym, Disc(0, opening.Average(p => p.Y), 0.02));
        }

        private static void Vanity(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            var hung = s.Str("base", "") != "floor";
            // A hung carcass stops 0.55 below the top, but never lower than 0.05; for example, h =
            // 0.85 gives 0.3. A floor-standing carcass starts on a 0.1 plinth.
            var bottom = hung ? Math.Max(0.05, h - 0.55) : 0.1;
            var top = h - 0.04;
            var deckTop = h - 0.18;
            var deck = Math.Min(0.12, d * 0.3);

            // The basin opening is sized for at most a 0.62 m width, so wide units keep a
            // basin-sized bowl.
            var opening = BasinOpening(Math.Min(w, 0.62), d, deck);
            var inset = Grow(opening, 0.015);

            // A floor-standing unit stands on a recessed plinth.
            if (!hung) b.Block("body", -w / 2 + 0.02, w / 2 - 0.02, -d / 2 + 0.06, d / 2, 0, bottom, 0);
            b.Block("body", -w / 2, w / 2, -d / 2 + 0.018, d / 2, bottom, deckTop, 0);
            // The top, leaving the basin's footprint to the ceramic.
            b.Slab("body", -w / 2, w / 2, -d / 2 + 0.018, d / 2, deckTop, top,
                (inset.Min(p => p.X), inset.Max(p => p.X), inset.Min(p => p.Y), inset.Max(p => p.Y)));
            b.PlanPrism(Ceramic, inset, deckTop, deckTop + 0.02);
            b.PlanPrism(Ceramic, inset, new[] { opening }, deckTop + 0.02, top);

            b.PlanPrism(Ceramic, Rounded(-w / 2, w / 2, -d / 2, d / 2, 0.01), new[] { opening }, top, h);

            // The drawer count is clamped to the 1 to 3 range the kind offers.
            var drawers = Math.Clamp(s.Int("drawers", 2), 1, 3);
            // For example, top = 0.81, bottom = 0.3 and 2 drawers give fronts 0.255 tall, each
            // with a 1.5 mm gap top and bottom.
            var dh = (top - bottom) / drawers;
            for (var i = 0; i < drawers; i++)
                b.Block("fronts", -w / 2 + 0.002, w / 2 - 0.002, -d / 2, -d / 2 + 0.018, bottom + i * dh + 0.0015, bottom + (i + 1) * dh - 0.0015, 0);

            if (s.Bool("tap")) Tap(b, "deck", 0, d / 2, d / 2 - deck / 2, h);

            b.PlanRect(Sym, -w / 2, w / 2, -d / 2, d / 2, 0.01);
            b.Loop(Sym, opening);
            b.Loop(Sym, Disc(0, opening.Average(p => p.Y), 0.02));
        }

        // ---------------------------------------------------------- the rest

        /// <summary>The shower's waste point, in object-local plan: toward the quadrant's corner,
        /// or the tray's centre. One function, so the render and the model can never drift
        /// apart.</summary>
        private static (double X, double Y) DrainOf(Spec s)
            => s.Str("shape", "") == "quadrant"
                ? (-s.W / 2 + s.W * 0.36, s.D / 2 - s.D * 0.36)
                : (0, 0);

        private static void Shower(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            // The tray height is kept between 0.02 and the upper bound named here.
            var th = Math.Clamp(s.Num("trayHeight", 0.04), 0.02, BathTapEnd);
            var quad = s.Str("shape", "") == "quadrant";
            var outline = quad ? Quadrant(-w / 2, d / 2, w, d) : Rounded(-w / 2, w / 2, -d / 2, d / 2, 0.01);
            var floor = quad ? Quadrant(-w / 2 + 0.04, d / 2 - 0.04, w - 0.08, d - 0.08) : Rounded(-w / 2 + 0.04, w / 2 - 0.04, -d / 2 + 0.04, d / 2 - 0.04, 0.02);

            b.PlanPrism(Ceramic, outline, 0, th - 0.012);
            // The top 12 mm is a rim ring around the recessed floor outline.
            b.PlanPrism(Ceramic, outline, new[] { floor }, th - 0.012, th);

            // The waste strainer, on the tray floor at the drain point.
            var (dx, dy) = DrainOf(s);
            Round(b, Fittings, dx, dy, 0.05, th - 0.012, th - 0.008);

            // The mixer on the back wall, its riser, the arm and the shower head.
            b.Block(Fittings, -0.08, 0.08, d / 2 - 0.06, d / 2, 1.05, 1.15, 0.01);
            Round(b, Fittings, 0, d / 2 - 0.03, 0.012, 1.15, h - 0.04);
            b.Block(Fittings, -0.01, 0.01, d / 2 - BathTapEnd, d / 2 - 0.03, h - 0.045, h - 0.025, 0);
            // The head's centre is kept at least 0.1 behind the tray front.
            Round(b, Fittings, 0, Math.Max(-d / 2 + 0.1, d / 2 - BathTapEnd), 0.1, h - 0.03, h);

            // Screens stand 1.95 m above the tray, within the fixture's height.
            var topU = Math.Min(h, th + 1.95);
            var qBack = Quadrant(-w / 2, d / 2, w - 0.004, d - 0.004);
            var qFront = Quadrant(-w / 2, d / 2, w - 0.004 - 0.008, d - 0.004 - 0.008);
            // Dropping the corner point leaves just the outer arc. The inner arc is reversed so
            // that, joined to the outer one, the two close into one strip 8 mm thick.
            var qFrame = qBack.Skip(1).ToList();
            var qLead = qFront.Skip(1).Reverse().ToList();

            switch (s.Str("enclosure", ""))
            {
                // These guarded cases must stay before the plain ones, or a quadrant tray would
                // get a straight front screen.
                case "door" when quad:
                case "sliding" when quad:
                case "walkIn" when quad:
                    // A quadrant tray gets one curved screen along its arc.
                    b.PlanPrism(Screen, qFrame.Concat(qLead).ToList(), th, topU);
                    b.Line(Sym, qFrame.ToArray());
                    break;
                case "door":
                    b.Block(Screen, -w / 2 + 0.004, w / 2 - 0.004, -d / 2 + 0.004, -d / 2 + 0.004 + 0.008, th, topU, 0);
                    b.Line(Sym, (-w / 2, -d / 2 + 0.008), (w / 2, -d / 2 + 0.008));
                    var rRail = w - 0.008;
                    b.LineFrom(2, Sym, new[] { (-w / 2 + 0.004, -d / 2), (-w / 2 + 0.004, -d / 2 - rRail) });   // the door's swing: its open leaf and arc
                    b.LineFrom(2, Sym, Chords.Arc(new Vec2(-w / 2 + 0.004, -d / 2), rRail, 0, -Math.PI / 2, 6).Select(p => (p.X, p.Y)));
                    break;
                case "sliding":
                    // The two sliding panels overlap by 0.06 around the centre, with the second 12
                    // mm further back so they can pass each other.
                    b.Block(Screen, -w / 2 + 0.004, 0.03, -d / 2 + 0.004, -d / 2 + 0.004 + 0.008, th, topU, 0);
                    b.Block(Screen, -0.03, w / 2 - 0.004, -d / 2 + 0.016, -d / 2 + 0.016 + 0.008, th, topU, 0);
                    b.Line(Sym, (-w / 2, -d / 2 + 0.008), (0.03, -d / 2 + 0.008));
                    b.Line(Sym, (-0.03, -d / 2 + 0.02), (w / 2, -d / 2 + 0.02));
                    break;
                case "walkIn":
                    // A fixed screen, open at one end.
                    var openEnd = w / 2 - Math.Min(0.6, Math.Max(0.4, w * 0.4));
                    b.Block(Screen, -w / 2 + 0.004, openEnd, -d / 2 + 0.004, -d / 2 + 0.004 + 0.008, th, topU, 0);
                    b.Line(Sym, (-w / 2, -d / 2 + 0.008), (openEnd, -d / 2 + 0.008));
                    break;
            }

            b.Loop(Sym, outline);
            b.Loop(Sym, floor);
            // A fall line to the drain, or a cross over the tray.
            if (quad) b.Line(Sym, (-w / 2 + 0.04, d / 2 - 0.04), (dx, dy));
            else
            {
                b.Line(Sym, (-w / 2 + 0.04, -d / 2 + 0.04), (w / 2 - 0.04, d / 2 - 0.04));
                b.Line(Sym, (-w / 2 + 0.04, d / 2 - 0.04), (w / 2 - 0.04, -d / 2 + 0.04));
            }
            b.Loop(Sym, Disc(dx, dy, 0.05));
        }

        private static void Bath(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            var shell = Rounded(-w / 2, w / 2, -d / 2, d / 2, 0.03);
            // The head end, at -x, has a thicker 0.14 rim than the other sides. The corner radius
            // is kept below half the well's depth.
            var well = Rounded(-w / 2 + 0.14, w / 2 - 0.07, -d / 2 + 0.07, d / 2 - 0.07, Math.Min(0.18, d / 2 - 0.1));
            // The walls take the top 0.42, but the base below them is never thinner than 0.08. For
            // example, h = 0.55 gives a 0.13 base.
            var wallBottom = Math.Max(0.08, h - 0.42);

            if (s.Bool("panel")) b.PlanPrism(Ceramic, shell, 0, wallBottom);
            else
            {
                // Without a panel, the base is an inset body on four 0.06 m feet.
                var braceTopShell = Rounded(-w / 2 + 0.05, w / 2 - 0.05, -d / 2 + 0.05, d / 2 - 0.05, 0.1);
                b.PlanPrism(Ceramic, braceTopShell, 0.06, wallBottom);
                foreach (var (x, y) in new[] { (-w / 2 + 0.12, -d / 2 + 0.1), (w / 2 - 0.12, -d / 2 + 0.1), (-w / 2 + 0.12, d / 2 - 0.1), (w / 2 - 0.12, d / 2 - 0.1) })
                    Round(b, Fittings, x, y, 0.03, 0, 0.06);
            }
            b.PlanPrism(Ceramic, shell, new[] { well }, wallBottom, h);

            var tapX = -w / 2 + 0.07;   // the deck tap, at the head end
            switch (s.Str("tap", ""))
            {
                case "deck":
                    Round(b, Fittings, tapX, 0, 0.025, h, h + 0.12);
                    b.Block(Fittings, tapX, tapX + 0.15, -0.012, 0.012, h + 0.09, h + 0.112, 0.005);
                    b.Loop(Sym, Disc(tapX, 0, 0.025));
                    break;
                case "wall":
                    // The wall tap sits `BathTapEnd` in from the head, over the supply ports.
                    var tapX2 = -w / 2 + BathTapEnd;
                    b.Block(Fittings, tapX2 - 0.035, tapX2 + 0.035, d / 2 - 0.012, d / 2, h + 0.15, h + 0.22, 0.005);
                    b.Block(Fittings, tapX2 - 0.012, tapX2 + 0.012, d / 2 - 0.16, d / 2 - 0.012, h + 0.17, h + 0.192, 0.005);
                    b.Line(Sym, (tapX2, d / 2), (tapX2, d / 2 - 0.16));
                    break;
            }

            b.Loop(Sym, shell);
            b.Loop(Sym, well);
            // The waste disc sits `BathTapEnd` in from the head, matching the waste port `Ports`
            // gives the bath.
            b.Loop(Sym, Disc(-w / 2 + BathTapEnd, 0, 0.025));
        }

        /// <summary>A kitchen sink's bowls as x ranges in object-local plan, between the rims and
        /// clear of the drainer.</summary>
        private static List<(double Xmin, double Xmax)> SinkBowls(Spec s)
        {
            var w = s.W;
            var rack = s.Str("drainer", "");
            // A drainer takes up to 0.4 m, or 40% of the width on small sinks.
            var rackW = rack == "none" ? 0 : Math.Min(0.4, w * 0.4);
            var x0 = -w / 2 + 0.04 + (rack == "left" ? rackW : 0);
            var x1 = w / 2 - 0.04 - (rack == "right" ? rackW : 0);
            var bowls = Math.Clamp(s.Int("bowls", 1), 1, 2);
            // Bowls split what is left evenly, with a 0.04 land between them. For example, w =
            // 1.16 with a right drainer and 2 bowls gives x0 = -0.54 and x1 = 0.14, so each bowl
            // is 0.32 wide.
            var bw = (x1 - x0 - 0.04 * (bowls - 1)) / bowls;
            return Enumerable.Range(0, bowls).Select(i => (x0 + i * (bw + 0.04), x0 + i * (bw + 0.04) + bw)).ToList();
        }

        private static void KitchenSink(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            var bowls = SinkBowls(s);
            var by0 = -d / 2 + 0.06; var by1 = d / 2 - 0.09;       // the front-to-back band every bowl spans
            var openings = bowls.Select(x => Rounded(x.Xmin, x.Xmax, by0, by1, 0.04)).ToList();
            var sink = Rounded(-w / 2, w / 2, -d / 2, d / 2, 0.01);

            b.PlanPrism(Steel, sink, openings.ToArray(), h - 0.012, h);
            // Each bowl is 0.2 deep below the top, with 8 mm walls.
            foreach (var o in openings) Bowl(b, Steel, o, h - 0.2, h - 0.012, 0.008);

            // The tap, behind the first bowl.
            var cx = (bowls[0].Xmin + bowls[0].Xmax) / 2;
            if (s.Bool("tap"))
            {
                Round(b, Fittings, cx, d / 2 - 0.045, 0.025, h, h + BathTapEnd);
                b.Block(Fittings, cx - 0.012, cx + 0.012, d / 2 - 0.045 - 0.2, d / 2 - 0.045, h + 0.22, h + 0.245, 0.005);
                b.Loop(Sym, Disc(cx, d / 2 - 0.045, 0.025));
            }

            b.Loop(Sym, sink);
            foreach (var (o, x) in openings.Zip(bowls))
            {
                b.Loop(Sym, o);
                b.Loop(Sym, Disc((x.Xmin + x.Xmax) / 2, (by0 + by1) / 2, 0.03));   // the strainers
            }

            // Five grooves across the drainer.
            var rack = s.Str("drainer", "");
            if (rack != "none")
            {
                // The drainer's grooves span from the bowls' edge, plus the 0.04 land, to 0.04
                // inside the rim.
                var rx = rack == "right" ? bowls[^1].Xmax + 0.04 : -w / 2 + 0.04;
                var rx1 = rack == "right" ? w / 2 - 0.04 : bowls[0].Xmin - 0.04;
                for (var i = 1; i <= 5; i++)
                    b.Line(Sym, (rx, by0 + (by1 - by0) * i / 6), (rx1, by0 + (by1 - by0) * i / 6));
            }
        }

        private static void Accessory(Builder b, Spec s)
        {
            var w = s.W; var d = s.D; var h = s.H;
            // With no explicit mount height, the item's default is used.
            var hang = s.Num("mount", Item(s).Mount);

            switch (Item(s).Key)
            {
                // `MirrorRole` has the same text as the mirror item's key, so it serves as the
                // case label.
                case MirrorRole:
                    // The glass, and a backing plate behind it against the wall.
                    b.Block(MirrorRole, -w / 2, w / 2, -d / 2, d / 2 - 0.004, hang, hang + h, 0);
                    b.Block(Fittings, -w / 2 + 0.03, w / 2 - 0.03, d / 2 - 0.004, d / 2, hang + 0.03, hang + h - 0.03, 0);
                    b.PlanRect(Sym, -w / 2, w / 2, -d / 2, d / 2, 0);
                    b.Line(Sym, (-w / 2, d / 2 - 0.004), (w / 2, d / 2 - 0.004));
                    break;
                case "towelRail":
                case "grabBar":
                    // A bar along the width on two brackets.
                    var r = Item(s).Key == "grabBar" ? 0.016 : 0.0125;
                    // The bar's radius is kept within half the smaller of height and depth, so the
                    // bar fits inside the item's box.
                    r = Math.Min(r, Math.Min(h, d) / 2);
                    Bar(b, Fittings, -w / 2, w / 2, -d / 2 + r, hang + h / 2, r);
                    foreach (var x in new[] { -w / 2 + 0.035, w / 2 - 0.035 })
                        b.Block(Fittings, x - 0.012, x + 0.012, -d / 2 + r, d / 2, hang + h / 2 - 0.012, hang + h / 2 + 0.012, 0.004);
                    b.PlanRect(Sym, -w / 2, w / 2, -d / 2, -d / 2 + 2 * r, r * 0.9);
                    b.Line(Sym, (-w / 2 + 0.035, -d / 2 + 2 * r), (-w / 2 + 0.035, d / 2));
                    b.Line(Sym, (w / 2 - 0.035, -d / 2 + 2 * r), (w / 2 - 0.035, d / 2));
                    break;
                case "paperHolder":
                    // The roll fills the box's smaller dimension, less 5 mm.
                    var dr = Math.Min(h, d) / 2 - 0.005;
                    b.Block(Fittings, -w / 2, w / 2, d / 2 - 0.01, d / 2, hang, hang + h, 0.005);
                    Bar(b, Fittings, -w / 2 + 0.02, w / 2 - 0.02, -d / 2 + dr, hang + h / 2, dr);
                    b.PlanRect(Sym, -w / 2, w / 2, d / 2 - 0.01, d / 2, 0);
                    b.PlanRect(Sym, -w / 2 + 0.02, w / 2 - 0.02, -d / 2, -d / 2 + 2 * dr, 0);
                    break;
            }
        }

        // ---------------------------------------------------------- ports

        /// <summary>The supply and waste ports of a fixture, in its own object-local frame. A kind
        /// without plumbing returns an empty list.</summary>
        public static IReadOnlyList<SanitaryPort> Ports(Spec s)
        {
            // Wastes are SOURCE ports, while the supply ports below are SINK ports.
            SanitaryPort Waste(string key, double x, double y, double z, Vec3 dir, double size)
                => new(key, Drainage, "SOURCE", new Vec3(x, y, z), dir, size);

            var w = s.W; var d = s.D; var h = s.H;
            switch (s.Kind.Key)
            {
                case "toilet":
                {
                    // The cistern's cold feed: low behind a close-coupled pan, up in the wall
                    // for a concealed cistern.
                    var floor = s.Str("mount", "") == "floor";
                    // The close-coupled feed is at 0.15 m, and the concealed-cistern feed is at 1
                    // m.
                    var cold = s.Str("cistern", "") == "closeCoupled" ? ColdPort(-0.15, d / 2, 0.15) : ColdPort(-0.15, d / 2, 1);
                    return new[]
                    {
                        cold,
                        floor ? Waste("waste", 0, d / 2 - 0.18, 0, Down, 0.11)
                              : Waste("waste", 0, d / 2, 0.23, Back, 0.11),
                    };
                }
                case "bidet":
                {
                    var floor = s.Str("mount", "") == "floor";
                    return new[]
                    {
                        ColdPort(-0.05, d / 2, h - 0.15), HotPort(0.05, d / 2, h - 0.15),
                        floor ? Waste("waste", 0, d / 2 - 0.2, 0, Down, 0.04)
                              : Waste("waste", 0, d / 2, h - 0.22, Back, 0.04),
                    };
                }
                case "vanity":
                case "washbasin":
                    // Supplies behind the basin, and the trap's waste arm into the wall.
                    return new[]
                    {
                        ColdPort(-0.08, d / 2, h - 0.25), HotPort(0.08, d / 2, h - 0.25),
                        Waste("waste", 0, d / 2, h - 0.3, Back, 0.04),
                    };
                case "shower":
                {
                    var (dx, dy) = DrainOf(s);
                    return new[] { ColdPort(-0.075, d / 2, 1.1), HotPort(0.075, d / 2, 1.1), Waste("waste", dx, dy, 0, Down, 0.05) };
                }
                case "bath":
                {
                    var x0 = -w / 2 + BathTapEnd;
                    // A wall tap's supplies come in at the tap's own height. Any other tap's
                    // supplies come in 0.1 below the rim.
                    var tapZ = s.Str("tap", "") == "wall" ? h + 0.185 : h - 0.1;
                    return new[] { ColdPort(x0 - 0.075, d / 2, tapZ), HotPort(x0 + 0.075, d / 2, tapZ), Waste("waste", x0, 0, 0, Down, 0.05) };
                }
                case "kitchenSink":
                {
                    // The mixer's supplies, and one waste per bowl.
                    var bowls = SinkBowls(s);
                    var ports = new List<SanitaryPort> { ColdPort(-0.08, d / 2, h - 0.4), HotPort(0.08, d / 2, h - 0.4) };
                    for (var i = 0; i < bowls.Count; i++)
                        ports.Add(Waste(i == 0 ? "waste" : $"waste{i + 1}", (bowls[i].Xmin + bowls[i].Xmax) / 2, d / 2, h - 0.45, Back, 0.04));
                    return ports;
                }
                default:
                    // This also catches any kind key not listed above.
                    return Array.Empty<SanitaryPort>(); // accessories publish no ports
            }
        }

        // Cold and hot supply ports, pointing back toward the wall unless told otherwise.
        internal static SanitaryPort ColdPort(double x, double y, double z, Vec3? dir = null) => new("cold", ColdWater, "SINK", new Vec3(x, y, z), dir ?? Back, 0);
        internal static SanitaryPort HotPort(double x, double y, double z, Vec3? dir = null) => new("hot", HotWater, "SINK", new Vec3(x, y, z), dir ?? Back, 0);

        /// <summary>The placed ports of a sanitary terminal, in WORLD space: the recipe's object-
        /// local points mirrored when the piece is (its stored mirror flag XOR its kind's hand),
        /// turned by its rotation and carried to its position and elevation. Anything that isn't a
        /// placed sanitary fixture has none.</summary>
        public static IReadOnlyList<PlacedPort> PortsOf(IModelView m, Entity e)
        {
            // Only an IfcFurniture entity with a readable "at" point can have ports.
            if (e.Class != "IfcFurniture" || Args.TryPoint(e.Attrs["at"]) is not { } at) return Array.Empty<PlacedPort>();
            // The spec is read from the piece's type.
            var s = new Spec(FurnitureModule.TypeOf(m, e)?.Attrs["spec"] as JsonObject);
            // A non-sanitary kind returns no ports, even though it is furniture.
            if (!Is(s.Kind)) return Array.Empty<PlacedPort>();

            // The rotation is stored in degrees and is turned about +Z.
            var runs = e.Num("rotation", 0) * Math.PI / 180;
            var (c, sn) = (Math.Cos(runs), Math.Sin(runs));
            // The stored mirror flag, XORed with the kind's handedness.
            var mirror = e.Bool("mirror") ^ FurnitureBodies.Handed(s);
            // This is an anticlockwise turn about Z. For example, at 90° the local back direction
            // (0, 1, 0) becomes (-1, 0, 0).
            Vec3 Rot(Vec3 v) => new(c * v.X - sn * v.Y, sn * v.X + c * v.Y, v.Z);
            // Port heights are measured from the storey elevation plus the piece's own offset.
            var z = Spatial.Elevation(m, e) + e.Num("offset", 0);

            return Ports(s).Select(p =>
            {
                // Mirroring has to come before rotating. Reflecting after the turn would flip
                // across a world axis instead of the piece's own.
                var flip = (Vec3 v) => mirror ? v with { X = -v.X } : v; // reflect local +X before turning
                var local = flip(p.At);
                var dir = flip(p.Dir);
                var r = Rot(local);
                // Only the point is moved to the piece's position. The direction is only turned.
                return new PlacedPort(p.Key, p.Service, p.Flow, new Vec3(at.X + r.X, at.Y + r.Y, z + r.Z), Rot(dir), p.Size);
            }).ToList();
        }

        /// <summary>The IFC system a service line belongs to.</summary>
        public static string SystemTypeOf(string service) => service switch
        {
            ColdWater => "DOMESTICCOLDWATER",
            HotWater => "DOMESTICHOTWATER",
            Drainage => "WASTEWATER",
            _ => "USERDEFINED",
        };
    }
}
