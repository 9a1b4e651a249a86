using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// The converters for the four structural elements a plan drawing has
/// lines of.
/// </summary>
public static class LineworkConverters
{
    private static readonly string[] Plan = ["plan"];

    public static readonly LineworkConverter Beams = new(
        "beams", "Beams", "structure", "any", Plan,
        [
            new LineworkOption("typeId", "Beam type", "type", null, null, "IfcBeamType"),
            new LineworkOption("topOffset", "Top below the level above", "length", JsonValue.Create(0d)),
        ],
        (q, v, s, o) => Along(q, v, s, o, "structure.addBeam", "A beam"),
        "A beam on each straight piece or arc.");

    public static readonly LineworkConverter Strips = new(
        "stripFootings", "Strip foundations", "structure", "any", Plan,
        [new LineworkOption("typeId", "Strip foundation type", "type", null, null,
            "IfcFootingType")],
        (q, v, s, o) => Along(q, v, s, o, "structure.addStripFooting", "A strip foundation"),
        "A strip foundation on each straight piece or arc.");

    public static readonly LineworkConverter Columns = new(
        "columns", "Columns", "structure", "any", Plan,
        [
            new LineworkOption("typeId", "Column type", "type", null, null, "IfcColumnType"),
            new LineworkOption("followShape", "Turned with the shape", "bool", true),
        ],
        (q, v, s, o) => At(q, v, s, o, "structure.addColumn", "A column"),
        "A column where each circle, outline or mark stands.");

    public static readonly LineworkConverter Pads = new(
        "padFootings", "Pad footings", "structure", "any", Plan,
        [
            new LineworkOption("typeId", "Pad footing type", "type", null, null, "IfcFootingType"),
            new LineworkOption("followShape", "Turned with the shape", "bool", true),
        ],
        (q, v, s, o) => At(q, v, s, o, "structure.addPadFooting", "A pad footing"),
        "A pad footing where each circle, outline or mark stands.");

    /// <summary>One element on every straight piece, as far as it will go.</summary>
    private static IReadOnlyList<TableStep> Along(IQueryContext q, Zensaren.Model.Entity view,
        LineworkShape s, JsonObject o, string command, string what)
    {
        Zensaren.Model.Entity storey = LineworkConversion.PlanStorey(q.Model, view);
        // Only a circle is refused here; every other kind is split into pieces.
        if (s.Kind == "circle")
            throw new CommandException("A circle has no straight pieces: it marks where a column goes.");
        var steps = new List<TableStep>();
        foreach (var (a, b) in s.Pieces())
        {
            // Pieces shorter than a millimetre are skipped; if every piece is, the whole shape
            // fails below.
            if ((b - a).Length < 1e-3) continue;
            JsonObject args = new()
            {
                ["storeyId"] = storey.Id,
                ["x1"] = a.X, ["y1"] = a.Y, ["x2"] = b.X, ["y2"] = b.Y,
            };
            // An arc passes its middle point as a third point so the element follows the curve.
            if (s.Kind == "arc" && s.Mid is { } m) { args["x3"] = m.X; args["y3"] = m.Y; }
            // An empty typeId is left out, so the add chooses or makes a type itself.
            if ((string?)o["typeId"] is { Length: > 0 } t) args["typeId"] = t;
            if (LineworkConversion.Num(o, "topOffset") is { } top) args["topOffset"] = top;
            steps.Add(new TableStep(command, args,
                $"{what} {Math.Round((b - a).Length, 3)} m on {storey.Name}"));
        }
        if (steps.Count == 0) throw new CommandException("It has no length.");
        return steps;
    }

    /// <summary>The point an element stands at and the way it turns, taken
    /// from its shape: a circle stands at its middle, unturned; an outline
    /// stands at its middle and an open line halfway between its ends, both
    /// turned along their longest piece.</summary>
    public static (Vec2 At, double Rotation) Spot(LineworkShape s)
    {
        // A shape with fewer than two points has no piece to turn along, so it stands unturned at
        // its middle.
        if (s.Kind == "circle" || s.Points.Count < 2) return (s.Middle, 0);
        // Ties in length keep the first piece in drawing order, since the sort is stable.
        var (a, b) = s.Pieces().OrderByDescending(p => (p.B - p.A).Length).First();
        double r = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
        // Folds the angle into [0, 180), so a piece drawn either way gives the same turn: -90 and
        // 270 both become 90.
        r = (r % 180 + 180) % 180;
        // An open line stands midway between its first and last points, not at the middle of its
        // pieces.
        Vec2 at = s.Closed ? s.Middle : (s.Points[0] + s.Points[^1]) * 0.5;
        return (at, Math.Round(r, 6));
    }

