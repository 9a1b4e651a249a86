/*
 * Registers the steel member and member-type classes with the module registry, along with their
 * geometry, quantities, services, commands, queries, the profile catalogue and SDNF exchange, and
 * serves several geometry and IFC interfaces itself. Commands write plain attributes onto member
 * entities: start, end, rotation, insertion, steelEnds and flipped. Body reads those attributes
 * back through MemberAxes and SteelEnd, builds the solid with SteelBody, then cuts holes and adds
 * haunches. Quantities rebuilds the body to get the length and sums the volumes of the "body"
 * parts of that geometry. Apply runs the same Body for IfcBeam and IfcColumn elements that carry
 * steel ends or holes, and halls and nodes are exported as IFC systems and connections.
 */
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zensaren.Steel;

/// <summary>Steel members and assemblies: profile-cut stick members, node solids, hall rules.</summary>
public sealed class SteelModule : IZensarenModule, IGeometryFilter, IIfcSweptBodies, IIfcSystems, IIfcConnections, IStickAxes
{
    /// <summary>
    /// Class ids. A member is tied to its type through an IfcRelDefinesByType relation, and the
    /// type's attributes hold the section and the material id.
    /// </summary>
    public const string Member = "ZensarenSteelMember", MemberType = "ZensarenSteelMemberType";
    /// <summary>Density for the net-weight quantity, kg/m³.</summary>
    public const double SteelDensity = 7850;
    /// <summary>
    /// The predefined types Add accepts. Add upper-cases the requested value first, and anything
    /// outside this list becomes "MEMBER".
    /// </summary>
    public static readonly string[] Predefined = ["MEMBER", "BRACE", "CHORD", "COLLAR", "MULLION", "PLATE",
                                             "POST", "PURLIN", "RAFTER", "STRINGER", "STRUT", "STUD"];

    public string Id => "steel";
    public string Name => "Steel";

