using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// A <i>Dressing</i> boxes that join <b>to</b> a window or door rather than
/// being it: shutters, a grille laid over the glazing, a window box under the
/// sill, a canopy over the head, a keystone at the apex, a decorative head —
/// cornice, pediment, segmental pediment or hood mould — and an apron under
/// the sill. Pieces are either a list of boxes or, for the canopy, a profile
/// swept between two positions along the wall.
/// </summary>
public sealed record DressingPiece(
	string Key,
	string Name,
	List<JoineryBox> Boxes,
	string? Material,
	string? Color,
	(double Width, double Height, (double X, double Z)[] Points)? Swept = null);

public static class WindowDressings
{
	/// <summary>
	/// Where the wall's two faces lie across a window or door's opening,
	/// measured from the wall's centre: <c>Out</c> and <c>In</c> are the
	/// wall's faces, <c>Facade</c> is the outer face pushed out by the
	/// surround's projection when there is one, and <c>FrameOut</c> /
	/// <c>FrameIn</c> are the two faces of the opening's frame.
	/// </summary>
	public readonly record struct Faces(double Out, double In, double Facade, double FrameOut, double FrameIn);

	/// <summary>
	/// <paramref name="thickness"/> is the host wall's full thickness — the
	/// plane separation between its two faces.
	/// </summary>
	public static Faces Of(JoinerySpec s, double thickness)
	{
		var sur = s.Details?.Surround;
		// The 5 mm floor keeps an enabled surround with zero projection from putting the facade
		// exactly on the wall face.
		var surDepth = sur is { On: true } ? Math.Max(0.005, sur.Projection) : 0;
		return new Faces(
			Out: thickness / 2,
			In: -thickness / 2,
			Facade: thickness / 2 + surDepth,
			FrameOut: s.Frame.Offset + s.Frame.Depth / 2,
			FrameIn: s.Frame.Offset - s.Frame.Depth / 2);
	}

	/// <summary>
	/// Corners may be given in any order. Each axis is sorted, so min is always at or below max.
	/// </summary>
	private static JoineryBox B(string role, double x0, double x1, double y0, double y1, double z0, double z1) =>
		new JoineryBox(role,
			new Vec3(Math.Min(x0, x1), Math.Min(y0, y1), Math.Min(z0, z1)),
			new Vec3(Math.Max(x0, x1), Math.Max(y0, y1), Math.Max(z0, z1)));

