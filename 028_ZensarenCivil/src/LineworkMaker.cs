using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// A pluggable routine that turns an authored plan polyline + per-vertex elevations into
/// scene-native line features on a chosen layer.
/// </summary>
public delegate JsonObject LineworkMaker(
    ICommandContext ctx,
    JsonObject args,
    string storeyId,
    string name,
    string layer,
    IReadOnlyList<Vec2> plan,
    IReadOnlyList<double> heights);
