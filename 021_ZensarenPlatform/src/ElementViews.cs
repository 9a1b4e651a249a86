using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A view of an element — one element's geometry on its own, seen from a named side — and the sheet that shows it.
/// </summary>
public static class ElementViews
{
    public const string Key = "of", SubjectKey = "subject", ContextKey = "context", AxesKey = "axes";

    /// <summary>The role of the isometric view of the element.</summary>
    public const string Iso = "iso";

    /// <summary>Air kept between an orthographic view's plane and the element's back face, in metres.</summary>
    private const double Clear = 0.002;

    /// <summary>A view's own margin: how far its scene leaves the element on every side.</summary>
    public const double DefaultMargin = 0.10;

    /// <summary>The line detail a view's style overrides are given.</summary>
    public const int Detail = 350;

    /// <summary>How the designer drives an element's view: in the element's own axes, or in the project's UCS.</summary>
    public static readonly string[] AxesModes = ["element", "ucs"];

    public static readonly string[] Ortho = ["front", "back", "top", "bottom", "left", "right"];

    public static readonly string[] SectionRoles = ["section:x", "section:y", "section:z"];

    public static bool IsRole(string role) => role != null
        && (Ortho.Contains(role) || SectionRoles.Contains(role) || role == Iso);

    /// <summary>
    /// A view counts only if it names a non-empty element and a known role. ElementOf and RoleOf
    /// rely on this for their non-null reads.
    /// </summary>
    public static bool Is(Entity view)
        => view.Attrs[Key] is JsonObject o && (string?)o["element"] is { Length: > 0 } && IsRole((string?)o["role"]);

    public static string? ElementOf(Entity view) => Is(view) ? (string)view.Attrs[Key]["element"]! : null;
    public static string? RoleOf(Entity view) => Is(view) ? (string)view.Attrs[Key]["role"]! : null;

    /// <summary>The elements the view is of — itself in the common case, more where it has been set to 'show
    /// only' more than one.</summary>
    public static HashSet<string>? SubjectOf(Entity view)
    {
        // An empty or all-null subject list falls back to the view's own element. Null is returned
        // only when the view is not an element view.
        if (view.Attrs[SubjectKey] is JsonArray a
            && new HashSet<string>(a.Select(x => (string)x!).OfType<string>()) is { Count: > 0 } s) return s;
        return ElementOf(view) is { } e ? [e] : null;
    }

    /// <summary>How the rest of the model stands behind the element: faded, or none.</summary>
    public static string ContextOf(Entity view) => view.Str(ContextKey) == "faded" ? "faded" : "none";

    /// <summary>
    /// This cast throws when "of" is not an object, so call it only after Is has held.
    /// </summary>
    private static JsonObject Of(Entity view) => (JsonObject)view.Attrs[Key];

    /// <summary>The element the view is of, in the frame the view is taken in.</summary>
    public static ElementFrame? FrameOf(IModelView m, IServices services, Entity view, IReadOnlyList<DrawPart> parts)
    {
        // A view with no element looks up the empty id, which finds nothing.
        if (m.Get(ElementOf(view) ?? "") is not { } element) return null;
        return FrameOf(m, services, view, element,
            [.. parts.Where(p => p.Element == element.Id).SelectMany(p => p.Solid.Vertices)]);
    }

    public static ElementFrame? FrameOf(IModelView m, IServices services, Entity view, Entity element,
        IReadOnlyList<Vec3> body) => AxesOf(view) == "ucs"
            ? ElementFrames.InUcs(m, body)
            : ElementFrames.Of(m, services, element, body);

    /// <summary>Where a view is taken from: in the element's own axes, or in the project's UCS.</summary>
    public static string AxesOf(Entity view) => Is(view) && (string)view.Attrs[Key][AxesKey]! == "ucs" ? "ucs" : "element";

