/*
 * Turns rows of two imported sheets, load cases and loads, into TableSteps, each a command name
 * with JSON parameters and a readable summary. A case row updates the case matched by its code or
 * name, or adds a new one. A load row settles its kind, scales its magnitude by its unit, turns
 * the direction about when the magnitude is negative, and finds its storey and case. It then emits
 * one addPointLoad, addLineLoad or addAreaLoad step. When the case is missing, that step is
 * preceded by an addCase step, recorded in the row's Shared dictionary so each missing case name
 * is added once. Multilingual cell words reach command codes through Word and TableImport.Norm.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// The two tables that put a structure under loads: the load cases, and the loads.
///
/// A load case is a name, and names its action.
///
/// A load is a magnitude at a place, in a load case. The magnitude in its own unit — kilonewton, kilonewton
/// per metre, kilonewton per square metre, either system — the direction by name (`down`, `up` for what
/// falls on the slab; `+x`, `-x`, `+y`, `-y` for what pushes or pulls horizontally), and the plane by the
/// coordinates of where it stands — an area load's outline, a line load's two ends, a point load's one
/// point — in metres, or in any other length's, the row's own unit.
/// The storey it is on is by name, and from a height above it, defaulting to right upon it.
public static class AnalysisTables
{
    /// <summary>
    /// Identifiers passed first to each TableTarget below.
    /// </summary>
    public const string LoadsId = "analysis.loads";
    public const string CasesId = "analysis.cases";

    /// <summary>
    /// Each key is the kind the rest of LoadSteps tests for. Its array holds the words accepted for
    /// it, compared unchanged against the normalized cell text.
    /// </summary>
    private static readonly Dictionary<string, string[]> KindWords = new() {
        ["area"]  = ["area", "areal", "planar", "surface", "surfacique", "suprafata", "arie", "flache", "flachenlast", "plane", "slab", "a"],
        ["line"]  = ["line", "linear", "curve", "liniara", "linie", "linienlast", "lineique", "linea", "l"],
        ["point"] = ["point", "punct", "punctuala", "concentrata", "punktlast", "ponctuelle", "punto", "nodal", "p", "f"]
    };
    /// <summary>
    /// Keys are the actionType values sent to analysis.addCase and analysis.updateCase. A cell
    /// matching no key or word makes the row fail.
    /// </summary>
    private static readonly Dictionary<string, string[]> ActionWords = new() {
        ["PERMANENT_G"]     = ["permanent", "permanenta", "permanente", "standig", "dead", "g", "permanentg"],
        ["VARIABLE_Q"]      = ["variable", "variabila", "veranderlich", "live", "q", "variableq", "imposed"],
        ["EXTRAORDINARY_A"] = ["extraordinary", "exceptionala", "accidental", "accidentala", "aussergewohnlich", "a", "seismic", "seism"]
    };
    /// <summary>
    /// Keys are the actionSource values sent with a case. "dead" here is a source, while in
    /// ActionWords it is an action, so the same word means different things in the two columns.
    /// </summary>
    private static readonly Dictionary<string, string[]> SourceWords = new() {
        ["DEAD_LOAD_G"]      = ["dead", "deadload", "selfweight", "greutateproprie", "eigengewicht"],
        ["COMPLETION_G1"]    = ["completion", "finishes", "finisaje", "ausbau"],
        ["LIVE_LOAD_Q"]      = ["live", "liveload", "imposed", "utila", "nutzlast", "exploatare"],
        ["SNOW_S"]           = ["snow", "zapada", "schnee", "neige"],
        ["WIND_W"]           = ["wind", "vant", "vent"],
        ["EARTHQUAKE_E"]     = ["earthquake", "seismic", "seism", "erdbeben", "seisme"],
        ["USERDEFINED"]      = ["user", "userdefined", "other", "altele"]
    };

    /// <summary>
    /// The result is the first key whose normalized form equals the normalized text, or whose word
    /// list contains it. Null means no match, and every caller turns that into a CommandException.
    /// </summary>
    private static string? Word(Dictionary<string, string[]> words, string text)
    {
        if (text == null)
            return null;
        var t = TableImport.Norm(text);
        foreach (var (k, v) in words)
            if (TableImport.Norm(k) == t || v.Contains(t))
                return k;
        return null;
    }

    /// <summary>
    /// A match on code is tried over all cases before any match on name, so a row naming one case's
    /// code wins over another case whose name is the same. Both comparisons ignore case.
    /// </summary>
    private static LoadCase? CaseNamed(IModelView m, string name)
        => LoadCases.All(m).FirstOrDefault(c => string.Equals(c.Code, name, StringComparison.OrdinalIgnoreCase))
           ?? LoadCases.All(m).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Column order fixes the order of Example's cells, 15 per row. Only "value" is flagged true,
    /// and LoadSteps also demands it through Need. The third example writes its value with a
    /// decimal comma, left for TableUnits.Split to read.
    /// </summary>
    public static readonly TableTarget Loads = new(
        LoadsId,
        "Structural loads",
        "analysis",
        [
            new("kind", "Kind", "text", false,
                ["Type", "Tip", "Fel", "Typ", "Art", "Load type", "Tipul"],
                Help: "area, line or point (any language); none: read from the coordinates given"),
            new("case", "Load case", "text", false,
                ["Case", "Caz", "Ipoteza", "Ipoteză", "Lastfall", "Cas", "LC", "Load case code"]),
            new("storey", "Storey", "text", false,
                ["Level", "Nivel", "Etaj", "Geschoss", "Niveau", "Floor", "Storey name"]),
            new("x", "x", "length", false),
            new("y", "y", "length", false),
            new("x1", "x1", "length", false, ["xa", "xstart"]),
            new("y1", "y1", "length", false, ["ya", "ystart"]),
            new("x2", "x2", "length", false, ["xb", "xend"]),
            new("y2", "y2", "length", false, ["yb", "yend"]),
            new("points", "Outline points", "length", false,
                ["Points", "Puncte", "Outline", "Contur", "Polygon", "Punkte", "Coordinates", "Coordonate"],
                Help: "x y; x y; … (an area load's outline)"),
            new("value", "Value", "load", true,
                ["Load", "Value", "Valoare", "Wert", "Valeur", "q", "p", "F", "Magnitude", "Intensity", "Intensitate", "Incarcare", "Încărcare"]),
            new("unit", "Unit", "text", false,
                ["Unit", "UM", "U.M.", "Unitate", "Einheit", "Unité", "Units"],
                Help: "kN, kN/m, kN/m², daN/m², kPa, psf… on the row"),
            new("direction", "Direction", "text", false,
                ["Dir", "Directie", "Direcție", "Richtung", "Sens"],
                Help: string.Join(", ", UserLoads.Directions)),
            new("z", "Height above the storey", "length", false,
                ["z", "Height", "Inaltime", "Înălțime", "Höhe", "Hauteur", "dz"]),
            new("caseType", "Case action", "text", false,
                ["Action", "Actiune", "Acțiune", "Einwirkung"],
                Help: "permanent, variable or extraordinary, for a case the project lacks")
        ],
        LoadSteps,
        Example: [["point", "Q-A", "Ground floor", "2.5", "3", "", "", "", "", "", "12", "kN", "down", "", ""],
                  ["line", "G", "Ground floor", "", "", "0", "0", "6", "0", "", "4.5", "kN/m", "down", "", ""],
                  ["area", "S", "Ground floor", "", "", "", "", "", "", "0 0; 6 0; 6 4; 0 4", "1,2", "kN/m²", "down", "", "variable"]],
        Description: "Point, line and area loads by their coordinates, each in its load case and storey; a case the project lacks is made.");

    /// <summary>
    /// Only "name" is flagged true. The other cells are optional, and on an existing case an empty
    /// one leaves that field unchanged.
    /// </summary>
    public static readonly TableTarget Cases = new(
        CasesId,
        "Load cases",
        "analysis",
        [
            new("name", "Load case", "text", true,
                ["Case", "Caz", "Name", "Nume", "Code", "Cod", "Lastfall", "Cas"]),
            new("title", "Description", "text", false,
                ["Title", "Descriere", "Beschreibung", "Description", "Denumire"]),
            new("action", "Action", "text", false,
                ["Type", "Tip", "Actiune", "Acțiune", "Einwirkung", "Action type"],
                Help: "permanent, variable or extraordinary"),
            new("source", "Source", "text", false,
                ["Sursa", "Sursă", "Quelle", "Origine", "Action source"],
                Help: "dead, completion, live, snow, wind, earthquake, user"),
            new("category", "Category of use", "text", false, ["Category", "Categorie", "Kategorie", "Catégorie"])
        ],
        CaseSteps,
        Example: [["G", "Permanent", "permanent", "dead", ""], ["Q-A", "Imposed, housing", "variable", "live", "A"], ["S", "Snow", "variable", "snow", ""]],
        Description: "Load cases made or changed by their code: action, source and category of use.");

    /// <summary>
    /// Action and source words are checked before the case is looked up, so a bad word fails the
    /// row whether it would add or update.
    /// </summary>
    private static IReadOnlyList<TableStep> CaseSteps(IQueryContext q, TableRow row)
    {
        var name = row.Need("name", "The load case");
        var action = row.Text("action") is { } named1
            ? Word(ActionWords, named1) ?? throw new CommandException($"„{named1}” is not permanent, variable or extraordinary.")
            : null;
        var source = row.Text("source") is { } named
            ? Word(SourceWords, named) ?? throw new CommandException($"„{named}” is not a source ({string.Join(", ", LoadCases.ActionSources)}).")
            : null;
        // Only cells that are filled go into the parameters, so an update touches just those
        // fields.
        var parameters = new JsonObject();
        if (action != null) parameters["actionType"] = action;
        if (source != null) parameters["actionSource"] = source;
        if (row.Text("category") is { } category) parameters["category"] = category;
        var existing = CaseNamed(q.Model, name);
        if (existing != null)
        {
            // After the id is added, a count of 1 means no other field was given. For example, a
            // row "G" with every other cell empty, when G exists, throws instead of sending an
            // empty update.
            parameters["id"] = existing.Id;
            if (row.Text("title") is { } title) parameters["name"] = title;
            if (parameters.Count == 1)
                throw new CommandException($"„{name}” is the project's already, and the row changes nothing.");
            return [new TableStep("analysis.updateCase", parameters, $"Load case {existing.Code}: changed")];
        }
        // A new case takes the name cell as its code and the title, or else the code, as its name.
        // Its action defaults to VARIABLE_Q when the row gives none, and source and category are
        // sent only if present.
        parameters["code"] = name;
        parameters["name"] = row.Text("title") ?? name;
        if (!parameters.ContainsKey("actionType")) parameters["actionType"] = "VARIABLE_Q";
        return [new TableStep("analysis.addCase", parameters,
            $"Load case {name}: new, {Describe((string)parameters["actionType"]!)}")];
    }

    private static IReadOnlyList<TableStep> LoadSteps(IQueryContext q, TableRow row)
    {
        var m = q.Model;

        // By what it is given: an outline of points is an area load; a line's two ends, a line
        // load; and one point, a point load.
        var kind = row.Text("kind") is { } named
            ? Word(KindWords, named) ?? throw new CommandException($"„{named}” is not area, line or point.")
            : row.Has("points") ? "area" : row.Has("x1") || row.Has("x2") ? "line" : row.Has("x")
                ? "point"
                : throw new CommandException("Where is the load? Give x and y, x1 y1 x2 y2, or the outline's points.");
        // The dimension is what the unit found must report as its Kind. A kN/m unit on a point
        // load is refused.
        var dimension = kind == "area" ? "areaLoad" : kind == "line" ? "lineLoad" : "force";

        // The magnitude, with its unit on the value itself, and the row's unit taking over when the
        // value is bare.
        var valueText = row.Need("value", "The value");
        var split = TableUnits.Split(valueText) ?? throw new CommandException($"„{valueText}” is not a number.");
        var value = split.Number;
        // The unit comes first from the value cell, then the unit column, then row.Unit("value").
        // With none, the factor stays 1 and the number is used as written.
        var unit = split.Unit ?? row.Text("unit") ?? row.Unit("value");
        var factor = 1.0;
        if (unit != null)
        {
            var found = TableUnits.Find(unit) ?? throw new CommandException($"„{unit}” is not a unit of loads.");
            if (found.Kind != dimension)
                throw new CommandException($"„{unit}” is not a unit of " +
                    $"{(dimension == "force" ? "force" : dimension == "lineLoad" ? "load per metre" : "load per square metre")} ({kind} load).");
            factor = found.Unit.Factor;
        }
        // The magnitude is the number times the unit's Factor. With a hypothetical factor of 1000,
        // a value of 1.2 becomes 1200.
        var newtons = value * factor;

        // The cell matches a listed direction either by normalized form or trimmed and
        // lower-cased. A few other-language words map to down or up, and anything else throws. An
        // empty cell means down.
        var direction = row.Text("direction") is { } named0
            ? UserLoads.Directions.FirstOrDefault(d => TableImport.Norm(d) == TableImport.Norm(named0) || d == named0.Trim().ToLowerInvariant())
              ?? (TableImport.Norm(named0) is "jos" or "unten" or "bas" or "gravity" or "z" ? "down"
                  : TableImport.Norm(named0) is "sus" or "oben" or "haut" ? "up" : null)
              ?? throw new CommandException($"„{named0}” is not a direction ({string.Join(", ", UserLoads.Directions)}).")
            : "down";
        if (newtons < 0)
        {
            // A negative magnitude is the load turned about: pressed down is pulled up, pulled to the
            // east is pushed to the west.
            newtons = -newtons;
            // -y falls to the default arm and becomes +y. For example, -5 down becomes 5 up.
            direction = direction switch { "down" => "up", "up" => "down", "+x" => "-x", "-x" => "+x", "+y" => "-y", _ => "+y" };
        }
        // The check runs after the flip, so it only ever sees a magnitude of zero or more.
        UserLoads.CheckValue(newtons);

        // The storey the load stands on, and the height above it it is at.
        var storeyName = row.Need("storey", "The storey");
        // Storey ids match exactly and names match ignoring case. The first storey that fits is
        // taken.
        var storey = Spatial.Storeys(m).FirstOrDefault(s => s.Id == storeyName || string.Equals(s.Name, storeyName, StringComparison.OrdinalIgnoreCase))
                     ?? throw new CommandException($"The project has no storey „{storeyName}”.");

        // The magnitude is rounded to 9 decimals. z is sent only when given, read as a length.
        var parameters = new JsonObject { ["storeyId"] = storey.Id, ["value"] = Math.Round(newtons, 9), ["direction"] = direction };
        if (row.Num("z", "length") is { } z)
            parameters["z"] = z;

        // The case it is in, made with its action if the project has no such case yet.
        var steps = new List<TableStep>();
        // Without a case cell the load carries neither caseId nor caseName.
        if (row.Text("case") is { } caseName)
        {
            var existing = CaseNamed(m, caseName);
            if (existing != null)
                parameters["caseId"] = existing.Id;
            else
            {
                // There is no id for a case the model lacks, so the load names it instead.
                parameters["caseName"] = caseName;
                // A case the project lacks is made once for the sheet, whatever row names it.
                var shared = row.Shared.TryGetValue("cases", out var made)
                    ? (HashSet<string>)made!
                    : (HashSet<string>)(row.Shared["cases"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                // Add is false once a name is recorded, so only the first row naming a missing
                // case emits addCase. Its caseType decides the action, and later rows' caseType
                // cells are ignored. The addCase step goes into the list before this row's load
                // step.
                if (shared.Add(caseName))
                {
                    var action = row.Text("caseType") is { } named1
                        ? Word(ActionWords, named1) ?? throw new CommandException($"„{named1}” is not permanent, variable or extraordinary.")
                        : "VARIABLE_Q";
                    steps.Add(new TableStep("analysis.addCase",
                        new JsonObject { ["code"] = caseName, ["name"] = caseName, ["actionType"] = action },
                        $"Load case {caseName}: new, {Describe(action)}"));
                }
            }
        }
        var unitNamed = UserLoads.Unit(kind);
        // Up to three decimals, invariant culture: 1200.5 shows as "1200.5" and 12 as "12".
        var shown = newtons.ToString("0.###", CultureInfo.InvariantCulture);
        switch (kind)
        {
            case "point":
            {
                // A is called again for the summary, reading the same cell a second time.
                parameters["at"] = new JsonArray(A("x", "x"), A("y", "y"));
                steps.Add(new TableStep("analysis.addPointLoad", parameters,
                    $"Point load {shown} {unitNamed} {direction} at ({F(A("x", "x"))}, {F(A("y", "y"))}) on {storey.Name}"));
                break;
            }
            case "line":
            {
                parameters["a"] = new JsonArray(A("x1", "x1"), A("y1", "y1"));
                parameters["b"] = new JsonArray(A("x2", "x2"), A("y2", "y2"));
                steps.Add(new TableStep("analysis.addLineLoad", parameters,
                    $"Line load {shown} {unitNamed} {direction} from ({F(A("x1", "x1"))}, {F(A("y1", "y1"))}) to ({F(A("x2", "x2"))}, {F(A("y2", "y2"))}) on {storey.Name}"));
                break;
            }
            default:
            {
                // Outline coordinates are scaled by the length factor of the points column's unit
                // before the corner check.
                var outline = Points(row.Need("points", "The outline's points"), TableUnits.Factor("length", row.Unit("points")));
                // Only the count is checked, so three points in a line pass.
                if (outline.Count < 3)
                    throw new CommandException("An area load's outline needs three points at least.");
                parameters["points"] = new JsonArray(outline.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());
                steps.Add(new TableStep("analysis.addAreaLoad", parameters,
                    $"Area load {shown} {unitNamed} {direction}, {outline.Count} corners, " +
                    $"{F(Math.Abs(Geometry.Polygon2.SignedArea(outline)))} m², on {storey.Name}"));
                break;
            }
        }
        return steps;

        // Any coordinate a kind needs but the row lacks throws, naming that column, for example
        // "x1 is empty".
        double A(string key, string label) => row.Num(key, "length") is { } ok
            ? ok : throw new CommandException($"{label} is empty.");
    }

    /// <summary>
    /// Anything other than the two codes, VARIABLE_Q included, is described as variable.
    /// </summary>
    private static string Describe(string action) => action switch
    {
        "PERMANENT_G" => "permanent", "EXTRAORDINARY_A" => "extraordinary", _ => "variable"
    };

    /// <summary>
    /// Rounds to three places, then drops trailing zeros: 2.50049 gives "2.5".
    /// </summary>
    private static string F(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    /// An outline from a cell's points — `x y; x y; …` in the row's (or the length's) unit.
    public static List<Vec2> Points(string text, double factor)
    {
        var points = new List<Vec2>();
        // Parentheses are dropped and points split on ';' or '|'. Each point splits on spaces or
        // tabs, and only when that gives other than two parts, on commas. So "(0 0); (6,0)" yields
        // (0,0) and (6,0), each times the factor. An empty cell yields an empty list.
        foreach (var token in text.Replace("(", "").Replace(")", "").Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.Trim();
            var parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                parts = t.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || TableUnits.Parse(parts[0]) is not { } x || TableUnits.Parse(parts[1]) is not { } y)
                throw new CommandException($"„{t}” is not a point (x y).");
            points.Add(new Vec2(x * factor, y * factor));
        }
        return points;
    }
}

