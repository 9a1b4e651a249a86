using Zensaren.Drafting;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// MEP Legend is ONE ILegendKind the SAME way the schedules are: the registry finds it and
/// builds it through the standard loop. The query READS what the placed views drew, and the
/// names come from the authored catalogue; the one national thing is the phrase book
/// (Words, MepWords.json).
///
/// The inventory is seeded from MepSymbols.Keys — the single list every drawing, schedule
/// and section already reads. There is no second registry and no second key vocabulary.
/// </summary>
public sealed class MepLegend : ILegendKind
{
    public const string KindId = "mep";
    public string Kind => KindId;
    public string Name => "MEP legend";
    public string Title(string lang) => Words.Of("MEP LEGEND", lang);

    public List<DrawingKeys.Entry> Entries(IQueryContext q, IReadOnlyList<Entity> views, string lang)
    {
        IModelView m = q.Model;
        StyleBook? book = DraftingResources.Book(m);

        // The ROWS SHOWN match the VIEWS THAT SHOW THEM: collect every element the placed
        // views drew, and the scale they were drawn at (the last view's, 1:100 if none says).
        HashSet<string> lined = new(StringComparer.Ordinal);
        // The last view with a scale wins; views without one keep the value before them, starting
        // from 1:100.
        double scale = 100;
        foreach (Entity v in views)
        {
            scale = v.NumOrNull("scale") ?? scale;
            // Views that generate no drawing add nothing, so their elements get no row.
            Zensaren.Drawing.Views.ViewDrawing? g = Zensaren.Platform.Views.Generate(q, v).Item1;
            if (g != null)
                foreach (Zensaren.Drawing.Views.DLine ln in g.Lines) lined.Add(ln.Element);
        }

        // Lines seed ONE entry per (service, supply-or-return, colour), Services.All order —
        // supply first → return, same order on every drawing. Glyphs seed one per
        // (MepSymbols.Keys index, colour) — the vocabulary order — however many views show it.
        SortedDictionary<(int, int, string), DrawingKeys.Entry> lineEntries = new();
        SortedDictionary<(int, string), DrawingKeys.Entry> glyphEntries = new();
        List<string> vocabulary = MepSymbols.Keys.ToList();
        foreach (string id in lined)
        {
            Entity? e = m.Get(id);
            if (e == null) continue;
            Entity? sys = m.Get(e.Str("systemId") ?? "");
            // Only a distribution system counts; any other referenced entity is treated as no
            // system.
            Entity? s = sys is { Class: "IfcDistributionSystem" } ? sys : null;
            if (Runs.IsRun(e) && s != null)
            {
                string svc = Systems.Service(s);
                SystemStyle look = Systems.StyleOf(s);
                string row = Words.Of(Services.Label(svc), lang);
                bool pair = Runs.SettingOf(m, e).Pair;
                // Paired runs give two rows, supply at ord 0 and return at ord 1, so the sort key
                // puts supply first.
                foreach ((LineLook line, int ord) in pair ? new[] { (look.Line, 0), (look.Return, 1) } : new[] { (look.Line, 0) })
                {
                    // An unknown service indexes as -1 and sorts ahead of every known service.
                    var key = (Array.IndexOf(Services.All, svc), ord, line.Color);
                    // TryAdd keeps the first entry for a key, so later runs of the same service
                    // and colour are dropped. Pens above 4 draw at 0.5, the rest at 0.35; a solid
                    // or missing pattern gets no dash.
                    lineEntries.TryAdd(key, new(pair ? $"{row} — {Words.Of(ord == 0 ? "Supply line" : "Return line", lang)}" : row,
                        null, null, 1, 0, line.Color, line.Pen is > 4 ? 0.5 : 0.35,
                        line.Pattern is null or "solid" ? null : Standards.DashOf(book, line.Pattern), null));
                }
            }
            else if (Nodes.IsNode(e) && Nodes.RoleOf(e) is { } role)
            {
                // A rise whose top is at or below its own level counts as standing and picks a
                // different symbol key.
                bool standing = role.IsRise && Nodes.RiseTop(m, e) <= Nodes.StoreyZ(m, e) + Nodes.Elevation(e, role);
                string key = MepSymbols.KeyOf(role, standing);
                // With no system, the colour comes from the role's first port service, or heating
                // if it has no ports.
                string color = s != null ? Systems.StyleOf(s).Line.Color
                                         : SystemStyle.For(role.Ports.FirstOrDefault()?.Service ?? "heating").Line.Color;
                // A key missing from the vocabulary indexes as -1 and sorts first.
                var g = (vocabulary.IndexOf(key), color);
                glyphEntries.TryAdd(g, new(Words.Of(MepSymbols.Label(key), lang), null, null, 1, 0, color, 0, null, null,
                    MepGlyphs.Of(m, key, null, scale).Select(x => new LegendGlyph(x.Points, x.Closed, x.Heavy ? 0.5 : 0.25, x.Fill, x.Text, x.Height)).ToList()));
            }
        }
        // All line rows come before all glyph rows.
        return [.. lineEntries.Values, .. glyphEntries.Values];
    }

    /// <summary>
    /// MEP's own phrases, looked up per language: English, an unknown word or an unknown
    /// language paints as the word itself. The table ships in the assembly.
    /// </summary>
    public static class Words
    {
        /// <summary>
        /// A null language, English, an unknown word or a missing language returns the word
        /// unchanged.
        /// </summary>
        public static string Of(string word, string lang)
            => lang is not null and not "en" && Table.TryGetValue(word, out Dictionary<string, string>? tr)
               && tr.TryGetValue(lang, out string? phrase) ? phrase : word;
        /// <summary>
        /// Unlike Of, this reports a translation only when the table holds one, so English is true
        /// only if the table lists it.
        /// </summary>
        public static bool Has(string word, string lang) => Table.TryGetValue(word, out Dictionary<string, string>? tr) && tr.ContainsKey(lang);

        static readonly Dictionary<string, Dictionary<string, string>> Table = Load();

        static Dictionary<string, Dictionary<string, string>> Load()
        {
            using Stream? stream = typeof(MepLegend).Assembly.GetManifestResourceStream("Zensaren.Mep.MepWords.json");
            Dictionary<string, Dictionary<string, string>> words = new(StringComparer.Ordinal);
            // A missing resource or a missing "words" object gives an empty table, so every phrase
            // paints as itself.
            if (stream is null || System.Text.Json.Nodes.JsonNode.Parse(stream)?["words"] is not System.Text.Json.Nodes.JsonObject body) return words;
            foreach ((string key, System.Text.Json.Nodes.JsonNode? node) in body)
                if (node is System.Text.Json.Nodes.JsonObject tr)
                    words[key] = tr.Where(x => x.Value is System.Text.Json.Nodes.JsonValue)
                                   .ToDictionary(x => x.Key, x => (string)x.Value!);
            return words;
        }
    }
}