    /// <summary>The axes a view is taken in: the screen's right, the screen's up and the direction the eye goes.</summary>
    public static (Vec3 Right, Vec3 Up, Vec3 Normal) Axes(string role, bool flip = false)
    {
        var x = new Vec3(1, 0, 0); var y = new Vec3(0, 1, 0); var z = Vec3.UnitZ;
        // This deconstruction order (right, normal, up) is not the order of the return type
        // (Right, Up, Normal). Keep the two in step when adding a role.
        var (right, normal, up) = role switch
        {
            "front" => (x, z, y),
            "back" => (-x, z, -y),
            "top" => (x, y, -z),
            "bottom" => (x, -y, z),
            "left" => (-y, z, x),
            "right" => (y, z, -x),
            "section:x" => (-y, z, x),
            "section:y" => (x, z, y),
            "section:z" => (x, y, -z),
            _ => (x, z, y),
        };
        // The middle item of each tuple is the screen's up and the last is the eye's direction,
        // whatever the local names say. For front, up is Z and the eye looks along +Y. A flip
        // negates two of the three axes, so the frame keeps its handedness. Section:z negates up
        // and the eye direction. The other sections negate right and the eye direction.
        return flip && role.StartsWith("section:", StringComparison.Ordinal) ? (role == "section:z" ? (right, -normal, -up) : (-right, normal, -up)) : (right, normal, up);
    }

