using System.Text.Json.Nodes;
using Zensaren.PointClouds;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

// A cloud's placement is an attribute of its link: where the cloud's own frame sits in space.
// `shared` puts the model's survey frame under it, so clouds surveyed on the same network line
// up; `origin` puts it under the model's own point zero; `center` puts its middle, at its lowest
// point, under the point zero, for a cloud whose coordinates lie far away from the drawing.
public static partial class PointCloudLinks
{
    /// The length of one of a cloud's named units in metres.
    public static double MetresOf(string unit) => unit switch
    {
        "mm" => 0.001,
        "cm" => 0.01,
        "dm" => 0.1,
        // The international foot, and the US survey foot.
        "ft" => 0.3048,
        "usft" => 0.3048006096012192,
        "in" => 0.0254,
        _ => 1, // "m"
    };

    /// <summary>
    /// Returns a 12-number placement: three columns of the linear part (x, y, z axes in model
    /// space) and then the origin, as Apply reads it.
    /// </summary>
    public static double[] TransformOf(IModelView m, Entity link)
    {
        JsonObject placement = (link.Attrs["placement"] as JsonObject) ?? new JsonObject();
        // k is metres per cloud unit times the scale, e.g. cm at scale 2 gives 0.02.
        double k = MetresOf((string?)placement["units"] ?? "m") * ScaleOf(placement);
        string mode = (string?)placement["mode"] ?? "origin";
        double[] corrected = UpOf((string?)placement["up"]);
        // The extent is turned by the up correction first, so the centre and lowest point are
        // taken on the corrected axes.
        double[]? bounds = BoundsOf(link) is { } b ? BoxOf(corrected, b[0], b[1], b[2], b[3], b[4], b[5]) : null;
        double[] centre = bounds is null ? [0, 0, 0] : [(bounds[0] + bounds[3]) / 2, (bounds[1] + bounds[4]) / 2, (bounds[2] + bounds[5]) / 2];
        // The cloud's own coordinates mapped into the model, with its unit and scale: onto the
        // shared survey frame, about its middle and its lowest point, or as they are.
        Func<double, double, double, (double, double, double)> map = mode == "shared" && GeoRef.Georeferenced(m)
            ? (double x, double y, double z) =>
            {
                Vec2 plan = GeoRef.ToPlan(m, x * k, y * k);
                // Heights are taken relative to the survey point's elevation, or 0 when there is
                // none.
                return (plan.X, plan.Y, z * k - (Location.Survey(m)?.Elevation ?? 0));
            }
            : mode == "center" && bounds is not null
            ? (double x, double y, double z) => ((x - centre[0]) * k, (y - centre[1]) * k, (z - bounds[2]) * k)
            : (x, y, z) => (x * k, y * k, z * k);
        // The linear part is read off the map at the centre, a step of one along each axis.
        (double, double, double) o = map(centre[0], centre[1], centre[2]);
        (double, double, double) ux = map(centre[0] + 1, centre[1], centre[2]);
        (double, double, double) vy = map(centre[0], centre[1] + 1, centre[2]);
        (double, double, double) wz = map(centre[0], centre[1], centre[2] + 1);
        double[] eL = [ux.Item1 - o.Item1, ux.Item2 - o.Item2, ux.Item3 - o.Item3];
        double[] eM = [vy.Item1 - o.Item1, vy.Item2 - o.Item2, vy.Item3 - o.Item3];
        double[] eN = [wz.Item1 - o.Item1, wz.Item2 - o.Item2, wz.Item3 - o.Item3];
        // Its offset is where the map puts the cloud's own zero.
        double basisOrigin = o.Item1 - eL[0] * centre[0] - eM[0] * centre[1] - eN[0] * centre[2];
        double basisOriginY = o.Item2 - eL[1] * centre[0] - eM[1] * centre[1] - eN[1] * centre[2];
        double basisOriginZ = o.Item3 - eL[2] * centre[0] - eM[2] * centre[1] - eN[2] * centre[2];
        // The correction of the up axis comes first, the rest of the placement after it.
        double[] axes = Compose([.. eL, .. eM, .. eN, basisOrigin, basisOriginY, basisOriginZ], corrected);
        eL = axes[..3];
        eM = axes[3..6];
        eN = axes[6..9];
        basisOrigin = axes[9]; basisOriginY = axes[10]; basisOriginZ = axes[11];
        // The placement's rotation about the vertical, then its offset.
        double turn = (Json.Number(placement["rotation"]) ?? 0) * Math.PI / 180;
        double c = Math.Cos(turn), s = Math.Sin(turn);
        double[] Rot(double[] v) => [c * v[0] - s * v[1], s * v[0] + c * v[1], v[2]];
        double[] lin = Rot(eL), mc = Rot(eM), nc = Rot(eN);
        JsonArray? off = placement["offset"] as JsonArray;
        double Off(int i) => off is not null && off.Count > i ? Json.Number(off[i]) ?? 0 : 0;
        double[] orig = Rot([basisOrigin, basisOriginY, basisOriginZ]);
        // The linear part's columns, then the origin of the whole frame.
        return [.. lin, .. mc, .. nc, orig[0] + Off(0), orig[1] + Off(1), orig[2] + Off(2)];
    }

