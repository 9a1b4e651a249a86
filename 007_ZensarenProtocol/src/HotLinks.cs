using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Ifc;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>
/// **Linked models** — whole project files placed inside this one.
/// Each link is a package entity that CARRIES the other file's elements
/// as its own (bodies, names, classes…), placed where the link says.
/// The other file is OPAQUE: it is read, its elements are placed and
/// written as IFC, and their identifiers are seeded so that copies stay
/// independent.
/// </summary>
public static class HotLinks
{
    public const string Kind = "zensaren";

    /// <summary>
    /// Captures the quoted 22-character identifier that is the first argument of an IFC entity
    /// line; only these identifiers are replaced in Seeded.
    /// </summary>
    static readonly Regex RootId = new(@"=\s*IFC[A-Z0-9]+\('([0-9A-Za-z_$]{22})'", RegexOptions.Compiled);

    /// <summary>
    /// How a link's elements sit in the project. X/Y move it, Degrees turns
    /// it about its own origin, Mirrored flips it across X first.
    /// </summary>
    public sealed record Placing(double X, double Y, double Degrees, bool Mirrored = false)
    {
        public System.Text.Json.Nodes.JsonObject ToJson(string seed, DateTime? modified) => new()
        {
            ["x"] = X,
            ["y"] = Y,
            ["rotation"] = Degrees,
            ["mirror"] = Mirrored,
            ["seed"] = seed,
            ["modified"] = modified?.ToString("O"),
        };

        public static Placing Of(System.Text.Json.Nodes.JsonObject? o) =>
            new(o?["x"].Number() ?? 0,
                o?["y"].Number() ?? 0,
                o?["rotation"].Number() ?? 0,
                o?["mirror"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) && b);
    }

    /// <summary>
    /// A link placed in THIS project. The other file is opaque — only its
    /// elements are taken, written as IFC at the placing — and the
    /// modified-time it is written with is what marks it changed.
    /// </summary>
    public static IfcImportResult Link(Session session, byte[] bytes,
        string name, string? path, Placing place, out Diff diff, string? existing = null)
    {
        var prior = existing is null ? null
                    : Links.Require(session.Model, existing)
                           .Attrs["options"] as System.Text.Json.Nodes.JsonObject;
        // An existing link keeps the seed recorded in its options, so relinking it gives its
        // elements the same identifiers; a new link, or one with an empty seed, gets a fresh one.
        var seed = prior?["seed"] is System.Text.Json.Nodes.JsonNode sn && sn.GetValue<string>() is { Length: > 0 } s
            ? s : Guid.NewGuid().ToString("N");
        session.Progress?.Invoke("Reading the project", 0, 0);
        var placed = Seeded(Placed(session, bytes, place), seed);
        session.Progress?.Invoke("Indexing the file", 0, 0);
        return IfcImport.Link(session, StepFile.Read(placed), name, path,
                              new IfcImportOptions(),
                              out diff, existing, Kind,
                              place.ToJson(seed, path is null || !File.Exists(path) ? null
                                           : File.GetLastWriteTimeUtc(path)));
    }

    /// <summary>
    /// Whether the named file has changed since this link last read it —
    /// its modified-time against the one recorded in the link's options;
    /// false if any of this cannot be answered (no path, no such file, no
    /// recorded time).
    /// </summary>
    public static bool Changed(Zensaren.Model.Entity link)
    {
        if (link.Str("kind") != Kind || link.Str("path") is not { } p
            || !File.Exists(p)) return false;
        // The time is compared as the same round-trip "O" string that ToJson wrote, so any
        // difference in the UTC write time counts as a change; a link without a recorded time
        // never reports a change.
        return (string?)(link.Attrs["options"] as System.Text.Json.Nodes.JsonObject)?["modified"]
                   is { } m
               && File.GetLastWriteTimeUtc(p).ToString("O") != m;
    }

