using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;
using static Zensaren.Model.Numbers;

namespace Zensaren.Steel;

/// <summary>Steel connections: column bases, eaves, apexes, splices, gable posts, cleats, gussets and
/// fly braces — the nodes that join members. A node's plates, bolts, anchors and welds are worked out
/// from the members it joins and its parameters, and the members are cut back to meet its plates.</summary>
public static class SteelNodes
{
    public const string Class = "ZensarenSteelNode";
    public const string RoleKey = "hallNode";
    const string BoltColor = "#3c4550";

    /// <summary>The kinds a connection can be.</summary>
    public static readonly string[] Kinds = ["base", "eaves", "apex", "splice", "post", "cleat", "gusset", "fly"];

    /// <summary>The kinds whose members are not cut back to meet them.</summary>
    public static readonly string[] SecondaryKinds = ["cleat", "gusset", "fly"];

    /// <summary>What an engineer calls a connection, for the join and the quantities.</summary>
    public static string Label(string kind) => kind switch
    {
        "base" => "Column base", "eaves" => "Eaves connection", "apex" => "Apex connection",
        "splice" => "Splice", "cleat" => "Cleat", "gusset" => "Gusset plate",
        "fly" => "Fly brace connection", _ => "Gable post connection",
    };

    public static string KindOf(Entity n) =>
        n.Str("kind") is { } k && Kinds.Contains(k) ? k : "base";

    public sealed record Joined(string Id, string? End)
    {
        public JsonObject ToJson()
        {
            var o = new JsonObject { ["id"] = Id };
            if (End is not null) o["end"] = End;
            return o;
        }
    }

    /// <summary>
    /// The key is the kind plus the member ids in ordinal order, so the same members listed in any
    /// order give the same key. Ends are left out, so two nodes of one kind over the same members
    /// count as one joint even when they join different ends.
    /// </summary>
    internal static string JoinKey(string kind, IEnumerable<Joined> js) =>
        kind + "|" + string.Join(",", js.Select(j => j.Id).Order(StringComparer.Ordinal));

    /// <summary>The members a node joins, in the order that is meaningful for its kind: a column
    /// base joins one, an eaves the column and the rafter coming to it, an apex or a splice two.</summary>
    public static List<Joined> MembersOf(Entity n) =>
        (n.Attrs["members"] as JsonArray)?.OfType<JsonObject>()
            .Select(o => new Joined((string?)o["id"] ?? "", (string?)o["end"] is "start" or "end" ? (string?)o["end"] : null))
            .Where(j => j.Id.Length > 0).ToList()
        ?? [];

    public static NodeParams ParamsOf(Entity n) => NodeParams.From(n.Attrs["params"]);

    // ------------------------------------------------------------------ authoring

    static JsonArray Json(IEnumerable<Joined> js) => new(js.Select(j => j.ToJson()).ToArray<JsonNode?>());

    /// <summary>
    /// This prefers the first member joined by an end. When no member is joined by an end, it falls
    /// back to the first member.
    /// </summary>
    static Joined? Bolted(IReadOnlyList<Joined> js) =>
        js.FirstOrDefault(j => j.End is not null) ?? js.FirstOrDefault();

    /// <summary>The standard row a node's parameters resolve to, on the section of the member it is
    /// bolted to (an IPE 300 when there is none).</summary>
    public static NodeSpec Spec(IModelView m, Entity node)
    {
        var kind = KindOf(node);
        var js = MembersOf(node);
        // For a cleat, gusset or fly, the spec is read from the second member, not the first. When
        // there is no such member, or it has no axes, the IPE 300 row is used.
        var j = SecondaryKinds.Contains(kind) ? js.Skip(1).FirstOrDefault() : Bolted(js);
        var section = j is not null && m.Get(j.Id) is { } e && MemberAxes.Of(m, e) is { } ax
            ? ax.Section : Section.Catalogue["IPE 300"];
        return NodeSpec.Resolve(kind, section, ParamsOf(node), BoltRuleSection.Clearances(m));
    }

    public static Entity Add(IEdit edit, string kind, IReadOnlyList<Joined> members, NodeParams p,
        string? role = null, bool own = false)
    {
        if (!Kinds.Contains(kind)) throw new CommandException(
            $"A connection is a column base, an eaves, an apex, a splice or a gable post's, not „{kind}”.");
        if (members.Count == 0 || members.Any(j => edit.Model.Get(j.Id) is not { } e || !MemberAxes.IsSteel(edit.Model, e)))
            throw new CommandException("A connection joins steel members (members, or straight beams and columns of a steel profile).");

        // The node goes in its first member's storey. When that member has no storey, it goes in
        // the model's first storey.
        var storey = Spatial.StoreyOf(edit.Model, members[0].Id) ?? Spatial.Storeys(edit.Model).First();
        var attrs = new JsonObject
        {
            ["exportAs"] = "IfcElementAssembly",
            ["objectType"] = Label(kind),
            ["kind"] = kind,
            ["members"] = Json(members),
            ["params"] = p.ToJson(),
        };
        if (role is not null) attrs[RoleKey] = role;
        if (own) attrs["own"] = true;

        var n = new Entity(edit.NewId(), Class, Label(kind), attrs, "USERDEFINED");
        edit.Add(n);
        Spatial.Contain(edit, storey.Id, n.Id);
        Apply(edit, n);
        return n;
    }

    public static void Update(IEdit edit, Entity node, JsonObject patch)
    {
        var p = NodeParams.Patch(ParamsOf(node), patch);
        var attrs = node.CloneAttrs();
        attrs["params"] = p.ToJson();
        // Once edited, a node is marked as the user's own.
        attrs["own"] = true;
        var n = node.With(attrs: attrs);
        edit.Replace(n);
        Apply(edit, n);
    }

    /// <summary>The node's members are cut back to meet its end plate: each joined end is shortened
    /// by the plate's thickness, a gable post's by the gap.</summary>
    public static void Apply(IEdit edit, Entity node)
    {
        if (SecondaryKinds.Contains(KindOf(node))) return;

        var spec = Spec(edit.Model, node);
        // The extension is negative, so the joined end is shortened. For example, a 20 mm plate
        // shortens each joined end by 20 mm. A post's end is shortened by the gap instead.
        var ext = KindOf(node) is "post" ? -spec.Gap : -spec.Plate;
        foreach (var j in MembersOf(node))
            if (j.End is not null) SetExtension(edit, j.Id, j.End, ext);
    }

    public static void Release(IEdit edit, Entity node)
    {
        if (SecondaryKinds.Contains(KindOf(node))) return;
        foreach (var j in MembersOf(node))
            if (j.End is not null) SetExtension(edit, j.Id, j.End, 0);
    }

