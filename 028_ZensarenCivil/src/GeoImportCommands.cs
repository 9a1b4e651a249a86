using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Import;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// The map and terrain commands: import a file's geometry as site features
/// (<see cref="SiteFeatures"/>), an orthophoto (<see cref="Orthophotos"/>), or a survey, a
/// point cloud or an elevation grid as the project's terrain (<see cref="Terrains"/>).
/// </summary>
/// <remarks>
/// Geometry is placed through <see cref="GeoImport.Placer"/>, from the system the command
/// names, else the one the file names. The web client reads every file into its
/// <c>text</c> or <c>data</c> field. The commands put their result on the storey named by
/// <c>storeyId</c>, else the project's first, and take everything else as arguments.
/// </remarks>
public static class GeoImportCommands
{
    /// <summary>
    /// An explicit storeyId is used as given; the fallback is the project's first storey.
    /// </summary>
    static string Storey(ICommandContext ctx, JsonObject a) =>
        (string?)a["storeyId"] ?? Spatial.Storeys(ctx.Model).FirstOrDefault()?.Id
        ?? throw new CommandException("The project has no storey.");

    /// <summary>
    /// Text wins over data; data is base64 and decoded by the DXF reader.
    /// </summary>
    static string Text(JsonObject a, string what) =>
        (string?)a["text"] is { Length: > 0 } t ? t
        : (string?)a["data"] is { Length: > 0 } gz
            ? DxfReader.Decode(Convert.FromBase64String(gz))
            : throw new CommandException($"Which {what} file?");

    /// <summary>The datum heights are measured from: the command's, else the existing
    /// terrain's, else the lowest height rounded down (0 without heights).</summary>
    static double Datum(ICommandContext ctx, JsonObject a, IEnumerable<double> zs) =>
        Model.Json.Number(a["datum"])
        ?? ctx.Model.OfClass("IfcGeographicElement").FirstOrDefault(Terrains.IsTerrain)?.NumOrNull("datum")
        ?? (zs.Any() ? Math.Floor(zs.Min()) : 0);