	/// <summary>
	/// Every dressing <paramref name="s"/> carries, as one titled
	/// <see cref="DressingPiece"/> each, measured from the opening's sill
	/// centre and the wall faces in <paramref name="f"/>.
	/// </summary>
	public static List<DressingPiece> Pieces(JoinerySpec s, Faces f)
	{
		var d = s.Details ?? new JoineryDetails();
		var pieces = new List<DressingPiece>();
		if (d.Shutters is { On: true } sh)
			pieces.Add(new DressingPiece("shutters", "Shutters", Shutters(s, sh, f), sh.Material, sh.Color));
		if (d.Grille is { On: true } gr)
			pieces.Add(new DressingPiece("grille", "Grille", Grille(s, gr, f), gr.Material, gr.Color));
		// Window boxes and aprons apply only to windows, never to doors.
		if (!s.IsDoor && d.WindowBox is { On: true } wb)
		{
			double len = Math.Max(0.1, wb.Width ?? s.Width);
			double yIn = f.Facade + Math.Max(0, wb.Gap);
			double topZ = -Math.Max(0, wb.Drop);
			pieces.Add(new DressingPiece("windowbox", "Window box", new List<JoineryBox>
			{
				B("windowbox",
					wb.Along - len / 2, wb.Along + len / 2,
					yIn, yIn + Math.Max(0.05, wb.Depth),
					topZ - Math.Max(0.05, wb.Height), topZ),
			}, wb.Material, wb.Color));
		}
		if (d.Canopy is { On: true } cn)
		{
			double reveal = Math.Max(0, cn.Overhang);
			double lo = cn.Along - s.Width / 2 - reveal;
			double hi = cn.Along + s.Width / 2 + reveal;
			double yIn = f.Facade + Math.Max(0, cn.Gap);
			double yOut = yIn + Math.Max(0.05, cn.Projection);
			double topZ = s.Height + cn.Rise;
			double th = Math.Max(0.01, cn.Thickness);
			// The front edge drops by projection × tan(slope), with slope held to 0–45°. For
			// example, a 0.6 projection at 30° drops about 0.35.
			double drop = (yOut - yIn) * Math.Tan(Math.Clamp(cn.Slope, 0, 45) * Math.PI / 180);
			// One sloped profile swept across the opening's width.
			var outline = new List<Vec2>
			{
				new(yIn, topZ + th),
				new(yOut, topZ + th - drop),
				new(yOut, topZ - drop),
				new(yIn, topZ),
			};
			pieces.Add(new DressingPiece("canopy", "Canopy", new List<JoineryBox>(), cn.Material, cn.Color,
				Swept: (lo, hi, outline.Select(q => (q.X, q.Y)).ToArray())));
		}
		if (d.Keystone is { On: true } ky)
			pieces.Add(new DressingPiece("keystone", "Keystone", Keystone(s, ky, f), ky.Material, ky.Color));
		if (d.Head is { On: true } hd)
		{
			pieces.Add(new DressingPiece("head", hd.Style switch
			{
				"pediment" => "Pediment",
				"segmental" => "Segmental pediment",
				"hood" => "Hood mould",
				_ => "Cornice",
			}, Head(s, hd, f), hd.Material, hd.Color));
		}
		if (!s.IsDoor && d.Apron is { On: true } ap)
			pieces.Add(new DressingPiece("apron", "Apron", Apron(s, ap, f), ap.Material, ap.Color));
		return pieces;
	}

	private static double SurroundWidth(JoinerySpec s)
	{
		var sur = s.Details?.Surround;
		return sur is { On: true } ? Math.Max(0.01, sur.Width) : 0;
	}

	/// <summary>
	/// A ringed shape takes the plain height as its apex. Other shaped heads use the top of the
	/// shape at offset 0.
	/// </summary>
	private static double Apex(JoinerySpec s) =>
		JoineryShapes.Shaped(s)
			? JoineryShapes.Ringed(s) ? s.Height : JoineryShapes.Top(s, 0, 0)
			: s.Height;

	private static List<JoineryBox> Keystone(JoinerySpec s, JoineryKeystone k, Faces f)
	{
		double w = Math.Max(0.04, k.Width);
		double keyH = Math.Max(0.05, k.Height);
		// The top is 1.35 times as wide as the bottom, giving the wedge its taper.
		double keyW = w * 1.35;
		// A quarter of the key's height sits below the apex, so the stone overlaps the head and
		// doesn't float above it.
		double bottom = Apex(s) - keyH * 0.25; // straddles the apex
		double yOut = f.Out;
		double yIn = f.Facade + Math.Max(0.005, k.Projection);
		var outline = new List<Vec2>
		{
			new(w / 2, bottom), new(keyW / 2, bottom + keyH), new(-keyW / 2, bottom + keyH), new(-w / 2, bottom),
		};
		return new List<JoineryBox> { JoineryShapes.Prism("keystone", outline, yOut, yIn) };
	}

