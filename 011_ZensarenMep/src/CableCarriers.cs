namespace Zensaren.Mep;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// Cable carriers — trays, ladders, trunking and conduit, the Electrical
/// discipline's pipework — as Zaltanor's OWN network on Zaltanor's host plane.
///
/// A carrier path is an ordered polyline lying flat: one 2D location, one base
/// elevation, with optional per-point levels for sloped and stepped trays. It
/// runs on from another carrier by a port relating — IfcRelConnectsPorts — so
/// the ?? runs …system … cable command can lay a run in the carriers it joins,
/// and a run's payload can read how much of the tray it fills.
///
/// Kinds: the Revit electrical families IfcExport emits for electrical
/// pipework — ladder, perforated, solid and trunking trays, conduit.
/// </summary>
public static class CableCarriers
{
    /// IFC entity for a carrier segment.
    public const string Class = "IfcCableCarrierSegment";

    /// Its type class.
    public const string TypeClass = "IfcCableCarrierSegmentType";

    /// Connectivity relation: port connecting elements in a system.
    public const string Connects = "IfcRelConnectsPorts";


    /// Kinds as produced by Revit, in pick-list order. Round carriers straighten
    /// their outside diameter rather than taking a width or a height; IfcExport
    /// declares exactly which dimensions each kind declares.
    public static readonly IReadOnlyList<CarrierKind> Kinds =
    [
        new("ladder", "Cable ladder", "CABLELADDERSEGMENT", 50, 0.150),
        new("perforated", "Perforated cable tray", "CABLETRAYSEGMENT", 50, 0.100),
        new("solid", "Solid cable tray", "CABLETRAYSEGMENT", 50, 0.100),
        new("trunking", "Trunking", "CABLETRUNKINGSEGMENT", 45, 0.050),
        new("conduit", "Conduit", "CONDUITSEGMENT", 40, 0.060)
    ];

    /// Standard carrier products (the cable-carrier counterpart of the AEC
    /// catalogues: EsNaG, Legrand, Mameli; it is
    /// data over code). Each preset names the kind and the dimensions that
    /// identify it — width/height for a tray, diameter for a conduit; the
    /// remaining specification (thickness, bend radius, fill limit) is the
    /// kind's.
    public static readonly IReadOnlyList<CarrierPreset> Presets =
    [
        new("tray100x60", "Perforated tray 100×60", "perforated", 0.100, 0.060, 0),
        new("tray200x60", "Perforated tray 200×60", "perforated", 0.200, 0.060, 0),
        new("tray300x60", "Perforated tray 300×60", "perforated", 0.300, 0.060, 0),
        new("tray400x100", "Perforated tray 400×100", "perforated", 0.400, 0.100, 0),
        new("solid200x60", "Solid tray 200×60", "solid", 0.200, 0.060, 0),
        new("ladder300x100", "Cable ladder 300×100", "ladder", 0.300, 0.100, 0),
        new("ladder600x100", "Cable ladder 600×100", "ladder", 0.600, 0.100, 0),
        new("trunking40x40", "Trunking 40×40", "trunking", 0.040, 0.040, 0),
        new("trunking60x40", "Trunking 60×40", "trunking", 0.060, 0.040, 0),
        new("trunking100x60", "Trunking 100×60", "trunking", 0.100, 0.060, 0),
        new("conduit20", "Conduit Ø20", "conduit", 0, 0, 0.020),
        new("conduit25", "Conduit Ø25", "conduit", 0, 0, 0.025),
        new("conduit32", "Conduit Ø32", "conduit", 0, 0, 0.032),
    ];

    /// The specification keys a carrier kind carries as dimension/quality
    /// attributes on its type.
    private static readonly string[] SpecKeys =
        ["width", "height", "diameter", "thickness", "bendRadius", "fillLimit"];

    /// The carrier instance's markable properties.
    public static readonly FieldDescriptor[] Fields =
    [
        new("elevation", "Elevation", "length"),
        new("width", "Width", "length", 0.010, null, null, false, null, FieldDescriptor.When("kind", "!conduit")),
        new("height", "Height", "length", 0.010, null, null, false, null, FieldDescriptor.When("kind", "!conduit")),
        new("diameter", "Diameter", "length", 0.005, null, null, false, null, FieldDescriptor.When("kind", "conduit"))
    ];

    /// A kind by key; an unknown key is a perforated tray, the common case and
    /// never a failure.
    public static CarrierKind Kind(string? key)
        => Kinds.FirstOrDefault(k => k.Key == key) ?? Kinds[1];

    /// A preset by key.
    public static CarrierPreset? Preset(string? key)
        => Presets.FirstOrDefault(p => p.Key == key || p.Name == key);

    /// Whether an entity is a cable carrier. A type shares the class but never
    /// a path; only an instance is one of these.
    public static bool IsCarrier(Entity e)
        => e.Class == Class && e.Attrs.ContainsKey("points");

