//......................................................................
// SplatPage — one streaming unit: a contiguous slice of a splat cloud
// arriving over the network and feeding the Gaussian path exactly like a
// local .ply. Positions/Rotations/Colors match the .ply feed; Sh is the
// view-dependent coefficient rows at ShDegree; Turn is the optional
// per-splat quaternion.
//......................................................................

namespace Zensaren.Platform;


/// <summary>
/// Next is null on the last page. Kept, Total and Start are counts and offsets; their relation is
/// not checked here, so consumers must not assume one.
/// </summary>
public sealed record SplatPage(
  string Link, long Start, long? Next, long Total, long Kept,
  float[] Positions, float[] Scales, float[] Rotations, int[] Colors,
  int ShDegree = 0, int[]? Sh = null, float[]? Turn = null );
