using System.Globalization;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>The timber take-off of the modelled roofs — the same members the 3-D
/// view draws, tallied from <see cref="RoofParts.Framing"/>.</summary>
public sealed class RoofTimberSchedule : IScheduleSource
{
    public string Kind => "roofTimber";
    public string Label => "Roof timber";

    /// <summary>Every framed roof's members, tallied by role, section and length.</summary>
    public static List<Row> Rows( IModelView m )
    {
        var rows = new List<Row>();

        // Roofs are taken in name order, ignoring case, so the grid's roof order is stable between
        // runs.
        foreach ( var roof in m.OfClass( "IfcRoof" ).OrderBy( x => x.Name, StringComparer.OrdinalIgnoreCase ) )
        {
            var r = Roof.Resolve( roof, m );
            // Unresolved or unframed roofs add no rows, and a model without framed roofs yields an
            // empty grid with no totals.
            if ( r == null || !r.Framed )
            {
                continue; // nothing framed to count
            }

            var shape = Roof.Solve( r ).Shape;
            if ( shape == null )
            {
                continue;
            }

            // openings included
            var members = RoofParts.Framing( r, shape, RoofOpenings.Place( roof, shape, m, new List<string>() ) );

            // one row per role, section and length (to 10 mm)
            rows.AddRange( members
                .GroupBy( x => ( x.Role, Roof.TimberSection( x ), Math.Round( x.Length, 2 ) ) )
                .OrderBy( g => Order( g.Key.Role ) )
                .ThenBy( g => g.Key.Item2 )
                .ThenByDescending( g => g.Key.Item3 ) // longest first within a section
                .Select( g => new Row(
                    roof.Name,
                    RoofParts.RoleLabel( g.Key.Role ),
                    g.Key.Item2,
                    r.Grade,
                    g.Key.Item3,
                    g.Count(),
                    g.Sum( x => x.Volume ) ) ) );
        }

        return rows;
    }

    /// <summary>A take-off line of the roof framing: the member's role, its order,
    /// section, grade, length and volume. Length to 10 mm.</summary>
    public static ElementPart Part( string key, string role, object roleOrder, string section, string grade, double length, double volume, int elementOrder )
    {
        return ElementPart.Of( key,
            ( "memberRole", role ), ( "memberRoleOrder", roleOrder ),
            ( "timberSection", section ), ( "timberGrade", grade ),
            ( "timberLength", new FieldValue( Math.Round( length, 2 ), Math.Round( length, 2 ).ToString( "0.00", CultureInfo.InvariantCulture ) ) ),
            ( "timberVolume", volume ),
            ( "timberElementOrder", elementOrder ) );
    }

    /// <summary>A roof's rows (one per framing member), the same members
    /// Rows tally but carrying their own keys and fields.</summary>
    public static IEnumerable<ElementPart> MemberParts( IModelView m, Entity roof )
    {
        // Any element other than IfcRoof yields no parts, so the source can be queried on every
        // element.
        if ( roof.Class == "IfcRoof" )
        {
            var r = Roof.Resolve( roof, m );
            if ( r != null && r.Framed )
            {
                var shape = Roof.Solve( r ).Shape;
                if ( shape == null )
                {
                    yield break;
                }

                // openings included: the exact members Rows counts
                var members = RoofParts.Framing( r, shape, RoofOpenings.Place( roof, shape, m, new List<string>() ) );
                var i = 0;
                foreach ( var x in members )
                {
                    // Keys are the member's position within this roof only and restart at 0 for
                    // each roof. They are unique per element, not across the model.
                    yield return Part( ( i++ ).ToString( CultureInfo.InvariantCulture ), RoofParts.RoleLabel( x.Role ), Order( x.Role ),
                        Roof.TimberSection( x ), r.Grade, x.Length, x.Volume, 2 );
                }
            }
        }
    }

    /// <summary>The published fields of a roof's member rows.</summary>
    public static readonly ( string Field, string Label )[] PartFields =
    {
        ( "memberRole", "Member" ), ( "memberRoleOrder", "Member's place in the list" ), ( "timberSection", "Section" ), ( "timberGrade", "Grade" ),
        ( "timberLength", "Length (m, to 10 mm)" ), ( "timberVolume", "Volume (m³)" ), ( "timberElementOrder", "Walls, floors, roofs: its element's place" ),
    };

    private sealed class Parts : IPartSource
    {
        public string Source => "roofTimber";
        public string Label => "Roof timber members";
        public IReadOnlyList<( string, string )> Fields => PartFields;
        public IEnumerable<ElementPart> PartsOf( IQueryContext q, Entity element ) => RoofTimberSchedule.MemberParts( q.Model, element );
    }

