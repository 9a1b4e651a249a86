using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Geometry;

/// <summary>Straight generators: closed prisms from a profile and a direction, or from a 2D
/// footprint and a height; <see cref="ExtrudeFootprint"/> is the common case.</summary>
public static class Prism
{
    /// <summary>Extrude and give the solid a non-negative signed volume: when the volume comes out
    /// negative, the reversed profile is extruded instead.</summary>
    public static Solid? ExtrudeOriented(IReadOnlyList<Vec3> profile, Vec3 d, string? tag = null)
    {
        // Extrude always winds the profile against the direction's side, so a negative volume here
        // comes from the solid itself; reversing the profile is the only retry, and a null from
        // the first attempt is passed through.
        var s = Extrude(profile, null, d, tag);
        return s is null || Measure.SignedVolume(s) >= 0 ? s : Extrude([.. profile.Reverse()], null, d, tag);
    }

    /// <summary>Extrude a planar simple polygon by vector <paramref name="d"/> — the general form.
    /// Handles slant: any non-parallel direction. The profile may wind either way; it is flipped to
    /// face along <paramref name="d"/> so that outward faces come out outward.
    /// <paramref name="holes"/>: inner loops, any order, any normals — each is wound against the profile here.
    /// A hole becomes an extra loop on the two caps with its own reveal faces, which is what makes a
    /// shaft genuinely enclosed instead of a void the bottom cap should have covered.</summary>
    public static Solid? Extrude(IReadOnlyList<Vec3> profile, IReadOnlyList<IReadOnlyList<Vec3>>? holes,
                                 Vec3 d, string? tag = null)
    {
        if (profile.Count < 3) return null;
        var n = VecMath.NewellNormal(profile); var len = n.Length;
        if (len < 1e-12) return null;                             // collinear / degenerate footprint
        var un = n * (1 / len);                                   // n → unit(n) via the scalar op
        var nd = Vec3.Dot(un, d);
        if (Math.Abs(nd) < 1e-12) return null;                    // direction parallel to profile
        // When the normal points against d the loop is reversed so that, seen from the side d
        // points to, it runs counter-clockwise; un is flipped on the next line to match.
        var baseL = nd < 0 ? profile.Reverse().ToList() : profile.ToList();
        // keep the loop COUNTER-clockwise seen from the side d points to: start-cap outward = -un.
        if (nd < 0) un = -un;
        var loops = new List<List<Vec3>> { baseL };
        foreach (var h in holes ?? [])
        {
            if (h.Count < 3) continue;
            var hn = VecMath.NewellNormal(h);
            // Holes must wind opposite the outer loop: any hole whose Newell normal agrees with un
            // is reversed, so input hole order and winding do not matter.
            loops.Add(Vec3.Dot(hn, un) > 0 ? h.Reverse().ToList() : h.ToList());
        }
        var verts = new List<Vec3>();
        var lowIx = new List<int[]>(); var topIx = new List<int[]>();
        foreach (var l in loops)
        {
            // Vertices are appended loop by loop, base ring then top ring, so lowIx[k][i] and
            // topIx[k][i] always name the same profile point before and after the sweep.
            lowIx.Add(l.Select(p => { verts.Add(p); return verts.Count - 1; }).ToArray());
            topIx.Add(l.Select(p => { verts.Add(p + d); return verts.Count - 1; }).ToArray());
        }
        var faces = new List<FaceInput>
        {
            new(lowIx[0].Reverse().ToArray(), lowIx.Skip(1).Select(l => l.Reverse().ToArray()).ToArray(), -un, "start"),
            new(topIx[0], topIx.Skip(1).ToArray(), un, "end"),
        };
        for (var k = 0; k < loops.Count; k++)
        {
            var l = loops[k];
            for (var i = 0; i < l.Count; i++)
            {
                // Wraps the last edge back to point 0; for a four-point loop, i = 3 gives j = 0.
                int j = (i + 1) % l.Count;
                // Edge × d points outward for a loop wound counter-clockwise about d; a hole,
                // wound the other way, gets normals pointing into the hole.
                var no = Vec3.Cross(l[j] - l[i], d);
                faces.Add(new([lowIx[k][i], lowIx[k][j], topIx[k][j], topIx[k][i]], null, no, k == 0 ? "side" : "reveal"));
            }
        }
        return SolidBuilder.Make(verts, faces, tag, 1e-6);
    }

