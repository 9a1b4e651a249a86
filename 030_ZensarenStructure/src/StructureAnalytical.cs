using System.Text.Json.Nodes;
using L = Zensaren.Platform.Analysis;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Structure;

/// <summary>
/// Every kind of structural member says what it means for the *analytical* model,
/// so that Structure checks, solver model, code check and design all read from one
/// place instead of each of them knowing how to find beams and columns.
///
/// A member that knows its own centre line, section and support is asked about
/// once; one that does not is left out of everything rather than silently invented.
/// </summary>
public sealed class StructureAnalytical : IAnalyticalElements
{
    /// <summary>
    /// Each member is read independently. One it cannot place is recorded in LeftOut with a reason
    /// and yields no frame or support.
    /// </summary>
    public void Contribute(IModelView m, AnalyticalContribution into)
    {
        foreach (var c in m.OfClass("IfcColumn"))
        {
            var b = Columns.Built(m, c, into.Services);
            var s = b.Section;
            string? material = b.Material;
            var h = b.Height;

            // Written as a negation so that a NaN height is left out along with zero and negative
            // heights.
            if (!(h > 0))
            {
                into.LeftOut.Add(new L.LeftOut(c.Id, c.Name, c.Class, "no height"));
                continue;
            }
            var foot     = Place.Point(c, "at");
            var dz       = b.Base;
            // Rotation is stored in degrees. The weak axis is the in-plan perpendicular of the
            // rotated X axis: 0° gives (0, 1, 0) and 90° gives (−1, 0, 0).
            var rot      = c.Num("rotation") * Math.PI / 180;
            var toWeak   = new Vec3(-Math.Sin(rot), Math.Cos(rot), 0);
            into.Frames.Add(new L.AnalyticalFrame(c.Id, c.Name, c.Class, "column", "columns",
                new[] { foot.At(dz), foot.At(dz + h) }, toWeak,
                SectionOf(m, c, s, "Column"), material, Spatial.StoreyOf(m, c.Id)?.Id, s.Depth, s.Width));
        }

        foreach (var b in m.OfClass("IfcBeam"))
        {
            var (s, material) = Beams.Spec(m, b);
            var curve = PathCurve.Of(b);
            // Anything shorter than a millimetre is treated as having no length.
            if (curve.Length < 1e-3)
            { into.LeftOut.Add(new L.LeftOut(b.Id, b.Name, b.Class, "no length")); continue; }

            // The analytical line runs at mid-depth below the beam's top. A top of 3.0 with a 0.4
            // deep section puts it at 2.8.
            var dz = Beams.Top(m, b) - s.Depth / 2;
            // An arc becomes a polyline through its stations, so the note's chord count is one
            // less than the point count. A straight beam keeps just its two ends.
            var pts = (curve.IsArc ? curve.Stations(0, curve.Length).Select(curve.PointAt)
                                   : (IEnumerable<Vec2>)new[] { curve.Start, curve.End })
                .Select(p => p.At(dz)).ToList();
            into.Frames.Add(new L.AnalyticalFrame(b.Id, b.Name, b.Class, "beam", "beams", pts,
                Vec3.UnitZ, SectionOf(m, b, s, "Beam"), material, Spatial.StoreyOf(m, b.Id)?.Id, s.Depth, s.Width,
                Mirrored: b.Bool("flipped"),
                Note: curve.IsArc
                    ? $"curved: {pts.Count - 1} chords, at most 1 mm off the arc"
                    : null));
        }

        foreach (var f in m.OfClass("IfcFooting"))
        {
            // A footing is a pad if either the instance or its type says so. Everything else is
            // taken as a strip.
            var isPad = f.PredefinedType == "PAD_FOOTING"
                || (Place.TypeOf(m, f.Id) is { } padType && PadFootings.IsPad(padType));
            var body  = isPad ? PadFootings.Envelope(f, m) : StripFootings.Envelope(f, m);

            // No envelope, or an envelope without bounds, leaves the footing out.
            if (body is null || Measure.Bounds(body) is not (var lo, var hi))
            { into.LeftOut.Add(new L.LeftOut(f.Id, f.Name, f.Class, "no body")); continue; }

            var what = SupportSpec.Fixed(
                $"footing „{f.Name}” ({(isPad ? "pad" : "strip")}): fixed, cast with what stands on it");

            if (isPad)
                // A pad is a block, not a line: its outline is the footprint of its bounds.
                into.Supports.Add(new L.AnalyticalSupport(f.Id, f.Name, what,
                    new[] { lo.Xy, new Vec2(hi.X, lo.Y), hi.Xy, new Vec2(lo.X, hi.Y) },
                    null, null, 0, lo.Z, hi.Z, null, false));
            else if (StripFootings.Frame(f, m) is { } d)
            {
                // A strip support is a line whose width is the frame's Y extent.
                var (start, end) = (d.Start, d.End);
                into.Supports.Add(new L.AnalyticalSupport(f.Id, f.Name, what,
                    null, start, end, d.YMax - d.YMin, lo.Z, hi.Z, null, false));
            }
        }
    }

    /// <summary>
    /// The section on a stick, tagged with the element type it came from — so two
    /// members sharing a section stay one criterion, and an edit in Code Check can
    /// find the type and write back to it once.
    /// </summary>
    internal static FrameSection SectionOf(IModelView m, Entity e, Section s, string what)
    {
        // An untyped member gets an id from its section kind and its own id, so it never merges
        // with another member's criterion.
        var t = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        return new FrameSection(
            t?.Id ?? s.Kind + "-" + e.Id,
            t?.Name ?? s.Label,
            Shape(s),
            t is { } ? $"{what} type „{t.Name}”, section {s.Label}" : $"{what} „{e.Name}”, section {s.Label}");
    }

