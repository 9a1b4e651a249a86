using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>
/// Converts a drafted closed outline into a steel member. The outline's width picks the section,
/// and its ends give the member's end cuts and copes.
/// </summary>
public static class SketchMembers
{
    private const double WidthTolerance = 0.001; // m: how far a section's dimension may differ from the outline's width

    public static (Band Band, WorkPlane Plane, string Error) Read(IModelView m, IServices services, string id)
    {
        Entity shape = m.Get(id);
        if (shape is null || shape.Class != "IfcAnnotation" || shape.PredefinedType != "DRAFT")
            return (null!, null!, "Not a drafted shape.");
        JsonObject src = shape.Attrs["shape"] as JsonObject;
        if (src?["type"]?.GetValue<string>() != "polyline" || src["closed"] is not JsonValue cv || !cv.TryGetValue(out bool closed) || !closed)
            return (null!, null!, "Not a closed outline: draw the member's outline as a closed polyline or a rectangle.");
        var pts = Args.StoredPoints(src["pts"]);
        Entity view = Views.Find(m, shape.Str("viewId") ?? "");
        if (view is null)
            return (null!, null!, "The outline's view is gone.");
        // The middle of the outline's width along the view's horizontal.
        double along = pts.Count > 0 ? (pts.Min(p => p.X) + pts.Max(p => p.X)) / 2 : 0;
        WorkPlane plane = Views.PlaneOf(m, services, view, along); // the plane the outline was drawn on
        if (plane is null)
            return (null!, null!, "The outline's view lies on no plane (an elevation without one yet, a 3D view).");
        var (band, error) = SketchBands.Read(pts);
        return (band, plane, error);
    }

