/*
 * Registers a steel open-web joist element class and its type class, plus the element's geometry,
 * quantities, preset catalog, body recognizer and four editing commands. A type entity holds the
 * whole design as JSON attributes read back through JoistSpec, while a joist entity stores only
 * its start and end points relative to its storey and, optionally, a saved list of web axes.
 * Geometry builds a local frame from those points, takes the web axes from the saved list or from
 * the Warren layout, and extrudes chords, seats and webs into solids; plan items draw the axis, a
 * hit band and a label. Quantities recompute the same frame, spec and web axes to report length,
 * volume, weight and web totals.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>Open-web joists — kratownice stalowe. Typ trzyma cały projekt (pas górny, pas dolny, oparcia,
/// siatka, panel), obiekt — położenie, kierunek i długość osi.</summary>
public static class OpenWebJoists
{
    public const string Class = "ZensarenSteelJoist";
    public const string TypeClass = "ZensarenSteelJoistType";
    /// <summary>
    /// Attribute under which a joist keeps its own web axes; updateJoist removes it so that the
    /// layout is recomputed from the type.
    /// </summary>
    public const string WebAxesKey = "webAxes";

    public static void Register(IModuleRegistry r)
    {
        // The element class has no fields of its own, since all shape data is edited on the type
        // class below.
        r.Class(new ClassDescriptor(Class, "Open-web joist", Array.Empty<FieldDescriptor>(), "#8a96a3", Kind: "element"));
        // ShowIf shows webSize only for rod or angle webs and webThickness only for angle webs.
        r.Class(new ClassDescriptor(TypeClass, "Joist type", new[]
        {
            new FieldDescriptor("depth", "Depth", "length", 0.05, 3), new FieldDescriptor("gap", "Gap between the angles", "length", 0d),
            new FieldDescriptor("topLeg", "Top chord: leg", "length", 0.005), new FieldDescriptor("topHeight", "Top chord: height", "length", 0.005),
            new FieldDescriptor("topThickness", "Top chord: thickness", "length", 0.001), new FieldDescriptor("topFlange", "Top chord: flange", "choice", Choices: JoistSpec.Flanges),
            new FieldDescriptor("topDrop", "Top chord under the bearing", "length", 0d),
            new FieldDescriptor("bottomLeg", "Bottom chord: leg", "length", 0.005), new FieldDescriptor("bottomHeight", "Bottom chord: height", "length", 0.005),
            new FieldDescriptor("bottomThickness", "Bottom chord: thickness", "length", 0.001), new FieldDescriptor("bottomFlange", "Bottom chord: flange", "choice", Choices: JoistSpec.Flanges),
            new FieldDescriptor("bottomSetback", "Bottom chord setback", "length", 0d), new FieldDescriptor("seatDepth", "Seat depth", "length", 0d),
            new FieldDescriptor("seatLength", "Seat length", "length", 0d), new FieldDescriptor("webs", "Webs", "choice", Choices: JoistSpec.WebKinds),
            new FieldDescriptor("webSize", "Web size", "length", 0d, ShowIf: [new Dictionary<string, string[]> { ["webs"] = ["rod", "angle"] }]),
            new FieldDescriptor("webThickness", "Web thickness", "length", 0d, ShowIf: [new Dictionary<string, string[]> { ["webs"] = ["angle"] }]),
            new FieldDescriptor("panel", "Panel", "length", 0.05), new FieldDescriptor("verticals", "Verticals", "bool"),
            new FieldDescriptor("material", "Material", "materialRef")
        }, "#8a96a3", Kind: "type"));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        // Each preset is published as its name plus its spec serialized with ToJson.
        r.Catalog("joistPresets", new JsonArray(JoistSpec.Presets.Select(p => (JsonNode)new JsonObject { ["name"] = p.Key, ["spec"] = p.Value.ToJson() }).ToArray()));
        r.Service<IBodyRecognizer>(new JoistRecognizer());
        r.Command("createJoistType", "New joist type", (ICommandContext ctx, JsonObject a) =>
            new JsonObject { ["id"] = CreateType(ctx, (string)a["name"]!, SpecFrom(a)).Id });
        r.Command("addJoist", "Open-web joist", (ICommandContext ctx, JsonObject a) =>
        {
            // Without storeyId the first storey in the model is used.
            var storey = Spatial.Require(ctx.Model, (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
            // Default height is the top of the storey: its elevation plus its height, which falls
            // back to 3.
            var elevation = storey.Num("elevation") + storey.Num("height", 3);
            // Each end's z falls back to the other end's z, so a single given height makes a level
            // joist; with neither given, both ends sit at the storey top. For example z1 = 4.2 and
            // no z2 puts both ends at 4.2.
            var start = new Vec3(Args.Number(a, "x1"), Args.Number(a, "y1"), Json.Number(a["z1"]) ?? Json.Number(a["z2"]) ?? elevation);
            var end = new Vec3(Args.Number(a, "x2"), Args.Number(a, "y2"), Json.Number(a["z2"]) ?? Json.Number(a["z1"]) ?? elevation);
            if ((end - start).Length < 0.1) throw new CommandException("A joist is 100 mm long at least.");
            Entity type;
            // An explicit typeId must name a joist type; otherwise the first existing type is
            // used, or a new one is made from the "OWJ 400" preset.
            if ((string?)a["typeId"] is { } typeId)
            {
                if (ctx.Model.Get(typeId) is not { } t || t.Class != TypeClass) throw new CommandException("There is no such joist type.");
                type = t;
            }
            else type = ctx.Model.OfClass(TypeClass).FirstOrDefault() ?? CreateType(ctx, null, JoistSpec.Presets["OWJ 400"]);
            // A null id and null webs make Add create a new id and leave the web layout to the
            // type.
            return new JsonObject { ["id"] = Add(ctx, storey, type, start, end, null, null) };
        });
        r.Command("updateJoist", "Move joist", (ICommandContext ctx, JsonObject a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { } e || e.Class != Class) throw new CommandException("Not an open-web joist.");
            // Stored points are relative to the storey elevation, so the arguments here are merged
            // and saved in that relative frame, with no elevation subtracted.
            var old = MemberAxes.Point(e, "start"); var peak = MemberAxes.Point(e, "end");
            var start = new Vec3(Json.Number(a["x1"]) ?? old.X, Json.Number(a["y1"]) ?? old.Y, Json.Number(a["z1"]) ?? old.Z);
            var end = new Vec3(Json.Number(a["x2"]) ?? peak.X, Json.Number(a["y2"]) ?? peak.Y, Json.Number(a["z2"]) ?? peak.Z);
            if ((end - start).Length < 0.1) throw new CommandException("A joist is 100 mm long at least.");
            // The attributes are cloned so the existing entity is left unchanged until Replace
            // swaps in the new one.
            var attrs = e.CloneAttrs();
            attrs["start"] = P3(start); attrs["end"] = P3(end);
            // Saved web axes are dropped when resetWebs is true or the length changes by more than
            // 1e-6 m. A pure move keeps them, while lengthening from 6 m to 7 m lets Warren
            // rebuild them.
            if (a["resetWebs"] is JsonValue v && v.TryGetValue<bool>(out var reset) && reset || Math.Abs((end - start).Length - (peak - old).Length) > 1e-6) attrs.Remove(WebAxesKey);
            ctx.Replace(e.With(null, attrs));
            return null;
        });
        r.Command("setJoistType", "Change joist type", (ICommandContext ctx, JsonObject a) =>
        {
            if (ctx.Model.Get((string?)a["typeId"] ?? "") is not { } type || type.Class != TypeClass) throw new CommandException("There is no such joist type.");
            foreach (var id in Args.Ids(a))
            {
                if (ctx.Model.Get(id) is not { } e || e.Class != Class) throw new CommandException("Only an open-web joist takes a joist type.");
                // shared is true when the joist still carries its current type's name; it must be
                // read before Relate changes the relating type.
                var shared = e.Name == ctx.Model.RelatingOf(e.Id, "IfcRelDefinesByType")?.Name;
                ctx.Relate("IfcRelDefinesByType", type.Id, e.Id);
                // Only a joist that still bears its type's name is renamed to the new type; custom
                // names stay.
                if (shared) ctx.Replace(ctx.Model.Get(e.Id)!.With(type.Name));
            }
            return null;
        });
    }

    /// <summary>
    /// Starts from the named preset (default "OWJ 400") and overrides each JoistSpec key present in
    /// the arguments before validating.
    /// </summary>
    private static JoistSpec SpecFrom(JsonObject a)
    {
        var name = (string?)a["preset"] ?? "OWJ 400";
        if (!JoistSpec.Presets.TryGetValue(name, out var spec)) throw new CommandException($"There is no joist preset „{name}”.");
        var attrs = spec.ToJson();
        // DeepClone is needed because a JsonNode can belong to only one parent.
        foreach (var key in JoistSpec.Keys) if (a[key] is { } v) attrs[key] = v.DeepClone();
        var joist = JoistSpec.Of(attrs);
        // A spec that reports a problem becomes a CommandException instead of being returned.
        return joist.Problem() is { } problem ? throw new CommandException(problem) : joist;
    }

    /// <summary>Nowy typ kratownicy ze stali (bez nazwy — nazwa od wysokości).</summary>
    public static Entity CreateType(IEdit edit, string? name, JoistSpec spec, string? material = null)
    {
        var attrs = spec.ToJson();
        attrs["material"] = Materials.Ensure(edit, material ?? "Steel").Id;
        // Without a name the type is named after its depth in millimetres: depth 0.4 gives "Joist
        // 400".
        var type = new Entity(edit.NewId(), TypeClass,
            string.IsNullOrWhiteSpace(name) ? $"Joist {spec.Depth * 1000:0}" : name.Trim(), attrs, "JOIST");
        edit.Add(type);
        return type;
    }

    /// <summary>Kratownica od punktu do punktu w metrach (wysokości bezwzględne). <paramref name="webs"/> to zapisana
    /// siatka prętów; null — siatkę liczy typ.</summary>
    public static string Add(IEdit edit, Entity storey, Entity type, Vec3 start, Vec3 end,
        string? id, IReadOnlyList<(double U, double V, double Ue, double Ve)>? webs)
    {
        // Heights are stored relative to the storey: elevation 3.0 and start z 6.0 store z 3.0,
        // and FrameOf adds the elevation back.
        var elevation = storey.Num("elevation");
        var attrs = new JsonObject
        {
            ["exportAs"] = "IfcBeam",
            ["start"] = P3(start with { Z = start.Z - elevation }),
            ["end"] = P3(end with { Z = end.Z - elevation })
        };
        // Each web is saved as a four-number array [U, V, Ue, Ve] rounded to 9 decimals, the form
        // WebAxes reads back.
        if (webs is not null) attrs[WebAxesKey] = new JsonArray(webs.Select(w => (JsonNode)new JsonArray(R(w.U), R(w.V), R(w.Ue), R(w.Ve))).ToArray());
        // The joist takes the type's name, which is what setJoistType's shared check compares
        // against.
        var joist = new Entity(id ?? edit.NewId(), Class, type.Name, attrs, "JOIST");
        edit.Add(joist);
        Spatial.Contain(edit, storey.Id, joist.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, joist.Id);
        return joist.Id;
    }

    private static JsonArray P3(Vec3 p) => new(R(p.X), R(p.Y), R(p.Z));
    /// <summary>
    /// Rounds stored coordinates to 9 decimal places.
    /// </summary>
    private static double R(double v) => Math.Round(v, 9);

    /// <summary>Układ kratownicy: początek osi, AxisU wzdłuż osi, AxisV poziomo w poprzek, AxisW = AxisU × AxisV,
    /// długość w metrach.</summary>
    public readonly record struct Frame(Vec3 Origin, Vec3 AxisU, Vec3 AxisV, Vec3 AxisW, double Length)
    {
        /// <summary>
        /// Maps local coordinates to world: u along the axis, v horizontally across, z along AxisW.
        /// </summary>
        public Vec3 At(double u, double v, double z) => Origin + AxisU * u + AxisV * v + AxisW * z;
    }

    /// <summary>Układ kratownicy z wysokością kondygnacji; null, gdy oś jest za krótka albo pionowa.</summary>
    public static Frame? FrameOf(IModelView m, Entity e)
    {
        var elevation = Spatial.Elevation(m, e);
        // Adds the elevation Spatial reports for the joist back onto the storey-relative z of both
        // ends.
        var start = MemberAxes.Point(e, "start") with { Z = MemberAxes.Point(e, "start").Z + elevation };
        var end = MemberAxes.Point(e, "end") with { Z = MemberAxes.Point(e, "end").Z + elevation };
        var d = end - start;
        // Null when the axis is under 1 mm or has no plan length, because the horizontal cross
        // axis would then be undefined.
        if (d.Length < 0.001 || new Vec2(d.X, d.Y).Length < 1e-6) return null;
        var u = d.Normalized();
        // AxisV is horizontal and perpendicular in plan; for u = (0.8, 0, 0.6), v = (0, 1, 0) and
        // w = u × v = (-0.6, 0, 0.8), so AxisW tilts with a sloped joist.
        var v = new Vec3(-u.Y, u.X, 0).Normalized();
        var w = Vec3.Cross(u, v);
        return new Frame(start, u, v, w.Normalized(), d.Length);
    }

    /// <summary>Projekt kratownicy — tylko jej typ; oś podaje, gdzie i jak długo (zasada: typ trzyma kształt).</summary>
    public static JoistSpec SpecOf(IModelView m, Entity joist) =>
        JoistSpec.Of(m.RelatingOf(joist.Id, "IfcRelDefinesByType")?.Attrs);

    /// <summary>Osie prętów siatki w metrach — zapisane w obiekcie albo liczone z typu.</summary>
    public static List<(double U, double V, double Ue, double Ve)> WebAxes(Entity e, JoistSpec spec, double length)
    {
        // Entries that are not four-element arrays are skipped, and non-numeric values read as 0.
        if (e.Attrs[WebAxesKey] is JsonArray a)
            return [.. a.OfType<JsonArray>().Where(w => w.Count == 4).Select(w => (Json.Number(w[0]) ?? 0, Json.Number(w[1]) ?? 0, Json.Number(w[2]) ?? 0, Json.Number(w[3]) ?? 0))];
        return Warren(spec, length);
    }

    /// <summary>Siatka Warrena: krzyżulce między osiami pasów w równych panelach, skrajne krzyżulce od oparcia do
    /// pasa dolnego i — jeśli typ chce — słupki. Współrzędne w metrach wzdłuż osi i w pionie.</summary>
    public static List<(double U, double V, double Ue, double Ve)> Warren(JoistSpec spec, double length)
    {
        var (topV, bottomV) = spec.WorkLines;
        // The bottom chord is held back from each end by the setback, clamped to at most 10 mm
        // short of half the length.
        var setback = Math.Clamp(spec.BottomSetback, 0, length / 2 - 0.01);
        var seat = Math.Min(spec.SeatLength, setback);
        var webs = new List<(double, double, double, double)>();
        // End diagonals run from the seat's end on the top chord down to where the bottom chord
        // starts, only when the chord starts beyond the seat.
        if (setback > seat + 1e-6)
        {
            webs.Add((seat, topV, setback, bottomV));
            webs.Add((length - seat, topV, length - setback, bottomV));
        }
        var span = length - 2 * setback;
        if (span < 0.02) return webs;           // ani jednego panelu — same pasy przy bardzo krótkiej kratownicy
        // Panel count rounds span / Panel up, with a 1e-9 tolerance so exact multiples add no
        // extra panel: span 6.0 and panel 0.6 give 10 panels of 0.6, while span 6.1 gives 11
        // panels of about 0.5545.
        var n = Math.Max(1, (int)Math.Ceiling(span / spec.Panel - 1e-9));
        var d = span / n;
        for (var i = 0; i < n; i++)
        {
            var u0 = setback + i * d;
            var mid = setback + (i + .5) * d;
            var u1 = setback + (i + 1) * d;
            // Each panel adds a V: up from the bottom chord at u0 to the top at mid, then down to
            // u1.
            webs.Add((u0, bottomV, mid, topV));
            webs.Add((mid, topV, u1, bottomV));
            // Verticals stand only at interior panel points (i > 0), so neither span end gets one.
            if (spec.Verticals && i > 0) webs.Add((u0, bottomV, u0, topV));
        }
        return webs;
    }

    /// <summary>Bryły kratownicy z kluczami części: pasy górny i dolny (po dwa kątowniki), oparcia na końcach
    /// i pręty siatki.</summary>
    public static List<(string Key, string Name, Solid Solid)> Pieces(Frame f, JoistSpec spec, IReadOnlyList<(double U, double V, double Ue, double Ve)> webs)
    {
        var o = new List<(string, string, Solid)>();
        // The two angles of each chord sit mirrored either side of the joist's centre plane, half
        // the gap away from it.
        var half = spec.Gap / 2;
        var topDrop = -spec.TopDrop;
        var bottomZ = -spec.Depth + spec.Bottom.Height;
        // Clamped to 5 mm short of half the length, while Warren uses 10 mm.
        var setback = Math.Clamp(spec.BottomSetback, 0, f.Length / 2 - .005);
        // Extrudes the chord's section once per side, flipping v by sign; an extrusion that
        // returns null adds no piece.
        void Chord(string key, string name, JoistChord c, double top, double u0, double u1)
        {
            foreach (var (suffix, sign) in new[] { ("left", 1.0), ("right", -1.0) })
                if (Prism.ExtrudeOriented(c.Outline(top).Select(q => f.At(u0, sign * (half + q.X), q.Y)).ToList(), f.AxisU * (u1 - u0), key) is { } s)
                    o.Add(($"{key}:{suffix}", name, s));
        }
        Chord("top", "Top chord", spec.Top, topDrop, 0, f.Length);
        Chord("bottom", "Bottom chord", spec.Bottom, bottomZ, setback, f.Length - setback);
        var seatLen = Math.Min(spec.SeatLength, f.Length / 2);
        if (spec.SeatDepth > 1e-6 && seatLen > 1e-6)
        {
            var thick = spec.Top.Thickness;
            // Section rectangles as (u, ue, v, ve) with u across and v down: an upright of the top
            // chord's thickness and SeatDepth high, plus top and bottom legs reaching out to the
            // top chord's leg width.
            var rects = new[] { (0d, thick, -spec.SeatDepth, 0.0), (thick, spec.Top.Leg, -thick, 0.0), (thick, spec.Top.Leg, -spec.SeatDepth, -spec.SeatDepth + thick) };
            var chord = spec.Top.Rects(topDrop);
            // The top chord's section is cut out of the seat rectangles so they do not overlap,
            // and slivers thinner than 1e-6 are dropped.
            var sides = rects.SelectMany(rect => Subtract(rect, chord)).Where(x => x.Ue - x.U > 1e-6 && x.Ve - x.V > 1e-6).ToList();
            // One seat of length seatLen at each end, mirrored on both sides, keyed like
            // "seat:start:left:0".
            foreach (var (name, u0) in new[] { ("start", 0.0), ("end", f.Length - seatLen) })
                foreach (var (side, sign) in new[] { ("left", 1.0), ("right", -1.0) })
                    for (var i = 0; i < sides.Count; i++)
                    {
                        var (u, ue, v, ve) = sides[i];
                        if (Prism.ExtrudeOriented(new[] { new Vec2(u, v), new Vec2(ue, v), new Vec2(ue, ve), new Vec2(u, ve) }
                            .Select(q => f.At(u0, sign * (half + q.X), q.Y)).ToList(), f.AxisU * seatLen, "seat") is { } s)
                            o.Add(($"seat:{name}:{side}:{i}", "Seat", s));
                    }
        }
        // With "lines" webs the joist gets no web solids; Geometry draws them as wire instead.
        if (spec.Webs == "lines") return o;
        for (var i = 0; i < webs.Count; i++)
        {
            var (us, vs, ue, ve) = webs[i];
            // Webs lie in the centre plane, at v = 0.
            var a = f.At(us, 0, vs);
            var d = f.At(ue, 0, ve) - a;
            // Webs shorter than 1 mm are skipped.
            if (d.Length < 1e-3) continue;
            var u = d.Normalized();
            var across = f.AxisV;
            // up is perpendicular to the web inside the joist's vertical plane, so the section
            // stands square to the web.
            var up = Vec3.Cross(u, across).Normalized();
            // Pręt: okrąg o średnicy WebSize wokół osi; kątownik: L o ramieniu WebSize i grubości WebThickness,
            // ze środkiem kwadratu obrysu na osi.
            var ring = spec.Webs == "rod"
                ? Chords.Ring(new Vec2(0, 0), spec.WebSize / 2, false).Select(q => a + across * q.X + up * q.Y)
                : new[] { new Vec2(0, 0), new Vec2(spec.WebSize, 0), new Vec2(spec.WebSize, spec.WebThickness), new Vec2(spec.WebThickness, spec.WebThickness),
                    new Vec2(spec.WebThickness, spec.WebSize), new Vec2(0, spec.WebSize) }.Select(q => a + across * (q.X - spec.WebSize / 2) + up * (q.Y - spec.WebSize / 2));
            if (Prism.ExtrudeOriented(ring.ToList(), d, "web") is { } s) o.Add(($"web:{i}", "Web", s));
        }
        return o;

        // Prostokąt minus prostokąty wycięcia — reszta jako prostokąty (u, ue, v, ve).
        static List<(double U, double Ue, double V, double Ve)> Subtract((double U, double Ue, double V, double Ve) a, IReadOnlyList<(double, double, double, double)> cut)
        {
            // For each cut, each part is kept whole when the overlap is empty or split into up to
            // four pieces. For a = (0, 10, 0, 10) and cut (2, 4, 3, 5) the result is (0, 10, 5,
            // 10), (0, 10, 0, 3), (0, 2, 3, 5) and (4, 10, 3, 5).
            var parts = new List<(double U, double Ue, double V, double Ve)> { a };
            foreach (var (cu, cue, cv, cve) in cut)
            {
                var next = new List<(double U, double Ue, double V, double Ve)>();
                foreach (var (u, ue, v, ve) in parts)
                {
                    var ou = Math.Max(u, cu); var oue = Math.Min(ue, cue); var ov = Math.Max(v, cv); var ove = Math.Min(ve, cve);
                    if (oue - ou <= 1e-9 || ove - ov <= 1e-9) { next.Add((u, ue, v, ve)); continue; }
                    // Full-width strips above and below the overlap come first, then left and
                    // right pieces only within the overlap's height, so no pieces overlap.
                    if (ve > ove) next.Add((u, ue, ove, ve));
                    if (v < ov) next.Add((u, ue, v, ov));
                    if (u < ou) next.Add((u, ou, ov, ove));
                    if (ue > oue) next.Add((oue, ue, ov, ove));
                }
                parts = next;
            }
            return parts;
        }
    }

    private static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        // Without a frame, or with an invalid spec below, the result has no parts and carries only
        // the message.
        if (FrameOf(m, e) is not { } f) return new([], null, null, ["The joist has no length in plan."]);
        var spec = SpecOf(m, e);
        if (spec.Problem() is { } problem) return new([], null, null, [problem]);
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        var material = type?.Str("material");
        var color = Materials.ColorOf(m, material);
        var webs = WebAxes(e, spec, f.Length);
        var parts = Pieces(f, spec, webs).Select(p => new GeometryPart(p.Name, color, p.Solid, material, p.Key)).ToList();
        var origin = f.Origin.Xy;
        var to = f.At(f.Length, 0, 0).Xy;
        var from = origin;
        // Half-width of the hit band: half the gap plus the wider of the two chord legs.
        var coverage = spec.Gap / 2 + Math.Max(spec.Top.Leg, spec.Bottom.Leg);
        var axis = f.AxisV.Xy;
        var mid = (from + to) * 0.5;
        var angle = Math.Atan2(to.Y - from.Y, to.X - from.X) * 180 / Math.PI;
        // Keeps the text angle within (-90, 90] so the label never reads upside down: 180 becomes
        // 0 and -90 becomes 90.
        if (angle > 90.000000001) angle -= 180; else if (angle <= -89.999999999) angle += 180;
        var plan = new List<PlanItem>
        {
            new("symbol", false, new[] { from, to }),
            new("hit", true, [from + axis * coverage, to + axis * coverage, to - axis * coverage, from - axis * coverage]),
            new("text", false, [mid + axis * .08])
            {
                Text = type?.Name ?? e.Name, TextHeight = .2, TextAngle = Math.Round(angle, 6), Paper = new(mid, 100)
            }
        };
        // Wire lines, and their colour, are set only for "lines" webs, drawn between the same web
        // axes in the centre plane.
        IReadOnlyList<IReadOnlyList<Vec3>>? wire = spec.Webs != "lines" ? null : new List<IReadOnlyList<Vec3>>(webs.Select(w => new[] { f.At(w.U, 0, w.V), f.At(w.Ue, 0, w.Ve) }));
        return new ElementGeometry(parts, plan, [from, to], null, null, wire, wire is null ? null : color);
    }

    private static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        // Without geometry or a frame no quantity sets are produced.
        if (g is null || FrameOf(m, e) is not { } f) yield break;
        var spec = SpecOf(m, e);
        var volume = g.Parts.Sum(p => Measure.Volume(p.Solid));
        var webs = WebAxes(e, spec, f.Length);
        // Weight is the summed solid volume times 7850, independent of the type's material
        // reference; 0.01 gives 78.5.
        yield return new QuantitySet("Qto_BeamBaseQuantities", new[]
        {
            new Quantity("Length", f.Length, "LENGTH"), new Quantity("NetVolume", volume, "VOLUME", "Net volume"), new Quantity("NetWeight", volume * 7850, "WEIGHT", "Net weight")
        });
        yield return new QuantitySet("Zensaren_JoistQuantities", new[]
        {
            new Quantity("Depth", spec.Depth, "LENGTH"), new Quantity("WebCount", webs.Count, "COUNT", "Webs"),
            new Quantity("WebLength", webs.Sum(w => Math.Sqrt((w.Ue - w.U) * (w.Ue - w.U) + (w.Ve - w.V) * (w.Ve - w.V))), "LENGTH", "Webs' length")
        });
    }
}
