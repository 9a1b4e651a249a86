using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A node for the browser's plan view: placed on the model plane, props as data. A
/// top-level node of a module may carry `Px`/`Py = 0` — for an openable building that means
/// "placed at the project origin", which is where its Module Space origin sits too (its
/// children carry their coordinates relative to it); the registry resolves it per type, since
/// other types' top-level placement reads as unplaced (`-1e18`).</summary>
public sealed record NodeDto(string Id, string Type, string Name, string ParentId,
                             double Px, double Py, JsonObject Props, bool Editable,
                             string Module, string StoreyId);

/// <summary>A directed link between two nodes' grips (e.g. a pipe run passing connector to
/// connector).</summary>
public sealed record EdgeDto(string Id, string From, string To, string Type, int FromGrip, int ToGrip);

/// <summary>A group → member relation (containment in space, or aggregation of an equipment
/// unit), edited by assigning members to a group.</summary>
public sealed record RelationDto(string Id, string Class, string Relating,
                                 IReadOnlyList<string> Related);

/// <summary>One editor-only "manual drawing" item — a detail or drafting line the runtime
/// can't produce: its kind tag, whether the polyline is closed, its vertices (world xy,
/// doubles that round-trip exactly), plus the kind's extra fields. W3DB angles ride as
/// radians here to match the rest of the wire. Unknown fields are ignored on the way in so
/// databases with later kinds still open. See
/// <c>Zaltanor.Model.ManualDrawing.Serialize</c>.</summary>
public sealed record PlanItemDto(string Kind, bool Closed, double[] Points,
                                 string Text = null, int? MinDetail = null, int? MaxDetail = null,
                                 string Pattern = null, string Sub = null, double[] Paper = null);