    static void SetExtension(IEdit edit, string id, string which, double ext)
    {
        if (edit.Model.Get(id) is not { } m || !MemberAxes.IsSteel(edit.Model, m)) return;
        var (a, b) = SteelEnd.Of(m);
        var cur = which is "start" ? a : b;
        // Nothing is replaced when the extension is already within 1e-12 of the value asked for.
        // This keeps repeated Apply calls from producing edits that change nothing.
        if (Math.Abs(cur.Extension - ext) < 1e-12) return;
        var (s, e) = which is "start" ? (cur with { Extension = ext }, b) : (a, cur with { Extension = ext });

        var attrs = m.CloneAttrs();
        // When both ends are square, the steelEnds attribute is dropped from every class except
        // ZensarenSteelMember. That class always keeps it written out.
        if (s == SteelEnd.Square && e == SteelEnd.Square && m.Class != "ZensarenSteelMember") attrs.Remove("steelEnds");
        else attrs["steelEnds"] = SteelEnd.Json2(s, e);
        edit.Replace(m.With(attrs: attrs));
    }

    /// <summary>The connections a member is joined in (its nodes).</summary>
    public static IEnumerable<Entity> Of(IModelView m, string memberId) =>
        m.OfClass(Class).Where(n => MembersOf(n).Any(j => j.Id == memberId));

    /// <summary>Takes a member's connections out of the model, their members' ends restored, except
    /// those <paramref name="keep"/> names.</summary>
    public static void DropWith(IEdit edit, string memberId, IReadOnlySet<string>? keep = null)
    {
        // The list is copied first because each pass removes a node from the model being
        // enumerated.
        foreach (var n in Of(edit.Model, memberId).Where(n => keep?.Contains(n.Id) != true).ToList())
        {
            Release(edit, n);
            edit.Remove(n.Id);
        }
    }

    // ------------------------------------------------------------------ finding the joints

    /// <summary>Adds a node at every joint of the model's steel members that no node covers yet;
    /// answers the new nodes' ids.</summary>
    public static JsonObject Find(ICommandContext ctx)
    {
        var ids = Find(ctx.Model, ctx.Model.Entities.ToList())
            .Select(f => (JsonNode)Add(ctx, f.Kind, f.Js, NodeParams.None).Id).ToArray();
        return new JsonObject { ["ids"] = new JsonArray(ids) };
    }

    /// <summary>The joints the steel members in scope make that no node covers yet: bases under
    /// columns, fitted and mitred ends, and square ends butting in line.</summary>
    public static List<(string Kind, List<Joined> Js)> Find(IModelView m, IEnumerable<Entity> scope)
    {
        var members = scope.Where(e => MemberAxes.IsSteel(m, e) && MemberAxes.Of(m, e) is not null)
            .DistinctBy(e => e.Id).ToList();
        var have = m.OfClass(Class).Select(n => JoinKey(KindOf(n), MembersOf(n))).ToHashSet();
        var Results = new List<(string, List<Joined>)>();
        // A candidate is kept only when its key is new. This skips joints an existing node already
        // covers, and the same joint found again from its other member.
        void AddCandidate(string kind, List<Joined> js) { if (have.Add(JoinKey(kind, js))) Results.Add((kind, js)); }
        bool Vertical(MemberAxis nb) => Math.Abs(nb.U.Z) > 0.99;

        foreach (var e in members)
        {
            var ax = MemberAxes.Of(m, e)!;
            var vert = Vertical(ax);
            // A base goes only under a vertical member whose axis points up, so its start is the
            // foot. A vertical member drawn top-down gets no base.
            if (vert && ax.U.Z > 0) AddCandidate("base", [new(e.Id, "start")]);

            var (a, b) = SteelEnd.Of(e);
            // Each end fitted or mitred to another steel member makes a joint there.
            foreach (var (se, which) in new[] { (a, "start"), (b, "end") })
                if (se.Ref is { } id && m.Get(id) is { } p && MemberAxes.IsSteel(m, p) && MemberAxes.Of(m, p) is { } par)
                {
                    if (se.Cut == "fit")
                    {
                        // A fitted end makes a post joint when a vertical member meets a
                        // non-vertical one, and an eaves when a non-vertical member meets a
                        // vertical one. Two vertical or two sloping members fitted together make
                        // no joint here.
                        if (vert && !Vertical(par)) AddCandidate("post", [new(p.Id, null), new(e.Id, which)]);
                        else if (!vert && Vertical(par)) AddCandidate("eaves", [new(p.Id, null), new(e.Id, which)]);
                    }
                    else if (se.Cut == "mitre")
                    {
                        var (pa0, pa1) = SteelEnd.Of(p);
                        // An apex needs the mitre both ways: the other member must have an end
                        // mitred back to this one. A one-sided mitre makes no joint.
                        var theirEnd = pa1 is not null && pa1.Cut == "mitre" && pa1.Ref == e.Id ? "end"
                            : pa0 is not null && pa0.Cut == "mitre" && pa0.Ref == e.Id ? "start" : null;
                        // The pair is put in ordinal id order, so the joint comes out the same
                        // whichever member finds it first.
                        if (theirEnd is not null) AddCandidate("apex", string.CompareOrdinal(e.Id, p.Id) < 0
                            ? [new(e.Id, which), new(p.Id, theirEnd)]
                            : [new(p.Id, theirEnd), new(e.Id, which)]);
                    }
                }
        }

        // Splices: two members square-cut, their ends meeting and their axes in line.
        var pairs = m.OfClass("ZensarenSteelMember").Concat(m.OfClass("IfcBeam"))
            .Where(e => MemberAxes.IsSteel(m, e)).Select(e => (e, ax: MemberAxes.Of(m, e)!))
            .Where(x => x.ax is not null).ToList();
        foreach (var a in members)
        {
            if (MemberAxes.Of(m, a) is not { } aa || Vertical(aa)) continue;
            foreach (var (b, ab) in pairs)
            {
                // Only members within half a degree of parallel can splice, since cos(0.5°) ≈
                // 0.99996. The absolute value of the dot product lets lines that run opposite ways
                // pass too.
                if (b.Id == a.Id || Math.Abs(Vec3.Dot(aa.U, ab.U)) < Math.Cos(0.5 * Math.PI / 180)) continue;
                foreach (var (qa, wa) in new[] { (aa.Start, "start"), (aa.End, "end") })
                    foreach (var (qb, wb) in new[] { (ab.Start, "start"), (ab.End, "end") })
                        if ((qa - qb).Length <= 0.005 && (wa != wb || Vec3.Dot(aa.U, ab.U) <= 0))   // butts, not a knee
                        {
                            var (aStart, aEnd) = SteelEnd.Of(a);
                            var (bStart, bEnd) = SteelEnd.Of(b);
                            // A splice needs both meeting ends square-cut. A fitted or mitred end
                            // belongs to an eaves, post or apex instead.
                            if ((wa is "start" ? aStart : aEnd).Cut != "square" || (wb is "start" ? bStart : bEnd).Cut != "square")
                                continue;
                            AddCandidate("splice", string.CompareOrdinal(a.Id, b.Id) < 0
                                ? [new(a.Id, wa), new(b.Id, wb)] : [new(b.Id, wb), new(a.Id, wa)]);
                        }
            }
        }
        return Results;
    }

