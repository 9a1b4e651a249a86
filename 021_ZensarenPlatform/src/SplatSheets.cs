using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;

namespace Zensaren.Platform;

/// Splat cloud links' section-bound Gaussians rasterised through `SplatRaster`, then pasted
/// under the vector linework of an open 3D view.
public static class SplatSheets
{
    private static readonly Dictionary<string, Drawn> Cache = [];
    private static readonly LinkedList<string> Order = [];
    private static readonly Lock Gate = new();

    /// One rasterised cloud, cached: the PNG the redraw reuses while the view is unchanged,
    /// and the paper rectangle the image occupies.
    private sealed record Drawn(string Id, byte[] Png, Vec2[] Corners, int Splats);

    /// The last painted cloud's timings (splat count, raster resolution, gather milliseconds,
    /// raster milliseconds, encode milliseconds).
    public static (int Splats, int W, int H, double Gather, double Composite, double Encode) Last { get; private set; }

    public const double PaperPixel = 0.08466666666666667;
    public const long MaxPixels = 24000000L;
    public const int MaxSide = 8192;
    public const long Budget = 4000000L;

    public static IEnumerable<ViewMark> Marks(ViewContext c, ViewSpec spec, VisibilityGraphics vg,
        IReadOnlyList<DrawPart> parts)
    {
        if (spec.Kind != "3d" || !PointCloudLinks.All(c.Model).Any(PointCloudLinks.IsSplats)) return [];
        return MarksOf(c, spec, vg, parts);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<ViewMark> MarksOf(ViewContext c, ViewSpec spec, VisibilityGraphics vg,
        IReadOnlyList<DrawPart> parts)
    {
        List<(Vec3, Vec3, Vec3)> faces = null;
        string partsKey = null;

        var result = new List<ViewMark>();
        var p = ProjectionOf(c.View, spec);
        foreach (var link in PointCloudLinks.All(c.Model))
        {
            var look = PointCloudLinks.LookIn(vg.Graphics, link);
            if (!look.Shown || look.Display != "splats") continue;
            var store = PointCloudLinks.SplatsOf(link);
            if (store is null) continue;
            // The parts hash is computed once and only when some cloud is actually drawn as
            // splats.
            partsKey ??= PartsKey(parts);
            try
            {
                // Face triangulation is deferred and shared, so it runs at most once per call and
                // only if a render misses the cache.
                var drawn = Draw(c, spec, link, store, look, p, partsKey, () => faces ??= Faces(parts, spec.Frame));
                if (drawn is not null)
                {
                    // Under places the image beneath the view's linework.
                    var mark = new ViewMark(link.Id) { Under = true };
                    mark.Images.Add(new PenImage(drawn.Id, drawn.Corners, 1, drawn.Png, "image/png"));
                    result.Add(mark);
                }
            }
            catch (Exception e) when (e is IOException or PointCloudException) { }
        }
        return result;
    }

    /// The view camera as a SplatRaster projection: perspective for a framed 3D camera,
    /// orthographic along the view frame otherwise.
    public static SplatRaster.Projection ProjectionOf(Entity view, ViewSpec spec)
    {
        if (spec.Span is not null && spec.Rise is not null)
        {
            var cam = View3dDrawings.CameraOf(view, null);
            return new SplatRaster.Projection(cam.Eye, cam.Right, cam.Up, cam.Look, false, cam.Distance,
                Math.Min(0.1, cam.Distance / 2));
        }
        var f = spec.Frame;
        return new SplatRaster.Projection(f.Origin, f.Right, f.Up, f.Dir, true, 1, 0.1);
    }

    private static Drawn Draw(ViewContext c, ViewSpec spec, Entity link, SplatStore store,
        PointCloudLinks.Look look, SplatRaster.Projection p, string facesKey, Func<List<(Vec3, Vec3, Vec3)>> faces)
    {
        // Key = the cloud record + view camera/scale + everything a pixel depends on, so a
        // palette edit or pan redraws and an unchanged redraw is served from cache.
        var link_ = PointCloudLinks.TransformOf(c.Model, link);
        var box = View3dDrawings.SectionBoxOf(c.View);
        // Base colouring drops to degree 0, so no SH coefficients are read and the key ignores the
        // store's degree.
        int degree = look.SplatColor == "base" ? 0 : store.ShDegree;
        // The key is joined with '|'; the transform uses round-trip formatting so tiny edits still
        // change the key.
        string key = string.Join((char)0x7C, link.Str("key"), string.Join(',',
            link_.Select(v => v.ToString("R"))), p, spec.Span, spec.Rise, c.Scale.ToString("R"), look.Halftone,
            degree, look.Crop?.ToJson().ToJsonString() ?? "", box, facesKey);
        // A hit is moved to the front so the eight-entry list keeps the most recently used images.
        lock (Gate)
            if (Cache.TryGetValue(key, out var hit)) { Order.Remove(key); Order.AddFirst(key); return hit; }

        // Rendering runs outside the lock, so two callers may render the same key; the later write
        // replaces the earlier.
        var drawn = Render(spec, store, link_, look, p, degree, box, c.Scale, faces);
        if (drawn is null) return null;
        // The image id takes twelve hex characters of the key's SHA-256, so a new look or camera
        // yields a new id.
        drawn = drawn with { Id = $"pointcloud:{link.Id}:splats:{
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..12]}" };
        lock (Gate)
        {
            Cache[key] = drawn; Order.AddFirst(key);
            // Only the eight most recent renders are kept, evicted from the least recently used
            // end.
            while (Order.Count > 8) { Cache.Remove(Order.Last.Value); Order.RemoveLast(); }
        }
        return drawn;
    }

