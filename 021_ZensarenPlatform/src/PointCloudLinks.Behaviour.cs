/*
 * Registers the point cloud commands and queries and implements linking a cloud. Link takes either
 * base64 bytes or a host path and derives a key from it. It reads only the file's header, refuses
 * meshes unless points are asked for, and merges any given placement over a default before
 * checking it. It then creates the link and asks Status, which starts the background index under
 * that key. The commands that edit a cloud copy the link's attributes, change the copy and hand a
 * whole new entity to ctx.Replace. The queries only read the model.
 */
using System.Text.Json.Nodes;
using Zensaren.PointClouds;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

// The cloud's commands and queries: its linking, placement, settings, calibration, crop, reload,
// indexing status, hierarchy and unit check.
public static partial class PointCloudLinks
{
    /// <summary>The toggles of a point cloud: its name, the two flags, its colouring mode,
    /// its hidden classes and the classes the classification actually uses.</summary>
    public static JsonObject VisibilityInfo(Entity link)
    {
        // The link's recorded cloud facts: written by Link, and later replaced by the index
        // summary once it is delivered.
        JsonObject? cloud = link.Attrs["cloud"] as JsonObject;
        PointStore? store = StoreOf(link);
        // Without an open store, the present classes are the numeric keys of the recorded
        // "classes" object, sorted, with non-numeric keys dropped. With a store, they are each of
        // the 256 classes whose count is above zero.
        List<int> present = store is null
            ? (cloud?["classes"] as JsonObject)?.Select(kv => int.TryParse(kv.Key, out int c) ? c : -1).Where(c => c >= 0).Order().ToList() ?? []
            : [.. Enumerable.Range(0, 256).Where(c => store.Classes[c] > 0)];
        // The splat settings are null for a cloud that holds no splats. shDegree prefers the open
        // splat store's degree and falls back to the recorded one.
        return new JsonObject
        {
            ["id"] = link.Id,
            ["name"] = link.Name,
            ["visible"] = Links.Visible(link),
            ["halftone"] = Links.IsHalftone(link),
            ["colorMode"] = link.Str("colorMode") ?? "rgb",
            ["color"] = (bool?)cloud?["color"] ?? false,
            ["intensity"] = (bool?)cloud?["intensity"] ?? false,
            ["classification"] = (bool?)cloud?["classification"] ?? false,
            ["classes"] = new JsonArray([.. present.Select(c => (JsonNode?)c)]),
            ["splats"] = IsSplats(link),
            ["display"] = IsSplats(link) ? link.Str("display") ?? "splats" : null,
            ["splatColor"] = IsSplats(link) ? link.Str("splatColor") ?? "full" : null,
            ["shDegree"] = !IsSplats(link) ? null : SplatsOf(link) is { } splats
                ? splats.ShDegree : (int?)Json.Number(cloud?["shDegree"]),
        };
    }

    /// A sample of a cloud's points, placed and coloured, for the host's drawing.
    public static (float[] Points, byte[] Colors) Sample(IModelView m, Entity link, Look look, int max) =>
        Opened.Sample(m, link, look, max);