    /// <summary>THE sweep seam: a footprint extruded from <paramref name="baseZ"/> by
    /// <paramref name="height"/>. Null when the footprint is degenerate or the height is not positive.</summary>
    public static Solid? ExtrudeFootprint(IReadOnlyList<Vec2> footprint, double baseZ, double height,
                                          string? tag = null)
    {
        // The negated comparison also rejects a NaN height.
        if (footprint.Count < 3 || !(height > 0)) return null;
        var s = Extrude([.. footprint.Select(p => p.At(baseZ))], null, new Vec3(0, 0, height), tag);
        // Only the two cap tags are renamed; side faces keep "side", and hole walls keep "reveal".
        return s is null ? null : s with
        {
            Faces = [.. s.Faces.Select(f => f with
            {
                Tag = f.Tag switch { "start" => "bottom", "end" => "top", _ => f.Tag },
            })],
        };
    }

    /// <summary>Footprint prism with 2D holes at the same baseZ — closet rods, shafts. Holes with fewer
    /// than 3 points are skipped; the pure prism path when there are none.</summary>
    public static Solid? ExtrudeFootprint(IReadOnlyList<Vec2> footprint, IReadOnlyList<IReadOnlyList<Vec2>>? holes,
                                          double baseZ, double height, string? tag = null)
    {
        // With no holes this defers to the plain overload, so both paths produce the same tags.
        if (holes is null || holes.Count == 0) return ExtrudeFootprint(footprint, baseZ, height, tag);
        if (footprint.Count < 3 || !(height > 0)) return null;
        var s = Extrude([.. footprint.Select(p => p.At(baseZ))],
                        [.. holes.Select(h => (IReadOnlyList<Vec3>)h.Select(p => p.At(baseZ)).ToArray())],
                        new Vec3(0, 0, height), tag);
        return s is null ? null : s with
        {
            Faces = [.. s.Faces.Select(f => f with
            {
                Tag = f.Tag switch { "start" => "bottom", "end" => "top", _ => f.Tag },
            })],
        };
    }

    /// <summary>Axis-aligned box at a center point.</summary>
    public static Solid? Box(Vec3 center, double sx, double sy, double sz, string? tag = null)
    {
        if (!(sx > 0) || !(sy > 0) || !(sz > 0)) return null;
        // For example, sx = 4 centered at X = 1 gives X from -1 to 3; the Z base is center.Z -
        // sz/2.
        double hx = sx / 2, hy = sy / 2;
        return ExtrudeFootprint(
        [
            new(center.X - hx, center.Y - hy), new(center.X + hx, center.Y - hy),
            new(center.X + hx, center.Y + hy), new(center.X - hx, center.Y + hy),
        ], center.Z - sz / 2, sz, tag);
    }

    /// <summary>Box swept from a to b: extrude the width×height cross-section by b−a. Null on a
    /// degenerate sweep or a non-positive width or height.
    /// <para>The width runs along an axis perpendicular to the sweep and to world Z (to world X
    /// for near-vertical sweeps); the height runs along the axis completing the frame.</para></summary>
    public static Solid? SweepBox(Vec3 a, Vec3 b, double width, double height, string? tag = null)
    {
        var sweep = b - a;
        var slen = sweep.Length;
        if (slen < 1e-12 || !(width > 0) || !(height > 0)) return null;
        var u = sweep * (1 / slen);
        // Near-vertical sweeps would make u × Z almost zero, so world X serves as the reference
        // axis instead.
        var side = Math.Abs(u.Z) > 0.99 ? new Vec3(1, 0, 0) : Vec3.UnitZ;
        var sideA = Vec3.Cross(u, side).Normalized();
        var up = Vec3.Cross(sideA, u);        // exact unit (sideA ⟂ u)
        double hw = width / 2, hh = height / 2;
        Vec3 corner(double sw, double sh) => a + sideA * (sw * hw) + up * (sh * hh);
        return Extrude([corner(-1, -1), corner(1, -1), corner(1, 1), corner(-1, 1)], null, sweep, tag);
    }

    /// <summary>Vertical cylinder as a prism (sides default from <see cref="Chords.Circle"/>).</summary>
    public static Solid? Cylinder(Vec2 center, double baseZ, double radius, double height,
                                  int sides = 0, string? tag = null)
    {
        // A zero count is replaced by the Chords.Circle default before validation, so an explicit
        // 1 or 2 still yields null.
        if (sides == 0) sides = Chords.Circle(radius);
        if (!(radius > 0) || !(height > 0) || sides < 3) return null;
        var pts = Enumerable.Range(0, sides)
            .Select(i => { double a = 2 * Math.PI * i / sides; return new Vec2(
                center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)); }).ToArray();
        return ExtrudeFootprint(pts, baseZ, height, tag);
    }
}