    /// <summary>Which coordinate the section's station is one along.</summary>
    private static int AxisOf(string role) => role switch { "section:y" => 1, "section:z" => 2, _ => 0 };
    private static double Comp(Vec3 v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

    /// <summary>A section's station: the designer's, held on the element's own axes, or the middle of them.</summary>
    public static double Station(ElementFrame f, string role, JsonObject of)
    {
        var n = AxisOf(role);
        var min = Comp(f.Min, n);
        var max = Comp(f.Max, n);
        // A station outside the element is pulled onto its nearest face, and a missing one falls
        // to the middle. With Min 0 and Max 4, a station of 6 gives 4 and none gives 2.
        return Math.Clamp(Json.Number(of["station"]) ?? (min + max) / 2, min, max);
    }

    /// <summary>A view's plane, its depth, and its size along each of its own sides — the element's own size
    /// with the margin set on top. A section puts its plane through its station; an orthographic view just
    /// behind the element's back face.</summary>
    public static (ViewFrame Frame, double Depth, (double Min, double Max) Span,
                 (double Min, double Max) Rise) Plane(ElementFrame f, string role, JsonObject of)
    {
        var flip = of["flip"] is JsonValue jv && jv.TryGetValue(out bool b) && b;
        var (right, up, normal) = Axes(role, flip);
        // A negative or missing margin falls back to the default.
        var margin = Json.Number(of["margin"]) is { } requested && requested >= 0 ? requested : DefaultMargin;
        var centre = f.Centre;
        var half = (f.Max - f.Min) * 0.5;
        // This is the half extent of the element's box along a direction. For an axis-aligned unit
        // vector it is the half size on that one coordinate.
        double Half(Vec3 axis) => Math.Abs(axis.X) * half.X + Math.Abs(axis.Y) * half.Y + Math.Abs(axis.Z) * half.Z;
        var back = Vec3.Dot(centre, normal) - Half(normal);
        var front = Vec3.Dot(centre, normal) + Half(normal);
        double station;
        if (role.StartsWith("section:", StringComparison.Ordinal))
        {
            // For a section the eye direction is ±1 along the station's coordinate, so this gives
            // the station signed along the eye. With a flipped section:x at station 2, the station
            // becomes -2, which compares directly with Dot(centre, normal).
            station = Comp(normal, AxisOf(role)) * Station(f, role, of);
            // The depth runs from the cut to the far face, never negative, plus the margin. A
            // designer's depth over zero replaces it.
            var depth = Json.Number(of["depth"]) is { } d && d > 0 ? d : Math.Max(front - station, 0) + margin;
            var topLeft = centre + normal * (station - Vec3.Dot(centre, normal));
            return (new ViewFrame(f.World(topLeft), f.Dir(right), f.Dir(up), f.Dir(normal)), depth,
                (-Half(right) - margin, Half(right) + margin), (-Half(up) - margin, Half(up) + margin));
        }
        // The plane sits 2 mm behind the back face, so no face of the element lies on the plane
        // itself.
        station = back - Clear;
        // The reach covers the whole element, the clearance on both sides and the margin. An
        // element 0.3 m deep with the default margin gives 0.3 + 0.004 + 0.1 = 0.404 m.
        var reach = Json.Number(of["depth"]) is { } dd && dd > 0 ? dd : front - back + Clear * 2 + margin;
        var at = centre + normal * (station - Vec3.Dot(centre, normal));
        return (new ViewFrame(f.World(at), f.Dir(right), f.Dir(up), f.Dir(normal)), reach,
            (-Half(right) - margin, Half(right) + margin), (-Half(up) - margin, Half(up) + margin));
    }

    /// <summary>The element's own size along a view's right and up.</summary>
    public static (double Along, double Across) Size(ElementFrame f, string role)
    {
        // The size is taken on unflipped axes. A flip only reverses directions, so the absolute
        // extents do not change.
        var (right, up, _) = Axes(role);
        var span = f.Max - f.Min;
        double Along(Vec3 axis) => Math.Abs(axis.X) * span.X + Math.Abs(axis.Y) * span.Y + Math.Abs(axis.Z) * span.Z;
        return (Along(right), Along(up));
    }

    /// <summary>The element's own extent along its isometric's own axes — the corners of its box measured
    /// along them.</summary>
    public static (double Along, double Across) IsoSize(ElementFrame f)
    {
        // These three directions, with (1, 1, -1) as the eye, are mutually perpendicular, and the
        // same directions build the isometric's frame. Keep them matched with IsoFrame and the
        // elementView.iso query.
        var yaw = new Vec3(1, -1, 0).Normalized();
        var pitch = new Vec3(1, 1, 2).Normalized();
        var right = yaw;
        var up = pitch;
        var corners = new[] { f.Min.X, f.Max.X }.SelectMany(x => new[] { f.Min.Y, f.Max.Y }
            .SelectMany(y => new[] { f.Min.Z, f.Max.Z }.Select(z => new Vec3(x, y, z)))).ToList();
        var along = corners.Select(c => Vec3.Dot(c, right)).ToList();
        var across = corners.Select(c => Vec3.Dot(c, up)).ToList();
        // The extent is measured over all eight box corners, since a tilted box's widest points
        // are its corners.
        return (along.Max() - along.Min(), across.Max() - across.Min());
    }

    /// <summary>An element view's sheet: a section of the element on its own axes, or why there is none —
    /// the element is gone, or it has nothing to draw.</summary>
    public static (ViewSpec? Spec, string? Error) Spec(IModelView m, Entity view, IReadOnlyList<DrawPart> parts, IServices services,
                                                       bool hidden)
    {
        if (m.Get(ElementOf(view) ?? "") is not { } element)
            return (null, "The element the view is of is gone.");
        var frame = FrameOf(m, services, view, parts);
        if (frame == null) return (null, "The element the view is of has nothing to draw.");
        var role = RoleOf(view)!;
        var (viewFrame, depth, span, rise) = Plane(frame, role, Of(view));
        return (new ViewSpec("section", viewFrame, true, depth, null, 0, hidden, false)
        {
            Span = span, Rise = rise,
        }, null);
    }

    /// <summary>The view an isometric is taken in, over the element's own axes. Null where the view is not an
    /// isometric, or the element is gone or has nothing to draw.</summary>
    public static ViewFrame? IsoFrame(IModelView m, IServices services, Entity view, IReadOnlyList<DrawPart> parts)
    {
        if (RoleOf(view) != Iso || FrameOf(m, services, view, parts) is not { } f) return null;
        var isoUp = f.Dir(new Vec3(1, 1, 2)).Normalized();
        var normal = f.Dir(new Vec3(1, 1, -1)).Normalized();
        return new ViewFrame(f.World(f.Centre), f.Dir(new Vec3(1, -1, 0)).Normalized(), isoUp, normal);
    }

    /// <summary>The shop's scale an element's view is drawn at: the first at which the element's size, in
    /// metres, still fits the paper. Else the last of the shop's scales.</summary>
    public static int AutoScale(double size, double paperMm = 240)
    {
        // A size of 3 m gives 3000 / 10 = 300 mm at 1:10, which is too wide, and 200 mm at 1:15,
        // so the scale is 15. The scales must stay smallest first for the first fit to be the
        // largest drawing.
        foreach (var scale in ShopScales)
            if (size * 1000 / scale <= paperMm) return scale;
        return ShopScales[^1];
    }

    /// <summary>The title a view of a role is known by.</summary>
    public static string Title(string role) => role switch
    {
        "front" => "Front",
        "back" => "Back",
        "top" => "Top",
        "bottom" => "Bottom",
        "left" => "Left",
        "right" => "Right",
        "section:x" => "Section across",
        "section:y" => "Section along",
        "section:z" => "Horizontal section",
        Iso => "Iso",
        _ => role,
    };

    /// <summary>The attributes a view of an element is given: the element's id, its role and options, and
    /// its scale.</summary>
    public static JsonObject Attrs(IQueryContext q, Entity element, string role, JsonObject a)
    {
        // A role is checked before anything is built, so a wrong role leaves no partial
        // attributes.
        if (!IsRole(role)) throw new CommandException($"„{role}” is not an element view: front, back, top, bottom, left, right, section:x, section:y, section:z or iso.");
        var of = new JsonObject { ["element"] = element.Id, ["role"] = role };
        if (role.StartsWith("section:", StringComparison.Ordinal) && Json.Number(a["station"]) is { } n) of["station"] = Math.Round(n, 6);
        if (a["flip"] is JsonValue jv && jv.TryGetValue(out bool flip) && flip) of["flip"] = true;
        // A margin outside 0–20 m is refused rather than clamped.
        if (Json.Number(a["margin"]) is { } m) of["margin"] = m is >= 0 and <= 20 ? m : throw new CommandException("The margin is between 0 and 20 m.");
        // A depth of zero or less is dropped without error, and the computed depth is used
        // instead.
        if (Json.Number(a["depth"]) is { } dep && dep > 0) of["depth"] = dep;
        if ((string?)a[AxesKey] is { } axes)
        {
            if (!AxesModes.Contains(axes)) throw new CommandException("A view is taken in the element's own axes (element) or the project's UCS (ucs).");
            // Only "ucs" is stored. An absent key reads as the element's own axes in AxesOf.
            if (axes == "ucs") of[AxesKey] = axes;
        }
        var attrs = new JsonObject
        {
            ["kind"] = role == Iso ? "3d" : "section",
            [Key] = of,
        };
        var frame = ElementFrames.Of(q, element);
        // A requested scale below 1 is ignored and the automatic one is used. With no frame the
        // size is taken as 1 m, which gives 1:5.
        if (role != Iso)
            attrs["scale"] = Json.Number(a["scale"]) is { } s && s >= 1
                ? s
                : AutoScale(frame is { } f ? Math.Max(f.Length, Math.Max(f.Width, f.Height)) : 1);
        else if (Json.Number(a["scale"]) is { } sc && sc >= 1) attrs["scale"] = sc;
        else attrs["scale"] = AutoScale(frame is { } f ? Math.Max(f.Length, Math.Max(f.Width, f.Height)) * 1.2 : 1);
        // Sections hide hidden lines.
        if (role.StartsWith("section:", StringComparison.Ordinal)) attrs["hiddenLines"] = "hide";
        attrs["styleOverrides"] = new JsonObject { ["detail"] = Detail };
        // SetSubject may throw here, after the attributes are built but before anything is added
        // to the model.
        SetSubject(q.Model, attrs, a);
        if ((string?)a["discipline"] is { Length: > 0 } discipline) attrs["discipline"] = discipline;
        return attrs;
    }

    /// <summary>How the rest of the model stands behind the element: hidden, or faded.</summary>
    public static readonly string[] Contexts = ["none", "faded"];

    /// <summary>The shop's scales, smallest first.</summary>
    public static readonly int[] ShopScales = [1, 2, 5, 10, 15, 20, 25, 50, 100];

    /// <summary>The designer's choice of which elements the view shows and how the rest of the model stands by
    /// it, validated against the model. An empty list, or none, is the element alone; a context other than
    /// 「faded」 is 「none」.</summary>
    private static void SetSubject(IModelView m, JsonObject attrs, JsonObject a)
    {
        if (a.ContainsKey(SubjectKey))
        {
            // A subject that is not an array is treated as empty, which removes the list. Empty
            // strings and repeated ids are dropped.
            var ids = (a[SubjectKey] as JsonArray)?.Select(x => (string?)x).OfType<string>().Where(s => s.Length > 0).Distinct().ToList()
                      ?? [];
            foreach (var id in ids)
                if (m.Get(id) == null) throw new CommandException("There is no such element to show.");
            if (ids.Count == 0) attrs.Remove(SubjectKey);
            else attrs[SubjectKey] = new JsonArray(ids.Select(x => (JsonNode?)x).ToArray());
        }

        if (a.ContainsKey(ContextKey))
        {
            // A context given as null counts as "none", and "none" is kept as an absent key.
            var context = (string?)a[ContextKey] ?? "none";
            if (!Contexts.Contains(context)) throw new CommandException("The rest of the model is hidden (none) or faded.");
            if (context == "none") attrs.Remove(ContextKey);
            else attrs[ContextKey] = context;
        }
    }

    /// <summary>The roles an element can be drawn from: the spatial ones, a section across, and those sessions
    /// register through 「IElementViewRoles」.</summary>
    public static List<ElementViewRole> Roles(IServices services)
    {
        var roles = new List<ElementViewRole>();
        // The built-in roles apply to every element.
        foreach (var role in Ortho.Concat(SectionRoles).Append(Iso))
            roles.Add(new ElementViewRole(role, Title(role), (_, _) => true,
                v => RoleOf(v) == role ? ElementOf(v) : null,
                (ctx, e, a) => Create(ctx, e, role, a).Id));
        // A section across needs the element to have both start and end points, or to sit in a
        // storey.
        roles.Add(new ElementViewRole("across", "Section across (at a station)", (m, e) =>
            (e.Attrs["start"] is JsonArray && e.Attrs["end"] is JsonArray) || Spatial.StoreyOf(m, e.Id) is not null,
            v => AcrossSections.Is(v) ? v.Str("across") : null,
            (ctx, e, a) => AcrossSections.Create(ctx, e.Id,
                Json.Number(a["station"]), Json.Number(a["margin"]),
                a["flip"] is JsonValue jb && jb.TryGetValue(out bool f) && f, null, 20).Id));
        // Session roles come after the built-in ones. Because RoleOf takes the first match, a
        // built-in role wins a view both would claim.
        foreach (var some in services.All<IElementViewRoles>()) roles.AddRange(some.Roles());
        return roles;
    }

    /// <summary>The registered role a view is of, with its element.</summary>
    public static (ElementViewRole Role, string Element)? RoleOf(IServices services, Entity view)
    {
        // The role list is rebuilt on every call, including the session roles.
        foreach (var role in Roles(services))
            if (role.ElementOf(view) is { } element) return (role, element);
        return null;
    }

    /// <summary>A new view of an element, named on the designer's behalf unless a name is given.</summary>
    public static Entity Create(ICommandContext ctx, Entity element, string role, JsonObject a)
    {
        var attrs = Attrs(ctx.Query, element, role, a);
        // An empty name is treated as no name at all.
        var name = (string?)a["name"] is { Length: > 0 } n ? n : element.Name + " · " + Title(role);
        var view = new Entity(ctx.NewId(), "ZensarenView", name, attrs);
        ctx.Add(view);
        return view;
    }

    /// <summary>
    /// Points are rounded to six decimals, the same precision a section's station is stored with.
    /// </summary>
    internal static JsonArray Round(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));

