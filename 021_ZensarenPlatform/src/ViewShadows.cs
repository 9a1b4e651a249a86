using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The sun, thrown through the modelled volumes onto the surface a view cuts them by. A view's shadows
/// are one of three things — off; the sun the project is lit by, which moves with the project's
/// location on the Earth and the model's compass; or a sun fixed on the view.
/// </summary>
public static class ViewShadows
{
    public const string Attr = "shadows";
    /// <summary>
    /// Modes reads None, Project and View before they are declared, which is fine because they are
    /// consts fixed at compile time, not fields set in order.
    /// </summary>
    public static readonly string[] Modes = { None, Project, View };

    public const string None = "none", Project = "project", View = "view";

    /// The layer the shadow is drawn on.
    public const string Layer = "SHADOWS";

    public const string DefaultColor = "#cfcac0";

    /// A view's mode; none unless it says otherwise.
    public static string ModeOf(Entity view)
    {
        string mode = view.Str(Attr);
        // A missing or unknown stored mode reads as none.
        return mode == null || !Modes.Contains(mode) ? None : mode;
    }

    /// A view that has a scene to throw the sun onto — an elevation, a section, or a site plan.
    public static bool Allowed(Entity view)
    {
        string kind = view.Str("kind");
        return kind is "elevation" or "section" || SitePlans.Of(view) != null;
    }

    /// The direction that leaves the sun a view's shadows are drawn by — the project's own, at the
    /// view's day and hour, and none while it is below the horizon; or a convention sun fixed on the
    /// view's frame. Nothing when the view has no shadows.
    public static Vec3? SunOf(IModelView m, Entity view, ViewFrame frame)
    {
        string mode = ModeOf(view);
        if (mode == None || !Allowed(view)) return null;
        if (mode == Project)
        {
            // A missing or unreadable date falls back to 21 March of the current UTC year. A
            // missing hour falls back to 14.
            DateOnly day = DateOnly.TryParseExact(view.Str("shadowDate") ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateOnly parsed) ? parsed : new DateOnly(DateTime.UtcNow.Year, 3, 21);
            double hour = view.NumOrNull("shadowHour") ?? 14;
            (double longitude, double latitude, _) = Sun.Place(m);
            SunPosition pose = Sun.At(Sun.Utc(day, hour, Sun.ZoneOf(longitude), Sun.InEurope(longitude, latitude)),
                latitude, longitude);
            // While the sun is down there is nothing to draw, so the view gets no pen.
            if (!pose.Up) return null;     // below the horizon casts nothing to draw
            return Sun.Direction(m, pose);
        }

        // Not the project's sun but one fixed on the view.
        Vec3 along = frame.Dir, up = frame.Up, aside = frame.Right;
        // A frame looking almost straight up or down is treated as a plan. Its up axis, not its
        // viewing direction, then gives the horizontal "toward".
        bool top = Math.Abs(along.Z) > 0.9;
        double azimuth = (view.NumOrNull("shadowAzimuth") ?? (top ? 135 : 45)) * Math.PI / 180;
        // Stored altitudes are clamped again here, because attributes may not have come through
        // the command's check. The sun never reaches the horizon or the zenith.
        double altitude = Math.Clamp(view.NumOrNull("shadowAltitude") ?? ConventionAltitude, 1, 89) * Math.PI / 180;
        Vec3 toward = (top ? new Vec3(up.X, up.Y, 0) : new Vec3(along.X, along.Y, 0)).Normalized();
        Vec3 toSide = new Vec3(aside.X, aside.Y, 0).Normalized();
        // If an axis has no horizontal part, there is no bearing to measure the azimuth from, so
        // no fixed sun is drawn.
        if (toward == Vec3.Zero || toSide == Vec3.Zero) return null;
        // Azimuth 0 puts the sun behind the viewer, leaving away from it. At the convention
        // altitude, the horizontal part is cos 35.26° ≈ 0.816 and the upward part is sin 35.26° ≈
        // 0.577.
        Vec3 leaving = (toward * -Math.Cos(azimuth) + toSide * -Math.Sin(azimuth)) * Math.Cos(altitude)
             + Vec3.UnitZ * Math.Sin(altitude);
        return leaving.Normalized();
    }

