namespace Zensaren.Civil;

using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// PLATFORM SLOPES: `platformSlopesToGrading` converts a platform that HAS batters — a cut/fill slope of
/// its own — into a `slope` grading over its terrain, and removes the batters from the platform.
/// </summary>
public static class PlatformGradings
{
    public static void Register( IModuleRegistry r ) => r.Command( "platformSlopesToGrading", "Convert slopes to grading", ( ctx, a ) =>
    {
        var v = ctx.Model;
        // A ditch and a platform with holes have plumb sides: there are no slopes to convert.
        var e = Spatial.Require( v, a[ "id" ]!.GetValue<string>(), "IfcEarthworksCut" );
        // These checks come before any change to the model, so a rejected command leaves the
        // platform untouched.
        if( Ditches.Is( e ) ) { throw new CommandException( "A ditch has no batters: only a platform's slopes become a grading." ); }
        if( OutlineHoles.Of( e ).Count > 0 ) { throw new CommandException( $"„{e.Name}” has holes, so it has no batters of its own (they are plumb): nothing to convert." ); }
        // A batter that is zero, negative, absent or NaN counts as plumb, and there is nothing to
        // convert.
        double? cut = Positive( e.NumOrNull( "cutSlope" ) );
        double? fill = Positive( e.NumOrNull( "fillSlope" ) );
        if( cut is null && fill is null )
        {
            throw new CommandException( $"„{e.Name}” has no slopes of its own (it is cut plumb into the ground): draw a slope to the ground from it instead." );
        }
        var terrain = Terrains.TerrainOf( v, e.Id );
        if( terrain is null || !Terrains.IsTerrain( terrain ) ) { throw new CommandException( $"„{e.Name}” is on no terrain." ); }
        // The platform loses its own batters; they now belong to the grading over its terrain.
        // The attributes are copied, the batters are removed from the copy, and the platform is
        // swapped for the new version. Any other attributes carry over.
        var attrs = e.CloneAttrs();
        attrs.Remove( "cutSlope" );
        attrs.Remove( "fillSlope" );
        ctx.Replace( e.With( null, attrs, null ) );
        var g = new JsonObject
        {
            ["kind"] = "slope", ["edges"] = new JsonArray( new JsonObject { ["id"] = e.Id } ),
            ["side"] = "out", ["terrainId"] = terrain.Id,
            ["cutSlope"] = cut ?? 2, ["fillSlope"] = fill ?? 3, ["name"] = e.Name + " slopes",
        };
        // The grading takes the terrain's storey only when there is one.
        if( Spatial.StoreyOf( v, terrain.Id ) is { } storey ) { g["storeyId"] = storey.Id; }
        var result = Gradings.Add( ctx, g );
        // A batter the platform did not set is defaulted on the grading, so say so in the answer's notes.
        var notes = new List<string>();
        if( cut is null ) { notes.Add( $"It had no cut slope (plumb): the grading cuts at 1:{2:0.##}." ); }
        if( fill is null ) { notes.Add( $"It had no fill slope (plumb): the grading fills at 1:{3:0.##}." ); }
        if( notes.Count > 0 )
        {
            // Notes returned by Gradings.Add are kept, and these notes are appended after them.
            if( result[ "notes" ] as JsonArray is not { } arr ) { result[ "notes" ] = arr = new JsonArray(); }
            foreach( var n in notes ) { arr.Add( n ); }
        }
        return result;
    } );

    /// <summary>
    /// A batter, or null for a plumb (zero or negative) or absent one.
    /// </summary>
    static double? Positive( double? v ) => v is { } x && x > 0 ? x : null;
}
