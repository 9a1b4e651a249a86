using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// Part marking. The project's `marks` attribute holds a register (mark →
/// signature + element ids). Numbering is a command: it letters parts by their
/// shape, and a part that has moved or been renamed keeps its letter, because
/// what we compare is the signature, not the id. Numbers never reappear — retiring a
/// mark retires the number with it, and one printed on a drawing is frozen.
public static class Marks
{
    // ── Register ────────────────────────────────────────────────────────

    public const string Key = "marks";

    /// One register per project; empty if none has been written yet.
    public static List<MarkEntry> Register(IModelView m)
    {
        var attr = Spatial.Project(m)?.Attrs[Key]?["entries"] as JsonArray;
        // Entries that fail to parse are skipped rather than failing the whole register.
        return attr?.Select(MarkEntry.From).OfType<MarkEntry>().ToList() ?? [];
    }

    private static void Write(ICommandContext ctx, List<MarkEntry> entries)
    {
        var p = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = p.CloneAttrs();
        attrs[Key] = new JsonObject
        {
            ["entries"] = new JsonArray([.. entries.Select(x => (JsonNode)x.ToJson())])
        };
        // Replacing the project is what invalidates the per-project lookup cache.
        ctx.Replace(p.With(null, attrs));
    }

    /// Cached per project: a scene looks up marks for thousands of
    /// elements a frame, and the register is stable until it is rewritten,
    /// which replaces the project too.
    private static readonly ConditionalWeakTable<Entity, Dictionary<string, MarkEntry>> byProject = new();

    public static MarkEntry? EntryOf(IModelView m, string id)
    {
        var p = Spatial.Project(m);
        if (p == null || p.Attrs[Key] == null) return null;
        // The cache is keyed on the project entity itself. Write replaces the project, so a
        // rewritten register can never be served from a stale dictionary.
        return byProject.GetValue(p, p =>
        {
            var d = new Dictionary<string, MarkEntry>();
            foreach (var e in Register(m))
                foreach (var i in e.Ids) d.TryAdd(i, e);
            return d;
        }).GetValueOrDefault(id);
    }

    public static string? MarkOf(IModelView m, Entity e) => EntryOf(m, e.Id)?.Mark;
    public static string? MarkOf(IQueryContext q, Entity e) => MarkOf(q.Model, e);

    /// How many parts still in the model share this part's mark, for the note
    /// on a drawing; at least one.
    public static int CountOf(IModelView m, Entity e)
    {
        var entry = EntryOf(m, e.Id);
        var n = entry?.Ids.Count(id => m.Get(id) != null);
        // Parts missing from the model are not counted. An unregistered part, or one whose parts
        // are all gone, still reports one.
        return n.HasValue && n > 0 ? n.Value : 1;
    }
    public static int CountOf(IQueryContext q, Entity e) => CountOf(q.Model, e);

    /// The first prefix any mark kind gives the part, or the default.
    public static string PrefixOf(IModelView m, IServices s, Entity e) =>
        s.All<IMarkKinds>().Select(k => k.PrefixOf(m, e)).FirstOrDefault(x => x != null) ?? DefaultPrefix;

    public const string DefaultPrefix = "E";
    public const double Quantum = 0.0005;

    private static double Snap(double x)
    {
        var r = Math.Round(x / Quantum);
        return r == 0 ? 0 : r;
    }

