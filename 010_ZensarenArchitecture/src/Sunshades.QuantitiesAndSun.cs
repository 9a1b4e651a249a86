using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// The quantities a sunshade reports, and one answer the modelling itself does not give:
/// how deep it has to reach at noon on midsummer's day to keep the sun off the window,
/// at the latitude and the longitude the model is geolocated to.
/// </summary>
public static partial class Sunshades
{
    /// <summary>The lengths and the areas of the shade, unplaced, one by one.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var spec = SpecOf(m, e);
        // Without a frame no set is produced at all.
        if (FrameOf(e, m, spec) is not { } f) yield break;
        // How far it reaches out from the wall.
        var height = spec.Kind.Key == "louvres" ? spec.Num("standoff", 0) + spec.Num("bladeDepth", 0)
                   : spec.Kind.Key == "jalousie" ? spec.Num("standoff", 0) + spec.Num("slatWidth", 0)
                   : spec.Kind.Key == "screen" ? spec.Num("standoff", 0) : Projection(e, spec);
        // A missing geometry counts as zero metal rather than failing.
        var metal = (g?.Parts ?? Array.Empty<GeometryPart>()).Sum(x => Measure.Volume(x.Solid));
        var quantities = new List<Quantity>
        {
            new("Length", f.Length, "LENGTH"),
            new("Width", height, "LENGTH"),
            // The skin, one side: its plan for the kinds that lie over the opening,
            // its face for the others.
            new("Area", spec.Kind.Over ? f.Length * height : f.Length * f.Height, "AREA"),
            new("NetVolume", metal, "VOLUME"),
        };
        // For upright kinds the height goes in at index 2, right after the width, so the order
        // reads Length, Width, Height, Area.
        if (!spec.Kind.Over) quantities.Insert(2, new("Height", f.Height, "LENGTH"));
        yield return new QuantitySet(QuantitySet, quantities);
    }

    /// <summary>The highest solar altitude of the day, sampled a minute at a time,
    /// together with when it falls (UTC).</summary>
    public static (SunPosition Max, DateTime When) Noon(DateOnly date, double lat, double lon)
    {
        // An estimate of the local noon, read against the longitude, and then a search
        // for the highest the sun gets around it.
        var approx = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddHours(12 - lon / 15);
        var max = Sun.At(approx, lat, lon);
        var when = approx;
        // This searches two hours either side of the estimate in one-minute steps. A true peak
        // outside that window is not found, and the edge sample is returned instead.
        for (var i = -120; i <= 120; i++)
        {
            var t = approx.AddMinutes(i);
            var s = Sun.At(t, lat, lon);
            if (s.Altitude > max.Altitude) (max, when) = (s, t);
        }
        return (max, when);
    }

    /// <summary>The direction the sun is from, in world space: east, north, up, with the
    /// north the project reads the placements against.</summary>
    public static Vec3 Towards(SunPosition s, double northAngle)
    {
        var a = northAngle * Math.PI / 180;
        // East and north turned the way the project turns them, then stood up.
        var east = new Vec2(-Math.Sin(a), Math.Cos(a));
        // Both axes are unit vectors at right angles. A northAngle of 0 gives east along +Y and
        // north along +X.
        var north = new Vec2(Math.Cos(a), Math.Sin(a));
        var az = s.Azimuth * Math.PI / 180;
        var el = s.Altitude * Math.PI / 180;
        // The azimuth is measured here from east toward north, so 90 points due north.
        var h = east * Math.Cos(az) + north * Math.Sin(az);
        return new Vec3(h.X * Math.Cos(el), h.Y * Math.Cos(el), Math.Sin(el));
    }

    /// <summary>
    /// How far a cover has to reach out from the wall to keep the sun off it, how far the
    /// light falls off to the side at its tip, and the sun's profile angle.
    /// </summary>
    /// <param name="rise">The cover's height over the work plane, at the wall.</param>
    /// <param name="tanTilt">The tangent of the cover's own slope: the pitch of a
    /// canopy, how far an <c>awning</c> drops a metre.</param>
    public static (double Depth, double Side, double Profile) DepthFor(
        Vec3 sun, Vec2 outward, Vec2 along, double rise, double tanTilt = 0)
    {
        var facing = sun.X * outward.X + sun.Y * outward.Y;   // how head-on it shines at the wall
        // A sun behind the wall or at the horizon has nothing to shade. The 90° profile stands in
        // for those cases, and the zero depth makes the result report as shaded.
        if (facing <= 1e-6 || sun.Z <= 1e-6) return (0, 0, 90); // low, or behind it: nothing to keep out
        var slope = sun.Z / facing;           // how steep it comes down onto the face
        // Solving rise - d*tanTilt = d*slope puts the sun's ray through the cover's tip exactly.
        // With rise 2, slope 1 and no tilt the depth is 2. A tilt of -1 against a slope of 1 makes
        // the divisor zero.
        // A cover rising as steeply as the sun comes down never meets the ray: no depth will do.
        if (slope + tanTilt <= 0) return (double.PositiveInfinity, double.PositiveInfinity, Math.Atan(slope) * 180 / Math.PI);
        var depth = rise / (slope + tanTilt); // out from the wall, the cover dropping as it goes
        // This is the drop left at the tip, carried sideways by the sun's run along the wall for
        // each unit it falls.
        var side = (rise - depth * tanTilt) * Math.Abs(sun.X * along.X + sun.Y * along.Y) / sun.Z;
        return (depth, side, Math.Atan(slope) * 180 / Math.PI);
    }

    /// <summary>How deep the shade has to be at noon on midsummer's day so that no sun
    /// strikes the window: the answer the modelling itself does not give. Worked from where
    /// it sits, what it is, and the latitude and the longitude it is geolocated to.</summary>
    public static System.Text.Json.Nodes.JsonObject NoonShade(IModelView m, Entity e)
    {
        var spec = SpecOf(m, e);
        if (!spec.Kind.Over) throw new CommandException(
            "Full shade at noon is worked out for a canopy, an awning or a pergola over a window.");
        if (e.Str("host") == null || FrameOf(e, m, spec) is not { } f)
            throw new CommandException(
                "Full shade at noon needs the sunshade on a window: put it on one.");

        var (lon, lat, known) = Platform.Sun.Place(m);
        // Midsummer is fixed at 21 June of the current UTC year in the northern hemisphere,
        // and at 21 December in the southern.
        var noon = Noon(new DateOnly(DateTime.UtcNow.Year, lat < 0 ? 12 : 6, 21), lat, lon);
        var sun = Platform.Sun.Direction(m, noon.Max);

        // The cover, where it runs: the slope of a canopy and the drop of an awning, and for
        // the others none at all.
        var tilt = spec.Kind.Key switch
        {
            "canopy" => Math.Tan(Math.Clamp(spec.Num("tilt", 0), -30, 45) * Math.PI / 180),
            "awning" => Math.Tan(Math.Clamp(spec.Num("slope", 0), 0, 75) * Math.PI / 180),
            _ => 0.0,
        };
        // A pergola's cover starts below the top by the beam depth, and an awning by 0.01.
        var rise = f.Z - (spec.Kind.Key == "pergola" ? spec.Num("beamDepth", 0)
                          : spec.Kind.Key == "awning" ? 0.01 : 0);
        // The rise is measured from the sill, so the sill is the lowest point the sun must not
        // reach.
        var (depth, offSide, profile) = DepthFor(sun, f.N, f.U, rise - f.Sill, tilt);
        if (double.IsPositiveInfinity(depth)) throw new CommandException(
            "At this tilt no depth of cover keeps the noon sun off the window.");

        return new System.Text.Json.Nodes.JsonObject
        {
            ["depth"] = Math.Round(depth, 4), ["side"] = Math.Round(offSide, 4),
            ["profile"] = Math.Round(profile, 3),
            ["altitude"] = Math.Round(noon.Max.Altitude, 3), ["azimuth"] = Math.Round(noon.Max.Azimuth, 3),
            ["utc"] = noon.When.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            ["latitude"] = lat, ["longitude"] = lon, ["placeKnown"] = known,
            ["shaded"] = depth <= 0,
        };
    }
}
