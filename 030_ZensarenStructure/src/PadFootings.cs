using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>One horizontal step of a stepped pad footing: its plan and its thickness. Its
/// concrete is the footing type's.</summary>
public sealed record PadStep(double Length, double Width, double Height);

/// <summary>
/// A pad footing: stepped, horizontal concrete pads under one column, described by its type.
///
/// Its level is the pad's own <c>top</c> when one is set. Otherwise, when the pad follows its
/// column (<c>followColumn</c>; on by default for pads that were not imported), it sits under
/// the base of the column whose footprint holds its centre. Failing both, it stands at its
/// type's <c>bottom</c> below its own elevation.
/// </summary>
public static class PadFootings
{
    /// <summary>The pad's own level, when it has one.</summary>
    public const string TopKey = "top";

    /// <summary>Whether the pad takes its level from the column standing on it.</summary>
    public const string FollowKey = "followColumn";

    /// <summary>How far a column's centre may stand from a footing's point and still be the
    /// column standing on it.</summary>
    public const double Reach = 3.0;

    /// <summary>One millimetre: the tolerance for a point on a footprint's edge and for
    /// comparing elevations.</summary>
    public const double Edge = 0.001;

    /// <summary>Bases closer than this are one base: the strict-smaller test would
    /// otherwise split levels that differ only in floating point. Real heights differ by
    /// millimetres, never by this.</summary>
    private const double SameBase = 1e-6;

    /// <summary>The steps of a pad type, in the order stored; the default steps when the
    /// type has none.</summary>
    public static IReadOnlyList<PadStep> Steps(Entity type)
        => type.Attrs["steps"] is JsonArray steps
            ? steps.OfType<JsonObject>().Select(s => new PadStep(Json.Number(s["length"]) ?? 0,
                Json.Number(s["width"]) ?? 0, Json.Number(s["height"]) ?? 0)).ToList()
            : DefaultSteps;

    /// <summary>The stepped foundation a default pad starts from: 1.80 × 1.80 × 0.50 under
    /// a 1.00 × 1.00 × 0.40 upper step.</summary>
    public static readonly IReadOnlyList<PadStep> DefaultSteps =
        [new PadStep(1.80, 1.80, 0.50), new PadStep(1.00, 1.00, 0.40)];

    /// <summary>True for a footing type this module builds as a pad: its kind is <c>pad</c>.</summary>
    public static bool IsPad(Entity type) => type.Str("kind") == "pad";

    /// <summary>A pad footing's type: its steps in the order given, widest first, with
    /// <paramref name="bottom"/> the level of the lowest step's underside (default 1.80
    /// below), of <paramref name="concrete"/>, ensured as a material.</summary>
    public static Entity CreateType(IEdit edit, string? name,
        IReadOnlyList<PadStep> steps, double bottom = -1.8, string concrete = "Reinforced concrete")
    {
        // An empty stack would give a pad of zero height with no solids, so it is refused here.
        if (steps.Count == 0) throw new CommandException("A pad footing needs at least one step.");
        // A zero or negative size on any step fails the whole type, so no step is dropped
        // silently.
        if (steps.Any(s => s.Length <= 0 || s.Width <= 0 || s.Height <= 0))
            throw new CommandException("Every step needs a length, a width and a height.");
        var type = new Entity(edit.NewId(), "IfcFootingType",
            string.IsNullOrWhiteSpace(name)
                ? $"PF {steps[0].Length * 100:0}×{steps[0].Width * 100:0}" : name.Trim(),
            new JsonObject
            {
                ["kind"] = "pad",
                ["steps"] = new JsonArray(steps.Select(s => (JsonNode)new JsonObject
                {
                    // Sizes are stored in metres, in the order given, so the lowest step must come
                    // first.
                    ["length"] = s.Length, ["width"] = s.Width, ["height"] = s.Height,
                }).ToArray()),
                ["bottom"] = bottom,
                ["concrete"] = Materials.Ensure(edit, concrete).Id,
            }, "PAD_FOOTING");
        // The type goes into the edit before it is returned, so callers can place pads on it at
        // once.
        edit.Add(type);
        return type;
    }

    /// <summary>The pad a column gets when none is asked for: the stepped foundation.</summary>
    public static Entity DefaultType(IEdit edit) => CreateType(edit, null, DefaultSteps);

    /// <summary>
    /// Each step's base is the bottom plus the heights below it: for the default steps at -1.80,
    /// the bases are -1.80 and -1.30.
    /// </summary>
    private static IEnumerable<(PadStep Step, double Base)> Stack(Entity type, double bottom)
    {
        var z = bottom;
        foreach (var step in Steps(type)) { yield return (step, z); z += step.Height; }
    }

    /// <summary>The height of a pad's whole stack: the sum of its steps.</summary>
    public static double Height(Entity type) => Steps(type).Sum(s => s.Height);

