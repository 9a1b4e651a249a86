using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Where ±0.00 of the building is in altitude and which way levels are written.
///
/// The altitude of ±0.00 lives on the storey that is ±0.00 — its elevation is
/// its own, read through <see cref="Location.Base"/> like any other — and how
/// levels are written (relative, as altitudes, or both) is the project's, and
/// each of its views may choose its own among them, one to a view, in
/// its <c>levelDatum</c>. Nothing in the tag, the listing or the
/// spreadsheet depends on either; only what prints as a number does, and tags
/// are how a notation says its own, so the three read this.
///
/// The notation is the one given to its domains: <c>fr</c>, <c>ro</c>,
/// <c>de</c>. The altitude is written its own way there — France's NGF follows
/// the number, Romania's MN75, Germany's ü. NHN.
/// </summary>
public sealed class LevelDatum
{
    /// <summary>The key of a view's own setting.</summary>
    public const string Key = "levelDatum";

    /// <summary>Relative to ±0.00.</summary>
    public const string Relative = "relative";

    /// <summary>Always the absolute altitude.</summary>
    public const string Absolute = "absolute";

    /// <summary>Both at once, the level for the building and the altitude.</summary>
    public const string Both = "both";

    /// <summary>The project's own way of writing them, which a view may refine.</summary>
    public const string Project = "project";

    /// <summary>The settings' own words, for a view and the site wizard.</summary>
    public static readonly string[] Modes = [Relative, Absolute, Both];

    /// <summary>The notation's domain — also what <c>SetNotation</c> takes.</summary>
    public static readonly NotationDomain Domain = new(
        "levels",
        "Levels",
        [
            new NotationKey("relative", "Relative level", "{level}", ["level"], "template"),
            new NotationKey("absolute", "Altitude", "{altitude}", ["altitude"], "template"),
            // Both forms at once: the level of the building, then the
            // absolute altitude in parentheses, or, written out, as a tie note.
            new NotationKey("both", "Level and altitude", "{level} ({altitude})", ["level", "altitude"], "template"),
            new NotationKey("tie", "Tie note", "{level} = {altitude}", ["level", "altitude"], "template"),
            // Symbols: a notation says how it marks ±0.00 rather than
            // writing the plus sign of its own. What a preset does not name
            // prints plainly — every number carries its own sign.
            new NotationKey("zero", "Zero sign", "±", [], "symbol"),
            new NotationKey("plus", "Plus sign", "+", [], "symbol"),
            new NotationKey("minus", "Minus sign", "−", [], "symbol"),
            // What stands before an altitude beside a level, where a preset
            // writes it: France's NGF writes the number alone —
            // a second plus there would say 653 meters above sea level.
            new NotationKey("altplus", "Plus sign before an altitude", "+", [], "symbol")],
        [
            new NotationPreset("fr", "France (NGF)", "Nivellement général de la France, IGN 69: the altitude without its plus, NGF after it",
                new Dictionary<string, string>
                {
                    ["absolute"] = "{altitude} NGF",
                    ["both"] = "{level} ({altitude} NGF)",
                    ["tie"] = "{level} = {altitude} NGF",
                    ["altplus"] = ""
                }),
            new NotationPreset("ro", "Romania (MN75)", "Marea Neagră 1975, the Romanian height system",
                new Dictionary<string, string>
                {
                    ["absolute"] = "{altitude} MN75",
                    ["both"] = "{level} ({altitude} MN75)",
                    ["tie"] = "{level} = {altitude} (MN75)"
                }),
            new NotationPreset("de", "Germany (NHN)", "Normalhöhennull, DHHN2016: the altitude without its plus, ü. NHN after it",
                new Dictionary<string, string>
                {
                    ["absolute"] = "{altitude} ü. NHN",
                    ["both"] = "{level} ({altitude} ü. NHN)",
                    ["tie"] = "{level} = {altitude} m ü. NHN",
                    ["altplus"] = ""
                })],
        new Dictionary<string, string>
        {
            ["level"] = "+3.00",
            ["altitude"] = "+653.00"
        });

    private LevelDatum(string mode, double zero, string? zeroStorey, double altitude, Notation notation)
    {
        Mode = mode;
        Zero = zero;
        ZeroStorey = zeroStorey;
        Altitude = altitude;
        Notation = notation;
    }

    /// <summary>How levels are written: one of <see cref="Modes"/>.</summary>
    public string Mode { get; }

