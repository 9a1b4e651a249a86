using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Zensaren.Architecture;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonArray = System.Text.Json.Nodes.JsonArray;
using JsonNode = System.Text.Json.Nodes.JsonNode;

namespace Zensaren.Mep.Fans;

/// <summary>Exhaust fans: a wall, window, ceiling or inline fan and its type, placed on a storey, with a duct to an outlet through a wall or the roof - one instance is one fan.</summary>
public static class ExhaustFans {
    public const string Class = "ZensarenExhaustFan";
    public const string TypeClass = "ZensarenExhaustFanType";
    public const string Article = "LAP-FAN";

    private static IReadOnlyList<IReadOnlyDictionary<string, string[]>> When(string key, params string[] values)
        => FieldDescriptor.When(key, values);

    public static void Register(IModuleRegistry r) {
        r.Class(new ClassDescriptor(Class, "Exhaust fan", new[] {
            new FieldDescriptor("mounting", "Mounting", "text", ReadOnly: true),
            new FieldDescriptor("height", "Height above the floor", "length", 0, 20),
            new FieldDescriptor("rotation", "Rotation (°)", "number"),
            new FieldDescriptor("outlet", "Outlet", "choice", Choices: new[] { "wall", "roof" }, ShowIf: When("ductId", "!")),
            new FieldDescriptor("outletRise", "Outlet above the duct", "length", 0.2, 6, ShowIf: When("outlet", "roof")),
        }, Color: "#9fb3c8", Kind: "element"));
        r.Class(new ClassDescriptor(TypeClass, "Exhaust fan type", Array.Empty<FieldDescriptor>(),
            Color: "#9fb3c8", Kind: "type"));
        r.Geometry(Class, (e, m, _) => Geometry(e, m));
        IfcSchema.Subtype(Class, "IfcFan");
        r.Quantities(Class, (_, _, _) => new[] { new QuantitySet("Zensaren_FanQuantities",
            new[] { new Quantity("Count", 1, "COUNT", "Count") }) });

        // Lookups for the pane.
        r.Catalog("fanKinds", FanKinds.Catalog());
        r.Catalog("fanParams", FanKinds.ParamsCatalog());
        r.Catalog("fanPresets", new JsonArray(FanPresets.All.Select(p => p.ToJson()).ToArray()));

        // A fan stands in plan as its symbol.
        Generator.SymbolicInPlan.Add(Class);

        // One object serves both placement and update; openings, the schedule and the room check have their own.
        var place = new FanPlacement();
        r.Service<IElementPlacement>(place);
        r.Service<IElementUpdate>(place);
        r.Service<IProvisionOpenings>(new FanProvisions());
        r.Service<IScheduleSource>(new FanSchedule());
        r.Service<IScheduleSource>(new FanRoomCheck());

        // A fan type. Only the kind is fixed - the dimensions are stored with it: several dozen identical fans may be ordered from
        // one article, but a 100 mm spigot and a 315 mm one are not interchangeable.
        r.Command("createFanType", "New exhaust fan type", (ctx, a) => {
            // A preset wins over a kind when both are given.
            if ((string?)a["preset"] is { } chosen) {
                var preset = FanPresets.Find(chosen) ?? throw new CommandException($"There is no built-in fan type „{chosen}”.");
                return new JsonObject { ["id"] = CreateType(ctx, FanKinds.Find(preset.Kind), (string?)a["name"] ?? preset.Name, preset.Spec).Id };
            }
            var kind = FanKinds.Find((string?)a["kind"]) ?? throw new CommandException(
                $"An exhaust fan is one of {string.Join(", ", FanKinds.All.Select(k => k.Key))}.");
            return new JsonObject {
                ["id"] = CreateType(ctx, kind, (string?)a["name"], a["spec"] as JsonObject).Id,
            };
        });
        r.Command("updateFanType", "Change exhaust fan type", (ctx, a) => {
            var type = RequireType(ctx.Model, (string?)a["id"]);
            // A type with no stored spec starts from the first kind's defaults.
            var spec = ((type.Attrs["spec"] as JsonObject)?.DeepClone() as JsonObject) ?? FanKinds.NewSpec(FanKinds.All[0], null);
            // The kind comes from the stored spec, so Merge keeps it fixed even when the given
            // spec names another.
            var kind = new FanSpec(spec).Kind;
            if (a["spec"] is JsonObject given) FanKinds.Merge(spec, given, kind);
            EnsureMaterials(ctx);
            var attrs = type.CloneAttrs();
            attrs["spec"] = spec;
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } trimmed ? trimmed : type.Name;
            // The type is replaced before its fans, and their names are compared with the type's
            // old name, which is kept in type.Name.
            ctx.Replace(type.With(name, attrs));
            // The fans take the values: mounting is the one that drives their geometry, so it must never lag the type. The fans
            // that went by the type's name follow the new one.
            var mounting = new FanSpec(spec).Mounting;
            foreach (var f in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Where(x => x.Class == Class).ToList()) {
                var fa = f.CloneAttrs();
                fa["mounting"] = mounting;
                ctx.Replace(f.With(f.Name == type.Name ? name : f.Name, fa));
            }
            return null;
        });
        // Copying a type: the dimensions come along; the name is the one given, or the source's with " copy".
        r.Command("duplicateFanType", "Duplicate exhaust fan type", (ctx, a) => {
            var src = RequireType(ctx.Model, (string?)a["id"]);
            // A given name is used as it is, not made unique; only the generated copy name is.
            var name = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : Unique(ctx.Model, src.Name + " copy");
            // The attributes are cloned, so the copy's spec and articles are edited apart from the
            // source's.
            var copy = new Entity(ctx.NewId(), TypeClass, name, src.CloneAttrs(), src.PredefinedType);
            ctx.Add(copy);
            return new JsonObject { ["id"] = copy.Id };
        });