    private static Drawn Render(ViewSpec spec, SplatStore store, double[] t, PointCloudLinks.Look look,
        SplatRaster.Projection p, int degree, View3dDrawings.Box box, double scale, Func<List<(Vec3, Vec3, Vec3)>> faces)
    {
        var sw = Stopwatch.StartNew();
        var splats = Gather(store, t, p, degree, look.Crop, box);
        if (splats.Count == 0) return null;

        var grid = GridOf(splats, p, spec, null, scale);
        if (grid is null) return null;
        double gather = sw.Elapsed.TotalMilliseconds;
        var raster = SplatRaster.Render(splats, p, grid, faces(), look.Halftone);
        double drop = sw.Elapsed.TotalMilliseconds;
        if (raster.Drawn == 0) return null;
        byte[] png = DocPng.EncodeRgba(raster.W, raster.H, raster.Rgba);
        // Timings cover gathering with grid sizing, rasterising, and PNG encoding in turn.
        Last = (raster.Drawn, raster.W, raster.H, gather, drop - gather, sw.Elapsed.TotalMilliseconds - drop);
        // Corners run top-left, top-right, bottom-right, bottom-left in paper coordinates.
        return new Drawn("", png,
        [
            new Vec2(grid.X0, grid.Y1), new Vec2(grid.X1, grid.Y1),
            new Vec2(grid.X1, grid.Y0), new Vec2(grid.X0, grid.Y0),
        ], raster.Drawn);
    }

