using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Clash;

/// <summary>
/// A <c>ZensarenClashTest</c> entity: "check set A against set B for clashes of this kind at this
/// tolerance", plus the clash records found so far.
/// </summary>
public static class ClashTests
{
    public const string Class = "ZensarenClashTest";

    public static readonly string[] Kinds = ["hard", "clearance", "openings"];
    public static readonly string[] Statuses = ["new", "active", "reviewed", "approved", "resolved"];

    public const string Hard = "hard";
    public const string Clearance = "clearance";
    public const string Openings = "openings";
    public const string New = "new";
    public const string Active = "active";
    public const string Reviewed = "reviewed";
    public const string Approved = "approved";
    public const string Resolved = "resolved";

    public const int MaxRuns = 200;

    /// <summary>
    /// Clearance defaults to 0.05 and every other kind to 0.005.
    /// </summary>
    public static double DefaultTolerance(string kind) =>
        kind == Clearance ? 0.05 : 0.005;

    public static Test Read(Entity e)
    {
        // Any kind other than clearance or openings, including a missing one, is read as hard.
        string kind = (string?)e.Attrs["kind"] is var k && k is Clearance or Openings ? k! : Hard;
        // An empty against-set is stored as null, which makes the test a self-test.
        string b = e.Str("setB") ?? "";
        return new(
            e.Id,
            e.Name ?? "",
            kind,
            e.Str("setA") ?? "",
            b.Length > 0 ? b : null,
            Json.Number(e.Attrs["tolerance"]) ?? DefaultTolerance(kind),
            e.Attrs["enabled"] is JsonValue jv && jv.TryGetValue<bool>(out bool en) ? en : true,
            ((e.Attrs["clashes"] as JsonArray ?? new JsonArray()).Select(ClashRecord.From).OfType<ClashRecord>().ToList()),
            (e.Attrs["runs"] as JsonArray)?.LastOrDefault() as JsonObject);
    }

    /// <summary>
    /// The one rule both readers of a run should agree on: results are keyed by the two item ids sorted, so
    /// "A clashes B" and "B clashes A" are the same fact.
    /// </summary>
    public static string KeyOf(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;

    /// <summary>UTC, second precision.</summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Merge a clash run into the accumulated records.
    /// Keyed by the two item ids: a result found again updates in place (position, distance, status, stamp), a new one
    /// appears with the next number, and <b>a record this run did not find is presumed resolved</b> when the run is
    /// complete. A record already at <c>resolved</c> keeps its original stamp rather than being re-stamped every run.
    /// </summary>
    /// <param name="complete">False when the run could not report everything; nothing is resolved then.</param>
    /// <returns>The merged list, the count found anew, the count that reappeared after being resolved, and the count presumed resolved.</returns>
    public static (List<ClashRecord> Merged, int New, int Reopened, int Presumed) Merge(
        IReadOnlyList<ClashRecord> before, IReadOnlyList<(string A, string B, Vec3 At, double Distance, bool Crossing)> found, bool complete, string now)
    {
        // Duplicate keys in stored records collapse to the first one, so a duplicate never makes
        // the lookup throw. Both copies still pass through the leftover loop below.
        var byKey = before.GroupBy(c => c.Key).ToDictionary(g => g.Key, g => g.First());
        // Numbers continue from the highest ever issued, resolved records included, so a tag is
        // never reused. For example, numbers 1, 2 and 7 make the next one 8.
        var next = before.Count == 0 ? 1 : before.Max(c => c.Number) + 1;
        var merged = new List<ClashRecord>();
        var seen = new HashSet<string>();
        int newCount = 0, reopened = 0, presumed = 0;

        foreach (var (a, b, at, d, crossing) in found)
        {
            var key = KeyOf(a, b);
            // A pair reported twice in one run, in either order, is merged only once because the
            // key ignores order.
            if (!seen.Add(key)) continue;
            if (byKey.TryGetValue(key, out var old))
            {
                // Only new and resolved move to active when found again. Reviewed and approved
                // keep the status someone gave them.
                var status = old.Status == New || old.Status == Resolved ? Active : old.Status;
                if (old.Status == Resolved) reopened++;
                // The ids and the geometry come from this run, but the number, the found stamp and
                // the optional fields carry over. The resolved stamp is cleared because the clash
                // is open again.
                merged.Add(old with { A = a, B = b, At = at, Distance = d, Crossing = crossing, Status = status, Seen = now, Resolved = null });
            }
            else
            {
                newCount++;
                merged.Add(new ClashRecord(next++, key, a, b, at, d, crossing, New, Found: now, Seen: now));
            }
        }
        foreach (var old in before.Where(p => !seen.Contains(p.Key)))
        {
            // A partial run resolves nothing, and a record already resolved keeps its first
            // resolved stamp.
            if (complete && old.Status != Resolved) { presumed++; merged.Add(old with { Status = Resolved, Resolved = now }); continue; }
            merged.Add(old);
        }
        // Leftover records were appended after the matched ones, so sorting restores tag order.
        merged.Sort((x, y) => x.Number.CompareTo(y.Number));
        return (merged, newCount, reopened, presumed);
    }

    /// <summary>Counts by status, zero-filled over <see cref="Statuses"/>.</summary>
    public static JsonObject Counts(IEnumerable<ClashRecord> clashes)
    {
        var counts = new JsonObject();
        foreach (string s in Statuses) counts[s] = 0;
        // A status outside the list still gets its own entry, starting at 1.
        foreach (var c in clashes) counts[c.Status] = ((int?)counts[c.Status] ?? 0) + 1;
        return counts;
    }

    /// <param name="Kind">One of <see cref="Kinds"/>.</param>
    /// <param name="SetA">Item id of the detected set.</param>
    /// <param name="SetB">Item id of the against-set; null or equal to <paramref name="SetA"/> means a self-test.</param>
    /// <param name="Clashes">Merged current results, every status, ordered by Number.</param>
    /// <param name="LastRun">The newest entry of <c>runs</c>.</param>
    public sealed record Test(
        string Id,
        string Name,
        string Kind,
        string SetA,
        string? SetB,
        double Tolerance,
        bool Enabled,
        IReadOnlyList<ClashRecord> Clashes,
        JsonObject? LastRun)
    {
        /// <summary>No against-set, or the same set on both sides.</summary>
        public bool IsSelf => SetB is null || SetB == SetA;
    }
}