    /// The shape, for identity: the part's vertices in its own frame, rounded
    /// to the quantum, with its materials, export class and finish.
    ///
    /// The name is on purpose not in the signature: it is what the drawing
    /// says, and changing it is editing, not re-signing.
    public static string? Signature(IQueryContext q, Entity e)
    {
        var g = q.Geometry(e.Id);
        if (g == null) return null;
        var world = g.Parts.SelectMany(p => p.Solid.Vertices).ToList();
        var f = ElementFrames.Base(q.Model, q.Services, e, world);
        if (f == null) return null;
        var c = f.Centre;
        var local = world.Select(p => f.Local(p) - c).ToList();
        // The lowest of the four half-turns, because a part placed the other
        // way round is still the same part.
        var cloud = new[]
        {
            (Func<Vec3, Vec3>)(p => p),
            p => new Vec3(-p.X, -p.Y, p.Z),
            p => new Vec3(p.X, -p.Y, -p.Z),
            p => new Vec3(-p.X, p.Y, -p.Z),
        }.Select(turn => string.Join(";",
            local.Select(p =>
            {
                var v = turn(p);
                // Coordinates become integer multiples of the quantum, so float noise below half a
                // quantum does not change the signature. For example, 0.00124 / 0.0005 = 2.48,
                // which rounds to 2.
                return $"{Snap(v.X)},{Snap(v.Y)},{Snap(v.Z)}";
            }).Distinct().Order(StringComparer.Ordinal))).Min(StringComparer.Ordinal);
        var faces = string.Join(",",
            g.Parts.Select(p => p.Material == null ? "" : q.Model.Get(p.Material)?.Name ?? p.Material)
             .Distinct().Order(StringComparer.Ordinal));
        // Not derived: what the drawing shows, and named by the designer.
        var basis = $"{e.Str("exportAs") ?? e.Class}|{faces}|{e.Str("finish") ?? ""}|";
        // The basis ends in a bar so the point cloud cannot run into the finish text. Twenty hex
        // digits keep 80 bits of the SHA-256, so the signature stays short in the register while
        // two different shapes will practically never collide.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis + cloud)))[..20].ToLowerInvariant();
    }

    private static List<Entity> Candidates(IModelView m, IServices s)
    {
        // A part with a shop drawing is numbered even when no mark kind claims it or it lies on no
        // storey.
        var drawn = m.OfClass("ZensarenShopDrawing").Select(d => d.Str("element")).OfType<string>().ToHashSet();
        var kinds = s.All<IMarkKinds>();
        return m.Entities.Where(e => drawn.Contains(e.Id)
            || (Spatial.StoreyOf(m, e.Id) != null && kinds.Any(k => k.PrefixOf(m, e) != null))).ToList();
    }

    /// A mark whose part is drawn on an issued sheet is printed, and a printed
    /// mark is not revised by renumbering. Its number stays, whatever the rule
    /// would say now. That is what “never reused” binds.
    private static bool Frozen(IModelView m, MarkEntry entry) =>
        m.OfClass("ZensarenShopDrawing").Any(d =>
            d.Str("element") is { } el && entry.Ids.Contains(el)
            && d.Str("sheet") is { } sheet && Zensaren.Platform.Cde.CdeIssues.LastOf(m, sheet) != null);

    private static (string prefix, int number) Split(string mark)
    {
        var i = mark.Length;
        while (i > 0 && char.IsDigit(mark[i - 1])) i--;
        // A trailing run of digits is the number and the rest is the prefix, so "B12" gives ("B",
        // 12). A mark with no digits, or digits too long for an int, gets number 0.
        return (mark[..i], i < mark.Length && int.TryParse(mark.AsSpan(i), out var n) ? n : 0);
    }

