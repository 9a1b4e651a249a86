using System.Text.Json.Nodes;
using Zensaren.PointClouds;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

// A cloud's cells for drawing, node by node: coordinates, colours, intensity and class, the
// placement and the crop applied; and the hierarchy of its nodes.
public static partial class PointCloudLinks
{
    /// The points of up to 64 named nodes of a cloud, placed in the model, those outside its crop left out.
    public static List<PointTile> Tiles(IModelView m, Entity link, IEnumerable<string> names)
    {
        PointStore store = StoreOf(link) ?? throw new CommandException("The point cloud is not indexed yet.");
        double[] t = TransformOf(m, link);
        CropBox? crop = CropOf(link);
        List<PointTile> tiles = [];
        // At most 64 nodes are read per call; names not in the index are skipped without an error.
        foreach (string name in names.Take(64))
        {
            if (store.Get(name) is null)
            {
                continue;
            }
            PointStore.NodePoints set = store.Read(name);
            float[] xyz = new float[3 * set.Count];
            int[] rgb = new int[set.Count];
            int[] info = new int[set.Count];
            int kept = 0;
            for (int i = 0; i < set.Count; i++)
            {
                (double x, double y, double z) = Apply(t, set.PositionX(i), set.PositionY(i), set.PositionZ(i));
                // The crop is tested in the model's frame, after the placement.
                if (crop is not null && !crop.Inside(x, y, z))
                {
                    continue;
                }
                xyz[3 * kept] = (float)x;
                xyz[3 * kept + 1] = (float)y;
                xyz[3 * kept + 2] = (float)z;
                rgb[kept] = set.Red(i) << 16 | set.Green(i) << 8 | set.Blue(i);
                // Intensity fills the low 16 bits and class the bits above them.
                info[kept] = set.Intensity(i) | set.Class(i) << 16;
                kept++;
            }
            if (kept < set.Count)
            {
                xyz = xyz[..(3 * kept)];
                rgb = rgb[..kept];
                info = info[..kept];
            }
            tiles.Add(new PointTile(link.Id, name, xyz, rgb, info));
        }
        return tiles;
    }

