/*
 * Turns the model into an IFC4 STEP file. The constructor builds the file header and starts every
 * lookup table empty. Run then calls the export steps in a fixed order: spatial structure,
 * materials, grids, railway, alignments, elements, voids, assemblies, rebars, curtain wall parts,
 * networks, carried data, finish, processes and controls, plus structural topology when it is
 * asked for. The helpers here write shared pieces: placements, surface styles, face sets or
 * faceted breps, joinery property sets and mapped items. Each helper returns the reference of the
 * entity it added. Dictionaries keyed by model id or colour key act as caches, so a repeated
 * request reuses a reference instead of writing a new entity.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Ifc;

/// <summary>Writes the model as IFC4 STEP.</summary>
public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// The header takes the product name and the project's author and designer entries. String
        /// references start as "" and reference tables start empty until a later step of the run
        /// fills them.
        /// </summary>
        public Writer(Session s, IfcExportOptions o)
        {
            session = s;
            options = o;
            File = new Step
            {
                Application = session.Product.Name,
                Author = ProjectInfo.Get(session.Model, "author"),
                Organization = ProjectInfo.Get(session.Model, "designer"),
            };
            Notes = new List<string>();
            modelView = session.Model;
            filters = session.Catalog.All<IIfcExportFilter>();
            // The set joins the private keys of every registered export filter, so a key named by
            // two filters is held once.
            privateKeys = new HashSet<string>(session.Catalog.All<IIfcExportFilter>().SelectMany(x => x.PrivateKeys));
            model = "";
            body = "";
            axis = "";
            footprint = "";
            metre = "";
            siteRef = "";
            sitePlace = "";
            storeyRef = new Dictionary<string, string>();
            storeyPlace = new Dictionary<string, string>();
            refIdOf = new Dictionary<string, string>();
            placeOf = new Dictionary<string, (string, double)>();
            buildingRef = "";
            projectRef = "";
            storeyZ = new Dictionary<string, double>();
            contained = new Dictionary<string, List<string>>();
            spaces = new Dictionary<string, List<string>>();
            styles = new Dictionary<string, string>();
            materials = new Dictionary<string, string>();
            layerSets = new Dictionary<string, string>();
            written = new Dictionary<string, string>();
            tasksWritten = new Dictionary<string, string>();
            types = new Dictionary<string, (string, List<string>)>();
            materialUses = new Dictionary<string, List<string>>();
            constituentSets = new Dictionary<string, (string, string, List<string>)>();
            constituentTypes = new HashSet<string>();
            partRefs = new Dictionary<(string, string), string>();
            pendingFills = new List<Relation>();
            pendingKeptFills = new List<(string, string, string)>();
            pendingVoids = new List<(Relation, string, string)>();
            maps = new Dictionary<string, string>();
            typeMaps = new Dictionary<string, string>();
            // Keyed by reference identity, so a cached simplification is found only for the very
            // same Solid object, never for an equal copy.
            simplified = new ConcurrentDictionary<Solid, Solid>(ReferenceEqualityComparer.Instance);
            profileDefs = new Dictionary<string, string>();
            partSolids = new Dictionary<(string, string), Solid>();
            railwayParts = new Dictionary<string, string>();
            railwayRef = "";
            alignmentCurves = new Dictionary<string, (string, string)>();
            bridgeRef = "";
            newton = "";
        }

        public IfcExportOptions Options => options;

        public string IfcName { get; init; } = "project.ifc";

        private Step StepFile => File;

        /// <summary>
        /// Created on first use, so Run's carry?.Finish does nothing when no step needed carried
        /// data.
        /// </summary>
        private IfcCarry.Writer Carry => carry ??= new(File);

        /// <summary>Classification references, owned by <see cref="Zensaren.Platform.Classifications"/>.
        /// Each distinct source becomes one IfcClassification; each (source, code) one reference, shared;
        /// associations are grouped by what they point at, so ten thousand walls yield one statement.</summary>
        private void Classified()
        {
            // Maps each (source, code) pair to the STEP references of everything classified with
            // it, so one association statement can list all of them.
            var groups = new Dictionary<(string Source, string Code), List<string>>();
            foreach (var e in modelView.Entities)
            {
                var refs = Classifications.RefsOf(e);
                if (refs.Count == 0) continue;
                // An entity already written as an element is used first, then a written type. An
                // entity in neither table has nothing to point at and is skipped.
                string? target = written.TryGetValue(e.Id, out var w) ? w : types.TryGetValue(e.Id, out var y) ? y.Ifc : null;
                if (target is null) continue;
                // The same target may be added more than once under a key; the Distinct call at
                // the end removes the repeats.
                foreach (var key in refs) (groups.TryGetValue(key, out var l) ? l : groups[key] = []).Add(target!);
            }
            if (groups.Count == 0) return;
            var systems = new Dictionary<string, string>();        // classificationSource entity → instance
            // Sorting by source and then by code with ordinal order makes the output order
            // independent of the order entities were read in.
            foreach (var ((source, code), targets) in groups.OrderBy(g => g.Key.Source).ThenBy(g => g.Key.Code, StringComparer.Ordinal))
            {
                var src = modelView.Get(source);
                // A key whose source is not a ZensarenClassification entity is skipped entirely, so
                // no reference is written for it.
                if (src?.Class != "ZensarenClassification") continue;
                // One IfcClassification per source entity, cached in systems, so every code from
                // that source shares it.
                string system = systems.TryGetValue(source, out var sx) ? sx : systems[source] = StepFile.Add("IFCCLASSIFICATION",
                    Step.S(src.Str("source")), Step.S(src.Str("edition")), "$", Step.S(src.Name), Step.S(src.Str("description")), "$", "$");
                // The title comes from the source's item with the matching code and stays null
                // when no item has that code.
                string? title = Classifications.Items(src).FirstOrDefault(i => i.Code == code)?.Title;
                string reference = StepFile.Add("IFCCLASSIFICATIONREFERENCE", "$", Step.S(code), Step.S(title), system, "$", "$");
                // The GlobalId is derived from the source id and the code, so the same pair yields
                // the same id on every export.
                StepFile.Add("IFCRELASSOCIATESCLASSIFICATION", Gid(source, "class:" + code), "$", "$", "$", Step.L(targets.Distinct()), reference);
            }
        }

        public void Run()
        {
            // Without a project, the run stops here before anything is written.
            project = Spatial.Project(modelView) ?? throw new CommandException("The model has no project.");
            WriteSpatial();
            foreach (var mat in modelView.OfClass("IfcMaterial")) Material(mat.Id);
            Grids();
            Railway();
            Alignments();
            WriteElements();
            // The note is pluralised from the count, for example 1 gives "1 body" and 3 gives "3
            // bodies".
            if (ExactBodies > 0)
            {
                Notes.Add($"{ExactBodies} bod{(ExactBodies == 1 ? "y" : "ies")} written exactly, as IfcAdvancedBrep.");
            }
            ProvisionVoids();
            Assemblies();       // after WriteElements: members must already be named before they are listed
            Rebars();
            CurtainWallParts();
            Network();          // systems, and distribution ports on the imported fittings
            // Passes along the building reference that is held at this point of the run.
            carry?.Finish(buildingRef);
            Finish();
            Processes();
            Controls();
            if (options.Structural) Structural();   // analytical topology; after WriteElements
        }

        /// <summary>Deterministic GlobalId for a model id, valid by construction.</summary>
        private static string Gid(string id) => Step.S(GlobalId.IsValid(id) ? id : Step.Guid("zensaren", id));
        /// <summary>
        /// Always hashes parent and key together and never uses either one as an id directly, so
        /// different keys under one parent give distinct ids.
        /// </summary>
        private static string Gid(string parent, string key) => Step.S(Step.Guid(parent, key));

        /// <summary>A model id as the bare 22-character field.</summary>
        private static string GlobalIdOf(string id) => GlobalId.IsValid(id) ? id : Step.Guid("zensaren", id);

        /// <summary>The spatial relationship's own id when it was kept, otherwise a fresh one.</summary>
        private string SpatialGid(string relating, string relationClass, string? related, string owner, string key)
        {
            // Takes the first relation of that class from relating whose related list holds
            // related, or any such relation when related is null. Its kept file GlobalId is
            // reused; otherwise an id is derived from owner and key.
            var id = Spatial.FileGlobalIdOf(modelView.RelationsOf(relating, relationClass)
                .FirstOrDefault(r => r.Relating == relating && (related is null || r.Related.Contains(related))));
            return id is null ? Gid(owner, key) : Step.S(id);
        }

        /// <summary>
        /// Origin at (0,0,z) with default axes, relative to relTo, or absolute when relTo is null.
        /// Each call adds three new entities; nothing is cached.
        /// </summary>
        private string Place(string? relTo, double z = 0) => StepFile.Add("IFCLOCALPLACEMENT",
            relTo ?? "$", StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(0), Step.R(0), Step.R(z))), "$", "$"));

        private string Point2D(Vec2 p) => StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(p.X), Step.R(p.Y)));

        /// <summary>
        /// Needs an array whose first two items are numbers; further items are ignored, so [1,2,3]
        /// gives (1,2).
        /// </summary>
        private static Vec2? ParsePoint(JsonNode? n) => n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            ? new Vec2(x, y) : null;

        /// <summary>
        /// Null, zero and negative values all give "$", because a lifted comparison with null is
        /// false.
        /// </summary>
        private static string Opt(double? v) => v > 0 ? Step.R(v.Value) : "$";

        private void Contain(string spatial, string element)
        {
            // Creates the list on first use, so each spatial element collects its contents in the
            // order they arrive.
            if (!contained.TryGetValue(spatial, out var l)) contained[spatial] = l = [];
            l.Add(element);
        }

        /// <summary>
        /// The value must already be a formatted STEP value; the unit is left unset.
        /// </summary>
        private string Single(string name, string value, string? description = null) =>
            StepFile.Add("IFCPROPERTYSINGLEVALUE", Step.S(name), Step.S(description), value, "$");

        /// <summary>
        /// The caller supplies the GlobalId, so relations written again for the same entity and key
        /// get the same id.
        /// </summary>
        private void Define(string entity, string definition, string gid) =>
            StepFile.Add("IFCRELDEFINESBYPROPERTIES", gid, "$", "$", "$", Step.L(entity), definition);

        /// <summary>The surface an item is shown with: its material's look when it names a material,
        /// otherwise its own colour.</summary>
        private string StyleKey(GeometryPart p) => p.Material is { } m1 && modelView.Get(m1) is { Class: "IfcMaterial" }
            ? MaterialKey + p.Material : p.Color;

        /// <summary>
        /// Cached per key: a plain colour string or MaterialKey followed by a material id. Any
        /// later item with the same key shares one style.
        /// </summary>
        private string Style(string hex)
        {
            if (styles.TryGetValue(hex, out var existing)) return existing;
            // Material keys are turned into a rendering style built from that material's look, not
            // into a flat colour.
            if (hex.StartsWith(MaterialKey, StringComparison.Ordinal))
                return styles[hex] = MaterialStyle(hex[MaterialKey.Length..]);
            // Falls back to (0.75, 0.75, 0.75) when HexColor.Unit cannot use the string.
            var (r, g, b) = HexColor.Unit(hex, (0.75, 0.75, 0.75));
            var colour = StepFile.Add("IFCCOLOURRGB", "$", Step.R(r), Step.R(g), Step.R(b));
            // The style is named by its colour string, and its shading has a transparency of 0.
            return styles[hex] = StepFile.Add("IFCSURFACESTYLE", Step.S(hex), Step.E("BOTH"),
                Step.L(StepFile.Add("IFCSURFACESTYLESHADING", colour, Step.R(0))));
        }

        /// <summary>A surface style a viewer really renders from a material's look: an
        /// IfcSurfaceStyleRendering carries transparency, metallic reflectance, roughness and transmission,
        /// and its image maps (one IfcBlobTexture each) wrap the image by size at the stored rotation.
        /// A material without a colour of its own is shown in a 75% grey.</summary>
        private string MaterialStyle(string id)
        {
            var mat = modelView.Get(id);
            var look = MaterialLook.Of(mat);
            string? asked = Materials.ColorOf(modelView, id);
            var (r, g, b) = HexColor.Unit(asked, (0.75, 0.75, 0.75));
            var colour = StepFile.Add("IFCCOLOURRGB", "$", Step.R(r), Step.R(g), Step.R(b));
            // Specular is 0.04 + 0.96 × metalness, so 0 gives 0.04, 0.5 gives 0.52 and 1 gives 1.
            // Transparency is clamped to 0..1. The reflectance method is METAL at metalness ≥ 0.5;
            // otherwise GLASS if there is any transmission or transparency; otherwise MATT at
            // roughness ≥ 0.8; otherwise PLASTIC.
            var shading = StepFile.Add("IFCSURFACESTYLERENDERING", colour,
                Step.R(Math.Clamp(look.Transparency, 0, 1)), Step.Typed("IFCNORMALISEDRATIOMEASURE", Step.R(1)),
                look.Transmission > 0 ? Step.Typed("IFCNORMALISEDRATIOMEASURE", Step.R(Math.Round(look.Transmission, 4))) : "$",
                "$", "$",   // diffuse-transmission colour, reflection colour
                Step.Typed("IFCNORMALISEDRATIOMEASURE", Step.R(Math.Round(0.04 + 0.96 * look.Metalness, 4))),
                Step.Typed("IFCSPECULARROUGHNESS", Step.R(Math.Round(look.Roughness, 4))),
                Step.E(look.Metalness >= 0.5 ? "METAL" : look.Transmission > 0 || look.Transparency > 0 ? "GLASS"
                    : look.Roughness >= 0.8 ? "MATT" : "PLASTIC"));
            // Textures are only looked up when the material entity exists; an id with no entity
            // gets shading alone.
            var textures = mat is null ? null : SurfaceTextures(mat, look);
            // The style name falls back to the raw id when the material entity is not found.
            return StepFile.Add("IFCSURFACESTYLE", Step.S(mat?.Name ?? id), Step.E("BOTH"),
                Step.L(textures is null ? new[] { shading } : new[] { shading, textures }));
        }

        private string? SurfaceTextures(Zensaren.Model.Entity mat, MaterialLook look)
        {
            // The image size becomes the texture scale, and the rotation is stored in degrees and
            // turned into radians here.
            var size = Images.SizeOf(mat);
            double radians = look.TextureRotation * Math.PI / 180.0;
            var wraps = new List<string>();
            foreach (var (channel, role) in Images.MapKeys)
            {
                var image = Images.Of(modelView, mat, role);
                if (image is null) continue;
                // An image whose bytes raise FormatException is skipped, and the other maps still
                // get written.
                byte[] data; try { data = Images.Bytes(image); } catch (FormatException) { continue; }
                // The U axis is (cos, sin) and V is (−sin, cos). For 90° that gives U (0,1) and V
                // (−1,0); rounding to nine places makes cos 90° exactly 0 rather than a tiny
                // residue.
                var placement = StepFile.Add("IFCCARTESIANTRANSFORMATIONOPERATOR2DNONUNIFORM",
                    StepFile.Add("IFCDIRECTION", Step.L(Step.R(Math.Round(Math.Cos(radians), 9)), Step.R(Math.Round(Math.Sin(radians), 9)))),
                    StepFile.Add("IFCDIRECTION", Step.L(Step.R(Math.Round(-Math.Sin(radians), 9)), Step.R(Math.Round(Math.Cos(radians), 9)))),
                    StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(0), Step.R(0))),
                    Step.R(size[0]), Step.R(size[1]));
                // Both repeat flags are true. The raster format is JPG only for the image/jpeg
                // mime type, otherwise PNG. The bytes go out as a STEP binary literal whose
                // leading 0 says no padding bits are unused.
                wraps.Add(StepFile.Add("IFCBLOBTEXTURE", ".T.", ".T.", Step.S(TextureModes[channel]), placement, "$",
                    Step.S(image.Str("mime") == "image/jpeg" ? "JPG" : "PNG"),
                    "\"0" + Convert.ToHexString(data) + "\""));
            }
            // Null when no channel had a readable image, so the caller writes shading alone.
            return wraps.Count == 0 ? null : StepFile.Add("IFCSURFACESTYLEWITHTEXTURES", Step.L(wraps));
        }

        /// <summary>
        /// Only lowers every vertex by z0; X and Y are unchanged.
        /// </summary>
        private string Brep(Solid solid, string? hex, double z0) => Brep(solid, hex, v => new Vec3(v.X, v.Y, v.Z - z0));

        private string Brep(Solid solid, string? hex = null, Frame frame = default) => Brep(solid, hex, frame.Local);

        private string Brep(Solid solid, string? hex, Func<Vec3, Vec3> local)
        {
            // Simplifies only solids with more than SimplifyFrom faces, and only when a tolerance
            // is set or face sets are asked for. A negative tolerance is clamped to 0.
            if (solid.Faces.Length > SimplifyFrom && (options.Tolerance > 0 || options.FaceSet))
                solid = simplified.TryGetValue(solid, out var r) ? r : Simplifier.Simplify(solid, Math.Max(0, options.Tolerance));
            string id = options.FaceSet ? FaceSet(solid, local) : FacetedBrep(solid, local);
            // A styled item is attached only when a colour or material key is given; otherwise the
            // geometry is written unstyled.
            if (hex is not null) StepFile.Add("IFCSTYLEDITEM", id, Step.L(Style(hex)), "$");
            return id;
        }

        /// <summary>A triangulated face set when every face is a triangle, otherwise a polygonal face set;
        /// each vertex a face uses is written once in the point list.</summary>
        private string FaceSet(Solid solid, Func<Vec3, Vec3> local)
        {
            // Faces with fewer than three outer vertices are dropped, because they bound no area.
            var faces = solid.Faces.Where(x => x.Outer.Length >= 3).ToList();
            // Points are numbered lazily: a vertex gets its 1-based index the first time a face
            // uses it. Faces touching vertices 7, 2, 7 therefore write just two points.
            var index = new int[solid.Vertices.Length];      // vertex → 1-based point; 0 when the vertex is unused
            var points = new List<string>();
            int Index(int v)
            {
                if (index[v] == 0)
                {
                    var p = local(solid.Vertices[v]);
                    points.Add(Step.L(Step.R(p.X), Step.R(p.Y), Step.R(p.Z)));
                    index[v] = points.Count;
                }
                return index[v];
            }
            // Chosen only when every kept face is a hole-free triangle; this also holds when no
            // face was kept.
            if (faces.All(x => x.Outer.Length == 3 && (x.Holes?.Length ?? 0) == 0))
            {
                // The triangles are materialised before the point list is read, because indexing
                // them is what fills the points.
                var triangles = faces.Select(x => $"({Index(x.Outer[0])},{Index(x.Outer[1])},{Index(x.Outer[2])})").ToList();
                return StepFile.Add("IFCTRIANGULATEDFACESET", StepFile.Add("IFCCARTESIANPOINTLIST3D", Step.L(points), "$"), "$", "$", Step.L(triangles), "$");
            }
            // Holes with fewer than three vertices are dropped, like short outer loops.
            string Ring(int[] loop) => $"({string.Join(",", loop.Select(Index))})";
            // The rings list is built before the point list is written, so every index used by a
            // ring is already in points.
            var rings = faces.Select(face =>
            {
                var holes = (face.Holes ?? []).Where(h => h.Length >= 3).Select(Ring).ToList();
                return (Outer: Ring(face.Outer), Holes: holes.Count == 0 ? null : Step.L(holes));
            }).ToList();
            var polygons = rings.Select(ring => ring.Holes is null
                ? StepFile.Add("IFCINDEXEDPOLYGONALFACE", ring.Outer)
                : StepFile.Add("IFCINDEXEDPOLYGONALFACEWITHVOIDS", ring.Outer, ring.Holes)).ToList();
            return StepFile.Add("IFCPOLYGONALFACESET", StepFile.Add("IFCCARTESIANPOINTLIST3D", Step.L(points), "$"), "$", Step.L(polygons), "$");
        }

        /// <summary>Faces bounded by poly loops: each stored vertex is written once as a point and shared
        /// by every loop that passes through it.</summary>
        private string FacetedBrep(Solid solid, Func<Vec3, Vec3> local)
        {
            // Every stored vertex becomes a point, including any vertex no face uses, and loops
            // refer to these shared points by index.
            var points = solid.Vertices.Select(local)
                .Select(v => StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(v.X), Step.R(v.Y), Step.R(v.Z)))).ToArray();
            var faces = solid.Faces.Where(x => x.Outer.Length >= 3).Select(x =>
            {
                var bounds = new List<string>
                {
                    StepFile.Add("IFCFACEOUTERBOUND", StepFile.Add("IFCPOLYLOOP", Step.L(x.Outer.Select(v => points[v]))), ".T."),
                };
                // Each hole becomes an inner bound on the same face, again skipping loops shorter
                // than three vertices.
                bounds.AddRange((x.Holes ?? []).Where(h => h.Length >= 3)
                    .Select(h => StepFile.Add("IFCFACEBOUND", StepFile.Add("IFCPOLYLOOP", Step.L(h.Select(v => points[v]))), ".T.")));
                return StepFile.Add("IFCFACE", Step.L(bounds));
            }).ToList();
            return StepFile.Add("IFCFACETEDBREP", StepFile.Add("IFCCLOSEDSHELL", Step.L(faces)));
        }

        /// <summary>A local placement on a joinery frame: its origin, Z up and X along the frame.</summary>
        private string JoineryPlace(string? relTo, IfcJoineryPlace at, double z0) => StepFile.Add("IFCLOCALPLACEMENT",
            relTo ?? "$", StepFile.Add("IFCAXIS2PLACEMENT3D",
                StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(at.Origin.X), Step.R(at.Origin.Y), Step.R(at.Origin.Z - z0))),
                StepFile.Add("IFCDIRECTION", Step.L(Step.R(0), Step.R(0), Step.R(1))),
                StepFile.Add("IFCDIRECTION", Step.L(Step.R(at.X.X), Step.R(at.X.Y), Step.R(at.X.Z)))));

        /// <summary>
        /// X and Y are projections onto the frame axes, while height is the plain Z difference from
        /// the origin rather than a projection onto a frame axis.
        /// </summary>
        private static Vec3 Local(IfcJoineryPlace at, Vec3 v)
        {
            var d = v - at.Origin;
            return new(Vec3.Dot(d, at.X), Vec3.Dot(d, at.Y), d.Z);
        }

        /// <summary>The panel and lining property sets of a door or window type.</summary>
        private IEnumerable<string> JoinerySets(string key, IfcJoineryType t)
        {
            // The GlobalId key uses n before it is incremented and the name uses ++n, so the first
            // panel gets the key panel/0 and the name "Panel 1". The sequence is lazy: entities
            // are added only when it is enumerated.
            int n = 0;
            foreach (var panel in t.Panels)
                yield return t.Door
                    ? StepFile.Add("IFCDOORPANELPROPERTIES", Gid(key, $"panel/{n}"), "$", Step.S($"Panel {++n}"), "$", "$", Step.E(panel.Operation),
                        panel.Width is { } w ? OptionalFraction(w) : "$", Step.E(panel.Position), "$")
                    : StepFile.Add("IFCWINDOWPANELPROPERTIES", Gid(key, $"panel/{n}"), "$", Step.S($"Panel {++n}"), "$", Step.E(panel.Operation),
                        Step.E(panel.Position), OptionalPositive(t.Lining.Depth), OptionalPositive(t.Lining.Thickness), "$");
            // For a door, the threshold depth is given only when the threshold is positive. For
            // both kinds, transom and mullion thickness is given only when there are offsets, and
            // a window takes up to two transom and two mullion offsets.
            var l = t.Lining;
            yield return t.Door
                ? StepFile.Add("IFCDOORLININGPROPERTIES", Gid(key, "lining"), "$", Step.S("Lining"), "$", OptionalPositive(l.Depth), OptionalPositive(l.Thickness),
                    l.Threshold > 0 ? OptionalPositive(l.Depth) : "$", OptionalPositive(l.Threshold), l.TransomOffsets.Count > 0 ? OptionalPositive(l.Transom) : "$",
                    OptionalAt(l.TransomOffsets, 0), "$", "$", "$", "$", "$", "$", "$")
                : StepFile.Add("IFCWINDOWLININGPROPERTIES", Gid(key, "lining"), "$", Step.S("Lining"), "$", OptionalPositive(l.Depth), OptionalPositive(l.Thickness),
                    l.TransomOffsets.Count > 0 ? OptionalPositive(l.Transom) : "$", l.MullionOffsets.Count > 0 ? OptionalPositive(l.Mullion) : "$",
                    OptionalAt(l.TransomOffsets, 0), OptionalAt(l.TransomOffsets, 1), OptionalAt(l.MullionOffsets, 0), OptionalAt(l.MullionOffsets, 1), "$", "$", "$", "$");
        }

        /// <summary>One shared instance as a mapped item. The map geometry is written once per body, part by part,
        /// each part with its own style.</summary>
        private string? Mapped(SharedInstance inst, double z0)
        {
            // Elements 0–2, 3–5 and 6–8 are the images of the X, Y and Z axes, and 9–11 are the
            // translation.
            var xf = inst.Xf;
            // Only a rotation, a translation and a uniform scale have an IfcMappedItem form; a mirrored, sheared
            // or non-uniformly scaled instance gets null here.
            Vec3 ox = new(xf[0], xf[1], xf[2]), oy = new(xf[3], xf[4], xf[5]), oz = new(xf[6], xf[7], xf[8]);
            const double OrthTol = 1e-6;
            double s = ox.Length;
            // Passes when all three axes share length s within a relative 1e-6, are pairwise
            // orthogonal, and form a right-handed frame. For example, a rotation scaled by 2 has
            // lengths 2, zero dot products and a triple product of 8.
            if (s < 1e-12 || Math.Abs(oy.Length - s) > OrthTol * s || Math.Abs(oz.Length - s) > OrthTol * s
                || Math.Abs(Vec3.Dot(ox, oy)) > OrthTol * s * s || Math.Abs(Vec3.Dot(oy, oz)) > OrthTol * s * s
                || Math.Abs(Vec3.Dot(ox, oz)) > OrthTol * s * s || Vec3.Dot(Vec3.Cross(ox, oy), oz) <= 0)
                return null;        // reflective, sheared, or non-uniformly scaled
            // Removes from Y whatever part lies along X and renormalises it, so small drift in the
            // stored matrix does not carry into the written axes.
            Vec3 X = ox * (1 / s), Y0 = oy - X * Vec3.Dot(oy, X);
            Y0 *= 1 / Y0.Length;   // unit up, orthogonal to X
            Vec3 Z = Vec3.Cross(X, Y0);
            string Dir(Vec3 v) => StepFile.Add("IFCDIRECTION", Step.L(Step.R(v.X), Step.R(v.Y), Step.R(v.Z)));
            // Cached per body id, including a null result, so a body without shared parts is
            // looked up only once.
            if (!maps.TryGetValue(inst.Body, out var map))
            {
                var definition = modelView.Get(inst.Body);
                var bodyParts = definition is null ? null : StoredBodies.SharedParts(definition);
                map = bodyParts is null || bodyParts.Count == 0 ? null
                    : StepFile.Add("IFCREPRESENTATIONMAP", StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$"),
                        BodyOf(bodyParts.Select(p => Brep(p.Solid, StyleKey(p), 0))));
                maps[inst.Body] = map;
            }
            if (map is null) return null;
            // The scale is left unset when it is within 1e-12 of 1. The translation is lowered by
            // z0 like the rest of the element's geometry.
            var target = StepFile.Add("IFCCARTESIANTRANSFORMATIONOPERATOR3D", Dir(X), Dir(Y0),
                StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(xf[9]), Step.R(xf[10]), Step.R(xf[11] - z0))),
                Math.Abs(s - 1) < 1e-12 ? "$" : Step.R(s), Dir(Z));
            // The representation is written into the body context.
            return StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S("MappedRepresentation"),
                Step.L(StepFile.Add("IFCMAPPEDITEM", map, target)));
        }
    }
}