    /// The section-bound cropped set as Gaussians in world 3D (the section box and optional
    /// crop box apply in world space before projection). Capped: the store reads at most
    /// the budget's rows.
    public static List<SplatRaster.Gaussian> Gather(SplatStore store, double[] t, SplatRaster.Projection p,
        int degree, CropBox cloudCrop, View3dDrawings.Box box, long budget = Budget)
    {
        // Pre-sizing is capped by the budget so a huge store does not allocate a list for rows
        // that will never be read.
        var splats = new List<SplatRaster.Gaussian>((int)Math.Min(store.Count, budget));
        // The first nine entries of the transform are used as the rotation part that orients each
        // Gaussian's covariance into world space.
        var R = t[..9];
        var invR = degree > 0 ? PointCloudLinks.Invert(t) : null;
        // Coefficients per splat in the stored block versus how many are passed on; a store of
        // degree 3 with degree 1 shown gives 48 stored and 12 used, so the offset strides by
        // coeffs but the slice takes only shown.
        int coeffs = Splat.ShCoeffs(store.ShDegree) * 3, shown = Splat.ShCoeffs(Math.Min(degree, store.ShDegree)) * 3;
        const int chunk = 1 << 18;
        for (long start = 0; start < store.Count; start += chunk)
        {
            // The store returns only the row indices it chose within this chunk, and each row's 32
            // packed bytes sit at (i - start) * 32 in the returned buffer.
            var (rows, bytes) = store.Read(start, chunk, budget);
            // With degree 0 no coefficient is read at all.
            var sh = shown > 0 ? store.ReadSh(start, (int)Math.Min(chunk, store.Count - start)) : [];
            foreach (long i in rows)
            {
                var (x, y, z, s0, s1, s2, red, green, blue, alpha, q0, q1, q2, q3) =
                    SplatStore.Unpack(bytes.AsSpan((int)(i - start) * 32, 32));
                var (wx, wy, wz) = PointCloudLinks.Apply(t, x, y, z);
                if (cloudCrop is not null && !cloudCrop.Inside(wx, wy, wz)) continue;
                var kept = new Vec3(wx, wy, wz);
                if (box is not null)   // section box, applied before projection
                {
                    var local = box.ToBox(kept);
                    if (local.X < box.Min.X || local.X > box.Max.X || local.Y < box.Min.Y
                        || local.Y > box.Max.Y || local.Z < box.Min.Z || local.Z > box.Max.Z) continue;
                }
                var (xx, xy, xz, yy, yz, zz) = SplatRaster.Covariance(s0, s1, s2, q0, q1, q2, q3, R);
                var (dc0, dc1, dc2) = (red / 255.0, green / 255.0, blue / 255.0);
                if (shown > 0 && sh.Length > 0 && invR is not null)
                {
                    // SH is evaluated in the cloud's own frame, so the view direction is
                    // carried in through the inverse transform.
                    var dWorld = p.Ortho ? p.Look : kept - p.Origin;
                    var dCloud = (
                        invR[0] * dWorld.X + invR[3] * dWorld.Y + invR[6] * dWorld.Z,
                        invR[1] * dWorld.X + invR[4] * dWorld.Y + invR[7] * dWorld.Z,
                        invR[2] * dWorld.X + invR[5] * dWorld.Y + invR[8] * dWorld.Z);
                    (dc0, dc1, dc2) = Splat.Colour((dc0, dc1, dc2),
                        sh.AsSpan((int)(i - start) * coeffs, shown), degree, dCloud);
                }
                // Colour channels are clamped at 1 because SH evaluation can push them past full
                // intensity.
                splats.Add(new SplatRaster.Gaussian(kept, xx, xy, xz, yy, yz, zz,
                    (float)Math.Min(1, dc0), (float)Math.Min(1, dc1), (float)Math.Min(1, dc2), alpha / 255f));
            }
        }
        return splats;
    }

