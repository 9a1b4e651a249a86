/*
 * Tests for the .zensaren package. Models made with Store are turned into builds, written as zip
 * files in a temp folder per test and read back, then compared through a compact Summary string.
 * The tests also cover the versions index kept next to the model, ModelCompare diffs and applying
 * a target state, and refusals for damaged parts, newer formats, missing versions and an
 * unreadable index. Store and Build are internal static so that RemoteTests can reuse them.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Package;

namespace Zensaren.Tests.Package;

public class PackageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("zensaren-package-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Loads each item with a "height" attribute and a "tag" of "5". It adds one containment
    /// relation r1 from "s" to every other id in the given order, for example r1:s&gt;w,d.
    /// </summary>
    internal static ModelStore Store(params (string Id, string Class, double Height)[] items)
    {
        var h = new History(new ModelStore());
        h.Load(items.Select(x => new Entity(x.Id, x.Class, x.Id, new JsonObject { ["height"] = x.Height, ["tag"] = "5" })),
            [new Relation("r1", "IfcRelContainedInSpatialStructure", "s", [.. items.Select(x => x.Id).Where(id => id != "s")])]);
        return h.Store;
    }

    /// <summary>
    /// The first lambda puts every class in module "core", and the second returns null for every
    /// id. Part paths such as model/core/IfcWall/_.arrow follow from this.
    /// </summary>
    internal static PackageBuild Build(IModelView m) =>
        ZensarenPackage.Build(m, c => "core", id => null, "test", "zensaren", [new PackageModule("core", 1)]);

    /// <summary>
    /// Entities appear as id:class:attrs-json joined by ";", then "|", then relations as
    /// id:relating&gt;members.
    /// </summary>
    static string Summary(PackageContent c) =>
        string.Join(";", c.Entities.Select(e => $"{e.Id}:{e.Class}:{e.Attrs.ToJsonString()}")) + "|" +
        string.Join(";", c.Relations.Select(r => $"{r.Id}:{r.Relating}>{string.Join(",", r.Related)}"));

    /// <summary>
    /// Version 1 is added from the first manifest, with " Design " trimmed to "Design" and a blank
    /// note stored as null. It is then saved along with the second model. The package reads as the
    /// second model (w at 4, plus d), while version 1 still yields the first model (w at 3).
    /// </summary>
    [Fact]
    public void APackageSavedWithAVersionReadsBackAndKeepsTheVersionAfterTheModelChanges()
    {
        var path = Path.Combine(_dir, "p.zensaren");
        var first = Build(Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 3)));
        ZensarenPackage.Write(path, first);
        var versions = PackageVersions.Of(path).Add(first.Manifest, 2, " Design ", "  ", out var v1);
        var second = Build(Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 4), ("d", "IfcDoor", 2)));
        ZensarenPackage.Write(path, second, versions);

        Assert.Equal("s:IfcBuildingStorey:{\"height\":0,\"tag\":\"5\"};w:IfcWall:{\"height\":4,\"tag\":\"5\"};d:IfcDoor:{\"height\":2,\"tag\":\"5\"}|r1:s>w,d",
            Summary(ZensarenPackage.Read(path)));
        var read = PackageVersions.Of(path);
        var v = Assert.Single(read.Versions);
        Assert.Equal((1, "Design", null), (v.Number, v.Name, v.Note));
        Assert.Equal("s:IfcBuildingStorey:{\"height\":0,\"tag\":\"5\"};w:IfcWall:{\"height\":3,\"tag\":\"5\"}|r1:s>w",
            Summary(read.Content(v.Manifest)));
        // The version is a package of its own too.
        Assert.Equal(Summary(read.Content(v.Manifest)), Summary(ZensarenPackage.Read(new MemoryStream(read.Standalone(v.Manifest)))));
    }

    /// <summary>
    /// Updating with an empty name gives the default "Version 1" and keeps the note "first". At and
    /// UpdatedAt come from the two dates as UTC ISO strings, and the old manifest becomes the
    /// single revision.
    /// </summary>
    [Fact]
    public void AVersionCheckpointKeepsItsOldStateAsARevisionAndCompareNamesTheChangedFields()
    {
        var a = Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 3), ("x", "IfcSlab", 1));
        var b = Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 4), ("d", "IfcDoor", 2));
        var versions = PackageVersions.None.Add(Build(a).Manifest, 3, "", "first", out _, new DateTime(2025, 1, 1))
            .Update(1, "", null, (Build(b).Manifest, 3), out var updated, new DateTime(2025, 2, 1));
        Assert.Equal(("Version 1", "first", "2025-01-01T00:00:00Z", "2025-02-01T00:00:00Z"), (updated.Name, updated.Note, updated.At, updated.UpdatedAt));
        Assert.Equal(Build(a).Manifest.Parts, Assert.Single(updated.Revisions).Manifest.Parts);

        // From a to b: d is added, x is removed, and only w's "height" changes. r1's members go
        // from w,x to w,d, so it counts as one changed relation. At part level there is one part
        // per class: the door part is added, the slab part removed and the wall part changed.
        var diff = ModelCompare.Compare(a.Entities, a.Relations, b.Entities, b.Relations);
        Assert.Equal(["d"], diff.Added.Select(e => e.Id));
        Assert.Equal(["x"], diff.Removed.Select(e => e.Id));
        Assert.Equal(["height"], Assert.Single(diff.Changed).Fields);
        Assert.Equal((0, 0, 1), (diff.RelationsAdded, diff.RelationsRemoved, diff.RelationsChanged));
        var parts = ModelCompare.Parts(Build(a).Manifest, Build(b).Manifest);
        Assert.Equal(["model/core/IfcDoor/_.arrow"], parts.Added);
        Assert.Equal(["model/core/IfcSlab/_.arrow"], parts.Removed);
        Assert.Contains("model/core/IfcWall/_.arrow", parts.Changed);
    }

    /// <summary>
    /// h holds entities but no relations, so Apply must add r1 as well as fix the entities. After
    /// it, Compare finds no difference at all.
    /// </summary>
    [Fact]
    public void ApplyBringsAnEditedModelToTheTargetState()
    {
        var h = new History(new ModelStore());
        h.Load(Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 3), ("x", "IfcSlab", 1)).Entities, []);
        var target = Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 4), ("d", "IfcDoor", 2));
        h.Execute("Apply", e => ModelCompare.Apply(e, [.. target.Entities], [.. target.Relations]));
        Assert.False(ModelCompare.Compare(h.Store.Entities, h.Store.Relations, target.Entities, target.Relations).Any);
    }

    [Fact]
    public void ReadingRefusesDamagedPartsOtherFormatsAndMissingVersions()
    {
        var path = Path.Combine(_dir, "p.zensaren");
        ZensarenPackage.Write(path, Build(Store(("s", "IfcBuildingStorey", 0))));
        var bytes = File.ReadAllBytes(path);
        // Rewrites one entry of the saved bytes in memory: it reads the text, deletes the entry
        // and writes the changed text under the same name. leaveOpen keeps m usable after the
        // archive is disposed, and that disposal is what writes the changes back into m.
        byte[] Edited(string entry, Func<string, string> change)
        {
            using var m = new MemoryStream();
            m.Write(bytes);
            using (var zip = new ZipArchive(m, ZipArchiveMode.Update, true))
            {
                var e = zip.GetEntry(entry)!;
                string text;
                using (var r = new StreamReader(e.Open())) text = r.ReadToEnd();
                e.Delete();
                using var w = new StreamWriter(zip.CreateEntry(entry).Open());
                w.Write(change(text));
            }
            return m.ToArray();
        }
        // A swapped document.json fails the check against what was saved. A manifest version
        // raised from 3 to 4 is refused as newer. A package without versions has no version 7, and
        // Remove(1) on None is refused.
        Assert.Contains("is not what was saved", Assert.Throws<InvalidDataException>(() =>
            ZensarenPackage.Read(new MemoryStream(Edited("project/document.json", t => "{\"x\":1}")))).Message);
        Assert.Contains("newer Zensaren", Assert.Throws<InvalidDataException>(() =>
            ZensarenPackage.Read(new MemoryStream(Edited("manifest.json", t => t.Replace("\"version\": 3", "\"version\": 4"))))).Message);
        Assert.Contains("no version 7", Assert.Throws<InvalidDataException>(() => PackageVersions.Of(path).Require(7)).Message);
        Assert.Throws<InvalidDataException>(() => PackageVersions.None.Remove(1));
    }

    [Fact]
    public void AnUnreadableVersionIndexIsCarriedAsItWasAndRefusesChanges()
    {
        var path = Path.Combine(_dir, "p.zensaren");
        var build = Build(Store(("s", "IfcBuildingStorey", 0)));
        ZensarenPackage.Write(path, build);
        // Adds an index entry holding invalid JSON. Of records it as Unreadable instead of
        // throwing, and Add then refuses. Saving with those versions is not refused and copies the
        // bytes through unchanged.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            using (var w = new StreamWriter(zip.CreateEntry("versions/index.json").Open())) w.Write("{not json");
        var versions = PackageVersions.Of(path);
        Assert.NotNull(versions.Unreadable);
        Assert.Throws<InvalidDataException>(() => versions.Add(build.Manifest, 1, "v", null, out _));

        var report = ZensarenPackage.Write(path, build, versions);
        Assert.Null(report.Refuse);
        using var again = ZipFile.OpenRead(path);
        using var r = new StreamReader(again.GetEntry("versions/index.json")!.Open());
        Assert.Equal("{not json", r.ReadToEnd());
    }
}
