namespace Zensaren.Platform.Analysis;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// Masonry properties, taken from the fields of the material and from the catalogue of unit groups below,
/// after EN 1996-1-1 and CR 6-2013.
/// </summary>
public static class Masonry
{
	/// <summary>
	/// The properties of one unit group: the coefficient K of the formula for fk, the indicative strengths
	/// of the units and of the mortar in megapascals, and the density in kg/m³.
	/// </summary>
	public sealed record Group( string Key, string Label, double K, double Fb, double Fm, double Density );

	public const string Set = "Zensaren_Masonry";

	/// <summary>Poisson's ratio taken for masonry.</summary>
	public const double Poisson = 0.25;

	/// <summary>The coefficient KE for all units but the AAC ones.</summary>
	public const double DefaultKE = 1000;

	/// <summary>
	/// The catalogue. fk = K · fb^0.7 · fm^0.3 is EN 1996-1-1:2005 eq. 3.1; K, fb and fm below are the
	/// values of each group.
	/// </summary>
	public static readonly IReadOnlyList<Group> Groups = new[]
		{
		new Group( "clay1",     "clay units, group 1 (solid brick)",        0.55,  10, 5, 1800 ),
		new Group( "clay2",     "clay units, group 2 (hollow blocks)",      0.45,  10, 10, 1000 ),
		new Group( "aac",       "autoclaved aerated concrete units",        0.55,  4,  5, 650  ),
		new Group( "concrete1", "aggregate concrete units, group 1",        0.55,  10, 10, 2000 ),
		new Group( "concrete2", "aggregate concrete units, group 2",        0.52,  10, 10, 1400 ),
		};

	/// <summary>
	/// Case-insensitive match on the key; null when no group has it.
	/// </summary>
	public static Group? Find( string key ) =>
		Groups.FirstOrDefault( g => string.Equals( g.Key, key, StringComparison.OrdinalIgnoreCase ) );

	/// <summary>
	/// Ordinal substring test, so the name must already be lower-cased for the words to match.
	/// </summary>
	private static bool Any( string s, params string[] words ) =>
		words.Any( s.Contains );

	/// <summary>
	/// The group of a lower-cased masonry name, matched by the words it contains; null when none matches.
	/// </summary>
	public static Group? GroupOf( string lower ) =>
		Any( lower, "bca", "aac", "ytong", "autoclav", "beton celular", "celular" ) ? Find( "aac" )
			: Any( lower, "concrete block", "bloc de beton", "blocuri de beton", "bolțar", "boltar" ) ? Find( "concrete2" )
			: Any( lower, "gvp", "porotherm", "hollow", "goluri", "bloc ceramic", "blocuri ceramice",
				   "ceramic block", "clay block" ) ? Find( "clay2" )
			: Any( lower, "brick", "cărămidă", "caramida", "cărămizi", "caramizi" ) ? Find( "clay1" )
			: Any( lower, "masonry", "zidărie", "zidarie", "block", "bloc" ) ? Find( "clay1" )
			: null;

	/// <summary>The coefficient KE for a unit: 1000 of them, except for the AAC, which has 800.</summary>
	public static double KeOf( Group g ) =>
		g.Key == "aac" ? 800 : DefaultKE;

	/// <summary>The masonry of a project: E = KE·fk, fk = K·fb^0.7·fm^0.3, ρ of the unit, the norm of the formula marked.</summary>
	public sealed record Values( MaterialValue E, MaterialValue Fk, MaterialValue Density, string Label )
	{
		/// <summary>The strength of the unit, in megapascals.</summary>
		public double Fb { get; init; }

		/// <summary>The group of the catalogue.</summary>
		public Group? Of { get; init; }
	}

