namespace Zensaren.Drafting.Cad;

using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// Boards of a symbol's drawing: a board whose items are laid into a SymbolDef on
/// Finish; whether the symbol is the project's, a new one or a library one is the caller's.
/// </summary>
public static class SymbolBoards {
    public const string Key = "symbolOf";

    private const string What = "a symbol";

    /// <summary>
    /// The insertion point, always on a fresh board: a cross at the origin and an
    /// arrow along +x, sized from the extent of the symbol's parts.
    /// </summary>
    private static JsonArray Guides(SymbolDef def) {
        // The parts' own units (model mm or paper mm) - the mark is a fixed proportion
        // of them, so the same language at any symbol size.
        double max = 5;
        foreach (JsonObject o in def.Items.OfType<JsonObject>())
            foreach (string k in new[] { "a", "b", "c", "at" })
                if (o[k] is JsonArray a && a.Count >= 2)
                    max = Math.Max(max, Math.Max(Math.Abs(Json.Number(a[0]) ?? 0), Math.Abs(Json.Number(a[1]) ?? 0)) * 0.15);
        // The arm is a thousandth of the largest 15% coordinate, capped at 500: with parts
        // reaching 2000 units, max is 300 and the arm 0.3; with nothing drawn it stays at 5,
        // giving 0.005.
        double s = Math.Min(max, 500) * 0.001;  // the arm, in the parts' units
        return new JsonArray(
            ItemBoards.Guide([new Vec2(-s, 0), new Vec2(s, 0)], false, "#d63031", null),
            ItemBoards.Guide([new Vec2(0, -s), new Vec2(0, s)], false, "#d63031", null),
            ItemBoards.Guide([new Vec2(s, 0), new Vec2(s * 1.6, 0)], false, "#d63031", null),
            ItemBoards.Guide([new Vec2(s * 1.35, s * 0.18), new Vec2(s * 1.6, 0), new Vec2(s * 1.35, -s * 0.18)],
                false, "#d63031", null));
    }

    /// <summary>
    /// A project symbol by symbolId (already being edited -> the board just comes
    /// forward). def (+name) is the other route: a board of THAT, the Finish decides
    /// what becomes of it.
    /// </summary>
    public static JsonNode Edit(ICommandContext ctx, JsonObject a) {
        IModelView m = ctx.Model;
        string target;
        string name;
        SymbolDef def;
        string? symbolId = null;
        string? sid = (string?)a["symbolId"];
        if (sid is not null && sid.Length > 0) {
            if (BuiltinSymbols.Is(sid)) throw new CommandException(
                "Zensaren's own symbols stay as they are: duplicate one to change it.");
            Entity? s = m.Get(sid);
            if (s is null || s.Class != "ZensarenSymbol") throw new CommandException("There is no such symbol.");
            SymbolDef? d = SymbolDef.From(s.Attrs["def"]);
            if (d is null) throw new CommandException("There is no such symbol.");
            // One board per symbol: a second Edit of the same symbol brings the open board
            // forward, and what is drawn on it stays untouched.
            Entity? open = ItemBoards.Find(m, Key, o => (string?)o["symbolId"] == sid);
            if (open is not null)
                return new JsonObject { ["viewId"] = open.Id, ["ids"] = new JsonArray() };
            target = "project";
            symbolId = sid;
            def = d;
            name = s.Name;
        } else {
            // Any target other than "library" counts as a new symbol, so a missing or unknown
            // value never reaches the library route.
            target = (string?)a["target"] == "library" ? "library" : "new";
            string? nm = ((string?)a["name"])?.Trim();
            name = nm is { Length: > 0 } ? nm : "Symbol";
            def = a["def"] is JsonObject dj
                ? SymbolDef.From(dj) ?? throw new CommandException("That is not a symbol's definition.")
                : new SymbolDef("annotation", "other", new JsonArray(), [], null, null);
        }
        var o = new JsonObject { ["target"] = target, ["name"] = name, ["def"] = def.ToJson() };
        if (symbolId is not null) o["symbolId"] = symbolId;
        Entity view = ItemBoards.NewView(ctx, "Symbol: " + name, Key, o, Guides(def));
        ItemBoards.Lay(ctx, view, def.Items);
        return new JsonObject { ["viewId"] = view.Id };
    }

