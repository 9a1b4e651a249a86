using System.Text.Json.Nodes;

using Zensaren.Geometry;

using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>
/// Secondary steel of a hall: purlins, side and gable rails, bracing and fly braces.
/// </summary>
public static class HallSecondary
{
    /// <summary>The outer purlin lines sit this far in from the column face and short of the apex (m).</summary>
    private const double EavesIn = 0.150, ApexOut = 0.200;

    /// <summary>Bracing stops this far short of the column face and the apex (m).</summary>
    private const double BraceIn = 0.300;

    private static Vec3 L(HallSpec s, double x, double y, double z)
    {
        var p = Halls.Plan(s, x, y);
        return new Vec3(p.X, p.Y, z);
    }

    private static JsonArray J3(Vec3 p) =>
        new JsonArray(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9));

    private static Vec3 Dx3(HallSpec s) =>
        new Vec3(Math.Cos(s.Angle * Math.PI / 180), Math.Sin(s.Angle * Math.PI / 180), 0);

    private static Vec3 Dy3(HallSpec s) =>
        new Vec3(-Math.Sin(s.Angle * Math.PI / 180), Math.Cos(s.Angle * Math.PI / 180), 0);

    private static string[] Sides(HallSpec s) => s.Mono ? new[] { "a" } : new[] { "a", "b" };

    private static double X(HallSpec s, string side, double u) => side == "a" ? u : s.Span - u;

    private static double Cos(HallSpec s) => Math.Cos(s.Pitch * Math.PI / 180);

    private static double Sin(HallSpec s) => Math.Sin(s.Pitch * Math.PI / 180);

    private static Vec3 Normal(HallSpec s, string side) =>
        Dx3(s) * ((side == "a" ? -1 : 1) * Sin(s)) + new Vec3(0, 0, Cos(s));

    private static string Rafter(HallSpec s, int f, string side) =>
        s.Mono ? $"f{f}:raf" : $"f{f}:raf:{side}";

    private static bool IsGable(HallSpec s, int f) =>
        s.Gable == "posts" && (f == 0 || f == s.Bays.Count);

    private static Section RafterOf(HallSpec s, int f) => IsGable(s, f) ? s.GableRafter : s.Rafter;

    /// <summary>The rafter of a frame on one roof side, from the eaves up to the apex.</summary>
    private static MemberAxis RafterAxis(HallSpec s, int f, string side)
    {
        double y = s.Stations[f];
        var (x0, x1) = s.Mono ? (0.0, s.Span)
            : side == "a" ? (0.0, s.ApexX) : (s.Span, s.ApexX);
        return new MemberAxis(L(s, x0, y, s.Top(x0)), L(s, x1, y, s.Top(x1)), RafterOf(s, f), 0, "top", false);
    }

    /// <summary>Purlin line positions across the span on one roof side.</summary>
    public static List<double> PurlinLines(HallSpec s)
    {
        double u0 = s.Column.Depth / 2 + EavesIn;
        // On a mono-pitch roof the upper line is kept clear of the far column face; otherwise it
        // stops short of the apex.
        double u1 = s.Mono ? s.Span - s.Column.Depth / 2 - EavesIn : s.ApexX - ApexOut;
        // When the roof side is too short for two lines, a single line at the eaves position is
        // returned, so callers always see at least one line.
        if (u1 <= u0)
            return new List<double> { u0 };
        // The 1e-9 keeps a span that is an exact multiple of the spacing from rounding up one
        // extra gap; dividing by Cos turns the plan distance into the slope length, so spacing is
        // measured along the roof. Example: 6.0 m in plan at 10° is about 6.09 m of slope, so 1.5
        // m spacing gives 5 gaps and 6 lines.
        int n = Math.Max(1, (int)Math.Ceiling((u1 - u0) / Cos(s) / s.PurlinSpacing - 1e-9));
        return Enumerable.Range(0, n + 1).Select(k => u0 + (u1 - u0) * k / n).ToList();
    }

    private static double EavesBeamZ(HallSpec s) => s.Eaves - s.EavesBeamProfile.Width / 2 - 0.050;

    /// <summary>Side rail levels on the long walls.</summary>
    public static List<double> RailLevels(HallSpec s)
    {
        double z0 = s.RailBottom;
        // With an eaves beam the top rail sits one spacing below it, so the two never share a
        // level; without one the top rail is kept 50 mm plus half its width below the eaves.
        double top = s.EavesBeam ? EavesBeamZ(s) - s.RailSpacing : s.Eaves - s.Rail.Width / 2 - 0.050;
        if (top <= z0 + 1e-6)
            return new List<double> { z0 };
        // Levels are spread evenly from bottom to top, so the actual spacing is never more than
        // RailSpacing. Example: 4.0 m at 1.5 m spacing gives 3 gaps of about 1.33 m.
        int n = Math.Max(1, (int)Math.Ceiling((top - z0) / s.RailSpacing - 1e-9));
        return Enumerable.Range(0, n + 1).Select(k => z0 + (top - z0) * k / n).ToList();
    }

    private static double RoofBracingDepth(HallSpec s) => s.Rafter.Flange + 0.040;

    private static double GussetT(HallSpec s) => s.NodeParamsOf("gusset").Plate ?? 0.010;

    /// <summary>A member from a to b, turned so that its face normal points along <paramref name="up"/>.</summary>
    private static Halls.Planned Along(string role, string kind, Section section,
        Vec3 a, Vec3 b, Vec3 up, string predefined, string? objectType, SteelEnd? ends = null)
    {
        var axis = new MemberAxis(a, b, section, 0, "bottom", false);
        var frame = axis.Frame;
        // The roll angle is taken in the member's own frame so that the face normal lines up with
        // up; without it purlins would stand plumb instead of lying in the roof plane.
        double rotation = Math.Atan2(-Vec3.Dot(up, frame.Item1), Vec3.Dot(up, frame.Item2)) * 180 / Math.PI;
        var posed = axis with { Rotation = rotation };
        bool open = section.Kind is "C" or "SIGMA";
        // Open C and sigma sections whose first frame axis ends up pointing mostly upward are
        // marked flipped, and WebX then moves the web to the other side.
        bool flipped = open
            && Math.Abs(Vec3.Dot(posed.Frame.Item1, new Vec3(0, 0, 1))) > 0.7
            && posed.Frame.Item1.Z > 0;
        var attrs = new JsonObject
        {
            ["exportAs"] = "IfcMember",
            ["start"] = J3(a),
            ["end"] = J3(b),
            ["rotation"] = Math.Round(rotation, 9),
            ["insertion"] = "bottom"
        };
        if (flipped)
            attrs["flipped"] = true;
        if (objectType != null)
            attrs["objectType"] = objectType;
        var end = ends ?? SteelEnd.Square;
        return new Halls.Planned(role, kind, "ZensarenSteelMember", section, attrs, predefined, (end, end));
    }

    /// <summary>A member from a to b on its centre line, without a turn.</summary>
    private static Halls.Planned Between(string role, string kind, Section section,
        Vec3 a, Vec3 b, string predefined, string? objectType, SteelEnd ends)
    {
        var attrs = new JsonObject
        {
            ["exportAs"] = "IfcMember",
            ["start"] = J3(a),
            ["end"] = J3(b),
            ["rotation"] = 0d,
            ["insertion"] = "center"
        };
        if (objectType != null)
            attrs["objectType"] = objectType;
        return new Halls.Planned(role, kind, "ZensarenSteelMember", section, attrs, predefined, (ends, ends));
    }

    /// <summary>The members of a run that meet at frame j: the whole run, or the bay ends either side.</summary>
    private static List<(string, string?)> AtFrame(string prefix, int j, int bays, bool continuous)
    {
        // A continuous run is one member, so every frame joins it with no end named; otherwise
        // frame j joins the end of bay j and the start of bay j+1, and the end frames get only one
        // of them.
        if (continuous)
            return new List<(string, string?)> { (prefix, null) };
        var uses = new List<(string, string?)>();
        if (j >= 1)
            uses.Add(($"{prefix}:{j}", "end"));
        if (j < bays)
            uses.Add(($"{prefix}:{j + 1}", "start"));
        return uses;
    }

    internal static (List<Halls.Planned> Members, List<Halls.PlannedNode> Nodes)
        Plan(HallSpec s)
    {
        var members = new List<Halls.Planned>();
        var nodes = new List<Halls.PlannedNode>();
        if (s.Secondary is false)
            return (members, nodes);

        var stations = s.Stations;
        int nb = s.Bays.Count;
        double length = s.Length;
        var cleat = s.NodeParamsOf("cleat");
        var gusset = s.NodeParamsOf("gusset");

        var dx = Dx3(s); var dy = Dy3(s);

        // Purlins: along the hall at each purlin line on each roof side, as one
        // run or one member per bay, out to the overhang at both ends.
        var lines = PurlinLines(s);
        bool continuous = s.PurlinRun == "continuous";
        foreach (var side in Sides(s))
        {
            var n = Normal(s, side);
            for (int k = 0; k < lines.Count; k++)
            {
                double u = X(s, side, lines[k]), z = s.Top(u);
                string p = $"pur:{side}:{k}";
                if (continuous)
                    members.Add(Along(p, "purlin", s.Purlin,
                        L(s, u, -s.PurlinOverhang, z),
                        L(s, u, length + s.PurlinOverhang, z),
                        n, "PURLIN", null, null));
                else {
                    for (int b = 1; b <= nb; b++) {
                        // The first and last bays reach out by the overhang past the end frames,
                        // so split runs cover the same length as a continuous one.
                        double pa = b == 1 ? -s.PurlinOverhang : stations[b - 1];
                        double pb = b == nb ? length + s.PurlinOverhang : stations[b];
                        members.Add(Along(p + $":{b}", "purlin", s.Purlin,
                            L(s, u, pa, z), L(s, u, pb, z), n,
                            "PURLIN", null, null));
                    }
                }
                // Cleats where each purlin line meets a rafter.
                for (int f = 0; f <= nb; f++)
                    nodes.Add(new Halls.PlannedNode(
                        $"cleat@{p}@f{f}", "cleat",
                        new[] { (Rafter(s, f, side), (string?)null) }
                        .Concat(AtFrame(p, f, nb, continuous)).ToList(), cleat));
            }
        }

        // Side rails: every rail level on both long walls, one member per bay
        // on the outer face of the columns, with an eaves beam on top where the
        // hall has one.
        var rails = RailLevels(s);
        foreach (var side in new[] { "a", "b" })
        {
            var outward = side == "a" ? dx * -1 : dx;
            double face = side == "a" ? -s.Column.Depth / 2 : s.Span + s.Column.Depth / 2;
            void brt(string prefix, Section section, double z, string objectType)
            {
                for (int b = 1; b <= nb; b++)
                    members.Add(Along($"{prefix}:{b}", prefix.StartsWith("eb", StringComparison.Ordinal) ? "eaves" : "rail", section,
                        L(s, face, stations[b - 1], z), L(s, face, stations[b], z),
                        outward, "USERDEFINED", objectType, null));
                // Cleats: rail ends to the column at each frame.
                for (int f = 0; f <= nb; f++)
                    nodes.Add(new Halls.PlannedNode($"cleat@{prefix}@f{f}", "cleat",
                        new[] { ($"f{f}:col:{side}", (string?)null) }.Concat(AtFrame(prefix, f, nb, false)).ToList(), cleat));
            }
            for (int k = 0; k < rails.Count; k++)
                brt($"rail:{side}:{k}", s.Rail, rails[k], "Side rail");
            if (s.EavesBeam)
                brt("eb:" + side, s.EavesBeamProfile, EavesBeamZ(s), "Eaves beam");
        }
        // The gable rails follow the side rail pitch so the end walls line up with the long walls;
        // with one level, the nominal spacing is used instead.
        double dRail = rails.Count > 1 ? rails[1] - rails[0] : s.RailSpacing;

        // Gable rails: on each end wall, between the corner columns and any
        // gable posts, at every rail level that clears the rafter above; cleats
        // tie the rail ends to the posts and columns.
        foreach (int end in new[] { 0, 1 })
        {
            int f = end == 0 ? 0 : nb;
            bool posts = s.Gable == "posts";
            var xs = new List<double> { 0 };
            if (posts)
                xs.AddRange(s.PostStations);
            xs.Add(s.Span);
            // The rafter depth is divided by Cos to give its vertical depth, so a rail is tested
            // against the rafter's underside rather than its top.
            double inOff = posts ? s.Post.Depth / 2 : s.Column.Width / 2, raf = RafterOf(s, f).Depth / Cos(s);
            double wall = end == 0 ? -inOff : length + inOff;
            var side = end == 0 ? dy * -1 : dy;
            string PostOf(int i) =>
                i == 0 ? $"f{f}:col:a"
                : i == xs.Count - 1 ? $"f{f}:col:b"
                : $"f{f}:post:{i}";
            // The loop ends only at a break: once the level passes the apex, or once no bay fits
            // under the rafter above the eaves. Below the eaves an empty level is skipped rather
            // than ending the loop.
            for (int r = 0; ; r++)
            {
                double y = s.RailBottom + dRail * r;
                if (y > s.ApexHeight) break;
                double bottom(double x) => s.Top(x) - raf;
                // Split this rail level between the posts.
                var cut = new List<int>();
                for (int i = 1; i < xs.Count; i++)
                {
                    double lo = Math.Min(bottom(xs[i - 1]), bottom(xs[i]));
                    // A rail is kept only when its top, plus 50 mm, stays under the lower end of
                    // the rafter over that bay, so it clears the whole sloping underside.
                    if (y + s.Rail.Width / 2 + 0.050 > lo) continue;
                    members.Add(Along($"grail:{end}:{r}:{i}", "rail", s.Rail,
                        L(s, xs[i - 1], wall, y), L(s, xs[i], wall, y),
                        side, "USERDEFINED", "Side rail", null));
                    cut.Add(i);
                }
                // No rail fits under the rafter at this level; stop once the
                // level is past the eaves.
                if (cut.Count == 0)
                {
                    if (y > s.Eaves) break;
                    continue;
                }
                // At a post or column, a cleat joins the rail ending there and the one starting
                // there, and only the rails that were actually placed at this level.
                for (int i = 0; i < xs.Count; i++)
                {
                    var ab = new List<(string, string?)>();
                    if (cut.Contains(i)) ab.Add(($"grail:{end}:{r}:{i}", "end"));
                    if (cut.Contains(i + 1)) ab.Add(($"grail:{end}:{r}:{i + 1}", "start"));
                    if (ab.Count > 0)
                        nodes.Add(new Halls.PlannedNode($"cleat@grail:{end}:{r}@{i}", "cleat",
                            new[] { (PostOf(i), (string?)null) }.Concat(ab).ToList(), cleat));
                }
            }
        }

        // Roof and wall bracing: crossed pairs in each braced bay, set off to
        // either side of the gusset plate and bolted clear of the webs.
        var brace = s.Brace;
        // Each brace of a crossed pair is set off by half the gusset and half its own depth, so
        // the two sit on opposite faces of the plate and do not clash.
        double setback = GussetT(s) / 2 + brace.Depth / 2;
        // The negative end setback pulls each brace end back from the node by half the thicker web
        // plus 40 mm, so the bolts stay clear of the web.
        var bolted = new SteelEnd(-(Math.Max(s.Rafter.Web, s.Column.Web) / 2 + 0.040), "square");
        foreach (int bay in s.Bracing.Where(k => k >= 1 && k <= nb))
        {
            double len = s.Bays[bay - 1];
            if (s.RoofBracing)
                foreach (var side in Sides(s))
                {
                    var n = Normal(s, side);
                    double u0 = s.Column.Depth / 2 + BraceIn;
                    double u1 = s.Mono ? s.Span - s.Column.Depth / 2 - BraceIn : s.ApexX - BraceIn;
                    // The bay is split into segments of roughly square shape in the slope plane,
                    // with at least one.
                    int m = Math.Max(1, (int)Math.Round((u1 - u0) / Cos(s) / len));
                    double depth = RoofBracingDepth(s);
                    Brace(members, nodes, $"rbr:{bay}:{side}", bay, m,
                        (f, j) => { double u = X(s, side, u0 + (u1 - u0) * j / m); return L(s, u, stations[f], s.Top(u)) - n * depth; },
                        n * setback, f => Rafter(s, f, side), brace, bolted, depth, gusset);
                }
            if (s.WallBracing)
                foreach (var side in new[] { "a", "b" })
                {
                    double x = side == "a" ? 0 : s.Span;
                    double z0 = s.RailBottom, z1 = s.Eaves - (s.EavesHaunch?.Depth ?? 0) - s.Rafter.Depth - 0.250;
                    // Wall bracing is skipped when the room between the lowest rail and the haunch
                    // underside is 0.5 m or less.
                    if (z1 <= z0 + 0.5) continue;
                    int m = Math.Max(1, (int)Math.Round((z1 - z0) / len));
                    Brace(members, nodes, $"wbr:{bay}:{side}", bay, m,
                        (f, j) => L(s, x, stations[f], z0 + (z1 - z0) * j / m),
                        dx * setback, f => $"f{f}:col:{side}", brace, bolted, 0, gusset);
                }
        }

        // Fly braces: at each portal frame, either side of it, from alternate
        // purlins to the rafter's inner flange and from alternate side rails to
        // the column's inner flange.
        if (s.FlyBraces)
        {
            var fly = HallSpec.FlyBrace;
            // Fly braces are taken only between the eaves and apex haunches, with 0.1 m clearance,
            // since the haunch zones are left without them.
            double hi = s.Column.Depth / 2 + (s.EavesHaunch?.Length ?? 0) * Cos(s) + 0.1;
            double lo = s.Mono ? s.Span - hi : s.ApexX - (s.ApexHaunch?.Length ?? 0) * Cos(s) - 0.1;
            string Fly(string head, int f, string side, int i, int a, Vec3 from, Vec3 to)
            {
                string p = $"{head}:{f}:{side}:{i}:{(a > 0 ? "p" : "m")}";
                members.Add(Between(p, "fly", fly, from, to, "BRACE", "Fly brace", SteelEnd.Square));
                return p;
            }
            for (int f = 0; f <= nb; f++) {
                if (IsGable(s, f)) continue;
                // Frame 0 has only a bay beyond it and the last frame only a bay before it, so
                // each end frame gets braces on one side only.
                int[] ls = f == 0 ? new[] { +1 } : f == nb ? new[] { -1 } : new[] { +1, -1 };
                // From alternate purlins between the haunches to the rafter.
                foreach (var side in Sides(s))
                {
                    var rafter = RafterAxis(s, f, side);
                    double beamT = rafter.Section.Flange > 0 ? rafter.Section.Flange : rafter.Section.Web;
                    // Every second purlin, skipping the first and last lines, takes a fly brace.
                    for (int k = 1; k < lines.Count - 1; k += 2)
                    {
                        if (lines[k] < hi || lines[k] > lo) continue;
                        double u = X(s, side, lines[k]);
                        foreach (int a in ls)
                        {
                            // The purlin end is taken one rafter depth either side of the frame,
                            // so the brace runs diagonally from the purlin to the rafter.
                            double cz = stations[f] + a * rafter.Section.Depth;
                            var purlin = PurlinAxis(s, side, u, cz);
                            var lower = purlin.At(new Vec2(WebX(purlin), 0), 0);
                            double along = Station(rafter, L(s, u, stations[f], s.Top(u)));
                            var beamP = rafter.At(new Vec2(0, -rafter.Section.Depth / 2 + beamT / 2), along)
                                + dy * (a * (rafter.Section.Width / 2 - 0.025));
                            string p = Fly("fly", f, side, k, a, lower, beamP);
                            var uses = new List<(string, string?)> {
                                (Rafter(s, f, side), null),
                                ($"pur:{side}:{k}" + (continuous ? "" : $":{(a > 0 ? f + 1 : f)}"), null),
                                (p, null)
                            };
                            nodes.Add(new Halls.PlannedNode("fly@" + p, "fly",
                                uses, NodeParams.None));
                        }
                    }
                }
                // From alternate side rails below the haunch to the column.
                foreach (var side in new[] { "a", "b" })
                {
                    var n = side == "a" ? dx : dx * -1;
                    double face = side == "a" ? 0 : s.Span;
                    var col = s.Column;
                    double zEnd = s.Eaves - (s.EavesHaunch?.Depth ?? 0) - s.Rafter.Depth - BraceIn;
                    for (int k = 1; k < rails.Count; k += 2)
                    {
                        // Rails above the haunch underside, with a BraceIn clearance, get no
                        // column fly brace.
                        if (rails[k] > zEnd) continue;
                        foreach (int a in ls)
                        {
                            double u = stations[f] + a * col.Depth;
                            double yCol = side == "a" ? -col.Depth / 2 : s.Span + col.Depth / 2;
                            var rail = RailAxis(s, side, yCol, u, rails[k]);
                            var lower = rail.At(new Vec2(WebX(rail), 0), 0);
                            var beamP = L(s, face, stations[f], rails[k]) + n * (col.Depth / 2 - col.Flange / 2)
                                + dy * (a * (col.Width / 2 - 0.025));
                            string p = Fly("cfly", f, side, k, a, lower, beamP);
                            nodes.Add(new Halls.PlannedNode($"fly@{p}", "fly",
                                new List<(string, string?)> {
                                    ($"f{f}:col:{side}", null),
                                    ($"rail:{side}:{k}" + (a > 0 ? $":{f + 1}" : $":{f}"), null),
                                    (p, null)
                                }, NodeParams.None));
                        }
                    }
                }
            }
        }
        return (members, nodes);
    }

    private static void Brace(List<Halls.Planned> members,
        List<Halls.PlannedNode> nodes, string prefix, int b, int m,
        Func<int, int, Vec3> h, Vec3 off, Func<int, string> host,
        Section brace, SteelEnd setback, double depth, NodeParams gusset)
    {
        // Two crossing members in each segment of the bay, offset to either
        // side of the bracing plane.
        for (int i = 0; i < m; i++)
        {
            members.Add(Between($"{prefix}:{i}:1", "brace", brace,
                h(b - 1, i) + off, h(b, i + 1) + off, "BRACE", null, setback));
            members.Add(Between($"{prefix}:{i}:2", "brace", brace,
                h(b - 1, i + 1) - off, h(b, i) - off, "BRACE", null, setback));
        }

        // A gusset at each segment point on both frames of the bay, joining the
        // host member and the brace ends that meet there; it carries its depth
        // below the host.
        var data = new JsonObject { ["depth"] = Math.Round(depth, 9) };
        // A crossed segment gives m+1 points on each frame. At each one, the first brace of the
        // segment starting there and the second brace of the segment ending there meet, so end
        // points carry a single brace.
        for (int f = 0; f <= m; f++)
        {
            var below = new List<(string, string?)>();
            if (f < m) below.Add(($"{prefix}:{f}:1", "start"));
            if (f >= 1) below.Add(($"{prefix}:{f - 1}:2", "start"));
            nodes.Add(new Halls.PlannedNode($"gusset@{prefix}:{f}@f{b - 1}", "gusset",
                new[] { (host(b - 1), (string?)null) }.Concat(below).ToList(), gusset, (JsonObject)data.DeepClone()));
            var above = new List<(string, string?)>();
            if (f >= 1) above.Add(($"{prefix}:{f - 1}:1", "end"));
            if (f < m) above.Add(($"{prefix}:{f}:2", "end"));
            nodes.Add(new Halls.PlannedNode($"gusset@{prefix}:{f}@f{b}", "gusset",
                new[] { (host(b), (string?)null) }.Concat(above).ToList(), gusset, (JsonObject)data.DeepClone()));
        }
    }

    /// <summary>A purlin line as a member axis, posed as the purlin is.</summary>
    private static MemberAxis PurlinAxis(HallSpec s, string side, double x, double y)
    {
        // The axis is built from a probe member so its rotation and flip match the purlin placed
        // by Along exactly.
        var probe = Along("", "", s.Purlin, L(s, x, y, s.Top(x)), L(s, x, y + 1, s.Top(x)), Normal(s, side), "", null);
        return new MemberAxis(L(s, x, y, s.Top(x)), L(s, x, y + 1, s.Top(x)), s.Purlin,
            (double)probe.Attrs["rotation"], "bottom", probe.Attrs["flipped"] != null);
    }

    /// <summary>A side rail as a member axis at its wall's outer face.</summary>
    private static MemberAxis RailAxis(HallSpec s, string side, double face, double y, double z)
    {
        var outward = side == "a" ? Dx3(s) * -1 : Dx3(s);
        var probe = Along("", "", s.Rail, L(s, face, y, z), L(s, face, y + 1, z), outward, "", null);
        return new MemberAxis(L(s, face, y, z), L(s, face, y + 1, z), s.Rail,
            (double)probe.Attrs["rotation"], "bottom", probe.Attrs["flipped"] != null);
    }

    /// <summary>
    /// Offset of the web's centre from the member axis across the section, by
    /// profile kind (zero for symmetric profiles); negated when the member is
    /// flipped.
    /// </summary>
    public static double WebX(MemberAxis ax)
    {
        var k = ax.Section;
        double web = k.Kind is "C" or "SIGMA"
            ? -k.Width / 2 + k.Web / 2
            : k.Kind is "U" ? -k.Width / 2 + k.Web / 2 : 0;
        return ax.Flipped ? -web : web;
    }

    /// <summary>Station of a point along the member, measured from the start end.</summary>
    public static double Station(MemberAxis ax, Vec3 p) => Vec3.Dot(p - ax.Start, ax.U);

}
