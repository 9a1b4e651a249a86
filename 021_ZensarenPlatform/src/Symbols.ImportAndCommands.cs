using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// The symbol library file of Symbols.cs, the catalogue's previews and the
/// registered commands and queries. The file is a JSON object in the shared
/// library frame (LibraryFile), whose list is "symbols" holding objects with
/// name and def.
public static partial class Symbols
{
    /// The library file's format: kind, version and its inner key.
    public const string FileFormat = "zensaren-symbols";
    /// Its version.
    public const int FileVersion = 1;

    /// The name and definition of what a library file holds, in file order
    /// — validated as the merge query needs them. Raises rather than
    /// guesses, carrying the symbol's name when the failure is about one.
    public static List<(string Name, SymbolDef Def)> Read(string text)
    {
        // LibraryFile checks the frame: kind, version and shape. A missing or non-array "symbols"
        // reads as empty and then fails below.
        var root = LibraryFile.Read(text, Spec, []).Root;
        var list = new List<(string, SymbolDef)>();
        int i = 0;
        foreach (var node in root["symbols"] as JsonArray ?? [])
        {
            // The count is 1-based, so the message names the symbol the way a person counts it.
            i++;
            if (node is not JsonObject o || ((string?)o["name"])?.Trim() is not { Length: > 0 } name)
                throw new CommandException($"Symbol {i} of the library has no name.");
            // A parse error is raised again with the symbol's name in front, so the user can tell
            // which one failed.
            try { list.Add((name, SymbolDef.Parse(o["def"]))); }
            catch (CommandException ex) { throw new CommandException($"„{name}”: {ex.Message}"); }
        }
        // An empty library is rejected here, so import never runs on nothing.
        return list.Count > 0 ? list : throw new CommandException("The symbol library has no symbols.");
    }

    /// A library file of the symbols given by id, in the shared library
    /// frame, titled with `name` when one is given. Unknown ids raise, and
    /// so does an empty list.
    public static JsonObject Export(IModelView m, IEnumerable<string> ids, string? name = null)
    {
        var list = new JsonArray();
        // Duplicate ids are written once. A single unknown id fails the whole export, with nothing
        // written.
        foreach (var id in ids.Distinct())
        {
            var def = DefOf(m, id) ?? throw new CommandException("There is no such symbol.");
            list.Add(new JsonObject { ["name"] = NameOf(m, id), ["def"] = def.ToJson() });
        }
        if (list.Count == 0) throw new CommandException("Which symbols?");
        var body = new JsonObject();
        if (name is { Length: > 0 }) body["name"] = name;
        body["symbols"] = list;
        return LibraryFile.Write(Spec, body, LibraryFile.SourceOf(m));
    }

    // The library file frame of this format; the shared frame shape lives in LibraryFile.
    public static LibraryFile.Spec Spec => LibraryFile.Of(FileFormat);