    /// All the cable carriers of an open model.
    public static IEnumerable<Entity> All(IModelView m)
        => m.OfClass(Class).Where(IsCarrier);

    /// A carrier's path — at least two [x, y] points.
    public static List<Vec2> Points(Entity e) => Args.StoredPoints(e.Attrs["points"]);

    /// A carrier's type — the bearer of its kind and its dimensions.
    public static Entity? TypeOf(IModelView m, Entity e)
        => Types.Of(m, e, TypeClass);

    /// A carrier's specification: its own dimensions on its instance with the
    /// type's as the defaults, and a schedule or a calculation sees the one
    /// figure whether it was set on the run in hand or the row instance
    /// (a value lives once).
    public static CarrierSpec SpecOf(IModelView m, Entity e)
    {
        var t = e.Class == TypeClass ? e : TypeOf(m, e);
        // Values resolve in order: the instance, then its type, then the default. When the entity
        // passed in is itself a type, its instance level is skipped, because t already is that
        // entity.
        double V(string k, double d) => (e.Class == TypeClass ? null : e.NumOrNull(k))
            ?? t?.NumOrNull(k) ?? d;
        // The kind is taken from the type first and from the instance only when there is no type,
        // so a carrier always reports its type's kind.
        var kind = Kind(t?.Str("kind") ?? e.Str("kind"));
        double dia = V("diameter", 0.025);
        return new CarrierSpec(kind,
            V("width", 0.200), V("height", 0.060), dia,
            V("thickness", kind.Round ? 0.0015 : 0.0012),
            // A bend is never tighter than the smallest conductor a carrier
            // conventionally carries — bare cable three times its diameter —
            // so a round carrier answers Revit's own refusal of a radius
            // smaller than a pipe, before any fitting is laid.
            V("bendRadius", kind.Round ? Math.Max(kind.BendRadius, 3 * dia) : kind.BendRadius),
            V("fillLimit", kind.FillLimit));
    }

    /// A carrier's base: the IFC elevation of the storey the path starts from.
    public static double Elevation(Entity e) => e.NumOrNull("elevation") ?? 2.4;

    /// One elevation above the base per path point: explicit where a carrier
    /// slopes or steps (older .zaltanor carries none — a carrier laid by hand is
    /// level), otherwise its base everywhere.
    public static List<double> Levels(Entity e)
    {
        var pts = Points(e);
        var own = e.Attrs["levels"] as System.Text.Json.Nodes.JsonArray;
        double el = Elevation(e);
        // Stored levels are used only when there is exactly one per point; otherwise every point
        // takes the base elevation. A null entry in a matching array falls back to the base for
        // that point alone.
        return pts.Select((_, i) => own is not null && own.Count == pts.Count
            ? (Json.Number(own[i]) ?? el) : el).ToList();
    }

    /// A direction snapped to the 45° drawing grid (degrees 0, 45, …): a laid
    /// run runs H, V or at 45° and a joiner is drawn the same
    /// way.
    public static Vec2 Step45(Vec2 d)
    {
        // A zero or near-zero step has no direction, so it is returned unchanged. Lay then
        // projects a length of zero, and a repeated point stays a repeated point.
        if (d.Length < 1e-12) return d;
        // The angle is rounded to the nearest multiple of π/4. For example, (1, 1.2) lies at about
        // 50.2°, which is 1.12 eighths of a turn, so it rounds to 45°. The result is always a unit
        // vector, whatever the input length.
        double a = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
        return new(Math.Cos(a), Math.Sin(a));
    }

    /// Lay a path every joiner can hold: walk the author's
    /// points and keep each one on the 45° grid of the last — a step snaps to
    /// the grid, then the author's own length is projected onto it (their
    /// lengths read off the ruler, not at the command line). The first point
    /// is theirs alone.
    public static List<Vec2> Lay(IReadOnlyList<Vec2> pts)
    {
        var lay = new List<Vec2>(pts.Count);
        for (int k = 0; k < pts.Count; k++)
        {
            // The first point is kept exactly as given; every other point is derived from it.
            if (k == 0) { lay.Add(pts[0]); continue; }
            var raw = pts[k] - pts[k - 1];
            var g = Step45(raw);
            // The step's length is the author's vector projected onto the snapped direction and
            // added to the last laid point, not the author's last point, so every later point
            // stays on the 45° grid of the laid path. For example, a raw step of (3, 1) snaps to
            // (1, 0), its dot product is 3, and the laid point moves 3 along X; a step of (1, 1.2)
            // snaps to 45° and moves about 1.56 along the diagonal.
            var p = lay[^1] + g * Vec2.Dot(raw, g);
            // Rounding to 6 decimals keeps the Cos/Sin noise of a diagonal step out of the stored
            // coordinates, so equal points on the grid compare equal when saved.
            lay.Add(new(Math.Round(p.X, 6), Math.Round(p.Y, 6)));
        }
        return lay;
    }