    public void Register(IModuleRegistry r)
    {
        BoltRuleSection.Register(r);
        LineworkConverters.Register(r);
        r.Class(new ClassDescriptor(Member, "Member", [
            new("rotation", "Rotation", "angle"),
            new("insertion", "Insertion point", "choice", Choices: MemberAxis.Insertions)], "#8a96a3", "element"));
        r.Class(new ClassDescriptor(MemberType, "Member type", [], "#8a96a3", "type"));
        // The quantities callback gets the geometry produced here, and Quantities reads only its
        // parts keyed "body".
        r.Geometry(Member, (entity, model, services) => Geometry(entity, model, services));
        r.Quantities(Member, Quantities);
        r.Service<IGeometryFilter>(this);
        r.Service<IStickAxes>(this);
        r.Service<IElementFrames>(new SteelFrames());
        r.Service<IElementPlacement>(new MemberPlacement());
        SteelShop.Register(r);
        r.Service<IIfcSweptBodies>(this);
        r.Service<IIfcSystems>(this);
        r.Service<IIfcConnections>(this);
        r.Service<Platform.Analysis.IAnalyticalElements>(new SteelAnalytical());
        OpenWebJoists.Register(r);
        HallCommands.Register(r);
        NodeCommands.Register(r);
        SteelDrawings.Register(r);

        // A section or profile argument is required. An explicit material argument wins over the
        // material name that Section.FromArgs returns.
        r.Command("createType", "New member type", (ctx, a) =>
        {
            if (a["section"] == null && a["profile"] == null)
                throw new CommandException("A member type needs a section."); // profile = legacy key
            var section = Section.FromArgs(ctx, a, out var materialName);
            return new JsonObject { ["id"] = CreateType(ctx, (string?)a["name"], section, (string?)a["material"] ?? materialName).Id };
        });
        r.Command("updateType", "Change member type", (ctx, a) =>
        {
            var type = ctx.Model.Get((string?)a["id"] ?? "")
                       ?? throw new CommandException("There is no such member type.");
            if (type.Class != MemberType)
                throw new CommandException("There is no such member type.");
            var attrs = type.CloneAttrs();
            // synced is true while the type still carries its default name "Member " plus its
            // stored section label. For example, "Member IPE 200" given a new HEA 300 section
            // becomes "Member HEA 300", while a type named "Rafters" keeps its name.
            bool synced = Section.From(type.Attrs["section"]) is { } s && type.Name == "Member " + s.Label;
            Section? section = null;
            if (a["section"] != null || a["profile"] != null)
                attrs["section"] = (section = Section.FromArgs(ctx, a, out _)).ToJson();
            // Name precedence: a non-empty name argument (trimmed), then the synced default for a
            // changed section, then the current name.
            string name = (string?)a["name"] is { Length: > 0 } n ? n.Trim()
                : synced && section != null ? "Member " + section.Label
                : type.Name;
            ctx.Replace(type.With(name, attrs));
            return null;
        });

        r.Command("addMember", "Member", (ctx, a) =>
        {
            var storey = Spatial.Require(ctx.Model, (string?)a["storeyId"] ??
                Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id, "IfcBuildingStorey");
            // Default height for missing end heights. It is the storey's "height" attribute, with
            // 3 passed to Num as its fallback.
            double level = storey.Num("height", 3);
            // `z1` and `z2` may be omitted: a missing height falls back to the
            // other end's, then to the storey level.
            bool defaultZ = a["z1"] == null && a["z2"] == null;
            // With z1 omitted and z2 = 5, both ends sit at 5. With both omitted, both ends sit at
            // the storey level.
            var start = new Vec3(Args.Number(a, "x1"), Args.Number(a, "y1"), Json.Number(a["z1"]) ?? Json.Number(a["z2"]) ?? level);
            var end = new Vec3(Args.Number(a, "x2"), Args.Number(a, "y2"),
                Json.Number(a["z2"]) ?? Json.Number(a["z1"]) ?? level);
            // Ends closer than 0.001 model units are treated as the same point.
            if ((end - start).Length < 0.001)
                throw new CommandException("A member needs two different points.");
            // With a typeId, or with no non-empty section name, TypeFor picks the type: the given
            // one, else the first existing type, else a new IPE 200 type. A section name alone
            // goes to TypeOfSection, which reuses a matching type.
            var type = a["typeId"] != null || (string?)a["section"] is not { Length: > 0 } sec
                ? TypeFor(ctx, (string?)a["typeId"])
                : TypeOfSection(ctx, sec);
            // When both heights defaulted, the insertion defaults to "top"; otherwise it defaults
            // to "center". Add replaces any value not in MemberAxis.Insertions with "center".
            string insertion = (string?)a["insertion"] ?? (defaultZ ? "top" : "center");
            return new JsonObject
            {
                ["id"] = Add(ctx, storey, type, start, end,
                    Json.Number(a["rotation"]) ?? 0, insertion,
                    (string?)a["predefinedType"])
            };
        });

        r.Command("updateMember", "Move member", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "")
                    ?? throw new CommandException("Not a member.");
            if (e.Class != Member) throw new CommandException("Not a member.");
            // Each coordinate left out of the arguments keeps its current value, so a call can
            // move a single coordinate of one end.
            var start = MemberAxes.Point(e, "start");
            var end = MemberAxes.Point(e, "end");
            start = new Vec3(Json.Number(a["x1"]) ?? start.X, Json.Number(a["y1"]) ?? start.Y, Json.Number(a["z1"]) ?? start.Z);
            end = new Vec3(Json.Number(a["x2"]) ?? end.X, Json.Number(a["y2"]) ?? end.Y, Json.Number(a["z2"]) ?? end.Z);
            if ((end - start).Length < 0.001)
                throw new CommandException("A member needs two different points.");
            var attrs = e.CloneAttrs();
            attrs["start"] = P3(start);
            attrs["end"] = P3(end);
            // Rotation and insertion travel in the same update as the ends.
            if (Json.Number(a["rotation"]) is { } rot)
                attrs["rotation"] = rot;
            if ((string?)a["insertion"] is { } ins)
            {
                // Unlike Add, which falls back to "center", this command rejects an unknown
                // insertion.
                if (!MemberAxis.Insertions.Contains(ins))
                    throw new CommandException("A member's axis runs through its section's center, top or bottom.");
                attrs["insertion"] = ins;
            }
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Command("setEnds", "Member ends", (ctx, a) =>
        {
            // Plain members, and IfcBeam or IfcColumn elements that MemberAxes.IsSteel accepts,
            // take ends. Any other id stops the whole command.
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the members whose ends to set.");
            foreach (var id in ids)
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".");
                if ((e.Class != Member && e.Class != "IfcBeam" && e.Class != "IfcColumn")
                    || !MemberAxes.IsSteel(ctx.Model, e))
                    throw new CommandException("„" + e.Name + "” is not a steel member: only members and " +
                        "straight beams and columns of a steel profile take ends.");
                // Ends start from the stored pair, and only the keys present in the arguments
                // replace one.
                var (s, en) = SteelEnd.Of(e);
                if (a.ContainsKey("start")) s = SteelEnd.Parse(a["start"]);
                if (a.ContainsKey("end")) en = SteelEnd.Parse(a["end"]);
                // An end whose Ref is the element's own id would cut the member against itself, so
                // it is rejected.
                if (s.Ref == id || en.Ref == id)
                    throw new CommandException("A member's end cannot be mitred or fitted to itself.");
                var attrs = e.CloneAttrs();
                // Two square ends remove the attribute. Apply and BodyOf rebuild a beam or column
                // only while steelEnds is an object or holes exist.
                if (s == SteelEnd.Square && en == SteelEnd.Square)
                    attrs.Remove("steelEnds");
                else
                    attrs["steelEnds"] = SteelEnd.Json2(s, en);
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });

        // A mitre cuts both selected members; a fit cuts only the first, against the second.
        r.Command("mitre", "Mitre", (ctx, a) => { Pair(ctx, a, "mitre"); return null; });
        r.Command("fit", "Fit", (ctx, a) => { Pair(ctx, a, "fit"); return null; });

        r.Command("setType", "Change type", (ctx, a) =>
        {
            var type = ctx.Model.Get((string?)a["typeId"] ?? "")
                       ?? throw new CommandException("There is no such member type.");
            if (type.Class != MemberType)
                throw new CommandException("There is no such member type.");
            foreach (var id in Args.Ids(a))
            {
                var m = ctx.Model.Get(id);
                if (m == null || m.Class != Member) throw new CommandException("Only a member takes a member type.");
                // The member follows its type when its name equals the current type's name. Only
                // then is it renamed to the new type's name, so hand-given names survive the
                // change.
                bool followsType = m.Name == ctx.Model.RelatingOf(m.Id,
                    "IfcRelDefinesByType")?.Name;
                ctx.Relate("IfcRelDefinesByType", type.Id, m.Id);
                if (followsType)
                    ctx.Replace(ctx.Model.Get(m.Id)!.With(type.Name));
            }
            return null;
        });

        r.Command("flip", "Flip", (ctx, a) =>
        {
            foreach (var id in Args.Ids(a))
            {
                var m = ctx.Model.Get(id) ?? throw new CommandException("Only a member flips here.");
                if (m.Class != Member) throw new CommandException("Only a member flips here.");
                var attrs = m.CloneAttrs();
                // The flag is removed rather than set to false, so an unflipped member carries no
                // "flipped" attribute.
                if (m.Bool("flipped")) attrs.Remove("flipped"); else attrs["flipped"] = true;
                ctx.Replace(m.With(attrs: attrs));
            }
            return null;
        });

        r.Command("convertSketch", "Convert to member", (ctx, a) =>
        {
            // Each selected sketched outline becomes a member; the outline is
            // removed unless `keep` is set.
            var made = new JsonArray();
            var skipped = new JsonArray();
            // Only a JSON boolean true keeps the outlines; a missing key, a string or any other
            // value removes them.
            bool keep = a["keep"] is JsonValue kv && kv.TryGetValue(out bool k) && k;
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the sketched outlines to convert into members.");
            foreach (var id in ids)
            {
                // A failed outline is recorded in skipped with its problem rather than thrown, so
                // the converted members stay when others in the selection fail.
                var (made1, problem) = SketchMembers.Convert(ctx, id, (string?)a["typeId"]);
                if (made1 == null) { skipped.Add(new JsonObject { ["id"] = id, ["problem"] = problem }); continue; }
                made.Add(made1);
                if (!keep) ctx.Remove(id);
            }
            // The command fails only when nothing was converted. A single selection reports its
            // own problem, and a larger one reports the first skipped problem after the general
            // rule.
            if (made.Count == 0)
                throw new CommandException(ids.Count == 1 ? (string)skipped[0]!["problem"]!
                    : "None of the selection is a closed outline of a band (two long parallel edges, an edge across each end): " + (string)skipped[0]!["problem"]!);
            return new JsonObject { ["ids"] = made, ["skipped"] = skipped };
        });