	private static List<JoineryBox> Head(JoinerySpec s, JoineryHead hd, Faces f)
	{
		var pieces = new List<JoineryBox>();
		double w = SurroundWidth(s);
		double half = s.Width / 2 + w + Math.Max(0, hd.Overhang);
		double h = Math.Max(0.02, hd.Height);
		double yOut = f.Out;
		double yIn = f.Out + Math.Max(0.02, hd.Projection);
		if (hd.Style == "hood" && JoineryShapes.Headed(s))
		{
			double off = -(w + Math.Max(0, hd.Gap));
			var outer = JoineryShapes.Head(s, off);
			var inner = JoineryShapes.Head(s, off - h);
			double drop = h * 1.5;
			// Both ends of the hood sit level with the outer curve's first point. The legs drop by
			// h and return outward by 1.5·h past the inner curve's ends, forming the label stops.
			double springing = outer[0].Y;
			var outline = new List<Vec2>
			{
				new(inner[0].X + drop, springing - h), new(inner[0].X + drop, springing),
			};
			outline.AddRange(inner);
			outline.Add(new(inner[^1].X - drop, springing));
			outline.Add(new(inner[^1].X - drop, springing - h));
			outline.Add(new(outer[^1].X, springing - h));
			// The outer curve is walked backwards so the outline goes around as one closed loop:
			// in along the inner curve, then back along the outer.
			outline.AddRange(outer.Reverse<Vec2>());
			outline.Add(new(outer[0].X, springing - h));
			pieces.Add(JoineryShapes.Prism("head", outline, yOut, yIn));
			return pieces;
		}
		// A shaped head measures from its apex, a square head from the opening height. Both are
		// lifted by the surround width and the gap.
		double top = (JoineryShapes.Shaped(s) ? Apex(s) + w : s.Height + w) + Math.Max(0, hd.Gap);
		pieces.Add(new JoineryBox("head", new Vec3(-half, yOut, top), new Vec3(half, yIn, top + h)));
		double rise = Math.Max(0.05, hd.Rise);
		if (hd.Style == "pediment")
		{
			// Classical triangular pediment sitting on the cornice bar.
			pieces.Add(JoineryShapes.Prism("head", new List<Vec2>
			{
				new(half, top + h), new(0, top + h + rise), new(-half, top + h),
			}, yOut, yIn - 0.02)); // recessed slightly behind the mould's own fascia
		}
		else if (hd.Style == "segmental")
		{
			// Segmental pediment: a circular arc of the given rise over the bar.
			double radius = (half * half + rise * rise) / (2 * rise);
			var arc = Enumerable.Range(0, 25).Select(i =>
			{
				// Sample 25 points from +half to -half, so the arc runs right to left like the
				// triangular pediment's outline.
				double px = half * (1 - 2 * i / 24.0);
				// Height on a circle whose chord is 2*half and whose sagitta is rise. At px = 0
				// this gives top+h+rise, and at px = ±half it gives top+h, so the arc springs from
				// the bar's top edge. The Max(0, …) guards against a tiny negative from rounding
				// at the ends.
				return new Vec2(px, top + h + rise - radius + Math.Sqrt(Math.Max(0, radius * radius - px * px)));
			}).ToList();
			pieces.Add(JoineryShapes.Prism("head", arc, yOut, yIn - 0.02));
		}
		return pieces;
	}

	private static List<JoineryBox> Apron(JoinerySpec s, JoineryApron ap, Faces f)
	{
		var pieces = new List<JoineryBox>();
		double h = Math.Max(0.05, ap.Height);
		double sillDrop = s.Details?.SillOutside is { On: true } so ? Math.Max(0.005, so.Thickness) : 0;
		double sillTr = s.Details?.Surround is { On: true } sur && sur.Sill ? SurroundWidth(s) : 0;
		// The apron hangs below any outside sill and any surround sill return, so it doesn't
		// overlap them.
		double bottom = -sillDrop - sillTr - h;
		double yOut = f.Out;
		double yIn = f.Out + Math.Max(0.005, ap.Projection);
		// The plain centre panel under the sill.
		pieces.Add(new JoineryBox("apron", new Vec3(-s.Width / 2, yOut, bottom), new Vec3(s.Width / 2, yIn, bottom + h)));
		// Consoles at each end of the panel: taller than the panel and
		// projected deeper out.
		if (ap.Consoles)
		{
			const double tw = 0.10;
			// Consoles stick out 2.5 times the panel's projection, and at least 6 cm.
			double yTip = f.Out + Math.Max(0.06, ap.Projection * 2.5);
			foreach (double x0 in new[] { -s.Width / 2, s.Width / 2 - tw })
				pieces.Add(new JoineryBox("apron", new Vec3(x0, yOut, bottom - h * 0.20), new Vec3(x0 + tw, yTip, bottom + h)));
		}
		return pieces;
	}

