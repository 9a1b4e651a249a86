using Zensaren.Geometry;

namespace Zensaren.Analysis.Design;

/// <summary>A horizontal cut through a wall: its level, the nodes and elements on one side of it, and the cut line's centre,
/// direction, normal and length.</summary>
public sealed record WallCut(string Where, double Z, int[] Nodes, int[] Elements, bool Above, Vec3 Centre, Vec3 Along, Vec3 Normal, double Length);