    // ------------------------------------------------------------------ the rows and the parts

    static double Up5(double m) => Math.Ceiling(m * 1000 / 5 - 1e-9) * 5 / 1000;
    /// <summary>
    /// Rounds metres up to the next 10 mm. For example, 0.123 m becomes 0.13 m.
    /// </summary>
    static double Up10(double m) => Math.Ceiling(m * 100 - 1e-9) / 100;
    static string Mm(double m) => Zensaren.Model.Numbers.Mm(m);
    /// <summary>
    /// The throat is half the thickness, rounded to the millimetre, and never under 3 mm. For
    /// example, a 10 mm part gives a 5 mm throat, and a 4 mm part gives 3 mm.
    /// </summary>
    static double Throat(double t) => Math.Max(0.003, Math.Round(0.5 * t * 1000) / 1000);

    /// <summary>A member's axis, its body as built and the member itself.</summary>
    static (MemberAxis ax, SteelBody.Built built, Entity e)? Member(IModelView m, string id)
    {
        if (m.Get(id) is not { } e || MemberAxes.Of(m, e) is not { } ax) return null;
        var (a, b) = SteelEnd.Of(e);
        return (ax, SteelBody.Build(m, ax, a, b, null, "member"), e);
    }

    /// <summary>The geometry of a node: its parts, its plan and its problems.</summary>
    public static ElementGeometry? Geometry(Entity n, IModelView m)
    {
        var b = Build(m, n);
        return new(b.Parts, b.Plan, null, b.Problems.Count > 0 ? b.Problems : null, null, null, null, null);
    }

    /// <summary>A node, worked out from its members, their sections and their positions. A node over
    /// members that are not there — one end of a join deleted — builds nothing: it has no parts.</summary>
    public static Built Build(IModelView m, Entity node)
    {
        var kind = KindOf(node);
        var js = MembersOf(node);
        var problems = new List<string>();
        var welds = new List<Weld>();
        var spec = Spec(m, node);

        var first = Bolted(js) is { } jj ? m.Get(jj.Id) : null;
        var mat = first is null ? null : ModelViewExtensions.RelatingOf(m, first.Id, "IfcRelDefinesByType")?.Str("material");
        var parts = new Parts(mat is null ? "#8a96a3" : Materials.ColorOf(m, mat), mat, spec);
        Entity? footing = null;
        var rows = 0;

        // When any joined member is gone, or there are none, the node builds no parts and reports
        // this as a problem.
        if (js.Where(j => m.Get(j.Id) is null).Count() > 0 || js.Count == 0)
        {
            problems.Add("A member the connection joined is gone: it has no parts.");
            return new(parts.List, welds, problems, null, spec, rows, parts.Plan) { BoltLines = parts.Lines };
        }

        switch (kind)
        {
            case "base": footing = Base(m, js[0], spec, parts, welds, problems); break;
            case "eaves": rows = Eaves(m, js, spec, parts, welds, problems); break;
            case "apex": case "splice": rows = EndToEnd(m, js, spec, parts, welds, problems); break;
            case "post": rows = Post(m, js, spec, parts, welds, problems); break;
            case "cleat": rows = Cleat(m, js, spec, parts, welds, problems); break;
            case "gusset": rows = Gusset(m, node, js, spec, parts, welds, problems); break;
            case "fly": rows = Fly(m, js, spec, parts, problems); break;
        }
        return new(parts.List, welds, problems, footing, spec, rows, parts.Plan) { BoltLines = parts.Lines };
    }