    /// <summary>
    /// The file's elements AT the placing, as IFC. Elements contained in a
    /// storey that bring a stored body of their own are carried into place
    /// by <see cref="Carry"/>; the others are mirrored, turned and moved by
    /// the element transform.
    /// </summary>
    static byte[] Placed(Session host, byte[] bytes, Placing place)
    {
        using var input = new MemoryStream(bytes, false);
        // This check runs before the package is read, so an old-format file gets its own message
        // rather than the generic "not a Zensaren project" error.
        if (LegacyPackage.Is(input))
            throw new CommandException(
                "This is an old Zensaren project: open it and save it again before linking it.");
        // The position is reset because LegacyPackage.Is may have read from the stream.
        input.Position = 0;
        PackageContent content;
        try { content = ZensarenPackage.Read(input); }
        catch (Exception e) when (
            e is InvalidDataException or System.Text.Json.JsonException or KeyNotFoundException)
        { throw new CommandException("This is not a Zensaren project: " + e.Message); }
        // The host supplies the catalogue and the product; the classes are
        // the file's own.
        var source = new Session(host.Catalog, host.Product);
        var (entities, relations) = OwnAll(content);
        source.Load(entities, relations, null, content.Classes);
        // With an identity placing nothing is placed, and the file is only exported.
        if (place.X != 0 || place.Y != 0 || place.Degrees != 0 || place.Mirrored)
        {
            // Only the elements contained in the storeys are placed.
            var owned = Spatial.Storeys(source.Model)
                               .SelectMany(s => source.Model.RelatedOf(s.Id,
                                                   "IfcRelContainedInSpatialStructure"))
                               .ToList();
            // Elements that have their own stored body are moved here by editing their geometry
            // directly, and the remaining elements go through element.transform.
            Carry(source, owned.Where(StoredBodies.Has).Select(e => e.Id).ToHashSet(), place);
            var ids = new System.Text.Json.Nodes.JsonArray(
                owned.Where(e => !StoredBodies.Has(e)).Select(e => (System.Text.Json.Nodes.JsonNode)e.Id).ToArray());
            if (ids.Count > 0)
            {
                // These transforms run in the same order as Map in Carry: mirror across the line x
                // = 0, then turn about the origin, then move.
                if (place.Mirrored)
                    source.Execute("element.transform", new System.Text.Json.Nodes.JsonObject
                    {
                        ["ids"] = ids.DeepClone(), ["op"] = "mirror",
                        ["a"] = new System.Text.Json.Nodes.JsonArray(0, 0),
                        ["b"] = new System.Text.Json.Nodes.JsonArray(0, 1)   // the line x = 0
                    }, out _);
                if (place.Degrees != 0)
                    source.Execute("element.transform", new System.Text.Json.Nodes.JsonObject
                    {
                        ["ids"] = ids.DeepClone(), ["op"] = "rotate",
                        ["center"] = new System.Text.Json.Nodes.JsonArray(0, 0),
                        ["angle"] = place.Degrees
                    }, out _);
                if (place.X != 0 || place.Y != 0)
                    source.Execute("element.transform", new System.Text.Json.Nodes.JsonObject
                    {
                        ["ids"] = ids, ["op"] = "move",
                        ["by"] = new System.Text.Json.Nodes.JsonArray(place.X, place.Y)
                    }, out _);
            }
        }
        using var buffer = new MemoryStream();
        IfcExport.Write(source, buffer, "link.ifc");
        return buffer.ToArray();
    }