    /// <summary>The elevation of the storey at ±0.00, in meters, or 0 when none.</summary>
    public double Zero { get; }

    /// <summary>The storey at ±0.00, or null when none.</summary>
    public string? ZeroStorey { get; }

    /// <summary>The absolute altitude of the model's base.</summary>
    public double Altitude { get; }

    /// <summary>How the numbers themselves are spelled.</summary>
    public Notation Notation { get; }

    /// <summary>
    /// The mode a setting names, or null for one that is not among
    /// <see cref="Modes"/>.
    /// </summary>
    public static string? ModeOf(string? s) => s != null && Modes.Contains(s) ? s : null;

    /// <summary>Where a view of the model writes its levels, and where ±0.00 is.</summary>
    public static LevelDatum Of(IModelView m, Entity? view = null, string? own = null)
    {
        var attrs = Spatial.Project(m)?.Attrs[Key] as JsonObject;
        // Precedence is the caller's own mode, then the view's setting, then the project's, then
        // Relative. A value that is not among Modes (including "project") falls through to the
        // next.
        var mode = ModeOf(own) ?? ModeOf(view?.Str(Key)) ?? ModeOf((string?)attrs?["mode"]) ?? Relative;
        var zeroStorey = (string?)attrs?["zeroStorey"];
        // A zeroStorey id that no longer resolves, or resolves to something other than a storey,
        // is treated as no zero storey. Zero is then 0.
        var storey = zeroStorey != null && m.Get(zeroStorey) is { } s && s.Class == "IfcBuildingStorey" ? s : null;
        return new LevelDatum(
            mode,
            storey?.Num("elevation") ?? 0,
            storey?.Id,
            Location.Base(m).Elevation,
            Notation.Of(m, Domain));
    }

    public static LevelDatum Of(ViewContext c, string? own = null) => Of(c.Model, c.View, own);

    /// <summary>The same datum read another way, for a view that sets its own.</summary>
    public LevelDatum As(string mode) =>
        ModeOf(mode) is { } s && s != Mode ? new LevelDatum(s, Zero, ZeroStorey, Altitude, Notation) : this;

    /// <summary>
    /// Whether this is what the model has always shown — a difference goes into
    /// the view's attributes and is not accounted.
    /// </summary>
    public bool IsDefault => Mode == Relative && Zero == 0 && Notation.IsDefault;

    /// <summary>
    /// A number as the style book the caller holds writes it, or to two
    /// decimals where there is none.
    /// </summary>
    public static string Number(double v, StyleBook? book, bool plusAtZero = false) =>
        book is null
            ? Standards.FormatLevel(v, 2, false, plusAtZero)
            : Standards.FormatLevel(v, book, plusAtZero);

    /// <summary>
    /// An altitude in the model's own units and precision — what an exact read
    /// shows for the altitude of a zero.
    /// </summary>
    public static string InUnits(double v, string units) => Standards.FormatLevel(v, units);

    /// <summary>An altitude the same way, for the wizard's preview, which holds a count.</summary>
    public static string Number(double v, int decimals, bool suppressZeros) =>
        Standards.FormatLevel(v, decimals, suppressZeros, false);

    /// <summary>A level in the active datum, through the view's notation, and where it has none — the standard's own way of writing one.</summary>
    public static string Text(ViewContext c, double z, bool plusAtZero = false, string? own = null) =>
        Of(c, own).Text(z, c.Book, plusAtZero);

    /// <summary>A number the way the standard writes it, bare — the contract of caption numbers, the UDA and the spreadsheet.</summary>
    public static string Plain(double v, StyleBook book) => Number(v, book, plusAtZero: false);

    /// <summary>The level of z through the datum and the notation.</summary>
    public string Text(double z, StyleBook book, bool plusAtZero = false) =>
        TextWith(z, v => Number(v, book, plusAtZero));

    /// <summary>
    /// The level of z through the datum and the notation, each number formatted
    /// by the caller — a preview passes one that counts its digits.
    ///
    /// A match returns the number with a sign before it; a copy dressed
    /// differently may not mention a sign, and the number is then all there is.
    /// </summary>
    public string TextWith(double z, Func<double, string> number)
    {
        // The default datum (relative, no zero storey, default notation) writes the number exactly
        // as the formatter gives it and never passes through Signed. So a default view prints the
        // same text it did before a datum existed.
        if (IsDefault)
        {
            return number(z);
        }
        // Outside the default, a template placeholder is resolved per name: "level" is z relative
        // to ±0.00 and "altitude" is z above the model's base altitude. Any other placeholder
        // resolves to null. For example, z = 3.0, Zero = 0, Altitude = 650 gives level "+3.00" and
        // altitude "+653.00".
        return Notation.Format(Mode, t => t switch
        {
            "level" => Signed(number(z - Zero), altitude: false),
            "altitude" => Signed(number(z + Altitude), altitude: true),
            _ => null
        });
    }