        r.Query("readSketch", (q, a) =>
        {
            // Reports either the problem or the band's width and length, rounded to 6 decimals.
            var (band, _, problem) = SketchMembers.Read(q.Model, q.Services, (string?)a["id"] ?? "");
            if (band == null) return new JsonObject { ["problem"] = problem };
            return new JsonObject { ["width"] = Math.Round(band.Width, 6), ["length"] = Math.Round(band.Length, 6) };
        });

        r.Catalog("profiles", new JsonArray([.. Section.Catalogue.Values.Select(p => p.ToJson())]));

        // ---- SDNF: export and import of the steel detailing neutral format.
        r.Query("sdnfExport", (q, a) =>
        {
            // Each filter is a set of strings from the arguments, and it is null when the argument
            // is not a JSON array.
            var result = Sdnf.SdnfExport.Build(q, new(
                StringSetFromJson(a["storeys"]), StringSetFromJson(a["hidden"]), null, StringSetFromJson(a["kinds"])));
            return new JsonObject
            {
                ["name"] = (q.Title ?? "Project") + ".sdnf",
                ["data"] = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(result.Text)),
                ["report"] = result.Report,
            };
        });
        r.Command("importSdnf", "Import SDNF", (ctx, a) =>
        {
            // The file comes as text, as base64 data or by path; bytes are
            // read as Latin-1.
            var name = (string?)a["name"] ?? "file.sdnf";
            ctx.Query.Progress?.Invoke("Reading the file", 0, 0);
            string text;
            // Sources are tried in the order text, base64 data, path. Only the path sets the
            // reported name, from the file's name.
            if ((string?)a["text"] is { } t) text = t;
            else if ((string?)a["data"] is { } b64) text = System.Text.Encoding.Latin1.GetString(Convert.FromBase64String(b64));
            else if ((string?)a["path"] is { } path) { text = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)); name = Path.GetFileName(path); }
            else throw new CommandException("Which SDNF file?");

            Sdnf.SdnfFile file;
            // Only a FormatException is turned into a message naming the file; other exceptions
            // from the reader pass through.
            try { file = Sdnf.SdnfReader.Read(text); }
            catch (FormatException ex) { throw new CommandException("„" + name + "” could not be read as SDNF. " + ex.Message); }
            // A file with no members, plates or grids is refused before the import starts.
            if (file.Members.Count + file.Plates.Count + file.Grids.Count == 0)
                throw new CommandException("„" + name + "” has no members, plates or grids Zensaren can bring in.");

            // Cancellation during the import is reported as a command error rather than passed on
            // as OperationCanceledException.
            try { return Sdnf.SdnfImport.Run(ctx, file, name); }
            catch (OperationCanceledException)
            {
                throw new CommandException("Cancelled: nothing of the file was imported.");
            }
        });
    }

    /// <summary>
    /// Stores a point as a JSON array [x, y, z], each coordinate rounded to 9 decimals.
    /// </summary>
    private static JsonArray P3(Vec3 p) =>
        new(Math.Round(p.X, 9), Math.Round(p.Y, 9), Math.Round(p.Z, 9));

    /// <summary>
    /// Returns null for anything but a JSON array. Null elements are dropped, and duplicates
    /// collapse into the set.
    /// </summary>
    internal static IReadOnlySet<string>? StringSetFromJson(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToHashSet() : null;

    // -------------------------------------------------------------------
    // Member types and placement
    // -------------------------------------------------------------------

    public static Entity CreateType(IEdit edit, string? name, Section section, string? material = null)
    {
        // A blank name gives "Member " plus the section label. With no material given, a profile
        // section gets "Steel" and any other section "Reinforced concrete". Materials.Ensure
        // supplies the material id stored on the type.
        var type = new Entity(edit.NewId(), MemberType,
            string.IsNullOrWhiteSpace(name) ? "Member " + section.Label : name.Trim(),
            new JsonObject { ["section"] = section.ToJson(),
                            ["material"] = Materials.Ensure(edit, material ?? (section.IsProfile ? "Steel" : "Reinforced concrete")).Id },
            "MEMBER");
        edit.Add(type);
        return type;
    }

    public static Entity TypeFor(IEdit edit, string? typeId)
    {
        if (typeId != null)
        {
            var t = edit.Model.Get(typeId)
                    ?? throw new CommandException("There is no such member type.");
            if (t.Class != MemberType) throw new CommandException("There is no such member type.");
            return t;
        }
        // With no id, the first existing member type is used. An empty model gets a new IPE 200
        // type from the catalogue.
        return edit.Model.OfClass(MemberType).FirstOrDefault() ?? CreateType(edit, null, Section.Catalogue["IPE 200"]);
    }

    /// <summary>A member type for an already-validated section: reused when one
    /// carries that section, created otherwise, so a placed member shares a type.</summary>
    public static Entity TypeOfSection(IEdit edit, string sectionName)
    {
        // Matching uses Section.Equals against each type's stored section, and the first match is
        // reused.
        var section = Section.Parse(JsonValue.Create(sectionName));
        return edit.Model.OfClass(MemberType).FirstOrDefault(t =>
            Section.From(t.Attrs["section"]) is { } s && s.Equals(section)) ?? CreateType(edit, null, section);
    }

    public static string Add(IEdit edit, Entity storey, Entity type, Vec3 start, Vec3 end, double rotation,
        string insertion, string? predefined = null, SteelEnd? s = null, SteelEnd? e = null)
    {
        // The predefined type is matched case-insensitively, so "brace" is stored as "BRACE"; null
        // or unknown values give "MEMBER".
        string pre = predefined?.ToUpperInvariant() is { } q && Predefined.Contains(q) ? q : "MEMBER";
        var attrs = new JsonObject { ["exportAs"] = "IfcMember", ["start"] = P3(start), ["end"] = P3(end),
            ["rotation"] = Math.Round(rotation, 9),
            ["insertion"] = MemberAxis.Insertions.Contains(insertion) ? insertion : "center" };
        // steelEnds is written only when at least one end is given, and a missing side becomes
        // Square.
        if (s != null || e != null)
            attrs["steelEnds"] = SteelEnd.Json2(s ?? SteelEnd.Square, e ?? SteelEnd.Square);
        // The member takes its type's name, which is the equality setType checks to decide whether
        // to rename.
        var member = new Entity(edit.NewId(), Member, type.Name, attrs, pre);
        edit.Add(member);
        // Geometry later reads the material through the type relation made here.
        Spatial.Contain(edit, storey.Id, member.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, member.Id);
        return member.Id;
    }

    // -------------------------------------------------------------------
    // Mitres and fits
    // -------------------------------------------------------------------

    private static void Pair(ICommandContext ctx, JsonObject a, string cut)
    {
        var ids = Args.Ids(a);
        // Exactly two ids are needed. For a fit, their order decides which member is cut: the
        // first is fitted to the second.
        if (ids.Count != 2)
            throw new CommandException(cut == "mitre" ? "Select the two members to mitre."
                : "Select the member to fit, then the one it is fitted to.");
        var first = ctx.Model.Get(ids[0]);
        var second = ctx.Model.Get(ids[1]);
        // Both entities must exist, have an axis and pass MemberAxes.IsSteel; any failure gives
        // the same message.
        if (first == null || second == null
            || MemberAxes.Of(ctx.Model, first) is not { } f || MemberAxes.Of(ctx.Model, second) is not { } s
            || !MemberAxes.IsSteel(ctx.Model, first) || !MemberAxes.IsSteel(ctx.Model, second))
            throw new CommandException("Both must be steel members (members, or straight beams and columns of a steel profile).");

        void Set(Entity m, MemberAxis self, MemberAxis other, string refId)
        {
            // The end nearer the other member's midpoint gets the cut; the
            // other end keeps its own form.
            var otherMid = (other.Start + other.End) * 0.5;
            // For example, self runs from (0,0,0) to (5,0,0) and the other member's midpoint is
            // (6,0,2). The end is about 2.24 away and the start about 6.32, so the end is cut.
            // Equal distances cut the start.
            bool atEnd = (self.End - otherMid).Length < (self.Start - otherMid).Length;
            var (s0, e0) = SteelEnd.Of(m);
            // The new cut end carries only its kind and the other member's id; every numeric field
            // is 0 and both flags are false.
            var cutting = new SteelEnd(0, cut, 0, 0, refId, 0, 0, false, false);
            var attrs = m.CloneAttrs();
            // The end that is not cut keeps the form it had, so a mitre at one end leaves an
            // earlier fit at the other.
            attrs["steelEnds"] = SteelEnd.Json2(atEnd ? s0 : cutting, atEnd ? cutting : e0);
            ctx.Replace(m.With(attrs: attrs));
        }

        Set(first, f, s, second.Id);
        if (cut == "mitre") Set(second, s, f, first.Id);
    }

    // -------------------------------------------------------------------
    // Solid and quantities
    // -------------------------------------------------------------------

    private static ElementGeometry Geometry(Entity e, IModelView m, IServices? services)
    {
        // Without an axis, the geometry is empty and carries one diagnostic.
        if (MemberAxes.Of(m, e) is not { } ax)
            return new ElementGeometry([], null, null, ["The member has no length."]);
        // The material id is read from the member's type, through the type relation.
        string? mat = m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str("material");
        return Body(e, m, services, ax, e.Name, Materials.ColorOf(m, mat), mat);
    }

    /// <summary>The member's solid body, its plan outline and its snaps, with
    /// bolt holes and haunches.</summary>
    private static ElementGeometry Body(Entity e, IModelView m, IServices? services, MemberAxis ax,
        string name, string color, string? material)
    {
        // Steps: build the solid from the axis and ends, cut holes, work out snaps and plan, then
        // add haunch parts for Member entities. Problems from each step accumulate into one list.
        var (s, end) = SteelEnd.Of(e);
        // A finer mesh where the services ask for one.
        if (services?.Get<GeometryOptions>()?.Fine is true) ax = ax with { Fine = true };
        var b = services?.Get<ISolidBooleans>();
        // The boolean service, when present, is passed to SteelBody too. A null solid ends the
        // build with only the collected problems.
        var built = SteelBody.Build(m, ax, s, end, b, "member");
        IReadOnlyList<string>? problems = built.Problems.Count > 0 ? built.Problems : null;
        var solid = built.Solid;
        if (solid == null) return new ElementGeometry([], null, null, problems);

        // The holes, cut through the boolean library.
        if (MemberHoles.Has(e))
        {
            // Holes need the boolean service. A null Difference result keeps the uncut solid, and
            // an InvalidOperationException becomes a problem instead of failing the geometry.
            if (b == null)
                problems = [.. problems ?? [], "Holes need the boolean library (manifold), missing here."];
            else if (MemberHoles.Cutters(m, e, ax) is { Count: > 0 } cutters)
                try { solid = b.Difference(solid, cutters, "member") ?? solid; }
                catch (InvalidOperationException ex) { problems = [.. problems ?? [], "The holes could not be cut: " + ex.Message]; }
        }
        var axis = ax.U;
        // Snaps are the plan projections of the axis points at distances S0 and S1 along the unit
        // axis.
        var snaps = new[] { (ax.Start + axis * built.S0).Xy, (ax.Start + axis * built.S1).Xy };
        // A near-vertical axis, with |U.Z| above 0.999999, draws the profile cut at S0. Any other
        // axis draws the convex hull of the solid's vertices, taken after the holes are cut.
        IReadOnlyList<PlanItem>? plan = Math.Abs(axis.Z) > 0.999999
            ? [new PlanItem("cut", true, ax.Profile.Item1.Select(p => ax.At(p, built.S0).Xy).ToList())]
            : [new PlanItem("outline", true, Polygon2.ConvexHull(solid.Vertices.Select(v => v.Xy)))];
        var parts = new List<GeometryPart> { new GeometryPart(name, color, solid, material, "body") };
        // Haunches are added only for Member entities, not for beams or columns that reach Body
        // through Apply.
        if (e.Class == Member)
        {
            var made = new List<string>();
            // Haunches.Of fills made with messages, which are appended to the problems after the
            // loop.
            foreach (var (name1, h, shape) in Haunches.Of(e, ax, built, made))
            {
                var webH = Haunches.Solid(ax, shape.WebOutline, shape.Web, "haunch");
                if (webH != null) parts.Add(new GeometryPart("Haunch", color, webH, material, $"haunch:{name1}:web"));
                var flangeH = Haunches.Solid(ax, shape.FlangeOutline, shape.Width, "haunch");
                if (flangeH != null) parts.Add(new GeometryPart("Haunch", color, flangeH, material, $"haunch:{name1}:flange"));
            }
            if (made.Count > 0) problems = [.. problems ?? [], .. made];
        }
        // FineShape follows whether the section has a real shape.
        return new ElementGeometry(parts, plan, [.. snaps], problems, null, null, null, null)
        { FineShape = ax.Section.HasRealShape };
    }

    private static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        // No geometry parts, or no axis, gives no quantities.
        if (g == null || g.Parts.Count == 0 || MemberAxes.Of(m, e) is not { } ax) yield break;
        var (s, en) = SteelEnd.Of(e);
        // The length comes from a rebuild without booleans, and the net volume comes from the
        // drawn body parts only, so haunch parts are left out. The drawn volume is scaled by the
        // section's RealRatio.
        var body = SteelBody.Build(m, ax, s, en, null, "member");
        // Example: area 0.00285 and length 6 give a gross volume of 0.0171. A net volume of 0.0171
        // gives a net weight of 0.0171 × 7850 ≈ 134.2.
        double net = g.Parts.Where(p => p.Key == "body").Sum(p => Measure.Volume(p.Solid)) * ax.Section.RealRatio;
        double area = ax.Section.Area;
        yield return new QuantitySet("Qto_MemberBaseQuantities", new[]
        {
            new Quantity("Length", body.Length, "LENGTH"),
            new Quantity("CrossSectionArea", area, "AREA", "Cross section"),
            new Quantity("GrossVolume", area * body.Length, "VOLUME", "Gross volume"),
            new Quantity("NetVolume", net, "VOLUME", "Net volume"),
            new Quantity("NetWeight", net * SteelDensity, "WEIGHT", "Net weight"),
        });
    }

    // -------------------------------------------------------------------
    // IGeometryFilter
    // -------------------------------------------------------------------

    public ElementGeometry? Apply(Entity entity, ElementGeometry geometry, IModelView model, IServices? services)
    {
        // Only beams and columns with a steelEnds object or holes are rebuilt; every other entity
        // returns null.
        if (entity.Class is not ("IfcBeam" or "IfcColumn")
            || entity.Attrs["steelEnds"] is not JsonObject && !MemberHoles.Has(entity))
            return null;
        // The axis must exist and its section must be a profile, so other sections also return
        // null.
        if (MemberAxes.Of(model, entity) is not { } ax || ax.Section is not { IsProfile: true })
            return null;
        if (geometry.Parts.Count == 0) return null;
        // The rebuilt body keeps the name, color and material of the first existing part.
        var first = geometry.Parts[0];
        var cut = Body(entity, model, services, ax, first.Name, first.Color, first.Material);
        // If the rebuild produces no parts, the original geometry is kept and the rebuild's
        // diagnostics are appended to it.
        if (cut.Parts.Count == 0)
            return geometry with { Diagnostics = [.. geometry.Diagnostics ?? [], .. cut.Diagnostics ?? []] };
        // The original snaps come first, then the rebuilt body's snaps.
        return cut with { Snaps = [.. geometry.Snaps ?? [], .. cut.Snaps ?? []] };
    }

    // -------------------------------------------------------------------
    // IStickAxes
    // -------------------------------------------------------------------

    public (Vec3 Start, Vec3 End)? StickOf(IModelView model, Entity element)
    {
        // A member with an axis always gets a stick. A beam or column gets one only with a profile
        // section.
        if (element.Class is not (Member or "IfcBeam" or "IfcColumn")) return null;
        if (MemberAxes.Of(model, element) is not { } ax) return null;
        if (element.Class != Member && ax.Section is not { IsProfile: true }) return null;
        return (ax.Start, ax.End);
    }

    // -------------------------------------------------------------------
    // IIfcSweptBodies — extruded profiles
    // -------------------------------------------------------------------

    public IfcSweptBody? BodyOf(IModelView model, Entity element)
    {
        // A member always takes the swept body when SteelBody.Swept returns one; a beam or column
        // also needs steel ends or holes, and a profile section.
        if (element.Class is not (Member or "IfcBeam" or "IfcColumn")) return null;
        // A beam or column without steel ends or holes keeps its own body.
        if (element.Class != Member && element.Attrs["steelEnds"] is not JsonObject && !MemberHoles.Has(element)) return null;
        if (MemberAxes.Of(model, element) is not { } ax || (element.Class != Member && ax.Section is not { IsProfile: true })) return null;
        var (s, e) = SteelEnd.Of(element);
        if (SteelBody.Swept(model, ax, s, e) is not { } body) return null;
        // The member's holes as opening sweeps.
        if (MemberHoles.Has(element))
            body = body with { Openings = [.. body.Openings, .. MemberHoles.Sweeps(model, element, ax)] };
        // Without a haunch, the swept body, with any hole openings, is returned unchanged.
        if (element.Class != Member || Haunch.Of(element) is (null, null)) return body;
        // Each haunch as parts of its own.
        var built = SteelBody.Build(model, ax, s, e, null, "member");
        var parts = new List<IfcSweptPart>();
        foreach (var (name, h, shape) in Haunches.Of(element, ax, built, new List<string>()))
        {
            var web = Haunches.Sweep(ax, shape.WebOutline, shape.Web);
            var flange = Haunches.Sweep(ax, shape.FlangeOutline, shape.Width);
            // A "cut" haunch exports as one IfcMember part holding both sweeps; any other kind
            // exports as two IfcPlate parts.
            if (h.Kind == "cut")
                // A cut haunch: one member part holding both sweeps.
                parts.Add(new IfcSweptPart($"haunch:{name}", "Haunch", "IfcMember", "USERDEFINED", "Haunch", [web, flange]));
            else
            {
                // Otherwise its web and flange plates, each a part of its own.
                parts.Add(new IfcSweptPart($"haunch:{name}:web", "Haunch web", "IfcPlate", "USERDEFINED",
                    "Haunch web plate", [web]));
                parts.Add(new IfcSweptPart($"haunch:{name}:flange", "Haunch flange", "IfcPlate", "USERDEFINED",
                    "Haunch flange plate", [flange]));
            }
        }
        // If no haunch yields a part, the plain body is returned without the assembly label.
        return parts.Count == 0 ? body : body with
        {
            Parts = parts,
            Assembly = "Member with haunches",
        };
    }

    // -------------------------------------------------------------------
    // IIfcSystems — each hall as a load-bearing system
    // -------------------------------------------------------------------

    public IEnumerable<IfcSystem> Systems(IModelView model)
    {
        // Each hall becomes a LOADBEARING system grouping the ids of its members and then its
        // nodes. The hall's spec is written as text properties.
        foreach (var hall in model.OfClass("ZensarenSteelHall"))
        {
            var spec = Halls.SpecOf(hall);
            var inv = CultureInfo.InvariantCulture;
            var meta = new List<(string, string)>
            {
                ("Span", Num(spec.Span)), ("Length", Num(spec.Length)),
                ("Bays", string.Join(' ', spec.Bays.Select(Num))),
                ("EavesHeight", Num(spec.Eaves)), ("RoofPitch", Num(spec.Pitch)),
                ("Roof", spec.Roof), ("Column", spec.Column.Label), ("Rafter", spec.Rafter.Label),
                ("Gable", spec.Gable), ("ColumnBase", spec.Base),
            };
            yield return new IfcSystem(hall.Id, hall.Name, "LOADBEARING",
                [.. Halls.Members(model, hall.Id).Values.Select(e => e.Id),
                 .. Halls.Nodes(model, hall.Id).Values.Select(e => e.Id)],
                "Zensaren_SteelHall", meta);

            // Invariant culture, with up to three decimals and no trailing zeros: 12 gives "12",
            // 7.5 gives "7.5", and 0.12345 gives "0.123".
            string Num(double v) => v.ToString("0.###", inv);
        }
    }

    // -------------------------------------------------------------------
    // IIfcConnections — connection nodes and their members
    // -------------------------------------------------------------------

    public IEnumerable<IfcConnection> Connections(IModelView model)
    {
        foreach (var node in model.OfClass("ZensarenSteelNode"))
        {
            var joined = SteelNodes.MembersOf(node);
            // A base node connects its footing to the first joined member, and only when it has a
            // member and Build returns a footing.
            if (SteelNodes.KindOf(node) == "base")
            {
                // Column base: the footing joins the first member.
                if (joined.Count > 0 && SteelNodes.Build(model, node).Footing is { } footing)
                    yield return new IfcConnection(node.Id, footing.Id, joined[0].Id, node.Name);
                continue;
            }
            // Other nodes connect only their first two joined members; a node with fewer than two
            // joined members yields nothing.
            if (joined.Count >= 2)
                yield return new IfcConnection(node.Id, joined[0].Id, joined[1].Id, node.Name);
        }
    }
}
