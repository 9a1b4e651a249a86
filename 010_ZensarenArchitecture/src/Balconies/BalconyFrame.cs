/*
 * Maps balcony-local coordinates to plan and world positions through an origin and two axes, and
 * maps plan points back.
 */
using Zensaren.Geometry; using Zensaren.Model;
namespace Zensaren.Architecture.Balconies;
public sealed record BalconyFrame(Vec2 At, Vec2 U, Vec2 V, double Top, double Storey,
 Entity Wall, double WallThickness, double WallBase, double WallHeight){
  public Vec2 Plan(Vec2 local)=>At+U*local.X+V*local.Y; public Vec3 World(Vec3 local)=>Plan(new Vec2(local.X,local.Y)).At(local.Z);
  /// <summary>
  /// Projects onto U and V, so this undoes Plan only when the axes are unit length and
  /// perpendicular.
  /// </summary>
  public Vec2 Local(Vec2 world){Vec2 d=world-At;return new Vec2(Vec2.Dot(d,U),Vec2.Dot(d,V));}
  public double Rotation=>Math.Atan2(U.Y,U.X)*180/Math.PI;
}
