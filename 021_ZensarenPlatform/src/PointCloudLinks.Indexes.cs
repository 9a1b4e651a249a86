using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;

namespace Zensaren.Platform;

// A point cloud is a link: a file, read where it lies without being copied into the model,
// its cells read a few at a time.

/// <summary>
/// Using LAS point clouds: the clouds a module links without entering them into the
/// model, their placement and colouring as attributes of the link, their cells read
/// a few at a time and organised in the background.
/// </summary>
public static partial class PointCloudLinks
{
    // The bytes of clouds handed over as data rather than as a file, by key.
    private static readonly ConcurrentDictionary<string, byte[]> _bytes = new();

    // The indexes being built, by key: the status query reports how far each one has got, a fresh
    // link with the same key joins the one in flight instead of building a second copy, and a
    // build that fails leaves its error in the job until the file is linked or reloaded again.
    private static readonly ConcurrentDictionary<string, Job> _jobs = new();

    /// <summary>The length units a cloud is measured in.</summary>
    public static readonly string[] Units = ["m", "cm", "mm", "ft", "usft", "in"];

    /// <summary>A cloud's placement in the model: how its own frame sits in space.</summary>
    public static readonly string[] Modes = ["shared", "origin", "center"];

    /// <summary>Which axis a cloud's file says is up.</summary>
    public static readonly string[] Ups = ["z", "y", "-y"];

    /// <summary>A cloud's colouring: by its colours, its intensity, its height or its class.</summary>
    public static readonly string[] ColorModes = ["rgb", "intensity", "elevation", "classification"];

    /// <summary>It is drawn as splats (the splats themselves) or as points (only their centres).</summary>
    public static readonly string[] Displays = ["splats", "points"];

    /// <summary>A splat's colour: its own lighting or its base colour (diffuse).</summary>
    public static readonly string[] SplatColors = ["full", "base"];

    // ---- identity and the indexes ---------------------------------------------------------

    public static bool Is(Entity e) => e.Class == "ZensarenLink" && e.Str("kind") == Kind;

    public static IEnumerable<Entity> All(IModelView m) => Links.All(m).Where(Is);