    /// <summary>A column base: a plate welded to the column's foot, anchored into the footing under
    /// it, when there is one.</summary>
    static Entity? Base(IModelView m, Joined j, NodeSpec spec, Parts parts, List<Weld> welds, List<string> problems)
    {
        if (Member(m, j.Id) is not var (ax, _, _)) return null;
        Vec3 PointAt(double x, double y, double st) => ax.At(new Vec2(x, y), st);
        // The base is built only when the axis is within about 8° of vertical, that is |U.Z| ≥
        // 0.99.
        if (Math.Abs(ax.U.Z) < 0.99) { problems.Add("A column base is under a vertical member."); return null; }

        var s = ax.Section;
        var D = s.Depth; var Bw = s.Width; var tf = s.Flange > 0 ? s.Flange : s.Web;
        var twx = s.Web > 0 ? s.Web : 0.010; var tp = spec.Plate; var bolt = spec.Bolt;
        var edge = spec.Edge;
        bool fixedBase = spec.Base == "fixed";
        // The half-gauge is half the spec's gauge, but never less than the web's half-thickness
        // plus 0.75 bolt diameters plus 12 mm. For example, a 7 mm web and M20 bolts give at least
        // 0.0035 + 0.015 + 0.012 = 0.0305 m.
        var gauge = Math.Max(spec.Gauge / 2, twx / 2 + 0.75 * bolt + 0.012);
        var rowOffset = Math.Max(0.040, D / 2 - tf - (bolt + 0.015));
        // Fixed-base anchors sit outside the section's depth, a rounded bolt-plus-30 mm beyond the
        // flange face.
        var pairOut = D / 2 + Up5(bolt + 0.030);

        var cols = new List<Vec2>();
        switch (fixedBase, spec.Anchors)
        {
            case (false, 2): cols.AddRange(new Vec2[] { new(-gauge, 0), new(gauge, 0) }); break;
            case (false, _): cols.AddRange(new Vec2[] { new(-gauge, -rowOffset), new(gauge, -rowOffset), new(-gauge, rowOffset), new(gauge, rowOffset) }); break;
            // Eight anchors make two rows per side, one pitch apart. Any other count on a fixed
            // base gives four anchors, or six when six are asked for.
            case (true, 8):
                foreach (var y in new[] { pairOut, pairOut + spec.Pitch })
                    cols.AddRange(new Vec2[] { new(-gauge, -y), new(gauge, -y), new(-gauge, y), new(gauge, y) });
                break;
            case (true, var n):
                cols.AddRange(new Vec2[] { new(-gauge, -pairOut), new(gauge, -pairOut), new(-gauge, pairOut), new(gauge, pairOut) });
                if (n == 6) cols.AddRange(new Vec2[] { new(-gauge, 0), new(gauge, 0) });
                break;
        }
        // A pinned plate is at least 40 mm deeper than the section. A fixed plate is sized only by
        // the anchors plus the edge distance.
        var plateW = Up10(fixedBase ? 2 * (cols.Max(p => Math.Abs(p.Y)) + edge) : Math.Max(D + 0.040, 2 * (cols.Max(p => Math.Abs(p.Y)) + edge)));
        var plateL = Up10(Math.Max(Bw + 0.040, 2 * (gauge + edge)));
        var plate = Prism.Extrude([PointAt(-plateL / 2, -plateW / 2, 0), PointAt(plateL / 2, -plateW / 2, 0), PointAt(plateL / 2, plateW / 2, 0), PointAt(-plateL / 2, plateW / 2, 0)], null, ax.U * tp, "plate");
        parts.Plate("Base plate", plate, tp, plateL, plateW);
        var outl = s.Outline();
        welds.Add(new("Column to base plate", Throat(tf), Polygon2.Perimeter(outl)));

        // Stiffeners are only added when the plate stands out more than 30 mm beyond the section.
        if (fixedBase && spec.Stiffeners && plateW / 2 - D / 2 > 0.030)
        {
            var large = plateW / 2 - D / 2 - 0.010; var high = Math.Min(0.300, Math.Max(0.100, 1.5 * large));
            var Thickness = Math.Max(0.010, Up5(twx * 1.2));
            foreach (var side in new[] { 1.0, -1.0 })
            {
                Vec3 ToPoint(Vec2 q) => PointAt(-Thickness / 2, side * q.X, q.Y);
                var pl = Prism.Extrude(
                    new[] { new Vec2(D / 2, tp), new Vec2(D / 2 + large, tp), new Vec2(D / 2 + large, tp + 0.030), new Vec2(D / 2, tp + high) }
                        .Select(ToPoint).ToList(), null, ax.Frame.Item1 * Thickness, "rib");
                parts.Plate("Stiffener", pl, Thickness, large, high, false);
                welds.Add(new("Base stiffener", Throat(Thickness), 2 * (large + high)));
            }
        }

        // The anchors, and the footing they are cast in.

        var ax0 = ax.Start; var top = ax0.Z; var origin = ax0.Xy;
        Entity? chosen = null; (Vec3 Min, Vec3 Max)? best = null;
        // The footing chosen must contain the column's foot in plan. Its top must lie from 10 mm
        // above to 3 m below the column's start. Of those, the one with the highest top wins.
        foreach (var e in m.OfClass("IfcFooting"))
        {
            var env = PadFootings.Envelope(e, m) ?? StripFootings.Envelope(e, m);
            if (env is null || Measure.Bounds(env) is not { } bb) continue;
            if (origin.X < bb.Min.X - 1e-6 || origin.X > bb.Max.X + 1e-6 ||
                origin.Y < bb.Min.Y - 1e-6 || origin.Y > bb.Max.Y + 1e-6 ||
                bb.Max.Z > top + 0.010 || bb.Max.Z < top - 3.0) continue;
            if (best is not null && bb.Max.Z <= best.Value.Max.Z) continue;
            best = bb; chosen = e;
        }
        // With no footing, the anchors hang down from the grout level under the column.
        var surface = best?.Max.Z ?? top - spec.Grout;
        double anchorEnd = surface - spec.AnchorLength;
        // Anchors are cut short so they end 50 mm above the footing's bottom, and this is reported
        // as a problem.
        if (best is not null && anchorEnd < best.Value.Min.Z + 0.050)
        {
            anchorEnd = best.Value.Min.Z + 0.050;
            problems.Add("The anchors are longer than the footing is deep: they stop 50 mm above its bottom.");
        }

        double anchorHook = spec.Anchor is "hooked" ? Up10(Math.Max(0.100, 5 * bolt)) : 0;
        double plateSide = Up10(Math.Max(0.060, 4 * bolt));
        double plateThick = Math.Max(0.010, Up5(0.5 * bolt));
        foreach (var q in cols)
        {
            var p = PointAt(q.X, q.Y, 0);
            // An anchor on the column's axis has no direction away from it. Its pull-out direction
            // falls back to the frame's first axis.
            var pullOut = (p.Xy - origin).Length <= 1e-6 ? ax.Frame.Item1.Xy : p.Xy - origin;
            var (solid, length) = Fasteners.Anchor(p.Xy, top + tp, anchorEnd, bolt, anchorHook, pullOut);
            parts.Anchor(solid, length, chosen);
            // The anchor's line starts at the top of the base plate.
            if (solid is not null) parts.Lines.Add((new(p.X, p.Y, top + tp), new(0, 0, -1), bolt, tp));
            if (spec.Anchor is "plate")
                parts.AnchorPlate(Prism.Box(
                    new(p.X, p.Y, anchorEnd + plateThick / 2), plateSide, plateSide, plateThick, "anchorplate"),
                    plateThick, plateSide);
        }
        return chosen;
    }

    /// <summary>The frame of a node's plate, on a member's end — the plate's own axes (width across
    /// the flange, depth along the web) and the heights of its top and bottom edges.</summary>
    sealed record PlateFrame(Vec3 Origin, Vec3 Across, Vec3 Up, Vec3 Normal, double UTop, double UBot, double TfTop, double TfBot, double Width)
    {
        public Vec3 At(double a, double u) => Origin + Across * a + Up * u;
    }

    static PlateFrame FrameOn(MemberAxis ax, CutPlane plane, Haunch? haunch)
    {
        var u = ax.U; var n = plane.Normal;
        // Station finds where the line through a profile point meets the cut plane. The division
        // assumes the plane is not parallel to the axis.
        double Station(Vec2 p) => Vec3.Dot(n, plane.Point - ax.At(p, 0)) / Vec3.Dot(n, u);
        Vec3 On(Vec2 p) => ax.At(p, Station(p));
        var pr = ax.Profile.Item1;
        var web = pr.Min(p => p.Y); var fl = pr.Max(p => p.Y);
        var (o, across) = ax.Frame;
        var up = across - n * Vec3.Dot(n, across);
        // When the frame's axis lies along the plane normal, the frame's origin vector stands in
        // as up.
        up = up.Length > 1e-6 ? up.Normalized() : o;
        var plateAcross = Vec3.Cross(n, up).Normalized();
        var O = On(default);
        var tf = ax.Section.Flange > 0 ? ax.Section.Flange : ax.Section.Web;
        var haunchDepth = haunch?.Depth ?? 0;
        // With a haunch, the bottom flange thickness is the haunch plate's thickness.
        var tfBot = haunch is not null ? haunch.Plates(ax.Section).Item2 : tf;
        // The plate runs from the top flange to the bottom one, a haunch's depth lower where there is one.
        return new(O, plateAcross, up, n,
            Vec3.Dot(up, On(new(0, fl)) - O), Vec3.Dot(up, On(new(0, web - haunchDepth)) - O), tf, tfBot, ax.Section.Width);
    }

