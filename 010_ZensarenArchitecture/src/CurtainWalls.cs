using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using MemberOutline = Zensaren.Platform.ProfileLibraries.MemberOutline;

namespace Zensaren.Architecture;

/// <summary>
/// The curtain wall: a panelled wall along a path (IfcCurtainWall), arched when it has a
/// rise. The type holds the pattern (bay tables along and up, the frame sections, the panel
/// kind); each wall holds only its figure, so a change to the type redraws them all. All
/// length below comes from one function, `Layout`, and both the drawing and the quantities
/// use it.
/// </summary>
public static class CurtainWalls
{
    public const string Class = "IfcCurtainWall";
    public const string TypeClass = "IfcCurtainWallType";
    /// <summary>Plan cuts at 1200: the plan shows what the working height shows.</summary>
    const double PlanCut = 1.2;
    public const string MemberStylesKey = "memberStyles";

    public static void Register(IModuleRegistry r)
    {
        r.Class(new(Class, "Curtain wall",
            [new("height", "Height", "length", Min: 0.1),
             new("baseOffset", "Base offset", "length"),
             // An arched wall is its chord, its heights as usual, and this rise between.
             new("arc", "Arc rise", "length")],
            "#9cc3e6", "element"));
        r.Class(new(TypeClass, "Curtain wall type", [], "#9cc3e6", "type"));

        r.Geometry(Class, (e, m, _) => Geometry(e, m));
        r.Quantities(Class, (e, g, m) => Quantities(e, g, m));
        r.Cutter(Class, 52, Envelope);
        r.Catalog("curtainWallDefault", CurtainSpec.Default.ToJson());
        CurtainCells.Register(r);

        r.Query("curtainWallPreview", (q, a) =>
        {
            // A spec with a problem is answered with that problem alone and no layout.
            var spec = CurtainSpec.From(a["spec"]);
            var length = Json.Number(a["length"]) ?? 6.0;
            var height = Json.Number(a["height"]) ?? 3.0;
            var problem = spec.Problem();
            if (problem is not null) return new JsonObject { ["problem"] = problem };
            var l = Layout(spec, length, height);
            var builtProblem = Fit(spec, l, length);
            return new JsonObject
            {
                ["problem"] = builtProblem,
                ["u"] = new JsonArray(l.U.Select(x => (JsonNode)x).ToArray()),
                ["v"] = new JsonArray(l.V.Select(x => (JsonNode)x).ToArray()),
                ["pieces"] = new JsonArray(l.Pieces.Select(p =>
                {
                    // Same x-range rule as the viewport: a mullion around its line, others between
                    // their lines less insets.
                    var (x0, x1) = p.Role == "mullion"
                        ? (l.U[p.I0] - p.A0, l.U[p.I0] + p.A1)
                        : (l.U[p.I0] + p.A0, l.U[p.I1] - p.A1);
                    return (JsonNode)new JsonObject
                    {
                        ["role"] = p.Role, ["x0"] = x0, ["x1"] = x1, ["z0"] = p.Z0, ["z1"] = p.Z1,
                    };
                }).ToArray()),
            };
        });

        r.Command("createCurtainWallType", "New curtain wall type", (ctx, a) =>
        {
            var spec = Checked(a["spec"]);
            var name = ((string?)a["name"])?.Trim();
            name = name is { Length: > 0 } ? name :
                $"Curtain wall {Numbering.Next(ctx.Model.OfClass(TypeClass))}";
            var t = new Entity(ctx.NewId(), TypeClass, name,
                new JsonObject { ["spec"] = spec.ToJson() }, "NOTDEFINED");
            ctx.Add(t);
            return new JsonObject { ["id"] = t.Id };
        });

        r.Command("updateCurtainWallType", "Change curtain wall type", (ctx, a) =>
        {
            var old = Spatial.Require(ctx.Model, (string)a["id"]!, TypeClass);
            var attrs = old.CloneAttrs();
            if (a["spec"] is not null)
            {
                var spec = Checked(a["spec"]);
                // Every wall of the type must still come out.
                foreach (var set in ctx.Model.RelatedOf(old.Id, "IfcRelDefinesByType")
                    .Where(x => x.Class == Class))
                    CheckFits(spec, set);
                attrs["spec"] = spec.ToJson();
            }
            var name = ((string?)a["name"])?.Trim();
            ctx.Replace(old.With(name is { Length: > 0 } ? name : null, attrs));
            return null;
        });

        r.Command("addCurtainWall", "Curtain wall", (ctx, a) =>
        {
            var storeyId = (string?)a["storeyId"]
                ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
                ?? throw new CommandException("The project has no storey.");
            var s = Args.Point(a, "x1", "y1");
            var e = Args.Point(a, "x2", "y2");
            if ((e - s).Length < 0.1)
                throw new CommandException("A curtain wall needs two points at least 100 mm apart.");
            // Without a type given, the model's first type is used, or one made.
            var type = (string?)a["typeId"] is string typeId
                ? Spatial.Require(ctx.Model, typeId, TypeClass) : EnsureType(ctx);
            var h = Json.Number(a["height"]) ?? 3.0;
            if (!(h >= 0.1)) throw new CommandException("A curtain wall is at least 100 mm high.");
            var attrs = new JsonObject
            {
                ["start"] = new JsonArray((JsonNode)s.X, s.Y),
                ["end"] = new JsonArray((JsonNode)e.X, e.Y),
                ["height"] = h,
                ["baseOffset"] = Json.Number(a["baseOffset"]) ?? 0,
            };
            var rise = Args.Rise(a, s, e);
            if (rise != 0) attrs["arc"] = rise;
            var w = new Entity(ctx.NewId(), Class, type.Name, attrs, "NOTDEFINED");
            // Checked before the wall is added, so a failed check leaves the model unchanged.
            CheckFits(SpecOf(ctx.Model, type), w);
            ctx.Add(w);
            Spatial.Contain(ctx, storeyId, w.Id);
            ctx.Relate("IfcRelDefinesByType", type.Id, w.Id);
            return new JsonObject { ["id"] = w.Id };
        });

        r.Command("updateCurtainWall", "Change curtain wall", (ctx, a) =>
        {
            var old = Spatial.Require(ctx.Model, (string)a["id"]!, Class);
            var wc = Joins.Start(old);
            var s = new Vec2(Json.Number(a["x1"]) ?? wc.X, Json.Number(a["y1"]) ?? wc.Y);
            var wd = Joins.End(old);
            var e = new Vec2(Json.Number(a["x2"]) ?? wd.X, Json.Number(a["y2"]) ?? wd.Y);
            if ((e - s).Length < 0.1)
                throw new CommandException("A curtain wall needs two points at least 100 mm apart.");
            var attrs = old.CloneAttrs();
            attrs["start"] = new JsonArray((JsonNode)s.X, s.Y);
            attrs["end"] = new JsonArray((JsonNode)e.X, e.Y);
            var h = Json.Number(a["height"]);
            if (h is double hh)
            {
                if (!(hh >= 0.1)) throw new CommandException("A curtain wall is at least 100 mm high.");
                attrs["height"] = hh;
            }
            if (Json.Number(a["baseOffset"]) is { } o) attrs["baseOffset"] = o;
            // The rise is taken anew when 'arc' or x3 is given; otherwise the wall keeps its own.
            var rise = a.ContainsKey("arc") || a["x3"] is not null
                ? Args.Rise(a, s, e) : old.NumOrNull("arc") ?? 0;
            if (rise != 0) attrs["arc"] = rise; else attrs.Remove("arc");
            var next = old.With(null, attrs);
            CheckFits(SpecOf(ctx.Model, next), next);
            ctx.Replace(next);
            return null;
        });

        // Sets or clears the top profile of curtain walls: `top` a list of [u, height]
        // points sets it, nothing clears it.
        r.Command("setCurtainWallProfile", "Curtain wall profile", (ctx, a) =>
        {
            var ids = Args.Ids(a).ToList();
            if (ids.Count == 0) throw new CommandException("Which curtain wall?");
            foreach (var id in ids)
            {
                var old = Spatial.Require(ctx.Model, id, Class);
                var attrs = old.CloneAttrs();
                if (a["top"] is not JsonArray arr || arr.Count == 0)
                {
                    attrs.Remove("topProfile");
                    ctx.Replace(old.With(null, attrs));
                    continue;
                }
                var len = PathCurve.Of(old).Length;
                var pts = new List<(double U, double Z)>();
                foreach (var node in arr)
                    if (node is JsonArray p && p.Count >= 2 &&
                        Json.Number(p[0]) is { } pu && Json.Number(p[1]) is { } pz)
                        pts.Add((Math.Clamp(pu, 0, len), pz));
                    else throw new CommandException("A profile is a list of [u, v] points.");
                if (pts.Count < 2) throw new CommandException("A profile needs two points at least.");
                for (var i = 1; i < pts.Count; i++)
                    if (pts[i].U < pts[i - 1].U - 1e-9)
                        throw new CommandException("A profile runs from the wall's start to its end: " +
                            "its points in order along it.");
                if (pts.Exists(p => p.Z < 0.05))
                    throw new CommandException("A profile stays 50 mm over the wall's base at least.");
                if (pts.Exists(p => p.Z > 100)) throw new CommandException("A profile stays under 100 m.");
                attrs["topProfile"] = WallTops.ProfileJson(pts);
                // The height becomes the profile's highest point, so quantities and the envelope
                // cover the shaped top.
                attrs["height"] = Math.Round(pts.Max(p => p.Z), 6);
                var next = old.With(null, attrs);
                CheckFits(SpecOf(ctx.Model, next), next);
                ctx.Replace(next);
            }
            return null;
        });

        r.Query("curtainMembers", (q, a) =>
        {
            var w = Spatial.Require(q.Model, (string)a["id"]!, Class);
            var spec = SpecOf(q.Model, w);
            var curve = PathCurve.Of(w);
            var profile = ProfileOf(w);
            var top = Math.Max(w.Num("height", 3), profile is null ? 0 : profile.Max(p => p.Z));
            var l = Layout(spec, curve.Length, top, profile);
            var own = w.Attrs[MemberStylesKey] as JsonObject;
            return new JsonObject
            {
                ["length"] = curve.Length,
                ["height"] = top,
                ["u"] = new JsonArray(l.U.Select(x => (JsonNode)x).ToArray()),
                ["pieces"] = new JsonArray(l.Pieces.Where(p => p.Role != "panel").Select(p =>
                {
                    var (x0, x1) = p.Role == "mullion"
                        ? (l.U[p.I0] - p.A0, l.U[p.I0] + p.A1)
                        : (l.U[p.I0] + p.A0, l.U[p.I1] - p.A1);
                    var st = StyleOf(spec, w, p);
                    var piece = new JsonObject
                    {
                        ["key"] = p.Key, ["role"] = p.Role, ["x0"] = x0, ["x1"] = x1,
                        ["z0"] = p.Z0, ["z1"] = p.Z1,
                        ["profile"] = (string?)st.Section.Profile?["name"],
                        ["place"] = st.Place?.ToJson() ?? new JsonObject(),
                        ["own"] = own is not null && (own[p.Key] is not null || own[p.Role] is not null),
                    };
                    // The boundary of a shaped piece, for its true shape in the 3D:
                    // its corners, pairs of (u absolute, height).
                    if (p.Outline is not null)
                        piece["outline"] = new JsonArray(p.Outline.Select(o => (JsonNode)new JsonArray(o.X, o.Y)).ToArray());
                    return (JsonNode)piece;
                }).ToArray()),
                ["styles"] = own?.DeepClone() ?? new JsonObject(),
            };
        });

        // Member styles on the one wall.
        // `keys` the members, `profile` {width, depth} a named profile on them, `plain`
        // true to leave them bare, `place` how to sit, `clear` to give them the type's
        // section back. The keys are given by `curtainMembers`: `mullion:{along}`,
        // `transom:{along}:{height}`. The panels have their own command (`setCurtainPanel`,
        // under CurtainCells).
        r.Command("setCurtainMembers", "Curtain wall members", (ctx, a) =>
        {
            var w = Spatial.Require(ctx.Model, (string)a["id"]!, Class);
            var keys = a["keys"] is JsonArray ka
                ? ka.Select(x => (string?)x).OfType<string>().Distinct().ToList() : [];
            if (keys.Count == 0) throw new CommandException("Which members?");
            var spec0 = SpecOf(ctx.Model, w);
            var curve = PathCurve.Of(w);
            var profile = ProfileOf(w);
            var layout = Layout(spec0, curve.Length, Math.Max(w.Num("height", 3), profile is null ? 0 : profile.Max(p => p.Z)), profile);
            // The bare kinds "mullion" and "transom" are accepted keys too; they style every
            // member of that kind.
            var known = layout.Pieces.Where(p => p.Role != "panel").Select(p => p.Key).Concat(["mullion", "transom"]).ToHashSet();
            var unknown = keys.FirstOrDefault(k => !known.Contains(k));
            if (unknown is not null) throw new CommandException($"The curtain wall has no member „{unknown}”.");
            var attrs = w.CloneAttrs();
            var styles = attrs[MemberStylesKey] as JsonObject ?? new JsonObject();
            // clear takes priority: a cleared key loses all its style, whatever else is given.
            var clear = a["clear"] is JsonValue cv && cv.TryGetValue<bool>(out var cb) && cb;
            foreach (var key in keys)
            {
                if (clear) { styles.Remove(key); continue; }
                var style = styles[key] as JsonObject ?? new JsonObject();
                styles.Remove(key);   // set last, so the JSON lists in the given order
                if (a["profile"] is JsonObject prof)
                {
                    if (Json.Number(prof["width"]) is not > 0 || Json.Number(prof["depth"]) is not > 0)
                        throw new CommandException("A profile needs a width and a depth.");
                    style["profile"] = prof.DeepClone();
                    style.Remove("plain");
                }
                else if (a["plain"] is JsonValue pv && pv.TryGetValue<bool>(out var plain) && plain)
                {
                    style.Remove("profile");
                    style["plain"] = true;
                }
                if (a["place"] is JsonObject place)
                {
                    var pl = MemberPlace.From(place, null);
                    if (pl.IsDefault) style.Remove("place"); else style["place"] = pl.ToJson();
                }
                // A style left empty is removed, so an empty object never stands for an override.
                if (style.Count > 0) styles[key] = style;
            }
            if (styles.Count > 0) attrs[MemberStylesKey] = styles; else attrs.Remove(MemberStylesKey);
            ctx.Replace(w.With(null, attrs));
            return new JsonObject { ["members"] = keys.Count };
        });

        r.Command("setCurtainWallType", "Change type", (ctx, a) =>
        {
            var type = Spatial.Require(ctx.Model, (string)a["typeId"]!, TypeClass);
            foreach (var id in Args.Ids(a))
            {
                var w = Spatial.Require(ctx.Model, id, Class);
                // Every wall is checked before its own change, but earlier walls in the list are
                // already changed when a later one fails.
                CheckFits(SpecOf(ctx.Model, type), w);   // before anything changes
                // The name follows the type only when it was the old type's name.
                var followed = w.Name == ctx.Model.RelatingOf(w.Id, "IfcRelDefinesByType")?.Name;
                ctx.Relate("IfcRelDefinesByType", type.Id, w.Id);
                if (followed) ctx.Replace(w.With(type.Name, null));
            }
            return null;
        });
    }

