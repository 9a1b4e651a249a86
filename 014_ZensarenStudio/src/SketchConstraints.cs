using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Cad = Zensaren.Drafting.Cad;

namespace Zensaren.Studio;

/// <summary>
/// Constraints of a sketch — the dimensions the user puts on a drawing. One carrier
/// per view, the list in its <c>constraints</c> attribute. Shared wherever the numbers
/// are worked on: the dialog sets them, the solver reads them, growth re-solves.
/// </summary>
public static partial class SketchConstraints
{
    /// <summary>Entity class — an attribute, never a document format change.</summary>
    public const string Class = "ZensarenSketch";

    /// <summary>Reference prefixes of the markers.</summary>
    private const char P = 'P', L = 'L', C = 'C', S = 'S';

    /// <summary>Numeric tolerance of the solver; the checker is separately more severe.</summary>
    private const double Tol = 1e-6;

    /// <summary>Remaining miss — above this the solver lays down no solution.</summary>
    private const double GoalTol = 1e-6;

    /// <summary>The message when a constraint takes a non-trivial line corner.</summary>
    private const string TangentCorner =
        "Tangent end to end takes the end of a line, an arc or an open polyline, not a polyline's corner.";

    /// <summary>Letter of a type — duplication must round-trip through the classifier below.</summary>
    private static char Letter(RefKind k) => k switch
    {
        RefKind.Point => P,
        RefKind.Line => L,
        RefKind.Curve => C,
        _ => S
    };

