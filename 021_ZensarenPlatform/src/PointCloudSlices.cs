using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Zensaren.Drawing.Documents;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;

namespace Zensaren.Platform;

/// <summary>
/// The point clouds inside a saved view: the part of each cloud the view takes in is projected
/// onto the picture plane and turned into a raster. That raster lies under the linework, and the
/// same points give snap targets.
/// </summary>
public static class PointCloudSlices
{
    /// <summary>The raster's grain: 0.2 mm of paper.</summary>
    public const double PaperPixel = 0.2;

    private const int MaxSide = 4096;
    private const int MaxPoints = 6000000;
    private const int MaxSnaps = 20000;

    private static readonly Dictionary<string, Drawn> Cache = [];
    private static readonly LinkedList<string> Order = [];

    /// <summary>Guards the cache and its order.</summary>
    private static readonly Lock Gate = new();

    /// <summary>
    /// A null window has no limit. Touching ends count as overlapping.
    /// </summary>
    internal static bool Overlaps((double Min, double Max) along, (double Min, double Max)? window) =>
        window is not { } w || (along.Max >= w.Min && along.Min <= w.Max);

    /// <summary>
    /// Every shown cloud that can appear in the view, as a picture with its snap layer. A plan
    /// keeps the points within half the slice depth on either side of its plane. A section keeps
    /// those up to the slice depth behind it. Any other view takes the cloud whole. A cloud that
    /// cannot be read is skipped: the view goes without that picture rather than failing.
    /// </summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c, ViewSpec spec, VisibilityGraphics vg)
    {
        // Returns an empty sequence without touching the view when the model has no clouds.
        if (!PointCloudLinks.All(c.Model).Any()) return []; // no clouds in the model
        return MarksOf(c, spec, vg);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static List<ViewMark> MarksOf(ViewContext c, ViewSpec spec, VisibilityGraphics vg)
    {
        List<ViewMark> ms = [];
        foreach (Entity p in PointCloudLinks.All(c.Model))
        {
            PointCloudLinks.Look look = PointCloudLinks.LookIn(vg.Graphics, p);
            if (!look.Shown || PointCloudLinks.StoreOf(p) is not { } store) continue;
            Drawn? d;
            try { d = Draw(c, spec, p, store, look); }
            catch (Exception e) when (e is IOException or PointCloudException) { continue; }
            if (d is null) continue;
            ViewMark m = new(p.Id) { Under = true }; // a picture, below the linework it lies among
            m.Images.Add(new PenImage(d.Id, d.Corners, 1, d.Png, "image/png"));
            m.Snaps.AddRange(d.Snaps);
            ms.Add(m);
        }
        return ms;
    }

    /// <summary>
    /// The cloud as the saved view sees it (view, depth range, crop), turned into a raster and
    /// coloured for paper. The picture is cached under everything it depends on, and the 24
    /// latest are kept, so an unchanged model redraws nothing. Returns `null` when nothing of the
    /// store is in the frame.
    /// </summary>
    private static Drawn? Draw(ViewContext c, ViewSpec spec, Entity link, PointStore store, PointCloudLinks.Look look)
    {
        double[] t = PointCloudLinks.TransformOf(c.Model, link);
        ViewFrame f = spec.Frame;
        // For example, at scale 100 one paper pixel is 0.2 × 100 / 1000 = 0.02 model units.
        double px = PaperPixel * c.Scale / 1000; // model units per 0.2 mm of paper
        const char cut = (char)124; // '|' between the key's parts
        // One key per picture: the cloud, the transform that places it, the view and its range,
        // and the settings. A stale one falls out once 24 newer pictures are cached.
        string key = string.Join(cut, link.Str("key"), string.Join(',', t.Select(v => v.ToString("R"))), spec.Kind,
            f.Origin, f.Right, f.Up, f.Dir, spec.Span, spec.Rise, px.ToString("R"), look.ColorMode, look.Halftone, look.Slice,
            string.Join(',', look.HiddenClasses.Order()), look.Crop?.ToJson().ToJsonString() ?? "");
        // A hit moves its key to the front, so eviction takes the least recently used picture.
        lock (Gate) if (Cache.TryGetValue(key, out Drawn? d0)) { Order.Remove(key); Order.AddFirst(key); return d0; }
        Drawn? d = Render(c, spec, store, t, look, px);
        if (d is null) return null;
        // The id comes from a hash of the key, not from string.GetHashCode, so it is the same
        // across runs. It uses the first 12 hex characters, 48 bits.
        d = d with { Id = "pointcloud:" + link.Id + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 12) };
        lock (Gate)
        {
            Cache[key] = d; Order.AddFirst(key);
            // Evicts from the tail until 24 remain.
            while (Order.Count > 24) { Cache.Remove(Order.Last!.Value); Order.RemoveLast(); }
        }
        return d;
    }

