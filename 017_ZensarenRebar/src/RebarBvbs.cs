using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>The bending schedule as fabrication machines read it: every bar as one BVBS
/// record. A record is plain ASCII, and each field starts with its letter and ends with
/// <c>@</c>. The same rows also come out as a table.</summary>
public static class RebarBvbs
{
    /// <summary>
    /// Rounds half to even, so 2.5 mm is written as 2 and 3.5 mm as 4; whole millimetres only,
    /// invariant culture so no locale comma enters a record.
    /// </summary>
    private static string I(double v) => Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
    private static string D(double v, string f = "0.###") => v.ToString(f, CultureInfo.InvariantCulture);

    /// <summary>The one character the format reserves for itself, struck out of free text.</summary>
    private static string Clean(string? s) => (s ?? "").Replace("@", " ").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>The checksum the format demands: the sum of each character's code, modulo 32,
    /// taken from 96.</summary>
    public static int Checksum(string upToC) => 0x60 - upToC.Sum(c => (int)c) % 32;

    /// <summary>The drawn bar as records' fabrication text: segments of fabrication length
    /// (mm) and the signed bend angle at the end of each segment (2D, degrees).</summary>
    public static List<(double Len, double Angle)> Legs(RebarSpec s)
    {
        // A straight bar is a single leg of its drawn length with no bend.
        if (s.Shape == "dot") return [(s["length"] * 1000, 0)];
        var n = RebarShapes.Nominal(s);
        var (hs, he) = RebarShapes.HooksOf(s);
        var legs = new List<(double, double)>();
        // A hook of (nearly) 180° is a leg of its own: its length plus half a diameter,
        // one bend at its root.
        double end = s.Diameter / 2;
        // Only hooks of 175° or more become legs; shallower hooks add nothing here.
        if (hs != null && hs.Angle >= 175)
        {
            var h = hs;
            legs.Add(((h.Length + end) * 1000, 180.0));
        }
        for (int i = 0; i + 1 < n.Count; i++)
        {
            var dir = n[i + 1] - n[i];
            double len = dir.Length;                // fabrication length: the drawn side
            if (len < 1e-9) continue;                // a repeated point
            // Each leg gains half a diameter at every end that meets a bend, so a middle leg gains
            // a full diameter and a lone straight leg nothing. Example: 12 mm bar, inner leg 0.300
            // m gives 312 mm.
            int trim = (i > 0 || (hs != null && hs.Angle >= 175) ? 1 : 0)
                     + (i + 2 < n.Count || (he != null && he.Angle >= 175) ? 1 : 0);
            double angle = 0;
            // Signed angle between this leg and the next from cross and dot products, so a left
            // turn is positive and a right turn negative, in the plane of the drawing.
            if (i + 2 < n.Count) { var d2 = n[i + 2] - n[i + 1]; angle = Math.Atan2(dir.X * d2.Y - dir.Y * d2.X, Vec2.Dot(dir, d2)) * 180 / Math.PI; }
            else if (he != null && he.Angle >= 175) angle = 180;
            legs.Add(((len + trim * end) * 1000, Math.Round(angle, 2)));
        }
        // The end hook closes the bar, so its own angle is zero.
        if (he != null && he.Angle >= 175) { var h = he; legs.Add(((h.Length + end) * 1000, 0)); }
        return legs;
    }

    /// <summary>One BVBS record for a bar type. <c>j</c>/<c>r</c>/<c>i</c> are the locator
    /// fields (project, plan, index), <c>p</c> the mark, <c>l</c> the length (mm),
    /// <c>n</c> pieces, <c>e</c> mass per piece, <c>d</c> the diameter (mm), <c>g</c> the
    /// steel grade, <c>s</c> the bending mandrel (mm), then <c>v</c>; under <c>G</c> every
    /// fabrication leg with its mm and the angle (<c>w</c>, 2D degrees) at its end.</summary>
    public static string Record(string project, string plan, string index, int mark,
        RebarSpec s, int count, string steel) =>
        Record(project, plan, index, mark.ToString(CultureInfo.InvariantCulture), s, count, steel);