    /// The relation one end of a carrier is said to another by, or null.
    public static Relation? Connection(IModelView m, string id, string end)
        => m.RelationsOf(id, Connects).FirstOrDefault(
            r => r.Relating == id && (string?)r.Attrs?["end"] == end);

    /// The carrier one end of a carrier meets, with the station on it, or null.
    public static CarrierEnd? EndOf(IModelView m, Entity e, string end)
    {
        // Only the first related id is read; a relation whose target is gone or is not a carrier
        // counts as no join.
        var r = Connection(m, e.Id, end);
        if (r is null || r.Related is not { Count: > 0 }) return null;
        var other = m.Get(r.Related[0]);
        if (other is null || !IsCarrier(other)) return null;
        // A relation without a stored station is read as station 0, the trunk's start.
        return new(other.Id, Json.Number(r.Attrs?["station"]) ?? 0);
    }

    /// The branches hanging off a carrier by its «end» and the station each
    /// leaves it at; the servers' Branches, in the electrical vocabulary.
    public static IEnumerable<(Entity Carrier, string End, double Station)>
        BranchesOf(IModelView m, string id)
        => m.RelationsOf(id, Connects)
            .Where(r => r.Related.Contains(id) && r.Relating != id)
            .Select(r => (m.Get(r.Relating), (string?)r.Attrs?["end"] ?? "start",
                Json.Number(r.Attrs?["station"]) ?? 0))
            .Where(x => x.Item1 is not null && IsCarrier(x.Item1))
            .Select(x => (x.Item1!, x.Item2, x.Item3));

    /// Whether a station is a leg split in two on the trunk:
    /// strictly between its ends — an endpoint is the trunk's own end.
    public static bool Inside(Entity trunk, double station)
        => station > 0.001 && station < Pipes.Length(Points(trunk)) - 0.001;

    /// Whether a carrier already leads, through its ends, to the one named —
    /// so joining the two would close a loop and branch neither side.
    private static bool Leads(IModelView m, Entity from, string target)
    {
        // Inside: a station within 0.001 of either end counts as the end itself, not a split.
        var seen = new HashSet<string>();
        var stack = new Stack<Entity>([from]);
        while (stack.TryPop(out var x))
        {
            // The seen set stops the walk from revisiting a carrier, so a cycle already in the
            // model cannot make it loop. Only each carrier's own start and end joins are followed,
            // not the branches hanging off it.
            if (!seen.Add(x.Id)) continue;
            foreach (var end in new[] { "start", "end" })
                if (EndOf(m, x, end) is { } on)
                {
                    if (on.CarrierId == target) return true;
                    if (m.Get(on.CarrierId) is { } y) stack.Push(y);
                }
        }
        return false;
    }

    /// Join one end of a carrier to a station on another carrier (the
    /// cable-carriers command's rules). The station comes from the pick —
    /// nearest the path there — or from a command that already knows it;
    /// either way it is clamped onto the trunk, and one joiner per joined end,
    /// which is what keeps every relation's role unambiguous whatever it pairs.
    public static void Connect(ICommandContext ctx, Entity e, string end, Entity trunk,
        double? station, Vec2? at)
    {
        if (end != "start" && end != "end")
            throw new CommandException("A carrier connects at its start or its end.");
        if (trunk.Id == e.Id) throw new CommandException("A carrier cannot join itself.");
        if (!IsCarrier(trunk)) throw new CommandException("A carrier joins another cable carrier.");
        // This check runs before any joiner is touched, so a refused join leaves the existing
        // relations as they were.
        if (Leads(ctx.Model, trunk, e.Id))
            throw new CommandException(
                $"„{trunk.Name}” is already joined to „{e.Name}”: the carriers would close a loop.");
        var tp = Points(trunk);
        var p = Points(e);
        // An explicit station wins. Otherwise the pick point is used, and without one the joined
        // end's own point, each projected onto the nearest place on the trunk.
        double s = station ?? Pipes.Nearest(tp, at ?? (end == "start" ? p[0] : p[^1])).Station;
        double L = Pipes.Length(tp);
        // A station within 0.05 of either end snaps onto that end. For example, on a trunk with L
        // = 3, a station of 2.97 becomes 3 and 0.03 becomes 0, so a join near an end lands exactly
        // on it.
        if (s < 0.05) s = 0; else if (s > L - 0.05) s = L;
        // Removing the old joiner first keeps at most one relation per end. Rejoining an end
        // therefore replaces its join rather than adding a second one.
        Disconnect(ctx, e, end);                             // one joiner per joined end
        ctx.AddRelation(new Relation(ctx.NewId(), Connects, e.Id, [trunk.Id],
            new System.Text.Json.Nodes.JsonObject { ["end"] = end,
                ["station"] = Math.Round(Math.Clamp(s, 0, L), 5) }));
    }

    /// Take a joiner off one end of a carrier, so the end is free to be moved.
    public static void Disconnect(ICommandContext ctx, Entity e, string end)
    {
        if (Connection(ctx.Model, e.Id, end) is { } r) ctx.RemoveRelation(r.Id);
    }