    static CurtainSpec Checked(JsonNode? n)
    {
        var spec = CurtainSpec.From(n);
        return spec.Problem() is { } problem ? throw new CommandException(problem) : spec;
    }

    /// <summary>A curtain wall type for a new wall - the model's first one, or a new
    /// one with a frame and a glass material.</summary>
    public static Entity EnsureType(IEdit edit)
    {
        // Reuses the model's first type, so repeated wall creation does not multiply types.
        if (edit.Model.OfClass(TypeClass).FirstOrDefault() is { } t) return t;
        var d = CurtainSpec.Default;
        var spec = d with
        {
            FrameMaterial = Openings.EnsureMaterial(edit, "Curtain wall frame", d.FrameColor,
                new JsonObject { ["roughness"] = 0.3, ["metalness"] = 1 }),
            GlassMaterial = Openings.EnsureMaterial(edit, "Glass", d.GlassColor, Openings.GlassLook()),
        };
        var nt = new Entity(edit.NewId(), TypeClass, $"Curtain wall {1500}",
            new JsonObject { ["spec"] = spec.ToJson() }, "NOTDEFINED");
        edit.Add(nt);
        return nt;
    }

    /// <summary>The spec, the geometry and the layout of a curtain wall, for the
    /// viewport: its lines are those of `Layout`.</summary>
    internal static (CurtainSpec Spec, PathCurve Curve, CurtainLayout Layout) LayoutOf(
        IModelView m, Entity w)
    {
        var spec = SpecOf(m, w);
        var curve = PathCurve.Of(w);
        var profile = ProfileOf(w);
        return (spec, curve, Layout(spec, curve.Length,
            Math.Max(w.Num("height", 3), profile is null ? 0 : profile.Max(p => p.Z)), profile));
    }