    /// <summary>One element where each mark stands.</summary>
    private static IReadOnlyList<TableStep> At(IQueryContext q, Zensaren.Model.Entity view,
        LineworkShape s, JsonObject o, string command, string what)
    {
        Zensaren.Model.Entity storey = LineworkConversion.PlanStorey(q.Model, view);
        var (at, rot) = Spot(s);
        JsonObject args = new() { ["storeyId"] = storey.Id, ["x"] = at.X, ["y"] = at.Y };
        // Rotation is left out only when followShape is given as false; a missing or non-boolean
        // value still turns the element.
        if (o["followShape"] is not JsonValue v || !v.TryGetValue(out bool b) || b)
            args["rotation"] = rot;
        if ((string?)o["typeId"] is { Length: > 0 } t) args["typeId"] = t;
        return [new TableStep(command, args,
            $"{what} at ({Math.Round(at.X, 3)}, {Math.Round(at.Y, 3)}) on {storey.Name}")];
    }

    /// <summary>Offers each of the converters to the registry.</summary>
    public static void Register(IModuleRegistry r)
    {
        foreach (var c in new[] { Beams, Strips, Columns, Pads })
            r.Service<LineworkConverter>(c);
    }
} 

/// <summary>
/// The dimension lines of the columns and the straight beams on a storey.
/// </summary>
public sealed class MemberDimLines : IDimLineProvider
{
    public IEnumerable<DimLine> Lines(IModelView model, string storeyId)
    {
        foreach (var c in model.OfClass("IfcColumn"))
        {
            // A column with no placement point is skipped, since its lines are laid out from that
            // point.
            if (Spatial.StoreyOf(model, c.Id)?.Id != storeyId || c.Attrs["at"] is null) continue;
            foreach (var d in ColumnLines(model, c)) yield return d;
        }
        foreach (var b in model.OfClass("IfcBeam"))
        {
            if (Spatial.StoreyOf(model, b.Id)?.Id != storeyId) continue;
            // a member on an arcuate shape is not laid along a straight line,
            // so it carries no line of its own.
            if (PathCurve.Of(b).IsArc) continue;
            // A beam whose frame cannot be found gives no line, rather than failing the whole
            // storey.
            if (Beams.Frame(b, model) is not { } f) continue;
            var (above, below, conic) = DimLines.JoinsOf(model, b.Id);
            yield return new DimLine(b.Id, b.Name, "beam", f.Start, f.End,
                f.YMin, f.YMax, f.YMin, f.YMax, null, null, above, below, conic);
        }
    }

    /// <summary>The two lines across a column, along its x and along its y,
    /// each giving its outer outline, wraps included, and its bare section.</summary>
    public static IEnumerable<DimLine> ColumnLines(IModelView m, Zensaren.Model.Entity column)
    {
        // A section outline with fewer than three points has no area to measure, so the column
        // gives no lines.
        var (section, _, _) = Columns.Spec(m, column);
        var net = section.Outline();
        if (net.Count < 3) yield break;
        var layers = Columns.Layers(m, column);
        // Without wraps the outer outline is the bare section, so both pairs of numbers come out
        // equal.
        var gross = layers.Count > 0 ? ColumnWraps.Shapes(section, layers).Outer : net;
        double gw0 = net.Min(q => q.X), gw1 = net.Max(q => q.X);
        double gl0 = net.Min(q => q.Y), gl1 = net.Max(q => q.Y);
        double cw0 = gw0, cw1 = gw1, cl0 = gl0, cl1 = gl1;
        double fw0 = gross.Min(q => q.X), fw1 = gross.Max(q => q.X);
        double fl0 = gross.Min(q => q.Y), fl1 = gross.Max(q => q.Y);
        var at = Place.Point(column);
        double r = column.Num("rotation");
        // The four ends lie on the column's own axes through its origin, then are turned and moved
        // with it; the first two span x, the last two span y.
        var g = Place.Placed([new Vec2(fw0, 0), new Vec2(fw1, 0), new Vec2(0, fl0), new Vec2(0, fl1)],
            at, r);
        yield return new DimLine(column.Id, column.Name, "column", g[0], g[1],
            fl0, fl1, gl0, gl1, null, "x");
        // The y line negates and swaps the x extents, so a width of -0.2 to 0.3 is given as -0.3
        // to 0.2 across it.
        yield return new DimLine(column.Id, column.Name, "column", g[2], g[3],
            -fw1, -fw0, -cw1, -cw0, null, "y");
    }
}
