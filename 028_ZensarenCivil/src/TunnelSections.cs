using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Civil;

// The tunnel lining's section: its parameters, its presets and the rings it draws. The same function of the same
// parameters, in the view and at print.
public static class TunnelSections
{
    public static readonly string[] Presets = ["horseshoe", "circular", "box", "vault"];

    /// <summary>
    /// A parameter is shown only while "preset" is one of these.
    /// </summary>
    private static Dictionary<string, string[]>? When(params string[] presets) => new() { ["preset"] = presets };

    public static readonly Portals.Param[] Params =
    [
        new("clearWidth", "Clear width", "length", "Section", 10.6, 1, 40, null, When("horseshoe", "box", "vault"), true),
        new("clearHeight", "Clear height over the road", "length", "Section", 7.0, 1, 30, null, When("horseshoe", "box"), true),
        new("crownRadius", "Crown radius", "length", "Section", 5.0, 0.5, 100, null, When("horseshoe", "vault"), true),
        new("sideRadius", "Side radius", "length", "Section", 7.0, 0.5, 200, null, When("horseshoe"), true),
        new("cornerRadius", "Corner radius", "length", "Section", 1.0, 0, 20, null, When("horseshoe"), true),
        new("invertRadius", "Invert radius", "length", "Section", 14.0, 1, 1000, null, When("horseshoe"), true),
        new("springHeight", "Springing over the road", "length", "Section", 3.2, 0, 30, null, When("vault"), true),
        new("innerRadius", "Inner radius", "length", "Section", 4.75, 0.5, 30, null, When("circular"), true),
        new("centreHeight", "Centre over the road", "length", "Section", 2.2, -30, 30, null, When("circular"), true),
        new("haunch", "Haunch", "length", "Section", 0.5, 0, 5, null, When("box"), true),
        new("invertDepth", "Invert under the road", "length", "Section", 1.6, 0, 20, null, When("horseshoe", "box", "vault"), true),
        new("thickness", "Lining thickness (crown, roof, ring)", "length", "Lining", 0.35, 0.05, 5, null, null, true),
        new("wallThickness", "Wall thickness", "length", "Lining", "{= thickness}", 0.05, 5, null, When("horseshoe", "box", "vault"), true),
        new("invertThickness", "Invert thickness", "length", "Lining", "{= thickness}", 0.05, 5, null, When("horseshoe", "box", "vault"), true),
        new("primary", "Outer shell (shotcrete; 0: none)", "length", "Lining", 0.0, 0, 2, null, null, true),
        new("blockLength", "Casting block length", "length", "Blocks", 12.5, 0.5, 100, null, When("horseshoe", "box", "vault"), true),
        new("ringWidth", "Ring width", "length", "Blocks", 1.8, 0.3, 5, null, When("circular"), true),
        new("outerFormwork", "Outer face formworked", "bool", "Blocks", false),
        new("ifc", "IFC", "choice", "Output", "assembly", null, null, ["assembly", "body"]),
        new("material", "Material", "text", "Output", "Reinforced concrete"),
        new("primaryMaterial", "Outer shell material", "text", "Output", "Shotcrete")
    ];

    // A preset's value starts: what it needs and the rests that suit it.
    public static JsonObject PresetOf(string preset) => preset switch
    {
        "circular" => new JsonObject { ["thickness"] = 0.4, ["primary"] = 0.0, ["outerFormwork"] = false },
        "box" => new JsonObject
        {
            ["clearWidth"] = 10.0, ["clearHeight"] = 5.4, ["haunch"] = 0.5, ["invertDepth"] = 0.3,
            ["thickness"] = 0.8, ["wallThickness"] = 0.6, ["invertThickness"] = 0.9,
            ["primary"] = 0.0, ["blockLength"] = 10.0, ["outerFormwork"] = true
        },
        "vault" => new JsonObject
        {
            ["clearWidth"] = 9.0, ["springHeight"] = 3.2, ["crownRadius"] = "{= clearWidth / 2}", ["invertDepth"] = 0.5,
            ["thickness"] = 0.4, ["wallThickness"] = 0.5, ["invertThickness"] = 0.6,
            ["primary"] = 0.0, ["blockLength"] = 10.0, ["outerFormwork"] = true
        },
        _ => new JsonObject { ["invertThickness"] = 0.5, ["primary"] = 0.25, ["outerFormwork"] = false }
    };