    /// <summary>The spec a curtain wall builds from: its type's, or — for a type — its own.</summary>
    public static CurtainSpec SpecOf(IModelView m, Entity typeOrWall)
    {
        // Without a type relation the spec comes from null, whatever CurtainSpec.From gives for
        // that.
        var type = typeOrWall.Class == TypeClass ? typeOrWall : m.RelatingOf(typeOrWall.Id, "IfcRelDefinesByType");
        return CurtainSpec.From(type?.Attrs["spec"]);
    }

    /// <summary>A spec must still lay out the wall it applies to; otherwise the command
    /// fails with the reason.</summary>
    static void CheckFits(CurtainSpec spec, Entity w)
    {
        var curve = PathCurve.Of(w);
        var height = w.Num("height", 3);
        var l = Layout(spec, curve.Length, height, ProfileOf(w));
        if (Fit(spec, l, curve.Length) is { } problem) throw new CommandException(problem);
    }

    /// <summary>Null when a layout fits: no bay narrower than the mullions or lower than
    /// the transoms, and a wall long enough.</summary>
    static string? Fit(CurtainSpec spec, CurtainLayout l, double length)
    {
        // The 1% margin rejects a bay only just wider than its members, which would leave a panel
        // of almost no width.
        for (var i = 0; i + 1 < l.U.Count; i++)
            if (l.U[i + 1] - l.U[i] < spec.Mullion.Width * 1.01)
                return "The grid along leaves bays narrower than the mullions.";
        for (var i = 0; i + 1 < l.V.Count; i++)
            if (l.V[i + 1] - l.V[i] < spec.Transom.Width * 1.01)
                return "The grid up leaves bays lower than the transoms.";
        // Bay checks come first; a too-short wall is reported only when the grid itself fits.
        return length < 0.1 ? "The curtain wall is too short." : null;
    }

    /// <summary>The layout of a flat-topped wall: the grid lines along and up, and the
    /// mullions, transoms and panels between them.</summary>
    public static CurtainLayout Layout(CurtainSpec spec, double length, double height)
        => Layout(spec, length, height, null);

    /// <summary>The layout of a wall, with its top shaped by a profile: with fewer than
    /// two points the wall is flat, as with none.</summary>
    public static CurtainLayout Layout(CurtainSpec spec, double length, double height,
        IReadOnlyList<(double U, double Z)>? top)
    {
        // The height is raised to the profile's highest point, so the vertical grid covers the
        // whole shaped top.
        return top is { Count: >= 2 }
            ? Profiled(spec, length, Math.Max(height, top.Max(p => p.Z)), top)
            : Plain(spec, length, height);
    }

