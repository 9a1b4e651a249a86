namespace Zensaren.Platform.Cde;

using System.Text.RegularExpressions;

/// <summary>The revision (ISO 19650-2 §10) and status vocabularies and revision ordering — the lifecycle statuses and suitability codes of ISO 19650-2 Table A.1 (suitability: the information container's maturity), revisions P01, P02, … then C01, C02, in publication order.</summary>
public static class CdeRevisions
{
    /// <summary>
    /// The names of the four containers, each of which holds the files at one stage of publication.
    /// </summary>
    public const string Wip = "WIP", Shared = "Shared", Published = "Published", Archived = "Archived";

    /// <summary>
    /// Listed in lifecycle order, from work in progress to archived.
    /// </summary>
    public static readonly string[] Containers = [Wip, Shared, Published, Archived];

    /// <summary>The statuses of ISO 19650-2 Table A.1 for a file-based exchange.</summary>
    public static readonly (string Code, string Meaning)[] Statuses =
    [
        ("S0", "Initial status (work in progress)"), ("S1", "Suitable for coordination"), ("S2", "Suitable for information"),
        ("S3", "Suitable for review and comment"), ("S4", "Suitable for stage approval"), ("S5", "Withdrawn"),
        ("S6", "Suitable for PIM authorization"), ("S7", "Suitable for AIM acceptance"),
        ("A1", "Authorized and accepted"), ("A2", "Authorized and accepted"), ("A3", "Authorized and accepted"),
        ("A4", "Authorized and accepted"), ("A5", "Authorized and accepted"), ("A6", "Authorized and accepted"),
        ("A7", "Authorized and accepted"), ("A8", "Authorized and accepted"), ("A9", "Authorized and accepted"),
        ("B1", "Partial sign-off (with comments)"), ("B2", "Partial sign-off (with comments)"), ("B3", "Partial sign-off (with comments)"),
        ("B4", "Partial sign-off (with comments)"), ("B5", "Partial sign-off (with comments)"), ("B6", "Partial sign-off (with comments)"),
        ("B7", "Partial sign-off (with comments)"), ("B8", "Partial sign-off (with comments)"), ("B9", "Partial sign-off (with comments)"),
        ("CR", "As constructed record"),
    ];

    /// <summary>
    /// Two or three digits only: P1 and P1000 are not revisions.
    /// </summary>
    private static readonly Regex Revision = new("^([PC])(\\d{2,3})$", RegexOptions.Compiled);
    /// <summary>
    /// Exactly the codes of the Statuses table; lower case does not match.
    /// </summary>
    private static readonly Regex Status = new("^(S[0-7]|A[1-9]|B[1-9]|CR)$", RegexOptions.Compiled);

    public static bool IsRevision(string? s) => s != null && Revision.IsMatch(s);
    public static bool IsStatus(string? s) => s != null && Status.IsMatch(s);

    /// <summary>The next revision after the given one (null before the first): P-series before the first contractual revision, C-series after; an explicit contractual flag wins over the inference. A contractual revision never reverts to P.</summary>
    public static string Next(string? last, bool? contractual = null)
    {
        // A null or malformed last revision gives an unsuccessful match, so it is treated as no
        // revision yet.
        var m = last == null ? Match.Empty : Revision.Match(last);
        var current = m.Success && m.Groups[1].Value == "C";
        // With no flag, the series of the last revision carries on.
        var contract = contractual ?? current;
        if (!m.Success) return contract ? "C01" : "P01";
        // Moving from P to C restarts the count at C01, whatever the P number was.
        if (contract && !current) return "C01";
        // Asking for P after a C revision returns the same C revision unchanged, so the series
        // never goes back.
        if (!contract && current) return last!;
        // The width is kept and only grows on overflow: P09 gives P10, and P99 gives P100. After
        // P999, the result P1000 no longer matches the revision pattern.
        return m.Groups[1].Value + (int.Parse(m.Groups[2].Value) + 1).ToString().PadLeft(m.Groups[2].Value.Length, '0');
    }

    /// <summary>Positive when revision a follows revision b in publication order; a non-revision (A, T…) orders ordinally.</summary>
    public static int Compare(string a, string b)
    {
        var x = Revision.Match(a);
        var y = Revision.Match(b);
        // If either side is not a revision, both are compared ordinally, even when one of them is
        // a revision.
        if (!x.Success || !y.Success) return string.CompareOrdinal(a, b);
        // Every C revision follows every P revision: C01 comes after P12.
        var series = (x.Groups[1].Value == "C" ? 1 : 0) - (y.Groups[1].Value == "C" ? 1 : 0);
        // Within a series, the order is numeric, so P100 comes after P99 and P009 equals P09.
        return series != 0 ? series : int.Parse(x.Groups[2].Value) - int.Parse(y.Groups[2].Value);
    }

    /// <summary>The container a status implies: WIP for S0, Shared for the other S codes, Published for A/B/CR (Archived by supersession alone).</summary>
    public static string ContainerFor(string status) => status == "S0" ? Wip : status.StartsWith('S') ? Shared : Published;
}
