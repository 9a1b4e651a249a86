using System.Collections.Generic;

namespace Zensaren.Architecture;

/// <summary>Platform-free architectural element specifications used by the ladder scene compilers.</summary>
public sealed record JoineryFrame(double X, double Y, double Z = 0, double Width = 0.9, double Height = 1.2, string? Material = null);
public sealed record JoinerySash(double Width = 0.045, double Depth = 0.045, string? Material = null);
public sealed record JoineryProfile(double FrameWidth = 0.065, double FrameDepth = 0.055, double GlassDepth = 0.002, string? FrameMaterial = null, string? GlassMaterial = null);
/// <summary>
/// Frame, Sash, Sashes and Profile are all optional and independent. A spec can carry both Sash and
/// Sashes.
/// </summary>
public sealed record JoinerySpec(
    double X, double Y, double Z = 0, double RotationDegrees = 0, double Width = 0.9, double Height = 1.2,
    string? Material = null, string? Level = null, string? LevelId = null, string? Name = null,
    JoineryFrame? Frame = null, JoinerySash? Sash = null, IReadOnlyList<JoinerySash>? Sashes = null,
    JoineryProfile? Profile = null,
    string? Host = null, string? HostId = null);

/// <summary>
/// Built-in lintel catalogue used by the canvas lintel tool.
/// Places a horizontal lintel beam snapped onto every door and window.
/// Height is the underside of the beam (lintel height) in model metres.
/// </summary>
public sealed record LintelRule(double LintelHeight, double Depth = 0.15, string? Material = null, string? Description = null);
/// <summary>
/// This is the same shape as LintelRule plus a required Name, so catalogue entries can be told
/// apart.
/// </summary>
public sealed record LintelProduct(string Name, double LintelHeight, double Depth = 0.15, string? Material = null, string? Description = null);


public sealed class CeilingSpec
{
    /// <summary>
    /// This is a required member, so deserializing JSON that has no "name" throws instead of
    /// producing an unnamed ceiling.
    /// </summary>
    public required string Name { get; init; }
    public string System { get; init; } = "Suspended Ceiling";
    public double TileWidth { get; init; } = 0.595;
    public double TileLength { get; init; } = 0.595;
    public double Thickness { get; init; } = 0.02;
    public double GridWidth { get; init; } = 0.038;
    public double GridDepth { get; init; } = 0.03;
    public double Rotation { get; init; } = 0;
    public bool Hangers { get; init; } = true;
    public double HangerSpacing { get; init; } = 1.2;
    public string TileMaterial { get; init; } = "Acoustic fibre tile";
    public string GridMaterial { get; init; } = "T-grid";
    public string TileColor { get; init; } = "#f5f3ea";
    public string GridColor { get; init; } = "#6a7480";
    public string LightColor { get; init; } = "Warm";
    public string DiffuserColor { get; init; } = "White";
    /// <summary>
    /// An explicit JSON null replaces "Auto" with null. Null values are left out when writing.
    /// </summary>
    public string? Placement { get; init; } = "Auto";
    /// <summary>
    /// Null means the value is not given. It is also left out of written JSON.
    /// </summary>
    public double? Height { get; init; }
    public double? Plenum { get; init; }
    /// <summary>
    /// This has no setter or initializer, so it always reads 0 and JSON input cannot set it.
    /// </summary>
    public double Depth { get; }
}

/// <summary>Physical skirting board geometry used by ladder scene compilers. Pre-populated with common types.</summary>
public sealed class SkirtingSpec
{
    /// <summary>One of the standard type IDs: "Traditional Wall", "Modern Minimal", "Flush Aluminum", "Acoustic Panel".</summary>
    public required string TypeId { get; init; }                    // cues catalogue selection — "Traditional Wall", "Modern Minimal", "Flush Aluminum", "Acoustic Panel"
    /// <summary>
    /// The numeric sizes have no defaults. They read 0 unless a catalogue entry or the JSON sets
    /// them.
    /// </summary>
    public double Width { get; init; }      // total projected height above floor FFL
    public double Projection { get; init; } // middle element depth at base (Type A style)
    public double Thickness { get; init; }  // back panel thickness against wall surface
    public string? Material { get; init; }
    public string Color { get; init; } = "#94a3b8";
    public bool AdhesiveBack { get; init; }                         // Flush Aluminum character: adhesive back, not screw-fixed
    /// <summary>
    /// Null means the value is not given, and it is omitted when writing.
    /// </summary>
    public double? Quarter { get; init; }
}

/// <summary>Whole-room finish system specification used by ladder scene compilers.</summary>
public sealed record RoomFinishSpec
{
    /// <summary>
    /// Because this is a record, two specs with equal values compare equal.
    /// </summary>
    public double VoidRatio { get; init; } = 0.5;
    public double Height { get; init; } = 2.5;
    public double Width { get; init; } = 4;
    public double Length { get; init; } = 4;
    public double SeamGap { get; init; } = 0.006;       // panel-to-panel gap
    public double InsetGap { get; init; } = 0.006;      // inset ring position
    public double WallSills { get; init; } = 0.003;      // depth of inset slot
    public double InsetWidth { get; init; } = 0.04;      // inset ring width all around (40 mm)
    public bool Skirting { get; init; } = true;
}