    static CurtainLayout Plain(CurtainSpec spec, double length, double height)
    {
        // The grid always has lines at 0 and the full length, so a wall with no interior lines is
        // one bay; U holds at least two values.
        var u = spec.U.Lines(length).Prepend(0.0).Append(length).ToList();
        var v = spec.V.Lines(height).Prepend(0.0).Append(height).ToList();
        var mw = spec.Mullion.Width;
        var tw = spec.Transom.Width;
        // Half a mullion sits each side of an inner line; an end line takes the whole width inward
        // only with edge members, else nothing. Example: width 0.05 gives 0.025 each side inside,
        // 0.05 at an edged end.
        double Left(int i) => i == 0 ? 0 : (i == u.Count - 1 ? (spec.Edge ? mw : 0) : mw / 2);
        double Right(int i) => i == u.Count - 1 ? 0 : (i == 0 ? (spec.Edge ? mw : 0) : mw / 2);
        double Below(int j) => j == 0 ? 0 : (j == v.Count - 1 ? (spec.Edge ? tw : 0) : tw / 2);
        double Above(int j) => j == v.Count - 1 ? 0 : (j == 0 ? (spec.Edge ? tw : 0) : tw / 2);
        var pieces = new List<CurtainPiece>();
        // End mullions exist only with edge members; inner ones always.
        for (var i = 0; i < u.Count; i++)
            if (i != 0 && i != u.Count - 1 || spec.Edge)
                pieces.Add(new CurtainPiece("mullion", $"mullion:{i}", i, i, Left(i), Right(i),
                    0, height, spec.Mullion.Depth));
        for (var i = 0; i + 1 < u.Count; i++)
        {
            // Transoms run per bay, so one row across three bays is three pieces with keys
            // transom:0:j, transom:1:j, transom:2:j.
            for (var j = 0; j < v.Count; j++)
                if (j != 0 && j != v.Count - 1 || spec.Edge)
                    pieces.Add(new CurtainPiece("transom", $"transom:{i}:{j}", i, i + 1,
                        Right(i), Left(i + 1), v[j] - Below(j), v[j] + Above(j), spec.Transom.Depth));
            // A panel fills from the top of the transom below to the bottom of the one above, so
            // its height is the bay's minus the member halves.
            for (var j = 0; j + 1 < v.Count; j++)
                pieces.Add(new CurtainPiece("panel", $"panel:{i}:{j}", i, i + 1,
                    Right(i), Left(i + 1), v[j] + Above(j), v[j + 1] - Below(j + 1), spec.PanelThickness));
        }
        return new CurtainLayout(u, v, pieces);
    }

    /// <summary>The top profile as it is stored: finite points, clamped to the wall's
    /// length and at least 50 mm high, in order along the wall; null without two of them.</summary>
    public static List<(double U, double Z)>? ProfileOf(Entity w)
    {
        // Fewer than two stored points count as no profile, the same as a flat wall.
        if (w.Attrs["topProfile"] is not JsonArray jp || jp.Count < 2) return null;
        var len = PathCurve.Of(w).Length;
        var pts = new List<(double U, double Z)>();
        foreach (var node in jp)
            if (node is JsonArray p && p.Count >= 2 &&
                Json.Number(p[0]) is { } u && Json.Number(p[1]) is { } z &&
                double.IsFinite(u) && double.IsFinite(z))
                pts.Add((Math.Clamp(u, 0, len), Math.Max(z, 0.05)));
        if (pts.Count < 2) return null;
        // Sorting here tolerates stored points out of order; two points with the same u remain as
        // a jump.
        pts = pts.OrderBy(p => p.U).ToList();
        // The profile reaches the wall's two ends, level beyond its first and last points.
        if (pts[0].U > 1e-9) pts.Insert(0, (0, pts[0].Z));
        if (pts[^1].U < len - 1e-9) pts.Add((len, pts[^1].Z));
        return pts;
    }

    /// <summary>The top at distance u, interpolated between the profile's points. At a
    /// point where the profile jumps, side 1 reads the segment that starts there and
    /// side -1 the one that ends there.</summary>
    public static double TopAt(IReadOnlyList<(double U, double Z)> p, double u, int side)
    {
        for (var i = 0; i + 1 < p.Count; i++)
        {
            var (a, b) = (p[i], p[i + 1]);
            // A zero-length segment is a vertical step; skipping it keeps the division below from
            // dividing by zero.
            if (b.U - a.U < 1e-9) continue;   // a jump
            // The open and closed ends differ by side, so at a jump's u side -1 reads the segment
            // ending there and side 1 the one starting there.
            if (side < 0 ? a.U < u - 1e-9 && u <= b.U + 1e-9 : a.U <= u + 1e-9 && u < b.U - 1e-9)
                return a.Z + (b.Z - a.Z) * (u - a.U) / (b.U - a.U);
        }
        // Past either end the nearest end height holds: side 1 returns the last point, side -1 the
        // first.
        return side >= 0 ? p[^1].Z : p[0].Z;
    }