    // Registration table, not one method of individually-reasoned steps: each command is
    // one concern registered in place, kept together so the Civil module reads top to
    // bottom. Extracting them would scatter that trail across files.
#pragma warning disable CA1502
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor("ZensarenSiteFeature", "Site feature",
            new[]
            {
                new FieldDescriptor("kind", "Kind", "choice", Choices: SiteFeatures.Kinds),
                new FieldDescriptor("source", "From", "text", ReadOnly: true)
            }, "#6b4e2e", "element"));
        r.Geometry("ZensarenSiteFeature", SiteFeatures.Geometry);
        r.Quantities("ZensarenSiteFeature", SiteFeatures.Quantities);
        r.Service<IElementPlacement>(new SiteFeatures.Placement());
        // A footprint and a terrain line are always drawn symbolically on a plan.
        Zensaren.Drawing.Views.Generator.SymbolicInPlan.Add("ZensarenSiteFeature");

        r.Class(new ClassDescriptor("ZensarenOrthophoto", "Orthophoto",
            new[] { new FieldDescriptor("opacity", "Opacity", "number", 0.05, 1) }, "#888888", "element"));
        r.Geometry("ZensarenOrthophoto", Orthophotos.Geometry);

        // One file's survey geometry becomes the terrain, reprojected between systems.
        r.Command("importDxfPoints", "Terrain from DXF", (ctx, a) =>
        {
            var doc = DxfReader.Read(Text(a, "DXF"));
            var cloud = GeoImport.DxfSurvey(doc,
                (a["layers"] as JsonArray)?.Select(x => (string?)x!).OfType<string>().ToHashSet(),
                (a["contours"] as JsonValue)?.TryGetValue<bool>(out var c) != true || c);
            if (cloud.Count < 3)
                throw new CommandException($"The drawing has {cloud.Count} surveyed point(s) with a height: a terrain needs three.");
            // Map coordinates in no known system, with no system of the project's either,
            // cannot be placed reliably: report that with the terrain.
            var pre = cloud.Select(p => (p.X, p.Y)).ToList();
            // Worked out on the raw map coordinates before placing, because after placement they
            // are local and no longer look like a map.
            var unknownSystem = GeoRef.Get((string?)a["crs"]) is null && GeoRef.LooksLikeMap(pre)
                && GeoImport.Guess(pre) is null && Location.Crs(ctx.Model) is null;
            var place = GeoImport.Placer(ctx, (string?)a["crs"], pre);
            var localised = cloud.Select(p =>
            {
                var xy = place(p.X, p.Y);
                return new Vec3(xy.X, xy.Y, p.Z);
            }).ToList();
            var terrain = Terrain(ctx, a, localised, (string?)a["name"] ?? "Terrain from DXF");
            // The project's system is read after placing, so the system the placement settled on
            // is the one reported.
            if (Location.Crs(ctx.Model) is { } csDxf) terrain["crs"] = csDxf;
            if (unknownSystem) terrain["unknownSystem"] = true;
            return terrain;
        });
        r.Query("dxfPointLayers", (_, a) => new JsonArray(GeoImport.DxfSurveyLayers(DxfReader.Read(Text(a, "DXF")))
            .Select(x => (JsonNode)new JsonObject { ["layer"] = x.Item1, ["points"] = x.Item2 }).ToArray()));

        // A GeoJSON file: areas become parcels where there is one area or where the
        // command says so; every feature becomes a site feature.
        r.Command("importGeoJson", "Import GeoJSON", (ctx, a) =>
        {
            var (features, crs) = GeoImport.GeoJson(Text(a, "GeoJSON"));
            if (features.Count == 0) throw new CommandException("The file has no feature with coordinates.");
            // Only the first 1000 points are passed to the placer, enough to detect the system
            // without walking the whole file.
            var place = GeoImport.Placer(ctx, (string?)a["crs"] ?? crs,
                features.SelectMany(f => f.Rings.SelectMany(rg => rg)).Select(p => (p.X, p.Y)).Take(1000).ToList());
            var storey = Storey(ctx, a);
            var areas = features.Count(f => f.Kind == "area");
            var parcels = (a["parcels"] as JsonValue)?.TryGetValue<bool>(out var pb) == true && pb;
            var ids = new JsonArray();
            Entity? firstParcel = null;
            foreach (var f in features)
            {
                // SiteFeature.shape is the exterior ring, placed.
                var kind = f.Kind == "area" && (parcels || areas == 1) ? "parcel" : f.Kind;
                var ring = f.Rings[0].Select(p => { var xy = place(p.X, p.Y); return new Vec3(xy.X, xy.Y, p.Z); }).ToList();
                var e = SiteFeatures.Add(ctx, storey, kind, f.Name, ring, f.HasZ, "GeoJSON", f.Properties);
                // Only the first parcel is kept: once set it stays, and non-parcels leave it null
                // until a parcel arrives.
                firstParcel ??= kind == "parcel" ? e : null;
                ids.Add(e.Id);
            }
            // A parcel arriving after the terrain was made cuts that terrain: the first
            // terrain that carries no parcel of its own takes it.
            if (firstParcel is not null)
            {
                // A terrain that already has a parcel keeps it; only the first one without a
                // parcel is cut.
                var ground = ctx.Model.OfClass("IfcGeographicElement").FirstOrDefault(
                    t => Terrains.IsTerrain(t) && t.Attrs["parcel"] is null);
                if (ground is not null)
                {
                    // The attributes are cloned and the element replaced, so the existing entity
                    // is not changed in place.
                    var attrs = ground.CloneAttrs();
                    attrs["parcel"] = Terrains.ContourJson(
                        SiteFeatures.Points(firstParcel).Select(p => p.Xy).ToList());
                    ctx.Replace(ground.With(attrs: attrs));
                }
            }
            return new JsonObject { ["ids"] = ids, ["crs"] = Location.Crs(ctx.Model), ["parcel"] = firstParcel?.Id };
        });

        // A CityJSON file: every building with a body becomes a site feature whose
        // footprint is the hull of its surfaces.
        r.Command("importCityJson", "Import CityJSON", (ctx, a) =>
        {
            var (buildings, fileCrs) = GeoImport.CityJson(Text(a, "CityJSON"));
            if (buildings.Count == 0) throw new CommandException("The file has no building with surfaces.");
            // The placement first, then the datum the heights are measured against.
            var localAll = buildings.SelectMany(b => b.Surfaces.SelectMany(s => s.Item1)).ToList();
            var place = GeoImport.Placer(ctx, (string?)a["crs"] ?? fileCrs,
                localAll.Select(p => (p.X, p.Y)).Take(1000).ToList());
            // The datum is taken from the raw file heights, before placement, so the bodies and
            // the returned datum agree.
            var datum = Datum(ctx, a, localAll.Select(p => p.Z));
            var storey = Storey(ctx, a);
            var ids = new JsonArray();
            foreach (var b in buildings)
            {
                var body = GeoImport.Body(b, place, datum);
                // A building whose body cannot be made is skipped and gets no id.
                if (body is null) continue;
                // The footprint is the convex hull of the building's placed outline.
                var footprint = Polygon2.ConvexHull(
                    b.Surfaces.SelectMany(s => s.Item1).Select(p => place(p.X, p.Y)).ToList()).Select(p => new Vec3(p.X, p.Y, 0)).ToList();
                var e = SiteFeatures.Add(ctx, storey, "building", b.Name, footprint, false, "CityJSON", b.Attributes, body);
                ids.Add(e.Id);
            }
            return new JsonObject { ["ids"] = ids, ["datum"] = datum };
        });
        r.Command("addOrthophoto", "Orthophoto", (ctx, a) =>
        {
            string imageId;
            (double X, double Y)[]? georef = null;
            string? georefFile = null;
            // An existing image is reused by id; otherwise the uploaded file becomes a new image
            // first.
            if ((string?)a["imageId"] is { } existing)
            {
                if (ctx.Model.Get(existing) is not { Class: "ZensarenImage" })
                    throw new CommandException("There is no such image.");
                imageId = existing;
            }
            else
            {
                var bytes = Convert.FromBase64String((string?)a["data"] ?? "");
                if (bytes.Length == 0) throw new CommandException("The orthophoto file is empty.");
                string mime;
                if (GeoTiff.IsTiff(bytes))
                {
                    // A GeoTIFF is itself the georeference: its tags say where the image
                    // is and in what system.
                    double[]? frame = (string?)a["worldFile"] is { Length: > 0 } wf ? Orthophotos.WorldFile(wf) : null;
                    var img = GeoTiff.ReadOrthophoto(bytes, frame);
                    // A GeoTIFF is stored as PNG, so the size limit below applies to the converted
                    // bytes.
                    bytes = img.PngBytes;
                    mime = "image/png";
                    georef = img.MapCorners;
                    georefFile = img.Crs;
                }
                else
                {
                    mime = (string?)a["mime"] ?? "";
                    if (!Images.Mimes.Contains(mime))
                        throw new CommandException("An orthophoto is a PNG, JPEG (with its world file) or a GeoTIFF.");
                }
                // 8 MB is checked after conversion, on the bytes actually stored.
                if (bytes.Length > 8 * 1024 * 1024)
                    throw new CommandException("An orthophoto is at most 8 MB.");
                var image = new Entity(ctx.NewId(), "ZensarenImage", ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : "Orthophoto",
                    new JsonObject { ["mime"] = mime, ["data"] = Convert.ToBase64String(bytes) });
                ctx.Add(image);
                imageId = image.Id;
            }
            var img2 = ctx.Model.Get(imageId)!;
            var corners = a["corners"] as JsonArray;
            // The corners given, else the GeoTIFF's own, else the world file's.
            (double X, double Y)[] mapCorners;
            // Four corners given override every other source; a corner that is not a pair of
            // numbers reads as (0, 0).
            if (corners is { Count: 4 }) mapCorners = corners.Select(
                x => x is JsonArray { Count: >= 2 } xy
                    ? (Model.Json.Number(xy[0]) ?? 0, Model.Json.Number(xy[1]) ?? 0) : (0.0, 0.0)).ToArray();
            else if (georef is not null) mapCorners = georef;
            else if (Orthophotos.WorldFile((string?)a["worldFile"] ?? "") is { } wfu)
            {
                // A world file gives only the pixel frame, so the image's pixel size is needed to
                // reach its far corners.
                var size = Orthophotos.PixelSize(Images.Bytes(img2)) ?? throw new CommandException("The image's size cannot be read.");
                mapCorners = Orthophotos.MapCorners(wfu, size.Item1, size.Item2);
            }
            else throw new CommandException("Give the image's world file (.jgw, .pgw, .wld) or its four corners.");
            var place = GeoImport.Placer(ctx, (string?)a["crs"] ?? georefFile, mapCorners.ToList());
            var local = mapCorners.Select(p => place(p.X, p.Y)).ToList();
            var ortho = new Entity(ctx.NewId(), "ZensarenOrthophoto", img2.Name,
                new JsonObject
                {
                    ["image"] = imageId,
                    ["corners"] = new JsonArray(local.Select(p => (JsonNode)new JsonArray((JsonNode)Math.Round(p.X, 4), (JsonNode)Math.Round(p.Y, 4))).ToArray()),
                    ["opacity"] = 1
                });
            ctx.Add(ortho);
            // The storey is resolved only after the entity is added, so a project with no storey
            // fails after the image and orthophoto have been created.
            Spatial.Contain(ctx, Storey(ctx, a), ortho.Id);
            return new JsonObject { ["id"] = ortho.Id };
        });

        // Terrain from an elevation grid: a GeoTIFF file, or a grid whose heights come
        // inline ("heightsF32", base64 little-endian float32, row-major from the top-left,
        // or a "heights" array), placed by its four corners or a world file.
        r.Command("importDem", "Terrain from DEM", (ctx, a) =>
        {
            ElevationGrid raster;
            if ((string?)a["data"] is { Length: > 0 } tifB64)
                raster = GeoTiff.ReadDem(Convert.FromBase64String(tifB64),
                    (string?)a["worldFile"] is { Length: > 0 } dwf ? Orthophotos.WorldFile(dwf) : null);
            else
            {
                var width = (int)(Model.Json.Number(a["width"]) ?? 0);
                var height = (int)(Model.Json.Number(a["height"]) ?? 0);
                if (width < 2 || height < 2)
                    throw new CommandException("Give a GeoTIFF file or an elevation grid (width × height ≥ 2×2).");
                // Computed in long because width × height can overflow int; above Array.MaxLength
                // no heights array could be allocated.
                var cells = (long)width * height;
                if (cells > Array.MaxLength)
                    throw new CommandException("The elevation grid is too large.");
                var heights = ReadHeights(a, (int)cells);
                double[] transform;
                if (a["corners"] is JsonArray { Count: 4 } corners)
                {
                    var pts = corners.Select(x => x is JsonArray { Count: >= 2 } xy
                        ? (Model.Json.Number(xy[0]) ?? 0, Model.Json.Number(xy[1]) ?? 0) : (0.0, 0.0)).ToArray();
                    transform = ElevationGrid.TransformFromCorners(pts, width, height);
                }
                else if ((string?)a["worldFile"] is { Length: > 0 } wf && Orthophotos.WorldFile(wf) is { } coef)
                    transform = coef;
                else throw new CommandException("Give the grid's four corners or a world file.");
                raster = new ElevationGrid(width, height, heights, transform, (string?)a["crs"]);
            }
            var maxError = Model.Json.Number(a["maxError"]) ?? 0.25;
            var maxPoints = (int)(Model.Json.Number(a["maxPoints"]) ?? 3000);
            // The placer gets a sample of the grid's map coordinates rather than every cell.
            var sampled = raster.SampleMapCoords(256);
            if (sampled.Count == 0) throw new CommandException("The elevation grid has no valid height values.");
            var sourceCrs = (string?)a["crs"] ?? raster.Crs;
            var place = GeoImport.Placer(ctx, sourceCrs, sampled);
            var simplified = raster.Simplify(place, maxError, maxPoints);
            // Simplification can leave fewer than three points if most cells are holes.
            if (simplified.Count < 3) throw new CommandException("The elevation grid yielded fewer than three valid points.");
            var terrain = Terrain(ctx, a, simplified, (string?)a["name"] ?? "Terrain from DEM");
            if (Location.Crs(ctx.Model) is { } demResult) terrain["crs"] = demResult;
            terrain["gridWidth"] = raster.Width;
            terrain["gridHeight"] = raster.Height;
            return terrain;
        });

        // Terrain from an already-imported point cloud: the query describes the cloud
        // before the terrain is built; the command builds it.
        r.Query("pointCloudTerrainInfo", (q, a) =>
        {
            var linkId = (string?)a["linkId"] ?? throw new CommandException("Which point cloud?");
            if (q.Model.Get(linkId) is not { } e || !PointCloudLinks.Is(e))
                throw new CommandException("There is no such point cloud.");
            return PointCloudTerrain.Info(q.Model, e);
        });
        r.Command("terrainFromPointCloud", "Terrain from point cloud", (ctx, a) =>
        {
            var linkId = (string?)a["linkId"] ?? throw new CommandException("Which point cloud?");
            if (ctx.Model.Get(linkId) is not { } link || !PointCloudLinks.Is(link))
                throw new CommandException("There is no such point cloud.");
            // groundOnly defaults to true: only an explicit false turns it off.
            var groundOnly = (a["groundOnly"] as JsonValue)?.TryGetValue<bool>(out var g) != true || g;
            HashSet<byte>? classes = null;
            if (a["classes"] is JsonArray ca && ca.Count > 0)
                classes = ca.Select(x => (int)(Model.Json.Number(x) ?? -1))
                    .Where(v => v is >= 0 and <= 255).Select(v => (byte)v).ToHashSet();
            var step = Model.Json.Number(a["gridStep"]) ?? 1.0;
            var maxError = Model.Json.Number(a["maxError"]) ?? 0.15;
            var maxPoints = (int)(Model.Json.Number(a["maxPoints"]) ?? 4000);
            var build = PointCloudTerrain.Build(ctx.Model, link, groundOnly, classes, step, maxError, maxPoints);
            var terrain = Terrain(ctx, a, build.Points, (string?)a["name"] ?? "Terrain from " + link.Name);
            terrain["sourcePoints"] = build.SourcePoints;
            terrain["usedGroundClass"] = build.UsedGroundClass;
            terrain["gridStep"] = build.GridStep;
            return terrain;
        });

        // Context buildings (see ContextBuildings): outlines, by default from an
        // OpenStreetMap extract, extruded on the project's ground. A building's height is
        // its own, else its levels at 3.2 m each, else the default of 7.5 m; it stands from
        // just below its ground to that height above its highest ground.
        r.Command("importContextBuildings", "Import context buildings", (ctx, a) =>
        {
            var source = (a["buildings"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            if (source.Count == 0) throw new CommandException("No buildings to import.");
            var sample = new List<(double X, double Y)>();
            foreach (var b in source)
                if (b["footprint"] is JsonArray f)
                    foreach (var p in f.OfType<JsonArray>())
                        if (p.Count >= 2 && Model.Json.Number(p[0]) is { } px && Model.Json.Number(p[1]) is { } py)
                        {
                            sample.Add((px, py));
                            // The break leaves only the inner loop, so each later footprint still
                            // adds one point; the sample is roughly, not strictly, 500 points for
                            // the placer.
                            if (sample.Count >= 500) break;
                        }
            var place = GeoImport.Placer(ctx, (string?)a["crs"], sample);
            var ground = ContextBuildings.AllTerrains(ctx.Model);
            var storey = Storey(ctx, a);
            var source_ = (string?)a["source"] ?? "OpenStreetMap";
            // A default height below 2 is raised to 2.
            var typical = Math.Max(2, Model.Json.Number(a["defaultHeight"]) ?? 7.5);
            var ids = new JsonArray();
            foreach (var b in source)
            {
                if (b["footprint"] is not JsonArray fp) continue;
                var ring = new List<Vec2>();
                foreach (var p in fp.OfType<JsonArray>())
                    if (p.Count >= 2 && Model.Json.Number(p[0]) is { } px && Model.Json.Number(p[1]) is { } py)
                        ring.Add(place(px, py));
                if (ring.Count < 3) continue;
                var height = Model.Json.Number(b["height"]);
                // Levels are used only when the height is missing or at most 0.5; 4 levels give
                // 12.8.
                if (height is null or <= 0.5 && Model.Json.Number(b["levels"]) is { } lv && lv > 0)
                    height = lv * 3.2;
                // Heights are kept between 1.5 and 400, so 0.8 becomes 1.5 and 500 becomes 400.
                var tall = Math.Clamp(height ?? typical, 1.5, 400);
                var @base = ContextBuildings.GroundUnder(ground, ring, 0);
                var highest = ContextBuildings.HighestGroundUnder(ground, ring, @base);
                // Half a metre below the ground, so the body does not float where the ground falls
                // away under the outline; without terrain it starts at 0.
                var baseZ = Model.Json.Number(b["baseZ"]) ?? (ground.Count > 0 ? @base - 0.5 : 0.0);
                // The height is added above the highest ground under the outline, so on a slope
                // the roof sits the full height above the uphill side.
                var top = (ground.Count > 0 ? highest : baseZ) + tall;
                var name = ((string?)b["name"])?.Trim();
                // The fallback number counts only buildings already imported, so skipped ones
                // leave no gap.
                name = name is { Length: > 0 } ? name : $"Building {ids.Count + 1}";
                var body = ContextBuildings.Extrude(ring, baseZ, top, name);
                if (body is null) continue;
                // The source properties are deep-cloned so adding height does not change the
                // command's arguments.
                var props = b["properties"] is JsonObject src ? (JsonObject)src.DeepClone() : new JsonObject();
                props["height"] = Math.Round(tall, 2);
                var e = SiteFeatures.Add(ctx, storey, "building", name,
                    ring.Select(p => new Vec3(p.X, p.Y, 0)).ToList(), false, source_, props, body);
                ids.Add(e.Id);
            }
            return new JsonObject { ["ids"] = ids, ["count"] = ids.Count };
        });

        // Context buildings from a point cloud (see PointCloudBuildings).
        r.Command("buildingsFromPointCloud", "Buildings from point cloud", (ctx, a) =>
        {
            var linkId = (string?)a["linkId"] ?? throw new CommandException("Which point cloud?");
            if (ctx.Model.Get(linkId) is not { } link || !PointCloudLinks.Is(link))
                throw new CommandException("There is no such point cloud.");
            var step = Model.Json.Number(a["gridStep"]) ?? 1.0;
            var minArea = Model.Json.Number(a["minArea"]) ?? 12.0;
            var minH = Model.Json.Number(a["minHeight"]) ?? 2.0;
            var res = PointCloudBuildings.Extract(ctx.Model, link, step, minArea, minH);
            var storey = Storey(ctx, a);
            var ids = new JsonArray();
            foreach (var b in res.Buildings)
            {
                var body = ContextBuildings.Extrude(b.Footprint, b.BaseZ, b.TopZ, b.Name);
                if (body is null) continue;
                var props = new JsonObject { ["height"] = Math.Round(b.TopZ - b.BaseZ, 2), ["area"] = Math.Round(b.Area, 1) };
                var e = SiteFeatures.Add(ctx, storey, "building", b.Name,
                    b.Footprint.Select(p => new Vec3(p.X, p.Y, 0)).ToList(), false, "PointCloud", props, body);
                ids.Add(e.Id);
            }
            return new JsonObject { ["ids"] = ids, ["count"] = ids.Count, ["sourcePoints"] = res.SourcePoints, ["gridStep"] = res.GridStep };
        });
    }
#pragma warning restore CA1502

    /// <summary>An elevation grid's heights: <c>heightsF32</c> (base64 little-endian
    /// float32, row-major from the top-left) or a <c>heights</c> array; a value that is not
    /// finite or equals <c>nodata</c> reads as NaN.</summary>
    static double[] ReadHeights(JsonObject a, int count)
    {
        var nodata = Model.Json.Number(a["nodata"]);
        if ((string?)a["heightsF32"] is { Length: > 0 } b64)
        {
            var raw = Convert.FromBase64String(b64);
            // Four bytes per cell: a 3×2 grid needs at least 24 bytes. Extra bytes are ignored;
            // the multiply is done in long so a large count cannot wrap.
            if (raw.Length < (long)count * 4) throw new CommandException("The elevation buffer is shorter than width × height.");
            var h = new double[count];
            for (var i = 0; i < count; i++)
            {
                var v = BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(i * 4, 4));
                // A value within 1e-5 of nodata counts as nodata, so a float32 sentinel that lost
                // precision still matches; NaN and infinity are dropped the same way.
                h[i] = float.IsFinite(v) && !(nodata is { } nd && Math.Abs(v - nd) <= 1e-5) ? v : double.NaN;
            }
            return h;
        }
        // A heights array longer than the grid is read only up to width × height; a shorter one
        // falls through to the error below.
        if (a["heights"] is JsonArray arr && arr.Count >= count)
        {
            var h = new double[count];
            for (var i = 0; i < count; i++)
            {
                // A missing or non-numeric entry reads as NaN, a hole in the grid rather than a
                // height of 0.
                var v = Model.Json.Number(arr[i]) ?? double.NaN;
                h[i] = double.IsFinite(v) && !(nodata is { } nd && Math.Abs(v - nd) <= 1e-5) ? v : double.NaN;
            }
            return h;
        }
        throw new CommandException("Give elevations as heights (number[]) or heightsF32 (base64 float32).");
    }

    /// <summary>Turn the placed points into a terrain element on the storey, measured from
    /// a datum. With a <c>terrainId</c> the points are <b>added</b> to that terrain instead
    /// of starting a second one; <c>replaceInside</c> first drops that terrain's points
    /// inside the convex hull of the new points.</summary>
    static JsonObject Terrain(ICommandContext ctx, JsonObject a, List<Vec3> pts, string name)
    {
        // A terrain needs points that span an area; collinear points give no triangulation.
        if (!Tin.Spans(pts)) throw new CommandException("The points lie in a line: no terrain.");
        // An unknown id, or one that is not a terrain, falls through and a new terrain is made
        // instead.
        if ((string?)a["terrainId"] is { } tid && ctx.Model.Get(tid) is { } onto && Terrains.IsTerrain(onto))
        {
            var attrs = onto.CloneAttrs();
            var old = Terrains.Points(onto);
            if ((a["replaceInside"] as JsonValue)?.TryGetValue<bool>(out var replace) == true && replace
                && pts.Count >= 3)
            {
                // The new data's convex hull decides what is current.
                var hull = Polygon2.ConvexHull(pts.Select(p => p.Xy).ToList()).ToList();
                // A hull with fewer than three corners encloses nothing, so the old points are all
                // kept.
                if (hull.Count >= 3)
                    old = [.. old.Where(p => !Polygon2.Contains(hull, p.Xy))];
            }
            // The remaining old points and the new ones together.
            var merged = old.Concat(pts).ToList();
            attrs["points"] = Terrains.PointsJson(merged);
            ctx.Replace(onto.With(attrs: attrs));
            // Merging keeps the terrain's own datum; no datum is returned here.
            return new JsonObject { ["id"] = onto.Id, ["points"] = pts.Count, ["totalPoints"] = merged.Count };
        }
        // The datum is taken from the placed heights, which placement leaves unchanged.
        var datum = Datum(ctx, a, pts.Select(p => p.Z));
        var terrain = new Entity(ctx.NewId(), "IfcGeographicElement", name,
            Terrains.NewAttrs(ctx, pts, datum), "TERRAIN");
        ctx.Add(terrain);
        Spatial.Contain(ctx, Storey(ctx, a), terrain.Id);
        var result = new JsonObject { ["id"] = terrain.Id, ["points"] = pts.Count, ["datum"] = datum };
        // The project's altitude may be set from the datum; any message about that is passed back.
        if (Terrains.AdoptAltitude(ctx, datum) is { } note) result["note"] = note;
        return result;
    }

}
