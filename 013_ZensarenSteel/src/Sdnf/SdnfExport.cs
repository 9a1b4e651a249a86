using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;
using Zensaren.Structure;

namespace Zensaren.Steel.Sdnf;

/// Builds an SDNF 3.0 file from the model. Reads rolled steel of a structural model; it does not
/// change the model.
public static class SdnfExport
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// An export and what it could not carry, so the caller can say so instead of pretending.
    public sealed record Result(SdnfFile File, IReadOnlyList<string> Comments, System.Text.Json.Nodes.JsonObject Report)
    {
        /// <summary>
        /// Serialises again on every access; keep the string if it is needed twice.
        /// </summary>
        public string Text => SdnfWriter.Write(File, Comments);
    }

    /// SDNF holds a number. The model holds names, so the number is derived from the name: FNV-1a modulo
    /// 99 999 999, +1. Deterministic, so two exports agree, but with collision risk; a real number is imported
    /// and kept.
    public static long NumberOf(string key)
    {
        uint hash = 0x811C9DC5u;
        // Hashes whole UTF-16 code units rather than bytes, so a non-ASCII key does not hash as
        // byte-wise FNV-1a would.
        foreach (var c in key)
        {
            hash ^= c;
            hash *= 0x01000193u;
        }

        // The result is always in 1..99 999 999, so zero never appears. The probing loops below
        // wrap within the same range.
        return hash % 99_999_999u + 1;
    }

    /// The number a real fabricator gave this element, if it has one (imported from SDNF). A derived number is
    /// exported but never written back as the element's own; that would turn a guess into a fact.
    public static long? OwnNumber(Entity e)
        => e.Attrs["sdnf"] is System.Text.Json.Nodes.JsonObject o && Json.Number(o["id"]) is { } n
            ? (long)n
            : null;

    /// <summary>
    /// Numbers members first, then writes members with their holes, node plates, imported plates
    /// and grids. The order matters because plate numbers must avoid member numbers already taken.
    /// </summary>
    public static Result Build(IQueryContext q, SdnfExportOptions? options = null)
    {
        // With no options, every element not hidden is exported.
        options ??= new(null, null);
        var m = q.Model;
        var clearance = BoltRuleSection.Clearances(m);
        var skipped = new System.Text.Json.Nodes.JsonArray();

        bool IsIncluded(Entity e)
            => options.Hidden?.Contains(e.Id) != true
                && (options.Kinds == null || options.Kinds.Contains(e.Class))
                && (options.Storeys == null || Spatial.StoreyOf(m, e.Id) is { } storey && options.Storeys.Contains(storey.Id));

        void Skip(Entity e, string why)
            => skipped.Add(new System.Text.Json.Nodes.JsonObject { ["id"] = e.Id, ["name"] = e.Name, ["reason"] = why });

        // Imported numbers are kept first; the rest are derived so that no two elements share one.
        var steel = m.OfClass("IfcColumn").Concat(m.OfClass("IfcBeam")).Concat(m.OfClass("ZensarenSteelMember"))
            .Where(IsIncluded)
            .OrderBy(e => e.Id, StringComparer.Ordinal).ToList();
        var taken = new HashSet<long>();
        var numbers = new Dictionary<string, long>();
        // Elements are visited in ordinal Id order. When two carry the same imported number, the
        // first Id keeps it and the second falls through to a derived one.
        foreach (var e in steel)
            if (OwnNumber(e) is { } own && taken.Add(own))
                numbers[e.Id] = own;
        // A derived number must not leave two elements with the same one: the fabricator reads the file back,
        // and a duplicate number is one element it cannot tell from another.
        foreach (var e in steel.Where(e => !numbers.ContainsKey(e.Id)))
        {
            long n = NumberOf(e.Id);
            while (!taken.Add(n)) n = n % 99_999_999 + 1;
            numbers[e.Id] = n;
        }

        var members = new List<SdnfMember>();
        var comments = new List<string> { "Written by Zensaren. Zensaren's elements by SDNF number: member, plate or grid, its number, its GlobalId." };
        var exported = new HashSet<string>();     // the members written; a node is exported only with one of them
        var holes = new List<SdnfHole>();
        var holeNumbers = new HashSet<long>();

        long HoleNumber(long? own, string key)
        {
            // An own hole number is used only when it is positive and not already taken by another
            // hole; otherwise the number is derived from the key.
            if (own is { } given && given > 0 && holeNumbers.Add(given)) return given;
            long derived = NumberOf(key);
            while (!holeNumbers.Add(derived)) derived = derived % 99_999_999 + 1;
            return derived;
        }

        foreach (var e in steel)
        {
            // A curved beam carries its arc rather than a straight axis.
            if (e.Class == "IfcBeam" && PathCurve.Of(e).IsArc)
            {
                var arc = Curved(m, e, numbers[e.Id]);
                if (arc is null) { Skip(e, "a curved beam that lies entirely in columns"); continue; }
                members.Add(arc);
                comments.Add($"Zensaren member {numbers[e.Id]} {e.Id}");
                exported.Add(e.Id);
                continue;
            }

            MemberAxis? axis = MemberAxes.Of(m, e);
            if (axis is null) { Skip(e, e.Class == "IfcBeam" ? "a beam that lies entirely in columns" : "an element with no length"); continue; }
            Vec3 sweepDirection = axis.Frame.Item2;

            // Any insertion other than top or bottom, including none, takes 5.
            int insertion = axis.Insertion switch { "top" => 8, "bottom" => 2, _ => 5 };
            var place = Place(m, e);
            var section = axis.Section;
            var matId = (string?)place?.Attrs["material"];
            var grade = matId is null ? null : m.Get(matId);
            string gradeName = grade is null ? "" : StructuralMaterials.Of(m, grade).Grade ?? grade.Name;

            // The cutbacks at both ends, from the body built from the element's end details.
            double dx = 0, dz = 0;
            // Without end details both cutbacks stay zero. Example: length 6000, S0 20 and S1 5970
            // give dx 20 at the start and dz 30 at the end.
            if (e.Attrs["steelEnds"] is System.Text.Json.Nodes.JsonObject)
            {
                var (fromEnd, toEnd) = SteelEnd.Of(e);
                var body = SteelBody.Build(m, axis, fromEnd, toEnd, null, "member");
                dx = body.S0;
                var cutP = axis.Length - body.S1;
                dz = cutP;
            }

            // A beam's offsets from its axis ends to its design line at the same elevation.
            Vec3 startOffset = Vec3.Zero, endOffset = Vec3.Zero;
            if (e.Class == "IfcBeam")
            {
                var curve = PathCurve.Of(e);
                startOffset = curve.Start.At(axis.Start.Z) - axis.Start;
                endOffset = curve.End.At(axis.End.Z) - axis.End;
            }

            members.Add(new SdnfMember(numbers[e.Id], insertion, TypeName(e), "", SdnfProfiles.NameOf(section), gradeName,
                0, false, axis.Flipped, Clean(sweepDirection), axis.Start, axis.End, dx, dz)
                { StartOffset = startOffset, EndOffset = endOffset });
            comments.Add($"Zensaren member {numbers[e.Id]} {e.Id}");
            exported.Add(e.Id);

            // The member's holes, in world coordinates: a round hole by its centre and radius, any other by its outline.
            var origin = MemberHoles.Origin(m, e, axis);
            int n = 0;
            foreach (var hole in MemberHoles.Of(e))
            {
                var topHole = hole.Top.Select(p => MemberHoles.World(axis, origin, p)).ToList();
                var bottomHole = hole.Bottom.Select(p => MemberHoles.World(axis, origin, p)).ToList();
                // The key counts holes in the order MemberHoles.Of yields them, so reordering them
                // changes derived hole numbers.
                long id = HoleNumber(hole.Number, $"hole:{e.Id}:{n++}");
                // A round hole is written as type 2 with its centre and radius, any other as type
                // 0 with closed outlines. Both index the first point, so each outline needs at
                // least one.
                holes.Add(hole.Round
                    ? new(id, numbers[e.Id], 2, (bottomHole[0] - topHole[0]).Length,
                        [(topHole[0], hole.Radius)], [(bottomHole[0], hole.Radius)])
                    : new(id, numbers[e.Id], 0, (bottomHole[0] - topHole[0]).Length, Closed(topHole), Closed(bottomHole)));
            }
        }

        var plates = new List<SdnfPlate>();
        var plateNumbers = new HashSet<long>();

        // A node's plates, exported with the members it joins, and the holes its bolt lines punch through them.
        foreach (var n in m.OfClass("ZensarenSteelNode").OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            var joined = SteelNodes.MembersOf(n);
            // A node follows its members: it is written only if one of them was exported. The
            // storey filter is not applied to it, and a null Kinds set lets it through.
            if (!joined.Any(j => exported.Contains(j.Id)) || options.Hidden?.Contains(n.Id) == true
                || options.Kinds?.Contains("ZensarenSteelNode") == false || q.Geometry(n.Id) is not { } g)
                continue;
            var boltLines = SteelNodes.Build(m, n).BoltLines;
            foreach (var part in g.Parts)
            {
                if (part.Key is not { } key
                    || !(key.StartsWith("steel-plate:", StringComparison.Ordinal)
                        || key.StartsWith("steel-anchorplate:", StringComparison.Ordinal))) continue;
                // A part that is not a plain prism is dropped without a skipped entry.
                if (PlateOf(part.Solid) is not { } plate) continue;
                var (ring, bottom, thickness) = plate;
                string slot = $"node:{n.Id}:{key}";
                long number = NumberOf(slot);
                while (!plateNumbers.Add(number) || taken.Contains(number)) number = number % 99_999_999 + 1;
                // With no Grade property, the default tuple's null Item2 gives "S235".
                plates.Add(new(number, 0, "Plate", part.Name, part.Properties?.FirstOrDefault(p => p.Item1 == "Grade").Item2 ?? "S235",
                    thickness, 0, Closed(ring), Closed(bottom)));
                comments.Add($"Zensaren plate {number} {slot}");

                int hole = 0;
                foreach (var (a, b, diameter) in BoltHoles(ring, bottom, boltLines))
                    holes.Add(new(HoleNumber(null, $"hole:{slot}:{hole++}"), number, 2,
                        thickness, [(a, NodeSpec.Hole(diameter, clearance) / 2)],
                        [(b, NodeSpec.Hole(diameter, clearance) / 2)]));
            }
        }

        // A plate read from SDNF is written back as it was read.
        foreach (var p in m.OfClass("IfcPlate").Where(IsIncluded).OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            if (p.Attrs["sdnf"] is not System.Text.Json.Nodes.JsonObject tags
                || tags["def"] is not System.Text.Json.Nodes.JsonObject def) continue;
            // The footprint rides on the element as it was read, so it is written back the same way; a plate
            // with none is skipped rather than invented.
            var outer = SdnfImport.LoopOf(def["top"]);
            var bottom = SdnfImport.LoopOf(def["bottom"]);
            if (outer.Count == 0) continue;
            // An imported plate number counts only when positive, and it is still probed against
            // plate and member numbers.
            long number = Json.Number(tags["plate"]) is { } n && n > 0 ? (long)n : NumberOf(p.Id);
            while (!plateNumbers.Add(number) || taken.Contains(number)) number = number % 99_999_999 + 1;
            plates.Add(new(number, (int)(Json.Number(def["connect"]) ?? 0), (string?)def["type"] ?? "Plate",
                p.Name == "Plate" ? "" : p.Name, (string?)def["grade"] ?? "",
                Json.Number(def["thickness"]) ?? 0, (int)(Json.Number(def["periphery"]) ?? 0), outer, bottom));
            comments.Add($"Zensaren plate {number} {p.Id}");
            int hole = 0;
            foreach (var h in (tags["holes"] as System.Text.Json.Nodes.JsonArray)?.OfType<System.Text.Json.Nodes.JsonObject>()
                         ?? Array.Empty<System.Text.Json.Nodes.JsonObject>())
            {
                var loop = SdnfImport.LoopOf(h["top"]);
                var bottomHole = SdnfImport.LoopOf(h["bottom"]);
                // A hole whose top loop reads empty is left out.
                if (loop.Count == 0) continue;
                holes.Add(new(HoleNumber(Json.Number(h["id"]) is { } id ? (long)id : null, $"hole:{p.Id}:{hole++}"),
                    number, (int)(Json.Number(h["periphery"]) ?? 0), Json.Number(h["thickness"]) ?? 0,
                    loop, bottomHole));
            }
        }

        // The grids in the model's order; a grid with no axes is omitted.
        var grids = new List<SdnfGridSet>();
        foreach (var g in m.OfClass("IfcGrid").Where(g => options.Hidden?.Contains(g.Id) != true)
            .OrderBy(g => m.Order(g.Id)))
        {
            var axes = (g.Attrs["axes"] as System.Text.Json.Nodes.JsonArray)?.OfType<System.Text.Json.Nodes.JsonObject>()
                .Select(x => (tag: (string?)x["tag"] ?? "?", a: P(x["a"]), b: P(x["b"]))).ToList() ?? new();
            if (axes.Count == 0) continue;
            // Grid numbers count only grids written, from 1 with no gaps, so the comment line's
            // number matches.
            grids.Add(new(grids.Count + 1, g.Name, axes));
            comments.Add($"Zensaren grid {grids.Count} {g.Id}");
        }

        // Passing Now makes two exports of one model byte-identical. Otherwise local time is used.
        var now = options.Now ?? DateTime.Now;
        // What the file says of itself: the building and project it comes from.
        var title = new SdnfTitle("SDNF Version 3.0", "", "",
            Spatial.Building(m)?.Name ?? "", Spatial.Project(m)?.Name ?? q.Title ?? "",
            now.ToString("MM/dd/yy", Inv), now.ToString("HH:mm", Inv), 0, "Zensaren", "");
        var file = new SdnfFile(title, members, plates, grids) { Holes = holes };
        var report = new System.Text.Json.Nodes.JsonObject
        {
            ["members"] = members.Count,
            ["curved"] = members.Count(x => x.Arc != null),
            ["plates"] = plates.Count,
            ["holes"] = holes.Count,
            ["grids"] = grids.Count,
            ["skipped"] = skipped,
            ["byType"] = new System.Text.Json.Nodes.JsonObject(
                members.GroupBy(x => x.Type).OrderBy(x => x.Key)
                    .Select(x => new System.Collections.Generic.KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(x.Key, x.Count()))),
        };
        return new(file, comments, report);
    }

    /// The element's type, through IfcRelDefinesByType.
    private static Entity? Place(IModelView m, Entity e) => m.RelatingOf(e.Id, "IfcRelDefinesByType");

    /// The grade of the material the element's type names, or the material's name when it has no grade.
    private static string GradeOf(IModelView m, Entity e)
    {
        // Same lookup as the inline one in Build: type's material, then its grade, else the
        // material's name, else empty.
        var grade = (string?)Place(m, e)?.Attrs["material"] is { } id ? m.Get(id) : null;
        return grade is null ? "" : StructuralMaterials.Of(m, grade).Grade ?? grade.Name;
    }

    /// A curved beam as a member along its chord at its top, carrying its arc (`SdnfMember.Arc`).
    private static SdnfMember? Curved(IModelView m, Entity e, long number)
    {
        var span = Beams.SpanOf(m, e);
        if (span.Empty) return null;                      // the span lies wholly in a column

        var arc = span.Curve;
        double offset = Beams.Top(m, e);
        var s = span.Start.At(offset);
        var end = span.End.At(offset);

        var start = s;
        var chordEnd = end;
        // A negative rise takes +Z, any other rise −Z.
        var up = arc.Rise < 0 ? Vec3.UnitZ : -Vec3.UnitZ;
        var centre = arc.Centre.At(offset);
        // Arc length over radius gives radians, converted to degrees. Example: 3141.6 over radius
        // 2000 is 1.5708 rad, or 90°.
        double included = (span.S1 - span.S0) / arc.Radius * 180.0 / Math.PI;

        return new(number, 8, "Beam", "", SdnfProfiles.NameOf(Beams.Spec(m, e).Item1),
            GradeOf(m, e), 0, false, e.Bool("flipped"), Vec3.UnitZ, start, chordEnd, 0, 0)
        {
            // The offsets from the chord's ends to the curve's own ends.
            StartOffset = arc.Start.At(offset) - start,
            EndOffset = arc.End.At(offset) - chordEnd,
            Arc = new(centre, SdnfArc.AngleOf(centre, up, start), included, up),
        };
    }

    /// SDNF's type words for these classes; any other class uses its predefined type, or "Member" without one.
    private static string TypeName(Entity e) => e.Class switch
    {
        "IfcColumn" => "Column",
        "IfcBeam" => "Beam",
        _ => e.PredefinedType is { Length: > 0 } t and not ("USERDEFINED" or "NOTDEFINED")
            ? char.ToUpperInvariant(t[0]) + t[1..].ToLowerInvariant() : "Member",
    };

    /// Floating-point dust turns a component that is exactly zero into something like `1E-15`; it is written as zero.
    private static Vec3 Clean(Vec3 v) => new(Snap(v.X), Snap(v.Y), Snap(v.Z));

    /// <summary>
    /// Values below 1e-12 in magnitude count as zero.
    /// </summary>
    private static double Snap(double x) => Math.Abs(x) < 1e-12 ? 0 : x;

    private static Vec3 P(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonArray a && a.Count >= 2
            ? new(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0, 0) : default;

    /// The ring as SDNF points, each with 1, closed by repeating its first point with 0.
    private static List<(Vec3, double)> Closed(IReadOnlyList<Vec3> loop)
    {
        var list = new List<(Vec3, double)>();
        list.AddRange(loop.Select(p => (p, 1.0)));
        // The first point is repeated with 0 to close the ring. Example: 4 corners become 5
        // entries. The loop must not be empty.
        list.Add((loop[0], 0));
        return list;
    }

    /// A plate's outline on its largest face, the same outline on the opposite face, and its thickness; null when
    /// the solid is not a plain plate (too few faces, a holed largest face, or vertices off the two outlines).
    public static (IReadOnlyList<Vec3> Top, IReadOnlyList<Vec3> Bottom, double Thickness)? PlateOf(Solid s)
    {
        if (s.Faces.Length < 4) return null;
        // The Newell normal's length is twice the face's area, so this picks the face with the
        // largest area.
        var outer = s.Faces.MaxBy(f => VecMath.NewellNormal(f.Outer.Select(i => s.Vertices[i]).ToList()).Length);
        if (outer.Holes.Length != 0) return null;
        Vec3 n = outer.Normal.Normalized();
        var ring = outer.Outer.Select(i => s.Vertices[i]).ToList();
        // The thickness is the deepest vertex behind the face.
        double height = s.Vertices.Max(p => Vec3.Dot(ring[0] - p, n));
        // A flat or inverted solid has no thickness and is not a plate.
        if (height <= 1e-6) return null;
        var bottom = ring.Select(p => p - n * height).ToList();
        // Every vertex must lie on one of the two outlines.
        if (s.Vertices.Any(p => ring.All(r => (r - p).Length > 1e-6) && bottom.All(b => (b - p).Length > 1e-6)))
            return null;
        return (ring, bottom, height);
    }

    /// The bolt lines that pass through a plate, as their points on its top and bottom faces and the bolt's
    /// diameter. A bolt must meet the plate's faces at an angle, cross both within its length, and land inside
    /// the plate's outline.
    public static IEnumerable<(Vec3 End, Vec3 Start, double Diameter)> BoltHoles(
        IReadOnlyList<Vec3> top, IReadOnlyList<Vec3> bottom,
        IReadOnlyList<(Vec3 End, Vec3 Start, double Diameter, double Deviation)> bolts)
    {
        // Coincident top and bottom give no normal, so no hole can be found.
        if ((top[0] - bottom[0]).Length < 1e-9) yield break;
        var n = (top[0] - bottom[0]).Normalized();
        var basis = VecMath.PlaneBasis(n);
        Vec2 To2(Vec3 p) => new(Vec3.Dot(p - top[0], basis.Item1), Vec3.Dot(p - top[0], basis.Item2));
        var outline = top.Select(To2).ToList();

        foreach (var (a, b, diameter, length) in bolts)
        {
            double dn = Vec3.Dot(n, b);
            // With a unit direction, |dn| < 0.5 means the bolt is more than 60° off the plate's
            // normal.
            if (Math.Abs(dn) < 0.5) continue;                // a bolt along the plate's plane makes no hole in it
            double t1 = Vec3.Dot(n, top[0] - a) / dn, t2 = Vec3.Dot(n, bottom[0] - a) / dn;
            // Both face crossings must fall within 0..length along the bolt, allowing 1e-4 either
            // way.
            if (Math.Min(t1, t2) < -1e-4 || Math.Max(t1, t2) > length + 1e-4) continue;
            var p = a + b * t1;
            var o = a + b * t2;
            // Only the top crossing is tested against the outline.
            if (!Polygon2.Contains(outline, To2(p))) continue;
            yield return (p, o, diameter);
        }
    }
}
