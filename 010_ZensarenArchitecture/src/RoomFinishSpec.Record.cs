/*
 * Describes how a room is finished: layer build-ups for floor, walls and ceiling, an optional
 * structural slab, and optional plan hatches. It also provides a built-in library of presets.
 * ToJson and From convert specs to and from JSON through the source-generated ArchitectureJson
 * context. From deserializes the node and rejects bad input with CommandException. It then checks
 * the raw JSON for layer thicknesses, validates the remaining values, and returns a copy
 * normalized through Clean and Hatch. Materials collects the material names a spec uses.
 */
namespace Zensaren.Architecture;

using Zensaren.Platform;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record RoomFinishSpec(
  string Name,
  List<FinishLayer>? Floor = null, List<FinishLayer>? Walls = null,
  List<FinishLayer>? Ceiling = null, double? WallHeight = null,
  string? Skirting = null, bool Thresholds = true,
  FinishSlab? Slab = null,
  FinishHatch? FloorHatch = null, FinishHatch? CeilingHatch = null,
  bool? PartTypes = null )
{
  public string Name { get; init; } = Name;
  public List<FinishLayer>? Floor { get; init; } = Floor;
  public List<FinishLayer>? Walls { get; init; } = Walls;
  public List<FinishLayer>? Ceiling { get; init; } = Ceiling;
  public double? WallHeight { get; init; } = WallHeight;
  public string? Skirting { get; init; } = Skirting;
  public bool Thresholds { get; init; } = Thresholds;
  public FinishSlab? Slab { get; init; } = Slab;
  public FinishHatch? FloorHatch { get; init; } = FloorHatch;
  public FinishHatch? CeilingHatch { get; init; } = CeilingHatch;
  public bool? PartTypes { get; init; } = PartTypes;

  /// <summary>
  /// Passes null rather than an empty list when no parts are given, the same form Clean produces
  /// for layers without parts.
  /// </summary>
  static FinishLayer L( string material, double t, params FinishPart[] parts )
    => new( material, t, parts.Length == 0 ? null : [ .. parts ] );

  /// <summary>
  /// Default copies the first entry, so reordering this array changes what Default returns.
  /// </summary>
  public static readonly RoomFinishSpec[] Library =
  [
    new( "Living room",
      [ L( "Laminate", 0.008 ), L( "Underlay", 0.002 ), L( "Screed", 0.05 ) ],
      [ L( "Plaster", 0.015 ), L( "Paint", 0.001 ) ],
      [ L( "Plaster", 0.01 ), L( "Paint", 0.001 ) ],
      Skirting: "MDF 80 bevelled" ),
    new( "Bedroom",
      [ L( "Parquet", 0.015 ), L( "Underlay", 0.003 ), L( "Screed", 0.05 ) ],
      [ L( "Plaster", 0.015 ), L( "Paint", 0.001 ) ],
      [ L( "Plaster", 0.01 ), L( "Paint", 0.001 ) ],
      Skirting: "Oak 70 moulded" ),
    new( "Bathroom",
      [ L( "Ceramic tiles", 0.01 ), L( "Tile adhesive", 0.005 ), L( "Waterproofing", 0.002 ), L( "Screed", 0.05 ) ],
      [ L( "Plaster", 0.015 ), L( "Paint", 0.001, new FinishPart( "Ceramic tiles", 2.1, 0.013 ) ) ],
      [ L( "Plaster", 0.01 ), L( "Paint", 0.001 ) ],
      Thresholds: false ),
    new( "Kitchen",
      [ L( "Ceramic tiles", 0.01 ), L( "Tile adhesive", 0.005 ), L( "Screed", 0.05 ) ],
      [ L( "Plaster", 0.015 ), L( "Paint", 0.001, new FinishPart( "Paint", 0.9 ), new FinishPart( "Ceramic tiles", 0.6, 0.01 ) ) ],
      [ L( "Plaster", 0.01 ), L( "Paint", 0.001 ) ],
      Skirting: "Tile 80 flush" ),
    new( "Ground floor on slab",
      [ L( "Ceramic tiles", 0.01 ), L( "Tile adhesive", 0.005 ), L( "Screed", 0.05 ), L( "Insulation", 0.1 ) ],
      [ L( "Plaster", 0.015 ), L( "Paint", 0.001 ) ],
      [ L( "Plaster", 0.01 ), L( "Paint", 0.001 ) ],
      Skirting: "Tile 80 flush",
      Slab: new FinishSlab( "Reinforced concrete", 0.15, 0.0 ) ),
    new( "Technical room",
      [ L( "Epoxy coating", 0.003 ), L( "Screed", 0.05 ) ],
      [ L( "Paint", 0.001 ) ],
      null,
      Thresholds: true ),
  ];

  /// <summary>
  /// The copy made by `with` is shallow, so the returned spec shares its layer lists with the
  /// Library entry.
  /// </summary>
  public static RoomFinishSpec Default( string name = "Room finish" )
    => Library[ 0 ] with { Name = name };

  public JsonObject ToJson()
    => (JsonObject)JsonSerializer.SerializeToNode( this, ArchitectureJson.Default.RoomFinishSpec )!;

  public static RoomFinishSpec From( JsonNode node )
  {
    RoomFinishSpec? spec;
    try
    {
      // A null node yields a null spec, which then fails the name check below. Malformed JSON
      // surfaces as a CommandException rather than a JsonException.
      spec = node is null ? null : JsonSerializer.Deserialize( node, ArchitectureJson.Default.RoomFinishSpec );
    }
    catch ( JsonException ) { throw new CommandException( "The room finish cannot be read." ); }

    if ( spec is null || string.IsNullOrWhiteSpace( spec.Name ) )
      throw new CommandException( "A room finish needs a name." );

    // Checks the raw JSON rather than the deserialized layers, because Clean accepts a thickness
    // of 0. Any layer object whose thickness key (matched case-insensitively) is absent or not a
    // scalar is rejected here. Side keys are also matched case-insensitively; a side that is not
    // an array, and items that are not objects, are skipped.
    if ( node is JsonObject o )
      foreach ( var side in new( string key, string what )[] { ( "floor", "floor" ), ( "walls", "walls" ), ( "ceiling", "ceiling" ) } )
      {
        var layers = o.FirstOrDefault( kv => string.Equals( kv.Key, side.key, StringComparison.OrdinalIgnoreCase ) ).Value;
        if ( layers is not JsonArray items ) continue;

        foreach ( var item in items )
          if ( item is JsonObject layer
            && !layer.Any( kv => string.Equals( kv.Key, "thickness", StringComparison.OrdinalIgnoreCase ) && kv.Value is JsonValue ) )
            throw new CommandException( "Every layer of the " + side.what + " needs a thickness." );
      }

    // Written as a negated comparison so that NaN fails as well as zero and negatives.
    if ( spec.WallHeight is { } height && !( height > 0 ) )
      throw new CommandException( "The walls' finish height must be more than nothing." );
    if ( spec.Slab is { } slab && !( slab.Thickness > 0 ) )
      throw new CommandException( "The slab needs a thickness." );

    // PartTypes keeps only true; false collapses to null. Slab Extend is clamped, so 1.5 becomes 1
    // and -0.2 becomes 0. A blank slab material falls back to reinforced concrete.
    return spec with
    {
      FloorHatch   = Hatch( spec.FloorHatch, "floor" ),
      CeilingHatch = Hatch( spec.CeilingHatch, "ceiling" ),
      PartTypes = spec.PartTypes is true ? true : null,

      Name = spec.Name.Trim(),
      Floor = Clean( spec.Floor, "floor" ),
      Walls = Clean( spec.Walls, "walls" ),
      Ceiling = Clean( spec.Ceiling, "ceiling" ),
      Skirting = string.IsNullOrWhiteSpace( spec.Skirting ) ? null : spec.Skirting.Trim(),
      Slab = spec.Slab is null ? null : spec.Slab with
      {
        Material = string.IsNullOrWhiteSpace( spec.Slab.Material ) ? "Reinforced concrete" : spec.Slab.Material.Trim(),
        Extend   = Math.Clamp( spec.Slab.Extend, 0, 1 )
      }
    };
  }

  /// <summary>
  /// Yields each layer's material before its parts' materials, in floor, walls, ceiling order, then
  /// the slab. Empty names, which Clean gives to parts without a material, are dropped. Duplicates
  /// are removed case-insensitively, keeping the first spelling. The result is lazy and reflects
  /// the lists when it is enumerated.
  /// </summary>
  public IEnumerable<string> Materials()
  {
    IEnumerable<string> used =
      new[] { Floor, Walls, Ceiling }
        .SelectMany( x => x ?? [] )
        .SelectMany( l => ( l.Parts ?? [] ).Select( p => p.Material ).Prepend( l.Material ) );
    if ( Slab is { } slab ) used = used.Concat( [ slab.Material ] );

    return used.Where( x => x.Length > 0 ).Distinct( StringComparer.OrdinalIgnoreCase );
  }

  internal static List<FinishLayer>? Clean( List<FinishLayer>? layers, string what )
  {
    // A null or empty list both become null, so an empty side is never stored as an empty list.
    if ( layers is not { Count: > 0 } ) return null;

    foreach ( var layer in layers )
    {
      if ( string.IsNullOrWhiteSpace( layer.Material ) )
        throw new CommandException( "Every layer of the " + what + " needs a material." );
      // A layer thickness must lie in [0, 1). NaN needs its own test because every comparison with
      // it is false, while infinity fails the upper bound.
      if ( double.IsNaN( layer.Thickness ) || layer.Thickness < 0 || layer.Thickness >= 1 )
        throw new CommandException( "Every layer of the " + what + " needs a thickness." );

      foreach ( var part in layer.Parts ?? [] )
      {
        // A part's height must be positive. Its own thickness is optional, but when given it must
        // lie strictly between 0 and 1.
        if ( !( part.Height > 0 ) )
          throw new CommandException( "Every piece of a layer of the " + what + " needs a height." );
        if ( part.Thickness is { } t && ( !( t > 0 ) || !( t < 1 ) ) )
          throw new CommandException( "A piece's own thickness must be more than nothing." );
      }
    }

    // Builds new lists with trimmed materials, turning a null part material into "" and an empty
    // part list into null.
    return [ .. layers.Select( l => l with
    {
      Material = l.Material.Trim(),
      Parts = l.Parts is { Count: > 0 } parts ? [ .. parts.Select( p => p with { Material = p.Material?.Trim() ?? "" } ) ] : null
    } ) ];
  }

  internal static FinishHatch? Hatch( FinishHatch? h, string what )
  {
    if ( h is null ) return null;
    // The mode must be one of FinishHatch.Modes. The "own" mode additionally requires a pattern,
    // and the scale must be positive and finite.
    if ( !FinishHatch.Modes.Contains( h.Mode ) )
      throw new CommandException( "The " + what + "'s plan hatch is from its material, its own or none." );
    if ( h.Mode == "own" && string.IsNullOrWhiteSpace( h.Pattern ) )
      throw new CommandException( "The " + what + "'s own plan hatch needs a pattern." );
    if ( !( h.Scale > 0 ) || !double.IsFinite( h.Scale ) )
      throw new CommandException( "The " + what + "'s plan hatch needs a scale above nothing." );

    // A hatch that matches the plain material default (no pattern, scale 1, angle 0, no colour)
    // collapses to null, so the default is stored as absence. Otherwise the pattern is trimmed and
    // upper-cased, so " brick " becomes "BRICK", and blank values become null.
    return h is { Mode: "material", Pattern: null, Scale: 1, Angle: 0, Color: null } ? null
      : h with
      {
        Pattern = string.IsNullOrWhiteSpace( h.Pattern ) ? null : h.Pattern.Trim().ToUpperInvariant(),
        Color   = string.IsNullOrWhiteSpace( h.Color ) ? null : h.Color.Trim()
      };
  }
}
