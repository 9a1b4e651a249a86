// The engine's start: reads the product manifest beside the program, loads its modules from
// modules/<id>/, opens a new project (or the file named on the command line) and serves the
// shell's messages: one JSON message a line on standard input, each frame on standard output,
// in order, until input ends. Standard output carries frames only; logs go to standard error.
using System.Text.Json.Nodes;
using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Protocol;

var baseDir = AppContext.BaseDirectory;
var product = ModuleLoader.ReadProduct(Path.Combine(baseDir, "product.json"));
var catalog = ModuleCatalog.Create(ModuleLoader.Load(Path.Combine(baseDir, "modules"), product.Modules));
var session = new Session(catalog, product);
var files = ProjectFiles.Reporting(
    (s, path) => { var c = ZensarenPackage.Read(path); return s.Load(c.Entities, c.Relations, path, c.Classes); },
    (s, path, v, i, f) => ProjectPackage.Write(s, path, v, i, f));
var userDir = Environment.GetEnvironmentVariable("ZENSAREN_USER_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Zensaren");
using var recovery = new Recovery(userDir, session);
var dispatcher = new EngineDispatcher(session, files, recovery)
{
    Templates = new TemplateLibrary(Path.Combine(userDir, "templates")),
};
if (args.Length > 0) files.Open(session, args[0]);
else session.New();

var stdout = Console.OpenStandardOutput();
var gate = new object();
void Write(byte[] frame)
{
    lock (gate) { stdout.Write(frame); stdout.Flush(); }
}
dispatcher.Progress = o => Write(BinaryFrame.Encode(new JsonObject { ["event"] = "progress", ["data"] = o }));
while (Console.In.ReadLine() is { } line)
{
    if (line.Trim().Length == 0) continue;
    var (frame, diff) = await dispatcher.HandleAsync(line);
    foreach (var f in dispatcher.TakeCallerFrames()) Write(f);
    Write(frame);
    if (diff is not null)
        foreach (var part in dispatcher.Parts(diff)) Write(dispatcher.DiffFrame(part));
}
