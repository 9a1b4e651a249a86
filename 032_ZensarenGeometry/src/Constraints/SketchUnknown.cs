using System.Runtime.CompilerServices;

namespace Zensaren.Geometry.Constraints;

/// <summary>One scalar degree of freedom of the state vector.</summary>
public readonly record struct SketchUnknown(SketchUnknownKind Kind, int Index);
