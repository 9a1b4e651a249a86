using System.Text.Json;
using Zensaren.Geometry;
using Zensaren.Model;
namespace Zensaren.Mep;
/// <summary>
/// A connection point on a part: Key names it, Service is what it carries, At and Dir give where
/// and which way it faces. Size defaults to 0.
/// </summary>
public sealed record RolePort(string Key, string Service, Flow Flow,
  Vec3 At, Vec3 Dir, double Size = 0) {
  public string? Pair  { get; init; }
  public string? Link  { get; init; }
  }
public sealed record Role(string Id, string Label, string IfcClass, string Predefined,
  Vec3 Size, double Elevation, IReadOnlyList<RolePort> Ports, string Symbol,
  string? Kind = null, double Duty = 0, string DutyUnit = "") {
  //Symbol, Kind, Duty and DutyUnit: the plan symbol, its kind in the system, and its rated duty with unit.
  //The part's role in the system: "source" (sizes), "endpoint" (consumes what
  //the *given* system delivers), "inline" (passes through). Absent = none.
  public bool IsSource   => Kind == "source";
  public bool IsEndpoint => Kind == "endpoint";
  public bool IsInline   => Kind == "inline";
  /// <summary>
  /// Keyed on Id, not Kind, so a rise can also be a source, endpoint or inline part.
  /// </summary>
  public bool IsRise     => Id == "rise";
  //The role as the *given* system sees it: a role that is an endpoint for
  //another service is still a source for its own.
  public string? EndpointFor { get; init; }
  /// <summary>
  /// Only an exact match on EndpointFor turns the role into an endpoint; any other service,
  /// including null, gets the role's own Kind unchanged.
  /// </summary>
  public string? KindIn(string service) => EndpointFor == service ? "endpoint" : Kind;
  //For a "source" role: its rated draw in the system's own *material* unit
  //(m³/s for ducts, L/s for pipes) as it actually runs.
  public double Consumption { get; init; }
  //Machine-side install details: air device type, covers/drains vs
  //terminals/outlets, and the parent unit's fan type (fan coil vs PTAC/VRF).
  public string? ObjectType { get; init; }
  //A fuel source's connection: a "gauge" × "dia" gas cock, or a "flueMm"
  //flue collar.
  public string? Flue { get; init; }
  public bool Chain { get; init; }
  public double Coverage { get; init; }
  public double HoseLength { get; init; }
  public double JetLength { get; init; }
  }
