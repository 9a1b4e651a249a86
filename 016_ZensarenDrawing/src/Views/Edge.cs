using Zensaren.Geometry;
using Vec2 = Zensaren.Geometry.Vec2;

namespace Zensaren.Drawing.Views;

/// One projected edge: the owning element, its class, the endpoints, and
/// [Pick], a point on the stroke.
public sealed record Edge(string Element, string Class, Vec2 A, Vec2 B, Vec2 Pick);
