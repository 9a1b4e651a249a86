/*
 * Turns the panel choice stored on a roof entity into a laid panel layout and renders that layout
 * as JSON. ChoiceOf reads the "panels" attribute, and Of resolves its profile and calls Lay inside
 * a per-revision cache, turning an ArgumentException into null. Lay first calls Planes, which
 * solves the roof, splits its planes where junction cuts take part of them, and collects holes,
 * wall faces and takeoff data. Lay then builds faces and edges, applies the per-plane skip and
 * phase rules, gathers warnings, and runs the panel, takeoff, rainwater and flat-sheet
 * calculations in that order. FacesOf and FacesJson read and write the per-plane rules, and ToJson
 * writes a finished Layout.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zensaren.RoofPanels;

using Zensaren.Architecture;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>Roof panel layout support. It holds the choice stored on a roof entity, the builder that turns a roof into a panel layout, and the layout's JSON form.</summary>
public static class RoofPanels
{
    /// <summary>The attribute the panel choice is stored under.</summary>
    public const string Key = "panels";
    /// <summary>
    /// Shared by every call to Of; the factory Of gives it returns null for a failed layout, so the
    /// value type allows null.
    /// </summary>
    private static readonly RevisionCache<Layout?> Cache = new();

    /// <summary>The per-plane exceptions stored under a choice's "faces" object, keyed by plane id.</summary>
    public static Dictionary<string, FaceRule> FacesOf(JsonNode? n)
    {
        // Plane ids are compared ordinally, the same order FacesJson writes them in.
        var rules = new Dictionary<string, FaceRule>(StringComparer.Ordinal);
        // Null or non-object input gives an empty set of rules rather than an error.
        if (n is not JsonObject o)
            return rules;
        foreach (var (id, node) in o)
        {
            if (node is not JsonObject face)
                continue;
            // Skip counts only when it reads as the boolean true; a missing or non-boolean value
            // leaves it false.
            var skip = face["skip"] is JsonValue v && v.TryGetValue<bool>(out var s) && s;
            // Phase is rounded to whole millimetres (12.6 gives 13); a missing, NaN or infinite
            // value gives no phase.
            int? phase = Json.Number(face["phase"]) is { } ph && double.IsFinite(ph) ? (int)Math.Round(ph) : null;
            // An entry with neither a skip nor a phase, such as {"skip": false}, is dropped, so
            // the result holds real exceptions only.
            if (skip || phase.HasValue)
                rules[id] = new(skip, phase);
        }
        return rules;
    }

    /// <summary>The per-plane exceptions as JSON, or null where there are none.</summary>
    public static JsonObject? FacesJson(IReadOnlyDictionary<string, FaceRule> rules)
    {
        // Returning null lets the caller leave the "faces" key out of the choice altogether.
        if (rules.Count == 0)
            return null;
        var o = new JsonObject();
        // Writing in ordinal id order makes the same rules always give the same JSON.
        foreach (var (id, rule) in rules.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var face = new JsonObject();
            // Only a true skip and a present phase are written; a rule with neither would write an
            // empty object, which FacesOf drops on reading.
            if (rule.Skip)
                face["skip"] = true;
            if (rule.Phase is { } phase)
                face["phase"] = phase;
            o[id] = face;
        }
        return o;
    }

    /// <summary>The panel choice stored on the roof, or null where none was made.</summary>
    public static Choice? ChoiceOf(Entity roof)
    {
        // Without a non-empty profile there is no choice, whatever the other keys hold.
        if (roof.Attrs[Key] is not JsonObject o || (string?)o["profile"] is not { Length: > 0 } p)
            return null;
        // maxLength and downpipes are cast to int, which truncates (6.9 gives 6) rather than
        // rounding as the phase does.
        return new(p, (string?)o["color"], Json.Number(o["maxLength"]) is { } ml ? (int)ml : null,
            (string?)o["support"], (string?)o["ridge"], (string?)o["fixing"],
            (string?)o["drainage"], Json.Number(o["downpipes"]) is { } dp ? (int)dp : null, Json.Number(o["rain"]), FacesOf(o["faces"]));
    }

    /// <summary>The material name for a profile in a colour; an unknown colour falls back to the profile's first one.</summary>
    public static string MaterialName(PanelProfile p, string? color)
    {
        // A colour code with no match falls back to the profile's first colour; a profile with no
        // colours gets the generic painted-sheet name.
        var pick = p.Colors.FirstOrDefault(c => c.Code == color) ?? p.Colors.FirstOrDefault();
        if (pick == null)
            return p.Name + ", painted sheet";
        return p.Name + ", " + pick.Name;
    }

    /// <summary>The id of the panel material, added to the model where it is not there yet.</summary>
    public static string EnsureMaterial(IEdit edit, PanelProfile p, string? color)
    {
        // The material is looked up by name, so every roof using the same profile and resolved
        // colour shares one material entity.
        var name = MaterialName(p, color);
        if (Materials.Find(edit.Model, name) is { } found)
            return found.Id;
        // The colour is picked the same way as in MaterialName, so the stored rgb belongs to the
        // colour the name shows; a fixed grey is used when the profile has no colours.
        var rgb = (p.Colors.FirstOrDefault(c => c.Code == color) ?? p.Colors.FirstOrDefault())?.Rgb ?? "#6b6f73";
        var material = new Entity(edit.NewId(), "IfcMaterial", name, new JsonObject
        {
            ["color"] = rgb,
            ["texture"] = "none",
            ["category"] = "Metal",
            ["roughness"] = 0.6,
            ["metalness"] = 0.1,
            ["description"] = p.Name + " roof panels, painted steel sheet. Made by the roof panel layout; the maker's colour, indicative.",
        }, null);
        // The new material goes into the same edit, so it is added together with whatever the
        // caller changes.
        edit.Add(material);
        return material.Id;
    }

    /// <summary>How many accessory pieces of a stock length, lapped, cover a run.</summary>
    public static int PieceCount(double length, double stock, double lap)
    {
        // Each piece after the first adds stock minus lap, so that difference must be positive and
        // the lap non-negative.
        if (stock <= 0 || lap < 0 || lap >= stock)
            throw new ArgumentException("An accessory's useful length is positive.");
        // Written as a negation so that NaN, zero and negative lengths all give no pieces.
        if (!(length > 0))
            return 0;
        // Pieces = ceil((length − lap) / (stock − lap)): with length 5, stock 3 and lap 0.1, 4.9 /
        // 2.9 = 1.69 gives 2. The small epsilon keeps an exact fit (length 5.9) at 2 instead of 3,
        // and Max(1, …) gives one piece for a run shorter than the lap.
        return Math.Max(1, (int)Math.Ceiling((length - lap) / (stock - lap) - 1e-10));
    }

    /// <summary>The roof's planes, split where junction cuts take part of them, with the junctions, abutments, holes and the roof's takeoff data.</summary>
    public static (PlaneSet? Roof, string? Message) Planes(Entity roof, IModelView m)
    {
        var r = Roof.Resolve(roof, m);
        if (r == null)
            return (null, "The roof needs at least 3 corners.");
        // A flat roof has no slope to cover; a barrel is curved.
        if (r.Flat)
            return (null, "A flat roof takes no panels.");
        if (r.Barrel)
            return (null, "A barrel roof takes no panels yet: its covering is curved.");
        // Solving gives the roof's planes as 3D polygons, indexed in the same order the cuts use.
        var (sh, why) = Roof.Solve(r);
        if (sh == null)
            return (null, why ?? "The roof cannot be solved.");
        // Each cut names the plane it takes part of, holds its plan region and says whether it is
        // an abutment (Under) or a junction.
        var cuts = RoofJunctions.Cuts(r, sh, m);
        var planes = new List<IReadOnlyList<Vec3>>();
        // Parallel to planes: for each kept polygon, the index of the solved plane it came from,
        // so split parts share one index.
        var planeOf = new List<int>();
        var junctions = new List<(Vec2 A, Vec2 B)>();
        var under = new List<(Vec2 A, Vec2 B)>();
        var holes = new List<RoofHole>();
        for (var i = 0; i < sh.Planes.Count; i++)
        {
            var pts = sh.Planes[i].Points;
            var own = cuts.Where(c => c.Plane == i).ToList();
            if (own.Count == 0)
            {
                planes.Add(pts);
                planeOf.Add(i);
                continue;
            }
            // The Newell normal gives the plane's orientation, which Z below needs to lift plan
            // points back onto the slope.
            var n = VecMath.NewellNormal(pts);
            // A vertical plane has no plan to cut.
            if (Math.Abs(n.Z) < 1e-9)
            {
                planes.Add(pts);
                planeOf.Add(i);
                continue;
            }
            var o = pts[0];
            // Solves n · (p − o) = 0 for z at plan point p; this divides by n.Z, which is why
            // vertical planes are passed through uncut above.
            double Z(Vec2 p) => o.Z - (n.X * (p.X - o.X) + n.Y * (p.Y - o.Y)) / n.Z;
            Vec3 Lift(Vec2 p) => new(p.X, p.Y, Z(p));
            // The cut is done in plan: parts are what is left of the plane, and inner are cut
            // regions lying wholly inside it.
            var (parts, inner) = PlanTrim.Difference(pts.Select(p => p.Xy).ToList(), own.Select(c => (IReadOnlyList<Vec2>)c.Region).ToList());
            foreach (var part in parts)
            {
                planes.Add(part.Select(Lift).ToList());
                planeOf.Add(i);
            }
            // Every edge of every cut region, closed by wrapping k + 1 to 0, becomes an abutment
            // edge when the cut is Under and a junction edge otherwise.
            foreach (var cut in own)
                for (var k = 0; k < cut.Region.Length; k++)
                    (cut.Under ? under : junctions).Add((cut.Region[k], cut.Region[(k + 1) % cut.Region.Length]));
            // A cut wholly inside the plane leaves a hole; it is named after the cuts that make it.
            foreach (var hole in inner)
            {
                // The mean of the hole's vertices, used as an inside point for the containment
                // test below.
                var mid = new Vec2(hole.Average(q => q.X), hole.Average(q => q.Y));
                // A cut belongs to the hole when one of its vertices lies inside the hole or
                // within 1e-6 of a hole vertex, or when its region holds the hole's mean point.
                var rings = own.Where(x => x.Region.Any(q => Polygon2.Contains(hole, q) || hole.Any(h => (h - q).Length < 1e-6))
                        || Polygon2.Contains(new ReadOnlySpan<Vec2>(x.Region), mid))
                    .ToList();
                // Where no cut matches, every cut on the plane is credited with the hole.
                if (rings.Count == 0)
                    rings = own;
                // Ids run roof-1, roof-2 and on across all planes in order; the hole is marked
                // "under" when any cut that makes it is an abutment.
                holes.Add(new(
                    $"roof-{holes.Count + 1}",
                    "Roof",
                    rings.Any(x => x.Under) ? "under" : "roof",
                    i,
                    [.. hole.Select(Lift)],
                    [.. rings.Select(x => x.Region.Select(Lift).ToList())]));
            }
        }
        // Roof windows and dormers cut their own holes.
        var placed = RoofOpenings.Place(roof, sh, m, []);
        // Window and dormer holes keep the opening's own id and refer to the solved plane index,
        // with the hole itself as its only ring.
        foreach (var w in placed)
            holes.Add(new(w.Opening.Id, w.Opening.Name, w.Opening.Kind == "dormer" ? "dormer" : "window", w.Host.PlaneIndex, w.Hole, [w.Hole]));
        // Snow guard length is the sum of the segment lengths, or null when there are none.
        var snow = RoofParts.SnowGuards(r, sh, placed);
        // Only rafter framing members count towards the rafter length.
        var members = RoofParts.Framing(r, sh, placed).Where(x => x.Role == "rafter").ToList();
        // Rafter spacing defaults to 0.8 and is held at 0.3 or more; the window count leaves
        // dormers out.
        var data = new Takeoff.RoofData(
            snow.Count > 0 ? snow.Sum(x => (x.Item2 - x.Item1).Length) : null,
            members.Count > 0 ? members.Sum(x => x.Length) : null,
            Math.Max(.3, roof.NumOrNull("rafterSpacing") ?? .8),
            placed.Count(x => x.Opening.Kind == "window"));
        // The roof's thickness is passed as the covering's lift.
        return (new PlaneSet(planes, planeOf, junctions, under, WallFaces(roof, m), holes, r.Thickness, data), null);
    }

    /// <summary>The vertical faces of every straight wall, except walls that list this roof among their roofs; each wall gives its two sides and its two ends.</summary>
    public static List<WallFace> WallFaces(Entity roof, IModelView m)
    {
        var walls = new List<WallFace>();
        foreach (var e in m.OfClass("IfcWall"))
        {
            // A wall that lists this roof among its roofs is left out.
            if (e.Attrs["roofIds"] is JsonArray ids && ids.Any(x => (string?)x == roof.Id))
                continue;
            // An arc wall has no one straight face to abut, so it is left out.
            if (PathCurve.Of(e).IsArc)
                continue;
            Vec2 a = Walls.Start(e), b = Walls.End(e);
            var length = (b - a).Length;
            // A wall shorter than 1e-6 has no direction to build faces from.
            if (length < 1e-6)
                continue;
            var section = Walls.Section(m, e);
            // The section's smallest From and largest To are the offsets of the wall's two outer
            // faces across its axis.
            var lo0 = section.Min(x => x.From);
            var hi0 = section.Max(x => x.To);
            // d is the unit direction from start to end and n its perpendicular; the faces are
            // built from these.
            var d = (b - a) * (1 / length);
            var n = d.Perp;
            var z0 = Spatial.Base(m, e);
            Vec3 P(Vec2 q) => new(q.X, q.Y, z0);
            var top = z0 + Walls.HeightOf(m, e);
            Vec3 along = new(d.X, d.Y, 0), across = new(n.X, n.Y, 0);
            // The two sides run along the wall over 0..length at offsets lo0 and hi0; the two ends
            // sit at the start and end points and span lo0..hi0 across, all from base z0 to the
            // top.
            walls.Add(new(P(a + n * lo0), along, across, 0, length, z0, top));
            walls.Add(new(P(a + n * hi0), along, across, 0, length, z0, top));
            walls.Add(new(P(a), across, along, lo0, hi0, z0, top));
            walls.Add(new(P(b), across, along, lo0, hi0, z0, top));
        }
        return walls;
    }

    /// <summary>The roof's layout for its stored choice, cached per model revision; null where there is no choice or the layout fails.</summary>
    public static Layout? Of(Entity roof, IModelView m)
    {
        var c = ChoiceOf(roof);
        // With no choice stored the cache is not consulted at all.
        if (c == null)
            return null;
        return Cache.Get(roof, m, v =>
        {
            try
            {
                // The profile is resolved by its id and capped at the choice's maximum length, and
                // the choice's takeoff options and plane rules go with it.
                return Lay(roof, v, PanelProfiles.Resolve(JsonValue.Create(c.Profile), v).WithMaxLength(c.MaxLength), c.Color, c.Options, c.Faces);
            }
            catch (ArgumentException)
            {
                return null;
            }
        });
    }

    /// <summary>Lays the profile's panels on the roof, applying the per-plane exceptions, and works out the takeoff, drainage and flat sheet.</summary>
    public static Layout Lay(Entity roof, IModelView m, PanelProfile profile, string? color, Takeoff.Options? options = null, IReadOnlyDictionary<string, FaceRule>? rules = null)
    {
        var (set, why) = Planes(roof, m);
        if (set == null)
            throw new ArgumentException(why ?? "The roof cannot be solved.");
        // The profile's valley gap is in millimetres and the faces are in metres.
        var (all, edges) = RoofFaces.Read(set.Planes, profile.ValleyGap / 1000d, set.Junctions, set.PlaneOf, set.Walls, set.Abutments, set.Lift, set.Holes);
        if (all.Count == 0)
            throw new ArgumentException("The roof has no sloped plane to lay panels on.");
        var warnings = new List<string>();
        rules ??= new Dictionary<string, FaceRule>();
        // Rules for plane ids the roof no longer has only produce a warning, in ordinal order so
        // the warnings are stable.
        foreach (var id in rules.Keys.Where(k => all.All(f => f.Id != k)).Order(StringComparer.Ordinal))
            warnings.Add($"Roof plane {id} has an exception but the roof has no such plane any more: it is left aside.");
        var faces = all.Where(f => !rules.TryGetValue(f.Id, out var rule) || !rule.Skip).ToList();
        // Skipped faces are the remaining faces, found by reference.
        var skipped = all.Where(f => !faces.Contains(f)).ToList();
        if (faces.Count == 0)
            throw new ArgumentException("Every roof plane is left without panels.");
        var kept = faces.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        // An edge is laid when at least one of its faces is kept; with nothing skipped the edge
        // list is used as it is.
        var laid = skipped.Count == 0 ? edges : edges.Where(e => e.Faces.Any(kept.Contains)).ToList();
        foreach (var face in faces)
        {
            if (!rules.TryGetValue(face.Id, out var rule) || rule.Phase is not { } phase)
                continue;
            // The rule's phase is in millimetres and the face takes metres.
            face.FixedPhase = phase / 1000d;
            if (PanelLayout.LeavesSliver(face, profile, face.FixedPhase.Value))
                warnings.Add(string.Create(CultureInfo.InvariantCulture, $"Roof plane {face.Id}: the fixed phase of {phase} mm leaves a strip of eave narrower than 22 cm."));
        }
        // A plane at a hip or a valley needs the profile's steeper least pitch.
        var jointed = laid.Where(e => e.Kind is "valley" or "hip").SelectMany(e => e.Faces).ToHashSet();
        foreach (var face in faces)
        {
            // For a unit normal N.Z is the cosine of the pitch, so a shallower plane has a larger
            // N.Z. With a least pitch of 15° (cos 0.966) a 10° plane (N.Z 0.985) is warned of; the
            // 1e-6 lets a plane exactly at the least pitch pass.
            var least = jointed.Contains(face.Id) ? profile.MinPitchHipValley : profile.MinPitch;
            if (face.N.Z > Math.Cos(least * Math.PI / 180) + 1e-6)
                warnings.Add(string.Create(CultureInfo.InvariantCulture, $"Roof plane {face.Id} ({face.PitchDegrees:0.#}°) is under {profile.Name}'s least pitch of {least:0.#}°."));
        }
        // Only a given colour the profile does not list is warned of; the layout then falls back
        // as MaterialName does.
        if (color != null && profile.Colors.Count > 0 && !profile.Colors.Any(c => c.Code == color))
            warnings.Add($"{profile.Name} is not made in {color}.");
        var result = PanelLayout.Lay(faces, laid, profile);
        var data = set.Data;
        // Skipped planes take their share of the rafters and snow guards with them.
        if (skipped.Count > 0)
        {
            // The kept share of plane area scales the rafter and snow guard lengths: 60 m² kept of
            // 80 m² gives 0.75. Null lengths stay null, and windows are recounted from the kept
            // faces' holes.
            var share = faces.Sum(f => Clip.Area(f.Poly)) / Math.Max(1e-9, all.Sum(f => Clip.Area(f.Poly)));
            data = data with
            {
                RafterLength = data.RafterLength * share,
                Snow = data.Snow * share,
                Windows = faces.Sum(f => f.Holes.Count(h => h.Of.Kind == "window")),
            };
        }
        // With no options given, every takeoff setting is left unset.
        var opts = options ?? new Takeoff.Options(null, null, null, null, null, null);
        var takeoff = Takeoff.Of(profile, faces, laid, result, data, opts);
        if (takeoff.RaftersEstimated)
            warnings.Add("The roof has no rafters: its counter-battens are estimated at 600 mm spacing.");
        // Drainage is worked out from every face and edge, skipped ones included, with the roof's
        // own rainwater setup.
        var drainage = Rainwater.Of(PanelProfiles.Rain, all, edges, Rainwater.Read(roof, m), takeoff.Stats, opts);
        // The flat sheet depends on the takeoff's ridge and the drainage's selected sizing, so it
        // runs after both.
        var sheets = FlatStock.Of(profile, PanelProfiles.Sheet, PanelProfiles.Rain, takeoff.Ridge, drainage.Sizing.Selected, takeoff.Stats, drainage.Counts.Angles);
        // With no colour given, the layout records the profile's first colour code.
        return new Layout(roof, profile, color ?? profile.Colors.FirstOrDefault()?.Code, faces, laid, result, warnings, takeoff)
        {
            Drainage = drainage,
            Sheets = sheets,
            Skipped = skipped,
            Rules = rules,
        };
    }

    /// <summary>
    /// Rounds JSON numbers to four decimals unless told otherwise.
    /// </summary>
    private static double R(double v, int d = 4) => Math.Round(v, d);

    private static JsonArray P3(Vec3 p) => new(R(p.X), R(p.Y), R(p.Z));

    private static JsonArray Uv(IEnumerable<Vec2> pts) => new(pts.Select(v => (JsonNode?)new JsonArray(R(v.X), R(v.Y))).ToArray());

    /// <summary>The layout as JSON: planes, edges, panels, purchase lengths, totals, takeoff, drainage and flat sheet.</summary>
    public static JsonObject ToJson(Layout l)
    {
        var p = l.Profile;
        var reuse = l.Result.Reuse;
        // Inverts the reuse map, which goes from receiving panel to its donor and shift, into a
        // map from donor to receiver.
        var donates = reuse.ToDictionary(kv => kv.Value.Item1, kv => kv.Key);
        var j = new JsonObject { ["roofId"] = l.Roof.Id, ["profile"] = p.ToJson(), ["color"] = l.Color };
        j["stock"] = new JsonArray(l.Result.Stock.Select(n => (JsonNode?)n).ToArray());
        // Laid and skipped faces are listed together in ordinal id order, with skip set only on
        // the skipped ones.
        j["faces"] = new JsonArray(l.Faces.Concat(l.Skipped).OrderBy(f => f.Id, StringComparer.Ordinal).Select(f =>
        {
            var e = new JsonObject { ["id"] = f.Id, ["plane"] = f.Plane, ["pitch"] = R(f.PitchDegrees, 2), ["eave"] = R(f.Eave, 5) };
            e["skip"] = l.Skipped.Contains(f) ? (JsonNode?)true : null;
            var index = l.Faces.IndexOf(f);
            // Phase is written in millimetres to 0.1 for laid faces only; Result.Faces is read by
            // the face's index in Faces.
            e["phase"] = index >= 0 ? (JsonNode?)Math.Round(PanelLayout.PhaseOf(l.Result.Faces[index], p) * 1000, 1) : null;
            e["fixedPhase"] = l.Rules.TryGetValue(f.Id, out var rule) ? rule.Phase : null;
            e["area"] = R(Clip.Area(f.Poly), 5);
            e["coverage"] = R(Clip.Area(f.Target), 5);
            // The slope length is the largest Y of the face's outline.
            e["slopeLength"] = R(Clip.MaxY(f.Poly), 5);
            e["outline"] = Uv(f.Poly);
            e["planOutline"] = new JsonArray(f.World.Select(w => (JsonNode?)new JsonArray(R(w.X), R(w.Y))).ToArray());
            e["holes"] = new JsonArray(f.Holes.Select(h => (JsonNode?)new JsonObject
            {
                ["id"] = h.Of.Id,
                ["name"] = h.Of.Name,
                ["kind"] = h.Of.Kind,
                ["outline"] = Uv(h.Ring),
                ["plan"] = new JsonArray(h.Of.Ring.Select(w => (JsonNode?)new JsonArray(R(w.X), R(w.Y))).ToArray()),
            }).ToArray());
            return (JsonNode?)e;
        }).ToArray());
        j["edges"] = new JsonArray(l.Edges.Select(e =>
        {
            // Lap depends on the edge kind, and the accessory's stock length is converted from
            // millimetres to metres for PieceCount.
            var lap = p.AccessoryLap(e.Kind);
            var pieces = PieceCount(e.Length, p.AccessoryLength / 1000d, lap);
            return (JsonNode?)new JsonObject
            {
                ["kind"] = e.Kind,
                ["faces"] = new JsonArray(e.Faces.Select(x => (JsonNode?)x).ToArray()),
                ["length"] = R(e.Length, 6),
                ["lap"] = lap,
                ["pieces"] = pieces,
                ["joints"] = Math.Max(0, pieces - 1),
                ["a"] = P3(e.A),
                ["b"] = P3(e.B),
                ["opening"] = e.Opening,
            };
        }).ToArray());
        j[Key] = new JsonArray(l.Result.Panels.Select(x =>
        {
            // A panel not in the reuse map gets the default pair, so its donor is null and it
            // counts as bought.
            var (donor, shift) = reuse.TryGetValue(x.Id, out var d) ? d : default;
            return (JsonNode?)new JsonObject
            {
                ["id"] = x.Id,
                ["face"] = x.Face.Id,
                ["column"] = x.Col,
                ["row"] = x.Row,
                ["length"] = x.Length,
                ["buy"] = donor == null ? 1 : 0,
                ["x"] = Math.Round(x.X * 1000),
                ["y"] = Math.Round(x.Y * 1000),
                ["trimmedLength"] = Math.Round((Clip.MaxY(x.Poly) - Clip.MinY(x.Poly)) * 1000, 1),
                ["grossArea"] = R(Clip.Area(x.Poly), 5),
                ["coverage"] = R(Clip.Area(x.Net), 5),
                ["edges"] = new JsonArray(x.Tags.Select(t => (JsonNode?)t).ToArray()),
                ["donor"] = donor,
                ["shift"] = donor == null ? null : (JsonNode?)shift,
                ["donatesTo"] = donates.GetValueOrDefault(x.Id),
                ["plan"] = new JsonArray(x.Net.Select(v =>
                {
                    // Each net outline point is mapped from face coordinates to world, and only
                    // its plan X and Y are kept.
                    var w = x.Face.Xyz(v, 0);
                    return (JsonNode?)new JsonArray(R(w.X), R(w.Y));
                }).ToArray()),
                ["net"] = Uv(x.Net),
            };
        }).ToArray());
        // Panel lengths become invariant-culture string keys, in ascending length order.
        j["purchase"] = new JsonObject(l.Purchase.Select(kv => KeyValuePair.Create(kv.Key.ToString(CultureInfo.InvariantCulture), (JsonNode?)kv.Value)));
        j["installed"] = new JsonObject(l.Installed.Select(kv => KeyValuePair.Create(kv.Key.ToString(CultureInfo.InvariantCulture), (JsonNode?)kv.Value)));
        j["totals"] = new JsonObject
        {
            ["roofArea"] = R(l.RoofArea, 4),
            ["coverage"] = R(l.Coverage, 4),
            ["sheetArea"] = R(l.SheetArea, 4),
            [Key] = l.Result.Panels.Count,
            ["bought"] = l.Bought.Count(),
            ["reused"] = reuse.Count,
            ["lengths"] = l.Purchase.Count,
            ["boughtLength"] = R(l.Bought.Sum(x => x.Length) / 1000d, 3),
        };
        j["warnings"] = new JsonArray(l.Warnings.Select(w => (JsonNode?)w).ToArray());
        var lengths = new JsonObject();
        // Edge lengths summed per kind are added into the totals after the object has been built.
        foreach (var group in l.Edges.GroupBy(e => e.Kind))
            lengths[group.Key] = R(group.Sum(e => e.Length), 4);
        ((JsonObject)j["totals"]!)["edgeLengths"] = lengths;
        j["takeoff"] = TakeoffJson(l);
        if (l.Drainage is { } drainage)
            j["drainage"] = Rainwater.ToJson(drainage, PanelProfiles.Rain);
        if (l.Sheets is { } sheets)
            j["flatSheet"] = FlatStock.ToJson(sheets);
        return j;
    }

    /// <summary>
    /// Lists the supports, ridges and fixings on offer next to the selected ones, followed by
    /// per-face quantities, statistics and the item list.
    /// </summary>
    private static JsonObject TakeoffJson(Layout l)
    {
        var t = l.Takeoff;
        var p = l.Profile;
        var shared = PanelProfiles.Shared;
        var e = new JsonObject { ["support"] = t.Support?.Id, ["ridge"] = t.Ridge, ["fixing"] = t.Fixing };
        e["supports"] = new JsonArray(p.Support.Select(s => (JsonNode?)new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["kind"] = s.Kind }).ToArray());
        e["ridges"] = new JsonArray(p.Ridges.Select(r => (JsonNode?)r).ToArray());
        // A wood fixing's first item is its id and its third its name.
        e["fixings"] = new JsonArray(shared.WoodFixings.Select(w => (JsonNode?)new JsonObject { ["id"] = w.Item1, ["name"] = w.Item3 }).ToArray());
        e["battenSection"] = t.Support?.Section;
        e["counterSection"] = shared.CounterBatten.Section;
        e["raftersEstimated"] = t.RaftersEstimated;
        e["faces"] = new JsonArray(t.Faces.Select(f => (JsonNode?)new JsonObject
        {
            ["id"] = f.Id,
            ["area"] = R(f.Area, 4),
            ["membraneLaps"] = R(f.MembraneLaps, 4),
            ["battens"] = R(f.Battens, 3),
            ["rows"] = f.Rows,
            ["valleyBattens"] = f.ValleyBattens,
        }).ToArray());
        e["stats"] = new JsonObject(t.Stats.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)R(kv.Value, 6))));
        e["items"] = new JsonArray(t.Items.Select(i =>
        {
            var h = new JsonObject { ["code"] = i.Code, ["name"] = i.Name, ["group"] = i.Group, ["quantity"] = i.Quantity, ["unit"] = i.Unit };
            // A need is written, rounded to 0.01, only for items that have one.
            h["need"] = i.Need is { } need ? (JsonNode?)R(need, 2) : null;
            h["needUnit"] = i.NeedUnit;
            h["note"] = i.Note;
            return (JsonNode?)h;
        }).ToArray());
        return e;
    }

    /// <summary>A panel choice as stored on the roof.</summary>
    public sealed record Choice(string Profile, string? Color, int? MaxLength, string? Support = null, string? Ridge = null,
        string? Fixing = null, string? Drainage = null, int? Downpipes = null, double? Rain = null,
        IReadOnlyDictionary<string, FaceRule>? Faces = null)
    {
        /// <summary>
        /// Packs the choice's six takeoff settings in the order Takeoff.Options takes them.
        /// </summary>
        public Takeoff.Options Options => new(Support, Ridge, Fixing, Drainage, Downpipes, Rain);
    }

    /// <summary>A plane's exception.
    /// <para>`Skip` leaves the plane without panels, `Phase` fixes its panel phase in millimetres.</para></summary>
    public sealed record FaceRule(bool Skip, int? Phase);

    /// <summary>A roof's panel layout with its warnings, takeoff, drainage and flat sheet.</summary>
    public sealed record Layout(Entity Roof, PanelProfile Profile, string? Color, List<RoofFace> Faces, List<RoofEdge> Edges,
        PanelLayout.Result Result, List<string> Warnings, Takeoff.Result Takeoff)
    {
        public List<RoofFace> Skipped { get; init; } = new();
        public IReadOnlyDictionary<string, FaceRule> Rules { get; init; } = new Dictionary<string, FaceRule>();

        /// <summary>The panels that are not cut from another panel's offcut.</summary>
        public IEnumerable<PanelLayout.Panel> Bought => Result.Panels.Where(p => !Result.Reuse.ContainsKey(p.Id));
        /// <summary>
        /// Maps each panel length to its count, sorted by ascending length.
        /// </summary>
        public SortedDictionary<int, int> Purchase => Count(Bought);
        public SortedDictionary<int, int> Installed => Count(Result.Panels);

        private static SortedDictionary<int, int> Count(IEnumerable<PanelLayout.Panel> ps)
        {
            var counts = new SortedDictionary<int, int>();
            foreach (var panel in ps)
                counts[panel.Length] = counts.GetValueOrDefault(panel.Length) + 1;
            return counts;
        }

        /// <summary>
        /// Covers laid faces only; skipped faces do not count.
        /// </summary>
        public double RoofArea => Faces.Sum(f => Clip.Area(f.Poly));
        public double Coverage => Result.Panels.Sum(p => Clip.Area(p.Net));
        /// <summary>
        /// Length and gross width are in millimetres, so dividing by 1e6 gives square metres: 4000
        /// × 1100 gives 4.4 m².
        /// </summary>
        public double SheetArea => Bought.Sum(p => p.Length * Profile.GrossWidth / 1e6);
        public Rainwater.Result? Drainage { get; init; }
        public FlatStock.Result? Sheets { get; init; }
    }

    /// <summary>The roof's planes as laid, the plane each came from, its junction and abutment edges, the walls, holes, the covering's lift and the takeoff data.</summary>
    public sealed record PlaneSet(IReadOnlyList<IReadOnlyList<Vec3>> Planes, IReadOnlyList<int> PlaneOf,
        IReadOnlyList<(Vec2 A, Vec2 B)> Junctions, IReadOnlyList<(Vec2 A, Vec2 B)> Abutments, IReadOnlyList<WallFace> Walls,
        IReadOnlyList<RoofHole> Holes, double Lift, Takeoff.RoofData Data);
}