    /// <summary>The same, under a schedule-style label ("204a") instead of a plain mark.</summary>
    public static string Record(string project, string plan, string index, string mark,
        RebarSpec s, int count, string steel)
    {
        // Length and mass come from the shape rules, not from the summed legs, so l may differ
        // from the sum of the G legs.
        double len = RebarShapes.Length(s);
        double mass = len * RebarShapes.MassPerMetre(s.Diameter);
        var b = new StringBuilder("BF2D@H");                     // record 'BF2D', header block 'H'
        b.Append('j').Append(Clean(project)).Append('@');        // project / job number
        b.Append('r').Append(Clean(plan)).Append('@');           // plan number
        b.Append('i').Append(Clean(index)).Append('@');          // index
        b.Append('p').Append(Clean(mark)).Append('@');           // bar mark
        b.Append('l').Append(I(len * 1000)).Append('@');         // straightened / drawn length, mm
        b.Append('n').Append(count.ToString(CultureInfo.InvariantCulture)).Append('@');
        b.Append('e').Append(D(mass)).Append('@');               // kg per piece
        b.Append('d').Append(I(s.Diameter * 1000)).Append('@');  // nominal diameter, mm
        b.Append('g').Append(Clean(steel)).Append('@');          // steel grade
        b.Append('s').Append(I(RebarShapes.MandrelOf(s) * 1000)).Append('@');  // bending mandrel, mm
        b.Append("v@");
        b.Append('G');                                           // the shape: every leg in order, with its angle
        // Angles keep two decimals; lengths are whole mm.
        foreach (var (lenMm, rad) in Legs(s)) b.Append('l').Append(I(lenMm)).Append("@w").Append(D(rad, "0.##")).Append('@');
        b.Append('C');
        // The checksum has to be taken after 'C' and before the digits are appended; anything
        // added to the record afterwards would not match it.
        int chk = Checksum(b.ToString());                        // checksum over everything up to and including 'C'
        b.Append(chk.ToString(CultureInfo.InvariantCulture)).Append('@');
        return b.ToString();
    }

    /// <summary>Every schedule row's bars, in schedule order, attributed to the element
    /// that carries the mark. Suffixed rows keep their suffix: "204a" is its own row of
    /// the schedule, hence its own record, hence its own <c>p</c> field.</summary>
    private static List<(string, RebarSpec, int, Entity)> Marks(IModelView m,
        Func<string, ElementGeometry?> geometry)
    {
        var settings = RebarSettings.Of(m);
        var sets = new List<(string Mark, int Key, RebarSpec Spec, int N, Entity E)>();
        // Bars with no view that can be found are left out of the schedule as well as those
        // excluded explicitly.
        bool Scheduled(Entity e) => !e.Bool("excludeSchedule") && Views.Find(m, e.Str("viewId") ?? "") != null;
        foreach (var e in m.OfClass("ZensarenRebar").Where(Scheduled))
            sets.Add((RebarMarks.TextOf(settings, e), Rebars.Mark(e), Rebars.SpecOf(e), Rebars.Pieces(e), e));
        // A run counts its bars once per position.
        foreach (var e in m.OfClass("ZensarenRebarRun").Where(Scheduled))
        {
            var spec = Rebars.SpecOf(e);
            // Positions times bars per position gives the piece count; an empty run counts zero.
            var positions = Rebars.RunOf(e, spec, null).Item2;
            sets.Add((RebarMarks.TextOf(settings, e), Rebars.Mark(e), spec, positions.Count * Rebars.Count(e), e));
        }
        // A set with several piece shapes gives each its own suffixed row: 204a, 204b, …
        // A set is laid in its host, not drawn in a view, so only its own flag leaves it out.
        foreach (var e in m.OfClass("ZensarenRebarSet").Where(x => !x.Bool("excludeSchedule")))
        {
            var pieces = RebarSets.PieceSpecs(m, settings, e, geometry);
            string mark = RebarMarks.TextOf(settings, e);
            // Suffixes stop at 'z': a 27th piece and beyond all reuse 'z' and so merge into one
            // row.
            for (int j = 0; j < pieces.Count; j++) sets.Add((pieces.Count <= 1 ? mark : mark + (char)('a' + Math.Min(j, 25)), Rebars.Mark(e), pieces[j].Item1, pieces[j].Item2, e));
        }
        // Rows with the same label are merged, their counts summed, and the first entry's shape
        // stands for all. Order: by the label's non-digit characters, then by numeric mark, then
        // by the full label, so "204" comes before "204a".
        return sets.GroupBy(x => x.Mark).OrderBy(g => new string(g.Key.Where(c => !char.IsDigit(c)).ToArray()), StringComparer.Ordinal)
                   .ThenBy(g => g.First().Key).ThenBy(g => g.Key, StringComparer.Ordinal)
                   .Select(g => (g.Key, g.First().Spec, g.Sum(x => x.N), g.First().E)).ToList();
    }

