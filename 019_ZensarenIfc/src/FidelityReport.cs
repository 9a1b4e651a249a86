using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Ifc;

/// <summary>The result of a <see cref="Fidelity"/> pass: what was settled, the baseline, and what it cost.</summary>
/// <param name="Options">The options the pass ran with.</param>
/// <param name="Checks">Every element the pass measured, in the order it met them.</param>
/// <param name="Reverted">Elements the gate brought out again.</param>
/// <param name="Milliseconds">Wall time of the pass.</param>
public sealed record FidelityReport(
    FidelityOptions Options,
    IReadOnlyList<FidelityCheck> Checks,
    int Reverted,
    double Milliseconds)
{
    /// <summary>Elements whose native body was measured.</summary>
    public int Measured => Checks.Count(c => c.Measured);

    /// <summary>Measured elements beyond tolerance.</summary>
    public int Failed => Checks.Count(c => c.Measured && !c.Pass);

    /// <summary>Measured elements whose residual lay where they joined a neighbour.</summary>
    public int ByJoin => Checks.Count(c => c.Measured && c.ByJoin);

    /// <summary>Combine two reports over the same or different files into one (for accumulated statistics).</summary>
    /// <remarks>
    /// Checks concatenate; <see cref="Reverted"/> and <see cref="Milliseconds"/> add;
    /// the options are from the receiving report. <see langword="null"/> → unchanged.
    /// </remarks>
    public FidelityReport Then(FidelityReport more) => more is null ? this
        : new FidelityReport(Options, [.. Checks, .. more.Checks],
            Reverted + more.Reverted, Milliseconds + more.Milliseconds);

    /// <summary>The per-element checks, per-class totals and the settings — enough to compare two compilers' treatment of a file.</summary>
    public JsonObject ToJson()
    {
        var byClass = new JsonObject();
        // Classes are listed largest first by measured count; unmeasured checks appear in no
        // class, only in "notMeasured" and "elements".
        foreach (var g in Checks.Where(c => c.Measured).GroupBy(c => c.IfcClass).OrderByDescending(g => g.Count()))
            byClass[g.Key] = new JsonObject
            {
                ["measured"] = g.Count(),
                ["failed"] = g.Count(c => !c.Pass),
                ["byJoin"] = g.Count(c => c.ByJoin),
            };
        // Volumes sum only measured checks, and a missing volume counts as 0, so "fileM3" and
        // "nativeM3" can understate when a side is absent; both round to 3 places, e.g. 12.34567
        // gives 12.346.
        var m = Checks.Where(c => c.Measured).ToList();
        return new JsonObject
        {
            ["mode"] = Options.Mode,
            ["mm"] = Options.Mm, ["volume"] = Options.Volume, ["joins"] = Options.Joins,
            ["measured"] = Measured, ["failed"] = Failed, ["byJoin"] = ByJoin,
            ["notMeasured"] = Checks.Count - Measured,
            ["reverted"] = Reverted,
            ["fileM3"] = System.Math.Round(m.Sum(c => c.FileVolume ?? 0), 3),
            ["nativeM3"] = System.Math.Round(m.Sum(c => c.NativeVolume ?? 0), 3),
            ["ms"] = System.Math.Round(Milliseconds, 1),
            ["byClass"] = byClass,
            ["elements"] = new JsonArray(Checks.Select(c => (JsonNode)c.ToJson()).ToArray()),
        };
    }

    /// <summary>One sentence for the build note: counts, the causes of what failed — and that the rest was brought in.</summary>
    public string Note()
    {
        // Volume is a fraction shown as a percent: 0.005 prints as "0.5 %".
        var measured = $"Fidelity ({Options.Mode}, {Options.Mm:0.###} mm, {Options.Volume * 100:0.###} %): " +
            $"{Measured} recognised element(s) measured against the file's bodies";
        // With no join differences this stays null and the note drops the join clause entirely
        // rather than saying "0 of them".
        var printed = ByJoin > 0 ? $"{ByJoin} of them differing only where they join others, with them" : null;
        if (Failed == 0)
            return measured + (printed != null ? ", all within (" + printed + ")." : ", all within.");
        // Failures with no cause are grouped as "other", and only the three largest groups are
        // named, so the listed counts may total less than Failed.
        var causes = Checks.Where(c => c.Measured && !c.Pass)
            .GroupBy(c => c.Cause ?? "other")
            .OrderByDescending(g => g.Count()).Take(3)
            .Select(g => $"{g.Count()}: {g.Key}");
        // Reverted is reported only when Options.Enforcing is set; otherwise the sentence says the
        // failures stay native, whatever Reverted holds.
        var resolution = Options.Enforcing ? $"; {Reverted} brought as references instead" : "; they stay native (report only)";
        return $"{measured}, {Failed} differ ({string.Join("; ", causes)}){resolution}" +
            (printed != null ? "; within: " + printed : "") + ".";
    }
}