    /// Links a cloud from a file path or from its bytes as base64: reads its header, places it,
    /// creates the link and starts its index.
    public static JsonObject Link(ICommandContext ctx, JsonObject a)
    {
        IPointSource source;
        string key;
        // Stays null for a cloud given as bytes: Links.Create gets no path, so such a cloud can
        // never be reloaded.
        string? path = null;
        // Non-empty data wins over a path given in the same request.
        if ((string?)a["data"] is { Length: > 0 } data)
        {
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                throw new CommandException("The file's data is not base64.");
            }
            string file = (string?)a["name"] ?? "cloud.las";
            source = new BytesSource(file, bytes);
            // The key hashes the name, the length and the SHA-256 of the bytes, so the same bytes
            // under the same name share one key. The bytes are kept by key so SourceOf can find
            // them for indexing.
            key = KeyOfBytes(file, bytes);
            _bytes[key] = bytes;
        }
        else
        {
            path = HostFiles.Check((string?)a["path"] ?? throw new CommandException("Which file?"));
            if (!File.Exists(path))
            {
                throw new CommandException($"There is no file at {path}.");
            }
            source = new FileSource(path);
            key = KeyOfPath(path);
        }
        PointCloudHeader header;
        try
        {
            // Only the header is read here; the points are indexed later through Status.
            header = PointReaders.Open(source).Header;
        }
        catch (PointCloudException e)
        {
            // A reader's own error passes its message on as it is, while IO and argument errors
            // are prefixed with the file's name. Any other exception is not caught here.
            throw new CommandException(e.Message);
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            throw new CommandException($"{source.Name} could not be read: {e.Message}");
        }
        // A header with faces is refused unless asPoints is a JSON true; a string such as "true"
        // does not count.
        if (header.Faces > 0 && !(a["asPoints"] is JsonValue asPoints && asPoints.TryGetValue(out bool points) && points))
        {
            throw new CommandException($"{source.Name} holds a mesh ({header.Faces:N0} faces), not a point cloud: import it as a 3D mesh, or link its vertices as points.");
        }
        // Given keys overwrite the defaults one by one. They are deep-cloned because a JsonNode
        // can have only one parent. The merged result is then checked as a whole.
        JsonObject placement = DefaultPlacement(ctx.Model, header);
        if (a["placement"] is JsonObject given)
        {
            foreach ((string k, JsonNode? v) in given)
            {
                placement[k] = v?.DeepClone();
            }
        }
        CheckPlacement(placement);
        // The link is created first, then restated with its attributes and name through the single
        // Replace below.
        Entity link = Links.Create(ctx, Kind, source.Name, path, null, null);
        JsonObject attrs = link.CloneAttrs();
        attrs["key"] = key;
        attrs["placement"] = placement;
        // The first mode the file can feed: its colours, else its intensity, else its height.
        attrs["colorMode"] = header.HasColor ? "rgb" : header.HasIntensity ? "intensity" : "elevation";
        attrs["pointSize"] = 2;
        if (header.Splats)
        {
            attrs["splats"] = true;
            attrs["display"] = "splats";
        }
        attrs["cloud"] = new JsonObject
        {
            ["format"] = header.Format,
            ["points"] = header.Count,
            ["color"] = header.HasColor,
            ["intensity"] = header.HasIntensity,
            ["classification"] = header.HasClassification,
            ["crs"] = header.Crs,
            ["units"] = header.Units,
            ["shDegree"] = header.Splats ? (JsonNode?)header.ShDegree : null,
            ["bounds"] = header.Bounds is { } bounds ? new JsonArray(bounds.Select(v => (JsonNode?)Math.Round(v, 4)).ToArray()) : null,
        };
        // An explicit name is trimmed and loses its extension: "  scan.las " becomes "scan". A
        // blank name keeps the link's own.
        string? named = ((string?)a["name"])?.Trim();
        string name = named is { Length: > 0 } ? Path.GetFileNameWithoutExtension(named) : link.Name;
        // A cloud linked by its index's meta.json is named after its folder.
        if (path is not null && Path.GetFileName(path).Equals("meta.json", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(Path.GetDirectoryName(path)) is { Length: > 0 } folder)
        {
            // This folder name wins even over a name given in the request.
            name = folder;
        }
        ctx.Replace(link.With(name, attrs));
        // Cleared before Status, or Status would report the earlier failed build for this key
        // instead of starting a new one.
        ForgetFailed(key);
        // Read back from the model so Status sees the key just written. It starts the index when
        // no job or store exists yet.
        JsonObject status = Status(ctx.Model.Get(link.Id)!, ctx.Deliveries);
        JsonArray notes = new(header.Notes.Select(n => (JsonNode?)n).ToArray());
        // The warning compares the placement's units with the file's at a scale of 1.
        if (UnitWarning(header.Bounds, (string?)placement["units"] ?? "m", header.Units) is { } warning)
        {
            notes.Add(warning);
        }
        return new JsonObject
        {
            ["id"] = link.Id,
            ["format"] = header.Format,
            ["points"] = header.Count,
            ["crs"] = header.Crs,
            ["units"] = header.Units,
            ["placement"] = placement.DeepClone(),
            ["status"] = status,
            ["notes"] = notes,
        };
    }

