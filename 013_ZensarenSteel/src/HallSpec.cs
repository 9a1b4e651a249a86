namespace Zensaren.Steel;

using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

/// <summary>A portal hall — a straight run of single-storey frames over one or more bays:
/// feet pinned or fixed, a duo- or a mono-pitch roof, columns and rafters of steel profiles
/// haunched at eaves and at apex, gables of frames or of posts under gable rafters, and
/// purlins, side rails, bracing and eaves beams.</summary>
public sealed record HallSpec(
    double X, double Y, double Angle,
    double Span, IReadOnlyList<double> Bays, double Eaves, double Pitch,
    string Roof, Section Column, Section Rafter, Haunch EavesHaunch, Haunch ApexHaunch,
    string Gable, double PostSpacing, Section Post, Section GableRafter,
    string Base, double PurlinSpacing, double RailSpacing,
    IReadOnlyList<int> Bracing, bool EavesBeam,
    bool Nodes = true, string Anchor = "straight",
    IReadOnlyDictionary<string, NodeParams>? NodeSet = null,
    bool Secondary = true, Section? PurlinSection = null, double PurlinOverhang = .15,
    string PurlinRun = "bay", Section? RailSection = null, double RailBottom = .3,
    Section? BraceSection = null, bool RoofBracing = true, bool WallBracing = true,
    Section? EavesBeamSection = null, bool FlyBraces = true)
{
    /// <summary>How a portal hall's purlins — and its side rails — run: over each bay, or
    /// over the whole length of a slope or a wall.</summary>
    public static readonly string[] Runs = ["bay", "continuous"];

    /// <summary>The kinds of panel node — the steelwork where two members meet.</summary>
    public static readonly string[] NodeKinds = ["base", "eaves", "apex", "post", "cleat", "gusset"];

    /// <summary>The kinds of portal-hall roof — two slopes running from the eaves to the
    /// ridge over it, or one running down from a higher eaves to the opposite one.</summary>
    public static readonly string[] Roofs = ["duo", "mono"];

    /// <summary>The kinds of portal-hall gable: a frame over each end of the run, or a row
    /// of posts in the gable plane, topped with gable rafters.</summary>
    public static readonly string[] Gables = ["frame", "posts"];

    /// <summary>The kinds of portal-hall foot: a hinge at each column foot, or a fixed,
    /// rigidly connected one.</summary>
    public static readonly string[] Bases = ["pinned", "fixed"];

    /// <summary>The keys the portal-hall card lets the user set — the layout the recipe
    /// takes.</summary>
    public static readonly string[] Keys = [
        "span", "bays", "eaves", "pitch", "roof", "column", "rafter",
        "eavesHaunch", "apexHaunch", "gable", "postSpacing", "post", "gableRafter",
        "base", "purlinSpacing", "railSpacing", "bracing", "eavesBeam",
        "nodes", "anchor", "nodeParams",
        "secondary", "purlin", "purlinOverhang", "purlinRun", "rail", "railBottom",
        "brace", "roofBracing", "wallBracing", "eavesBeamProfile", "flyBraces",
    ];

    /// <summary>The keys a placed hall adds to the layout.</summary>
    public static readonly string[] Placement = ["x", "y", "angle"];

    /// <summary>The purlins' profile — the one given, or a thin-walled Z 200×65×2.</summary>
    public Section Purlin => PurlinSection ?? Section.Catalogue["Z 200×65×2"];

    /// <summary>The side rails' profile — the one given, or a thin-walled C 200×65×2.</summary>
    public Section Rail => RailSection ?? Section.Catalogue["C 200×65×2"];

    /// <summary>The section of the cross bracing — the one given, or a round bar.</summary>
    public Section Brace => BraceSection ?? Section.Circle(.02);

    /// <summary>The eaves beams' profile — the one given, or a C 200×65×2.</summary>
    public Section EavesBeamProfile => EavesBeamSection ?? Section.Catalogue["C 200×65×2"];

    /// <summary>The fly braces' profile — an L 50×50×5 angle.</summary>
    public static Section FlyBrace => Section.Catalogue["L 50×50×5"];

    /// <summary>The settings of the nodes of <paramref name="kind"/> — blank where none
    /// are given.</summary>
    public NodeParams NodeParamsOf(string kind) =>
        NodeSet is not null && NodeSet.TryGetValue(kind, out var np) ? np : NodeParams.None;

    /// <summary>Whether the roof of a portal hall is a single slope over a span.</summary>
    public bool Mono => Roof == "mono";

    /// <summary>A hall's length — the sum of its bays.</summary>
    public double Length => Bays.Sum();

    /// <summary>How many frames a hall's run has — one more than its bays, and so at least
    /// two: a frame at each end.</summary>
    public int Frames => Bays.Count + 1;

    /// <summary>The stations of a hall's frames: the first at 0, the last at its length.</summary>
    public IReadOnlyList<double> Stations
    {
        get
        {
            // Each station is the sum of the bays before it, so five 6 m bays give 0, 6, 12, 18,
            // 24 and 30 m.
            var s = new List<double> { 0 };
            foreach (var b in Bays)
                s.Add(s[^1] + b);
            return s;
        }
    }

    /// <summary>Checks that the hall can be built: a span from 3 m to 120 m; 1–100 bays
    /// each from 1 m to 30 m; eaves from 1 m to 40 m; a pitch up to 45°, at least 1° on a
    /// duo-pitch roof; steel profiles for column, rafter, gable post and gable rafter; gable
    /// posts at least 1 m apart; haunches that fit along the rafter and are not much deeper
    /// than three times it; braced bays among the hall's bays; with secondary steel, profiles
    /// for purlins, side rails and eaves beams, bracing of round bars or profiles, purlins
    /// and side rails 0.3–5 m apart, purlins at most 2 m past the gables and the first side
    /// rail under the eaves; node settings that read. Returns the hall.</summary>
    public HallSpec Check()
    {
        if (Span is < 3 or > 120)
            throw new CommandException("A hall's span is from 3 m to 120 m.");
        if (Bays.Count < 1 || Bays.Count > 100 || Bays.Any(b => b is < 1 or > 30))
            throw new CommandException("A hall has from 1 to 100 bays, each from 1 m to 30 m.");
        if (Eaves is < 1 or > 40)
            throw new CommandException("A hall's eaves are from 1 m to 40 m high.");
        // A mono-pitch roof may be flat (0°); a duo-pitch one needs at least 1° so its two slopes
        // meet at a ridge over the middle.
        if (Pitch < (Mono ? 0 : 1) || Pitch > 45)
            throw new CommandException(Mono
                ? "A mono-pitch roof slopes from 0° to 45°." : "A duo-pitch roof slopes from 1° to 45°.");
        foreach (var (s, what) in new (Section, string)[] {
            (Column, "column"), (Rafter, "rafter"), (Post, "gable post"), (GableRafter, "gable rafter")})
            if (!s.IsProfile)
                throw new CommandException($"The hall's {what} needs a steel profile.");
        if (Gable == "posts" && PostSpacing < 1)
            throw new CommandException("Gable posts stand at least 1 m apart.");
        // This applies even without secondary steel, because a spacing of zero or below can't be
        // laid out when the secondary steel is later turned on.
        if (PurlinSpacing <= 0 || RailSpacing <= 0)
            throw new CommandException("Purlins and side rails need a spacing.");

        // The haunches must fit along the rafter and be no deeper than three times it.
        var restS = (Mono ? Span : Span / 2) / Math.Cos(Pitch * Math.PI / 180) - Column.Depth / 2;
        // On a mono-pitch roof the single slope has an eaves haunch at each end and no apex
        // haunch, so the eaves haunch counts twice. With the default hall the duo-pitch rafter
        // runs 10 / cos 10° − 0.2 ≈ 9.95 m, and the 2 m and 1 m haunches reach 3 m.
        var reach = (EavesHaunch?.Length ?? 0) * (Mono ? 2 : 1) + (Mono ? 0 : ApexHaunch?.Length ?? 0);
        // A further 0.1 m of plain rafter must stay between the haunches, so a reach equal to the
        // rafter's length is refused as well.
        if (reach >= restS - .1)
            throw new CommandException("The haunches are longer than the rafter they are under.");
        foreach (var h in new[] { EavesHaunch, ApexHaunch })
            if (h is not null && h.Depth > 3 * Rafter.Depth + .5)
                throw new CommandException("A haunch is deeper than three times its rafter.");

        // Braced bays are counted from 1. Values of 0 and below are already dropped when the hall
        // is read, so only the upper bound is checked here.
        if (Bracing.Any(b => b > Bays.Count))
            throw new CommandException("A braced bay is one of the hall's bays.");
        if (Secondary)
        {
            // The secondary steel: purlins, side rails, eaves beams and bracing.
            foreach (var (s, what) in new (Section, string)[] {
                (Purlin, "purlins"), (Rail, "side rails"), (EavesBeamProfile, "eaves beam")})
                if (!s.IsProfile)
                    throw new CommandException($"The hall's {what} need a steel profile.");
            // Bracing alone may be a plain round bar; every other member of the secondary steel
            // needs a profile.
            if (!Brace.IsProfile && Brace.Kind != "circle")
                throw new CommandException("The bracing is of round bars or of steel profiles.");
            if (PurlinSpacing is < .3 or > 5)
                throw new CommandException("Purlins stand from 0.3 m to 5 m apart.");
            if (RailSpacing is < .3 or > 5)
                throw new CommandException("Side rails stand from 0.3 m to 5 m apart.");
            if (PurlinOverhang is < 0 or > 2)
                throw new CommandException("Purlins reach at most 2 m past the gables.");
            // The first rail stays at least 0.3 m under the eaves, so it can never reach the eaves
            // beam line.
            if (RailBottom < 0 || RailBottom >= Eaves - .3)
                throw new CommandException("The first side rail is under the eaves.");
        }

        // Each node kind's settings must patch onto the blank ones.
        foreach (var kind in NodeKinds)
            NodeParams.Patch(NodeParams.None, NodeParamsOf(kind).ToJson());
        return this;
    }

    // -- geometry -----------------------------------------------------------------

    private double Tan => Math.Tan(Pitch * Math.PI / 180);

    /// <summary>The height of the roof's centre line over a station across the span — on
    /// a duo-pitch roof the higher toward its middle, on a mono-pitch roof the higher toward
    /// its far end.</summary>
    public double Top(double x) =>
        Eaves + ((Mono ? x : Math.Min(x, Span - x)) + Column.Depth / 2) * Tan;

    /// <summary>On a duo-pitch roof the station of the ridge — over the middle of the span;
    /// on a mono-pitch roof the high end of the slope.</summary>
    public double ApexX => Mono ? Span : Span / 2;

    /// <summary>The height at the apex — its ridge nodes' centre line; on a duo-pitch roof
    /// the ridge over the middle of the span, on a mono-pitch roof the high end.</summary>
    public double ApexHeight => Mono ? Top(Span) + Column.Depth / 2 * Tan : Top(Span / 2);

    /// <summary>The stations of the gable posts across the span, evenly spread and at most
    /// <see cref="PostSpacing"/> apart, the two ends left out: at least one post.</summary>
    public IReadOnlyList<double> PostStations
    {
        get
        {
            // The 1e-9 keeps a span that is an exact multiple of the spacing from rounding up to
            // an extra gap. With the default 20 m span and 5 m spacing this gives n = 4, so posts
            // stand at 5, 10 and 15 m. At least two gaps are kept, so a short span still gets one
            // post at its middle.
            int n = Math.Max(2, (int)Math.Ceiling(Span / PostSpacing - 1e-9));
            return [.. Enumerable.Range(1, n - 1).Select(k => Span * k / n)];
        }
    }

    // -- read/write ---------------------------------------------------------------

    /// <summary>A section as it is kept — one of the catalogue by its name, bare; any other
    /// in full.</summary>
    private static JsonNode SectionJson(Section s) => s.Name is not null
        && Section.Catalogue.TryGetValue(s.Name, out var c) && c == s ? s.Name : s.ToJson();

    /// <summary>A hall as it is kept — under the keys of its card and of its placement; a
    /// section that is of the catalogue is recorded by its name, bare. Node settings are
    /// kept only for the kinds that have some, and the haunches under their own keys —
    /// <c>eavesHaunch</c>, <c>apexHaunch</c>.</summary>
    public JsonObject ToJson()
    {
        // The derived profiles (Purlin, Rail, Brace, EavesBeamProfile) are written, not the
        // nullable ones they come from. A hall that was read back therefore holds explicit
        // sections even where the defaults applied.
        var j = new JsonObject
        {
            ["x"] = X,
            ["y"] = Y,
            ["angle"] = Angle,
            ["span"] = Span,
            ["bays"] = new JsonArray(Bays.Select(b => (JsonNode)b).ToArray()),
            ["eaves"] = Eaves,
            ["pitch"] = Pitch,
            ["roof"] = Roof,
            ["column"] = SectionJson(Column),
            ["rafter"] = SectionJson(Rafter),
            ["gable"] = Gable,
            ["postSpacing"] = PostSpacing,
            ["post"] = SectionJson(Post),
            ["gableRafter"] = SectionJson(GableRafter),
            ["base"] = Base,
            ["purlinSpacing"] = PurlinSpacing,
            ["railSpacing"] = RailSpacing,
            ["bracing"] = new JsonArray(Bracing.Select(b => (JsonNode)b).ToArray()),
            ["eavesBeam"] = EavesBeam,
            ["nodes"] = Nodes,
            ["anchor"] = Anchor,
            ["secondary"] = Secondary,
            ["purlin"] = SectionJson(Purlin),
            ["purlinOverhang"] = PurlinOverhang,
            ["purlinRun"] = PurlinRun,
            ["rail"] = SectionJson(Rail),
            ["railBottom"] = RailBottom,
            ["brace"] = SectionJson(Brace),
            ["roofBracing"] = RoofBracing,
            ["wallBracing"] = WallBracing,
            ["eavesBeamProfile"] = SectionJson(EavesBeamProfile),
            ["flyBraces"] = FlyBraces,
        };
        // Only kinds with settings are written. When the hall is read back, a missing kind then
        // takes the fallback's setting rather than a blank one.
        var np = new JsonObject();
        foreach (var kind in NodeKinds)
        {
            var p = NodeParamsOf(kind).ToJson();
            if (p is not null && p.Count > 0) np[kind] = p;
        }
        j["nodeParams"] = np;
        // A hall without a haunch writes null. On reading this back, the key is present, so it
        // stays without a haunch instead of taking the default.
        j["eavesHaunch"] = EavesHaunch?.ToJson();
        j["apexHaunch"] = ApexHaunch?.ToJson();
        return j;
    }

    /// <summary>A hall read from its kept form, each key that is missing or unfit taken
    /// from <paramref name="fallback"/>, or else from the default hall.</summary>
    public static HallSpec From(JsonObject o, HallSpec? fallback = null)
    {
        // When a fallback is given it stands in for every default, so reading a partial object
        // over an existing hall changes only the keys that are given.
        var d = fallback ?? Default;
        double? Num(string k) => Json.Number(o[k]);
        string? Str(string k, string[] allowed) =>
            (string?)o[k] is string s && Array.IndexOf(allowed, s) >= 0 ? s : null;
        // A key that is present but unreadable falls back to the default section. A haunch (268)
        // does not: a present key that fails to read gives null, which means no haunch.
        Section Sec(string k, Section v) => o.ContainsKey(k)
            ? Section.From(o[k]) ?? v : v;
        Haunch? Hau(string k, Haunch? v) => o.ContainsKey(k) ? Haunch.From(o[k]) : v;
        // A bay that isn't a number reads as 0, which then fails Check's 1 m minimum instead of
        // being dropped silently, so the bays keep their positions.
        var bays = o["bays"] is JsonArray bs ? bs.Select(x => Json.Number(x) ?? 0).ToList() : [.. d.Bays];
        // Unlike bays, braced-bay entries that are 0 or below or not numbers are dropped.
        // Duplicates are also removed and the rest sorted, so the list read is always ascending
        // and unique.
        var br = o["bracing"] is JsonArray ba ? ba.Select(x => (int)(Json.Number(x) ?? 0)).Where(x => x > 0).Distinct().Order().ToList() : [.. d.Bracing];
        // Only a JSON boolean counts, so "true" as a string or 1 falls back to the default.
        bool Flag(string k, bool v) => o[k] is JsonValue fv && fv.TryGetValue(out bool b) ? b : v;
        bool nodes = Flag("nodes", d.Nodes);
        bool eavesBeam = Flag("eavesBeam", d.EavesBeam);
        IReadOnlyDictionary<string, NodeParams>? set = d.NodeSet;
        // A nodeParams object replaces the fallback's settings kind by kind. A kind it leaves out
        // keeps the fallback's setting, while keys outside NodeKinds are ignored.
        if (o["nodeParams"] is JsonObject npo)
        {
            var read = new Dictionary<string, NodeParams>();
            foreach (var kind in NodeKinds)
                if (npo.ContainsKey(kind)) read[kind] = NodeParams.From(npo[kind]);
                else if (d.NodeSet?.TryGetValue(kind, out var tkept) ?? false) read[kind] = tkept;
            set = read;
        }
        return new(
            Num("x") ?? d.X,
            Num("y") ?? d.Y,
            Num("angle") ?? d.Angle,
            Num("span") ?? d.Span,
            bays,
            Num("eaves") ?? d.Eaves,
            Num("pitch") ?? d.Pitch,
            Str("roof", Roofs) ?? d.Roof,
            Sec("column", d.Column),
            Sec("rafter", d.Rafter),
            Hau("eavesHaunch", d.EavesHaunch),
            Hau("apexHaunch", d.ApexHaunch),
            Str("gable", Gables) ?? d.Gable,
            Num("postSpacing") ?? d.PostSpacing,
            Sec("post", d.Post),
            Sec("gableRafter", d.GableRafter),
            Str("base", Bases) ?? d.Base,
            Num("purlinSpacing") ?? d.PurlinSpacing,
            Num("railSpacing") ?? d.RailSpacing,
            br, eavesBeam, nodes,
            Str("anchor", NodeParams.AnchorKinds) ?? d.Anchor, set,
            Flag("secondary", d.Secondary), Sec("purlin", d.Purlin),
            Num("purlinOverhang") ?? d.PurlinOverhang,
            Str("purlinRun", Runs) ?? d.PurlinRun, Sec("rail", d.Rail),
            Num("railBottom") ?? d.RailBottom, Sec("brace", d.Brace),
            Flag("roofBracing", d.RoofBracing), Flag("wallBracing", d.WallBracing),
            Sec("eavesBeamProfile", d.EavesBeamProfile), Flag("flyBraces", d.FlyBraces));
    }

    /// <summary>The hall a new one starts from: a 20 m span over five 6 m bays, 6 m eaves
    /// under a 10° duo-pitch roof, IPE 400 columns and IPE 360 rafters haunched at the eaves
    /// and at the apex, gables of IPE 240 posts 5 m apart under IPE 240 gable rafters, pinned
    /// feet, purlins and side rails 1.5 m apart, and the first bay braced.</summary>
    public static HallSpec Default => new(
        0, 0, 0, 20, [6.0, 6, 6, 6, 6], 6, 10, "duo",
        Section.Catalogue["IPE 400"], Section.Catalogue["IPE 360"],
        new Haunch(2, .36, "cut"), new Haunch(1, .18, "cut"), "posts", 5,
        Section.Catalogue["IPE 240"], Section.Catalogue["IPE 240"], "pinned",
        1.5, 1.5, [1], false);
}