    /// <summary>
    /// The level of z alone, as a pair writes it beside an altitude
    /// — so a document can take the two apart where its styles differ in family.
    /// </summary>
    public string LevelOf(double z, StyleBook book, bool plusAtZero = false) =>
        Signed(Number(z - Zero, book, plusAtZero), false);

    /// <summary>One altitude, for the same reason.</summary>
    public string AltitudeOf(double z, StyleBook book, bool plusAtZero = false) =>
        Signed(Number(z + Altitude, book, plusAtZero), true);

    /// <summary>What an accounted tie is written as — the lettering renders it itself.</summary>
    public string Tie(StyleBook book) =>
        Notation.Format("tie", t => t switch
        {
            "level" => Signed(Number(0, book, false), false),
            "altitude" => Signed(Number(Zero + Altitude, book, false), true),
            _ => null
        });

    /// <summary>
    /// Where a notation marked it, the number is dressed with that key's own
    /// text, so the same sign stands before a level and before an altitude;
    /// where it did not mention one, the number is as the model wrote it.
    /// </summary>
    string Signed(string text, bool altitude)
    {
        // Guards text[0] for an empty formatted number.
        if (text.Length == 0)
        {
            return text;
        }
        // Only the first character is inspected. The minus here is U+2212, not the ASCII hyphen,
        // so a number that begins with '-' is left as it is.
        var key = text[0] switch
        {
            '±' => "zero",
            '+' => altitude ? "altplus" : "plus",
            '−' => "minus",
            _ => null
        };
        // The sign is swapped for the notation's text for that key. Where a preset sets "altplus"
        // to empty, as fr and de do, "+653.00" becomes "653.00".
        return key is not null ? Notation[key] + text[1..] : text;
    }

    /// <summary>Every ground-relief object that does not share the project's ±0.00 datum.</summary>
    public static IEnumerable<(Entity Terrain, double Datum)> Differing(IModelView m)
    {
        var altitude = Location.Base(m).Elevation;
        foreach (var t in m.OfClass("IfcGeographicElement"))
        {
            // Terrains without a numeric datum or without a points array are skipped.
            if (t.NumOrNull("datum") is not { } datum || t.Attrs["points"] is not JsonArray)
            {
                continue;
            }
            // The tolerance of 1e-6 m keeps terrains whose datum differs from the base only by
            // rounding from being reported.
            if (Math.Abs(datum - altitude) > 1e-6)
            {
                yield return (t, datum);
            }
        }
    }

