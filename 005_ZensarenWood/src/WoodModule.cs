using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>The timber module: framed walls (studs, plates, openings, panels), joist floors and
/// CLT walls, floors and roofs, with their schedules, the frame elevation and stud editing.</summary>
public sealed class WoodModule : IZensarenModule
{
    public string Id => "wood";
    public string Name => "Wood";

    /// <summary>The view key a frame elevation names its wall under.</summary>
    public const string FrameViewKey = "woodFrame";

    public void Register(IModuleRegistry r)
    {
        StudEditing.Register(r);
        CltSchedule.RegisterTemplate(r);
        r.Service<IElementViewRoles>(new WoodViewRoles());
        r.Service<IPathPieces>(new WoodWallPieces());
        r.Service<IScheduleSource>(new BoardSchedule());
        r.Service<IScheduleSource>(new PanelSchedule());
        r.Service<IScheduleSource>(new CltSchedule());
        r.Service<IGeometryFilter>(new Bodies());
    }

    /// <summary>A wall laid out as a timber frame: its spec, the framing, and its run in plan
    /// (<see cref="Start"/>, <see cref="Dir"/>) with the framed stretch <see cref="U0"/>..<see cref="U1"/>
    /// along it, measured from its start.</summary>
    public sealed record WallFrame(Entity Wall, FrameSpec Spec, Framing.Result Result, Vec2 Start, Vec2 Dir,
        double U0, double U1, double Base);

    /// <summary>A section as shown: "45×145 mm", or the text as written when it is not a size.</summary>
    public static string Section(string section)
    {
        var (w, d) = FrameSpec.Size(section, (0, 0));
        return w <= 0 ? section
            : string.Create(CultureInfo.InvariantCulture, $"{Math.Round(w * 1000, 1)}×{Math.Round(d * 1000, 1)} mm");
    }

    /// <summary>Whether an element is a straight wall whose type is framed in timber.</summary>
    public static bool Framed(IModelView m, Entity e) =>
        e.Class == "IfcWall" && FrameSpec.Of(Walls.TypeOf(m, e.Id)) is not null && PathCurve.Of(e) is not { IsArc: true };

    /// <summary>A panel's mark: the wall's name and the panel's number.</summary>
    public static string PanelMark(Entity wall, int panel) => $"{wall.Name}-P{panel}";

    /// <summary>The frame of a straight wall whose type carries a timber-frame spec, laid in its
    /// core layer between the ends of the core part of <paramref name="g"/> (its run without one),
    /// under its top; null for any other wall.</summary>
    public static WallFrame? Of(IModelView m, Entity wall, ElementGeometry? g, IServices services)
    {
        if (!Framed(m, wall) || FrameSpec.Of(Walls.TypeOf(m, wall.Id)) is not { } spec) return null;
        var bands = Walls.Section(m, wall);
        if (!bands.Any(b => b.Core)) return null;
        var core = bands.First(b => b.Core);
        var start = Walls.Start(wall);
        var run = Walls.End(wall) - start;
        if (run.Length < 1e-6) return null;
        var dir = run.Normalized();
        var baseZ = Spatial.Base(m, wall);
        // The top as the core part shows it: the highest point at each station, straight between
        // them; a plain wall's height without one.
        var tops = new SortedDictionary<double, double>();
        if (g?.Parts.FirstOrDefault(p => p.Key == $"layer:{core.Index}") is { } corePart)
            foreach (var v in corePart.Solid.Vertices)
            {
                var u = Math.Round(Vec2.Dot(v.Xy - start, dir), 4);
                tops[u] = Math.Max(tops.GetValueOrDefault(u, double.NegativeInfinity), v.Z - baseZ);
            }
        if (tops.Count < 2)
        {
            var h = Walls.HeightOf(m, wall);
            tops = new() { [0] = h, [Math.Round(run.Length, 4)] = h };
        }
        var us = tops.Keys.ToList();
        double u0 = us[0], u1 = us[^1];
        double Top(double u)
        {
            for (var i = 0; i + 1 < us.Count; i++)
                if (u <= us[i + 1] || i + 2 == us.Count)
                {
                    var t = (u - us[i]) / Math.Max(1e-9, us[i + 1] - us[i]);
                    return tops[us[i]] + (tops[us[i + 1]] - tops[us[i]]) * Math.Clamp(t, 0, 1);
                }
            return tops[us[0]];
        }
        var holes = Openings.PlacedOn(m, wall.Id).Select(p => new Framing.Hole(p.Opening.Id, p.Along, p.Sill,
                p.Width, p.Height, p.Fill?.Class == "IfcDoor",
                p.Opening.Attrs["woodFraming"] is JsonObject own ? OpeningRule.From(own, spec.RuleFor(p.Width + 2 * spec.GapSide)) : null))
            .ToList();
        // Laid out from the wall's start, or on the project's grid through its origin.
        var origin = spec.LayoutFrom == "project" ? -Vec2.Dot(start, dir) : u0;
        var result = Framing.Panelize(spec, u0, u1, Top, us, core.From, core.To, holes, origin, null,
            Framing.StudEdits.Of(wall));
        return new(wall, spec, result, start, dir, u0, u1, baseZ);
    }