    /// <summary>Whether a pad follows its column: the flag when one stands; otherwise on,
    /// unless the pad was imported.</summary>
    public static bool Follows(Entity pad) => pad.Attrs[FollowKey] is JsonValue flag && flag.TryGetValue<bool>(out var on) ? on : pad.Attrs["imported"] is null;

    /// <summary>
    /// The underside of the column's footprint: its level plus its <c>baseOffset</c>.
    /// </summary>
    public static double ColumnBase(IModelView m, Entity column)
        => Place.Elevation(m, column) + column.Num("baseOffset", 0);

    /// <summary>The outline of the column's footprint in plan — its type's section (a 0.30
    /// square when it has none) placed where the column stands now.</summary>
    public static Vec2[] ColumnFootprint(IModelView m, Entity column)
        => Place.Placed((Section.From(Place.TypeOf(m, column.Id)?.Attrs["section"]) ?? Section.Rectangle(0.3, 0.3)).Outline(),
            Place.Point(column, "at"), column.Num("rotation", 0));

    /// <summary>
    /// The column standing on a footing at <paramref name="p"/>: among the columns within
    /// <see cref="Reach"/> whose footprint holds the point (inside, or on its edge within
    /// the millimetre), the one with the lowest base. Equal bases go to the nearest column,
    /// then to the smallest id.
    /// </summary>
    public static Entity? ColumnAt(IModelView m, Vec2 p)
    {
        Entity? best = null;
        // Both start at infinity, so the first column that holds the point always wins the first
        // strictly-lower test.
        double bestBase = double.PositiveInfinity, bestDist = double.PositiveInfinity;
        foreach (var col in m.OfClass("IfcColumn"))
        {
            var dist = (Place.Point(col, "at") - p).Length;
            // The distance check comes first so that far columns never have their footprint built.
            if (dist > Reach || !Holds(ColumnFootprint(m, col), p)) continue;
            var colBase = ColumnBase(m, col);
            // SameBase absorbs rounding noise, so two columns at the same level fall through to
            // the distance and id tie-breaks.
            bool strictlyLower = colBase < bestBase - SameBase,
                 sameBase = Math.Abs(colBase - bestBase) <= SameBase;
            if (strictlyLower || (sameBase && (dist < bestDist - 1e-9
                || (Math.Abs(dist - bestDist) <= 1e-9 && string.CompareOrdinal(col.Id, best!.Id) < 0))))
            { best = col; bestBase = colBase; bestDist = dist; }
        }
        return best;
    }

    /// <summary>True when the outline holds the point: inside, or on its edge.</summary>
    private static bool Holds(IReadOnlyList<Vec2> outline, Vec2 p)
    {
        // A point exactly on the edge may fail the inside test, so the edges are checked next
        // within Edge.
        if (Polygon2.Inside([[.. outline]], p)) return true;
        for (var i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var ab = outline[(i + 1) % outline.Count] - a;
            var doubleArea = Vec2.Dot(ab, ab);
            // t is the projection onto the edge, clamped to its ends; a zero-length edge is
            // measured from its start point.
            var t = doubleArea < 1e-18 ? 0.0 : Math.Clamp(Vec2.Dot(p - a, ab) / doubleArea, 0, 1);
            if ((a + ab * t - p).Length <= Edge) return true;
        }
        return false;
    }

    /// <summary>
    /// The level a pad rests on and the rule it got it by: <c>own</c> (the pad's own
    /// <c>top</c>), <c>column</c> (the base of the column standing on it, when it follows
    /// one), or <c>storey</c> (its type's <c>bottom</c> below its own elevation). Null for
    /// anything but a pad.
    /// </summary>
    public static PadLevel Level(Entity pad, IModelView m)
    {
        var type = Place.TypeOf(m, pad.Id);
        // Callers that only pass pads can read the result directly; any other element gets null.
        if (type is null || !IsPad(type)) return null!;
        var height = Height(type);
        // An own top wins over everything else, even when the pad follows a column.
        if (pad.NumOrNull(TopKey) is { } top) return new PadLevel(top, top - height, "own", null);
        if (Follows(pad) && ColumnAt(m, Place.Point(pad, "at")) is { } column)
        {
            // Under a column, the pad's top meets the column's base: a base at 0.00 with the
            // default 0.90 stack puts the bottom at -0.90.
            var baseZ = ColumnBase(m, column);
            return new PadLevel(baseZ, baseZ - height, "column", column);
        }
        // With no bottom on the type, the default -1.80 matches the one CreateType stores.
        var bottom = Place.Elevation(m, pad) + type.Num("bottom", -1.80);
        return new PadLevel(bottom + height, bottom, "storey", null);
    }