    /// Letters parts by their shape. A part whose shape is already on the
    /// register keeps its letter, wherever it has moved or been renamed to.
    /// Pass `only` to number just those, which is how a drawing fills a part
    /// placed after the marks were last run: its number is given, never
    /// changing another's. Returns the register for reporting.
    public static List<MarkEntry> Number(ICommandContext ctx, IEnumerable<Entity>? only = null)
    {
        var m = ctx.Model; var q = ctx.Query;
        var reg = Register(m);
        var parts = (only ?? Candidates(m, ctx.Services))
            .DistinctBy(e => e.Id)
            .Select(e => (e, sig: Signature(q, e), prefix: PrefixOf(m, ctx.Services, e)))
            .Where(x => x.sig != null).Select(x => (x.e, sig: x.sig!, x.prefix)).ToList();
        // With nothing to number, the register is returned without being written.
        if (parts.Count == 0) return reg;
        if (reg.Count == 0)
        {
            // A kind that assigns letters beforehand seeds an empty register
            // with them.
            foreach (var kind in ctx.Services.All<IMarkKinds>())
            {
                var seeds = kind.Seeds(q);
                if (seeds == null || seeds.Count == 0) continue;
                // Seeded groups are added in ordinal order of their seed mark, which makes the
                // register order repeatable.
                foreach (var g in parts.Where(p => seeds.ContainsKey(p.e.Id)).GroupBy(p => p.sig)
                    .OrderBy(g => seeds[g.First().e.Id], StringComparer.Ordinal))
                {
                    var mark = seeds[g.First().e.Id];
                    // A seed is skipped if its shape or its mark is already taken, so seeding
                    // never produces two rows with one signature or one mark.
                    if (reg.Any(x => x.Sig == g.Key || x.Mark == mark)) continue;
                    var (p, n) = Split(mark);
                    reg.Add(new(mark, p, n, g.Key, [.. g.Select(x => x.e.Id)]));
                }
            }
        }
        var bySig = parts.GroupBy(p => p.sig)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Shapes in prefix order, largest first within a prefix, so new numbers
        // go to the biggest parts first.
        foreach (var group in bySig.OrderBy(kv => kv.Value[0].prefix, StringComparer.Ordinal)
                     .ThenByDescending(kv => ElementFrames.Of(q, kv.Value[0].e) is { } f
                         ? f.Length * 1_000_000 + f.Width * 1000 + f.Height : 0)
                     .ThenBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var sig = group.Key;
            var g = group.Value; // one shape, one register entry
            var ids = g.Select(x => x.e.Id).ToList();
            var idSet = ids.ToHashSet();
            // No register row has this signature yet. If exactly one row holds
            // some of these parts, all its surviving parts are among them, no
            // other shape here claims its signature and it is not frozen, the
            // shape has changed: that row is re-signed and keeps its letter.
            var mine = reg.FindIndex(x => x.Sig == sig);
            if (mine < 0)
            {
                var orphans = reg
                    .Select((x, i) => (x, i))
                    .Where(t => t.x.Ids.Any(idSet.Contains))
                    .ToList();
                // Re-signing is allowed only when the match is unambiguous. If any condition
                // fails, the shape gets a fresh mark and the old row keeps its signature and
                // number.
                if (orphans.Count == 1
                    && orphans[0].x.Ids.Where(id => m.Get(id) != null).All(idSet.Contains)
                    && !bySig.ContainsKey(orphans[0].x.Sig)
                    && !Frozen(m, orphans[0].x))
                {
                    mine = orphans[0].i;
                    reg[mine] = reg[mine] with { Sig = sig };
                }
                else
                {
                    var prefix = g[0].prefix;
                    // The maximum is taken over every row with this prefix, including rows whose
                    // parts are all gone, so a retired number is never handed out again. With B1
                    // and B3 on the register, the new mark is B4.
                    var n = reg.Where(x => x.Prefix == prefix).Select(x => x.Number).DefaultIfEmpty(0).Max() + 1;
                    reg.Add(new($"{prefix}{n}", prefix, n, sig, [])); mine = reg.Count - 1;
                }
            }
            // Each id may sit in only one row, so this shape's parts are taken out of any other
            // row before they are put into the current one.
            for (var i = 0; i < reg.Count; i++)
                if (i != mine && reg[i].Ids.Any(idSet.Contains)) reg[i] = reg[i] with { Ids = [.. reg[i].Ids.Where(id => !idSet.Contains(id))] };
            // A partial pass keeps the ones it did not visit.
            var rest = only != null ? reg[mine].Ids.Where(id => !idSet.Contains(id) && m.Get(id) != null).ToList() : new List<string>();
            reg[mine] = reg[mine] with { Ids = [.. rest, .. ids] };
        }
        // A part no longer in the model is left out; a mark isn't, and the register keeps it.
        for (var i = 0; i < reg.Count; i++)
            reg[i] = reg[i] with { Ids = [.. reg[i].Ids.Where(id => m.Get(id) != null)] };
        Write(ctx, reg);
        return reg;
    }

