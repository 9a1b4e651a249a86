/*
 * Builds a schedule of a parcel boundary's corners, with their coordinates, the length of each
 * side and the enclosed area. Parcel first tries geographic elements for a "parcel" contour of at
 * least three points. If none qualifies, it falls back to the first site feature of kind "parcel"
 * and drops its points' heights. Grid shows map coordinates when the model is georeferenced and
 * plan X/Y otherwise, and names the columns to match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

public sealed class ParcelCoordinates : IScheduleSource
{
	public string Kind => "parcel";

	public string Label => "Parcel coordinates";

	/// <summary>
	/// Returns null when neither source yields at least three points.
	/// </summary>
	public static IReadOnlyList<Vec2> Parcel(IModelView m)
	{
		foreach (Entity element in m.OfClass("IfcGeographicElement"))
		{
			IReadOnlyList<Vec2> contour = global::Zensaren.Civil.Terrains.Contour(element, "parcel");
			if (contour != null && contour.Count >= 3)
			{
				return contour;
			}
		}
		// Only the first matching feature is tried, even if it has too few points.
		Entity feature = m.OfClass("ZensarenSiteFeature").FirstOrDefault((Entity f) => global::Zensaren.Civil.SiteFeatures.Kind(f) == "parcel");
		List<Vec2> points;
		if (feature == null)
		{
			return null;
		}
		points = global::Zensaren.Civil.SiteFeatures.Points(feature).Select((Vec3 p) => p.Xy).ToList();
		if (points == null || points.Count < 3)
		{
			return null;
		}
		return points;
	}

	public ScheduleGrid Grid(IQueryContext q)
	{
		IModelView model = q.Model;
		bool georeferenced = GeoRef.Georeferenced(model);
		List<IReadOnlyList<string>> rows = new List<IReadOnlyList<string>>();
		IReadOnlyList<Vec2> parcel = Parcel(model);
		string northLabel;
		string eastLabel;
		if (parcel != null)
		{
			for (int i = 0; i < parcel.Count; i++)
			{
				double east;
				double north;
				if (!georeferenced)
				{
					(north, east) = (parcel[i].Y, parcel[i].X);
				}
				else
				{
					var (lon, lat) = GeoRef.ToMap(model, parcel[i]);
					east = lon;
					north = lat;
				}
				// The last column wraps with modulo, so with 4 corners, corner 4 measures back to
				// corner 1. It uses plan coordinates even when map coordinates are shown.
				rows.Add(new string[4]
				{
					(i + 1).ToString(CultureInfo.InvariantCulture),
					north.ToString("0.000", CultureInfo.InvariantCulture),
					east.ToString("0.000", CultureInfo.InvariantCulture),
					(parcel[(i + 1) % parcel.Count] - parcel[i]).Length.ToString("0.00", CultureInfo.InvariantCulture)
				});
			}
			// Abs makes the area independent of the polygon's winding direction.
			rows.Add(new string[4]
			{
				"S",
				"",
				"",
				Math.Abs(Polygon2.SignedArea(parcel)).ToString("0.00", CultureInfo.InvariantCulture) + " m²"
			});
		}
		if (!georeferenced)
		{
			northLabel = "Y (m, plan)";
			eastLabel = "X (m, plan)";
		}
		else
		{
			string text = "N (m, " + (Location.Crs(model) ?? "map") + ")";
			eastLabel = "E (m)";
			northLabel = text;
		}
		// Without a parcel, the grid still carries headers but no rows.
		return new ScheduleGrid(Label, new string[4] { "Point", northLabel, eastLabel, "Side to next (m)" }, rows, null);
	}

	internal static string FormatNumber(double v, string f = "0.000")
	{
		return v.ToString(f, CultureInfo.InvariantCulture);
	}
}
