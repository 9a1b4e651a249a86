using System.Reflection;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.RoofPanels;

/// <summary>The panel roof's quantities as article lines – the panels', the accessories', the flashing sheets' and the drainage's – and their estimate against a price list.</summary>
public static class PanelCost
{
    public record Line(string Code, string Variant, string Name, string Group, decimal Quantity, string Unit, int? Pieces, string MadeFrom, string Note);

    /// <summary>The name the roof's quantity set is stored under.</summary>
    public const string SetName = "Zensaren_RoofPanelQuantities";

    public static List<Line> Lines(RoofPanels.Layout l)
    {
        PanelProfile p = l.Profile;
        // the colour of the choice, by its code, else the profile's first one
        PanelColor? color = p.Colors.FirstOrDefault(c => c.Code == l.Color) ?? p.Colors.FirstOrDefault();
        List<Line> rows = [];
        // a line's variant is its length, unless the article code already names the length
        foreach (var (length, n) in l.Purchase)
        {
            // The length is in mm and the gross width in mm, so dividing by 1,000,000 gives m².
            // For example, 4 panels of 3000 mm by 1150 mm give 13.8 m².
            decimal area = n * (decimal)length * p.GrossWidth / 1_000_000m;
            string what = $"{p.Name}{(color != null ? ", " + color.Name : "")}, {length} × {p.GrossWidth} mm";
            rows.Add(new Line(p.ArticleCode(l.Color, length), p.ArticleByLength ? null : $"{length} mm", what,
                          "panels", area, "m²", n,
                          null, $"{n} panel(s) of {length} mm: priced per m² of sheet bought (the nominal length by the {p.GrossWidth} mm width)."));
        }
        // the accessories' takeoff
        foreach (Takeoff.Item item in l.Takeoff.Items)
            rows.Add(new Line(item.Code, null, item.Name, item.Group, (decimal)item.Quantity, item.Unit, null, item.MadeFrom, item.Note));
        // the flat sheets the flashings are nested on
        FlatStock.Result? sheets = l.Sheets;
        // A sheet line is added only when the current nesting uses at least one sheet, so an empty
        // nesting adds no line.
        if (sheets?.Current is { Nesting.Sheets: > 0 } current)
            rows.Add(new Line(sheets.Sheet.Code, null, sheets.Sheet.Name, "flashings", current.Nesting.Sheets, "sheet", null, null,
                          $"{current.Nesting.Pieces.Count} piece(s) laid whole on {sheets.Data.Width} × {sheets.Data.Height} mm sheets: check the templates before cutting."));
        // the drainage's items, where the roof has any
        foreach (Takeoff.Item item in l.Drainage?.Items ?? [])
            rows.Add(new Line(item.Code, null, item.Name, item.Group, (decimal)item.Quantity, item.Unit, null, item.MadeFrom, item.Note));
        return rows;
    }

    /// <summary>The joints between the ridge and hip accessories: each run takes as many pieces as its length needs, with one joint fewer than pieces.</summary>
    public static int Joints(RoofPanels.Layout l) =>
        l.Edges.Where(e => e.Kind is "ridge" or "hip")
           .Sum(e => Math.Max(0, RoofPanels.PieceCount(e.Length, l.Profile.AccessoryLength / 1000.0, l.Profile.AccessoryLap(e.Kind)) - 1));

    /// <summary>
    /// Lower-cases the unit, turns dots into spaces and joins the remaining words with single
    /// spaces, so spelling variants of one unit compare equal.
    /// </summary>
    private static string Fold(string u) =>
        string.Join(' ', u.ToLowerInvariant().Replace('.', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));

    public record Priced(Line Line, ArticlePrice? Price, decimal? Amount, bool UnitDiffers);

    public record Result(List<Priced> Lines, int Joints, SortedDictionary<string, decimal> Subtotal,
                         int PricedCount, int ToQuote, int FromSheet, bool Indicative, bool Available);