    /// <summary>Where the bolt rows sit on an end plate: one in the extension, when it is long
    /// enough, and the rest spaced between the flanges.</summary>
    static (List<double> rows, int n) Rows(PlateFrame f, NodeSpec spec)
    {
        var rows = new List<double>();
        // The extension takes a bolt row only when it is at least twice the edge distance deep.
        // The row sits at its middle.
        if (spec.Extension >= 2 * spec.Edge - 1e-9) rows.Add(f.UTop + spec.Extension / 2); // above the top flange
        var band = f.UTop - f.TfTop - spec.Edge;
        var bot = f.UBot + f.TfBot + spec.Edge;
        // When no row count is set, rows are spaced at up to two pitches and there are at least
        // two. For example, 300 mm between the outer rows and a 70 mm pitch give floor(0.3/0.14)+1
        // = 3 rows.
        var n = spec.Rows > 0 ? spec.Rows : Math.Max(2, (int)Math.Floor((band - bot) / (2 * spec.Pitch) + 1e-9) + 1);
        // A returned count of 1 counts only the rows between the flanges. Any extension row is in
        // the list but not in the count.
        if (band - bot < 1e-3) { rows.Add((band + bot) / 2); return (rows, 1); } // too small to space: one row
        if (n == 1) rows.Add((band + bot) / 2);
        else for (var i = 0; i < n; i++) rows.Add(band - (band - bot) * i / (n - 1));
        return (rows, n);
    }

    /// <summary>
    /// Four columns add one pitch outside each gauge line.
    /// </summary>
    static List<double> Cols(NodeSpec spec) =>
        spec.Cols == 4 ? [-spec.Gauge / 2 - spec.Pitch, -spec.Gauge / 2, spec.Gauge / 2, spec.Gauge / 2 + spec.Pitch] : [-spec.Gauge / 2, spec.Gauge / 2];

    /// <summary>The plate set at a member's end: wide enough for the flange and the bolts, from below
    /// the bottom flange to the top of the extension.</summary>
    static (Solid s, double w, double l) EndPlate(PlateFrame f, NodeSpec spec, List<double> cols)
    {
        // The plate is at least the flange width, and wide enough for the outer bolt column plus
        // the edge distance on each side.
        var wide = Up10(Math.Max(f.Width, 2 * cols.Max(Math.Abs) + 2 * spec.Edge));
        // The plate reaches 15 mm below the bottom flange, or below the haunch.
        var fl = f.UBot - 0.015;
        var tp = f.UTop + spec.Extension;
        var plate = Prism.Extrude(
            [f.At(-wide / 2, fl), f.At(wide / 2, fl), f.At(wide / 2, tp), f.At(-wide / 2, tp)], null, f.Normal * spec.Plate, "plate");
        return (plate, wide, tp - fl);
    }

    /// <summary>The haunches at a member's two ends; only a steel member carries any.</summary>
    static (Haunch? start, Haunch? end) Haunches(Entity e)
    {
        if (e.Class != "ZensarenSteelMember") return (null, null);
        return Haunch.Of(e);
    }

    static void EndWelds(MemberAxis ax, Haunch? h, List<Weld> welds, string where)
    {
        var s = ax.Section;
        welds.Add(new(where, Throat(s.Web > 0 ? s.Web : 0.010), Polygon2.Perimeter(s.Outline())));
        if (h is not null)
        {
            var (tf, _, plateD) = h.Plates(s);
            welds.Add(new("Haunch to end plate", Throat(tf), 2 * h.Depth + 2 * plateD));
        }
    }

    static int Eaves(IModelView m, List<Joined> js, NodeSpec spec, Parts parts, List<Weld> welds, List<string> problems)
    {
        var col = js.FirstOrDefault(j => j.End is null); var rafter = js.FirstOrDefault(j => j.End is not null);
        if (col is null || rafter is null || Member(m, col.Id) is not var (cax, cbuilt, _)
            || Member(m, rafter.Id) is not var (rax, rbuilt, rent))
        { problems.Add("An eaves joins a column and a rafter fitted to it."); return 0; }
        // The haunch taken is the one on the rafter's joined end.
        var haunch = rafter.End == "end" ? Haunches(rent).end : Haunches(rent).start;
        var f = FrameOn(rax, rafter.End == "end" ? rbuilt.End : rbuilt.Start, haunch);

        var cols = Cols(spec);
        var (plate, w, l) = EndPlate(f, spec, cols);
        parts.Plate("End plate", plate, spec.Plate, w, l);

        EndWelds(rax, haunch, welds, "Rafter to end plate");
        var (rows, nr) = Rows(f, spec);
        var tc = cax.Section.Flange > 0 ? cax.Section.Flange : cax.Section.Web;
        foreach (var y in rows) foreach (var x in cols)
                parts.Bolt(f.At(x, y) + f.Normal * (spec.Plate + tc), -f.Normal, spec.Plate + tc);

        if (spec.Stiffeners && Math.Abs(cax.U.Z) > 0.99 && cax.Section.Kind == "I")
        {
            var s = cax.Section;
            var tf = Math.Max(0.008, Up5(f.TfTop));
            var hh = s.Depth; var bw = s.Width; var tff = s.Flange; var twf = s.Web;

            // The stiffeners stay within the column as built.
            var length = cbuilt.Solid is { } solid && Measure.Bounds(solid) is { } eb ? eb.Max.Z - cax.Start.Z : cax.Length;
            foreach (var k in new[] { f.At(0, f.UTop - f.TfTop / 2).Z, f.At(0, f.UBot + f.TfBot / 2).Z })
            {
                // Each stiffener sits level with a flange of the end plate, but is kept within the
                // column's built length. Any that would fall closer than one thickness to the foot
                // is left out.
                var s0 = Math.Min(k - cax.Start.Z, length - tf / 2);
                if (s0 < tf) continue;
                foreach (var sgn in new[] { 1.0, -1.0 })
                {
                    var q = new Vec2[] { new(sgn * twf / 2, -hh / 2 + tff), new(sgn * bw / 2, -hh / 2 + tff), new(sgn * bw / 2, hh / 2 - tff), new(sgn * twf / 2, hh / 2 - tff) };
                    parts.Plate("Stiffener", Prism.Extrude(q.Select(p => cax.At(p, s0 - tf / 2)).ToList(), null, cax.U * tf, "stiffener"), tf, (bw - twf) / 2, hh - 2 * tff, false);
                    welds.Add(new("Column stiffener", Throat(tf), 2 * (hh - 2 * tff + bw - twf)));
                }
            }
        }
        return nr;
    }

    static int EndToEnd(IModelView m, List<Joined> js, NodeSpec spec, Parts parts, List<Weld> welds, List<string> problems)
    {
        if (js.Count < 2 || js[0].End is null || js[1].End is null
            || Member(m, js[0].Id) is not var (a, ba, ea) || Member(m, js[1].Id) is not var (b, bb, eb))
        { problems.Add("An apex or a splice joins two members, end to end."); return 0; }
        var cols = Cols(spec);
        PlateFrame? first = null; var rows = 0;
        foreach (var (j, ax, built, e) in new[] { (js[0], a, ba, ea), (js[1], b, bb, eb) })
        {
            // The flag is true when the member's joined end is its end. The frame is then taken on
            // the built end's cut plane.
            var fromStart = j.End == "end";
            var haunch = fromStart ? Haunches(e).end : Haunches(e).start;
            var f = FrameOn(ax, fromStart ? built.End : built.Start, haunch);
            var (plate, w, l) = EndPlate(f, spec, cols);
            parts.Plate("End plate", plate, spec.Plate, w, l);
            EndWelds(ax, haunch, welds, "Member to end plate");
            first ??= f;
        }
        // The bolts are placed once, from the first member's plate. Their grip spans both end
        // plates.
        var (rowsF, nr) = Rows(first!, spec); rows = nr;
        foreach (var y in rowsF) foreach (var x in cols)
                parts.Bolt(first!.At(x, y) + first.Normal * (2 * spec.Plate), -first.Normal, 2 * spec.Plate);
        return rows;
    }