    /// <summary>The datum queries and its commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Service(Domain);
        r.Query("project.levelDatum", (q, _) =>
        {
            var d = Of(q.Model);
            var raw = Spatial.Project(q.Model)?.Attrs[Key] as JsonObject;
            return new JsonObject
            {
                // The project's own way of writing levels.
                ["mode"] = ModeOf((string?)raw?["mode"]) ?? Relative,
                ["zeroStorey"] = d.ZeroStorey,
                ["zero"] = d.Zero,
                ["altitude"] = d.Altitude,
                ["zeroAltitude"] = d.Zero + d.Altitude,
                ["tie"] = d.Tie(DraftingResources.Book(q.Model)),
                ["terrains"] = new JsonArray(Differing(q.Model).Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Terrain.Id,
                    ["name"] = t.Terrain.Name,
                    ["datum"] = t.Datum
                }).ToArray())
            };
        });

        r.Command("project.levelDatum", "Level datum", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            var datum = (attrs[Key] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            if (a.ContainsKey("mode"))
            {
                var mode = (string?)a["mode"];
                // Relative and "project" both mean no own mode, because Of falls back to Relative.
                // Clearing the key keeps the project default.
                if (mode == null || mode == Relative || mode == Project)
                {
                    datum.Remove("mode");
                }
                else
                {
                    datum["mode"] = ModeOf(mode) ?? throw new CommandException("Levels are written relative to ±0.00 (relative), as altitudes (absolute) or both.");
                }
            }
            if (a.ContainsKey("zeroStorey"))
            {
                // Only a storey of the building, though its id is all that is
                // stored.
                var id = (string?)a["zeroStorey"];
                // A null or empty id clears the zero storey. Any other id must resolve to an
                // IfcBuildingStorey or the command fails.
                if (id is { Length: > 0 })
                {
                    var target = ctx.Model.Get(id);
                    if (target is null || target.Class != "IfcBuildingStorey")
                    {
                        throw new CommandException("±0.00 is at a storey of the project.");
                    }
                    datum["zeroStorey"] = target.Id;
                }
                else
                {
                    datum.Remove("zeroStorey");
                }
            }
            // An emptied datum object is removed entirely rather than left as {}.
            if (datum.Count > 0)
            {
                attrs[Key] = datum;
            }
            else
            {
                attrs.Remove(Key);
            }

            // The altitude of ±0.00 lives on the storey that is ±0.00, whichever
            // of the two was asked: the tie makes them agree. The value
            // is measured the way an entity's elevation is read, so the
            // panel that asked for it resolves it against the same base.
            double? tie = null;
            if (Json.Number(a["tie"]) is { } n)
            {
                if (!double.IsFinite(n))
                {
                    throw new CommandException("The altitude of ±0.00 is a number.");
                }
                // The zero storey is read from the datum as it stands after this command's own
                // change, so a new zeroStorey and a tie given together agree.
                var zeroStorey = (string?)datum["zeroStorey"];
                // The stored base elevation is the requested altitude of ±0.00 minus the zero
                // storey's own elevation, so that Zero + Altitude equals the number asked for. For
                // example, tie 653.0 with the zero storey at elevation 3.0 stores 650.0. With no
                // zero storey, or one that no longer resolves, the subtraction is 0.
                tie = n - ((zeroStorey != null ? ctx.Model.Get(zeroStorey)?.Num("elevation") : null) ?? 0);
            }
            var fromTerrain = (string?)a["fromTerrain"];
            if (fromTerrain != null)
            {
                var t = ctx.Model.Get(fromTerrain);
                if (t?.NumOrNull("datum") is not { } terrainDatum)
                {
                    throw new CommandException("That is not a terrain with a datum.");
                }
                // A terrain's datum replaces any tie given in the same call. It is stored as the
                // base elevation directly, with no storey offset subtracted.
                tie = terrainDatum;
            }
            if (tie is { } z)
            {
                // The location and its base are deep-cloned before editing, so the project's
                // current attributes are left untouched until Replace. Sibling keys of location
                // and base are kept.
                var location = (attrs["location"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                var location0 = (location["base"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
                // Rounding to 9 decimals keeps the stored value free of floating-point residue
                // from the subtraction.
                location0["elevation"] = Math.Round(z, 9);
                location["base"] = location0;
                attrs["location"] = location;
            }

            ctx.Replace(project.With(null, attrs));
            return null;
        });

        r.Command("view.levelDatum", "Level datum in view", (ctx, a) =>
        {
            // "project" removes a view's own way of writing the three.
            var datum = (string?)a["datum"] ?? Project;
            // "project" is accepted here even though it is not in Modes, because it means removing
            // the view's own setting.
            if (datum != Project && ModeOf(datum) == null)
            {
                throw new CommandException("A view writes its levels as the project's (project), relative, absolute or both.");
            }
            void Apply(JsonObject attrs)
            {
                if (datum == Project)
                {
                    attrs.Remove(Key);
                }
                else
                {
                    attrs[Key] = datum;
                }
            }
            // On a sheet, on its views too, each on its own step.
            var sheet = (string?)a["sheet"];
            if (sheet != null)
            {
                var book = ctx.Model.Get(sheet);
                if (book is null || book.Class != "ZensarenSheet")
                {
                    throw new CommandException("There is no such sheet.");
                }
                var ids = new JsonArray();
                // A view shown in several viewports of the sheet is set only once.
                foreach (var v in Sheets.Viewports(book).Select(v => v.ViewId).Distinct())
                {
                    if (Views.Find(ctx.Model, v) is { } view)
                    {
                        // The id collected is whatever OwnView returns for the view.
                        ids.Add(Views.OwnView(ctx, view, Apply));
                    }
                }
                return new JsonObject { ["ids"] = ids };
            }
            // A missing id is looked up as the empty string.
            var target = Views.Find(ctx.Model, (string?)a["id"] ?? "") ?? throw new CommandException("There is no such view.");
            return new JsonObject { ["id"] = Views.OwnView(ctx, target, Apply) };
        });
    }
}
