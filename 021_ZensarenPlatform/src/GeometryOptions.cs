namespace Zensaren.Platform;

/// <summary>A front-end's materialization options: CutOpenings cuts placed element bodies by
/// their hosting voids; Fine asks for a type's fine modeling form where it has one; Maquette
/// asks for a type's print model where it declares one. A front-end may ignore what it
/// cannot express.</summary>
public sealed record GeometryOptions(bool CutOpenings = true, bool Fine = false, bool Maquette = false);
