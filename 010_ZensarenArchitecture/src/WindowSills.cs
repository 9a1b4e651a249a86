using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

// The built interior and exterior window sills (a drawn sill or a board across the reveal at the wall line),
// one part per sill so each can take its own material and entry.
public static partial class WindowSills
{
    public const string Source = "sills";
    const double BoardThickness = 0.025;

    public sealed record Sill(string Key, string Side, string? Material, double Length, double Depth, double Projection,
        double Thickness, double Overhang, double Slope, bool Detailed, IReadOnlyList<Vec3> Points);

    public const string TemplateFields = """
{
  "source": "sills", "totals": "always",
  "groupBy": ["sillSide", "sillMaterial", "sillLength", "sillDepth", "sillThickness", "sillSlope"], "groupColumns": false, "count": false,
  "sort": ["sillSide", "sillMaterial", "sillLength"],
  "columns": [
    { "field": "sillSide", "heading": "Side", "aggregate": "first" },
    { "field": "sillMaterial", "heading": "Material", "aggregate": "first" },
    { "formula": "sillLength * 1000", "heading": "Length (mm)", "aggregate": "first", "decimals": 0 },
    { "formula": "sillDepth * 1000", "heading": "Depth (mm)", "aggregate": "first", "decimals": 0 },
    { "formula": "sillThickness * 1000", "heading": "Thickness (mm)", "aggregate": "first", "decimals": 0 },
    { "field": "sillSlope", "heading": "Slope (°)", "aggregate": "first", "decimals": 0 },
    { "field": "mark", "heading": "Windows", "aggregate": "list" },
    { "field": "sillCount", "heading": "Count", "aggregate": "sum", "decimals": 0 },
    { "field": "sillLength", "heading": "Total length (m)", "aggregate": "sum", "decimals": 2 },
    { "field": "sillArea", "heading": "Area (m²)", "aggregate": "sum", "decimals": 2 }
  ]
}
""";

    // The sills of one opening: interior and exterior, each honouring the frame's own drawn sill when it has one (not on a curved wall);
    // otherwise a plain board across the reveal at the wall line. Both hang below the opening on the wall centreline.
    public static IReadOnlyList<Sill> Of(IModelView m, Entity fill)
    {
        // Curtain wall cells get no sills, and neither does any class other than window or door.
        if (fill.Class is not ("IfcWindow" or "IfcDoor") || CurtainCells.SeatOf(m, fill) is not null)
            return [];
        var spec = Openings.SpecOf(m, fill.Id);
        // Frameless and projecting bay fills also get no sills. A fill with no spec yields an
        // empty list.
        if (spec is null || spec.Frameless is not null || BayWindows.Projecting(spec)) return [];
        var opening = Openings.OpeningOf(m, fill.Id);
        var wall = opening is not null ? Openings.WallOf(m, opening.Id) : null;
        if (wall is null) return [];

        var at = Openings.Place(m, opening!);
        var frame = Openings.FrameOf(m, wall, at.Along);
        var sx = fill.Bool("flipHand") ? -1 : 1;
        var sy = fill.Bool("flipSide") ? -1 : 1;
        // Maps sill-local coordinates to model space. The along and across axes flip with the hand
        // and side flags, and heights are measured from the fill's sill level.
        Vec3 Map(double al, double ap, double bf) =>
            frame.At(at.Along + sx * al, frame.Centre - sy * ap, at.FillSill + bf);
        // The corners go in a fixed order: the bottom four counter-clockwise, then the top four in
        // the same order.
        IReadOnlyList<Vec3> Box(double x0, double x1, double y0, double y1, double z0, double z1) =>
        [
            Map(x0, y0, z0), Map(x1, y0, z0), Map(x1, y1, z0), Map(x0, y1, z0),
            Map(x0, y0, z1), Map(x1, y0, z1), Map(x1, y1, z1), Map(x0, y1, z1),
        ];

        // The faces sit at ±half the wall frame's thickness, centred on the wall centreline.
        var half = (frame.YMax - frame.YMin) / 2;
        var faceIn = -half;
        var faceOut = half;
        var inside = spec.Frame.Offset - spec.Frame.Depth / 2;
        var outside = spec.Frame.Offset + spec.Frame.Depth / 2;
        var width = spec.Width;
        var details = spec.Details ?? new JoineryDetails();
        // On an arc wall, drawn sills are ignored and the plain-board branches are used instead.
        var curved = Platform.PathCurve.Of(wall).IsArc;
        var board = spec.Materials?.Board;
        var result = new List<Sill>();

        // Interior sill: a drawn sill projects inward past the inside face; else the plain board across the reveal.
        if (!curved && details.SillInside is { On: true } drawn)
        {
            // A negative projection is treated as zero, so the sill never starts inside the face.
            var depth = Math.Max(0, drawn.Projection);
            // Depth runs from the frame's inside line to the projected front edge, so it includes
            // the reveal as well as the projection. Length adds the overhang on both ends.
            result.Add(new Sill("sill:inside", "interior", drawn.Material ?? board, width + 2 * drawn.Overhang, inside - (faceIn - depth), depth, drawn.Thickness, drawn.Overhang, 0, true,
                Box(-width / 2 - drawn.Overhang, width / 2 + drawn.Overhang, faceIn - depth, inside, -drawn.Thickness, 0)));
        }
        else if (!spec.IsDoor && spec.Board.Interior > 0)
        {
            var depth = spec.Board.Interior;
            // The board's projection is how far it passes the inside face. It is zero when the
            // board stays within the reveal.
            result.Add(new Sill("sill:inside", "interior", board, width, depth, Math.Max(0, faceIn - (inside - depth)), BoardThickness, 0, 0, false,
                Box(-width / 2, width / 2, inside - depth, inside, 0, BoardThickness)));
        }

        // Exterior sill: a drawn sill projects past the outside face and is deepened by the fall of its slope over its run from the frame.
        if (!curved && details.SillOutside is { On: true } cill)
        {
            var projection = Math.Max(0, cill.Projection);
            var edge = faceOut + projection;
            // The fall is the run from the frame's outside line to the front edge times the
            // tangent of the slope, which is clamped to 0–45°. For example, an 80 mm run at 10°
            // gives about 14 mm, and that amount is added below the sill's underside.
            var fall = (edge - outside) * Math.Tan(Math.Clamp(cill.Slope, 0, 45) * Math.PI / 180);
            result.Add(new Sill("sill:outside", "exterior", cill.Material ?? board, width + 2 * cill.Overhang, edge - outside, projection, cill.Thickness, cill.Overhang, cill.Slope, true,
                Box(-width / 2 - cill.Overhang, width / 2 + cill.Overhang, outside, edge, -cill.Thickness - fall, 0)));
        }
        else if (!spec.IsDoor && spec.Board.Exterior > 0)
        {
            var depth = spec.Board.Exterior;
            // This mirrors the interior board. The projection counts only the part of the board
            // that reaches beyond the outside face.
            result.Add(new Sill("sill:outside", "exterior", board, width, depth, Math.Max(0, outside + depth - faceOut), BoardThickness, 0, 0, false,
                Box(-width / 2, width / 2, outside, outside + depth, 0, BoardThickness)));
        }

        return result;
    }