    /// <summary>Convert Outline to I-profile → (member id, null) or (null, Error).</summary>
    public static (string Id, string Error) Convert(ICommandContext ctx, string id, string typeId)
    {
        var (band, plane, error) = Read(ctx.Model, ctx.Services, id);
        if (band is null || plane is null)
            return (null, error);
        // A normal within about 8° of vertical counts as a plan.
        bool flat = Math.Abs(plane.Normal.Z) > 0.99; // a cut: the outline was seen from above
        if (flat && (band.Start.Copes.Count > 0 || band.End.Copes.Count > 0))
            return (null, "A notch drawn on a plan is not a cope (a cope is seen from the side): draw the outline on a section or an elevation, or without the notch.");
        Entity view = Views.Find(ctx.Model, ctx.Model.Get(id).Str("viewId"));
        // The member's run, in project space. On a plan the member sits on top of the view's storey
        // (or the first storey); elsewhere it belongs to the last storey at or below its lower end.
        Vec3 ToWorldPoint(Vec2 p) => plane.Origin + plane.Right * p.X + plane.Up * p.Y;
        Vec3 ToWorldDirection(Vec2 d) => plane.Right * d.X + plane.Up * d.Y;
        Vec3 p0 = ToWorldPoint(band.Start.At), p1 = ToWorldPoint(band.End.At);
        Entity storey;
        string insertion;
        if (flat)
        {
            Entity pickedStorey = ctx.Model.Get(view.Str("storeyId") ?? "");
            storey = pickedStorey is not null && pickedStorey.Class == "IfcBuildingStorey" ? pickedStorey : Spatial.Storeys(ctx.Model).First();
            // A storey with no stored height is taken as 3 m tall.
            double top = storey.Num("elevation") + storey.Num("height", 3);
            p0 = p0 with { Z = top };
            p1 = p1 with { Z = top }; // on the storey's top
            insertion = "top";
        }
        else
        {
            double low = Math.Min(p0.Z, p1.Z);
            // The 1e-6 m slack lets an end lying exactly on a storey's elevation belong to that
            // storey despite rounding.
            storey = Spatial.Storeys(ctx.Model).LastOrDefault(x => x.Num("elevation") <= low + 1e-6)
                     ?? Spatial.Storeys(ctx.Model).First();
            insertion = "center";
        }
        // The asked-for type if its section fits the outline's width; else a model type that fits;
        // else the lightest fitting catalogue section, added as a type; else the asked-for or default type.
        double SectionDimension(Section x) => flat ? x.Width : x.Depth;
        bool FitsBand(Section x) => x is not null && Math.Abs(SectionDimension(x) - band.Width) <= WidthTolerance;
        bool FitsSection(Entity x) => FitsBand(Section.From(x.Attrs["section"]));
        Entity chosen = null;
        if (typeId is not null)
        {
            chosen = ctx.Model.Get(typeId);
            if (chosen is null || chosen.Class != "ZensarenSteelMemberType")
                throw new CommandException("There is no such member type.");
        }
        // The fallbacks run in order: the first model type that fits, then the catalogue section
        // with the least area that fits, created as a new type, then the asked-for type even
        // though it misfits, then the default type. Only the third step adds to the model.
        if (chosen is null || !FitsBand(Section.From(chosen.Attrs["section"])))
            chosen = ctx.Model.OfClass("ZensarenSteelMemberType").FirstOrDefault(FitsSection)
                     ?? (Section.Catalogue.Values.Where(FitsBand).OrderBy(x => x.Area).FirstOrDefault() is { } found
                         ? SteelModule.CreateType(ctx, null, found, null)
                         : null) // a standard profile but no profile in the model: a cataloged one is added
                     ?? chosen ?? SteelModule.TypeFor(ctx, null);
        Entity type = chosen;
        var axis = new MemberAxis(p0, p1, Section.From(type.Attrs["section"]) ?? Section.Catalogue["IPE 200"], 0, "center", false);
        var (u, w) = axis.Frame;
        Vec3 a = ToWorldDirection(band.Across).Normalized();
        double angle = 0;
        bool plusIsUp = true;
        if (!flat)
        {
            // Turn the across direction to the frame's up side and take the rotation from it.
            if (Vec3.Dot(a, w) < 0)
            {
                a = -a;
                plusIsUp = false;
            }
            // The rotation is the angle of the across direction from the frame's up axis toward
            // minus its side axis, in degrees: across equal to w gives 0, across equal to -u gives
            // 90.
            angle = Math.Atan2(-Vec3.Dot(a, u), Vec3.Dot(a, w)) * 180 / Math.PI;
            if (Math.Abs(angle) < 1e-9)
                angle = 0; // no rounding noise
        }

        MemberAxis placed = axis with { Rotation = angle, Insertion = insertion };
        // The end cuts are measured against the rotated frame, so the rotation and insertion must
        // be applied before BuildEnd runs.
        var (FrameSide, FrameUp) = placed.Frame;
        Vec3 Longitudinal = placed.U;

        // An end's cut, measured from its outward normal against the placed member's frame,
        // and the notch drawn at it.
        SteelEnd BuildEnd(BandEnd be, bool atEnd)
        {
            Vec3 n = ToWorldDirection(be.Normal).Normalized();
            // Each end's normal points outward, so the start end is measured against the reversed
            // axis. A normal straight along forward gives turn 0 and tilt 0, which is a square
            // cut.
            Vec3 forward = atEnd ? Longitudinal : -Longitudinal;
            // Clamping keeps Asin defined when rounding pushes the dot product just past ±1.
            double tilt = Math.Asin(Math.Clamp(Vec3.Dot(n, FrameUp), -1, 1)) * 180 / Math.PI;
            double turn = Math.Atan2(Vec3.Dot(n, FrameSide), Vec3.Dot(n, forward)) * 180 / Math.PI;
            turn = Clean(turn);
            tilt = Clean(tilt);
            // A cope on the member's upper side is preferred; the two flags report which sides had
            // a notch drawn, but only one cope's length and depth are kept.
            SketchCope same = be.Copes.FirstOrDefault(c => c.Plus == plusIsUp);
            SketchCope other = be.Copes.FirstOrDefault(c => c.Plus != plusIsUp);
            SketchCope cope = same ?? other;
            return new SteelEnd(
                0,
                turn == 0 && tilt == 0 ? "square" : "plane",
                turn, tilt,
                null,
                cope?.Length ?? 0, cope?.Depth ?? 0,
                same is not null, other is not null);
        }

        double elevation = storey.Num("elevation");
        // Points are stored relative to the storey, so its elevation is subtracted from Z.
        string added = SteelModule.Add(ctx, storey, type,
            p0 with { Z = p0.Z - elevation },
            p1 with { Z = p1.Z - elevation },
            angle, insertion, null,
            BuildEnd(band.Start, false), BuildEnd(band.End, true));
        return (added, null);
    }

    /// <summary>
    /// Snaps values below 1e-6 to 0 and rounds the rest to 6 places, e.g. 44.99999999 becomes 45,
    /// so a square end is recognised exactly.
    /// </summary>
    private static double Clean(double deg) => Math.Abs(deg) < 1e-6 ? 0 : Math.Round(deg, 6);
}
