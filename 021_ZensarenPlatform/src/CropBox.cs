//......................................................................
// CropBox — an axis-aligned box with yaw. Inside tests a point against
// the box, Box gives its upright world bounds. ToJson/From is the single
// persisted shape, so a saved box round-trips unchanged.
//......................................................................

namespace Zensaren.Platform;

using System;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;

public sealed record CropBox( double[] Center, double[] Size, double Rotation ) {

    /// <summary>
    /// Re-declared as init properties so a with-copy can replace Center, Size or Rotation; replacing
    /// Rotation also refreshes the cached _c and _s.
    /// </summary>
    public double[] Center { get; init; } = Center;
    public double[] Size { get; init; } = Size;
    private readonly double _rotation = Rotation;
    public double Rotation { get => _rotation; init { _rotation = value; _c = Math.Cos( value * Math.PI / 180 ); _s = Math.Sin( value * Math.PI / 180 ); } }

    // Cos/sin hoisted once: Inside is the per-point test run across the
    // whole cloud on a crop change.
    private readonly double _c = Math.Cos( Rotation * Math.PI / 180 );
    /// <summary>
    /// Rotation is in degrees; 90 gives _c near 0 and _s of 1.
    /// </summary>
    private readonly double _s = Math.Sin( Rotation * Math.PI / 180 );

    public bool Inside( double x, double y, double z ) {
        var dx = x - Center[0]; var dy = y - Center[1];
        // Rotates the offset by minus the yaw into box space; Z is unaffected, so the yaw is about
        // the vertical axis only.
        var rx = _c * dx + _s * dy;
        var ry = -_s * dx + _c * dy;
        return Math.Abs( rx ) <= Size[0] / 2 && Math.Abs( ry ) <= Size[1] / 2 && Math.Abs( z - Center[2] ) <= Size[2] / 2;
    }

    // The upright world AABB of the yawed box: min x, y, z then max x, y, z.
    public double[] Box() {
        // Half-extents of a rotated rectangle: a 4 by 2 box at 90 degrees gives hx 1, hy 2.
        var hx = Math.Abs( _c ) * Size[0] / 2 + Math.Abs( _s ) * Size[1] / 2;
        var hy = Math.Abs( _s ) * Size[0] / 2 + Math.Abs( _c ) * Size[1] / 2;
        return new[] { Center[0] - hx, Center[1] - hy, Center[2] - Size[2] / 2, Center[0] + hx, Center[1] + hy, Center[2] + Size[2] / 2 };
    }

    public JsonObject ToJson() => new() { ["center"] = new JsonArray( Center.Select( v => (JsonNode)v ).ToArray() ), ["size"] = new JsonArray( Size.Select( v => (JsonNode)v ).ToArray() ), ["rotation"] = Rotation };

    public static CropBox? From( JsonObject? o ) {
        if( o == null ) return null;
        var center = V( o["center"] ); var size = V( o["size"] ); var rot = Zensaren.Model.Json.Number( o["rotation"] ) ?? 0;
        // Missing rotation defaults to 0, but zero or negative sizes reject the whole box.
        if( center == null || size == null || size.Any( v => v <= 0 ) || !double.IsFinite( rot ) ) return null;
        return new CropBox( center, size, rot );
    }

    internal static double[]? V( JsonNode? n ) {
        // Exactly three finite numbers below 1e7 in magnitude, else null.
        if( n is not JsonArray a || a.Count != 3 || !a.Select( Zensaren.Model.Json.Number ).All( x => x is double v && double.IsFinite( v ) && Math.Abs( v ) < 1e7 ) ) return null;
        return a.Select( x => Zensaren.Model.Json.Number( x )!.Value ).ToArray();
    }
}
