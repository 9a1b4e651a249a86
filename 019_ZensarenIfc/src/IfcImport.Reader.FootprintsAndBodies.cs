/*
 * Reads the parts of an IFC product that the importer needs: its footprint outline, a door or
 * window's operation, its material layers or constituents, and its triangulated bodies. Footprint
 * keeps the lowest triangles of the product's shape and chains the edges that only one of those
 * triangles uses into rings. The material lookups read STEP arguments by position and fall back
 * from the product's own definition to its type's. Read measures each body's bounds, hash and
 * flatness on the full mesh before simplifying it, and adds its triangle counts to totals that all
 * reads share. SharedRead builds each shared body once per key, and SeeThrough makes each
 * see-through material once per style.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
    private sealed partial class Reader
    {
        /// <summary>
        /// Returns closed outline rings sorted by absolute area, largest first, or null when there
        /// are fewer than three boundary edges or no ring closes; the rings come from the product's
        /// shape, with booleans passed through to model.Shape.
        /// </summary>
        private List<List<Vec2>> Footprint(int product,
            ISolidBooleans booleans = null)
        {
            // Item1 of the shape is the list of pieces, and each piece's Item1 is a mesh with
            // Vertices and Triangles.
            var triangles = model.Shape(product, booleans).Item1;
            // Edges of the body's lowest faces, grouped by their endpoints'
            // keys: an edge used only once lies on the footprint's outline
            var edges = new Dictionary<(long, long, long, long),
                (Vec2 From, Vec2 To, int Count)>();
            // Only the body's low faces (the footprint's level)
            var low = double.MaxValue;
            foreach (var piece in triangles)
            foreach (var p in piece.Item1.Vertices) low = Math.Min(low, p.Z);
            foreach (var piece in triangles)
            {
                var g = piece.Item1;
                foreach (var tri in g.Triangles)
                {
                    var (a, b, c) = (g.Vertices[tri.Item1],
                        g.Vertices[tri.Item2], g.Vertices[tri.Item3]);
                    // A triangle counts only if all three corners lie within 0.01 of the lowest Z.
                    // With low = 0, a wall triangle reaching Z 3 is skipped, while a bottom face
                    // at Z 0.005 is kept.
                    if (Math.Max(a.Z, Math.Max(b.Z, c.Z)) > low + 0.01)
                        continue;
                    foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                    {
                        var from = new Vec2(p.X, p.Y);
                        var to = new Vec2(q.X, q.Y);
                        // Points are compared by PointKey rather than by exact coordinates, so
                        // nearly equal corners of neighbouring triangles meet.
                        var ka = PointKey(from);
                        var kb = PointKey(to);
                        // Ordering the two keys makes A→B and B→A one entry, so an edge shared by
                        // two bottom triangles reaches Count 2 and drops out of the outline.
                        var key = ka.CompareTo(kb) < 0
                            ? (ka.Item1, ka.Item2, kb.Item1, kb.Item2)
                            : (kb.Item1, kb.Item2, ka.Item1, ka.Item2);
                        // The direction seen first is the one that is kept; the ring walk below
                        // follows edges in either direction.
                        edges[key] = edges.TryGetValue(key, out var seen)
                            ? (seen.From, seen.To, seen.Count + 1)
                            : (from, to, 1);
                    }
                }
            }
            var boundary = edges.Values
                .Where(x => x.Count == 1).Select(x => (x.From, x.To)).ToList();
            if (boundary.Count < 3) return null;
            // Chain the boundary edges into closed rings
            var rings = new List<List<Vec2>>();
            // Each pass takes the first edge left and walks from its end through any edge touching
            // the current point, removing each edge it uses, until it is back at the start.
            while (boundary.Count > 0)
            {
                var (start, end) = boundary[0];
                boundary.RemoveAt(0);
                var ring = new List<Vec2> { start };
                var current = end;
                var guard = 0;
                // The guard caps a walk at 100000 steps; each step searches every edge still left.
                while (guard < 100000 && PointKey(current) != PointKey(start))
                {
                    var next = boundary.FindIndex(e =>
                        PointKey(e.From) == PointKey(current) ||
                        PointKey(e.To) == PointKey(current));
                    // No edge continues the chain, so the walk stops open; the edges it consumed
                    // are not restored.
                    if (next < 0) break;
                    ring.Add(current);
                    var (f, t) = boundary[next];
                    // An edge may be stored pointing either way, so the walk moves on to whichever
                    // end is not the current point.
                    current = PointKey(f) == PointKey(current) ? t : f;
                    boundary.RemoveAt(next);
                    guard++;
                }
                // A ring is kept only if it closed on its start and has at least three points; it
                // is cleaned with a 1e-6 tolerance.
                if (PointKey(current) == PointKey(start) && ring.Count >= 3)
                    rings.Add(Footprints.Clean(ring, 1e-6));
            }
            // Largest outline first
            return rings.Count > 0
                ? rings.OrderByDescending(r => Math.Abs(Polygon2.SignedArea(r))).ToList()
                : null;
        }

        /// <summary>
        /// A value counts as set only when it is non-null, non-empty and not NOTDEFINED.
        /// </summary>
        private static bool Defined(string v) =>
            v != null && v.Length > 0 && v != "NOTDEFINED";

        /// <summary>The operation of a door or window: the filling's own
        /// enum wins when set; otherwise a door or window type's
        /// predefined operation with its user-defined text, then a door
        /// style's operation or a window style's construction
        /// type.</summary>
        private (string, string) Operation(StepEntity filler, StepEntity type)
        {
            // The filling's operation enum is argument 11 and its text is argument 12; checking
            // that Args.Count is above 12 keeps both indexes in range. Each source is tried only
            // when the one before is unset.
            if (filler.Args.Count > 12 &&
                Enum(filler[11]) is { } enumeration && Defined(enumeration))
                return (enumeration, Str(filler[12]));
            // For a door or window type, the enum is argument 10 and the text is argument 12. Door
            // styles read argument 8 and window styles read argument 9, and neither gives text.
            if ((type?.Type is "IFCDOORTYPE" or "IFCWINDOWTYPE") &&
                type.Args.Count > 12 &&
                Enum(type[10]) is { } overridden && Defined(overridden))
                return (overridden, Str(type[12]));
            if (type?.Type == "IFCDOORSTYLE" &&
                Enum(type[8]) is { } door && Defined(door)) return (door, null);
            if (type?.Type == "IFCWINDOWSTYLE" &&
                Enum(type[9]) is { } window && Defined(window))
                return (window, null);
            return (null, null);
        }

        /// <summary>A product's material constituents, in the product's
        /// constituent set or else its type's.</summary>
        private List<(string Name, string Material)> Constituents(int id,
            int? typeId)
        {
            var definition = materialOf?.GetValueOrDefault(id);
            // Any definition on the product that is not a constituent set is replaced by the
            // type's, and the type's is used only if it is a constituent set.
            if (definition?.Type != "IFCMATERIALCONSTITUENTSET")
                definition = typeId is { } type &&
                    materialOf?.GetValueOrDefault(type) is
                        { Type: "IFCMATERIALCONSTITUENTSET" } typeDefinition
                    ? typeDefinition
                    : null;
            if (definition == null) return null;
            var result = new List<(string Name, string Material)>();
            // Argument 2 holds the constituents. Each gives its name from argument 0 and its
            // material from argument 2; unnamed constituents, materials that are not IFCMATERIAL
            // and unnamed materials are all skipped.
            foreach (var item in Items(definition[2]))
            {
                var name = Str(item[0]);
                if (string.IsNullOrEmpty(name)) continue;
                if (stepFile.Get(item[2]) is { Type: "IFCMATERIAL" } material)
                {
                    var materialName = Str(material[0]);
                    if (!string.IsNullOrEmpty(materialName))
                        result.Add((name, materialName));
                }
            }
            // Returns null rather than an empty list when no named pair was found.
            return result.Count > 0 ? result : null;
        }

        /// <summary>A product's material, in the product's definition or
        /// else its type's: a layer set's layers (through a usage, with its
        /// direction sense and offset), a profile set's first material, one
        /// material, a list's first, or a constituent set's first.</summary>
        private (List<(string Material, double Thickness, bool Core)> Layers,
            string Material, (bool Negative, double Inner)? Stacking) MaterialOf(
            int id, int? typeId)
        {
            // Unlike Constituents, a definition of any kind on the product wins, and the type's is
            // read only when the product has none.
            var definition = materialOf?.GetValueOrDefault(id) ??
                (typeId is { } type ? materialOf?.GetValueOrDefault(type) : null);
            if (definition == null) return (null, null, null);
            var set = definition.Type == "IFCMATERIALLAYERSETUSAGE"
                ? stepFile.Get(definition[0])
                : definition.Type == "IFCMATERIALLAYERSET" ? definition : null;
            if (set != null)
            {
                // Each layer reads its material from argument 0 (named "Material" when the
                // material or its name is missing), its thickness through Length from argument 1,
                // and whether argument 5 reads "Core".
                var layers = Items(set[0]).Select(l =>
                {
                    var material = stepFile.Get(l[0]);
                    return (Str(material?[0]) ?? "Material", Length(l[1]),
                        Str(l[5]) == "Core");
                }).ToList();
                // Stacking is set only through a usage: argument 2 gives the direction sense
                // (NEGATIVE or not) and argument 3 the offset. A bare layer set returns a null
                // Stacking.
                return (layers, null,
                    definition.Type == "IFCMATERIALLAYERSETUSAGE"
                        ? (Enum(definition[2]) == "NEGATIVE",
                            Length(definition[3]))
                        : null);
            }
            if (definition.Type is "IFCMATERIALPROFILESETUSAGE" or
                "IFCMATERIALPROFILESETUSAGETAPERING")
                set = stepFile.Get(definition[0]);
            else if (definition.Type == "IFCMATERIALPROFILESET") set = definition;
            if (set != null)
            {
                // Argument 2 of the profile set lists the profiles, and argument 2 of each profile
                // is its material; the first one that resolves to an IFCMATERIAL gives the name.
                var profile = Items(set[2]).Select(p => stepFile.Get(p[2]))
                    .FirstOrDefault(m => m?.Type == "IFCMATERIAL");
                return (null, profile is { } m ? Str(m[0]) : null, null);
            }
            if (definition.Type == "IFCMATERIAL")
                return (null, Str(definition[0]), null);
            if (definition.Type == "IFCMATERIALLIST" &&
                Items(definition[0]).FirstOrDefault() is { } item)
                return (null, Str(item[0]), null);
            // Unlike the profile branch, the first constituent's material is not checked to be an
            // IFCMATERIAL.
            if (definition.Type == "IFCMATERIALCONSTITUENTSET" &&
                Items(definition[2]).FirstOrDefault() is { } constituent &&
                stepFile.Get(constituent[2]) is { } material2)
                return (null, Str(material2[0]), null);
            return (null, null, null);
        }

        /// <summary>The stored bodies of the parts, coloured by their
        /// styles' colours; a part whose style is see-through gets its
        /// see-through material.</summary>
        private JsonObject Stored(IEdit edit,
            IEnumerable<(string Name, string Material, IReadOnlyList<Vec3> Vertices,
                IReadOnlyList<(int I, int J, int K)> Triangles)> parts)
        {
            // The parts are listed first so that part i lines up with storedParts[i] after
            // writing.
            var list = parts.ToList();
            var stored = StoredBodies.Write(list.Select(p =>
                (p.Name, IfcModel.Opacity(p.Material).Item1, p.Vertices,
                    p.Triangles)));
            // Without a parts array, nothing can be given a see-through material, so the written
            // bodies are returned as they are.
            if (stored["parts"] is not JsonArray storedParts) return stored;
            for (var i = 0; i < list.Count && i < storedParts.Count; i++)
            {
                var (hex, opacity) = IfcModel.Opacity(list[i].Material);
                // Opaque parts keep only the hex colour passed to Write.
                if (opacity >= 1) continue;
                if (storedParts[i] is JsonObject part)
                    part["material"] =
                        SeeThrough(edit, list[i].Material, hex, opacity);
            }
            return stored;
        }

        /// <summary>The stored bodies of the parts, coloured by their
        /// styles' colours.</summary>
        private static JsonObject Colours(
            IEnumerable<(string Name, string Material, IReadOnlyList<Vec3> Vertices,
                IReadOnlyList<(int I, int J, int K)> Triangles)> parts) =>
            StoredBodies.Write(parts.Select(p =>
                (p.Name, IfcModel.Opacity(p.Material).Item1, p.Vertices,
                    p.Triangles)));

        /// <summary>The material stored for a see-through style: the one
        /// named for the style, or else "IFC {colour} {percent}%", found or
        /// made with the colour, and given the style's transparency when it
        /// has none. Remembered per style.</summary>
        private string SeeThrough(IEdit edit, string key, string hex,
            double opacity)
        {
            // Cached per style key, so every part with that style shares one material id.
            if (seeThrough.TryGetValue(key, out var existing)) return existing;
            // With no style name, hex "#a1b2c3" and opacity 0.4 give "IFC A1B2C3 40%".
            var name = model.StyleNames.GetValueOrDefault(key) ??
                $"IFC {hex.TrimStart('#').ToUpperInvariant()} " +
                $"{Math.Round(100 * opacity)}%";
            // An existing material of that name is reused before a new one is made with the
            // colour.
            var stored = Platform.Materials.Find(edit.Model, name) ??
                Platform.Materials.Ensure(edit, name, hex);
            // A transparency already on the material is kept; otherwise opacity 0.4 stores 0.6,
            // rounded to three decimals.
            if (stored.Attrs["transparency"] == null)
            {
                var attrs = stored.CloneAttrs();
                attrs["transparency"] = Math.Round(1 - opacity, 3);
                edit.Replace(stored.With(null, attrs, null));
            }
            return seeThrough[key] = stored.Id;
        }

        private BodyRead Read(
            List<(string Name, string Material, IReadOnlyList<Vec3> Vertices,
                IReadOnlyList<(int I, int J, int K)> Triangles)> raw)
        {
            // Without parts there are no bounds to measure, so the shared empty result is
            // returned.
            if (raw.Count == 0) return BodyRead.Empty;
            var min = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new Vec3(double.MinValue, double.MinValue, double.MinValue);
            long read = 0;
            // One pass finds the bounding box over every vertex of every part and counts the
            // triangles read.
            foreach (var part in raw)
            {
                read += part.Triangles.Count;
                foreach (var v in part.Vertices)
                {
                    min = new Vec3(Math.Min(min.X, v.X), Math.Min(min.Y, v.Y),
                        Math.Min(min.Z, v.Z));
                    max = new Vec3(Math.Max(max.X, v.X), Math.Max(max.Y, v.Y),
                        Math.Max(max.Z, v.Z));
                }
            }
            // The centre is the middle of the box: min (0,0,0) and max (4,2,3) give (2,1,1.5).
            var center = new Vec3(
                (min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
            // The hash, measured from min, is computed only when the Dedupe or Duplicates option
            // asks for it; otherwise it is null.
            var hash = options.Dedupe || options.Duplicates ? Hash(raw, min) : null;
            var flat = options.Flat && IsFlat(raw);
            // Hash and flatness run on the full-fidelity mesh;
            // simplification decimates only what gets stored
            var stored = Simplified(raw);
            // Interlocked keeps the shared totals correct when several reads add to them at once.
            Interlocked.Add(ref trianglesRead, read);
            Interlocked.Add(ref trianglesKept, stored.Sum(p => (long)p.Triangles.Count));
            return new BodyRead(stored, hash, min, center, flat, read);
        }

        /// <summary>Decimates each part of more than 24 triangles by the
        /// options' simplification, keeping the part as it is where nothing
        /// would be left.</summary>
        private List<(string Name, string Material, IReadOnlyList<Vec3> Vertices,
            IReadOnlyList<(int I, int J, int K)> Triangles)> Simplified(
            List<(string Name, string Material, IReadOnlyList<Vec3> Vertices,
                IReadOnlyList<(int I, int J, int K)> Triangles)> raw)
        {
            // With no simplification, the same list instance is returned unchanged.
            if (options.Simplify <= 0) return raw;
            var result = new List<(string, string, IReadOnlyList<Vec3>,
                IReadOnlyList<(int I, int J, int K)>)>(raw.Count);
            foreach (var part in raw)
            {
                // Small parts carry little geometry: decimating them only makes
                // them lose their shape
                if (part.Triangles.Count <= 24) { result.Add(part); continue; }
                var (vertices, triangles) = Simplifier.Simplify(
                    part.Vertices, part.Triangles, options.Simplify);
                // When the simplifier leaves no triangles, the original part is kept in its place.
                result.Add(triangles.Count > 0
                    ? (part.Name, part.Material, vertices, triangles) : part);
            }
            return result;
        }

        /// <summary>
        /// Lazy with ExecutionAndPublication runs the build once per key even when threads race in
        /// GetOrAdd; a Lazy that loses the race is dropped before its Value runs.
        /// </summary>
        private BodyRead SharedRead(string key, ISolidBooleans booleans) =>
            sharedReads.GetOrAdd(key, k => new Lazy<BodyRead>(() =>
            {
                var raw = new
                    List<(string, string, IReadOnlyList<Vec3>, IReadOnlyList<(int, int, int)>)>();
                foreach (var (geometry, colour) in model.SharedBody(k, booleans))
                {
                    // Each geometry is welded, and parts left with no triangles are dropped. Every
                    // part is named "Body" and gets "#c9ced6" when it has no colour; if none
                    // remain, Read returns the empty result.
                    var welded = geometry.Welded();
                    if (welded.Triangles.Count > 0)
                        raw.Add(("Body", colour ?? "#c9ced6", welded.Vertices,
                            welded.Triangles));
                }
                return Read(raw);
            },
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }
}
