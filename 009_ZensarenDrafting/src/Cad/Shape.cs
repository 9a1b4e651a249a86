/*
 * Converts drawing primitives between immutable records and JSON objects in both directions.
 * Shape.From reads a node's "type" key and builds a Line, Polyline, Circle, Arc or Ellipse. It
 * returns null when the node is not an object, the type is unknown, or a required field is missing
 * or out of range. Each record's ToJson writes the same keys back, with points as two-element
 * arrays built by J. Arc and Ellipse also derive sweep and evaluated points from their fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vec2 = Zensaren.Geometry.Vec2;
using Json = Zensaren.Model.Json;
namespace Zensaren.Drafting.Cad {

/// <summary>A geometry primitive. <see cref="ToJson"/> produces exactly one shape object of the document.</summary>
public abstract record Shape {
    public abstract System.Text.Json.Nodes.JsonObject ToJson();

    public static Shape? From(JsonNode? n) {
        if (n is not JsonObject o) return null;
        return (string?)o["type"] switch {
            "line" when ReadPoint(o["a"]) is { } a && ReadPoint(o["b"]) is { } b => new Line(a, b),
            "polyline" when o["pts"] is JsonArray da =>
                da.Select(ReadPoint).ToList() is { } ap && ap.All(p => p is {}) && ap.Count>=2 ?
                new Polyline(ap.Select(p=>p!.Value).ToList(), o["closed"] is JsonValue li && li.TryGetValue(out bool ico) && ico) : null,
            "circle" when ReadPoint(o["c"]) is { } c && Json.Number(o["r"]) is double r && r>0 => new Circle(c, r),
            // Missing or non-numeric angles default to 0.
            "arc" when ReadPoint(o["c"]) is { } c && Json.Number(o["r"]) is double r && r>0 =>
                new Arc(c, r, Json.Number(o["start"]) ?? 0, Json.Number(o["end"]) ?? 0),
            "ellipse" when ReadPoint(o["c"]) is { } c && ReadPoint(o["m"]) is { } m && m.Length > 1e-12 &&
                           Json.Number(o["ratio"]) is double q && q > 1e-9 && q <= 1.000000001 =>
                new Ellipse(c, m, q, Json.Number(o["start"]) ?? 0, Json.Number(o["end"]) ?? 0),
            _ => null,
        };
    }

    /// <summary>
    /// Rounding to 9 decimals means a parsed coordinate such as 0.1234567891 is written back as
    /// 0.123456789.
    /// </summary>
    protected static JsonArray J(Vec2 p) => new JsonArray(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    /// <summary>
    /// Entries beyond the first two are ignored, and a non-numeric X or Y yields null.
    /// </summary>
    internal static Vec2? ReadPoint(JsonNode? x) => x is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is double x1 && Json.Number(a[1]) is double y1 ? new(x1, y1) : null;
}

/// <summary>A straight segment.</summary>
public sealed record Line(Vec2 A, Vec2 B) : Shape {
    public override System.Text.Json.Nodes.JsonObject ToJson() => new() { ["type"] = "line", ["a"] = J(A), ["b"] = J(B) };
}
/// <summary>A polyline, open or closed.</summary>
public sealed record Polyline(IReadOnlyList<Vec2> Pts, bool Closed) : Shape {
    public override JsonObject ToJson() => new() { ["type"] = "polyline", ["pts"] = new JsonArray(Pts.Select(p=>(JsonNode)J(p)).ToArray()), ["closed"] = Closed };
    /// <summary>
    /// Compares points element by element, because the list itself would otherwise be compared by
    /// reference.
    /// </summary>
    public bool Equals(Polyline? o) => o != null && Closed == o.Closed && Pts.SequenceEqual(o.Pts);
    /// <summary>
    /// Hashes only the flag and point count, which stays consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Closed, Pts.Count);
}
/// <summary>A full circle.</summary>
public sealed record Circle(Vec2 C, double R) : Shape {
    public override JsonObject ToJson() => new() { ["type"] = "circle", ["c"] = J(C), ["r"] = R };
}
/// <summary>A circular arc, angles in radians, Start→End CCW.</summary>
public sealed record Arc(Vec2 C, double R, double Start, double End) : Shape {
    public override JsonObject ToJson() => new() { ["type"] = "arc", ["c"] = J(C), ["r"] = R, ["start"] = Start, ["end"] = End };
    public double Sweep => Geo.Sweep(Start, End);
    public Vec2 At(double angle) => C + new Vec2(Math.Cos(angle), Math.Sin(angle)) * R;
}

/// <summary>A general ellipse/arc: center C, semi-axis M, axis ratio Ratio (b=a·Ratio), arc Start→End CCW.</summary>
public sealed record Ellipse(Vec2 C, Vec2 M, double Ratio, double Start, double End) : Shape {
    public override JsonObject ToJson() {
        var o = new JsonObject { ["type"] = "ellipse", ["c"] = J(C), ["m"] = J(M), ["ratio"] = Math.Round(Ratio, 12) };
        if (!Whole) { o["start"] = Start; o["end"] = End; }   // full period omits the range keys
        return o;
    }
    /// <summary>
    /// A range whose normalized length is within 1e-12 of zero, including Start equal to End, is
    /// treated as the full ellipse rather than an empty arc.
    /// </summary>
    public bool Whole => Math.Abs(Geo.NormAngle(End - Start)) < 1e-12;
    public Vec2 N => new Vec2(-M.Y, M.X) * Ratio;             // the minor semi-axis direction, |N| = b
    public double A => M.Length;
    public double B => M.Length * Ratio;
    public double Sweep => Whole ? Math.Tau : Geo.Sweep(Start, End);
    /// <summary>
    /// t is the ellipse's parametric angle, not the polar angle of the returned point.
    /// </summary>
    public Vec2 At(double t) => C + M * Math.Cos(t) + N * Math.Sin(t);
    /// <summary>
    /// A whole ellipse is sampled from parameter 0 across Tau, ignoring the stored Start.
    /// </summary>
    public List<Vec2> Points() => Zensaren.Geometry.Chords.EllipseArc(C, M, Ratio, Whole ? 0 : Start, Sweep, Whole ? 4 : 2);
}
}
