/*
 * Parses the text form of a DXF drawing into a DxfDocument. Binary DXF and DWG bytes are rejected
 * with a message, and other bytes are decoded as UTF-8 or as a code page named in the header. The
 * text is cut into code/value pairs and then into sections. HEADER and TABLES are read at once,
 * while BLOCKS and ENTITIES wait until the header's unit code has produced a scale factor. Each
 * section body is split into records at every code-0 pair, and each known record type becomes an
 * entity record; most types whose extrusion points down z are reflected in x. Text content is
 * stripped of formatting codes, and HATCH boundaries are walked with a shared cursor into point
 * loops and pattern lines.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

public static class DxfReader
{
    /// <summary>
    /// Leading bytes that mark a binary DXF file; Kind compares the start of the input against
    /// them.
    /// </summary>
    private static readonly byte[] BinarySentinel = "AutoCAD Binary DXF"u8.ToArray();

    /// <summary>
    /// One group-code line and the value line that follows it, with the code already parsed as an
    /// integer.
    /// </summary>
    private sealed record Pair(int Code, string Value);
    /// <summary>
    /// One record: the value of its code-0 pair as Type, plus every non-zero pair up to the next
    /// code-0 pair.
    /// </summary>
    private sealed record Raw(string Type, List<Pair> Pairs);

    /// <summary>
    /// Matches MTEXT control words that carry an argument ended by a semicolon, such as a font or
    /// height change, and the one-letter toggles that have no argument; MTextLines removes every
    /// match.
    /// </summary>
    private static readonly Regex Controls = new(@"\\[ACcFfHhTtQqWwp][^;\\{}]*;|\\[OoLlKkX]", RegexOptions.Compiled);
    /// <summary>
    /// Matches a stacked fraction: the upper and lower parts on either side of the first ^, / or #
    /// separator, up to the closing semicolon.
    /// </summary>
    private static readonly Regex Stack = new(@"\\S([^;]*?)[\^/#]([^;]*?);", RegexOptions.Compiled);
    /// <summary>
    /// Matches a \U+ escape with exactly four hex digits, which Plain turns into that single UTF-16
    /// character.
    /// </summary>
    private static readonly Regex Unicode = new(@"\\U\+([0-9A-Fa-f]{4})", RegexOptions.Compiled);
    /// <summary>
    /// Matches a \M+ escape with five hex digits, which MTextLines drops without replacing it.
    /// </summary>
    private static readonly Regex Mif = new(@"\\M\+[0-9A-Fa-f]{5}", RegexOptions.Compiled);

    /// <summary>
    /// Entry point for raw file contents: it checks the encoding first, then decodes the bytes and
    /// parses the resulting text.
    /// </summary>
    public static DxfDocument Read(byte[] bytes)
    {
        // Refuse the unusable encodings with something actionable rather
        // than letting the text layer guess: an autocad user who picks a
        // .dwg off their desktop without renaming the extension deserves
        // more than "no entities found".
        if (Kind(bytes) is { } refusal)
            throw new InvalidDataException(refusal);
        // Only bytes that Kind accepts reach Decode, so the text overload never sees a binary or
        // DWG file.
        return Read(Decode(bytes));
    }

    /// <summary>
    /// Returns a message for the user when the bytes are a binary DXF or a DWG file, and null when
    /// they may be text DXF. It only looks at the first few bytes.
    /// </summary>
    public static string? Kind(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(BinarySentinel))
            return "This is a binary DXF; Zensaren reads DXF files saved as text (ASCII). Save it again as DXF without the Binary option (in AutoCAD: Save As → Tools → Options → DXF Options), then import it.";
        // A DWG file starts with "AC10" followed by two digits, for example AC1015, so six bytes
        // are needed before the test can pass.
        if (bytes.Length >= 6 && bytes[..4].SequenceEqual("AC10"u8) && bytes[4] is >= (byte)'0' and <= (byte)'9' && bytes[5] is >= (byte)'0' and <= (byte)'9')
            return "This is a DWG file, not a DXF. Save it as DXF (in AutoCAD: Save As → AutoCAD DXF), then import it.";
        return null;
    }

    /// <summary>
    /// Builds the document in two passes. The first pass finds each SECTION and reads the header
    /// and tables. The second pass parses the blocks and entities that were set aside, once the
    /// unit factor is known. This works even when HEADER comes after ENTITIES in the file.
    /// </summary>
    public static DxfDocument Read(string text)
    {
        List<Pair> pairs = Pairs(text);
        string version = "";
        int units = 0;
        List<DxfLayer> layers = [];
        Dictionary<string, double[]> ltypes = new(StringComparer.OrdinalIgnoreCase);
        List<DxfBlock> blocks = [];
        List<DxfEntity> entities = [];
        int sections = 0;
        // blocks and entities wait until the header has given the units
        List<(string Name, List<Pair> Body)> deferred = [];
        // A section starts at a 0/SECTION pair, and its name is the value of the next pair. A
        // SECTION pair at the very end of the list is ignored.
        for (int i = 0; i < pairs.Count; i++)
        {
            if (pairs[i].Code != 0 || pairs[i].Value != "SECTION" || i + 1 >= pairs.Count) continue;
            string name = pairs[i + 1].Value;
            // The body runs up to the next 0/ENDSEC pair. If none follows, it runs to the end of
            // the pairs, so a truncated file still gives its last section.
            int end = i + 2;
            while (end < pairs.Count && !(pairs[end].Code == 0 && pairs[end].Value == "ENDSEC")) end++;
            // The Min and Max keep GetRange inside the list when the name pair is the last pair.
            // In that case the body is empty.
            List<Pair> body = pairs.GetRange(Math.Min(i + 2, pairs.Count), Math.Max(0, end - i - 2));
            sections++;
            switch (name)
            {
                case "HEADER":
                    (version, units) = Header(body);
                    break;
                case "TABLES":
                    Tables(body, layers, ltypes);
                    break;
                case "BLOCKS":
                case "ENTITIES":
                    deferred.Add((name, body));
                    break;
            }
            // Moving i to the ENDSEC index lets the loop's i++ resume just after it. Unknown
            // section names are counted in sections but otherwise skipped.
            i = end;
        }

        // The scale factor comes from the last HEADER section read. When DxfUnits.Factor gives no
        // value for the unit code, 1 is used. Only hatch tessellation receives this factor.
        double f = DxfUnits.Factor(units) ?? 1;
        foreach ((string name, List<Pair> body) in deferred)
        {
            if (name == "BLOCKS") blocks.AddRange(Blocks(body, f));
            else entities.AddRange(Entities(Records(body), f));
        }

        // Ended records whether an EOF marker was seen anywhere in the pairs, not only at the end.
        DxfDocument doc = new()
        {
            Version = version,
            Units = units,
            Sections = sections,
            Ended = pairs.Any(p => p.Code == 0 && p.Value == "EOF"),
        };
        foreach (DxfLayer layer in layers) doc.Layers.TryAdd(layer.Name, layer);
        foreach ((string name, double[] dashes) in ltypes) doc.LineTypes.TryAdd(name, dashes);
        foreach (DxfBlock block in blocks) doc.Blocks.TryAdd(block.Name, block);
        doc.Entities.AddRange(entities);
        return doc;
    }

    /// <summary>
    /// Decodes as strict UTF-8 first, because a strict decoder throws on any invalid byte. Only
    /// then does it fall back to a legacy code page.
    /// </summary>
    public static string Decode(byte[] bytes)
    {
        // A UTF-8 byte order mark is dropped so it does not become part of the first group code.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) bytes = bytes[3..];
        try
        {
            // The second argument makes the decoder throw on invalid sequences instead of
            // inserting replacement characters, which is what sends non-UTF-8 files to the
            // fallback.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
        }

        // not UTF-8: fall back to the code page the header names, else 1252
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Latin-1 maps every byte to one character, so the header can be searched before the real
        // encoding is known. The match takes the value on the line after group code 3 that follows
        // $DWGCODEPAGE.
        Match page = Regex.Match(Encoding.Latin1.GetString(bytes), @"\$DWGCODEPAGE\s*\r?\n\s*3\s*\r?\n\s*([A-Za-z_0-9]+)");
        int codePage = 1252;
        // Only the trailing three to five digits of the name are used. For example, ANSI_1251
        // gives 1251, while a name with no trailing digits keeps 1252.
        if (page.Success && Regex.Match(page.Groups[1].Value, @"(\d{3,5})$") is { Success: true } digits && int.TryParse(digits.Groups[1].Value, out int parsed))
            codePage = parsed;
        try
        {
            // GetEncoding throws for a number the registered providers do not know. The catch then
            // decodes as code page 1252.
            return Encoding.GetEncoding(codePage).GetString(bytes);
        }
        catch (Exception)
        {
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>
    /// Lines alternate between a group code and its value. Splitting on \n alone and trimming \r
    /// later handles both LF and CRLF files.
    /// </summary>
    private static List<Pair> Pairs(string text)
    {
        string[] lines = text.TrimStart('\uFEFF').Split('\n');
        List<Pair> pairs = new(lines.Length / 2);
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            // If a line is not an integer, i-- followed by the loop's i += 2 advances by one line,
            // so pairing restarts there. For example, lines ["junk", "0", "SECTION"] yield the
            // pair (0, SECTION). A trailing line with no partner is dropped.
            if (!int.TryParse(lines[i].AsSpan().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
            {
                i--; // re-synchronize on the next line
                continue;
            }
            // Only the carriage return is removed here. Whether other whitespace is trimmed
            // depends on the code.
            string value = lines[i + 1].TrimEnd('\r');
            // text values keep their spaces; all other values are trimmed
            pairs.Add(new Pair(code, code is 1 or 3 or 1000 ? value : value.Trim()));
        }
        return pairs;
    }

    /// <summary>
    /// Parses with the invariant culture, so a decimal point is expected. Text that does not parse
    /// becomes 0.
    /// </summary>
    private static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    /// <summary>
    /// A value that is not an integer falls back to the truncated double, so "7.9" gives 7 and text
    /// that does not parse gives 0.
    /// </summary>
    private static int I(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int)D(s);

    /// <summary>
    /// Scans header variables, each a code-9 name followed by its value pair. Later occurrences
    /// overwrite earlier ones, and absent variables leave "" and 0.
    /// </summary>
    private static (string Version, int Units) Header(List<Pair> body)
    {
        string version = "";
        int units = 0;
        for (int i = 0; i < body.Count; i++)
        {
            if (body[i].Code == 9 && body[i].Value == "$ACADVER" && i + 1 < body.Count) version = body[i + 1].Value;
            // The unit code is taken only when its value pair has code 70; a $INSUNITS followed by
            // any other code is ignored.
            if (body[i].Code == 9 && body[i].Value == "$INSUNITS" && i + 1 < body.Count && body[i + 1].Code == 70) units = I(body[i + 1].Value);
        }
        return (version, units);
    }

    /// <summary>
    /// Pairs that come before the first code-0 pair belong to no record and are dropped.
    /// </summary>
    private static List<Raw> Records(List<Pair> body)
    {
        List<Raw> list = [];
        Raw? current = null;
        foreach (Pair p in body)
        {
            if (p.Code == 0)
            {
                current = new Raw(p.Value, []);
                list.Add(current);
            }
            else current?.Pairs.Add(p);
        }
        return list;
    }

    // ── TABLES ────────────────────────────────────────────────────────────

    private static void Tables(List<Pair> body, List<DxfLayer> layers, Dictionary<string, double[]> ltypes)
    {
        // Only LAYER and LTYPE records are read; table headers and every other table type fall
        // through the switch.
        foreach (Raw r in Records(body))
        {
            switch (r.Type)
            {
                case "LAYER":
                {
                    string name = Str(r, 2) ?? "0";
                    // A layer without code 62 gets colour 7. A negative colour number marks the
                    // layer as off, which is why the sign is passed on as a flag while its
                    // absolute value picks the colour.
                    int aci = Int(r, 62) ?? 7, flags = Int(r, 70) ?? 0;
                    // lineweight is in 1/100 mm; negative values fall back to the default
                    double weight = Int(r, 370) is { } lw && lw >= 0 ? Math.Clamp(lw / 100.0, 0.05, 2.0) : 0.25;
                    // A true colour in code 420 takes precedence over the indexed colour.
                    string css = Int(r, 420) is { } tc ? DxfColors.Css(tc) : DxfColors.Aci(Math.Abs(aci));
                    // In the standard, flag bit 1 marks a frozen layer and bit 4 a locked one;
                    // both are passed as booleans. The line type defaults to Continuous.
                    layers.Add(new DxfLayer(name, css, weight, Str(r, 6) ?? "Continuous", aci >= 0, (flags & 1) != 0, (flags & 4) != 0));
                    break;
                }
                case "LTYPE":
                {
                    string name = Str(r, 2) ?? "";
                    // All code-49 element lengths become the dash list. The dictionary ignores
                    // case, so a later definition of the same name replaces an earlier one.
                    ltypes[name] = [.. r.Pairs.Where(p => p.Code == 49).Select(p => D(p.Value))];
                    break;
                }
            }
        }
    }

    // ── BLOCKS ────────────────────────────────────────────────────────────

    private static List<DxfBlock> Blocks(List<Pair> body, double f)
    {
        // A block runs from a BLOCK record to the next ENDBLK. The records in between are parsed
        // as entities with the same unit factor.
        List<DxfBlock> blocks = [];
        List<Raw> raws = Records(body);
        for (int i = 0; i < raws.Count; i++)
        {
            if (raws[i].Type != "BLOCK") continue;
            Raw b = raws[i];
            // Without an ENDBLK, end reaches the record count and the block takes every remaining
            // record.
            int end = i + 1;
            while (end < raws.Count && raws[end].Type != "ENDBLK") end++;
            string name = Str(b, 2) ?? "";
            // The base point comes from codes 10/20 and defaults to the origin.
            blocks.Add(new DxfBlock(name, new Vec2(Num(b, 10) ?? 0, Num(b, 20) ?? 0), Entities(raws[(i + 1)..end], f)));
            // Setting i to the ENDBLK index makes the loop's i++ step past it. Records between
            // blocks that are not BLOCK are skipped.
            i = end;
        }
        return blocks;
    }

    // ── ENTITIES ──────────────────────────────────────────────────────────

    private static string? Str(Raw r, int code) => r.Pairs.FirstOrDefault(p => p.Code == code)?.Value;
    /// <summary>
    /// Each lookup takes the first pair with the code and returns null when none exists. A value
    /// that does not parse still gives 0 rather than null.
    /// </summary>
    private static double? Num(Raw r, int code) => r.Pairs.FirstOrDefault(p => p.Code == code) is { } p ? D(p.Value) : null;
    private static int? Int(Raw r, int code) => r.Pairs.FirstOrDefault(p => p.Code == code) is { } p ? I(p.Value) : null;
    /// <summary>
    /// The y value uses the code ten above the x code, as in 10/20 or 11/21. A missing coordinate
    /// becomes 0.
    /// </summary>
    private static Vec2 Pt(Raw r, int xCode) => new(Num(r, xCode) ?? 0, Num(r, xCode + 10) ?? 0);

    // an extrusion direction pointing down the z axis mirrors the entity in x
    private static bool Mirrored(Raw r) => Num(r, 230) is { } z && z < -0.5;

    /// <summary>
    /// Turns records into entities. POLYLINE and INSERT records also consume the VERTEX or ATTRIB
    /// records that follow them by moving i forward. Every result passes through With, which adds
    /// layer and colour.
    /// </summary>
    private static List<DxfEntity> Entities(List<Raw> raws, double f)
    {
        List<DxfEntity> list = [];
        for (int i = 0; i < raws.Count; i++)
        {
            Raw r = raws[i];
            // paperspace geometry can't be drawn on a model canvas
            if (Int(r, 67) == 1) { list.Add(With(r, new DxfOther("paper space"))); continue; }
            switch (r.Type)
            {
                // sequence parts outside their POLYLINE and block ends
                case "VERTEX":
                case "SEQEND":
                case "ENDBLK":
                    break;
                case "LINE":
                {
                    Vec2 start = Pt(r, 10), end = Pt(r, 11);
                    list.Add(With(r, new DxfLine(start, end) { ZA = Num(r, 30), ZB = Num(r, 31) }));
                    break;
                }
                case "LWPOLYLINE":
                {
                    List<(Vec2, double)> vs = [];
                    // a vertex is complete once the next 10 (or the end) arrives
                    double? vx = null, vy = null;
                    double vb = 0;
                    // Example: the pairs 10=1, 20=2, 42=0.5, 10=3, 20=4 give the vertices ((1,2),
                    // 0.5) and ((3,4), 0). A bulge belongs to the vertex before it, and a vertex
                    // missing x or y is dropped.
                    foreach (Pair p in r.Pairs)
                    {
                        if (p.Code == 10) { Add(); vx = D(p.Value); }
                        else if (p.Code == 20) vy = D(p.Value);
                        else if (p.Code == 42) vb = D(p.Value);
                    }
                    Add();
                    bool closed = ((Int(r, 70) ?? 0) & 1) != 0;
                    // Reflecting in x reverses the direction of each arc segment, so the bulge
                    // sign flips along with x.
                    if (Mirrored(r)) vs = [.. vs.Select(v => (v.Item1 with { X = -v.Item1.X }, -v.Item2))];
                    // A polyline needs at least two usable vertices; otherwise nothing is added.
                    if (vs.Count < 2) break;
                    list.Add(With(r, new DxfPolyline(vs, closed) { Elevation = Num(r, 38) }));
                    break;

                    // Adds the pending vertex and resets x, y and the bulge. It is called at each
                    // new code 10 and once after the loop.
                    void Add()
                    {
                        if (vx is { } x && vy is { } y) vs.Add((new Vec2(x, y), vb));
                        vx = vy = null;
                        vb = 0;
                    }
                }
                case "POLYLINE":
                {
                    // In the standard, polyline flag bit 1 closes the shape, bit 8 marks a 3D
                    // polyline, and bits 16 and 64 mark meshes. The flag value 80 tests those two
                    // mesh bits together.
                    int flags = Int(r, 70) ?? 0;
                    List<(Vec2, double)> vs = [];
                    List<double> zs = [];
                    // The VERTEX records up to the SEQEND belong to this polyline. Vertices with
                    // either mesh bit set are skipped, and other record types in between are
                    // ignored.
                    int j = i + 1;
                    while (j < raws.Count && raws[j].Type != "SEQEND")
                    {
                        if (raws[j].Type == "VERTEX" && ((Int(raws[j], 70) ?? 0) & 80) == 0)
                        {
                            vs.Add((Pt(raws[j], 10), Num(raws[j], 42) ?? 0));
                            zs.Add(Num(raws[j], 30) ?? 0);
                        }
                        j++;
                    }
                    // i moves to the SEQEND, so the outer i++ steps past it and the vertices are
                    // not seen again. Without a SEQEND, the rest of the records are consumed.
                    i = j;
                    // Mesh polylines are recorded only as a placeholder, after their vertices have
                    // been consumed.
                    if ((flags & 80) != 0) { list.Add(With(r, new DxfOther("polygon mesh"))); break; }
                    if (Mirrored(r)) vs = [.. vs.Select(v => (v.Item1 with { X = -v.Item1.X }, -v.Item2))];
                    if (vs.Count < 2) break;
                    // a 3D polyline keeps every vertex's own z; a 2D one has a single elevation
                    // Flag 8 marks a 3D polyline: per-vertex z replaces the single elevation.
                    var e = new DxfPolyline(vs, (flags & 1) != 0) { Elevation = (flags & 8) != 0 ? null : Num(r, 30), Zs = (flags & 8) != 0 ? zs : null };
                    list.Add(With(r, e));
                    break;
                }
                case "CIRCLE":
                {
                    Vec2 c = Pt(r, 10);
                    // The centre is reflected before the radius check, so a circle with a missing
                    // or non-positive radius is dropped whether or not it is mirrored.
                    if (Mirrored(r)) c.X = -c.X;
                    if (Num(r, 40) is not { } rad || rad <= 0) break;
                    list.Add(With(r, new DxfCircle(c, rad)));
                    break;
                }
                case "ARC":
                {
                    Vec2 c2 = Pt(r, 10);
                    // A missing start angle is 0 and a missing end angle is 360, which gives a
                    // full circle.
                    double start = Num(r, 50) ?? 0, end = Num(r, 51) ?? 360;
                    // Reflection in x maps an angle a to 180 - a and reverses the sweep, so the
                    // ends swap. For example, 0 to 90 becomes 90 to 180.
                    if (Mirrored(r))
                    {
                        c2.X = -c2.X;
                        (start, end) = (180 - end, 180 - start);
                    }
                    if (Num(r, 40) is not { } rad2 || rad2 <= 0) break;
                    list.Add(With(r, new DxfArc(c2, rad2, start, end)));
                    break;
                }
                case "ELLIPSE":
                {
                    Vec2 c = Pt(r, 10), major = Pt(r, 11);
                    // start and end parameters are in radians
                    double start = Num(r, 41) ?? 0, end = Num(r, 42) ?? (2 * Math.PI);
                    if (Mirrored(r))
                    {
                        (start, end) = (2 * Math.PI - end, 2 * Math.PI - start);
                    }
                    if (major.Length <= 0) break;
                    // The axis ratio defaults to 1 and is clamped to between 1e-6 and 1. The
                    // ellipse is dropped when its major axis has zero length.
                    list.Add(With(r, new DxfEllipse(c, major, Math.Clamp(Num(r, 40) ?? 1, 1e-6, 1), start, end)));
                    break;
                }
                case "SPLINE":
                {
                    int flags = Int(r, 70) ?? 0;
                    // Control points are paired from codes 10/20 and fit points from codes 11/21.
                    List<Vec2> points = Points(r, 10), fit = Points(r, 11);
                    List<double> knots = [.. r.Pairs.Where(p => p.Code == 40).Select(p => D(p.Value))];
                    List<double> weights = [.. r.Pairs.Where(p => p.Code == 41).Select(p => D(p.Value))];
                    // The degree defaults to 3, code-40 values are knots and code-41 values are
                    // weights. Flag bit 1 closes the spline.
                    var spline = new DxfSpline(Int(r, 71) ?? 3, knots, points, weights, fit, (flags & 1) != 0);
                    // degenerate splines are kept as they are
                    list.Add(With(r, spline));
                    break;
                }
                case "TEXT":
                case "ATTRIB":
                case "ATTDEF":
                {
                    // Attribute definitions only become placeholders. An ATTRIB standing alone is
                    // drawn like TEXT unless its flag bit 1 hides it.
                    if (r.Type == "ATTDEF") { list.Add(With(r, new DxfOther("attribute definition"))); break; }
                    if (r.Type == "ATTRIB" && ((Int(r, 70) ?? 0) & 1) != 0) break; // invisible attribute
                    if (Text(r) is { } text) list.Add(text);
                    break;
                }
                case "MTEXT":
                {
                    foreach (DxfText t in MText(r)) list.Add(t);
                    break;
                }
                case "HATCH":
                {
                    if (Hatch(r, f) is { } h) list.Add(h);
                    break;
                }
                case "INSERT":
                {
                    List<DxfText> attribs = [];
                    // When code 66 is 1, the attributes that follow up to the SEQEND belong to
                    // this insert. Visible ones with text are collected, and i moves to the SEQEND
                    // so they are not read again as entities.
                    if (Int(r, 66) == 1)
                    {
                        int j = i + 1;
                        while (j < raws.Count && raws[j].Type != "SEQEND")
                        {
                            if (raws[j].Type == "ATTRIB" && ((Int(raws[j], 70) ?? 0) & 1) == 0 && Text(raws[j]) is { } t) attribs.Add(t);
                            j++;
                        }
                        i = j;
                    }
                    Vec2 p0 = Pt(r, 10);
                    // The scale factors default to 1 and the rotation to 0 degrees.
                    double sx = Num(r, 41) ?? 1, sy = Num(r, 42) ?? 1, rot = Num(r, 50) ?? 0;
                    if (Mirrored(r))
                    {
                        p0.X = -p0.X;
                        rot = -rot; sx = -sx;
                    }
                    // A zero scale becomes 1. The column and row counts (codes 70/71) are at least
                    // 1, and the spacing (codes 44/45) defaults to 0.
                    list.Add(With(r, new DxfInsert(Str(r, 2) ?? "", p0, sx == 0 ? 1 : sx, sy == 0 ? 1 : sy, rot, Math.Max(1, Int(r, 70) ?? 1), Math.Max(1, Int(r, 71) ?? 1), Num(r, 44) ?? 0, Num(r, 45) ?? 0, attribs) { Z = Num(r, 30) }));
                    break;
                }
                case "SOLID":
                case "TRACE":
                {
                    // The corners are taken in the order 10, 11, 13, 12, because the standard
                    // stores the third and fourth corners crosswise to the outline.
                    Vec2[] pts = [Pt(r, 10), Pt(r, 11), Pt(r, 13), Pt(r, 12)];
                    // With no fourth corner at all, the solid is the triangle 10, 11, 12.
                    if (Num(r, 32) is null && Num(r, 13) is null) pts = [pts[0], pts[1], pts[3]];
                    List<Vec2> loop = [];
                    // Corners that repeat an earlier one are dropped. A triangle saved with its
                    // fourth corner equal to its third therefore ends up with three points.
                    foreach (Vec2 p in pts)
                        if (loop.All(q => (q - p).Length > 1e-12)) loop.Add(p);
                    if (Mirrored(r)) loop = [.. loop.Select(p => p with { X = -p.X })];
                    // Fewer than three distinct corners make no area, so nothing is added.
                    if (loop.Count < 3) break;
                    list.Add(With(r, new DxfSolid([.. loop])));
                    break;
                }
                case "DIMENSION":
                {
                    Vec2 def = Pt(r, 10), text = Pt(r, 11), d1 = Pt(r, 13), d2 = Pt(r, 14), a1 = Pt(r, 15), a2 = Pt(r, 16);
                    // Only the low four bits of code 70 are kept as the dimension type; the higher
                    // bits are not passed on.
                    list.Add(With(r, new DxfDimension((Int(r, 70) ?? 0) & 15, def, text, d1, d2, a1, a2, Num(r, 50) ?? 0, Str(r, 1), Str(r, 2))));
                    break;
                }
                case "LEADER":
                {
                    // The leader vertices are the 10/20 pairs, and at least two are needed.
                    List<Vec2> pts = Points(r, 10);
                    if (pts.Count < 2) break;
                    list.Add(With(r, new DxfLeader(pts)));
                    break;
                }
                case "POINT":
                {
                    // The point keeps its z value, which defaults to 0.
                    list.Add(With(r, new DxfPoint(new Vec3(Num(r, 10) ?? 0, Num(r, 20) ?? 0, Num(r, 30) ?? 0))));
                    break;
                }
                default:
                    // Every other record type becomes a placeholder named by its type.
                    list.Add(With(r, new DxfOther(r.Type)));
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Pairs each x code with the y code that follows it. A y with no pending x is ignored, and a
    /// second x before any y replaces the first.
    /// </summary>
    private static List<Vec2> Points(Raw r, int xCode)
    {
        List<Vec2> pts = [];
        double? x = null;
        foreach (Pair p in r.Pairs)
        {
            if (p.Code == xCode) x = D(p.Value);
            else if (p.Code == xCode + 10 && x is { } px) { pts.Add(new Vec2(px, D(p.Value))); x = null; }
        }
        return pts;
    }

    /// <summary>
    /// Fills in the properties shared by all entities from codes 8, 62, 420 and 6. A missing or
    /// empty layer name becomes "0", and an absent true colour or line type stays null.
    /// </summary>
    private static T With<T>(Raw r, T e) where T : DxfEntity
    {
        // The entity is copied through the record with-expression, so the common properties are
        // set on a new instance, not on the one passed in.
        // 256 means ByLayer, the value used when 62 is absent.
        return (T)((DxfEntity)e with
        {
            Layer = Str(r, 8) is { Length: > 0 } l ? l : "0",
            Aci = Int(r, 62) ?? 256, // ByLayer
            TrueColor = Int(r, 420),
            LineType = Str(r, 6),
        });
    }

    private static DxfText? Text(Raw r)
    {
        string value = Plain(Str(r, 1) ?? "");
        // Text that is empty after Plain, or whose height is missing or not positive, gives no
        // entity.
        if (value.Length == 0 || (Num(r, 40) ?? 0) <= 0) return null;
        int halign = Int(r, 72) ?? 0, valign = Int(r, 73) ?? 0;
        Vec2 p = Pt(r, 10);
        // For horizontal alignment 1, 2 or 4, or any vertical alignment, the second point (code
        // 11) is the anchor when present; otherwise the first point is used.
        if (halign is 1 or 2 or 4 || valign != 0)
            if (Num(r, 11) is not null) p = Pt(r, 11); // aligned text anchors at the second point
        // Example: alignment 4 becomes horizontal 1 with vertical 2.
        if (halign == 4) { halign = 1; valign = 2; } // middle == center, middle-aligned
        // aligned (3) and fit (5) are drawn left-aligned
        if (halign is 3 or 5) halign = 0;
        double rot = Num(r, 50) ?? 0;
        // The position is reflected in x, and the angle becomes 180 - rot so the baseline points
        // the reflected way.
        if (Mirrored(r))
        {
            p.X = -p.X;
            // reflect the direction in x
            rot = 180 - rot;
        }
        // The height defaults to 1. The alignments are clamped to 0 to 2 horizontally and 0 to 3
        // vertically.
        return With(r, new DxfText(p, (Num(r, 40) ?? 1), rot, value, Math.Clamp(halign, 0, 2), Math.Clamp(valign, 0, 3)) { Z = Num(r, 30) });
    }

    /// <summary>
    /// Produces one text entity per visible line. Each line is placed below the previous one,
    /// measured from a top edge that depends on the attachment point.
    /// </summary>
    private static IEnumerable<DxfText> MText(Raw r)
    {
        // code 3 holds the parts that didn't fit in code 1
        string raw = string.Concat(r.Pairs.Where(p => p.Code == 3).Select(p => p.Value)) + Str(r, 1);

        double height = Num(r, 40) ?? 0;
        if (height <= 0)
            yield break;

        // The code-3 pieces come before code 1 in the joined body.
        var lines = DxfReader.MTextLines(raw);
        if (lines.Count == 0)
            yield break;

        // The angle comes from code 50 in degrees, or else from the direction vector. For example,
        // (0, 1) gives 90 degrees, and neither gives 0.
        Vec2 p = Pt(r, 10);
        // without an explicit rotation the direction vector gives the angle
        double rot = Num(r, 50) ?? (Num(r, 11) is { } dx
            ? Math.Atan2(Num(r, 21) ?? 0, dx) * 180 / Math.PI
            : 0);
        int attach = Int(r, 71) ?? 1;
        // The line spacing is 5/3 of the height times the factor in code 44. For example, height 3
        // and factor 1 give a step of 5.
        double step = height * 5 / 3 * (Num(r, 44) ?? 1);
        // Attachment points 1 to 9 run left to right and then top to bottom. For example, 5 gives
        // halign 1 and valign 1, and 9 gives halign 2 and valign 2.
        int halign = (attach - 1) % 3, valign = (attach - 1) / 3;
        if (DxfReader.Mirrored(r))
        {
            p.X = -p.X;
            rot = 180 - rot;
        }

        // every line is stepped down from the top of the block, whose
        // position follows from the attachment point
        Vec2 up = new(-Math.Sin(rot * Math.PI / 180), Math.Cos(rot * Math.PI / 180));
        // Example: three lines of height 3 with a step of 5 span 2 × 5 + 3 = 13 units.
        double block = (lines.Count - 1) * step + height;
        // The top edge is the anchor for a top attachment, half the block above it for middle, and
        // the whole block above it for bottom.
        Vec2 top = p + up * (valign switch { 0 => 0, 1 => block / 2, _ => block });
        for (int i = 0; i < lines.Count; i++)
        {
            // Empty lines produce no entity, but their index still advances, so they leave a gap.
            if (lines[i].Length == 0)
                continue;
            // Line i sits i steps plus one height below the top edge, so the first line's text
            // fits under that edge.
            yield return DxfReader.With(r, new DxfText(top - up * (i * step + height), height, rot, lines[i], halign, 1));
        }
    }

    /// <summary>
    /// The visible text of an MTEXT body split at its <c>\\P</c>/<c>\\N</c>
    /// breaks — formatting (<c>\\f</c>, <c>\\H</c>, <c>\\C</c>,
    /// <c>\\p</c>, stacking) removed.
    /// </summary>
    public static List<string> MTextLines(string body)
    {
        // Escaped backslashes and braces are first replaced with placeholder characters, so the
        // later steps do not read them as control words or grouping. They are restored at the end.
        string clean = body.Replace(@"\\", "\u0001").Replace(@"\{", "\u0002").Replace(@"\}", "\u0003");
        // Paragraph and column breaks become newlines, and a non-breaking space becomes an
        // ordinary space.
        clean = clean.Replace(@"\P", "\n").Replace(@"\N", "\n").Replace(@"\~", " ");
        // Stacking joins both its operands so the plain text reads as one
        // token; every other control word simply goes.
        clean = Stack.Replace(clean, m => m.Groups[1].Value + "/" + m.Groups[2].Value);
        // Stacking is handled before the other control words, so its \S is not lost. For example,
        // \S1^2; reads as 1/2.
        clean = Controls.Replace(clean, "");
        clean = Mif.Replace(clean, "");
        // The remaining unescaped braces only group formatting, so they are removed.
        clean = clean.Replace("{", "").Replace("}", "");
        clean = clean.Replace('\u0001', '\\').Replace('\u0002', '{').Replace('\u0003', '}');
        // Example: "{\fArial|b0;Hi}\PThere" gives ["Hi", "There"]. Each line then goes through
        // Plain and is trimmed.
        return [.. clean.Split('\n').Select(l => Plain(l).Trim())];
    }

    /// <summary>
    /// The visible text of DXF text content: <c>%%c</c>, <c>%%d</c>,
    /// <c>%%p</c>, <c>%%u</c>/<c>%%o</c>, <c>%%nnn</c> and <c>%%%</c>.
    /// </summary>
    public static string Plain(string s)
    {
        // Unicode escapes are resolved first, so the characters they produce are not matched by
        // the % codes that follow.
        s = Unicode.Replace(s, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        s = Regex.Replace(s, "%%[dD]", "°").Replace("%%p", "±").Replace("%%P", "±").Replace("%%c", "Ø").Replace("%%C", "Ø");
        // single underline/overline toggles — removed
        s = Regex.Replace(s, "%%[uUoO]", "");
        // Three decimal digits after %% give the character with that code. For example, %%065
        // gives A.
        s = Regex.Replace(s, "%%(\\d{3})", m => ((char)int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToString());
        // Carriage returns are removed and line feeds become spaces, so the result is always a
        // single line.
        return s.Replace("%%%", "%").Replace("\r", "").Replace("\n", " ");
    }

    // ── HATCH ─────────────────────────────────────────────────────────────

    private static DxfHatch? Hatch(Raw r, double f)
    {
        // Reads the boundary count and loops with a cursor i, shared with Take and TakePt, then
        // reads the pattern data after the boundaries. A hatch without a code-91 pair, or without
        // any usable loop, gives null.
        List<Pair> ps = r.Pairs;
        string pattern = Str(r, 2) ?? "SOLID";
        bool solid = (Int(r, 70) ?? 0) == 1;
        bool mirrored = Mirrored(r);
        List<Vec2[]> loops = [];
        List<DxfPatternLine> patternLines = [];

        int i = ps.FindIndex(p => p.Code == 91);
        if (i < 0) return null;
        int boundaries = I(ps[i].Value);
        i++;
        for (int b = 0; b < boundaries && i < ps.Count; b++)
        {
            // Pairs before a boundary's code 92 are skipped without using up one of the counted
            // boundaries.
            if (ps[i].Code != 92) { i++; b--; continue; }
            int flags = I(ps[i].Value);
            i++;

            List<Vec2> loop = [];
            // Flag bit 2 marks a polyline boundary. Every other boundary is a list of edges.
            if ((flags & 2) != 0) // polyline
            {
                // Code 72 tells whether a bulge (code 42) follows each vertex. The closed flag in
                // code 73 is read and then ignored, because the loop is always treated as closed.
                bool bulging = (int)Take(72) != 0;
                Take(73);
                int n = (int)Take(93);
                List<(Vec2, double)> verts = [];
                // Vertex reading stops at the stated count or at the first pair that is not code
                // 10.
                for (int n1 = 0; n1 < n && i < ps.Count && ps[i].Code == 10; n1++)
                {
                    Vec2 v = TakePt(10);
                    double bulge = bulging ? Take(42) : 0;
                    verts.Add((v, bulge));
                }
                loop = DxfCurves.Polyline(verts, true, f);
            }
            else
            {
                // Code 93 gives the edge count. Each edge starts with code 72, and pairs before
                // that code are skipped without using up an edge.
                for (int e = (int)Take(93), n2 = 0; n2 < e && i < ps.Count; n2++)
                {
                    if (ps[i].Code != 72) { i++; n2--; continue; }
                    int type = I(ps[i].Value);
                    i++;

                    switch (type)
                    {
                        // Edge types are 1 for a line, 2 for a circular arc, 3 for an elliptic arc
                        // and 4 for a spline. Any other type reads nothing further.
                        case 1:
                        {
                            Vec2 a = TakePt(10), b2 = TakePt(11);
                            Append(loop, [a, b2]);
                            break;
                        }
                        case 2:
                        {
                            Vec2 c = TakePt(10);
                            double rad = Take(40), start = Take(50), end = Take(51, 360);
                            bool ccw = (int)Take(73, 1) != 0;
                            // A clockwise arc is built counter-clockwise from 360 - end to 360 -
                            // start and then reversed. For example, 30 to 90 is traced from 330
                            // down to 270.
                            List<Vec2> pts = ccw ? DxfCurves.Arc(c, rad, start, end, f) : DxfCurves.Arc(c, rad, 360 - end, 360 - start, f);
                            if (!ccw) pts.Reverse();
                            Append(loop, pts);
                            break;
                        }
                        // Elliptic edges use the same clockwise handling as arcs, with the degrees
                        // converted to radians for DxfCurves.Ellipse.
                        case 3:
                        {
                            Vec2 c = TakePt(10), major = TakePt(11);
                            double ratio = Take(40, 1), start = Take(50), end = Take(51, 360);
                            bool ccw = (int)Take(73, 1) != 0;
                            List<Vec2> pts = ccw
                                ? DxfCurves.Ellipse(c, major, ratio, start * Math.PI / 180, end * Math.PI / 180, f)
                                : DxfCurves.Ellipse(c, major, ratio, (360 - end) * Math.PI / 180, (360 - start) * Math.PI / 180, f);
                            if (!ccw) pts.Reverse();
                            Append(loop, pts);
                            break;
                        }
                        case 4:
                        {
                            // The degree defaults to 3. The rational and periodic flags (codes
                            // 73/74) are consumed but not used.
                            int degree = (int)Take(94, 3);
                            Take(73); Take(74);
                            int nk = (int)Take(95), nc = (int)Take(96);
                            List<double> knots = [];
                            for (int k = 0; k < nk && i < ps.Count && ps[i].Code == 40; k++) knots.Add(Take(40));
                            List<Vec2> ctrl = [];
                            List<double> weights = [];
                            for (int k = 0; k < nc && i < ps.Count && ps[i].Code == 10; k++)
                            {
                                ctrl.Add(TakePt(10));
                                // A weight is taken only when code 42 directly follows a control
                                // point.
                                if (i < ps.Count && ps[i].Code == 42) weights.Add(Take(42));
                            }
                            int nf = (int)Take(97);
                            List<Vec2> fit = [];
                            for (int k = 0; k < nf && i < ps.Count && ps[i].Code == 11; k++) fit.Add(TakePt(11));
                            // The optional start and end tangents are consumed so that the cursor
                            // moves past them.
                            if (i < ps.Count && ps[i].Code == 12) TakePt(12);
                            if (i < ps.Count && ps[i].Code == 13) TakePt(13);
                            Append(loop, DxfCurves.Spline(degree, knots, ctrl, weights, fit));
                            break;
                        }
                    }
                }
            }

            // Each boundary ends with a count of source-object references, and the code-330
            // handles that follow are skipped.
            int nSource = (int)Take(97);
            for (int s = 0; s < nSource && i < ps.Count && ps[i].Code == 330; i++, s++) ;

            // loops flagged 8 (text boxes) are left out
            if ((flags & 8) != 0)
                continue;
            // The closing point that repeats the first point is dropped, and loops that end with
            // fewer than three points are discarded.
            if (loop.Count >= 2 && (loop[0] - loop[^1]).Length < 1e-9) loop.RemoveAt(loop.Count - 1);
            if (mirrored) loop = [.. loop.Select(p => p with { X = -p.X })];
            if (loop.Count >= 3) loops.Add([.. loop]);
        }

        double scale = 1, angle = 0;
        // Pattern data follows the last boundary. Angle (code 52) and scale (code 41) are read
        // from there, and the scan stops at code 98.
        for (; i < ps.Count; i++)
        {
            if (ps[i].Code == 52) angle = D(ps[i].Value);
            else if (ps[i].Code == 41) scale = D(ps[i].Value);
            else if (ps[i].Code == 78)
            {
                // Code 78 gives the number of pattern lines. Each line has an angle, a base point,
                // an offset, a dash count and that many dash lengths.
                int lines = I(ps[i].Value);
                i++;
                for (int l = 0; l < lines && i < ps.Count && ps[i].Code == 53; l++)
                {
                    double a = Take(53);
                    double bx = Take(43), by = Take(44);
                    double ox = Take(45), oy = Take(46);
                    int n = (int)Take(79);
                    List<double> dashes = [];
                    for (int d2 = 0; d2 < n && i < ps.Count && ps[i].Code == 49; d2++) dashes.Add(Take(49));
                    patternLines.Add(new DxfPatternLine(a, new Vec2(bx, by), new Vec2(ox, oy), dashes));
                }
                // The inner loop stops on the first pair that does not belong to a pattern line.
                // Stepping back keeps the outer i++ from skipping that pair.
                i--;
            }
            else if (ps[i].Code == 98) break;
        }

        // a mirrored hatch reflects its pattern lines about x as well
        if (mirrored)
        {
            // Each pattern line's angle becomes 180 - angle, and its base and offset have x
            // negated, matching the reflected loops.
            patternLines = [.. patternLines.Select(l => new DxfPatternLine(180 - l.AngleDeg,
                                                                           l.Base with { X = -l.Base.X },
                                                                           l.Offset with { X = -l.Offset.X },
                                                                           l.Dashes))];
        }

        if (loops.Count == 0) return null;
        // A zero pattern scale becomes 1, and the overall angle is negated for a mirrored hatch.
        return With(r, new DxfHatch(pattern, solid, scale == 0 ? 1 : scale, mirrored ? -angle : angle, [.. loops], patternLines));

        // reads the value at the cursor when it has the expected code, moving past it
        double Take(int code, double fallback = 0)
        {
            // When the pair under the cursor has another code, the fallback is returned and the
            // cursor stays put.
            if (i < ps.Count && ps[i].Code == code)
            {
                double v = D(ps[i].Value);
                i++;
                return v;
            }
            return fallback;
        }

        // Reads x and then y, each only if the expected code is at the cursor. A missing
        // coordinate is 0.
        Vec2 TakePt(int xCode)
        {
            double x = 0, y = 0;
            if (i < ps.Count && ps[i].Code == xCode)
            {
                x = D(ps[i].Value);
                i++;
            }
            if (i < ps.Count && ps[i].Code == xCode + 10)
            {
                y = D(ps[i].Value);
                i++;
            }
            return new Vec2(x, y);
        }
    }

    /// <summary>
    /// Joins an edge onto a loop. When the edge starts where the loop ends, its first point is
    /// skipped, so a loop ending at (1,0) extended by (1,0),(1,1) gains only (1,1).
    /// </summary>
    private static void Append(List<Vec2> loop, IReadOnlyList<Vec2> piece)
    {
        if (piece.Count == 0) return;
        int start = loop.Count > 0 && (loop[^1] - piece[0]).Length < 1e-9 ? 1 : 0;
        for (int i = start; i < piece.Count; i++) loop.Add(piece[i]);
    }
}