    /// <summary>The layout under a top profile: a profile point near a grid line snaps to
    /// it, any other adds a line of its own. Each mullion rises to the profile over it, and
    /// each bay ends in a top panel and, with edge members, a top transom along the profile.</summary>
    static CurtainLayout Profiled(CurtainSpec spec, double length, double height,
        IReadOnlyList<(double U, double Z)> profile)
    {
        var mw = spec.Mullion.Width;
        var tw = spec.Transom.Width;
        var u = spec.U.Lines(length);
        // Works on a copy, so snapping a point to a grid line never alters the profile given.
        var add = new List<(double U, double Z)>(profile);
        // A profile point within one and a half mullion widths of a grid line snaps to it;
        // any other adds a line there.
        for (var i = 0; i < add.Count; i++)
        {
            var p = add[i];
            // The wall's own ends stay as they are.
            if (p.U <= 1e-6 || p.U >= length - 1e-6) continue;
            // NaN stands for no grid line to snap to, which the check below turns into a new line.
            var l = u.Count == 0 ? double.NaN : u.MinBy(x => Math.Abs(x - p.U));
            // Example: mullion width 0.05 snaps a point within 0.075 of a line onto that line,
            // keeping its height.
            if (!double.IsNaN(l) && Math.Abs(l - p.U) <= 1.5 * mw)
                add[i] = (l, p.Z);
            else
                u.Add(p.U);
        }
        // Lines at the ends are dropped here and added once below, so no end line is doubled.
        u = u.Where(x => x > 1e-6 && x < length - 1e-6).Order().ToList();
        var dedup = new List<double>();
        foreach (var x in u)
            if (dedup.Count == 0 || x - dedup[^1] > 1e-6) dedup.Add(x);
        u = dedup.Prepend(0.0).Append(length).ToList();
        var v = spec.V.Lines(height).Prepend(0.0).Append(height).ToList();
        var edge = spec.Edge;
        var pieces = new List<CurtainPiece>();
        // Without edge members the top transom has no band, and the top panel runs up to the
        // profile itself.
        var band = edge ? tw : 0.0;
        double Left(int i) => i == 0 ? 0 : (i == u.Count - 1 ? (edge ? mw : 0) : mw / 2);
        double Right(int i) => i == u.Count - 1 ? 0 : (i == 0 ? (edge ? mw : 0) : mw / 2);
        double Below(int j) => j == 0 ? 0 : (j == v.Count - 1 ? (edge ? tw : 0) : tw / 2);
        double Above(int j) => j == v.Count - 1 ? 0 : (j == 0 ? (edge ? tw : 0) : tw / 2);
        // One mullion per line, its outline rising to the profile over it.
        for (var i = 0; i < u.Count; i++)
        {
            if ((i == 0 || i == u.Count - 1) && !edge) continue;
            var left = Left(i);
            var right = Right(i);
            // At the first line only the segment starting there exists, and at the last only the
            // one ending there; both sides read the same then.
            var before = i == 0 ? TopAt(add, u[i], 1) : TopAt(add, u[i], -1);
            var after = i == u.Count - 1 ? TopAt(add, u[i], -1) : TopAt(add, u[i], 1);
            // Where the profile jumps at the line, the mullion takes the higher side.
            var step = Math.Abs(before - after) > 1e-6;
            // Without a step each corner of the mullion reads the profile at its own edge, so the
            // top follows the slope across its width.
            var za = step ? Math.Max(before, after) : TopAt(add, Math.Max(u[i] - left, 0), 1);
            var zb = step ? Math.Max(before, after) : TopAt(add, Math.Min(u[i] + right, length), -1);
            var o = new List<Vec2>
            {
                new(u[i] - left, 0), new(u[i] + right, 0),
                new(u[i] + right, Math.Min(zb, height)),
            };
            // The middle point is kept only where the profile bends over the line; on a straight
            // slope it would lie on the edge and add nothing.
            if (!step && i > 0 && i < u.Count - 1 && left > 0 && right > 0)
            {
                // A bend of the profile over the line stays in the outline.
                var y = TopAt(add, u[i], 1);
                if (Math.Abs(y - (za + zb) / 2) > 1e-6)
                    o.Add(new(u[i], Math.Min(y, height)));
            }
            o.Add(new(u[i] - left, Math.Min(za, height)));
            pieces.Add(new CurtainPiece("mullion", $"mullion:{i}", i, i,
                left, right, 0, Math.Min(Math.Max(Math.Max(za, zb),
                    o.Max(q => q.Y)), height), spec.Mullion.Depth, o));
        }
        // One bay between two mullions: its transoms and panels under the profile, and
        // its top panel and top transom along it.
        for (var i = 0; i + 1 < u.Count; i++)
        {
            var left = TopAt(add, u[i], 1);
            var right = TopAt(add, u[i + 1], -1);
            // Transoms must clear the lower end of the bay's sloping top, so the lower of the two
            // heights governs.
            var bot = Math.Min(left, right);
            // The bay's top along it, straight from one end to the other.
            double Along(double x) => left + (right - left) * (x - u[i]) / (u[i + 1] - u[i]);
            var l0 = u[i] + Right(i);
            var l1 = u[i + 1] - Left(i + 1);
            // Row 0, the base, is always kept as the first run, so every bay has a start for its
            // panels.
            var runs = new List<int> { 0 };
            for (var j = 1; j + 1 < v.Count; j++)   // a transom too close under the top is left out
                if (v[j] + Above(j) <= bot - band - 0.05) runs.Add(j);
            foreach (var j in runs)
                if (j != 0 || edge)
                    pieces.Add(new CurtainPiece("transom", $"transom:{i}:{j}", i, i + 1,
                        Right(i), Left(i + 1), v[j] - Below(j), v[j] + Above(j), spec.Transom.Depth));
            // Panels span between kept transoms only, so a dropped transom yields one taller
            // panel.
            for (var k = 0; k + 1 < runs.Count; k++)
                pieces.Add(new CurtainPiece("panel", $"panel:{i}:{runs[k]}", i, i + 1,
                    Right(i), Left(i + 1), v[runs[k]] + Above(runs[k]), v[runs[k + 1]] - Below(runs[k + 1]), spec.PanelThickness));
            // The top panel starts at the top of the last kept transom and runs up to the
            // underside of the top band.
            var bt = v[runs[^1]] + Above(runs[^1]);
            var ya = Along(l0) - band;
            var yb = Along(l1) - band;
            var top = Clip(l0, l1, bt, ya, yb);
            if (top is not null)
                pieces.Add(new CurtainPiece("panel", $"panel:{i}:top", i, i + 1, Right(i), Left(i + 1), top.Min(p => p.Y), top.Max(p => p.Y), spec.PanelThickness, top));
            // The top transom is a sloped four-corner band following the bay's top, drawn only
            // with edge members and a bay of some width.
            if (edge && l1 - l0 > 1e-6)
            {
                var sub = new[] { new Vec2(l0, ya), new Vec2(l1, yb),
                    new Vec2(l1, yb + band), new Vec2(l0, ya + band) };
                pieces.Add(new CurtainPiece("transom", $"transom:{i}:top", i, i + 1,
                    Right(i), Left(i + 1), Math.Min(ya, yb),
                    Math.Max(ya + band, yb + band), spec.Transom.Depth, sub));
            }
        }
        return new CurtainLayout(u, v, pieces);
    }

    /// <summary>The part of the strip from ua to ub that lies over height z and under the
    /// line from ya to yb; null where too little of it is left.</summary>
    static List<Vec2>? Clip(double ua, double ub, double z, double ya, double yb)
    {
        // A strip under 20 mm at its highest, or of no width, gives no piece.
        if (ub - ua < 1e-6 || Math.Max(ya, yb) - z < 0.02) return null;
        // Both ends above the floor: a quadrilateral with a sloped top.
        if (ya >= z && yb >= z) return [new(ua, z), new(ub, z), new(ub, yb), new(ua, ya)];
        // Only one end is above z here, so the line crosses z between ua and ub and ya differs
        // from yb.
        var x = ua + (ub - ua) * (z - ya) / (yb - ya);
        // Left end below z: the triangle is on the right; otherwise on the left.
        if (ya < z) return [new(x, z), new(ub, z), new(ub, yb)];
        return [new(ua, z), new(x, z), new(ua, ya)];
    }

    /// <summary>A piece with an outline, extruded across the wall: the outline's run along
    /// the layout is scaled to the piece's chord, a mullion's stands on its line; the solid
    /// stands over the wall's base like the rest of the geometry.</summary>
    static Solid? Outlined(PathCurve c, CurtainLayout l, CurtainPiece p, double baseZ, double? depth = null, double offset = 0)
    {
        if (p.Outline is not { Count: >= 3 }) return null;
        Vec2 pa, d;
        double chord, span;
        // A mullion's outline is in absolute u around its own line, so it is placed at that line's
        // point and tangent, unscaled.
        if (p.I0 == p.I1)
        {
            var u = l.U[p.I0];
            var pt = c.PointAt(u); var tg = c.TangentAt(u);
            (pa, d, chord, span) = (pt, tg, 1, 1);
        }
        else
        {
            var pb = c.PointAt(l.U[p.I1]);
            pa = c.PointAt(l.U[p.I0]); var q = pb - pa;
            // Outline u is along the curve, but the solid runs along the straight chord; u is
            // scaled by chord over span so the ends meet the grid lines on an arched wall.
            chord = q.Length; span = l.U[p.I1] - l.U[p.I0];
            if (chord < 1e-6 || span < 1e-6) return null;
            q = pb - pa; d = q.Normalized();
        }
        var n = d.Perp;
        var normal = new Vec3(n.X, n.Y, 0) * (depth ?? p.Depth);
        // The outline starts half the depth behind the path, plus offset, so the extrusion by the
        // full depth is centred on it.
        var outer = p.Outline.Select(q => new Vec3(
                pa.X + d.X * ((q.X - l.U[p.I0]) / span * chord) - n.X * (offset + (depth ?? p.Depth) / 2),
                pa.Y + d.Y * ((q.X - l.U[p.I0]) / span * chord) - n.Y * (offset + (depth ?? p.Depth) / 2),
                baseZ + q.Y)).ToList();
        return Prism.Extrude(outer, null, normal, p.Role);
    }

