/*
 * Tests for sharing package history through remotes. Commits are kept in a project file's history,
 * pushed to a folder remote, cloned and fetched by a second author, then classed as fast-forward
 * or diverged. The Commit helper mirrors a save: it commits the live manifest, writes the package
 * with the history attached, and returns the history read back from the file. Other cases cover
 * the folder remote's refusals of bad objects and ref moves, how competing ref entries resolve,
 * history kept through an unreadable index, canonical object encoding, wip ref naming and which
 * server addresses are accepted.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Package.Remote;
using static Zensaren.Tests.Package.PackageTests;

namespace Zensaren.Tests.Package;

public class RemoteTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own folder, which Dispose deletes.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("zensaren-remote-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Two authors and a fixed UTC time, so commits, ref entries and wip names come out the same on
    /// every run.
    /// </summary>
    static readonly RemoteAuthor Ann = new("local:ann", "Ann"), Bob = new("local:bob", "Bob");
    static readonly DateTime T0 = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Commits the model in a project file and saves, as history.commit does; the history read back from the file.</summary>
    static PackageHistory Commit(string path, PackageHistory h, ModelStore model, RemoteAuthor me, string message, DateTime at)
    {
        var build = Build(model);
        // Records the build's manifest as a new commit on h, passing the entity count.
        h.CommitLive(build.Manifest, me, message, model.Entities.Count(), at, null);
        ZensarenPackage.Write(path, build, null, null, PackageForeign.None.WithHistory(h));
        // Callers continue from the history read back from the file, not from h, so each test also
        // exercises the saved form.
        return PackageForeign.Of(path).History;
    }

    (string Folder, RemoteEntry Entry) Remote()
    {
        var folder = Path.Combine(_dir, "remote");
        var project = FolderRemote.Create(folder, "Tower", T0);
        return (folder, new RemoteEntry("origin", "folder", FolderRemote.UrlOf(folder), project));
    }

    static Task<PushOutcome> Push(string folder, RemoteEntry e, PackageHistory h, RemoteAuthor me)
    {
        // Opens the remote as me with a clock fixed at T0, and pushes the current head branch to
        // the branch of the same name.
        using var r = FolderRemote.Open(folder, e.Project, me, () => T0);
        return RemoteOps.PushAsync(r, h, e.Name, [(h.Head, h.Head)], T0, null, true);
    }

    /// <summary>
    /// Lists each entity as id=height, for example "s=0,w=3".
    /// </summary>
    static string Ids(PackageContent c) => string.Join(",", c.Entities.Select(e => e.Id + "=" + e.Attrs["height"]));

    /// <summary>
    /// Ann pushes to an empty remote, so everything the remote asks for is uploaded. Bob's clone
    /// ends on the same head commit, and the returned tip gives package bytes holding s=0,w=3.
    /// </summary>
    [Fact]
    public async Task ACommitPushedToAFolderClonesAndALaterCommitFetchesAsAFastForward()
    {
        var (folder, entry) = Remote();
        var a = Path.Combine(_dir, "a.zensaren");
        var h = Commit(a, PackageHistory.Empty(), Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 3)), Ann, "first", T0);
        h.Remotes.Add(entry);
        var pushed = await Push(folder, entry, h, Ann);
        Assert.True(pushed.Pushed);
        Assert.NotEmpty(pushed.Uploaded);
        Assert.Equal(pushed.Asked.Order(), pushed.Uploaded.Order());

        var b = PackageHistory.Empty();
        string? tip;
        using (var r = FolderRemote.Open(folder, entry.Project, Bob))
            tip = await RemoteOps.CloneAsync(r, b, entry, Bob, T0);
        Assert.Equal(h.HeadCommit, b.HeadCommit);
        Assert.Equal("s=0,w=3", Ids(ZensarenPackage.Read(new MemoryStream(b.Package(tip!)))));

        // Bob's clone is saved, committed on and pushed; Ann fetches it.
        var bPath = Path.Combine(_dir, "b.zensaren");
        // Bob's file is first written from the cloned package bytes, then saved again with his
        // history, before he commits w=5 and pushes.
        File.WriteAllBytes(bPath, b.Package(tip!));
        ZensarenPackage.Write(bPath, Build(Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 3))), null, null, PackageForeign.None.WithHistory(b));
        b = Commit(bPath, PackageForeign.Of(bPath).History, Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 5)), Bob, "taller", T0.AddHours(1));
        Assert.True((await Push(folder, entry, b, Bob)).Pushed);

        FetchOutcome fetched;
        using (var r = FolderRemote.Open(folder, entry.Project, Ann))
            fetched = await RemoteOps.FetchAsync(r, h, "origin", Ann, T0);
        // The fetch brings one new commit and one new tree. Ann's head is an ancestor of Bob's, so
        // Stand reports a fast-forward and Ann is 0 ahead and 1 behind, while her own head still
        // walks to "first" only.
        Assert.Equal((false, 1, 1), (fetched.Unchanged, fetched.Commits, fetched.Trees));
        var (kind, _, theirs) = RemoteOps.Stand(h, "origin");
        Assert.Equal(PullKind.FastForward, kind);
        Assert.Equal("s=0,w=5", Ids(h.Content(h.Commit(theirs!).Tree)));
        Assert.Equal((0, 1), h.AheadBehind("origin"));
        Assert.Equal(["first"], h.Walk(h.HeadCommit!, 10).Select(c => c.Message));
        Assert.Equal(["taller", "first"], h.Walk(theirs!, 10).Select(c => c.Message));

        // What was fetched is kept when the project is saved and read again.
        ZensarenPackage.Write(a, Build(Store(("s", "IfcBuildingStorey", 0), ("w", "IfcWall", 3))), null, null, PackageForeign.None.WithHistory(h));
        // The fetched commit and tree are saved with the history and read back without problems.
        var reread = PackageForeign.Of(a).History;
        Assert.Empty(reread.Problems);
        Assert.Equal("s=0,w=5", Ids(reread.Content(reread.Commit(theirs!).Tree)));
    }

    /// <summary>
    /// Ann commits w=7 without fetching Bob's w=5, so her push finds main moved, reporting Bob's
    /// head as current and Bob as the mover. After she fetches, the two histories have diverged,
    /// and the next push is refused as behind before anything is uploaded.
    /// </summary>
    [Fact]
    public async Task APushOnAStaleRemoteIsRefusedAsMovedAndOneBehindItIsRefusedBeforeSending()
    {
        var (folder, entry) = Remote();
        var a = Path.Combine(_dir, "a.zensaren");
        var h = Commit(a, PackageHistory.Empty(), Store(("w", "IfcWall", 3)), Ann, "first", T0);
        h.Remotes.Add(entry);
        await Push(folder, entry, h, Ann);
        var b = PackageHistory.Empty();
        using (var r = FolderRemote.Open(folder, entry.Project, Bob))
            await RemoteOps.CloneAsync(r, b, entry, Bob, T0);
        var bPath = Path.Combine(_dir, "b.zensaren");
        ZensarenPackage.Write(bPath, Build(Store(("w", "IfcWall", 3))), null, null, PackageForeign.None.WithHistory(b));
        b = Commit(bPath, PackageForeign.Of(bPath).History, Store(("w", "IfcWall", 5)), Bob, "bob", T0.AddHours(1));
        await Push(folder, entry, b, Bob);

        h = Commit(a, h, Store(("w", "IfcWall", 7)), Ann, "ann", T0.AddHours(2));
        var moved = await Push(folder, entry, h, Ann);
        Assert.False(moved.Pushed);
        Assert.Equal(("refs/heads/main", b.HeadCommit, "Bob"), (moved.Moved, moved.Current, moved.MovedBy?.Name));

        using (var r = FolderRemote.Open(folder, entry.Project, Ann))
            await RemoteOps.FetchAsync(r, h, "origin", Ann, T0);
        Assert.Equal(PullKind.Diverged, RemoteOps.Stand(h, "origin").Kind);
        var behind = await Push(folder, entry, h, Ann);
        Assert.Equal((false, true, 0), (behind.Pushed, behind.Behind, behind.Uploaded.Count));
    }

    [Fact]
    public void AFolderRemoteRefusesBadRefMovesAndObjects()
    {
        var (folder, entry) = Remote();
        using var r = FolderRemote.Open(folder, entry.Project, Ann, () => T0);
        var tree = RemoteObjects.Tree(Build(Store(("w", "IfcWall", 3))).Manifest);
        var treeId = ObjectIds.Of(tree);
        // Putting an object under an id that is not its own hash is refused as hash_mismatch.
        Assert.Equal("hash_mismatch", Assert.Throws<RemoteException>(() => r.Put(ObjectIds.Empty, tree, ObjectKind.Tree)).Code);
        r.Put(treeId, tree, ObjectKind.Tree);
        // c1 is a root commit and c2 has c1 as its parent, both on the same tree.
        byte[] CommitOn(params string[] parents) => RemoteObjects.Commit(treeId, parents, Ann, T0, "m" + parents.Length, null, null, null);
        var c1 = CommitOn();
        var c2 = CommitOn(ObjectIds.Of(c1));
        foreach (var c in new[] { c1, c2 }) r.Put(ObjectIds.Of(c), c, ObjectKind.Commit);

        // A target id that was never stored is refused as object_missing, and a ref under
        // refs/heads/x as bad_ref_name. Creating main at c2 with an expected old value of null
        // works once; a second create is refused as ref_moved. Moving back from c2 to its parent
        // c1 is refused as not_fast_forward, and deleting main as protected_ref.
        Assert.Equal("object_missing", Assert.Throws<RemoteException>(() => r.UpdateRefs([new("refs/heads/main", null, ObjectIds.Zero[..63] + "1")])).Code);
        Assert.Equal("bad_ref_name", Assert.Throws<RemoteException>(() => r.UpdateRefs([new("refs/heads/x", null, ObjectIds.Of(c1))])).Code);
        r.UpdateRefs([new("refs/heads/main", null, ObjectIds.Of(c2))]);
        Assert.Equal("ref_moved", Assert.Throws<RemoteException>(() => r.UpdateRefs([new("refs/heads/main", null, ObjectIds.Of(c1))])).Code);
        Assert.Equal("not_fast_forward", Assert.Throws<RemoteException>(() => r.UpdateRefs([new("refs/heads/main", ObjectIds.Of(c2), ObjectIds.Of(c1))])).Code);
        Assert.Equal("protected_ref", Assert.Throws<RemoteException>(() => r.UpdateRefs([new("refs/heads/main", ObjectIds.Of(c2), null)])).Code);
        var refs = r.Refs(null);
        Assert.Equal(ObjectIds.Of(c2), Assert.Single(refs.Refs).Target);
        // Asking again with the Etag from the previous listing reports NotModified.
        Assert.True(r.Refs(refs.Etag).NotModified);
    }

    [Fact]
    public void TwoEntriesForTheSameSeqResolveToTheEarliestAndTheOtherIsDetached()
    {
        var a = ObjectIds.Of([1]); var b = ObjectIds.Of([2]);
        FolderRefEntry E(string file, string? old, string @new, int seq, int minute) =>
            new(file, "refs/heads/main", seq, old!, @new, Ann, new DateTimeOffset(T0.AddMinutes(minute)), false);
        // x2 and x3 both claim seq 2 from a. x3 was written at minute 1, earlier than x2 at minute
        // 5, so x3 wins and the value stays a at seq 2. x2 is detached, and so is x4, which builds
        // on x2's value b.
        var state = FolderRemote.Resolve([E("x1", null, a, 1, 0), E("x2", a, b, 2, 5), E("x3", a, a, 2, 1), E("x4", b, a, 3, 9)]);
        Assert.Equal((a, 2), (state.Value, state.Seq));
        Assert.Equal(["x2", "x4"], state.Detached.Select(e => e.File));
    }

    [Fact]
    public void AHistoryIsKeptInThePackageAndAnUnreadableOneIsCarriedAsItWas()
    {
        var path = Path.Combine(_dir, "a.zensaren");
        var h = Commit(path, PackageHistory.Empty(), Store(("w", "IfcWall", 3)), Ann, "first", T0);
        // Right after the commit, head is main and the same model counts as committed. A height of
        // 4 counts as uncommitted.
        Assert.Equal((RefNames.Main, "first", false), (h.Head, h.Commit(h.HeadCommit!).Message, h.Uncommitted(Build(Store(("w", "IfcWall", 3))).Manifest, null)));
        Assert.True(h.Uncommitted(Build(Store(("w", "IfcWall", 4))).Manifest, null));
        // A commit's parts are the history's own once the live model moves on.
        h = Commit(path, h, Store(("w", "IfcWall", 4)), Ann, "second", T0.AddHours(1));
        // After the second commit, the first commit's tree still reads w=3, because the history
        // keeps that commit's parts even though the live model now holds 4.
        var first = h.Walk(h.HeadCommit!, 5).Last();
        Assert.Equal("w=3", Ids(h.Content(first.Tree)));

        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // An index with v 9 makes the history Unreadable with a "newer Zensaren" message, and
            // CommitLive is refused. Saving with the foreign content read from the file is not
            // refused and keeps the first commit's objects under history/objects/.
            zip.GetEntry("history/index.json")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("history/index.json").Open());
            w.Write("{\"format\":\"zensaren-history\",\"v\":9}");
        }
        var unreadable = PackageForeign.Of(path).History;
        Assert.Contains("newer Zensaren", unreadable.Unreadable);
        Assert.Throws<InvalidDataException>(() => unreadable.CommitLive(Build(Store()).Manifest, Ann, "x", 0, T0, null));
        var report = ZensarenPackage.Write(path, Build(Store(("w", "IfcWall", 9))), null, null, PackageForeign.Of(path));
        Assert.Null(report.Refuse);
        using var again = ZipFile.OpenRead(path);
        Assert.Contains(again.Entries, e => e.FullName.StartsWith("history/objects/" + first.Id));
    }

    [Fact]
    public void ObjectsAreCanonicalAndTreesRefuseForeignPartsAndReservedPaths()
    {
        var manifest = Build(Store(("w", "IfcWall", 3))).Manifest;
        // A foreign part is left out of the tree, so reading the tree back gives only the
        // manifest's parts.
        var tree = RemoteObjects.Tree(manifest with { Foreign = [new PackagePart("tool/x", ObjectIds.Empty, 0)] });
        Assert.Equal(manifest.Parts, RemoteObjects.ReadTree(tree).Parts);
        // The same tree written indented is refused, so ReadTree accepts only the canonical bytes.
        // A part under "versions/" is also refused.
        var spaced = System.Text.Encoding.UTF8.GetBytes(JsonNode.Parse(tree)!.ToJsonString(new() { WriteIndented = true }));
        Assert.Throws<InvalidDataException>(() => RemoteObjects.ReadTree(spaced));
        var bad = manifest with { Parts = [new PackagePart("versions/x", ObjectIds.Empty, 0)] };
        Assert.Throws<InvalidDataException>(() => RemoteObjects.ReadTree(RemoteObjects.Tree(bad)));
        // A commit by author id "Ann" with an empty message is refused.
        Assert.Throws<InvalidDataException>(() => RemoteObjects.Commit(ObjectIds.Of(tree), [], new RemoteAuthor("Ann", "Ann"), T0, "", null, null, null));
        // The lambda accepts only candidates that do not end in "-2", and the name comes back with
        // the "-2" suffix. The author name is folded to lowercase ASCII, its spaces become a
        // single hyphen and its dot is dropped, and the date and time come from T0.
        Assert.Equal("refs/heads/wip/eloise-a/2025-03-01-1200-2", RefNames.Wip("Éloïse  A.", T0, n => !n.EndsWith("-2")));
    }

    [Fact]
    public void AServerAddressIsHttpsUnlessItIsThisComputer()
    {
        // Plain http is accepted for a loopback address and comes back with a trailing slash. It
        // is refused for another host, and so is https carrying user info.
        Assert.Equal("http://127.0.0.1:5000/", HttpRemote.CheckRoot("http://127.0.0.1:5000").ToString());
        Assert.Throws<InvalidDataException>(() => HttpRemote.CheckRoot("http://example.com"));
        Assert.Throws<InvalidDataException>(() => HttpRemote.CheckRoot("https://user@example.com"));
    }
}