    static (List<Zensaren.Model.Entity> Entities, List<Zensaren.Model.Relation> Relations) OwnAll(
        PackageContent content)
    {
        // The file's own links go; the elements of its hidden links go with
        // them, those of the others stay as the file's own.
        var hidden = content.Entities.Where(e => e.Class == "ZensarenLink"
            && e.Attrs["visible"] is System.Text.Json.Nodes.JsonValue j && j.TryGetValue<bool>(out var v) && !v)
                                     .Select(e => e.Id).ToHashSet();
        // Every link entity of the source file is dropped, together with the elements of its
        // hidden links; elements of its visible links lose their linkId and become the file's own.
        var gone = content.Entities.Where(e => e.Class == "ZensarenLink" || e.Str("linkId") is { } l && hidden.Contains(l))
                                   .Select(e => e.Id).ToHashSet();
        var entities = new List<Zensaren.Model.Entity>();
        foreach (var e in content.Entities)
        {
            if (gone.Contains(e.Id)) continue;
            if (e.Str("linkId") is null) { entities.Add(e); continue; }
            var attrs = e.CloneAttrs();
            attrs.Remove("linkId");
            entities.Add(e.With(attrs: attrs));
        }
        var relations = new List<Zensaren.Model.Relation>();
        foreach (var r in content.Relations)
        {
            // A relation whose relating side is gone is dropped; otherwise its dropped related ids
            // are filtered out, and the relation is dropped if none remain.
            if (gone.Contains(r.Relating)) continue;
            var related = r.Related.Where(x => !gone.Contains(x)).ToList();
            if (related.Count > 0) relations.Add(r with { Related = related });
        }
        return (entities, relations);
    }

