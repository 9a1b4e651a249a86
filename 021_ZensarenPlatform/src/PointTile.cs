//......................................................................
// PointTile — one streaming unit of a live point cloud: a tile's cleaned
// points arriving as it decodes, feeding the point-cloud path exactly like
// a local .las. Values are the selected attribute per point.
//......................................................................

namespace Zensaren.Platform;


/// <summary>
/// Colors and Values are per point, so their lengths should track Positions; nothing here enforces
/// that.
/// </summary>
public sealed record PointTile(
  string Link, string Name, float[] Positions, int[] Colors, int[] Values );
