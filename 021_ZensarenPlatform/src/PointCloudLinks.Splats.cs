using System.Text.Json.Nodes;
using Zensaren.PointClouds;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

// A cloud of Gaussian splats is read a page of splats at a time; its placement and its crop
// are those of any other cloud.
public static partial class PointCloudLinks
{
    public static SplatStore? SplatsOf(Entity link)
    {
        // A splat store is opened only after the point store, since StoreOf is what refuses a
        // splat cloud whose splat store is missing.
        if (!IsSplats(link) || StoreOf(link) is null || link.Str("key") is not { } key)
        {
            return null;
        }
        if (Opened.Splats.TryGetValue(key, out SplatStore? opened))
        {
            return opened;
        }
        SplatStore? store = SplatStore.Open(DirOf(key));
        return store is null ? null : Opened.Splats.GetOrAdd(key, store);
    }

    /// <summary>
    /// A page of a link's splats placed in the model: their centres, scales, rotations and colours,
    /// and their colour harmonics up to the degree asked for when the budget allows it.
    /// </summary>
    public static SplatPage Splats(IModelView m, Entity link, long start, long budget, int shDegree = 0, long shBytes = long.MaxValue)
    {
        SplatStore store = SplatsOf(link) ?? throw new CommandException(IsSplats(link)
            ? "The splats are not indexed yet." : "That cloud holds no Gaussian splats.");
        double[] t = TransformOf(m, link);
        // The placement's uniform scale and its rotation, applied to each splat's own.
        (double scale, (double w, double x, double y, double z) turn) = Turn(t);
        (List<long> ids, byte[] bytes) = store.Read(start, SplatPageRecords, Math.Max(1, budget));
        int degree = shDegree > 0 ? SplatStore.DegreeFor(store.ShDegree, shDegree, store.Cut(Math.Max(1, budget)).Item3, shBytes) : 0;

        // A crop keeps the splats whose centres stand inside it.
        CropBox? crop = CropOf(link);
        if (crop is not null)
        {
            // Records are 32 bytes each, starting at the clamped start, so an id's bytes lie at
            // (id - offset) * 32.
            long offset = Math.Clamp(start, 0, store.Count);
            ids = ids.Where(i =>
            {
                (float x, float y, float z, _, _, _, _, _, _, _, _, _, _, _) = SplatStore.Unpack(bytes.AsSpan((int)(i - offset) * 32, 32));
                (double cx, double cy, double cz) = Apply(t, x, y, z);
                return crop.Inside(cx, cy, cz);
            }).ToList();
        }
        int pageCount = ids.Count;
        float[] centre = new float[3 * pageCount];
        float[] scales = new float[3 * pageCount];
        float[] rot = new float[4 * pageCount];
        int[] tint = new int[pageCount];
        long first = Math.Clamp(start, 0, store.Count);
        for (int i = 0; i < pageCount; i++)
        {
            (float x, float y, float z, float sx, float sy, float sz, byte r, byte g, byte b, byte a, float q0, float q1, float q2, float q3) = SplatStore.Unpack(bytes.AsSpan((int)(ids[i] - first) * 32, 32));
            (double cx, double cy, double cz) = Apply(t, x, y, z);
            centre[3 * i] = (float)cx; centre[3 * i + 1] = (float)cy; centre[3 * i + 2] = (float)cz;
            // The splat's own scales take only the placement's uniform scale; a non-uniform
            // placement is not carried into them.
            scales[3 * i] = (float)(sx * scale); scales[3 * i + 1] = (float)(sy * scale); scales[3 * i + 2] = (float)(sz * scale);
            (double qw, double qx, double qy, double qz) = Multiply(turn, (q0, q1, q2, q3));
            rot[4 * i] = (float)qw; rot[4 * i + 1] = (float)qx; rot[4 * i + 2] = (float)qy; rot[4 * i + 3] = (float)qz;
            // Colour is packed as little-endian RGBA in one int: r in the low byte, a in the high.
            tint[i] = r | g << 8 | b << 16 | a << 24;
        }
        // The harmonics of the kept splats, cut to the degree asked for, and the linear part that
        // takes the model's directions back into the cloud's own.
        int[]? sh = null;
        float[]? shBasis = null;
        if (degree > 0)
        {
            // The harmonics are read for the whole page from first, so ids can index into them the
            // same way as the splats.
            byte[] stored = store.ReadSh(first, (int)Math.Min(SplatPageRecords, store.Count - first));
            int storedStride = Splat.ShCoeffs(store.ShDegree) * 3;
            int stride = Splat.ShCoeffs(degree) * 3;
            // Rounded up to a multiple of four bytes so it copies whole into the int array; e.g. 5
            // splats with stride 9 give 45, padded to 48.
            byte[] packed = new byte[(pageCount * stride + 3) & -4];
            if (stored.Length != 0)
            {
                for (int i = 0; i < pageCount; i++)
                {
                    // Only the first stride bytes of each stored row are copied, which cuts the
                    // harmonics to the lower degree asked for.
                    stored.AsSpan((int)(ids[i] - first) * storedStride, stride).CopyTo(packed.AsSpan(i * stride));
                }
            }
            else
            {
                // A store holding no harmonics gives the byte for a zero coefficient everywhere.
                packed.AsSpan().Fill(Splat.ShByte(0));
            }
            sh = new int[packed.Length / 4];
            Buffer.BlockCopy(packed, 0, sh, 0, packed.Length);
            double[] inverse = Invert(t);
            shBasis = new float[9];
            for (int i = 0; i < 9; i++)
            {
                // Scaling the inverse by the placement's scale leaves only its rotation, turning
                // model directions back into the cloud's own.
                shBasis[i] = (float)(inverse[i] * scale);
            }
        }
        long end = first + SplatPageRecords;
        // The next page starts SplatPageRecords past first whatever the crop dropped; null marks
        // the last page.
        return new SplatPage(link.Id, first, end >= store.Count ? null : (long?)end, store.Count, store.Cut(Math.Max(1, budget)).Item3, centre, scales, rot, tint, degree, sh, shBasis);
    }