    // What the view sends for the page: the parameters and the presets.
    public static JsonObject Catalog() => new()
    {
        ["params"] = new JsonArray([.. Params.Select(p =>
        {
            var o = new JsonObject
            {
                ["key"] = p.Key, ["label"] = p.Label, ["kind"] = p.Kind, ["group"] = p.Group,
                ["default"] = p.Default?.DeepClone(), ["formula"] = p.Formula
            };
            if (p.Min.HasValue) o["min"] = p.Min;
            if (p.Max.HasValue) o["max"] = p.Max;
            if (p.Choices != null) o["choices"] = new JsonArray([.. p.Choices.Select(c => (JsonNode)c)]);
            if (p.ShowIf != null)
                o["showIf"] = new JsonObject(p.ShowIf.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonArray([.. kv.Value.Select(v => (JsonNode)v)]))));
            return (JsonNode)o;
        })]),
        ["presets"] = new JsonArray([.. Presets.Select(k => (JsonNode)new JsonObject { ["key"] = k, ["set"] = PresetOf(k) })])
    };

    // The given values behind the defaults, as if the selected preset's own values had been chosen.
    public static JsonObject Full(JsonObject? spec)
    {
        var o = new JsonObject();
        // Layers apply in order, each over the last: parameter defaults, then the preset's values,
        // then the given values.
        foreach (var p in Params) o[p.Key] = p.Default?.DeepClone();
        var preset = (string?)spec?["preset"];
        // A missing or unknown preset falls back to the horseshoe, and that is the kind recorded.
        var kind = preset != null && Presets.Contains(preset) ? preset : "horseshoe";
        foreach (var e in PresetOf(kind)) o[e.Key] = e.Value?.DeepClone();
        o["preset"] = kind;
        if (spec != null)
            foreach (var e in spec)
                if (e.Key != "preset") o[e.Key] = e.Value?.DeepClone();
        return o;
    }

    public static Portals.Values Evaluate(JsonObject? given, IModelView m) => Portals.EvaluateWith(Params, Full(given), m);

    // The inner and outer rings the given values draw; a drawn profile stands in for the preset.
    public static LiningSection Build(Portals.Values v, IReadOnlyList<IReadOnlyList<Vec2>>? drawn = null)
    {
        // A value that is missing or fails to evaluate takes the fallback, which matches that
        // parameter's usual start.
        double N(string key, double fallback) => v.Maybe(key) ?? fallback;
        var problems = new List<string>(v.Problems);
        var preset = v.Text("preset", "horseshoe");
        var tr = N("thickness", 0.35);
        // Wall and invert default to the roof thickness, as their "{= thickness}" defaults do.
        var tw = N("wallThickness", tr);
        var ti = N("invertThickness", tr);
        LiningRing innerRing, outerRing;
        // A drawn profile is used only when Drawn accepts it. Otherwise the preset below is built
        // and Drawn's message says so.
        if (drawn != null && Drawn(drawn, N("invertDepth", 0.5), problems) is { } got)
            (innerRing, outerRing) = got;
        else if (preset == "circular")
        {
            var c = new Vec2(0, N("centreHeight", 2.2));
            var innerR = N("innerRadius", 4.75);
            innerRing = Circle(c, innerR);
            outerRing = Circle(c, innerR + tr);
        }
        else if (preset == "box")
            (innerRing, outerRing) = Box(N("clearWidth", 10), N("clearHeight", 5.4), N("invertDepth", 0.3), N("haunch", 0.5), tr, tw, ti, problems);
        else if (preset == "vault")
            (innerRing, outerRing) = Vault(N("clearWidth", 9), N("springHeight", 3.2), N("crownRadius", 4.5), N("invertDepth", 0.5), tr, tw, ti, problems);
        else
        {
            // Horseshoe: the section is to be clear as drawn, the lining grows outwards (more on the invert).
            var w = N("clearWidth", 10.6);
            var hc = N("clearHeight", 7.0);
            var r1 = N("crownRadius", 5.0);
            var r2 = N("sideRadius", 7.0);
            var r4 = N("cornerRadius", 1.0);
            var r3 = N("invertRadius", 14.0);
            var d = N("invertDepth", 1.6);
            var r = Horseshoe(w, hc, r1, r2, r4, r3, d, problems, "");
            // The outside is the same construction made larger. The width grows by a wall on each
            // side, the crown and height by the roof thickness, the invert by its own thickness.
            // The corner takes the mean of the wall and invert thicknesses.
            var outer = Horseshoe(w + 2 * tw, hc + tr, r1 + tr, r2 + tw, r4 + (tw + ti) / 2, r3 + ti, d + ti, problems, "Outside: ");
            if (r == null || outer == null)
            {
                problems.Add("The horseshoe does not close with these radii: the default one is shown.");
                // The fallback is built with a throwaway problem list, so only the one message
                // above is reported. If even the default outside fails, the inside offset by the
                // roof thickness stands in.
                r = Horseshoe(10.6, 7, 5, 7, 1, 14, 1.6, [], "");
                outer = Horseshoe(10.6 + 2 * tw, 7 + tr, 5 + tr, 7 + tw, 1 + (tw + ti) / 2, 14 + ti, 1.6 + ti, [], "") ?? r!.Offset(tr);
            }
            innerRing = r!;
            outerRing = outer;
        }
        var primary = N("primary", 0);
        LiningRing? primaryRing = null;
        // A thickness of a millionth or less counts as no outer shell.
        if (primary > 1e-6)
        {
            if (drawn != null) problems.Add("A drawn section has no outer shell: draw it as its own ring.");
            else primaryRing = outerRing.Offset(primary);
        }
        // Both horseshoe calls and the fallback can report the same text, so repeats are dropped.
        return new LiningSection(innerRing, outerRing, primaryRing, [.. problems.Distinct()]);
    }

    // A whole circle, four quarter arcs the right way round.
    public static LiningRing Circle(Vec2 c, double r)
    {
        var pieces = new List<Piece2>();
        for (var k = 0; k < 4; k++)
            pieces.Add(Piece2.ArcOf(c, r, -System.Math.PI / 2 + k * System.Math.PI / 2, System.Math.PI / 2));
        // The four quarters start at the bottom and run anticlockwise. Half = 2 counts the two
        // quarters up the right side.
        return new LiningRing([.. pieces]) { Half = 2 };
    }

    private static LiningRing Symmetric(List<Piece2> right)
    {
        var pieces = new List<Piece2>();
        pieces.AddRange(right);
        // The left half is the right half mirrored and walked backwards, so the ring runs on
        // without a jump. Half marks where the right half's pieces end.
        pieces.AddRange(right.AsEnumerable().Reverse().Select(p => p.Mirrored()));
        return new LiningRing([.. pieces]) { Half = right.Count };
    }

    // One side of a horseshoe from the invert's lowest point, round the corner and up the side, to the crown's top.
    public static LiningRing? Horseshoe(double w, double hc, double r1, double r2, double r4, double r3, double d, List<string> problems, string prefix)
    {
        var a = w / 2;
        if (r1 > a + 1e-9)
        {
            problems.Add(prefix + "the crown radius is at most half the clear width.");
            r1 = a;
        }
        if (r2 < a - 1e-9)
        {
            problems.Add(prefix + "the side radius is at least half the clear width.");
            r2 = a;
        }
        if (r2 < r1) r2 = r1;
        var cr = new Vec2(0, hc - r1);
        Vec2 cs;
        double th;
        if (r2 - r1 < 1e-9)
        {
            cs = cr;
            th = 0.0;
        }
        else
        {
            // The side arc's centre, where the crown arc and the side arc touch each other.
            var u = a - r2;
            var v = r2 - r1;
            // The side arc touches the crown arc from inside, so its centre lies r2 - r1 from the
            // crown centre. Its X is a - r2, which puts the side arc's widest point at x = a, half
            // the clear width. Max(0, …) keeps rounding from taking the root of a small negative.
            cs = new Vec2(u, cr.Y - System.Math.Sqrt(System.Math.Max(0, v * v - u * u)));
            th = System.Math.Atan2((cr - cs).Y, (cr - cs).X);
        }
        var ci = new Vec2(0, -d + r3);
        if (r3 <= r2)
        {
            problems.Add(prefix + "the invert radius is more than the side radius.");
            return null;
        }
        List<Piece2> pieces;
        if (r4 < 1e-6)
        {
            // No corner: the side and the invert meet at one point.
            if (Crossing(cs, r2, ci, r3) is not { } j)
            {
                problems.Add(prefix + "the side and the invert do not meet.");
                return null;
            }
            var t2 = System.Math.Atan2(j.Y - cs.Y, j.X - cs.X);
            var t3 = System.Math.Atan2(j.Y - ci.Y, j.X - ci.X);
            pieces = [Piece2.ArcOf(ci, r3, -System.Math.PI / 2, t3 + System.Math.PI / 2), Piece2.ArcOf(cs, r2, t2, th - t2)];
        }
        else
        {
            if (r4 >= r2) { problems.Add(prefix + "the corner radius is less than the side radius."); return null; }
            // A corner of radius r4 tangent inside both circles has its centre r2 - r4 from the
            // side centre and r3 - r4 from the invert centre. That centre is where those two
            // reduced circles cross.
            if (Crossing(cs, r2 - r4, ci, r3 - r4) is not { } jj)
            {
                problems.Add(prefix + "the corner arc cannot be tangent to both the side and the invert.");
                return null;
            }
            var t2 = System.Math.Atan2((jj - cs).Y, (jj - cs).X);
            var t3 = System.Math.Atan2((jj - ci).Y, (jj - ci).X);
            pieces = [Piece2.ArcOf(ci, r3, -System.Math.PI / 2, t3 + System.Math.PI / 2), Piece2.ArcOf(jj, r4, t3, t2 - t3), Piece2.ArcOf(cs, r2, t2, th - t2)];
        }
        // Up the crown to its top on the mid line.
        if (r2 - r1 >= 1e-9) pieces.Add(Piece2.ArcOf(cr, r1, th, System.Math.PI / 2 - th));
        else pieces[^1] = Piece2.ArcOf(cr, r1, pieces[^1].From, System.Math.PI / 2 - pieces[^1].From);
        // Every arc must turn forward, and no point may lie left of the mid line. Otherwise the
        // mirrored half would overlap itself, so the ring is refused.
        if (pieces.Any(p => p.Sweep <= 1e-9) || pieces.Any(p => p.A.X < -1e-9 || p.B.X < -1e-9))
        {
            problems.Add(prefix + "the arcs do not follow round in order with these radii.");
            return null;
        }
        return Symmetric(pieces);
    }

    // Where two circles cross, the crossing further to the right.
    private static Vec2? Crossing(Vec2 a, double ra, Vec2 b, double rb)
    {
        var d = (b - a).Length;
        if (d < 1e-12 || d > ra + rb || d < System.Math.Abs(ra - rb)) return null;
        var fr = (ra * ra - rb * rb + d * d) / (2 * d);
        var h = System.Math.Sqrt(System.Math.Max(0, ra * ra - fr * fr));
        var u = (b - a) * (1 / d);
        var m = a + u * fr;
        var p = m + u.Perp * h;
        var q = m - u.Perp * h;
        // Only the right half is built and then mirrored, so the crossing with the larger X is the
        // one on the built side.
        return p.X >= q.X ? p : q;
    }

    // A box: plain walls with haunches at the corners, a plain roof and a plain invert.
    private static (LiningRing, LiningRing) Box(double w, double h, double d, double haunch, double tr, double tw, double tb, List<string> problems)
    {
        var a = w / 2;
        // This small chamfer at the invert corner is derived from the haunch as given, and is
        // never more than a quarter of the half width.
        var hr = System.Math.Min(haunch / 3, a / 4);
        if (haunch > System.Math.Min(a, h) / 2)
        {
            problems.Add("The haunch is at most a quarter of the clear width or height.");
            haunch = System.Math.Min(a, h) / 2;
        }
        var bot = -d;
        var top = -d + h;
        // The inside: invert, wall with its haunches, and roof.
        var s1 = Lines(new List<Vec2> { new(0, bot), new(a - hr, bot), new(a, bot + hr), new(a, top - haunch), new(a - haunch, top), new(0, top) });
        // Then the outside.
        var g = new List<Vec2> { default, default, default, default };
        g[0] = new Vec2(0, bot - tb);
        g[1] = new Vec2(a + tw, bot - tb);
        g[2] = new Vec2(a + tw, top + tr);
        g[3] = new Vec2(0, top + tr);
        var s2 = Lines(g);
        return (Symmetric(s1), Symmetric(s2));
    }

    // A vault: a plain base, sides up to the springing, and a crown arc from there to the top.
    private static (LiningRing, LiningRing) Vault(double w, double hs, double r, double d, double tc, double tw, double tb, List<string> problems)
    {
        var a = w / 2;
        if (r < a - 1e-9)
        {
            problems.Add("The crown radius is at least half the clear width.");
            r = a;
        }
        // b is the height of the crown centre, chosen so that the crown circle passes through the
        // springing point (a, hs). For example, clear width 9 and crown radius 4.5 give a = 4.5
        // and b = 3.2 - 0 = 3.2, with the arc starting at th = 0.
        var b = hs - System.Math.Sqrt(System.Math.Max(0, r * r - a * a));
        var th = System.Math.Atan2(hs - b, a);
        var s1 = Lines([new Vec2(0, -d), new Vec2(a, -d), new Vec2(a, hs)]);
        s1.Add(Piece2.ArcOf(new Vec2(0, b), r, th, System.Math.PI / 2 - th));
        // The outside: the base, the outer wall straight up, and the crown's outside.
        var x2 = a + tw;
        var r2 = r + tc;
        var s2 = Lines([new Vec2(0, -d - tb), new Vec2(x2, -d - tb)]);
        if (r2 > x2 + 1e-9)
        {
            // The outer wall meets the crown's outside circle: straight up to there, then along it to the top.
            var y2 = b + System.Math.Sqrt(r2 * r2 - x2 * x2);
            s2.Add(Piece2.Line(new Vec2(x2, -d - tb), new Vec2(x2, y2)));
            var t2 = System.Math.Atan2(y2 - b, x2);
            s2.Add(Piece2.ArcOf(new Vec2(0, b), r2, t2, System.Math.PI / 2 - t2));
        }
        else
        {
            // The outer wall lies outside the crown's outside circle: straight up, then a quarter arc of the wall's
            // offset to (0, b + r + tc).
            var topLimit = b + r + tc - x2;
            s2.Add(Piece2.Line(new Vec2(x2, -d - tb), new Vec2(x2, topLimit)));
            s2.Add(Piece2.ArcOf(new Vec2(0, topLimit), x2, 0, System.Math.PI / 2));
        }
        return (Symmetric(s1), Symmetric(s2));
    }

    private static List<Piece2> Lines(List<Vec2> pts)
    {
        var ps = new List<Piece2>();
        for (var i = 0; i + 1 < pts.Count; i++)
            if ((pts[i + 1] - pts[i]).Length > 1e-9) ps.Add(Piece2.Line(pts[i], pts[i + 1]));
        return ps;
    }

    // A drawn section: the largest ring is the outside, the next the clear opening. It is centred on the outside and
    // moved so that the clear opening's bottom sits at the invert depth.
    private static (LiningRing, LiningRing)? Drawn(IReadOnlyList<IReadOnlyList<Vec2>> rings, double d, List<string> problems)
    {
        // Rings with fewer than three points are ignored. The largest by absolute area is the
        // outside, whichever way it was drawn.
        var use = rings.Where(r => r.Count >= 3).OrderByDescending(r => System.Math.Abs(Polygon2.SignedArea(r))).ToList();
        List<Vec2> Ccw(IReadOnlyList<Vec2> r)
        {
            var p = r.ToList();
            // Both rings are turned anticlockwise so that they run the same way as the built
            // presets.
            if (Polygon2.SignedArea(p) < 0) p.Reverse();
            return p;
        }
        if (use.Count < 2)
        {
            problems.Add("A drawn section needs its outside and the clear opening inside it: the preset is shown.");
            return null;
        }
        var outer = Ccw(use[0]);
        var clear = Ccw(use[1]);
        // Both rings move by the same amounts, so the lining's thickness as drawn is kept.
        var cx = (outer.Min(p => p.X) + outer.Max(p => p.X)) / 2;
        // The shift lifts the clear opening's lowest point to -d. For example, a lowest Y of 2.0
        // with d = 0.5 gives dy = -2.5.
        var dy = -d - clear.Min(p => p.Y);
        return (Put(clear), Put(outer));

        LiningRing Put(IReadOnlyList<Vec2> pts)
        {
            var ps = new List<Piece2>();
            // The last point joins back to the first to close the ring. Zero-length edges from
            // repeated points are dropped.
            ps.AddRange(pts.Select((p, i) => Piece2.Line(p, pts[(i + 1) % pts.Count]).Moved(-cx, dy)).Where(p => p.Length > 1e-9));
            return new LiningRing([.. ps]);
        }
    }

    // A profile object's own rings, when it has at least two.
    public static IReadOnlyList<IReadOnlyList<Vec2>>? ProfileRings(IModelView m, string? id)
    {
        // A null or empty id, or an object of another class, gives no profile.
        if (id == null || id.Length == 0 || m.Get(id) is not { Class: "ZensarenSectionProfile" } e) return null;
        var s = Platform.ProfileLibraries.ProjectProfiles.Read(e);
        // Fewer than two rings cannot give an outside and an opening, so the result is null.
        return s is { Rings.Count: >= 2 } ? [.. s.Rings.Select(r => (IReadOnlyList<Vec2>)r.ToList())] : null;
    }
}
