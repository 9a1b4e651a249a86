namespace Zensaren.Ids;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// One facet violation. Pre-computed at run time so the JSON is self-contained.
public sealed class IdsFailure(
    string GlobalId,
    string Class,
    string Name,
    /// Csv row id; null for IFC.
    string ElementId,
    int Facet,
    string Requirement,
    string Actual,
    string Expected,
    string Instructions)
{
    public string GlobalId { get; } = GlobalId;
    public string Class { get; } = Class;
    public string Name { get; } = Name;
    public string ElementId { get; } = ElementId;
    public int Facet { get; } = Facet;
    public string Requirement { get; } = Requirement;
    public string Actual { get; } = Actual;
    public string Expected { get; } = Expected;
    public string Instructions { get; } = Instructions;

    /// <summary>
    /// Each call builds a new object, so callers can attach it to one parent without sharing nodes.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["globalId"] = GlobalId,
            ["class"] = Class,
            ["facet"] = Facet,
            ["requirement"] = Requirement,
            ["actual"] = Actual,
            ["expected"] = Expected,
        };
        // The required keys are always present, even with a null value. Only name and instructions
        // are omitted when empty.
        if (!string.IsNullOrEmpty(Name)) o["name"] = Name;
        // An empty ElementId is still written, so a present "elementId" key marks a csv source
        // even when its value is blank.
        if (ElementId != null) o["elementId"] = ElementId;
        if (!string.IsNullOrEmpty(Instructions)) o["instructions"] = Instructions;
        return o;
    }
}

/// Per-specification verdict.
/// Status: pass/fail/skipped (none of its applicability matched anything).
/// `Dropped` counts failures that are not listed.
public sealed class IdsSpecResult(
    int Index,
    string Name,
    string Identifier,
    string Description,
    string Instructions,
    string Usage,
    string Status,
    int Applicable,
    int Passed,
    int Failed,
    string Message,
    IReadOnlyList<IdsFailure> Failures,
    /// Distinct failing GlobalIds (entities, or source ids for an aspect) — lifted into the per-object Id.
    IReadOnlyList<string> FailedGlobalIds,
    /// csv: failing entities as "Class 'Name'" for the HTML progress line.
    IReadOnlyList<string> FailedElements,
    IReadOnlyList<string> Requirements,
    int Dropped = 0)
{
    public int Index { get; } = Index;
    public string Name { get; } = Name;
    public string Identifier { get; } = Identifier;
    public string Description { get; } = Description;
    public string Instructions { get; } = Instructions;
    /// `NxM` summary, e.g. "1x2".
    public string Usage { get; } = Usage;
    public string Status { get; } = Status;
    public int Applicable { get; } = Applicable;
    public int Passed { get; } = Passed;
    public int Failed { get; } = Failed;
    /// Skip reason, etc.
    public string Message { get; } = Message;
    public IReadOnlyList<IdsFailure> Failures { get; } = Failures;
    public IReadOnlyList<string> FailedGlobalIds { get; } = FailedGlobalIds;
    public IReadOnlyList<string> FailedElements { get; } = FailedElements;
    public IReadOnlyList<string> Requirements { get; } = Requirements;
    public int Dropped { get; } = Dropped;
    /// <summary>
    /// Only the exact lowercase "fail" counts. Any other status string is neither failing, passing
    /// nor skipped in the run totals.
    /// </summary>
    public bool Fails => Status == "fail";

    /// `limit` is a display cap.
    /// `more` counts both engine drops and display-cut failures.
    public JsonObject ToJson(int? limit = null)
    {
        var o = new JsonObject
        {
            ["index"] = Index,
            ["name"] = Name,
            ["usage"] = Usage,
            ["status"] = Status,
            ["applicable"] = Applicable,
            ["passed"] = Passed,
            ["failed"] = Failed,
            ["failures"] = new JsonArray(Failures.Take(limit ?? int.MaxValue).Select(f => (JsonNode)f.ToJson()).ToArray()),
            ["more"] = Dropped + Math.Max(0, Failures.Count - (limit ?? int.MaxValue)),
            ["elements"] = new JsonArray(FailedElements.Select(x => (JsonNode)x).ToArray()),
            ["requirements"] = new JsonArray(Requirements.Select(x => (JsonNode)x).ToArray()),
        };
        // Optional texts are left out when null or empty, which keeps absent fields from showing
        // up as blank strings.
        if (!string.IsNullOrEmpty(Identifier)) o["identifier"] = Identifier;
        if (!string.IsNullOrEmpty(Description)) o["description"] = Description;
        if (!string.IsNullOrEmpty(Instructions)) o["instructions"] = Instructions;
        // Message is tested against null only, so an empty message still appears in the JSON.
        if (Message != null) o["message"] = Message;
        return o;
    }
}

/// Whole-file verdict. Specifications appear in declaration order, with skipped ones
/// kept in place. Counts let either view show "what was actually checked".
public sealed class IdsRun(
    string Schema,
    IReadOnlyList<IdsSpecResult> Specifications,
    /// Checkable entities, or filled cells for an aspect (matches the summary).
    int Objects,
    long Milliseconds)
{
    public string Schema { get; } = Schema;
    public IReadOnlyList<IdsSpecResult> Specifications { get; } = Specifications;
    public int Objects { get; } = Objects;
    public long Milliseconds { get; } = Milliseconds;
    /// <summary>
    /// The three counts need not add up to Specifications.Count if a status outside pass, fail and
    /// skipped appears.
    /// </summary>
    public int Failing => Specifications.Count(s => s.Fails);
    public int Passing => Specifications.Count(s => s.Status == "pass");
    public int Skipped => Specifications.Count(s => s.Status == "skipped");
}
