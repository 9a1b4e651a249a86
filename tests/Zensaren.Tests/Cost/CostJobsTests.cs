using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Cost;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Tests.Cost;

/// <summary>The cost jobs through Session with the cost module registered, as the engine joins it; the structure
/// module gives the columns and beams that are priced.</summary>
public class CostJobsTests
{
    /// <summary>A stand-in work schedule: one task over January and February 2026, building every column.</summary>
    sealed class Plan : IZensarenModule, IWorkSchedules
    {
        public string Id => "plan";
        public string Name => "Plan";
        /// <summary>
        /// Registers this instance as the IWorkSchedules service. Without it, the over-time queries
        /// answer with a reason instead of figures, as the bare session shows.
        /// </summary>
        public void Register(IModuleRegistry r) => r.Service<IWorkSchedules>(this);
        /// <summary>
        /// Returns one schedule with a single task "t". The first delegate counts weekdays as
        /// working days. The second assigns task t to any element whose class is IfcColumn and no
        /// task to others, and a null id is looked up as an empty string.
        /// </summary>
        public ScheduleTimes Times(IQueryContext q) => new("s", "Plan", new(2026, 1, 5), new(2026, 2, 27), null, false,
            [new ScheduledTask("t", "Columns", null, false, "1", 0, new(2026, 1, 5), new(2026, 2, 27), false, false, 0, null, null, null, null)],
            (d, _) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            (e, _) => q.Model.Get(e ?? "")?.Class == "IfcColumn" ? ["t"] : []);
    }

    static Session Open(bool plan = false)
    {
        // The manifest lists "core" followed by every registered module's id, so each module is
        // enabled in the product.
        IZensarenModule[] modules = plan ? [new StructureModule(), new CostModule(), new Plan()] : [new StructureModule(), new CostModule()];
        var s = new Session(ModuleCatalog.Create(modules), new ProductManifest("test", "Test", [.. modules.Select(x => x.Id).Prepend("core")]));
        s.New();
        return s;
    }

    static JsonNode? Run(Session s, string command, JsonObject a)
    {
        s.Execute("cost." + command, a, out var r);
        return r;
    }

    static void Refused(Session s, string command, JsonObject a) => Assert.Throws<CommandException>(() => s.Execute("cost." + command, a, out _));
    static string Id(JsonNode? r) => (string)r!["id"]!;
    /// <summary>
    /// m and l are unit prices that add up: a line's value is its quantity times (m + l), for
    /// example 0.96 × (100 + 20) = 115.2.
    /// </summary>
    static JsonObject Row(string code, string name, string unit, double m, double l) => new() { ["code"] = code, ["name"] = name, ["unit"] = unit, ["m"] = m, ["l"] = l };
    static JsonObject Estimate(Session s) => (JsonObject)s.Query("cost.estimate", [])!;
    /// <summary>
    /// Flattens every chapter's lines into one array so tests can find a line without knowing its
    /// chapter.
    /// </summary>
    static JsonArray Lines(Session s) => Estimate(s)["chapters"]!.AsArray().SelectMany(c => c!["lines"]!.AsArray()).ToJsonArray();