    static double Area(IReadOnlyList<Vec2> poly) => Math.Abs(Polygon2.SignedArea(poly));

    /// <summary>The piece's plan footprint: a mullion across its grid line, any other
    /// piece along its own chord. The drawing and the quantities use it.</summary>
    static Vec2[] Footprint(PathCurve c, CurtainLayout l, CurtainPiece p,
        double? depth = null, double offset = 0)
    {
        Vec2 pa, d;
        double a0, a1;
        // A mullion's footprint reaches A0 back and A1 forward from its line along the tangent;
        // any other piece spans its chord less its end insets.
        if (p.Role == "mullion" && p.I0 == p.I1)
        {
            var s = l.U[p.I0];
            (pa, d) = (c.PointAt(s), c.TangentAt(s));
            (a0, a1) = (-p.A0, p.A1);
        }
        else
        {
            var pe = c.PointAt(l.U[p.I1]); var ps = c.PointAt(l.U[p.I0]);
            (pa, var q) = (ps, pe - ps);
            d = q.Normalized();
            (a0, a1) = (p.A0, q.Length - p.A1);
        }
        var perp = d.Perp * ((depth ?? p.Depth) / 2);
        // The offset moves the footprint across the wall, toward the side opposite Perp.
        pa -= d.Perp * offset;
        return [pa + d * a0 - perp, pa + d * a1 - perp, pa + d * a1 + perp, pa + d * a0 + perp];
    }

    /// <summary>A mullion or transom as the solid of its section's profile: a mullion
    /// extruded up its line, a transom along its chord; null where it has no profile.</summary>
    static Solid? Member(CurtainSpec spec, Entity w, PathCurve c, CurtainLayout l, CurtainPiece p, double baseZ)
    {
        var st = StyleOf(spec, w, p);
        var (section, place) = st;
        IReadOnlyList<MemberOutline> outs =
            p.Role is "mullion" or "transom" ? MemberOutline.Of(section.Profile) : [];
        // A member with a non-default placement but no profile gets a plain rectangle of its
        // section, so the placement still has a shape to move.
        if (outs.Count == 0 && place is { IsDefault: false } && p.Role is "mullion" or "transom")
            outs = [new MemberOutline([new(-section.Width / 2, -section.Depth / 2), new(section.Width / 2, -section.Depth / 2),
                new(section.Width / 2, section.Depth / 2), new(-section.Width / 2, section.Depth / 2)], [])];
        if (outs.Count == 0) return null;
        if (place is not null) outs = place.Apply(outs);
        var parts = new List<Solid>();
        foreach (var o in outs)
        {
            Func<Vec2, Vec3> At;
            Vec3 n;
            if (p.Role == "mullion")
            {
                var mu = l.U[p.I0];
                var pt = c.PointAt(mu); var tg = c.TangentAt(mu);
                // Centres the profile across an end mullion, whose width lies all on one side of
                // its line.
                var mid = (p.A1 - p.A0) / 2;
                At = q => new Vec3(pt.X + tg.X * (mid + q.X) - tg.Perp.X * q.Y,
                    pt.Y + tg.Y * (mid + q.X) - tg.Perp.Y * q.Y,
                    baseZ + p.Z0);
                n = new Vec3(0, 0, p.Z1 - p.Z0);
            }
            else
            {
                var pa = c.PointAt(l.U[p.I0]); var pb = c.PointAt(l.U[p.I1]);
                var run = pb - pa; var d = run.Normalized();
                var start = pa + d * p.A0;
                var zc = baseZ + (p.Z0 + p.Z1) / 2;
                // The profile's x is taken as height about the transom's centre height, y across
                // the wall.
                At = q => new Vec3(start.X - d.Perp.X * q.Y, start.Y - d.Perp.Y * q.Y,
                    zc + q.X);
                // The transom runs the chord less its insets; none is made where nothing is left.
                var span = (pb - pa).Length - p.A0 - p.A1;
                if (span <= 1e-6) return null;
                n = new Vec3(d.X, d.Y, 0) * span;
            }
            var pm = Prism.Extrude(o.Outer.Select(At).ToList(),
                o.Holes.Select(h => h.Select(At).ToList()).ToList(), n, p.Role);
            if (pm is not null) parts.Add(pm);
        }
        return parts.Count > 0 ? Openings.Combine(parts, p.Role) : null;
    }

    /// <summary>Which section and placement a member takes: the member's own style by its
    /// key, else by its kind, over the type's section. `plain` leaves the member without a
    /// profile.</summary>
    internal static (CurtainSection Section, MemberPlace? Place) StyleOf(CurtainSpec spec, Entity w, CurtainPiece p)
    {
        var kind = p.Role == "mullion" ? spec.Mullion : p.Role == "transom" ? spec.Transom : default;
        var styles = w.Attrs[MemberStylesKey] as JsonObject;
        // A key style takes precedence over a kind style; the two are not merged.
        var own = styles is null ? null : (styles[p.Key] ?? styles[p.Role]) as JsonObject;
        // Without an own style the type's section and placement apply unchanged.
        if (own is null) return (kind, kind.Place);
        var section = kind;
        if (own["plain"] is JsonValue pv && pv.TryGetValue<bool>(out var plain) && plain)
            section = new CurtainSection(kind.Width, kind.Depth, null, null);
        else if (own["profile"] is JsonObject prof)
            section = new CurtainSection(Json.Number(prof["width"]) ?? kind.Width,
                Json.Number(prof["depth"]) ?? kind.Depth, prof, null);
        var place = own["place"] is JsonObject pl ? MemberPlace.From(pl, null) : kind.Place;
        return (section, place);
    }

    /// <summary>The height the wall stands on.</summary>
    internal static double Base(IModelView m, Entity w) => Spatial.Base(m, w);

