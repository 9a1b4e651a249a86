/*
 * Converts a filled document into the JSON tree the document pane draws. Document builds the page,
 * metadata, missing names and declared inputs, and hands each block to Block. Block picks a JSON
 * shape by the block's runtime type and builds its contents with Runs and Image. Text is separate:
 * it flattens runs into one display string. The class holds no state between calls.
 */
namespace Zensaren.Platform.Documents;

using System.Text.Json.Nodes;
using Zensaren.Drawing.Documents;

/// <summary>Serializes a filled document to the JSON the document pane draws.</summary>
public static class DocumentJson
{
    public static JsonObject Run(DocRun r)
    {
        // Flags and the field name are only written when set, so a plain run serializes as just
        // {"text": ...} and the reader must treat an absent key as false or none.
        var o = new JsonObject { ["text"] = r.Text };
        if (r.Bold) o["bold"] = true;
        if (r.Italic) o["italic"] = true;
        if (r.Field != null) o["field"] = r.Field;
        if (r.Missing) o["missing"] = true;
        return o;
    }

    public static JsonArray Runs(IEnumerable<DocRun> runs)
    {
        return new JsonArray([.. runs.Select(r => (JsonNode)Run(r))]);
    }

    public static JsonObject Image(DocImage i)
    {
        // Width and height are rounded to three decimals, so 12.34567 becomes 12.346. The caption
        // key is only added when the caption is non-null.
        return new JsonObject
        {
            ["key"] = i.Key,
            ["w"] = Math.Round(i.W, 3),
            ["h"] = Math.Round(i.H, 3),
            ["pens"] = new JsonArray([.. i.Pens.Select(p => (JsonNode)p.ToJson())]),
        }.Also(o => { if (i.Caption != null) o["caption"] = i.Caption; });
    }

    public static JsonObject Block(DocBlock b)
    {
        // The "kind" string tells the reader which shape follows. Table column indexes marked
        // numeric are sorted ascending, and widths is null when the table has none. A block type
        // not listed here serializes as kind "unknown" instead of throwing.
        return b switch
        {
            DocHeading h => new JsonObject { ["kind"] = "heading", ["level"] = h.Level, ["runs"] = Runs(h.Runs) },
            DocParagraph p => new JsonObject { ["kind"] = "paragraph", ["style"] = p.Style, ["runs"] = Runs(p.Runs) },
            DocList l => new JsonObject
            {
                ["kind"] = "list",
                ["ordered"] = l.Ordered,
                ["items"] = new JsonArray([.. l.Items.Select(i => (JsonNode)Runs(i))]),
            },
            DocTable t => new JsonObject
            {
                ["kind"] = "table",
                ["title"] = t.Title,
                ["plain"] = t.Plain,
                ["total"] = t.TotalRow,
                ["header"] = new JsonArray([.. t.Header.Select(x => (JsonNode)x)]),
                ["numeric"] = new JsonArray([.. t.Numeric.Order().Select(x => (JsonNode)x)]),
                ["widths"] = t.Widths == null ? null : new JsonArray([.. t.Widths.Select(x => (JsonNode)x)]),
                ["rows"] = new JsonArray([.. t.Rows.Select(r => (JsonNode)new JsonArray([.. r.Select(c => (JsonNode)Runs(c))]))]),
            },
            DocImage i => Image(i).Also(o => o["kind"] = "image"),
            DocToc t => new JsonObject { ["kind"] = "toc", ["title"] = t.Title },
            DocPageBreak => new JsonObject { ["kind"] = "pageBreak" },
            _ => new JsonObject { ["kind"] = "unknown" },
        };
    }

    /// <summary>
    /// Runs the action on the object and returns that same object, so keys can be added
    /// conditionally inside a single expression.
    /// </summary>
    private static JsonObject Also(this JsonObject o, Action<JsonObject> a)
    {
        a(o);
        return o;
    }

    /// <summary>
    /// Yields only top-level blocks that are images, in document order.
    /// </summary>
    public static IEnumerable<DocImage> Images(FilledDocument d) => d.Blocks.OfType<DocImage>();

    /// <summary>The whole document. <c>missing</c> lists every data name the template needs and the
    /// repository cannot supply, so a user sees what a fill will leave as „⟨path⟩".</summary>
    public static JsonObject Document(FilledDocument d, IReadOnlyList<string> missing, Zensaren.Model.Entity doc)
    {
        // Margins are listed in the order top, right, bottom, left. The page style is deep-cloned
        // because a JsonNode can have only one parent, and the original still belongs to
        // doc.Attrs.
        return new JsonObject
        {
            ["id"] = doc.Id,
            ["title"] = d.Title,
            ["page"] = new JsonObject
            {
                ["w"] = d.Page.W,
                ["h"] = d.Page.H,
                ["margins"] = new JsonArray([d.Page.Top, d.Page.Right, d.Page.Bottom, d.Page.Left]),
                ["header"] = Runs(d.Page.Header),
                ["footer"] = Runs(d.Page.Footer),
                ["style"] = (doc.Attrs["page"] as JsonObject)?["style"]?.DeepClone(),
            },
            ["meta"] = new JsonObject
            {
                ["author"] = d.Meta.Author,
                ["subject"] = d.Meta.Subject,
                ["revision"] = d.Meta.Revision,
                ["status"] = d.Meta.Status,
                ["lang"] = d.Meta.Lang,
            },
            ["blocks"] = new JsonArray([.. d.Blocks.Select(b => (JsonNode)Block(b))]),
            ["missing"] = new JsonArray([.. missing.Select(x => (JsonNode)x)]),
            // The declared inputs, each with its current value, so the document's own form shows them.
            ["inputs"] = new JsonArray([.. DocumentFill.Inputs(doc).Select(x => (JsonNode)x.Item1.ToJson().Also(o => o["value"] = x.Item2))]),
        };
    }

    /// <summary>Run-text as one string, with missing spans visibly marked.</summary>
    public static string Text(IEnumerable<DocRun> runs)
    {
        // For example, runs "Dear " and a missing run "name" give "Dear ⟨name⟩".
        return string.Concat(runs.Select(r => r.Missing ? "⟨" + r.Text + "⟩" : r.Text));
    }
}