    /// <summary>
    /// A catalogue section is kept as its name, so a profile that arrived in another
    /// format still has a way back into the library; an invented one is kept as the
    /// numbers and the member is reported as unchecked.
    /// </summary>
    public static SectionShape Shape(Section s)
    {
        var named = s.Name is null ? null : Section.Named(s.Name);
        // The catalogue name is used only when kind and all four dimensions match within 1e-9.
        var catalogue = named is not null
            && Math.Abs(named.Width - s.Width) < 1e-9 && Math.Abs(named.Depth - s.Depth) < 1e-9
            && Math.Abs(named.Web - s.Web) < 1e-9 && Math.Abs(named.Flange - s.Flange) < 1e-9
            && named.Kind == s.Kind ? named.Name : null;

        // A section that is not a catalogue match keeps its name only if it came with a profile id
        // or a standard. Otherwise it is carried by its numbers alone.
        var name = catalogue ?? ((s.ProfileId is not null || s.Standard is not null) ? s.Name : null);

        return new SectionShape(s.Kind, s.Width, s.Depth, s.Web, s.Flange, s.Lip, name)
        {
            Root = s.Root > 0 ? s.Root : null,
            Toe  = s.Toe  > 0 ? s.Toe  : null,
            Slope    = s.Slope,
            Rings    = s.Rings,
            Standard = s.Standard,
            Family   = s.Family
        };
    }
}

/// <summary>
/// A section that was drawn from a catalogue is re-read from that catalogue. The shape
/// is stored beside its name so the core can read a profile no dialogue lists — but a
/// shape kept next to a name that no longer names that shape is one the model never had:
/// the catalogue it came from gained a dimension, and every member drawn before the
/// addition quotes a section that stopped existing.
///
/// This refreshes only what still says the same section. A member whose numbers do not
/// match its name — an edited value, or a steel name vouching for a timber shape that
/// used to ride the alias — is not guessed at; it is left exactly as written.
/// </summary>
public sealed class CatalogueSectionUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        List<Entity>? changed = null;
        for (var i = 0; i < entities.Count; i++)
        {
            var e = entities[i];
            if (e.Attrs["section"] is not JsonObject s) continue;
            if (Refreshed(s) is not { } fresh) continue;

            // The list is copied on the first change only. An untouched project returns the very
            // list it was given.
            changed ??= entities.ToList();
            var attrs = e.CloneAttrs();
            attrs["section"] = fresh;
            changed[i] = e.With(null, attrs, null);
        }
        return (changed ?? (IReadOnlyList<Entity>)entities, relations);
    }

    /// <summary>
    /// The section as the catalogue says it should read, or null when there is nothing
    /// to refresh — no name, a name no catalogue holds, a section already written in
    /// catalogue form, or numbers that do not belong to the section they name.
    /// </summary>
    public static JsonObject? Refreshed(JsonObject s)
    {
        // No name, or a name outside the built-in library, means there is nothing to refresh.
        if ((string?)s["name"] is not { } name) return null;
        if (Zensaren.Platform.ProfileLibraries.BuiltInProfiles.Find(name) is not { } p) return null;

        // Already catalogue form: the current shape keeps its name written out, and
        // both shapes carry none of the formats this upgrade exists to decode.
        if (s["profileId"] is not null || s["standard"] is not null
            || s["rings"] is not null || s["r1"] is not null || s["r2"] is not null
            || s["slope"] is not null)
            return null;

        // The name is not evidence: a young model names its sections "Timber 120×195",
        // which is both steel syntax and — correctly — no catalogue entry. And a shape of
        // another kind reads the name only long enough to find out it disagrees, so a
        // kind of its own standing is part of what this is.
        var kind = (string?)s["kind"] == "H" ? "I" : (string?)s["kind"] == "Σ" ? "SIGMA" : (string?)s["kind"];
        // A missing kind never equals a catalogue kind, so such a section is left alone.
        if (kind != p.Kind) return null;

        // The numbers are the test that the name is what it says: when the shape has
        // been edited since, it is that edited shape and not the catalogue section.
        var d = p.Kind == "CHS" ? p.B : p.H;
        // A missing lip counts as zero. For a CHS, depth is checked against B rather than H.
        if (!Num(s["width"], p.B) || !Num(s["depth"], d)
            || !Num(s["web"], p.Tw) || !Num(s["flange"], p.Tf) || !NumOrZero(s["lip"], p.Lip))
            return null;

        // The input is cloned, never edited. Catalogue keys overwrite the clone's values and every
        // other key is kept.
        var fresh = (JsonObject)s.DeepClone();
        foreach (var (k, v) in p.SectionJson())
            fresh[k] = v?.DeepClone();

        // Returning null when nothing differs keeps the upgrade from rewriting an entity that is
        // already current.
        return JsonNode.DeepEquals(fresh, s) ? null : fresh;
    }

    /// <summary>
    /// A missing or non-numeric value never matches.
    /// </summary>
    internal static bool Num(JsonNode? v, double want)
        => Json.Number(v) is { } n && Math.Abs(n - want) < 1e-9;

    internal static bool NumOrZero(JsonNode? v, double want)
        => v is not null ? Num(v, want) : want == 0;
}
