/*
 * Imports lintel products from semicolon-separated text and reads them back through the product
 * list, checking unit conversion, skipped lines and replacement by code. A second import with an
 * existing code replaces that product rather than adding one. Text with no product lines throws.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;
using static Zensaren.Tests.Architecture.ArchitectureSession;

namespace Zensaren.Tests.Architecture;

public class LintelsTests
{
    [Fact]
    public void LintelProductsAreImportedAndReplacedByCode()
    {
        var s = Open();
        var r = s.Run("importLintelProducts", new JsonObject
            { ["text"] = "code;width;height;lengths;manufacturer\nL1;100;71;1500|1000 1200;Acme\nL2;150;x;1800\n# note\nL3;150;140;1800" })!;
        Assert.Equal(2, (int)r["added"]!);
        Assert.Equal("[\"line 3\"]", r["skipped"]!.ToJsonString());
        var products = s.Ask("architecture.lintelProducts")!.AsArray();
        Assert.Equal("{\"code\":\"L1\",\"width\":0.1,\"height\":0.071,\"lengths\":[1,1.2,1.5],\"manufacturer\":\"Acme\"}", products[0]!.ToJsonString());
        Assert.Null(products[1]!["manufacturer"]);

        s.Run("importLintelProducts", new JsonObject { ["text"] = "L1;120;71;2000" });
        products = s.Ask("architecture.lintelProducts")!.AsArray();
        Assert.Equal(2, products.Count);
        Assert.Equal(0.12, (double)products.Single(p => (string)p!["code"]! == "L1")!["width"]!, 9);
        Assert.NotNull(s.Ask("architecture.lintelTypes"));
        Assert.Throws<CommandException>(() => s.Run("importLintelProducts", new JsonObject { ["text"] = "nothing here" }));
    }
}