	private static List<JoineryBox> Shutters(JoinerySpec s, JoineryShutters sh, Faces f)
	{
		var pieces = new List<JoineryBox>();
		int leaves = Math.Clamp(sh.Leaves, 1, 2);
		double thick = Math.Max(0.01, sh.Thickness);
		double yOut = f.Facade + Math.Max(0, sh.Gap);
		double yIn = yOut + thick;
		double overlap = Math.Max(0, sh.Overlap);
		// Each side of the shutters extends past the opening by overlap, so total is the combined
		// width of all leaves.
		double total = s.Width + 2 * overlap; // all leaves together
		double leafWidth = total / leaves;
		double z0 = sh.Rise;
		double z1 = sh.Rise + Math.Max(0.2, sh.Height ?? s.Height);
		double centre = sh.Along;
		// When open, each leaf is folded out beside the opening (a single
		// leaf to the right).
		var extents = new List<(double A, double B)>();
		for (int i = 0; i < leaves; i++)
		{
			// When closed, the leaves tile the span from centre - total/2 edge to edge, each
			// leafWidth wide.
			double a = centre - total / 2 + i * leafWidth;
			double b = a + leafWidth;
			if (sh.Open)
			{
				// The right-hand leaf, or a lone leaf, folds to the right of the closed span. The
				// left leaf folds to the left, ending where the closed span began.
				if (leaves == 1 || i == 1)
				{
					a = centre + total / 2;
					b = a + leafWidth;
				}
				else
				{
					b = centre - total / 2;
					a = b - leafWidth;
				}
			}
			extents.Add((a, b));
		}
		foreach (var (a, b) in extents)
			pieces.AddRange(Leaf(sh, a, b, yOut, yIn, z0, z1));
		return pieces;
	}

	private static IEnumerable<JoineryBox> Leaf(JoineryShutters sh, double a, double b, double y0, double y1, double z0, double z1)
	{
		double w = b - a;
		// A leaf narrower or shorter than 0.18 can't fit two 0.06 stiles or rails and still have
		// room inside, so it falls back to one solid slab, the same as the panel style.
		if (sh.Style == "panel" || w < 0.18 || z1 - z0 < 0.18)
		{
			yield return B("shutters", a, b, y0, y1, z0, z1);
			yield break;
		}
		// Rails and stiles: a thin frame around the leaf's whole outer edge.
		yield return B("shutters", a, a + 0.06, y0, y1, z0, z1);
		yield return B("shutters", b - 0.06, b, y0, y1, z0, z1);
		yield return B("shutters", a + 0.06, b - 0.06, y0, y1, z0, z0 + 0.06);
		yield return B("shutters", a + 0.06, b - 0.06, y0, y1, z1 - 0.06, z1);
		double inW = w - 0.12;
		if (sh.Style == "planks")
		{
			// Vertical planks with small gaps between them.
			int n = Math.Max(1, (int)Math.Round(inW / 0.1));
			double step = inW / n;
			for (int i = 0; i < n; i++)
				yield return B("shutters", a + 0.06 + i * step + 0.0025, a + 0.06 + (i + 1) * step - 0.0025,
					y0 + 0.004, y1 - 0.004, z0 + 0.06, z1 - 0.06);
			yield break;
		}
		// louvers: slats from rail to rail.
		double pitch = Math.Max(0.02, sh.Pitch);
		double depth = (y1 - y0) * 0.6;
		double ym = (y0 + y1) / 2;
		// The first slat centre sits half a pitch above the bottom rail, and slats stop before the
		// top rail. The 1e-6 keeps a slat from landing exactly on the rail through floating-point
		// drift.
		for (double z = z0 + 0.06 + pitch / 2; z < z1 - 0.06 - 1e-6; z += pitch)
			yield return B("shutters", a + 0.06, b - 0.06, ym - depth / 2, ym + depth / 2, z - pitch * 0.35, z + pitch * 0.35);
	}

