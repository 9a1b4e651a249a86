/*
 * Checks that ModuleLoader reads module folders under a temporary directory, each holding a
 * module.json manifest that points at the clash module's assembly, and that the loaded modules
 * build a catalog and a working session. The modules are loaded in the order the product lists
 * them. xUnit builds a new instance for each fact, so each test gets its own fresh directory, and
 * Dispose deletes it recursively.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Clash;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class CoreModuleLoaderTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zensaren-modules-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A module folder whose manifest names the clash module's assembly.</summary>
    void Install(string id, string requires = "[]")
    {
        Directory.CreateDirectory(Path.Combine(_dir, id));
        // The assembly path goes through JsonSerializer.Serialize so that backslashes in a Windows
        // path are escaped into a valid JSON string. The requires text is spliced in raw, so it
        // must already be a JSON array.
        File.WriteAllText(Path.Combine(_dir, id, "module.json"),
            $$"""{"id":"{{id}}","name":"{{id}}","assembly":{{JsonSerializer.Serialize(typeof(ClashModule).Assembly.Location)}},"requires":{{requires}}}""");
    }

    [Fact]
    public void TheProductsModuleFoldersLoadIntoTheCatalogAfterTheCore()
    {
        var path = Path.Combine(_dir, "product.json");
        // Only "clash" gets a folder. The assertion below expects "core" first and the folderless
        // "notInstalled" left out, while ReadModule on that same name throws in the next test.
        File.WriteAllText(path, """{"id":"p","name":"P","modules":["core","clash","notInstalled"]}""");
        Install("clash", """["core"]""");
        var product = ModuleLoader.ReadProduct(path);

        var catalog = ModuleCatalog.Create(ModuleLoader.Load(_dir, product.Modules));
        Assert.Equal(["core", "clash"], catalog.Modules.Select(m => m.Id));
        var session = new Session(catalog, product);
        Assert.NotNull(session.Query("clash.list", []));
    }

    [Fact]
    public void AMissingRequirementOrAFolderOfAnotherModuleLoadsNothing()
    {
        Install("clash", """["absent"]""");
        // The refusal names the missing requirement between the quote marks.
        Assert.Contains("„absent”", Assert.Throws<InvalidOperationException>(() => ModuleLoader.Load(_dir, ["clash"])).Message);
        Install("other");
        // The "other" manifest points at the same assembly, whose module reports the id "clash".
        // Loading refuses the mismatch and names that id.
        Assert.Contains("„clash”", Assert.Throws<InvalidOperationException>(() => ModuleLoader.Load(_dir, ["other"])).Message);
        Assert.Throws<InvalidOperationException>(() => ModuleLoader.ReadModule(_dir, "notInstalled"));
    }
}