    private static string CodeOf(RebarSpec s, Entity e)
    {
        // Without a shape definition the internal shape name is shown; with one, its standard and
        // code are required to be present.
        if (e.Attrs["shapeDef"] is not JsonObject def) return s.Shape;
        return ((string)def["standard"]! + " " + (string)def["code"]!).Trim();
    }

    public static void Register(IModuleRegistry r)
    {
        // The bending schedule as a table: the same rows the export writes.
        r.Query("bendingSchedule", (q, a) =>
        {
            var marks = Marks(q.Model, q.Geometry);
            var notation = RebarSettings.Of(q.Model).Notation;
            string fu(string key) => notation.Format(key, _ => null);
            // At most eight dimension columns A to H; dimensions beyond the eighth are not shown.
            int cmax = marks.Count == 0 ? 0 : marks.Max(x => RebarShapeData.Dims(x.Item2).Count), cols = Math.Min(cmax, 8);
            var heads = new[] { fu("heading.mark"), fu("heading.diameter"), fu("heading.shape") }
                .Concat(Enumerable.Range(0, cols).Select(i => ((char)('A' + i)).ToString())
                    .Select(x => x + " (mm)"))
                .Concat([fu("heading.count"), fu("heading.length"), fu("heading.total"), fu("heading.mass")]);
            var rows = new JsonArray();
            foreach (var (mark, s, n, e) in marks)
            {
                var dims = RebarShapeData.Dims(s);
                double L = RebarShapes.Length(s);
                // Row total length is length times count; mass is rounded to 0.01 kg.
                JsonNode[] cells =
                    [mark, Math.Round(s.Diameter * 1000), CodeOf(s, e), .. Enumerable.Range(0, cols)
                        .Select(i => i < dims.Count ? (JsonNode)dims[i].Item2 : null), n, Math.Round(L, 3),
                        Math.Round(L * n, 3), Math.Round(L * n * RebarShapes.MassPerMetre(s.Diameter), 2)];
                rows.Add(new JsonArray(cells));
            }
            return new JsonObject { ["columns"] = new JsonArray(heads.Select(c => (JsonNode)c).ToArray()), ["rows"] = rows };
        });
        r.Query("exportBvbs", (q, a) =>
        {
            var m = q.Model;
            string project = Spatial.Project(m)?.Name ?? "";
            var sb = new StringBuilder();
            int records = 0;
            foreach (var (mark, s, n, e) in Marks(m, q.Geometry))
            {
                // The plan falls back from view name to the host's storey name to empty; a "plan"
                // argument given by the caller overrides both.
                string plan = Views.Find(m, e.Str("viewId") ?? "")?.Name
                    ?? (e.Str("host") is { } h ? Spatial.StoreyOf(m, h)?.Name : null) ?? "";
                sb.Append(Record(project, (string)a["plan"]! ?? plan, (string)a["index"]! ?? "",
                    mark, s, n, e.Str("steel") ?? "SD40")).Append("\r\n");
                records++;
            }
            // Bars laid by types have no drawn shape: they are counted, not written.
            int left = TypeStirrups.Entries(m).Count() + ColumnBars.Entries(m).Count();
            // The count of type-laid bars only picks the error message and the leftOut figure;
            // they never reach the file.
            if (records == 0) throw new CommandException(left > 0
                ? "Only bars laid by types: they have no drawn shape to write." : "There are no bars to write.");
            return new JsonObject { ["text"] = sb.ToString(),
                ["file"] = $"{(Clean(project) is { Length: > 0 } p ? p : "bars")}.abs",
                ["records"] = records, ["leftOut"] = left };
        });
    }
}
