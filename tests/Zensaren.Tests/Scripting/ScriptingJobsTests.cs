/*
 * Checks the scripting module through a Session opened with only that module, each test starting
 * from a new model. Scripts are saved, renamed, read, listed and deleted through commands and
 * queries, and the tests check the replies, the stored entity, undo and the package texts the
 * module offers. Helpers either run a command and cast its result or assert that the command is
 * refused with a CommandException.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Scripting;

namespace Zensaren.Tests.Scripting;

/// <summary>The scripting jobs through Session with the scripting module registered, as the engine joins it.</summary>
public class ScriptingJobsTests
{
    static Session Open()
    {
        // The manifest enables core and scripting, and New gives the session a model before the
        // first command.
        var s = new Session(ModuleCatalog.Create([new ScriptingModule()]), new ProductManifest("test", "Test", ["core", "scripting"]));
        s.New();
        return s;
    }

    static JsonObject Run(Session s, string command, JsonObject a)
    {
        // Execute passes the command's result through the out parameter; the cast assumes that
        // each command used here answers with an object.
        s.Execute(command, a, out var r);
        return (JsonObject)r!;
    }

    static JsonArray List(Session s) => (JsonArray)s.Query("scripting.list", [])!;

    static void Refused(Session s, string command, JsonObject a) => Assert.Throws<CommandException>(() => s.Execute(command, a, out _));

    [Fact]
    public void AScriptIsSavedRenamedReadListedAndDeleted()
    {
        var s = Open();
        // Name and description are sent with spaces around them; the reply shows both trimmed and
        // the name given the .py suffix.
        var made = Run(s, "scripting.save", new JsonObject { ["name"] = " tidy ", ["code"] = "print(1)\n", ["description"] = " Cleans up " });
        var id = (string)made["id"]!;
        // The reply's exact JSON fixes its field order. bytes is 9, the 8 characters of print(1)
        // plus the newline, and lines is 1, so a trailing newline ends a line rather than starting
        // one.
        Assert.Equal($$"""{"id":"{{id}}","name":"tidy.py","sha256":"{{Hashes.Sha256Hex("print(1)\n")}}","bytes":9,"lines":1,"description":"Cleans up","created":true}""",
            made.ToJsonString());

        // Saving by id without a description keeps the old one, and two lines with no trailing
        // newline count as 2.
        var saved = Run(s, "scripting.save", new JsonObject { ["id"] = id, ["name"] = "tidy", ["code"] = "a = 1\nprint(a)" });
        Assert.Equal(2, (int)saved["lines"]!);
        Assert.Equal("Cleans up", (string?)saved["description"]);
        Assert.Equal("Tidy up.py", (string?)Run(s, "scripting.rename", new JsonObject { ["id"] = id, ["name"] = "Tidy up" })["name"]);

        // Lookup by name ignores case: TIDY UP.py finds Tidy up.py.
        var got = (JsonObject)s.Query("scripting.get", new JsonObject { ["name"] = "TIDY UP.py" })!;
        Assert.Equal("a = 1\nprint(a)", (string?)got["code"]);
        // The stored entity holds the SHA-256 of the current code, not of the first save.
        Assert.Equal(Hashes.Sha256Hex("a = 1\nprint(a)"), s.Model.Get(id)!.Str("sha256"));
        Assert.Equal(["Tidy up.py"], List(s).Select(x => (string)x!["name"]!));

        s.Execute("scripting.delete", new JsonObject { ["id"] = id }, out _);
        Assert.Empty(List(s));
        // Undo brings the deleted script back into the list.
        s.Undo();
        Assert.Single(List(s));
    }

    [Fact]
    public void NamesAreCheckedAndUniqueRegardlessOfCase()
    {
        var s = Open();
        // Refused in turn: no name, a slash, a leading dot, an upper-case .PY suffix and no code;
        // an empty string is still valid code.
        Refused(s, "scripting.save", new JsonObject { ["code"] = "" });
        Refused(s, "scripting.save", new JsonObject { ["name"] = "a/b", ["code"] = "" });
        Refused(s, "scripting.save", new JsonObject { ["name"] = ".hidden", ["code"] = "" });
        Refused(s, "scripting.save", new JsonObject { ["name"] = "Shout.PY", ["code"] = "" });
        Refused(s, "scripting.save", new JsonObject { ["name"] = "a" });
        Run(s, "scripting.save", new JsonObject { ["name"] = "a", ["code"] = "" });
        var b = (string)Run(s, "scripting.save", new JsonObject { ["name"] = "b", ["code"] = "" })["id"]!;
        // A.py clashes with a.py regardless of case, on save and on rename alike.
        Refused(s, "scripting.save", new JsonObject { ["name"] = "A.py", ["code"] = "" });
        Refused(s, "scripting.rename", new JsonObject { ["id"] = b, ["name"] = "A" });
        // Saving by an id that names no script is refused rather than creating one.
        Refused(s, "scripting.save", new JsonObject { ["id"] = "gone", ["name"] = "c", ["code"] = "" });
        Assert.Throws<CommandException>(() => s.Query("scripting.get", new JsonObject { ["name"] = "c" }));
        // None of the refused calls left anything behind: only a.py and b.py are listed.
        Assert.Equal(["a.py", "b.py"], List(s).Select(x => (string)x!["name"]!));
    }

    [Fact]
    public void TheSizeLimitCountsUtf8Bytes()
    {
        var s = Open();
        // '€' takes three bytes in UTF-8, so MaxBytes / 3 + 1 of them go over the limit though
        // they are fewer characters than MaxBytes; MaxBytes single-byte x characters are accepted.
        Refused(s, "scripting.save", new JsonObject { ["name"] = "big", ["code"] = new string('€', ScriptingModule.MaxBytes / 3 + 1) });
        Run(s, "scripting.save", new JsonObject { ["name"] = "big", ["code"] = new string('x', ScriptingModule.MaxBytes) });
    }

    [Fact]
    public void SavingAnUnchangedScriptChangesNothing()
    {
        var s = Open();
        var id = (string)Run(s, "scripting.save", new JsonObject { ["name"] = "a", ["code"] = "x = 1" })["id"]!;
        // Execute returns the change set, which has no nodes when the same code is saved again
        // under the same name written with its suffix.
        var diff = s.Execute("scripting.save", new JsonObject { ["id"] = id, ["name"] = "a.py", ["code"] = "x = 1" }, out _);
        Assert.Empty(diff.Nodes);
    }

    [Fact]
    public void GenericEditsOfAScriptAreRefusedButTheHostMayDeleteIt()
    {
        var s = Open();
        var id = (string)Run(s, "scripting.save", new JsonObject { ["name"] = "a", ["code"] = "" })["id"]!;
        // The generic move command is refused for a script, while the generic element.delete
        // removes it.
        Refused(s, "element.transform", new JsonObject { ["ids"] = new JsonArray(id), ["op"] = "move", ["by"] = new JsonArray(1, 0) });
        s.Execute("element.delete", new JsonObject { ["ids"] = new JsonArray(id) }, out _);
        Assert.Empty(List(s));
    }

    [Fact]
    public void ScriptsTravelAsPackageTextsUnderScripts()
    {
        var s = Open();
        Run(s, "scripting.save", new JsonObject { ["name"] = "run me", ["code"] = "print('hi')" });
        // Texts are gathered from every IPackageTexts service whose Module is scripting; each
        // script gives one (path, text) pair under scripts/ with its .py name, spaces kept.
        var texts = s.Catalog.All<IPackageTexts>().Where(t => t.Module == "scripting").SelectMany(t => t.Texts(s.Model));
        Assert.Equal([("scripts/run me.py", "print('hi')")], texts);
    }
}