    /// The grid point and level where a carrier leaves its trunk at a station.
    public static (Vec2 At, double Z, Vec2 Along) OnTrunk(Entity trunk, double station)
    {
        var pts = Points(trunk);
        var (at, si, along) = Pipes.AtStation(pts, station);
        var lv = Levels(trunk);
        // At or past the trunk's end the last point's level is used; anywhere else, the level of
        // the point that starts the segment holding the station.
        double z = station >= Pipes.Length(pts) - 1e-6
            ? lv[^1] : lv[Math.Min(si, lv.Count - 1)];
        return (at, z, along);
    }

    /// A carrier's centreline with its own ends taken off the carriers it is
    /// joined to: a joined end rides its trunk onto the tee,
    /// holding a loose end's level and its own last step, and the rest of the
    /// carrier is untouched — the trunk is the author's, the joiner lands on it.
    /// Resolved at the geometry edge exactly as a pipe's joined ends are.
    public static (List<Vec2> Points, List<double> Levels) Followed(IModelView m, Entity e)
    {
        var pts = Points(e);
        var lv = Levels(e);
        // Fewer than two points leaves no ends to move, and the end case below needs a
        // second-to-last level.
        if (pts.Count < 2) return (pts, lv);
        bool startOn = false;
        foreach (var end in new[] { "start", "end" })
        {
            if (EndOf(m, e, end) is not { } on || m.Get(on.CarrierId) is not { } trunk) continue;
            var at = OnTrunk(trunk, on.Station);
            if (end == "start") { pts[0] = at.At; lv[0] = at.Z; startOn = true; }
            // The last step runs at the trunk's level, unless that step's level is a joined start's.
            else { pts[^1] = at.At; lv[^1] = at.Z; if (pts.Count > 2 || !startOn) lv[^2] = at.Z; }
        }
        return (pts, lv);
    }

    /// The whole placed centreline of a carrier — its followed path at one
    /// level per point, every level change a rise — with consecutive collinear
    /// points merged (a carrier's path is by nature collinear).
    public static List<Vec3> Centreline(IModelView m, Entity e)
    {
        double z = Nodes.StoreyZ(m, e);
        var (pts, lv) = Followed(m, e);
        var raw = new List<Vec3>();
        for (int i = 0; i < pts.Count; i++)
        {
            // Each point after the first is emitted twice, first at the previous point's level and
            // then at its own. A level change therefore becomes a vertical rise at that point; for
            // example, levels 2.4 then 3.0 give (x1, y1, 2.4) followed by (x1, y1, 3.0).
            if (i > 0) raw.Add(new(pts[i].X, pts[i].Y, z + lv[i - 1]));
            raw.Add(new(pts[i].X, pts[i].Y, z + lv[i]));
        }
        return Clean(raw);
    }

    internal static List<Vec3> Clean(List<Vec3> line)
    {
        var c = new List<Vec3>();
        foreach (var p in line)
        {
            // Points closer than 1e-6 to the last kept one are dropped, which removes the doubled
            // points wherever the level did not change.
            if (c.Count > 0 && (p - c[^1]).Length < 1e-6) continue;
            if (c.Count >= 2)
            {
                var d1 = (c[^1] - c[^2]).Normalized();
                var d2 = (p - c[^1]).Normalized();
                // A point continuing the same direction replaces the last kept point, merging
                // collinear runs. A reversal has a dot product of -1 and is kept as its own point.
                if (Vec3.Dot(d1, d2) > 1 - 1e-9) { c[^1] = p; continue; }
            }
            c.Add(p);
        }
        return c;
    }

    /// The length of a centreline, its level changes included.
    public static double Length(IReadOnlyList<Vec3> line)
    {
        double total = 0;
        for (int i = 1; i < line.Count; i++) total += (line[i] - line[i - 1]).Length;
        return total;
    }

    /// The cable runs laid in a carrier.
    public static IEnumerable<Entity> Cables(IModelView m, string carrierId)
        => Runs.All(m).Where(r => r.Class == "IfcCableSegment" && r.Str("carrier") == carrierId);

    /// How full a carrier is: the summed outside areas of its cables over its
    /// usable cross-section, as a percentage the limit is set against (iteration
    /// 5.4). A pair lays its two conductors side by side, so it counts double;
    /// the count of cables is the schedule's N×.
    public static Fill FillOf(IModelView m, Entity carrier)
    {
        var s = SpecOf(m, carrier);
        double cables = 0;
        int count = 0;
        foreach (var r in Cables(m, carrier.Id))
        {
            var spec = Runs.SettingOf(m, r);
            // Each cable counts as a circle of its outside size. For example, Ø0.010 gives π ×
            // 0.01² / 4 ≈ 7.85e-5, and a pair counts twice that and adds 2 to the count.
            double a = Math.PI * spec.Size * spec.Size / 4;
            int n = spec.Pair ? 2 : 1;
            cables += a * n;
            count += n;
        }
        // A carrier with no usable section reports 0 % rather than dividing by zero.
        double pct = s.Usable > 1e-12 ? 100 * cables / s.Usable : 0;
        return new(cables, s.Usable, Math.Round(pct, 1), s.FillLimit, count);
    }

