namespace Zensaren.Platform;

/// <summary>
/// One piece of a path: the part of an entity's length between two stations along it.
/// </summary>
public readonly record struct PathPiece( string Id, double S0, double S1 );
