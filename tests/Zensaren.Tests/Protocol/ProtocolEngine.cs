using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Protocol;

namespace Zensaren.Tests.Protocol;

/// <summary>One frame read back: its header, the buffers behind it, and the diff the call made.</summary>
internal sealed record Frame(JsonDocument Doc, ReadOnlyMemory<byte> Buffers, Diff? Diff)
{
    public JsonNode Header => JsonNode.Parse(Doc.RootElement.GetRawText())!;
    public JsonNode? Result => Header["result"];
    public JsonNode? Error => Header["error"];

    /// <summary>The bytes of a delivered file: <c>result.data</c>, a reference into the buffers.</summary>
    public byte[] Data => BinaryFrame.Bytes(Doc.RootElement.GetProperty("result").GetProperty("data"), Buffers);
}

/// <summary>The engine as its start joins it — a catalog, a session with a new project, the project's
/// files and the dispatcher — fed messages as text, one at a time.</summary>
internal sealed class ProtocolEngine
{
    public readonly EngineDispatcher Dispatcher;
    public Session Session => Dispatcher.Session;
    /// <summary>The recovery journal, with a user folder: dispose it to end the run.</summary>
    public readonly Recovery? Recovery;
    int _id;

    /// <summary>With a user folder, the journal and the template library are kept there, as the start keeps them;
    /// the modules named join the core.</summary>
    public ProtocolEngine(string? userDir = null, params IZensarenModule[] modules)
    {
        var session = new Session(ModuleCatalog.Create(modules), new ProductManifest("test", "Test", ["core", .. modules.Select(m => m.Id)]));
        var files = ProjectFiles.Reporting(
            (s, path) => { var c = ZensarenPackage.Read(path); return s.Load(c.Entities, c.Relations, path, c.Classes); },
            (s, path, v, i, f) => ProjectPackage.Write(s, path, v, i, f));
        Recovery = userDir is null ? null : new Recovery(userDir, session);
        Dispatcher = new EngineDispatcher(session, files, Recovery)
        {
            Templates = userDir is null ? null! : new TemplateLibrary(Path.Combine(userDir, "templates")),
        };
        session.New();
    }

    /// <summary>Sends the text of one message and decodes the reply's frame.</summary>
    public Frame SendText(string text, Caller? caller = null)
    {
        var (frame, diff) = Dispatcher.HandleAsync(text, caller ?? Caller.Local).GetAwaiter().GetResult();
        var (doc, buffers) = BinaryFrame.Decode(frame);
        return new Frame(doc, buffers, diff);
    }

    public Frame Send(string method, JsonObject? p = null, Caller? caller = null) =>
        SendText(new JsonObject { ["id"] = ++_id, ["method"] = method, ["params"] = p ?? [] }.ToJsonString(), caller);

    /// <summary>Sends a message that must succeed, and answers its result.</summary>
    public JsonNode? Ok(string method, JsonObject? p = null)
    {
        var f = Send(method, p);
        if (f.Error is { } e) throw new Xunit.Sdk.XunitException(method + ": " + e.ToJsonString());
        return f.Result;
    }
}