    /// Three finite numbers (x, y, z).
    internal static double[] Vec(JsonNode? n)
    {
        // Each element must be a finite number: [1, 2, "x"], two elements or a non-finite value
        // are all refused.
        if (n is not JsonArray a || a.Count != 3 || !a.Select(x => Json.Number(x)).All(x => x is { } v && double.IsFinite(v)))
        {
            throw new CommandException("A point is three numbers (x, y, z).");
        }
        return [.. a.Select(x => Json.Number(x)!.Value)];
    }

    public static void Register(IModuleRegistry r)
    {
        // A command returning null only changes the model; the others also answer with JSON.
        r.Command("pointcloud.link", "Link point cloud", (ctx, a) => Link(ctx, a));
        r.Command("pointcloud.place", "Place point cloud", (ctx, a) =>
        {
            Entity link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link))
            {
                throw new CommandException("That link is not a point cloud.");
            }
            JsonObject next = link.CloneAttrs();
            // The placement is cloned so the link's stored object is never changed in place. A
            // link with none starts from an empty object.
            JsonObject p = (next["placement"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            // Only these six keys are taken from the request, and only when present. A key given
            // as null is stored as null.
            foreach (string k in new[] { "mode", "units", "offset", "rotation", "up", "scale" })
            {
                if (a.ContainsKey(k))
                {
                    p[k] = a[k]?.DeepClone();
                }
            }
            // A scale of 1 is the unset one: it is kept absent.
            if (p["scale"] is JsonValue sv && Json.Number(sv) is { } stored && Math.Abs(stored - 1) < 1e-12)
            {
                p.Remove("scale");
            }
            // A rotation is a finite number of degrees.
            if (Json.Number(p["rotation"]) is { } rot && !double.IsFinite(rot))
            {
                throw new CommandException("A cloud's rotation is a number of degrees.");
            }
            // Mode, unit, scale, up axis and offset are checked after the merge, so a bad key
            // leaves the link unchanged.
            CheckPlacement(p);
            next["placement"] = p;
            ctx.Replace(link.With(attrs: next));
            return null;
        });
        r.Command("pointcloud.update", "Change point cloud", (ctx, a) =>
        {
            Entity link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link))
            {
                throw new CommandException("That link is not a point cloud.");
            }
            JsonObject next = link.CloneAttrs();
            // Each setting is optional and independent. Any refusal throws before Replace, so no
            // setting of the request is applied.
            if ((string?)a["colorMode"] is { } mode)
            {
                next["colorMode"] = ColorModes.Contains(mode) ? mode
                    : throw new CommandException($"A cloud is coloured by {string.Join(", ", ColorModes)}.");
            }
            if (Json.Number(a["pointSize"]) is { } size)
            {
                // A point size is kept between 1 and 12, to a tenth.
                next["pointSize"] = Math.Clamp(Math.Round(size, 1), 1, 12);
            }
            if ((string?)a["display"] is { } display)
            {
                if (!IsSplats(link))
                {
                    throw new CommandException("Only a cloud of Gaussian splats is drawn as splats.");
                }
                next["display"] = Displays.Contains(display) ? display
                    : throw new CommandException($"A splat cloud is drawn as {string.Join(" or ", Displays)}.");
            }
            if ((string?)a["splatColor"] is { } colors)
            {
                if (!IsSplats(link))
                {
                    throw new CommandException("Only a cloud of Gaussian splats has a full or a base colour.");
                }
                next["splatColor"] = SplatColors.Contains(colors) ? colors
                    : throw new CommandException($"A splat cloud's colour is {string.Join(" or ", SplatColors)}.");
            }
            ctx.Replace(link.With(attrs: next));
            return null;
        });
        r.Command("pointcloud.calibrate", "Calibrate point cloud", (ctx, a) =>
        {
            Entity link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link))
            {
                throw new CommandException("That link is not a point cloud.");
            }
            // A missing length becomes 0, which Calibrate refuses as not above 0. Vec checks both
            // points first.
            return Calibrate(ctx, link, Vec(a["a"]), Vec(a["b"]), Json.Number(a["length"]) ?? 0);
        });
        r.Command("pointcloud.crop", "Crop point cloud", (ctx, a) =>
        {
            // A crop fitted to the cloud, removed, or given as a box.
            Entity link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link))
            {
                throw new CommandException("That link is not a point cloud.");
            }
            JsonObject next = link.CloneAttrs();
            CropBox? crop;
            // A JSON true for fit takes precedence over any crop given. whole makes Fit use the
            // full extent rather than the core.
            if (a.TryGetPropertyValue("fit", out JsonNode? fit) && fit is JsonValue jv && jv.TryGetValue(out bool auto) && auto)
            {
                crop = Fit(ctx.Model, link, a["whole"] is JsonValue wv && wv.TryGetValue(out bool whole) && whole)
                    ?? throw new CommandException("The cloud's size is not known yet: wait for its index.");
            }
            else if (a.ContainsKey("crop") && a["crop"] is null)
            {
                crop = null;
            }
            else
            {
                crop = CropBox.From(a["crop"] as JsonObject)
                    ?? throw new CommandException("A crop is {center: [x, y, z], size: [x, y, z], rotation}, its sizes above 0.");
            }
            if (crop is null)
            {
                next.Remove("crop");
            }
            else
            {
                next["crop"] = crop.ToJson();
            }
            ctx.Replace(link.With(attrs: next));
            // Answers with the stored crop, or null when it was removed.
            return crop?.ToJson();
        });
        r.Command("pointcloud.reload", "Reload point cloud", (ctx, a) =>
        {
            // The file is read again under a new key when it has changed on disk.
            Entity link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link))
            {
                throw new CommandException("That link is not a point cloud.");
            }
            // A cloud linked from bytes has no path, so it cannot be read again.
            string path = HostFiles.Check(link.Str("path") ?? throw new CommandException("This cloud has no file to read again (it was linked from a browser)."));
            if (!File.Exists(path))
            {
                throw new CommandException($"The file is gone: {path}.");
            }
            // ForgetFailed before both answers, so a file read again can replace an earlier
            // failure even when its key is the one already on the link.
            string key = KeyOfPath(path);
            ForgetFailed(key);
            // The same key means the same full path, length and write time, so the file is taken
            // as unchanged.
            if (key == link.Str("key"))
            {
                Status(link, ctx.Deliveries); // start reading it again, if it has not been yet
                return new JsonObject { ["changed"] = false };
            }
            JsonObject next = link.CloneAttrs();
            next["key"] = key;
            ctx.Replace(link.With(attrs: next));
            // Status on the restated link starts a build under the new key.
            Status(ctx.Model.Get(link.Id)!, ctx.Deliveries); // start reading it again
            return new JsonObject { ["changed"] = true };
        });
        // The queries only read q.Model; Status may still start an index for a link whose file can
        // be read.
        r.Query("pointcloud.status", (q, a) => Status(Links.Require(q.Model, (string?)a["id"]), q.Deliveries));
        r.Query("pointcloud.hierarchy", (q, a) =>
        {
            return Hierarchy(q.Model, Links.Require(q.Model, (string?)a["id"]));
        });
        r.Query("pointcloud.check", (q, a) =>
        {
            Entity link = Links.Require(q.Model, (string?)a["id"]);
            // The unit comes from the request, else the placement, else metres.
            string unit = (string?)a["units"] ?? (string?)(link.Attrs["placement"] as JsonObject)?["units"] ?? "m";
            double[]? bounds = BoundsOf(link);
            double m = MetresOf(unit);
            // A positive scale in the request overrides the placement's.
            double scale = Json.Number(a["scale"]) is { } s && s > 0 ? s : ScaleOf(link.Attrs["placement"] as JsonObject);
            // Metres per cloud unit. For example, feet at a scale of 2 give 0.6096, so an x extent
            // from 0 to 100 reports 60.96.
            double length = m * scale;
            // The cloud's size in metres under the unit and scale asked about, and a warning when it looks wrong.
            return new JsonObject
            {
                ["size"] = bounds is null ? null : new JsonArray((JsonNode?)Math.Round((bounds[3] - bounds[0]) * length, 3), Math.Round((bounds[4] - bounds[1]) * length, 3), Math.Round((bounds[5] - bounds[2]) * length, 3)),
                ["warning"] = UnitWarning(bounds, unit, (string?)(link.Attrs["cloud"] as JsonObject)?["units"], scale),
            };
        });
    }
}