    /// <summary>The frame elevation of a wall: a section just off its right face, looking at it,
    /// with the wall's run as its right axis. One a wall; an existing one is handed back.</summary>
    public static Entity FrameView(ICommandContext ctx, Entity wall)
    {
        if (ctx.Model.OfClass("ZensarenView").FirstOrDefault(v => v.Str(FrameViewKey) == wall.Id) is { } existing)
            return existing;
        var bands = Walls.Section(ctx.Model, wall);
        double y0 = bands.Count > 0 ? bands.Min(b => b.From) : 0, y1 = bands.Count > 0 ? bands.Max(b => b.To) : 0;
        var start = Walls.Start(wall);
        var end = Walls.End(wall);
        var side = (end - start).Normalized().Perp * (y0 - 0.5);
        var attrs = new JsonObject
        {
            ["kind"] = "section", ["scale"] = 20, ["discipline"] = "Architecture",
            ["depth"] = y1 - y0 + 1.0, [FrameViewKey] = wall.Id,
        };
        var ends = new JsonObject
        {
            ["start"] = new JsonArray((start + side).X, (start + side).Y),
            ["end"] = new JsonArray((end + side).X, (end + side).Y),
        };
        SectionPaths.Set(ctx.Model, ctx.Services, attrs, ends, true);
        var view = new Entity(ctx.NewId(), "ZensarenView", $"Frame · {wall.Name}", attrs);
        ctx.Add(view);
        return view;
    }

    /// <summary>Timber bodies: a framed wall's core as its members, a joist floor's core as its
    /// joists, and CLT walls, floors and roofs cut into panels.</summary>
    private sealed class Bodies : IGeometryFilter
    {
        public ElementGeometry Apply(Entity e, ElementGeometry g, IModelView m, IServices services)
        {
            switch (e.Class)
            {
                case "IfcWall" when Of(m, e, g, services) is { } f:
                    return Members(f, g, m);
                case "IfcWall" when CltSpec.Of(Walls.TypeOf(m, e.Id)) is { } clt:
                    return Clt.Wall(e, g, m, services, clt) ?? g;
                case "IfcSlab" when Joists.Of(m, e) is { } floor:
                    return Joists.Apply(e, g, m, services, floor) ?? g;
                case "IfcSlab" when CltSpec.Of(m.RelatingOf(e.Id, "IfcRelDefinesByType")) is { } clt:
                    return Clt.Floor(e, g, m, services, clt) ?? g;
                case "IfcRoof" when CltSpec.OfRoof(e) is { } clt:
                    return Clt.Roof(e, g, m, services, clt) ?? g;
            }
            return g;
        }

        /// <summary>The wall with its core part replaced by the frame's members, keyed
        /// wood:panel:role.</summary>
        private static ElementGeometry Members(WallFrame f, ElementGeometry g, IModelView m)
        {
            var core = Walls.Section(m, f.Wall).First(b => b.Core);
            var parts = g.Parts.Where(p => p.Key != $"layer:{core.Index}").ToList();
            var left = f.Dir.Perp;
            Vec3 At(double u, double z, double y)
            {
                var p = f.Start + f.Dir * u + left * y;
                return new Vec3(p.X, p.Y, f.Base + z);
            }
            var n = 0;
            foreach (var mb in f.Result.Members)
                if (Prism.Extrude([.. mb.Face.Select(q => At(q.U, q.Z, mb.Y0))], null, At(0, 0, mb.Y1) - At(0, 0, mb.Y0), mb.Role) is { } s)
                    parts.Add(new GeometryPart($"{mb.Role} {Section(mb.Section)}", mb.Role is "plate" or "header" ? "#a87a46" : "#c99a64",
                        s, null, $"wood:{mb.Panel}:{mb.Role}:{++n}")
                    {
                        PropertySet = "Zensaren_Timber",
                        Properties = [("Role", mb.Role), ("Section", Section(mb.Section)), ("Grade", f.Spec.Grade),
                            ("Length", Math.Round(mb.Length, 3).ToString(CultureInfo.InvariantCulture))],
                    });
            return g with { Diagnostics = f.Result.Warnings.Count > 0 ? [.. g.Diagnostics ?? [], .. f.Result.Warnings] : g.Diagnostics, Parts = parts };
        }
    }
}