        r.Command("placeFan", "Exhaust fan", (ctx, a) => {
            var m = ctx.Model;
            var storey = Spatial.Require(m, (string?)a["storeyId"]
                ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
            var type = TypeFor(ctx, (string?)a["typeId"], (string?)a["kind"], (string?)a["preset"]);
            var spec = new FanSpec(type.Attrs["spec"] as JsonObject);
            var at = Args.Point(a, "x", "y");
            double rotation = Json.Number(a["rotation"]) ?? 0;
            string? wallId = null;
            // A wall or window fan goes into a wall: the click must be close enough to a wall's face, and the fan takes that
            // face's point and sense.
            if (spec.Upright) {
                // A grab reach: a click up to 0.6 m off a face still finds it.
                if (FaceNear(ctx.Model, storey.Id, at, 0.6) is not (var p, var s, var host)) {
                    throw new CommandException("A wall or window fan goes on a wall: click near a wall's face.");
                }
                (wallId, rotation, at) = (host.Wall.Id, s, p);
            }
            var height = Json.Number(a["height"])
                ?? DefaultHeight(ctx.Model, storey, spec, at);
            var id = Add(ctx, storey, type, at, rotation, height);
            return new JsonObject { ["id"] = id, ["wallId"] = wallId };
        });
        r.Command("setFanType", "Change type", (ctx, a) => {
            var type = RequireType(ctx.Model, (string?)a["typeId"]);
            var spec = new FanSpec(type.Attrs["spec"] as JsonObject);
            foreach (var id in Args.Ids(a)) {
                var fan = ctx.Model.Get(id) is { } e && e.Class == Class ? e : throw new CommandException("Only an exhaust fan takes a fan type.");
                // Changing between an upright and a lying type is refused, because the two are
                // placed differently: one on a wall face, the other free on the storey.
                if (SpecOf(ctx.Model, fan).Upright != spec.Upright)
                    throw new CommandException("A wall fan takes a wall or window type, a ceiling or inline fan a ceiling or inline type.");
                // Read before the new type is related, so it compares with the old type's name.
                bool followName = fan.Name == TypeOf(ctx.Model, fan)?.Name;
                // The fan takes the type's mounting and kind.
                ctx.Relate("IfcRelDefinesByType", type.Id, fan.Id);
                var attrs = fan.CloneAttrs();
                attrs["mounting"] = spec.Mounting;
                attrs["objectType"] = spec.Kind.Label;
                ctx.Replace(fan.With(followName ? type.Name : fan.Name, attrs, spec.Kind.Predefined));
            }
            return null;
        });
        // A ceiling or inline fan's duct runs from its spigot along the ceiling to the outlet, which leaves through a wall or up
        // through the roof.
        r.Command("fanDuct", "Duct to outlet", (ctx, a) => {
            var fan = ctx.Model.Get((string?)a["id"] ?? "") is { } picked && picked.Class == Class
                ? picked : throw new CommandException("Pick an exhaust fan.");
            // A wall or window fan blows straight out through its wall - there is nothing to route.
            var spec = SpecOf(ctx.Model, fan);
            if (spec.Upright)
                throw new CommandException("A wall or window fan blows straight out through its wall; a duct starts from a ceiling or an inline fan.");
            var storey = Spatial.StoreyOf(ctx.Model, fan.Id)
                ?? throw new CommandException("The fan stands on no storey.");
            var b = Spigot(ctx.Model, fan, spec);
            var (spigot, dir, level) = (b.Start, b.Direction, b.Heights);
            var target = Args.Point(a, "x", "y");
            // A duct from the spigot: to a point a little away on the fan's own axis, then across to the outlet. A stale run is
            // removed so each fan carries one.
            if ((target - spigot.Xy).Length < 0.1) throw new CommandException("The outlet is too close to the fan.");
            // The size is used only when the system is first made; later fans of any diameter join
            // the one found.
            var system = ExtractSystem(ctx, spec.Diameter);
            // The previous duct is removed only when it still exists; a dangling id is simply
            // overwritten below.
            if (fan.Str("ductId") is { } old && ctx.Model.Get(old) is { } previous)
                ctx.Remove(previous.Id);
            var cap = spigot.Xy + dir * 0.2;
            // The cross product of the axis and the unit direction to the outlet is the sine of
            // the angle between them; under 0.02 (about 1.1°) with a positive dot product, the
            // outlet counts as straight ahead.
            var bend = Vec2.Cross(dir, (target - spigot.Xy).Normalized());
            // Straight when the outlet lies ahead on the fan's own line; otherwise one bend at the point on the axis.
            var points = Math.Abs(bend) < 0.02 && Vec2.Dot(dir, target - spigot.Xy) > 0
                ? new[] { spigot.Xy, target }
                : new[] { spigot.Xy, cap, target };
            var duct = Runs.Draw(ctx, system, storey.Id, new JsonObject {
                ["points"] = new JsonArray(points.Select(q => (JsonNode)new JsonArray { Math.Round(q.X, 5), Math.Round(q.Y, 5) }).ToArray()),
                ["levels"] = new JsonArray(points.Select(_ => (JsonNode)Math.Round(level, 4)).ToArray()),
                ["size"] = spec.Diameter, ["plane"] = "ceiling", ["name"] = $"{fan.Name} duct",
            });
            var attrs = fan.CloneAttrs();
            attrs["ductId"] = duct.Id;
            // Any value other than "roof" becomes a wall outlet.
            attrs["outlet"] = (string?)a["outlet"] == "roof" ? "roof" : "wall";
            // A rise below 200 mm is ignored.
            if (Json.Number(a["outletRise"]) is { } rise && rise >= 0.2) attrs["outletRise"] = rise;
            ctx.Replace(fan.With(attrs: attrs));
            return new JsonObject { ["ductId"] = duct.Id, ["systemId"] = system.Id };
        });

        // The preview builds the geometry as it would be, and nothing is touched.
        r.Query("fanPreview", (q, a) => {
            var spec = (string?)a["preset"] is { } key && FanPresets.Find(key) is { } preset
                ? FanKinds.NewSpec(FanKinds.Find(preset.Kind), preset.Spec)
                : FanKinds.NewSpec(FanKinds.Find((string?)a["kind"]) ?? throw new CommandException("Which kind?"), null);
            if (a["spec"] is JsonObject given) {
                // The kind is stripped from the given spec so the preview cannot change the
                // preset's or kind's kind.
                var g = (JsonObject)given.DeepClone(); g.Remove("kind"); FanKinds.Merge(spec, g, new FanSpec(spec).Kind);
            }
            var fan = new FanSpec(spec);
            var b = new LocalBuilder(new Vec2(0, 0), 0, 0, false);
            // The preview is built at height 0 with a nominal 150 mm wall.
            Build(b, fan, 0, 0.15, null);
            return Preview(q.Model, b, fan);
        });
    }