    /// <summary>A gable post's connection: a fin plate at the post's top, where it meets the rafter
    /// over it, bolted through the post's web.</summary>
    static int Post(IModelView m, List<Joined> js, NodeSpec spec, Parts parts, List<Weld> welds, List<string> problems)
    {
        if (js.FirstOrDefault(j => j.End is not null) is not { } jp || Member(m, jp.Id) is not var (ax, _, _))
        { problems.Add("A gable post's connection joins a post and the rafter over it."); return 0; }
        // The plane the post's end is cut on, without the gap the connection leaves.
        var entity = m.Get(jp.Id)!;
        var (ea, eb) = SteelEnd.Of(entity);
        var end = (jp.End is "end" ? eb : ea) with { Extension = 0 };
        var plane = SteelBody.PlaneOf(m, ax, end, jp.End == "end", [])!;
        // This is the station where the post's axis meets the unshortened end plane, so the fin
        // plate is measured from there.
        var top = Vec3.Dot(plane.Normal, plane.Point - ax.At(default, 0)) / Vec3.Dot(plane.Normal, ax.U);

        // The plate, beside the web of the post.
        var tpk = ax.Section.Web > 0 ? ax.Section.Web : 0.010;
        var tp = spec.Plate; var width = Up10(Math.Max(2 * spec.Edge, 0.060));
        // The fin reaches down past the gap: two edge distances plus one pitch for each bolt row
        // after the first. Rows default to 2.
        var off = spec.Gap + 2 * spec.Edge + spec.Pitch * ((spec.Rows > 0 ? spec.Rows : 2) - 1);
        // Only a post joined at its end gets a fin plate. The plate hangs down from the post's
        // top.
        if (jp.End is not "end") { problems.Add("A gable post's top is its end."); return 0; }

        var pl = new[] { new Vec2(tpk / 2, -width / 2), new Vec2(tpk / 2 + tp, -width / 2), new Vec2(tpk / 2 + tp, width / 2), new Vec2(tpk / 2, width / 2) };
        parts.Plate("Fin plate", Prism.Extrude(pl.Select(q => ax.At(q, top - off)).ToList(), null, ax.U * off, "fin"),
            tp, width, off);
        welds.Add(new("Fin plate to rafter", Throat(tp), 2 * width));

        var rows = spec.Rows > 0 ? spec.Rows : 2;
        for (var i = 0; i < rows; i++)
            parts.Bolt(ax.At(new(tpk / 2 + tp, 0), top - spec.Gap - spec.Edge - i * spec.Pitch), -ax.Frame.Item1, tp + tpk);
        return rows;
    }

    /// <summary>Where two centre lines run closest, as station pairs: on each, the nearest point to
    /// the other. None when the lines are parallel.</summary>
    static (double t, double u)? Closest(MemberAxis a, MemberAxis b)
    {
        var d = a.Start - b.Start;
        var aa = Vec3.Dot(a.U, b.U);
        var c = Vec3.Dot(a.U, d); var e = Vec3.Dot(b.U, d);
        var denom = 1 - aa * aa;
        // For unit directions the denominator is 1 − cos²θ, which goes to zero for parallel lines.
        if (denom < 1e-9) return null;           // parallel
        // These are the stations on a and on b of the closest pair of points, from the standard
        // two-line least-distance solution.
        return ((aa * e - c) / denom, (e - aa * c) / denom);
    }

    /// <summary>How far the member's profile, set at <paramref name="station"/>, reaches from
    /// <paramref name="from"/> along <paramref name="dir"/>.</summary>
    static double Reach(MemberAxis ax, double station, Vec3 dir, Vec3 from)
    {
        var p = ax.Profile.Item1;
        var (u0, u1) = (p.Min(q => q.X), p.Max(q => q.X));
        var (w0, w1) = (p.Min(q => q.Y), p.Max(q => q.Y));
        return new Vec2[] { new(u0, w0), new(u1, w0), new(u1, w1), new(u0, w1) }
            .Max(c => Vec3.Dot(ax.At(c, station) - from, dir));
    }

    static bool ColdFormed(Section s) => s.Kind is "C" or "Z" or "SIGMA";

    static int Cleat(IModelView m, List<Joined> js, NodeSpec spec, Parts parts, List<Weld> welds, List<string> problems)
    {
        if (js.Count < 2 || Member(m, js[0].Id) is not var (b, _, _))
        { problems.Add("A cleat fixes a purlin or a rail to the member it runs over."); return 0; }

        var rows = 0;
        var first = true;
        foreach (var j in js.Skip(1))
            if (Member(m, j.Id) is var (ax, _, _))
            {
                // Where the purlin crosses the member, along the purlin's axis.
                if (Closest(ax, b) is not var (t, u)) { problems.Add("A cleat's member runs along the one it is fixed to."); continue; }
                var s = ax.Section;
                var outer = -s.Depth / 2;                                   // the purlin's outside face
                var wall = ax.At(new(0, outer), t);
                // The gap is how far the member's profile falls short of the purlin's outer face,
                // measured along the purlin's frame. It is never negative.
                var gap = Math.Max(0, -Reach(b, u, ax.Frame.Item2, wall)); // the standoff the brackets close

                // The bolts' stations on the purlin: on the side of the member its end is on, or both.
                double[] stations = j.End switch { "end" => [t - 0.040], "start" => [t + 0.040], _ => [t - 0.040, t + 0.040] };

                var wMember = Math.Max(0.08, b.Section.Width);
                if (ColdFormed(s))
                {
                    // A bracket against the purlin's web, welded to the member and bolted through the web.
                    var wt = s.Web;
                    var xc = HallSecondary.WebX(ax);                  // the face of the web the cleat runs against
                    // A Z section's side follows its flip. Other sections take the sign of the
                    // web's position, or −1 when the web is central.
                    var sgn = s.Kind == "Z" ? (ax.Flipped ? -1 : 1) : Math.Sign(xc) == 0 ? -1 : Math.Sign(xc);
                    var x0 = xc + sgn * wt / 2;                       // its inward face
                    var x1 = x0 + sgn * spec.Plate;                   // its outward face
                    var height = Up10(Math.Max(0.080, 0.6 * s.Depth));
                    // Only one bracket is built per cleat, on the first purlin that reaches here.
                    if (first)
                    {
                        var a0 = t - wMember / 2; var a1 = t + wMember / 2;
                        parts.Plate("Cleat", Prism.Extrude(new[] { new Vec2(Math.Min(x0, x1), outer - gap), new Vec2(Math.Max(x0, x1), outer - gap), new Vec2(Math.Max(x0, x1), outer + height), new Vec2(Math.Min(x0, x1), outer + height) }.Select(p => ax.At(p, a0)).ToList(), null, ax.U * (a1 - a0), "cleat"),
                            spec.Plate, wMember, height + gap, false);
                        welds.Add(new("Cleat to member", Throat(spec.Plate), 2 * wMember));
                        first = false;
                    }
                    // Two bolts up the bracket; one when it is shallow.
                    var ys = height >= 0.100 ? new[] { outer + 0.35 * height, outer + 0.75 * height } : new[] { outer + 0.50 * height };
                    rows = Math.Max(rows, ys.Length);
                    var nb = ax.Frame.Item1;
                    foreach (var appX in stations) foreach (var y in ys) parts.Bolt(ax.At(new(x1, y), appX), nb * (double)-sgn, spec.Plate + wt);
                }
                else
                {
                    // Hot-rolled: two bolts through the purlin's flange into the member.
                    var tf = s.Flange > 0 ? s.Flange : s.Web; var bf = b.Section.Flange > 0 ? b.Section.Flange : b.Section.Web;
                    rows = 1;
                    foreach (var appX in stations) foreach (var x in new[] { -s.Width / 4, s.Width / 4 })
                            parts.Bolt(ax.At(new(x, outer + tf), appX), -ax.Frame.Item2, tf + gap + bf);
                }
            }
        return rows;
    }