    /// A type name free in the project, «, A» appended until none is taken.
    private static string Unique(IModelView m, string name)
        => Names.Free(new HashSet<string>(m.OfClass(TypeClass).Select(t => t.Name),
            StringComparer.OrdinalIgnoreCase).Contains, name);

    /// A type's attributes: its kind and as many of its dimensions and
    /// qualities as were given, each positive (a bend radius may be zero).
    private static System.Text.Json.Nodes.JsonObject TypeAttrs(
        CarrierKind kind, System.Text.Json.Nodes.JsonObject a)
    {
        var attrs = new System.Text.Json.Nodes.JsonObject { ["kind"] = kind.Key };
        foreach (var k in SpecKeys)
            if (Json.Number(a[k]) is { } v) attrs[k] = Positive(k, v);
        return attrs;
    }

    /// A dimension or quality, checked: positive (a bend radius may be 0), not
    /// rounds of metres.
    private static double Positive(string key, double v)
    {
        if (key == "fillLimit")
        {
            // Writing the tests as !(v > 0) and !(v <= 100) also rejects NaN, which would pass
            // plain comparisons. The limit may be any value in the range (0, 100].
            if (!(v > 0) || !(v <= 100)) throw new CommandException("A fill limit is a percentage over 0 and up to 100.");
            return v;
        }
        if (key == "bendRadius")
        {
            if (!(v >= 0)) throw new CommandException("A bend radius is not negative.");
            return v;
        }
        // Every other key is a length, which must lie in (0, 5]; NaN is rejected here as well.
        if (!(v > 0) || v > 5) throw new CommandException($"A carrier's {key} is over 0 and under 5 m.");
        return v;
    }

    /// A new cable carrier type: added to the model, its name unused.
    public static Entity CreateType(IEdit edit, string? kindKey, string? name,
        System.Text.Json.Nodes.JsonObject a, bool indicative = false)
    {
        var kind = Kinds.FirstOrDefault(k => k.Key == kindKey) ?? throw new CommandException(
            "A cable carrier is one of " + string.Join(", ", Kinds.Select(k => k.Key)) + ".");
        var attrs = TypeAttrs(kind, a);
        if (indicative) attrs["indicative"] = true;
        var proto = new Entity("", TypeClass, "", attrs, null);
        // The throwaway prototype resolves the defaults only to build the size label for the name;
        // the type itself stores just the given attributes.
        var spec = SpecOf(edit.Model, proto);          // defaults fill the gaps
        var e = new Entity(edit.NewId(), TypeClass, Unique(edit.Model,
            string.IsNullOrWhiteSpace(name) ? kind.Label + " " + spec.SizeLabel : name.Trim()),
            attrs, kind.Predefined);
        edit.Add(e);
        return e;
    }

    /// A built-in type for a preset, found by its attribute (refused duplicates
    /// are not how a project accumulates the same standard carrier twice) or
    /// made and marked as made indicative.
    private static Entity FromPreset(IEdit edit, CarrierPreset p)
        => edit.Model.OfClass(TypeClass).FirstOrDefault(t => t.Str("preset") == p.Key)
            ?? AddPreset(edit, p);

    private static Entity AddPreset(IEdit edit, CarrierPreset p)
    {
        var a = new System.Text.Json.Nodes.JsonObject();
        if (p.Width > 0) a["width"] = p.Width;
        if (p.Height > 0) a["height"] = p.Height;
        if (p.Diameter > 0) a["diameter"] = p.Diameter;
        var t = CreateType(edit, p.Kind, p.Name, a, indicative: true);
        var attrs = t.CloneAttrs();
        attrs["preset"] = p.Key;
        edit.Replace(t.With(null, attrs, null));
        // The entity is read back from the model because Replace stored a new version carrying the
        // preset key.
        return edit.Model.Get(t.Id)!;
    }

    private static Entity RequireType(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        if (e is null || e.Class != TypeClass)
            throw new CommandException("There is no such cable carrier type.");
        return e;
    }

    /// The type a draw command's arguments name — existing, or taken from a
    /// kind or a catalogue preset — with its kind.
    public static Entity TypeFor(IEdit edit, System.Text.Json.Nodes.JsonObject a)
    {
        if ((string?)a["typeId"] is { } id) return RequireType(edit.Model, id);
        if ((string?)a["preset"] is { } pKey)
        {
            var p = Preset(pKey) ?? throw new CommandException("There is no built-in carrier type „" + pKey + "”.");
            return FromPreset(edit, p);
        }
        var kind = (string?)a["kind"] ?? "perforated";
        if (!Kinds.Any(k => k.Key == kind))
            throw new CommandException("A cable carrier is one of " + string.Join(", ", Kinds.Select(k => k.Key)) + ".");
        // The first existing type of that kind is reused. Otherwise the kind's first preset is
        // made, and every kind in Kinds has at least one preset in Presets.
        return edit.Model.OfClass(TypeClass).FirstOrDefault(t => t.Str("kind") == kind)
            ?? FromPreset(edit, Presets.First(p => p.Kind == kind));
    }

