using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.SiteWorks;

public static partial class Formwork {
	/// <summary>An upright's calculated layout: its drawn pieces, the area of its holes, the counts of
	/// panels, ties, clamps and braces, and whatever checked against <see cref="UprightSpec"/> did not pass.</summary>
	public sealed record UprightLayout(UprightSpec Spec, string Host, IReadOnlyList<UprightPiece> Pieces,
		double HolesArea, int Panels, int Ties, int Clamps, int Braces, IReadOnlyList<string> Problems) {
		/// <summary>The pieces' summed area less the holes, never below zero.</summary>
		public double ContactArea => Math.Max(0, Pieces.Sum(p => p.Area) - HolesArea);
	}
}