    /// <summary>The JSON schedule template over timber member rows.</summary>
    public static string TemplateFields( string source, string elementHeading, string classes ) => $@"{{
  ""source"": ""{source}"",
  {( classes != null ? "\"filter\": { \"classes\": [\"" + classes + "\"] }," : "" )}
  ""groupBy"": [""name"", ""memberRole"", ""timberSection"", ""timberGrade"", ""timberLength""], ""groupColumns"": false, ""count"": false, ""totals"": false,
  ""sort"": [""timberElementOrder"", ""name"", ""memberRoleOrder"", ""timberSection"", {{ ""field"": ""timberLength"", ""desc"": true }}],
  ""subtotals"": [""timberSection"", ""timberGrade""],
  ""columns"": [
    {{ ""field"": ""name"", ""heading"": ""{elementHeading}"", ""aggregate"": ""first"" }},
    {{ ""field"": ""memberRole"", ""heading"": ""Member"", ""aggregate"": ""first"" }},
    {{ ""field"": ""timberSection"", ""heading"": ""Section"", ""aggregate"": ""first"" }},
    {{ ""field"": ""timberGrade"", ""heading"": ""Grade"", ""aggregate"": ""first"" }},
    {{ ""field"": ""timberLength"", ""heading"": ""Length (m)"", ""aggregate"": ""first"", ""decimals"": 2 }},
    {{ ""field"": ""timberLength"", ""heading"": ""Pieces"", ""aggregate"": ""rows"" }},
    {{ ""field"": ""timberLength"", ""heading"": ""Total length (m)"", ""aggregate"": ""sum"", ""decimals"": 2 }},
    {{ ""field"": ""timberVolume"", ""heading"": ""Volume (m³)"", ""aggregate"": ""sum"", ""decimals"": 3 }}
  ]
}}";

    /// <summary>Registers the timber members as a part source and the shipped schedule
    /// template (<see cref="IModuleRegistry"/>).</summary>
    public static void RegisterTemplate( IModuleRegistry r )
    {
        r.Service<IPartSource>( new Parts() );
        r.Service<ShippedScheduleTemplate>( ShippedScheduleTemplate.Of( "roofTimber", "Roof timber", "roofTimber", TemplateFields( "roofTimber", "Roof", "IfcRoof" ) ) );
    }

    /// <summary>A number in the invariant culture, two decimals unless told otherwise.</summary>
    internal static string Format( double v, string f = "0.00" ) => v.ToString( f, CultureInfo.InvariantCulture );

    private static int Order( string role )
    {
        // Roles missing from this list sort after all listed ones, because 99 exceeds every index
        // here. The list order is the member order of both the grid and the template.
        var i = Array.IndexOf( new[] { "plate", "rafter", "topChord", "bottomChord", "web", "collar", "purlin", "ridge", "hip", "valley", "trimmer" }, role );
        return i < 0 ? 99 : i;
    }

    public ScheduleGrid Grid( IQueryContext q )
    {
        var rows = Rows( q.Model );

        // Each row's length is rounded to 0.01 m, so the total length is that rounded length times
        // the count, while the volume is the summed raw member volumes. For example, 3 pieces
        // grouped at 4.57 m give 13.71 m.
        var body = rows.Select<Row, IReadOnlyList<string>>( x => [ x.Roof, x.Role, x.Section, x.Grade,
            Format( x.Length ), x.Count.ToString( CultureInfo.InvariantCulture ),
            Format( x.Length * x.Count ), Format( x.Volume, "0.000" ) ] ).ToList();

        // Subtotals are keyed on section and grade together, so one section in two grades yields
        // two Total lines. They come after all member rows, ordered by section only.
        foreach ( var g in rows.GroupBy( x => ( x.Section, x.Grade ) ).OrderBy( g => g.Key.Section ) )
        {
            body.Add( [ "Total", "", g.Key.Section, g.Key.Grade, "",
                g.Sum( x => x.Count ).ToString( CultureInfo.InvariantCulture ),
                Format( g.Sum( x => x.Length * x.Count ) ), Format( g.Sum( x => x.Volume ), "0.000" ) ] );
        }

        return new ScheduleGrid( Label, [ "Roof", "Member", "Section", "Grade", "Length (m)", "Pieces", "Total length (m)", "Volume (m³)" ], body, null );
    }

    /// <summary>One take-off line: roof, member, section, grade, length, count and volume.</summary>
    public sealed record Row( string Roof, string Role, string Section, string Grade, double Length, int Count, double Volume );
}
