/*
 * Immutable records holding joinery settings, with colors kept as hex strings and canopy values
 * defaulting to fixed numbers.
 */
using System.Text.Json.Serialization;
using Zaltanor.Model;
using Zaltanor.Platform;

namespace Zensaren.Architecture;

public sealed record JoineryColors(string Frame = "#454443", string Sash = "#6c4a28", string Infill = "#9ecae1");
/// <summary>
/// The canopy is off unless On is set, and Material may stay null.
/// </summary>
public sealed record JoineryCanopy(bool On = false, double Projection = 0.6, double Thickness = 0.06,
                                   double Overhang = 0.15, double Rise = 0.15, double Slope = 5.0, double Gap = 0,
                                   double Along = 0, string? Material = null, string Color = "#6b6b6b");
/// <summary>
/// Neither value has a default, so callers must pass both.
/// </summary>
public sealed record JoineryBoard(double Interior, double Exterior);
