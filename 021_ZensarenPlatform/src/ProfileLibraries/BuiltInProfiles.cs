/*
 * Builds a fixed catalogue of steel cross-section profiles in memory and looks them up by name.
 * The private Build method fills one list from inline tables of millimetre values, converts each
 * value to metres, and formats each name. Both the list and the name index are created lazily on
 * first use, and the index is built from that same list. Find accepts loosely typed names by
 * comparing them after the same normalisation that was applied to the stored names.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Zensaren.Platform.ProfileLibraries;

/// <summary>
/// Built-in steel section profile library.
/// Dimensions follow the EN 10365:2017 hot-rolled series (IPE/HEA/HEB/HEM/UPN/UPE),
/// EN 10056-1:2017 equal/unequal angles, EN 10210-2:2019 hollow sections and generic
/// cold-formed C / Z / Σ sections. All dimensions are stored in metres.
/// </summary>
public static class BuiltInProfiles
{
    /// <summary>
    /// Display label for the whole library; profile lookup never uses it.
    /// </summary>
    public const string Name = "EN steel (Zensaren)";
    public static IReadOnlyList<SectionProfile> All => _all.Value;
    /// <summary>
    /// Blank or null input returns null. The trimmed text is tried first against the
    /// case-insensitive index, and then its normalised key is tried. For example, "hea200" does not
    /// match as typed, but Key turns it into "HEA200", which is also the stored key for "HEA 200".
    /// Likewise "rhs 100x50x4" becomes "RHS100×50×4".
    /// </summary>
    public static SectionProfile? Find(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null :
        _byName.Value.GetValueOrDefault(name.Trim()) ?? _byName.Value.GetValueOrDefault(Key(name));

    // normalised lookup key: drop whitespace, fold the multiplication sign / greek capitals
    private static string Key(string name) =>
        new string(name.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant()
            .Replace('X', '×').Replace("Σ", "SIGMA");

    /// <summary>
    /// Formats millimetre values for names with at most one decimal place and a '.' separator
    /// whatever the current culture. For example, 21.3 gives "21.3", 100 gives "100" and 6.3 gives
    /// "6.3".
    /// </summary>
    static string Mm(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lazy defers the whole catalogue build until All, Find or the index is first touched.
    /// </summary>
    static readonly Lazy<IReadOnlyList<SectionProfile>> _all = new(Build);
    /// <summary>
    /// The index reads _all.Value, so creating it also forces the list to build first.
    /// </summary>
    static readonly Lazy<Dictionary<string, SectionProfile>> _byName = new(() =>
    {
        // Case-insensitive comparison lets exact names match regardless of letter case. Keys from
        // Key are already upper case.
        var d = new Dictionary<string, SectionProfile>(StringComparer.OrdinalIgnoreCase);
        // Each profile is indexed under its display name and its normalised key. If two profiles
        // share a name or key, TryAdd keeps the one that appeared earlier in the list.
        foreach (var p in _all.Value) { d.TryAdd(p.Name, p); d.TryAdd(Key(p.Name), p); }
        return d;
    });

    // square hollow entries (size, thickness) that are labelled RHS instead of SHS
    static readonly HashSet<(double, double)> Rhs = [(100, 5)];

    static void I(string family, double h, double b, double tw, double tf, double r, int size, ref bag a)
        => a.o.Add(new SectionProfile
        {
            Name = $"{family} {size}", Kind = "I", Family = family, Standard = "EN 10365:2017", Category = "hot-rolled",
            H = h / 1000, B = b / 1000, Tw = tw / 1000, Tf = tf / 1000, R1 = r / 1000,
        });

    /// <summary>
    /// Adds one hot-finished hollow section, square or rectangular, with a uniform wall thickness t
    /// used for both Tw and Tf. Corner radii are derived as R1 = 1.5t and R2 = t. For example, t =
    /// 5 gives R1 = 0.0075 m and R2 = 0.005 m.
    /// </summary>
    static void BoxOrRhs(double h, double b, double t, ref bag a)
    {
        // The name prefix is SHS only when the sides are equal and the (size, thickness) pair is
        // absent from Rhs, while Family depends only on h == b. So (100, 100, 5) is named "RHS
        // 100×100×5" but has Family "SHS", whereas (80, 80, 4) is named "SHS 80×80×4".
        a.o.Add(new SectionProfile
        {
            Name = $"{(h == b && !Rhs.Contains((h, t)) ? "SHS" : "RHS")} {Mm(h)}×{Mm(b)}×{Mm(t)}",
            Kind = "RHS", Family = h == b ? "SHS" : "RHS", Standard = "EN 10210-2:2019", Category = "hot-finished",
            H = h / 1000, B = b / 1000, Tw = t / 1000, Tf = t / 1000, R1 = 1.5 * t / 1000, R2 = t / 1000,
        });
    }

    /// <summary>
    /// Each table row becomes exactly one profile, and the family loops add them in order, so the
    /// order of the loops fixes the order of All. Table values are millimetres and every stored
    /// dimension is divided by 1000 before it is saved.
    /// </summary>
    private static IReadOnlyList<SectionProfile> Build()
    {
        // The list lives in a struct passed by ref to the helper methods, so they all append to
        // this one list.
        var a = new bag { o = [] };

        // EN 10365:2017 IPE — (size, h, b, tw, tf, r) mm
        foreach (var (s, h, b, tw, tf, r) in new (int, double, double, double, double, double)[]
        {
            (80, 80, 46, 3.8, 5.2, 5), (100, 100, 55, 4.1, 5.7, 7), (120, 120, 64, 4.4, 6.3, 7),
            (140, 140, 73, 4.7, 6.9, 7), (160, 160, 82, 5.0, 7.4, 9), (180, 180, 91, 5.3, 8.0, 9),
            (200, 200, 100, 5.6, 8.5, 12), (220, 220, 110, 5.9, 9.2, 12), (240, 240, 120, 6.2, 9.8, 15),
            (270, 270, 135, 6.6, 10.2, 15), (300, 300, 150, 7.1, 10.7, 15), (330, 330, 160, 7.5, 11.5, 18),
            (360, 360, 170, 8.0, 12.7, 18), (400, 400, 180, 8.6, 13.5, 21), (450, 450, 190, 9.4, 14.6, 21),
            (500, 500, 200, 10.2, 16.0, 21), (550, 550, 210, 11.1, 17.2, 24), (600, 600, 220, 12.0, 19.0, 24)})
            I("IPE", h, b, tw, tf, r, s, ref a);

        // EN 10365:2017 HEA
        foreach (var (s, h, b, tw, tf, r) in new (int, double, double, double, double, double)[]
        {
            (100, 96, 100, 5, 8, 12), (120, 114, 120, 5, 8, 12), (140, 133, 140, 5.5, 8.5, 12),
            (160, 152, 160, 6, 9, 15), (180, 171, 180, 6, 9.5, 15), (200, 190, 200, 6.5, 10, 18),
            (220, 210, 220, 7, 11, 18), (240, 230, 240, 7.5, 12, 21), (260, 250, 260, 7.5, 12.5, 24),
            (280, 270, 280, 8, 13, 24), (300, 290, 300, 8.5, 14, 27), (320, 310, 300, 9, 15.5, 27),
            (340, 330, 300, 9.5, 16.5, 27), (360, 350, 300, 10, 17.5, 27), (400, 390, 300, 11, 19, 27),
            (450, 440, 300, 11.5, 21, 27), (500, 490, 300, 12, 23, 27), (550, 540, 300, 12.5, 24, 27), (600, 590, 300, 13, 25, 27) })
            I("HEA", h, b, tw, tf, r, s, ref a);

        // HEB rows use the same tuple layout as IPE and HEA: size, h, b, tw, tf, r.
        foreach (var (s, h, b, tw, tf, r) in new (int, double, double, double, double, double)[]
        {
            (100, 100, 100, 6, 10, 12), (120, 120, 120, 6.5, 11, 12), (140, 140, 140, 7, 12, 12),
            (160, 160, 160, 8, 13, 15), (180, 180, 180, 8.5, 14, 15), (200, 200, 200, 9, 15, 18),
            (220, 220, 220, 9.5, 16, 18), (240, 240, 240, 10, 17, 21), (260, 260, 260, 10, 17.5, 24),
            (280, 280, 280, 10.5, 18, 24), (300, 300, 300, 11, 19, 27), (320, 320, 300, 11.5, 20.5, 27),
            (340, 340, 300, 12, 21.5, 27), (360, 360, 300, 12.5, 22.5, 27), (400, 400, 300, 13.5, 24, 27),
            (450, 450, 300, 14, 26, 27), (500, 500, 300, 14.5, 28, 27), (550, 550, 300, 15, 29, 27), (600, 600, 300, 15.5, 30, 27) })
            I("HEB", h, b, tw, tf, r, s, ref a);

        // For HEM rows, h differs from the nominal size. For example, HEM 100 has h = 120 mm, so
        // only the size appears in the name.
        foreach (var (s, h, b, tw, tf, r) in new (int, double, double, double, double, double)[]
        {
            (100, 120, 106, 12, 20, 12), (120, 140, 126, 12.5, 21, 12), (140, 160, 146, 13, 22, 12),
            (160, 180, 166, 14, 23, 15), (180, 200, 186, 14.5, 24, 15), (200, 220, 206, 15, 25, 18),
            (220, 240, 226, 15.5, 26, 18), (240, 270, 248, 18, 32, 21), (260, 290, 268, 18, 32.5, 24),
            (280, 310, 288, 18.5, 33, 24), (300, 340, 310, 21, 39, 27), (320, 359, 309, 21, 40, 27),
            (340, 377, 309, 21, 40, 27), (360, 395, 308, 21, 40, 27), (400, 432, 307, 21, 40, 27),
            (450, 478, 307, 21, 40, 27), (500, 524, 306, 21, 40, 27), (550, 572, 306, 21, 40, 27), (600, 620, 305, 21, 40, 27) })
            I("HEM", h, b, tw, tf, r, s, ref a);

        // EN 10365:2017 UPN — (size, b, tw, tf, r1, r2) mm
        foreach (var (s, b, tw, tf, r, r2) in new (int, double, double, double, double, double)[]
        {
            (80, 45, 6, 8, 8, 4), (100, 50, 6, 8.5, 8.5, 4.5), (120, 55, 7, 9, 9, 4.5), (140, 60, 7, 10, 10, 5),
            (160, 65, 7.5, 10.5, 10.5, 5.5), (180, 70, 8, 11, 11, 5.5), (200, 75, 8.5, 11.5, 11.5, 6),
            (220, 80, 9, 12.5, 12.5, 6.5), (240, 85, 9.5, 13, 13, 6.5), (260, 90, 10, 14, 14, 7),
            (280, 95, 10, 15, 15, 7.5), (300, 100, 10, 16, 16, 8), (320, 100, 14, 17.5, 17.5, 8.75),
            (350, 100, 14, 16, 16, 8), (380, 102, 13.5, 16, 16, 8), (400, 110, 14, 18, 18, 9) })
            a.o.Add(new SectionProfile { Name = $"UPN {s}", Kind = "U", Family = "UPN", Standard = "EN 10365:2017", Category = "hot-rolled", H = s / 1000d, B = b / 1000, Tw = tw / 1000, Tf = tf / 1000, R1 = r / 1000, R2 = r2 / 1000, Slope = s >= 320 ? 0.05 : 0.08 });

        // EN 10365:2017 UPE (parallel flanges)
        foreach (var (s, b, tw, tf, r) in new (int, double, double, double, double)[]
        {
            (80, 50, 4, 7, 10), (100, 55, 4.5, 7.5, 10), (120, 60, 5, 8, 12), (140, 65, 5, 9, 12), (160, 70, 5.5, 9.5, 12),
            (180, 75, 5.5, 10.5, 12), (200, 80, 6, 11, 13), (220, 85, 6.5, 12, 13), (240, 90, 7, 12.5, 15),
            (270, 95, 7.5, 13.5, 15), (300, 100, 9.5, 15, 15), (330, 105, 11, 16, 18), (360, 110, 12, 17, 18), (400, 115, 13.5, 18, 18) })
            a.o.Add(new SectionProfile { Name = $"UPE {s}", Kind = "U", Family = "UPE", Standard = "EN 10365:2017", Category = "hot-rolled", H = s / 1000d, B = b / 1000, Tw = tw / 1000, Tf = tf / 1000, R1 = r / 1000 });

        // EN 10056-1:2017 equal and unequal angles L h×b×t (r = root radius)
        foreach (var (h, b, t, r) in new (double, double, double, double)[]
        {
            (20, 20, 3, 3.5), (25, 25, 3, 3.5), (25, 25, 4, 3.5), (30, 30, 3, 5), (30, 30, 4, 5), (35, 35, 4, 5),
            (40, 40, 4, 6), (40, 40, 5, 6), (45, 45, 4.5, 7), (50, 50, 5, 7), (50, 50, 6, 7), (60, 60, 6, 8),
            (60, 60, 8, 8), (65, 65, 7, 9), (70, 70, 7, 9), (75, 75, 8, 9), (80, 80, 8, 10), (80, 80, 10, 10),
            (90, 90, 9, 11), (100, 100, 10, 12), (100, 100, 12, 12), (120, 120, 10, 13), (120, 120, 12, 13),
            (150, 150, 12, 16), (150, 150, 15, 16), (200, 200, 16, 18), (200, 200, 20, 18),
            (60, 40, 5, 6), (75, 50, 6, 7), (80, 40, 6, 7), (100, 50, 6, 8), (100, 65, 7, 10), (100, 75, 8, 10),
            (120, 80, 8, 11), (120, 80, 10, 11), (150, 90, 10, 12), (150, 100, 10, 12), (200, 100, 10, 15)
        })
            a.o.Add(new SectionProfile { Name = $"L {Mm(h)}×{Mm(b)}×{Mm(t)}", Kind = "L", Family = h == b ? "L equal" : "L unequal", Standard = "EN 10056-1:2017", Category = "hot-rolled", H = h / 1000, B = b / 1000, Tw = t / 1000, Tf = t / 1000, R1 = r / 1000, R2 = r / 2000 });

        // square hollow sections EN 10210-2:2019
        foreach (var (w, ts) in new (double, double[])[] {
            (40, [3, 4]), (50, [3, 4, 5]), (60, [3, 4, 5]), (70, [4, 5]), (80, [4, 5, 6]), (90, [5]), (100, [4, 5, 6, 8]),
            (120, [5, 6, 8]), (140, [6, 8]), (150, [6, 8, 10]), (160, [8]), (180, [8, 10]), (200, [8, 10]), (250, [10]), (300, [10]) })
            foreach (var t in ts)
                BoxOrRhs(w, w, t, ref a);

        // rectangular hollow sections EN 10210-2:2019
        foreach (var (ha, bb, ttt) in new (double, double, double)[]
        {
            (60, 40, 3), (60, 40, 4), (80, 40, 4), (100, 50, 4), (100, 50, 5), (120, 60, 5), (120, 80, 5), (120, 80, 6),
            (150, 100, 6), (150, 100, 8), (160, 80, 6), (200, 100, 6), (200, 100, 8), (200, 120, 8), (250, 150, 8), (250, 150, 10), (300, 200, 10)
        })
            BoxOrRhs(ha, bb, ttt, ref a);
        // CHS EN 10210-2:2019
        foreach (var (od, ts) in new (double, double[])[] {
            (21.3, [2.6, 3.2]), (26.9, [3.2]), (33.7, [3.2, 4]), (42.4, [3.2, 4]), (48.3, [3.2, 4, 5]), (60.3, [3.2, 4, 5]), (76.1, [3.2, 4, 5]),
            (88.9, [4, 5, 6.3]), (114.3, [4, 5, 6.3]), (139.7, [5, 6.3, 8]), (168.3, [5, 6, 6.3, 8]), (193.7, [6.3, 8]), (219.1, [6.3, 8, 10]), (273, [8, 10]), (323.9, [8, 10]) })
            foreach (var t in ts)
                a.o.Add(new SectionProfile { Name = "CHS " + Mm(od) + "×" + Mm(t), Kind = "CHS", Family = "CHS", Standard = "EN 10210-2:2019", Category = "hot-finished", H = od / 1000, B = od / 1000, Tw = t / 1000, Tf = t / 1000 });

        // cold-formed steel: generic lipped C / Z / Σ families, gross sections without a standard.
        foreach (var (kind, nm, hh, bb, tt, lip) in new (string, string, double, double, double, double)[]
        {
            ("C", "C 150×50×2", 150, 50, 2, 15), ("C", "C 200×65×2", 200, 65, 2, 20),
            ("Z", "Z 150×55×2", 150, 110, 2, 15), ("Z", "Z 200×65×2", 200, 130, 2, 20),
            ("SIGMA", "Σ 200×62×2", 200, 62, 2, 20)
        })
            a.o.Add(new SectionProfile { Name = nm, Kind = kind, Family = (kind == "SIGMA" ? "Σ" : kind) + " generic", Standard = null, Category = "cold-formed", H = hh / 1000, B = bb / 1000, Tw = tt / 1000, Tf = tt / 1000, Lip = lip / 1000 });

        // The filled List is returned as IReadOnlyList, and this single instance backs both All
        // and the name index.
        return a.o;
    }

    /// <summary>
    /// Auto layout lets the runtime choose the field layout. The struct carries only the list
    /// reference shared by the builders.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    struct bag { public List<SectionProfile> o; }
}