    /// <summary>The uniform scale of a placement's linear part and its rotation as a unit quaternion
    /// (w, x, y, z); a placement that collapses its volume gives a scale of 1 and no rotation.</summary>
    public static (double scale, (double w, double x, double y, double z) rot) Turn(double[] t)
    {
        double M(int r, int m) => t[3 * m + r];
        double Det() => M(0, 0) * (M(1, 1) * M(2, 2) - M(1, 2) * M(2, 1))
            - M(0, 1) * (M(1, 0) * M(2, 2) - M(1, 2) * M(2, 0))
            + M(0, 2) * (M(1, 0) * M(2, 1) - M(1, 1) * M(2, 0));
        // The cube root of the volume: the scale each axis shares.
        double scale = Math.Cbrt(Det());
        // The negated test also catches NaN, which falls back to a scale of 1 and no rotation.
        if (!(Math.Abs(scale) > 1e-15))
        {
            return (1, (1, 0, 0, 0));
        }
        double R(int r, int m) => M(r, m) / scale;
        (double w, double x, double y, double z) q;
        double trace = R(0, 0) + R(1, 1) + R(2, 2);
        // The branches pick the largest diagonal term to divide by, which keeps s away from zero.
        if (trace > 0)
        {
            double s = Math.Sqrt(trace + 1) * 2;
            q = (0.25 * s, (R(2, 1) - R(1, 2)) / s, (R(0, 2) - R(2, 0)) / s, (R(1, 0) - R(0, 1)) / s);
        }
        else if (R(0, 0) > R(1, 1) && R(0, 0) > R(2, 2))
        {
            double s = Math.Sqrt(1 + R(0, 0) - R(1, 1) - R(2, 2)) * 2;
            q = ((R(2, 1) - R(1, 2)) / s, 0.25 * s, (R(0, 1) + R(1, 0)) / s, (R(0, 2) + R(2, 0)) / s);
        }
        else if (R(1, 1) > R(2, 2))
        {
            double s = Math.Sqrt(1 + R(1, 1) - R(0, 0) - R(2, 2)) * 2;
            q = ((R(0, 2) - R(2, 0)) / s, (R(0, 1) + R(1, 0)) / s, 0.25 * s, (R(1, 2) + R(2, 1)) / s);
        }
        else
        {
            double s = Math.Sqrt(1 + R(2, 2) - R(0, 0) - R(1, 1)) * 2;
            q = ((R(1, 0) - R(0, 1)) / s, (R(0, 2) + R(2, 0)) / s, (R(1, 2) + R(2, 1)) / s, 0.25 * s);
        }
        double norm = Math.Sqrt(q.w * q.w + q.x * q.x + q.y * q.y + q.z * q.z);
        return (Math.Abs(scale), (q.w / norm, q.x / norm, q.y / norm, q.z / norm));
    }