    /// <summary>Two 0.4 × 0.4 × 3 m columns of one type (0.48 m³ each), a price list with concrete at 100 + 20 a m³, an estimate.</summary>
    static (Session S, string Type) Priced(bool plan = false, bool article = true)
    {
        var s = Open(plan);
        // The columns go on the default model's storey named Ground floor.
        var ground = Spatial.Storeys(s.Model).First(x => x.Name == "Ground floor").Id;
        s.Execute("structure.createColumnType", new JsonObject { ["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = 0.4, ["depth"] = 0.4 }, ["height"] = 3 }, out var t);
        // Places two columns, at x 1 and x 5.
        foreach (var x in new[] { 1, 5 })
            s.Execute("structure.addColumn", new JsonObject { ["storeyId"] = ground, ["typeId"] = Id(t), ["x"] = x, ["y"] = 0 }, out _);
        Run(s, "addPriceList", new JsonObject { ["name"] = "Mine", ["rows"] = new JsonArray(Row("C30", "Concrete C30", "m3", 100, 20), Row("FW", "Formwork", "m2", 10, 15)) });
        // With article false the type stays unpriced, so a material rule can be tested on its own.
        if (article) Run(s, "setArticles", new JsonObject { ["type"] = Id(t), ["articles"] = new JsonArray(new JsonObject { ["code"] = "C30" }) });
        Run(s, "createEstimate", new JsonObject { ["name"] = "Shell" });
        return (s, Id(t));
    }

    [Fact]
    public void APriceListIsAddedChangedSearchedAndRemoved()
    {
        var s = Open();
        var id = Id(Run(s, "addPriceList", new JsonObject { ["name"] = "Mine", ["rows"] = new JsonArray(Row("C30", "Concrete C30", "m3", 100, 20), Row("FW", "Formwork", "m2", 10, 15)) }));
        Run(s, "updatePriceList", new JsonObject { ["id"] = id, ["name"] = "Supplier", ["currency"] = "eur" });
        var list = (JsonObject)s.Query("cost.priceLists", [])![0]!;
        // The currency is stored upper-cased, and count is the number of rows.
        Assert.Equal(("Supplier", "EUR", 2), ((string)list["name"]!, (string)list["currency"]!, (int)list["count"]!));
        // The search finds "concrete" in the name "Concrete C30", so the match ignores case.
        Assert.Equal(["C30"], s.Query("cost.priceRows", new JsonObject { ["search"] = "concrete" })!.AsArray().Select(r => (string)r!["code"]!));
        Run(s, "removePriceList", new JsonObject { ["id"] = id });
        Assert.Empty(s.Query("cost.priceLists", [])!.AsArray());

        // The indicative list: the template the CSV offers, and a list made from it.
        Assert.StartsWith("code;name;unit;", (string)s.Query("cost.template", [])!);
        // Adding from the template copies the indicative rows that are not resources and marks the
        // list as indicative.
        Assert.Equal("zensaren", (string)s.Query("cost.templates", [])![0]!["id"]!);
        Run(s, "addPriceList", new JsonObject { ["template"] = "zensaren" });
        Assert.Equal(PriceLists.Indicative.Count(r => !r.IsResource), (int)s.Query("cost.priceLists", [])![0]!["count"]!);
        Assert.True((bool)s.Query("cost.priceLists", [])![0]!["indicative"]!);
        // A list given only a name, with no rows and no template, is refused.
        Refused(s, "addPriceList", new JsonObject { ["name"] = "Empty" });
    }

    [Fact]
    public void PricesAreReadAndImportedFromATable()
    {
        var s = Open();
        // A semicolon-separated table with a header row and two data rows, encoded as base64.
        var csv = Convert.ToBase64String(Encoding.UTF8.GetBytes("Code;Description;Unit;Material;Labour\nC30;Concrete;m3;100;20\nFW;Formwork;m2;10;15\n"));
        var read = s.Query("cost.readPrices", new JsonObject { ["data"] = csv })!;
        // The header is found on row 0, two data rows are read, and the code column maps to column
        // 0.
        Assert.Equal((0, 2, 0), ((int)read["header"]!, (int)read["rows"]!, (int)read["map"]!["code"]!));
        var made = Run(s, "importPrices", new JsonObject { ["data"] = csv, ["name"] = "supplier.csv" })!;
        // The list is named after the file, without its extension.
        Assert.Equal(("supplier", 2), ((string)made["name"]!, (int)made["count"]!));
        // A table with no recognisable columns is refused, as is data that is not base64.
        Refused(s, "importPrices", new JsonObject { ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("a;b\n1;2\n")) });
        Refused(s, "importPrices", new JsonObject { ["data"] = "not base64!" });
    }

    [Fact]
    public void AnEstimatePricesTheModelThroughTypeArticlesWithItsRates()
    {
        var (s, _) = Priced();
        Assert.Equal(["Shell"], s.Query("cost.estimates", [])!.AsArray().Select(e => (string)e!["name"]!));
        var line = Lines(s).Single()!;
        // The quantity is 2 × 0.48 = 0.96 m³, worth 0.96 × 120 = 115.2. Both columns are listed on
        // the one line.
        Assert.Equal((0.96, 115.2, 2), ((double)line["qty"]!, (double)line["value"]!, line["elements"]!.AsArray().Count));
        // 115.20 direct, 10% overheads, 5% profit on both, 7% VAT on all.
        Assert.Equal(142.37, (double)Estimate(s)["totals"]!["total"]!);
        Run(s, "updateEstimate", new JsonObject { ["overheads"] = 0, ["profit"] = 0, ["vat"] = 0 });
        Assert.Equal(115.2, (double)Estimate(s)["totals"]!["total"]!);
        // With the other rates at zero, factorF alone scales the direct cost: 115.2 × 1.5 = 172.8.
        Run(s, "updateEstimate", new JsonObject { ["factorF"] = 1.5 });
        Assert.Equal(172.8, (double)Estimate(s)["totals"]!["total"]!);

        // A beam no article prices is told as unpriced by its type.
        s.Execute("structure.addBeam", new JsonObject { ["x1"] = 1, ["y1"] = 0, ["x2"] = 5, ["y2"] = 0 }, out _);
        Assert.Equal("IfcBeam", (string)Estimate(s)["unpriced"]!.AsArray().Single()!["class"]!);
    }

    [Fact]
    public void TheEstimatesOwnLinesAreAddedChangedAndRemoved()
    {
        var (s, _) = Priced();
        // Adds a manual line of 4 units of FW in its own chapter and returns the line's id.
        var id = (string)Run(s, "addLine", new JsonObject { ["code"] = "FW", ["chapter"] = "Site works", ["qty"] = 4 })!["line"]!;
        // Left without prices, the line takes its code's.
        Assert.Equal(100, (double)Lines(s).Single(l => (string?)l!["manual"] == id)!["value"]!);
        // Zeroing m leaves the code's labour price, so the line is worth 4 × 15 = 60.
        Run(s, "updateLine", new JsonObject { ["line"] = id, ["m"] = 0, ["name"] = "Forms" });
        var line = Lines(s).Single(l => (string?)l!["manual"] == id)!;
        Assert.Equal((60.0, "Forms"), ((double)line["value"]!, (string)line["name"]!));
        // A line computed from the model cannot be updated, and a quantity that is not a number is
        // refused.
        Refused(s, "updateLine", new JsonObject { ["line"] = (string)Lines(s)[0]!["key"]! });
        Refused(s, "updateLine", new JsonObject { ["line"] = id, ["qty"] = "many" });
        Run(s, "removeLine", new JsonObject { ["line"] = id });
        Assert.Single(Lines(s));
    }

    [Fact]
    public void ARuleOnAMaterialPricesWhatNoTypeArticleDoesAndTheMappingAppliesBoth()
    {
        var (s, type) = Priced(article: false);
        // Reads the column type's material, so a rule can price by it.
        var concrete = s.Model.Get(type)!.Str("material")!;
        // With no type article, the material rule alone prices both columns at the same 115.2.
        var rule = Id(Run(s, "setRule", new JsonObject { ["material"] = concrete, ["code"] = "C30" }));
        Assert.Equal(115.2, (double)Lines(s).Single()!["value"]!);
        Assert.Equal("C30", (string)s.Query("cost.rules", [])![0]!["article"]!["code"]!);
        Assert.Equal(rule, (string)s.Query("cost.mapping", [])!["materials"]![0]!["rule"]!["id"]!);
        // Removing the rule leaves nothing priced, so the estimate has no lines.
        Run(s, "removeRule", new JsonObject { ["id"] = rule });
        Assert.Empty(Lines(s));

        // Sets type articles and category rules in one call. FW priced by length gives 2 columns ×
        // 3 m = 6 m, and 6 × (10 + 15) = 150. The C30 rule adds no line because the type's article
        // already prices the columns.
        var done = Run(s, "applyMapping", new JsonObject
        {
            ["types"] = new JsonArray(new JsonObject { ["id"] = type, ["articles"] = new JsonArray(new JsonObject { ["code"] = "FW", ["basis"] = "length", ["part"] = "all" }) }),
            ["rules"] = new JsonArray(new JsonObject { ["category"] = "Concrete", ["code"] = "C30" }),
        })!;
        Assert.Equal((1, 1), ((int)done["types"]!, (int)done["rules"]!));
        Assert.Equal(("FW", 150.0), ((string)Lines(s).Single()!["code"]!, (double)Lines(s).Single()!["value"]!));
    }

    [Fact]
    public void TheFormsArePrintedAndExported()
    {
        var (s, _) = Priced();
        var form = s.Query("cost.form", new JsonObject { ["form"] = "estimate" })!;
        // The estimate form's total row carries the same 142.37 in cell 6.
        Assert.Contains(form["rows"]!.AsArray(), r => (string?)r!["style"] == "total" && (string)r["cells"]![6]! == "142.37");
        Assert.Equal(8, s.Query("cost.form", new JsonObject { ["form"] = "por5" })!["columns"]!.AsArray().Count);
        Assert.Throws<CommandException>(() => s.Query("cost.form", new JsonObject { ["form"] = "nothing" }));
        // The xlsx export is a zip, so it starts with PK.
        Assert.StartsWith("PK", Encoding.ASCII.GetString(Convert.FromBase64String((string)s.Query("cost.xlsx", [])!)[..2]));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)s.Query("cost.pdf", new JsonObject { ["forms"] = new JsonArray("estimate", "por4") })!)[..4]));
    }

    [Fact]
    public void TheCostOverTimeFollowsTheWorkSchedule()
    {
        // Without a schedule service, overTime explains that the Planning module is needed, and
        // the xlsx export of it is refused.
        var (bare, _) = Priced();
        Assert.Contains("Planning module", (string)bare.Query("cost.overTime", [])!["why"]!);
        Assert.Throws<CommandException>(() => bare.Query("cost.overTimeXlsx", []));

        var (s, _) = Priced(plan: true);
        var over = s.Query("cost.overTime", [])!;
        // The task claims both columns, so the whole 115.2 is scheduled and none is left over. The
        // task spans two months.
        Assert.Equal((115.2, 115.2, 0.0), ((double)over["budget"]!, (double)over["scheduled"]!, (double)over["unscheduled"]!));
        Assert.Equal(115.2, (double)over["tasks"]![0]!["cost"]!);
        Assert.Equal(2, over["months"]!.AsArray().Count);
        Assert.StartsWith("PK", Encoding.ASCII.GetString(Convert.FromBase64String((string)s.Query("cost.overTimeXlsx", [])!)[..2]));
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)s.Query("cost.overTimePdf", [])!)[..4]));
        // curveSheet makes a sheet element named starting with S-curve, while an unknown paper
        // size is refused.
        var sheet = s.Model.Get((string)Run(s, "curveSheet", new JsonObject { ["paper"] = "A3" })!["sheetId"]!)!;
        Assert.StartsWith("S-curve", sheet.Name);
        Refused(s, "curveSheet", new JsonObject { ["paper"] = "B5" });
    }

    [Fact]
    public void AnExistingElementCostsOnlyItsDemolitionAndChaptersGoByStorey()
    {
        var (s, type) = Priced();
        Run(s, "addPriceList", new JsonObject { ["name"] = "Demolition", ["rows"] = new JsonArray(Row("DEM", "Breaking out", "m3", 0, 50)) });
        // The type now carries two articles: C30 for building, and DEM for the demolition part at
        // 50 a m³ of labour.
        Run(s, "setArticles", new JsonObject { ["type"] = type, ["articles"] = new JsonArray(new JsonObject { ["code"] = "C30" }, new JsonObject { ["code"] = "DEM", ["part"] = "demolition" }) });
        var columns = s.Model.OfClass("IfcColumn").ToList();
        // Within one edit, the first column is marked existing and demolished in new-construction,
        // and the second is marked existing and kept.
        s.Edit("phases", e =>
        {
            var a = columns[0].CloneAttrs(); a["phaseCreated"] = "existing"; a["phaseDemolished"] = "new-construction";
            e.Replace(columns[0].With(attrs: a));
            var b = columns[1].CloneAttrs(); b["phaseCreated"] = "existing";
            e.Replace(columns[1].With(attrs: b));
        });
        // Only the demolished column yields a line: DEM on its 0.48 m³. Existing columns are not
        // priced for C30. The key's first field before \x1f is the chapter.
        Assert.Equal([("Demolition", "DEM", 0.48)], Lines(s).Select(l => ((string)l!["key"]!.GetValue<string>().Split('\x1f')[0], (string)l["code"]!, (double)l["qty"]!)));
        // Grouping by storey prefixes each chapter with the storey's name.
        Run(s, "updateEstimate", new JsonObject { ["grouping"] = "storey" });
        Assert.Equal(["Ground floor · Demolition"], Estimate(s)["chapters"]!.AsArray().Select(c => (string)c!["name"]!));
    }

    [Fact]
    public void SettingsAndArticlesAreChecked()
    {
        var (s, type) = Priced();
        // These are refused: VAT over 100, a factorF of 4, an unknown info field, a USD currency,
        // an unknown part, a waste of 200, and a rule with no material or category.
        Refused(s, "updateEstimate", new JsonObject { ["vat"] = 101 });
        Refused(s, "updateEstimate", new JsonObject { ["factorF"] = 4 });
        Refused(s, "updateEstimate", new JsonObject { ["info"] = new JsonObject { ["colour"] = "red" } });
        Refused(s, "createEstimate", new JsonObject { ["currency"] = "USD" });
        Refused(s, "setArticles", new JsonObject { ["type"] = type, ["articles"] = new JsonArray(new JsonObject { ["code"] = "C30", ["part"] = "roof" }) });
        Refused(s, "setArticles", new JsonObject { ["type"] = type, ["articles"] = new JsonArray(new JsonObject { ["code"] = "C30", ["waste"] = 200 }) });
        Refused(s, "setRule", new JsonObject { ["code"] = "C30" });
        // A refused article leaves the type's own as they were.
        Assert.Equal(115.2, (double)Lines(s).Single()!["value"]!);
    }
}

static class JsonArrays
{
    /// <summary>
    /// Deep-clones each node, since a JsonNode already held by a chapter's array cannot be added to
    /// a second parent.
    /// </summary>
    public static JsonArray ToJsonArray(this IEnumerable<JsonNode?> nodes) => new(nodes.Select(n => n?.DeepClone()).ToArray());
}
