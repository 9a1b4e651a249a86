namespace Zensaren.Platform.Analysis;

using System;
using System.Text.Json.Nodes;

/// <summary>
/// The unit system the results speak in, with the factors onto SI.
///
/// Weight density is the converted density times the code's g.
/// </summary>
public sealed record Units(
	string Name,
	string Length,
	string Force,
	string StressUnit,
	string WeightDensityUnit,
	string Area,
	string Inertia,
	string Modulus,
	string Warping,
	double PerMetre,            // how many of them in a metre
	double PerNewton )          // how many of them in one newton
	{
	/// <summary>
	/// Standard gravity, used both for the kgf factor and to turn mass density into weight density.
	/// </summary>
	public const double G = 9.80665;

	/// <summary>
	/// Centimetres and kilogram-force: a metre is 100 cm and one newton is 1/9.80665 kgf, so 1 MPa
	/// comes out as 1e6 / 9.80665 / 1e4 ≈ 10.2 kgf/cm2.
	/// </summary>
	public static readonly Units Contract =
		new Units(
			"contract", "cm",
			"kgf", "kgf/cm2", "kgf/cm3",
			"cm2", "cm4", "cm3", "cm6",
			PerMetre: 100, PerNewton: 1 / 9.80665 );

	/// <summary>
	/// Forces in kilonewtons, lengths in metres: 1 MPa is 1e6 · 1e-3 = 1000 kN/m2.
	/// </summary>
	public static readonly Units Si =
		new Units(
			"si", "m",
			"kN", "kN/m2", "kN/m3",
			"m2", "m4", "m3", "m6",
			PerMetre: 1, PerNewton: 1e-3 );

	/// <summary>
	/// Any name but "si", in any case, including null or empty, gives the contract system.
	/// </summary>
	public static Units Of( string? name ) =>
		!string.Equals( name, "si", StringComparison.OrdinalIgnoreCase )
			? Contract
			: Si;

	/// <summary>Lengths: coordinates, strokes, edges.</summary>
	public double L( double metres ) =>
		metres * PerMetre;

	/// <summary>Surfaces: wall thickness, area.</summary>
	public double L2( double m2 ) =>
		m2 * PerMetre * PerMetre;

	/// <summary>Volumes, section moduli.</summary>
	public double L3( double m3 ) =>
		m3 * PerMetre * PerMetre * PerMetre;

	/// <summary>Moments of inertia, warping constants.</summary>
	public double L4( double m4 ) =>
		m4 * System.Math.Pow( PerMetre, 4 );

	/// <summary>Stresses, modulus of elasticity.</summary>
	public double Stress( double pa ) =>
		pa * PerNewton / (PerMetre * PerMetre);

	/// <summary>Weight density, from the mass density.</summary>
	public double WeightDensity( double kgPerM3 ) =>
		kgPerM3 * G * PerNewton / System.Math.Pow( PerMetre, 3 );

	/// <summary>
	/// Mass stays in kilograms and temperature in degrees Celsius in both systems; only the other
	/// units follow the system.
	/// </summary>
	public JsonObject ToJson() =>
		new JsonObject {
			["length"] = Length, ["force"] = Force, ["mass"] = "kg",
			["temperature"] = "C", ["stress"] = StressUnit,
			["weight_density"] = WeightDensityUnit, ["section_area"] = Area,
			["section_inertia"] = Inertia, ["section_modulus"] = Modulus,
			["warping_constant"] = Warping };
	}