    /// How many times a cloud's coordinates are taken: 1 unless the placement names a finite scale above 0.
    public static double ScaleOf(JsonObject? placement) =>
        Json.Number(placement?["scale"]) is { } scale && scale > 0 && double.IsFinite(scale) ? scale : 1;

    /// The rotation that turns a cloud's named up axis to z.
    public static double[] UpOf(string? up) => up switch
    {
        "y" => [1, 0, 0, 0, 0, 1, 0, -1, 0, 0, 0, 0],
        "-y" => [1, 0, 0, 0, 0, -1, 0, 1, 0, 0, 0, 0],
        _ => [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0],
    };

    /// The placement <paramref name="then"/> applied after <paramref name="first"/>.
    public static double[] Compose(double[] then, double[] first)
    {
        double[] result = new double[12];
        // Column 3 is the translation: then's linear part carries first's origin, and then's own
        // origin is added to it.
        for (int column = 0; column < 4; column++)
        {
            for (int row = 0; row < 3; row++)
            {
                double sum = 0;
                for (int i = 0; i < 3; i++)
                {
                    sum += then[3 * i + row] * first[3 * column + i];
                }
                result[3 * column + row] = sum + (column == 3 ? then[9 + row] : 0);
            }
        }
        return result;
    }

    /// A cloud's extent in its own coordinates: its index's, else the one its link recorded.
    public static double[]? BoundsOf(Entity link)
    {
        if (StoreOf(link) is { } store)
        {
            return store.Bounds;
        }
        // Used before the index exists: the extent recorded from the header at linking, with six
        // numbers or none at all.
        if ((link.Attrs["cloud"] as JsonObject)?["bounds"] is not JsonArray bounds || bounds.Count != 6)
        {
            return null;
        }
        return [.. bounds.Select(v => Json.Number(v) ?? 0)];
    }

    /// A point carried through a placement.
    public static (double, double, double) Apply(double[] t, double x, double y, double z) =>
        (t[0] * x + t[3] * y + t[6] * z + t[9], t[1] * x + t[4] * y + t[7] * z + t[10], t[2] * x + t[5] * y + t[8] * z + t[11]);

