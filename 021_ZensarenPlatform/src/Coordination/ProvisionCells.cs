using Zensaren.Geometry;

namespace Zensaren.Platform.Coordination;

/// <summary>
/// Providers are listed without geometry, and which one touches a given opening is decided by
/// testing geometry. Declaring a read over the whole model for that would invalidate every cache
/// below it, so a provider declares the region its geometry occupies, in 4 m boxes, and only an
/// edit inside one marks its holes.
///
/// A provider whose box cannot be worked out must say so with <see cref="Any"/>, not be left out.
/// </summary>
public static class ProvisionCells
{
    /// <summary>Edge of a box.</summary>
    public const double Size = 4d;

    /// <summary>How far a region is grown on every side before its boxes are worked out.</summary>
    public const double Margin = 0.5;

    /// <summary>Reads an edit inside any part of a model.</summary>
    public const string Any = "pcell:*";

    /// <summary>Largest box worth reading cell by cell.</summary>
    const int MaxCells = 4096;

    /// <summary>One box's tag.</summary>
    public static string Key(long x, long y) => $"pcell:{x},{y}";

    /// <summary>Tags of the boxes a world box touches, or <see cref="Any"/> when that is more than
    /// <see cref="MaxCells"/> of them.</summary>
    public static IEnumerable<string> Of((Vec3 Min, Vec3 Max) b)
    {
        // The region is grown by Margin before flooring, so a body 0.2 m short of a boundary still
        // reads the next box. For example, Min.X 3.8 becomes 3.3, which floors to box 0, and Max.X
        // 3.8 becomes 4.3, which floors to box 1.
        var x0 = Math.Floor((b.Min.X - Margin) / Size);
        var y0 = Math.Floor((b.Min.Y - Margin) / Size);
        var x1 = Math.Floor((b.Max.X + Margin) / Size);
        var y1 = Math.Floor((b.Max.Y + Margin) / Size);

        // A NaN or infinite coordinate makes the sum non-finite and falls back to Any rather than
        // looping over an undefined range. The box count is worked out in double, so a huge region
        // cannot overflow before the comparison.
        if (!double.IsFinite(x0 + y0 + x1 + y1)
            || (x1 - x0 + 1) * (y1 - y0 + 1) > MaxCells)
        {
            // Falling back to Any keeps a huge or unmeasurable region correct, because it is still
            // invalidated by any edit; only its precision is lost.
            yield return Any;
            yield break;
        }

        // The bounds are inclusive, so a region inside a single box still yields one tag, and a
        // region spanning x boxes -1 to 1 yields three columns.
        for (var x = (long)x0; x <= (long)x1; x++)
        {
            for (var y = (long)y0; y <= (long)y1; y++)
            {
                yield return Key(x, y);
            }
        }
    }
}