    public static void Register(IModuleRegistry r)
    {
        r.Command("elementView.create", "Element view", (ctx, a) =>
        {
            var element = ctx.Model.Get((string?)a["element"] ?? "") ?? throw new CommandException("Which element is the view of?");
            var roleId = (string?)a["role"] ?? "front";
            var role = Roles(ctx.Services).FirstOrDefault(x => x.Id == roleId)
                       ?? throw new CommandException($"„{roleId}” is not a view of an element here.");
            if (!role.AppliesTo(ctx.Model, element))
                throw new CommandException($"„{element.Name}” has no {role.Title.ToLowerInvariant()}.");
            return new JsonObject { ["id"] = role.Make(ctx, element, a) };
        });

        r.Command("view.setSubject", "Show only", (ctx, a) =>
        {
            // Only a ZensarenView can carry "show only". Any other entity, or a missing id, is
            // refused.
            if (ctx.Model.Get((string?)a["viewId"] ?? "") is not { Class: "ZensarenView" } view)
                throw new CommandException("Show only is kept on a view of its own.");
            var attrs = view.CloneAttrs();
            SetSubject(ctx.Model, attrs, a);
            ctx.Replace(view.With(null, attrs, null));
            return null;
        });

        r.Query("elementView.roles", (q, a) =>
        {
            var element = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("There is no such element.");
            var roles = Roles(q.Services);
            var views = new JsonArray();
            foreach (var v in q.Model.OfClass("ZensarenView"))
                foreach (var x in roles)
                    if (x.ElementOf(v) == element.Id)
                    {
                        views.Add(new JsonObject { ["id"] = v.Id, ["role"] = x.Id, ["name"] = v.Name });
                        // Each view is listed once, under the first role that claims it.
                        break;
                    }
            return new JsonObject
            {
                ["roles"] = new JsonArray(roles.Where(x => x.AppliesTo(q.Model, element))
                    .Select(x => (JsonNode?)new JsonObject { ["role"] = x.Id, ["title"] = x.Title }).ToArray()),
                ["views"] = views,
            };
        });

        // The isometric view of an element, with where its axes and the middles of its faces fall on the sheet.
        r.Query("elementView.iso", (q, a) =>
        {
            var element = q.Model.Get((string?)a["element"] ?? "") ?? throw new CommandException("There is no such element.");
            var frame = ElementFrames.Of(q, element)
                ?? throw new CommandException($"„{element.Name}” has nothing to draw.");
            var attrs = Attrs(q, element, Iso, new JsonObject());
            // The candidate lives only in the overlay model, so the preview adds nothing to the
            // model.
            var candidate = new Entity("preview:iso", "ZensarenView", element.Name, attrs);
            var view = Views.Drawing(new OverlayQuery(q,
                new OverlayModel(q.Model, [candidate], null)), candidate);
            // The element's axes are drawn from the lowest corner of its frame.
            var projection = new ViewFrame(frame.World(frame.Centre), frame.Dir(new Vec3(1, -1, 0)).Normalized(),
                frame.Dir(new Vec3(1, 1, 2)).Normalized(), frame.Dir(new Vec3(1, 1, -1)).Normalized());
            var size = Math.Max(frame.Length, Math.Max(frame.Width, frame.Height));
            var corner = frame.World(frame.Min);
            // The axis arrows are 35% of the element's largest side.
            view[AxesKey] = new JsonObject
            {
                ["origin"] = Round(projection.Map(corner)),
                ["x"] = Round(projection.Map(corner + frame.X * (size * 0.35))),
                ["y"] = Round(projection.Map(corner + frame.Y * (size * 0.35))),
                ["z"] = Round(projection.Map(corner + frame.Z * (size * 0.35))),
            };
            var centre = frame.Centre;
            var half = (frame.Max - frame.Min) * 0.5;
            var faces = new JsonObject();
            foreach (var (name, normal) in new (string Name, Vec3 Normal)[]
                     {
                         ("front", new Vec3(0, -1, 0)), ("back", new Vec3(0, 1, 0)), ("top", new Vec3(0, 0, 1)),
                         ("bottom", new Vec3(0, 0, -1)), ("left", new Vec3(-1, 0, 0)), ("right", new Vec3(1, 0, 0)),
                     })
            {
                // Each face label sits past the face by 12% of the largest side, so the labels
                // clear the drawing.
                var span = Math.Abs(normal.X) * half.X + Math.Abs(normal.Y) * half.Y + Math.Abs(normal.Z) * half.Z
                           + size * 0.12;
                faces[name] = Round(projection.Map(frame.World(centre + normal * span)));
            }
            view["faces"] = faces;
            view["frame3"] = frame.ToJson();
            return view;
        });

        // The frame an element's own drawing is placed in; null for what has nothing to draw.
        r.Query("element.frame", (q, a) =>
        {
            var element = q.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("There is no such element.");
            return ElementFrames.Of(q, element)?.ToJson();
        });
    }
}