    /// <summary>
    /// Transforms the eight corners of an axis-aligned box by the matrix and returns their
    /// axis-aligned bounds (minX, minY, minZ, maxX, maxY, maxZ): the box itself is not turned, only
    /// the corners are, so the result may be bigger than the box's own bound.
    /// </summary>
    public static double[] BoxOf(double[] t, double x0, double y0, double z0,
        double x1, double y1, double z1)
    {
        // Starts from the extreme values so that the first corner sets both ends of each axis.
        var bounds = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        for (int i = 0; i < 8; i++)
        {
            (double x, double y, double z) = Apply(t,
                (i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            bounds[0] = Math.Min(bounds[0], x); bounds[1] = Math.Min(bounds[1], y); bounds[2] = Math.Min(bounds[2], z);
            bounds[3] = Math.Max(bounds[3], x); bounds[4] = Math.Max(bounds[4], y); bounds[5] = Math.Max(bounds[5], z);
        }
        return bounds;
    }

    /// <summary>
    /// The placement chosen for a cloud without a user's setting: on the shared survey frame when
    /// the model is georeferenced and the file names a CRS or lies far from zero; about its own
    /// middle when it lies far from zero otherwise, or names a CRS without an extent; at the
    /// origin otherwise.
    /// </summary>
    public static JsonObject DefaultPlacement(IModelView m, PointCloudHeader h)
    {
        double[]? b = h.Bounds;
        // "Far" means more than 10 000 units from zero in plan on any corner; height is not
        // tested.
        bool far = b is not null && (Math.Abs(b[0]) > 10000 || Math.Abs(b[1]) > 10000 || Math.Abs(b[3]) > 10000 || Math.Abs(b[4]) > 10000);
        string mode = GeoRef.Georeferenced(m) && (h.Crs is not null || far)
            ? "shared"
            : far || h.Bounds is null && h.Crs is not null
            ? "center" : "origin";
        JsonObject placement = new JsonObject
        {
            ["mode"] = mode,
            ["units"] = h.Units ?? "m",
            ["offset"] = new JsonArray((JsonNode?)0, (JsonNode?)0, (JsonNode?)0),
            ["rotation"] = 0,
        };
        // A file naming its up axis is trusted about it.
        if (h.Up is not null and not "z")
        {
            placement["up"] = h.Up;
        }
        return placement;
    }

    /// Warns when a cloud's unit looks wrong: when the file names another unit than the one it
    /// is placed in (at a scale of 1), or when it comes out under 20 cm or over 50 km across.
    public static string? UnitWarning(double[]? bounds, string units, string? fileUnits, double scale = 1)
    {
        // A unit mismatch is only reported at scale 1, because a scale other than 1 is taken to
        // correct the unit on purpose.
        if (fileUnits is not null && fileUnits != units && Math.Abs(scale - 1) < 1e-9)
        {
            return $"The file says its coordinates are in {UnitName(fileUnits)}; the cloud is placed as {UnitName(units)}.";
        }
        if (bounds is null)
        {
            return null;
        }
        double m = MetresOf(units) * scale;
        double extent = Math.Max(Math.Max(bounds[3] - bounds[0], bounds[4] - bounds[1]), bounds[5] - bounds[2]);
        // Example: an extent of 150 000 in "mm" is 150 m, no warning; the same extent taken as "m"
        // is 150 km and warns.
        double size = extent * m;
        return size < 0.2
            ? $"The cloud is {size * 1000:0} mm across in {UnitName(units)}: check its unit."
            : size > 50000 ? $"The cloud is {size / 1000:0} km across in {UnitName(units)}: check its unit." : null;
    }

    /// The plural name of a length unit.
    public static string UnitName(string u) => u switch
    {
        "mm" => "millimetres",
        "cm" => "centimetres",
        "dm" => "decimetres",
        "ft" => "feet",
        "usft" => "US survey feet",
        "in" => "inches",
        _ => "metres",
    };

    /// Refuses a placement whose mode, unit, scale, up axis or offset is not one a cloud takes.
    private static void CheckPlacement(JsonObject p)
    {
        if ((string?)p["mode"] is { } mode && !Modes.Contains(mode))
        {
            throw new CommandException($"A cloud is placed by {string.Join(", ", Modes)}.");
        }
        if ((string?)p["units"] is { } units && !Units.Contains(units))
        {
            throw new CommandException($"A cloud's unit is one of {string.Join(", ", Units)}.");
        }
        // A scale that is present must be a number from 1e-6 to 1e6; a missing one means 1.
        if (p["scale"] is { } scale && !(Json.Number(scale) is { } k && k >= 1e-6 && k <= 1e6))
        {
            throw new CommandException("A cloud's scale is a factor between 0.000001 and 1 000 000.");
        }
        if ((string?)p["up"] is { } up && !Ups.Contains(up))
        {
            throw new CommandException($"A cloud's up axis is one of {string.Join(", ", Ups)}.");
        }
        // An offset that is not an array is not checked here and reads as zeros in TransformOf.
        if (p["offset"] is JsonArray offset
            && (offset.Count != 3 || offset.Any(v => Json.Number(v) is not { } d || !double.IsFinite(d) || Math.Abs(d) > 1e7)))
        {
            throw new CommandException("A cloud's offset is three distances (x, y, z) within 10 000 km.");
        }
    }
}