    /// The pen that fills the shadows SunShadows worked out on each piece, clipped to the piece's window
    /// where it has one and shifted along by its station. Nothing where there is no shadow to put.
    public static Pen PenOf(IModelView m, Entity view, IReadOnlyList<SurfaceHatches.Piece> pieces)
    {
        Pen pen = null;
        foreach (SurfaceHatches.Piece piece in pieces)
        {
            // Each piece has its own frame, so the sun is worked out again for every piece.
            Vec3? sun = SunOf(m, view, piece.Spec.Frame);
            if (sun is not Vec3 leaving) continue;
            System.Collections.Generic.List<SunShadows.Area> areas = SunShadows.Draw(piece.Scene(), leaving, true);
            if (areas.Count == 0) continue;
            ((double, double) Min, (double, double) Max)? window = SurfaceHatches.WindowOf(piece.Spec);
            Vec2 shift = new Vec2(piece.Station, 0);
            // The pen is made only once some piece has a shadow. The colour falls back to the
            // default when the attribute cannot be read.
            pen ??= new Pen(Layer, null, 0, HexColor.Read(view.Attrs["shadowColor"], DefaultColor, false));
            foreach (SunShadows.Area area in areas)
            {
                Vec2[] loop = window is { } box ? SurfaceHatches.ClipBox(area.Outline, box.Min, box.Max) : area.Outline;
                // Clipping can leave fewer than three points, which no longer bound an area.
                if (loop.Length < 3) continue;
                pen.Loops.Add(loop.Select(p => p + shift).ToArray());
            }
        }
        // Every loop may have been clipped away, leaving a pen with nothing in it; that counts as
        // no shadow.
        return pen is { Loops.Count: > 0 } ? pen : null;
    }

    /// The scene a view's shadows are worked through — the faces of its parts, and, where the cut shows
    /// as paper, the cut below which the scene is kept. The faces are the caller's if it has already
    /// worked them; otherwise they are worked here.
    public static ViewFaces Scene(ViewSpec spec, IReadOnlyList<DrawPart> parts, ViewDrawing drawing = null,
        IReadOnlyList<ViewFaces.Face> faces = null)
    {
        bool top = spec.Kind == "plan";
        // A plan's cut is never treated as paper, so its scene is kept at every height.
        bool cutPaper = spec.Cut && !top;
        faces ??= ViewFaces.FacesOf(parts.Select((p, i) => (p.Solid, i)).ToList());
        return new ViewFaces(faces, spec.Frame, cutPaper, cutPaper ? spec.Below : double.PositiveInfinity,
            cutPaper && drawing is not null ? drawing.Cuts.Select(c => c.Loops) : null, spec.Span);
    }

    public static void Register(IModuleRegistry r)
    {
        // A view's shadows, and the sun they are lit by: the mode; the fixed sun's azimuth and altitude;
        // the day and hour the project's own sun is worked at; and the colour they are drawn in.
        r.Command("view.setShadows", "Sun shadows", (ICommandContext ctx, JsonObject a) =>
        {
            Entity view = Views.Find(ctx.Model, (string)a["id"] ?? "") ?? throw new CommandException("There is no such view.");
            if (!Allowed(view)) throw new CommandException("Shadows are drawn in elevations, sections and site plans.");
            JsonObject attrs = view.CloneAttrs();
            string mode = (string)a["mode"];
            if (mode != null)
            {
                if (!Modes.Contains(mode)) throw new CommandException($"A view's shadows are {string.Join(", ", Modes)}.");
                // Setting none removes the attribute, since a missing attribute already reads as
                // none.
                if (mode == None) attrs.Remove(Attr); else attrs[Attr] = mode;
            }
            // This folds any azimuth into [-180, 180). For example, 270 becomes (270 + 540) % 360
            // - 180 = -90, and -190 becomes 170. Adding 540 keeps the operand positive, since C# %
            // keeps the sign of the dividend.
            if (Json.Number(a["azimuth"]) is double azimuth) attrs["shadowAzimuth"] = Math.Round((azimuth % 360 + 540) % 360 - 180, 3);
            if (Json.Number(a["altitude"]) is double altitude)
                attrs["shadowAltitude"] = altitude is > 0 and < 90 ? altitude : throw new CommandException("The sun's altitude is above 0° and below 90°.");
            if ((string)a["date"] is string day)
                attrs["shadowDate"] = DateOnly.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    ? day : throw new CommandException("The day is written YYYY-MM-DD.");
            if (Json.Number(a["hour"]) is double hour)
                attrs["shadowHour"] = hour is >= 0 and < 24 ? hour : throw new CommandException("The hour is 0 to 24.");
            if ((string)a["color"] is string color) attrs["shadowColor"] = color is { Length: 7 } && color[0] == '#'
                ? color : throw new CommandException("A colour is written #rrggbb.");
            // Reset gives the fixed sun back to the convention's own.
            if (a.ContainsKey("reset"))
            {
                // Reset runs after the azimuth and altitude above, so it overrides any values
                // given in the same call.
                attrs.Remove("shadowAzimuth");
                attrs.Remove("shadowAltitude");
            }
            ctx.Replace(view.With(attrs: attrs));
            return null;
        });
    }

    /// The convention sun's altitude: the one that comes down along a cube's diagonal.
    public static readonly double ConventionAltitude = Math.Atan(1 / Math.Sqrt(2)) * 180 / Math.PI;
}
