using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// The rebar module. A bar is an entity drawn on a view, so it is drawn on the
/// view it was drawn on, and the schedule reads the model's bars as they are.
/// </summary>
public sealed class RebarModule : IZensarenModule, IViewAnnotations, IElementPlacement, IDeletion
{
    public string Id => "rebar";

    public string Name => "Rebar 2D";

    public void Register(IModuleRegistry r)
    {
        // The bar as an annotation.
        r.Class(new(
            "ZensarenRebar",
            "Bar",
            [
                new("mark", "Mark", "number", 1, null, null),
                new("count", "Count", "number", 1, null, null),
                new("diameter", "Diameter", "length", 0.004, 0.050, null),
                new("steel", "Steel", "choice", null, null, RebarShapes.Steels),
                new("view", "Seen", "choice", null, null, Rebars.Views),
                new("rotation", "Rotation (°)", "angle", null, null, null),
                new("excludeSchedule", "Not in the schedule", "bool", null, null, null),
                new("layer", "Layer", "text", null, null, null),
                new("lapOffset", "Drawn beside its lap", "length", null, null, null),
                new("partition", "Partition", "text", null, null, null)
            ],
            "#0f766e", "annotation"));
        // A distribution: bars at a step along a path.
        r.Class(new(
            "ZensarenRebarRun",
            "Bar distribution",
            [
                new("mark", "Mark", "number", 1, null, null),
                new("count", "Bars at each position", "number", 1, null, null),
                new("diameter", "Diameter", "length", 0.004, 0.050, null),
                new("step", "Step", "length", 0.010, null, null),
                new("size", "Drawn length", "length", 0.010, null, null),
                new("show", "Shown", "choice", null, null, Rebars.Shows),
                new("steel", "Steel", "choice", null, null, RebarShapes.Steels),
                new("excludeSchedule", "Not in the schedule", "bool", null, null, null),
                new("partition", "Partition", "text", null, null, null)
            ],
            "#1d4ed8", "annotation"));

        // The shape catalogue, for the inspector's choice list.
        r.Catalog("shapes", new JsonObject
        {
            ["shapes"] = new JsonArray(RebarShapes.Catalogue.Select(s => (JsonNode)new JsonObject
            {
                ["code"] = s.Code,
                ["label"] = s.Label,
                ["layer"] = s.Layer,
                ["diameter"] = s.DefaultDiameter,
                ["freeVertices"] = s.FreeVertices,
                ["hooks"] = s.BornHooks is not null,
                ["params"] = new JsonArray(s.Params.Select(p => (JsonNode)new JsonObject
                {
                    ["key"] = p.Key,
                    ["label"] = p.Label,
                    ["default"] = p.Default,
                    ["min"] = p.Min
                }).ToArray())
            }).ToArray()),
            ["diameters"] = new JsonArray(RebarShapes.Diameters.Select(d => (JsonNode)d).ToArray()),
            ["steels"] = new JsonArray(RebarShapes.Steels.Select(s => (JsonNode)s).ToArray()),
            ["views"] = new JsonArray(Rebars.Views.Select(s => (JsonNode)s).ToArray()),
            ["settings"] = new RebarSettings(true, 2.5, 7.5, "SD40", false, 0.025, null, 12, null, "{prefix}{n}", null)
                .Resolved(),
            ["labelTokens"] = new JsonArray(LabelStyle.Tokens.Select(s => (JsonNode)s).ToArray())
        });

        r.Service<IViewAnnotations>(this);
        r.Service<IIfcRebars>(new RebarIfc());
        RebarNotation.Register(r);
        RebarSets.Register(r);
        r.Service<IDeletionFollowers>(new RebarSetHosts());
        RebarRuleSection.Register(r);
        r.Command("alongOutline", "Bar along edges", (ctx, a) =>
        {
            // Lay bars along the edge of what a view cuts, so the bar nests in
            // it exactly: the outline comes from the drawing, not from typed
            // coordinates, and the cover is measured from that edge.
            var plan = Views.Find(ctx.Model, (string?)a["viewId"] ?? "")
                ?? throw new CommandException("A bar is drawn on a view.");
            // A point is optional here, so the edge picked can come from the host alone.
            var at = Args.TryPoint(a["at"]);
            var hit = RebarLinework.Outline(ctx, plan, (string?)a["hostId"], at)
                ?? throw new CommandException(
                    "The view does not cut an element there: draw the bar in a section through it.");
            var (_, vertices) = hit;
            var diameter = Json.Number(a["diameter"]) ?? 0.012;
            var cover = Json.Number(a["cover"]) ?? 0.030;
            if (cover < 0 || cover > 0.5)
                throw new CommandException("The cover is 0 to 500 mm.");
            // An entry that is not a number becomes -1, an index no edge has.
            var edges = (a["edges"] as JsonArray)?.Select(x => (int)(Json.Number(x) ?? -1.0)).ToList();
            // The centreline is the outline pushed by the cover plus half the
            // thickness, so the bar's surface sits on the cover.
            var bar = RebarLinework.AlongOutline(vertices, edges, cover + diameter / 2);
            bar["viewId"] = plan.Id;
            bar["diameter"] = diameter;
            foreach (var key in new[] { "steel", "hooks", "count", "mark" })
                if (a[key] is not null) bar[key] = a[key]!.DeepClone();
            // The bar is made by the registered add command, so it is checked and numbered the
            // same way as one drawn by hand.
            var add = (ctx.Services as ModuleCatalog)?.Command("rebar.add")
                ?? throw new CommandException("No bars here.");
            return add.Handler(ctx, bar);
        });
        RebarShapeData.Register(r);
        RebarBvbs.Register(r);
        r.Service<LineworkConverter>(RebarLinework.Bars);
        r.Service<IElementPlacement>(this);
        r.Service<IDeletion>(this);
        r.Service<IDeletionFollowers>(new RebarHosts());
        r.Service<ISplitFollower>(new RebarParts());
        r.Service<IScheduleSource>(new RebarSchedule());
        RebarSchedule.RegisterTemplate(r);

        r.Command("add", "Bar", (ctx, a) =>
        {
            a = UserShape(ctx.Model, a);
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "")
                       ?? throw new CommandException("A bar is drawn on a view.");
            var shape = (string?)a["shape"] ?? "straight";
            var def = RebarShapes.Def(shape);
            var attrs = new JsonObject
            {
                ["viewId"] = view.Id,
                ["shape"] = shape,
                ["at"] = Rebars.J(Args.Point(a["at"], "the bar's point")),
                ["diameter"] = def.DefaultDiameter,
                ["mark"] = Rebars.NextMarkFor(ctx.Model, PartitionArg(a), shape, (string?)a["markPrefix"]),
                ["count"] = 1
            };
            // A polyline shape given no vertices starts from its definition's vertices at default
            // parameters, so it is never drawn without points.
            if (def.FreeVertices && a["vertices"] is null)
                attrs["vertices"] = new JsonArray(def.Vertices(new Dictionary<string, double>())
                    .Select(Rebars.J).ToArray());
            // The arguments are copied before the rules complete them, so the caller's object is
            // never changed.
            a = (JsonObject)a.DeepClone();
            // The rules fill in what the caller left out, for the diameter given or the shape's
            // default.
            RebarRuleSection.Complete(ctx.Model, a, Json.Number(a["diameter"]) ?? def.DefaultDiameter, shape);
            Write(attrs, a, ctx.Model, run: false);
            // A bar given no host takes the element at its point, laid across it once.
            if (a["host"] is null
                && Rebar3D.HostAt(ctx, view, Rebars.At(new("", "ZensarenRebar", "", attrs))) is { } host)
            {
                attrs["host"] = host;
                // An across set by the caller is kept; the default is one copy, laid by the cover,
                // at a 50 mm step.
                if (attrs["across"] is null)
                    attrs["across"] = new Rebar3D.Across(1, "cover", 0.05, 0).ToJson();
            }
            // After Write, so a user shape's definition stays on the bar even when Write took it
            // off for a catalogue shape.
            KeepShape(attrs, a);
            var entity = new Entity(ctx.NewId(), "ZensarenRebar",
                $"{def.Label} {Rebars.Mark(new("", "ZensarenRebar", "", attrs))}", attrs);
            ctx.Add(entity);
            return new JsonObject { ["id"] = entity.Id };
        });
        r.Command("update", "Bar", (ctx, a) =>
        {
            a = UserShape(ctx.Model, a);
            var cur = Require(ctx.Model, (string?)a["id"], "ZensarenRebar");
            var attrs = cur.CloneAttrs();
            Write(attrs, a, ctx.Model, run: false);
            ctx.Replace(cur.With(attrs: attrs));
            return null;
        });
        // A grip: the bar moves from where it is, so it does not jump to the
        // origin, and an anchor grip resizes the bar.
        r.Command("grip", "Bar grip", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"], "ZensarenRebar");
            var spec = Rebars.SpecOf(e);
            var at = Rebars.At(e);
            var key = (string?)a["key"] ?? "";
            var point = Args.Point(a["point"], "the grip's point");
            var attrs = e.CloneAttrs();
            if (key == "at")
            {
                attrs["at"] = Rebars.J(point);
            }
            else if (RebarAnchors.IsAnchor(key))
            {
                // An anchor is a size of the bar, set from where the grip is
                // dropped, at the bar's cover.
                var (cover, _) = RebarAnchors.CoverOf(ctx.Model, e, RebarSettings.Of(ctx.Model));
                // The drag returns both a new point and new parameters, since resizing from one
                // end moves the bar's reference point.
                var (place, resized) = RebarAnchors.Drag(spec, at, cover, key, point);
                attrs["at"] = Rebars.J(place);
                attrs["params"] = new JsonObject(
                    resized.Params.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
            }
            else
            {
                // The grip's point is first taken into the bar's own frame, so the stretch reads
                // it in the shape's coordinates.
                var stretched = RebarShapes.Apply(spec, key, RebarShapes.Local(spec, at, point));
                // A free-vertex shape stores its stretch as vertices; any other shape stores it as
                // parameters.
                if (stretched.Vertices is not null && RebarShapes.Def(spec.Shape).FreeVertices)
                    attrs["vertices"] = new JsonArray(stretched.Vertices.Select(Rebars.J).ToArray());
                else
                    attrs["params"] = new JsonObject(
                        stretched.Params.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
            }
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
        // The same bar, in another view.
        r.Command("duplicateAs", "Bar in another view", (ctx, a) =>
        {
            var source = Require(ctx.Model, (string?)a["id"], "ZensarenRebar");
            var attrs = source.CloneAttrs();
            var view = (string?)a["view"] ?? "section";
            if (!Rebars.Views.Contains(view))
                throw new CommandException($"A bar is seen from the front, the top, the side or in section, not „{view}”.");
            attrs["view"] = view;
            attrs["at"] = Rebars.J(Args.Point(a["at"], "where the copy goes"));
            // A second seeing of one bar, not a second bar.
            attrs["excludeSchedule"] = true;
            // The copy points back at the bar it shows.
            attrs["original"] = source.Id;
            // The source's label place belongs to the source's position, so the copy starts with
            // none.
            attrs.Remove("label");
            attrs.Remove("array");     // the copies stay with the original
            // Without a view id the copy stays on the source's view.
            if ((string?)a["viewId"] is { Length: > 0 } on)
                attrs["viewId"] = (Views.Find(ctx.Model, on)
                    ?? throw new CommandException("There is no such view.")).Id;
            var copy = new Entity(ctx.NewId(), "ZensarenRebar", source.Name, attrs);
            ctx.Add(copy);
            return new JsonObject { ["id"] = copy.Id };
        });
        r.Command("addRun", "Bar distribution", (ctx, a) =>
        {
            a = UserShape(ctx.Model, a);
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "")
                       ?? throw new CommandException("A distribution is drawn on a view.");
            var shape = (string?)a["shape"] ?? "stirrup";
            var def = RebarShapes.Def(shape);
            var start = Args.Point(a["start"], "the path's start");
            var end = Args.Point(a["end"], "the path's end");
            // Points closer than a micrometre give no direction for a path, so they are refused
            // before anything is stored.
            if (end - start is { } span && span.Length < 1e-6)
                throw new CommandException("A distribution needs two different points.");
            var attrs = new JsonObject
            {
                ["viewId"] = view.Id,
                ["shape"] = shape,
                ["start"] = Rebars.J(start),
                ["end"] = Rebars.J(end),
                ["diameter"] = def.DefaultDiameter,
                ["mark"] = Rebars.NextMarkFor(ctx.Model, PartitionArg(a), shape, (string?)a["markPrefix"]),
                ["count"] = 1,
                ["step"] = 0.150
            };
            a = (JsonObject)a.DeepClone();
            RebarRuleSection.Complete(ctx.Model, a, Json.Number(a["diameter"]) ?? def.DefaultDiameter, shape);
            // run: true makes Write check the path's ends again, after any start or end in the
            // arguments replaces the ones set here.
            Write(attrs, a, ctx.Model, run: true);
            KeepShape(attrs, a);
            var entity = new Entity(ctx.NewId(), "ZensarenRebarRun",
                $"{def.Label}s {Rebars.Mark(new("", "ZensarenRebarRun", "", attrs))}", attrs);
            ctx.Add(entity);
            return new JsonObject { ["id"] = entity.Id };
        });
        r.Command("updateRun", "Bar distribution", (ctx, a) =>
        {
            a = UserShape(ctx.Model, a);
            var cur = Require(ctx.Model, (string?)a["id"], "ZensarenRebarRun");
            var attrs = cur.CloneAttrs();
            Write(attrs, a, ctx.Model, run: true);
            ctx.Replace(cur.With(attrs: attrs));
            return null;
        });

        // ── Settings, on the project ──────────────────────────────────────
        r.Command("setSettings", "Rebar settings", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model)
                          ?? throw new CommandException("The model has no project.");
            var cur = RebarSettings.Of(ctx.Model);
            var steel = (string?)a["steel"] ?? cur.Steel;
            var labels = new Dictionary<string, JsonObject>(cur.Labels);
            if (a["labels"] is JsonObject patch)
                foreach (var (kind, one) in patch)
                {
                    if (!LabelStyle.Kinds.Contains(kind))
                        throw new CommandException(
                            "Labels are styled for bars, stirrups, columnBars, runs and sets, not „"
                            + kind + "”.");
                    // A null style from the patch takes the kind's custom style away, leaving the
                    // default.
                    var style = LabelStyle.Patch(labels.GetValueOrDefault(kind), one);
                    if (style is null)
                        labels.Remove(kind);
                    else
                        labels[kind] = style;
                }
            // A project started before the lap length was stored has none of it:
            // it stays so until one is set here.
            var lap = cur.LapLength;
            // A key given as null or zero clears the lap length; only a missing key keeps the
            // current one.
            if (a.ContainsKey("lapLength"))
            {
                lap = Json.Number(a["lapLength"]);
                // A lap of zero or less means none, not a refusal.
                if (lap is { } l && l <= 0) lap = null;
                if (lap is { } hi && hi > 5)
                    throw new CommandException("The lap length is 5 m at most.");
            }
            // The marks' format and heads.
            var (markFormat, heads) = RebarMarks.Patch(cur, a["marks"]);
            var updated = new RebarSettings(
                Flag("colorByDiameter", cur.ColorByDiameter, a),
                Span("textHeight", cur.TextHeight, 1, 10, a),
                Span("balloon", cur.Balloon, 3, 20, a),
                steel.Trim().Length > 0 ? steel.Trim() : cur.Steel,
                Flag("segmentLengths", cur.SegmentLengths, a),
                Span("cover", cur.Cover, 0, 0.2, a),
                labels,
                Span("stockLength", cur.StockLength, 1, 24, a),
                lap,
                markFormat,
                heads);
            var projectAttrs = project.CloneAttrs();
            projectAttrs["rebarSettings"] = updated.ToJson();
            ctx.Replace(project.With(attrs: projectAttrs));
            return null;
        });
        r.Command("placeLabel", "Place label", (ctx, a) =>
        {
            RebarLabels.Place(ctx, a);
            return null;
        });
        // Numbers the marks anew, in one partition when one is given.
        r.Command("renumber", "Renumber marks", (ctx, a) => new JsonObject
        {
            ["changed"] = RebarMarks.Renumber(ctx, a.ContainsKey("partition") ? (string?)a["partition"] ?? "" : null)
        });
        // A section taken here, where the user asks, across the element picked.
        r.Command("sectionHere", "Section here", (ctx, a) =>
        {
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "")
                ?? throw new CommandException("The section is inset in a view.");
            var picked = ctx.Model.Get((string?)a["id"] ?? "")
                ?? throw new CommandException("Pick the element to cut across.");
            // The click is on the element's face, so the section is taken there,
            // not at the view's middle. A plan is already cut at a storey, so a
            // plan click carries no height.
            var at = Args.Point(a["point"], "where to cut");
            var cutAt = at;
            double? cutAtZ = null;
            // A plan is already cut at a storey, so only other views turn the click into world
            // coordinates with a height.
            if (view.Str("kind") is not ("plan" or null))
            {
                var viewSpec = Views.Generate(ctx.Query, view).Item2
                    ?? throw new CommandException("The view cannot be drawn, so the click cannot be placed.");
                // The click is in the view's plane: origin plus Right times x plus Up times y
                // gives the world point.
                var world = viewSpec.Frame.Origin + viewSpec.Frame.Right * at.X
                            + viewSpec.Frame.Up * at.Y;
                cutAt = new(world.X, world.Y);
                cutAtZ = world.Z;
            }
            double? axis = null;
            // An element with a path is cut where the click projects onto it; otherwise at the
            // click's height above its own base.
            if (picked.Attrs["start"] is JsonArray && picked.Attrs["end"] is JsonArray)
                axis = PathCurve.Of(picked).Project(cutAt);
            else if (cutAtZ is { } z)
                // The height above the element's own base.
                axis = z - Spatial.Elevation(ctx.Model, picked) - picked.Num("baseOffset");
            var flip = (a["flip"] as JsonValue)?.TryGetValue(out bool f) == true && f;
            var section = AcrossSections.Create(ctx, picked.Id, axis, Json.Number(a["margin"]), flip,
                view.Str("discipline"), 20);
            // Only an explicit false skips the inset; a missing flag still places one.
            if ((a["inset"] as JsonValue)?.TryGetValue(out bool wanted) == true && !wanted)
                return new JsonObject { ["viewId"] = section.Id };
            // Just beside the view it was cut in, in the sheet's own measure.
            var scale = view.NumOrNull("scale") ?? 100.0;
            var margin = Json.Number(a["margin"]) ?? 0.5;
            var place = a["at"] is not null
                ? Args.Point(a["at"], "where the inset goes")
                : at + new Vec2(2 * margin + 0.5 + scale / 1000 * 15, 0);
            var inset = Insets.Create(ctx, view.Id, section.Id, place, null, true, null);
            return new JsonObject { ["viewId"] = section.Id, ["insetId"] = inset.Id };
        });

        r.Command("split", "Split bar", (ctx, a) =>
        {
            var bar = Require(ctx.Model, (string?)a["id"], "ZensarenRebar");
            return RebarSplit.Split(ctx, bar, a);
        });

        // ── Type stirrups, set on the type ───────────────────────────────
        r.Command("setTypeStirrups", "Stirrups on type", (ctx, a) =>
        {
            TypeStirrups.Set(ctx, a);
            return null;
        });
        // — Column bars, set on the type the same way —
        r.Command("setColumnBars", "Column bars", (ctx, a) =>
        {
            ColumnBars.Set(ctx, a);
            return null;
        });

        r.Query("partitions", (q, _) => new JsonArray(
            Rebars.Partitions(q.Model).Select(p => (JsonNode)p).ToArray()));
        r.Query("describe", (q, a) =>
        {
            var e = q.Model.Get((string?)a["id"] ?? "");
            if (e is not { Class: "ZensarenRebar" or "ZensarenRebarRun" })
                throw new CommandException("Not a bar.");
            var spec = Rebars.SpecOf(e);
            var length = RebarShapes.Length(spec);
            var info = new JsonObject
            {
                ["length"] = Math.Round(length, 4),
                // What is cut and bent: the drawn stroke, straightened.
                ["trueLength"] = Math.Round(RebarShapes.TrueLength(spec), 4),
                ["massPerMetre"] = Math.Round(RebarShapes.MassPerMetre(spec.Diameter), 4),
                // The bend radius and the mandrel.
                ["bendRadius"] = RebarShapes.RadiusOf(spec),
                ["mandrel"] = RebarShapes.MandrelOf(spec)
            };
            // The hooks at its ends, when it has any.
            var (hookStart, hookEnd) = RebarShapes.HooksOf(spec);
            if (hookStart is not null) info["hookStart"] = hookStart.ToJson();
            if (hookEnd is not null) info["hookEnd"] = hookEnd.ToJson();
            if (e.Class == "ZensarenRebar")
            {
                info["pieces"] = Rebars.Pieces(e);
                info["mass"] = Math.Round(length * RebarShapes.MassPerMetre(spec.Diameter)
                                          * Rebars.Pieces(e), 3);
                // The schedule's label card, as the inspector shows it.
                info["label"] = Rebars.Label(e, spec, RebarSettings.Of(q.Model).Notation);
                var at = Rebars.At(e);
                info["grips"] = new JsonArray(RebarShapes.Grips(spec).Select(g =>
                    (JsonNode)new JsonObject { ["key"] = g.Key, ["at"] = Rebars.J(RebarShapes.Place(spec, at, g.At)) }
                ).ToArray());
                var (cover, coverSource) = RebarAnchors.CoverOf(q.Model, e, RebarSettings.Of(q.Model));
                info["cover"] = Math.Round(cover, 6);
                info["coverSource"] = coverSource;
                info["anchors"] = AnchorsJson(spec, at, cover);
                var st = RebarSettings.Of(q.Model);
                info["splittable"] = RebarSplit.IsLongitudinal(spec.Shape);
                info["stockLength"] = st.StockLength;
                info["lap"] = Math.Round(st.LapOf(spec.Diameter), 4);
                // Only a bar that is split at laps can be longer than a stock bar; a millimetre's
                // thousandth of slack keeps a bar exactly at stock length from being flagged.
                if (RebarSplit.IsLongitudinal(spec.Shape) && length > st.StockLength + 1e-6)
                    info["overStock"] = true;
            }
            else
            {
                var (curve, marks, step, label) = Rebars.RunOf(e, spec, RebarSettings.Of(q.Model).Notation);
                info["positions"] = marks.Count;
                info["pathLength"] = Math.Round(curve.Length, 4);
                info["step"] = step;
                info["label"] = label;
                // The mass counts positions times bars at each position.
                info["mass"] = Math.Round(length * RebarShapes.MassPerMetre(spec.Diameter)
                                          * marks.Count * Rebars.Count(e), 3);
            }
            return info;
        });
        r.Query("splitPreview", (q, a) =>
        {
            var bar = q.Model.Get((string?)a["id"] ?? "")
                ?? throw new CommandException("Not a bar.");
            if (bar.Class != "ZensarenRebar")
                throw new CommandException("Not a bar.");
            return RebarSplit.Preview(RebarSettings.Of(q.Model), bar, a);
        });
        r.Query("settings", (q, _) => RebarSettings.Of(q.Model).Resolved());
        RebarBodies.Register(r);
    }

    /// <summary>A bar or a distribution of the given class, or a refusal.</summary>
    private static Entity Require(IModelView m, string? id, string cls)
    {
        // A missing id looks up an empty one, so it is refused like an unknown one.
        var e = m.Get(id ?? "");
        return e is null || e.Class != cls
            ? throw new CommandException(cls == "ZensarenRebar" ? "Not a bar." : "Not a bar distribution.")
            : e;
    }

    /// <summary>A flag from the arguments, or the current one when none is given.</summary>
    private static bool Flag(string key, bool fallback, JsonObject a)
        => (a[key] as JsonValue)?.TryGetValue(out bool v) == true ? v : fallback;

    /// <summary>A number from the arguments, or the current one, refused outside its range.</summary>
    private static double Span(string key, double fallback, double lo, double hi, JsonObject a)
    {
        var v = Json.Number(a[key]) ?? fallback;
        // Written negated so that NaN, which fails every comparison, is refused as well.
        if (!(v >= lo && v <= hi))
            throw new CommandException($"{key} is between {lo} and {hi}.");
        return v;
    }

    /// <summary>
    /// A user shape on a bar: where the caller names a stored shape by its
    /// id, its definition is registered and carried on the arguments, so the
    /// bar keeps it.
    /// </summary>
    private static JsonObject UserShape(IModelView m, JsonObject a)
    {
        var id = (string?)a["shapeId"];
        // No shape id, or an empty one, leaves the arguments as they are.
        if (id is null || id.Length <= 0) return a;
        var shape = RebarShapeData.DefOf(m, id)
            ?? throw new CommandException("There is no such bar shape.");
        // A copy is changed, so the caller's arguments keep no registered definition.
        a = (JsonObject)a.DeepClone();
        a["shape"] = RebarShapeData.Register((JsonNode)shape);
        a["shapeDef"] = RebarShapeData.Check(shape);
        return a;
    }

    private static void KeepShape(JsonObject attrs, JsonObject a)
    {
        if (a["shapeDef"] is JsonObject def)
        {
            attrs["shapeDef"] = def.DeepClone();
            attrs["shapeId"] = (string?)a["shapeId"];
        }
    }

    /// <summary>
    /// A bar's own mark prefix, trimmed, 8 characters at most; empty takes it off.
    /// </summary>
    internal static void WritePrefix(JsonObject attrs, JsonObject a)
    {
        var prefix = ((string?)a["markPrefix"])?.Trim() ?? "";
        if (prefix.Length > 8) throw new CommandException("A mark's prefix is 8 characters at most.");
        // An empty prefix removes the stored one; the 8 is counted after trimming.
        if (prefix.Length > 0) attrs["markPrefix"] = prefix; else attrs.Remove("markPrefix");
    }

    private static void Write(JsonObject attrs, JsonObject a, IModelView m, bool run)
    {
        if (a.ContainsKey("partition"))
        {
            var partition = PartitionArg(a);
            if (partition is { Length: > 0 }) attrs["partition"] = partition; else attrs.Remove("partition");
        }
        if (a.ContainsKey("markPrefix")) WritePrefix(attrs, a);
        // The shape changes first, so a new shape's own parameters — named
        // differently — are accepted instead of refused against the old one.
        if ((string?)a["shape"] is { } named)
        {
            // An unknown shape name is refused here, before anything is written.
            RebarShapes.Def(named);
            attrs["shape"] = named;
            if (!named.StartsWith("user:", StringComparison.Ordinal))
            {
                // A chosen catalogue shape sheds a stored one's definition.
                attrs.Remove("shapeDef");
                attrs.Remove("shapeId");
            }
            else KeepShape(attrs, a);
        }
        // Parameters and vertices are checked against the shape as now stored, new or old.
        var def = RebarShapes.Def((string?)attrs["shape"] ?? "straight");
        if (a["params"] is JsonObject supplied)
        {
            var pars = attrs["params"] as JsonObject ?? new JsonObject();
            foreach (var (key, node) in supplied)
            {
                var p = def.Params.FirstOrDefault(x => x.Key == key)
                         ?? throw new CommandException(
                             $"„{key}” is not a parameter of a {def.Label.ToLowerInvariant()} ({string.Join(", ", def.Params.Select(x => x.Key))}).");
                var v = Json.Number(node) ?? throw new CommandException($"{key} is a length.");
                // The 1e-9 slack lets a value read back at the rounded minimum through.
                if (v < p.Min - 1e-9)
                    throw new CommandException($"{p.Label} is {Math.Round(p.Min * 1000)} mm at least.");
                pars[key] = Math.Round(v, 6);
            }
            attrs["params"] = pars;
        }
        if (a["vertices"] is JsonArray pts)
        {
            if (!def.FreeVertices)
                throw new CommandException("Only a polyline bar has its own vertices.");
            var built = pts.Select(n => Args.Point(n, "a vertex")).ToList();
            // A polyline with fewer than two vertices has no segment to draw.
            if (built.Count < 2)
                throw new CommandException("A polyline bar has two vertices at least.");
            attrs["vertices"] = new JsonArray(built.Select(Rebars.J).ToArray());
        }
        if (a.ContainsKey("diameter"))
        {
            var d = Json.Number(a["diameter"]) ?? throw new CommandException("The diameter is a length.");
            if (d < 0.004 || d > 0.050) throw new CommandException("A bar is between 4 and 50 mm thick.");
            attrs["diameter"] = Math.Round(d, 6);
        }
        foreach (var key in new[] { "mark", "count" })
            if (a.ContainsKey(key))
            {
                var v = Json.Number(a[key]) ?? throw new CommandException($"{key} is a number.");
                // A mark and a count are whole numbers from 1; 2.4 is stored as 2 and 2.5 as 2
                // under banker's rounding.
                if (v < 1) throw new CommandException($"{key} is 1 at least.");
                if (key == "count" && v > 10000)
                    throw new CommandException($"A mark stands for {10000} bars at most.");
                attrs[key] = Math.Round(v);
            }
        if (a.ContainsKey("steel"))
        {
            var s = (string?)a["steel"];
            if (s is { Length: > 0 }) attrs["steel"] = s; else attrs.Remove("steel");
        }
        if (a.ContainsKey("layer"))
        {
            var layer = (string?)a["layer"];
            if (layer is { Length: > 0 }) attrs["layer"] = layer; else attrs.Remove("layer");
        }
        if (a.ContainsKey("excludeSchedule"))
        {
            // null or false both take the default off again.
            var flag = (a["excludeSchedule"] as JsonValue)?.TryGetValue(out bool x) == true && x;
            if (flag) attrs["excludeSchedule"] = true; else attrs.Remove("excludeSchedule");
        }
        if (a.ContainsKey("hooks"))
        {
            if (a["hooks"] is JsonObject hk)
            {
                var given = new JsonObject();
                foreach (var key in new[] { "start", "end" })
                {
                    if (hk[key] is JsonObject h)
                    {
                        // A hook given no angle turns 90°.
                        var angle = Json.Number(h["angle"]) ?? 90;
                        if (angle < 10 || angle > 180)
                            throw new CommandException("A hook turns between 10° and 180°.");
                        var length = Json.Number(h["length"])
                                     ?? RebarRuleSection.HookLength(m, Json.Number(attrs["diameter"]) ?? def.DefaultDiameter, angle);
                        given[key] = new Hook(angle, Math.Max(0, length),
                            (h["flip"] as JsonValue)?.TryGetValue(out bool fl) == true && fl).ToJson();
                    }
                    else if (hk.ContainsKey(key) && hk[key] is null)
                        given[key] = new JsonObject { ["angle"] = 0 };
                }
                if (given.Count > 0) attrs["hooks"] = given; else attrs.Remove("hooks");
            }
            else attrs.Remove("hooks");
        }
        // The label: an object patches its place and its style, anything
        // else takes it off.
        if (a.ContainsKey("label"))
        {
            if (a["label"] is JsonObject lab)
            {
                if (attrs["label"] is not JsonObject note)
                    attrs["label"] = note = new JsonObject();
                LabelPlace.Write(note, lab);
                if (lab.ContainsKey("style"))
                {
                    var style = LabelStyle.Patch(note["style"] as JsonObject, lab["style"]);
                    if (style is null) note.Remove("style"); else note["style"] = style;
                }
                // A label left empty after patching is taken off altogether.
                if (note.Count == 0) attrs.Remove("label");
            }
            else attrs.Remove("label");
        }

        if (!run)
        {
            if (a.ContainsKey("at")) attrs["at"] = Rebars.J(Args.Point(a["at"], "the bar's point"));
            if (a.ContainsKey("rotation")) attrs["rotation"] = Json.Number(a["rotation"]) ?? 0.0;
            foreach (var key in new[] { "mirrorX", "mirrorY" })
                if (a.ContainsKey(key))
                {
                    // A mirror is stored only when it is on: false, null or a
                    // value that is not a boolean take it off.
                    var on = (a[key] as JsonValue)?.TryGetValue(out bool v) == true && v;
                    if (on) attrs[key] = true; else attrs.Remove(key);
                }
            if (a.ContainsKey("view"))
            {
                var x = (string?)a["view"] ?? "front";
                if (!Rebars.Views.Contains(x))
                    throw new CommandException($"A bar is seen from the front, the top, the side or in section, not „{x}”.");
                // Front is the default view, so it is stored as no view at all.
                if (x == "front") attrs.Remove("view"); else attrs["view"] = x;
            }
            // An array of the same bar: anything but an object turns it back
            // into one bar.
            if (a.ContainsKey("array"))
            {
                if (a["array"] is JsonObject arr)
                {
                    var nx = Math.Max(1, Math.Round(Json.Number(arr["nx"]) ?? 1));
                    var ny = Math.Max(1, Math.Round(Json.Number(arr["ny"]) ?? 1));
                    // At most 1000 copies along each direction and 10000 in all: 100 by 100
                    // passes, 200 by 100 does not.
                    if (nx > 1000 || ny > 1000 || nx * ny > 10000)
                        throw new CommandException(
                            $"An array has {1000} copies at most along each direction and {10000} in all.");
                    // One copy in each direction is a single bar, so no array is stored.
                    if (nx * ny > 1)
                        attrs["array"] = new JsonObject
                        {
                            ["nx"] = nx,
                            ["dx"] = Json.Number(arr["dx"]) ?? 0.0,
                            ["ny"] = ny,
                            ["dy"] = Json.Number(arr["dy"]) ?? 0.0
                        };
                    else attrs.Remove("array");
                }
                else attrs.Remove("array");
            }
            if (a.ContainsKey("bendRadius"))
            {
                // A negative or non-numeric bend radius takes the bar's own radius off.
                if (Json.Number(a["bendRadius"]) is {} bendRadius and >= 0) attrs["bendRadius"] = bendRadius; else attrs.Remove("bendRadius");
            }
            if (a.ContainsKey("cover"))
            {
                if (a["cover"] is null) attrs.Remove("cover");
                else
                {
                    var cover = Json.Number(a["cover"]) ?? throw new CommandException("The cover is a length.");
                    if (cover < 0 || cover > 0.2)
                        throw new CommandException("The cover is between 0 and 200 mm.");
                    attrs["cover"] = Math.Round(cover, 6);
                }
            }
            if (a.ContainsKey("lapOffset"))
            {
                if (Json.Number(a["lapOffset"]) is { } off && Math.Abs(off) > 1e-9)
                    attrs["lapOffset"] = Math.Round(off, 6);
                else attrs.Remove("lapOffset");
            }
            if (a.ContainsKey("host"))
            {
                var host = (string?)a["host"];
                if (host is { Length: > 0 }) attrs["host"] = host; else attrs.Remove("host");
            }
            if (a.ContainsKey("across"))
            {
                // A bar laid several times across the drawing: the number, and
                // either the cover or a step between the copies.
                if (a["across"] is JsonObject acr)
                {
                    var count = (int)Math.Round(Json.Number(acr["count"]) ?? 1);
                    if (count < 1 || count > 40)
                        throw new CommandException(
                            "A bar is laid 1 to 40 times across the drawing.");
                    var mode = (string?)acr["mode"] ?? "cover";
                    if (mode is not ("cover" or "step"))
                        throw new CommandException(
                            "Bars across the drawing are laid by the cover or at a step.");
                    var step = Json.Number(acr["step"]) ?? 0.05;
                    if (step < 0.005) throw new CommandException("The step across is 5 mm at least.");
                    attrs["across"] = new Rebar3D.Across(count, mode, step, 0).ToJson();
                }
                else attrs.Remove("across");
            }
        }
        else
        {
            if (a.ContainsKey("start")) attrs["start"] = Rebars.J(Args.Point(a["start"], "the path's start"));
            if (a.ContainsKey("end")) attrs["end"] = Rebars.J(Args.Point(a["end"], "the path's end"));
            // Checked after both ends may have changed, so moving one end onto the other is
            // refused.
            if ((Rebars.P(attrs["end"]) - Rebars.P(attrs["start"])).Length < 1e-6)
                throw new CommandException("A distribution needs two different points.");
            if (a.ContainsKey("rise"))
            {
                if (Json.Number(a["rise"]) is { } riseVal && Math.Abs(riseVal) > 1e-9) attrs["rise"] = riseVal; else attrs.Remove("rise");
            }
            if (a.ContainsKey("step"))
            {
                var step = Json.Number(a["step"]) ?? throw new CommandException("The step is a length.");
                if (step < 0.010) throw new CommandException("The step is 10 mm at least.");
                attrs["step"] = Math.Round(step, 6);
            }
            if (a.ContainsKey("zones"))
            {
                if (a["zones"] is JsonArray zs
                    && zs.OfType<JsonObject>().Any(z => (Json.Number(z["step"]) ?? 0.010) < 0.010 - 1e-9))
                    throw new CommandException("A zone's step is 10 mm at least.");
                // Zones that cannot be read are dropped; none left takes the zones off.
                var scrubbed = (a["zones"] as JsonArray)?.Select(Runs.Zone.From).OfType<Runs.Zone>().ToList() ?? [];
                if (scrubbed.Count > 0)
                    attrs["zones"] = new JsonArray(scrubbed.Select(z => z.ToJson()).ToArray());
                else attrs.Remove("zones");
            }
            foreach (var key in new[] { "size", "side" })
                if (a.ContainsKey(key))
                {
                    // A size of zero or less is dropped; a side may be any number, zero included.
                    if (Json.Number(a[key]) is { } rv && (key != "size" || rv > 0))
                        attrs[key] = Math.Round(rv, 6);
                    else attrs.Remove(key);
                }
            if (a.ContainsKey("show"))
            {
                var show = (string?)a["show"] ?? "all";
                if (!Rebars.Shows.Contains(show))
                    throw new CommandException("A distribution shows all its bars, its ends, or one.");
                if (show == "all") attrs.Remove("show"); else attrs["show"] = show;
            }
        }
    }
    // ── IViewAnnotations ──────────────────────────────────────────────────

    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        var settings = RebarSettings.Of(c.Model);
        var hidden = (c.View.Attrs["hiddenLayers"] as JsonArray)?
            .Select(x => (string?)x).OfType<string>().ToHashSet() ?? new();
        // What the view hides of the bars.
        var scope = RebarVisibility.Of(c.Model, c.View);
        // A view that hides all of the bars draws nothing, labels included.
        if (scope.All) return [];
        var marks = new List<ViewMark>();
        // Every label's request, gathered and placed together at the end,
        // so a label never touches a line or another label.
        var labels = new List<LabelRequest>();
        foreach (var e in Rebars.On(c.Model, c.View.Id, "ZensarenRebar"))
        {
            if (scope.Hides(e)) continue;
            var mark = BarMark(c, settings, e, hidden, labels);
            if (mark is not null) marks.Add(mark);
        }
        foreach (var e in Rebars.On(c.Model, c.View.Id, "ZensarenRebarRun"))
        {
            if (scope.Hides(e)) continue;
            var mark = RunMark(c, settings, e, hidden, labels);
            if (mark is not null) marks.Add(mark);
        }
        // The types' stirrups, unless the view hides them.
        if (!scope.Stirrups)
        {
            marks.AddRange(TypeStirrups.Marks(c, settings, labels));
        }
        marks.AddRange(Rebar3D.Marks(c, settings, labels, scope.Hides));
        // The columns' longitudinal bars, unless the view hides them.
        if (!scope.Longitudinal) marks.AddRange(ColumnBars.Marks(c, settings, labels));
        // The bar sets, unless the view hides them.
        if (!scope.Sets) marks.AddRange(RebarSets.Marks(c, settings, labels, scope.Hides));
        // Every label, each at a place of its own.
        RebarLabels.Draw(c, settings, labels);
        return marks;
    }

    /// <summary>
    /// The bar's pen width: its diameter at the view's scale, never thinner than 0.25.
    /// </summary>
    private static double Width(RebarSpec s, ViewContext c)
        => Math.Max(0.25, s.Diameter * 1000 / c.Scale);

    /// <summary>
    /// The bar's colour, keyed by its diameter, or black when the settings
    /// colour none.
    /// </summary>
    private static string Color(RebarSettings st, RebarSpec s)
        => st.ColorByDiameter ? RebarShapes.ColorOf(s.Diameter) : "#000000";

    /// <summary>
    /// One view's sight of a single bar: a line per point, at the bar's width
    /// in the view's scale, in the bar's own layer and diameter colour.
    /// </summary>
    private static ViewMark? BarMark(ViewContext c, RebarSettings st, Entity e, HashSet<string> hidden,
                                     List<LabelRequest> labels)
    {
        var s = Rebars.SpecOf(e);
        var layer = e.Str("layer") ?? RebarShapes.Def(s.Shape).Layer;
        if (hidden.Contains(layer)) return null;
        var at = Rebars.At(e);
        var mark = new ViewMark(e.Id);
        var name = Color(st, s);
        var w = Width(s, c);
        var view = e.Str("view") ?? "front";
        var (nx, dx, ny, dy) = Rebars.Array(e);
        // A single dot is the same round in every direction it is drawn along.
        if (s.Shape == "dot") view = "section";
        var nominal = RebarShapes.Chain(RebarShapes.Segments(s).ConvertAll(x => RebarShapes.Place(s, at, x)));
        var (min, max) = RebarShapes.Extent(s);
        var lay = RebarShapes.Nominal(s).ConvertAll(p => RebarShapes.Place(s, at, p));
        // A bar drawn beside its lap: shifted off the line.
        var onLap = Vec2.Zero;
        // A lap offset needs a direction, so a bar with fewer than two nominal points is not
        // shifted.
        if (e.NumOrNull("lapOffset") is { } lapOffset && Math.Abs(lapOffset) > 1e-9 && lay.Count >= 2)
        {
            var d0 = (lay[1] - lay[0]).Normalized();
            // The shift goes perpendicular to the first segment, by the offset plus half a
            // millimetre on the paper on the same side.
            onLap = d0.Perp * (lapOffset + Math.Sign(lapOffset) * 0.5 * c.Mm);
        }
        for (var by = 0; by < nx; by++)
            for (var bz = 0; bz < ny; bz++)
            {
                var off = new Vec2(by * dx, bz * dy) + onLap;
                switch (view)
                {
                    case "top":
                        // Seen from above the bar is a line across its width.
                        mark.Line(RebarShapes.Place(s, at, new Vec2(min.X, 0)) + off,
                                  RebarShapes.Place(s, at, new Vec2(max.X, 0)) + off,
                                  layer, w, name);
                        // A top, side or section view draws no nominal axis, so the loop moves on
                        // to the next copy.
                        continue;
                    case "side":
                        mark.Line(RebarShapes.Place(s, at, new Vec2(0, min.Y)) + off,
                                  RebarShapes.Place(s, at, new Vec2(0, max.Y)) + off,
                                  layer, w, name);
                        continue;
                    case "section":
                        // The cut bar's cross-section: a filled disc of its own
                        // diameter, never smaller than the pen can draw.
                        var disc = ViewMark.Circle(at + off,
                            Math.Max(s.Diameter / 2, 0.6 * c.Mm), 24);
                        mark.Fills.Add((new IReadOnlyList<Vec2>[] { disc }, name));
                        mark.Polyline(disc, true, layer, 0.18, name);
                        continue;
                }
                if (nominal.Count >= 2)
                {
                    // The nominal axis, the same line the schedule uses.
                    IReadOnlyList<Vec2> drawn = nominal.ConvertAll(p => p + off);
                    mark.Polyline(drawn, false, layer, w, name);
                }
            }
        // A bar with no nominal points still snaps at its own point.
        mark.Snaps.AddRange(lay.Count > 0 ? lay : [at]);
        // Every segment its own length, front view only.
        if (st.SegmentLengths && view == "front")
            for (var i = 0; i + 1 < lay.Count; i++)
            {
                var a = lay[i];
                var b = lay[i + 1];
                var d = (b - a).Normalized();
                var deg = Math.Atan2(d.Y, d.X) * 180 / Math.PI;
                var normal = d.Perp;
                // Text turned past upright is turned a half turn and set on the other side, so it
                // always reads from left to right.
                if (deg > 90 || deg <= -90) { deg += 180; normal = -normal; }
                mark.Text(new PenText((a + b) * 0.5 + normal * (1.5 * c.Mm),
                          RebarShapes.Mm((b - a).Length), st.TextHeight * 0.8, deg,
                          "middle", "bottom", false, "sans", false),
                          name);
            }
        // The label's candidates: the bar's lines on its layer. Placed after
        // every bar in the view, so the label never crosses a line or another label.
        var lines = mark.Lines
            .Where(l => l.Layer == layer)
            .Select(l => (l.A, l.B)).ToList();
        {
            var loc = RebarLabels.StyleOf(e);
            var style = LabelStyle.Resolve("bars", st, null, loc);
            // The label reads the bar's own quantities and the notation.
            var text = style.Text(RebarLabels.FactsOf(e, s, st, Rebars.Pieces(e).ToString(CultureInfo.InvariantCulture)), st.Notation);
            labels.Add(new LabelRequest(mark, e.Id, "label", style, text, Rebars.Mark(e), name,
                lines,
                view == "section" ? new Vec2[] { at } : System.Array.Empty<Vec2>(),
                view == "section" ? null : RebarLabels.AlongOf(lines), Rebars.LabelPlaceOf(e)) { Own = true, MarkText = RebarMarks.TextOf(st, e) });
        }
        mark.Data = new JsonObject
        {
            ["grips"] = new JsonArray(RebarShapes.Grips(s).Select(g =>
                (JsonNode)new JsonObject { ["key"] = g.Key, ["at"] = Rebars.J(RebarShapes.Place(s, at, g.At)) }
            ).ToArray()),
            ["at"] = Rebars.J(at)
        };
        // Anchors are offered only in the front view, where the bar's shape is drawn.
        if (view == "front")
        {
            // The anchors, at the cover the bar keeps.
            var (gor, _) = RebarAnchors.CoverOf(c.Model, e, st);
            mark.Data["anchors"] = AnchorsJson(s, at, gor);
        }
        return mark;
    }

    /// <summary>
    /// The anchors a grip can be dropped on, at the cover the bar keeps.
    /// </summary>
    private static JsonArray AnchorsJson(RebarSpec s, Vec2 at, double cover)
        => new(RebarAnchors.Anchors(s, at, cover).Select(a => (JsonNode)new JsonObject
        {
            ["key"] = a.Key,
            ["at"] = Rebars.J(a.At)
        }).ToArray());

    /// <summary>
    /// A partition argument, trimmed. Empty or null takes a bar out of any
    /// partition.
    /// </summary>
    private static string PartitionArg(JsonObject a)
        => ((string?)a["partition"])?.Trim() ?? "";

    /// <summary>
    /// The chain point nearest to a point: a pick along a stretched bar falls
    /// onto the bar, not beside it where a click generally lands.
    /// </summary>
    internal static Vec2 Nearest(IReadOnlyList<Vec2> chain, Vec2 p, Vec2 fallback)
    {
        if (chain.Count == 0) return fallback;
        var best = chain[0];
        var bestOff = (best - p).Length;
        for (var i = 0; i + 1 < chain.Count; i++)
        {
            var (a, b) = (chain[i], chain[i + 1]);
            var d = b - a;
            var lengthSquared = Vec2.Dot(d, d);
            // A segment of near zero length counts as its start point, so the division never comes
            // near zero.
            var t = lengthSquared < 1e-18 ? 0 : Math.Clamp(Vec2.Dot(p - a, d) / lengthSquared, 0, 1);
            var q = a + d * t;
            var off = (q - p).Length;
            // Only a strictly closer point replaces the best, so of equal distances the earliest
            // one is kept.
            if (off < bestOff) (best, bestOff) = (q, off);
        }
        return best;
    }

    private static ViewMark? RunMark(ViewContext c, RebarSettings st, Entity e, HashSet<string> hidden,
                                     List<LabelRequest> labels)
    {
        var spec = Rebars.SpecOf(e);
        var layer = e.Str("layer") ?? RebarShapes.Def(spec.Shape).Layer;
        if (hidden.Contains(layer)) return null;
        var (curve, marks, step, _) = Rebars.RunOf(e, spec);
        // A path of near zero length has no tangent to draw bars across.
        if (curve.Length < 1e-6) return null;
        var mark = new ViewMark(e.Id);
        var name = Color(st, spec);
        var w = Width(spec, c);
        // The drawn size: as given, or across for a stirrup's frame.
        var (min, max) = RebarShapes.Extent(spec);
        // A stirrup is drawn across its b parameter; any other shape across the larger side of its
        // extent.
        var size = e.NumOrNull("size") ?? (spec.Shape == "stirrup" ? spec["b"] : Math.Max(max.Y - min.Y, max.X - min.X));
        var side = e.Num("side");
        var show = e.Str("show") ?? "all";
        // Its shown bars: every one, its two ends, or the one in the middle.
        var shown = show == "one" ? new List<double> { marks[marks.Count / 2] }
            : show == "ends" && marks.Count > 3 ? new List<double> { marks[0], marks[marks.Count / 2], marks[^1] }
            : marks;
        foreach (var t in shown)
        {
            var p = curve.PointAt(t);
            var across = curve.TangentAt(t).Perp;
            mark.Line(p + across * (side - size / 2), p + across * (side + size / 2), layer, w, name);
        }
        // When only some bars are shown, a dashed line along the path stands for the rest.
        if (shown.Count < marks.Count)
            mark.Polyline(curve.Line(0, curve.Length, side), false, layer, 0.25, name, [3, 1.5]);
        // The run's label wears the same style grammar as a bar's.
        var style = LabelStyle.Resolve("runs", st, null, RebarLabels.StyleOf(e));
        // The run's label reads the same facts the schedule does, with its step.
        var text = style.Text(RebarLabels.FactsOf(e, spec, st, (marks.Count * Rebars.Count(e)).ToString(CultureInfo.InvariantCulture), step),
                              st.Notation);
        {
            // The same requests a bar's go through, so a run's label places
            // around the bars in the view and not across them.
            var lines = mark.Lines
                .Where(l => l.Layer == layer)
                .Select(l => (l.A, l.B)).ToList();
            labels.Add(new LabelRequest(mark, e.Id, "label", style, text, Rebars.Mark(e), name,
                lines, System.Array.Empty<Vec2>(), curve.TangentAt(curve.Length / 2).Normalized(), Rebars.LabelPlaceOf(e))
                { Own = true, MarkText = RebarMarks.TextOf(st, e),
                  String = new LabelString(curve, marks, side - size / 2, side + size / 2) });
        }
        mark.Snaps.AddRange(marks.ConvertAll(curve.PointAt));
        mark.Data = new JsonObject { ["positions"] = marks.Count };
        return mark;
    }

    /// <inheritdoc />
    public bool Delete(ICommandContext ctx, string id)
    {
        var host = ctx.Model.Get(id);
        // Only a view or a storey takes bars with it; any other deletion is left to the other
        // handlers untouched.
        if (host is not { Class: "ZensarenView" or "IfcBuildingStorey" }) return false;
        // A view's bars go with it; a storey's plan bars go with the storey.
        var views = host.Class == "IfcBuildingStorey" ? new[] { $"plan:{id}" } : new[] { id };
        // The list is taken before removing, so the model is not changed while it is being
        // enumerated.
        foreach (var bar in ctx.Model.OfClass("ZensarenRebar")
                     .Concat(ctx.Model.OfClass("ZensarenRebarRun"))
                     .Where(b => views.Contains(b.Str("viewId")))
                     .ToList())
            ctx.Remove(bar.Id);
        // False even after removing the bars, so the view or storey itself is still deleted by
        // whoever owns it.
        return false;
    }

    // ── IElementPlacement — a bar moves with what it lies on ─────────────
    //
    // Each step carries the bar's own points by the same placement the
    // elements move by, so a bar sits where the model it belongs to is.

    /// <inheritdoc />
    public bool Handles(Entity e) => e.Class is "ZensarenRebar" or "ZensarenRebarRun";

    /// <inheritdoc />
    public void Transform(ICommandContext ctx, Entity e, Placement2D t,
        IReadOnlySet<string> moving)
        => ctx.Replace(e.With(attrs: Carried(e, t)));

    /// <inheritdoc />
    public string? Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var attrs = Carried(e, t);
        var copy = new Entity(ctx.NewId(), e.Class, e.Name, attrs);
        ctx.Add(copy);
        return copy.Id;
    }

    /// <summary>
    /// The bar's new points under a placement: its own points first, and its
    /// label's own points with them.
    /// </summary>
    private static JsonObject Carried(Entity e, Placement2D t)
    {
        var attrs = e.CloneAttrs();
        if (e.Class == "ZensarenRebar")
        {
            attrs["at"] = Rebars.J(t.Point(Rebars.At(e)));
            // The rotation is stored in degrees; the placement turns in radians.
            var rotation = e.Num("rotation");
            if (t.Mirrored)
            {
                // Under a reflection about an axis at angle A, a direction at angle r becomes 2A −
                // r: with the axis at 90° a bar at 30° comes out at 150°.
                attrs["rotation"] = Math.Round(2 * t.Axis * 180 / Math.PI - rotation, 6);
                // A reflection toggles the bar's mirror, so a mirrored copy of
                // a mirrored bar comes back unmirrored.
                if (e.Bool("mirrorY")) attrs.Remove("mirrorY");
                else attrs["mirrorY"] = true;
            }
            else attrs["rotation"] = Math.Round(rotation + t.Turn * 180 / Math.PI, 6);
        }
        else
        {
            // A distribution has no point of its own; both ends of its path are carried, so its
            // positions follow from them.
            attrs["start"] = Rebars.J(t.Point(Rebars.P(e.Attrs["start"])!));
            attrs["end"] = Rebars.J(t.Point(Rebars.P(e.Attrs["end"])!));
            // A mirrored distribution rises the other way.
            if (t.Mirrored && e.NumOrNull("rise") is { } start)
                attrs["rise"] = -start;
        }
        // A label's own points move with the bar.
        var place = Rebars.LabelPlaceOf(e);
        // A label with no stored place, or no label object, is left as it is and follows the bar
        // by itself.
        if (place is not null && attrs["label"] is JsonObject lab)
        {
            // Its own points are carried, so the label stands where it stood
            // under the placement — an elbow's points included.
            if (place.At is { } at) lab["at"] = Rebars.J(t.Point(at));
            if (place.Elbow is { } elbow) lab["elbow"] = Rebars.J(t.Point(elbow));
        }
        return attrs;
    }
}
