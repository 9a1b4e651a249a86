using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

// A layer's display state; a layer that is off or frozen draws nothing.
public sealed record DxfLayer(
	string Name, string Color, double Weight, string LineType,
	bool On, bool Frozen, bool Locked)
{
	/// <summary>
	/// Locked does not affect visibility.
	/// </summary>
	public bool Visible => On && !Frozen;
}

// A block definition: its entities stored once per drawing, relative to its
// base point.
public sealed record DxfBlock(string Name, Vec2 Base, List<DxfEntity> Entities);
