using System.Collections.Generic;
using System.Linq;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting
{
    /// Finds the wall opening a picked segment spans and writes its height and sill as annotation rows.
    public static class OpeningHeights
    {
        /// How far each end of the pick may lie from the opening's extent along the run.
        public const double Reach = 0.03;
        /// How far the pick may lie outside the opening's extent across the run.
        public const double Across = 0.05;
        public const double Pitch = 1.4;

        /// Below this a span is degenerate and a sill counts as none.
        const double NoSill = 0.001;

        /// Every opening that the view's wall-opening services report for its model; none when the
        /// view has no services.
        public static List<WallOpening> Of(ViewContext c)
        {
            // A view with no services gives an empty list, never null.
            return c.Services?.All<IWallOpenings>().SelectMany(s => s.Openings(c.Model)).ToList()
                ?? new List<WallOpening>();
        }

        /// The opening the picked segment lies along: both ends of the pick have to meet the ends of
        /// the opening's extent along the run, and the pick has to lie within its extent across the
        /// run. Of several such openings the one with the smallest miss at the ends wins.
        public static WallOpening Spanned(ViewContext c, IReadOnlyList<WallOpening> openings, Vec2 a, Vec2 b, Vec2 u)
        {
            var t = u.Perp;
            var s0 = Vec2.Dot(a, u);
            var s1 = Vec2.Dot(b, u);
            var lo = System.Math.Min(s0, s1);
            var hi = System.Math.Max(s0, s1);
            // A pick shorter than NoSill along u matches nothing.
            if (hi - lo < NoSill) return null;
            var n = Vec2.Dot(a, t);
            var m = Vec2.Dot(b, t);

            // In plan only openings of the view's storey count.
            string storey = c.Kind == "plan" ? c.View.Str("storeyId") : null;

            WallOpening best = null;
            double score = 0;
            foreach (var o in openings)
            {
                // An opening with no storey, or a view with no storey, is never filtered out.
                if (storey != null && o.StoreyId != null && o.StoreyId != storey) continue;

                var d = c.Map(o.Right) - c.Map(o.Left);
                if (d.Length < NoSill) continue;
                // The opening has to run along the pick.
                if (System.Math.Abs(Vec2.Cross(d.Normalized(), u)) > 0.1) continue;

                // The extent of every corner, along the run and across it.
                double lo2 = double.MaxValue, hi2 = double.MinValue;
                double lo3 = double.MaxValue, hi3 = double.MinValue;
                foreach (var k in o.Corners)
                {
                    var p = c.Map(k);
                    var s = Vec2.Dot(p, u);
                    var n2 = Vec2.Dot(p, t);
                    lo2 = System.Math.Min(lo2, s); hi2 = System.Math.Max(hi2, s);
                    lo3 = System.Math.Min(lo3, n2); hi3 = System.Math.Max(hi3, n2);
                }
                // err is the tie-breaker, and it is only kept for openings that pass the checks
                // below.
                var err = System.Math.Abs(lo - lo2) + System.Math.Abs(hi - hi2);

                // Each end is checked on its own. For a pick spanning 0 to 1.00 and an opening
                // spanning 0.02 to 1.01, the misses are 0.02 and 0.01, so it passes with err 0.03.
                if (System.Math.Abs(lo - lo2) > Reach || System.Math.Abs(hi - hi2) > Reach) continue;
                if (n < lo3 - Across || n > hi3 + Across) continue;
                if (m < lo3 - Across || m > hi3 + Across) continue;

                // The smaller miss wins.
                if (best == null || err < score) { best = o; score = err; }
            }
            return best;
        }

        /// The rows the scheme names for a hole's opening height and sill, filled in: the format is a
        /// pattern - '|' separates rows, "[...]" is a clause that is dropped when the sill is absent,
        /// and "{h}" and "{p}" are the height and the sill.
        public static List<string> Rows(string format, WallOpening o, string unit, int precision,
            bool suppressZeros = false, string text = null)
        {
            var skel = Standards.OpeningFormat(format, text);
            // A format the standards do not know yields no rows rather than an error.
            if (skel == null) return new List<string>();
            var h = Standards.FormatDimension(o.Height, unit, precision, suppressZeros);
            // A sill at or below NoSill, including a negative one, counts as absent, so its
            // clauses and rows disappear.
            var sill = o.Sill > NoSill ? Standards.FormatDimension(o.Sill, unit, precision, suppressZeros) : null;
            return Fill(skel, h, sill);
        }

        /// Fills the pattern row by row: without a sill, a clause naming "{p}" is dropped, and a row
        /// naming "{p}" outside a clause is dropped whole. Rows left empty are skipped.
        public static List<string> Fill(string pattern, string h, string sill)
        {
            string Values(string p) => p.Replace("{h}", h).Replace("{p}", sill ?? "");

            var rows = new List<string>();
            // For example, "H {h}[ / S {p}]|Sill {p}" with height "2.10" and no sill gives the
            // single row "H 2.10".
            foreach (var row in pattern.Split('|'))
            {
                var sb = new System.Text.StringBuilder();
                var alive = true;
                var i = 0;
                while (i < row.Length)
                {
                    var open = row.IndexOf('[', i);
                    // A '[' with no later ']' is not a clause: the rest of the row, including the
                    // '[', is kept as fixed text.
                    var close = open < 0 ? -1 : row.IndexOf(']', open + 1);
                    var fixedText = close < 0 ? row.Substring(i) : row.Substring(i, open - i);
                    // Without a sill, fixed text naming "{p}" drops the whole row, though the loop
                    // keeps building it.
                    if (sill == null && fixedText.Contains("{p}")) alive = false;
                    sb.Append(Values(fixedText));
                    if (close < 0) break;
                    var clause = row.Substring(open + 1, close - open - 1);
                    // The brackets never reach the output. A clause is kept whenever there is a
                    // sill or it does not name "{p}".
                    if (sill != null || !clause.Contains("{p}")) sb.Append(Values(clause));
                    i = close + 1;
                }
                if (alive)
                {
                    // Trimming removes the spacing left by dropped clauses. Rows that end up empty
                    // are not emitted.
                    var s = sb.ToString().Trim();
                    if (s.Length > 0) rows.Add(s);
                }
            }
            return rows;
        }
    }
}
