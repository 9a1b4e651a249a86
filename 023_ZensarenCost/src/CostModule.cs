/*
 * Registers the estimate, price-list and article-rule record classes, the shared services built on
 * them, and the commands and queries a client calls for cost estimating. Each command takes a JSON
 * argument object and checks it through small helpers that throw CommandException with a message
 * for the user. It then copies an entity's attributes, changes the copy and hands the result to
 * ctx.Replace, ctx.Add or ctx.Remove. Queries compute an estimate with Costing.Compute and return
 * it as JSON, printed forms, a workbook or a PDF, with binary output base64-encoded. Price lists
 * arrive as base64 spreadsheets: readPrices previews one, and importPrices stores it as a new list
 * entity.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>
/// Cost estimating — module "cost". You make an estimate inside
/// Zensaren and it prices the building model from the project's price lists.
/// </summary>
public sealed class CostModule : IZensarenModule
{
    public string Id => "cost";
    public string Name => "Cost";

    /// <summary>
    /// A null id is looked up as "", so a missing id gives the same "no such" message as an unknown
    /// one. An entity of another class also counts as missing, so an id of the wrong kind is never
    /// accepted.
    /// </summary>
    private static Entity Require(IModelView m, string? id, string cls, string what)
    {
        var e = m.Get(id ?? "");
        if (e is null || e.Class != cls) throw new CommandException($"There is no such {what}.");
        return e;
    }

    /// <summary>any estimate argument: id, or the project's first estimate</summary>
    private static Entity EstimateArg(IModelView m, JsonObject a)
    {
        // With no id, this takes whatever Costing.EstimateOf returns for null and fails if that is
        // nothing. With an id, the entity must be an IfcCostSchedule.
        var id = (string?)a["id"];
        return id is null
            ? Costing.EstimateOf(m, null)
              ?? throw new CommandException("The project has no estimate yet: Cost → Estimate makes one.")
            : Require(m, id, "IfcCostSchedule", "estimate");
    }

    private static double Rate(JsonNode? n, string what, double max = 100)
    {
        // Rejects a missing or non-numeric value, NaN, infinity, negatives and anything above max.
        // For example, 150 fails as a VAT rate (max 100) but passes as overheads (max 500).
        if (Json.Number(n) is not { } v || !double.IsFinite(v) || v < 0 || v > max)
            throw new CommandException($"The {what} is a percentage between 0 and {max}.");
        return v;
    }

    /// <summary>the file, base64 on the wire</summary>
    private static byte[] Bytes(JsonObject a)
    {
        // A missing "data" throws "Which file?" from inside the try. That CommandException is not
        // a FormatException, so it passes through unchanged. Only malformed base64 is turned into
        // "could not be read".
        try { return Convert.FromBase64String((string?)a["data"] ?? throw new CommandException("Which file?")); }
        catch (FormatException) { throw new CommandException("The file could not be read."); }
    }

    /// <summary>a field → a column; what isn't sent counts as no
    /// news, not as a wish to clear</summary>
    private static Dictionary<string, int?> MapArg(JsonNode? n)
        => PriceLists.Fields.ToDictionary(
            f => f,
            f => n is JsonObject o && Json.Number(o[f]) is { } v && v >= 0 ? (int?)v : null);

    /// <summary>THB, EUR — and what anyone writes for the baht</summary>
    private static string Currency(JsonNode? n) => (((string?)n)?.Trim().ToUpperInvariant()) switch
    {
        null or "THB" or "บาท" or "RON" or "LEI" or "BAHT" or "" => "THB",
        "EUR" => "EUR",
        _ => throw new CommandException("Prices are in THB or EUR."),
    };

    /// <summary>a price list as the Estimate shows it</summary>
    public static JsonObject PriceListJson(PriceLists.List l) => new()
    {
        ["id"] = l.Id,
        ["name"] = l.Name,
        ["currency"] = l.Currency,
        ["count"] = l.Rows.Count(r => !r.IsResource),
        ["resources"] = l.Rows.Count(r => r.IsResource),
        ["indicative"] = l.Indicative,
        ["source"] = l.Entity.Str("source"),
    };

    /// <summary>
    /// Uses the same short keys (m, l, e, t, hours and so on) that RowArg reads, so a row sent out
    /// here can come back as a row of addPriceList.
    /// </summary>
    public static JsonObject RowJson(PriceRow r) => new()
    {
        ["code"] = r.Code, ["name"] = r.Name, ["unit"] = r.Unit,
        ["m"] = r.Material, ["l"] = r.Labour, ["e"] = r.Equipment, ["t"] = r.Transport,
        ["hours"] = r.Hours, ["trade"] = r.Trade,
        ["article"] = r.Article, ["kind"] = r.Kind, ["consumption"] = r.Consumption,
        ["source"] = r.Source, ["url"] = r.Url, ["checked"] = r.Checked,
    };

    /// <summary>
    /// Builds a PriceRow from a loose JSON object. It returns null, despite the non-null return
    /// type, when the node is not an object or its trimmed code is empty. The addPriceList caller
    /// drops those nulls with OfType&lt;PriceRow&gt;.
    /// </summary>
    private static PriceRow RowArg(JsonNode? n)
    {
        var o = n as JsonObject;
        // Only called in the constructor arguments below, after the null check on o, so the o!
        // here never dereferences null. Missing money fields read as 0.
        double N(string d) => Json.Number(o![d]) ?? 0;
        if (o is null || ((string?)o["code"])?.Trim() is not { Length: > 0 } c) return null!;
        // Hours and consumption stay null when absent, unlike the four cost components. An empty
        // article string is stored as null rather than "".
        return new(c, (string?)o["name"] ?? "", (string?)o["unit"] ?? "",
            N("m"), N("l"), N("e"), N("t"), Json.Number(o["hours"]),
            (string?)o["trade"], ((string?)o["article"]) is { Length: > 0 } art ? art : null,
            (string?)o["kind"], Json.Number(o["consumption"]),
            (string?)o["source"], (string?)o["url"], (string?)o["checked"]);
    }

    /// <summary>a new price list — its own sheet, with its own code</summary>
    private static Entity AddList(ICommandContext ctx, string name, IReadOnlyList<PriceRow> rows,
        string currency, string? source, bool indicative)
    {
        // Names of existing price lists, compared ignoring case under the current culture. The
        // set's Contains is handed to Names.Free as its test for a taken name.
        var wanted = ctx.Model.OfClass("ZensarenPriceList").Select(e => e.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        var e = new Entity(ctx.NewId(), "ZensarenPriceList", Names.Free(wanted.Contains, name),
            PriceLists.Attrs(rows, currency, source, indicative));
        ctx.Add(e);
        return e;
    }

    /// <summary>the own articles of a type — an empty list clears them</summary>
    private static void SetArticles(ICommandContext ctx, string? typeId, JsonNode? articles)
    {
        // Unlike Require, this does not check the class, so any entity id is accepted as the type.
        var t = ctx.Model.Get(typeId ?? "") ?? throw new CommandException("There is no such type.");
        var any = ArticleRef.Parse(articles);
        // The result of Parts.Parse is discarded, so this call matters only for what it does with
        // a part it cannot parse. It runs for every reference before any attribute is touched.
        foreach (var x in any) Parts.Parse(x.Part);
        // The attributes are cloned and the entity is swapped through With and Replace; the stored
        // entity is never edited in place.
        var attrs = t.CloneAttrs();
        // An empty list removes the key rather than storing [], so a cleared type looks the same
        // as one that never had articles.
        if (any.Count == 0) attrs.Remove("articles");
        else attrs["articles"] = new JsonArray(any.Select(x => (JsonNode?)x.ToJson()).ToArray());
        ctx.Replace(t.With(attrs: attrs));
    }

    /// <summary>a standing rule — a material, or a category of material — and the
    /// article it always buys with</summary>
    private static string? SetRule(ICommandContext ctx, JsonObject a)
    {
        var material = ((string?)a["material"])?.Trim() is { Length: > 0 } m ? m : null;
        // Category is read only when no material was given. A request carrying both becomes a
        // material rule, and its category is ignored.
        var category = material == null ? ((string?)a["category"])?.Trim() is { Length: > 0 } c ? c : null : null;
        if (material is null && category is null)
            throw new CommandException("A rule is for a material or a category of material.");
        // A material rule must name an existing IfcMaterial entity by id.
        if (material is not null && ctx.Model.Get(material) is not { Class: "IfcMaterial" })
            throw new CommandException("There is no such material.");
        // Finds the rule for the same target. A material rule matches on the exact material id. A
        // category rule matches only rules without a material, with the category compared ignoring
        // case, so "Concrete" and "concrete" share one rule.
        var have = ctx.Model.OfClass("ZensarenArticleRule").FirstOrDefault(e =>
            material is not null ? e.Str("material") == material
                : e.Str("material") is null && string.Equals(e.Str("category"), category, StringComparison.OrdinalIgnoreCase));
        // A missing or blank code means no article. The matching rule, if any, is removed, and
        // null is returned either way.
        if (((string?)a["code"])?.Trim() is not { Length: > 0 })
        {
            if (have is not null) ctx.Remove(have.Id);               // no article left → the rule goes
            return null;
        }
        // When called from applyMapping, the argument object sits inside the request's rules array
        // and already has a parent. A JsonNode cannot be added to a second array, so a deep copy
        // is parsed instead.
        var clone = a.DeepClone();
        // One object goes in, so Single expects exactly one reference back and throws otherwise.
        var part = ArticleRef.Parse(new JsonArray { clone }).Single();
        JsonObject attrs = part.ToJson();
        // The target is written into the attributes so that the lookup above finds this rule on
        // the next call.
        if (material is not null) attrs["material"] = material; else attrs["category"] = category;
        // For example, a material named "Concrete C25" and code "A12" give the rule name "Concrete
        // C25 → A12". A category rule uses the category text in place of the material's name.
        var name = material is not null
            ? ctx.Model.Get(material)!.Name + " → " + part.Code
            : category + " → " + part.Code;
        // An existing rule keeps its id and gets the new name and attributes, so each target has
        // at most one rule.
        if (have is not null) { ctx.Replace(have.With(name, attrs)); return have.Id; }
        var e = new Entity(ctx.NewId(), "ZensarenArticleRule", name, attrs);
        ctx.Add(e);
        return e.Id;
    }

    /// <summary>
    /// "other" is the line value converted by the settings into the second currency and rounded.
    /// Tasks and notes are written as null when empty, so the keys are always present.
    /// </summary>
    private static JsonObject LineJson(EstimateLine l, EstimateSettings s) => new()
    {
        ["key"] = l.Key, ["code"] = l.Code, ["name"] = l.Name, ["unit"] = l.Unit,
        ["qty"] = l.Qty, ["basis"] = l.Basis,
        ["m"] = l.M, ["l"] = l.L, ["e"] = l.E, ["t"] = l.T,
        ["unitPrice"] = l.UnitPrice, ["value"] = l.Value,
        // the other currency, per line
        ["other"] = Money.Round(s.InOther(l.Value)),
        ["hours"] = l.Hours, ["manual"] = l.Manual, ["priced"] = l.Priced,
        ["elements"] = new JsonArray(l.Elements.Select(x => (JsonNode?)x).ToArray()),
        ["tasks"] = l.Tasks.Count > 0 ? new JsonArray(l.Tasks.Select(x => (JsonNode?)x).ToArray()) : null,
        ["time"] = l.Time, ["duration"] = l.Duration,
        ["notes"] = l.Notes.Count > 0 ? new JsonArray(l.Notes.Select(x => (JsonNode?)x).ToArray()) : null,
    };

    /// <summary>the tasks a line is done in — only ones that exist</summary>
    private static List<string> TasksArg(IModelView m, JsonNode? n)
    {
        // Anything but an array yields an empty list. Non-string entries are dropped and
        // duplicates removed. A single id that is not an IfcTask rejects the whole request.
        var a = n is JsonArray x ? x.Select(v => (string?)v).OfType<string>().Distinct().ToList() : [];
        foreach (var id in a)
            if (m.Get(id)?.Class != "IfcTask")
                throw new CommandException("A line is done in tasks of the work schedule.");
        return a;
    }

    /// <summary>the estimate's forms — all of them, one, or the ticked ones; monthly only
    /// when the project has a schedule to group by</summary>
    private static List<string> FormsArg(IQueryContext q, JsonObject a)
    {
        // Starts from every form id. "monthly" is dropped only when the request names no forms at
        // all and there is no schedule service or it returns null times. A request that asks for
        // monthly by name can still get it.
        var all = CostForms.All.Select(f => f.Id).ToList();
        if (a["forms"] is null && a["form"] is null
            && q.Services.Get<IWorkSchedules>()?.Times(q) is null)
            all.Remove("monthly");
        if (a["forms"] is JsonArray arr)
        {
            // Unknown ids are filtered out. For example, ["monthly","bogus"] gives ["monthly"],
            // while ["bogus"] matches nothing and falls back to all forms.
            var some = arr.Select(x => (string?)x).OfType<string>().Where(all.Contains).ToList();
            return some is { Count: > 0 } ? some : all;
        }
        // A single "form" that is unknown also falls back to all forms rather than failing.
        var one = (string?)a["form"];
        return one is not null && all.Contains(one) ? [one] : all;
    }

    /// <summary>one computation, read in full</summary>
    public static JsonObject EstimateJson(IQueryContext q, EstimateResult r)
    {
        var s = r.Settings;
        var t = r.Totals;
        // Estimates saved without a predefined type are reported as COSTPLAN. The project info is
        // deep-cloned because its node still belongs to the entity's attributes.
        return new JsonObject
        {
            ["id"] = r.Entity.Id,
            ["name"] = r.Entity.Name,
            ["predefined"] = r.Entity.PredefinedType ?? "COSTPLAN",
            ["info"] = ThaiForms.InfoOf(r.Entity).DeepClone(),
            ["settings"] = new JsonObject
            {
                ["currency"] = s.Currency, ["other"] = s.Other,
                ["eurRate"] = s.EurRate,
                ["labourTax"] = s.LabourTax, ["overheads"] = s.Overheads,
                ["profit"] = s.Profit, ["vat"] = s.Vat,
                ["factorF"] = s.FactorF, ["factorVat"] = s.FactorIncludesVat,
                ["grouping"] = s.Grouping, ["equivalent"] = s.Equivalent,
                ["derive"] = s.Derive, ["rebar"] = s.Rebar,
                ["priceLists"] = new JsonArray(s.PriceLists.Select(x => (JsonNode?)x).ToArray()),
            },
            ["chapters"] = new JsonArray(r.Chapters.Select(c => (JsonNode?)new JsonObject
            {
                // Each chapter carries its own m/l/e/t sums and direct total, with its lines
                // written through LineJson and the estimate's settings.
                ["name"] = c.Name,
                ["m"] = c.Sums.M, ["l"] = c.Sums.L, ["e"] = c.Sums.E, ["t"] = c.Sums.T,
                ["direct"] = c.Sums.Direct,
                ["lines"] = new JsonArray(c.Lines.Select(l => (JsonNode?)LineJson(l, s)).ToArray()),
            }).ToArray()),
            ["totals"] = new JsonObject
            {
                ["m"] = t.Direct.M, ["l"] = t.Direct.L, ["e"] = t.Direct.E, ["t"] = t.Direct.T,
                ["direct"] = t.Direct.Direct,
                ["labourTax"] = t.LabourTax, ["directTotal"] = t.DirectTotal,
                ["overheads"] = t.Overheads, ["profit"] = t.Profit, ["net"] = t.Net,
                ["vat"] = t.Vat, ["total"] = t.Total, ["other"] = t.Other,
            },
            ["unpriced"] = new JsonArray(r.Unpriced.Select(u => (JsonNode?)new JsonObject
            {
                // Unpriced items are grouped by type, with the count and ids of the elements that
                // had no price.
                ["type"] = u.TypeId, ["class"] = u.Class, ["name"] = u.Name,
                ["count"] = u.Count,
                ["elements"] = new JsonArray(u.Elements.Select(x => (JsonNode?)x).ToArray()),
            }).ToArray()),
            ["missing"] = new JsonArray(r.Missing.Select(x => (JsonNode?)x).ToArray()),
            ["lists"] = new JsonArray(PriceLists.All(q.Model).Select(l => (JsonNode?)new JsonObject { ["id"] = l.Id, ["name"] = l.Name }).ToArray()),
        };
    }

    /// <summary>
    /// Registers classes, services and the forms catalog before the commands and queries, and all
    /// of them are added within this one call.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        r.Class(new("IfcCostSchedule", "Estimate",
            [],
            Color: "#7a6a3a", Kind: "resource"));
        // the records behind the module — a price list of its own, and an article rule
        r.Class(new("ZensarenPriceList", "Price list", [], Color: "#7a6a3a", Kind: "resource"));
        r.Class(new("ZensarenArticleRule", "Article rule", [], Color: "#7a6a3a", Kind: "resource"));
        r.Service<IIfcControls>(new CostIfc());
        r.Service<IArticlePrices>(new ArticlePricesOf());            // the costing module's price lists through the shared surface
        // One schedule source is registered per cost form, each with its own id and label.
        foreach (var (id, label) in CostForms.All) r.Service<IScheduleSource>(new CostSchedule(id, label));  // each form is a schedule
        r.Service<IScheduleCosts>(new ScheduleCostsOf());            // the schedule's cost per task
        r.Service<ISheetContent>(new CostCurveSheet());              // the S-curve on a sheet
        r.Service<IVersionCompare>(new CostCompare());               // two estimates, prices and all
        r.Service<IPageTables>(new CostPageTable());                 // the estimate as a page's table

        // Publishes every form's id and label so a client can offer the same choices FormsArg
        // accepts.
        r.Catalog("forms", new JsonArray(CostForms.All.Select(f => (JsonNode?)new JsonObject
        {
            ["id"] = f.Id, ["label"] = f.Label,
        }).ToArray()));

        // A price list: a spreadsheet in, the rows that carry the engine, out.
        r.Query("readPrices", (q, a) =>
        {
            // A preview that stores nothing. Guess returns -1 as the header when it finds none, so
            // the preview then treats row 0 as the headings.
            var t = PriceLists.Table(Bytes(a));
            var (head, map) = PriceLists.Guess(t);
            var first = head >= 0 ? head : 0;
            // The row count excludes the heading row and everything above it. For example, 10 rows
            // with the header at index 2 give 10 - 2 - 1 = 7. The sample holds up to six non-blank
            // rows after the headings.
            return new JsonObject
            {
                ["header"] = head,
                ["rows"] = Math.Max(0, t.Count - first - 1),
                ["headings"] = new JsonArray((t.Count > first ? t[first] : []).Select(c => (JsonNode?)c).ToArray()),
                ["sample"] = new JsonArray(t.Skip(first + 1).Where(s => !s.All(string.IsNullOrWhiteSpace))
                    .Take(6).Select(u => (JsonNode?)new JsonArray(u.Select(c => (JsonNode?)c).ToArray())).ToArray()),
                ["map"] = new JsonObject(map.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
                ["fields"] = new JsonArray(PriceLists.Fields.Select(f => (JsonNode?)f).ToArray()),
            };
        });
        r.Command("importPrices", "Import price list", (ctx, a) =>
        {
            var t = PriceLists.Table(Bytes(a));
            var (found, map) = PriceLists.Guess(t);
            // A header sent by the client overrides the guessed one. The double is truncated to
            // int, so 2.9 becomes 2.
            var head = (int?)Json.Number(a["header"]) ?? found;
            if (head < 0) throw new CommandException("The table has no headings Zensaren knows: match its columns by hand.");
            // A map sent as an object replaces the guess entirely. Fields it leaves out map to no
            // column rather than falling back to the guessed columns.
            var mapping = a["map"] is JsonObject ? MapArg(a["map"]) : map;
            var res = PriceLists.Import(t, head, mapping);
            // the list's name: the file's, without its extension
            var file = ((string?)a["name"])?.Trim();
            // Path.GetFileNameWithoutExtension also strips any folder, so "in/Steel.xlsx" gives
            // "Steel". With no file name the list is called "Price list".
            var name = file is { Length: > 0 } ? Path.GetFileNameWithoutExtension(file) : "Price list";
            // The raw file name is kept as the source, and imported lists are never marked
            // indicative.
            var e = AddList(ctx, name, res.Rows, Currency(a["currency"]), (string?)a["name"], false);
            // The parsed rows are returned along with the counts, skipped rows and notes, so the
            // client can show what was read.
            return new JsonObject
            {
                ["id"] = e.Id, ["name"] = e.Name,
                ["count"] = res.Rows.Count(r => !r.IsResource),
                ["resources"] = res.Rows.Count(r => r.IsResource),
                ["skipped"] = res.Skipped,
                ["notes"] = new JsonArray(res.Notes.Select(x => (JsonNode?)x).ToArray()),
                ["rows"] = new JsonArray(res.Rows.Select(x => (JsonNode?)x.ToJson()).ToArray()),
            };
        });
        // the indicative list, and the templates other modules ship
        r.Query("templates", (q, _) =>
        {
            // The built-in indicative list always comes first, with its row count taken from
            // PriceLists.Indicative.
            var all = new List<JsonNode?>
            {
                new JsonObject { ["id"] = "zensaren", ["name"] = "ราคาตัวอย่างสำหรับทดลอง", ["note"] = "ราคาคร่าวๆ ไม่กี่รายการ ไว้ลองประมาณราคา ใส่ราคาจริงของคุณก่อนใช้งาน",
                    ["rows"] = PriceLists.Indicative.Count, ["indicative"] = true },
            };
            // Each registered template is expanded once to count its non-resource rows. "checked"
            // is the ordinal-largest Checked value among its rows, or null if none has one.
            all.AddRange(q.Services.All<IPriceListTemplate>().Select(t =>
            {
                var (name, currency, rows) = PriceLists.FromTemplate(t);
                return (JsonNode?)new JsonObject
                    {
                        ["id"] = t.Id, ["name"] = name, ["note"] = t.Note,
                        ["rows"] = rows.Count(r => !r.IsResource),
                        ["currency"] = currency,
                        ["indicative"] = true,
                        ["checked"] = rows.Select(r => r.Checked).OfType<string>().Order(StringComparer.Ordinal).LastOrDefault(),
                    };
            }));
            return new JsonArray([.. all]);
        });
        r.Command("addPriceList", "Add price list", (ctx, a) =>
        {
            // a start: the indicative list, one a module ships, or rows of its own
            if ((JsonNode?)a["template"] is JsonValue tv && tv.TryGetValue<string>(out var tid) && tid != "zensaren")
            {
                var found = ctx.Services.All<IPriceListTemplate>().FirstOrDefault(x => x.Id == tid)
                            ?? throw new CommandException("There is no such price list template.");
                var (name, currency, rows) = PriceLists.FromTemplate(found);
                var e = AddList(ctx, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : name, rows,
                    currency, "template:" + found.Id, true);
                return new JsonObject { ["id"] = e.Id, ["name"] = e.Name };
            }
            // The built-in list is chosen by template true or by its id as a string. Any other
            // value falls through to rows supplied in the request.
            var indicative = (JsonNode?)a["template"] is JsonValue v
                             && (v.TryGetValue<bool>(out var b) && b || v.TryGetValue<string>(out var s) && s == "zensaren");
            // Each supplied row is tried with PriceRow.Read first and then with RowArg. Entries
            // neither can read are dropped.
            var rows2 = indicative ? PriceLists.IndicativeRows()
                : (a["rows"] as JsonArray)?.Select(x => PriceRow.Read(x) ?? RowArg(x)).OfType<PriceRow>().ToList() ?? [];
            // Also fires when rows were sent but none could be read.
            if (rows2.Count == 0) throw new CommandException("A price list needs rows.");
            var name2 = ((string?)a["name"])?.Trim();
            // The built-in list always uses THB and a fixed source. A list built from rows is
            // indicative only when "indicative" is a true boolean.
            var e2 = AddList(ctx,
                name2 is { Length: > 0 } ? name2 : indicative ? "ราคาตัวอย่างสำหรับทดลอง" : "Price list", rows2,
                indicative ? "THB" : Currency(a["currency"]),
                indicative ? "Zensaren template" : (string?)a["source"],
                indicative || a["indicative"] is JsonValue f && f.TryGetValue<bool>(out var ind) && ind);
            return new JsonObject { ["id"] = e2.Id, ["name"] = e2.Name };
        });
        r.Command("updatePriceList", "Change price list", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"], "ZensarenPriceList", "price list");
            var attrs = e.CloneAttrs();
            // Only currency and name change here. Currency is touched only when the key is
            // present, so an explicit null sets the default from Currency. A blank name passes
            // null to With.
            if (a.ContainsKey("currency")) attrs["currency"] = Currency(a["currency"]);
            ctx.Replace(e.With(name: ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : null, attrs: attrs));
            return null;
        });
        r.Command("removePriceList", "Remove price list", (ctx, a) =>
        {
            var e = Require(ctx.Model, (string?)a["id"], "ZensarenPriceList", "price list");
            ctx.Remove(e.Id);
            return null;
        });
        r.Query("priceLists", (q, _) => new JsonArray(
            PriceLists.All(q.Model).Select(l => (JsonNode?)PriceListJson(l)).ToArray()));
        r.Query("priceRows", (q, a) =>
        {
            // Without an id every list is searched. With one, only that list is searched, and an
            // unknown id simply yields no rows.
            var lists = PriceLists.All(q.Model)
                .Where(l => (string?)a["id"] is not { } id || l.Id == id).ToList();
            var words = ArticleMapping.Words((string?)a["search"]);
            // A missing, zero or negative limit gives 200. A fractional limit is truncated, so 5.7
            // allows 5 rows.
            var limit = (int)(Json.Number(a["limit"]) is { } l && l > 0 ? l : 200);
            // Resource rows are left out. Each search word must occur, by ordinal comparison, in
            // the folded "code name" text, and no words means every row matches.
            var rows = lists.SelectMany(l => l.Rows.Where(x => !x.IsResource).Select(x => (l, x)))
                .Where(x => words.Count == 0 || words.All(w => PriceLists.Fold(x.x.Code + " " + x.x.Name)
                    .Contains(w, StringComparison.Ordinal)))
                .Take(limit)
                .Select(x =>
                {
                    var o = RowJson(x.x);
                    // Rows from several lists are mixed here, so each one carries its list id and
                    // currency.
                    o["list"] = x.l.Id;
                    o["currency"] = x.l.Currency;
                    return (JsonNode?)o;
                });
            return new JsonArray(rows.ToArray());
        });
        // the price list template, as CSV
        r.Query("template", (q, _) => PriceLists.TemplateCsv());
        // which articles a type is priced with — its own
        r.Command("setArticles", "Type articles", (ctx, a) => { SetArticles(ctx, (string?)a["type"], a["articles"]); return null; });
        r.Command("setRule", "Article rule", (ctx, a) =>
        {
            var id = SetRule(ctx, a);
            // SetRule returns null when the request removed a rule, so the client gets null rather
            // than an id.
            return id is null ? null : new JsonObject { ["id"] = id };
        });
        r.Command("removeRule", "Remove article rule", (ctx, a) =>
        {
            // Only an ArticleRule entity can be removed this way; any other id fails in Require.
            var r = Require(ctx.Model, (string?)a["id"], "ZensarenArticleRule", "article rule");
            ctx.Remove(r.Id);
            return null;
        });
        r.Query("rules", (q, _) => new JsonArray(ArticleRule.All(q.Model).Select(x => (JsonNode?)new JsonObject
        {
            ["id"] = x.Id, ["material"] = x.Material, ["category"] = x.Category,
            ["article"] = x.Article.ToJson(),
        }).ToArray()));
        // the mapping of the model's types to articles
        r.Query("mapping", (q, _) => ArticleMapping.Of(q));
        // the mapping applied in one go: each type's articles, and the rules
        r.Command("applyMapping", "Map articles", (ctx, a) =>
        {
            // Counts every type and rule handled, including rules a blank code removed. Entries
            // that are not objects are skipped without counting.
            int types = 0, rules = 0;
            foreach (var t in (a["types"] as JsonArray ?? []).OfType<JsonObject>())
            {
                // The first failing type or rule throws and ends the command at that entry.
                SetArticles(ctx, (string?)t["id"], t["articles"]);
                types++;
            }
            foreach (var r in (a["rules"] as JsonArray ?? []).OfType<JsonObject>())
            {
                SetRule(ctx, r);
                rules++;
            }
            return new JsonObject { ["types"] = types, ["rules"] = rules };
        });
        r.Command("createEstimate", "New estimate", (ctx, a) =>
        {
            var name = ((string?)a["name"])?.Trim();
            // Uses the given name, otherwise "Estimate: <project title>" in the locale's wording,
            // otherwise the word alone.
            name = name is { Length: > 0 } ? name
                : ctx.Query.Title is { Length: > 0 } t ? $"{(ZaltanorLocale.Thai ? "ประมาณราคา" : "Estimate")}: {t}" : ZaltanorLocale.Thai ? "ประมาณราคา" : "Estimate";
            // Currency(null) yields THB, so a new estimate always has a currency.
            var attrs = new JsonObject { ["currency"] = Currency(a["currency"]) };
            var e = new Entity(ctx.NewId(), "IfcCostSchedule", name, attrs, "COSTPLAN");
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });

        r.Command("updateEstimate", "Estimate", (ctx, a) =>
        {
            var e = EstimateArg(ctx.Model, a);
            var attrs = e.CloneAttrs();
            if (a.ContainsKey("currency")) attrs["currency"] = Currency(a["currency"]);
            // The rate must be a positive finite number of THB per EUR. Zero, negatives and
            // non-numbers are rejected.
            if (a.ContainsKey("eurRate"))
                attrs["eurRate"] = Json.Number(a["eurRate"]) is { } k && k > 0 && double.IsFinite(k)
                    ? k : throw new CommandException("The rate is how many THB one EUR is: a positive number.");
            // Labour contribution and VAT are capped at 100 percent, while overheads and profit
            // allow up to 500.
            if (a.ContainsKey("labourTax")) attrs["labourTax"] = Rate(a["labourTax"], "contribution on labour");
            if (a.ContainsKey("overheads")) attrs["overheads"] = Rate(a["overheads"], "overheads rate", 500);
            if (a.ContainsKey("profit")) attrs["profit"] = Rate(a["profit"], "profit rate", 500);
            if (a.ContainsKey("vat")) attrs["vat"] = Rate(a["vat"], "VAT rate");
            if (a.ContainsKey("factorF"))
            {
                // Zero, null or a non-number removes the factor. Any other value must lie between
                // 0.5 and 3, so 1.2 is kept and 0.3 fails.
                if (Json.Number(a["factorF"]) is not { } f || f == 0)
                    attrs.Remove("factorF");            // 0 or blank clears it
                else attrs["factorF"] = Json.Number(a["factorF"]) is { } fv && double.IsFinite(fv) && fv >= .5 && fv <= 3
                    ? fv : throw new CommandException("Factor F is a number between 0.5 and 3.");
            }
            // Must be a JSON boolean. An explicit null throws instead of clearing.
            if (a.ContainsKey("factorVat"))
                attrs["factorVat"] = a["factorVat"] is JsonValue v && v.TryGetValue<bool>(out var ok)
                    ? ok : throw new CommandException("factorVat is true or false.");
            // the project details: known keys only, text of at most 300 characters; blank clears one
            if (a["info"] is JsonObject fields)
            {
                // Patches the existing details rather than replacing them: keys not sent keep
                // their values. The details object comes from the cloned attributes, so changing
                // it in place is enough.
                var info = attrs["info"] as JsonObject ?? [];
                foreach (var (k1, v1) in fields)
                {
                    // One unknown key rejects the whole request before any change is stored.
                    if (!ThaiForms.InfoKeys.Contains(k1)) throw new CommandException($"„{k1}” is not a field of the project details.");
                    // A JSON null counts as blank and removes that detail. A number or other
                    // non-string value throws.
                    var vs = v1 is JsonValue jv && jv.TryGetValue<string>(out var s) ? s.Trim() : v1 is null ? "" : throw new CommandException("The project details are text.");
                    if (vs.Length > 300) throw new CommandException("A project detail is at most 300 characters.");
                    if (vs.Length == 0) info.Remove(k1);
                    else info[k1] = vs;
                }
                // When the last detail is cleared, the info attribute is removed rather than left
                // as an empty object.
                if (info.Count == 0) attrs.Remove("info"); else attrs["info"] = info;
            }
            if (a.ContainsKey("grouping"))
                attrs["grouping"] = (string?)a["grouping"] is { } g && EstimateSettings.Groupings.Contains(g)
                    ? g : throw new CommandException("An estimate's chapters go by kind of work (chapter) or by storey.");
            if (a.ContainsKey("priceLists"))
            {
                // A non-empty array is stored as a deep copy because the node still belongs to the
                // request. An empty array or any other value removes the setting.
                if (a["priceLists"] is JsonArray pl && pl.Count > 0) attrs["priceLists"] = pl.DeepClone();
                else attrs.Remove("priceLists");
            }
            // Each flag changes only when a boolean is sent. Any other value, including null, is
            // ignored without an error.
            foreach (var key in new[] { "equivalent", "derive", "rebar" })
                if ((JsonNode?)a[key] is JsonValue v && v.TryGetValue<bool>(out var bv)) attrs[key] = bv;
            // Only these two types are passed on; anything else passes null to With.
            var predefined = (string?)a["predefined"] is "COSTPLAN" or "PRICEDBILLOFQUANTITIES" ? (string?)a["predefined"] : null;
            ctx.Replace(e.With(name: ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : null,
                attrs: attrs, predefinedType: predefined));
            return null;
        });

        r.Command("addLine", "Estimate line", (ctx, a) =>
        {
            var e = EstimateArg(ctx.Model, a);
            var attrs = e.CloneAttrs();
            // Hand-made lines live in the estimate's own "lines" attribute. A new array is created
            // if there is none, which is why it is assigned back below.
            var lines = attrs["lines"] as JsonArray ?? [];
            var id = ctx.NewId();
            // The line gets an id from NewId, used later by updateLine and removeLine. A blank
            // chapter becomes "Other".
            var line = new JsonObject { ["id"] = id, ["chapter"] = ((string?)a["chapter"])?.Trim() is { Length: > 0 } c ? c : "Other" };
            line["code"] = (string?)a["code"] ?? "";
            line["name"] = (string?)a["name"] ?? "New line";
            line["unit"] = (string?)a["unit"] ?? "pcs";
            // Defaults: empty code, "New line", unit "pcs" and quantity 1. Cost parts and hours
            // are stored only when a number is sent.
            line["qty"] = Json.Number(a["qty"]) ?? 1;
            foreach (var n in new[] { "m", "l", "e", "t", "hours" })
                if (Json.Number(a[n]) is { } v) line[n] = v;
            // Task ids are checked against the model, and the key is written only when at least
            // one task is given.
            if (TasksArg(ctx.Model, a["tasks"]) is { Count: > 0 } tk)
                line["tasks"] = new JsonArray(tk.Select(x => (JsonNode?)x).ToArray());
            lines.Add(line);
            attrs["lines"] = lines;
            ctx.Replace(e.With(attrs: attrs));
            return new JsonObject { ["line"] = id };
        });
        r.Command("updateLine", "Estimate line", (ctx, a) =>
        {
            var e = EstimateArg(ctx.Model, a);
            var attrs = e.CloneAttrs();
            // Only lines stored in the estimate's attributes can be found. Lines the computation
            // derives from the model have no entry here.
            var line = (attrs["lines"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(o => (string?)o["id"] == (string?)a["line"])
                ?? throw new CommandException("The estimate has no such line of its own.");
            // Text fields are trimmed, and an explicit null stores "".
            foreach (var k in new[] { "chapter", "code", "name", "unit" })
                if (a.ContainsKey(k)) line[k] = ((string?)a[k])?.Trim() ?? "";
            // An explicit null removes the number from the line. A non-numeric or infinite value
            // throws.
            foreach (var k in new[] { "qty", "m", "l", "e", "t", "hours" })
                if (a.ContainsKey(k))
                    if (a[k] is null) line.Remove(k);
                    else
                        line[k] = Json.Number(a[k]) is { } v && double.IsFinite(v) ? v : throw new CommandException($"„{k}” is a number.");
            // Tasks sent as an empty list or a non-array remove the key. Otherwise the ids are
            // checked as in addLine.
            if (a.ContainsKey("tasks"))
            {
                var tk = TasksArg(ctx.Model, a["tasks"]);
                if (tk.Count > 0) line["tasks"] = new JsonArray(tk.Select(x => (JsonNode?)x).ToArray());
                else line.Remove("tasks");
            }
            // The line object is part of the cloned attributes, so the edits above are already in
            // attrs when it is stored.
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
        r.Command("removeLine", "Remove estimate line", (ctx, a) =>
        {
            var e = EstimateArg(ctx.Model, a);
            var attrs = e.CloneAttrs();
            var lines = attrs["lines"] as JsonArray;
            var line = (lines?.OfType<JsonObject>().FirstOrDefault(o => (string?)o["id"] == (string?)a["line"]))
                       ?? throw new CommandException("The estimate has no such line of its own.");
            // lines cannot be null here, because the line was found inside it.
            lines!.Remove(line);
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        // ───────────── reads ─────────────

        r.Query("estimates", (q, _) => new JsonArray(
            q.Model.OfClass("IfcCostSchedule")
                .Select(e => (JsonNode?)new JsonObject { ["id"] = e.Id, ["name"] = e.Name }).ToArray()));

        r.Query("estimate", (q, a) =>
        {
            // Unlike the commands, this returns null when no estimate is found instead of
            // throwing.
            var e = Costing.EstimateOf(q.Model, (string?)a["id"]);
            return e is null ? null : EstimateJson(q, Costing.Compute(q, e));
        });

        // One form as it is printed: title, columns, rows.
        r.Query("form", (q, a) =>
        {
            var e = EstimateArg(q.Model, a);
            // The form defaults to "estimate". The workbook query makes the same call with true as
            // the last argument.
            var f = CostForms.Make(q, Costing.Compute(q, e), (string?)a["form"] ?? "estimate", false);
            return new JsonObject
            {
                ["id"] = f.Id,
                ["title"] = f.Title,
                ["subtitle"] = f.Subtitle,
                ["columns"] = new JsonArray(f.Columns.Select(c => (JsonNode?)c).ToArray()),
                ["numeric"] = new JsonArray(f.Numeric.Select(c => (JsonNode?)c).ToArray()),
                ["rows"] = new JsonArray(f.Rows.Select(x => (JsonNode?)new JsonObject
                {
                    ["cells"] = new JsonArray(x.Cells.Select(c => (JsonNode?)c).ToArray()),
                    ["key"] = x.Key,
                    ["style"] = x.Style,
                }).ToArray()),
            };
        });
        // and the same forms as a workbook, for Excel to open
        r.Query("xlsx", (q, a) =>
        {
            var e = EstimateArg(q.Model, a);
            var res = Costing.Compute(q, e);
            // The estimate is computed once and reused for every form in the workbook.
            var all = FormsArg(q, a);
            var forms = all.Select(f => CostForms.Make(q, res, f, true)).ToList();
            return (JsonNode?)Convert.ToBase64String(CostForms.Xlsx(forms));
        });
        // the estimate over time, from the work schedule
        r.Query("overTime", (q, a) =>
        {
            // When there is no data over time, the reason is returned as "why" rather than thrown.
            // The two export queries below throw with that reason instead.
            var (over, why) = CostOverTime.For(q, (string?)a["id"]);
            return over?.ToJson() ?? new JsonObject { ["why"] = why };
        });
        r.Query("overTimeXlsx", (q, a) =>
        {
            var (over, why) = CostOverTime.For(q, (string?)a["id"]);
            return (JsonNode?)Convert.ToBase64String(CostTimeOutputs.Xlsx(q, over ?? throw new CommandException(why)));
        });
        r.Query("overTimePdf", (q, a) =>
        {
            var (over, why) = CostOverTime.For(q, (string?)a["id"]);
            return (JsonNode?)Convert.ToBase64String(CostTimeOutputs.Pdf(q, over ?? throw new CommandException(why)));
        });
        // the S-curve placed on a new sheet
        r.Command("curveSheet", "S-curve on sheet", (ctx, a) =>
        {
            var e = EstimateArg(ctx.Model, a);
            // The time data is checked before the paper, so an estimate without a schedule fails
            // with its reason first.
            var (over, why) = CostOverTime.For(ctx.Query, e.Id);
            if (over is null) throw new CommandException(why);
            // The sheet defaults to A3 in landscape. Portrait swaps the paper's width and height.
            var paper = (string?)a["paper"] ?? "A3";
            var portrait = (string?)a["orientation"] == "portrait";
            if (!Sheets.Papers.TryGetValue(paper, out var size))
                throw new CommandException("A sheet is A0, A1, A2, A3 or A4.");
            var (pw, ph) = portrait ? (size.H, size.W) : size;
            const double m = 20;
            const double gap = 4;
            // The drawing area is the paper less margin and gap (24) across, and less margin,
            // title block and gap down.
            var w = pw - m - gap;
            var h = ph - m - Sheets.TitleBlock.H - gap;
            // Only the first page of the curve is used for the size.
            var (cw, ch, _) = new CostCurveSheet().Pages(ctx.Query, e, w, h)[0];
            // The curve is offset by m / 2 + gap = 14 plus half its size on each axis from the
            // sheet's origin.
            var sheet = Sheets.AddSheet(ctx, $"S-curve · {e.Name}", paper, portrait,
                [(e.Id, m / 2 + gap + cw / 2, m / 2 + gap + ch / 2, 1)]);
            return new JsonObject { ["sheetId"] = sheet.Id };
        });
        // the estimate's forms as a PDF
        r.Query("pdf", (q, a) =>
        {
            var e = EstimateArg(q.Model, a);
            var res = Costing.Compute(q, e);
            // The estimate is computed once, and the same form choice as the workbook is printed
            // to one PDF.
            return (JsonNode?)Convert.ToBase64String(CostForms.Pdf(FormsArg(q, a).Select(f => CostForms.Make(q, res, f, false)).ToList()));
        });
    }

    /// <summary>
    /// Article prices as the shared <see cref="IArticlePrices"/> surface: priced rows
    /// of the project's price lists. Resource-only rows carry their rates in the resources,
    /// so the article price is their consumption-weighted sum.
    /// </summary>
    private sealed class ArticlePricesOf : IArticlePrices
    {
        /// <summary>
        /// Uses the settings of the estimate Costing.EstimateOf gives for no id. Without an
        /// estimate, a blank IfcCostSchedule entity supplies the settings, so a price can be found
        /// even before any estimate exists.
        /// </summary>
        public ArticlePrice? Price(IModelView m, string code)
        {
            var estimate = Costing.EstimateOf(m, null);
            var settings = estimate is not null ? EstimateSettings.Of(estimate)
                : EstimateSettings.Of(new Entity("", "IfcCostSchedule", "", []));
            // Returns null when no list chosen by those settings has the code.
            if (Costing.Find(Costing.ListsFor(m, settings), code) is not (var row, var list)) return null;
            var total = row.Total;
            // A row with a zero total that has resources is priced from them, with a missing
            // consumption counting as 1. For example, resources at 2 × 10 and (none) × 5 give 25.
            if (total == 0 && list.Resources[row.Code].ToList() is { Count: > 0 } rs)
                total = rs.Sum(x => x.Consumption.GetValueOrDefault(1) * x.ResourcePrice);
            return new ArticlePrice(row.Code, row.Name, row.Unit, total, list.Currency,
                list.Name, list.Indicative, row.Source, row.Url, row.Checked);
        }
    }
}