	private static List<JoineryBox> Grille(JoinerySpec s, JoineryGrille g, Faces f)
	{
		var pieces = new List<JoineryBox>();
		double b = Math.Clamp(g.Bar, 0.005, 0.1);
		double fw = Math.Clamp(g.FrameWidth, b, 0.2);
		double depth = Math.Max(b, 0.01);
		double left, right, bottom, top;
		double y0, y1;
		switch (g.Side)
		{
			case "outside":
				left = -s.Width / 2 - g.Overlap; right = s.Width / 2 + g.Overlap; bottom = -g.Overlap; top = s.Height + g.Overlap;
				y0 = f.Facade + Math.Max(0, g.Gap);
				y1 = y0 + depth;
				break;
			case "inside":
				left = -s.Width / 2 - g.Overlap; right = s.Width / 2 + g.Overlap; bottom = -g.Overlap; top = s.Height + g.Overlap;
				y1 = f.In - Math.Max(0, g.Gap);
				y0 = y1 - depth;
				break;
			case "revealInside":
				left = -s.Width / 2; right = s.Width / 2; bottom = 0; top = s.Height;
				// The grille stays at least 5 mm inside the frame's inner face, whatever gap is
				// asked for.
				y0 = Math.Min(f.FrameIn - 0.005 - depth, f.In + Math.Max(0, g.Gap));
				y1 = y0 + depth;
				break;
			default: // window-face
				left = -s.Width / 2; right = s.Width / 2; bottom = 0; top = s.Height;
				// The grille stays at least 5 mm outside the frame's outer face, even if the gap
				// would push it further in.
				y0 = Math.Max(f.FrameOut + 0.005, f.Out - Math.Max(0, g.Gap) - depth);
				y1 = y0 + depth;
				break;
		}
		// The authored <c>Along</c> and <c>Rise</c> shift the grille off the
		// opening's own centre and sill.
		double ShiftedLeft = left + g.Along, ShiftedRight = right + g.Along;
		// Rise moves the whole frame vertically, after the side-specific extents are set.
		bottom += g.Rise;
		top += g.Rise;
		left = ShiftedLeft;
		right = ShiftedRight;
		// Border: four bars around the grille frame.
		pieces.Add(B("grille", left, left + fw, y0, y1, bottom, top)); // jamb
		pieces.Add(B("grille", right - fw, right, y0, y1, bottom, top));
		pieces.Add(B("grille", left + fw, right - fw, y0, y1, bottom, bottom + fw)); // sill
		pieces.Add(B("grille", left + fw, right - fw, y0, y1, top - fw, top)); // head
		// Interior bars at regular spacing, centred in the clear area.
		double spacing = Math.Max(b * 2, g.Spacing);
		double yc = (y0 + y1) / 2 - b / 2, yh = (y0 + y1) / 2 + b / 2;
		if (g.Pattern is "horizontal" or "grid")
			foreach (double z in Stations(bottom + fw, top - fw, spacing))
				pieces.Add(B("grille", left + fw, right - fw, yc, yh, z - b / 2, z + b / 2));
		if (g.Pattern is "vertical" or "grid")
			foreach (double x in Stations(left + fw, right - fw, spacing))
				pieces.Add(B("grille", x - b / 2, x + b / 2, yc, yh, bottom + fw, top - fw));
		return pieces;
	}

	/// <summary>
	/// Interior bar stations between <paramref name="a"/> and
	/// <paramref name="b"/>, spaced at most <paramref name="spacing"/> apart
	/// and evenly distributed between both ends.
	/// </summary>
	public static List<double> Stations(double a, double b, double spacing)
	{
		double span = b - a;
		// Ceiling gives the number of bays needed so none is wider than spacing, and the 1e-9
		// stops a span that is an exact multiple from rounding up an extra bay. For example, a
		// span of 0.9 at spacing 0.3 gives 3 bays, and bars sit at a+0.3 and a+0.6.
		int n = (int)Math.Ceiling(span / spacing - 1e-9); // bays
		// One bay or fewer, which includes a zero or negative span, needs no interior bar, so the
		// list comes back empty.
		if (n <= 1) return new List<double>();
		return Enumerable.Range(1, n - 1).Select(i => a + span * i / n).ToList();
	}
}
