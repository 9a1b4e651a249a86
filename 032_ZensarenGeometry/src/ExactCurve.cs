using System;
using System.Collections.Generic;

namespace Zensaren.Geometry;

/// <summary>How the path gets between two stations when it cannot merely
/// follow straight lines between them.</summary>
public abstract record ExactCurve
{
    /// <summary>The points to insert between two stations, their own
    /// endpoints excluded.</summary>
    public abstract List<Vec3> Between(Vec3 a, Vec3 b);

    /// <summary>The same route carried through a transform: its point side
    /// through <paramref name="point"/>, and its direction side through
    /// <paramref name="dir"/>.</summary>
    public abstract ExactCurve Moved(Func<Vec3, Vec3> point,
        Func<Vec3, Vec3> dir, bool mirror);
}
