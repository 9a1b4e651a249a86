using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>
/// An opening tessellated on the Python side — the <c>geometry</c> field of a
/// <c>foreign/openings</c> entry. <c>Prisms</c> are the opening's tessellated
/// geometry; <c>Fill</c> is the opening-filling element that replaces the
/// "leere Öffnung" caption when present.
/// </summary>
public sealed record ForeignOpening(
    string GlobalId,
    string Name,
    IReadOnlyList<ShapePrism> Prisms,
    ForeignFill Fill);

/// <summary>
/// One imported building element: identity, IFC classification, storey and tessellated prisms, plus
/// optional openings, type, layers, material and properties. Optional trailing members default to
/// null, so callers that lack axis, box, usage, parts, extents, long name or footprint can omit
/// them. Layer thickness is in centimetres and load-bearing capacity in kilonewtons, as the tuple
/// names state.
/// </summary>
public sealed record ForeignElement(
    string GlobalId,
    string IfcClass,
    string PredefinedType,
    string Name,
    string ObjectType,
    string StoreyId,
    IReadOnlyList<ShapePrism> Prisms,
    string? ShapeNote,
    IReadOnlyList<ForeignOpening>? Openings,
    string? TypeName,
    string? TypeGlobalId,
    IReadOnlyList<(string Name, double ThicknessCm, bool IsVentilated)>? Layers,
    string? Material,
    JsonObject? Properties,
    IReadOnlyList<Vec3>? Axis = null,
    (Vec3 Low, Vec3 High)? Box = null,
    (bool IsExternal, double LoadBearingKn)? Usage = null,
    IReadOnlyList<ForeignPart>? Parts = null,
    AxisExtents? Extents = null,
    string? LongName = null,
    IReadOnlyList<IReadOnlyList<Vec2>>? Footprint = null);

/// <summary>
/// One IfcElementAssembly member: own geometry + name + material so the model
/// tree can expand the aggregate (aggregate → element).
/// </summary>
public sealed record ForeignPart(
    string GlobalId,
    string Name,
    IReadOnlyList<ShapePrism> Prisms,
    string Material,
    AxisExtents? Extents = null,
    PartProfile? Profile = null);