    /// The symbol's view area — the extents of everything the drawing draws,
    /// in metres in the drawing's own axes (y up, origin the drawing point),
    /// plus the measured pens (for the catalogue's line display).
    public static (double MinX, double MinY, double MaxX, double MaxY, List<Pen> Pens) Preview(IModelView m, SymbolDef def,
        JsonObject? values = null, bool flipX = false, bool flipY = false, double angle = 0)
    {
        var instance = values is null ? null : new Entity("preview", "IfcAnnotation", "preview", new JsonObject { ["values"] = values.DeepClone() },
            Predefined);
        var pens = SymbolRender.ToPens(SymbolRender.Render(m, def, Resolver(m, def, instance, null), 0.001, null, null),
            default, angle * Math.PI / 180, 1, flipX, flipY, "#000000",
            DraftingResources.Patterns(m), Predefined);
        var pts = pens.SelectMany(p => p.Segments.SelectMany(s => new[] { s.Item1, s.Item2 })
            .Concat(p.Loops.SelectMany(l => l))).ToList();
        foreach (var t in pens.SelectMany(p => p.Texts))
        {
            var w = TextMeasure.Width(t.Text, t.Height, t.Font, t.Bold, t.Italic);
            pts.AddRange([t.At - new Vec2(w, t.Height), t.At + new Vec2(w, t.Height)]);
        }
        // The origin is always included, so the box never comes out empty and always shows the
        // drawing point.
        pts.Add(default);
        return (pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y), pens);
    }

    /// <summary>
    /// Two definitions are compared through their serialised JSON, so the match follows whatever
    /// ToJson writes.
    /// </summary>
    private static bool Same(SymbolDef a, SymbolDef b) => JsonNode.DeepEquals(a.ToJson(), b.ToJson());

    /// A catalogue row: id, name, the built-in flag, category, scale,
    /// description, how many placements use it and its attributes.
    private static JsonObject Summary(IModelView m, string id, string name, SymbolDef def, bool builtin)
        => new JsonObject
        {
            ["id"] = id, ["name"] = name, ["builtin"] = builtin, ["category"] = def.Category,
            ["scale"] = def.Scale, ["description"] = def.Description, ["uses"] = Uses(m, id),
            ["attributes"] = new JsonArray(def.Attributes.Select(a => (JsonNode)a.ToJson()).ToArray()),
        };

    private static JsonObject PreviewJson(IModelView m, SymbolDef def, JsonObject? values = null, bool fx = false, bool fy = false, double angle = 0)
    {
        var (x, y, xx, yy, pens) = Preview(m, def, values, fx, fy, angle);
        return new JsonObject
        {
            ["box"] = new JsonArray(Math.Round(x, 3), Math.Round(y, 3),
                Math.Round(xx, 3), Math.Round(yy, 3)),
            ["pens"] = new JsonArray(pens.Select(p => (JsonNode)p.ToJson()).ToArray()),
        };
    }

    /// The user symbol of that name, in any case.
    private static Entity? Mine(IModelView m, string name)
        => m.OfClass(Class).FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names are matched ignoring case. A row is Same only when the definitions serialise
    /// identically; any other match is Changed and offers "drawing" as the difference.
    /// </summary>
    public static List<LibraryMerge.Row> Rows(IModelView m, IEnumerable<(string Name, SymbolDef Def)> read,
        string keyPrefix = "")
        => read.Select(s =>
        Mine(m, s.Name) is { } mine
        ? new LibraryMerge.Row(keyPrefix + s.Name, "symbol", s.Name,
            SymbolDef.From(mine.Attrs["def"]) is { } d && Same(d, s.Def) ? LibraryMerge.Match.Same : LibraryMerge.Match.Name,
            ["drawing"])
        : new LibraryMerge.Row(keyPrefix + s.Name, "symbol", s.Name, LibraryMerge.Match.New))
        .ToList();

    /// The merge decision per symbol, applied through the model: the policy
    /// as LibraryMerge.Decide settles it. Symbols not chosen (`only`) are
    /// left alone.
    public static JsonObject Import(ICommandContext ctx, string text, JsonObject? choices,
        string all, IReadOnlySet<string>? only)
    {
        var read = Read(text);
        var tally = new LibraryMerge.Tally();
        var ids = new JsonArray();
        foreach (var (name, def) in read)
        {
            // Names left out of `only` are skipped without being counted in the tally.
            if (only is not null && !only.Contains(name)) continue;
            var mine = Mine(ctx.Model, name);
            // The row is built fresh for each symbol, so a symbol added earlier in this same
            // import is already seen. A repeated name in the file then compares against that
            // earlier one.
            switch (LibraryMerge.Decide(Rows(ctx.Model, [(name, def)])[0], choices, all))
            {
                // "same" and "update" need an existing symbol of that name, which Rows has shown
                // is present.
                case "same": tally.Kept++; ids.Add(mine.Id); break;
                case "skip": tally.Skipped++; break;
                case "update":
                    var ua = mine.CloneAttrs();
                    ua["def"] = def.ToJson();
                    ctx.Replace(mine.With(attrs: ua));
                    tally.Updated++; ids.Add(mine.Id);
                    break;
                case "both":
                    // Taken names are gathered again on every turn, so two copies made in one
                    // import do not collide.
                    var taken = ctx.Model.OfClass(Class).Select(e => e.Name)
                        .Concat(BuiltinSymbols.All.Select(b => b.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var added = Create(ctx, LibraryMerge.FreeName(taken.Contains, name), def);
                    tally.Added++; tally.Renamed.Add(added.Name);
                    ids.Add(added.Id);
                    break;
                default:
                    // A new symbol still goes through FreeName, so it cannot take the name of a
                    // built-in.
                    ids.Add(Create(ctx, name, def).Id);
                    tally.Added++;
                    break;
            }
        }
        var result = tally.ToJson();
        result["ids"] = ids;
        return result;
    }

    /// The catalogue and its procedures. The catalogue is the built-in set
    /// first, then the entities of this class by name, with previews when
    /// asked for. Deleting a symbol that is placed takes its placements too,
    /// but only when the caller says instances:true.
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Symbol", [], "#555555", "resource", null));
        r.Query("symbols.list",
            (q, a) =>
            {
                var m = q.Model;
                var items = new JsonArray();
                // Previews are costly, since each one renders the symbol, so they are built only
                // when asked for with a real true.
                var previews = IsTrue(a["previews"]);
                foreach (var b in BuiltinSymbols.All)
                {
                    var row = Summary(m, b.Id, b.Name, b.Def, true);
                    if (previews) row["preview"] = PreviewJson(m, b.Def);
                    items.Add(row);
                }
                foreach (var e in m.OfClass(Class).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // An entity whose definition does not read is left out of the catalogue, so
                    // one bad symbol does not fail the whole list.
                    if (SymbolDef.From(e.Attrs["def"]) is not { } def) continue;
                    var row = Summary(m, e.Id, e.Name, def, false);
                    if (previews) row["preview"] = PreviewJson(m, def);
                    items.Add(row);
                }
                // The category names travel with the catalogue.
                return new JsonObject { ["items"] = items, ["categories"] = new JsonArray(SymbolDef.Categories.Select(c => (JsonNode)c).ToArray()) };
            });
        r.Query("symbols.get", (q, a) =>
        {
            var id = (string?)a["id"] ?? "";
            var def = DefOf(q.Model, id) ?? throw new CommandException("There is no such symbol.");
            return new JsonObject { ["id"] = id, ["name"] = NameOf(q.Model, id), ["builtin"] = BuiltinSymbols.Is(id), ["def"] = def.ToJson(), ["uses"] = Uses(q.Model, id) };
        });
        r.Query("symbols.preview",
            (q, a) =>
            {
                // An unsaved definition from the editor takes the place of the stored one, so a
                // preview can show edits live.
                SymbolDef def = a["def"] is JsonObject d ? SymbolDef.Parse(d)
                    : DefOf(q.Model, (string?)a["id"]) ?? throw new CommandException("There is no such symbol.");
                return PreviewJson(q.Model, def, a["values"] as JsonObject,
                    IsTrue(a["flipX"]), IsTrue(a["flipY"]), Model.Json.Number(a["angle"]) ?? 0);
            });
        r.Query("symbols.fields",
            (q, a) =>
            {
                // From is used here rather than Parse, so a half-finished definition still lists
                // fields.
                SymbolDef? def = a["def"] is JsonObject d ? SymbolDef.From(d)
                    : DefOf(q.Model, (string?)a["id"]);
                return new JsonObject
                {
                    ["fields"] = new JsonArray(FieldList(q.Model, def).Select(f =>
                        (JsonNode)new JsonObject { ["key"] = f.Key, ["label"] = f.Item2, ["group"] = f.Group }).ToArray()),
                    // The built-in functions of the expression language.
                    ["functions"] = new JsonArray(Expr.FunctionNames.Select(f => (JsonNode)f).ToArray()),
                };
            });
        r.Query("symbols.evaluate",
            (q, a) =>
            {
                var text = (string?)a["text"] ?? "";
                var values = a["values"] as JsonObject;
                var unknown = new List<string>();
                // Only the values the client sends are used, and the model is not read. Keys it
                // does not know are collected for the reply.
                var filled = LiveText.Fill(text, key => values?[key] is JsonValue v
                    ? (true, v.ToString()) : (false, null), unknown);
                return new JsonObject { ["text"] = filled, ["unknown"] = new JsonArray(unknown.Select(u => (JsonNode)u).ToArray()) };
            });
        r.Command("symbols.create", "New symbol",
            (ctx, a) =>
            {
                // A copy carries its model definition in, under a new name; otherwise
                // the client's definition is parsed.
                SymbolDef def;
                string name;
                if ((string?)a["from"] is { Length: > 0 } from)
                {
                    def = DefOf(ctx.Model, from) ?? throw new CommandException("There is no such symbol to copy.");
                    // When no name is given, a copy is named after its source with " copy" added;
                    // Create then makes the name free.
                    name = (string?)a["name"] is { Length: > 0 }
                        ? (string?)a["name"]! : NameOf(ctx.Model, from) + " copy";
                }
                else
                {
                    def = SymbolDef.Parse(a["def"]);
                    name = (string?)a["name"] ?? "Symbol";
                }
                var e = Create(ctx, name, def);
                return new JsonObject { ["id"] = e.Id, ["name"] = e.Name };
            });
        r.Command("symbols.update", "Edit symbol",
            (ctx, a) =>
            {
                var e = Require(ctx.Model, (string?)a["id"]);
                var attrs = e.CloneAttrs();
                // The definition is parsed before it is stored, so a bad one fails before anything
                // changes.
                if (a["def"] is JsonObject d) attrs["def"] = SymbolDef.Parse(d).ToJson();
                // Leaving the name out keeps it as it is. A blank name is refused, and a new name
                // is made free of every other symbol except this one.
                var name = (string?)a["name"] switch
                {
                    null => null,
                    var n when n.Trim() is not { Length: > 0 } => throw new CommandException("A symbol needs a name."),
                    var n => FreeName(ctx.Model, n.Trim(), e.Id),
                };
                ctx.Replace(e.With(name: name, attrs: attrs));
                return null;
            });
        r.Command("symbols.delete", "Delete symbol",
            (ctx, a) =>
            {
                var e = Require(ctx.Model, (string?)a["id"]);
                // The placements are collected before anything is removed. Without the flag, a
                // symbol still in use is refused and the model is left as it was.
                var used = Instances(ctx.Model).Where(i => i.Str("symbolId") == e.Id).Select(i => i.Id).ToList();
                if (used.Count > 0 && !IsTrue(a["instances"]))
                    throw new CommandException($"„{e.Name}” is placed {used.Count} time{(used.Count == 1 ? "" : "s")}: delete those too, or keep the symbol.");
                foreach (var id in used) ctx.Remove(id);
                ctx.Remove(e.Id);
                return new JsonObject { ["removed"] = used.Count };
            });
        // The named symbols as a library file.
        r.Query("symbols.export",
            (q, a) =>
            {
                // Entries in the id list that are not strings are dropped. An empty list then
                // fails in Export.
                var ids = a["ids"] is JsonArray ja ? ja.Select(x => (string?)x).OfType<string>().ToList() : new List<string>();
                // The dialog's pre-filled name is the pack's title in the frame — "" gives none.
                var export = Export(q.Model, ids, (string?)a["name"]);
                // The text to write and the file name it is offered under.
                return new JsonObject { ["text"] = export.ToJsonString(new JsonSerializerOptions{ WriteIndented = true }),
                    ["file"] = ((string?)a["name"] is { Length: > 0 } n ? n : "symbols") + ".lapinsymbols" };
            });
        // The library file's symbols against the model, for the Import
        // dialog (read-only): each with the panel's own preview.
        r.Query("symbols.readPack",
            (q, a) => new JsonObject { ["symbols"] = new JsonArray(Read((string?)a["text"] ?? "").Select(s =>
            {
                var m = q.Model;
                var mine = m.OfClass(Class).FirstOrDefault(e => e.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase));
                var current = mine is not null ? SymbolDef.From(mine.Attrs["def"]) : null;
                return (JsonNode)new JsonObject
                {
                    ["name"] = s.Name, ["category"] = s.Def.Category, ["scale"] = s.Def.Scale,
                    ["exists"] = mine is not null, ["same"] = current is not null && Same(current, s.Def),
                    ["preview"] = PreviewJson(m, s.Def),
                };
            }).ToArray()) });
        // The commit: the read symbols settled through the one policy,
        // answered with the same Import the library format calls.
        r.Command("symbols.importFrom",
            "Import symbols",
            (ctx, a) => Import(ctx, (string?)a["text"] ?? "",
                a["choices"] as JsonObject, (string?)a["all"], a["names"] is JsonArray ja ? ja.Select(x => (string?)x).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase) : null));

        // The library's own row, with nothing symbol-specific beside it.
        r.Service<ILibraryFormat>(new LibraryFormat(Spec,
            (q, text) => Rows(q.Model, Read(text)), (ctx, text, choices, all) => Import(ctx, text, choices, all, null)));
    }

    /// <summary>
    /// Only a JSON true counts as true. The string "true", the number 1 and null all count as
    /// false.
    /// </summary>
    internal static bool IsTrue(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}