    /// <summary>A gusset: a plate welded to the member the bracing comes to, set where the bracing's
    /// ends meet it on average and turned towards them, with each brace bolted to it.</summary>
    static int Gusset(IModelView m, Entity node, List<Joined> js, NodeSpec spec, Parts parts, List<Weld> welds, List<string> problems)
    {
        if (js.Count < 2 || Member(m, js[0].Id) is not var (h, _, _))
        { problems.Add("A gusset joins bracing to the member it comes to."); return 0; }

        // The bracing members that come here, each by its joined end.
        var comes = js.Skip(1).Where(j => j.End is not null).Select(j => (j, member: Member(m, j.Id)))
            .Where(x => x.member.HasValue).Select(x => (j: x.j, b: x.member!.Value.ax, e: x.member.Value.e)).ToList();
        if (comes.Count == 0) { problems.Add("A gusset has no bracing coming to it."); return 0; }

        var d = node.Num("depth", 0);   // the plane: the member's own line, or a depth off it
        // The plate sits at the average station, along the member, of the braces' joined ends.
        var station = comes.Select(x => x.j.End == "end" ? x.b.End : x.b.Start)
            .Average(p => Vec3.Dot(p - h.Start, h.U));   // along to where they meet
        // Each brace contributes its direction pointing away from its joined end. The sum, with
        // the component along the member removed, is the way the plate turns.
        var normal = comes.Aggregate(Vec3.Zero, (a, x) => a + (x.j.End == "end" ? -x.b.U : x.b.U));
        normal = normal - h.U * Vec3.Dot(normal, h.U);
        if (normal.Length < 1e-6) { problems.Add("The bracing runs along the member it comes to."); return 0; }
        normal = normal.Normalized();
        var (across, up) = h.Frame;
        var side = Vec3.Cross(h.U, normal);
        var along = side.Normalized();
        var point = h.At(new(0, h.Insertion switch
        {
            "top" => h.Section.Depth / 2, "bottom" => -h.Section.Depth / 2, _ => 0,
        }), station) - up * d;
        var hp = h.Section;
        // The plate starts at the web face when it turns sideways, and at the flange face when it
        // turns up or down.
        var toe = Math.Abs(Vec3.Dot(normal, across)) >= Math.Abs(Vec3.Dot(normal, up)) ? (hp.Web > 0 ? hp.Web : 0.010) / 2 : hp.Depth / 2;
        // The plate reaches at least 200 mm out, and at least 180 mm beyond its toe.
        var r = Up10(Math.Max(0.200, toe + 0.180));
        const double halfLen = 0.300; var t = spec.Plate;
        var pl = new[] { point + normal * toe - h.U * (halfLen / 2) - along * (t / 2), point + normal * r - h.U * (halfLen / 2) - along * (t / 2), point + normal * r + h.U * (halfLen / 2) - along * (t / 2), point + normal * toe + h.U * (halfLen / 2) - along * (t / 2) };
        parts.Plate("Gusset plate", Prism.Extrude(pl, null, along * t, "gusset"), t, r - toe, halfLen, false);
        welds.Add(new("Gusset to member", Throat(t), 2 * halfLen));

        // Two bolts in each brace, from its cut end, at the edge distance and a pitch apart.
        var rows = 0;
        foreach (var (j, ax, _) in comes)
        {
            var member = ax;
            var sec = member.Section;
            if (sec.Kind == "circle") continue;                // a round tube is not bolted here
            var side_ = sec.Kind == "L" ? sec.Flange : sec.Web > 0 ? sec.Web : 0.004;
            var atEnd = j.End == "end";
            var df = atEnd ? -member.U : member.U;
            var (startEnd, endEnd) = SteelEnd.Of(m.Get(j.Id)!);
            // The bolts start from the brace's cut end, which lies a shortened extension back from
            // the axis end.
            var reached = -(atEnd ? endEnd : startEnd).Extension;
            var at = (atEnd ? member.End : member.Start) + df * reached;
            // The bolts go on whichever side of the plate the brace's end lies. A brace centred on
            // the plate takes the positive side.
            var s = Math.Sign(Vec3.Dot(along, at - point)); if (s == 0) s = 1;
            rows = Math.Max(rows, 2);
            for (var k = 0; k < 2; k++)
            {
                var p = at + df * (spec.Edge + k * spec.Pitch);
                var p0 = p - along * Vec3.Dot(along, p - point);
                parts.Bolt(p0 + along * (s * (t / 2 + side_)), along * (double)-s, t + side_);
            }
        }
        return rows;
    }

