using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Catalogue lintels (usually precast, with standard lengths) and their reinforcement. They live as a JSON array in the project
/// entity, so they round-trip with the project and can be imported from a manufacturer's price list, one per
/// line:
/// "code;width;height;lengths;manufacturer", the dimensions and the lengths in mm, the lengths separated by | or / or spaces; a
/// first line that does not read as a product is taken as a header; quotes allowed. <c>lintelProducts</c> in the project attributes
/// holds it. <see cref="LintelProducts.Register"/> registers the command ("importLintelProducts") and the queries
/// ("architecture.lintelProducts", "architecture.lintelTypes").
/// </summary>
public static class LintelProducts
{
    /// <summary>The lintel products in the project; none if there is no project or the attribute is absent or not an array.</summary>
    public static List<LintelProduct> Of(IModelView m) =>
        Spatial.Project(m)?.Attrs["lintelProducts"] is JsonArray arr
            ? arr.Select(n => System.Text.Json.JsonSerializer.Deserialize(n, ArchitectureJson.Default.LintelProduct)).OfType<LintelProduct>().ToList()
            : [];

    /// <summary>Parse a products CSV. Returns the products and the lines it could not read (1-based; a first line that does not
    /// read as a product is taken as a header and not reported).</summary>
    public static (List<LintelProduct> products, List<string> bad) Parse(string text)
    {
        var products = new List<LintelProduct>();
        var bad = new List<string>();
        int n = 0;
        var lines = text.Split('\n');
        for (int k = 0; k < lines.Length; k++)
        {
            // The counter advances on blank and comment lines too, so reported numbers match the
            // file's own line numbers.
            n++;
            string line = lines[k].Trim().TrimEnd('\r');
            if (line.Length == 0 || line.StartsWith('#')) continue;      // blank lines and comments are not errors
            // The separator is chosen per line: semicolon if the line has one, else comma.
            string[] f = CsvText.Read(line, line.Contains(';') ? ';' : ',')[0].Select(x => x.Trim()).ToArray();
            if (f.Length < 4 || Mm(f[1]) is not double width || Mm(f[2]) is not double height)
            {
                // Only the very first line may be silently dropped as a header, and only when it
                // has four or more fields but an unreadable width or height; a short first line is
                // still reported.
                if (n > 1 || f.Length < 4) bad.Add($"line {n}");      // a first line that does not read as a product is a header
                continue;
            }
            var rest = f.Skip(3).ToList();
            // A trailing field is the manufacturer only when there are at least two and its first
            // token is not a positive number; otherwise every field after the height is read as
            // lengths.
            string? manufacturer = rest.Count > 1 && Mm(rest[^1].Split('|', '/', ' ')[0]) is null ? rest[^1] : null;
            if (manufacturer is not null) rest.RemoveAt(rest.Count - 1);
            // Repeated lengths collapse and the rest are sorted, so "3000|1200/1200" gives [1.2,
            // 3.0].
            double[] lengths = rest
                .SelectMany(x => x.Split(['|', '/', ' '], StringSplitOptions.RemoveEmptyEntries))
                .Select(Mm)
                .OfType<double>().Distinct().Order().ToArray();
            // A line with a section but no readable length is reported rather than stored.
            if (lengths.Length == 0) { bad.Add($"line {n}"); continue; }
            products.Add(new LintelProduct(f[0], width, height, lengths, manufacturer));
        }
        return (products, bad);

        // Values are read as millimetres and stored in metres, so 2400 becomes 2.4; zero, negative
        // or unreadable values give null and are dropped.
        double? Mm(string s) => Numbers.Parse(s) is double mm and > 0 ? mm / 1000.0 : null;
    }