    /// <summary>
    /// The reference kind and where it lies of a reference (s, part), or null when
    /// there is no such reference — every type of this is decided from here.
    /// </summary>
    public static (RefKind Kind, string Part)? Classify(Shape? s, string? part)
    {
        switch (s, part)
        {
            case (_, null):
                return null;
            // Line endpoints keep their own names; only polyline ends are renamed to vertex
            // indices.
            case (Cad.Line, "start" or "end"):
                return (RefKind.Point, part);
            // A line is addressed as its single edge too, so "edge:0" and "whole" both normalise
            // to "whole" and compare equal.
            case (Cad.Line, "whole" or "edge:0"):
                return (RefKind.Line, "whole");
            case (Cad.Polyline p, _):
                var n = p.Pts.Count;
                // A closed polyline has one edge per vertex, the last closing back to vertex 0; an
                // open one has one fewer, so 4 points give edges 0..3 closed and 0..2 open.
                var m = p.Closed ? n : n - 1;
                // Start and end are only mapped for open polylines; on a closed one they fall
                // through to the vertex and edge checks and end as null.
                if (part == "start" && !p.Closed)
                    return (RefKind.Point, "vertex:0");
                if (part == "end" && !p.Closed)
                    return (RefKind.Point, $"vertex:{n - 1}");
                if (part == "whole")
                    return (RefKind.Shape, "whole");
                if (Index("vertex:") is { } i0 && i0 < n)
                    return (RefKind.Point, $"vertex:{i0}");
                if (Index("edge:") is { } j0 && j0 < m)
                    return (RefKind.Line, $"edge:{j0}");
                return null;
            case (Cad.Circle, "center"):
                return (RefKind.Point, part);
            case (Cad.Circle, "whole"):
                return (RefKind.Curve, part);
            case (Cad.Arc, "start" or "end" or "center"):
                return (RefKind.Point, part);
            case (Cad.Arc, "whole"):
                return (RefKind.Curve, part);
            default:
                return null;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "vertex:-1" or "vertex: 2"
        // never classify; only plain digits below the count pass.
        int? Index(string prefix) =>
            part!.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(part.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var i)
                ? i
                : null;
    }

    /// <summary>Position of a point reference in device space.</summary>
    public static Vec2? PointOf(Shape? s, string? part)
    {
        switch ((s, part))
        {
            case (Cad.Line l, "start"):
                return l.A;
            case (Cad.Line l, "end"):
                return l.B;
            case (Cad.Arc a, "start"):
                return a.At(a.Start);
            case (Cad.Arc a, "end"):
                return a.At(a.End);
            case (Cad.Arc a, "center"):
                return a.C;
            case (Cad.Circle c, "center"):
                return c.C;
            case (Cad.Polyline p, _)
                when part!.StartsWith("vertex:", StringComparison.Ordinal)
                     && int.TryParse(part.Substring(7), out var i)
                     && i >= 0 && i < p.Pts.Count:
                return p.Pts[i];
            default:
                return null;
        }
    }

    /// <summary>
    /// Endpoints of a line reference resolved to current geometry — a line's own
    /// endpoints or those of a polyline's <c>edge:</c> part; the remaining references
    /// have no endpoints.
    /// </summary>
    public static (Vec2 A, Vec2 B)? SegmentOf(Shape? s, string? part)
    {
        switch ((s, part))
        {
            case (Cad.Line l, "whole"):
                return (l.A, l.B);
            case (Cad.Polyline p, _)
                when part!.StartsWith("edge:", StringComparison.Ordinal)
                     && int.TryParse(part.Substring(5), out var i)
                     && i >= 0 && i < (p.Closed ? p.Pts.Count : p.Pts.Count - 1):
                return (p.Pts[i], p.Pts[(i + 1) % p.Pts.Count]);
            default:
                return null;
        }
    }

    /// <summary>Part identifiers of the point places of a shape.</summary>
    private static IEnumerable<string> PointParts(Shape s) =>
        s switch
        {
            Cad.Line => new[] { "start", "end" },
            Cad.Arc => new[] { "start", "end", "center" },
            Cad.Circle => new[] { "center" },
            Cad.Polyline p => Enumerable.Range(0, p.Pts.Count).Select(i => $"vertex:{i}"),
            _ => Array.Empty<string>()
        };

    /// <summary>Part identifiers of the linear segments of a shape.</summary>
    private static IEnumerable<string> EdgeParts(Shape s) =>
        s switch
        {
            Cad.Line => new[] { "whole" },
            Cad.Polyline p => Enumerable.Range(0, p.Closed ? p.Pts.Count : p.Pts.Count - 1).Select(i => $"edge:{i}"),
            _ => Array.Empty<string>()
        };

    /// <summary>Carrier of a view — for enumerating and removing its constraints.</summary>
    public static Entity? CarrierOf(IModelView m, string viewId) =>
        m.OfClass(Class).FirstOrDefault(e => e.Str("viewId") == viewId);

    /// <summary>List of a carrier — each in itself a copy, the original needs no protection.</summary>
    public static List<JsonObject> ListOf(Entity? carrier) =>
        (carrier?.Attrs["constraints"] as JsonArray)?
            .OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()).ToList()
        ?? new List<JsonObject>();

    /// <summary>The whole list away or rewritten — the carrier of an empty list is not kept.</summary>
    private static void Write(ICommandContext ctx, string viewId, IReadOnlyList<JsonObject> list)
    {
        var carrier = CarrierOf(ctx.Model, viewId);
        // An empty list removes the carrier rather than storing an empty array, so a view without
        // constraints has no carrier at all.
        if (list.Count == 0)
        {
            if (carrier is not null)
                ctx.Remove(carrier.Id);
            return;
        }

        // The array is built from clones so that the caller's objects are not parented into the
        // stored node.
        var arr = new JsonArray(list.Select(c => (JsonNode?)c.DeepClone()).ToArray());
        if (carrier is null)
        {
            // The carrier is named after the view when it has a non-empty name, otherwise a
            // generic name is used.
            var name = Views.Find(ctx.Model, viewId)?.Name is { Length: > 0 } v
                ? "Constraints on " + v : "Sketch constraints";
            ctx.Add(new Entity(ctx.NewId(), Class, name, new JsonObject
            {
                ["viewId"] = viewId,
                ["constraints"] = arr
            }));
        }
        else if (!JsonNode.DeepEquals(carrier.Attrs["constraints"], arr))
        {
            var attrs = carrier.CloneAttrs();
            attrs["constraints"] = arr;
            ctx.Replace(carrier.With(null, attrs));
        }
    }

