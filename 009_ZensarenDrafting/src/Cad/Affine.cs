using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Drafting.Cad;

/// <summary>A plane affine frame: x' = A·x + B·y + E, y' = C·x + D·y + F. The columns (A, C) and
/// (B, D) are the images of the unit x and y directions; (E, F) is the image of the origin.</summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
  public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

  public static Affine Translate(Vec2 d) => new(1, 0, 0, 1, d.X, d.Y);
  public static Affine Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

  /// <summary>A turn about the origin, anticlockwise in degrees.</summary>
  public static Affine Rotate(double deg)
  {
    var (s, c) = Math.SinCos(deg * Math.PI / 180);
    return new(c, -s, s, c, 0, 0);
  }

  /// <summary>This frame first, then <paramref name="next"/>.</summary>
  public Affine Then(Affine next) => new(
    next.A * A + next.B * C, next.A * B + next.B * D,
    next.C * A + next.D * C, next.C * B + next.D * D,
    next.A * E + next.B * F + next.E, next.C * E + next.D * F + next.F);

  public Vec2 Apply(Vec2 p) => new(A * p.X + B * p.Y + E, C * p.X + D * p.Y + F);

  /// <summary>A direction mapped: the linear part only.</summary>
  public Vec2 Linear(Vec2 v) => new(A * v.X + B * v.Y, C * v.X + D * v.Y);

  private double Det => A * D - B * C;

  /// <summary>Whether the frame mirrors.</summary>
  public bool Flips => Det < 0;

  /// <summary>The length factor: exact under a uniform frame, the mean one under any other.</summary>
  public double Factor => Math.Sqrt(Math.Abs(Det));

  /// <summary>Whether the frame keeps shapes: both columns of one length and square to each other.</summary>
  public bool Uniform
  {
    get
    {
      double x = A * A + C * C, y = B * B + D * D, tol = 1e-9 * Math.Max(x, y);
      return Math.Abs(x - y) <= tol && Math.Abs(A * B + C * D) <= tol;
    }
  }

  /// <summary>The angle the x direction is turned to, in degrees.</summary>
  public double AngleDeg => Math.Atan2(C, A) * 180 / Math.PI;
}

/// <summary>How <c>importDxf</c> lays a drawing into a view (<see cref="DxfImport.Options"/>).</summary>
public sealed record DxfImportOptions(
  string ViewId,
  double? UnitFactor,
  Vec2 At,
  double RotationDeg,
  bool? Flip,
  double Scale,
  HashSet<string>? Layers,
  string? LayerPrefix,
  bool Texts,
  bool Hatches,
  string Dimensions,
  bool Link,
  string? LinkId,
  string? Path,
  JsonObject Raw,
  bool JoinDimensions,
  bool Map,
  bool BlocksAsSymbols);