    /// <summary>The product of two quaternions (w, x, y, z): <paramref name="b"/> turned by <paramref name="a"/>.</summary>
    public static (double w, double x, double y, double z) Multiply((double w, double x, double y, double z) a, (double w, double x, double y, double z) b) =>
        (a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
         a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
         a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
         a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w);

    /// <summary>The inverse of a placement: its linear part inverted, its offset carried back through it.</summary>
    public static double[] Invert(double[] t)
    {
        double a = t[0], b = t[3], c = t[6], d = t[1], e = t[4], f = t[7], g = t[2], h = t[5], i = t[8];
        double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        // The threshold is 1e-300 rather than 0, so a determinant that would overflow the division
        // is refused as well.
        if (Math.Abs(det) < 1e-300)
        {
            throw new CommandException("The cloud's placement cannot be undone (its scale is 0).");
        }
        double[] inv = [(e * i - f * h) / det, (f * g - d * i) / det, (d * h - e * g) / det,
            (c * h - b * i) / det, (a * i - c * g) / det, (b * g - a * h) / det,
            (b * f - c * e) / det, (c * d - a * f) / det, (a * e - b * d) / det];
        double x = t[9], y = t[10], z = t[11];
        return [.. inv, -(inv[0] * x + inv[3] * y + inv[6] * z), -(inv[1] * x + inv[4] * y + inv[7] * z), -(inv[2] * x + inv[5] * y + inv[8] * z)];
    }

    /// <summary>
    /// Calibrates from one surveyed length between two of the cloud's points: the cloud's scale
    /// is multiplied by the ratio of the true length to the measured one, and its offset shifted
    /// so the first point stays where it is.
    /// </summary>
    public static JsonObject Calibrate(ICommandContext ctx, Entity link, double[] a, double[] b, double length)
    {
        double d = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]) + (b[2] - a[2]) * (b[2] - a[2]));
        if (!(d > 1e-9))
        {
            throw new CommandException("The two points are the same: pick two points apart.");
        }
        if (!(length > 0) || !double.IsFinite(length))
        {
            throw new CommandException("Their true distance is a length above 0.");
        }
        double ratio = length / d;
        // The first point in the cloud's own coordinates, carried through the new scale: the
        // offset that holds it still is where it was minus where it lands now.
        double[] originAt = Invert(TransformOf(ctx.Model, link));
        (double x, double y, double z) = Apply(originAt, a[0], a[1], a[2]);
        JsonObject next = link.CloneAttrs();
        JsonObject p = (next["placement"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        double scaled = ScaleOf(p) * ratio;
        // Rounded to nine places, and refused by CheckPlacement when the scale leaves 1e-6 to 1e6.
        p["scale"] = Math.Round(scaled, 9);
        CheckPlacement(p);
        next["placement"] = p;
        Entity restated = link.With(attrs: next);
        (double nx, double ny, double nz) = Apply(TransformOf(ctx.Model, restated), x, y, z);
        JsonArray? off = p["offset"] as JsonArray;
        double Off(int i) => off is not null && off.Count > i ? Json.Number(off[i]) ?? 0 : 0;
        // The new offset adds the drift of the first point under the new scale, so it lands where
        // it was picked. Example: if it moves from 10 to 20 on x, the offset drops by 10.
        p["offset"] = new JsonArray((JsonNode?)Math.Round(Off(0) + a[0] - nx, 6), Math.Round(Off(1) + a[1] - ny, 6), Math.Round(Off(2) + a[2] - nz, 6));
        CheckPlacement(p);
        // next already holds p, so it is written with the new offset as well as the new scale.
        ctx.Replace(link.With(attrs: next));
        string? warning = UnitWarning(BoundsOf(link), (string?)p["units"] ?? "m", null, scaled);
        return new JsonObject { ["scale"] = p["scale"]?.DeepClone(), ["ratio"] = Math.Round(ratio, 9), ["warning"] = warning };
    }
}