    /// <summary>A fly brace's connection: the brace bolted at its start to the purlin or rail it hangs
    /// from, and at its end to the member it holds.</summary>
    static int Fly(IModelView m, List<Joined> js, NodeSpec spec, Parts parts, List<string> problems)
    {
        if (js.Count < 3 || Member(m, js[0].Id) is not var (a, _, _) || Member(m, js[1].Id) is not var (b, _, _)
            || Member(m, js[2].Id) is not var (c, _, _))
        { problems.Add("A fly brace's connection joins the brace, the purlin or rail it hangs from and the member it holds."); return 0; }

        // The brace's start, bolted through the web of the purlin or rail.
        var tp = c.Section.Flange > 0 ? c.Section.Flange : 0.005;
        var (across, _) = b.Frame;
        // The bolt goes through the purlin's web from the side the brace runs away to.
        var sign = Math.Sign(Vec3.Dot(across, c.End - c.Start)); if (sign == 0) sign = 1;
        var wx = b.Section.Web > 0 ? b.Section.Web : 0.002;
        parts.Bolt(c.Start - across * (sign * (wx / 2 + tp)), across * (double)sign, wx + tp);

        // Its end, bolted through the flange of the member it holds.
        var (_, axx) = a.Frame;
        var tfa = a.Section.Flange > 0 ? a.Section.Flange : a.Section.Web;
        var endSign = Math.Sign(Vec3.Dot(axx, c.Start - c.End)); if (endSign == 0) endSign = 1;
        parts.Bolt(c.End + axx * (endSign * (tfa / 2 + tp)), axx * (double)-endSign, tfa + tp);
        return 1;
    }

    // ------------------------------------------------------------------ derived fields

    public static JsonObject Info(IModelView m, Entity node)
    {
        var built = Build(m, node);
        var spec = built.Spec.ToJson();
        spec["rows"] = built.Rows;
        var groups = new JsonArray();
        foreach (var g in built.Parts.Select(p => p.Properties ?? []).GroupBy(p => (PropertyValue(p, "Part"), PropertyValue(p, "Size"), PropertyValue(p, "Grade"))).OrderBy(g => g.Key.Item1, StringComparer.Ordinal))
            groups.Add(new JsonObject { ["part"] = g.Key.Item1, ["size"] = g.Key.Item2, ["grade"] = g.Key.Item3, ["count"] = g.Count() });
        var welds = new JsonArray();
        foreach (var g in built.Welds.GroupBy(w => w.Throat).OrderBy(g => g.Key))
            welds.Add(new JsonObject { ["throat"] = g.Key, ["length"] = Math.Round(g.Sum(w => w.Length), 3), ["count"] = g.Count() });
        var o = new JsonObject
        {
            ["kind"] = KindOf(node), ["label"] = Label(KindOf(node)),
            ["members"] = new JsonArray(MembersOf(node).Select(j => (JsonNode)new JsonObject { ["id"] = j.Id, ["end"] = j.End, ["name"] = m.Get(j.Id)?.Name }).ToArray()),
            ["params"] = ParamsOf(node).ToJson(), ["spec"] = spec, ["parts"] = groups, ["welds"] = welds,
            ["weight"] = Math.Round(built.Parts.Sum(p => Measure.Volume(p.Solid)) * 7850, 2),
            ["own"] = node.Bool("own"),
            ["problems"] = new JsonArray(built.Problems.Select(p => (JsonNode)p).ToArray()),
        };
        if (built.Footing is not null) o["footing"] = new JsonObject { ["id"] = built.Footing.Id, ["name"] = built.Footing.Name };
        return o;
    }

    /// <summary>
    /// Returns an empty string when the property is absent, since the default tuple's second item
    /// is null.
    /// </summary>
    public static string PropertyValue(IReadOnlyList<(string, string)> props, string name) => props.FirstOrDefault(x => x.Item1 == name).Item2 ?? "";

    // ------------------------------------------------------------------ the record

    public sealed record Weld(string Where, double Throat, double Length);

    public sealed record Built(List<GeometryPart> Parts, List<Weld> Welds, List<string> Problems,
        Entity? Footing, NodeSpec Spec, int Rows, List<PlanItem> Plan)
    {
        /// <summary>The bolts and anchors of the connection: each one's head face, its axis, its
        /// diameter and its grip.</summary>
        public IReadOnlyList<(Vec3 Across, Vec3 Normal, double Bolt, double Length)> BoltLines { get; init; } = [];
    }

    /// <summary>Collects a connection's parts — plates, bolts, anchors and anchor plates — with
    /// their plan outlines and bolt lines.</summary>
    sealed class Parts(string color, string? material, NodeSpec spec)
    {
        public readonly List<GeometryPart> List = [];
        public readonly List<PlanItem> Plan = [];
        public readonly List<(Vec3 Across, Vec3 Normal, double Bolt, double Length)> Lines = [];
        int bolts, anchors, plates;

        public void Plate(string name, Solid? s, double t, double w, double l, bool plan = true)
        {
            if (s is null) return;
            // The size is written thinner-dimension-first, so the same plate lists the same way
            // however its sides were passed.
            var (len, wid) = (Math.Min(w, l), Math.Max(w, l));
            List.Add(new(name, color, s, material, $"steel-plate:{++plates}")
            {
                Properties = [("Part", "Plate"), ("Size", $"PL {Mm(t)}×{Mm(len)}×{Mm(wid)}"), ("Grade", "S235")],
                PropertySet = "Zensaren_SteelPart",
            });
            if (plan) Plan.Add(new("outline", true, Polygon2.ConvexHull(s.Vertices.Select(v => v.Xy)), 0, 2, null, null, null));
        }

        /// <summary>One bolt: its solid, its line and its part, with its size and grade.</summary>
        public void Bolt(Vec3 headFace, Vec3 dir, double grip)
        {
            var s = Fasteners.Bolt(headFace, dir, spec.Bolt, grip);
            if (s is null) return;
            Lines.Add((headFace, dir.Normalized(), spec.Bolt, grip));
            var size = $"M{Mm(spec.Bolt)}×{Mm(Fasteners.Length(spec.Bolt, grip))}";
            List.Add(new($"Bolt {size}", BoltColor, s, material, $"steel-bolt:{++bolts}")
            {
                Properties = [("Part", "Bolt"), ("Size", size), ("Grade", spec.Grade)],
                PropertySet = "Zensaren_SteelPart",
            });
        }

        /// <summary>An anchor, with the footing it is cast in named among its properties.</summary>
        public void Anchor(Solid? s, double length, Entity? footing)
        {
            if (s is null) return;
            var size = $"M{Mm(spec.Bolt)}×{Mm(Up5(length))}";
            List<(string, string)> props = [("Part", "Anchor"), ("Size", size), ("Grade", spec.Grade), ("Shape", spec.Anchor)];
            if (footing is not null) props.Add(("Footing", footing.Name));
            List.Add(new($"Anchor {size}", BoltColor, s, material, $"steel-anchor:{++anchors}")
            {
                Properties = props, PropertySet = "Zensaren_SteelPart",
            });
        }

        public void AnchorPlate(Solid? s, double t, double w)
        {
            if (s is null) return;
            // The anchor plate takes the current anchor count without raising it, so it shares its
            // number with the anchor added just before it.
            List.Add(new("Anchor plate", color, s, material, $"steel-anchorplate:{anchors}")
            {
                Properties = [("Part", "Anchor plate"), ("Size", $"PL {Mm(t)}×{Mm(w)}×{Mm(w)}"), ("Grade", "S235")],
                PropertySet = "Zensaren_SteelPart",
            });
        }
    }

}
