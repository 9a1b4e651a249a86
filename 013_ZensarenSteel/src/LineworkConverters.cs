using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Steel;

/// <summary>The line palette's steel converters. Straight lines become members. Circles, outlines
/// and marks become columns. Closed outlines drawn as bands become members.</summary>
public static class LineworkConverters
{
    /// <summary>
    /// Every converter here works on plan views only, except Bands, which names its own views.
    /// </summary>
    private static readonly string[] Plan = new[] { "plan" };
    /// <summary>The profiles to choose from: the catalogue's, by designation. "" keeps the type's.</summary>
    private static readonly string[] Profiles = new[] { "" }.Concat(Section.Catalogue.Values.Where(x => x.IsProfile)
        .Select(x => x.Name ?? x.Label).Distinct()).ToArray();
    /// <summary>Their labels, parallel to Profiles.</summary>
    private static readonly string[] ProfileLabels = new[] { "(the type's)" }.Concat(Profiles.Skip(1)).ToArray();

    /// <summary>Steel members from straight lines in a plan: each piece of a polyline becomes its own
    /// member between its own ends, of the type's section (or the one chosen here). A circle has no
    /// straight side and an arc is no answer to "where exactly must each member be" — they are refused.</summary>
    public static readonly LineworkConverter Members = new(
        "steelMembers", "Steel members", "steel", "any", Plan,
        new LineworkOption[]
        {
            new("typeId", "Member type", "type", null, null, "ZensarenSteelMemberType"),
            new("profile", "Profile", "choice", "", Profiles, null, ProfileLabels),
            new("role", "As", "choice", "MEMBER", SteelModule.Predefined, null, null),
        },
        (q, view, s, o) =>
        {
            // The storey is resolved before the shape kind is checked, so a view with no plan
            // storey fails first, even for a circle or an arc.
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            if (s.Kind == "circle")
                throw new CommandException("A circle has no straight pieces: it marks where a column goes.");
            if (s.Kind == "arc")
                throw new CommandException("A steel member is straight: the arc is not converted (draw its chords as a polyline).");
            var steps = new List<TableStep>();
            foreach (var (from, to) in s.Pieces())
            {
                // Pieces shorter than a millimetre are skipped rather than refused, so a polyline
                // with repeated points still converts its other pieces.
                if ((to - from).Length < 1e-3) continue;
                var it = new JsonObject { ["storeyId"] = storey.Id, ["x1"] = from.X, ["y1"] = from.Y, ["x2"] = to.X, ["y2"] = to.Y };
                var typeId = (string?)o["typeId"];
                // A chosen type wins over a chosen profile: the profile is sent only when no type
                // is given.
                if (typeId is { Length: > 0 }) it["typeId"] = typeId;
                else if ((string?)o["profile"] is { Length: > 0 } profile) it["section"] = profile;
                // "MEMBER" is the default role and is left out of the request, so only other roles
                // are stored as predefinedType.
                if ((string?)o["role"] is { Length: > 0 } role && role != "MEMBER") it["predefinedType"] = role;
                // The description rounds the length to three decimals: a piece 4.12345 m long
                // reads "4.123 m".
                steps.Add(new TableStep("steel.addMember", it, $"A steel member {Math.Round((to - from).Length, 3)} m on {storey.Name}"));
            }
            // Reached when every piece was under a millimetre, or when the shape had no pieces at
            // all.
            if (steps.Count == 0) throw new CommandException("It has no length.");
            return steps;
        },
        "A steel member of the profile chosen on each straight piece, on the storey's top.");

    /// <summary>Steel columns: where a circle, an outline or a mark stands in a plan, a steel column of
    /// the chosen profile stands, turned with the shape when asked.</summary>
    public static readonly LineworkConverter Columns = new(
        "steelColumns", "Steel columns", "steel", "any", Plan,
        new LineworkOption[]
        {
            new("profile", "Profile", "choice", "HEB 200", Profiles[1..]),
            new("followShape", "Turned with the shape", "bool", true),
        },
        (q, view, s, o) =>
        {
            var storey = LineworkConversion.PlanStorey(q.Model, view);
            // The spot and its turn come from the structure module's converters, so steel and
            // concrete columns stand on the same point of a shape.
            var (at, rotation) = Zensaren.Structure.LineworkConverters.Spot(s);
            var it = new JsonObject { ["storeyId"] = storey.Id, ["x"] = at.X, ["y"] = at.Y,
                ["section"] = (string?)o["profile"] is { Length: > 0 } profile ? profile : "HEB 200" };
            // The turn is applied only when followShape is on; missing, the flag counts as on.
            if (LineworkConversion.Flag(o, "followShape", true)) it["rotation"] = rotation;
            return new[] { new TableStep("structure.addColumn", it, $"A steel column {(string)it["section"]!} at ({Math.Round(at.X, 3)}, {Math.Round(at.Y, 3)}) on {storey.Name}") };
        },
        "A steel column of the profile chosen where each circle, outline or mark stands.");

    /// <summary>A profile drawn like a band — two long edges, one across each end — is read back as the
    /// member it draws: its width the profile's, its ends' slants cuts, a notch a cope. An outline that
    /// is not a band is refused.</summary>
    public static readonly LineworkConverter Bands = new(
        "steelOutlines", "Steel members from outlines",
        "steel", "closed", new[] { "plan", "section", "elevation", "plane" },
        new[] { new LineworkOption("typeId", "Member type (when its width fits)", "type", null, null, "ZensarenSteelMemberType") },
        (q, view, s, o) =>
        {
            // Only polylines are read as bands; a rectangle is accepted only when it comes through
            // as a polyline.
            if (s.Kind != "polyline") throw new CommandException("Not a closed outline: draw the member's outline as a closed polyline or a rectangle.");
            // The outline is read here only to refuse non-bands early and to show the width; the
            // conversion step reads the sketch again by its id.
            var (band, _, problem) = SketchMembers.Read(q.Model, q.Services, s.Id);
            if (band is null) throw new CommandException(problem ?? "Not a band: two long parallel edges, an edge across each end.");
            // keep is sent as true with the outline's id.
            var it = new JsonObject { ["ids"] = new JsonArray(s.Id), ["keep"] = true };
            var typeId = (string?)o["typeId"];
            if (typeId is { Length: > 0 }) it["typeId"] = typeId;
            return new[] { new TableStep("steel.convertSketch", it,
                $"A member {Math.Round(band.Width * 1000)} mm wide, its ends' cuts and copes as drawn") };
        },
        "A member read from each closed outline drawn as a band: its width the profile's, its ends' slants cuts, a notch a cope (on a section).");

    /// <summary>Registers the steel converters.</summary>
    public static void Register(IModuleRegistry r)
    {
        // Registration follows this order: members, columns, bands.
        foreach (var c in new[] { Members, Columns, Bands })
            r.Service(c);
    }
}
