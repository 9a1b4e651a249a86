using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Mep;

/// <summary>3D bodies per fitting role [DX3.5] — schematic source-faithful solids, not the real
/// object. Each body is world-space: a local primitive composition (in the module's own +x = run)
/// pushed through the box frame. A device is a `body` solid plus a `detail` solid (knobs, gauge
/// and dial bezels), colour-keyed so the drawing renderer splits each by layer — the commercial
/// body-versus-detail line, where the detail sits a touch proud of the body face.</summary>
public static class Bodies
{
    private const string FireRed = "#c0392b";   // danger / hot / sprinkler red (matches theme)
    private const string Gas = "#e1b12c";       // Part J yellow
    private const string Steel = "#9aa0a6";     // pipe steel
    private const string White = "#eceae6";     // appliance enamel
    private const string Dark = "#4a4f55";      // dials, burners, inserts
    private const string Chrome = "#b8bec6";    // meter cases, flex
    private const string Accent = "#c0392b";    // device label / containment signal

    public sealed record Piece(string Key, string Label, string Color, Solid Solid);

    public static List<Piece> Of(IModelView m, Entity e, Role role, Vec3 size)
    {
        // body solids and detail solids, in module-local x = half-length direction
        var body = new List<Solid>();
        var detail = new List<Solid>();
        // hz is the full height, not half, because bodies stand on z = 0 and rise to hz, while x
        // and y are centred on the frame origin.
        double hx = size.X / 2.0, hy = size.Y / 2.0, hz = size.Z;
        // world is +z-up; everything built in the module frame then transformed
        // local axes: x along the run, y across, z up — all from the box frame at (0, 0, 0)
        string bodyColor = Nodes.Color(role);
        // Every role starts with the dark detail colour and the role's node colour, and cases only
        // override what differs.
        string detailColor = Dark;

        switch (role.Symbol)
        {
            case "boiler": {
                // rounded-rect vessel with a flue stack at one end and a control panel on the casing
                Box(body, -hx, hx, -hy, hy, 0, hz);
                // The panel sits 0.01 proud of the front face (y = -hy) so it stays visible
                // against the body instead of sharing its plane.
                Box(detail, -hx * 0.5, hx * 0.5, -hy - 0.01, -hy, hz * 0.55, hz * 0.8);
                Stick(detail, new Vec3(0, hy * 0.2, hz), new Vec3(0, hy * 0.2, hz + 0.25), 0.05, 14);
                bodyColor = White;
                break;
            }
            case "radiator": {
                // flat panel, valved ends — kept thin so it reads as a panel, not a tube
                Box(body, -hx, hx, -hy, -hy * 0.2, 0.05, hz);
                Box(body, -hx, hx, hy * 0.2, hy, 0.05, hz);
                Box(detail, -hx, hx, -hy * 0.2, hy * 0.2, hz - 0.03, hz);
                bodyColor = White;
                break;
            }
            case "manifold": {
                // a cylindrical header with stub outlets along it
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 14);
                // Four stubs spaced hx * 0.5 apart starting at -0.75 hx; e.g. hx = 0.4 places them
                // at -0.3, -0.1, 0.1 and 0.3.
                for (int i = 0; i < 4; i++)
                    Stick(detail, new Vec3(-hx * 0.75 + i * (hx * 0.5), 0, hz / 2),
                        new Vec3(-hx * 0.75 + i * (hx * 0.5), -hy - 0.04, hz / 2), 0.012, 8);
                bodyColor = Chrome;
                break;
            }
            case "basin" or "sink": {
                // shallow open box: bowl rim with a recessed floor, tap up behind the rim
                ROpen(-hx, hx, -hy, hy, 0, hz, 0.03);
                // This stub rises 0.25 from the top of the back rim wall.
                Stick(detail, new Vec3(0, hy - 0.015, hz), new Vec3(0, hy - 0.015, hz + 0.25), 0.02, 10);
                bodyColor = White;
                break;
            }
            case "bath": {
                ROpen(-hx, hx, -hy, hy, 0, hz, 0.05);
                bodyColor = White;
                break;
            }
            case "shower": {
                // flat tray with a riser column and a head outline
                ROpen(-hx, hx, -hy, hy, 0, Math.Max(hz, 0.05), 0.02);
                // The shower head parts are placed at fixed heights (1.05 to 2.0), not scaled to
                // the box, so they stand the same on any tray size.
                Box(detail, -0.08, 0.08, hy - 0.06, hy, 1.05, 1.15);
                Stick(detail, new Vec3(0, hy - 0.03, 1.15), new Vec3(0, hy - 0.03, 2.0), 0.012, 10);
                Stick(detail, new Vec3(0, hy - 0.03, 2.0), new Vec3(0, hy - 0.25, 2.0), 0.08, 16);
                bodyColor = White;
                break;
            }
            case "wc": {
                // pan-and-basin: a footprint box (pan) + a basin block behind and above it, cistern on
                Box(body, -hx * 0.9, hx * 0.9, -hy, hy - 0.15, 0, hz);
                Box(body, -hx, hx, hy - 0.15, hy, 0, hz);
                Box(detail, -hx, hx, hy - 0.15, hy, hz, hz + 0.4);
                bodyColor = White;
                detailColor = White;
                break;
            }
            case "stack": {
                // vertical cylinder with a dome cap — the picture of a soil stack
                Stick(body, new Vec3(0, 0, 0), new Vec3(0, 0, hz), Math.Max(hx, hy), 16);
                bodyColor = Steel;
                break;
            }
            case "cleanout": {
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 14);
                // The cap is a smaller disc (height over 2.5) that rises 0.03 past the top of the
                // box.
                Stick(detail, new Vec3(0, 0, hz / 2), new Vec3(0, 0, hz + 0.03), Math.Min(hy, hz) / 2.5, 14);
                bodyColor = Steel;
                break;
            }
            case "valve": {
                // two cones back-to-back on the run axis with a stem + tee handle above
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(0, 0, hz / 2), Math.Min(hy, hz) / 2, 14);
                Stick(body, new Vec3(0, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 14);
                // A 0.02 square stem from mid-height to 0.03 above the top, then a 0.08 wide tee
                // bar of 0.015 on top of it.
                Box(detail, -0.01, 0.01, -0.01, 0.01, hz / 2, hz + 0.03);
                Box(detail, -0.04, 0.04, -0.01, 0.01, hz + 0.03, hz + 0.045);
                bodyColor = "#b0803a";
                detailColor = "#c0392b";
                break;
            }
            case "meter": {
                // in-line meter: a disc gauge on a short stub       — the dial face is the detail
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 14);
                {
                    // Only the plan position of o and the height of s are used, so the dial sits
                    // on the frame origin in plan with its base at the top of the box.
                    var o = Hw(0, 0, 0);
                    var s = Hw(0, 0, hz);
                    var dial = Prism.Cylinder(o.Xy, s.Z, Math.Min(hy, hz) * 0.6, 0.03, 18, "body");
                    if (dial is not null) detail.Add(dial);
                }
                bodyColor = "#b0803a";
                break;
            }
            case "panel": {
                // wall-mounted board with a top label strip
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Box(detail, -hx * 0.9, hx * 0.9, -hy - 0.005, -hy, hz * 0.1, hz * 0.9);
                bodyColor = White;
                break;
            }
            case "switch" or "outlet": {
                // flush wall plate with a recessed rim                wire is carried by the loop
                Box(body, -hx, hx, -0.01, hy, 0, hz);
                Box(detail, -hx * 0.6, hx * 0.6, -0.015, -0.01, hz * 0.2, hz * 0.8);
                bodyColor = White;
                break;
            }
            case "light": {
                // ceiling pad + a drop cylinder          the depiction is a nodule, no fixture body
                {
                    var o = Hw(0, 0, 0);
                    // s is the same point as o, so the pad's base sits at the frame origin height
                    // and rises hz from there.
                    var s = Hw(0, 0, 0);
                    var pad = Prism.Cylinder(o.Xy, s.Z, Math.Max(hx, hy), hz, 20, "body");
                    if (pad is not null) body.Add(pad);
                }
                Stick(detail, new Vec3(0, 0, hz), new Vec3(0, 0, hz + 0.3), 0.005, 6);
                bodyColor = "#f5e7a1";
                break;
            }
            case "fan": {
                // housing + a small hub disc, blades are the detail
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 18);
                Stick(detail, new Vec3(-hx * 0.2, 0, hz / 2), new Vec3(hx * 0.2, 0, hz / 2),
                    Math.Min(hy, hz) / 5, 12);
                bodyColor = Steel;
                break;
            }
            case "grille" or "diffuser": {
                // louver stack for the grille, a face plate for the diffuser, and a central spigot
                Box(body, -hx, hx, -hy, hy, 0, 0.02);
                if (role.Symbol == "diffuser")
                {
                    Box(detail, -hx * 0.6, hx * 0.6, -hy * 0.6, hy * 0.6, -0.02, 0);
                }
                else
                {
                    // Five slats step 0.4 hy apart from -0.8 hy, so the last lands at +0.8 hy;
                    // each is 0.01 wide.
                    for (int i = 0; i < 5; i++)
                        Box(detail, -hx * 0.9, hx * 0.9, -hy * 0.8 + i * hy * 0.4 - 0.005,
                            -hy * 0.8 + i * hy * 0.4 + 0.005, -0.02, 0);
                }
                // The spigot starts at the top of the 0.02 plate so the two do not overlap.
                Stick(detail, new Vec3(0, 0, 0.02), new Vec3(0, 0, hz), 0.06, 14);
                bodyColor = White;
                break;
            }
            case "coupling": {
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 12);
                bodyColor = Steel;
                break;
            }
            case "cap": {
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2), Math.Min(hy, hz) / 2, 12);
                bodyColor = Steel;
                break;
            }
            case "meterBox": {
                Box(body, -hx, hx, -hy, hy, 0, hz);            // soft-sided cabinet, ventilated
                Box(detail, -hx * 0.9, hx * 0.9, -hy - 0.01, -hy, hz * 0.08, hz * 0.92);   // vent strip
                bodyColor = White;
                detailColor = Gas;                              // EN 1775 ventilation area — Part J
                break;
            }
            case "regulator": {
                // a vessel with an inlet and an outlet nipple, metred ventilation cap
                Stick(body, new Vec3(-hx, 0, 0.04), new Vec3(hx, 0, 0.04), 0.025, 14);
                {
                    // The vessel base is lifted 0.06 above the origin, which is where the inlet
                    // and outlet nipple at z 0.04 (radius 0.025) reaches up to 0.065.
                    var o = Hw(0, 0, 0);
                    var s = Hw(0, 0, 0.06);
                    // The height hz - 0.06 is zero or negative for a box shorter than 0.06; a null
                    // return is skipped so nothing is added then.
                    var vessel = Prism.Cylinder(o.Xy, s.Z, Math.Min(hx, hy) * 0.8, hz - 0.06, 20, "body");
                    if (vessel is not null) detail.Add(vessel);
                }
                bodyColor = Gas;
                detailColor = Steel;
                break;
            }
            case "gasMeter": {
                // E6 / 200 stub — a square case with two ribbed stubs and a volume counter
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Stick(detail, new Vec3(-0.06, 0, hz), new Vec3(-0.06, 0, hz + 0.03), 0.015, 10);
                Stick(detail, new Vec3(0.06, 0, hz), new Vec3(0.06, 0, hz + 0.03), 0.015, 10);
                Box(detail, -hx * 0.5, hx * 0.5, -hy - 0.005, -hy, hz * 0.45, hz * 0.75);
                bodyColor = Chrome;
                detailColor = Dark;
                break;
            }
            case "gasCock": {
                // barrel, rotating spigot handle, and four-square marking on the end
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2),
                    Math.Min(hy, hz) / 2, 14);
                Box(detail, -0.008, 0.008, -0.008, 0.008, hz / 2, hz + 0.02);
                Box(detail, -0.008, 0.008, -0.07, 0.008, hz + 0.02, hz + 0.035);
                bodyColor = "#b0803a";
                detailColor = Gas;
                break;
            }
            case "flex": {
                // flexible hose — a short tube with corrugation implied by the body stick
                Stick(body, new Vec3(-hx, 0, hz / 2), new Vec3(hx, 0, hz / 2),
                    Math.Min(hy, hz) / 2, 10);
                bodyColor = Chrome;
                break;
            }
            case "cooker": {
                // case + four burners, repeated traversal of the plan
                Box(body, -hx, hx, -hy, hy, 0, hz);                 // body
                var burners = new (double, double)[]
                { (-0.5, -0.5), (0.5, -0.5), (-0.5, 0.5), (0.5, 0.5) };
                foreach (var (bx, by) in burners)
                {
                    // Each burner sits at half the half-length and half the half-width from the
                    // centre; e.g. a 0.6 x 0.6 hob puts them at (±0.15, ±0.15).
                    var o = Hw(bx * hx, by * hy, 0);
                    var s = Hw(0, 0, hz);
                    // Burner discs are built from the top face at world z, not through Box, so
                    // they carry no winding check of their own.
                    var b = Prism.Cylinder(o.Xy, s.Z, 0.07, 0.015, 16, "body");
                    if (b is not null) detail.Add(b);
                }
                bodyColor = White;
                break;
            }
            case "waterHeater": {
                // combination boiler — a cased unit with a flue stub
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Stick(detail, new Vec3(0, 0, hz), new Vec3(0, 0, hz + 0.2), 0.05, 14);
                bodyColor = White;
                break;
            }
            case "tappingTee": {
                // the branch goes in through a tapping tee or a screwed fitting: a straight
                // pipe body sits on the run with two branch nubs down at the tee
                Stick(body, new Vec3(-hx, 0, 0), new Vec3(hx, 0, 0),
                    Math.Max(hy, 0.04) * 0.6, 16);
                Stick(detail, new Vec3(0, 0, 0), new Vec3(0, 0, 0.12), 0.025, 12);
                bodyColor = Gas;
                detailColor = Gas;
                break;
            }
            case "oilTank": {
                // horizontal cylinder on short feet with a dip plate, oil green — the
                // bottom-fed supply has to clear the plane of the tank top
                Box(body, -hx, hx, -hy, hy, 0, hz);
                // This bar has a fixed length of 1.4 and can overrun the box when hx is under 0.7.
                Stick(detail, new Vec3(-0.7, 0, hz), new Vec3(0.7, 0, hz), 0.03, 10);
                bodyColor = "#5f7a5a";
                break;
            }
            case "oilFilter": {
                // vertical drum with a pipe-proud nubs top and bottom
                Stick(body, new Vec3(0, 0, 0), new Vec3(0, 0, hz * 0.75),
                    Math.Min(hx, hy) / 2, 16);
                Stick(detail, new Vec3(-hx, 0, hz * 0.78), new Vec3(hx, 0, hz * 0.78), 0.012, 10);
                bodyColor = Chrome;
                break;
            }
            case "fillPoint" or "ventCap": {
                // filling port and its atmosphere vent — both screw-cap stubs with a
                // captive cap on a chain; vent reads taller so plans differ by silhouette
                Stick(body, new Vec3(0, 0, 0), new Vec3(0, 0, hz),
                    Math.Min(hx, hy) / 2, 14);
                bodyColor = Steel;
                break;
            }
            case "firePanel": {
                // cased indoor indicating panel: cabinet with a red status lamp
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Box(detail, -hx * 0.6, hx * 0.6, -hy - 0.01, -hy, hz * 0.55, hz * 0.85);
                bodyColor = FireRed;
                break;
            }
            case "smokeDetector" or "heatDetector": {
                // ceiling-mounted head with a dome cap — callout names the head type
                Stick(body, new Vec3(0, 0, hz * 0.4), new Vec3(0, 0, hz),
                    Math.Min(hx, hy) / 2, 20);
                Stick(detail, new Vec3(0, 0, 0), new Vec3(0, 0, hz * 0.4),
                    Math.Min(hx, hy) * 0.35, 16);
                bodyColor = White;
                // Heat and smoke heads share a shape and differ only by the colour of the base
                // detail.
                detailColor = role.Symbol == "heatDetector" ? Chrome : Dark;
                break;
            }
            case "callPoint": {
                // red break-glass pull point on a wall backbox
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Box(detail, -hx * 0.6, hx * 0.6, -hy - 0.005, -hy, hz * 0.2, hz * 0.8);
                bodyColor = FireRed;
                detailColor = White;
                break;
            }
            case "sounder" or "sounderBeacon": {
                // red wall sounder; beacon adds an amber dome lamp
                Stick(body, new Vec3(0, 0, 0), new Vec3(0, 0, hz * 0.7),
                    Math.Min(hx, hy) / 2, 20);
                // A plain sounder leaves the detail list empty, so it yields only a body piece.
                if (role.Symbol == "sounderBeacon")
                    Stick(detail, new Vec3(0, 0, hz * 0.7), new Vec3(0, 0, hz),
                        Math.Min(hx, hy) * 0.4, 16);
                bodyColor = FireRed;
                detailColor = "#f39c12";
                break;
            }
            case "fireTank": {
                // tall cylindrical water reservoir with a refill connection nub
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Stick(detail, new Vec3(hx * 0.6, 0, hz), new Vec3(hx * 0.6, 0, hz + 0.15), 0.3, 16);
                bodyColor = "#7f8c8d";
                break;
            }
            case "firePump": {
                // duty pump block: casing with a drive cap and three-phase cube
                Box(body, -hx, hx, -hy, hy, 0, 0.12);
                Stick(detail, new Vec3(-hx * 0.8, 0, hz * 0.45), new Vec3(0, 0, hz * 0.45), hy * 0.45, 18);
                Stick(detail, new Vec3(0, 0, 0.12), new Vec3(0, 0, hz * 0.8), hy * 0.3, 18);
                bodyColor = Dark;
                detailColor = FireRed;
                break;
            }
            case "hydrant": {
                // post indicator plate with diagonal flow arrow
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Box(detail, -hx * 0.85, hx * 0.85, -hy - 0.01, -hy, hz * 0.1, hz * 0.9);
                bodyColor = FireRed;
                detailColor = White;
                break;
            }
            case "externalHydrant": {
                // surface box with twin landing valves — paired hose couplings (NFPA 14 dry
                // systems spaced 400–750 mm), protective cap
                Stick(body, new Vec3(0, 0, 0), new Vec3(0, 0, hz * 0.85),
                    Math.Min(hx, hy) * 0.4, 18);
                Stick(detail, new Vec3(0, 0, hz * 0.85), new Vec3(0, 0, hz),
                    Math.Min(hx, hy) * 0.45, 18);
                Stick(detail, new Vec3(-hx, 0, hz * 0.6), new Vec3(hx, 0, hz * 0.6), 0.04, 12);
                bodyColor = FireRed;
                detailColor = Chrome;
                break;
            }
            case "breechingInlet": {
                // dry-riser street inlet as a simple surface box with landing valves
                Box(body, -hx, hx, -hy, hy, 0, hz);
                Stick(detail, new Vec3(-hx * 0.4, -hy, hz * 0.5), new Vec3(-hx * 0.4, -hy - 0.08, hz * 0.5), 0.035, 12);
                Stick(detail, new Vec3(hx * 0.4, -hy, hz * 0.5), new Vec3(hx * 0.4, -hy - 0.08, hz * 0.5), 0.035, 12);
                bodyColor = FireRed;
                detailColor = Chrome;
                break;
            }
            case "sprinkler": {
                // deflector body-over-detail — the commercial casing-around-fascia form applied to a head
                Stick(body, new Vec3(0, 0, 0.02), new Vec3(0, 0, hz), 0.012, 10);
                Stick(detail, new Vec3(0, 0, 0), new Vec3(0, 0, 0.02), Math.Min(hx, hy) / 2, 14);
                bodyColor = Chrome;
                detailColor = FireRed;
                break;
            }
            default: {
                // anything unnamed: its callout square made flat and thick   never an empty scene
                Box(body, -hx, hx, -hy, hy, 0, hz);
                break;
            }
        }

        var pieces = new List<Piece>();
        // A piece is only emitted when its list holds a solid, so a role whose solids all collapse
        // yields no body and possibly an empty result.
        if (body.Count > 0) pieces.Add(new Piece("body", role.Label, bodyColor,
            Openings.Combine(body, "body")));
        // The detail label is the role label with " detail" appended, so both layers stay
        // traceable to one role.
        if (detail.Count > 0) pieces.Add(new Piece("detail", role.Label + " detail", detailColor,
            Openings.Combine(detail, "detail")));
        return pieces;

        // ---------------------------------------------------- local → world
        Vec3 Hw(double x, double y, double z) => Nodes.ToWorld(m, e, role, new Vec3(x, y, z));

        void Box(List<Solid> into, double x0, double x1, double y0, double y1, double z0, double z1)
        {
            // Any axis of 0.1 mm or less produces nothing, so a zero, negative or reversed range
            // is dropped silently rather than extruded inside out.
            if (x1 - x0 < 1e-4 || y1 - y0 < 1e-4 || z1 - z0 < 1e-4) return;
            // four corners turned CCW so the prism's lateral walls face OUT [SAFETY]
            var plan = new[] { Hw(x0, y0, 0).Xy, Hw(x1, y0, 0).Xy, Hw(x1, y1, 0).Xy, Hw(x0, y1, 0).Xy };
            // The frame transform can mirror the plan (a flipped or reflected box), which turns
            // the winding clockwise; reversing restores the CCW order the extrusion expects.
            if (Polygon2.SignedArea(plan) < 0) Array.Reverse(plan);
            // Only the world z of the bottom is taken from the frame, so the extrusion is always
            // straight up in world z whatever the box frame's tilt.
            var s = Prism.ExtrudeFootprint(plan, Hw(0, 0, z0).Z, z1 - z0, "body");
            if (s is not null) into.Add(s);
        }

        void Stick(List<Solid> into, Vec3 a, Vec3 b, double r, int sides = 14)
        {
            var s = Pipes.Tube(Hw(a.X, a.Y, a.Z), Hw(b.X, b.Y, b.Z), r, sides, "body");
            if (s is not null) into.Add(s);
        }

        // shallow open box: four walls + a floor, all the thickness inside the footprint
        void ROpen(double x0, double x1, double y0, double y1, double z0, double z1, double t)
        {
            Box(body, x0, x1, y0, y1, z0, z0 + t);           // floor
            Box(body, x0, x1, y0, y0 + t, z0, z1);           // four sides
            Box(body, x0, x1, y1 - t, y1, z0, z1);
            Box(body, x0, x0 + t, y0 + t, y1 - t, z0, z1);
            Box(body, x1 - t, x1, y0 + t, y1 - t, z0, z1);
        }
    }

}