    /// <summary>The def of the board plus what was drawn on it: its items (the ones
    /// already the symbol's and the fresh drawing) and its attributes.</summary>
    public static (SymbolDef Def, string Name, JsonObject Opts) Read(IModelView m, Entity view, JsonObject of) {
        // A board whose mark has no readable def still reads as an empty annotation symbol, so
        // Read never fails on the def alone.
        SymbolDef saved = SymbolDef.From(of["def"]) ?? new SymbolDef("annotation", "other", new JsonArray(), [], null, null);
        ItemBoards.Collected c = ItemBoards.Collect(m, view, saved.Items, curves: true, "A symbol", true);
        // Pictures (images) hold a project asset, which a library symbol does not travel
        // with - a symbol of pictures would lay as nothing - so they simply are not a
        // symbol's part.
        if (c.Images.Count > 0) throw new CommandException(
            "A symbol has no pictures: „" + c.Images[0].Name + "” is one. Delete it, then Finish.");
        JsonArray items = c.Items;
        var attributes = saved.Attributes.ToList();
        if (c.Fresh.Count > 0) {
            (JsonArray fresh, List<SymbolAttribute> got) = ItemBoards.Fresh(m, view, c.Fresh, curves: true);
            string? layer = (string?)of["layer"];
            foreach (JsonObject o in fresh.OfType<JsonObject>()) {
                // Only fresh drawing takes the board's layer; items already the symbol's keep the
                // layer they had.
                if (layer is { Length: > 0 }) o["layer"] = layer;
                items.Add(o.DeepClone());
            }
            // Attributes already in the def win over fresh ones of the same key, compared without
            // case, so a redrawn attribute never duplicates or overrides a saved one.
            attributes.AddRange(got.Where(f => !attributes.Any(x => x.Key.Equals(f.Key, StringComparison.OrdinalIgnoreCase))));
        }
        return (saved with { Items = items, Attributes = attributes }, (string?)of["name"] ?? "Symbol", of);
    }

    /// <summary>
    /// The board becomes a symbol: the project's one is updated, a new one is created,
    /// or (for the library) the definition is only handed back; the board goes.
    /// </summary>
    public static JsonNode Finish(ICommandContext ctx, JsonObject a) {
        (Entity view, JsonObject b) = ItemBoards.Board(ctx.Model, a, Key, What);
        (SymbolDef def, string name, _) = Read(ctx.Model, view, b);
        // Checked after Read, so the items counted include both the symbol's own parts and fresh
        // drawing.
        if (def.Items.Count == 0) throw new CommandException(
            "A symbol draws something: draw one line at least, then Finish (or Cancel).");
        JsonObject defJ = def.ToJson();
        // Parsing the serialized def again yields the form that is stored and handed back, so the
        // project, a new symbol and the library all get the same shape.
        JsonObject cleanDef = SymbolDef.Parse(defJ).ToJson();
        string? result = null;
        switch ((string?)b["target"]) {
            case "project": {
                Entity s = ctx.Model.Get((string?)b["symbolId"] ?? "") ?? throw new CommandException("The symbol this board is of is gone.");
                if (s.Class != "ZensarenSymbol") throw new CommandException("The symbol this board is of is gone.");
                // The def is compared as Read built it, while the cleaned parse is what gets
                // stored; when neither def nor name differs, nothing is replaced.
                if (!JsonNode.DeepEquals(s.Attrs["def"], defJ) || s.Name != name) {
                    JsonObject attrs = s.CloneAttrs();
                    if (!JsonNode.DeepEquals(s.Attrs["def"], defJ))
                        attrs["def"] = cleanDef.DeepClone();
                    // A null name keeps the symbol's name; a changed one goes through FreeName
                    // with the symbol's own id, so the result may differ from what the board
                    // holds.
                    ctx.Replace(s.With(s.Name == name ? null : Symbols.FreeName(ctx.Model, name, s.Id), attrs));
                }
                result = s.Id;
                break;
            }
            case "new":
                result = Symbols.Create(ctx, name, SymbolDef.From(cleanDef.DeepClone())).Id;
                break;
        }
        ItemBoards.Drop(ctx, view);
        // The reply carries the name the model ended up with, which after FreeName can differ from
        // the board's; a library target has no result and hands back the board's name with the
        // cleaned def.
        var fix = new JsonObject { ["name"] = result is not null ? ctx.Model.Get(result)?.Name ?? name : name, ["def"] = cleanDef };
        if (result is not null) fix["symbolId"] = result;
        return fix;
    }