    /// <summary>
    /// Moves the stored bodies, the instance transforms and the plan drawing
    /// of the given elements to the placing, mirrored across X first when
    /// set. A mirror also flips each triangle's winding, so the faces still
    /// point outward, and bakes a shared body into the element.
    /// </summary>
    static void Carry(Session source, IReadOnlySet<string> ids, Placing place)
    {
        if (ids.Count == 0) return;
        var c = Math.Cos(place.Degrees * Math.PI / 180);
        var s = Math.Sin(place.Degrees * Math.PI / 180);
        source.Edit("Place", edit =>
        {
            (double X, double Y) Map(double x0, double y)
            {
                // The mirror comes first, then the turn, then the move, which is the same order
                // the element transforms use below, so both kinds of element land in the same
                // place.
                var x = place.Mirrored ? -x0 : x0;
                // For example, with Degrees = 90 and no move, the point (1, 0) maps to (0, 1).
                return (x * c - y * s + place.X, x * s + y * c + place.Y);
            }

            void Rewrite(JsonObject part, double[] v, int[] t)
            {
                var written = StoredBodies.WritePart((string?)part["name"] ?? "Body",
                                                     (string?)part["color"] ?? "#cccccc", v, t);
                part.Remove("v");
                part.Remove("t");
                part["v64"] = written["v64"]!.DeepClone();
                part["t64"] = written["t64"]!.DeepClone();
            }

            void Body(JsonNode? node)
            {
                switch (node)
                {
                    case JsonArray list:
                        foreach (var item in list) Body(item);
                        break;
                    case JsonObject o when o["parts"] is JsonArray parts:
                        foreach (var part in parts.OfType<JsonObject>())
                        {
                            var (v, t) = StoredBodies.ReadPart(part);
                            for (var i = 0; i + 2 < v.Length; i += 3)
                                (v[i], v[i + 1]) = Map(v[i], v[i + 1]);
                            // Negating x turns each triangle inside out, so two of its corners are
                            // swapped to keep the faces pointing outward.
                            if (place.Mirrored)
                                for (var i = 0; i + 2 < t.Length; i += 3)
                                    (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
                            Rewrite(part, v, t);
                        }
                        break;
                    case JsonObject o:
                        foreach (var (_, child) in o) Body(child);
                        break;
                }
            }

            void Points(JsonArray? pts)
            {
                if (pts is null) return;
                for (var i = 0; i + 1 < pts.Count; i += 2)
                {
                    var (x, y) = Map(pts[i].Number() ?? 0, pts[i + 1].Number() ?? 0);
                    // Plan points are rounded to 4 places and plan angles to 3.
                    pts[i] = Math.Round(x, 4);
                    pts[i + 1] = Math.Round(y, 4);
                }
            }

            foreach (var id in ids)
            {
                var e = edit.Model.Get(id);
                var attrs = e.CloneAttrs();
                Body(attrs["body"]);
                Body(attrs["bodyUncut"]);
                Body(attrs["ifcOpenings"]);
                var instance = StoredBodies.InstanceOf(e);
                // A mirror cannot be kept as a transform on a shared body, so the shared body is
                // copied, put through the instance transform and then through the placing, and
                // stored on the element as its own body.
                if (place.Mirrored && instance is { } baked)
                {
                    var body = edit.Model.Get(baked.Item1).Attrs["body"]!.DeepClone();
                    foreach (var part in body["parts"]!.AsArray().OfType<JsonObject>())
                    {
                        var (v, t) = StoredBodies.ReadPart(part);
                        for (var i = 0; i + 2 < v.Length; i += 3)
                        {
                            var p = StoredBodies.Apply(baked.Item2, new Vec3(v[i], v[i + 1], v[i + 2]));
                            (v[i], v[i + 1], v[i + 2]) = (p.X, p.Y, p.Z);
                        }
                        Rewrite(part, v, t);
                    }
                    Body(body);
                    attrs["body"] = body;
                    // Once the body is baked the element no longer refers to the shared body, so
                    // both the reference and its transform go.
                    attrs.Remove("bodyOf");
                    attrs.Remove("xf");
                }
                else if (instance is { } shared)
                {
                    var xf = shared.Item2;
                    var moved = xf.ToArray();
                    for (var i = 0; i < 4; i++)
                    {
                        // The first three triples are the axes, which only turn with the placing;
                        // the fourth is the origin, which also moves. The mirror is not applied
                        // here, because a mirrored placing bakes the body instead.
                        var (x, y) = i < 3
                            ? (xf[i * 3] * c - xf[i * 3 + 1] * s, xf[i * 3] * s + xf[i * 3 + 1] * c)
                            : Map(xf[i * 3], xf[i * 3 + 1]);
                        moved[i * 3] = x;
                        moved[i * 3 + 1] = y;
                    }
                    attrs["xf"] = StoredBodies.WriteXf(moved);
                }
                if (attrs["plan2d"] is JsonObject plan2d && plan2d["plan"] is JsonArray plan)
                    foreach (var item in plan.OfType<JsonObject>())
                    {
                        Points(item["pts"] as JsonArray);
                        foreach (var loop in (item["loops"] as JsonArray)?.OfType<JsonArray>()
                                             ?? Enumerable.Empty<JsonArray>())
                            Points(loop);
                        if (item["angle"].Number() is { } angle)
                            item["angle"] = Math.Round((place.Mirrored ? -angle : angle) + place.Degrees, 3);
                    }
                edit.Replace(e.With(attrs: attrs));
            }
        });
    }

    /// <summary>
    /// The IFC text with each root identifier replaced by one derived from
    /// the seed and the old identifier, so that every link of the same file
    /// gets its own identifiers, the same on each reading.
    /// </summary>
    public static byte[] Seeded(byte[] ifc, string seed)
    {
        // Latin1 maps each byte to one char and back, so the round trip keeps every byte of the
        // file that was not replaced.
        var text = Encoding.Latin1.GetString(ifc);
        var ids = RootId.Matches(text).Select(m => m.Groups[1].Value)
                        .Distinct()
                        .ToDictionary(id => id,
                            id => Zensaren.Model.GlobalId.FromGuid(new Guid(System.Security.Cryptography.MD5.HashData(
                                Encoding.UTF8.GetBytes(seed + "/" + id)))));
        // Rewrites every quoted 22-character token, not only the root ones matched above, but only
        // tokens found in the map change, so other strings that happen to be 22 characters long
        // stay as they are.
        var guids = Regex.Replace(text, @"'([0-9A-Za-z_$]{22})'",
            m => ids.TryGetValue(m.Groups[1].Value, out var g) ? "'" + g + "'" : m.Value);
        return Encoding.Latin1.GetBytes(guids);
    }
}