    /// Every node's box in the model and its point spacing, with the cloud's own box and core,
    /// both cut by its crop.
    public static JsonObject? Hierarchy(IModelView m, Entity link)
    {
        PointStore? store = StoreOf(link);
        if (store is null)
        {
            return null;
        }
        double[] t = TransformOf(m, link);
        // The length of the first column is the model length of one cloud unit, used to scale the
        // spacing.
        double unit = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]);
        JsonArray nodes = new();
        foreach (PointStore.Node node in store.Nodes)
        {
            (double x, double y, double z, double size) = store.CubeOf(node.Name);
            double[] cube = BoxOf(t, x, y, z, x + size, y + size, z + size);
            nodes.Add(new JsonArray((JsonNode?)node.Name, (JsonNode?)node.Count,
                Rounded(cube[0]), Rounded(cube[1]), Rounded(cube[2]), Rounded(cube[3]), Rounded(cube[4]), Rounded(cube[5]),
                (JsonNode?)Math.Round(size / 128 * unit, 5)));
        }
        double[] box = BoxOf(t, store.Bounds[0], store.Bounds[1], store.Bounds[2], store.Bounds[3], store.Bounds[4], store.Bounds[5]);
        double[] c = store.Core;
        double[] core = BoxOf(t, c[0], c[1], c[2], c[3], c[4], c[5]);
        if (CropOf(link)?.Box() is { } crop)
        {
            for (int i = 0; i < 3; i++)
            {
                box[i] = Math.Max(box[i], crop[i]);
                // The upper edge is kept no lower than the clamped lower one, so a crop missing
                // the cloud gives an empty box, not an inverted one.
                box[i + 3] = Math.Max(box[i], Math.Min(box[i + 3], crop[i + 3]));
            }
            for (int i = 0; i < 3; i++)
            {
                core[i] = Math.Max(core[i], box[i]);
                core[i + 3] = Math.Min(core[i + 3], box[i + 3]);
            }
            // A core that lies outside the cropped box falls back to the box itself.
            if (Enumerable.Range(0, 3).Any(k => core[k] > core[k + 3]))
            {
                core = (double[])box.Clone();
            }
        }
        return new JsonObject
        {
            ["id"] = link.Id,
            ["points"] = store.Points,
            ["nodes"] = nodes,
            ["box"] = new JsonArray(box.Select(Rounded).ToArray()),
            ["core"] = new JsonArray(core.Select(Rounded).ToArray()),
            ["intensityRange"] = new JsonArray((JsonNode?)store.IntensityMin, (JsonNode?)store.IntensityMax),
            ["color"] = store.HasColor,
            ["intensity"] = store.HasIntensity,
            ["classification"] = store.HasClassification,
        };
    }

    public static CropBox? CropOf(Entity link) => CropBox.From(link.Attrs["crop"] as JsonObject);

    /// A crop around a cloud, turned with its placement's rotation: around its core, snapped to a
    /// round step, or around its whole extent when asked for or when no index is open yet.
    public static CropBox? Fit(IModelView m, Entity link, bool whole = false)
    {
        double[]? bounds = BoundsOf(link);
        if (bounds is null)
        {
            return null;
        }
        // Without an index, or when the whole cloud is asked for, the extent from BoundsOf is used
        // and no snapping is done.
        PointStore? store = whole ? null : StoreOf(link);
        bool snap = store is not null;
        if (store is not null)
        {
            bounds = store.Core;
        }
        double[] t = TransformOf(m, link);
        double rotation = Json.Number((link.Attrs["placement"] as JsonObject)?["rotation"]) ?? 0;
        double turn = rotation * Math.PI / 180;
        double c = Math.Cos(turn), s = Math.Sin(turn);
        double[] lo = [double.MaxValue, double.MaxValue, double.MaxValue];
        double[] hi = [double.MinValue, double.MinValue, double.MinValue];
        for (int i = 0; i < 8; i++)
        {
            (double x, double y, double z) = Apply(t, (i & 1) != 0 ? bounds[3] : bounds[0], (i & 2) != 0 ? bounds[4] : bounds[1], (i & 4) != 0 ? bounds[5] : bounds[2]);
            // The corners are turned into the crop's own frame by the inverse rotation, so the box
            // is fitted along the crop's axes.
            double[] q = [c * x + s * y, -s * x + c * y, z];
            for (int k = 0; k < 3; k++)
            {
                lo[k] = Math.Min(lo[k], q[k]);
                hi[k] = Math.Max(hi[k], q[k]);
            }
        }
        if (snap)
        {
            // The step is about a fiftieth of the largest side, rounded up by NiceStep; e.g. a
            // side of 37 m gives 0.74, so the step is 1 m.
            double step = NiceStep(Math.Max(Math.Max(hi[0] - lo[0], hi[1] - lo[1]), hi[2] - lo[2]) / 50);
            for (int k = 0; k < 3; k++)
            {
                // The 1e-6 slack keeps a bound already on a step from moving out by one step
                // through rounding.
                lo[k] = Math.Floor(lo[k] / step + 1e-6) * step;
                hi[k] = Math.Ceiling(hi[k] / step - 1e-6) * step;
            }
        }
        double cx = (lo[0] + hi[0]) / 2;
        double cy = (lo[1] + hi[1]) / 2;
        return new CropBox(
            [Math.Round(c * cx - s * cy, 4), Math.Round(s * cx + c * cy, 4), Math.Round((lo[2] + hi[2]) / 2, 4)],
            [Math.Round(hi[0] - lo[0], 4), Math.Round(hi[1] - lo[1], 4), Math.Round(hi[2] - lo[2], 4)],
            rotation);
    }

    /// The smallest step of 1, 2 or 5 times a power of ten that is at least <paramref name="v"/>, and at least 1 mm.
    public static double NiceStep(double v)
    {
        // The negated test also sends NaN and values of 0 or less to 1 mm.
        if (!(v > 0.001))
        {
            return 0.001;
        }
        double power = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (double d in new double[] { 1, 2, 5, 10 })
        {
            if (d * power >= v - 1e-12)
            {
                return d * power;
            }
        }
        return 10 * power;
    }
}