    /// The key of a file: its full path, its length and its last write time.
    public static string KeyOfPath(string path)
    {
        // The length and write time are part of the key, so a file changed on disk gets a new key
        // and a new index folder, while the same unchanged file reuses its index.
        FileInfo info = new(path);
        return Hash($"{Path.GetFullPath(path)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
    }

    /// A set handed over without a file named it.
    public static string KeyOfBytes(string name, byte[] bytes) =>
        Hash($"{name}|{bytes.Length}|{Convert.ToHexString(SHA256.HashData(bytes))}");

    /// <summary>
    /// Only the first 24 hex digits (96 bits) are kept, lower-cased; the key also names a folder
    /// under CacheRoot, so it stays short and safe as a path segment.
    /// </summary>
    private static string Hash(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..24].ToLowerInvariant();

    /// <summary>
    /// Each key owns one folder under CacheRoot, shared by its point store and, for splat clouds,
    /// its splat store.
    /// </summary>
    private static string DirOf(string key) => Path.Combine(CacheRoot, key);

    // ---- opening the store: once per module per process -----------------------------------

    /// The stores already opened, by their key.
    private static class Opened
    {
        /// <summary>
        /// GetOrAdd keeps the first store opened for a key when two threads open it at once, so
        /// every caller shares one instance.
        /// </summary>
        public static readonly ConcurrentDictionary<string, PointStore> Stores = new();
        public static readonly ConcurrentDictionary<string, SplatStore> Splats = new();

        /// Up to about <paramref name="max"/> points of a cloud, level by level from the top,
        /// placed in the model and coloured, its hidden classes and crop left out.
        public static (float[] Points, byte[] Colors) Sample(IModelView m, Entity link, Look look, int max)
        {
            PointStore? store = StoreOf(link);
            if (store is null)
            {
                return ([], []);
            }
            // Points are placed here as they are read, so the sample is already in model
            // coordinates.
            double[] t = TransformOf(m, link);
            List<float> points = [];
            List<byte> colors = [];
            // Nodes are grouped by name length, which is taken as their depth: shorter names are
            // coarser levels and are read first.
            foreach (IGrouping<int, PointStore.Node> level in store.Nodes.GroupBy(n => n.Name.Length).OrderBy(g => g.Key))
            {
                // A whole level is taken or none of it, so the sample can overshoot max by less
                // than one level; the first level is always taken, even when it alone exceeds max,
                // so a cloud never samples empty. Example: with 900 points kept and a next level
                // of 300, a max of 1000 stops here.
                if (colors.Count / 3 + level.Sum(n => (long)n.Count) > max && colors.Count > 0)
                {
                    break;
                }
                foreach (PointStore.Node node in level)
                {
                    PointStore.NodePoints set = store.Read(node.Name);
                    for (int i = 0; i < set.Count; i++)
                    {
                        if (look.HiddenClasses.Contains((int)set.Class(i)))
                        {
                            continue;
                        }
                        (double x, double y, double z) = Apply(t, set.PositionX(i), set.PositionY(i), set.PositionZ(i));
                        if (look.Crop is { } crop && !crop.Inside(x, y, z))
                        {
                            continue;
                        }
                        points.Add((float)x);
                        points.Add((float)y);
                        points.Add((float)z);
                        (byte r, byte g, byte b) = store.HasColor ? (set.Red(i), set.Green(i), set.Blue(i)) : ((byte)200, (byte)200, (byte)200);
                        colors.Add(r);
                        colors.Add(g);
                        colors.Add(b);
                    }
                }
            }
            return (points.ToArray(), colors.ToArray());
        }
    }

    /// A build of an index under way, or finished with an error.
    private sealed class Job
    {
        /// <summary>
        /// Done and Error are written by the worker thread and read by status queries; Finished is
        /// volatile and set after Error, so a reader seeing Finished also sees the error.
        /// </summary>
        public double Done;
        public string? Error;
        public volatile bool Finished;
        public volatile string Stage = "Starting";
    }

    /// The source of a link's file: a byte set named by its key, else the file on disk.
    private static IPointSource? SourceOf(Entity link)
    {
        // Bytes handed over in this process win over the path, since a browser-linked cloud has no
        // path to read.
        if (link.Str("key") is { } key && _bytes.TryGetValue(key, out byte[]? set))
        {
            return new BytesSource(link.Str("file") ?? "cloud", set);
        }
        if (link.Str("path") is { } path && File.Exists(path))
        {
            return new FileSource(path);
        }
        return null;
    }

    public static PointStore? StoreOf(Entity link)
    {
        if (link.Str("key") is not { } key)
        {
            return null;
        }
        if (Opened.Stores.TryGetValue(key, out PointStore? opened))
        {
            return opened;
        }
        // A splat cloud whose splat store is missing counts as not indexed, so it is indexed again.
        if (IsSplats(link) && !SplatStore.Exists(DirOf(key)))
        {
            return null;
        }
        PointStore? store = PointStore.Open(DirOf(key));
        // Returns null when no index has been built yet in this key's folder.
        return store is null ? null : Opened.Stores.GetOrAdd(key, store);
    }

    /// Where a link's index stands: indexing, ready, failed or missing; an index not yet
    /// built is started when its file can be read.
    public static System.Text.Json.Nodes.JsonObject Status(Entity link, IDeliveries? deliveries = null)
    {
        string key = link.Str("key") ?? "";
        // A job still running wins over a store on disk, because the store may be half written
        // until the build finishes.
        if (_jobs.TryGetValue(key, out Job? job) && !job.Finished)
        {
            return new System.Text.Json.Nodes.JsonObject { ["state"] = "indexing", ["stage"] = job.Stage, ["done"] = Math.Round(job.Done, 3) };
        }
        if (StoreOf(link) is { } ready)
        {
            return new System.Text.Json.Nodes.JsonObject { ["state"] = "ready", ["points"] = ready.Points, ["nodes"] = ready.Nodes.Count };
        }
        // A failed build keeps its error until the host links this file again or reloads it,
        // so asking again does not start it all over.
        if (job?.Error is not null)
        {
            return new System.Text.Json.Nodes.JsonObject { ["state"] = "failed", ["error"] = job.Error };
        }
        // Only here is a build started: a running, finished or failed job returns before reaching
        // it.
        if (SourceOf(link) is { } source)
        {
            Start(link, source, key, deliveries);
            // Start does nothing when another caller already added a job for this key, so this
            // read may find that caller's job; it may be running, finished or failed.
            if (!_jobs.TryGetValue(key, out Job? started) || started.Error is null)
            {
                // A worker that finished between the two reads above is the cloud finished.
                return started is { Finished: true } && StoreOf(link) is not null
                    ? new System.Text.Json.Nodes.JsonObject { ["state"] = "ready" }
                    : new System.Text.Json.Nodes.JsonObject { ["state"] = "indexing", ["stage"] = "Starting", ["done"] = 0 };
            }
            return new System.Text.Json.Nodes.JsonObject { ["state"] = "failed", ["error"] = started.Error };
        }
        // Open in another session with no file path stored: ask the host "Link point cloud" again.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["state"] = "missing",
            ["error"] = link.Str("path") is { } gone ? $"The file is gone: {gone}." : "The cloud was linked from a browser in another session: link it again.",
        };
    }

