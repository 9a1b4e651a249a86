namespace Zensaren.Architecture.Stairs;

/// <summary>What you walk on: tread finish thickness, tread material and nosing.</summary>
public sealed record StairFinish(double TreadThickness, string TreadMaterial, double Nosing);
