using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Steel;
using Zensaren.Structure;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// What gets into Zensaren out of an SdnfFile, the members and the plates and the holes,
/// the steelwork Zensaren keeps.
/// </summary>
public static class SdnfImport
{
    public const string Key = "sdnf";

    /// <summary>
    /// The id a member the file does not name itself gets. The same member brought in
    /// twice sees the same id, so it is updated rather than made again.
    /// </summary>
    public static string DerivedId(string seed)
        => GlobalId.FromGuid(new Guid(Platform.Md5.HashData(
            System.Text.Encoding.UTF8.GetBytes("sdnf\n" + seed))));

    static string Title(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The model, brought to what the file says.
    /// </summary>
    /// <remarks>
    /// The cancellation and the progress ride the query, the rest is what the file
    /// has to say.
    /// The elements of this kind already in the model, by the member number the file
    /// gave them, and the ones that look like one whose number it did not keep, and so
    /// that the plates fit to the building, the holes to their members, the grids hang
    /// in the building.
    /// </remarks>
    public static JsonObject Run(
        ICommandContext ctx, SdnfFile file, string name)
    {
        var cancel = ctx.Query.Cancellation;
        var progress = ctx.Query.Progress;
        var timer = Stopwatch.StartNew();
        var m = ctx.Model;
        var notes = new SdnfProtocol(file.Notes);
        var source = file.Title.Source;
        var zensarenFile = file.FromZensaren;

        void ReportProgress(string what, int done, int total)
        {
            cancel.ThrowIfCancellationRequested();
            // Progress fires about a hundred times per stage, plus once at the end. For example,
            // with 250 items the step is 2, so items 2, 4, … and 250 fire. Cancellation is checked
            // on every item either way.
            if (progress != null && total > 0 && (done == total || done % Math.Max(1, total / 100) == 0))
                progress(what, done, total);
        }

        var made = 0;
        var updated = 0;
        var remade = 0;
        var plates = 0;
        var grids = 0;
        var skipped = 0;
        var byClass = new Dictionary<string, int>();
        var unknown = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var elementsWithReleases = 0;

        Spatial.EnsureBuilding(ctx);
        Spatial.EnsureStorey(ctx);

        // What is already imported from this file, and what an element Zensaren itself
        // wrote.
        var keyed = new Dictionary<long, string>();
        var writtenHere = new Dictionary<long, string>();
        // The ordinal ordering by id makes TryAdd keep the same element each run when two elements
        // share a stamp or a number. The result then does not depend on the model's own
        // enumeration order.
        foreach (var e in m.OfClass("IfcColumn").Concat(m.OfClass("IfcBeam"))
                 .Concat(m.OfClass("ZensarenSteelMember")).OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            // Only stamps from the same source count. A member number reused by another file maps
            // to a different element.
            if (e.Attrs[Key] is JsonObject stamp && Json.Number(stamp["id"]) is { } nr
                && (string?)stamp["source"] == source)
                keyed.TryAdd((long)nr, e.Id);
            writtenHere.TryAdd(SdnfExport.NumberOf(e.Id), e.Id);
        }

        var plateIds = file.Plates.Select(p => p.Id).ToHashSet();
        var holesByPlate = file.Holes.GroupBy(h => h.Parent)
            .ToDictionary(g => g.Key, g => g.ToList());
        var placed = new HashSet<long>();
        var holes = 0;

        var ids = new HashSet<string>();
        var relate = new Relations();
        var retype = new List<(string Id, List<SdnfHole> Own)>();
        var linear = 0;
        var curved = 0;
        var stage = 0;
        foreach (var mb in file.Members)
        {
            ReportProgress("Bringing the members in", ++stage, file.Members.Count);
            // The id is chosen in this order: the Zensaren id the file carries for this member, then
            // an element stamped earlier with this member number and source, then, for a file
            // Zensaren wrote itself, the element whose own id gives that number, then a hash of
            // source and number. Importing the same file again therefore lands on the same
            // elements.
            var id = file.ZensarenIds.TryGetValue("member " + mb.Id, out var theirs) && GlobalId.IsValid(theirs)
                ? theirs
                : keyed.TryGetValue(mb.Id, out var mine)
                    ? mine
                    : zensarenFile && writtenHere.TryGetValue(mb.Id, out var mark)
                        ? mark
                        : DerivedId($"{source}\nmember\n{mb.Id}");
            // Two members that resolve to one id would overwrite each other. The first one wins,
            // and every later one is counted as skipped.
            if (!ids.Add(id))
            {
                skipped++;
                notes.Skip("members in the file twice (the second left out)", Item(mb));
                continue;
            }
            if (mb.Releases.Any(r => r != 0)) elementsWithReleases++;
            (string Cls, string How)? done;
            try
            {
                done = mb.Arc != null
                    ? Curved(ctx, mb, mb.Arc, id, source, zensarenFile, unknown, notes, relate)
                    : Member(ctx, mb, id, source, zensarenFile, unknown, notes, relate);
            }
            catch (Exception e) when (e is not (OperationCanceledException or CommandException))
            {
                notes.Skip("members Zensaren could not build (" + e.Message + ")", Item(mb));
                done = null;
            }
            if (done is not { } made_)
            {
                skipped++;
                continue;
            }
            byClass[made_.Cls] = byClass.GetValueOrDefault(made_.Cls) + 1;
            if (mb.Arc != null) curved++; else linear++;
            switch (made_.How)
            {
                case "made": made++; break;
                case "remade": remade++; break;
                default: updated++; break;
            }
            // A number that is both a plate and a member sends its holes to the plate. The member
            // then gets an empty list, so any holes it already has are cleared in SetHoles.
            var own = !plateIds.Contains(mb.Id) && holesByPlate.TryGetValue(mb.Id, out var mine_) ? mine_ : new List<SdnfHole>();
            if (own.Count > 0) placed.Add(mb.Id);
            // Every built member is queued, even one with no holes. SetHoles can then remove holes
            // left over from an earlier import.
            retype.Add((id, own));
        }

        stage = 0;
        foreach (var p in file.Plates)
        {
            ReportProgress("Bringing the plates in", ++stage, file.Plates.Count);
            var mark = file.ZensarenIds.TryGetValue($"plate {p.Id}", out var have) ? have : null;
            // The plate's number is marked as placed before the node check. Holes naming a node's
            // plate are then not reported as orphans.
            placed.Add(p.Id);
            // A plate of a node's steel is the node.
            if (mark != null && mark.Split(':') is { Length: >= 2 } k && k[0] == "node"
                && m.Get(k[1]) is { Class: "ZensarenSteelNode" })
                continue;
            // A mark that is not a valid global id is still used, hashed, as the seed. This keeps
            // the plate's id stable across imports.
            var id = mark != null && GlobalId.IsValid(mark) ? mark : DerivedId(mark ?? $"{source}\nplate\n{p.Id}");
            int own;
            try
            {
                own = Plate(ctx, p, id, source,
                    holesByPlate.GetValueOrDefault(p.Id) ?? new List<SdnfHole>(), notes, relate);
            }
            catch (Exception e) when (e is not (OperationCanceledException or CommandException))
            {
                notes.Skip("plates Zensaren could not build (" + e.Message + ")", Item(p));
                // -2 marks a build failure that has already been noted. -1, a shapeless plate,
                // gets its own note below.
                own = -2;
            }
            if (own >= 0)
            {
                plates++;
                holes += own;
            }
            else
            {
                skipped++;
                if (own == -1)
                    notes.Skip("plates with no shape Zensaren can build (fewer than three vertices, or no thickness)", Item(p));
            }
        }
        // Relations are flushed before holes are set. SetHoles reads member axes and origins,
        // which may depend on the storey and type just related.
        relate.Flush(ctx);

        stage = 0;
        foreach (var (id, own) in retype)
        {
            ReportProgress("Placing the holes", ++stage, retype.Count);
            holes += SetHoles(ctx, id, own, notes);
        }
        // Holes whose parent is neither a plate nor a member that got built are reported once
        // here. This includes members skipped above.
        foreach (var h in file.Holes.Where(x => !placed.Contains(x.Parent)))
            notes.Skip("holes naming a plate or member the file does not have", $"hole {h.Id} in {h.Parent}{At(h.Line)}");
        if (file.Holes.Count > 0)
            notes.Note("SDNF carries no bolts: the holes came in without them (Zensaren's bolts belong to its own steel connections).");

        foreach (var set in file.Grids)
        {
            var id = file.ZensarenIds.TryGetValue("grid " + set.Number, out var mine) && GlobalId.IsValid(mine)
                ? mine
                : DerivedId($"{source}\ngrid\n{set.Number}");
            var axes = new JsonArray(set.Lines.Select(l => (JsonNode)new JsonObject
            {
                ["tag"] = l.Label,
                ["a"] = new JsonArray((JsonNode)Math.Round(l.From.X, 9), Math.Round(l.From.Y, 9)),
                ["b"] = new JsonArray((JsonNode)Math.Round(l.To.X, 9), Math.Round(l.To.Y, 9)),
            }).ToArray());
            // A grid id held by an element of another class is not taken over. The grid gets a
            // fresh id instead, so a re-import there creates a new grid each time.
            if (m.Get(id) is { Class: "IfcGrid" } e)
            {
                var attrs = e.CloneAttrs();
                attrs["axes"] = axes;
                ctx.Replace(e.With(null, attrs));
            }
            else
            {
                if (m.Get(id) != null) id = ctx.NewId();
                ctx.Add(new Entity(id, "IfcGrid", string.IsNullOrEmpty(set.Description) ? "Grid " + set.Number : set.Description,
                    new JsonObject { ["axes"] = axes }));
            }
            grids++;
        }

        // The sorted, case-insensitive set reports each unknown profile once, whatever its case in
        // the file.
        foreach (var s in unknown)
            notes.Note($"The profile „{s}” is in none of the profile libraries: its members are drawn as a {100:0} mm square, named after it, until its type is given a profile.");
        if (elementsWithReleases > 0)
            notes.Note($"{elementsWithReleases} member(s) have released ends in the file: Zensaren keeps no end releases yet, they came in fixed.");

        return new JsonObject
        {
            ["name"] = name,
            ["version"] = file.Title.Version,
            ["source"] = file.Title.IssueCode,
            ["made"] = made,
            ["updated"] = updated,
            ["remade"] = remade,
            ["plates"] = plates,
            ["holes"] = holes,
            ["grids"] = grids,
            ["skipped"] = skipped,
            ["byClass"] = new JsonObject(byClass.OrderBy(k => k.Key).Select(k => KeyValuePair.Create(k.Key, (JsonNode)k.Value))),
            ["unknownProfiles"] = new JsonArray(unknown.Select(u => (JsonNode)u).ToArray()),
            ["notes"] = new JsonArray(notes.Lines().Select(n => (JsonNode)n).ToArray()),
            ["packets"] = new JsonArray(file.Packets.Select(x => (JsonNode)new JsonObject
            {
                ["packet"] = x.Id,
                ["line"] = x.Line,
                ["announced"] = x.Announced,
                ["read"] = x.Read,
                ["imported"] = x.Id == "10" ? linear : x.Id == "60" ? curved : x.Id == "20" ? plates
                    : x.Id == "22" ? holes : x.Id == "50" ? grids : 0,
            }).ToArray()),
            ["skips"] = SdnfProtocol.Json(notes.Skips),
            ["warnings"] = SdnfProtocol.Json(notes.Warnings),
            ["lines"] = file.Lines,
            ["ms"] = timer.ElapsedMilliseconds,
        };
    }

    static string Item(SdnfMember mb) => (mb.Arc != null ? "curved member " : "member ") + mb.Id + At(mb.Line);
    /// <summary>
    /// Holes are placed only after the plates are in and the relations flushed. A member hole count
    /// therefore always adds to the plate hole count, never replaces it.
    /// </summary>
    static string Item(SdnfPlate p) => "plate " + p.Id + At(p.Line);
    static string At(int line) => line > 0 ? $" (line {line})" : "";

    // ---- the bodies ------------------------------------------------------------

    /// <summary>
    /// The offset the file gives a member's centre line, in the member's own sides, the
    /// one the file gave a position it breaks down in.
    /// </summary>
    public static (double X, double Y) CardinalOffset(int cardinal, Section s)
    {
        var ox = s.Width / 2;
        var oy = s.Depth / 2;
        // Cardinals 1–9 form a 3×3 grid, left to right and then bottom to top, with 5 at the
        // centre. Any other value gives no offset.
        if (cardinal is < 1 or > 9) return (0, 0);
        var i = (cardinal - 1) % 3;
        var by = (cardinal - 1) / 3;
        // Example: cardinal 9 gives i=2 and by=2, so the offset is (+w/2, +d/2). Cardinal 1 gives
        // (−w/2, −d/2).
        return ((i - 1) * ox, (by - 1) * oy);
    }

    /// <summary>
    /// The frame a member's section stands in along its own line, out of the direction
    /// the file gives and the way it lies about it, in the plane its ends go by.
    /// </summary>
    public static (Vec3 AlongWidth, Vec3 AlongDepth, bool Flip) Frame(
        Vec3 u, Vec3 orientation, double rotationDeg, bool mirrorX, bool mirrorY)
    {
        // The orientation made square to the line (the standing ones need only that),
        // then spun about it, then the way the section stands on it.
        var across = orientation - u * Vec3.Dot(orientation, u);
        // The orientation can be parallel to the line. A fallback is then chosen: global Y for a
        // near-vertical line, else global Z. This avoids normalising a zero vector.
        if (across.Length < 1e-9)
        {
            var any = Math.Abs(u.Z) > 1 - 1e-9 ? new Vec3(0, 1, 0) : Vec3.UnitZ;
            across = any - u * Vec3.Dot(any, u);
        }
        var c1 = across.Normalized();
        var turn = rotationDeg * Math.PI / 180;
        // Rodrigues' rotation of c1 about the unit line u. c1 is perpendicular to u, so the
        // parallel term drops out.
        var c = c1 * Math.Cos(turn) + Vec3.Cross(u, c1) * Math.Sin(turn);
        var flip = mirrorY;
        if (mirrorX)
        {
            // Mirrored across, the outside is the inside turned, which is the same
            // section on the same line turned top for bottom about the depth.
            c = -c;
            flip = !flip;
        }
        c = c.Normalized();
        // The width axis is depth × u, which keeps the width, depth and line axes a right-handed
        // frame.
        return (Vec3.Cross(c, u).Normalized(), c, flip);
    }

    /// <summary>
    /// A handed section, whose mirrored self is not one a member can have.
    /// </summary>
    static bool Handed(Section s) => s.Kind is "L" or "U" or "C" or "Z" or "SIGMA" or "outline";

    /// <summary>
    /// Rounding to 9 places also turns −0 and tiny residues into exact 0. This keeps the stored
    /// JSON stable between imports.
    /// </summary>
    static double R(double v) => Math.Round(v, 9) == 0 ? 0 : Math.Round(v, 9);
    static JsonArray J2(Vec2 p) => new((JsonNode)R(p.X), R(p.Y));
    static JsonArray J3(Vec3 p) => new((JsonNode)R(p.X), R(p.Y), R(p.Z));

    /// <summary>
    /// The storey the elevation says, else the one whose body reaches it, else the
    /// ground.
    /// </summary>
    static Entity StoreyAt(IModelView m, double z, double above = 0.0001)
    {
        var storeys = Spatial.Storeys(m).ToList();
        // The last storey at or below z plus a 0.1 mm tolerance is taken. This assumes Storeys is
        // in ascending elevation and not empty, since storeys[0] is the fallback.
        return storeys.LastOrDefault(s => s.Num("elevation") <= z + above) ?? storeys[0];
    }

    /// <summary>
    /// The material a grade names, the one the model has under that name or grade,
    /// else the grade itself, or none when the file names none.
    /// </summary>
    static string? MaterialFor(ICommandContext ctx, string grade, Section s)
    {
        var g = grade.Trim();
        if (g.Length == 0) return null;
        var all = ctx.Model.OfClass("IfcMaterial").ToList();
        if (all.FirstOrDefault(m => string.Equals(m.Name, g, StringComparison.OrdinalIgnoreCase)) is { } e)
            return e.Name;
        // A grade of 24 or more characters may be a cut-off form of a longer material name. Such a
        // grade is matched by prefix.
        if (g.Length >= 24 && all.FirstOrDefault(m => m.Name.StartsWith(g, StringComparison.OrdinalIgnoreCase)) is { } short_)
            return short_.Name;
        if (all.FirstOrDefault(m => string.Equals(Platform.Analysis.StructuralMaterials.Of(ctx.Model, m).Grade, g,
                StringComparison.OrdinalIgnoreCase)) is { } graded)
            return graded.Name;
        // A grade that matches nothing is returned as is. Type creation later receives it as a new
        // material name.
        return g;
    }

    /// <summary>
    /// The type of the given kind that names this profile and material, the one in the
    /// model or one made for it.
    /// </summary>
    static Entity TypeFor(ICommandContext ctx, string typeClass, Section section, string? material)
    {
        var materialId = material == null ? null : Materials.Find(ctx.Model, material)?.Id;
        foreach (var t in ctx.Model.OfClass(typeClass))
        {
            if (Section.From(t.Attrs["section"]) is not { } s) continue;
            if (!SameProfile(s, section) || material != null && (string?)t.Attrs["material"] != materialId) continue;
            // A steel column type that names a height is one of Zensaren's posts, not the
            // file's member.
            if (typeClass == "IfcColumnType" && t.Attrs["height"] != null) continue;
            return t;
        }
        // With no grade, a steel or placeholder profile defaults to "Steel" and any other section
        // to reinforced concrete.
        var m = material ?? (section.IsProfile || SdnfProfiles.IsPlaceholder(section) ? "Steel" : "Reinforced concrete");
        return typeClass switch
        {
            "IfcColumnType" => Columns.CreateType(ctx, null, section, null, m),
            "IfcBeamType" => Beams.CreateType(ctx, section: section, material: m),
            _ => SteelModule.CreateType(ctx, null, section, m),
        };
    }

    /// <summary>
    /// Whether two sections are the same profile, by what they draw, not by what name
    /// each library has given them (two names are one profile sometimes).
    /// </summary>
    static bool SameProfile(Section a, Section b)
        => a.Equals(b)
            || (a.Kind == b.Kind && NameKey(SdnfProfiles.NameOf(a)) == NameKey(SdnfProfiles.NameOf(b)));

    static string NameKey(string s)
        => new string([.. s.Where(c => !char.IsWhiteSpace(c))]).ToUpperInvariant();

    // ---- the element -----------------------------------------------------------

    /// <summary>
    /// The element a straight member is: a column if it stands where the file's own
    /// member type says it does and that a column can be, else a beam if it lies where
    /// the type says and the cross-section turns the right way, else a member type
    /// that keeps its way. Made, or the one already there with its attributes redone and
    /// the class it already has. Null when the file says no line for it.
    /// </summary>
    static (string Cls, string How)? Member(ICommandContext ctx, SdnfMember mb, string id, string source, bool zensarenFile,
        ISet<string> unknown, SdnfProtocol notes, Relations relate)
    {
        var m = ctx.Model;
        var length = (mb.End - mb.Start).Length;
        // Members under 1 mm are refused before the division that builds the unit vector u.
        if (length < 1e-3)
        {
            notes.Skip("members shorter than a millimetre", Item(mb));
            return null;
        }
        var section = SectionOf(m, mb, unknown);
        var u = (mb.End - mb.Start) * (1 / length);
        // The frame the section stands in along the line, and whether the reading laid
        // it on its mirrored side (which counts only for a handed section).
        var (across, depth, flip) = Frame(u, mb.Orientation, mb.Rotation, mb.MirrorX, mb.MirrorY);
        // Mirroring only changes a handed section. A symmetric one looks the same mirrored, so
        // flip is dropped.
        if (!Handed(section)) flip = false;
        // The cardinal puts the centre line of the section among its own sides, and the
        // line Zensaren's members take is that centre line, so the element's ends are the
        // section's own line's, not the joint's.
        var (cx, cy) = CardinalOffset(mb.Cardinal, section);
        var off = across * cx + depth * cy;
        // The element's own line out of the joint's, which the file says where it runs.
        var baseA = mb.Start - off;
        var baseB = mb.End - off;
        // The class the element already has, else the one the file's type names; either
        // stands only where the geometry allows it, else the element is a member.
        var existing = m.Get(id);
        // An existing element keeps its class as the first choice. Only new ones take the class
        // from the file's type text, where a short text containing "col" also means a column.
        var cls = existing?.Class ?? (mb.Type.ToLowerInvariant() switch
        {
            var t when t.Contains("column") || (t.Contains("col") && t.Length <= 4) => "IfcColumn",
            var t when t.Contains("beam") || t.Contains("girder") || t.Contains("joist") => "IfcBeam",
            _ => "ZensarenSteelMember",
        });
        var standing = Math.Abs(u.Z) > 1 - 1e-6;
        var laid = Math.Abs(u.Z) < 1e-6 && Vec3.Dot(depth, Vec3.UnitZ) > 1 - 1e-6;
        cls = cls switch
        {
            "IfcColumn" when standing && (u.Z > 0 || !Handed(section)) && !flip => "IfcColumn",
            "IfcBeam" when laid => "IfcBeam",
            _ => "ZensarenSteelMember",
        };
        if (existing != null && existing.Class != cls)
            notes.Warn(cls == "ZensarenSteelMember"
                    ? "elements that no longer fit their class as the file has them, made again as a member under their ids"
                    : "elements that no longer fit their class as the file has them, made again as a " + cls[3..].ToLowerInvariant() + " under their ids",
                "„" + existing.Name + "”, " + Item(mb));
        var typeClass = cls switch { "IfcColumn" => "IfcColumnType", "IfcBeam" => "IfcBeamType", _ => "ZensarenSteelMemberType" };
        var material = MaterialFor(ctx, mb.Grade, section);
        // The member's type: what the element keeps of its own, if it has one that
        // already reads it, else the one in the model that names the same profile and
        // material, else a new one.
        Entity type;
        // The element's current type is kept when it still matches the profile and material.
        // Re-importing then does not move it onto another equal type.
        if (existing?.Class == cls && m.RelatingOf(id, "IfcRelDefinesByType") is { } oldType
            && Section.From(oldType.Attrs["section"]) is { } known && SameProfile(known, section)
            && (material == null || (string?)oldType.Attrs["material"] == Materials.Find(m, material)?.Id))
            type = oldType;
        else
            type = TypeFor(ctx, typeClass, section, material);

        var attrs = existing?.Class == cls ? existing.CloneAttrs() : new JsonObject();
        var storey = existing?.Class == cls ? Spatial.StoreyOf(m, id) : null;
        Entity storey2;
        string predefined;

        switch (cls)
        {
            case "IfcColumn" when standing:
            {
                // The column stands on its lower end.
                var (lo, hi) = baseA.Z <= baseB.Z ? (baseA, baseB) : (baseB, baseA);
                storey2 = storey ?? StoreyAt(m, lo.Z);
                var facing = Vec3.Cross(depth, Vec3.UnitZ);
                var turn = Math.Atan2(facing.Y, facing.X) * 180 / Math.PI;
                attrs["at"] = J2(new Vec2(lo.X, lo.Y));
                attrs["rotation"] = (JsonNode)R(Math.Round(turn, 9));
                var baseOff = lo.Z - storey2.Num("elevation");
                if (Math.Abs(baseOff) > 1e-9) attrs["baseOffset"] = (JsonNode)R(baseOff);
                else attrs.Remove("baseOffset");
                var height = hi.Z - lo.Z;
                // Height is written only when it was already stored, when it differs from the
                // type's or storey's default (3 when the storey has none), or when the column has
                // a base offset.
                if (attrs["height"] != null || Math.Abs(height - (type.NumOrNull("height") ?? storey2.Num("height", 3))) > 1e-9
                    || Math.Abs(baseOff) > 1e-9)
                    attrs["height"] = (JsonNode)R(height);
                predefined = "COLUMN";
                break;
            }
            case "IfcBeam":
            {
                // The beam runs on the top line of its section, placed against the top
                // of its storey.
                var a = baseA + depth * (section.Depth / 2);
                var b = baseB + depth * (section.Depth / 2);
                // End offsets are added only for Zensaren-written files, and only when they lie along
                // the member. Sideways offsets would move the beam off its line.
                if (zensarenFile && IsAlong(mb.StartOffset, u) && IsAlong(mb.EndOffset, u))
                {
                    a += mb.StartOffset;
                    b += mb.EndOffset;
                }
                var top = a.Z;
                // The beam's storey is the highest one lying more than 1 mm below its top. A beam
                // top at a floor level therefore belongs to the storey beneath.
                storey2 = storey ?? Spatial.Storeys(m).LastOrDefault(x => x.Num("elevation") < top - 1e-3)
                    ?? Spatial.Storeys(m).First();
                attrs["start"] = J2(a.Xy);
                attrs["end"] = J2(b.Xy);
                attrs["topOffset"] = (JsonNode)R(top - storey2.Num("elevation") - storey2.Num("height", 3));
                attrs.Remove("arc");
                if (flip) attrs["flipped"] = (JsonNode)true; else attrs.Remove("flipped");
                predefined = "BEAM";
                break;
            }
            default:
            {
                // Any other member keeps its two ends in space, about its storey, and is
                // exported as an IfcMember.
                var insertion = mb.Cardinal == 1 ? "center" : mb.Cardinal == 8 ? "top" : mb.Cardinal == 2 ? "bottom" : "center";
                var shift = insertion switch { "top" => depth * (section.Depth / 2), "bottom" => depth * (-section.Depth / 2), _ => Vec3.Zero };
                var a0 = baseA + shift;
                var b0 = baseB + shift;
                storey2 = storey ?? StoreyAt(m, Math.Min(a0.Z, b0.Z));
                var z0 = storey2.Num("elevation");
                // The reference direction for the twist is global X for a vertical member, else
                // the horizontal perpendicular to the line.
                var along = standing ? new Vec3(1, 0, 0) : new Vec3(-u.Y, u.X, 0).Normalized();
                var sideways = Vec3.Cross(u, along);
                var twist = Math.Atan2(Vec3.Dot(across, sideways), Vec3.Dot(across, along)) * 180 / Math.PI;
                attrs["exportAs"] = (JsonNode)"IfcMember";
                attrs["start"] = J3(a0 with { Z = a0.Z - z0 });
                attrs["end"] = J3(b0 with { Z = b0.Z - z0 });
                attrs["rotation"] = (JsonNode)R(Math.Round(twist, 9));
                attrs["insertion"] = (JsonNode)insertion;
                if (flip) attrs["flipped"] = (JsonNode)true; else attrs.Remove("flipped");
                var t = mb.Type.Trim().ToUpperInvariant();
                // An existing element keeps its predefined type unless the file's type text names
                // a specific one. "MEMBER" never counts as specific.
                predefined = (existing?.Class == cls && existing.PredefinedType is { } pt &&
                              !SteelModule.Predefined.Any(p => t.Contains(p) && p != "MEMBER"))
                    ? pt
                    : SteelModule.Predefined.FirstOrDefault(p => t.Contains(p) && p != "MEMBER") ?? "MEMBER";
                break;
            }
        }

        // What the file cuts off the ends, for a profiled element not kept from before.
        if (existing?.Class != cls && section.IsProfile
            && (Math.Abs(mb.StartCutback) > 1e-6 || Math.Abs(mb.EndCutback) > 1e-6))
            attrs["steelEnds"] = SteelEnd.Json2(
                new SteelEnd(R(-mb.StartCutback), "square", 0, 0, null, 0, 0, false, false),
                new SteelEnd(R(-mb.EndCutback), "square", 0, 0, null, 0, 0, false, false));

        return (cls, Commit(ctx, mb, id, source, existing, cls, attrs, predefined, storey2, type, relate));
    }

    /// <summary>
    /// Writes the attributes a member is made, updated or made again with, and the
    /// placement and the type it stands on: dropped quietly when already there, so the
    /// steelwork the model has made round them is kept.
    /// </summary>
    static string Commit(ICommandContext ctx, SdnfMember mb, string id, string source,
        Entity? existing, string cls, JsonObject attrs, string predefined,
        Entity storey, Entity type, Relations relate)
    {
        // The stamp with the member number and source is what the next import's keyed lookup
        // matches on.
        attrs[Key] = new JsonObject { ["id"] = mb.Id, ["source"] = source };
        string how;
        if (existing != null && existing.Class == cls)
        {
            ctx.Replace(existing.With(null, attrs, predefined));
            how = "updated";
        }
        else
        {
            // A class change removes the element and adds it again under the same id. Its
            // relations are restored below.
            if (existing != null) ctx.Remove(id);
            var n = mb.PieceMark.Length > 0 ? mb.PieceMark : existing?.Name ?? type.Name;
            ctx.Add(new Entity(id, cls, n, attrs, predefined));
            how = existing != null ? "remade" : "made";
        }
        var m = ctx.Model;
        // Relations are queued only when they differ from the current ones. Nothing is written
        // into the model until Flush.
        if (Spatial.StoreyOf(m, id)?.Id != storey.Id)
            relate.Add("IfcRelContainedInSpatialStructure", storey.Id, id);
        if (m.RelatingOf(id, "IfcRelDefinesByType")?.Id != type.Id)
            relate.Add("IfcRelDefinesByType", type.Id, id);
        return how;
    }

    // ---- the section -----------------------------------------------------------

    /// <summary>
    /// The section a member stands on: the library's, else a placeholder kept under the
    /// file's own name until the file gives it one.
    /// </summary>
    static Section SectionOf(IModelView m, SdnfMember mb, ISet<string> unknown)
    {
        if (SdnfProfiles.Resolve(m, mb.Size) is { } s) return s;
        // An empty size becomes "?". All sizeless members then share one placeholder.
        var p = SdnfProfiles.Placeholder(mb.Size.Length > 0 ? mb.Size : "?");
        unknown.Add(p.Name);
        return p;
    }

    /// <summary>
    /// The arched element a member AM line runs under, a level beam along the centre
    /// line, its ends where the file says and the side the file's arc is on, or nothing
    /// when its arc is not one Zensaren's arches make (one lying out of the level plane, or
    /// a section turned).
    /// </summary>
    static (string Cls, string How)? Curved(ICommandContext ctx, SdnfMember mb, SdnfArc arc, string id, string source, bool zensarenFile,
        ISet<string> unknown, SdnfProtocol notes, Relations relate)
    {
        var m = ctx.Model;
        var section = SectionOf(m, mb, unknown);
        // A file Zensaren wrote keeps the offsets of the ends apart from them.
        var a0 = mb.Start;
        var b0 = mb.End;
        // The straight path adds offsets only if they lie along the line. Here they are always
        // added for Zensaren files.
        if (zensarenFile)
        {
            a0 += mb.StartOffset;
            b0 += mb.EndOffset;
        }
        var centre = arc.Centre;
        var axis = arc.Normal.Length > 1e-9 ? arc.Normal.Normalized() : Vec3.UnitZ;
        if ((a0 - centre).Length < 1e-3 || (b0 - centre).Length < 1e-3)
        {
            notes.Skip("curved members with their ends on their centre", Item(mb));
            return null;
        }
        // The line sweeps about the axis the way the file's sense says.
        var turnAxis = arc.Sweep < 0 ? -axis : axis;
        var (across, depth, flip) = Frame(Vec3.Cross(turnAxis, a0 - centre).Normalized(),
            mb.Orientation, mb.Rotation, mb.MirrorX, mb.MirrorY);
        if (!Handed(section)) flip = false;
        // Only level arcs are taken: a vertical axis, both ends and the centre at one height, and
        // the section's depth pointing up.
        if (Math.Abs(axis.Z) <= 1 - 1e-6 || Math.Abs(a0.Z - b0.Z) >= 1e-6 || Math.Abs(a0.Z - centre.Z) >= 1e-6
            || Vec3.Dot(depth, Vec3.UnitZ) <= 1 - 1e-6)
        {
            notes.Skip("curved members arching out of a level plane or with their section turned (" + "Zensaren's curved members are level beams with their sections upright)", Item(mb) + ", " + mb.Size);
            return null;
        }
        var (cx, cy) = CardinalOffset(mb.Cardinal, section);
        // The element's circle: a circle about the file's axis, radius set by the
        // section's offset from its cardinal and by where the file's ends stand on
        // the file's circle.
        var gc = centre.Xy;
        var ends = (a0.Xy - centre.Xy).Normalized();
        var other = (b0.Xy - centre.Xy).Normalized();
        double radius;
        Vec2 q0, q1;
        var up = turnAxis.Z > 0;
        {
            var r0 = (a0 - centre).Length;
            var offAx = Vec3.Dot(across, (a0 - centre).Normalized());
            // The radius is moved by the section's sideways cardinal offset along the radial
            // direction. Example: r0 = 5, offAx = 1, cx = 0.1 gives radius 4.9.
            radius = r0 - offAx * cx;
            q0 = gc + ends * radius;
            q1 = gc + other * radius;
        }
        var top = a0.Z - cy + section.Depth / 2;
        // The sweep the element carries, out of the two ends about the element's
        // circle and the way the file sweeps.
        var sweep = Math.Atan2(Vec2.Cross(ends, other), Vec2.Dot(ends, other));
        if (!up) sweep = -sweep;
        // A sweep of zero or less is taken as going the long way round, so 2π is added.
        if (sweep <= 1e-9) sweep += 2 * Math.PI;
        // The rise is the sagitta r(1−cos(θ/2)), signed by the turn direction. Example: r = 10, θ
        // = π/2 gives about 2.93.
        var rise = radius * (1 - Math.Cos(sweep / 2)) * (up ? -1 : 1);
        var chord = (q1 - q0).Length;
        // A rise over ten chords means a near-full circle, which the chord-and-rise form cannot
        // hold.
        if (chord < 1e-3 || Math.Abs(rise) > 10 * chord)
        {
            notes.Skip("curved members closing nearly a full circle (Zensaren's curved beams do not)", Item(mb));
            return null;
        }

        var existing = m.Get(id);
        if (existing != null && existing.Class != "IfcBeam")
            notes.Warn("elements curved in the file, made again as curved beams under their ids",
                "„" + existing.Name + "”, " + Item(mb));
        var material = MaterialFor(ctx, mb.Grade, section);
        Entity type;
        if (existing?.Class == "IfcBeam" && m.RelatingOf(id, "IfcRelDefinesByType") is { } oldType
            && Section.From(oldType.Attrs["section"]) is { } known && SameProfile(known, section)
            && (material == null || (string?)oldType.Attrs["material"] == Materials.Find(m, material)?.Id))
            type = oldType;
        else
            type = TypeFor(ctx, "IfcBeamType", section, material);

        var storey = existing?.Class == "IfcBeam" ? Spatial.StoreyOf(m, id) : null;
        storey ??= Spatial.Storeys(m).LastOrDefault(x => x.Num("elevation") < top - 1e-3)
            ?? Spatial.Storeys(m).First();

        var attrs = existing?.Class == "IfcBeam" ? existing.CloneAttrs() : new JsonObject();
        attrs["start"] = J2(q0);
        attrs["end"] = J2(q1);
        attrs["topOffset"] = (JsonNode)R(top - storey.Num("elevation") - storey.Num("height", 3));
        attrs["arc"] = (JsonNode)R(rise);
        if (flip) attrs["flipped"] = (JsonNode)true;
        else attrs.Remove("flipped");

        return ("IfcBeam", Commit(ctx, mb, id, source, existing, "IfcBeam", attrs, "BEAM", storey, type, relate));
    }

    /// <summary>
    /// The points of a loop, without a last one that repeats the first.
    /// </summary>
    static List<Vec3> Open(IReadOnlyList<(Vec3 Point, double Info)> loop)
    {
        var open = loop.Select(x => x.Point).ToList();
        // The closing point is dropped only when it is within 1e-9 of the first. A single point
        // stays.
        if (open.Count > 1 && (open[^1] - open[0]).Length < 1e-9) open.RemoveAt(open.Count - 1);
        return open;
    }

    /// <summary>
    /// Replaces the holes the model's element has with the file's own, leaving it alone
    /// when it has none and the file brings none.
    /// </summary>
    static int SetHoles(ICommandContext ctx, string id, IReadOnlyList<SdnfHole> holes, SdnfProtocol notes)
    {
        var e = ctx.Model.Get(id);
        if (e == null) return 0;
        var made = new List<MemberHole>();
        if (holes.Count > 0)
        {
            var ax = MemberAxes.Of(ctx.Model, e);
            if (ax == null)
            {
                foreach (var h in holes)
                    notes.Skip("holes in curved members (Zensaren cuts holes in straight members)",
                        $"hole {h.Id} in „{e.Name}”{At(h.Line)}");
            }
            else
            {
                // The face loops are in the model's own axes, about the element's own end.
                var origin = MemberHoles.Origin(ctx.Model, e, ax);
                foreach (var h in holes)
                {
                    var a = Open(h.Top);
                    var top = a;
                    var b = Open(h.Bottom);
                    // Top and bottom loops need the same count, and their first points must
                    // differ, since the difference sets the depth. A round hole needs a positive
                    // radius; a polygon needs at least 3 vertices.
                    if (top.Count == 0 || b.Count != top.Count || (top[0] - b[0]).Length < 1e-6
                        || (h.Periphery == 2 ? !(h.Top[0].Bulge > 0) : top.Count < 3))
                    {
                        notes.Skip("holes with no shape or no depth",
                            $"hole {h.Id} in „{e.Name}”{At(h.Line)}");
                        continue;
                    }
                    if (h.Top.Any(x => x.Bulge == 2) && h.Periphery != 2)
                        notes.Warn("holes whose curved edges came in straight between their vertices",
                            $"hole {h.Id}{At(h.Line)}");
                    made.Add(new MemberHole(h.Id, h.Periphery == 2 ? h.Top[0].Bulge : 0,
                        [.. top.Select(p => MemberHoles.Local(ax, origin, p))],
                        [.. b.Select(p => MemberHoles.Local(ax, origin, p))]));
                }
            }
        }
        // An element with no holes, getting none, is left untouched, so no replace is recorded.
        if (made.Count == 0 && e.Attrs["holes"] == null) return 0;
        var attrs = e.CloneAttrs();
        if (made.Count == 0) attrs.Remove("holes");
        else attrs["holes"] = MemberHoles.Write(made);
        ctx.Replace(e.With(null, attrs));
        return made.Count;
    }

    static bool IsAlong(Vec3 offset, Vec3 u)
        => offset.Length < 1e-9 || Vec3.Cross(offset, u).Length < 1e-6 * Math.Max(1, offset.Length);

    // ---- the plate -------------------------------------------------------------

    /// <summary>
    /// The loop tuples Zensaren's attributes carry, each point with the edge it goes out
    /// along: 1 straight, 2 round.
    /// </summary>
    public static JsonArray LoopJson(IReadOnlyList<(Vec3 Point, double Info)> loop)
        => new(loop.Select(x => (JsonNode)new JsonArray(R(x.Point.X), R(x.Point.Y), R(x.Point.Z), R(x.Info))).ToArray());

    public static List<(Vec3 Point, double Info)> LoopOf(JsonNode? n)
        => n is not JsonArray a
            ? new()
            : a.OfType<JsonArray>().Where(x => x.Count >= 4)
                .Select(x => (new Vec3(Json.Number(x[0]) ?? 0, Json.Number(x[1]) ?? 0, Json.Number(x[2]) ?? 0),
                    Json.Number(x[3]) ?? 0))
                .ToList();

    /// <summary>
    /// The plate the file describes, with its holes, as a tessellated body and the
    /// attributes that go back to the file: the number of holes it took, or -1 when it
    /// has no shape Zensaren can build or its id is held by another kind of element.
    /// </summary>
    static int Plate(ICommandContext ctx, SdnfPlate p, string id, string source,
        IReadOnlyList<SdnfHole> holes, SdnfProtocol notes, Relations relate)
    {
        // The outline and the way the plate is swept: a round plate its circle and the
        // step between its two centres, a flat one its top face and either the step to
        // its bottom face or its thickness off the connect point.
        List<Vec3>? outline;
        Vec3 sweep;
        if (p.Periphery == 2 && p.Top.Count > 0)
        {
            var c = p.Top[0].Point;
            var other = p.Bottom.Count > 0 ? p.Bottom[0].Point : c;
            var r = p.Top[0].Bulge;
            sweep = other - c;
            // A round plate whose two centres coincide falls back to sweeping +Z by its thickness.
            if (sweep.Length < 1e-9) sweep = new Vec3(0, 0, p.Thickness);
            outline = r > 0 ? MemberHoles.Ring(c, sweep, r) : null;
        }
        else
        {
            var face = Open(p.Top);
            var back = Open(p.Bottom);
            if (face.Count < 3)
            {
                outline = null;
                sweep = Vec3.Zero;
            }
            else
            {
                if (back.Count == face.Count) sweep = back[0] - face[0];
                else
                {
                    var n = VecMath.NewellNormal(face).Normalized();
                    // Connect point −1 shifts the face down by the full thickness, 1 keeps it, and
                    // anything else centres the plate on it. The face is then swept by
                    // n·thickness.
                    var offset = p.ConnectPoint == -1 ? -p.Thickness : p.ConnectPoint == 1 ? 0 : -p.Thickness / 2;
                    face = face.Select(x => x + n * offset).ToList();
                    sweep = n * p.Thickness;
                }
                outline = face;
            }
        }
        if (outline == null || sweep.Length < 1e-9) return -1;
        var normal = VecMath.NewellNormal(outline).Normalized();
        // d is zero when the sweep lies in the plate's plane. The hole projection below would then
        // divide by zero, but a nonzero sweep from the extrusion normally avoids this.
        var d = Vec3.Dot(normal, sweep);
        var (e1, e2) = VecMath.PlaneBasis(normal);
        var face2 = outline.Select(q => new Vec2(Vec3.Dot(q - outline[0], e1), Vec3.Dot(q - outline[0], e2))).ToList();
        var cuts = new List<IReadOnlyList<Vec3>>();
        var made = new JsonArray();
        foreach (var h in holes)
        {
            // A hole that does not reach through the plate, a recess the file draws from
            // one face, the plates Zensaren makes take no part of.
            if (h.Thickness > 1e-9 && h.Thickness < p.Thickness - 1e-4)
            {
                notes.Skip("recesses: holes less deep than their plate, which Zensaren's plates do not take",
                    $"hole {h.Id}{At(h.Line)}, {h.Thickness * 1000:0.#} mm into plate {p.Id}, {p.Thickness * 1000:0.#} mm thick");
                continue;
            }
            List<Vec3> circle;
            if (h.Periphery == 2)
            {
                if (h.Top.Count == 0 || h.Top[0].Bulge <= 0)
                {
                    notes.Skip("round holes with no radius", $"hole {h.Id}{At(h.Line)}");
                    continue;
                }
                var along = h.Bottom.Count > 0 && (h.Bottom[0].Point - h.Top[0].Point).Length > 1e-9
                    ? h.Bottom[0].Point - h.Top[0].Point
                    : sweep;
                circle = MemberHoles.Ring(h.Top[0].Point, along, h.Top[0].Bulge);
            }
            else
            {
                circle = Open(h.Top);
                if (circle.Count < 3) { notes.Skip("holes with fewer than three vertices", $"hole {h.Id}{At(h.Line)}"); continue; }
                if (h.Top.Any(x => x.Bulge == 2))
                    notes.Warn("holes whose curved edges came in straight between their vertices",
                        $"hole {h.Id}{At(h.Line)}");
            }
            // Onto the plane of the plate's outline, along the sweep.
            circle = circle.Select(x => x + sweep * (Vec3.Dot(normal, outline[0] - x) / d)).ToList();
            // Every projected vertex must lie inside the outline. A hole that crosses the edge is
            // skipped, not clipped.
            if (!circle.All(q => Polygon2.Contains(face2, new Vec2(Vec3.Dot(q - outline[0], e1), Vec3.Dot(q - outline[0], e2)))))
            {
                notes.Skip("holes not inside their plate", $"hole {h.Id} in plate {p.Id}{At(h.Line)}");
                continue;
            }
            cuts.Add(circle);
            made.Add(new JsonObject
            {
                ["id"] = h.Id,
                ["periphery"] = h.Periphery,
                ["thickness"] = R(h.Thickness),
                ["top"] = LoopJson(h.Top),
                ["bottom"] = LoopJson(h.Bottom),
            });
        }
        var s = Prism.Extrude(outline, cuts, sweep, "plate");
        if (s == null) return -1;
        var mesh = Tessellator.Tessellate(s, 20);
        var pos = new List<Vec3>(mesh.Positions.Length / 3);
        // Flat position and index arrays are read in steps of three, and any trailing remainder is
        // ignored.
        for (var i = 0; i + 2 < mesh.Positions.Length; i += 3)
            pos.Add(new Vec3(mesh.Positions[i], mesh.Positions[i + 1], mesh.Positions[i + 2]));
        var tri = new List<(int, int, int)>(mesh.Indices.Length / 3);
        for (var i = 0; i + 2 < mesh.Indices.Length; i += 3)
            tri.Add((mesh.Indices[i], mesh.Indices[i + 1], mesh.Indices[i + 2]));

        var gradeName = MaterialFor(ctx, p.Grade, Section.Rectangle(1, 1));
        var material = Materials.Ensure(ctx, gradeName ?? "Steel");

        var name = p.PieceMark.Length > 0 ? p.PieceMark : "Plate";
        var attrs = new JsonObject
        {
            ["plate"] = p.Id,
            ["source"] = source,
            ["def"] = new JsonObject
            {
                ["connect"] = p.ConnectPoint,
                ["type"] = p.Type,
                ["grade"] = p.Grade,
                ["thickness"] = R(p.Thickness),
                ["periphery"] = p.Periphery,
                ["top"] = LoopJson(p.Top),
                ["bottom"] = LoopJson(p.Bottom),
            },
        };
        if (made.Count > 0) attrs["holes"] = made;

        var body = Zensaren.Platform.StoredBodies.Write([(name, Materials.ColorOf(ctx.Model, material.Id), pos, tri)]);
        var pp = new JsonObject { ["Plate"] = p.Id.ToString(Inv), ["Type"] = p.Type, ["Grade"] = p.Grade, ["Thickness"] = Math.Round(p.Thickness * 1000, 3).ToString("0.###", Inv) + " mm" };
        var props = new JsonObject
        {
            ["body"] = body,
            [Key] = attrs,
            ["properties"] = new JsonObject { ["SDNF"] = pp },
        };
        if (made.Count > 0) ((JsonObject)((JsonObject)props["properties"]!)["SDNF"]!)["Holes"] = made.Count.ToString(Inv);

        if (ctx.Model.Get(id) is { } existing)
        {
            // An id held by a non-plate element is left alone and reported as a shapeless plate
            // through -1.
            if (existing.Class != "IfcPlate") return -1;
            ctx.Replace(existing.With(name, props));
        }
        else ctx.Add(new Entity(id, "IfcPlate", name, props, "USERDEFINED"));

        // On the storey its lowest point is on, so the schedules floor it properly.
        var elevation = pos.Count > 0 ? pos.Min(x => x.Z) : 0;
        var storey = StoreyAt(ctx.Model, elevation);
        if (Spatial.StoreyOf(ctx.Model, id)?.Id != storey.Id)
            relate.Add("IfcRelContainedInSpatialStructure", storey.Id, id);
        return made.Count;
    }

    /// <summary>
    /// The joins a batch of elements means, gathered and written once, with the model not
    /// searched through for which each were already there.
    /// </summary>
    private sealed class Relations
    {
        /// <summary>
        /// Joins are grouped by kind and relating element, and written in first-seen order. The
        /// output is therefore deterministic.
        /// </summary>
        readonly Dictionary<(string Kind, string Relating), List<string>> _by = new();
        readonly List<(string Kind, string Relating)> _order = new();

        public void Add(string relationClass, string relating, string related)
        {
            if (!_by.TryGetValue((relationClass, relating), out var set))
            {
                _by[(relationClass, relating)] = set = new();
                _order.Add((relationClass, relating));
            }
            set.Add(related);
        }

        public void Flush(ICommandContext ctx)
        {
            foreach (var key in _order)
                EditRelations.RelateAll(ctx, key.Kind, key.Relating, _by[key]);
            _by.Clear();
            _order.Clear();
        }
    }
}