    /// <summary>Prices the roof's lines against the list in use: a line the list has no price for goes to the quote, a line made from another line's stock is not priced on its own. No list available, the lines go to the quote.</summary>
    public static Result Estimate(RoofPanels.Layout l, IArticlePrices? prices, IModelView m)
    {
        var items = new List<Priced>();
        var subtotal = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        int priced = 0, toQuote = 0, fromSheet = 0;
        bool indicative = false;
        foreach (Line ln in Lines(l))
        {
            // These lines are checked before the price list is consulted, so they never count as
            // priced or to quote, even when the list has their code.
            if (ln.MadeFrom != null)                     // made from the stock of another line: its price is that line's
            { fromSheet++; items.Add(new Priced(ln, null, null, false)); continue; }
            ArticlePrice? ap = prices?.Price(m, ln.Code);                  // the price of this article on the list
            if (ap is null)
            { toQuote++; items.Add(new Priced(ln, null, null, false)); continue; }
            // Rounded per line to 2 places, half away from zero, before summing, so each subtotal
            // is the sum of the rounded line amounts. For example, 12.5 m² at 7.333 gives 91.6625,
            // which rounds to 91.66.
            decimal amount = Math.Round(ln.Quantity * (decimal)ap.Price, 2, MidpointRounding.AwayFromZero);
            // Amounts are summed per currency and never converted. The ordinal sorted map keeps
            // the currencies in a stable order in the JSON.
            subtotal[ap.Currency] = subtotal.GetValueOrDefault(ap.Currency) + amount;
            indicative |= ap.Indicative;
            priced++;
            // The unit only counts as different when the list names one. Both units are folded to
            // lower case with dots turned into spaces and runs of spaces collapsed, so "M." and
            // "m" compare equal.
            items.Add(new Priced(ln, ap, amount, ap.Unit.Length > 0 && Fold(ap.Unit) != Fold(ln.Unit)));
        }
        // Available reports whether any list was given at all. With no list every unpriced line
        // has gone to the quote.
        return new Result(items, Joints(l), subtotal, priced, toQuote, fromSheet, indicative, prices != null);
    }

    public static JsonObject Json(Result r) =>
        new()
        {   // a line the price list does not give stays, with the price unknown
            ["available"] = r.Available,
            ["lines"] = new JsonArray(r.Lines.Select(x => (JsonNode)new JsonObject
            {
                ["code"] = x.Line.Code, ["variant"] = x.Line.Variant, ["name"] = x.Line.Name, ["group"] = x.Line.Group,
                ["quantity"] = (double)Math.Round(x.Line.Quantity, 6), ["unit"] = x.Line.Unit, ["pieces"] = x.Line.Pieces,
                ["madeFrom"] = x.Line.MadeFrom, ["note"] = x.Line.Note,
                ["price"] = x.Price?.Price, ["priceUnit"] = x.Price?.Unit, ["currency"] = x.Price?.Currency,
                ["amount"] = x.Amount is { } am ? (double)am : null, ["source"] = x.Price?.Source,
                ["url"] = x.Price?.Url, ["checked"] = x.Price?.Checked, ["list"] = x.Price?.List, ["indicative"] = x.Price?.Indicative,
                // written only where the list's unit differs from the line's
                ["unitDiffers"] = x.UnitDiffers ? (bool?)true : null,
            }).ToArray()),
            ["joints"] = r.Joints,                       // the ridge and hip accessories' joints
            ["subtotal"] = new JsonObject(r.Subtotal.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)(double)kv.Value))),
            ["priced"] = r.PricedCount, ["toQuote"] = r.ToQuote, ["fromSheet"] = r.FromSheet, ["indicative"] = r.Indicative,
        };

    /// <summary>The roof's quantities as a set: the lines bought, not those made from another line's stock.</summary>
    public static QuantitySet? Quantities(RoofPanels.Layout l)
    {
        // Lines made from another line's stock, and lines with zero or negative quantity, are left
        // out, so the set holds only what is bought.
        var quantities = Lines(l).Where(x => x.MadeFrom == null && x.Quantity > 0).Select(x =>
            new Quantity(ArticleQuantities.Name(x.Code, x.Variant), (double)x.Quantity, x.Unit == "m²" ? "AREA" : "COUNT", x.Name + ", " + x.Unit)).ToList();
        // Returns null rather than an empty set, so the filter attaches nothing to a roof with no
        // bought lines.
        return quantities.Count == 0 ? null : new QuantitySet(SetName, quantities, "articles", "Roof panels", null);
    }

    /// <summary>Adds the panel roof's quantities to every <c>IfcRoof</c> that carries a roof panel choice.</summary>
    public sealed class Filter : IQuantityFilter
    {
        public IEnumerable<QuantitySet> Add(Entity e, IModelView m) =>
            e.Class != "IfcRoof" || RoofPanels.ChoiceOf(e) == null || RoofPanels.Of(e, m) is not { } l ? [] : Quantities(l) is { } q ? [q] : [];
    }

    /// <summary>The roof panels' price list read on 24.11.2026, embedded in the assembly.</summary>
    public sealed class BilkaTemplate : IPriceListTemplate
    {
        public const string TemplateId = "bilka-dedeman-2026-11-24";
        public string Id => TemplateId;
        public string Name => "Bilka – Dedeman (indicative, 24.11.2026)";
        public string Note => "The Bilka roof panels' prices read on 24.11.2026, mostly at Dedeman: indicative, check them when ordering.";
        /// <summary>
        /// The resource is read once and cached. Each call to Read parses the cached text again, so
        /// every caller gets its own JsonObject.
        /// </summary>
        private static readonly Lazy<string> Text = new(() =>
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zensaren.RoofPanels.bilka-dedeman-2026-11-24.lapinprices")
                ?? throw new InvalidOperationException("The Bilka price list is not embedded.");
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        });
        public JsonObject Read() => (JsonObject)JsonNode.Parse(Text.Value)!;
    }
}
