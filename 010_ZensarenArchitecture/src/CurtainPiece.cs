using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture;

// One panel of a curtain wall.
public readonly record struct CurtainPiece(string Role, string Key,
	int I0, int I1, double A0, double A1, double Z0, double Z1, double Depth,
	IReadOnlyList<Vec2> Outline = null, bool Plain = false);
