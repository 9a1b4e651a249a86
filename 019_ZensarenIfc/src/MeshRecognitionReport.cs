using System.Text.Json.Nodes;

namespace Zensaren.Ifc;

/// <summary>What beta mesh recognition made of a mesh-only model: the entity count it found, how
/// many per IFC class, which runs it left unread and why, and the fidelity report of the
/// derivation. ToJson renders it as JSON.</summary>
public sealed record MeshRecognitionReport(
    int Recognized,
    IReadOnlyDictionary<string, int> ByClass,
    IReadOnlyDictionary<string, int> Skipped,
    FidelityReport? Fidelity = null)
{
    /// <summary>
    /// This is a shared empty report with no fidelity, for when nothing was recognised.
    /// </summary>
    public static readonly MeshRecognitionReport None = new(0,
        new Dictionary<string, int>(), new Dictionary<string, int>());

    public JsonObject ToJson()
    {
        JsonObject Counts(IReadOnlyDictionary<string, int> d)
        {
            var o = new JsonObject();
            // Largest counts come first, and equal counts keep the dictionary's own order because
            // the sort is stable.
            foreach (var (k, v) in d.OrderByDescending(kv => kv.Value))
                o[k] = v;
            return o;
        }

        return new JsonObject
        {
            ["recognized"] = Recognized,
            ["byClass"] = Counts(ByClass),
            ["skipped"] = Counts(Skipped),
            ["fidelity"] = Fidelity?.ToJson(),
        };
    }
}
