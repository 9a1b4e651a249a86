using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// What making elements editable changed: how many were made editable, and how many were kept as
/// they are, counted per reason.
/// </summary>
public sealed record EditableReport(int Made, IReadOnlyDictionary<string, int> Kept)
{
	/// <summary>Made and Kept, empty of both.</summary>
	public static readonly EditableReport None = new(0, new Dictionary<string, int>());

	/// <summary>
	/// The report as JSON: "made" and "kept" (the kept counts per reason, largest first).
	/// </summary>
	public JsonObject ToJson()
	{
		var kept = new JsonObject();
		// Ties keep no set order among themselves.
		foreach (var (reason, n) in Kept.OrderByDescending(kv => kv.Value))
			kept[reason] = n;
		return new JsonObject { ["made"] = Made, ["kept"] = kept };
	}
}

/// <summary>
/// Making referenced bodies editable, shared: the work is done by the <see cref="IReferenceEditor"/>
/// service, which answers with its reason when a body stays as it is; a host without the service
/// keeps everything as it is.
/// </summary>
public static class EditableReferences
{
    /// <summary>The default triangle limit handed to the reference editor.</summary>
    public const int MaxTriangles = 5000;

	/// <summary>
	/// Runs an edit through <paramref name="apply"/>, then makes the elements it added editable,
	/// and tells what making them editable changed.
	/// </summary>
	public static EditableReport Around(IEdit edit, IServices services, Action<IEdit> apply, int maxTriangles = MaxTriangles)
	{
		// Ids are taken before the edit so that only elements the edit adds are handed on; an
		// element it changes but does not add is left out.
		var before = edit.Model.Entities.Select(e => e.Id).ToHashSet();
		apply(edit);
		return Make(edit, services, edit.Model.Entities.Where(e => !before.Contains(e.Id)).Select(e => e.Id).ToList(), maxTriangles);
	}

	/// <summary>
	/// Makes the named elements editable, and tells what that changed. Elements without a stored
	/// body or with a link are skipped; bodies owned by a script are counted as kept.
	/// </summary>
	public static EditableReport Make(IEdit edit, IServices services, IEnumerable<string> ids, int maxTriangles = MaxTriangles)
	{
		var referenced = services.Get<IReferenceEditor>();
		if (referenced is null) return EditableReport.None;
		int made = 0;
		var kept = new Dictionary<string, int>();
		// The ids are copied first, so a lazy sequence is read only once, before any element is
		// made editable.
		foreach (var id in ids.ToList())
		{
			var e = edit.Model.Get(id);
			// Unknown ids, bodies not stored and linked elements are neither made nor counted as
			// kept.
			if (e is null || !StoredBodies.Has(e) || e.Str("linkId") is not null) continue;
			if (ExternalBodies.IsOwned(e)) { kept["made by a script"] = kept.GetValueOrDefault("made by a script") + 1; continue; }
			string? reason = referenced.MakeEditable(edit, services, e, maxTriangles);
			if (reason is null) { made++; continue; }
			// The editor's reason is the key, so each distinct reason gets its own count.
			kept[reason] = kept.GetValueOrDefault(reason) + 1;
		}
		return new EditableReport(made, kept);
	}
}
