/*
 * Serialises an SdnfFile into packet text built up in one StringBuilder. The title packet always
 * comes first; member, curved-member, plate, hole and grid packets follow, each written only when
 * it has entries, and the comment lines come last. Every value goes through Field, and the local
 * Line helper joins one record's fields with single spaces and ends it with '\n'.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zensaren.Geometry;

namespace Zensaren.Steel.Sdnf;

/// <summary>
/// Writes an SdnfFile as SDNF 3.0 text in metres, in the layout SdnfReader reads: the title,
/// members (10), curved members (60), plates (20), holes (22) and grid sets (50), and the
/// comments as „#” lines at the end.
/// </summary>
public static class SdnfWriter
{
    /// <summary>
    /// Invariant culture keeps the decimal point as '.' whatever the machine's locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Write(SdnfFile file, IEnumerable<string> comments)
    {
        var w = new StringBuilder();
        void Line(params object[] fields) => w.Append(string.Join(" ", fields.Select(Field))).Append('\n');
        void Packet(string no) => w.Append("Packet ").Append(no).Append('\n');
        void Vertices(IReadOnlyList<(Vec3 Point, double Bulge)> vs)
        {
            foreach (var (p, b) in vs) Line(p.X, p.Y, p.Z, b);
        }

        var t = file.Title;
        Packet("00");
        Line(t.Version); Line(t.Firm); Line(t.Client); Line(t.Structure); Line(t.Project);
        Line(t.Date, t.Time); Line(t.Revision, t.IssueCode); Line(t.DesignCode);

        // The members are split by whether Arc is set. Straight ones go to packet 10 and arced
        // ones to packet 60, each in their original order.
        foreach (var (no, members) in new[] { ("10", file.Members.Where(x => x.Arc == null).ToList()),
                     ("60", file.Members.Where(x => x.Arc != null).ToList()) })
        {
            // An empty group writes no packet header at all, not even a zero count.
            if (members.Count == 0) continue;
            Packet(no);
            Line("meters", members.Count);
            foreach (var mb in members)
            {
                Line(mb.Id, mb.Cardinal, mb.Status, mb.Class, mb.Type, mb.PieceMark, mb.Revision);
                // The mirror flags are written as 1 or 0 because Field would put a bool in quotes.
                Line(mb.Size, mb.Grade, mb.Rotation, mb.MirrorX ? 1 : 0, mb.MirrorY ? 1 : 0);
                if (mb.Arc is { } a)
                    Line(a.Centre.X, a.Centre.Y, a.Centre.Z, a.StartAngle, a.Sweep, a.Normal.X, a.Normal.Y, a.Normal.Z);
                Line(mb.Orientation.X, mb.Orientation.Y, mb.Orientation.Z, mb.Start.X, mb.Start.Y, mb.Start.Z,
                    mb.End.X, mb.End.Y, mb.End.Z, mb.StartCutback, mb.EndCutback);
                Line(mb.OffsetX, mb.OffsetY);
                Line(mb.StartOffset.X, mb.StartOffset.Y, mb.StartOffset.Z, mb.EndOffset.X, mb.EndOffset.Y, mb.EndOffset.Z);
                // Releases are padded or cut to exactly 12 fields. For example, 3 releases give
                // those 3 values and then nine zeros.
                Line([.. Enumerable.Range(0, 12).Select(j => (object)(j < mb.Releases.Count ? mb.Releases[j] : 0))]);
            }
        }

        if (file.Plates.Count > 0)
        {
            Packet("20");
            Line("meters", "meters", file.Plates.Count);
            foreach (var p in file.Plates)
            {
                // Every plate goes out with its contour (version 3): its top and its bottom face.
                var round = p.Periphery == 2;
                Line(p.Id, p.ConnectPoint, p.Status, p.Class, p.Type, p.Revision);
                Line(p.PieceMark, p.Grade, p.Thickness, round ? 1 : p.Top.Count, 0, p.Periphery);
                Vertices(round ? [.. p.Top.Take(1)] : p.Top);
                // If the bottom's vertex count differs from the top's, the top is written again,
                // so both faces match the declared count. For example, a 4-vertex top with a
                // 3-vertex bottom writes the top twice.
                Vertices(round ? [.. p.Bottom.Take(1)] : p.Bottom.Count == p.Top.Count ? p.Bottom : p.Top);
                for (var i = 0; i < 4; i++) Line(0);
            }
        }

        if (file.Holes.Count > 0)
        {
            Packet("22");
            Line("meters", "meters", file.Holes.Count);
            foreach (var h in file.Holes)
            {
                var round = h.Periphery == 2;
                Line(h.Id, h.Parent);
                Line(h.Periphery, h.Thickness, round ? 1 : h.Top.Count);
                Vertices(round ? [.. h.Top.Take(1)] : h.Top);
                Vertices(round ? [.. h.Bottom.Take(1)] : h.Bottom.Count == h.Top.Count ? h.Bottom : h.Top);
                // The hole status is padded or cut to exactly 4 fields, in the same way as the
                // releases.
                Line([.. Enumerable.Range(0, 4).Select(j => (object)(j < h.Status.Count ? h.Status[j] : 0))]);
                Line(0);
            }
        }

        if (file.Grids.Count > 0)
        {
            Packet("50");
            Line(file.Grids.Count);
            foreach (var g in file.Grids)
            {
                Line(g.Number, g.Lines.Count, g.Description);
                foreach (var (label, from, to) in g.Lines) Line(label, from.X, from.Y, from.Z, to.X, to.Y, to.Z);
            }
        }

        // Comments are written raw after "# ", without going through Field.
        foreach (var c in comments) w.Append("# ").Append(c).Append('\n');
        return w.ToString();
    }

    /// <summary>A number in invariant form; text in quotes, so blanks and empty fields keep their place.</summary>
    static string Field(object o) => o switch
    {
        double d => d.ToString("R", Inv),
        long or int => ((System.IFormattable)o).ToString(null, Inv),
        string s => "\"" + s.Replace("\"", "'") + "\"",
        _ => "\"" + o + "\"",
    };
}
