/*
 * Converts segment type enums to and from upper-case type names. The Ifc overloads upper-case the
 * enum member name, and the parsers match case-insensitively, returning null instead of throwing
 * when a name is unknown.
 */
using System;

namespace Zensaren.Alignments;

public static class SegmentTypes
{
    public static string Ifc( HorizontalType t ) => t.ToString().ToUpperInvariant();
    public static string Ifc( VerticalType t ) => t.ToString().ToUpperInvariant();
    public static string Ifc( CantType t ) => t.ToString().ToUpperInvariant();

    /// <summary>
    /// Because case is ignored, the round trip Ifc(CircularArc) gives "CIRCULARARC", and parsing
    /// that gives CircularArc again.
    /// </summary>
    public static HorizontalType? Horizontal( string ifc ) =>
        Enum.TryParse<HorizontalType>( ifc, true, out var t ) ? t : null;

    public static VerticalType? Vertical( string ifc ) =>
        Enum.TryParse<VerticalType>( ifc, true, out var t ) ? t : null;

    public static CantType? Cant( string ifc ) =>
        Enum.TryParse<CantType>( ifc, true, out var t ) ? t : null;

    // true for every type other than LINE / CIRCULARARC — the spec's transition horizontal segments.
    public static bool IsTransition( HorizontalType t ) => t is not ( HorizontalType.Line or HorizontalType.CircularArc );
}