    /// <summary>The type an exhaust fan is of.</summary>
    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e, TypeClass);
    /// <summary>The specification a fan draws and schedules from - its type's, or an empty one over the kind's defaults.</summary>
    public static FanSpec SpecOf(IModelView m, Entity e) => new(TypeOf(m, e)?.Attrs["spec"] as JsonObject);

    private static Entity RequireType(IModelView m, string? id)
        => m.Get(id ?? "") is { } e && e.Class == TypeClass ? e : throw new CommandException("There is no such exhaust fan type.");
    /// <summary>A name no other exhaust fan type has, compared without regard to case.</summary>
    private static string Unique(IModelView m, string name) => Names.Free(m.OfClass(TypeClass).Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase).Contains, name);

    /// <summary>Millimetres without a trailing ".0".</summary>
    private static string Mm(double v) => Numbers.Mm(v);

    /// <summary>A name from the kind and the size - "Wall fan Ø150, 200 m³/h".</summary>
    private static string DefaultName(FanSpec s)
        => $"{s.Kind.Label} Ø{Mm(s.Diameter)}, {s.Airflow.ToString("0.#", CultureInfo.InvariantCulture)} m³/h";

    /// <summary>
    /// The few materials a fan needs, with the colours they start from - and made only when missing, so a catalogue that defines
    /// one keeps its own rather than having it overwritten.
    /// </summary>
    private static void EnsureMaterials(IEdit edit) {
        foreach (var (name, color) in FanKinds.FinishMaterials.Values.Append(FanKinds.Housing).Append(FanKinds.Light).Append(FanKinds.Panel)) {
            if (Materials.Find(edit.Model, name) == null) Materials.Ensure(edit, name, color);
        }
    }

    /// <summary>
    /// A fan type - only the kind is fixed by the hole it goes into. The diameter and airflow are stored with it: several dozen
    /// identical fans may be ordered from one article, but a 100 mm spigot and a 315 mm one are not interchangeable. The grille's
    /// finish is the type's, for the same reason.
    /// </summary>
    public static Entity CreateType(IEdit edit, FanKind kind, string? name, JsonObject? given) {
        // The given spec is cloned so removing its kind leaves the caller's object untouched.
        var copy = given?.DeepClone() as JsonObject;
        copy?.Remove("kind");
        var s = FanKinds.NewSpec(kind, copy);
        EnsureMaterials(edit);
        var spec = new FanSpec(s);
        // A blank name gets a name from the size, and either is made unique, so two types never
        // share a name that differs only by case.
        var type = new Entity(edit.NewId(), TypeClass, Unique(edit.Model, string.IsNullOrWhiteSpace(name) ? DefaultName(spec) : name.Trim()), new JsonObject {
            ["spec"] = s, ["articles"] = new JsonArray(new JsonObject { ["code"] = Article, ["basis"] = "count" }),
        }, kind.Predefined);
        edit.Add(type);
        return type;
    }

    /// <summary>The type a command names, or one made where it did not.</summary>
    public static Entity TypeFor(IEdit edit, string? typeId, string? kind, string? preset = null) {
        if (typeId != null) return RequireType(edit.Model, typeId);
        // A built-in: reused by its name where it was made before.
        if (preset != null) {
            var p = FanPresets.Find(preset) ?? throw new CommandException($"There is no built-in fan type „{preset}”.");
            // A preset is matched by exact name, so a renamed or case-changed type of it is not
            // found and a new one is made.
            return edit.Model.OfClass(TypeClass).FirstOrDefault(t => t.Name == p.Name) ?? CreateType(edit, FanKinds.Find(p.Kind), p.Name, p.Spec);
        }
        // With neither a type, preset nor kind, a wall fan is the default.
        var bare = FanKinds.Find(kind ?? "wallAxial") ?? throw new CommandException(
            $"An exhaust fan is one of {string.Join(", ", FanKinds.All.Select(k => k.Key))}.");
        // Without a preset the first type of the same kind is reused, whatever its size.
        return edit.Model.OfClass(TypeClass).FirstOrDefault(t =>
                new FanSpec(t.Attrs["spec"] as JsonObject).Kind.Key == bare.Key)
            ?? CreateType(edit, bare, null, null);
    }

    /// <summary>
    /// The mounting height to stand a fan at: a wall fan at 2.1 m, a window fan lower at 1.9 m; a ceiling fan at the ceiling
    /// of the room it stands in (at most 2.7 m), an inline fan 0.25 m above that.
    /// </summary>
    private static double DefaultHeight(IModelView m, Entity storey, FanSpec s, Vec2 p) {
        if (s.Mounting == "wall") return 2.1;
        if (s.Mounting == "window") return 1.9;
        // Only the first space on the same storey that holds the point is used.
        var space = m.OfClass("IfcSpace").Where(x => Spatial.StoreyOf(m, x.Id)?.Id == storey.Id).FirstOrDefault(x => Rooms.Stored(x)?.Holds(p) == true);
        var ceiling = space != null
            ? Rooms.HeightOf(space, m)
            : storey.NumOrNull("height") is { } h && h > 0 ? h - 0.3 : 2.5;
        // Capped at 2.7 m, so an inline fan stands at most at 2.95 m.
        ceiling = Math.Min(ceiling, 2.7);
        return s.Inline ? ceiling + 0.25 : ceiling;
    }

    /// <summary>Stand a fan on a storey, contained in it and related to its type.</summary>
    public static string Add(IEdit edit, Entity storey, Entity type, Vec2 at, double rotation, double height) {
        var spec = new FanSpec(type.Attrs["spec"] as JsonObject);
        var attrs = new JsonObject {
            ["at"] = new JsonArray { Math.Round(at.X, 5), Math.Round(at.Y, 5) },
            ["rotation"] = Math.Round((rotation % 360 + 360) % 360, 4),
            ["height"] = Math.Round(height, 4),
            // Kept on the fan itself, so fans can be grouped by mounting and kind without reading their type.
            ["mounting"] = spec.Mounting,
            ["objectType"] = spec.Kind.Label,
            ["exportAs"] = "IfcFan",
        };
        var fan = new Entity(edit.NewId(), Class, type.Name, attrs, spec.Kind.Predefined);
        edit.Add(fan);
        // Contained and typed right after adding, so SpecOf and StoreyOf read it at once.
        Spatial.Contain(edit, storey.Id, fan.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, fan.Id);
        return fan.Id;
    }

    /// <summary>
    /// The system a fan extract runs in - made on the first that wants one and reused after, so the ducts of several fans form
    /// one system rather than one each.
    /// </summary>
    private static Entity ExtractSystem(ICommandContext ctx, double size) {
        // The system is recognised by its service and the "fans" flag together, so an extract
        // system made for anything else is never reused.
        var existing = Systems.All(ctx.Model).FirstOrDefault(s => Systems.Service(s) == "extractAir" && s.Bool("fans"));
        if (existing != null) return existing;
        var system = Systems.Create(ctx, "extractAir", "Bathroom extract",
            new JsonObject { ["size"] = size, ["plane"] = "ceiling" });
        var attrs = system.CloneAttrs();
        attrs["fans"] = true;
        // The system's ducts cut the holes they need through what they pass.
        attrs["cutHosts"] = true;
        var made = system.With(attrs: attrs);
        ctx.Replace(made);
        return made;
    }

    /// <summary>
    /// The straight walls on a storey, with the faces their layers show.
    /// </summary>
    private static IEnumerable<WallFaces> WallsOn(IModelView m, string? storeyId) {
        foreach (var wall in m.OfClass("IfcWall")) {
            if (Spatial.StoreyOf(m, wall.Id)?.Id != storeyId) continue;
            // A curved wall's faces are a curve, not a line: the projection below would be against the wrong chord. Left out rather
            // than wrong.
            if (PathCurve.Of(wall).IsArc) continue;
            var a = Walls.Start(wall); var b = Walls.End(wall);
            var len = (b - a).Length;
            // Walls shorter than 50 mm are dropped before the division below, which keeps the unit
            // axis finite.
            if (len < 0.05) continue;
            var bands = Walls.Section(m, wall);
            if (bands.Count == 0) continue;
            // Lo and Hi are offsets along N from the axis line, the outermost extents of the
            // wall's layers; its thickness is Hi - Lo.
            var u = (b - a) * (1 / len);
            double at = wall.Num("baseOffset");
            yield return new WallFaces(wall, a, u, u.Perp, len,
                bands.Min(x => x.From), bands.Max(x => x.To), at, at + Walls.HeightOf(m, wall));
        }
    }

    /// <summary>A wall or window fan's grip: the nearest wall face to a click, with the point on it and the fan's rotation there.</summary>
    public static (Vec2 At, double Rotation, WallFaces Wall)? FaceNear(IModelView m, string? storeyId, Vec2 p, double reach) {
        (Vec2 At, double Rotation, WallFaces Wall, double Off)? best = null;
        foreach (var w in WallsOn(m, storeyId)) {
            double t = Vec2.Dot(p - w.A, w.U);
            // A click within 50 mm of either end of the wall is skipped, so a fan never sits on a
            // wall's end or corner.
            if (t < 0.05 || t > w.Length - 0.05) continue;
            double off = Vec2.Dot(p - w.A, w.N), face;
            Vec2 seen;
            // The face nearer the click wins: a click past the wall's mid-depth takes the Hi face
            // and blows along -N, otherwise the Lo face and blows along +N, so the fan always
            // blows into the wall.
            if (off >= (w.Lo + w.Hi) / 2) { face = w.Hi; seen = w.N; }                // the face on N's side, blowing back through the wall
            else { face = w.Lo; seen = -w.N; }                                         // the other one, blowing through toward N
            double dist = Math.Abs(off - face);
            // Ties keep the first wall found, since only a strictly smaller distance replaces the
            // best.
            if (dist > reach || (best != null && dist >= best.Value.Off)) continue;
            var at = w.A + w.U * t + w.N * face;
            // The rotation is chosen so that HostOf's blow vector (-sin, cos) equals the sense: a
            // sense of (0, -1) gives atan2(0, 1) = 0 and then... no, atan2(0, 1) = 0 yields (0,
            // 1); the pairing of Atan2(X, -Y) with (-sin, cos) turns sense (1, 0) into 90°,
            // blowing (-1, 0). The sign convention must stay matched to HostOf, or no placed fan
            // will find its wall.
            best = (at, Math.Atan2(seen.X, -seen.Y) * 180 / Math.PI, w, dist);
        }
        return best is { } h ? (h.At, h.Rotation, h.Wall) : null;
    }

    /// <summary>The wall a wall or window fan stands in, judged from where it stands and the way it blows.</summary>
    public static WallFaces? HostOf(IModelView m, Entity fan) {
        // A fan without a readable point has no host and no geometry.
        if (Args.TryPoint(fan.Attrs["at"]) is not { } at) return null;
        double rotation = fan.Num("rotation") * Math.PI / 180;
        // The way the fan blows: -sin, cos - along the plan's +Y at a rotation of zero.
        var blow = new Vec2(-Math.Sin(rotation), Math.Cos(rotation));
        foreach (var w in WallsOn(m, Spatial.StoreyOf(m, fan.Id)?.Id)) {
            double t = Vec2.Dot(at - w.A, w.U);
            // Unlike FaceNear, the ends are not trimmed here, so a fan placed near an end is still
            // found.
            if (t < 0 || t > w.Length) continue;
            double off = Vec2.Dot(at - w.A, w.N), sense = Vec2.Dot(blow, w.N);
            // The 20 mm tolerance and the 0.99 sense cut mean a fan moved off its face or turned
            // by more than about 8° no longer finds its host and falls back to the nominal tube
            // depth.
            if (Math.Abs(off - w.Lo) < 0.02 && sense > 0.99) return w;      // on the Lo face, blowing toward N
            if (Math.Abs(off - w.Hi) < 0.02 && sense < -0.99) return w;     // on the Hi face, blowing against N
        }
        return null;
    }

    /// <summary>The spigot a fan blows from: its centre in the world, the way it leaves in plan, and its height above the storey.</summary>
    public static (Vec3 Start, Vec2 Direction, double Heights) Spigot(IModelView m, Entity fan, FanSpec s) {
        // The same placement as Geometry, so the spigot here matches the drawn one.
        var place = new LocalBuilder(Args.PointOf(fan.Attrs["at"]), Spatial.Elevation(m, fan), fan.Num("rotation"), false);
        var hole = SpigotLocal(s, fan.Num("height"));
        var start = place.W(hole.X, 0, hole.Z);
        // The spigot leaves along the fan's local +X, turned into plan by the fan's rotation.
        var direction = (place.Q(1, 0) - place.Q(0, 0)).Normalized();
        return (start, direction, hole.Z);
    }

    /// <summary>The spigot's end and height in the fan's own axes - for the geometry below, which must read the same hole the duct does.</summary>
    private static (double X, double Z) SpigotLocal(FanSpec s, double height) {
        double d = s.Diameter;
        // For an inline fan the duct joins 50 mm beyond the body's end: a 0.3 m body gives X =
        // 0.2. For a ceiling fan it joins 80 mm beyond the housing, at its mid-height 90 mm above
        // the grille: a 0.3 m face and 150 mm duct give housing max(0.18, 0.23) = 0.23 and X =
        // 0.195.
        return s.Inline ? (s.Num("bodyLength", 0.3) / 2 + 0.05, height)
            : (Math.Max(s.FaceSize.Item1 * 0.6, d + 0.08) / 2 + 0.08, height + 0.09);
    }

    /// <summary>
    /// A fan's parts by role, and its plan marks: an upright fan is built in its wall's section, ceiling and inline fans
    /// standing.
    /// </summary>
    public static ElementGeometry? Geometry(Entity e, IModelView m) {
        if (Args.TryPoint(e.Attrs["at"]) is not { } at) return null;
        var s = SpecOf(m, e);
        double elevation = Spatial.Elevation(m, e);
        var b = new LocalBuilder(at, elevation, e.Num("rotation"), false);
        // The wall an upright fan stands in; its thickness is how deep the tube runs.
        var host = s.Upright ? HostOf(m, e) : null;
        // With no host found the wall depth is 0, which Build treats as no wall.
        double wall = host is { } h ? h.Hi - h.Lo : 0;
        // A ceiling or inline fan with a drawn duct gets an outlet at the duct's end - through a wall, or a cap on the roof.
        Run? run = null;
        if (!s.Upright && e.Str("ductId") is { } id && m.Get(id) is { } duct && Runs.IsRun(duct)) {
            var line = Runs.Centreline(m, duct, Runs.SettingOf(m, duct), out _);
            // A run needs at least two centreline points, since the outlet's heading is taken from
            // the last two.
            if (line.Count >= 2) run = new Run(line, e.Str("outlet") ?? "wall", (e.NumOrNull("outletRise") ?? 1.0));
        }
        Build(b, s, e.Num("height"), wall, run);
        var parts = new List<GeometryPart>();
        foreach (var (role, (material, fallback)) in Roles(s)) {
            // Roles with nothing built are skipped, so the part list holds only what the fan has.
            if (!b.Solids.TryGetValue(role, out var pool) || pool.Count == 0) continue;
            var mat = Materials.Find(m, material);
            // The part's name is the role with its first letter capitalised: "grille" gives
            // "Grille".
            parts.Add(new GeometryPart($"{char.ToUpperInvariant(role[0])}{role[1..]}",
                mat?.Str("color") ?? fallback, LocalBuilder.Combine(pool, "fan"), Material: mat?.Id, Key: $"fan:{role}"));
        }
        return new ElementGeometry(parts, b.Plan, new[] { at });
    }

    private static IEnumerable<(string Role, (string Material, string Color) As)> Roles(FanSpec s) => new (string, (string, string))[] {
        ("grille", FanKinds.FinishMaterials.GetValueOrDefault(s.Finish, FanKinds.FinishMaterials["white"])),
        ("housing", FanKinds.Housing),
        ("light", FanKinds.Light),
        ("panel", FanKinds.Panel),
        ("outlet", FanKinds.Housing),
    };

    /// <summary>
    /// A single fan's own casing, built in the fan's own local axes. A ceiling or inline fan's run to its outlet is handed in as
    /// <paramref name="duct"/>: the outlet is built at its end (see <see cref="Outlet"/>).
    /// </summary>
    private static void Build(LocalBuilder b, FanSpec s, double h, double wall, Run? duct = null) {
        double d = s.Diameter, r = d / 2;
        var size = s.FaceSize;
        double w = size.Item1, ht = size.Item2;
        if (s.Upright) {
            bool window = s.Mounting == "window";
            double stand = window ? 0.03 : 0.02;
            if (s.Kind.Key == "louvrePanel") LouvrePanel(b, s, h, w, ht, stand);
            else Face(b, s, (0, h), w, stand);
            // The tube runs through the wall's thickness; with no wall found, through a nominal depth.
            double depth = wall > 0.01 ? wall : window ? 0.06 : 0.1;
            // A louvre panel's fan sits in the upper right quarter, matching where LouvrePanel
            // places its face.
            var wc = s.Kind.Key == "louvrePanel" ? (w / 4, h + ht / 2 - w / 4 - 0.02) : (0.0, h);
            b.CylinderY("housing", wc.Item1, wc.Item2, r, 0, depth, 16);
            // A narrower core inside the tube.
            b.CylinderY("housing", wc.Item1, wc.Item2, r * 0.35, -stand - 0.012, 0.04, 12);
            // A backdraught shutter near the outer end of the tube.
            if (s.Backdraft) b.CylinderY("housing", wc.Item1, wc.Item2, r - 0.004, depth - 0.012, depth - 0.006, 16);
            // The outer cover and its three bars are drawn only in a real wall and never on a
            // window.
            if (wall > 0.01 && !window) b.Box("housing", wc.Item1 - r - 0.03, wc.Item1 + r + 0.03, depth, depth + 0.015, wc.Item2 - r - 0.03, wc.Item2 + r + 0.03);
            if (wall > 0.01 && !window)
                for (int i = 0; i < 3; i++)
                    b.Box("housing", wc.Item1 - r - 0.02, wc.Item1 + r + 0.02, depth + 0.015, depth + 0.03,
                        wc.Item2 - r + 0.02 + i * (2 * r - 0.04) / 2, wc.Item2 - r + 0.03 + i * (2 * r - 0.04) / 2);
            // The pick outline reaches 0.25 m in front of the face so the fan is easy to click in
            // plan.
            b.Line("hit", new[] { (-w / 2, -0.25), (w / 2, -0.25), (w / 2, depth), (-w / 2, depth), (-w / 2, -0.25) });
            b.Rect("symbol", -w / 2, w / 2, -stand, 0);
            // The symbol: the blades in a circle in front of the face, the tube dashed through the wall, and the arrow through it.
            double tube = -stand - r - 0.04;
            b.Circle("symbol", wc.Item1, tube, r + 0.02, 0);
            Blades(b, wc.Item1, tube, r);
            b.Line("dashed", new[] { (wc.Item1 - r, 0.0), (wc.Item1 - r, depth) });
            b.Line("dashed", new[] { (wc.Item1 + r, 0.0), (wc.Item1 + r, depth) });
            Arrow(b, (wc.Item1, tube), (wc.Item1, depth + 0.18));
            return;
        }
        if (s.Inline) {
            // A duct fan: a body between two short stubs of the duct's diameter, which is what is cut into the system. Drawn in
            // the overhead layer.
            double len = s.Num("bodyLength", 0.3);
            b.CylinderX("housing", 0, h, r + 0.05, -len / 2, len / 2, 20);
            b.CylinderX("housing", 0, h, r, -len / 2 - 0.05, -len / 2, 16);
            b.CylinderX("housing", 0, h, r, len / 2, len / 2 + 0.05, 16);
            b.Rect("hit", -len / 2 - 0.05, len / 2 + 0.05, -r - 0.05, r + 0.05);
            b.Rect("overhead", -len / 2, len / 2, -r - 0.05, r + 0.05);
            b.Line("overhead", new[] { (-len / 2 - 0.05, -r), (-len / 2 - 0.05, r) });
            b.Line("overhead", new[] { (len / 2 + 0.05, -r), (len / 2 + 0.05, r) });
            b.Circle("symbol", 0, 0, r * 0.8, 0);
            // A duct fan's arrow runs along its duct.
            Blades(b, 0, 0, r * 0.75);
            Arrow(b, (-len / 4, -r - 0.12), (len / 4, -r - 0.12));
            Outlet(b, s, duct);
            return;
        }
        // A ceiling fan: the grille at ceiling height, the housing above it, the spigot leaving it sideways.
        double housing = Math.Max(w * 0.6, d + 0.08);
        IReadOnlyList<(double X, double Y)> outline = s.Square
            ? new[] { (-w / 2, -w / 2), (w / 2, -w / 2), (w / 2, w / 2), (-w / 2, w / 2) }
            : new List<(double, double)>(Chords.Ring(new Vec2(0, 0), w / 2, false).Select(p => (p.X, p.Y)));
        // The grille is a 15 mm slab with its top at the ceiling height.
        b.Prism("grille", outline.Select(p => (p.X, p.Y, h - 0.015)).ToList(), (0, 0, 0.015), null);
        // Only the ceiling fan's grille adds a front outline; upright fans leave the preview's
        // front empty and its size zero.
        b.Front.Add(("grille", [(-w / 2, h - 0.015), (w / 2, h - 0.015), (w / 2, h), (-w / 2, h)], -w / 2));
        // Grille detail: a ring or parallel bars.
        double inner = w * 0.38;
        switch (s.Str("pattern", "")) {
            case "rings":
                b.CylinderZ("housing", 0, 0, inner, h - 0.02, h - 0.015, 0);
                break;
            case "slots" or "louvres":
                for (int off = -3; off <= 3; off++)
                    b.Prism("housing", new[] { (-inner, off * inner / 3.5 - 0.004, h - 0.02), (inner, off * inner / 3.5 - 0.004, h - 0.02), (inner, off * inner / 3.5 + 0.004, h - 0.02), (-inner, off * inner / 3.5 + 0.004, h - 0.02) },
                        (0, 0, 0.005), null);
                break;
        }
        if (s.HasLight) {
            b.CylinderZ("light", 0, 0, w * 0.32, h - 0.03, h - 0.015, 0);
            b.Circle("symbol", 0, 0, w * 0.32, 0);
            b.Line("symbol", new[] { (-w * 0.22, -w * 0.22), (w * 0.22, w * 0.22) });
            b.Line("symbol", new[] { (-w * 0.22, w * 0.22), (w * 0.22, -w * 0.22) });
        }
        b.Box("housing", -housing / 2, housing / 2, -housing / 2, housing / 2, h, h + 0.16);
        // The spigot is read through SpigotLocal, the same call Spigot uses, so the drawn spigot
        // and the duct's start stay at one point; changing one alone would part them.
        var (spigotX, spigotZ) = SpigotLocal(s, h);
        // The spigot: a cylinder of the duct's diameter laid along X from the housing to where the duct meets it.
        b.CylinderX("housing", 0, spigotZ, r, housing / 2, spigotX, 16);
        if (s.Backdraft) b.CylinderX("housing", 0, spigotZ, r - 0.004, spigotX - 0.012, spigotX - 0.006, 16); // the shutter
        b.Loop("hit", outline);
        // The fan in the overhead drawing: the footprint, the blade circle and the spigot - the same marks the wall fans use,
        // so every fan reads as one.
        b.Loop("overhead", outline);
        b.Circle("symbol", 0, 0, r + 0.01, 0);
        Blades(b, 0, 0, r);
        b.Line("overhead", new[] { (housing / 2, -r), (spigotX, -r) });
        b.Line("overhead", new[] { (housing / 2, r), (spigotX, r) });
        Outlet(b, s, duct);
    }

    /// <summary>A round or square grille face with its pattern.</summary>
    private static void Face(LocalBuilder b, FanSpec s, (double X, double Y) c, double size, double depth) {
        double half = size / 2;
        var outline = s.Square
            ? (IReadOnlyList<(double X, double Y)>)new[] { (c.X - half, c.Y - half), (c.X + half, c.Y - half), (c.X + half, c.Y + half), (c.X - half, c.Y + half) }
            : new List<(double, double)>(Chords.Ring(new Vec2(c.X, c.Y), half, false).Select(p => (p.X, p.Y)));
        b.Slab("grille", outline, -depth, 0, null);
        double inner = size * 0.38;
        Pattern(b, s.Str("pattern", ""), c, inner, -depth);
    }

    /// <summary>
    /// The grille's pattern - louvres, slots or rings - on the face at <paramref name="y0"/>, so one wall fan reads from its
    /// drawing as what was ordered.
    /// </summary>
    private static void Pattern(LocalBuilder b, string? pattern, (double X, double Y) c, double inner, double y0) {
        switch (pattern) {
            case "louvres":
                for (int off = -3; off <= 3; off++) b.Box("grille", c.X - inner, c.X + inner, y0 - 0.006, y0, c.Y + off * inner / 3.5 - 0.005, c.Y + off * inner / 3.5 + 0.005);
                break;
            case "slots":
                for (int off = -3; off <= 3; off++) b.Box("housing", c.X + off * inner / 3.5 - 0.004, c.X + off * inner / 3.5 + 0.004, y0 - 0.003, y0, c.Y - inner, c.Y + inner);
                break;
            case "rings":
                b.Slab("grille", Ring(inner), y0 - 0.006, y0, new[] { Ring(inner - 0.008) });
                b.Slab("grille", Ring(inner * 0.6), y0 - 0.006, y0, new[] { Ring(inner * 0.6 - 0.008) });
                break;
        }
        IReadOnlyList<(double, double)> Ring(double rr) => new List<(double, double)>(Chords.Ring(new Vec2(c.X, c.Y), rr, false).Select(p => (p.X, p.Y)));
    }

    /// <summary>A louvre panel: a frame with louvres on one half and the fan face on the other.</summary>
    private static void LouvrePanel(LocalBuilder b, FanSpec s, double h, double w, double ht, double depth) {
        double y0 = h - ht / 2;
        // The panel itself.
        b.Box("grille", -w / 2, w / 2, -depth, 0, y0, y0 + ht);
        // Seven louvres across the left half.
        double margin = 0.03;
        int slats = 7;
        // Seven louvres over the height less two margins; each covers the middle 60% of its step.
        double step = (ht - 2 * margin) / slats;
        for (int i = 0; i < slats; i++)
            b.Box("grille", -w / 2 + margin, -margin / 2, -depth - 0.012, -depth, y0 + margin + i * step + step * 0.2, y0 + margin + i * step + step * 0.8);
        // The fan face at the top of the right half, and a panel below it.
        var inner = w / 2 - 2 * margin;
        Face(b, s, (w / 4, y0 + ht - margin - inner / 2), inner, depth + 0.012);
        // The back panel fills the right half below the fan face.
        b.Box("panel", margin / 2, w / 2 - margin, -depth - 0.004, -depth, y0 + margin, y0 + ht - 2 * margin - inner); // the back panel
    }

    /// <summary>Three blade arcs - the fan's plan symbol, drawn on every fan.</summary>
    private static void Blades(LocalBuilder b, double cx, double cy, double r) {
        for (int i = 0; i < 3; i++) {
            // Three blades 120° apart, each an arc of 120° around a centre 0.45 of the radius out.
            double a = i * 120, rad = a * Math.PI / 180;
            b.Arc("symbol", cx + r * 0.45 * Math.Cos(rad), cy + r * 0.45 * Math.Sin(rad), r * 0.45, a + 180, a + 300, 6);
        }
    }

    /// <summary>The arrow along a fan's air - by a stem and a head, never by colour.</summary>
    private static void Arrow(LocalBuilder b, (double X, double Y) from, (double X, double Y) to) {
        b.Line("symbol", new[] { from, to });
        double dx = to.X - from.X, dy = to.Y - from.Y, l = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length arrow is drawn as its stem alone, with no head.
        if (l < 1e-6) return;
        double ux = dx / l, uy = dy / l;
        double head = 0.05;
        b.Line("symbol", new[] { (to.X - ux * head - uy * head * 0.6, to.Y - uy * head + ux * head * 0.6), to,
                       (to.X - ux * head + uy * head * 0.6, to.Y - uy * head - ux * head * 0.6) });
    }

    /// <summary>
    /// The duct's outlet at the end of a run, built at the run's end and facing the way the run arrives: on the roof a pipe up to
    /// the rise with a cap over it, otherwise a flanged louvred vent.
    /// </summary>
    private static void Outlet(LocalBuilder b, FanSpec s, Run? duct) {
        if (duct is not { } run) return;
        var end = run.Line[^1]; var approach = run.Line[^2];
        // A run whose last two points coincide in plan is taken to head along +X.
        var heading = (end.Xy - approach.Xy).Length > 1e-6 ? (end.Xy - approach.Xy).Normalized() : new Vec2(1, 0);
        double dr = s.Diameter / 2;
        // The outlet is built in its own frame at the run's end, turned so its local +Y points
        // along the run, then folded into the fan's.
        var f = new LocalBuilder(end.Xy, end.Z, Math.Atan2(-heading.X, heading.Y) * 180 / Math.PI, false);
        if (run.Outlet == "roof") {
            // A pipe up to the rise, a collar, and a dome over it.
            f.CylinderZ("outlet", 0, 0, dr, -dr, run.Rise, 16);
            f.CylinderZ("outlet", 0, 0, dr * 1.9, run.Rise + 0.08, run.Rise + 0.1, 16);
            f.Frustum("outlet", -dr * 1.9, dr * 1.9, -dr * 1.9, dr * 1.9, run.Rise + 0.1, run.Rise + 0.2, dr * 1.6);
            f.Circle("symbol", 0, 0, dr * 1.9, 0);
            f.Circle("symbol", 0, 0, dr, 0);
        }
        else {
            // A vent a little larger than the duct: a flange 12 mm thick and a louvred back box behind it.
            double half = dr + 0.05;
            f.Box("outlet", -half, half, 0, 0.012, -half, half); // the flange
            f.Box("outlet", -half, half, 0.012, 0.09, half - 0.012, half); // the back box's sides
            f.Box("outlet", -half, -half + 0.012, 0.012, 0.09, -half, half);
            f.Box("outlet", half - 0.012, half, 0.012, 0.09, -half, half);
            // Three louvre blades across the open back.
            for (int i = 0; i < 3; i++) f.Box("outlet", -half + 0.012, half - 0.012, 0.03 + i * 0.02, 0.04 + i * 0.02, half - 0.04 - i * 0.05, half - 0.03 - i * 0.05);
            f.Rect("symbol", -half, half, 0, 0.09);
        }
        // Fold the outlet's solids and plan marks into the fan's.
        foreach (var (role, pool) in f.Solids) {
            // A role the fan had not built yet gets a fresh list.
            if (!b.Solids.TryGetValue(role, out var into)) b.Solids[role] = into = [];
            into.AddRange(pool);
        }
        b.Plan.AddRange(f.Plan);
    }

    private sealed record Run(IReadOnlyList<Vec3> Line, string Outlet, double Rise);

    private static JsonObject Preview(IModelView m, LocalBuilder b, FanSpec s) {
        var colors = Roles(s).ToDictionary(x => x.Role,
            x => Materials.Find(m, x.As.Material)?.Str("color") ?? x.As.Color);
        // With no front outline both extents are 0, so width and height come out as 0.
        var xs = b.Front.SelectMany(f => f.Item2.Select(p => p.Item1)).DefaultIfEmpty(0).ToList();
        var ys = b.Front.SelectMany(f => f.Item2.Select(p => p.Item2)).DefaultIfEmpty(0).ToList();
        return new JsonObject {
            // In plan, everything but the pick outline.
            ["plan"] = new JsonArray(b.Plan.Where(i => i.Kind != "hit").Select(i => (JsonNode)new JsonObject {
                ["kind"] = i.Kind, ["closed"] = i.Closed,
                ["points"] = new JsonArray(i.Points.SelectMany(p => new JsonNode[] { Round5(p.X), Round5(p.Y) }).ToArray()),
            }).ToArray()),
            ["front"] = new JsonArray(b.Front.Select((f, i) => (f, i)).OrderByDescending(x => x.f.Item3).Select(x => (JsonNode)new JsonObject {
                ["role"] = x.f.Item1, ["color"] = colors.GetValueOrDefault(x.f.Item1, "#999999"),
                ["points"] = new JsonArray(x.f.Item2.SelectMany(p => new JsonNode[] { Round5(p.Item1), Round5(p.Item2) }).ToArray()),
                // A part's holes, where it has any.
                ["holes"] = b.FrontHoles.TryGetValue(x.i, out var holes) ? new JsonArray(holes.Select(h => (JsonNode?)new JsonArray(h.SelectMany(p => new JsonNode[] { Round5(p.Item1), Round5(p.Item2) }).ToArray())).ToArray()) : null,
            }).ToArray()),
            ["width"] = Round5(xs.Max() - xs.Min()), ["height"] = Round5(ys.Max() - ys.Min()),
            ["airflow"] = s.Airflow, ["mounting"] = s.Mounting,
        };

        static double Round5(double v) => Math.Round(v, 5);
    }

    // ---------- placed in the building: hosting ----------

    /// <summary>One wall a fan can stand in or through: which wall, the axis start point, the unit axes, the two faces and its base and top.</summary>
    public readonly record struct WallFaces(Entity Wall, Vec2 A, Vec2 U, Vec2 N, double Length, double Lo, double Hi, double Base, double Top);

}