    /// <summary>The wall's geometry over its base: the mullions, transoms and panels of
    /// its layout, a bay with a panel of its own drawn by `Panel`, and the plan items.</summary>
    public static Zensaren.Platform.ElementGeometry Geometry(Entity w, IModelView m)
    {
        // A material by name, as its id in the model.
        string? Resolve(string? name) => name is null ? null : Materials.Find(m, name)?.Id;
        var c = Zensaren.Platform.PathCurve.Of(w);
        var height = w.Num("height", 3);
        if (c.Chord < 0.1) return new([], null, null, ["The curtain wall has no length."]);
        var spec = SpecOf(m, w);
        var profile = ProfileOf(w);
        var baseZ = Base(m, w);
        var flat = Layout(spec, c.Length, height, profile);
        var fitProblem = Fit(spec, flat, c.Length);
        var problems = fitProblem is null ? new List<string>() : [fitProblem];
        var layout = CurtainCells.Built(m, w, spec, flat, c, problems);
        var parts = new List<GeometryPart>();
        var plan = new List<PlanItem>();
        var frameMat = Resolve(spec.FrameMaterial);
        var panelMat = Resolve(spec.PanelKind == "glass" ? spec.GlassMaterial : spec.OpaqueMaterial);
        var frameColor = frameMat is not null ? Zensaren.Platform.Materials.ColorOf(m, frameMat) : spec.FrameColor;
        var panelColor = panelMat is not null ? Zensaren.Platform.Materials.ColorOf(m, panelMat) :
            spec.PanelKind == "glass" ? spec.GlassColor : spec.OpaqueColor;
        foreach (var p in layout.Pieces)
        {
            // Pieces of zero or negative height, such as a bay whose top is below its last
            // transom, are skipped.
            if (p.Z1 - p.Z0 <= 1e-9) continue;
            if (Footprint(c, layout, p) is { } plot)
            {
                // A bay with a panel of its own is drawn by that panel.
                if (p.Role == "panel" && CurtainCells.PanelOf(m, w, CurtainCells.CellKeyOf(p.Key))
                    is ({ } ps, { } shp))
                {
                    var pp = Panel(m, spec, ps, shp.Name, c, layout, p, baseZ,
                        Resolve, frameMat, frameColor);
                    parts.AddRange(pp);
                    if (pp.Count > 0 && p.Z0 <= PlanCut && p.Z1 > PlanCut)
                        plan.Add(new("symbol", true, Footprint(c, layout, p, ps.Kind == "framed" ? ps.FrameDepth : ps.Thickness, ps.Offset)));
                    continue;
                }
                // A member from its profile; else a piece with an outline as that outline;
                // else a box over its footprint.
                var solid = (p.Plain ? null : ((p.Outline is not null && p.Role != "mullion")
                        ? null : Member(spec, w, c, layout, p, baseZ)))
                    ?? Outlined(c, layout, p, baseZ)
                    ?? Prism.ExtrudeFootprint(plot, baseZ + p.Z0, p.Z1 - p.Z0, p.Role);
                if (solid is not null)
                {
                    var name = p.Role switch { "mullion" => "Mullion", "transom" => "Transom",
                        _ => spec.PanelKind == "glass" ? "Glass panel" : "Panel" };
                    parts.Add(new(name, p.Role == "panel" ? panelColor : frameColor, solid,
                        p.Role == "panel" ? panelMat : frameMat, p.Key));
                    // Every mullion is drawn cut in plan whatever its height; panels only when
                    // they span the cut height.
                    if (p.Role == "mullion")
                        plan.Add(new("cut", true, plot));
                    else if (p.Role == "panel" && p.Z0 <= PlanCut && p.Z1 > PlanCut)
                        plan.Add(new("symbol", true, plot));
                }
            }
        }
        // A line along the whole path, so the wall can be picked in plan.
        plan.Add(new("hit", false, c.Line(0, c.Length, 0)));
        return new([.. parts],
            [.. plan],
            [c.Start, c.End, c.PointAt(c.Length / 2)],
            problems.Count > 0 ? problems : null);
    }

    /// <summary>A bay's own panel as geometry parts: nothing without a sheet; a framed
    /// panel in a shaped bay as a frame inset along its outline with the pane inside; a
    /// framed panel in a plain bay large enough as four frame boxes and the pane between;
    /// any other as a single sheet.</summary>
    static List<GeometryPart> Panel(IModelView m, CurtainSpec spec, CurtainPanelSpec ps,
        string name, PathCurve c, CurtainLayout l, CurtainPiece p, double z,
        Func<string?, string?> mat, string? typeFrameMat, string? typeFrameColor)
    {
        var parts = new List<GeometryPart>();
        var sheet = ps.Sheet;
        if (sheet is null) return parts;
        var panelMat = mat(ps.Material ?? (sheet == "glass" ? spec.GlassMaterial : spec.OpaqueMaterial));
        var panelColor = panelMat is not null ? Materials.ColorOf(m, panelMat) :
            sheet == "glass" ? spec.GlassColor : spec.OpaqueColor;
        var pa = c.PointAt(l.U[p.I0]); var pb = c.PointAt(l.U[p.I1]);
        var chord = (pb - pa).Length;
        // span is the panel's far end measured from the bay's start, not a width; the clear width
        // is span - s0.
        var s0 = p.A0; var span = chord - p.A1;
        var fw = ps.FrameWidth;
        var t0 = ps.Offset - ps.FrameDepth / 2; var t1 = ps.Offset + ps.FrameDepth / 2;   // frame band across the wall
        var pt0 = t1 - ps.Inset - ps.Thickness; var pt1 = t1 - ps.Inset;                  // pane inside the band
        var frameMat = ps.FrameMaterial is not null ? mat(ps.FrameMaterial) : typeFrameMat;
        var frameColor = frameMat is not null ? Materials.ColorOf(m, frameMat) : typeFrameColor;
        var d = (pb - pa).Normalized();
        // A point of the bay: x along the chord, y across the wall.
        Vec2 Point(double x, double y) => pa + d * x - d.Perp * y;
        Vec3 At(Vec2 q, double y) => (pa + d * q.X - d.Perp * y).At(z + q.Y);
        IReadOnlyList<Vec3> Loop(List<Vec2> r, double y) => r.Select(q => At(q, y)).ToList();
        Solid? Box(double xa, double xb, double za, double zb, double ya, double yb, string tag) =>
            Prism.ExtrudeFootprint([Point(xa, yb), Point(xb, yb), Point(xb, ya), Point(xa, ya)],
                z + za, zb - za, tag);
        // A shaped bay: its outline scaled to the chord, the frame inset along it.
        if (ps.Kind == "framed" && p.Outline is { Count: >= 3 })
        {
            // A shaped outline is in curve units; it is scaled to the chord so the frame meets the
            // bay's ends on an arched wall.
            var curveSpan = Math.Max(l.U[p.I1] - l.U[p.I0], 1e-9);
            var scaledOutline = p.Outline.Select(q => new Vec2((q.X - l.U[p.I0]) * chord / curveSpan, q.Y)).ToList();
            if (InsetConvex(scaledOutline, fw) is { } inner)
            {
                var normal = new Vec3(d.Perp.X, d.Perp.Y, 0);
                var frame = Prism.Extrude(Loop(scaledOutline, t1), [Loop(inner, t1)], normal * ps.FrameDepth, "frame");
                // The frame's key takes the panel key's suffix, so panel:2:1 gives frame:2:1.
                if (frame is not null) parts.Add(new(name + " frame", frameColor, frame, frameMat, $"frame{p.Key["panel".Length..]}"));
                var glass = Prism.Extrude(Loop(inner, pt1), null, normal * ps.Thickness, "panel");
                if (glass is not null) parts.Add(new(name, panelColor, glass, panelMat, p.Key));
                return parts;
            }
        }
        // A framed panel is boxed only in a plain bay whose width and height each exceed two frame
        // widths plus 20 mm; otherwise one sheet.
        if (ps.Kind != "framed" || p.Outline is not null || !(span - s0 > 2 * fw + 0.02) || !(p.Z1 - p.Z0 > 2 * fw + 0.02))
        {
            // A single sheet: along the bay's outline where it has one, else over its footprint.
            var at = ps.Kind == "framed" ? (pt0 + pt1) / 2 : ps.Offset;
            var single = Outlined(c, l, p, z, ps.Thickness, at)
                ?? Prism.ExtrudeFootprint(Footprint(c, l, p, ps.Thickness, at), z + p.Z0, p.Z1 - p.Z0, "panel");
            if (single is not null) parts.Add(new(name, panelColor, single, panelMat, p.Key));
            return parts;
        }
        // The sides run the full height; top and bottom fit between them, so the corners are not
        // doubled.
        var frames = new[]
        {
            Box(s0, s0 + fw, p.Z0, p.Z1, t0, t1, "frame"),
            Box(span - fw, span, p.Z0, p.Z1, t0, t1, "frame"),
            Box(s0 + fw, span - fw, p.Z0, p.Z0 + fw, t0, t1, "frame"),
            Box(s0 + fw, span - fw, p.Z1 - fw, p.Z1, t0, t1, "frame"),
        }.OfType<Solid>().ToList();
        if (frames.Count > 0) parts.Add(new(name + " frame", frameColor, Openings.Combine(frames, "frame"), frameMat, $"frame{p.Key["panel".Length..]}"));
        var pane = Box(s0 + fw, span - fw, p.Z0 + fw, p.Z1 - fw, pt0, pt1, "panel");
        if (pane is not null) parts.Add(new(name, panelColor, pane, panelMat, p.Key));
        return parts;
    }