    /// Renumbers a prefix (or every prefix) in its own counter, longest parts
    /// first: each mark takes the smallest number not held by a frozen one —
    /// a printed mark keeps its own, so the count flows around it. Marks with
    /// no parts left are dropped.
    public static List<MarkEntry> Renumber(ICommandContext ctx, string? prefix)
    {
        var m = ctx.Model;
        var reg = Register(m);
        var next = new List<MarkEntry>();
        foreach (var kind in reg.GroupBy(x => x.Prefix))
        {
            if (prefix != null && kind.Key != prefix) { next.AddRange(kind); continue; }
            // Marks with no parts left are dropped here. Frozen marks go into the new register
            // unchanged.
            var marks = kind.Where(x => x.Ids.Count > 0).ToList();
            var frozen = marks.Where(x => Frozen(m, x)).ToList();
            var end = frozen.Select(x => x.Number).ToHashSet();
            // Each prefix counts from 1 on its own.
            var n = 0;
            next.AddRange(frozen);
            foreach (var mark in marks.Except(frozen)
                .OrderByDescending(x =>
                {
                    // A mark whose first part cannot be found sorts as length 0, which puts it
                    // last.
                    var e = m.Get(x.Ids[0]);
                    return e != null && ElementFrames.Of(ctx.Query, e) is { } f ? f.Length : 0;
                })
                .ThenBy(x => x.Number))
            {
                // The counter skips numbers held by frozen marks. With frozen 1 and 3, the other
                // marks get 2, 4, 5 and so on.
                do n++; while (end.Contains(n));
                next.Add(mark with { Mark = $"{kind.Key}{n}", Number = n });
            }
        }
        Write(ctx, next);
        return next;
    }

    // ── Reporting and commands ──────────────────────────────────────────

    public static JsonObject ToJson(IModelView m, List<MarkEntry> reg) => new()
    {
        ["entries"] = new JsonArray([.. reg.Select(x =>
        {
            var j = x.ToJson();
            j["count"] = x.Ids.Count(id => m.Get(id) != null);
            j["frozen"] = Frozen(m, x);
            return (JsonNode)j;
        })])
    };

    public static void Register(IModuleRegistry r)
    {
        r.Command("marks.number", "Number parts", (ctx, a) =>
        {
            var ids = Args.Ids(a).ToList();
            // An unknown id aborts the command before anything is numbered or written.
            var only = ids.Count > 0 ? ids.Select(id => ctx.Model.Get(id) ?? throw new CommandException("There is no such element.")).ToList() : null;
            return ToJson(ctx.Model, Number(ctx, only));
        });
        r.Command("marks.renumber", "Renumber marks", (ctx, a) =>
            ToJson(ctx.Model, Renumber(ctx, (string?)a!["prefix"] is { Length: > 0 } p ? p : null)));

        // Which way round a part's letter reads is a drawing decision. Letter
        // and count are the shape's, and go where the shape goes.
        r.Command("marks.setFrame", "Turn part", (ctx, a) =>
        {
            var e = ctx.Model.Get((string?)a!["id"] ?? "") ?? throw new CommandException("Which part?");
            var reg = Register(ctx.Model);
            // A part not yet on the register is numbered first.
            if (!reg.Any(x => x.Ids.Contains(e.Id))) reg = Number(ctx, new[] { e });
            var i = reg.FindIndex(x => x.Ids.Contains(e.Id));
            if (i < 0) throw new CommandException("„" + e.Name + "” has nothing to draw.");
            // The turn is normalised into 0 to 3 even when negative: −1 gives 3 and 5 gives 1.
            // When no turn or flip is given, the stored value is kept.
            var turn = Json.Number(a["turn"]) is { } t ? ((int)Math.Round(t) % 4 + 4) % 4 : reg[i].Turn;
            var flip = a["flip"] is JsonValue v && v.TryGetValue<bool>(out var fl) ? fl : reg[i].Flip;
            reg[i] = reg[i] with { Turn = turn, Flip = flip };
            Write(ctx, reg);
            return null;
        });

        r.Query("marks.list", (q, _) => ToJson(q.Model, Register(q.Model)));
    }
}
