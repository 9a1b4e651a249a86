namespace Zensaren.Platform;

using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>
/// A clipping plane given as a point on the plane and its normal; which side is kept is left to the
/// consumer.
/// </summary>
public sealed record IfcClip(Vec3 Point, Vec3 Normal);

/// <summary>One decoded IfcSweptAreaSolid: the solid and its clipping planes.</summary>
public sealed record IfcSweptBody(IfcSweep Body, IReadOnlyList<IfcClip> Clips, IReadOnlyList<IfcSweep> Openings)
    {
    /// <summary>The body's parts.</summary>
    public IReadOnlyList<IfcSweptPart> Parts { get; init; } = [];

    /// <summary>The body's assembly, or null when it has none.</summary>
    public string? Assembly { get; init; }
    }

/// <summary>A part of a swept body: its key, naming, IFC class and swept items.</summary>
public sealed record IfcSweptPart(
        string Key,
        string? Name,
        string Class,
        string? Predefined,
        string? ObjectType,
        IReadOnlyList<IfcSweep> Items);

/// <summary>A native <c>system</c> as it crosses the bridge: a named group of elements
/// plus, when present, a property set and its values.</summary>
public sealed record IfcSystem(
        string Id,
        string Name,
        string? Predefined,
        IReadOnlyList<string> Members,
        string? PropertySet,
        IReadOnlyList<(string Key, string Value)> Properties);

/// <summary>
/// Policy a vendor package plugs into the exporter.
/// </summary>
public interface IIfcExportFilter
    {
    /// <summary>
    /// Whether the exporter skips this group.
    /// </summary>
    public bool SkipsGroup(IModelView model, Entity group) => false;

    /// <summary>
    /// The property keys that must never leave the model.
    /// </summary>
    public IEnumerable<string> PrivateKeys => [];

    /// <summary>Whether one of an element's property sets stays in the model.</summary>
    public bool IsPrivate(Entity element, string key) => false;
    }

/// <summary>
/// The swept bodies a host already holds in memory, offered to the exporter ahead of its
/// own decoder.
/// </summary>
public interface IIfcSweptBodies
    {
    /// <summary>The in-memory body for an element, or null to fall through to the file.</summary>
    public IfcSweptBody? BodyOf(IModelView model, Entity element);

    /// <summary>The body for an element, with host services in hand; by default the
    /// overload without services.</summary>
    public IfcSweptBody? BodyOf(IModelView model, IServices? services, Entity element) =>
        this.BodyOf(model, element);
    }

/// <summary>
/// Exact per-element geometry a host can offer the exporter instead of the tessellated
/// import solid.
/// </summary>
public interface IIfcExactBodies
    {
    /// <summary>
    /// The element's body in the host's exact engine, or null to let the writer work
    /// from the supplied solid.
    /// </summary>
    public ExactBody? ExactOf(IModelView model, IServices services, Entity element, Solid body);

    /// <summary>Exact geometry for a swept body's named part, under the part's key —
    /// null where the host has no such sub-body.</summary>
    public ExactBody? ExactOfPart(IModelView model, IServices services, Entity element, string key, Solid body) => null;
    }

/// <summary>One native IFCRELREALIZINGELEMENT connection as it crosses the bridge.</summary>
public sealed record IfcConnection(string Realizing, string Relating, string Related, string Type);
