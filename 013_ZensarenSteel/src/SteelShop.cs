/*
 * Connects steel members and plates to the host's frame, placement, drawing, feature and mark
 * services, and adds commands that drill and clear member holes. A member qualifies only if its
 * class is one of three, MemberAxes finds an axis for it, and IsSteel accepts it. A plate
 * qualifies by its class or by an exportAs of IfcPlate. Holes live in the "holes" attribute as
 * points in model axes: addHoles appends to it, clearHoles removes it, and FeaturesOf turns each
 * round hole into a feature in the element frame.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Steel.Sdnf;
using Zensaren.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Steel;

/// <summary>A steel member's frame: its origin, its axis along and its up direction.</summary>
sealed class SteelFrames : IElementFrames
{
    /// <summary>
    /// Returns null for anything that is not a qualifying steel member. Otherwise it returns the
    /// origin from MemberHoles, the unit direction along the axis, and the axis frame's second
    /// vector as up.
    /// </summary>
    public (Vec3, Vec3, Vec3)? AxesOf(IModelView m, Entity e)
    {
        // The conditions short-circuit, so IsSteel is only asked about entities that already have
        // an axis.
        if (e.Class is not ("ZensarenSteelMember" or "IfcBeam" or "IfcColumn")
                || MemberAxes.Of(m, e) is not { } axis || !MemberAxes.IsSteel(m, e)) return null;
        return (MemberHoles.Origin(m, e, axis), axis.U, axis.Frame.Item2);
    }
}

/// <summary>Moving or copying a steel member keeps its roll about its own axis.</summary>
sealed class MemberPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class == "ZensarenSteelMember";

    /// <summary>
    /// Whatever rotation placement left on the placed entity is replaced by the old entity's value,
    /// or removed when the old entity had none.
    /// </summary>
    static void KeepRoll(ICommandContext ctx, string id, Entity before)
    {
        // If the placed id is not in the model, nothing changes.
        if (ctx.Model.Get(id) is not { } placed) return;
        var attrs = placed.CloneAttrs();
        // DeepClone is required because a JsonNode can belong to only one parent, and the old
        // entity still holds this one.
        if (before.Attrs["rotation"] is { } rotation) attrs["rotation"] = rotation.DeepClone();
        else attrs.Remove("rotation");
        ctx.Replace(placed.With(attrs: attrs));
    }

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        Placement.Own(ctx, e, t, moving);
        // This must run after Own so the restored roll is not overwritten by placement.
        KeepRoll(ctx, e.Id, e);
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // The copy has a new id but takes its roll from the original entity.
        string id = Placement.DeepCopy(ctx, e, t);
        KeepRoll(ctx, id, e);
        return id;
    }
}

/// <summary>
/// Steel fabrication: the members' holes, end cuts and notches, and the sheets and marks
/// of the steel members and plates.
/// </summary>
public static class SteelShop
{
    /// <summary>A steel member's sheet: front and top views, titled by kind and mark.</summary>
    public static readonly DrawingRule MemberRule = new("steel.member", "Steel member",
        ["front", "top"], [], true, "features", "paper", null, "{kind} {mark}", true);

    /// <summary>A plate's sheet: top and front views, titled by kind and mark.</summary>
    public static readonly DrawingRule PlateRule = new("steel.plate", "Steel plate",
        ["top", "front"], [], false, "features", "paper", null, "{kind} {mark}", false);

    /// <summary>
    /// The member test runs first, so a steel member whose exportAs is IfcPlate still gets the
    /// member sheet.
    /// </summary>
    sealed class SteelRules : IDrawingRules
    {
        public IEnumerable<DrawingRule> Rules() => [MemberRule, PlateRule];

        public DrawingRule? RuleFor(IModelView m, Entity e)
        {
            if ((e.Class is "ZensarenSteelMember" or "IfcBeam" or "IfcColumn")
                    && MemberAxes.Of(m, e) != null && MemberAxes.IsSteel(m, e)) return MemberRule;
            // A plate is its own piece, drawn apart from the members.
            if (e.Class == "IfcPlate" || e.Str("exportAs") == "IfcPlate") return PlateRule;
            return null;
        }
    }

    public static void Register(IModuleRegistry r)
    {
        r.Service<IElementFeatures>(new MemberFeatures());

        r.Service<IDrawingRules>(new SteelRules());

        r.Service<IMarkKinds>(new SteelMarks());

        // Lengths are in metres. Defaults are one hole, pitch 0.08, diameter 0.022, across 0 and
        // the web. For example, station 0.1, count 3 and pitch 0.08 put the last hole at 0.26,
        // which must not exceed the axis length.
        r.Command("addHoles", "Holes", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a["id"] ?? "") ?? throw new CommandException("Pick the member to drill.");
            if (e.Class is not ("ZensarenSteelMember" or "IfcBeam" or "IfcColumn")
                    || MemberAxes.Of(ctx.Model, e) is not { } axis || !MemberAxes.IsSteel(ctx.Model, e))
                throw new CommandException($"\u201E{e.Name}\u201D is not a steel member.");
            double station = Json.Number(a["station"]) ?? throw new CommandException(
                "Where along the member does the run start (station)?");
            // The cast truncates, so a count of 2.7 becomes 2.
            int count = (int)(Json.Number(a["count"]) ?? 1);
            double pitch = Json.Number(a["pitch"]) ?? 0.08, diameter = Json.Number(a["diameter"]) ?? 0.022;
            double across = Json.Number(a["across"]) ?? 0;
            string face = (string?)a["face"] ?? "web";
            if (count < 1 || count > 200) throw new CommandException("A run has 1 to 200 holes.");
            if (diameter is < 0.002 or > 0.2) throw new CommandException("A hole is 2 to 200 mm across.");
            // The pitch rule applies only when there is more than one hole, so a single hole may
            // use any pitch.
            if (count > 1 && pitch < diameter) throw new CommandException("The pitch is at least a hole's diameter.");
            double last = station + (count - 1) * pitch;
            // A tolerance of 1e-9 lets a run end exactly at either end despite rounding.
            if (station < -1e-9 || last > axis.Length + 1e-9)
                throw new CommandException($"The holes are within the member's {axis.Length * 1000:0} mm.");
            // Each hole runs between two points at the same station z. On the web they are the two
            // faces of the web thickness, at height "across". On a flange they run from the outer
            // face through the flange thickness. Web and flange thickness are treated as at least
            // 1 mm.
            var s = axis.Section;

            // "across" is the height for a web run and the offset across the width for a flange run.
            (Vec3 Top, Vec3 Bottom) At(double z) => face switch
            {
                "web" => (new Vec3(-Math.Max(s.Web, 0.001) / 2, across, z), new Vec3(Math.Max(s.Web, 0.001) / 2, across, z)),
                "top" => (new Vec3(across, s.Depth / 2, z), new Vec3(across, s.Depth / 2 - Math.Max(s.Flange, 0.001), z)),
                "bottom" => (new Vec3(across, -s.Depth / 2 + Math.Max(s.Flange, 0.001), z), new Vec3(across, -s.Depth / 2, z)),
                _ => throw new CommandException("Holes go through the web, the top flange or the bottom flange.")
            };
            // Existing holes are kept and the new run is appended after them.
            var holes = MemberHoles.Of(e).ToList();
            // An unknown face throws on the first call to At, before anything is written, because
            // count is at least one.
            for (int i = 0; i < count; i++)
            {
                var (top, bottom) = At(station + i * pitch);
                // New holes carry no number, so FeaturesOf names them by their position in the
                // list.
                holes.Add(new MemberHole(null, diameter / 2, [top], [bottom]));
            }
            var attrs = e.CloneAttrs();
            attrs["holes"] = MemberHoles.Write(holes);
            ctx.Replace(e.With(attrs: attrs));
            // The result is the total hole count, old holes included.
            return new JsonObject { ["holes"] = holes.Count };
        });

        r.Command("clearHoles", "Remove holes", (ctx, a) =>
        {
            // Ids that are not found, or whose entity has no holes, are skipped without error.
            foreach (string id in Args.Ids(a))
                if (ctx.Model.Get(id) is { } e && MemberHoles.Has(e))
                {
                    var attrs = e.CloneAttrs();
                    attrs.Remove("holes");
                    ctx.Replace(e.With(attrs: attrs));
                }
            return null;
        });
    }

    sealed class MemberFeatures : IElementFeatures
    {
        /// <summary>Model axes are x across, y vertical, z along the member; the element frame is x along, y across, z up.</summary>
        internal static Vec3 ToMemberFrame(Vec3 p) => new(p.Z, p.X, p.Y);

        /// <summary>
        /// Returns null for anything that is not a qualifying steel member. Otherwise it lists
        /// holes first, then each end's cut and notches, start before end.
        /// </summary>
        public IReadOnlyList<ElementFeature>? FeaturesOf(IModelView m, Entity e, ElementFrame f)
        {
            if (e.Class is not ("ZensarenSteelMember" or "IfcBeam" or "IfcColumn")
                    || MemberAxes.Of(m, e) == null || !MemberAxes.IsSteel(m, e)) return null;

            var features = new List<ElementFeature>();

            // Holes read from SDNF keep their number in the id; the others go by their place in the list.
            var holes = MemberHoles.Of(e);
            // Only round holes become features, and each uses only the first point of Top and of
            // Bottom.
            for (int i = 0; i < holes.Count; i++)
                if (holes[i].Round)
                {
                    // For example, a model point (0.005, 0.1, 0.3) becomes (0.3, 0.005, 0.1) in
                    // the element frame.
                    var (top, bottom) = (ToMemberFrame(holes[i].Top[0]), ToMemberFrame(holes[i].Bottom[0]));
                    var axis = bottom - top;
                    // A hole whose two points coincide has no direction and is left out.
                    if (axis.Length >= 1e-9)
                        features.Add(new ElementFeature(
                            holes[i].Number is { } n ? $"hole:sdnf:{n}" : $"hole:{i}", "hole",
                            (top + bottom) * 0.5, axis.Normalized(), holes[i].Radius * 2));
                }

            // The ends: a skewed cut on the end plane, then the notches.
            var (start, end) = SteelEnd.Of(e);
            foreach (var (leg, cut) in new[] { ("start", start), ("end", end) })
            {
                // The start end sits at the frame's minimum x, the end at its maximum x.
                double x = leg == "start" ? f.Min.X : f.Max.X;
                // A square plane cut adds no feature; only an angled one does.
                if (cut.Cut == "plane" && (cut.PlanAngle != 0 || cut.ElevAngle != 0))
                    features.Add(new ElementFeature($"cut:{leg}", "cut", new Vec3(x, 0, 0),
                        new Vec3(leg == "start" ? -1 : 1, 0, 0), 0, End: leg, PlanAngle: cut.PlanAngle, ElevAngle: cut.ElevAngle));
                if (!cut.Coped) continue;
                // A notch runs inward from its own end.
                double face = leg == "start" ? x : x - cut.CopeLength;
                // The top notch spans the full width and reaches from CopeDepth below the top down
                // to nothing above it.
                if (cut.CopeTop) features.Add(new ElementFeature(
                    $"notch:{leg}:top", "notch", new Vec3(face, f.Min.Y, f.Max.Z - cut.CopeDepth),
                    Vec3.UnitZ, 0, new Vec3(cut.CopeLength, f.Width, cut.CopeDepth), End: leg));
                if (cut.CopeBottom) features.Add(new ElementFeature(
                    $"notch:{leg}:bottom", "notch", new Vec3(face, f.Min.Y, f.Min.Z),
                    -Vec3.UnitZ, 0, new Vec3(cut.CopeLength, f.Width, cut.CopeDepth), End: leg));
            }
            return features;
        }
    }

    /// <summary>
    /// A steel member's prefix comes from the schedule according to its hall, and a plate's prefix
    /// is always "PL".
    /// </summary>
    sealed class SteelMarks : IMarkKinds
    {
        public string? PrefixOf(IModelView m, Entity e)
        {
            if (e.Class is "ZensarenSteelMember" or "IfcBeam" or "IfcColumn"
                    && MemberAxes.Of(m, e) != null && MemberAxes.IsSteel(m, e))
                return SteelMembersSchedule.Prefix(m, e, Halls.HallOfMember(m, e.Id));
            if (e.Class == "IfcPlate" || e.Str("exportAs") == "IfcPlate") return "PL";
            return null;
        }

        /// <summary>
        /// Existing marks are read from the schedule with register set to false and returned as
        /// seeds.
        /// </summary>
        public IReadOnlyDictionary<string, string> Seeds(IQueryContext q) =>
            SteelMembersSchedule.Marked(q.Model, q.Geometry, register: false).MarkOf;
    }
}