    /// <summary>One constraint with its carrier — the mutating commands take it from here.</summary>
    private static (Entity Carrier, List<JsonObject> List, int Index) Find(IModelView m, string? id)
    {
        // A null id searches nothing and goes straight to the exception, as does an id found in no
        // carrier.
        if (id != null)
            foreach (var carrier in m.OfClass(Class))
            {
                var list = ListOf(carrier);
                // The index refers to the cloned list returned alongside, not to the carrier's
                // stored array.
                var i = list.FindIndex(c => (string?)c["id"] == id);
                if (i >= 0)
                    return (carrier, list, i);
            }

        throw new CommandException("There is no such constraint.");
    }

    /// <summary>References of one constraint as read from its attribute.</summary>
    private static IEnumerable<(string? Shape, string? Part)> Refs(JsonObject c) =>
        (c["refs"] as JsonArray)?
            .OfType<JsonObject>().Select(r => ((string?)r["shape"] ?? "", (string?)r["part"] ?? ""))
        ?? Array.Empty<(string?, string?)>();

    /// <summary>Reference array of commands — duplication is written in the same form.</summary>
    private static JsonArray RefsJson(IEnumerable<(string Shape, string Part)> refs) =>
        new(refs.Select(r => (JsonNode?)new JsonObject { ["shape"] = r.Shape, ["part"] = r.Part }).ToArray());

    /// <summary>Named values a formula of this view may use — read from the part of the board.</summary>
    public static Dictionary<string, double> ParamsOf(IModelView m, string viewId)
    {
        // Parameter names are matched case-insensitively, here and in the board-part branch.
        var ps = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // A sketch of the part of the board is driven by ITS parameters — the profile
        // of a board is the same drawing as the profile of a tool.
        if (PartSketches.BoardPart(m, viewId) is { } sketch)
            return new Dictionary<string, double>(Parts.Values(sketch), StringComparer.OrdinalIgnoreCase);

        // With no drafts on the view no composite can refer to it, so the scan below is skipped.
        var drafts = Cad.Drafts.On(m, viewId).Select(d => d.Id).ToHashSet();
        if (drafts.Count == 0)
            return ps;

        // A composite's sketch is born already once — its numbers belong to the
        // constraints of its profile, the values of two dialogs would otherwise
        // conflict with each other.
        foreach (var composite in StudioModule.Classes.SelectMany(m.OfClass))
        {
            // Only entities carrying an operation count as composites whose parameters apply.
            if (composite.Str("operation") is null)
                continue;
            // A composite matches when any single profile, guide, end profile, rail or an entry of
            // its profiles array is a draft of this view.
            var refs = new[] { "profile", "guide", "endProfile", "rail" }.Select(composite.Str)
                .Concat((composite.Attrs["profiles"] as JsonArray)?.Select(x => (string?)x) ?? Array.Empty<string?>());
            if (refs.Any(id => id != null && drafts.Contains(id)))
                if (Parts.DefOf(Parts.TypeOf(m, composite)) is { } def)
                    foreach (var (key, value) in Parts.Values(def))
                        ps.TryAdd(key, value);
        }

        return ps;
    }

    /// <summary>Effective number of a constraint — formula first, explicit number as fallback.</summary>
    private static double Value(JsonObject c, IReadOnlyDictionary<string, double> ps)
    {
        // A present formula wins even when a value is also stored; a failing formula throws
        // instead of falling back to the number.
        if ((string?)c["formula"] is { } f)
        {
            var (v, error) = Zensaren.Platform.Expr.TryEval(f, k => ps.TryGetValue(k, out var x) ? x : null);
            return v ?? throw new CommandException($"The formula „{f}”: {error}");
        }

        // A constraint with neither formula nor readable number yields NaN, which the caller must
        // treat as having no value.
        return Json.Number(c["value"]) ?? double.NaN;
    }
}