    private static List<Vec2> PointsArg(System.Text.Json.Nodes.JsonNode? n)
    {
        var arr = n as System.Text.Json.Nodes.JsonArray;
        var pts = arr?.Select((p, i) => Args.Point(p, $"point {i + 1} of the carrier")).ToList()
            ?? [];
        if (pts.Count < 2) throw new CommandException("A carrier needs at least two points [[x, y], …].");
        return pts;
    }

    /// The optional per-point levels of a carrier path: one number per point,
    /// null where the whole path is at the elevation.
    private static System.Text.Json.Nodes.JsonArray? LevelsArg(
        System.Text.Json.Nodes.JsonNode? n, int count)
    {
        if (n is not System.Text.Json.Nodes.JsonArray arr) return null;
        if (arr.Count != count) throw new CommandException($"One level per point ({count}), or null.");
        // An array of the right length holding no numbers at all counts as no levels, so the
        // carrier stays level at its elevation.
        if (!arr.Any(x => Json.Number(x) is not null)) return null;
        return new System.Text.Json.Nodes.JsonArray(arr.Select(
            x => Json.Number(x) is { } v ? (System.Text.Json.Nodes.JsonNode?)Math.Round(v, 4) : null).ToArray());
    }

    /// Join one end of the new carrier by a «start»/«end» spec a draw command
    /// carries; a spec without a carrier is no join (a carrier drawn alone).
    private static void ConnectSpec(ICommandContext ctx, Entity e, string end,
        System.Text.Json.Nodes.JsonNode? spec)
    {
        if (spec is not System.Text.Json.Nodes.JsonObject o || (string?)o["carrierId"] is not { } cid)
            return;
        var trunk = ctx.Model.Get(cid) ?? throw new CommandException("There is no such carrier.");
        // The carrier is read back from the model by id so Connect sees the entity as it was
        // stored.
        Connect(ctx, ctx.Model.Get(e.Id)!, end, trunk,
            Json.Number(o["station"]), Args.TryPoint(o["at"]));
    }

    /// Draw a path — the draw command's geometry — with its type and its fitting.
    public static Entity Draw(ICommandContext ctx, string storeyId, System.Text.Json.Nodes.JsonObject a)
    {
        var t = TypeFor(ctx, a);
        var pts = Lay(PointsArg(a["points"]));
        var kind = Kind(t.Str("kind"));
        var attrs = new System.Text.Json.Nodes.JsonObject
        {
            ["points"] = Runs.J(pts),
            ["elevation"] = Math.Round(Json.Number(a["elevation"]) ?? 2.4, 4),
            ["kind"] = kind.Key
        };
        if (LevelsArg(a["levels"], pts.Count) is { } lv) attrs["levels"] = lv;
        foreach (var k in new[] { "width", "height", "diameter" })
            if (Json.Number(a[k]) is { } v) attrs[k] = Positive(k, v);
        int n = All(ctx.Model).Count() + 1;
        var e = new Entity(ctx.NewId(), Class, (string?)a["name"] is { Length: > 0 } nm ? nm : $"{kind.Label} {n}", attrs, kind.Predefined);
        ctx.Add(e);
        Spatial.Contain(ctx, storeyId, e.Id);
        ctx.Relate("IfcRelDefinesByType", t.Id, e.Id);
        // Joins are made only after the carrier is added, contained and typed, because Connect
        // reads both carriers from the model.
        ConnectSpec(ctx, e, "start", a["start"]);
        ConnectSpec(ctx, e, "end", a["end"]);
        return ctx.Model.Get(e.Id)!;
    }

