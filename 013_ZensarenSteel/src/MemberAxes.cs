using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>Where a steel member stands and which way it runs: its axis, section, rotation about the
/// run, insertion and mirroring, read once so every drawing of the member agrees.</summary>
public sealed record MemberAxis(Vec3 Start, Vec3 End, Section Section, double Rotation = 0,
    string Insertion = "center", bool Flipped = false)
{
    /// <summary>Where on the profile the axis stands: its middle, its top or its bottom.</summary>
    public static readonly string[] Insertions = { "center", "top", "bottom" };

    /// <summary>Draws the section's real outline rather than its plain outline and holes.</summary>
    public bool Fine { get; init; }

    /// <summary>Metres.</summary>
    public double Length => (End - Start).Length;

    /// <summary>Along: from Start to End.</summary>
    public Vec3 U => (End - Start).Normalized();

    /// <summary>The section's right and up across the member, turned by Rotation degrees about the run;
    /// a vertical member takes x as its base.</summary>
    public (Vec3 Right, Vec3 Up) Frame
    {
        // The frame is recomputed on every read, and Offset and At read it again, so a profile
        // point costs several frame computations.
        get
        {
            var u = U;
            // Within 1e-9 of straight up or down, the horizontal perpendicular of U vanishes, so x
            // is used as the base instead.
            var basis = Math.Abs(u.Z) > 1 - 1e-9
                ? new Vec3(1, 0, 0)
                : new Vec3(-u.Y, u.X, 0).Normalized();
            // Up is U × basis; for a level member running along +x, basis is +y and up is +z.
            var up = Vec3.Cross(u, basis);
            // Rotation is in degrees; at 90 the right becomes the old up and the up becomes the
            // old right reversed.
            var (sin, cos) = Math.SinCos(Rotation * Math.PI / 180);
            return (basis * cos + up * sin, up * cos - basis * sin);
        }
    }

    /// <summary>How far the profile stands off the axis along the section's up: none for the centre,
    /// half its depth for the top or the bottom.</summary>
    public Vec3 Offset => Insertion switch
    {
        "top" => Frame.Up * (-Section.Depth / 2),
        "bottom" => Frame.Up * (Section.Depth / 2),
        _ => Vec3.Zero,
    };

    /// <summary>The profile in the member's own plane, anticlockwise and mirrored when Flipped; the
    /// second part is its holes, clockwise.</summary>
    public (IReadOnlyList<Vec2> Outer, IReadOnlyList<IReadOnlyList<Vec2>> Holes) Profile
    {
        get
        {
            // Fine uses the section's real outline; otherwise it uses the plain outline with its
            // holes.
            var (outer, holes) = Fine ? Section.Real() : (Section.Outline(), Section.Holes());
            // Flipping mirrors X, which reverses the winding, so the winding is forced
            // anticlockwise only after mirroring.
            return (Polygon2.EnsureCcw(outer.Select(p => Flipped ? p with { X = -p.X } : p).ToList()),
                holes.Select(h => (IReadOnlyList<Vec2>)Polygon2.EnsureCcw(h.Select(p => Flipped ? p with { X = -p.X } : p).ToList()).Reverse().ToList()).ToList());
        }
    }

    /// <summary>A point of the profile at a distance along the axis.</summary>
    public Vec3 At(Vec2 p, double station = 0)
    {
        var (right, up) = Frame;
        // Offset is added before the profile point, so top and bottom insertions move the whole
        // profile by half its depth along the turned up.
        return Start + Offset + right * p.X + up * p.Y + U * station;
    }
}

/// <summary>Reads each kind of steel member into its axis.</summary>
public static class MemberAxes
{
    /// <summary>A point attribute, the origin where it is missing.</summary>
    public static Vec3 Point(Entity e, string key) => Args.TryPoint3(e.Attrs[key], true).GetValueOrDefault();

    /// <summary>The elevation of the element's storey.</summary>
    public static double Level(IModelView m, Entity e) => Spatial.Elevation(m, e);

    /// <summary>The section its type names, IPE 200 where it names none.</summary>
    public static Section SectionOf(IModelView m, Entity member) =>
        Section.From(m.RelatingOf(member.Id, "IfcRelDefinesByType")?.Attrs["section"])
        ?? Section.Catalogue["IPE 200"];

    /// <summary>The member as this application draws it, or null where that is undrawable (an arced
    /// span, a column without length or position, or any other element). A steel member carries its
    /// own section and placement; a column carries its in its parameters; a beam is drawn from its
    /// span, the profile standing on the beam's top.</summary>
    public static MemberAxis? Of(IModelView m, Entity e) => e.Class switch
    {
        "ZensarenSteelMember" =>
            new MemberAxis(Point(e, "start") with { Z = Level(m, e) + Point(e, "start").Z },
                Point(e, "end") with { Z = Level(m, e) + Point(e, "end").Z },
                SectionOf(m, e), e.Num("rotation"), Insertion(e), e.Bool("flipped")) is { Length: > .001 } element ? element : null,
        "IfcBeam" => SpanMember(m, e),
        "IfcColumn" => Columns.Spec(m, e) is var (section, _, length) && length > 0
                       && Args.TryPoint(e.Attrs["at"]) is { } at
            ? (MemberAxis?)new MemberAxis(at.At(Level(m, e) + e.Num("baseOffset")),
                at.At(Level(m, e) + e.Num("baseOffset") + length), section,
                e.Num("rotation"), "center") : null,
        _ => null,
    };

    /// <summary>A beam's member: along its straight span, on its top; an arced or empty span has none.</summary>
    private static MemberAxis? SpanMember(IModelView m, Entity e)
    {
        var span = Beams.SpanOf(m, e);
        // Only a straight, non-empty span can give a straight axis.
        if (span.Curve.IsArc || span.Empty) return null;
        var top = Beams.Top(m, e);
        // A beam always stands with rotation 0 on its top, so its profile hangs below the span.
        return new MemberAxis(span.Start.At(top), span.End.At(top), Beams.Spec(m, e).Profile,
            0, "top", e.Bool("flipped"));
    }

    /// <summary>The member's insertion, the centre where it names none of the known ones.</summary>
    private static string Insertion(Entity e)
    {
        var insertion = e.Str("insertion");
        // An insertion missing or outside Insertions falls back to the centre, so an unknown value
        // never reaches Offset.
        return insertion is not null && MemberAxis.Insertions.Contains(insertion) ? insertion : "center";
    }

    /// <summary>Whether an element is drawn as the profile it names: a steel member, or any element
    /// whose axis has a profile of the catalogue.</summary>
    public static bool IsSteel(IModelView m, Entity e) =>
        e.Class == "ZensarenSteelMember" || Of(m, e)?.Section.IsProfile == true;
}