    /// <summary>
    /// The depth range a point must fall in to be drawn. A plan takes half the slice on either
    /// side of its plane. A section takes the slice behind it. Anything else has no far limit.
    /// </summary>
    private static (double Near, double Far) Range(ViewSpec spec, double slice) => spec.Kind switch
    {
        "plan" => (-slice / 2, slice / 2),
        "section" => (0, slice),
        _ => (0, double.PositiveInfinity)
    };

    private static Drawn? Render(ViewContext c, ViewSpec spec, PointStore store, double[] t, PointCloudLinks.Look look, double px)
    {
        ViewFrame f = spec.Frame;
        (double, double) rng = Range(spec, look.Slice);
        double slice = rng.Item1, far = rng.Item2;
        // The length of the transform's first three entries turns cube sizes into placed sizes. It
        // assumes the same scale on every axis.
        double scale = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]);

        // The store's extent in the frame, from its eight corners. The level of detail is the
        // raster cell that this extent will get.
        double lo = double.MaxValue, hi = double.MinValue, bottom = double.MaxValue, top = double.MinValue;
        for (int i = 0; i < 8; i++)
        {
            (double dx, double dy, double dz) = PointCloudLinks.Apply(t, (i & 1) != 0 ? store.Bounds[3] : store.Bounds[0],
                (i & 2) != 0 ? store.Bounds[4] : store.Bounds[1], (i & 4) != 0 ? store.Bounds[5] : store.Bounds[2]);
            Vec2 q = f.Map(new Vec3(dx, dy, dz));
            lo = Math.Min(lo, q.X); hi = Math.Max(hi, q.X); bottom = Math.Min(bottom, q.Y); top = Math.Max(top, q.Y);
        }
        if (spec.Span is { } sp) { lo = Math.Max(lo, sp.Lo); hi = Math.Min(hi, sp.Hi); }
        if (spec.Rise is { } rs) { bottom = Math.Max(bottom, rs.Lo); top = Math.Min(top, rs.Hi); }
        // The finer of one paper pixel and the extent over 4094 sets the level of detail, so the
        // raster stays about 4095 cells on its longer side. For example, a 100-unit extent at px
        // 0.02 gives max(0.02, 0.0244) = 0.0244.
        double detail = Math.Max(px, Math.Max(hi - lo, top - bottom) / 4094);

        // The tree, with child lists found by name prefix, so the walk stops at the view's edge
        // and at the level of detail.
        Dictionary<string, List<PointStore.Node>> childOf = [];
        // A child's name is its parent's name plus one character. A one-character name, the root
        // "r", has no parent.
        foreach (PointStore.Node q in store.Nodes)
            if (q.Name.Length > 1) (childOf.TryGetValue(q.Name[..^1], out List<PointStore.Node>? sib) ? sib : childOf[q.Name[..^1]] = []).Add(q);
        List<PointStore.Node> drawn = [];
        Stack<PointStore.Node> todo = new();
        if (store.Get("r") is { } root) todo.Push(root);
        long budget = 6_000_000;
        // The budget counts points of accepted nodes, not of points drawn. Once it is spent the
        // walk stops, so the stack order decides which nodes are left out.
        while (todo.Count > 0 && budget > 0)
        {
            PointStore.Node n = todo.Pop();
            (double cx, double cy, double cz, double ch) = store.CubeOf(n.Name);
            double nlo = double.MaxValue, nhi = double.MinValue, nbo = double.MaxValue, nto = double.MinValue, nd0 = double.MaxValue, nd1 = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                (double ax, double ay, double az) = PointCloudLinks.Apply(t, cx + ((i & 1) != 0 ? ch : 0), cy + ((i & 2) != 0 ? ch : 0), cz + ((i & 4) != 0 ? ch : 0));
                Vec3 p = new(ax, ay, az);
                double depth = f.Depth(p);
                Vec2 q2 = f.Map(p);
                nd0 = Math.Min(nd0, depth); nd1 = Math.Max(nd1, depth);
                nlo = Math.Min(nlo, q2.X); nhi = Math.Max(nhi, q2.X);
                nbo = Math.Min(nbo, q2.Y); nto = Math.Max(nto, q2.Y);
            }
            // A node that only straddles the cut or the window is kept whole. Its points are
            // filtered one by one below.
            if (nd1 < slice || nd0 > far || !Overlaps((nlo, nhi), spec.Span) || !Overlaps((nbo, nto), spec.Rise)) continue; // outside the cut, or outside the view
            drawn.Add(n); budget -= (long)n.Count;
            // A node's spacing is taken as its cube side over 128, scaled into place. The walk
            // goes deeper only while that is coarser than the detail. For example, side 12.8 at
            // scale 1 gives 0.1, which is more than 0.05, so its children are pushed.
            if (ch / 128 * scale > detail && childOf.TryGetValue(n.Name, out List<PointStore.Node>? kids)) foreach (PointStore.Node k in kids) todo.Push(k);
        }

        // Every surviving point, once: its depth range, its window, its crop -- nothing else.
        List<(Vec2 At, double Depth, byte R, byte G, byte B)> all = [];
        double[] bounds = PointCloudLinks.BoxOf(t, store.Bounds[0], store.Bounds[1], store.Bounds[2],
            store.Bounds[3], store.Bounds[4], store.Bounds[5]);
        double az0 = bounds[2], az1 = bounds[5];
        foreach (PointStore.Node n in drawn)
        {
            PointStore.NodePoints p = store.Read(n.Name);
            for (int i = 0; i < p.Count; i++)
            {
                if (look.HiddenClasses.Contains((int)p.Class(i))) continue;
                (double x, double y, double z) = PointCloudLinks.Apply(t, p.PositionX(i), p.PositionY(i), p.PositionZ(i));
                Vec3 at = new(x, y, z);
                if (look.Crop is { } box && !box.Inside(x, y, z)) continue;
                double depth = f.Depth(at);
                if (depth < slice || depth > far) continue;
                Vec2 q = f.Map(at);
                if (spec.Span is { } sp2 && (q.X < sp2.Lo || q.X > sp2.Hi)) continue;
                if (spec.Rise is { } rs2 && (q.Y < rs2.Lo || q.Y > rs2.Hi)) continue;
                (byte r, byte g, byte b) = ColorOf(look.ColorMode, store, p, i, (z - az0) / Math.Max(az1 - az0, 1e-6));
                // Halftone moves each channel 60% of the way to white. For example, 100 becomes
                // 100 + 155 × 0.6 = 193.
                if (look.Halftone) { r = (byte)(r + (255 - r) * 0.6); g = (byte)(g + (255 - g) * 0.6); b = (byte)(b + (255 - b) * 0.6); }
                all.Add((q, depth, r, g, b));
            }
        }
        if (all.Count == 0) return null;

        // The nearest point holds each cell, stamped over two cells by two to close the gaps
        // between points. One snap is kept per block of four cells by four: the point nearest
        // the block's centre.
        double mnx = all.Min(q => q.At.X), mxx = all.Max(q => q.At.X), mny = all.Min(q => q.At.Y), mxy = all.Max(q => q.At.Y);
        // Same rule as the level of detail, but over the points actually kept. With the +1 in the
        // width and height, each side is at most about 4095 cells.
        double cell = Math.Max(px, Math.Max(mxx - mnx, mxy - mny) / 4094);
        // The +1 gives the point at the maximum a column and row of its own.
        int w = (int)Math.Ceiling((mxx - mnx) / cell) + 1, h = (int)Math.Ceiling((mxy - mny) / cell) + 1;
        byte[] pixels = new byte[w * h * 4];
        float[] weight = new float[w * h];
        Array.Fill(weight, float.MaxValue);
        Dictionary<long, (Vec2 At, double Distance)> snap = [];
        foreach ((Vec2 at, double depth, byte r, byte g, byte b) in all)
        {
            // Rows count down from the top edge, mxy, because image rows run downward.
            int col = (int)((at.X - mnx) / cell), row = (int)((mxy - at.Y) / cell);
            for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++)
                if (col + dx < w && row + dy < h && depth < weight[(row + dy) * w + col + dx])
                {
                    weight[(row + dy) * w + col + dx] = (float)depth;
                    pixels[((row + dy) * w + col + dx) * 4] = r; pixels[((row + dy) * w + col + dx) * 4 + 1] = g;
                    pixels[((row + dy) * w + col + dx) * 4 + 2] = b; pixels[((row + dy) * w + col + dx) * 4 + 3] = 255;
                }
            // Blocks are numbered row by row, with w/4 + 1 per row, so no two blocks share a key.
            long key = (long)(row / 4) * (w / 4 + 1) + col / 4;
            // The centre is two cells into the block on each axis.
            Vec2 centre = new(mnx + (col / 4 * 4 + 2) * cell, mxy - (row / 4 * 4 + 2) * cell);
            double miss = (at - centre).Length;
            if (!snap.TryGetValue(key, out (Vec2 At, double Distance) s) || miss < s.Distance) snap[key] = (at, miss);
        }
        byte[] png = DocPng.EncodeRgba(w, h, pixels);
        // The image's corners, clockwise from the top-left.
        Vec2 topLeft = new(mnx, mxy), topRight = new(mnx + w * cell, mxy), bottomRight = new(mnx + w * cell, mxy - h * cell), bottomLeft = new(mnx, mxy - h * cell);
        List<Vec2> snapList = [.. snap.Values.Select(s => s.At)];
        // For example, 50,000 snaps give a stride of 3, leaving 16,667.
        if (snapList.Count > 20_000) snapList = [.. snapList.Where((_, i) => i % (snapList.Count / 20_000 + 1) == 0)]; // an even stride keeps the snap layer bounded
        return new Drawn("", png, [topLeft, topRight, bottomRight, bottomLeft], [.. snapList], all.Count); // the id is set by Draw
    }

    private sealed record Drawn(string Id, byte[] Png, Vec2[] Corners, Vec2[] Snaps, int Points);

    private static (byte R, byte G, byte B) ColorOf(string mode, PointStore s, PointStore.NodePoints p, int i, double height)
    {
        switch (mode)
        {
            case "rgb" when s.HasColor:
                // Each channel is scaled to 60%, so bright colours still show on white paper.
                return ((byte)(p.Red(i) * 0.6), (byte)(p.Green(i) * 0.6), (byte)(p.Blue(i) * 0.6)); // darkened for paper
            case "intensity" when s.HasIntensity:
                // Intensity is normalised over the store's range, with a span of at least 1. It is
                // lifted by a 0.6 power and capped at 230, so the brightest point is never pure
                // white.
                byte v = (byte)Math.Clamp(Math.Pow(Math.Clamp((p.Intensity(i) - s.IntensityMin) / Math.Max(1d, s.IntensityMax - s.IntensityMin), 0, 1), 0.6) * 230, 0, 255);
                return (v, v, v);
            case "classification":
                return ClassColor(p.Class(i));
            // Reached only when the guarded cases above fail because the store lacks colour or
            // intensity.
            case "rgb" or "intensity" or "elevation": // a cloud without the attribute falls back to height
                return Ramp(height);
            default:
                return (90, 90, 90); // an unknown mode: one grey
        }
    }

    /// <summary>The standard class codes: ground brown, vegetation green by height, buildings red.</summary>
    public static (byte R, byte G, byte B) ClassColor(int c)
    {
        string hex = c switch { 0 => "9e9e9e", 1 => "bdbdbd", 2 => "a0522d", 3 => "9ccc65", 4 => "43a047", 5 => "1b5e20", 6 => "e53935",
            7 => "ff00ff", 8 => "ffeb3b", 9 => "1e88e5", 10 => "8d6e63", 11 => "616161", 12 => "ffa726", 13 => "00acc1", 14 => "fdd835",
            15 => "7e57c2", 16 => "26a69a", 17 => "ab47bc", 18 => "ec407a", _ => "9e9e9e" };
        // Each pair of hex digits gives one channel, red first.
        return (Convert.ToByte(hex[..2], 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex[4..], 16));
    }

    private static (byte R, byte G, byte B) Ramp(double t)
    {
        t = Math.Clamp(t, 0, 1);
        (double R, double G, double B)[] c = [(0.17, 0.32, 0.75), (0.10, 0.70, 0.85), (0.30, 0.75, 0.30), (0.95, 0.85, 0.20), (0.85, 0.20, 0.15)];
        // Clamping i to the last segment lets t = 1 land at its end with f = 1. For example, t =
        // 0.5 gives 2.0, so i = 2 and f = 0: exactly the third colour.
        int i = Math.Min(c.Length - 2, (int)(t * (c.Length - 1))); double f = t * (c.Length - 1) - i;
        (double R0, double G0, double B0) = c[i]; (double R1, double G1, double B1) = c[i + 1];
        return ((byte)((R0 + (R1 - R0) * f) * 255), (byte)((G0 + (G1 - G0) * f) * 255), (byte)((B0 + (B1 - B0) * f) * 255));
    }
}
