/*
 * Registers balconies with the host application: an element class and a type class, geometry and
 * quantity hooks handed to BalconyBuilder, a set of services, a catalog of built-in styles, the
 * editing commands and a preview query. Add and Update work the same way. Each builds an attribute
 * set from a style's fields and laid-over overrides, then places the balcony by a traced contour,
 * a drawn edge, a wall hit or a free point. Both end in Settle, which stores the entity, moves it
 * onto a matching wall of its own storey, caches its position from the builder's frame and lets
 * Loggia keep a recess opening and back wall in step. Styles are type entities linked to balconies
 * by IfcRelDefinesByType, and their values are copied into each balcony's own attributes. Marks
 * draws dashed outlines of the next storey's slab balconies on plan views.
 */
namespace Zensaren.Architecture.Balconies;

using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Balconies, loggias and mezzanines: their element and style classes, the commands that
/// add, change, restyle and stack them, their preview, and their overhead marks in plan.
/// </summary>
public static class BalconyModule
{
    /// <summary>
    /// Entity class of balcony elements; code throughout compares an entity's Class against it to
    /// tell balconies apart.
    /// </summary>
    public const string Class = "ZensarenBalcony";
    public const string TypeClass = "ZensarenBalconyType";

    public static void Register(IModuleRegistry r)
    {
        // The element class declares both the style fields and the placement fields, while the
        // type class declares none.
        r.Class(new ClassDescriptor(Class, "Balcony",
            [.. BalconySpec.StyleFields, .. BalconySpec.PlaceFields],
            Color: "#b8b4ac", Kind: "element"));

        r.Class(new ClassDescriptor(TypeClass, "Balcony type",
            [], Color: "#b8b4ac", Kind: "type"));

        // Geometry and quantities are both delegated to BalconyBuilder; the services argument and
        // the precomputed geometry are discarded.
        r.Geometry(Class, (Model.Entity e, IModelView m, IServices _)
            => BalconyBuilder.Geometry(e, m));
        r.Quantities(Class, (Model.Entity e, ElementGeometry _, IModelView m)
            => BalconyBuilder.Quantities(e, m));
        r.Service<IDeletion>(new BalconyDeletion());
        r.Service<IElementUpdate>(new BalconyUpdate());
        r.Service<IElementPlacement>(new BalconyPlacement());
        r.Service<ITransformFollowers>(new BalconyFollowers());
        r.Service<IStoreyCopy>(new BalconyCopies());
        r.Service<INodeProps>(new BalconyFrames());
        r.Service<IScheduleSource>(new BalconySchedule());
        BalconySchedule.RegisterTemplate(r);

        // Each built-in style becomes one catalog entry carrying its id, label, description, the
        // kind read from its fields, and the full field set under "attrs".
        r.Catalog("balconyStyles", new JsonArray(BalconySpec.Styles.Select(s => (JsonNode)new JsonObject
        {
            ["id"] = s.Id, ["label"] = s.Label, ["description"] = s.Description,
            ["kind"] = (string?)s.Fields()["kind"], ["attrs"] = s.Fields()
        }).ToArray()));

        // The created balcony's id is the command's whole result.
        r.Command("addBalcony", "Balcony", (ctx, a) => new JsonObject
        {
            ["id"] = Add(ctx, a).Id
        });
        r.Command("updateBalcony", "Change balcony",
            (ctx, a) => { Update(ctx, a); return null; });

        // Runs the balcony update first, so the style captures the values just applied in the same
        // call; the name check only comes after it.
        r.Command("saveBalconyStyle", "Save balcony style", (ctx, a) =>
        {
            var b = Update(ctx, a);
            // A name that is missing, or blank after trimming, is rejected.
            if (a["name"]?.GetValue<string>()?.Trim() is not { Length: > 0 } name)
            {
                throw new CommandException("A balcony style needs a name.");
            }
            var values = StyleOf(b);
            // With a styleId that type must exist. Otherwise an existing type with the same name,
            // ignoring case, is reused, so saving "Deep" over a type named "deep" overwrites it
            // instead of adding a second one.
            var type = a["styleId"]?.GetValue<string>() is { } sid
                ? RequireType(ctx.Model, sid)
                : ctx.Model.OfClass(TypeClass).FirstOrDefault(t =>
                    string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (type is null)
            {
                // No match: a new type is created holding the captured style values.
                type = new Model.Entity(ctx.NewId(), TypeClass, name, values, "USERDEFINED");
                ctx.Add(type);
            }
            else
            {
                // The captured values overwrite matching keys of the existing type, and its other
                // keys are kept.
                var attrs = type.CloneAttrs();
                foreach (var (k, v) in values)
                {
                    attrs[k] = v?.DeepClone();
                }
                // Dropping "library" detaches the type from its catalog style, so LibraryType will
                // no longer return it for that catalog id.
                attrs.Remove("library");
                type = type.With(name: name, attrs: attrs);
                ctx.Replace(type);
            }
            // Binds the edited balcony to the saved type.
            ctx.Relate("IfcRelDefinesByType", type.Id, b.Id);
            // Every balcony already bound to this style takes it.
            foreach (var other in ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType")
                .Where(x => x.Class == Class && x.Id != b.Id).ToList())
            {
                // Every other balcony bound to the type gets the same values and goes through
                // Settle, so its placement and loggia parts follow the new style.
                var otherAttrs = other.CloneAttrs();
                foreach (var (k, v) in values)
                {
                    otherAttrs[k] = v?.DeepClone();
                }
                Settle(ctx, other.With(attrs: otherAttrs));
            }
            // Returns the id of the type that was created or overwritten.
            return new JsonObject { ["styleId"] = type.Id };
        });
        r.Command("renameBalconyStyle", "Rename balcony style", (ctx, a) =>
        {
            // Only the name changes; the type's attributes and its balconies are untouched.
            var type = RequireType(ctx.Model, a["styleId"]?.GetValue<string>());
            if (a["name"]?.GetValue<string>()?.Trim() is not { Length: > 0 } name)
            {
                throw new CommandException("A balcony style needs a name.");
            }
            ctx.Replace(type.With(name: name));
            return null;
        });
        r.Command("deleteBalconyStyle", "Delete balcony style", (ctx, a) =>
        {
            // Removes only the type entity; this command does not edit the balconies, which keep
            // their own copied style values.
            var type = RequireType(ctx.Model, a["styleId"]?.GetValue<string>());
            ctx.Remove(type.Id);
            return null;
        });

        r.Command("stackBalcony", "Stack balconies", (ctx, a) =>
        {
            // Each id must name a balcony, and a single id that doesn't aborts the whole command;
            // the list holds entities, not ids.
            var boundIds = Args.Ids(a).Select(id =>
            {
                var b = ctx.Model.Get(id);
                return b is not null && b.Class == Class
                    ? b : throw new CommandException("Select the balconies to stack.");
            }).ToList();
            // An empty selection is rejected as well.
            if (boundIds.Count == 0)
            {
                throw new CommandException("Select the balconies to stack.");
            }
            // Without storeyIds, the targets are all storeys whose elevation exceeds the lowest
            // selected balcony's elevation by more than 1e-6. Balconies at 0 and 3 with storeys at
            // 0, 3 and 6 give targets 3 and 6.
            var copyIds = a["storeyIds"] as JsonArray;
            if (copyIds is null)
            {
                var lowest = boundIds.Min(b => Spatial.Elevation(ctx.Model, b));
                copyIds = new JsonArray([.. Spatial.Storeys(ctx.Model)
                    .Where(s => s.Num("elevation", 0) > lowest + 1e-6)
                    .Select(s => (JsonNode)s.Id)]);
            }
            // Explicit or derived, an empty target list is an error.
            if (copyIds.Count == 0)
            {
                throw new CommandException("There is no storey above to stack the balcony on.");
            }
            // The copying is done by the registered element.copyToStoreys command, called with
            // hosted set to true, and its result is returned unchanged. The services object must
            // be a ModuleCatalog that holds that command.
            var catalog = ctx.Services as ModuleCatalog
                ?? throw new CommandException("Copy to storeys is not here.");
            var copy = catalog.Command("element.copyToStoreys")
                ?? throw new CommandException("Copy to storeys is not here.");
            return copy.Handler(ctx, new JsonObject
            {
                ["ids"] = new JsonArray([.. boundIds.Select(b => (JsonNode)b.Id)]),
                ["storeyIds"] = copyIds.DeepClone(),
                ["hosted"] = true
            });
        });

        // Preview only: the trial entity comes from With and is never added or replaced in the
        // model.
        r.Query("balconyPreview", (q, a) =>
        {
            // A missing id is looked up as the empty string and ends in the same error.
            if (q.Model.Get(a["id"]?.GetValue<string>() ?? "") is not { Class: Class } b)
            {
                throw new CommandException("Not a balcony.");
            }
            var draft = Draft(q.Model, b, a["style"]?.GetValue<string>(),
                a["attrs"] as JsonObject);
            var trial = b.With(attrs: Merge(b.CloneAttrs(), draft));
            // A balcony without a frame returns just a problem message, with no layout.
            if (BalconyBuilder.Frame(q.Model, trial) is not { } f)
            {
                return new JsonObject { ["problem"] = "The balcony has no place." };
            }
            // The draft is passed to Build as well as being merged into the trial entity.
            var l = BalconyBuilder.Build(q.Model, trial, f, draft);
            var body = BalconyBuilder.Describe(q.Model, f, l);
            body["attrs"] = draft;
            // "problem" is set only when the layout has no parts, using the first builder note or
            // a fallback message; otherwise it is written as null.
            body["problem"] = l.Parts.Count == 0
                ? l.Notes.FirstOrDefault() ?? "The balcony has nothing to build." : null;
            return body;
        });
    }

    /// <summary>
    /// Mutates and returns into. Values are deep-cloned because a System.Text.Json node can belong
    /// to only one parent. A null value is stored as a null entry, not removed.
    /// </summary>
    static JsonObject Merge(JsonObject into, JsonObject fields)
    {
        foreach (var (k, v) in fields)
        {
            into[k] = v?.DeepClone();
        }
        return into;
    }

    /// <summary>
    /// Copies only the keys listed in BalconySpec.Keys from the balcony's read fields; a key the
    /// read result lacks becomes a null entry.
    /// </summary>
    static JsonObject StyleOf(Model.Entity b)
    {
        var f = BalconySpec.Read(b);
        var o = new JsonObject();
        foreach (var k in BalconySpec.Keys)
        {
            o[k] = f[k]?.DeepClone();
        }
        return o;
    }

    /// <summary>The stored balcony style with this id.</summary>
    public static Model.Entity RequireType(IModelView m, string? id)
        => m.Get(id ?? "") is { } t && t.Class == TypeClass
            ? t : throw new CommandException("The project has no such balcony style.");

    /// <summary>A built-in style, or the attributes of a stored one.</summary>
    static JsonObject? FieldsOfStyle(IModelView m, string? style)
    {
        // No style gives null, so Draft falls back to the balcony's own attributes.
        if (style is null) { return null; }
        // A stored type id is tried before a built-in style id, so a stored type wins if the two
        // ids are the same.
        return m.Get(style) is { Class: TypeClass } t
            ? BalconySpec.Read(t)
            : BalconySpec.StyleOf(style)?.Fields();
    }

    /// <summary>Attributes of a balcony with <paramref name="attrs"/> laid over them.</summary>
    static JsonObject Draft(IModelView m, Model.Entity b, string? style, JsonObject? attrs)
    {
        // The base is the named style's fields, or the balcony's current fields when no style is
        // given.
        var d = FieldsOfStyle(m, style) ?? BalconySpec.Read(b);
        // A style that is named but matches neither a stored type nor a built-in style is an
        // error.
        if (style is not null && FieldsOfStyle(m, style) is null)
        {
            throw new CommandException("There is no balcony style „" + style + "”.");
        }
        if (attrs is not null)
        {
            // Overrides are passed through BalconySpec.Clean before they touch the draft.
            var patch = BalconySpec.Clean(attrs);
            // A new kind brings its own support unless one is given.
            if (patch["kind"] is { } nk
                && (string?)nk != (string?)d["kind"]
                && patch["support"] is null)
            {
                // Example: the draft is cantilever and the patch says loggia with no support, so
                // support becomes SupportOf("loggia"). A patch that keeps the same kind leaves
                // support alone.
                patch["support"] = BalconySpec.SupportOf((string?)nk ?? "");
            }
            Merge(d, patch);
        }
        return d;
    }

    /// <summary>The project's stored type for a catalog style, made on first use.</summary>
    public static Model.Entity LibraryType(ICommandContext ctx, string id)
    {
        // The id must be a built-in style, otherwise the command fails.
        var style = BalconySpec.StyleOf(id)
            ?? throw new CommandException("There is no balcony style „" + id + "”.");
        // At most one stored type is reused per catalog id, found by its "library" attribute.
        var kept = ctx.Model.OfClass(TypeClass)
            .FirstOrDefault(t => t.Str("library") == id);
        if (kept is not null)
        {
            return kept;
        }
        // The catalog id is recorded so later calls find this type instead of making another.
        var values = style.Fields();
        values["library"] = id;
        // The style's materials are put into the project before the type that names them is added.
        BalconySpec.EnsureMaterials(ctx, values);
        var type = new Model.Entity(ctx.NewId(), TypeClass, style.Label, values, "USERDEFINED");
        ctx.Add(type);
        return type;
    }

    /// <summary>
    /// The id of a stored type is used as is; any other string is treated as a catalog id, and
    /// LibraryType rejects unknown ones.
    /// </summary>
    static Model.Entity TypeFor(ICommandContext ctx, string style)
    {
        var existing = ctx.Model.Get(style);
        return existing is { Class: TypeClass } ? existing : LibraryType(ctx, style);
    }

    /// <summary>The wall a point sits on or just behind, its along-wall station, and the
    /// side (±1) the point is on, or nothing if the point is in the middle of open space.</summary>
    public static (Model.Entity Wall, double Along, int Side)? WallAt(
        IModelView m, string storeyId, Vec2 p, double reach = 1.0)
    {
        (Model.Entity, double, int)? best = null;
        // Keeps the wall with the smallest perpendicular distance to the point.
        double bestDist = double.MaxValue;
        foreach (var wall in m.OfClass("IfcWall"))
        {
            // Walls on other storeys are skipped, and so are walls carrying balconyId, which
            // Loggia gives its back walls; a balcony therefore never lands on a loggia's back
            // wall.
            if (Spatial.StoreyOf(m, wall.Id)?.Id != storeyId || wall.Str("balconyId") is not null)
            {
                continue;
            }
            var section = Walls.Section(m, wall);
            // Walls with an empty section are skipped.
            if (section.Count == 0)
            {
                continue;
            }
            var curve = PathCurve.Of(wall);
            var along = Openings.AlongOf(wall, p);
            // The point's station must lie within the wall's length, with a 1e-6 tolerance at both
            // ends.
            if (along < -1e-6 || along > curve.Length + 1e-6)
            {
                continue;
            }
            var fr = Openings.FrameOf(m, wall, along);
            // Signed offset of the point from the wall's reference line at that station, measured
            // along the frame's left normal.
            var side = Vec2.Dot(p - (fr.Start + fr.Dir * along), fr.Left);
            // Half the wall's reach from its reference line: bands from -0.1 to 0.25 give 0.25, so
            // with reach 1.0 a point up to 1.25 away is accepted.
            var half = Math.Max(Math.Abs(section.Min(b => b.From)),
                Math.Abs(section.Max(b => b.To)));
            var dist = Math.Abs(side);
            // Using >= keeps the earlier wall when two are equally near.
            if (dist > half + reach || dist >= bestDist)
            {
                continue;
            }
            bestDist = dist;
            // A point exactly on the reference line counts as side +1.
            best = (wall, along, side >= 0 ? 1 : -1);
        }
        return best;
    }

    static Model.Entity Add(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        // Falls back to the first storey, and fails if the project has none.
        var storeyId = a["storeyId"]?.GetValue<string>()
            ?? Spatial.Storeys(m).FirstOrDefault()?.Id
            ?? throw new CommandException("The project has no storey.");
        Spatial.Require(m, storeyId, "IfcBuildingStorey");
        // Type source in order of priority: an explicit typeId, then the style argument, then the
        // built-in "cantilever".
        var type = a["typeId"]?.GetValue<string>() is { } tid
            ? RequireType(m, tid)
            : TypeFor(ctx, a["style"]?.GetValue<string>() ?? "cantilever");
        // The style's fields are copied into the new balcony, and cleaned attrs from the call
        // override them.
        var fields = BalconySpec.Read(type);
        if (a["attrs"] is JsonObject pen)
        {
            Merge(fields, BalconySpec.Clean(pen));
        }
        // A missing kind is treated as cantilever.
        var kind = fields["kind"]?.GetValue<string>() ?? "cantilever";
        var attrs = Merge(new JsonObject(), fields);
        attrs["exportAs"] = "IfcElementAssembly";
        attrs["objectType"] = "Balcony";
        // baseOffset defaults to 0 when absent or not a number.
        attrs["baseOffset"] = Zensaren.Model.Json.Number(a["baseOffset"]) ?? 0;
        // A contour of three or more points takes precedence over an edge or a point.
        if (Args.StoredPoints(a["contour"]) is { Count: >= 3 } trace)
        {
            // A traced polygon is an arbitrary deck — not the balcony presets' shapes.
            if (kind is "loggia" or "corner" or "mezzanine")
            {
                // Both the stored attribute and the local kind are reset, so later kind checks see
                // cantilever.
                attrs["kind"] = kind = "cantilever";
            }
            attrs["outline"] = "polygon";
            // A new balcony has no previous bows to keep.
            SetContour(attrs, a, trace, null);
        }
        else if (a["x1"] is not null && a["x2"] is not null)
        {
            // A drawn edge: the deck runs along it.
            var p1 = Args.Point(a, "x1", "y1");
            var p2 = Args.Point(a, "x2", "y2");
            var d = p2 - p1;
            // The edge must be at least 0.3 m long.
            if (d.Length < 0.3)
            {
                throw new CommandException("Draw the balcony's edge 300 mm long at least.");
            }
            // Centre, turn and width come from the edge: (0,0) to (0,4) gives at (0,2), rotation
            // 90 and width 4.
            attrs["at"] = new JsonArray { (p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2 };
            attrs["rotation"] = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 180 / Math.PI;
            attrs["width"] = Math.Round(d.Length, 4);
        }
        else
        {
            var p = Args.Point(a, "x", "y");
            // An explicitly picked wall has no distance check, and its side is taken against the
            // straight start-to-end direction. Without one, WallAt searches the storey.
            var hit = a["wallId"]?.GetValue<string>() is { } wid && m.Get(wid) is { Class: "IfcWall" } picked
                ? ((Model.Entity, double, int)?)(picked, Openings.AlongOf(picked, p),
                    Vec2.Dot(p - Walls.Start(picked),
                        (Walls.End(picked) - Walls.Start(picked)).Normalized().Perp) >= 0 ? 1 : -1)
                : WallAt(m, storeyId, p);
            // A mezzanine ignores any wall hit and is placed as a free balcony.
            if (hit is ({ } wall, var along, var side) && kind != "mezzanine")
            {
                var curve = PathCurve.Of(wall);
                // Width defaults to 3 when the style has none.
                var width = Zensaren.Model.Json.Number(fields["width"]) ?? 3;
                // A juliet balcony with no explicit width snaps to the nearest opening within half
                // that opening's width plus 0.5 m, centring on it and growing 0.2 m wider. An
                // opening 1.2 wide at 4.0, clicked at 4.6, gives along 4.0 and width 1.4.
                if (kind == "juliet" && a["attrs"]?["width"] is null
                    && Openings.PlacedOn(m, wall.Id)
                        .Where(o => Math.Abs(o.Along - along) < o.Width / 2 + 0.5)
                        .OrderBy(o => Math.Abs(o.Along - along)).FirstOrDefault()
                        is { Opening: not null } o)
                {
                    along = o.Along;
                    width = Math.Round(o.Width + 0.2, 4);
                    attrs["width"] = width;
                }
                if (kind == "corner")
                {
                    // A corner balcony sits at the nearer end of the wall.
                    var f = Openings.FrameOf(m, wall, along);
                    // The wall's thickness on the clicked side, taken from the frame's YMax or
                    // YMin.
                    var matched = Math.Abs(side > 0 ? f.YMax : f.YMin);
                    var rightward = along > curve.Length / 2 ? 1 : -1;
                    attrs["cornerSide"] = rightward * side > 0 ? "right" : "left";
                    // Example: wall length 6, click at 5, side +1, YMax 0.15, width 2. That gives
                    // rightward 1, along 6 + 0.15 - 1 = 5.15, and cornerSide "right".
                    along = (rightward > 0 ? curve.Length : 0) + rightward * matched
                        - rightward * width / 2;
                }
                else
                {
                    // Keeps the deck within the wall. If the wall is shorter than the width, both
                    // bounds become half its length: length 2 and width 3 give along 1.
                    along = Math.Clamp(along, Math.Min(width / 2, curve.Length / 2),
                        Math.Max(curve.Length - width / 2, curve.Length / 2));
                }
                attrs["wallId"] = wall.Id;
                attrs["along"] = Math.Round(along, 4);
                attrs["side"] = side;
            }
            else
            {
                // A loggia with no wall hit is refused instead of being placed free.
                if (kind == "loggia")
                {
                    throw new CommandException("A loggia is cut into a wall: click on a wall.");
                }
                attrs["at"] = new JsonArray { p.X, p.Y };
                // A free balcony takes the given rotation, or 0.
                attrs["rotation"] = Zensaren.Model.Json.Number(a["rotation"]) ?? 0;
            }
        }

        // The style's materials must exist in the project.
        BalconySpec.EnsureMaterials(ctx, attrs);

        // The name's number comes from Numbering over the existing balconies.
        var b = new Model.Entity(ctx.NewId(), Class,
            $"Balcony {Numbering.Next(m.OfClass(Class))}", attrs, "USERDEFINED");
        ctx.Add(b);
        // Containment and the type link are made before Settle, because Rehost and Loggia compare
        // storeys found through Spatial.
        Spatial.Contain(ctx, storeyId, b.Id);
        ctx.Relate("IfcRelDefinesByType", type.Id, b.Id);
        return Settle(ctx, b);
    }

    /// <summary>Restyles, moves or reshapes a balcony.</summary>
    public static Model.Entity Update(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        // The id must name a balcony.
        if (m.Get(a["id"]?.GetValue<string>() ?? "") is not ({ Class: Class } b))
        {
            throw new CommandException("Not a balcony.");
        }
        var style = a["style"]?.GetValue<string>();
        var draft = Draft(m, b, style, a["attrs"] as JsonObject);
        var attrs = Merge(b.CloneAttrs(), draft);
        // Only an explicit style rebinds the type; attribute changes alone leave the type link as
        // it was.
        if (style is not null)
        {
            ctx.Relate("IfcRelDefinesByType", TypeFor(ctx, style).Id, b.Id);
        }
        // A dragged point on a hosted balcony becomes its station, clamped to [0, wall length]
        // without the width margin that Add applies; a free balcony just moves.
        if (a["x"] is not null && a["y"] is not null) // dragged to a new place
        {
            var p = Args.Point(a, "x", "y");
            if (m.Get(b.Str("wallId") ?? "") is { Class: "IfcWall" } host)
            {
                attrs["along"] = Math.Round(
                    Math.Clamp(Openings.AlongOf(host, p), 0, PathCurve.Of(host).Length), 4);
            }
            else
            {
                attrs["at"] = new JsonArray { p.X, p.Y };
            }
        }
        // An explicit along overrides the dragged station and is not clamped.
        if (Zensaren.Model.Json.Number(a["along"]) is { } alongArg)
        {
            attrs["along"] = alongArg;
        }
        // A new contour keeps the bows that still fit it.
        if (Args.StoredPoints(a["contour"]) is { Count: >= 3 } trace)
        {
            // The balcony's current bows are handed in as the previous ones, so SetContour can
            // keep those that still fit.
            SetContour(attrs, a, trace,
                ArcOutline.RisesOf(b, "contour", "arcs"));
        }
        BalconySpec.EnsureMaterials(ctx, attrs);
        return Settle(ctx, b.With(attrs: attrs));
    }

    /// <summary>Writes a traced contour's points and its bows, a bow re-held if it
    /// still fits.</summary>
    static void SetContour(JsonObject attrs, JsonObject a,
        IReadOnlyList<Vec2> contour, double[]? was)
    {
        // Combines the arcs argument, the point count and the previous bows into one rise per
        // edge, or null.
        var rises = ArcOutline.RisesArg(a["arcs"], contour.Count, was);
        if (rises is not null)
        {
            // The whole outline is checked before each rise is limited against its edge's chord;
            // the last edge wraps from the final point back to the first.
            ArcOutline.Check(contour, rises, "A balcony");
            for (var i = 0; i < rises.Length; i++)
            {
                rises[i] = PathCurve.CheckRise(rises[i],
                    (contour[(i + 1) % contour.Count] - contour[i]).Length);
            }
        }
        attrs["contour"] = new JsonArray([.. contour.Select(p => (JsonNode)
            new JsonArray { p.X, p.Y })]);
        // Rises are written only when there is exactly one per contour point; otherwise null is
        // written.
        ArcOutline.Write(attrs,
            rises is not null && rises.Length == contour.Count ? rises : null);
    }

    /// <summary>
    /// Saves a balcony and what follows it: the wall of its own storey it is hosted on, its
    /// place and turn along that wall, and a loggia's recess and back wall.
    /// </summary>
    public static Model.Entity Settle(ICommandContext ctx, Model.Entity b)
    {
        // Stored first, so Rehost reads the current attributes.
        ctx.Replace(b);
        Rehost(ctx, b.Id);
        // Read again because Rehost may have replaced the entity.
        b = ctx.Model.Get(b.Id)!;
        if (b.Str("wallId") is not null)
        {
            // For a hosted balcony, at and rotation are cached from the builder's frame, rounded
            // to 6 places.
            var f = BalconyBuilder.Frame(ctx.Model, b);
            if (f is not null && f.Wall is not null)
            {
                var attrs = b.CloneAttrs();
                attrs["at"] = new JsonArray { Math.Round(f.At.X, 6), Math.Round(f.At.Y, 6) };
                attrs["rotation"] = Math.Round(f.Rotation, 6);
                b = b.With(attrs: attrs);
                ctx.Replace(b);
            }
        }
        // Runs for every balcony, not just loggias, so a former loggia's recess and back wall are
        // removed.
        Loggia(ctx, b);
        return ctx.Model.Get(b.Id)!;
    }

    /// <summary>
    /// Moves a balcony whose host wall is on another storey onto the wall of its own storey
    /// that has the same start and end.
    /// </summary>
    static void Rehost(ICommandContext ctx, string id)
    {
        var m = ctx.Model;
        // Nothing to do when the balcony is unhosted or its host is not a wall.
        if (m.Get(id) is not { } b || m.Get(b.Str("wallId") ?? "") is not ({ Class: "IfcWall" } old))
        {
            return;
        }
        // Also nothing to do when the balcony has no storey, or its host is already on that
        // storey.
        if (Spatial.StoreyOf(m, b.Id)?.Id is not { } storey
            || Spatial.StoreyOf(m, old.Id)?.Id == storey)
        {
            return;
        }
        var from = Walls.Start(old);
        var to = Walls.End(old);
        // Takes the first wall on the balcony's storey whose start and end both lie within 1e-4 of
        // the old host's; a reversed wall does not match.
        if (m.OfClass("IfcWall").FirstOrDefault(w => Spatial.StoreyOf(m, w.Id)?.Id == storey
            && (Walls.Start(w) - from).Length < 1e-4 && (Walls.End(w) - to).Length < 1e-4)
            is not { } neu)
        {
            // With no match the old wallId stays, and Loggia then drops the recess because the
            // storeys differ.
            return;
        }
        var attrs = b.CloneAttrs();
        attrs["wallId"] = neu.Id;
        ctx.Replace(b.With(attrs: attrs));
    }

    /// <summary>
    /// Copies the host wall's top settings onto <paramref name="attrs"/>, clearing those
    /// the host doesn't have.
    /// </summary>
    static void CopyTop(Model.Entity host, JsonObject attrs)
    {
        // Copies each of the two top keys from the host, or removes it when the host has none.
        foreach (var k in new[] { "top", "topOffset" })
        {
            if (host.Attrs[k] is { } v) { attrs[k] = v.DeepClone(); }
            else { attrs.Remove(k); }
        }
    }

    /// <summary>The opening a loggia cuts into its wall.</summary>
    public static Model.Entity? RecessOf(IModelView m, string balconyId)
        => m.OfClass("IfcOpeningElement").FirstOrDefault(o => o.Str("balconyId") == balconyId);

    /// <summary>The back wall a loggia builds behind its recess, if one is wanted.</summary>
    public static Model.Entity? BackWallOf(IModelView m, string balconyId)
        => m.OfClass("IfcWall").FirstOrDefault(o => o.Str("balconyId") == balconyId);

    /// <summary>
    /// Keeps a loggia's recess (and its back wall) in step with the loggia on its storey, and
    /// drops both when the loggia isn't one any more — or has left the wall it was cut into.
    /// </summary>
    static void Loggia(ICommandContext ctx, Model.Entity b)
    {
        var m = ctx.Model;
        var rec = RecessOf(m, b.Id);
        var back = BackWallOf(m, b.Id);

        // A host counts only when the balcony is a loggia and its wall exists, has a non-empty
        // section and is on the balcony's storey.
        var host = b.Str("kind") == "loggia"
            && m.Get(b.Str("wallId") ?? "") is { Class: "IfcWall" } wall
            && Walls.Section(m, wall).Count > 0
            && Spatial.StoreyOf(m, wall.Id)?.Id == Spatial.StoreyOf(m, b.Id)?.Id
            ? wall : null;
        const double minWidth = 0.3;
        // Without a host, any recess and back wall tied to this balcony are removed.
        if (host is null)
        {
            if (rec is not null)
            {
                ctx.Remove(rec.Id);
            }
            if (back is not null)
            {
                ctx.Remove(back.Id);
            }
            return;
        }
        var fields = BalconySpec.Read(b);
        // Width has a 0.3 m floor and defaults to 3; depth is at least 0 and defaults to 1.5.
        var width = Math.Max(minWidth, Zensaren.Model.Json.Number(fields["width"]) ?? 3);
        var depth = Math.Max(0, Zensaren.Model.Json.Number(fields["depth"]) ?? 1.5);
        // Recess height defaults to 2.6 with a 1.8 floor, and the wall height cap comes last, so a
        // wall under 1.8 m gives its own height.
        var rh = Math.Min(Math.Max(1.8, Zensaren.Model.Json.Number(fields["recessHeight"]) ?? 2.6),
            Walls.HeightOf(m, host));
        // The side cheeks of the recess: 5 cm at least.
        const double cheek = 0.05;
        var cheekThickness = Math.Max(cheek,
            Zensaren.Model.Json.Number(fields["cheekThickness"]) ?? 0.2);
        var along = b.Num("along", 0);
        // A recess left in a different wall is removed and made again in the current host.
        if (rec is not null && Openings.WallOf(m, rec.Id)?.Id != host.Id)
        {
            ctx.Remove(rec.Id); // the loggia moved to another wall
            rec = null;
        }
        if (rec is null)
        {
            // A new recess starts at sill 0, is named "Loggia" and is tagged with the balcony id,
            // which RecessOf uses to find it.
            var made = Openings.AddBare(ctx, host, along, 0, width, rh);
            var a = made.CloneAttrs();
            a["balconyId"] = b.Id;
            ctx.Replace(made.With("Loggia", a));
        }
        else
        {
            // The existing recess is checked against the wall with its own id passed in, before it
            // is resized.
            Openings.CheckFits(m, host, along, 0, width, rh, rec.Id);
            var a = rec.CloneAttrs();
            a["along"] = along;
            a["sill"] = 0d;
            a["width"] = width;
            a["height"] = rh;
            ctx.Replace(rec.With(attrs: a));
        }

        var frame = Openings.FrameOf(m, host, along);
        var side = b.Num("side", 1) < 0 ? -1 : 1;
        // Full wall thickness at the loggia's station.
        var matched = frame.YMax - frame.YMin;
        // A back wall is built only when backWall is true, the depth exceeds the wall thickness
        // plus 5 cm, and the host is straight. With thickness 0.3, depth 1.5 builds one; depth 0.3
        // does not, and removes an existing one.
        if (fields["backWall"] is JsonValue backWall && backWall.TryGetValue<bool>(out var wanted) && wanted
            && depth > matched + cheek
            && !PathCurve.Of(host).IsArc) // a curved host wall gets no back wall
        {
            // Offset by the depth from the reference line, on the side opposite the balcony.
            var inner = frame.Left * (-side * depth);
            // The back wall spans the recess plus one cheek at each end: along 3, width 2 and
            // cheek 0.2 give stations 1.8 and 4.2.
            var innerA = frame.Start + frame.Dir * (along - width / 2 - cheekThickness) + inner;
            var innerB = frame.Start + frame.Dir * (along + width / 2 + cheekThickness) + inner;
            if (back is null)
            {
                var storey = Spatial.StoreyOf(m, host.Id)?.Id ?? Spatial.StoreyOf(m, b.Id)!.Id;
                // A new back wall takes the host's top, base offset and wall type.
                var id = Walls.AddUnjoined(ctx, storey, innerA, innerB,
                    WallTop.Stored(host), host.Num("baseOffset", 0),
                    Walls.TypeOf(m, host.Id));
                // Read again from the model, then tagged with balconyId so BackWallOf finds it and
                // WallAt ignores it.
                back = m.Get(id.Id)!;
                var a = back.CloneAttrs();
                a["balconyId"] = b.Id;
                CopyTop(host, a);
                ctx.Replace(back.With(back.Name + " (loggia)", attrs: a));
                // The back wall's layers face the same way as the host's.
                var hostU = Walls.UsageOf(m, host.Id) is { } hu ? Zensaren.Model.Layers.ReadUsage(hu)?.Negative : null;
                var backU = Walls.UsageOf(m, back.Id) is { } bu ? Zensaren.Model.Layers.ReadUsage(bu)?.Negative : null;
                if (hostU is not null && backU is not null && hostU != backU)
                {
                    Walls.Flip(ctx, m.Get(back.Id)!, "y");
                }
            }
            else
            {
                // An existing back wall is moved and follows the host's height, base offset and
                // top.
                var attrs = back.CloneAttrs();
                attrs["start"] = new JsonArray { innerA.X, innerA.Y };
                attrs["end"] = new JsonArray { innerB.X, innerB.Y };
                attrs["height"] = WallTop.Stored(host);
                attrs["baseOffset"] = host.Num("baseOffset", 0);
                CopyTop(host, attrs);
                ctx.Replace(back.With(attrs: attrs));
            }
            // Returning here stops the removal below from running.
            return;
        }
        // No longer wanted, or the loggia is too shallow to need one — drop it.
        if (back is not null)
        {
            // Reached when a back wall isn't wanted or the loggia is too shallow.
            ctx.Remove(back.Id);
        }
    }

    /// <summary>
    /// On a plan, the dashed outlines of the balconies on the storey above that have a slab
    /// (loggias and mezzanines left out, as are hidden elements).
    /// </summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Marks are drawn only on plan views.
        if (c.Kind != "plan")
        {
            yield break;
        }
        // Not on a site plan.
        if (c.View.Str("site") is not null)
        {
            yield break;
        }
        var m = c.Model;
        // Storeys are sorted by elevation, so "above" means only the next storey up from the
        // view's.
        var storeys = Spatial.Storeys(m).OrderBy(s => s.Num("elevation", 0)).ToList();
        var at = storeys.FindIndex(s => s.Id == c.View.Str("storeyId"));
        // A view with no storey, or one on the top storey, gets no marks.
        if (at < 0 || at + 1 >= storeys.Count)
        {
            yield break;
        }
        var above = storeys[at + 1].Id;
        var hidden = ViewHiding.Hidden(c.View);
        foreach (var b in m.OfClass(Class))
        {
            // Skips hidden balconies, those on other storeys, and loggias and mezzanines.
            var overhead = hidden.Contains(b.Id)
                || Spatial.StoreyOf(m, b.Id)?.Id != above
                || b.Str("kind") is "loggia" or "mezzanine";
            if (overhead)
            {
                continue;
            }
            var layout = BalconyBuilder.Build(m, b);
            if (layout is null)
            {
                continue;
            }
            var f = BalconyBuilder.Frame(m, b);
            // A balcony without a frame or a slab gets no mark.
            if (f is null || !layout.HasSlab)
            {
                continue;
            }
            var mark = new ViewMark { Under = true };
            // The layout outline is mapped through the frame into plan coordinates and then into
            // the view, and drawn closed and dashed (3, 1.5) on BALCONY-OVERHEAD with a 0.18 line
            // width.
            mark.Polyline([.. layout.Outline.Select(p => c.Map(f.Plan(p)))], true,
                "BALCONY-OVERHEAD", 0.18, "#000000", [3, 1.5]);
            yield return mark;
        }
    }
}