    private static Entity Require(IModelView m, string? id)
    {
        var e = m.Get(id ?? "");
        if (e is null || !IsCarrier(e)) throw new CommandException("Which cable carrier?");
        return e!;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Cable carrier", Fields, "#8d99a6", "element"));
        r.Class(new ClassDescriptor(TypeClass, "Cable carrier type", [], "#8d99a6", "type"));

        // A carrier earns geometry (the loft swept over its
        // centreline, in the storey's pool), quantities (length and the
        // detail's counts), a cut-plane key and the
        // kind's code on a schedule. The companion elements that do the real
        // work — cables laid in the carrier, and the fittings cut at its
        // joins, each its own element — are placed by the jobs below once
        // the viewer asks, from the carrier's resolved framing (lesson 3.2).
        r.Geometry(Class, (e, m, _) => IsCarrier(e) ? CarrierBodies.Geometry(e, m) : null);
        r.Quantities(Class, (e, g, m) => IsCarrier(e) ? Quantities(e, m) : []);
        r.Cutter(Class, 70, null);
        Zensaren.Drawing.Views.Generator.SymbolicInPlan.Add(Class);
        r.Service<IScheduleSource>(new CarrierSchedule());

        r.Service<IIfcNetwork>(new CarrierNetwork());
        r.Service<IElementPlacement>(new CarrierPlacement());

        r.Catalog("carrierKinds",
            new System.Text.Json.Nodes.JsonArray(Kinds.Select(k => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            {
                ["key"] = k.Key, ["label"] = k.Label, ["predefined"] = k.Predefined,
                ["fillLimit"] = k.FillLimit, ["bendRadius"] = k.BendRadius
            }).ToArray()));
        r.Catalog("carrierPresets",
            new System.Text.Json.Nodes.JsonArray(Presets.Select(p => (System.Text.Json.Nodes.JsonNode)p.ToJson()).ToArray()));


        r.Command("drawCarrier", "Cable carrier", (ctx, a) =>
        {
            var storey = (string?)a["storeyId"] is { } sid
                ? Spatial.Require(ctx.Model, sid, "IfcBuildingStorey")
                : Spatial.Storeys(ctx.Model).FirstOrDefault() ?? throw new CommandException("The project has no storey.");
            return new System.Text.Json.Nodes.JsonObject { ["id"] = Draw(ctx, storey.Id, a).Id };
        });

        r.Command("setCarrierPoints", "Move cable carrier", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var pts = Lay(PointsArg(a["points"]));
            var attrs = e.CloneAttrs();
            attrs["points"] = Runs.J(pts);
            var lv = LevelsArg(a["levels"], pts.Count);
            // Levels travel with their points: an old levels line over a new
            // path is discarded, an unchanged path keeps its levels.
            List<double?>? old = (e.Attrs["levels"] as System.Text.Json.Nodes.JsonArray) is { } ol
                && ol.Count == Points(e).Count ? ol.Select(Json.Number).ToList() : null;
            // Explicit levels win; without them the old levels are remapped onto the new path.
            lv ??= Runs.RemapLevels(Points(e), old, pts, Elevation(e));
            // A result holding only nulls removes the attribute, leaving the carrier level at its
            // elevation.
            if (lv is { } arr && arr.Any(x => x is not null)) attrs["levels"] = arr;
            else attrs.Remove("levels");
            ctx.Replace(e.With(null, attrs, null));
            return null;
        });

