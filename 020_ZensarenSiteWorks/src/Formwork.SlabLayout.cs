namespace Zensaren.SiteWorks;

using System.Collections.Generic;
using System.Linq;

using Geometry;

using Model;

/// <summary>Formwork layout for slabs: the edge forms, the joists and the props that carry them,
/// with the quantities that follow from them.</summary>
public static partial class Formwork
{
  /// <summary>A post standing under the slab on its underside.</summary>
  public sealed partial record Prop
  {
    /// <summary>Its length from bottom to top.</summary>
    public double Length => Top - Bottom;
  }

  /// <summary>A stick of timber or steel between two points of space; its length is measured in
  /// three dimensions.</summary>
  public sealed record Member(Vec3 A, Vec3 B, double Width, double Height)
  { public double Length => (B - A).Length; }

  /// <summary>One solid element with its plan footprint and its vertical extent.</summary>
  public sealed record Body(Entity Element, Vec2[] Footprint, double Bottom, double Top);

  /// <summary>The bodies of the given classes but the host's own, each by its plan footprint and height range.</summary>
  static List<Body> Bodies(IModelView m, Zensaren.Platform.IServices services, string excludeId, params string[] classes) =>
    classes.SelectMany(m.OfClass).Where(e => e.Id != excludeId)
      .Select(e => (e, x: LayoutHelpers.Extent(Zensaren.Platform.ElementFaces.Of(services, e, m))))
      .Where(b => b.x is not null).Select(b => new Body(b.e, b.x!.Value.Outline, b.x.Value.Z0, b.x.Value.Z1)).ToList();

  /// <summary>One drawn piece of a slab's geometry, named for what it is.</summary>
  public sealed record Edge(string Role, Vec2 A, Vec2 B, Vec2 Out, double Height);

  /// <summary>One slab laid out: the edge forms, the joists, the posts that carry it while it
  /// cures, and the problems found.</summary>
  public sealed partial record SlabLayout(SlabSpec Spec, Row Row, double Soffit, double Top,
    double Direction, Region Region, bool FormSoffit, double SoffitArea,
    IReadOnlyList<Edge> Edges, IReadOnlyList<Member> Primary, IReadOnlyList<Member> Secondary,
    IReadOnlyList<Prop> Props, IReadOnlyList<double> PrimaryPieces, IReadOnlyList<double> SecondaryPieces,
    IReadOnlyList<string> Problems)
  {
    /// <summary>Upright area of every edge, from soffit to top.</summary>
    public double EdgeArea => Edges.Sum(e => (e.B - e.A).Length * (Top - Soffit));
    /// <summary>Plan length of every edge.</summary>
    public double EdgeLength => Edges.Sum(e => (e.B - e.A).Length);
  }
}
