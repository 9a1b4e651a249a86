using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

/// <summary>Copies the formwork hosted by a split element onto each of the new pieces, carrying
/// along its spatial containment and type relations.</summary>
internal sealed class FormworkParts : ISplitFollower {
	/// <summary>
	/// Each formwork record hosted by the split element is copied once per new piece; the piece
	/// that keeps the old id is skipped, since the original record still points at it.
	/// </summary>
	public void Parts(ICommandContext ctx, Entity was, IReadOnlyList<PathPiece> pieces) {
		var m = ctx.Model;
		// ToList snapshots the matches first, so records added during the loop are never
		// revisited.
		foreach (var formwork in m.OfClass("ZensarenFormwork").Where(x => x.Str("host") == was.Id).ToList()) {
			foreach (var piece in pieces.Where(p => p.Id != was.Id)) {
				var attrs = formwork.CloneAttrs();
				attrs["host"] = piece.Id;
				// Falls back to the old element's name when the piece is not yet in the model.
				var copy = new Entity(ctx.NewId(), formwork.Class, "Formwork · " + (m.Get(piece.Id)?.Name ?? was.Name), attrs, formwork.PredefinedType);
				ctx.Add(copy);
				// Only containment and type links where the original is a related member are
				// copied.
				foreach (var r in m.RelationsOf(formwork.Id, null)
					.Where(r => r.Related.Contains(formwork.Id) && r.Class is "IfcRelContainedInSpatialStructure" or "IfcRelDefinesByType")
					.ToList())
					ctx.Relate(r.Class, r.Relating, copy.Id);
			}
		}
	}
}
