using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Zensaren.Geometry;

using Zensaren.Model;
using Zensaren.Steel;

namespace Zensaren.Steel.Sdnf;

/// <summary>Reads SDNF files (their title, members, curved members, plates, holes and grid sets)
/// into memory.</summary>
public static partial class SdnfReader
{
    /// <summary>A packet's header line: „Packet nn”.</summary>
    [GeneratedRegex(@"^\s*Packet\s*(\d+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Header();

    /// <summary>Zensaren's comment: „Zensaren member <n> <guid>”, „Zensaren plate <n> <guid>” or
    /// „Zensaren grid <n> <guid>”. Everything else after a # is an ordinary comment.</summary>
    [GeneratedRegex(@"^#\s*Zensaren\s+(member|plate|grid)\s+(-?\d+)\s+(\S+)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ZensarenComment();

    /// <summary>The fields of a line: separated by blanks, or in quotes the text between
    /// them.</summary>
    public static List<string> Fields(string line)
    {
        var result = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            if (char.IsWhiteSpace(line[i])) { i++; continue; }
            // Straight and curly quotes all open or close a field, and any of them closes one
            // opened by another.
            if (line[i] == '"' || line[i] == '“' || line[i] == '”')
            {
                int end = i + 1;
                while (end < line.Length && line[end] != '"' && line[end] != '“' && line[end] != '”') end++;
                // An unclosed quote takes the rest of the line as its field; end is then the
                // line's length, so i runs past the end and the loop stops.
                result.Add(line.Substring(i + 1, Math.Min(end, line.Length) - (i + 1)));
                i = end + 1; // after the closing quote
            }
            else
            {
                int end = i;
                while (end < line.Length && !char.IsWhiteSpace(line[end])) end++;
                result.Add(line.Substring(i, end - i));
                i = end;
            }
        }
        return result;
    }

    // Too few fields read as 0, so that the old file with its short records is read the same.
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static double D(List<string> f, int i) =>
        i < f.Count && double.TryParse(f[i], NumberStyles.Float, Inv, out double v) ? v : 0;

    /// <summary>A number a record is <i>there for</i>: a field that is missing or does not read
    /// as one fails the read with a FormatException; it is not turned into zero. Infinities
    /// too.</summary>
    private static double N(List<string> f, int i, string what)
    {
        if (i >= f.Count) throw new FormatException($"{what} is missing (the record has {f.Count}" +
            $" field{(f.Count == 1 ? "" : "s")}).");
        if (!double.TryParse(f[i], NumberStyles.Float, Inv, out double v) || !double.IsFinite(v))
            throw new FormatException($"{what} is „{f[i]}”, not a number.");
        return v;
    }

    private static int I(List<string> f, int i) =>
        i < f.Count && int.TryParse(f[i], NumberStyles.Integer, Inv, out int v) ? v
            : i < f.Count && double.TryParse(f[i], NumberStyles.Float, Inv, out double d) ? (int)Math.Round(d)
            : 0;

    private static long Id(List<string> f, int i) =>
        i < f.Count && long.TryParse(f[i], NumberStyles.Integer, Inv, out long v) ? v
        : throw new FormatException("„" + (i < f.Count ? f[i] : "") + "” is not a member or plate number.");

    private static string S(List<string> f, int i) => i < f.Count ? f[i].Trim() : "";

    /// <summary>Reads one record of a packet; a FormatException becomes an SdnfFormatException
    /// that names the line, the packet and which record it was.</summary>
    private static T Item<T>(Cursor c, string what, int index, int count, Func<T> read)
    {
        try { return read(); }
        // already names its line and packet
        catch (SdnfFormatException) { throw; }
        catch (FormatException e)
        {
            // c.Last is the last line read, so a missing record is reported at the line before the
            // gap.
            throw new SdnfFormatException($"Line {c.Last}, packet {c.Packet}, {what} {index + 1} of {count}: " +
                e.Message, c.Last, c.Packet);
        }
    }

    /// <summary>Reads an SDNF file as text. A line before the first packet header, or a file
    /// whose first packet is not the title packet 00, is no SDNF file. Loads (packet 30),
    /// connection details (packet 40) and packets SDNF does not define are left out with a note,
    /// and so is noted a packet that holds fewer records than it announces.</summary>
    public static SdnfFile Read(string text)
    {
        // —— lexing ——
        var packets = new List<(string No, int Line, List<Line> Lines)>();
        var ids = new Dictionary<string, string>();
        int line = 0;
        // Both CRLF and lone CR become LF before splitting, so line numbers count the same on any
        // line ending.
        foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            line++;
            string row = raw.TrimEnd();
            string t = row.TrimStart();
            if (t.Length == 0) continue;
            if (t.StartsWith('#'))
            {
                var zensaren = ZensarenComment().Match(t);
                if (zensaren.Success)
                    ids[zensaren.Groups[1].Value.ToLowerInvariant() + " " + zensaren.Groups[2].Value] = zensaren.Groups[3].Value;
                continue;
            }
            var h = Header().Match(t);
            // Header numbers are padded to two digits, so "Packet 0" and "Packet 00" both match
            // the title packet "00".
            if (h.Success) packets.Add((h.Groups[1].Value.PadLeft(2, '0'), line, new List<Line>()));
            else if (packets.Count > 0) packets[^1].Lines.Add(new Line(line, row));
            else throw new SdnfFormatException(
                $"Line {line}: the file does not start with a packet (Packet 00): it is no SDNF file.", line);
        }
        // A file of only comments and blank lines has no packets and is reported at line 1.
        if (packets.Count == 0 || packets[0].No != "00")
            throw new SdnfFormatException("The file has no title packet (Packet 00) first: it is no SDNF file.",
                packets.Count == 0 ? 1 : packets[0].Line);
        var title = Title(packets[0].Lines, packets[0].Line);
        // Any '3' in the version text selects version 3 layouts, both for member record counts and
        // plate contours.
        bool v3 = title.Version.Contains('3');

        var members = new List<SdnfMember>();
        var plates = new List<SdnfPlate>();
        var grids = new List<SdnfGridSet>();
        var holes = new List<SdnfHole>();
        string? unit = null;
        double metric = 1;
        var notes = new List<string>();
        var infos = new List<SdnfPacketInfo>();
        // Records each packet's line and the counts it announced and held, and notes a packet
        // that came up short.
        void Told(string s, int line, int announced, int read, string what)
        {
            infos.Add(new SdnfPacketInfo(s, line, announced, read));
            if (read < announced) notes.Add($"Packet {s} (line {line}) announces {announced} {what}" +
                $" but holds {read}: the file may be cut short; the {read} were read.");
        }

        foreach (var (packet, hl, content) in packets[1..])
        {
            switch (packet)
            {
                case "10":
                case "60":
                    var (ms, kMs, newMs, didMs) = Members(content, v3, hl, packet == "60");
                    // Only the first member or plate packet sets the unit and scale, and grids
                    // read later use that scale; a grid packet before any of them is read in
                    // metres.
                    if (unit is null) { unit = ms; metric = kMs; }
                    members.AddRange(newMs);
                    Told(packet, hl, didMs, newMs.Count, packet == "60" ? "curved members" : "members");
                    break;
                case "20":
                    var (ps, kPs, newPs, didPs) = Plates(content, v3, hl);
                    if (unit is null) { unit = ps; metric = kPs; }
                    plates.AddRange(newPs);
                    Told(packet, hl, didPs, newPs.Count, "plates");
                    break;
                case "50":
                    // metric is the scale known when this packet is reached, so packet order
                    // changes how grids are scaled.
                    var (gs, didGs) = Grids(content, metric, hl);
                    grids.AddRange(gs);
                    Told(packet, hl, didGs, gs.Count, "grid sets");
                    break;
                case "22":
                    var (hs, didHs) = Holes(content, hl);
                    holes.AddRange(hs);
                    Told(packet, hl, didHs, hs.Count, "holes");
                    break;
                case "30":
                    infos.Add(new SdnfPacketInfo(packet, hl, 0, 0));
                    notes.Add("The member loads (packet 30) were left out: Zensaren keeps no loads.");
                    break;
                case "40":
                    infos.Add(new SdnfPacketInfo(packet, hl, 0, 0));
                    notes.Add("The connection details (packet 40, text only) were left out.");
                    break;
                default:
                    infos.Add(new SdnfPacketInfo(packet, hl, 0, 0));
                    notes.Add($"Packet {packet} (line {hl}) is not one SDNF defines: left out.");
                    break;
            }
        }

        // Unit falls back to meters when no member or plate packet named one.
        return new SdnfFile(title, members, plates, grids)
        {
            ZensarenIds = ids,
            Notes = notes,
            Unit = unit ?? "meters",
            Holes = holes,
            Packets = infos,
            Lines = line,
        };
    }

    /// <summary>Packet 00: the title. A first record that starts with „SDNF” is the version,
    /// else version 2.0 is taken and that record is the next field's; the records after it are
    /// read in turn, and those the packet does not hold read as empty.</summary>
    private static SdnfTitle Title(List<Line> lines, int header)
    {
        var c = new Cursor(lines, "00", header);
        var first = c.Next();
        string version = "SDNF Version 2.0";
        if (S(first, 0).StartsWith("SDNF", StringComparison.OrdinalIgnoreCase))
        {
            version = S(first, 0);
            // When the first record was the version, the next record takes its place as the first
            // field.
            first = c.More ? c.Next() : new List<string>();
        }
        string second = c.More ? S(c.Next(), 0) : "";
        string third = c.More ? S(c.Next(), 0) : "";
        string fourth = c.More ? S(c.Next(), 0) : "";
        var pair = c.More ? c.Next() : new List<string>();
        var counted = c.More ? c.Next() : new List<string>();
        string last = c.More ? S(c.Next(), 0) : "";
        return new SdnfTitle(version, S(first, 0), second, third, fourth, S(pair, 0), S(pair, 1),
            I(counted, 0), S(counted, 1), last);
    }

    private readonly record struct Line(int No, string Text);

    private sealed class Cursor
    {
        private readonly List<Line> lines;
        public string Packet { get; }
        public bool More => at < lines.Count;
        /// <summary>The records the packet still holds.</summary>
        public int Left => lines.Count - at;
        private int at;
        /// <summary>The last line read — a point to mean when what comes next is not there.</summary>
        public int Last { get; private set; }
        public Cursor(List<Line> lines, string packet, int header) { this.lines = lines; Packet = packet; Last = header; }

        public List<string> Next()
        {
            if (!More) throw new SdnfFormatException($"Line {Last}, packet {Packet}: the packet ends before its last record.", Last, Packet);
            Last = lines[at].No;
            return Fields(lines[at++].Text);
        }

        public void Skip(int n)
        {
            // Skipping past the end stops at the end instead of throwing; the missing records only
            // show when Next is next called.
            int to = Math.Min(lines.Count, at + n);
            // Last moves to the final skipped line, so a later error points past the skipped
            // records.
            if (to > at) Last = lines[to - 1].No;
            at = to;
        }
    }

    /// <summary>Packets 10 and 60: members and curved members. The title names the unit and,
    /// last, how many members follow. Each member is its number line, its section line (a curved
    /// member then its arc), its orientation vector and end points, its axis offsets, its
    /// detachment points and its release codes; records a member has beyond those are
    /// skipped.</summary>
    private static (string Unit, double Metric, List<SdnfMember> Members, int Announced) Members(
        List<Line> lines, bool v3, int header, bool curved = false)
    {
        // a packet that ends before its title says no unit at all: the metres it is worth,
        // and no members
        if (lines.Count == 0) return ("meters", 1, new List<SdnfMember>(), 0);
        string what = curved ? "60" : "10";
        var f = Fields(lines[0].Text);
        string unit = Units(f, what, lines[0].No, out double k);
        // The count is the title's last field, whatever sits between it and the unit.
        int announced = I(f, f.Count - 1);
        var content = lines.Skip(1).ToList();
        // A packet whose records divide evenly among the members it announces, at least the
        // least a member needs apiece, gives each member that many; else a curved member is
        // taken as eleven records, a version 3 member as ten and any other as six.
        int least = curved ? 7 : 6;
        // Example: 30 records after the title with 3 announced gives 10 apiece, so 10 ≥ 6 and each
        // member spans ten records. With 31 records the division is uneven and the fixed count is
        // used instead.
        int per = announced > 0 && content.Count % announced == 0 && content.Count / announced >= least
            ? content.Count / announced : curved ? 11 : v3 ? 10 : 6;
        var c = new Cursor(content, what, lines[0].No);
        // Capacity is capped by what the records could hold, so a huge announced count does not
        // allocate a huge list.
        var members = new List<SdnfMember>(Math.Max(0, Math.Min(announced, content.Count / least + 1)));
        string item = curved ? "curved member" : "member";
        // a packet that holds fewer members than it announces ends the loop early; Told notes it
        for (int n = 0; n < announced && c.Left >= least; n++)
        {
            members.Add(Item(c, item, n, announced, () =>
            {
                var line = c.Next();
                int lineNo = c.Last;
                var column = c.Next();
                List<string>? arc = curved ? c.Next() : null;
                var memberRecord = c.Next();
                // the orientation vector and the two end points: three numbers each, none of
                // which may be missing
                Vec3 ReadVector(int at, double s, string name) =>
                    new(SdnfReader.N(memberRecord, at, $"its {name}'s x") * s,
                        SdnfReader.N(memberRecord, at + 1, $"its {name}'s y") * s,
                        SdnfReader.N(memberRecord, at + 2, $"its {name}'s z") * s);
                Vec3 axis = ReadVector(0, 1, "orientation vector");
                Vec3 start = ReadVector(3, k, "start"), end = ReadVector(6, k, "end");
                var offsets = c.Next();
                var detachments = c.Next();
                var releaseRecord = c.Next();
                // The six or seven records read above are the least; what a member holds past them
                // is skipped so the next member starts on its own number line.
                c.Skip(per - least);
                // twelve release codes; one the file does not give reads as 0
                int ReadRelease(int j) => I(releaseRecord, j);
                return new SdnfMember(Id(line, 0), I(line, 1), S(line, 4), S(line, 5),
                    S(column, 0), S(column, 1), D(column, 2), I(column, 3) != 0, I(column, 4) != 0,
                    axis, start, end, D(memberRecord, 9) * k, D(memberRecord, 10) * k) { Status = I(line, 2), Class = I(line, 3),
                    Revision = I(line, 6), OffsetX = D(offsets, 0) * k, OffsetY = D(offsets, 1) * k,
                    StartOffset = SdnfReader.ReadVector(detachments, 0, k), EndOffset = SdnfReader.ReadVector(detachments, 3, k),
                    Releases = Enumerable.Range(0, 12).Select(ReadRelease).ToArray(),
                    Arc = arc == null ? null : new SdnfArc(new Vec3(N(arc, 0, "its arc's centre x") * k, N(arc, 1, "its arc's centre y") * k,
                        N(arc, 2, "its arc's centre z") * k), D(arc, 3), N(arc, 4, "its arc's sweep"), SdnfReader.ReadVector(arc, 5, 1)), Line = lineNo };
            }));
        }
        return (unit, k, members, announced);
    }

    internal static Vec3 ReadVector(List<string> f, int at, double s) =>
        new(D(f, at) * s, D(f, at + 1) * s, D(f, at + 2) * s);

    /// <summary>Packet 20: plates. The title names the unit, the thickness's unit when it has
    /// three fields or more, and last how many plates follow; each plate is its number line and
    /// its shape line, then its vertices, and in version 3, where the shape line has a contour
    /// field, its contour points and four more records.</summary>
    private static (string Unit, double Metric, List<SdnfPlate> Plates, int Announced) Plates(
        List<Line> lines, bool version3, int header)
    {
        // a packet that ends before its title owes no plates, and is worth a metre
        if (lines.Count == 0) return ("meters", 1, new List<SdnfPlate>(), 0);
        var f = Fields(lines[0].Text);
        string unit = Units(f, "20", lines[0].No, out double unitScale);
        // With three or more fields the second names the thickness's unit; one that is not known
        // falls back to the geometry's scale.
        double thicknessScale = f.Count >= 3 ? SdnfUnits.Metres(S(f, 1)) ?? unitScale : unitScale; // the second field names the thickness's unit, or none
        int announced = I(f, f.Count - 1);
        var cursor = new Cursor(lines.Skip(1).ToList(), "20", lines[0].No);
        var plates = new List<SdnfPlate>();
        for (int n = 0; n < announced && cursor.More; n++)
            plates.Add(Item<SdnfPlate>(cursor, "plate", n, announced, ReadPlate));
        return (unit, unitScale, plates, announced);

        SdnfPlate ReadPlate()
        {
            var line = cursor.Next();
            int lineNo = cursor.Last;
            var column = cursor.Next();
            // Version 3 plates carry a contour only when the shape line has at least six fields.
            bool contoured = version3 && column.Count >= 6; // a V3 line with empty contour fields is no contour line
            int m = I(column, 3);
            // The cap stops a bad count from making Vertices reserve a huge list.
            if (m < 0 || m > 100_000) throw new FormatException("it has " + S(column, 3) + " vertices per face.");
            int contour = contoured ? I(column, 5) : 0;
            List<(Vec3 point, double metric)> vs, cs;
            if (!contoured) { vs = ReadVertices(m, false); cs = new List<(Vec3, double)>(); }
            else if (contour == 2) { vs = ReadVertices(1, true); cs = ReadVertices(1, true); }
            else { vs = ReadVertices(m, false); cs = ReadVertices(m, false); }
            if (contoured) cursor.Skip(4); // the four records after a contoured plate's vertices: Zensaren keeps none
            return new SdnfPlate(Id(line, 0), I(line, 1), S(line, 4), S(column, 0), S(column, 1),
                N(column, 2, "its thickness") * thicknessScale, contour,
                vs, cs) { Status = I(line, 2), Class = I(line, 3), Revision = I(line, 5), Line = lineNo };
        }

        List<(Vec3 point, double metric)> ReadVertices(int m, bool scaledFlag) =>
            Vertices(cursor, m, unitScale, scaledFlag);
    }

    /// <summary>Reads a packet's title: the unit its geometry is written in.</summary>
    private static string Units(List<string> f, string packet, int line, out double metres)
    {
        string token = S(f, 0);
        var m = SdnfUnits.Metres(token);
        if (m is null) throw new SdnfFormatException($"Line {line}, packet {packet}: the unit is „{token}”, one Zensaren does not know" +
            " (millimeters, centimeters, meters, inches, feet).", line, packet);
        metres = m.Value;
        return token;
    }

    /// <summary>Reads m vertices, one record each: three coordinates scaled by k, and a fourth
    /// number when the record has one (scaled by k too when scaledFlag is set), or else 1.</summary>
    private static List<(Vec3 point, double metric)> Vertices(Cursor c, int m, double k, bool scaledFlag)
    {
        var list = new List<(Vec3 point, double metric)>(m);
        for (int i = 0; i < m; i++)
        {
            var v = c.Next();
            list.Add((new Vec3(N(v, 0, $"vertex {i + 1}'s x") * k, N(v, 1, $"vertex {i + 1}'s y") * k,
                N(v, 2, $"vertex {i + 1}'s z") * k), v.Count > 3 ? D(v, 3) * (scaledFlag ? k : 1) : 1));
        }
        return list;
    }

    /// <summary>Packet 22: holes. The title names the unit, the size's unit when it has three
    /// fields or more, and last how many holes follow; each hole is its number line, its shape
    /// line (its kind, its size and its vertices per face, one when the kind is 2), the vertices
    /// of its two faces, and two more records, the first of which gives four status
    /// codes.</summary>
    private static (List<SdnfHole> Holes, int Announced) Holes(List<Line> lines, int header)
    {
        // a packet that ends before its title owes no holes
        if (lines.Count == 0) return (new List<SdnfHole>(), 0);
        var f = Fields(lines[0].Text);
        string unit = Units(f, "22", lines[0].No, out double k); // a title that does not name a unit is no packet 22
        double tk = f.Count >= 3 ? SdnfUnits.Metres(S(f, 1)) ?? k : k; // the second field names the size's unit, or none
        int announced = I(f, f.Count - 1);
        var c = new Cursor(lines.Skip(1).ToList(), "22", lines[0].No);
        var holes = new List<SdnfHole>();
        for (int n = 0; n < announced && c.More; n++)
            holes.Add(Item(c, "hole", n, announced, () =>
            {
                var line = c.Next();
                int lineNo = c.Last;
                var column = c.Next();
                // Kind 2 has one vertex per face and ignores the third field.
                int m = I(column, 0), sl = m == 2 ? 1 : I(column, 2);
                if (sl < 0 || sl > 100_000) throw new FormatException("it has " + S(column, 2) + " vertices per face.");
                var vs = Vertices(c, sl, k, m == 2);
                var back = Vertices(c, sl, k, m == 2);
                // the record after the faces gives four status codes; the one after it is skipped
                var more = c.More ? c.Next() : new List<string>();
                c.Skip(1);
                return new SdnfHole(Id(line, 0), Id(line, 1), m, D(column, 1) * tk, vs, back)
                    { Status = new[] { 0, 1, 2, 3 }.Select(j => I(more, j)).ToArray(), Line = lineNo };
            }));
        return (holes, announced);
    }

    /// <summary>Packet 50: grid sets. The title names how many sets; each set is a head line
    /// (number, how many gridlines, description) followed by that many gridlines, one name and
    /// two points apiece, scaled by the unit of the first member or plate packet.</summary>
    private static (List<SdnfGridSet> Sets, int Announced) Grids(List<Line> lines, double k, int header)
    {
        // a packet that ends before its title owes no grids
        if (lines.Count == 0) return (new List<SdnfGridSet>(), 0);
        var c = new Cursor(lines, "50", header);
        // The set count is read from the title record itself, unlike other packets whose count is
        // the title's last field.
        int announced = I(c.Next(), 0);
        var sets = new List<SdnfGridSet>();
        for (int n = 0; n < announced && c.More; n++)
        {
            sets.Add(Item(c, "grid set", n, announced, () =>
            {
            var head = c.Next();
            int gridlines = I(head, 1);
            var numbered = new List<(string, Vec3, Vec3)>();
            // A set whose gridlines run past the packet's end keeps those read; later sets then
            // stop since nothing is left.
            for (int m = 0; m < gridlines && c.More; m++)
            {
                var g = c.Next();
                // z coordinates may be missing and read as 0; x and y must be numbers.
                numbered.Add((S(g, 0), new Vec3(SdnfReader.N(g, 1, "a line's start x") * k, SdnfReader.N(g, 2, "a line's start y") * k, D(g, 3) * k),
                    new Vec3(SdnfReader.N(g, 4, "a line's end x") * k, SdnfReader.N(g, 5, "a line's end y") * k, D(g, 6) * k)));
            }
                return new SdnfGridSet(I(head, 0), S(head, 2), numbered);
            }));
        }
        return (sets, announced);
    }
}
