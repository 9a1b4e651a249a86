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

	public static IReadOnlyList<Vec2> Parcel(IModelView m)
	{
		foreach (Entity item in m.OfClass("IfcGeographicElement"))
		{
			IReadOnlyList<Vec2> readOnlyList = global::Zensaren.Civil.Terrains.Contour(item, "parcel");
			if (readOnlyList != null && readOnlyList.Count >= 3)
			{
				return readOnlyList;
			}
		}
		// Geographic elements take priority; a site feature is used only when none of them has a
		// parcel contour of at least three points.
		Entity entity = m.OfClass("ZensarenSiteFeature").FirstOrDefault((Entity f) => global::Zensaren.Civil.SiteFeatures.Kind(f) == "parcel");
		List<Vec2> list;
		if (entity == null)
		{
			return null;
		}
		list = global::Zensaren.Civil.SiteFeatures.Points(entity).Select((Vec3 p) => p.Xy).ToList();
		if (list == null || list.Count < 3)
		{
			return null;
		}
		return list;
	}

	public ScheduleGrid Grid(IQueryContext q)
	{
		IModelView model = q.Model;
		bool num = GeoRef.Georeferenced(model);
		List<IReadOnlyList<string>> list = new List<IReadOnlyList<string>>();
		IReadOnlyList<Vec2> readOnlyList = Parcel(model);
		string label;
		string obj;
		if (readOnlyList != null)
		{
			for (int i = 0; i < readOnlyList.Count; i++)
			{
				double item;
				double item2;
				if (!num)
				{
					(item2, item) = (readOnlyList[i].Y, readOnlyList[i].X);
				}
				else
				{
					var (lon, lat) = GeoRef.ToMap(model, readOnlyList[i]);
					item = lon;
					item2 = lat;
				}
				list.Add(new string[4]
				{
					(i + 1).ToString(CultureInfo.InvariantCulture),
					item2.ToString("0.000", CultureInfo.InvariantCulture),
					item.ToString("0.000", CultureInfo.InvariantCulture),
					(readOnlyList[(i + 1) % readOnlyList.Count] - readOnlyList[i]).Length.ToString("0.00", CultureInfo.InvariantCulture)
				});
			}
			list.Add(new string[4]
			{
				"S",
				"",
				"",
				Math.Abs(Polygon2.SignedArea(readOnlyList)).ToString("0.00", CultureInfo.InvariantCulture) + " m²"
			});
		}
		if (!num)
		{
			label = "Y (m, plan)";
			obj = "X (m, plan)";
		}
		else
		{
			// Falls back to "map" when the model names no coordinate reference system.
			string text = "N (m, " + (Location.Crs(model) ?? "map") + ")";
			obj = "E (m)";
			label = text;
		}
		return new ScheduleGrid(Label, new string[4] { "Point", label, obj, "Side to next (m)" }, list, null);
	}

	internal static string FormatNumber(double v, string f = "0.000")
	{
		return v.ToString(f, CultureInfo.InvariantCulture);
	}
}