    /// <summary>The board's fields: name, scale, category, description, attributes,
    /// layers and the layer fresh drawing goes on.</summary>
    public static JsonNode Set(ICommandContext ctx, JsonObject a) {
        (Entity view, JsonObject o) = ItemBoards.Board(ctx.Model, a, Key, What);
        var b = (JsonObject)o.DeepClone();
        // Fields are edited on a copy and written back only after the whole def parses, so a
        // failing field leaves the board's mark as it was.
        JsonObject def = (b["def"] as JsonObject ?? new JsonObject()).DeepClone().AsObject();
        if (a.ContainsKey("name")) b["name"] = ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : throw new CommandException("A symbol needs a name.");
        if (a.ContainsKey("scale"))
            def["scale"] = (string?)a["scale"] is "annotation" or "model" ? (string?)a["scale"]
                : throw new CommandException("A symbol's scale is annotation (paper mm) or model (the building's mm).");
        if (a.ContainsKey("category"))
            def["category"] = ((string?)a["category"])?.Trim() is { Length: > 0 } cat ? cat[..Math.Min(cat.Length, 40)] : "other";
        if (a.ContainsKey("description")) {
            string? dsc = ((string?)a["description"])?.Trim();
            if (dsc is { Length: > 0 }) def["description"] = dsc; else def.Remove("description");
        }
        if (a["attributes"] is JsonArray toe) {
            var attrs = new List<SymbolAttribute>();
            foreach (JsonNode? n in toe) {
                SymbolAttribute at = SymbolAttribute.From(n)
                    ?? throw new CommandException("An attribute is {key, label?, default?}: its key letters, digits and _ only.");
                // Keys are unique without case, the same rule Read uses when merging fresh
                // attributes.
                if (attrs.Any(f => f.Key.Equals(at.Key, StringComparison.OrdinalIgnoreCase)))
                    throw new CommandException("The attribute „" + at.Key + "” is there twice.");
                attrs.Add(at);
            }
            def["attributes"] = new JsonArray(attrs.Select(f => (JsonNode)f.ToJson()).ToArray());
        }
        if (a.ContainsKey("layers")) {
            // An empty array or a non-array removes the layers, the same as sending none.
            if (a["layers"] is JsonArray lay && lay.Count > 0) def["layers"] = lay.DeepClone(); else def.Remove("layers");
        }
        if (a.ContainsKey("layer")) {
            string? l = (string?)a["layer"];
            if (l is { Length: > 0 }) b["layer"] = l; else b.Remove("layer");
        }
        SymbolDef parsed = SymbolDef.From(def) ?? throw new CommandException("That is not a symbol's definition.");
        b["def"] = parsed.ToJson();
        ItemBoards.SetMark(ctx, view, Key, b);
        // The board's title follows its name with the same "Symbol: " prefix Edit gives it.
        if (a.ContainsKey("name")) ctx.Replace(ctx.Model.Get(view.Id)!.With("Symbol: " + (string)b["name"]!));
        return null!;
    }

    public static void Register(IModuleRegistry r) {
        r.Command("drafting.editSymbol", "Edit symbol", Edit);
        r.Command("drafting.finishSymbol", "Finish symbol", Finish);
        r.Command("drafting.cancelSymbol", "Cancel symbol", (ctx, a) => {
            // Cancel drops the board and nothing else: the symbol is left as it was.
            ItemBoards.Drop(ctx, ItemBoards.Board(ctx.Model, a, Key, What).Item1);
            return null!;
        });
        r.Command("drafting.setSymbolBoard", "Symbol fields", Set);
        r.Query("drafting.symbolBoard", (q, a) => {
            (Entity v, JsonObject o) = ItemBoards.Board(q.Model, a, Key, What);
            (SymbolDef def, string name, _) = Read(q.Model, v, o);
            var res = new JsonObject {
                ["name"] = name, ["def"] = def.ToJson(),
                ["target"] = (string?)o["target"], ["layer"] = (string?)o["layer"],
            };
            string? symbolId = (string?)o["symbolId"];
            if (symbolId is not null) res["symbolId"] = symbolId;
            return res;
        });
    }
}