    /// Gaussians drawn have 3 sigma radii (~99.7% mass); the grid is the visible region's
    /// projected bounds grown by that, clipped to the view rectangle, square ~0.085 mm/pixel
    /// on paper, coarsened to stay within the side and pixel caps.
    public static SplatRaster.Grid GridOf(IReadOnlyList<SplatRaster.Gaussian> splats,
        SplatRaster.Projection p, ViewSpec spec, (Vec2 Lo, Vec2 Hi)? clip,
        double scale)
    {
        double mnU = double.MaxValue, mxU = double.MinValue, mnV = double.MaxValue, mxV = double.MinValue;
        foreach (var s in splats)
        {
            // Splats the projection cannot map, such as those behind the eye, add nothing to the
            // bounds.
            if (p.Map(s.Centre) is not (var u, var v, _)) continue;
            var (a, _, b) = SplatRaster.Projected(s, p, 1);
            // The 0.3 subtracted from each projected variance is taken back out before the 3 sigma
            // radius, matching the footprint the raster draws; a negative remainder gives radius
            // 0.
            var ru = 3 * Math.Sqrt(Math.Max(0, a - 0.3));
            var rv = 3 * Math.Sqrt(Math.Max(0, b - 0.3));
            mnU = Math.Min(mnU, u - ru); mxU = Math.Max(mxU, u + ru);
            mnV = Math.Min(mnV, v - rv); mxV = Math.Max(mxV, v + rv);
        }
        if (spec.Span is (var a1, var b1)) { mnU = Math.Max(mnU, a1); mxU = Math.Min(mxU, b1); }
        if (spec.Rise is (var c1, var d1)) { mnV = Math.Max(mnV, c1); mxV = Math.Min(mxV, d1); }
        if (clip is (var lo, var hi)) { mnU = Math.Max(mnU, lo.X); mxU = Math.Min(mxU, hi.X); mnV = Math.Max(mnV, lo.Y); mxV = Math.Min(mxV, hi.Y); }
        // Empty or inverted bounds mean nothing visible survives the clip, and the negated test
        // also rejects NaN.
        if (!(mxU > mnU) || !(mxV > mnV)) return null;
        // Example: at scale 100 one paper pixel is 0.0846667 * 100 / 1000, about 0.0085 model
        // units.
        double pixel = PaperPixel * scale / 1000;   // paper pixel at the view scale
        // The longer side is held to MaxSide pixels, so a 100 unit span at 0.0085 would otherwise
        // need about 11800 pixels and is coarsened to about 0.0122.
        pixel = Math.Max(pixel, Math.Max(mxU - mnU, mxV - mnV) / MaxSide);
        // Total pixels are held under MaxPixels by making the pixel at least sqrt(area /
        // MaxPixels).
        pixel = Math.Max(pixel, Math.Sqrt((mxU - mnU) * (mxV - mnV) / MaxPixels));
        int w = Math.Max(1, (int)Math.Ceiling((mxU - mnU) / pixel)),
            h = Math.Max(1, (int)Math.Ceiling((mxV - mnV) / pixel));
        // The grid is anchored at the top-left corner, minimum u and maximum v, because image rows
        // run downward.
        return new SplatRaster.Grid(mnU, mxV, pixel, w, h);
    }

    /// The drawn parts' faces as triangles in the view frame (paper x, y and depth): the hide test.
    public static List<(Vec3, Vec3, Vec3)> Faces(IReadOnlyList<DrawPart> parts, ViewFrame f)
    {
        var result = new List<(Vec3, Vec3, Vec3)>();
        foreach (var part in parts)
        {
            var raw = part.Solid.Vertices;
            var eye = new Vec3[raw.Length];
            for (int k = 0; k < raw.Length; k++)
            {
                var s = f.Map(raw[k]);
                eye[k] = new Vec3(s.X, s.Y, f.Depth(raw[k]));
            }

            var items = part.Solid.Faces;
            for (int j = 0; j < items.Length; j++)
            {
                var face = items[j];
                if (face.Outer.Length < 3) continue;
                var normal = Vec3.Zero;
                // Newell's method gives the face normal from any planar outline, including concave
                // ones; its length is zero for degenerate faces, which are skipped.
                for (int m = 0; m < face.Outer.Length; m++)
                {
                    var n = raw[face.Outer[m]];
                    var o = raw[face.Outer[(m + 1) % face.Outer.Length]];
                    normal += new Vec3((n.Y - o.Y) * (n.Z + o.Z), (n.Z - o.Z) * (n.X + o.X), (n.X - o.X) * (n.Y + o.Y));
                }
                if (normal.Length < 1e-12) continue;
                if (face.Outer.Length == 3 && face.Holes.Length == 0)
                {
                    result.Add(new(eye[face.Outer[0]], eye[face.Outer[1]], eye[face.Outer[2]]));
                    continue;
                }
                // Larger outlines and faces with holes go through the shared triangulator.
                foreach (var (ia, ib, ic) in Triangulator.Face(raw, face.Outer, face.Holes, normal.Normalized(), 1e-14))
                    result.Add(new(eye[ia], eye[ib], eye[ic]));
            }
        }
        return result;
    }

    /// A cheap content hash of the drawn parts' geometry: a different set is a different key.
    private static string PartsKey(IReadOnlyList<DrawPart> parts)
    {
        var h = new HashCode();
        // Vertex totals are summed separately so the key still varies when hash values collide.
        h.Add(parts.Count); long v = 0;
        foreach (var part in parts) { h.Add(part.Solid.Faces.Length); v += part.Solid.Vertices.Length;
            foreach (var x in part.Solid.Vertices) h.Add(x); }
        return $"{v}:{h.ToHashCode():x8}";
    }
}