    /// Forgets a failed job so linking or reloading the same file again starts a fresh build.
    private static void ForgetFailed(string key)
    {
        // The remove only matches this exact failed job, so a fresh job that a racing caller added
        // after the check is not dropped.
        if (_jobs.TryGetValue(key, out Job? job) && job.Error is not null)
        {
            // A job that finished without an error stays in the map, and a later Start for the key
            // then returns at once.
            _jobs.TryRemove(new KeyValuePair<string, Job>(key, job));
        }
    }

    /// Starts the build of an index on a thread of its own, and delivers the summary to the link
    /// when it is done.
    private static void Start(Entity link, IPointSource source, string key, IDeliveries? deliveries)
    {
        Job job = new();
        // TryAdd makes one build per key: a second caller joins the job already in the map instead
        // of building another copy.
        if (!_jobs.TryAdd(key, job))
        {
            return;
        }
        // The model at the asking: the summary is delivered against it.
        DeliveryStamp? stamp = deliveries?.Stamp();
        string linkId = link.Id;
        void Index()
        {
            try
            {
                IPointReader reader = PointReaders.Open(source);
                PointStore store = Indexer.Build(reader, DirOf(key), key, source.Length,
                    (stage, done) => { job.Stage = stage; job.Done = done; });
                // The store is published before Finished is set, so a status query that sees
                // Finished also finds the store open.
                Opened.Stores[key] = store;
                if (deliveries is not null && stamp.HasValue)
                {
                    deliveries.Deliver("Index point cloud", stamp.Value, ctx =>
                    {
                        Entity? current = ctx.Model.Get(linkId);
                        // The link may have been deleted, or its id reused for something else,
                        // while indexing ran; then nothing is written.
                        if (current is null || !Is(current))
                        {
                            return;
                        }
                        System.Text.Json.Nodes.JsonObject attrs = current.CloneAttrs();
                        attrs["cloud"] = Summary(store);
                        ctx.Replace(current.With(attrs: attrs));
                    }, [linkId]);
                }
                // Finished is set only after delivery is queued; until then Status keeps answering
                // "indexing".
                job.Finished = true;
            }
            catch (Exception e)
            {
                // A cloud whose file is damaged is a message: it would otherwise leave the
                // panel's status saying indexing forever.
                job.Error = e is PointCloudException ? e.Message : $"The cloud could not be indexed: {e.Message}";
                job.Finished = true;
                // Expected failures of a bad or unreadable file only reach the panel; any other
                // exception is also written to stderr, and a failure to write it is swallowed so
                // the thread never dies from it.
                if (e is not (PointCloudException or IOException or InvalidDataException
                    or UnauthorizedAccessException))
                {
                    try
                    {
                        Console.Error.WriteLine($"[engine] Indexing {source.Name} failed: {e}");
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
        // In the browser Index runs before Start returns, so the caller in Status finds the job
        // already finished or failed.
        if (OperatingSystem.IsBrowser())
        {
            // The browser has no threads: the index is built at once.
            Index();
        }
        else
        {
            Thread thread = new(Index) { IsBackground = true, Name = "Point cloud index" };
            thread.Start();
        }
    }

    /// What an index says of itself: its points, its classes, its extent and what each point holds.
    public static System.Text.Json.Nodes.JsonObject Summary(PointStore s)
    {
        System.Text.Json.Nodes.JsonObject classes = new();
        // Only classes holding at least one point are listed, keyed by their number as a string.
        for (int c = 0; c < 256; c++)
        {
            if (s.Classes[c] > 0)
            {
                classes[c.ToString()] = s.Classes[c];
            }
        }
        return new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = s.Format,
            ["points"] = s.Points,
            ["bounds"] = new System.Text.Json.Nodes.JsonArray(s.Bounds.Select(v => (System.Text.Json.Nodes.JsonNode?)Math.Round(v, 4)).ToArray()),
            ["core"] = new System.Text.Json.Nodes.JsonArray(s.Core.Select(v => (System.Text.Json.Nodes.JsonNode?)Math.Round(v, 4)).ToArray()),
            ["color"] = s.HasColor,
            ["intensity"] = s.HasIntensity,
            ["classification"] = s.HasClassification,
            ["classes"] = classes,
            ["intensityRange"] = new System.Text.Json.Nodes.JsonArray((System.Text.Json.Nodes.JsonNode?)s.IntensityMin, (System.Text.Json.Nodes.JsonNode?)s.IntensityMax),
            ["crs"] = s.Crs,
            ["units"] = s.Units,
        };
    }
}
