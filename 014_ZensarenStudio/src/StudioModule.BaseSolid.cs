/*
 * Turns a model element into a solid according to its "operation" attribute, returning the solid,
 * optional plan outlines, or a message explaining why nothing was built. Operations that stand
 * alone (primitive, SubD, prism, body) are handled first. Every other operation is read as
 * sketch-based: the outline, holes and plane come from the element's profile sketch, and then a
 * second switch chooses among extrude, sweep, Follow Me, loft and revolve. When an Inner is given,
 * each case that allows it builds the inside shape: it shrinks the outline by the wall thickness
 * and grows the holes. It also pulls each closed end in by that thickness, while an open end
 * instead reaches 0.001 past the face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Cad = Zensaren.Drafting.Cad;

namespace Zensaren.Studio;

public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
{
	/// <summary>The solid an element's operation builds, with its plan outlines, or why
	/// it could not be built. A non-null <paramref name="inner"/> hollows it into walls.</summary>
	private static (Solid? Solid, List<PlanItem>? Plan, string? Problem) Base(Entity e, IModelView m,
		IServices services, Inner? inner = null)
	{
		string? operation = e.Str("operation");
		switch (operation)
		{
			case "primitive":
			{
				// Primitives pass inner through and handle hollowing themselves, unlike the other
				// stand-alone cases, which refuse it.
				var (primitive, primitiveProblem) = PrimitiveBody(e, inner);
				return (primitive, null, primitiveProblem);
			}
			case SubDOperation:
			{
				if (inner != null)
					return (null, null, "a SubD solid is not hollowed: give an open one a thickness instead.");
				var (subD, subDProblem) = SubDBody(e);
				return (subD, null, subDProblem);
			}
			case "prism":
			{
				if (inner != null)
					return (null, null, "a face pushed or pulled on another element is not hollowed.");
				List<Vec3>? outline = PointList(e.Attrs["outline"]);
				// A face needs at least three outline points and a normal that is not zero-length
				// before it can be extruded.
				if (outline == null || outline.Count < 3
					|| Features.P(e.Attrs["normal"]) is not Vec3 normal || normal.Length < 1e-9)
					return (null, null, "The face it was made from is missing.");
				// Hole entries that PointList cannot read are dropped rather than failing the
				// whole prism.
				List<IReadOnlyList<Vec3>> holes = (e.Attrs["holes"] as JsonArray)?
					.Select(PointList).OfType<List<Vec3>>()
					.Select(h => (IReadOnlyList<Vec3>)h).ToList() ?? [];
				double depth = e.Num("depth", 0);
				if (Math.Abs(depth) < 1e-9)
					return (null, null, "The push or pull has no distance.");
				Vec3 direction = normal.Normalized();
				// For a positive depth the prism starts 0.0001 behind the face and is 0.0001
				// longer, so only the near end moves: with depth 2 it spans -0.0001 to 2 along the
				// normal. A negative depth is left unchanged.
				Vec3 nudge = depth > 0 ? -direction * 0.0001 : Vec3.Zero;
				Solid? prism = Prism.Extrude(
					outline.Select(p => p + nudge).ToList(),
					holes.Select(h => (IReadOnlyList<Vec3>)h.Select(p => p + nudge).ToList()).ToList(),
					direction * (depth > 0 ? depth + 0.0001 : depth), "studio");
				return (prism, null, prism == null ? "The face could not be pushed or pulled." : null);
			}
			case "body":
			{
				if (inner != null)
					return (null, null, "a body made from an element or a mesh is not hollowed.");
				if (e.Attrs[BodyKey] is not JsonObject bodyData)
					return (null, null, "The body is missing.");
				Solid? body = BodyOf(bodyData);
				if (body == null)
					return (null, null, "The body could not be read.");
				Vec3 at = Features.P(e.Attrs["at"]) ?? Vec3.Zero;
				// The rotation is in degrees about the Z axis through the origin, applied before
				// moving to "at": at 90° the point (1,0,0) becomes (0,1,0).
				double rotation = e.Num("rotation", 0) * Math.PI / 180;
				double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
				return (SolidBuilder.Transform(body,
					p => new Vec3(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos, p.Z) + at), null, null);
			}
		}

		// Any operation the first switch did not handle reaches this point. As a result, an
		// unknown operation still needs a valid profile, closed outline and plane, and fails on
		// those first before the default message.
		Entity? profile = m.Get(e.Str("profile") ?? "");
		if (profile == null)
			return (null, null, "The solid's sketch is gone: draw its outline again.");
		Sketches.Outline? sketchOutline = Sketches.OutlineOf(m, profile);
		if (sketchOutline == null)
			return (null, null, "The solid's outline is no longer closed.");
		IReadOnlyList<Vec2> loop = sketchOutline.Loop;
		(SketchPlane? found, string planeProblem) = PlaneOfSketch(m, services, profile);
		if (found is not SketchPlane plane)
			return (null, null, planeProblem);
		List<IReadOnlyList<Vec2>> holeLoops = Sketches.HoleOutlines(m, profile, ProfileIds(m))
			.Select(h => h.Loop).ToList();
		if (inner != null)
		{
			// A positive inset shrinks the outer loop, and the negated inset below grows each
			// hole, so the walls keep the same thickness on both sides.
			IReadOnlyList<Vec2>? walls = Solids.Inset(loop, inner.By);
			if (walls == null)
				return (null, null, "the walls are too thick for the outline.");
			List<IReadOnlyList<Vec2>> widened = [];
			foreach (IReadOnlyList<Vec2> hole in holeLoops)
			{
				IReadOnlyList<Vec2>? grown = Solids.Inset(hole, -inner.By);
				if (grown == null)
					return (null, null, "the walls are too thick round a hole.");
				widened.Add(grown);
			}
			holeLoops = widened;
			loop = walls;
		}
		// The element's offset slides the whole sketch along the plane normal, and ToWorld applies
		// it to every lifted point.
		Vec3 shift = plane.Normal * e.Num("offset", 0);

		Vec3 ToWorld(Vec2 point) => plane.World(point) + shift;
		List<Vec3> Lift(IReadOnlyList<Vec2> points) => points.Select(ToWorld).ToList();

		switch (operation)
		{
			case "extrude":
			{
				// A missing depth becomes 1. With symmetric set, the extrusion is centred on the
				// sketch, so depth 4 spans -2 to 2.
				double depth = e.NumOrNull("depth") ?? 1;
				double start = Flag(e.Attrs["symmetric"]) ? -depth / 2 : 0;
				Vec3 normal = plane.Normal;
				if (e.Attrs["upTo"] is JsonObject upTo)
				{
					Entity? target = m.Get((string?)upTo["id"] ?? "");
					if (target == null)
						return (null, null, "The element it runs up to is gone.");
					// The target's own geometry is rebuilt through the registered producers so
					// that the picked face can be matched against it. If no solids come back, the
					// stored point and normal are used as the plane.
					List<Solid> targetSolids = services?.Get<IGeometryProducers>()?
						.Geometry(target.Class)?.Invoke(target, m, services)?
						.Parts.Select(p => p.Solid).ToList() ?? [];
					if (Features.P(upTo["point"]) is not Vec3 point
						|| Features.P(upTo["normal"]) is not Vec3 faceNormal)
						return (null, null, "The face it runs up to is not given.");
					BrepFace? face = null;
					if (targetSolids.Count > 0
						&& (face = BrepPick.Face(targetSolids, point, faceNormal, double.PositiveInfinity, true)) == null)
						return (null, null, "The face it runs up to is gone.");
					(Vec3 origin, Vec3 facing) = face == null
						? (point, faceNormal.Normalized())
						: (face.Outer[0], face.Normal);
					// The direction follows the sign of the depth. It is then flipped if the
					// target face lies behind the sketch plane, so the extrusion always heads
					// towards the target.
					Vec3 along = Math.Sign(depth == 0 ? 1 : depth) * normal;
					if (Vec3.Dot(origin - (plane.Origin + shift), along) < 0)
						along = -along;
					// The side tells which way "facing" points relative to travel. The hollow's
					// end plane is pulled back towards the sketch by the wall thickness, or pushed
					// 0.001 past the face when that end is open.
					int side = Vec3.Dot(along, facing) > 0 ? 1 : -1;
					if (inner != null)
						origin -= facing * side * (inner.OpenEnd ? -0.001 : inner.By);
					Vec3 baseShift = inner == null
						? Vec3.Zero
						: along * (inner.OpenStart ? -0.001 : inner.By);
					Solids.SweepResult toPlane = Solids.ExtrudeToPlane(
						Lift(loop).Select(p => p + baseShift).ToList(),
						holeLoops.Select(h => (IReadOnlyList<Vec3>)Lift(h).Select(p => p + baseShift).ToList()).ToList(),
						along, origin, facing);
					return (toPlane.Solid, null, toPlane.Problem);
				}
				double s0 = start, s1 = start + depth;
				if (inner != null)
				{
					// With depth 10 and walls 1, s0 becomes 1 and s1 becomes 9. With depth 2, both
					// become 1, the span collapses to zero, and the check below reports walls that
					// are too thick.
					int sign = Math.Sign(depth);
					s0 += sign * (inner.OpenStart ? -0.001 : inner.By);
					s1 -= sign * (inner.OpenEnd ? -0.001 : inner.By);
					if (Math.Sign(s1 - s0) != sign)
						return (null, null, "the walls are thicker than the solid is deep.");
				}
				double taper = e.Num("taper", 0);
				if (Math.Abs(taper) > 1e-9)
				{
					IReadOnlyList<Vec2> taperedLoop = loop;
					List<IReadOnlyList<Vec2>> taperedHoles = holeLoops;
					if (inner != null)
					{
						// A tapered wall has moved sideways by the height times the tangent of the
						// taper angle by the time it reaches s0. The inside outline is therefore
						// inset further by that lean, so the walls keep their thickness where the
						// hollow starts.
						double lean = (s0 - start) * Math.Sign(depth) * Math.Tan(taper * Math.PI / 180);
						IReadOnlyList<Vec2>? leaned = Solids.Inset(taperedLoop, lean);
						if (leaned == null)
							return (null, null, "the walls are too thick for the outline.");
						taperedLoop = leaned;
						// Holes whose growth fails are silently left out of the tapered hollow.
						taperedHoles = taperedHoles.Select(h => Solids.Inset(h, -lean))
							.OfType<IReadOnlyList<Vec2>>().ToList();
					}
					Solids.SweepResult tapered = Solids.ExtrudeTapered(taperedLoop, taperedHoles,
						p => ToWorld(p) + normal * s0, normal * (s1 - s0), taper);
					return (tapered.Solid, null, tapered.Problem);
				}
				Solid? extrusion = Solids.Extrude(
					Lift(loop).Select(p => p + normal * s0).ToList(),
					holeLoops.Select(h => (IReadOnlyList<Vec3>)Lift(h).Select(p => p + normal * s0).ToList()).ToList(),
					normal * (s1 - s0));
				List<PlanItem>? planItems = null;
				// Plan outlines are produced only for solid extrusions sketched on a
				// near-horizontal plane (|normal.Z| > 0.999). They reuse the 2D sketch loops with
				// no offset.
				if (inner == null && Math.Abs(plane.Normal.Z) > 0.999)
				{
					planItems = [new PlanItem("outline", true, loop, 0, 2, null, null, null)];
					planItems.AddRange(holeLoops.Select(h =>
						new PlanItem("outline", true, h, 0, 2, null, null, null)));
				}
				return (extrusion, planItems, extrusion == null ? "The extrusion could not be built." : null);
			}
			case "sweep":
			{
				Entity? guide = m.Get(e.Str("guide") ?? "");
				if (guide == null || Cad.Drafts.ShapeOf(guide) is not Cad.Shape guideShape)
					return (null, null, "The path is missing: draw it again to rebuild.");
				// Only the guide's first polyline is used as the path. It is mapped through the
				// profile's plane and offset, not through a plane of its own.
				List<Vec3> path = Cad.Geo.Polylines(guideShape, 0)[0].Select(ToWorld).ToList();
				// This is the outline as drawn, before any wall inset, so the bounds (min X, max
				// X, min Y) describe the visible profile rather than the hollow.
				IReadOnlyList<Vec2> drawnLoop = Sketches.OutlineOf(m, profile)!.Loop;
				(double, double, double) bounds = (drawnLoop.Min(p => p.X), drawnLoop.Max(p => p.X),
					drawnLoop.Min(p => p.Y));
				if (inner != null)
				{
					// A path is closed when it has at least four points and its ends lie within
					// 1e-6. A closed path has no ends to cap, so it is trimmed only when open.
					bool closed = path.Count >= 4 && (path[^1] - path[0]).Length < 1e-6;
					if (!closed)
						path = Trim(path, inner.OpenStart ? -0.001 : inner.By,
							inner.OpenEnd ? -0.001 : inner.By);
					if (path.Count < 2)
						return (null, null, "the walls are thicker than the path is long.");
				}
				Solids.SweepResult sweep;
				string? endProfileId = e.Str("endProfile");
				if (endProfileId != null)
				{
					Entity? endProfile = m.Get(endProfileId);
					IReadOnlyList<Vec2>? endLoop = endProfile == null
						? null
						: Sketches.OutlineOf(m, endProfile)?.Loop;
					if (endLoop == null)
						return (null, null, "The end profile is missing or no longer closed: draw it again to rebuild.");
					IReadOnlyList<Vec2> drawnEnd = endLoop;
					// If the end profile cannot be inset, it is used as drawn rather than failing.
					// The morph also receives both un-inset loops.
					if (inner != null && Solids.Inset(endLoop, inner.By) is IReadOnlyList<Vec2> insetEnd)
						endLoop = insetEnd;
					sweep = Solids.SweepMorph(loop, endLoop, path, plane.Normal, drawnLoop, drawnEnd);
				}
				else if (e.Str("rail") is string railId)
				{
					Entity? rail = m.Get(railId);
					if (rail == null || Cad.Drafts.ShapeOf(rail) is not Cad.Shape railShape)
						return (null, null, "The second rail is missing: draw it again to rebuild.");
					List<Vec3> railPath = Cad.Geo.Polylines(railShape, 0)[0].Select(ToWorld).ToList();
					sweep = Solids.SweepRails(loop, holeLoops, path, railPath, plane.Normal, bounds);
				}
				else
				{
					sweep = Solids.SweepPlaced(loop, holeLoops, path, plane.Normal,
						e.Str("place") ?? "centre", e.Num("placeOffset", 0),
						new Solids.SweepShape(e.Num("twist", 0), e.NumOrNull("scaleEnd") ?? 1,
							e.Num("rise", 0), e.NumOrNull("turns") ?? 1, bounds));
				}
				return (sweep.Solid, null, sweep.Problem);
			}
			case "followMe":
			{
				if (inner != null)
					return (null, null, "a Follow Me solid is not hollowed.");
				Entity? guide = m.Get(e.Str("guide") ?? "");
				if (guide == null || Cad.Drafts.ShapeOf(guide) is not Cad.Shape guideShape)
					return (null, null, "The path is missing: draw it again to rebuild.");
				(SketchPlane? guideFound, string guideProblem) = PlaneOfSketch(m, services, guide);
				if (guideFound is not SketchPlane guidePlane)
					return (null, null, guideProblem);
				// Unlike sweep, the Follow Me path is placed through the guide's own sketch plane,
				// without the element's offset.
				List<Vec3> path = Cad.Geo.Polylines(guideShape, 0)[0].Select(guidePlane.World).ToList();
				Solids.SweepResult followed = Solids.FollowMe(Lift(loop),
					holeLoops.Select(h => (IReadOnlyList<Vec3>)Lift(h)).ToList(), path);
				return (followed.Solid, null, followed.Problem);
			}
			case "loft":
			{
				List<IReadOnlyList<Vec2>> sections = [];
				List<Func<Vec2, Vec3>> placements = [];
				List<IReadOnlyList<ExactSeg>> exactSections = [];
				// Non-string entries in "profiles" are skipped, and sections are used in the
				// listed order.
				IEnumerable<string> sectionIds = (e.Attrs["profiles"] as JsonArray)?
					.Select(x => (string?)x).OfType<string>() ?? [];
				foreach (string sectionId in sectionIds)
				{
					Entity? section = m.Get(sectionId);
					if (section == null || Sketches.OutlineOf(m, section) is not Sketches.Outline sectionOutline)
						return (null, null, "A profile of the loft is missing or no longer closed.");
					IReadOnlyList<Vec2> sectionLoop = sectionOutline.Loop;
					if (PlaneOfSketch(m, services, section).Item1 is not SketchPlane sectionPlane)
						return (null, null, "A profile's view is gone, or lies on no plane.");
					if (inner != null)
					{
						IReadOnlyList<Vec2>? insetSection = Solids.Inset(sectionLoop, inner.By);
						if (insetSection == null)
							return (null, null, "the walls are too thick for a profile.");
						sectionLoop = insetSection;
					}
					sections.Add(sectionLoop);
					// Exact segments come from the sketch only for solid lofts. A hollow loft, or
					// a sketch ExactProfiles cannot read, falls back to the polygon of the loop
					// actually used.
					exactSections.Add((inner == null ? ExactProfiles.Of(m, sectionOutline) : null)
						?? ExactProfiles.FromPolygon(sectionLoop));
					// Each section sits on its own sketch plane but shares this element's offset.
					placements.Add(p => sectionPlane.World(p) + shift);
				}
				if (inner != null && placements.Count >= 2)
				{
					// For a hollow loft, the first and last sections are moved inwards along the
					// line between their Vec2Mid points, each by the wall thickness, or 0.001
					// outwards at an open end. The captured w0 and w1 keep the original
					// placements, so the new lambdas do not call themselves.
					Vec3 first = placements[0](Vec2Mid(sections[0]));
					Vec3 towards = (placements[^1](Vec2Mid(sections[^1])) - first).Normalized();
					Func<Vec2, Vec3> w0 = placements[0], w1 = placements[^1];
					Vec3 d0 = towards * (inner.OpenStart ? -0.001 : inner.By);
					Vec3 d1 = -towards * (inner.OpenEnd ? -0.001 : inner.By);
					placements[0] = q => w0(q) + d0;
					placements[^1] = q => w1(q) + d1;
				}
				List<Vec3>? guidePath = null;
				if (e.Str("rail") is string railId)
				{
					Entity? rail = m.Get(railId);
					if (rail == null || Cad.Drafts.ShapeOf(rail) is not Cad.Shape railShape
						|| PlaneOfSketch(m, services, rail).Item1 is not SketchPlane railPlane)
						return (null, null, "The loft's guide is missing: draw it again to rebuild.");
					// The rail is placed through its own plane, without the element's offset.
					guidePath = Cad.Geo.Polylines(railShape, 0)[0].Select(p => railPlane.World(p)).ToList();
				}
				Solids.SweepResult loft = Solids.LoftThrough(sections, placements, guidePath,
					Flag(e.Attrs["smooth"]), exactSections);
				return (loft.Solid, null, loft.Problem);
			}
			case "revolve":
			{
				Entity? guide = m.Get(e.Str("guide") ?? "");
				// The guide must be a single line, whose two ends give the axis in the profile's
				// plane.
				if (guide == null || Cad.Drafts.ShapeOf(guide) is not Cad.Line axisLine)
					return (null, null, "The axis is missing: draw it again to rebuild.");
				Vec3 axisStart = plane.World(axisLine.A) + shift;
				Vec3 axisEnd = plane.World(axisLine.B) + shift;
				double angle = e.NumOrNull("angle") ?? 360;
				// A missing angle means a full 360° turn, which has no end faces, so wall
				// thickness is not applied to its ends.
				bool fullTurn = Math.Abs(Math.Abs(angle) - 360) < 1e-6;
				double startAngle = 0;
				if (inner != null && !fullTurn)
				{
					Vec3 centre = plane.World(Vec2Mid(loop)) + shift;
					Vec3 axis = (axisEnd - axisStart).Normalized();
					Vec3 offset = centre - axisStart;
					double radius = (offset - axis * Vec3.Dot(offset, axis)).Length;
					if (radius < 1e-6)
						return (null, null, "the profile lies on its axis.");
					int sign = Math.Sign(angle);
					// Wall thickness is converted to degrees at the distance between the profile's
					// Vec2Mid point and the axis. With walls 0.5 at radius 5, each closed end
					// takes about 5.73°, so a 90° turn starts at 5.73° and runs 78.54°.
					double startWall = (inner.OpenStart ? -0.001 : inner.By) / radius * 180 / Math.PI;
					double endWall = (inner.OpenEnd ? -0.001 : inner.By) / radius * 180 / Math.PI;
					startAngle = sign * startWall;
					angle -= sign * (startWall + endWall);
					if (Math.Sign(angle) != sign)
						return (null, null, "the walls are thicker than the turn is long.");
				}
				List<Vec3> turned = Lift(loop);
				List<IReadOnlyList<Vec3>> turnedHoles = holeLoops
					.Select(h => (IReadOnlyList<Vec3>)Lift(h)).ToList();
				// Rather than passing a start angle to Revolve, the profile and holes are turned
				// by startAngle about the axis beforehand.
				if (Math.Abs(startAngle) > 1e-12)
				{
					Vec3 turnAxis = (axisEnd - axisStart).Normalized();
					double radians = startAngle * Math.PI / 180;
					turned = turned.Select(p => Features.Turn(p, axisStart, turnAxis, radians)).ToList();
					turnedHoles = turnedHoles.Select(h => (IReadOnlyList<Vec3>)h
						.Select(p => Features.Turn(p, axisStart, turnAxis, radians)).ToList()).ToList();
				}
				Solid? revolved = Solids.Revolve(turned, turnedHoles, axisStart, axisEnd - axisStart, angle, 0);
				return (revolved, null, revolved == null ? "The revolution could not be built." : null);
			}
			default:
				// Reached only by operations that neither switch names, and only after the profile
				// checks above have passed.
				return (null, null, $"„{operation}” is not an operation Studio knows.");
		}
	}
}