    /// <summary>
    /// Rounds to whole millimetres using the invariant culture, so labels and field values don't
    /// depend on the locale.
    /// </summary>
    static string Mm(double metres) => Math.Round(metres * 1000).ToString("0", CultureInfo.InvariantCulture);

    public static string Label(Sill s) =>
        $"{(s.Side == "interior" ? "Interior" : "Exterior")} sill {Mm(s.Length)} × {Mm(s.Depth)}{(string.IsNullOrWhiteSpace(s.Material) ? "" : " · " + s.Material!.Trim())}";

    public static ElementPart Part(Sill s) => ElementPart.Of(s.Key,
        ("sillSide", s.Side == "interior" ? "Interior" : "Exterior"),
        ("sillMaterial", s.Material ?? ""),
        ("sillLength", s.Length),
        ("sillDepth", s.Depth),
        ("sillProjection", s.Projection),
        ("sillThickness", s.Thickness),
        ("sillOverhang", s.Overhang),
        ("sillSlope", s.Slope),
        ("sillArea", s.Length * s.Depth),
        ("sillCount", 1),
        ("sillKind", s.Detailed ? "Sill" : "Board"),
        ("partLabel", Label(s))) with
    { Points = s.Points };

    // Registers the sill part source, the per-side sill fields and a shipped template.
    public static void Register(IModuleRegistry r)
    {
        r.Service<IPartSource>(new Parts());

        // Each fill class and side: the sill's material and sizes as derived fields.
        foreach (var fill in new[] { "IfcWindow", "IfcDoor" })
        foreach (var (side, Name) in new[] { ("interior", "Interior"), ("exterior", "Exterior") })
        {
            // Each side has at most one sill, keyed by Side, so FirstOrDefault returns null when
            // that side has none.
            DerivedFields.Add(fill, new DerivedField($"sill{Name}Material", $"{Name} sill: material",
                (m, e) => Of(m, e).FirstOrDefault(x => x.Side == side)?.Material));
            DerivedFields.Add(fill, new DerivedField($"sill{Name}Length", $"{Name} sill: length (mm)",
                (m, e) => Of(m, e).FirstOrDefault(x => x.Side == side) is { } a ? Mm(a.Length) : null));
            DerivedFields.Add(fill, new DerivedField($"sill{Name}Depth", $"{Name} sill: depth across the wall (mm)",
                (m, e) => Of(m, e).FirstOrDefault(x => x.Side == side) is { } a ? Mm(a.Depth) : null));
            DerivedFields.Add(fill, new DerivedField($"sill{Name}Thickness", $"{Name} sill: thickness (mm)",
                (m, e) => Of(m, e).FirstOrDefault(x => x.Side == side) is { } a ? Mm(a.Thickness) : null));
        }

        r.Service(ShippedScheduleTemplate.Of("windowSills", "Window sills", "windowSills", TemplateFields));
    }
}