    /// <summary>
    /// The last of the model's storeys whose elevation is at or below
    /// <paramref name="bottom"/> (within the millimetre); the first storey when none is.
    /// </summary>
    public static Entity? InfrastructureStorey(IModelView m, double bottom)
    {
        var storeys = Spatial.Storeys(m).ToList();
        // The storeys are taken in the order Spatial gives, and the last one within the millimetre
        // wins.
        return storeys.LastOrDefault(s => s.Num("elevation", 0) <= bottom + Edge)
            ?? storeys.FirstOrDefault();
    }

    /// <summary>
    /// A pad's placed envelope: one box as long and as wide as its widest step and as tall
    /// as its whole stack, from its bottom up.
    /// </summary>
    public static Solid? Envelope(Entity pad, IModelView m)
    {
        var type = Place.TypeOf(m, pad.Id);
        if (type is null || !IsPad(type)) return null;
        var steps = Steps(type);
        // The bottom comes from Level, so the envelope follows the same own, column or storey rule
        // as the geometry.
        var bottom = Level(pad, m).Bottom;
        // The length and the width are maximised separately, so the box covers every step even
        // when no single step is widest in both.
        var widest = steps.Max(s => s.Length);
        var footprint = Place.Placed(Section.Rectangle(widest, steps.Max(s => s.Width)).Outline(),
            Place.Point(pad, "at"), pad.Num("rotation", 0));
        return Prism.ExtrudeFootprint(footprint, bottom, steps.Sum(s => s.Height), "pad");
    }

    /// <summary>
    /// A pad footing's geometry: one solid per step, stacked from the pad's bottom, in its
    /// type's concrete, each step's outline in the plan; then the cut priorities and layer
    /// extents applied.
    /// </summary>
    public static ElementGeometry Geometry(Entity pad, IModelView m, IServices services)
    {
        var type = Place.TypeOf(m, pad.Id);
        if (type is null || !IsPad(type)) return new ElementGeometry([], null, null, ["A pad footing needs its type."]);
        var concrete = type.Str("concrete");
        var at = Place.Point(pad, "at");
        var parts = new List<GeometryPart>();
        var items = new List<PlanItem>();
        var i = 0;
        // Steps are stacked from the level's bottom, so the stack's top lands at the level's top.
        foreach (var (step, z) in Stack(type, Level(pad, m).Bottom))
        {
            var outline = Place.Placed(Section.Rectangle(step.Length, step.Width).Outline(),
                at, pad.Num("rotation", 0));
            var solid = Prism.ExtrudeFootprint(outline, z, step.Height, "step");
            // A step whose extrusion fails gives no solid but still adds its plan outline; its
            // index keeps its "step:i" tag in order.
            if (solid is not null) parts.Add(new GeometryPart($"Step {i + 1}", Materials.ColorOf(m, concrete), solid, concrete, $"step:{i}"));
            items.Add(new PlanItem("outline", true, outline));
            i++;
        }
        // Cut priorities first, then the layer extents.
        var warnings = new List<string>();
        // Cut priorities run before the layer extents, so the extents see the parts that are
        // already cut.
        parts = CutPriorities.Apply(pad, m, services, parts, warnings);
        parts = LayerExtentCuts.Apply(pad, m, services, parts, warnings);
        var basePoint = new List<Vec2> { at };
        return new ElementGeometry(parts, items, basePoint, warnings is [] ? null : warnings);
    }

    /// <summary>Height, outer surface and net volume. Outer surface is each step's sides
    /// plus its top area less the next step's plan area.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity pad, ElementGeometry g, IModelView m)
    {
        // This yields nothing rather than throwing when the geometry is missing or the element is
        // not a pad.
        if (g is null || Place.TypeOf(m, pad.Id) is not { } type || !IsPad(type)) yield break;
        var steps = Steps(type);
        var surface = 0.0;
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            // The bottom face is not counted. For the default steps: 3.60 + 2.24 for the lower
            // step and 1.60 + 1.00 for the upper, 8.44 in all.
            surface += 2 * (step.Length + step.Width) * step.Height;
            surface += step.Length * step.Width
                - (i + 1 < steps.Count ? steps[i + 1].Length * steps[i + 1].Width : 0);
        }
        yield return new QuantitySet("Qto_FootingBaseQuantities",
        [
            new Quantity("Height", steps.Sum(s => s.Height), "LENGTH"),
            new Quantity("OuterSurfaceArea", surface, "AREA", "Outer surface"),
            new Quantity("NetVolume", g.Parts.Sum(p => Measure.Volume(p.Solid)), "VOLUME", "Net volume"),
        ]);
    }

    /// <summary>A pad's level: its top, its bottom, the rule it was found by and, for
    /// <c>column</c>, the column standing on it.</summary>
    public sealed record PadLevel(double Top, double Bottom, string Rule, Entity? Column);
}