	/// <summary>
	/// The masonry of the material of a project: Zensaren_Masonry.{fb, fm, fk} in megapascals, KE, and the
	/// unit group, which falls back to the group named. Values outside their range leave the property out,
	/// with a note.
	/// </summary>
	public static Values? Of( MaterialFieldSet fields, Group named, List<string> notes )
	{
		// Reads one field of the set; a number, or a string with either a point or a comma as
		// decimal mark, is taken when it is finite and within the bounds inclusive.
		double? Own( string key, double min, double max )
		{
			var p = fields.Param( $"{Set}.{key}" );
			var n = p is null ? null
				: Zensaren.Model.Json.Number( p.Value )
					?? (p.Value is JsonValue j && j.TryGetValue<string>( out var s )
						&& double.TryParse( s.Replace( ',', '.' ), NumberStyles.Float,
						CultureInfo.InvariantCulture, out var d ) ? d : null);
			if (n is { } v && double.IsFinite( v ) && v >= min && v <= max)
				return v;
			// A missing field stays silent; only a field that is present but unreadable or out of
			// range adds a note.
			if (p is not null) notes.Add( $"{Set}.{key} is not a value from "
				+ $"{min.ToString( CultureInfo.InvariantCulture )} to {max.ToString( CultureInfo.InvariantCulture )}: left out" );
			return null;
		}

		string F( double v ) =>
			v.ToString( "0.##", CultureInfo.InvariantCulture );

		// the group: the mark, when it matches one, takes the name; a mark that matches nothing is left to
		// the name
		var g = fields.Param( $"{Set}.UnitGroup" ) is { } p0 ? Find( p0.Value?.ToString() ?? "" ) : null;
		var group = g ?? named;
		var fb = Own( "fb", 0.5, 100 );
		var fm = Own( "fm", 0.5, 40 );
		var fkOwn = Own( "fk", 0.2, 50 );
		var ke = Own( "KE", 100, 3000 );
		var b = fb ?? group.Fb;
		var fm2 = fm ?? group.Fm;
		// The mortar strength used is capped at both 2·fb and 20 MPa; e.g. clay1 with fb 10, fm 5
		// gives 0.55 · 10^0.7 · 5^0.3 ≈ 4.07 MPa.
		var fk = fkOwn
			?? group.K * Math.Pow( b, 0.7 ) * Math.Pow( Math.Min( fm2, Math.Min( 2.0 * b, 20 ) ), 0.3 );
		// The note "indicative" is dropped as soon as fb, fm or a matching group mark comes from
		// the material.
		var chosen = fb is not null || fm is not null || g != null;
		var fkWhy = fkOwn is null
			? "EN 1996-1-1:2005 eq. 3.1, " + group.Label + ": fk = "
				+ F( group.K ) + " · " + F( b ) + "^0.7 · " + F( Math.Min( fm2, Math.Min( 2.0 * b, 20 ) ) ) + "^0.3 = "
				+ F( fk ) + " MPa" + (chosen ? "" : " (indicative: fb, fm of the group)")
			: "project: material „" + fields.Name + "”, " + Set + ".fk = " + F( fk ) + " MPa";
		var k = ke ?? KeOf( group );
		var e = k * fk;   // MPa
		// e is in MPa, so dividing by 1000 gives GPa; e.g. KE 1000 and fk 4.07 MPa give 4.07 GPa.
		var why = "CR 6-2013 4.1.2.2.1(3) (EN 1996-1-1:2005 §3.7.2): E = KE · fk = "
			+ F( k ) + " · " + F( fk ) + " MPa = " + F( e / DefaultKE ) + " GPa" + (ke is null ? " (KE of CR 6 for the unit)" : "") + "; " + fkWhy;
		// Stresses are handed on in pascals, hence the 1e6; the density is always the group's,
		// whatever the material holds.
		return new Values( new MaterialValue( e * 1e6, why ),
			new MaterialValue( fk * 1e6, fkWhy ),
			new MaterialValue( group.Density,
				$"indicative: masonry of {group.Label}, ρ = {F( group.Density )} kg/m³" ),
			$"{group.Key}, fk = {F( fk )} MPa" )
			{
			Fb = b,
			Of = group,
			};
	}
}