        r.Command("setCarrierLevels", "Carrier levels", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            var attrs = e.CloneAttrs();
            // Levels that are absent, or that hold only nulls, clear any stored levels.
            if (LevelsArg(a["levels"], Points(e).Count) is { } lv) attrs["levels"] = lv;
            else attrs.Remove("levels");
            ctx.Replace(e.With(null, attrs, null));
            return null;
        });

        r.Command("connectCarrier", "Connect carrier", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"]);
            // The join is either flat («carrierId») or a structured «to»
            // record, the shape a device reads off a carrier it touches.
            var to = a["to"] as System.Text.Json.Nodes.JsonObject ?? a;
            var trunk = Require(ctx.Model, (string?)to["carrierId"]);
            // The end defaults to «end» when none is named.
            Connect(ctx, e, (string?)a["end"] ?? "end", trunk,
                Json.Number(to["station"]), Args.TryPoint(to["at"]));
            return null;
        });

        r.Command("disconnectCarrier", "Disconnect carrier", (ctx, a) =>
        {
            Disconnect(ctx, Require(ctx.Model, (string?)a["id"]), (string?)a["end"] ?? "end");
            return null;
        });

        r.Command("createCarrierType", "New cable carrier type", (ctx, a) =>
        {
            if ((string?)a["preset"] is { } pKey)
            {
                var p = Preset(pKey) ?? throw new CommandException("There is no built-in carrier type „" + pKey + "”.");
                return new System.Text.Json.Nodes.JsonObject { ["id"] = AddPreset(ctx, p).Id };
            }
            return new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = CreateType(ctx, (string?)a["kind"], (string?)a["name"], a).Id
            };
        });

        r.Command("updateCarrierType", "Change cable carrier type", (ctx, a) =>
        {
            var t = RequireType(ctx.Model, (string?)a["id"]);
            var attrs = t.CloneAttrs();
            var kind = Kind(t.Str("kind"));
            if ((string?)a["kind"] is { } k)
            {
                kind = Kinds.FirstOrDefault(x => x.Key == k) ?? throw new CommandException(
                    "A cable carrier is one of " + string.Join(", ", Kinds.Select(x => x.Key)) + ".");
                attrs["kind"] = k;
            }
            foreach (var key in SpecKeys)
                if (Json.Number(a[key]) is { } v) attrs[key] = Positive(key, v);
            // Dropping the preset key as well means FromPreset no longer picks up this edited type
            // as the catalogue product.
            attrs.Remove("indicative");   // an edited preset type is the project's own
            attrs.Remove("preset");
            var n = ((string?)a["name"])?.Trim();
            ctx.Replace(t.With(n is { Length: > 0 } ? n : t.Name, attrs, kind.Predefined));
            // Each instance carries its own copy of the kind, so a kind change on the type is
            // copied to every carrier typed by it.
            foreach (var carrier in ctx.Model.RelatedOf(t.Id, "IfcRelDefinesByType").Where(IsCarrier).ToList())
            {
                var ca = carrier.CloneAttrs();
                ca["kind"] = kind.Key;
                ctx.Replace(carrier.With(null, ca, kind.Predefined));
            }
            return null;
        });

        r.Command("setCarrierType", "Change type", (ctx, a) =>
        {
            var t = RequireType(ctx.Model, (string?)a["typeId"]);
            var kind = Kind(t.Str("kind"));
            foreach (var id in Args.Ids(a))
            {
                var e = Require(ctx.Model, id);
                ctx.Relate("IfcRelDefinesByType", t.Id, e.Id);
                var attrs = e.CloneAttrs();
                // The instance's own dimensions are removed so that the new type's dimensions
                // apply through SpecOf.
                foreach (var k in new[] { "width", "height", "diameter" }) attrs.Remove(k);
                attrs["kind"] = kind.Key;
                ctx.Replace(e.With(null, attrs, kind.Predefined));
            }
            return null;
        });

        r.Command("setCableCarrier", "Lay in carrier", (ctx, a) =>
        {
            var carrier = (string?)a["carrierId"] is { } cid ? Require(ctx.Model, cid) : null;
            foreach (var id in Args.Ids(a))
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("There is no such run.");
                if (!Runs.IsRun(e) || e.Class != "IfcCableSegment")
                    throw new CommandException($"„{e.Name}” is not a cable run: only cables lie in a carrier.");
                var attrs = e.CloneAttrs();
                // Without a carrier id the cables are taken out of whatever carrier they were laid
                // in.
                if (carrier is not null) attrs["carrier"] = carrier.Id; else attrs.Remove("carrier");
                ctx.Replace(e.With(null, attrs, null));
            }
            return null;
        });

        r.Query("carrierFill", (q, a) =>
        {
            var c = Require(q.Model, (string?)a["id"]);
            var f = FillOf(q.Model, c);
            return new System.Text.Json.Nodes.JsonObject
            {
                ["percent"] = f.Percent, ["limit"] = f.Limit,
                ["over"] = f.Over, ["cables"] = f.Cables, ["usable"] = f.Usable,
                ["count"] = f.Count,
                ["cableIds"] = new System.Text.Json.Nodes.JsonArray(
                    Cables(q.Model, c.Id).Select(x => (System.Text.Json.Nodes.JsonNode?)x.Id).ToArray()),
                ["size"] = SpecOf(q.Model, c).SizeLabel, ["kind"] = SpecOf(q.Model, c).Kind.Key
            };
        });
    }

    /// What a carrier reads off for a takeoff: a length and the detail's
    /// counts, all from the resolved framing (lesson 3.2 — schedulers read
    /// the producer's figures, never re-derive them). The cables laid in it
    /// are not rows: a cable knows its carrier (Cables above), and a row per
    /// conductor per carrier is not how the cable schedule reads.
    public static IEnumerable<QuantitySet> Quantities(Entity e, IModelView m)
    {
        var s = SpecOf(m, e);
        // The length is measured on the resolved centreline, so joined ends and rises are
        // included.
        var pts = Centreline(m, e);   // the glue: path, levels and joins are the carrier's
        var fit = CarrierBodies.FittingsOf(m, e);
        var quantities = new List<Quantity> { new("Length", Length(pts), "LENGTH") };
        if (s.Kind.Round) quantities.Add(new("Diameter", s.Diameter, "LENGTH"));
        else { quantities.Add(new("Width", s.Width, "LENGTH")); quantities.Add(new("Height", s.Height, "LENGTH")); }
        quantities.Add(new("Bends", fit.Bends, "COUNT"));
        quantities.Add(new("Tees", fit.Tees, "COUNT"));
        quantities.Add(new("Crosses", fit.Crosses, "COUNT"));
        quantities.Add(new("Reducers", fit.Reducers, "COUNT"));
        yield return new("Zensaren_CableCarrier", quantities);
    }

    /// One end of a carrier: the carrier and the station along it, both
    /// required together (a half-connection is no connection).
    public sealed record CarrierEnd(string CarrierId, double Station) { }

    /// How full a carrier is: the summed cross-sections of
    /// its cables over its usable cross-section.
    public sealed record Fill(double Cables, double Usable, double Percent, double Limit, int Count)
    {
        /// Past the fill limit — what the «DE/EX» reads and the lint reports.
        public bool Over => Percent > Limit + 1e-9;
    }
}