    /// <summary>A convex outline pulled in by a width, for a frame. Works for convex
    /// outlines (a rectangle or a triangle); null for any other or where too little is left.</summary>
    internal static List<Vec2>? InsetConvex(IReadOnlyList<Vec2> poly, double by)
    {
        var ring = new List<Vec2>();
        foreach (var p in poly)
            if (ring.Count == 0 || (p - ring[^1]).Length > 1e-6) ring.Add(p);
        if (ring.Count > 2 && (ring[0] - ring[^1]).Length <= 1e-6) ring.RemoveAt(ring.Count - 1);
        if (ring.Count < 3) return null;
        // Turning the ring counter-clockwise lets a negative offset pull it inward.
        if (Polygon2.SignedArea(ring) < 0) ring.Reverse();
        var n = ring.Count;
        var res = Polygon2.Offset(ring, [-by]).ToList();
        if (Polygon2.SignedArea(res) < 1e-4) return null;
        // An edge that reverses direction after the offset means the inset overran the shape; null
        // then.
        for (var i = 0; i < n; i++)
            if (Vec2.Dot(res[(i + 1) % n] - res[i], ring[(i + 1) % n] - ring[i]) < -1e-9)
                return null;
        return res;
    }

    /// <summary>The volume the wall cuts with: a band 350 mm either side of its path,
    /// the wall's height over its base.</summary>
    public static Solid? Envelope(Entity w, IModelView m)
    {
        var c = PathCurve.Of(w);
        if (c.Chord < 0.1) return null;
        // 350 mm each side gives a 700 mm band, independent of the member depths.
        return Prism.ExtrudeFootprint(c.Band(_ => 0, _ => c.Length, -0.35, 0.35),
            Base(m, w), w.Num("height", 3), "curtain");
    }

    /// <summary>A curtain wall's quantity sets: its length, height and side area, and the
    /// count and length of its mullions and transoms and the count and area of its panels.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity w, ElementGeometry g, IModelView m)
    {
        if (g == null || g.Parts.Count == 0) yield break;
        var c = Zensaren.Platform.PathCurve.Of(w);
        var height = w.Num("height", 3);
        var spec = SpecOf(m, w);
        var profile = ProfileOf(w);
        var layout = CurtainCells.Built(m, w, spec, Layout(spec, c.Length, height, profile), c, null);
        // The chord a piece spans, and its clear run between the members at its ends.
        double Chord(CurtainPiece p) => (c.PointAt(layout.U[p.I1]) - c.PointAt(layout.U[p.I0])).Length;
        double Clear(CurtainPiece p) => Chord(p) - p.A0 - p.A1;
        // An outlined piece's area is scaled along by chord over curve span, as its solid is.
        double Face(CurtainPiece p) => p.Outline is { } o
            ? Area(o) * Chord(p) / Math.Max(layout.U[p.I1] - layout.U[p.I0], 1e-9)
            : Clear(p) * (p.Z1 - p.Z0);
        double Run(CurtainPiece p)
        {
            // A four-corner outline is the sloped top transom; its run is the length of its sloped
            // bottom edge.
            if (p.Outline is not { Count: 4 } o) return Clear(p);
            var along = (o[1].X - o[0].X) * Chord(p) / Math.Max(layout.U[p.I1] - layout.U[p.I0], 1e-9);
            return new Vec2(along, o[1].Y - o[0].Y).Length;
        }
        var side = c.Length * height;
        if (profile is not null)
        {
            height = Math.Max(height, profile.Max(p => p.Z));
            // With a profile, the side area is the trapezoid sum under it along the curve; profile
            // points reach both ends, so it covers the whole length.
            side = Enumerable.Range(0, profile.Count - 1).Sum(i =>
                (profile[i + 1].U - profile[i].U) * (profile[i].Z + profile[i + 1].Z) / 2);
        }
        yield return new("Qto_CurtainWallQuantities", [
            new("Length", c.Length, "LENGTH"), new("Height", height, "LENGTH"),
            new("GrossSideArea", side, "AREA", "Gross side area")]);
        // Bays whose own panel is of kind empty are left out of the count and the area.
        var panels = layout.Pieces.Where(p => p.Role == "panel" &&
                CurtainCells.PanelOf(m, w, CurtainCells.CellKeyOf(p.Key)).Item1?.Kind != "empty")
            .ToList();
        yield return new("Zensaren_CurtainWallParts", [
            new("Mullions", layout.Pieces.Count(p => p.Role == "mullion"), "COUNT"),
            new("MullionLength", layout.Pieces.Where(p => p.Role == "mullion")
                .Sum(p => p.Z1 - p.Z0), "LENGTH", "Mullion length"),
            new("TransomLength", layout.Pieces.Where(p => p.Role == "transom")
                .Sum(Run), "LENGTH", "Transom length"),
            new("Panels", panels.Count, "COUNT"),
            new(spec.PanelKind == "glass" ? "GlassArea" : "PanelArea",
                panels.Sum(Face),
                "AREA", spec.PanelKind == "glass" ? "Glass area" : "Panel area")]);
    }
}

/// <summary>A piece of a curtain wall's layout: its role and key, the grid lines it spans,
/// its insets from them, its heights, its depth, and an outline where it is not a box.</summary>
public sealed record CurtainPiece(string Role, string Key, int I0, int I1, double A0, double A1,
    double Z0, double Z1, double Depth, IReadOnlyList<Vec2>? Outline = null, bool Plain = false);
/// <summary>A curtain wall's layout: the grid lines along and up, and the pieces.</summary>
public sealed record CurtainLayout(IReadOnlyList<double> U, IReadOnlyList<double> V, IReadOnlyList<CurtainPiece> Pieces);
