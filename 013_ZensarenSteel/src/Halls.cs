using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>
/// A steel hall as a composite. Columns, rafters, gable posts and the secondary tier are
/// its members, with computed ends and nodes between them. It is built into the model from
/// a <see cref="HallSpec"/> and kept in step with it on every rebuild.
/// </summary>
public static class Halls
{
    /// <summary>Element class.</summary>
    public const string Class = "ZensarenSteelHall";

    /// <summary>Attribute key on each member carrying its role in the hall.</summary>
    public const string RoleKey = "hallRole";

    /// <summary>Run of the axes past the end posts, in metres. Visual only.</summary>
    private const double AxisOverrun = 1.5;

    /// <summary>Current member map of a hall — role to entity — read off the model, not off
    /// parameters. A member whose role attribute is lost is simply not here.</summary>
    public static Dictionary<string, Entity> Members(IModelView m, string hallId)
    {
        Dictionary<string, Entity> members = [];
        foreach (Entity e in m.RelatedOf(hallId, "IfcRelAggregates"))
        {
            string role = e.Str(RoleKey);
            if (role != null) members.TryAdd(role, e);
        }
        return members;
    }

    /// <summary>Current node map of a hall — hall role to entity — read off the model, same as
    /// <see cref="Members"/>.</summary>
    public static Dictionary<string, Entity> Nodes(IModelView m, string hallId)
    {
        Dictionary<string, Entity> nodes = [];
        foreach (Entity e in m.RelatedOf(hallId, "IfcRelAggregates"))
            if (e.Class == "ZensarenSteelNode")
            {
                string role = e.Str("hallNode");
                if (role != null) nodes.TryAdd(role, e);
            }
        return nodes;
    }

    /// <summary>The hall an element belongs to, or <c>null</c> when it is not part of one.</summary>
    public static Entity HallOfMember(IModelView m, string memberId)
    {
        Entity agg = m.RelatingOf(memberId, "IfcRelAggregates");
        return agg != null && agg.Class == Class ? agg : null;
    }

    public static HallSpec SpecOf(Entity hall) => HallSpec.From(hall.Attrs, null);

    #region Plan — where every member is

    /// <summary>Unit vector along the run axis.</summary>
    private static Vec2 Dx(HallSpec s) =>
        new(Math.Cos(s.Angle * Math.PI / 180), Math.Sin(s.Angle * Math.PI / 180));

    /// <summary>Unit vector across the run, toward +Y.</summary>
    private static Vec2 Dy(HallSpec s) =>
        new(-Math.Sin(s.Angle * Math.PI / 180), Math.Cos(s.Angle * Math.PI / 180));

    /// <summary>Plan point at local <paramref name="x"/> along the run and <paramref name="y"/>
    /// across it, from the hall's own origin.</summary>
    public static Vec2 Plan(HallSpec s, double x, double y) =>
        new Vec2(s.X, s.Y) + Dx(s) * x + Dy(s) * y;