    public static void Register(IModuleRegistry r)
    {
        // One command for the whole list, because the unit of undo is a command: importing a price list is one step back.
        r.Command("importLintelProducts", "Lintel products", (ctx, a) =>
        {
            (List<LintelProduct> products, List<string> bad) = Parse((string?)a["text"] ?? throw new CommandException("Which CSV?"));
            if (products.Count == 0) throw new CommandException("No lintel products in it: each line is code; width; height; lengths (mm); manufacturer.");
            Entity project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            // Products whose code is not in the new import are kept; the comparison is exact, so
            // codes differing only in case sit side by side.
            var keep = LintelProducts.Of(ctx.Model).Where(p => products.All(n => n.Code != p.Code)).ToList();   // re-importing replaces by code
            var attrs = project.CloneAttrs();
            attrs["lintelProducts"] = new JsonArray(keep.Concat(products).Select(JsonSerializer).ToArray());
            ctx.Replace(project.With(attrs: attrs));
            // Where the model knows IfcBeamType, each product also becomes one; types already there get the product's section
            // and the manufacturer recorded.
            int made = 0, changed = 0;
            // When the model does not describe IfcBeamType the loop runs over nothing, so both
            // type counts stay zero.
            foreach (var p in ctx.Describe("IfcBeamType") is null ? [] : products)
            {
                if (AsBeamType(ctx, p)) made++; else changed++;
            }
            // The count covers every parsed product, including those that replaced an entry with
            // the same code.
            return new JsonObject { ["added"] = products.Count, ["skipped"] = new JsonArray(bad.Select(s => (JsonNode)s).ToArray()),
                ["typesMade"] = made, ["typesChanged"] = changed };
        });
        r.Query("architecture.lintelProducts", (q, _) => new JsonArray(LintelProducts.Of(q.Model).Select(JsonSerializer).ToArray()));
        r.Query("architecture.lintelTypes", (q, _) => new JsonArray(LintelTypes.All(q.Model).Select(LintelTypes.ToJson).ToArray()));
    }

    /// <summary>Make sure the model has an IfcBeamType for this product, creating or updating one; true when created. Matched on the
    /// manufacturer's code (or the type's name), so syncing twice does not duplicate.</summary>
    public static bool AsBeamType(ICommandContext ctx, LintelProduct p)
    {
        // A match on the stored code wins over a match on the name; both ignore case, and the
        // first match is the one updated.
        Entity? type = ctx.Model.OfClass("IfcBeamType").FirstOrDefault(t => string.Equals(t.Str("code"), p.Code, StringComparison.OrdinalIgnoreCase))
              ?? ctx.Model.OfClass("IfcBeamType").FirstOrDefault(t => string.Equals(t.Name, p.Code, StringComparison.OrdinalIgnoreCase));
        if (type is null)
        {
            // New types are always recorded as reinforced concrete, with the product code used
            // both as name and code.
            LintelTypes.Create(ctx, p.Code, p.Width, p.Height, "Reinforced concrete", p.Lengths, null, p.Code, p.Manufacturer, null, null);
            return true;
        }
        var a = type.CloneAttrs();
        // Only the section is rebuilt here; the existing bearing and mark are read back and passed
        // through so they survive the update.
        a["section"] = new JsonObject { ["kind"] = "rectangle", ["width"] = p.Width, ["depth"] = p.Height };
        LintelTypes.Write(a, p.Lengths, null, p.Code, p.Manufacturer, Json.Number(a["bearing"]), type.Str("mark"));
        ctx.Replace(type.With(attrs: a));
        return false;
    }

    static JsonNode? JsonSerializer(LintelProduct p) => System.Text.Json.JsonSerializer.SerializeToNode(p, ArchitectureJson.Default.LintelProduct);
}

/// <summary>A catalogue lintel: its code, section width and height (m), stock lengths (m) and manufacturer.</summary>
public sealed record LintelProduct(string Code, double Width, double Height, double[] Lengths, string? Manufacturer = null);

/// <summary>Longitudinal bars in one face: how many, and their diameter (a ∅8 bar is 0.008).</summary>
public sealed record LintelBars(int Count, double Diameter);

/// <summary>Closed stirrups: bar diameter and spacing.</summary>
public sealed record LintelStirrups(double Diameter, double Spacing);

/// <summary>What a lintel is reinforced with: bars in the top and bottom face, stirrups round them, and concrete cover (to the
/// stirrups, m). Every part is optional.</summary>
public sealed record LintelReinforcement(LintelBars? Top = null, LintelBars? Bottom = null, LintelStirrups? Stirrups = null, double? Cover = null);
