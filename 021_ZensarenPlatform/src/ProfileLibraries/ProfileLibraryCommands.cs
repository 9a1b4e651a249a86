using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>Structural profile libraries: the built-in catalogue, project sections, reading a catalogue file, stocking a drawn profile.</summary>
public static class ProfileLibraryCommands
{
    static byte[] Bytes(JsonObject a)
    {
        // The file arrives base64-encoded in "data"; malformed text makes Convert.FromBase64String
        // throw a FormatException.
        var b64 = (string?)a["data"];
        if (string.IsNullOrEmpty(b64)) throw new CommandException("No file was sent.");
        return Convert.FromBase64String(b64);
    }

    /// <summary>
    /// Any request carrying a profile without a name and a kind is refused before anything else is
    /// done.
    /// </summary>
    static SectionProfile ProfileArg(JsonObject a) => SectionProfile.From(a["profile"])
        ?? throw new CommandException("No profile was sent (it needs a name and a kind).");

    public static void Register(IModuleRegistry r)
    {
        // Stocked sections are entities of this class; update and remove look them up under the
        // same name.
        r.Class(new ClassDescriptor("ZensarenSectionProfile", "Section profile", Array.Empty<FieldDescriptor>(), "#6f7d8c", "resource"));
        ProfileStandards.Register(r);

        // The built-in listing.
        r.Query("profiles.builtin", (_, _) => ProfileLibrary.BuiltIn().ToJson(true));

        // One profile expanded: dimensions, derived properties, envelope and shape.
        r.Query("profiles.properties", (_, a) =>
        {
            var p = ProfileArg(a);
            var o = ProfileProps.Table(p);
            o["profile"] = p.ToJson();
            o["section"] = p.SectionJson();
            return o;
        });

        // Catalogue summaries for the sidebar.
        r.Query("profiles.summaries", (_, a) =>
            new JsonArray((((a["profiles"] as JsonArray) ?? new JsonArray()).OfType<JsonNode>().Select(SectionProfile.From).OfType<SectionProfile>()).Select(p => (JsonNode)ProjectProfiles.WithSummary(p)).ToArray()));

        // What a catalogue file holds, read without changing a thing: how many rows and what the columns
        // most likely hold.
        r.Query("profiles.readTable", (_, a) =>
        {
            var rows = Tables.Read(Bytes(a));
            var g = ProfileTables.Guess(rows);
            var head = Math.Max(0, g.Header);
            // When the header index is past the last row there are no headings, so the list is
            // empty rather than an out-of-range read.
            var names = head < rows.Count ? rows[head] : new List<string>();
            return new JsonObject
            {
                ["header"] = g.Header,
                ["rows"] = Math.Max(0, rows.Count - head - 1),
                ["convention"] = g.Convention,
                ["system"] = g.System,
                ["layout"] = g.Layout,
                ["headings"] = new JsonArray(names.Select(h => (JsonNode)h).ToArray()),
                ["sample"] = new JsonArray(rows.Skip(head + 1).Where(x => !x.All(string.IsNullOrWhiteSpace)).Take(8)
                    .Select(x => (JsonNode)new JsonArray(x.Select(c => (JsonNode)c).ToArray())).ToArray()),
                ["map"] = new JsonObject(g.Map.Select(k => new KeyValuePair<string, JsonNode?>(k.Key, k.Value is null ? null : ProfileTables.ColumnJson(k.Value)))),
                ["fields"] = new JsonArray(ProfileTables.Fields.Select(f => (JsonNode)new JsonObject { ["key"] = f, ["dimension"] = ProfileTables.DimensionOf(f) }).ToArray()),
                ["units"] = new JsonObject(ProfileTables.Units.Select(u => new KeyValuePair<string, JsonNode?>(u.Key, new JsonArray(u.Value.Select(x => (JsonNode)x.Item1).ToArray())))),
                ["kinds"] = new JsonArray(SectionProfile.Kinds.Where(k => k != "outline").Select(k => (JsonNode)k).ToArray()),
            };
        });

        // Reads the catalogue with the choices the choose-columns step left, and returns the result as a
        // new library: the library takes the file's name, and its standard is the group sent.
        r.Query("profiles.importTable", (_, a) =>
        {
            var rows = Tables.Read(Bytes(a));
            var g = ProfileTables.Guess(rows);
            double headDbl;
            int head;
            // A header index from the request is used only when it is a number at or above zero;
            // otherwise the guessed header row, floored at 0, is taken, so an unguessed header
            // (negative) reads from the first row.
            if (Zensaren.Model.Json.Number(a["header"]) is { } hs && (headDbl = hs) >= 0) head = (int)headDbl;
            else head = Math.Max(0, g.Header);
            var map = ProfileTables.MapFrom(a["map"], g);
            var material = (string?)a["material"];
            // An unknown or missing material falls back to steel, so the library never carries a
            // material without a density.
            var mat = material is { Length: > 0 } && SectionProfile.Densities.ContainsKey(material) ? material : "steel";
            var file = (string?)a["name"];
            var name = file is { Length: > 0 } ? Path.GetFileNameWithoutExtension(file) : "Imported profiles";
            var imported = ProfileTables.Import(rows, head, map, SectionProfile.KindOf((string?)a["kind"]),
                (string?)a["family"], (string?)a["standard"], mat, (string?)a["name"]);
            var lib = new ProfileLibrary(name, null, mat, imported.Profiles)
            {
                Standard = (string?)a["group"] is { Length: > 0 } group ? group.Trim() : null,
            };
            var o = lib.ToJson(true);
            o["skipped"] = imported.Skipped;
            o["notes"] = new JsonArray(imported.Notes.Select(x => (JsonNode)x).ToArray());
            // At most 500 checks are returned to keep the reply bounded; checkCount still reports
            // the full number.
            o["checks"] = new JsonArray(imported.Checks.Take(500).Select(x => (JsonNode)ProfileProps.CheckJson(x)).ToArray());
            o["checkCount"] = imported.Checks.Count;
            return o;
        });

        // The library as a standard text file.
        r.Query("profiles.csv", (_, a) =>
        {
            var ps = ((a["profiles"] as JsonArray) ?? new JsonArray()).OfType<JsonNode>().Select(SectionProfile.From).OfType<SectionProfile>();
            return (JsonNode)ProfileTables.Csv(ps);
        });

        // The project's own profiles the library presents as section types, each with the section it fits.
        r.Query("profiles.project", (q, _) => ProjectProfiles.ProjectJson(q.Model));

        // A section from closed outlines drawn with Drafting; those inside another are its holes.
        // Nothing is stocked.
        r.Query("profiles.fromOutline", (q, a) =>
        {
            // Entries in ids that are not strings are skipped; a missing list counts as none
            // selected.
            var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList() ?? new List<string>();
            var rings = ProjectProfiles.DraftedLoops(q.Model, ids);
            // No closed outline among the selection is reported before anything is built.
            if (rings.Count == 0)
                throw new CommandException("Select closed outlines drawn with Drafting (a closed polyline, a rectangle or a circle; those inside another are its holes).");
            var name = (string?)a["name"];
            return ProjectProfiles.WithSummary(ProjectProfiles.FromOutlines(rings,
                name is { Length: > 0 } ? name.Trim() : "Outline profile", (string?)a["material"] ?? "steel", "drafting"));
        });

        // A section from drawn rings: coordinates sent in the panel's length unit, scaled by it.
        // Nothing is stocked.
        r.Query("profiles.fromRings", (_, a) =>
        {
            // A missing, zero or negative unit falls back to 0.001.
            var unitLen = Zensaren.Model.Json.Number(a["unit"]) is { } u && u > 0 ? u : 0.001;
            var rings = (a["rings"] as JsonArray ?? new JsonArray())
                .OfType<JsonArray>().Select(ring => ring.OfType<JsonArray>().Where(p => p.Count >= 2)
                    .Select(p => new Vec2((Zensaren.Model.Json.Number(p[0]) ?? 0) * unitLen, (Zensaren.Model.Json.Number(p[1]) ?? 0) * unitLen)).ToList()).ToList();
            if (rings.Count == 0) throw new CommandException("Draw an outline first: a ring of at least three points.");
            // Dropped points can leave a ring short, so the three-point rule is checked after
            // filtering, not on the raw input.
            if (rings.Any(l => l.Count < 3)) throw new CommandException("An outline needs three points at least.");
            ProjectProfiles.CheckRings(rings);
            var name = (string?)a["name"];
            return ProjectProfiles.WithSummary(ProjectProfiles.FromOutlines(rings,
                name is { Length: > 0 } ? name.Trim() : "Drawn profile", (string?)a["material"] ?? "aluminium", "drawn"));
        });

        // A cross-section read from a DXF, with the unit it was read in.
        r.Query("profiles.fromDxf", (_, a) =>
        {
            var data = Bytes(a);
            // With no usable unit sent, the reader is left to settle the unit itself and reports
            // the one it used back through unit.
            var units = Zensaren.Model.Json.Number(a["unit"]) is { } u && u > 0 ? u : (double?)null;
            var rings = ProjectProfiles.DxfLoops(data, units, out var unit);
            var file = (string?)a["name"];
            // The library name is the file name without its extension, falling back to a default
            // when none is sent.
            var name = file is { Length: > 0 } ? Path.GetFileNameWithoutExtension(file) : "DXF profile";
            var o = ProjectProfiles.WithSummary(ProjectProfiles.FromOutlines(rings, name,
                (string?)a["material"] ?? "steel", (string?)a["name"]));
            o["unit"] = unit;
            return o;
        });

        // Stocks the section as an entity of its own and reports whether it differs from what was stocked.
        r.Command("profiles.use", "Use profile", (ctx, a) =>
        {
            // Ensure returns whether the section differs from what was stocked, so the caller can
            // tell the user.
            var (profile, differs) = ProjectProfiles.Ensure(ctx, ProfileArg(a), (string?)a["library"], (string?)a["standard"]);
            return new JsonObject { ["id"] = profile.Id, ["section"] = ProjectProfiles.Read(profile).SectionJson(profile.Id), ["differs"] = differs };
        });

        // Refreshes a stocked section to the current library entry, with the types using it.
        r.Command("profiles.update", "Update profile from library", (ctx, a) =>
        {
            var id = (string?)a["id"];
            var entity = Spatial.Require(ctx.Model, id, "ZensarenSectionProfile");
            var types = ProjectProfiles.Update(ctx, entity, ProfileArg(a));
            return new JsonObject { ["types"] = types };
        });

        // Removes a stocked section. A section a type is built from cannot be removed.
        r.Command("profiles.remove", "Remove profile", (ctx, a) =>
        {
            var entity = Spatial.Require(ctx.Model, (string?)a["id"], "ZensarenSectionProfile");
            var using_ = ProjectProfiles.TypesUsing(ctx.Model, entity.Id);
            // A section still used by a type is kept; the message names up to three such types and
            // adds an ellipsis when there are more.
            if (using_ is { Count: > 0 })
                throw new CommandException($"„{entity.Name}” is the section of {string.Join(", ", using_.Take(3).Select(t => $"„{t.Name}”"))}{(using_.Count > 3 ? "…" : "")}: change their profile first.");
            ctx.Remove(entity.Id);
            return null;
        });
    }
}