    /// <summary>A rounded 3D point as a JSON array.</summary>
    private static JsonArray P3(Vec2 p, double z) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(z, 9));

    #endregion

    #region Build — hall to model

    /// <summary>Synchronises the hall's members with its spec. Stable ids, so run-to-run
    /// diffs are meaningful; stale members are removed along with their nodes. The nodes
    /// and the grid are rebuilt after the members.</summary>
    public static void Build(IEdit edit, Entity storey, Entity hall, HallSpec s)
    {
        // Existing members are read before anything is written, so the stale check at the end
        // compares against the state the build started from.
        Dictionary<string, Entity> existing = Members(edit.Model, hall.Id);
        List<Planned> plan = Plan(s);

        Dictionary<string, string> ids = [];
        foreach (Planned p in plan)
            ids[p.Role] = existing.TryGetValue(p.Role, out Entity e) && e.Class == p.Class
                ? e.Id : edit.NewId();

        // One type per (class, section), reused from the model when one with the same
        // section already exists.
        Dictionary<(string, Section), Entity> types = [];
        Entity TypeOf(Planned p)
        {
            // Types are cached per (class, section) for this build, so members sharing a section
            // share one type without a second model search.
            if (types.TryGetValue((p.Class, p.Section), out Entity t)) return t;
            JsonObject key = p.Section.ToJson();
            // The stored section is matched either exactly as JSON or after parsing. Because of
            // that, an equal section written in a different JSON form still reuses the existing
            // type and no duplicate is created.
            Entity type = p.Class == "IfcColumn"
                ? edit.Model.OfClass("IfcColumnType")
                      .FirstOrDefault(x => JsonNode.DeepEquals(x.Attrs["section"], key)
                          || Section.From(x.Attrs["section"]) == p.Section)
                  ?? Columns.CreateType(edit, (string)null, p.Section, (double?)null, "Steel")
                : edit.Model.OfClass("ZensarenSteelMemberType")
                      .FirstOrDefault(x => JsonNode.DeepEquals(x.Attrs["section"], key)
                          || Section.From(x.Attrs["section"]) == p.Section)
                  ?? SteelModule.CreateType(edit, null, p.Section, "Steel");
            return types[(p.Class, p.Section)] = type;
        }

        foreach (Planned p in plan)
        {
            string id = ids[p.Role];
            // The planned attributes are cloned so that the plan's objects are never handed to the
            // model and changed there.
            JsonObject a = (JsonObject)p.Attrs.DeepClone();
            a[RoleKey] = p.Role;
            // Authored ends win over the computed ones.
            (SteelEnd startEnd, SteelEnd endEnd) = p.OwnEnds ?? Ends(s, p.Role, ids);
            a["steelEnds"] = SteelEnd.Json2(startEnd, endEnd);
            if (p.Kind == "rafter" && HaunchesOf(s, p.Role) is var h && h != null)
            {
                (Haunch he, Haunch ah) = h.Value;
                // An end whose haunch the member owns keeps it.
                Haunch hk = null, ak = null;
                // The haunches are read from the member as it was before this build. A newly
                // created member has none, so the spec's haunches apply.
                if (existing.TryGetValue(p.Role, out Entity cur)) (hk, ak) = Haunch.Of(cur);
                if (hk?.Own == true) he = hk;
                if (ak?.Own == true) ah = ak;
                JsonObject hj = Haunch.Json2(he, ah);
                if (hj != null) a["haunches"] = hj;
            }

            Entity etype = TypeOf(p);
            Entity old = edit.Model.Get(id);
            if (old != null)
            {
                // A member still named after its type follows the type's name; a renamed one keeps its own.
                bool ours = old.Name == edit.Model.RelatingOf(old.Id, "IfcRelDefinesByType")?.Name;
                edit.Replace(new Entity(id, p.Class, ours ? etype.Name : old.Name, a, p.Predefined));
            }
            else
                edit.Add(new Entity(id, p.Class, etype.Name, a, p.Predefined));

            // Each relation is written only when it differs, so a rebuild that changes nothing
            // adds no duplicate relations.
            if (Spatial.StoreyOf(edit.Model, id)?.Id != storey.Id) Spatial.Contain(edit, storey.Id, id);
            if (edit.Model.RelatingOf(id, "IfcRelDefinesByType")?.Id != etype.Id)
                edit.Relate("IfcRelDefinesByType", etype.Id, id);
            if (edit.Model.RelatingOf(id, "IfcRelAggregates")?.Id != hall.Id) edit.Relate("IfcRelAggregates", hall.Id, id);
        }

        // The nodes are taken after the members are written and before any are removed. DropWith
        // is given this set of hall nodes.
        HashSet<string> alive = Nodes(edit.Model, hall.Id).Values.Select(n => n.Id).ToHashSet();
        foreach (var (role, e) in existing)
            if (!ids.ContainsKey(role) || ids[role] != e.Id)
            {
                // A retired member takes its nodes with it.
                SteelNodes.DropWith(edit, e.Id, alive);
                edit.Remove(e.Id);
            }

        // Nodes run after the members because they refer to the members by their final ids.
        BuildNodes(edit, storey, hall, s, plan, ids);

        // The grid runs last. On the first build it replaces the hall entity to record gridId, so
        // any earlier replace of the hall would be overwritten.
        Grid(edit, hall, s);
    }

    #region Nodes

    /// <summary>A node the plan wants: its hall role, its kind, the member roles and ends it
    /// joins, its parameters and any extra attributes.</summary>
    internal sealed record PlannedNode(
        string Role,
        string Kind,
        List<(string Member, string End)> Members,
        NodeParams Params,
        JsonObject Extra = null);

    /// <summary>The nodes of a hall, derived from its spec and member plan alone. They are the
    /// secondary tier's nodes, a base under each column and post, and a head joint where a post
    /// meets the roof member above it. Eaves joints go where a rafter meets its column, and one
    /// apex joint goes on each rafter pair.</summary>
    private static List<PlannedNode> PlanNodes(HallSpec s, IEnumerable<Planned> members)
    {
        List<PlannedNode> nodes = [];
        // When the spec turns nodes off, the plan is empty and BuildNodes removes every existing
        // node of the hall.
        if (!s.Nodes) return nodes;
        nodes.AddRange(HallSecondary.Plan(s).Item2);

        // Column bases: the spec's base and anchor, under the base node's own params.
        NodeParams baseParams = new NodeParams(
            Base: s.Base, Anchor: s.Anchor
        ).Over(s.NodeParamsOf("base"));

        // Post feet are pinned, with the base node's anchor length and grout.
        NodeParams pinParams = new(
            Base: "pinned", Anchor: s.Anchor, AnchorLength: s.NodeParamsOf("base").AnchorLength, Grout: s.NodeParamsOf("base").Grout);

        HashSet<string> have = members.Select(p => p.Role).ToHashSet();
        foreach (Planned m in members)
        {
            // The role reads as frame:part[:side or index], for example "f2:raf:a" gives q[0]="f2"
            // and q[2]="a".
            string[] q = m.Role.Split(':');
            string f = q[0];
            switch (m.Kind)
            {
                case "column":
                    nodes.Add(new("base@" + m.Role + "@start", "base", [(m.Role, "start")], baseParams));
                    break;

                case "post":
                    nodes.Add(new("base@" + m.Role + "@start", "base", [(m.Role, "start")], pinParams));
                    // The post head meets the roof member above it.
                    string roof = s.Mono
                        ? f + ":raf"
                        : f + ":raf:" + (PostX(s, m.Role) <= s.ApexX + 1e-9 ? "a" : "b");
                    nodes.Add(new("post@" + m.Role + "@end", "post",
                        [(roof, null), (m.Role, "end")],
                        s.NodeParamsOf("post")));
                    break;

                case "rafter":
                    // A gable rafter has no column to meet.
                    if (!have.Contains(f + ":col:a") || IsGable(s, f)) break;
                    string side = s.Mono ? "a" : q[2];
                    nodes.Add(new("eaves@" + m.Role + "@start", "eaves",
                        [(f + ":col:" + side, null), (m.Role, "start")],
                        s.NodeParamsOf("eaves")));
                    // Mono: the slope also meets the far column at its upper end.
                    if (s.Mono)
                        nodes.Add(new("eaves@" + m.Role + "@end", "eaves",
                            [(f + ":col:b", null), (m.Role, "end")],
                            s.NodeParamsOf("eaves")));
                    break;
            }
            // One apex per rafter pair, anchored on the "a" rafter.
            if (m.Kind == "rafter" && !s.Mono && q.Length > 2 && q[2] == "a")
                nodes.Add(new("apex@" + f, "apex",
                    [(m.Role, "end"), (f + ":raf:b", "end")],
                    s.NodeParamsOf("apex")));
        }
        return nodes;
    }

    /// <summary>Whether frame <paramref name="f"/> is a gable frame: with gable posts, the
    /// first and the last frame.</summary>
    private static bool IsGable(HallSpec s, string f) =>
        s.Gable == "posts" && (f == "f0" || f == $"f{s.Bays.Count}");

    /// <summary>Position along the span of a column or post, from its role.</summary>
    private static double PostX(HallSpec s, string role)
    {
        string[] q = role.Split(':');
        // Post roles carry a 1-based index into PostStations, so "f0:post:1" reads
        // PostStations[0]. Column roles map to 0 or the span.
        if (q[1] != "col")
            return s.PostStations[int.Parse(q[2]) - 1];
        return q[2] == "a" ? 0 : s.Span;
    }

    /// <summary>
    /// Instantiates the planned nodes. A node is found again by its hall role rather than its
    /// parameters; one whose members are not all planned is skipped, and existing nodes that
    /// are no longer planned are removed.</summary>
    private static void BuildNodes(IEdit edit, Entity storey, Entity hall, HallSpec s,
        List<Planned> members, Dictionary<string, string> ids)
    {
        Dictionary<string, Entity> existing = Nodes(edit.Model, hall.Id);
        HashSet<string> created = [];
        foreach (PlannedNode pn in PlanNodes(s, members))
        {
            // A node that refers to any unplanned member is skipped. It is then not in created, so
            // an existing node with that role is removed.
            if (pn.Members.Any(x => !ids.ContainsKey(x.Member))) continue;
            JsonArray parts = new(pn.Members.Select(x => (JsonNode)new SteelNodes.Joined(ids[x.Member], x.End).ToJson()).ToArray());
            string label = SteelNodes.Label(pn.Kind);

            Entity n;
            // The match is by hall role and not by id, so a node that is kept keeps its id and its
            // own settings across rebuilds.
            if (existing.TryGetValue(pn.Role, out Entity old))
            {
                JsonObject a = old.CloneAttrs();
                a["kind"] = pn.Kind;
                a["objectType"] = label;
                a["members"] = parts;
                // An `own` node keeps its params.
                if (!old.Bool("own")) a["params"] = pn.Params.ToJson();
                if (pn.Extra != null)
                    foreach (var (key, value) in pn.Extra) a[key] = value?.DeepClone();
                n = old.With(null, a, null);
                edit.Replace(n);
                if (Spatial.StoreyOf(edit.Model, n.Id)?.Id != storey.Id)
                    Spatial.Contain(edit, storey.Id, n.Id);
            }
            else
            {
                JsonObject a = new()
                {
                    ["exportAs"] = "IfcElementAssembly",
                    ["objectType"] = label,
                    ["kind"] = pn.Kind, ["members"] = parts,
                    ["params"] = pn.Params.ToJson(),
                    ["hallNode"] = pn.Role
                };
                if (pn.Extra != null)
                    foreach (var (key, value) in pn.Extra) a[key] = value?.DeepClone();
                n = new Entity(edit.NewId(), "ZensarenSteelNode", label, a, "USERDEFINED");
                edit.Add(n);
                Spatial.Contain(edit, storey.Id, n.Id);
                edit.Relate("IfcRelAggregates", hall.Id, n.Id);
            }

            created.Add(n.Id);
            // The node is applied on every build, even when nothing changed, so its derived state
            // follows the members' new geometry.
            SteelNodes.Apply(edit, n);
        }

        // Nodes no longer planned go.
        foreach (Entity n in existing.Values)
            if (!created.Contains(n.Id))
                edit.Remove(n.Id);
    }
    #endregion

    /// <summary>The desired member set: two columns and the rafters on every frame, posts
    /// on gable frames, then the secondary tier. Each role is a frame-based slot name
    /// (<c>f0:col:a</c>, <c>f0:raf:b</c>, <c>f0:post:2</c>, …).</summary>
    private static List<Planned> Plan(HallSpec s)
    {
        List<Planned> plan = [];
        IReadOnlyList<double> stations = s.Stations;
        // Frame columns are turned 90° from the run, while gable posts use the run angle itself.
        double rot = s.Angle - 90;

        for (int i = 0; i < stations.Count; i++)
        {
            double y = stations[i];
            // With gable posts the first and last stations are gable frames, and there the end
            // columns are planned as posts under the "col" roles.
            bool gable = s.Gable == "posts" && (i == 0 || i == stations.Count - 1);
            string f = $"f{i}";

            if (!gable)
            {
                foreach (var (pos, x) in new[] { ("a", 0.0), ("b", s.Span) })
                    plan.Add(new(f + ":col:" + pos, "column", "IfcColumn", s.Column,
                        new JsonObject { ["at"] = new JsonArray(Plan(s, x, y).X, Plan(s, x, y).Y),
                            ["rotation"] = Math.Round(rot, 9),
                            ["height"] = Math.Round(s.Top(x), 9) },
                        "COLUMN"));
                plan.AddRange(Rafters(s, f, y, s.Rafter, "rafter"));
                continue;
            }

            // A gable frame: posts at both ends and at each post station, under the gable rafters.
            List<double> posts = [0.0, .. s.PostStations, s.Span];

            for (int k = 0; k < posts.Count; k++)
            {
                // The end positions of a gable frame keep the col:a and col:b roles. Interior
                // posts are numbered from 1, which matches PostX.
                string role = k == 0 ? f + ":col:a" : k == posts.Count - 1 ? f + ":col:b" : $"{f}:post:{k}";
                Vec2 at = Plan(s, posts[k], y);
                plan.Add(new(role, "post", "IfcColumn", s.Post,
                    new JsonObject { ["at"] = new JsonArray(at.X, at.Y),
                        ["rotation"] = Math.Round(s.Angle, 9),
                        ["height"] = Math.Round(s.Top(posts[k]), 9) },
                    "COLUMN"));
            }
            plan.AddRange(Rafters(s, f, y, s.GableRafter, "rafter"));
        }

        plan.AddRange(HallSecondary.Plan(s).Item1);
        return plan;
    }

    /// <summary>The roof members of one frame: a single rafter on a mono-pitch roof, two
    /// rafters meeting at the apex otherwise.</summary>
    private static IEnumerable<Planned> Rafters(HallSpec s, string f, double y, Section section, string kind)
    {
        JsonObject Member(double x1, double x2) => new()
        {
            ["exportAs"] = "IfcMember",
            ["start"] = P3(Plan(s, x1, y), s.Top(x1)),
            ["end"] = P3(Plan(s, x2, y), s.Top(x2)),
            ["rotation"] = 0.0, ["insertion"] = "top"
        };

        if (s.Mono)
        {
            yield return new Planned(f + ":raf", kind, "ZensarenSteelMember", section, Member(0, s.Span), "RAFTER");
            yield break;
        }
        yield return new Planned(f + ":raf:a", kind, "ZensarenSteelMember", section, Member(0, s.ApexX), "RAFTER");
        // Rafter "b" runs from the far eave toward the apex, so on both rafters the end sits at
        // the apex, where the apex node and the mitre apply.
        yield return new Planned(f + ":raf:b", kind, "ZensarenSteelMember", section, Member(s.Span, s.ApexX), "RAFTER");
    }

    /// <summary>One desired member: the role naming its place in the hall, its kind, class,
    /// section, stored attributes and IFC predefined type.</summary>
    /// <param name="OwnEnds">The ends as authored, when the member keeps its own; <c>null</c>
    /// uses the computed ones.</param>
    internal sealed record Planned(
        string Role,
        string Kind,
        string Class,
        Section Section,
        JsonObject Attrs,
        string Predefined,
        (SteelEnd Start, SteelEnd End)? OwnEnds = null);

    /// <summary>The computed ends of a member from its role. A column head is cut on the roof
    /// plane. A post, or a gable column, fits against the roof member above it. A rafter fits
    /// against its column and is mitred at the apex. Anything else is cut on the roof plane at
    /// the column's half-depth.</summary>
    private static (SteelEnd, SteelEnd) Ends(HallSpec s, string role, IReadOnlyDictionary<string, string> ids)
    {
        string[] q = role.Split(':');
        string f = q[0];
        string Raf(string side) => s.Mono ? ids[f + ":raf"] : ids[f + ":raf:" + side];
        bool gable = IsGable(s, f);
        double pitch = s.Pitch;

        switch (q[1])
        {
            case "col" when !gable:
                // The heads of both mono columns, and of the "a" column of a duo roof, are tilted
                // by -pitch. Only the "b" column of a duo roof takes +pitch.
                double tilt = q[2] != "a" && !s.Mono ? pitch : -pitch;
                return (SteelEnd.Square, new SteelEnd(0, "plane", 0, tilt, null, 0, 0, false, false));
            // This covers gable frames, where the end columns are posts and fit under the rafter
            // above them.
            case "col":
            case "post":
                double x = PostX(s, role);
                return (SteelEnd.Square, new SteelEnd(0, "fit", 0, 0, Raf(x <= s.ApexX + 1e-9 || s.Mono ? "a" : "b"), 0, 0, false, false));
            case "raf" when !gable:
                string side = s.Mono ? "a" : q[2];
                SteelEnd start = new(0, "fit", 0, 0, ids[f + ":col:" + side], 0, 0, false, false);
                SteelEnd end = s.Mono
                    ? new SteelEnd(0, "fit", 0, 0, ids[f + ":col:b"], 0, 0, false, false)
                    : new SteelEnd(0, "mitre", 0, 0, ids[f + ":raf:" + (side == "a" ? "b" : "a")], 0, 0, false, false);
                return (start, end);
        }

        // The setback runs along the sloped member: half the column depth divided by cos(pitch).
        // For example, a depth of 0.3 at 10° gives 0.15/0.985 ≈ 0.152.
        double setback = s.Column.Depth / 2 / Math.Cos(pitch * Math.PI / 180);
        SteelEnd low = new(setback, "plane", 0, pitch, null, 0, 0, false, false);
        SteelEnd high = s.Mono
            ? new SteelEnd(setback, "plane", 0, -pitch, null, 0, 0, false, false)
            : new SteelEnd(0, "mitre", 0, 0, ids[f + ":raf:" + (q[2] == "a" ? "b" : "a")], 0, 0, false, false);
        return (low, high);
    }

    /// <summary>The spec's haunches for a frame's rafters — eaves and apex — or <c>null</c> on
    /// a gable frame.</summary>
    private static (Haunch, Haunch)? HaunchesOf(HallSpec s, string role)
    {
        string f = role.Split(':')[0];
        if (IsGable(s, f)) return null;
        // A mono roof has no apex, so its upper end takes the eaves haunch.
        return (s.EavesHaunch, s.Mono ? s.EavesHaunch : s.ApexHaunch);
    }

    /// <summary>Writes the hall's grid axes to its grid, creating the grid on first build. There
    /// is one numbered axis per frame, plus A and B along the run.</summary>
    private static void Grid(IEdit edit, Entity hall, HallSpec s)
    {
        static JsonObject Axis(string tag, Vec2 a, Vec2 b) => new()
        {
            ["tag"] = tag,
            ["a"] = new JsonArray(Math.Round(a.X, 9), Math.Round(a.Y, 9)),
            ["b"] = new JsonArray(Math.Round(b.X, 9), Math.Round(b.Y, 9))
        };

        JsonArray axes = new();
        IReadOnlyList<double> stations = s.Stations;
        for (int h = 0; h < stations.Count; h++)
            axes.Add(Axis((h + 1).ToString(CultureInfo.InvariantCulture),
                Plan(s, -AxisOverrun, stations[h]), Plan(s, s.Span + AxisOverrun, stations[h])));
        // Axes A and B run along the run at x=0 and x=Span, overrunning both ends by AxisOverrun.
        axes.Add(Axis("A", Plan(s, 0, -AxisOverrun), Plan(s, 0, s.Length + AxisOverrun)));
        axes.Add(Axis("B", Plan(s, s.Span, -AxisOverrun), Plan(s, s.Span, s.Length + AxisOverrun)));

        string gridId = (string)hall.Attrs["gridId"];
        // A missing or wrong-class gridId falls through, and a new grid is created.
        if (gridId != null)
        {
            Entity grid = edit.Model.Get(gridId);
            if (grid != null && grid.Class == "IfcGrid")
            {
                JsonObject a = grid.CloneAttrs();
                a["axes"] = axes;
                edit.Replace(grid.With(null, a, null));
                return;
            }
        }

        Entity created = new(edit.NewId(), "IfcGrid", "Grid " + hall.Name, new JsonObject { ["axes"] = axes }, null);
        edit.Add(created);
        // The hall is read back from the edit when present, so attributes written earlier in this
        // edit are kept when gridId is added.
        JsonObject hallAttrs = (edit.Model.Get(hall.Id) ?? hall).CloneAttrs();
        hallAttrs["gridId"] = created.Id;
        edit.Replace(hall.With(null, hallAttrs, null));
    }

    /// <summary>Adds a new hall on <paramref name="storey"/>, numbered after the existing ones,
    /// and builds it.</summary>
    public static Entity Add(IEdit edit, Entity storey, HallSpec s, string style)
    {
        // The number is one above the largest trailing number in any hall's name. Names without a
        // number count as 0, so halls "Hall 2" and "Shed" give "Hall 3".
        int number = 1 + edit.Model.OfClass(Class)
            .Select(h =>
            {
                string[] words = h.Name.Split(' ');
                return int.TryParse(words[^1], out int k) ? k : 0;
            })
            .DefaultIfEmpty(0).Max();
        JsonObject a = s.ToJson();
        a["exportAs"] = "IfcBuildingSystem";
        a["storeyId"] = storey.Id;
        if (style != null) a["style"] = style;
        Entity hall = new(edit.NewId(), Class, $"Hall {number}", a, "LOADBEARING");
        edit.Add(hall);
        Build(edit, storey, hall, s);
        return edit.Model.Get(hall.Id);
    }

    /// <summary>Writes a new spec onto an existing hall, keeping its export class, storey and
    /// grid, and rebuilds it on its storey.</summary>
    public static void Update(IEdit edit, Entity hall, HallSpec s, string style)
    {
        JsonObject a = s.ToJson();
        foreach (string key in new[] { "exportAs", "storeyId", "gridId" })
        {
            JsonNode value = hall.Attrs[key];
            if (value != null) a[key] = value.DeepClone();
        }
        if (style != null) a["style"] = style;
        Entity updated = hall.With(null, a, null);
        edit.Replace(updated);

        // The recorded storey, else the storey of any member, else the first one.
        Entity storey = null;
        string storeyId = (string)a["storeyId"];
        // A recorded storey id is used only when it still names an IfcBuildingStorey.
        if (storeyId != null && edit.Model.Get(storeyId) is Entity st && st.Class == "IfcBuildingStorey")
            storey = st;
        storey ??= Members(edit.Model, hall.Id).Values
            .Select(m => Spatial.StoreyOf(edit.Model, m.Id))
            .FirstOrDefault(x => x != null)
            ?? Spatial.Storeys(edit.Model).First();
        Build(edit, storey, updated, s);
    }

    #endregion

    #region Measuring — member weights and an elevation

    /// <summary>Builds the hall in a throwaway model and returns the outlines of a frame, the
    /// gable and the plan, the grid axes, and a summary with counts and steel weights.</summary>
    public static JsonObject Preview(HallSpec s)
    {
        const double density = 7850; // kg/m³ of steel

        ModelStore store = new();
        History history = new(store);
        Entity hall = null;
        history.Execute("Preview", edit =>
        {
            Entity storey = new(edit.NewId(), "IfcBuildingStorey", "Preview",
                new JsonObject { ["elevation"] = 0, ["height"] = 3 }, null);
            edit.Add(storey);
            // The preview is built at the origin with zero angle, so X stays along the run and Z
            // is height in the outlines that follow.
            hall = Add(edit, storey, s with { X = 0, Y = 0, Angle = 0 }, null);
        }, "me");

        IModelView m = store;
        Dictionary<string, Entity> members = Members(m, hall.Id);
        string[] kinds = ["column", "rafter", "haunch", "post", "purlin", "rail", "eaves", "brace", "fly"];
        Dictionary<string, double> weights = kinds.ToDictionary(k => k, _ => 0.0);
        Dictionary<string, int> counts = kinds.ToDictionary(k => k, _ => 0);
        List<string> problems = [];
        // The frame shown in elevation: the second one when there is one.
        int shown = s.Bays.Count >= 2 ? 1 : 0;
        JsonArray frame = new();
        JsonArray gable = new();
        JsonArray plan = new();

        // Members are taken in ordinal order of role, so the outline order stays the same from run
        // to run.
        foreach (var (role, e) in members.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            string kind = KindOfRole(s, role);
            counts[kind]++;
            int? k = FrameOf(role);
            // Purlins, rails and eaves beams are drawn in the elevation only when they have no bay
            // or stand in bay 1. Gable rails are left out.
            bool inFrame = k == shown
                || (kind is "purlin" or "rail" or "eaves")
                   && !role.StartsWith("grail", StringComparison.Ordinal)
                   && BayOf(role) is null or 1;
            bool inGable = k == 0 && IsGable(s, "f0") || role.StartsWith("grail:0:", StringComparison.Ordinal);

            foreach (var (name, solid) in Solids(m, e, problems))
            {
                string key = name == "haunch" ? "haunch" : kind;
                // Only the body is scaled by the section's real ratio. Haunch plates are weighed
                // as modelled.
                double ratio = name == "body" && MemberAxes.Of(m, e) is MemberAxis axis ? axis.Section.RealRatio : 1;
                weights[key] += Measure.Volume(solid) * ratio * density;
                if (inFrame && kind != "brace")
                    frame.Add(Item(key, solid.Vertices.Select(v => new Vec2(v.X, v.Z))));
                if (inGable && kind is not ("brace" or "fly" or "purlin"))
                    gable.Add(Item(key, solid.Vertices.Select(v => new Vec2(v.X, v.Z))));
                if (name != "haunch" && kind is not ("fly" or "rail"))
                    plan.Add(Item(key, solid.Vertices.Select(v => v.Xy)));
            }
        }

        JsonArray frameNodes = new();
        int nodes = 0, plates = 0, bolts = 0, anchors = 0;
        double nodeWeight = 0;
        Dictionary<string, string> roleById = members.ToDictionary(x => x.Value.Id, x => x.Key);
        foreach (Entity node in Nodes(m, hall.Id).Values)
        {
            nodes++;
            SteelNodes.Built built = SteelNodes.Build(m, node);
            string memberRole = SteelNodes.MembersOf(node)
                .Select(j => roleById.GetValueOrDefault(j.Id))
                .FirstOrDefault(r => r != null && FrameOf(r).HasValue);
            bool show = memberRole != null && FrameOf(memberRole) == shown && SteelNodes.KindOf(node) != "gusset";
            foreach (GeometryPart part in built.Parts)
            {
                nodeWeight += Measure.Volume(part.Solid) * density;
                switch (SteelNodes.PropertyValue(part.Properties ?? Array.Empty<(string, string)>(), "Part"))
                {
                    case "Plate":
                    case "Anchor plate":
                        plates++;
                        break;
                    case "Bolt":
                        bolts++;
                        break;
                    case "Anchor":
                        anchors++;
                        break;
                }
                if (show)
                    frameNodes.Add(Item("node", part.Solid.Vertices.Select(v => new Vec2(v.X, v.Z))));
            }
        }
        weights["node"] = nodeWeight;

        JsonArray axes = new();
        string gridId = (string)m.Get(hall.Id).Attrs["gridId"];
        if (gridId != null && m.Get(gridId)?.Attrs["axes"] is JsonArray gridAxes)
            foreach (JsonNode gridAxis in gridAxes)
                axes.Add(gridAxis.DeepClone());

        double total = weights.Values.Sum();
        // A zero span or length makes the area zero, and perArea then comes out as infinity or
        // NaN.
        double area = s.Span * s.Length;
        JsonObject weightsJson = new();
        foreach (var (key, weight) in weights)
            weightsJson[key] = Math.Round(weight, 1);
        weightsJson["total"] = Math.Round(total, 1);

        JsonObject result = new()
        {
            ["frame"] = frame,
            ["frameNodes"] = frameNodes,
            ["plan"] = plan,
            ["axes"] = axes,
            ["summary"] = new JsonObject
            {
                ["frames"] = s.Frames,
                ["span"] = s.Span,
                ["length"] = Math.Round(s.Length, 6),
                ["area"] = Math.Round(area, 3),
                ["eaves"] = s.Eaves,
                ["apex"] = Math.Round(s.ApexHeight, 6),
                ["columns"] = counts["column"],
                ["rafters"] = counts["rafter"],
                ["posts"] = counts["post"],
                ["purlins"] = counts["purlin"],
                ["rails"] = counts["rail"],
                ["eavesBeams"] = counts["eaves"],
                ["braces"] = counts["brace"],
                ["flyBraces"] = counts["fly"],
                ["weights"] = weightsJson,
                ["nodes"] = nodes,
                ["plates"] = plates,
                ["bolts"] = bolts,
                ["anchors"] = anchors,
                ["perArea"] = Math.Round(total / area, 2)
            }
        };
        if (gable.Count > 0) result["gable"] = gable;
        // Only the first problem met is reported.
        if (problems.Count > 0) result["problem"] = problems[0];
        return result;
    }

    /// <summary>A role's frame index, <c>null</c> when the role is not one.</summary>
    public static int? FrameOf(string role)
    {
        // Roles such as "fly:…" also begin with 'f', so the second character must be a digit
        // before the role counts as a frame.
        if (role.Length <= 1 || role[0] != 'f' || !char.IsDigit(role[1])) return null;
        return int.TryParse(role.Split(':')[0][1..], out int k) ? k : null;
    }

    /// <summary>The bay an along-wall member stands in, read off its role; <c>null</c> when the
    /// role carries none.</summary>
    private static int? BayOf(string role)
    {
        string[] q = role.Split(':');
        // Purlin and rail roles carry the bay in their fourth part. Eaves beams carry it in their
        // third part.
        if (q[0] is "pur" or "rail" && q.Length == 4 && int.TryParse(q[3], out int k))
            return k;
        if (q[0] == "eb" && q.Length == 3 && int.TryParse(q[2], out int b))
            return b;
        return null;
    }

    /// <summary>The member kind a role builds, for trade-separated weights.</summary>
    public static string KindOfRole(HallSpec s, string role)
    {
        string[] q = role.Split(':');
        return q[0] switch
        {
            "pur" => "purlin",
            "rail" or "grail" => "rail",
            "eb" => "eaves",
            "rbr" or "wbr" => "brace",
            "fly" or "cfly" => "fly",
            _ => q.Length > 1 && q[1] == "raf" ? "rafter"
                : IsGable(s, q[0]) ? "post" : "column",
        };
    }

    /// <summary>One elevation item — its convex hull's corners, metric, rounded.</summary>
    private static JsonObject Item(string role, IEnumerable<Vec2> pts)
    {
        Vec2[] hull = Polygon2.ConvexHull(pts);
        return new()
        {
            ["role"] = role,
            ["pts"] = new JsonArray(hull.SelectMany(p => new[] { Math.Round(p.X, 5), Math.Round(p.Y, 5) })
                .Select(v => (JsonNode)v).ToArray())
        };
    }

    /// <summary>
    /// Solids of a steel member, named for what they count as: the body, and for a steel member
    /// the web and flange of each haunch as <c>haunch</c>. Problems met while building are added
    /// to <paramref name="problems"/>.
    /// </summary>
    public static IEnumerable<(string Name, Solid Solid)> Solids(
        IModelView m, Entity e, List<string> problems)
    {
        MemberAxis axis = MemberAxes.Of(m, e);
        if (axis == null) yield break;
        (SteelEnd st, SteelEnd en) = SteelEnd.Of(e);
        SteelBody.Built body = SteelBody.Build(m, axis, st, en, null, "member");
        problems.AddRange(body.Problems);
        if (body.Solid == null) yield break;
        yield return ("body", body.Solid);
        // Haunches are added only for ZensarenSteelMember. Columns yield their body alone.
        if (e.Class != "ZensarenSteelMember") yield break;

        foreach (var (_, _, shape) in Haunches.Of(e, axis, body, problems))
        {
            Solid web = Haunches.Solid(axis, shape.WebOutline, shape.Web, "haunch");
            if (web != null) yield return ("haunch", web);
            Solid fla = Haunches.Solid(axis, shape.FlangeOutline, shape.Width, "haunch");
            if (fla != null) yield return ("haunch", fla);
        }
    }

    #endregion
}
