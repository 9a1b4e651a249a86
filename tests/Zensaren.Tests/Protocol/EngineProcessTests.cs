/*
 * Starts the built engine as a child process, writes two JSON request lines to its standard input
 * and reads everything it prints until it exits. The output is split into frames, each the ASCII
 * tag "LPF1", a four-byte little-endian length and that many bytes of UTF-8 JSON. The test checks
 * that the replies come back in request order, followed by the edit's diff. EnginePath finds the
 * engine by walking up to the solution file and reusing this build's configuration folder.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Zensaren.Tests.Protocol;

public class EngineProcessTests
{
    /// <summary>The built engine beside this test build (same configuration), found from the repository root.</summary>
    static string EnginePath()
    {
        var here = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // Walks up until a folder holding Zensaren.slnx; if none is found, root ends null and the
        // return line throws.
        var root = new DirectoryInfo(here);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Zensaren.slnx"))) root = root.Parent;
        // The base directory ends in bin/<configuration>/<framework>, so its parent's name is the
        // configuration, for example Debug.
        var config = new DirectoryInfo(here).Parent!.Name;
        return Path.Combine(root!.FullName, "Zensaren.Engine", "bin", config, "net10.0", "Zensaren.Engine.dll");
    }

    [Fact]
    public void TheStartedEngineAnswersEachLineWithItsFramesInOrder()
    {
        // The run gets its own fresh user folder through ZENSAREN_USER_DIR, deleted once output is
        // drained.
        var user = Directory.CreateTempSubdirectory("zensaren-user-").FullName;
        var start = new ProcessStartInfo("dotnet", [EnginePath()])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.Environment["ZENSAREN_USER_DIR"] = user;
        using var engine = Process.Start(start)!;
        engine.StandardInput.WriteLine("""{"id":1,"method":"session.info","params":{}}""");
        engine.StandardInput.WriteLine("""{"id":2,"method":"doc.execute","params":{"command":"project.setInfo","args":{"number":"P-1"}}}""");
        // Closing input marks its end, so the engine can finish; the CopyTo below reads output
        // until the engine closes it.
        engine.StandardInput.Close();
        var output = new MemoryStream();
        engine.StandardOutput.BaseStream.CopyTo(output);
        engine.WaitForExit(60_000);
        Directory.Delete(user, true);

        // Frames without buffers: "LPF1", the JSON's length, the JSON.
        var bytes = output.ToArray();
        var frames = new List<JsonNode>();
        // Each frame spans 8 + length bytes: a JSON of 40 bytes moves at from 0 to 48.
        for (int at = 0; at < bytes.Length;)
        {
            Assert.Equal("LPF1", Encoding.ASCII.GetString(bytes, at, 4));
            int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4));
            frames.Add(JsonNode.Parse(Encoding.UTF8.GetString(bytes, at + 8, length))!);
            at += 8 + length;
        }
        Assert.Equal(1, (int)frames[0]["id"]!);
        Assert.Contains("clash", frames[0]["result"]!["modules"]!.AsArray().Select(m => (string?)m!["id"]));
        Assert.Equal(2, (int)frames[1]["id"]!);
        Assert.Null(frames[1]["error"]);
        Assert.True(frames.Count > 2); // the edit's diff follows its reply
    }
}
